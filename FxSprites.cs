using System;
using UnityEngine;

/// <summary>
/// Sprites procedurales de efectos (brillo, humo, chispa, punto): blancos, se tiñen con el color
/// del renderer. Se generan una vez y se reutilizan.
/// </summary>
public static class FxSprites
{
    static Sprite _glow, _humo, _chispa, _punto;

    /// <summary>Halo radial suave: alfa (1 - d)².</summary>
    public static Sprite GlowSuave()
    {
        if (_glow == null) _glow = Crear(64, (x, y, d) => (1f - d) * (1f - d));
        return _glow;
    }

    /// <summary>Bocanada de humo: disco suave con borde irregular (ruido Perlin).</summary>
    public static Sprite HumoNube()
    {
        if (_humo == null)
            _humo = Crear(64, (x, y, d) =>
            {
                float ruido = Mathf.PerlinNoise(x * 2.5f + 3.7f, y * 2.5f + 1.3f);
                return Mathf.Clamp01((1f - d) * (0.6f + 0.9f * ruido)) * 0.9f;
            });
        return _humo;
    }

    /// <summary>Estrella de cuatro puntas con núcleo brillante.</summary>
    public static Sprite ChispaEstrella()
    {
        if (_chispa == null)
            _chispa = Crear(64, (x, y, d) =>
            {
                float brazos = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(x) * 9f) * (1f - Mathf.Abs(y)),
                                         Mathf.Clamp01(1f - Mathf.Abs(y) * 9f) * (1f - Mathf.Abs(x)));
                float nucleo = Mathf.Clamp01(1f - d * 2.5f);
                return Mathf.Clamp01(Mathf.Max(brazos, nucleo * nucleo));
            });
        return _chispa;
    }

    /// <summary>Punto pequeño de borde suave.</summary>
    public static Sprite SoftDot()
    {
        if (_punto == null) _punto = Crear(16, (x, y, d) => Mathf.Clamp01((1f - d) * 2f));
        return _punto;
    }

    /// <summary>Pone el efecto en la capa del renderer de referencia, con su orden más el desplazamiento.</summary>
    public static void CopiarCapaDesde(SpriteRenderer origen, SpriteRenderer destino, int ordenOffset)
    {
        if (destino == null) return;
        if (origen != null) destino.sortingLayerID = origen.sortingLayerID;
        destino.sortingOrder = (origen != null ? origen.sortingOrder : 0) + ordenOffset;
    }

    /// <summary>
    /// Textura blanca cuadrada; alfa(x, y, d) con x, y en -1..1 desde el centro y d la distancia
    /// (fuera del círculo, 0). Un píxel por unidad de tamaño: el sprite mide 1 unidad de mundo.
    /// </summary>
    static Sprite Crear(int size, Func<float, float, float, float> alfa)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        float c = (size - 1) * 0.5f;
        for (int py = 0; py < size; py++)
        {
            for (int px = 0; px < size; px++)
            {
                float x = (px - c) / c, y = (py - c) / c;
                float d = Mathf.Sqrt(x * x + y * y);
                tex.SetPixel(px, py, new Color(1f, 1f, 1f, d >= 1f ? 0f : alfa(x, y, d)));
            }
        }
        tex.Apply(false, false);
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
    }
}
