using SimpleJSON;
using UnityEngine;

/// <summary>
/// Stats de torre por nivel (1–3): vida, daño, rango y cadencia (segundos entre disparos).
/// Los rellena islas_obtener.php <c>stats_niveles</c> ({"1":{"hp":..,"danio":..,"rango":..,"cadencia":..},...}).
/// </summary>
public static class IslaTorreStats
{
    public const int NivelMax = 3;

    static readonly int[] _hp = { 5000, 9000, 15000 };
    static readonly int[] _danio = { 60, 90, 130 };
    static readonly float[] _rango = { 8f, 9f, 10f };
    static readonly float[] _cadencia = { 2.5f, 2.2f, 2f };

    /// <summary>Solo cambia los campos presentes; los mínimos son los mismos que aplica el spawner.</summary>
    public static void AplicarDesdeJson(JSONNode statsNiveles)
    {
        if (statsNiveles == null) return;
        for (int nv = 1; nv <= NivelMax; nv++)
        {
            JSONNode s = statsNiveles[nv.ToString()];
            if (s == null) continue;
            int i = nv - 1;
            if (s["hp"] != null) _hp[i] = Mathf.Max(1, s["hp"].AsInt);
            if (s["danio"] != null) _danio[i] = Mathf.Max(1, s["danio"].AsInt);
            if (s["rango"] != null) _rango[i] = Mathf.Max(1f, s["rango"].AsFloat);
            if (s["cadencia"] != null) _cadencia[i] = Mathf.Max(0.3f, s["cadencia"].AsFloat);
        }
    }

    /// <summary>Stats del nivel; fuera de 1–3 se usa el nivel más cercano (como IslaLocalAssets.ArchivoTorre).</summary>
    public static (int hp, int danio, float rango, float cadencia) De(int nivel)
    {
        int i = Mathf.Clamp(nivel, 1, NivelMax) - 1;
        return (_hp[i], _danio[i], _rango[i], _cadencia[i]);
    }
}
