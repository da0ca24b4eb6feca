/*
 * Minimap that renders the local player's map through a separate orthographic camera into a
 * RenderTexture shown on this RawImage. A MiniMapaClickRelay on the same object is given this
 * component. The three public OnMinimap methods handle a gesture: begin clears the drag flag, drag
 * points the main CameraController at the pointer's map position, and a left click that was not a
 * drag starts navigation there. PuntoMapa maps the pointer onto the same square the camera shows.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Minimapa en un RawImage del HUD: una cámara ortográfica pinta el mapa del barco local en una
/// textura. Clic = navegar a ese punto (como un clic en el mar); arrastrar = mover la cámara principal.
/// </summary>
[RequireComponent(typeof(RawImage))]
public class MiniMapa : MonoBehaviour
{
    [Tooltip("Lado del mar en unidades locales del mapa; el RawImage lo cubre entero.")]
    [SerializeField] private float ladoMapa = 100f;
    /// <summary>
    /// Width and height in pixels of the square render texture.
    /// </summary>
    [SerializeField] private int resolucion = 256;

    private RawImage _img;
    private Camera _camMini;
    private bool _arrastrado;

    private void Awake()
    {
        _img = GetComponent<RawImage>();
        _img.raycastTarget = true;
        var relay = GetComponent<MiniMapaClickRelay>();
        if (relay == null) relay = gameObject.AddComponent<MiniMapaClickRelay>();
        relay.Init(this);
    }

    private void Start()
    {
        // A dedicated server creates no camera, so LateUpdate returns at once there.
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        _camMini = new GameObject("MiniMapaCamara").AddComponent<Camera>();
        _camMini.orthographic = true;
        // The size is half of ladoMapa, so with aspect 1 the camera sees exactly a ladoMapa
        // square; for example, size 50 shows 100 units.
        _camMini.orthographicSize = ladoMapa * 0.5f;
        _camMini.aspect = 1f;
        _camMini.clearFlags = CameraClearFlags.SolidColor;
        _camMini.backgroundColor = new Color(0.05f, 0.12f, 0.2f, 1f);
        _camMini.targetTexture = new RenderTexture(resolucion, resolucion, 16, RenderTextureFormat.ARGB32);
        _img.texture = _camMini.targetTexture;
        TableroMisionesUI.AsegurarJuntoA(_img.rectTransform);
    }

    private void OnDestroy()
    {
        // The camera is a separate root object, so it is only removed when this component destroys
        // it here.
        if (_camMini != null) Destroy(_camMini.gameObject);
    }

    private void LateUpdate()
    {
        if (_camMini == null) return;
        Transform mapa = MapaLocal();
        Vector3 c = mapa != null ? mapa.position : Vector3.zero;
        // Each frame the camera is centred on the map root at z -20, which keeps the map plane at
        // z 0 in front of it.
        _camMini.transform.position = new Vector3(c.x, c.y, -20f);
    }

    private static Transform MapaLocal() =>
        JugadorDatos.localJugador != null ? SpawnZonaMapa.RaizMapaDe(JugadorDatos.localJugador.transform) : null;

    /// <summary>Punto del mundo bajo el puntero (fuera del recuadro, el borde más cercano).</summary>
    private bool PuntoMapa(PointerEventData e, out Vector2 mundo)
    {
        mundo = default;
        RectTransform rt = _img.rectTransform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out Vector2 local))
            return false;
        Rect r = rt.rect;
        if (r.width <= 0f || r.height <= 0f) return false;
        // u and v are the pointer's 0–1 position within the image, clamped so points outside map
        // to the nearest edge. For example, the image centre gives 0.5, 0.5, which maps to the map
        // origin.
        float u = Mathf.Clamp01((local.x - r.x) / r.width), v = Mathf.Clamp01((local.y - r.y) / r.height);
        Vector3 enMapa = new Vector3((u - 0.5f) * ladoMapa, (v - 0.5f) * ladoMapa, 0f);
        Transform mapa = MapaLocal();
        // The offset is in the map root's local space, so TransformPoint applies the root's
        // position, rotation and scale. With no map root, the offset is used directly as world
        // coordinates.
        mundo = mapa != null ? (Vector2)mapa.TransformPoint(enMapa) : (Vector2)enMapa;
        return true;
    }

    /// <summary>Al pulsar: empieza un gesto nuevo (aún no es arrastre).</summary>
    public void OnMinimapBeginDrag()
    {
        _arrastrado = false;
    }

    public void OnMinimapDrag(PointerEventData e)
    {
        _arrastrado = true;
        CameraController cam = Camera.main != null ? Camera.main.GetComponent<CameraController>() : null;
        if (cam != null && PuntoMapa(e, out Vector2 p)) cam.MirarA(p);
    }

    public void OnMinimapUIClick(PointerEventData e)
    {
        // A gesture that moved as a drag, or a press with any button other than left, does not
        // start navigation.
        if (_arrastrado || e.button != PointerEventData.InputButton.Left) return;
        ClickHandler ch = JugadorDatos.localJugador != null ? JugadorDatos.localJugador.GetComponent<ClickHandler>() : null;
        if (ch != null && PuntoMapa(e, out Vector2 p)) ch.IniciarNavegacionA(p);
    }
}
