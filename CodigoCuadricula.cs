using UnityEngine;

/// <summary>
/// Cuadrícula en unidades de mundo: paso 2 (centros en -10,-8,…,20 para área -10…20).
/// X = 00,01,02...; Y = doble letra (AA arriba).
/// </summary>
public static class CodigoCuadricula
{
    /// <summary>Tamaño de un cuadro en unidades del mundo.</summary>
    public const float Paso = 2f;

    /// <summary>Número de líneas/celdas entre min y max con paso Paso (16 para -10…20).</summary>
    public static int Celdas(float min, float max)
    {
        // Ranges narrower than one step are widened to Paso, so Celdas never drops below 2; for
        // -10…20, 30/2 = 15, plus 1 gives 16 grid lines.
        float rango = Mathf.Max(Paso, max - min);
        return Mathf.Max(1, Mathf.RoundToInt(rango / Paso) + 1);
    }

    /// <summary>Índice de celda 0..(N-1) desde una componente de posición en mundo.</summary>
    public static int IndiceDesdeMundo(float componente, float min, float max)
    {
        // Highest valid index is one less than the count; for -10…20 that is 15.
        int celdas = Celdas(min, max) - 1;
        float v = Mathf.Clamp(componente, min, max);
        // Rounds to the nearest line rather than flooring; x = 0.9 in -10…20 gives (10.9/2) = 5.45
        // → index 5, and x = 1.1 gives 5.55 → 6.
        return Mathf.Clamp(Mathf.RoundToInt((v - min) / Paso), 0, celdas);
    }

    /// <summary>Posición en mundo para columna ix (0..N-1): min + ix*paso.</summary>
    public static float MundoDesdeIndiceX(int ix, float min, float max)
    {
        int celdas = Celdas(min, max) - 1;
        ix = Mathf.Clamp(ix, 0, celdas);
        return min + ix * Paso;
    }

    /// <summary>Índice de fila 0..(N-1) desde dos letras (aa–zz), para Y.</summary>
    public static int IndiceDesdeDobleLetra(string letras)
    {
        // Null, empty or one-character codes map to row 0, which is the top row (AA).
        if (string.IsNullOrEmpty(letras) || letras.Length < 2)
            return 0;
        char a = char.ToUpperInvariant(letras[0]);
        char b = char.ToUpperInvariant(letras[1]);
        // Characters outside A–Z are clamped into 0..25, so digits or symbols still yield a row
        // instead of failing.
        int i1 = Mathf.Clamp(a - 'A', 0, 25);
        int i2 = Mathf.Clamp(b - 'A', 0, 25);
        // Base-26 value: "BC" = 1*26 + 2 = 28; "ZZ" = 675.
        return i1 * 26 + i2;
    }

    /// <summary>Posición Y en mundo para código de fila (AA = fila superior).</summary>
    public static float MundoDesdeCodigoY(string letras, float min, float max)
    {
        int celdas = Celdas(min, max) - 1;
        int ordenArriba = Mathf.Clamp(IndiceDesdeDobleLetra(letras), 0, celdas);
        // Rows are counted from the top, so the order is flipped: for -10…20, AA gives iy = 15 and
        // world Y = 20.
        int iy = celdas - ordenArriba;
        return min + iy * Paso;
    }

    /// <summary>Texto "xx" (00..N-1). <paramref name="wx"/> es la posición X en unidades de mundo (valor de grilla).</summary>
    public static string TextoEtiquetaXGrilla(int wx, float min, float max)
    {
        // The int is widened to float and clamped to the range, so positions outside min…max give
        // the edge column.
        int ix = IndiceDesdeMundo(wx, min, max);
        return ix.ToString("D2"); // 00, 01, 02... (cuadra = 2 unidades)
    }

    /// <summary>Texto para el número de columna de izquierda a derecha (ix 0..20 → "00".."20").</summary>
    public static string TextoXDosDigitos(int ix)
    {
        return ix.ToString("D2"); // 00, 01, 02...
    }

