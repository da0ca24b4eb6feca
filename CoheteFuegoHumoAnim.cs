/*
 * Animates a fire sprite and a smoke sprite each LateUpdate with sine pulses of scale and alpha.
 * Configurar must run first to hand over both renderers and record their resting positions; a null
 * renderer is simply skipped.
 */
using UnityEngine;

/// <summary>
/// Anima el fuego y el humo del cohete.
/// Pulsos de escala + flicker de alpha en LateUpdate.
/// </summary>
[DisallowMultipleComponent]
public class CoheteFuegoHumoAnim : MonoBehaviour
{
    SpriteRenderer _fuego, _humo;
    float _t;
    Vector3 _fuegoBase = new Vector3(0f,  0.42f, 0f);
    Vector3 _humoBase  = new Vector3(0f,  0.62f, 0f);

    public void Configurar(SpriteRenderer fuego, SpriteRenderer humo)
    {
        _fuego = fuego;
        _humo  = humo;
        // Capturing the placed positions matters because LateUpdate rewrites localPosition every
        // frame from these bases.
        if (_fuego != null) _fuegoBase = _fuego.transform.localPosition;
        if (_humo  != null) _humoBase  = _humo.transform.localPosition;
    }

    void LateUpdate()
    {
        _t += Time.deltaTime;

        if (_fuego != null)
        {
            // The factor swings 0.88 to 1.00, so the fire's scale pulses between about 0.28 and
            // 0.32.
            float s = 0.94f + 0.06f * Mathf.Sin(_t * 10f);
            _fuego.transform.localScale    = Vector3.one * (0.32f * s);
            _fuego.transform.localPosition = _fuegoBase;
            Color c = _fuego.color;
            c.a = 0.75f + 0.10f * Mathf.Sin(_t * 12f);
            _fuego.color = c;
        }

        if (_humo != null)
        {
            float s = 0.38f + 0.05f * Mathf.Sin(_t * 5f + 1.2f);
            _humo.transform.localScale    = new Vector3(s * 1.05f, s, 1f);
            // The smoke sinks 0.06 over 1.5 s, then snaps back, while swaying ±0.015 sideways.
            _humo.transform.localPosition = _humoBase + new Vector3(Mathf.Sin(_t * 4f) * 0.015f, -(_t * 0.04f % 0.06f), 0f);
            Color c = _humo.color;
            c.a = 0.30f + 0.08f * Mathf.Sin(_t * 4.5f);
            _humo.color = c;
        }
    }
}
