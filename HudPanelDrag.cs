/*
 * Drags the battle hotbar rows, the HP/EXP row and the lock button together by one offset kept in
 * HudPrefs. During the drag the offset is applied live through the battle overlay, or by placing
 * the named objects directly when no overlay exists. On release the offset is written to HudPrefs
 * and reapplied. A static flag records that the pointer moved far enough to count as a drag, so
 * click handlers can consume it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Arrastra panel barra de acciones + fila HP (eje +y arriba).</summary>
public class HudPanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private static readonly string[] Bloque =
    {
        "BattleHotbarAbajo", "BattleHotbarArriba",
        "HudHpExpRow", "HudLockButton"
    };

    private RectTransform _rt;
    private Vector2 _startOffset;
    private Vector2 _pointerStart;
    private bool _arrastrando;
    /// <summary>
    /// Shared by every instance; set once a drag passes UmbralArrastre and cleared by
    /// ConsumirSiArrastro.
    /// </summary>
    private static bool _arrastroReciente;

    /// <summary>
    /// Pixels of pointer travel, compared squared, so 196 against sqrMagnitude.
    /// </summary>
    private const float UmbralArrastre = 14f;

    private void Awake()
    {
        _rt = GetComponent<RectTransform>();
        // Adds a nearly transparent Image when there is no Graphic, so the object is hit by
        // raycasts and receives drag events.
        if (GetComponent<Graphic>() == null)
        {
            Image img = gameObject.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.01f);
            img.raycastTarget = true;
        }
        else if (GetComponent<Graphic>() is Graphic g)
            g.raycastTarget = true;
    }

    /// <summary>True si hubo un arrastre reciente; consume la marca.</summary>
    public static bool ConsumirSiArrastro()
    {
        if (!_arrastroReciente) return false;
        _arrastroReciente = false;
        return true;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (HudPrefs.UiBloqueado) return;
        if (_rt == null) _rt = GetComponent<RectTransform>();
        _arrastrando = true;
        // The drag starts from the saved offset, not from the current transform.
        _startOffset = new Vector2(HudPrefs.UiHotbarOffsetX, HudPrefs.UiHotbarOffsetY);
        _pointerStart = eventData.position;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!_arrastrando || HudPrefs.UiBloqueado) return;
        // Offset is the start offset plus the raw screen-pixel delta, e.g. start (0,10) and a
        // pointer move of (30,-5) give (30,5).
        Vector2 d = eventData.position - _pointerStart;
        if (d.sqrMagnitude >= UmbralArrastre * UmbralArrastre) _arrastroReciente = true;
        float dragX = _startOffset.x + d.x;
        float dragY = _startOffset.y + d.y;
        AplicarOffsetEnEscena(dragX, dragY);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!_arrastrando) return;
        _arrastrando = false;
        // If the HUD became locked during the drag, the drag ends without saving.
        if (HudPrefs.UiBloqueado) return;
        Vector2 d = eventData.position - _pointerStart;
        if (d.sqrMagnitude >= UmbralArrastre * UmbralArrastre) _arrastroReciente = true;
        float finalX = _startOffset.x + d.x;
        float finalY = _startOffset.y + d.y;
        HudPrefs.UiHotbarOffsetX = finalX;
        HudPrefs.UiHotbarOffsetY = finalY;
        LocalBattleOverlayUI.AplicarOffsetHotbarEstatico();
    }

    private static void AplicarOffsetEnEscena(float ox, float oy)
    {
        // Prefers the overlay's own layout; otherwise each named object is positioned directly,
        // and missing ones are skipped.
        LocalBattleOverlayUI interfazBatalla = UnityEngine.Object.FindFirstObjectByType<LocalBattleOverlayUI>();
        if (interfazBatalla != null)
        {
            interfazBatalla.AplicarOffsetHotbarCon(ox, oy);
            return;
        }
        SetPos("BattleHotbarAbajo", ox, LocalBattleOverlayUI.YFilaAbajoPublica + oy);
        SetPos("BattleHotbarArriba", ox, LocalBattleOverlayUI.YFilaArribaPublica + oy);
        SetPos("HudHpExpRow", ox, LocalBattleOverlayUI.YFilaHpPublica + oy);
        // The lock button sits 10 units past half the hotbar width, 556 * 0.5 + 10 = 288 plus the
        // x offset, and 26 above the upper row.
        float anchoHotbar = 556f;
        SetPos("HudLockButton",
            (anchoHotbar * 0.5f) + 10f + ox,
            LocalBattleOverlayUI.YFilaArribaPublica + 26f + oy);
    }

    private static void SetPos(string name, float x, float y)
    {
        GameObject go = GameObject.Find(name);
        if (go == null) return;
        RectTransform rt = go.GetComponent<RectTransform>();
        if (rt != null)
            rt.anchoredPosition = new Vector2(x, y);
    }
}
