/*
 * Draws a ring of 48 faint dots around the player's ship at its firing range. The ring is built in
 * LateUpdate the first time it is needed. Every frame the ring root is re-centered on the ship
 * with no rotation, and the ship's world scale is inverted, so the radius stays in world units.
 * The dot positions are recomputed only when the range reported by JugadorHabilidades changes. The
 * ring is hidden while the ship is sunk.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Círculo punteado del alcance de disparo alrededor del barco propio. El radio sigue las
/// habilidades (vigía) y no depende de la escala del barco.
/// </summary>
[DisallowMultipleComponent]
public class RangoDisparoVisual : MonoBehaviour
{
    const int Puntos = 48;
    const float TamPunto = 0.12f;

    Transform _raiz;
    readonly List<Transform> _puntos = new List<Transform>();
    /// <summary>
    /// -1 means "not laid out yet" and forces the next LateUpdate to place the dots.
    /// </summary>
    float _radio = -1f;

    public static void Asegurar(GameObject barco)
    {
        if (barco == null || DedicatedServerBootstrap.EsServidorDedicado) return;
        var r = barco.GetComponent<RangoDisparoVisual>();
        if (r == null) r = barco.AddComponent<RangoDisparoVisual>();
        // Las habilidades pueden haber cambiado: el radio se recalcula en el próximo LateUpdate.
        r._radio = -1f;
    }

    void Construir()
    {
        _puntos.Clear();
        var go = new GameObject("FxRangoDisparo");
        go.transform.SetParent(transform, false);
        _raiz = go.transform;
        SpriteRenderer casco = null;
        // The first SpriteRenderer that is not an "Fx" object and is not under a Canvas is used as
        // the hull whose sorting layer the dots copy.
        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
            if (!sr.name.StartsWith("Fx") && sr.GetComponentInParent<Canvas>() == null) { casco = sr; break; }
        for (int i = 0; i < Puntos; i++)
        {
            var p = new GameObject("FxRangoPunto");
            p.transform.SetParent(_raiz, false);
            p.transform.localScale = Vector3.one * TamPunto;
            var sr = p.AddComponent<SpriteRenderer>();
            sr.sprite = FxSprites.SoftDot();
            sr.color = new Color(1f, 1f, 1f, 0.35f);
            // Debajo del casco, como el anillo del barco propio.
            FxSprites.CopiarCapaDesde(casco, sr, -1);
            _puntos.Add(p.transform);
        }
        _radio = -1f;
    }

    void LateUpdate()
    {
        if (_raiz == null) Construir();
        var vida = GetComponent<JugadorVida>();
        bool hundido = vida != null && vida.EstaHundido;
        // Active state is changed only when it differs from the sunk state.
        if (_raiz.gameObject.activeSelf == hundido) _raiz.gameObject.SetActive(!hundido);
        if (hundido) return;

        // Using Quaternion.identity keeps the ring from turning with the ship.
        _raiz.SetPositionAndRotation(transform.position, Quaternion.identity);
        Vector3 s = transform.lossyScale;
        // Example: a ship with lossyScale 2 gets a root scale of 0.5, so a radius of 5 is still 5
        // world units.
        _raiz.localScale = new Vector3(1f / NoCero(s.x), 1f / NoCero(s.y), 1f);

        float radio = JugadorHabilidades.RangoDisparoDe(GetComponent<JugadorHabilidades>());
        // Positions are rewritten only when the range changes.
        if (Mathf.Approximately(radio, _radio)) return;
        _radio = radio;
        for (int i = 0; i < _puntos.Count; i++)
        {
            // Each dot is 2π/48 radians (7.5°) from the next.
            float a = i * Mathf.PI * 2f / _puntos.Count;
            _puntos[i].localPosition = new Vector3(Mathf.Cos(a) * radio, Mathf.Sin(a) * radio, 0f);
        }
    }

    /// <summary>
    /// Near-zero scales count as 1 to avoid dividing by zero; negative scales use their absolute
    /// value.
    /// </summary>
    static float NoCero(float v) => Mathf.Abs(v) > 0.0001f ? Mathf.Abs(v) : 1f;
}
