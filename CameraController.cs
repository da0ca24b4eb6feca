using UnityEngine;

/// <summary>
/// Cámara principal: sigue al barco local; las teclas de cámara (cam_up/cam_down/cam_left/cam_right)
/// la sueltan y la desplazan por el mapa, cam_center la devuelve al barco. Zoom ortográfico con la
/// rueda en PC y fijo en móvil.
/// </summary>
[DefaultExecutionOrder(10)]
[RequireComponent(typeof(Camera))]
public class CameraController : MonoBehaviour
{
    [SerializeField] private float zoomPc = 7f;
    [SerializeField] private float zoomMovil = 5.5f;
    [SerializeField] private float zoomMin = 4f;
    [SerializeField] private float zoomMax = 12f;
    [SerializeField] private float velocidadPaneo = 14f;
    [SerializeField] private float distancia = 10f;
    [Tooltip("Media anchura del mapa (unidades locales) a la que se limita el desplazamiento.")]
    [SerializeField] private float limiteMapa = 50f;

    private Camera _cam;
    private Vector2 _mirada;
    private bool _siguiendo = true;

    /// <summary>Punto del plano del mapa al que mira la cámara.</summary>
    public Vector2 PuntoMirada => _mirada;

    private void Awake()
    {
        _cam = GetComponent<Camera>();
        _cam.orthographic = true;
        _mirada = transform.position;
        ReaplicarZoomMovil();
    }

    /// <summary>Vuelve a seguir al barco local y se coloca sobre él en el acto.</summary>
    public void ForzarSeguirJugador()
    {
        _siguiendo = true;
        Transform barco = BarcoLocal();
        if (barco != null) _mirada = barco.position;
        Colocar();
    }

    /// <summary>Zoom por defecto de la plataforma (más cerca en móvil).</summary>
    public void ReaplicarZoomMovil()
    {
        if (_cam == null) _cam = GetComponent<Camera>();
        _cam.orthographicSize = OrientacionMovil.EsDispositivoMovil() ? zoomMovil : zoomPc;
    }

    /// <summary>Deja de seguir al barco y mira a un punto del mapa (teclas, joystick, minimapa).</summary>
    public void MirarA(Vector2 punto)
    {
        _siguiendo = false;
        _mirada = Limitar(punto);
        Colocar();
    }

    private void LateUpdate()
    {
        if (KeybindPrefs.Down("cam_center")) ForzarSeguirJugador();

        Vector2 dir = Vector2.zero;
        if (Input.GetKey(KeybindPrefs.Get("cam_up"))) dir.y += 1f;
        if (Input.GetKey(KeybindPrefs.Get("cam_down"))) dir.y -= 1f;
        if (Input.GetKey(KeybindPrefs.Get("cam_left"))) dir.x -= 1f;
        if (Input.GetKey(KeybindPrefs.Get("cam_right"))) dir.x += 1f;
        // Con más zoom (vista más amplia) se desplaza más rápido.
        if (dir != Vector2.zero)
            MirarA(_mirada + dir.normalized * velocidadPaneo * (_cam.orthographicSize / zoomPc) * Time.unscaledDeltaTime);

        float rueda = Input.mouseScrollDelta.y;
        if (rueda != 0f && !OrientacionMovil.EsDispositivoMovil())
            _cam.orthographicSize = Mathf.Clamp(_cam.orthographicSize - rueda * 0.8f, zoomMin, zoomMax);

        Transform barco = BarcoLocal();
        if (_siguiendo && barco != null) _mirada = barco.position;
        Colocar();
    }

    private static Transform BarcoLocal() => JugadorDatos.localJugador != null ? JugadorDatos.localJugador.transform : null;

    /// <summary>La cámara se aparta del punto de mira a lo largo de su eje, así también vale inclinada.</summary>
    private void Colocar()
    {
        transform.position = new Vector3(_mirada.x, _mirada.y, 0f) - transform.forward * distancia;
    }

    private Vector2 Limitar(Vector2 p)
    {
        Transform barco = BarcoLocal();
        Transform mapa = barco != null ? SpawnZonaMapa.RaizMapaDe(barco) : null;
        Vector2 c = mapa != null ? (Vector2)mapa.position : Vector2.zero;
        return new Vector2(Mathf.Clamp(p.x, c.x - limiteMapa, c.x + limiteMapa), Mathf.Clamp(p.y, c.y - limiteMapa, c.y + limiteMapa));
    }
}
