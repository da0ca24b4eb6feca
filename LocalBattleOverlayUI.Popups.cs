/*
 * Builds and wires the battle HUD's pop-up lists for bullets, items and harpoons, plus the powder
 * and plates toggles and ammo selection for the local player. Each Ensure method looks up its
 * panel under the canvas by name, reuses it or creates a dark list panel, then creates each
 * missing row with CrearFilaLista or reads an existing one with LeerSlot, so repeated calls don't
 * duplicate rows or handlers. Popup position is a base point plus an offset saved in HudPrefs,
 * kept on HudPopupMover components. Each toggle closes the other two popups before showing its
 * own, and every open or close sets municionDirty. Click handlers look up local player references
 * lazily through FindLocalPlayerRefs.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Acciones de combate sobre el jugador local (ventana inferior izquierda).</summary>
public partial class LocalBattleOverlayUI : MonoBehaviour
{
    /// <summary>
    /// Gives a panel a 28 px drag bar named BarraMover, stretched across its top edge, and sets it
    /// up as a movable popup at its saved position. An existing bar is reused, so calling this
    /// again only refreshes the mover settings.
    /// </summary>
    void AsegurarPopupMovible(GameObject panel, string clave, Vector2 posBase)
    {
        if (panel == null)
            return;

        Transform h = panel.transform.Find("BarraMover");
        GameObject barra;
        if (h == null)
        {
            // The title is looked up before the bar exists; if present it is moved into the new
            // bar so it sits on the draggable strip.
            Transform tituloOld = panel.transform.Find("Titulo");
            barra = NewUI("BarraMover", panel.transform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1f), Vector2.zero,
                new Vector2(0, 28));
            Image bg = barra.AddComponent<Image>();
            bg.sprite = ObtenerSpriteUiBlanco();
            bg.color = new Color(0.14f, 0.11f, 0.07f, 0.98f);
            // The bar must take raycasts to receive the pointer events its HudPopupMover handles.
            bg.raycastTarget = true;
            if (tituloOld != null)
                tituloOld.SetParent(barra.transform, false);
        }
        else
            barra = h.gameObject;

        var mover = barra.GetComponent<HudPopupMover>();
        if (mover == null)
            mover = barra.AddComponent<HudPopupMover>();
        mover.ventana = panel.GetComponent<RectTransform>();
        mover.clave = clave;
        mover.posBase = posBase;

        // The panel root gets a second mover with the same window, key and base as the bar's, so
        // both carry identical settings.
        var rootMover = panel.GetComponent<HudPopupMover>();
        if (rootMover == null)
            rootMover = panel.AddComponent<HudPopupMover>();
        rootMover.ventana = panel.GetComponent<RectTransform>();
        rootMover.clave = clave;
        rootMover.posBase = posBase;

        // Applied last, after both movers exist, so the saved offset is placed onto the panel and
        // each mover's posBase.
        AplicarPosicionPopup(panel, clave, posBase);
    }

    void AplicarPosicionPopup(GameObject panel, string clave, Vector2 posBase)
    {
        if (panel == null)
            return;
        var rt = panel.GetComponent<RectTransform>();
        if (rt == null)
            return;
        // Passing true includes inactive children, and GetComponentsInChildren also returns the
        // panel's own mover, so every mover ends up with the new base.
        foreach (var m in panel.GetComponentsInChildren<HudPopupMover>(true))
        {
            if (m != null)
                m.posBase = posBase;
        }
        // Example: posBase (140, YFilaArriba + 6) with a stored offset of (10, -20) places the
        // panel at (150, YFilaArriba - 14).
        rt.anchoredPosition = posBase + HudPrefs.OffsetPopup(clave);
    }

    HudSlot CrearFilaLista(Transform parent, string name, string etiqueta, string iconoClave)
    {
        // Builds one list row: background button, icon, label and quantity text, returned as a
        // HudSlot whose fill is the row background. Height is fixed at ListaFilaH and
        // flexibleWidth 1 lets the list stretch the row across its width.
        var rowGo = NewUI(name, parent, Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(0f, ListaFilaH));
        var rowLe = rowGo.AddComponent<LayoutElement>();
        rowLe.minHeight = ListaFilaH;
        rowLe.preferredHeight = ListaFilaH;
        rowLe.flexibleWidth = 1f;
        var rowBg = rowGo.AddComponent<Image>();
        rowBg.sprite = ObtenerSpriteUiBlanco();
        rowBg.color = new Color(0.10f, 0.10f, 0.12f, 0.98f);
        var btn = rowGo.AddComponent<Button>();
        btn.targetGraphic = rowBg;
        // No transition, so pressing or hovering never tints the background.
        btn.transition = Selectable.Transition.None;

        var iconGo = NewUI("Icon", rowGo.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
            new Vector2(6f, 0f), new Vector2(34f, 34f));
        var icon = iconGo.AddComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        var iconSprite = HudIconos.Obtener(iconoClave);
        // With no sprite for the key the icon is disabled rather than drawn as an empty white
        // square.
        if (iconSprite != null)
        {
            icon.sprite = iconSprite;
            icon.color = Color.white;
            icon.enabled = true;
        }
        else
            icon.enabled = false;

        var labelGo = NewUI("Text", rowGo.transform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0f, 0.5f),
            Vector2.zero, Vector2.zero);
        var labelRt = labelGo.GetComponent<RectTransform>();
        // The label's left inset reuses ListaFilaH as the room kept for the icon; the right inset
        // of 52 clears most of the quantity column, which spans 8 to 56 px from the right edge.
        labelRt.offsetMin = new Vector2(ListaFilaH, 4);
        labelRt.offsetMax = new Vector2(-52, -4);
        var label = labelGo.AddComponent<TextMeshProUGUI>();
        EstiloTextoHud(label, 14f);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.text = etiqueta;
        label.enabled = true;

        var qty = NewUI("Qty", rowGo.transform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f),
            new Vector2(-8f, 0f), new Vector2(48f, 0f)).AddComponent<TextMeshProUGUI>();
        EstiloTextoHud(qty, 13f);
        qty.alignment = TextAlignmentOptions.MidlineRight;
        // The quantity starts empty.
        qty.text = "";

        return new HudSlot { btn = btn, fill = rowBg, icon = icon, label = label, qty = qty };
    }

    /// <summary>
    /// Sizes a list panel by row count: height 38 + 50 per row, clamped to 120..360, width
    /// ListaAncho. Example: 3 rows give 188, 5 give 288, 7 would give 388 and are clamped to 360, 0
    /// gives 120.
    /// </summary>
    void AjustarAltoLista(GameObject panel, int filas)
    {
        if (panel == null)
            return;
        var rtPanel = panel.GetComponent<RectTransform>();
        if (rtPanel == null)
            return;
        float alto = 38f + filas * 50f;
        rtPanel.sizeDelta = new Vector2(ListaAncho, Mathf.Clamp(alto, 120f, 360f));
    }

    /// <summary>Icono: clave en config o dataTeorica por defecto; si falta, pedirlo a la web/servidor.</summary>
    void PedirIconoClave(HudSlot slot, string clave, string fallbackHud)
    {
        // Does nothing if the slot or its icon is missing.
        if (slot?.icon == null)
            return;
        var local = HudIconos.Obtener(clave);
        // A local sprite for the key wins; otherwise the HUD fallback key is used, and the sprite
        // may still be null when neither exists.
        var sprite = local ?? HudIconos.Obtener(fallbackHud);
        AplicarIconoSlot(slot, sprite);
        // A local sprite ends the lookup; only a missing one leads to a remote request.
        if (local != null)
            return;
        // The URL comes from the admin setting first, then from the item catalogue's spriteUrl;
        // with neither, the fallback icon stays.
        string url = HudIconos.UrlAdmin(clave);
        if (string.IsNullOrWhiteSpace(url))
        {
            var info = ItemsCatalogo.Asegurar().Obtener(clave);
            if (info != null && !string.IsNullOrWhiteSpace(info.spriteUrl))
                url = info.spriteUrl;
        }
        if (string.IsNullOrWhiteSpace(url))
            return;
        var dest = slot.icon;
        UrlSprites.Asegurar().Pedir(url, sp =>
        {
            // dest is captured before the request; the null test uses Unity's object comparison,
            // so an icon destroyed meanwhile is skipped.
            if (dest != null && sp != null)
            {
                dest.sprite = sp;
                dest.color = Color.white;
                dest.enabled = true;
                if (slot.label != null)
                    slot.label.enabled = false;
            }
        });
    }

    void EnsureBalasPopup(Canvas canvas)
    {
        // When the canvas has no such child, the previously stored panel reference is kept.
        var ly = canvas != null ? canvas.transform.Find("BattleBalasPopup") : null;
        panelBalasPopup = ly != null ? ly.gameObject : panelBalasPopup;
        // A panel carrying a HorizontalLayoutGroup is destroyed and rebuilt below as a list; the
        // field is cleared at once so the next check creates a new panel.
        if (panelBalasPopup != null && panelBalasPopup.GetComponent<HorizontalLayoutGroup>() != null)
        {
            Destroy(panelBalasPopup);
            panelBalasPopup = null;
        }

        if (panelBalasPopup == null)
        {
            float balX = 140f;
            // A new panel is built with CrearPanelListaOscura at X 140; an existing one is made
            // movable and placed at (140, YFilaArriba + 6).
            panelBalasPopup = CrearPanelListaOscura(canvas.transform, "BattleBalasPopup", balX, "Balas");
        }
        else
        {
            float balX = 140f;
            AsegurarPopupMovible(panelBalasPopup, "balas", new Vector2(balX, YFilaArriba + 6f));
        }

        // Rows go into a child named Lista when present, otherwise straight into the panel.
        listaBalas = panelBalasPopup.transform.Find("Lista");
        if (listaBalas == null)
            listaBalas = panelBalasPopup.transform;

        // The hollow bullet row is created only once; later calls read its parts back with
        // LeerSlot.
        if (listaBalas.Find("BtnMunHueca") == null)
            slotMunHueca = CrearFilaLista(listaBalas, "BtnMunHueca", "Hueca", "hueca");
        else
            slotMunHueca = LeerSlot(listaBalas.Find("BtnMunHueca")?.gameObject);
        PedirIconoClave(slotMunHueca, "hueca", "hueca");

        // Must run before the copies below, which read slotMunFuego and slotMunLum.
        ReconstruirSlotsBalasAdmin(forzar: true);

        // The separate button and image fields mirror the slots, so code using them sees the
        // current rows.
        munBtnHueca = slotMunHueca?.btn;
        munImgHueca = slotMunHueca?.fill;
        munBtnFuego = slotMunFuego?.btn;
        munImgFuego = slotMunFuego?.fill;
        munBtnLum = slotMunLum?.btn;
        munImgLum = slotMunLum?.fill;

        // Listeners are cleared before adding, so repeated calls leave one toggle handler.
        if (slotBalas?.btn != null)
        {
            slotBalas.btn.onClick.RemoveAllListeners();
            slotBalas.btn.onClick.AddListener(ToggleBalasPopup);
        }
    }

    void EnsureItemsPopup(Canvas canvas)
    {
        // Same find, reuse or rebuild steps as the bullets popup, at X 252, with five item rows.
        var ly = canvas != null ? canvas.transform.Find("BattleItemsPopup") : null;
        panelItemsPopup = ly != null ? ly.gameObject : panelItemsPopup;
        if (panelItemsPopup != null && panelItemsPopup.GetComponent<HorizontalLayoutGroup>() != null)
        {
            Destroy(panelItemsPopup);
            panelItemsPopup = null;
        }

        if (panelItemsPopup == null)
        {
            float itemX = 252f;
            panelItemsPopup = CrearPanelListaOscura(canvas.transform, "BattleItemsPopup", itemX, "Items");
        }
        else
        {
            float itemX = 252f;
            AsegurarPopupMovible(panelItemsPopup, "items", new Vector2(itemX, YFilaArriba + 6f));
        }

        listaItems = panelItemsPopup.transform.Find("Lista");
        if (listaItems == null)
            listaItems = panelItemsPopup.transform;

        if (listaItems.Find("BtnItemLlaves") == null)
            slotItemLlaves = CrearFilaLista(listaItems, "BtnItemLlaves", "Llave de cofre", "llaves");
        else
            slotItemLlaves = LeerSlot(listaItems.Find("BtnItemLlaves")?.gameObject);

        if (listaItems.Find("BtnItemLlavesEvento") == null)
            slotItemLlavesEvento =
                CrearFilaLista(listaItems, "BtnItemLlavesEvento", "Llave de evento", "llaves_evento");
        else
            slotItemLlavesEvento = LeerSlot(listaItems.Find("BtnItemLlavesEvento")?.gameObject);

        if (listaItems.Find("BtnItemMojos") == null)
            slotItemMojos = CrearFilaLista(listaItems, "BtnItemMojos", "Botella de mojo", "mojos");
        else
            slotItemMojos = LeerSlot(listaItems.Find("BtnItemMojos")?.gameObject);

        if (listaItems.Find("BtnItemVelocidad") == null)
            slotItemVelocidad = CrearFilaLista(listaItems, "BtnItemVelocidad", "Impulso de velocidad", "velocidad");
        else
            slotItemVelocidad = LeerSlot(listaItems.Find("BtnItemVelocidad")?.gameObject);

        if (listaItems.Find("BtnItemReparar") == null)
            slotItemReparar = CrearFilaLista(listaItems, "BtnItemReparar", "Kit de reparación", "reparar");
        else
            slotItemReparar = LeerSlot(listaItems.Find("BtnItemReparar")?.gameObject);

        // Any row named BtnItemBalaReparar is removed from the items list.
        var viejoRep = listaItems.Find("BtnItemBalaReparar");
        if (viejoRep != null)
            Destroy(viejoRep.gameObject);

        // Keys without their own HUD icon fall back to the generic items icon.
        PedirIconoClave(slotItemLlaves, "llaves", "items");
        PedirIconoClave(slotItemLlavesEvento, "llaves_evento", "items");
        PedirIconoClave(slotItemMojos, "mojos", "items");
        PedirIconoClave(slotItemVelocidad, "velocidad", "velocidad");
        PedirIconoClave(slotItemReparar, "reparar", "reparar");

        // Labels are replaced with localized text through Loc.T, overriding the Spanish defaults
        // given to CrearFilaLista. They are re-enabled after the icon requests; PedirIconoClave's
        // callback disables a label whenever it delivers a sprite, so the final state depends on
        // when that callback runs.
        if (slotItemLlaves?.label != null)
        {
            slotItemLlaves.label.text = Loc.T("item.llave_cofre");
            slotItemLlaves.label.enabled = true;
        }

        if (slotItemLlavesEvento?.label != null)
        {
            slotItemLlavesEvento.label.text = Loc.T("item.llave_evento");
            slotItemLlavesEvento.label.enabled = true;
        }

        if (slotItemMojos?.label != null)
        {
            slotItemMojos.label.text = Loc.T("item.mojo");
            slotItemMojos.label.enabled = true;
        }

        if (slotItemVelocidad?.label != null)
        {
            slotItemVelocidad.label.text = Loc.T("item.impulso_velocidad");
            slotItemVelocidad.label.enabled = true;
        }

        if (slotItemReparar?.label != null)
        {
            slotItemReparar.label.text = Loc.T("item.kit_reparacion");
            slotItemReparar.label.enabled = true;
        }

        // Five rows: 38 + 5 * 50 = 288 px tall.
        AjustarAltoLista(panelItemsPopup, 5);

        // Only the speed and repair rows get click handlers in this method; the key and mojo rows
        // get none here.
        if (slotItemVelocidad?.btn != null)
        {
            slotItemVelocidad.btn.onClick.RemoveAllListeners();
            slotItemVelocidad.btn.onClick.AddListener(() =>
            {
                // The popup closes first, even if the local player can't be found.
                CerrarItemsPopup();
                if (localClick == null)
                    FindLocalPlayerRefs();
                // localClick is told the click belongs to the UI before the boost is tried, and
                // the row also consumes the map on pointer down.
                localClick?.ConsumirClickMapaPorUI();
                localClick?.IntentarUsarBoostVelocidad();
            });
            AsegurarPointerDownConsumirMapa(slotItemVelocidad.btn.gameObject);
        }

        if (slotItemReparar?.btn != null)
        {
            slotItemReparar.btn.onClick.RemoveAllListeners();
            slotItemReparar.btn.onClick.AddListener(() =>
            {
                CerrarItemsPopup();
                if (localVida == null)
                    FindLocalPlayerRefs();
                localVida?.IntentarRepararDesdeLocal();
            });
        }

        if (slotItems?.btn != null)
        {
            slotItems.btn.onClick.RemoveAllListeners();
            slotItems.btn.onClick.AddListener(ToggleItemsPopup);
        }
    }

    void ToggleBalasPopup()
    {
        if (panelBalasPopup == null)
            return;
        bool show = !panelBalasPopup.activeSelf;
        CerrarItemsPopup();
        CerrarArponesPopup();
        panelBalasPopup.SetActive(show);
        if (show)
            panelBalasPopup.transform.SetAsLastSibling();
        municionDirty = true;
    }

    void ToggleItemsPopup()
    {
        if (panelItemsPopup == null)
            return;
        bool show = !panelItemsPopup.activeSelf;
        if (panelBalasPopup != null)
            panelBalasPopup.SetActive(false);
        CerrarArponesPopup();
        panelItemsPopup.SetActive(show);
        if (show)
            panelItemsPopup.transform.SetAsLastSibling();
        municionDirty = true;
    }

    void CerrarItemsPopup()
    {
        if (panelItemsPopup != null && panelItemsPopup.activeSelf)
        {
            panelItemsPopup.SetActive(false);
            municionDirty = true;
        }
    }

    void CerrarBalasPopup()
    {
        if (panelBalasPopup != null && panelBalasPopup.activeSelf)
        {
            panelBalasPopup.SetActive(false);
            municionDirty = true;
        }

        CerrarItemsPopup();
        CerrarArponesPopup();
    }

    void EnsureArponesPopup(Canvas canvas)
    {
        // Like the other popups, but without the layout-group check, and the panel is always left
        // hidden at the end.
        var ly = canvas != null ? canvas.transform.Find("BattleArponesPopup") : null;
        if (ly != null)
            panelArponesPopup = ly.gameObject;

        if (panelArponesPopup == null)
        {
            float arpX = 196f;
            panelArponesPopup = CrearPanelListaOscura(canvas.transform, "BattleArponesPopup", arpX, "Arpones");
        }
        else
        {
            float arpX = 196f;
            AsegurarPopupMovible(panelArponesPopup, "arpones", new Vector2(arpX, YFilaArriba + 6f));
        }

        Transform lista = panelArponesPopup.transform.Find("Lista");
        if (lista == null)
            lista = panelArponesPopup.transform;

        // Any BtnArpNinguno row is removed, leaving only the three harpoon classes.
        var viejoNinguno = lista.Find("BtnArpNinguno");
        if (viejoNinguno != null)
            Destroy(viejoNinguno.gameObject);

        // Bronze, silver and gold map to classes 1, 2 and 3, the values handed to ElegirArpon.
        slotArpBronce = AsegurarFilaArpon(lista, "BtnArpBronce", "Arpones Bronce", 1);
        slotArpPlata = AsegurarFilaArpon(lista, "BtnArpPlata", "Arpones Plata", 2);
        slotArpOro = AsegurarFilaArpon(lista, "BtnArpOro", "Arpones Oro", 3);
        AjustarAltoLista(panelArponesPopup, 3);

        panelArponesPopup.SetActive(false);

        if (slotArpones?.btn != null)
        {
            slotArpones.btn.onClick.RemoveAllListeners();
            slotArpones.btn.onClick.AddListener(ToggleArponesPopup);
        }

        // Drag sources are wired only when a canvas is given.
        if (canvas != null)
            WireDragSources(canvas);
    }

    HudSlot AsegurarFilaArpon(Transform lista, string name, string label, int clase)
    {
        var t = lista.Find(name);
        var slot = t == null ? CrearFilaLista(lista, name, label, "arpones") : LeerSlot(t.gameObject);
        if (slot?.btn == null)
            return slot;
        if (slot.label != null)
        {
            slot.label.text = label;
            slot.label.enabled = true;
        }

        slot.btn.onClick.RemoveAllListeners();
        int claseArpon = clase;
        slot.btn.onClick.AddListener(() =>
        {
            if (localCombate == null)
                FindLocalPlayerRefs();
            ElegirArponUI(claseArpon);
            CerrarArponesPopup();
            RefreshMunicionVisual();
        });
        return slot;
    }

    void ElegirArponUI(int clase)
    {
        if (localCombate == null)
            FindLocalPlayerRefs();
        if (localCombate == null)
            return;
        localCombate.ElegirArpon(clase);
        municionDirty = true;
    }

    void CrearFilaArponSiFalta(Transform lista, string name, string label, int clase)
    {
        // Kept as a wrapper that discards the returned slot.
        AsegurarFilaArpon(lista, name, label, clase);
    }

    void ToggleArponesPopup()
    {
        if (panelArponesPopup == null)
            return;
        bool show = !panelArponesPopup.activeSelf;
        if (panelBalasPopup != null)
            panelBalasPopup.SetActive(false);
        CerrarItemsPopup();
        panelArponesPopup.SetActive(show);
        if (show)
            panelArponesPopup.transform.SetAsLastSibling();
        municionDirty = true;
    }

    void CerrarArponesPopup()
    {
        if (panelArponesPopup != null && panelArponesPopup.activeSelf)
        {
            panelArponesPopup.SetActive(false);
            municionDirty = true;
        }
    }

    (Button btn, Image img, TextMeshProUGUI txt) CreateBattleStyleButton(Transform parent, string name, string label,
        float width, float height)
    {
        // Builds a button in layers: a full-size frame in BattleButtonFrame that takes clicks, a
        // rim inset 1 px, a fill inset 3 px and a label inset 3 px. Rim and fill don't take
        // raycasts, so clicks reach the frame, the button's target graphic. The fill image is
        // returned so callers can recolor the inner area.
        var go = NewUI(name, parent, Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(width, height));
        var le = go.AddComponent<LayoutElement>();
        le.preferredWidth = width;
        le.preferredHeight = height;

        var frame = go.AddComponent<Image>();
        frame.sprite = ObtenerSpriteUiBlanco();
        frame.color = BattleButtonFrame;

        var rimGo = NewUI("Rim", go.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero,
            Vector2.zero);
        var rimRt = rimGo.GetComponent<RectTransform>();
        rimRt.offsetMin = new Vector2(1, 1);
        rimRt.offsetMax = new Vector2(-1, -1);
        var rim = rimGo.AddComponent<Image>();
        rim.sprite = ObtenerSpriteUiBlanco();
        rim.color = new Color(0.55f, 0.38f, 0.14f, 0.85f);
        rim.raycastTarget = false;

        var fillGo = NewUI("Fill", go.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero,
            Vector2.zero);
        var fillRt = fillGo.GetComponent<RectTransform>();
        fillRt.offsetMin = new Vector2(3, 3);
        fillRt.offsetMax = new Vector2(-3, -3);
        var fill = fillGo.AddComponent<Image>();
        fill.sprite = ObtenerSpriteUiBlanco();
        fill.color = BattleButtonBg;
        fill.raycastTarget = false;

        var btn = go.AddComponent<Button>();
        btn.targetGraphic = frame;
        btn.transition = Selectable.Transition.None;

        var labelGo = NewUI("Text", go.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero,
            Vector2.zero);
        var labelRt = labelGo.GetComponent<RectTransform>();
        labelRt.offsetMin = new Vector2(3, 3);
        labelRt.offsetMax = new Vector2(-3, -3);
        var txt = labelGo.AddComponent<TextMeshProUGUI>();
        // Buttons 42 px or taller get 12 pt text, shorter ones 13 pt.
        EstiloTextoHud(txt, height >= 42f ? 12f : 13f);
        txt.text = label;

        return (btn, fill, txt);
    }

    void HookPolPlacButtons()
    {
        if (btnTogglePolvora != null)
        {
            btnTogglePolvora.onClick.RemoveAllListeners();
            btnTogglePolvora.onClick.AddListener(() =>
            {
                if (localCombate == null)
                    FindLocalPlayerRefs();
                CerrarBalasPopup();
                if (localCombate != null)
                {
                    bool eq = !localCombate.activoPolvora;
                    HudPrefs.ActivoPolvora = eq;
                    localCombate.CmdSetActivoPolvora(eq);
                }

                municionDirty = true;
            });
        }

        if (btnTogglePlacas != null)
        {
            btnTogglePlacas.onClick.RemoveAllListeners();
            btnTogglePlacas.onClick.AddListener(() =>
            {
                if (localCombate == null)
                    FindLocalPlayerRefs();
                CerrarBalasPopup();
                if (localCombate != null)
                {
                    bool eq = !localCombate.activoPlacas;
                    HudPrefs.ActivoPlacas = eq;
                    localCombate.CmdSetActivoPlacas(eq);
                }

                municionDirty = true;
            });
        }
    }

    void ElegirMunicion(int clase)
    {
        if (localCombate == null)
            return;

        localCombate.claseMunicionLocal = clase;
        // The class is saved to HudPrefs as well as set on the local combat component.
        HudPrefs.ClaseMunicion = clase;
        int ev = EventoJefeServidor.TipoBalaEventoVisible();
        // The event bullet type is used only when the event type is positive and equals the chosen
        // class. Example: ev 3 and clase 3 give 1; ev 3 and clase 2, or ev 0, give 0.
        localCombate.tipoBalaLocal = ev > 0 && clase == ev ? 1 : 0;
        municionDirty = true;
    }
}
