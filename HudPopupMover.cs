/*
 * Moves a window by dragging a handle and saves its final position in HudPrefs. The position is
 * stored relative to posBase, as the offset for key clave.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Arrastrar ventana completa por barra superior (Inventario, Tienda…).
/// </summary>
public class HudPopupMover : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public string clave = "balas";
    public RectTransform ventana;
    public Vector2 posBase;

    private Vector2 _posIni;
    private Vector2 _punteroIni;
    private Canvas _canvas;
    private bool _arrastrando;

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (ventana == null) return;
        _arrastrando = true;
        _canvas = ventana.GetComponentInParent<Canvas>();
        _posIni = ventana.anchoredPosition;
        _punteroIni = eventData.position;
        // Clears the UI selection and puts the window last among its siblings so it draws above
        // them.
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);
        ventana.SetAsLastSibling();
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!_arrastrando || ventana == null) return;
        Camera cam = null;
        // A screen-space overlay canvas needs no camera; other render modes convert through the
        // canvas's world camera.
        if (_canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            cam = _canvas.worldCamera;

        RectTransform parent = _canvas != null ? _canvas.transform as RectTransform : ventana.parent as RectTransform;
        if (parent == null) return;

        // The press point and the current point are both converted into the parent's local space
        // on each drag event, and their difference is added to the start position, so canvas scale
        // does not distort the movement.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, _punteroIni, cam, out Vector2 locIni);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, cam, out Vector2 locAhora);

        ventana.anchoredPosition = _posIni + (locAhora - locIni);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!_arrastrando) return;
        _arrastrando = false;
        if (ventana == null) return;
        HudPrefs.SetOffsetPopup(clave, ventana.anchoredPosition - posBase);
    }
}
