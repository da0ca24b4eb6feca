/*
 * Forwards pointer events from this UI element to the MiniMapa set through Init, so the UI raycast
 * drives the minimap; before Init, events are dropped.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Retransmite clics del RawImage al MiniMapa (los UI raycast sí reciben OnPointerClick).
/// </summary>
public class MiniMapaClickRelay : MonoBehaviour,
    IPointerClickHandler,
    IBeginDragHandler,
    IDragHandler,
    IPointerDownHandler
{
    private MiniMapa _owner;

    public void Init(MiniMapa owner) => _owner = owner;

    public void OnPointerDown(PointerEventData eventData)
    {
        // A press calls the same begin-drag handler as OnBeginDrag, so the owner is notified on
        // press before any drag starts.
        _owner?.OnMinimapBeginDrag();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        _owner?.OnMinimapUIClick(eventData);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        _owner?.OnMinimapBeginDrag();
    }

    public void OnDrag(PointerEventData eventData)
    {
        _owner?.OnMinimapDrag(eventData);
    }
}
