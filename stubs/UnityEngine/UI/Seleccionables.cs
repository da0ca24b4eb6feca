// Stand-in for UnityEngine.UI controls: Selectable, Button (click fires onClick), Toggle (isOn fires onValueChanged), Slider, Scrollbar, ScrollRect (data only).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f) };
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        // Interactable if itself and every enclosing CanvasGroup allow it.
        public virtual bool IsInteractable() => interactable && CanvasGroup.Permite(transform, g => g.interactable);
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
        internal virtual void AlSeleccionar() { }
        internal virtual void AlDeseleccionar() { }
        internal bool Pulsable => IsActive() && IsInteractable();
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !Pulsable) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        bool encendido;
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public bool isOn { get => encendido; set => Poner(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Poner(value, false);
        void Poner(bool v, bool avisar) { if (encendido == v) return; encendido = v; if (avisar) onValueChanged.Invoke(v); }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !Pulsable) return;
            isOn = !isOn;
        }
    }

    /// <summary>
    /// Both classes are empty here, with no value or onValueChanged, which Unity's Slider and
    /// Scrollbar both have.
    /// </summary>
    public class Slider : Selectable { }

    public class Scrollbar : Selectable { }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// This is a plain stored number here. In Unity, reading it reflects, and setting it moves,
        /// the content's place inside the viewport.
        /// </summary>
        public float verticalNormalizedPosition { get; set; }
    }
}