    /// <summary>Texto doble letra: primera letra = fila superior (AA arriba).</summary>
    public static string TextoY(int iy, float min, float max)
    {
        int celdas = Celdas(min, max) - 1;
        // Inverts the bottom-up index; iy = 0 at min is the bottom row, and with 16 lines it
        // becomes "AP".
        int ordenArriba = celdas - iy; // 0 = arriba (AA), N-1 = abajo
        return IndiceADobleLetra(ordenArriba);
    }

    /// <summary>Texto de coordenadas a partir de posición en mundo, usando los mismos valores que la grilla.</summary>
    public static string TextoCombinado(Vector3 worldPos, float min, float max)
    {
        int ix = IndiceDesdeMundo(worldPos.x, min, max);
        int iy = IndiceDesdeMundo(worldPos.y, min, max);
        return "X: " + TextoXDosDigitos(ix) + " Y: " + TextoY(iy, min, max);
    }

    /// <summary>Resumen para el texto bajo el avatar: mapa bono, tortuga, o nombre corto con id.</summary>
    public static string EtiquetaMapaResumida(string nombreMapa)
    {
        if (string.IsNullOrEmpty(nombreMapa))
            return "";
        if (MapaRutas.EsMapaBono(nombreMapa))
            return "(Mapa bono)";
        if (MapaRutas.EsTortuga(nombreMapa))
        {
            int tid = MapaRutas.NumeroTortuga(nombreMapa);
            return tid > 0 ? "(Tortuga/" + tid.ToString() + ")" : "(Tortuga)";
        }

        // Prefijo + id numérico.
        if (nombreMapa.StartsWith("Mapa_", System.StringComparison.OrdinalIgnoreCase))
        {
            // Text after the "Mapa_" prefix; with two or more segments only the first two are
            // shown, e.g. "Mapa_Bosque_3_x" → "(Bosque/3)".
            string tras = nombreMapa.Length > 5 ? nombreMapa.Substring(5) : "";
            string[] segs = tras.Split('_');
            if (segs.Length >= 2)
                return "(" + segs[0] + "/" + segs[1] + ")";
        }

        // Otro mapa: nombre_id_... → (nombre/id)
        int u = nombreMapa.IndexOf('_');
        // Only an underscore with text on both sides splits the name; a leading or trailing
        // underscore falls through to the whole name in parentheses.
        if (u > 0 && u < nombreMapa.Length - 1)
        {
            string a = nombreMapa.Substring(0, u);
            string b = nombreMapa.Substring(u + 1);
            int u2 = b.IndexOf('_');
            // Keeps just the part up to the next underscore, so "Isla_7_b" → "(Isla/7)".
            if (u2 > 0)
                b = b.Substring(0, u2);
            return "(" + a + "/" + b + ")";
        }

        return "(" + nombreMapa + ")";
    }

    /// <summary>Posición de grilla + línea corta de mapa.</summary>
    public static string TextoCombinadoConMapa(Vector3 worldPos, float min, float max, string nombreMapa)
    {
        string grilla = TextoCombinado(worldPos, min, max);
        string mapaLinea = EtiquetaMapaResumida(nombreMapa);
        if (!string.IsNullOrEmpty(mapaLinea))
            return mapaLinea + " " + grilla;
        return grilla;
    }

    /// <summary>Convierte un índice 0..675 a doble letra (AA, AB, ... BA, BB, ..., ZZ).</summary>
    public static string IndiceADobleLetra(int i)
    {
        // Values past 675 clamp the first letter to Z, and negative input clamps both letters to
        // A.
        int primera = i / 26;
        int segunda = i % 26;
        primera = Mathf.Clamp(primera, 0, 25);
        segunda = Mathf.Clamp(segunda, 0, 25);
        return "" + (char)('A' + primera) + (char)('A' + segunda);
    }
}
