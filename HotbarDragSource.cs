/*
 * Turns a press-and-hold on an action slot into a drag that carries the action to a quick slot. A
 * press records the time, and once it has been held for HoldSeg either OnDrag or the Update poll
 * starts the drag. Starting the drag builds a floating ghost icon under the canvas that follows
 * the pointer. On release, through OnPointerUp or OnEndDrag, resolverQuickBajoPuntero is asked
 * which quick slot is under the pointer, and the action id, that index and origenQuickIndex go to
 * alSoltarEnQuick. A flag set at drag start lets a click handler on the same object skip the click
 * that follows a drag.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Slot de la barra de acciones: arrastrar al “quick slot” (botón inferior)
/// igual que se arrastra un ítem al hotbar del backpack clásico.
/// </summary>
public class HotbarDragSource : MonoBehaviour,
    IPointerDownHandler,
    IDragHandler,
    IPointerUpHandler,
    IBeginDragHandler,
    IEndDragHandler
{
    public string actionId;
    public string iconoClave;
    public string etiqueta;
    /// <summary>
    /// Preferred icon source for the ghost. When it is null or returns null, the icon is looked up
    /// in HudIconos by iconoClave, and failing that the ghost becomes a tinted box showing the
    /// label.
    /// </summary>
    public Func<Sprite> resolverIcono;
    /// <summary>
    /// Called on release with the action id, the quick slot index under the pointer (-1 when no
    /// resolver is set) and origenQuickIndex.
    /// </summary>
    public Action<string, int, int> alSoltarEnQuick;

    /// <summary>Índice del quick slot cuando el origen es una barra rápida (1‑4).</summary>
    public int origenQuickIndex = -1;

    /// <summary>
    /// Returns the quick slot currently under the pointer; its result is passed on unchanged as the
    /// drop target.
    /// </summary>
    public Func<int> resolverQuickBajoPuntero;

    /// <summary>
    /// Seconds a press must last before a drag begins, so a short tap stays a click.
    /// </summary>
    private const float HoldSeg = 0.28f;
    /// <summary>
    /// Unscaled time of the last press, or -1 when no press is pending; both ways of starting a
    /// drag require it to be set.
    /// </summary>
    private float _downAt = -1f;
    private bool _dragging;
    private bool _consumioArrastre;
    private GameObject _ghost;
    private Canvas _canvas;
    private RectTransform _ghostRt;

    /// <summary>
    /// Read-once: returns true a single time after a drag started and clears the flag, so only the
    /// click right after a drag is affected.
    /// </summary>
    public bool ConsumioArrastre()
    {
        if (!_consumioArrastre)
            return false;
        _consumioArrastre = false;
        return true;
    }

    /// <summary>
    /// origenQuick stays -1 when the slot is not itself a quick slot. The canvas may be null; it is
    /// then looked up among the parents when the drag starts.
    /// </summary>
    public void Configurar(string id, string iconKey, string label, Canvas canvas,
        Func<Sprite> iconFn, Func<int> quickUnderPointer, Action<string, int, int> onDrop,
        int origenQuick = -1)
    {
        actionId = id;
        iconoClave = iconKey;
        etiqueta = label;
        _canvas = canvas;
        resolverIcono = iconFn;
        resolverQuickBajoPuntero = quickUnderPointer;
        alSoltarEnQuick = onDrop;
        origenQuickIndex = origenQuick;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        _downAt = Time.unscaledTime;
        _dragging = false;
        _consumioArrastre = false;
    }

    public void OnBeginDrag(PointerEventData eventData) { }

    public void OnDrag(PointerEventData eventData)
    {
        // Pointer movement alone does not start a drag; the press must also be older than HoldSeg,
        // measured in unscaled time so the game's time scale has no effect.
        if (!_dragging && _downAt > 0f && Time.unscaledTime - _downAt >= HoldSeg)
            EmpezarDrag(eventData);

        if (_dragging && _ghostRt != null)
            MoverGhost(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // TerminarDrag clears _dragging, so when both pointer-up and end-drag arrive for one
        // release the drop callback runs only once.
        if (_dragging)
            TerminarDrag(eventData);
        _downAt = -1f;
        _dragging = false;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (_dragging)
            TerminarDrag(eventData);
        _dragging = false;
        _downAt = -1f;
    }

    private void Update()
    {
        // Covers a press that is held still: without pointer motion OnDrag never fires, so the
        // hold is polled here on the left mouse button.
        if (_downAt < 0f || _dragging)
            return;
        if (Input.GetMouseButton(0) && Time.unscaledTime - _downAt >= HoldSeg)
        {
            // The synthetic event carries only the mouse position; its press camera is left unset.
            PointerEventData ped = new PointerEventData(EventSystem.current)
            {
                position = Input.mousePosition
            };
            EmpezarDrag(ped);
        }
    }

    private void EmpezarDrag(PointerEventData eventData)
    {
        // A second start while already dragging, or an empty action id, is ignored.
        if (_dragging || string.IsNullOrEmpty(actionId))
            return;
        _dragging = true;
        _consumioArrastre = true;

        if (_canvas == null)
            _canvas = GetComponentInParent<Canvas>();

        // Any leftover ghost is destroyed so a single one follows the pointer.
        if (_ghost != null)
            Destroy(_ghost);

        _ghost = new GameObject("HotbarDragGhost", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        _ghost.transform.SetParent(_canvas != null ? _canvas.transform : transform.root, false);
        _ghostRt = _ghost.GetComponent<RectTransform>();
        _ghostRt.sizeDelta = new Vector2(48f, 48f);

        Image img = _ghost.GetComponent<Image>();
        // The ghost ignores raycasts, here and through the CanvasGroup below, so the pointer can
        // still reach the quick slot underneath it.
        img.raycastTarget = false;

        Sprite sp = resolverIcono != null ? resolverIcono() : null;
        if (sp == null && !string.IsNullOrEmpty(iconoClave))
            sp = HudIconos.Obtener(iconoClave);
        if (sp != null)
        {
            img.sprite = sp;
            img.color = new Color(1f, 1f, 1f, 0.9f);
            img.preserveAspect = true;
        }
        else
        {
            // With no sprite, the ghost is a translucent blue square with the label, or with the
            // action id when the label is empty, stretched over the 48x48 ghost.
            img.color = new Color(0.2f, 0.7f, 1f, 0.55f);
            GameObject tObj = new GameObject("T", typeof(RectTransform), typeof(CanvasRenderer));
            tObj.transform.SetParent(_ghost.transform, false);
            TextMeshProUGUI tt = tObj.AddComponent<TextMeshProUGUI>();
            tt.text = string.IsNullOrEmpty(etiqueta) ? actionId : etiqueta;
            tt.fontSize = 11f;
            tt.alignment = TextAlignmentOptions.Center;
            tt.color = Color.white;
            tt.raycastTarget = false;
            RectTransform trt = tObj.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;
        }

        CanvasGroup cg = _ghost.AddComponent<CanvasGroup>();
        cg.blocksRaycasts = false;
        cg.interactable = false;
        MoverGhost(eventData);
    }

    private void MoverGhost(PointerEventData eventData)
    {
        if (_ghostRt == null || _canvas == null)
            return;
        RectTransform parent = _canvas.transform as RectTransform;
        Vector2 local;
        // Converts the screen position into the canvas's local space and places the ghost there.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position,
            eventData.pressEventCamera, out local);
        _ghostRt.anchoredPosition = local;
    }

    private void TerminarDrag(PointerEventData eventData)
    {
        // With no resolver the target index is -1.
        int quick = resolverQuickBajoPuntero != null ? resolverQuickBajoPuntero() : -1;
        alSoltarEnQuick?.Invoke(actionId, quick, origenQuickIndex);

        if (_ghost != null)
        {
            Destroy(_ghost);
            _ghost = null;
            _ghostRt = null;
        }
        _dragging = false;
    }

    /// <summary>
    /// Removes the ghost if the object is disabled mid-drag and resets the press, so a later enable
    /// starts clean.
    /// </summary>
    private void OnDisable()
    {
        if (_ghost != null)
            Destroy(_ghost);
        _ghost = null;
        _dragging = false;
        _downAt = -1f;
    }
}
