// Stand-in for UnityEngine.EventSystems: EventSystem (selection, raycast over the UI graphics), event data, handler interfaces, EventTrigger.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        /// <summary>
        /// Uses the current raycast's camera, whereas Unity takes this camera from the raycast made
        /// at press time.
        /// </summary>
        public Camera pressEventCamera => pointerCurrentRaycast.module != null ? pointerCurrentRaycast.module.eventCamera : null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public int sortingOrder, depth;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> activos = new List<EventSystem>();
        GameObject seleccionado;
        public static EventSystem current => activos.Count > 0 ? activos[0] : null;
        public GameObject currentSelectedGameObject => seleccionado;

        void OnEnable() { activos.Remove(this); activos.Add(this); }
        void OnDisable() => activos.Remove(this);

        /// <summary>
        /// Calls only Selectable components on the two objects; Unity instead sends deselect and
        /// select events to every IDeselectHandler and ISelectHandler there.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == seleccionado) return;
            var antes = seleccionado;
            seleccionado = selected;
            if (antes != null) foreach (var s in antes.GetComponents<Selectable>()) s.AlDeseleccionar();
            if (selected != null) foreach (var s in selected.GetComponents<Selectable>()) s.AlSeleccionar();
        }

        // Every enabled raycaster's hits, topmost first: higher canvas order, then later in drawing order.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in FindObjectsByType<BaseRaycaster>(FindObjectsSortMode.None))
                if (r.IsActive()) r.Raycast(eventData, raycastResults);
            // Sorts only by sortingOrder and depth; Unity also weighs camera depth, sorting layer
            // and distance.
            var orden = raycastResults.OrderByDescending(x => x.sortingOrder).ThenByDescending(x => x.depth).ToList();
            raycastResults.Clear();
            raycastResults.AddRange(orden);
        }
    }

    /// <summary>
    /// Empty here, so nothing reads input or dispatches pointer events, unlike Unity's module.
    /// </summary>
    public class StandaloneInputModule : UIBehaviour { }

    public enum EventTriggerType
    {
        PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected,
        Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel
    }

    /// <summary>
    /// Unity's EventTrigger also handles scroll, select, deselect, move, submit, cancel and similar
    /// events; this one does not, so entries of those types never fire.
    /// </summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }
        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }
        public List<Entry> triggers { get; set; } = new List<Entry>();

        void Ejecutar(EventTriggerType tipo, BaseEventData datos)
        {
            if (triggers == null) return;
            foreach (var e in triggers.ToArray()) if (e != null && e.eventID == tipo) e.callback?.Invoke(datos);
        }
        public virtual void OnPointerEnter(PointerEventData eventData) => Ejecutar(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerExit(PointerEventData eventData) => Ejecutar(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerDown(PointerEventData eventData) => Ejecutar(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Ejecutar(EventTriggerType.PointerUp, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Ejecutar(EventTriggerType.PointerClick, eventData);
        public virtual void OnBeginDrag(PointerEventData eventData) => Ejecutar(EventTriggerType.BeginDrag, eventData);
        public virtual void OnDrag(PointerEventData eventData) => Ejecutar(EventTriggerType.Drag, eventData);
        public virtual void OnEndDrag(PointerEventData eventData) => Ejecutar(EventTriggerType.EndDrag, eventData);
        public virtual void OnDrop(PointerEventData eventData) => Ejecutar(EventTriggerType.Drop, eventData);
    }
}
