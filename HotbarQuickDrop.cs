/*
 * Quick slot button: a left click uses the slot and a right click clears it. A click that ends a
 * drag started on this same object is swallowed.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>Botón de quick slot: toque = usar, arrastre aquí = guardar desde la barra.</summary>
public class HotbarQuickDrop : MonoBehaviour, IDropHandler, IPointerClickHandler
{
    public int index;
    public Action<int> alClick;
    public Action<int> alClear;

    public void OnPointerClick(PointerEventData eventData)
    {
        HotbarDragSource src = GetComponent<HotbarDragSource>();
        if (src != null && src.ConsumioArrastre())
            return;
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            alClear?.Invoke(index);
            return;
        }
        alClick?.Invoke(index);
    }

    /// <summary>
    /// Left empty; the drop target is resolved by the drag source when it releases.
    /// </summary>
    public void OnDrop(PointerEventData eventData) { }
}
