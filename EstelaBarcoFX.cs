/*
 * Gives a ship a white trail that fades out and emits only while the ship moves at sailing speed
 * and BarcoFuegoDanio.BarcoVisible allows it. Start does nothing on a dedicated server. Otherwise
 * it takes the hull sprite's size and sort order and creates the TrailRenderer child. Each
 * LateUpdate measures speed from the change in position and moves the emitter behind the ship,
 * along its direction of travel.
 */
using UnityEngine;

/// <summary>Estela del barco: un TrailRenderer en la popa que solo emite mientras navega y se ve. Solo cliente.</summary>
[DisallowMultipleComponent]
public class EstelaBarcoFX : MonoBehaviour
{
    const float VelMin = 0.3f;
    const float VelSalto = 40f;

    TrailRenderer _estela;
    Vector3 _prev;
    float _popa = 0.5f;

    void Start()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) { Destroy(this); return; }
        SpriteRenderer casco = null;
        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
            if (!sr.name.StartsWith("Fx") && sr.GetComponentInParent<Canvas>() == null) { casco = sr; break; }
        // Example: hull extents of 2 and 1 give a stern offset of 2 × 0.7 = 1.4.
        if (casco != null) _popa = Mathf.Max(casco.bounds.extents.x, casco.bounds.extents.y) * 0.7f;

        var go = new GameObject("FxEstela");
        go.transform.SetParent(transform, false);
        _estela = go.AddComponent<TrailRenderer>();
        _estela.time = 1.4f;
        _estela.startWidth = 0.35f;
        _estela.endWidth = 0.05f;
        _estela.startColor = new Color(1f, 1f, 1f, 0.35f);
        _estela.endColor = new Color(1f, 1f, 1f, 0f);
        _estela.minVertexDistance = 0.08f;
        _estela.emitting = false;
        if (casco != null)
        {
            _estela.sortingLayerID = casco.sortingLayerID;
            // Two orders below the hull, so the trail is drawn beneath it.
            _estela.sortingOrder = casco.sortingOrder - 2;
        }
        _prev = transform.position;
    }

    void LateUpdate()
    {
        if (_estela == null) return;
        float dt = Time.deltaTime;
        Vector3 mov = transform.position - _prev;
        mov.z = 0f;
        _prev = transform.position;
        // _prev is already updated, so a zero-dt frame adds no movement to the next frame.
        if (dt <= 0f) return;
        float vel = mov.magnitude / dt;
        // Un salto no deja una raya por el mapa.
        if (vel > VelSalto) _estela.Clear();
        // Speed is at least 0.3 and dt is above zero, so mov.magnitude is non-zero for the
        // division below.
        bool navega = vel >= VelMin && vel <= VelSalto;
        if (navega)
        {
            _estela.transform.position = transform.position - mov / mov.magnitude * _popa;
            // Width grows with speed: 0.3 gives 0.25, 5 or more gives 0.5, and 2.65 gives
            // InverseLerp = 0.5, so the width is 0.375.
            _estela.startWidth = Mathf.Lerp(0.25f, 0.5f, Mathf.InverseLerp(VelMin, 5f, vel));
        }
        _estela.emitting = navega && BarcoFuegoDanio.BarcoVisible(transform);
    }
}
