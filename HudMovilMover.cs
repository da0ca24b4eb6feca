/*
 * Lets the player drag a HUD element around on mobile devices while the HUD is unlocked. The
 * element moves by the pointer delta converted to canvas units and clamped to a fixed range. On
 * release its position relative to PosicionBase is reported through GuardarOffset.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Desliza el HUD bonito en texto (HP/EXP) por el mapa en móvil.</summary>
public class HudMovilMover : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public Vector2 PosicionBase;
    public Action<Vector2> GuardarOffset;

    private RectTransform _rt;
    private Canvas _canvas;
    private Vector2 _ini;
    private Vector2 _ptr;
    private bool _activo;

    private void Awake()
    {
        _rt = GetComponent<RectTransform>();
        _canvas = GetComponentInParent<Canvas>();
    }

    private void Update()
    {
        var s = GetComponent<Slider>();
        if (s == null || !OrientacionMovil.EsDispositivoMovil()) return;
        // On mobile, a slider on this object is interactive only while the HUD is locked.
        s.interactable = HudPrefs.UiBloqueado;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (HudPrefs.UiBloqueado || !OrientacionMovil.EsDispositivoMovil()) return;
        if (_rt == null) _rt = GetComponent<RectTransform>();
        _activo = true;
        _ini = _rt.anchoredPosition;
        _ptr = eventData.position;
    }

    public void OnDrag(PointerEventData eventData)
    {
        // _activo is set only when OnBeginDrag accepted the drag, so drags begun while locked or
        // off mobile are ignored until they end.
        if (!_activo) return;
        Mover(eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!_activo) return;
        Mover(eventData);
        if (GuardarOffset != null && _rt != null)
            GuardarOffset(_rt.anchoredPosition - PosicionBase);
        _activo = false;
    }

    private void Mover(PointerEventData eventData)
    {
        if (_rt == null) return;
        float scale = 1f;
        Canvas c = _canvas != null ? _canvas.rootCanvas : GetComponentInParent<Canvas>();
        if (c != null) scale = Mathf.Max(0.01f, c.scaleFactor);
        // Screen pixels are divided by the root canvas scale, e.g. a 100 px move at scale 2 shifts
        // the element 50 units; the 0.01 floor avoids dividing by zero.
        Vector2 delta = (eventData.position - _ptr) / scale;
        Vector2 next = _ini + delta;
        // Keeps the anchored position within x 20..600 and y 20..900.
        next.x = Mathf.Clamp(next.x, 20f, 600f);
        next.y = Mathf.Clamp(next.y, 20f, 900f);
        _rt.anchoredPosition = next;
    }
}
