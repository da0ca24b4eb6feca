/*
 * Lets the user drag a UI window with the pointer, moving it or, when redimensionar is set,
 * resizing it within fixed bounds. OnBeginDrag captures the window's starting position and size
 * and the pointer's screen position. OnDrag converts both the starting and current pointer
 * positions into the canvas's local space and applies their difference to the captured values, so
 * each frame is computed from the drag start rather than added up frame by frame. OnEndDrag clears
 * the drag flag, resets the cursor and passes the window to ChatUI.GuardarLayout.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ChatHudMover : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler
{
    public RectTransform ventana;
    public bool redimensionar;

    private Vector2 _posIni;
    private Vector2 _tamIni;
    private Vector2 _punteroIni;
    private Canvas _canvas;
    /// <summary>
    /// True only between an OnBeginDrag that found a window and OnEndDrag; OnDrag ignores events
    /// while it is false, and OnPointerExit leaves the cursor alone during a drag.
    /// </summary>
    private bool _arrastrando;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (redimensionar)
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto); // reactiva el cursor del sistema
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!_arrastrando)
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (ventana == null)
            return;

        _arrastrando = true;
        _canvas = ventana.GetComponentInParent<Canvas>();
        _posIni = ventana.anchoredPosition;
        _tamIni = ventana.sizeDelta;
        _punteroIni = eventData.position;

        // Deselects whatever UI object is currently selected when a drag starts.
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!_arrastrando || ventana == null)
            return;

        // Overlay canvases map screen points with a null camera; other render modes use the
        // canvas's world camera.
        Camera cam = null;
        if (_canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            cam = _canvas.worldCamera;

        RectTransform padre = _canvas != null ? _canvas.transform as RectTransform : ventana.parent as RectTransform;
        if (padre == null)
            return;

        Vector2 localPunteroIni;
        Vector2 localPunteroAhora;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(padre, _punteroIni, cam, out localPunteroIni);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(padre, eventData.position, cam, out localPunteroAhora);

        Vector2 delta = localPunteroAhora - localPunteroIni;

        if (redimensionar)
        {
            // Example: a start width of 400 plus a 600-unit move to the right gives 1000, which is
            // clamped to 920.
            float ancho = Mathf.Clamp(_tamIni.x + delta.x, 320f, 920f);
            float alto = Mathf.Clamp(_tamIni.y + delta.y, 210f, 720f);
            ventana.sizeDelta = new Vector2(ancho, alto);
        }
        else
        {
            ventana.anchoredPosition = _posIni + delta;
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        _arrastrando = false;
        // El cursor vuelve a la flecha estándar al soltar el ratón.
        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);

        // Guarda el nuevo tamaño/posición.
        ChatUI.GuardarLayout(ventana);
    }
}
