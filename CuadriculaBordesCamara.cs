/*
 * Draws grid coordinate labels along the top and left edges of an orthographic camera's view, on a
 * screen-space overlay canvas that it builds itself the first time it is needed. Each LateUpdate
 * it measures the height of the top menu panel. Once per second of unscaled time it also raises
 * the HUD canvas order and looks for that panel again. The labels are rebuilt only when the look
 * point, orthographic size, menu height, screen size or camera X tilt has changed, or on that
 * once-per-second pass. Refrescar clamps the visible world bounds to -50..50, turns them into grid
 * indices through CodigoCuadricula, and fills one pooled TextMeshPro label per index. Each label
 * is placed by projecting a world point to the screen and then into the labels root, with the axis
 * across the strip fixed to the strip's centre.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Cuadrícula lógica del mapa y eje X en la franja superior (bajo el menú) y eje Y a la izquierda.
/// Solo en los bordes de la vista. Se actualiza tras mover la cámara (LateUpdate).
/// </summary>
[DefaultExecutionOrder(20)]
[RequireComponent(typeof(Camera))]
public class CuadriculaBordesCamara : MonoBehaviour
{
    /// <summary>
    /// OrdenCapaEfectivo replaces any value above 20 with 10.
    /// </summary>
    [Tooltip("Orden de dibujo (menor = detrás). Niebla=5, HUD Panel≥50: las coordenadas van entre medias.")]
    [SerializeField] private int ordenCapaCuadricula = 10;

    /// <summary>
    /// Used only when the top panel can't be measured and the device is not mobile; mobile devices
    /// get 100 instead.
    /// </summary>
    [Tooltip("Alto reservado para la barra de menú superior; la franja X queda justo debajo (ref. 1920×1080).")]
    [SerializeField] private float espacioReservadoMenuSuperior = 80f;

    [SerializeField] private int fontSize = 13;
    [SerializeField] private Color colorTexto = new Color(0.95f, 0.96f, 1f, 0.98f);
    [SerializeField] private Color colorFranja = new Color(0.04f, 0.06f, 0.1f, 0.62f);
    [Tooltip("Alto de la banda superior (píxeles de referencia 1920×1080).")]
    [SerializeField] private float alturaFranjaSuperior = 28f;
    [Tooltip("Ancho de la banda izquierda.")]
    [SerializeField] private float anchoFranjaIzquierda = 38f;
    /// <summary>
    /// When false, LateUpdate returns at once and the labels already shown stay as they are.
    /// </summary>
    [SerializeField] private bool activo = true;

    private Camera _cam;
    private Canvas _canvas;
    private RectTransform _labelsRoot;
    private RectTransform _franjaSuperior;
    private RectTransform _panelSuperior;
    /// <summary>
    /// The pools only grow; entries past the number needed in a refresh are deactivated rather than
    /// destroyed.
    /// </summary>
    private readonly List<TextMeshProUGUI> _poolSuperior = new List<TextMeshProUGUI>(48);
    private readonly List<TextMeshProUGUI> _poolIzquierda = new List<TextMeshProUGUI>(48);
    /// <summary>
    /// A reused buffer for GetWorldCorners, so measuring the menu allocates nothing each frame.
    /// </summary>
    private readonly Vector3[] _esquinas = new Vector3[4];
    /// <summary>
    /// The NaN component makes the first comparison in LateUpdate fail, so the first frame always
    /// refreshes.
    /// </summary>
    private Vector4 _ultimaVista = new Vector4(float.NaN, 0f, 0f, 0f);
    private float _proxBusquedaUi;
    /// <summary>
    /// The menu height measured this frame; AltoMenuReservado recomputes it while it is zero or
    /// less.
    /// </summary>
    private float _altoMenuFrame;
    /// <summary>
    /// Holds screen width, screen height and the camera's X rotation from the last refresh.
    /// </summary>
    private Vector3 _ultimaPantalla;

    private void Awake()
    {
        _cam = GetComponent<Camera>();
    }

    /// <summary>
    /// The canvas is a separate root object, not a child of this one, so it has to be destroyed
    /// explicitly.
    /// </summary>
    private void OnDestroy()
    {
        if (_canvas != null)
            Destroy(_canvas.gameObject);
    }

    private void LateUpdate()
    {
        // The bounds come from an orthographic projection, so perspective cameras are skipped.
        if (!activo || _cam == null || !_cam.orthographic)
            return;

        // On the first frame _proxBusquedaUi is still 0, so the search runs immediately.
        bool reclasificarUi = Time.unscaledTime >= _proxBusquedaUi;
        if (reclasificarUi)
        {
            _proxBusquedaUi = Time.unscaledTime + 1f;
            AsegurarHudDelante();
            if (_panelSuperior == null)
            {
                // The name lookup repeats only while the panel has not been found; once found, the
                // reference is kept.
                var menu = GameObject.Find("PanelSuperior");
                _panelSuperior = menu != null ? menu.GetComponent<RectTransform>() : null;
            }
        }

        // The canvas must exist before the menu is measured, because CalcularAltoMenuReservado
        // needs _labelsRoot.
        AsegurarUi();
        _altoMenuFrame = CalcularAltoMenuReservado();

        var camCtrl = _cam.GetComponent<CameraController>();
        Vector2 puntoMirada = camCtrl != null
            ? camCtrl.PuntoMirada
            : new Vector2(_cam.transform.position.x, _cam.transform.position.y);
        Vector4 vista = new Vector4(puntoMirada.x, puntoMirada.y, _cam.orthographicSize, _altoMenuFrame);
        // Tilt is included so that rotating the camera also triggers a refresh.
        Vector3 pantalla = new Vector3(Screen.width, Screen.height, _cam.transform.eulerAngles.x);
        if (!reclasificarUi && vista == _ultimaVista && pantalla == _ultimaPantalla)
            return;

        _ultimaVista = vista;
        _ultimaPantalla = pantalla;
        Refrescar();
    }

    private int OrdenCapaEfectivo()
    {
        // For example, 15 stays 15 and 30 becomes 10, keeping the labels below the HUD, which is
        // forced to at least 50.
        if (ordenCapaCuadricula <= 20)
            return ordenCapaCuadricula;
        return 10;
    }

    /// <summary>Evita que el Canvas del Panel tape las coordenadas.</summary>
    private void AsegurarHudDelante()
    {
        var hud = GameObject.Find("Panel");
        if (hud == null)
            return;
        var cHud = hud.GetComponent<Canvas>();
        // The order is only ever raised, never lowered.
        if (cHud != null && cHud.sortingOrder < 50)
            cHud.sortingOrder = 50;
    }

    private void AsegurarUi()
    {
        // On later calls this only reapplies the sort order, so inspector changes take effect.
        if (_labelsRoot != null)
        {
            if (_canvas != null)
            {
                _canvas.overrideSorting = true;
                _canvas.sortingOrder = OrdenCapaEfectivo();
            }
            return;
        }

        var canvasGo = new GameObject("CuadriculaCoordenadasCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        _canvas = canvasGo.GetComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = OrdenCapaEfectivo();
        _canvas.overrideSorting = true;
        UiResponsive.AplicarScaler(canvasGo.GetComponent<CanvasScaler>());
        // Raycasting is switched off, and the strip images and texts also disable raycastTarget,
        // so the overlay doesn't take pointer input.
        canvasGo.GetComponent<GraphicRaycaster>().enabled = false;

        var canvasRt = canvasGo.GetComponent<RectTransform>();
        canvasRt.anchorMin = Vector2.zero;
        canvasRt.anchorMax = Vector2.one;
        canvasRt.sizeDelta = Vector2.zero;

        // The strips are created before the labels host, so they sit earlier among the siblings
        // and the labels draw over them.
        CrearFranja(canvasGo.transform, superior: true);
        CrearFranja(canvasGo.transform, superior: false);

        var labelsHost = new GameObject("Etiquetas", typeof(RectTransform));
        labelsHost.transform.SetParent(canvasGo.transform, false);
        _labelsRoot = labelsHost.GetComponent<RectTransform>();
        _labelsRoot.anchorMin = Vector2.zero;
        _labelsRoot.anchorMax = Vector2.one;
        _labelsRoot.sizeDelta = Vector2.zero;
    }

    private void CrearFranja(Transform parent, bool superior)
    {
        var franjaGo = new GameObject(superior ? "FranjaSuperior" : "FranjaIzquierda", typeof(RectTransform), typeof(Image));
        franjaGo.transform.SetParent(parent, false);
        var rt = franjaGo.GetComponent<RectTransform>();
        var img = franjaGo.GetComponent<Image>();
        img.color = colorFranja;
        img.raycastTarget = false;

        if (superior)
        {
            // The strip spans the full width below the menu; with a menu of 80 and a height of 28
            // it covers 80 to 108 units down from the top.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            float altoMenu = AltoMenuReservado();
            rt.offsetMax = new Vector2(0f, -altoMenu);
            rt.offsetMin = new Vector2(0f, -(altoMenu + alturaFranjaSuperior));
            _franjaSuperior = rt;
        }
        else
        {
            // The strip fills the full height, and centring it at half its width puts its left
            // edge at the screen edge.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(anchoFranjaIzquierda, 0f);
            rt.anchoredPosition = new Vector2(anchoFranjaIzquierda * 0.5f, 0f);
        }
    }

    private void Refrescar()
    {
        float altoMenu = AltoMenuReservado();
        // Recovers the strip by name if the reference has been lost.
        if (_franjaSuperior == null && _canvas != null)
            _franjaSuperior = _canvas.transform.Find("FranjaSuperior") as RectTransform;
        if (_franjaSuperior != null)
        {
            _franjaSuperior.offsetMax = new Vector2(0f, -altoMenu);
            _franjaSuperior.offsetMin = new Vector2(0f, -(altoMenu + alturaFranjaSuperior));
        }

        var camCtrl = _cam.GetComponent<CameraController>();
        Vector2 puntoMirada = camCtrl != null
            ? camCtrl.PuntoMirada
            : new Vector2(_cam.transform.position.x, _cam.transform.position.y);
        var c = new Vector3(puntoMirada.x, puntoMirada.y, 0f);
        MapaPantalla.BoundsOrthoLogicos(_cam, puntoMirada, out float left, out float right, out float bottom, out float top);

        // The grid covers world -50..50; clamping the view to that range keeps labels from
        // appearing beyond the map.
        const float limiteMin = -50f;
        const float limiteMax = 50f;

        int ixMin = CodigoCuadricula.IndiceDesdeMundo(Mathf.Max(left, limiteMin), limiteMin, limiteMax);
        int ixMax = CodigoCuadricula.IndiceDesdeMundo(Mathf.Min(right, limiteMax), limiteMin, limiteMax);
        int iyMin = CodigoCuadricula.IndiceDesdeMundo(Mathf.Max(bottom, limiteMin), limiteMin, limiteMax);
        int iyMax = CodigoCuadricula.IndiceDesdeMundo(Mathf.Min(top, limiteMax), limiteMin, limiteMax);

        int slotSuperior = 0;
        // If the view lies wholly outside the grid, min exceeds max and no labels are produced.
        if (ixMin <= ixMax)
        {
            for (int ix = ixMin; ix <= ixMax; ix++)
            {
                float worldX = CodigoCuadricula.MundoDesdeIndiceX(ix, limiteMin, limiteMax);
                var tmp = ObtenerSuperior(slotSuperior++);
                tmp.text = CodigoCuadricula.TextoXDosDigitos(ix);
                ColocarSuperior(tmp, worldX, c.y);
            }
        }
        // Hides the pool entries left over from a previous, wider view.
        DesactivarDesde(_poolSuperior, slotSuperior);

        int slotIzq = 0;
        if (iyMin <= iyMax)
        {
            for (int iy = iyMin; iy <= iyMax; iy++)
            {
                float worldY = CodigoCuadricula.MundoDesdeIndiceX(iy, limiteMin, limiteMax);
                var tmp = ObtenerIzquierda(slotIzq++);
                tmp.text = CodigoCuadricula.TextoY(iy, limiteMin, limiteMax);
                ColocarIzquierda(tmp, c.x, worldY);
            }
        }
        DesactivarDesde(_poolIzquierda, slotIzq);
    }

    private TextMeshProUGUI ObtenerSuperior(int i)
    {
        // Grows the pool until index i exists.
        while (_poolSuperior.Count <= i)
            _poolSuperior.Add(CrearTmp(esIzquierda: false));
        var t = _poolSuperior[i];
        t.gameObject.SetActive(true);
        return t;
    }

    private TextMeshProUGUI ObtenerIzquierda(int i)
    {
        while (_poolIzquierda.Count <= i)
            _poolIzquierda.Add(CrearTmp(esIzquierda: true));
        var t = _poolIzquierda[i];
        t.gameObject.SetActive(true);
        return t;
    }

    private TextMeshProUGUI CrearTmp(bool esIzquierda)
    {
        var go = new GameObject(esIzquierda ? "Y" : "X", typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(_labelsRoot, false);
        var tmp = go.GetComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null)
            tmp.font = TMP_Settings.defaultFontAsset;
        tmp.fontSize = fontSize;
        tmp.color = colorTexto;
        tmp.raycastTarget = false;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Overflow;
        if (esIzquierda)
        {
            tmp.alignment = TextAlignmentOptions.MidlineLeft;
        }
        else
        {
            tmp.alignment = TextAlignmentOptions.Center;
        }

        // Width 44 and height at least 18; with fontSize 13 the height is 19.
        tmp.rectTransform.sizeDelta = new Vector2(44f, Mathf.Max(18f, fontSize + 6f));
        return tmp;
    }

    private void ColocarSuperior(TextMeshProUGUI tmp, float worldX, float topY)
    {
        Vector3 screen = _cam.WorldToScreenPoint(new Vector3(worldX, topY, 0f));
        // A point behind the camera hides its label.
        if (screen.z <= 0f)
        {
            tmp.gameObject.SetActive(false);
            return;
        }

        var rootRect = _labelsRoot.rect;
        // If the conversion fails, the label stays active at its previous position, since
        // ObtenerSuperior already activated it.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_labelsRoot, screen, null, out Vector2 local))
            return;

        float altoMenu = AltoMenuReservado();
        // The root's origin is its centre; with a height of 1080, a menu of 80 and a strip of 28
        // this gives 540 - 80 - 14 = 446.
        float centroFranja = (rootRect.height * 0.5f) - altoMenu - (alturaFranjaSuperior * 0.5f);

        var trt = tmp.rectTransform;
        var center = new Vector2(0.5f, 0.5f);
        trt.anchorMin = center;
        trt.anchorMax = center;
        trt.pivot = new Vector2(0.5f, 0.5f);
        trt.anchoredPosition = new Vector2(local.x, centroFranja);

        tmp.gameObject.SetActive(true);
    }

    private void ColocarIzquierda(TextMeshProUGUI tmp, float leftX, float worldY)
    {
        Vector3 screen = _cam.WorldToScreenPoint(new Vector3(leftX, worldY, 0f));
        if (screen.z <= 0f)
        {
            tmp.gameObject.SetActive(false);
            return;
        }

        var rootRect = _labelsRoot.rect;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_labelsRoot, screen, null, out Vector2 local))
            return;

        // With a root width of 1920 and a strip of 38 this gives -960 + 19 = -941, the middle of
        // the left strip.
        float centroFranja = -rootRect.width * 0.5f + anchoFranjaIzquierda * 0.5f;
        var trt = tmp.rectTransform;
        var center = new Vector2(0.5f, 0.5f);
        trt.anchorMin = center;
        trt.anchorMax = center;
        trt.pivot = new Vector2(0.5f, 0.5f);
        trt.anchoredPosition = new Vector2(centroFranja, local.y);

        tmp.gameObject.SetActive(true);
    }

    /// <summary>Altura del panel superior + margen.</summary>
    private float AltoMenuReservado()
    {
        // Reuses this frame's measurement when there is one, so CrearFranja and Refrescar don't
        // measure again.
        if (_altoMenuFrame > 0f)
            return _altoMenuFrame;
        return CalcularAltoMenuReservado();
    }

    private float CalcularAltoMenuReservado()
    {
        var panel = _panelSuperior;
        if (panel != null && _labelsRoot != null)
        {
            // Corners come back as bottom-left, top-left, top-right, bottom-right; a null camera
            // is used because the canvas is an overlay.
            panel.GetWorldCorners(_esquinas);
            Vector2 arribaIzq = RectTransformUtility.WorldToScreenPoint(null, _esquinas[1]);
            Vector2 abajoIzq = RectTransformUtility.WorldToScreenPoint(null, _esquinas[0]);
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_labelsRoot, arribaIzq, null, out Vector2 locArriba) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_labelsRoot, abajoIzq, null, out Vector2 locAbajo))
            {
                float altoPanel = Mathf.Abs(locArriba.y - locAbajo.y);
                // Heights of 20 or less are treated as unmeasured; otherwise 4 units of margin are
                // added, for example 72 becomes 76.
                if (altoPanel > 20f)
                    return altoPanel + 4f;
            }
        }

        // Without a measurable panel, mobile devices reserve a fixed 100.
        if (OrientacionMovil.EsDispositivoMovil())
            return 100f;
        return espacioReservadoMenuSuperior;
    }

    private static void DesactivarDesde(List<TextMeshProUGUI> pool, int desde)
    {
        // Deactivates every entry from index desde to the end; a desde of 0 hides the whole pool.
        for (int i = desde; i < pool.Count; i++)
            pool[i].gameObject.SetActive(false);
    }
}
