/*
 * Builds the two 96x64 flag sprites in code by painting pixels into a point-filtered texture, and
 * caches each one in a static field so its texture is built only once. The cross flag is painted
 * in layers, each overwriting the last: blue fill, then diagonals, then white bands, then narrower
 * red bands.
 */
using UnityEngine;

/// <summary>
/// Sprites de bandera generados en runtime (96x64). España: rojigualda;
/// Inglaterra: Union Jack. Asi no depende de ningun archivo externo.
/// </summary>
public static class LocFlags
{
    static Sprite _es, _en;

    public static Sprite Espana()
    {
        if (_es != null) return _es;
        var tex = new Texture2D(96, 64, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Point };
        Color rojo = new Color(0.78f, 0.06f, 0.12f), amar = new Color(0.98f, 0.82f, 0.09f);
        for (int y = 0; y < 64; y++)
        {
            // Rows 0-15 and 48-63 are red and rows 16-47 are yellow, giving stripes 16, 32 and 16
            // pixels tall.
            Color c = (y < 16 || y >= 48) ? rojo : amar;
            for (int x = 0; x < 96; x++) tex.SetPixel(x, y, c);
        }
        // escudo: disco rojo en la franja central
        int cx = 48, cy = 32;
        for (int y = cy - 10; y <= cy + 10; y++)
            for (int x = cx - 7; x <= cx + 7; x++)
            {
                // This is an ellipse test over a 15x21 box. For example, x=55, y=32 gives dx=1,
                // dy=0, which lands exactly on the edge and is painted.
                float dx = (x - cx) / 7f, dy = (y - cy) / 10f;
                if (dx * dx + dy * dy <= 1f) tex.SetPixel(x, y, new Color(0.72f, 0.05f, 0.1f));
            }
        // Apply uploads the SetPixel writes; the sprite would not show them without it.
        tex.Apply(false, false);
        // At 64 pixels per unit the sprite is 1.5 by 1 units.
        _es = Sprite.Create(tex, new Rect(0, 0, 96, 64), new Vector2(0.5f, 0.5f), 64f);
        _es.name = "flag_es";
        return _es;
    }

    public static Sprite Inglaterra()
    {
        if (_en != null) return _en;
        var tex = new Texture2D(96, 64, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Point };
        Color azul = new Color(0.05f, 0.15f, 0.45f), blanco = Color.white, rojo = new Color(0.78f, 0.08f, 0.14f);
        // fondo azul
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 96; x++) tex.SetPixel(x, y, azul);
        // aspas blancas gruesas (diagonales)
        for (int y = 0; y < 64; y++)
        {
            float t = y / 63f;
            // x1 runs from 0 to 95 as y goes from 0 to 63, and x2 mirrors it. At y=63, x1=95 and
            // x2=0.
            int x1 = Mathf.RoundToInt(t * 95f), x2 = Mathf.RoundToInt((1f - t) * 95f);
            for (int k = -3; k <= 3; k++)
            {
                Pintar(tex, x1 + k, y, blanco, 96, 64);
                Pintar(tex, x2 + k, y, blanco, 96, 64);
            }
        }
        // cruz blanca + roja de San Jorge (vertical x~48, horizontal y~32)
        int vx = 48, hy = 32;
        for (int y = 0; y < 64; y++)
            for (int w = vx - 8; w <= vx + 8; w++) Pintar(tex, w, y, blanco, 96, 64);
        for (int x = 0; x < 96; x++)
            for (int w = hy - 8; w <= hy + 8; w++) Pintar(tex, x, w, blanco, 96, 64);
        // The red bands are 9 pixels wide inside the 17-pixel white bands, which leaves a 4-pixel
        // white edge on each side.
        for (int y = 0; y < 64; y++)
            for (int w = vx - 4; w <= vx + 4; w++) Pintar(tex, w, y, rojo, 96, 64);
        for (int x = 0; x < 96; x++)
            for (int w = hy - 4; w <= hy + 4; w++) Pintar(tex, x, w, rojo, 96, 64);
        tex.Apply(false, false);
        _en = Sprite.Create(tex, new Rect(0, 0, 96, 64), new Vector2(0.5f, 0.5f), 64f);
        _en.name = "flag_en";
        return _en;
    }

    static void Pintar(Texture2D tex, int x, int y, Color c, int w, int h)
    {
        // Out-of-range writes are dropped. Callers must pass w and h equal to the texture size.
        if (x < 0 || y < 0 || x >= w || y >= h) return;
        tex.SetPixel(x, y, c);
    }
}
