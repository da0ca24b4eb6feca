/*
 * Plays a sprite-sheet animation on the object's SpriteRenderer. Configurar slices a texture into
 * a grid of sprites and starts playback, Update advances frames by elapsed time, and
 * DetenerYRestaurar stops playback and restores a fixed sprite and the remembered scale. The base
 * scale is captured once and reused, so repeated Configurar calls with different multipliers do
 * not compound.
 */
using UnityEngine;

/// <summary>
/// Animación de spritesheet cableada por código.
/// Corta la textura en cols × rows según sus dimensiones reales
/// y recorre los frames a los fps indicados.
/// </summary>
[DisallowMultipleComponent]
public class SpriteSheetAnim : MonoBehaviour
{
    private SpriteRenderer _sr;
    private Sprite[] _frames;
    private float _fps;
    private float _t;
    private int _i;
    private Vector3 _escalaBase = Vector3.one;
    /// <summary>
    /// Set once a base scale has been recorded; DetenerYRestaurar restores the scale only when it
    /// is true.
    /// </summary>
    private bool _tieneBase;

    public void AsegurarSr()
    {
        if (_sr == null) _sr = GetComponent<SpriteRenderer>();
    }

    public void DetenerYRestaurar(Sprite fallback)
    {
        enabled = false;
        _frames = null;
        AsegurarSr();
        if (_sr != null && fallback != null) _sr.sprite = fallback;
        if (_tieneBase) transform.localScale = _escalaBase;
    }

    /// <param name="escalaBaseForzada">
    /// Escala base. Si no se indica, usa la escala actual del objeto.
    /// </param>
    public void Configurar(Texture2D tex, int cols, int rows, float fps, float escalaMul, float ppu,
        Vector3 escalaBaseForzada = default)
    {
        AsegurarSr();
        if (_sr == null || tex == null) return;

        // A forced base replaces the stored one; otherwise the current scale is captured only the
        // first time, so later calls multiply from that base and not from an already scaled value.
        if (escalaBaseForzada.sqrMagnitude > 0.000001f)
        {
            _escalaBase = escalaBaseForzada;
            _tieneBase = true;
        }
        else if (!_tieneBase)
        {
            _escalaBase = transform.localScale.sqrMagnitude > 0.000001f
                ? transform.localScale : Vector3.one;
            _tieneBase = true;
        }

        cols = Mathf.Max(1, cols);
        rows = Mathf.Max(1, rows);
        // Integer division drops leftover pixels; e.g. a 130-pixel-wide texture with 4 columns
        // gives 32-pixel cells and ignores the last 2 pixels.
        int cw = tex.width / cols;
        int ch = tex.height / rows;
        if (cw < 1 || ch < 1) return;

        // A pixels-per-unit below 1 means use the current sprite's value, or 100 if that value is
        // not above 1.
        if (ppu < 1f)
            ppu = _sr.sprite != null && _sr.sprite.pixelsPerUnit > 1f ? _sr.sprite.pixelsPerUnit : 100f;

        Sprite[] arr = new Sprite[cols * rows];
        int k = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Texture rects start at the bottom-left, so row 0 comes from the top: with height
                // 256 and 2 rows, row 0 is at y = 128 and row 1 at y = 0.
                float y = tex.height - (r + 1) * ch;
                arr[k++] = Sprite.Create(
                    tex,
                    new Rect(c * cw, y, cw, ch),
                    new Vector2(0.5f, 0.5f),
                    ppu,
                    0,
                    SpriteMeshType.FullRect);
            }
        }

        _frames = arr;
        _fps = Mathf.Max(0f, fps);
        _i = 0;
        _t = 0f;
        _sr.sprite = _frames[0];
        transform.localScale = _escalaBase * Mathf.Max(0.05f, escalaMul);
        // Update only runs with more than one frame and a positive rate; a single frame stays
        // static.
        enabled = _frames.Length > 1 && _fps > 0.01f;
    }

    private void Update()
    {
        if (_frames == null || _frames.Length <= 1 || _fps <= 0.01f || _sr == null) return;
        _t += Time.deltaTime * _fps;
        if (_t < 1f) return;
        // Several frames can pass in one tick when deltaTime × fps exceeds 1; e.g. _t = 2.3
        // advances 2 frames, keeps 0.3, and the modulo wraps the index.
        int pasos = Mathf.FloorToInt(_t);
        _t -= pasos;
        _i = (_i + pasos) % _frames.Length;
        _sr.sprite = _frames[_i];
    }
}
