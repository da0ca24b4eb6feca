/*
 * Builds an on-screen camera joystick and a centre button, on mobile devices only, in their own
 * overlay canvas, and turns joystick drags into camera panning. Asegurar creates the UI and
 * attaches this component to the joystick base. Pointer events then store a direction in _dir, and
 * Update passes it each frame to CameraController.MirarA, which stops ship following. The centre
 * button calls ForzarSeguirJugador so the camera follows the ship again.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>Joystick de cámara en pantalla (solo móvil): arrastrarlo desplaza la vista; el botón la centra en el barco.</summary>
public class CameraJoystickUI : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Distance in canvas units the knob can travel from the centre; the base is twice this wide,
    /// so 120 units.
    /// </summary>
    const float Radio = 60f;
    /// <summary>
    /// Pan speed in map units per second at full deflection.
    /// </summary>
    const float Velocidad = 16f;

    private RectTransform _base;
    private RectTransform _pomo;
    /// <summary>
    /// Deflection inside the unit circle; zero means idle, and Update then does nothing.
    /// </summary>
    private Vector2 _dir;

    /// <summary>Crea el joystick y el botón de centrar una sola vez; en PC no hay nada que crear.</summary>
    public static void Asegurar()
    {
        // The canvas name doubles as the already-built check, so repeated calls create nothing
        // new.
        if (!OrientacionMovil.EsDispositivoMovil() || GameObject.Find("CameraJoystickCanvas") != null) return;

        var canvasGo = new GameObject("CameraJoystickCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        var canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 45;
        UiResponsive.AplicarScaler(canvasGo.GetComponent<CanvasScaler>());

        var joy = Crear("CamJoystick", canvasGo.transform, new Vector2(0f, 0.4f), new Vector2(110f, 0f), Radio * 2f, new Color(0f, 0f, 0f, 0.3f));
        var ui = joy.gameObject.AddComponent<CameraJoystickUI>();
        ui._base = joy;
        ui._pomo = Crear("Pomo", joy, new Vector2(0.5f, 0.5f), Vector2.zero, 56f, new Color(1f, 1f, 1f, 0.55f));
        // The knob ignores raycasts so presses on it land on the base, which holds the pointer
        // handlers.
        ui._pomo.GetComponent<Image>().raycastTarget = false;

        var btn = Crear("BtnCentrarCamaraMovil", canvasGo.transform, new Vector2(0f, 0.4f), new Vector2(110f, -110f), 64f, new Color(0.08f, 0.16f, 0.28f, 0.9f));
        btn.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            Camera.main?.GetComponent<CameraController>()?.ForzarSeguirJugador());
        var txt = new GameObject("Texto", typeof(RectTransform), typeof(TextMeshProUGUI));
        txt.transform.SetParent(btn, false);
        var rt = txt.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        var tmp = txt.GetComponent<TextMeshProUGUI>();
        tmp.text = Loc.T("cfg.center");
        tmp.fontSize = 16;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.raycastTarget = false;
    }

    static RectTransform Crear(string nombre, Transform padre, Vector2 ancla, Vector2 pos, float lado, Color color)
    {
        var go = new GameObject(nombre, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(padre, false);
        go.GetComponent<Image>().color = color;
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = ancla;
        rt.anchoredPosition = pos;
        rt.sizeDelta = new Vector2(lado, lado);
        return rt;
    }

    /// <summary>
    /// A press moves the knob at once, without waiting for a drag.
    /// </summary>
    public void OnPointerDown(PointerEventData e) => OnDrag(e);

    public void OnDrag(PointerEventData e)
    {
        // If the screen point can't be mapped onto the base, the previous direction is kept.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_base, e.position, e.pressEventCamera, out Vector2 local)) return;
        // Example: a touch 90 units right of centre gives (1.5, 0), which is clamped to (1, 0),
        // and the knob sits at (60, 0) on the rim.
        _dir = Vector2.ClampMagnitude(local / Radio, 1f);
        _pomo.anchoredPosition = _dir * Radio;
    }

    public void OnPointerUp(PointerEventData e)
    {
        _dir = Vector2.zero;
        _pomo.anchoredPosition = Vector2.zero;
    }

    private void Update()
    {
        if (_dir == Vector2.zero) return;
        CameraController cam = Camera.main != null ? Camera.main.GetComponent<CameraController>() : null;
        // Unscaled time keeps panning working while time is paused; at half deflection the view
        // moves 8 units per second, and MirarA clamps it to the map.
        if (cam != null) cam.MirarA(cam.PuntoMirada + _dir * Velocidad * Time.unscaledDeltaTime);
    }
}
