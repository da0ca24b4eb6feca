using System.Collections.Generic;

[System.Serializable]
public class Elite
{
    public int id;
    public string nombre;
    public int pel_requerido;
    public float bono_dano;
    public int danio_total;
    public int vida;
    public int es_especial; // 1 = especial
    public int poseida;
    public int exclusivo;
    public int solo_ganado;
    public float velocidad_jugador = 5f; // Valor por defecto si no viene en el JSON
    public float rango_disparo = 8f;    // ✅ Alcance por defecto
    public float tamano = 8f;            // Escala visual del barco
    public string sprite;
    public string sprite_url;
    // Modelo 3D (opcional).
    public string modelo;
    public string modelo_url;

    /// <summary>Por defecto: catálogo normal (<c>es_especial != 1</c>). Con <c>esEspecial == 1</c>: solo élites especiales.</summary>
    public static bool EsSerie(Elite e, int esEspecial)
    {
        if (e == null) return false;
        bool especial = e.es_especial == 1;
        return esEspecial == 1 ? especial : !especial;
    }

    /// <summary>
    /// Desbloqueada si ya se posee; si no, debe ser comprable (no exclusiva, especial ni solo ganada),
    /// tener PEL suficientes y alcanzar el PEL de las élites anteriores de su serie.
    /// </summary>
    public static bool Desbloqueada(Elite candidata, List<Elite> todas, int pel)
    {
        if (candidata == null) return false;
        // Owned ships always count as unlocked, even exclusive, special or earned-only ones.
        if (candidata.poseida != 0) return true;
        if (candidata.exclusivo != 0 || candidata.es_especial == 1 || candidata.solo_ganado != 0)
            return false;
        // A pel equal to pel_requerido is enough.
        if (pel < candidata.pel_requerido) return false;
        if (todas == null) return true;

        // Always 0 at this point, because specials already returned false above.
        int serie = candidata.es_especial == 1 ? 1 : 0;
        foreach (Elite anterior in todas)
        {
            // Ships with a lower id form the earlier chain, so the catalogue's id order is the
            // unlock order; exclusive ones never block.
            if (anterior == null || anterior.id >= candidata.id || anterior.exclusivo != 0)
                continue;
            // Example: with pel 50, ship id 3 needing 40 stays locked if ship id 2 in the same
            // series needs 60.
            if (EsSerie(anterior, serie) && pel < anterior.pel_requerido)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Primera élite bloqueada de la serie indicada; si no hay, la primera bloqueada de cualquier serie.
    /// </summary>
    public static Elite SiguienteBloqueada(List<Elite> todas, int pel, int esEspecial)
    {
        Elite encontrada = BuscarBloqueada(todas, pel, esEspecial);
        if (encontrada != null) return encontrada;
        // An argument of -1 removes the series filter.
        return BuscarBloqueada(todas, pel, -1);
    }

    /// <summary>Élite comprable y bloqueada con menor id (<c>esEspecial &lt; 0</c>: cualquier serie).</summary>
    private static Elite BuscarBloqueada(List<Elite> todas, int pel, int esEspecial)
    {
        Elite mejor = null;
        if (todas == null) return null;

        foreach (Elite e in todas)
        {
            // Only buyable ships are candidates, so asking for the special series always gives
            // null and falls back to any series.
            if (e == null || e.exclusivo != 0 || e.es_especial == 1 || e.solo_ganado != 0)
                continue;
            if (esEspecial >= 0 && !EsSerie(e, esEspecial))
                continue;
            if (Desbloqueada(e, todas, pel))
                continue;
            // Picks the lowest id regardless of list order; null if everything buyable is
            // unlocked.
            if (mejor == null || e.id < mejor.id)
                mejor = e;
        }
        return mejor;
    }
}
