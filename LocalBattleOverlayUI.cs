/*
 * Builds and reconciles the battle HUD: an HP/EXP bar panel with a centre camera button, a logout
 * button at the canvas top-right, and two hotbar rows of action and quick slots. EnsureHotbarUI
 * treats the object named BattleHotbarAbajo as the marker. If it is missing, both rows and every
 * slot are created. If it is present, existing scene objects are looked up by name and only the
 * missing ones are created. Quick slots go through ConfigurarQuickDrop, which attaches a drop
 * handler and then hands drag setup to WireQuickSlotDrag with the saved action. These methods fill
 * class fields (hpFill, expFill, btnSalir, slotsQuick and the named slot fields) that the rest of
 * the class reads.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// In-battle HUD: hotbar, HP/EXP bars, centre camera button, logout button.
/// The logout button is cloned from the lobby's shop or shipyard button when one exists.
/// </summary>
public partial class LocalBattleOverlayUI : MonoBehaviour
{
    /// <summary>
    /// Lays out the bar panel: the HP bar hugs the panel's left edge 6 px in, the EXP bar mirrors
    /// it on the right edge, and the camera button sits at the centre. Each bar stacks a framed
    /// background, an inset rim, a dark inner track, a fill image and centred value text, with a
    /// coloured label box beside the track.
    /// </summary>
    private void CrearBarraHpExp(GameObject panel)
    {
        // ---- HP bar (left, x=6) ----
        GameObject hpBg = NewUI("HPOverlayFillBG", panel.transform,
            new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f),
            new Vector2(6f, 0f), new Vector2(330f, -6f));
        Image hpBgImg = hpBg.AddComponent<Image>();
        hpBgImg.sprite = ObtenerSpriteUiBlanco();
        hpBgImg.color  = BattleButtonFrame;
        GameObject hpRim = NewUI("Rim", hpBg.transform, Vector2.zero, Vector2.one,
            new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        RectTransform hpRimRt = hpRim.GetComponent<RectTransform>();
        // The 1 px inset on every side leaves a 1 px strip of the background's frame colour
        // visible around the rim.
        hpRimRt.offsetMin = new Vector2(1f, 1f); hpRimRt.offsetMax = new Vector2(-1f, -1f);
        Image hpRimImg = hpRim.AddComponent<Image>();
        hpRimImg.sprite = ObtenerSpriteUiBlanco();
        hpRimImg.color = new Color(0.55f, 0.38f, 0.14f, 0.7f);
        // The rim is decorative only, so it is kept out of raycasts and clicks are not caught by
        // it.
        hpRimImg.raycastTarget = false;

        GameObject hpInner = NewUI("HPInner", hpBg.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        RectTransform hpInnerRt = hpInner.GetComponent<RectTransform>();
        // The 44 px right inset makes room for the HP label placed further down: 2 px margin plus
        // 40 px width plus a 2 px gap. If the label's size or offset changes, change this value to
        // match.
        hpInnerRt.offsetMin = new Vector2(2f, 2f); hpInnerRt.offsetMax = new Vector2(-44f, -2f);
        hpInner.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.08f, 1f);

        GameObject hpFillGo = NewUI("HPOverlayFill", hpInner.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        hpFill = hpFillGo.AddComponent<Image>();
        hpFill.color = ColorHpFill;
        // fillAmount is assigned after the helper call, so the bar starts full no matter what the
        // helper leaves there.
        AsegurarBarraHpProporcional(hpFill);
        hpFill.fillAmount = 1f;

        GameObject hpTextGo = NewUI("HPOverlayText", hpInner.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        hpText = hpTextGo.AddComponent<TextMeshProUGUI>();
        EstiloTextoHud(hpText, 15f);
        // Placeholder text, shown until real HP values are written into hpText.
        hpText.text = "— / —";

        // Label "HP"
        GameObject hpLblGo = NewUI("HPLabel", hpBg.transform,
            new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f),
            new Vector2(-2f, 0f), new Vector2(40f, -4f));
        hpLblGo.AddComponent<Image>().color = new Color(0.05f, 0.18f, 0.07f, 1f);
        TextMeshProUGUI hpLabel = NewUI("T", hpLblGo.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero)
            .AddComponent<TextMeshProUGUI>();
        EstiloTextoHud(hpLabel, 13f);
        hpLabel.text = "HP";

        GameObject centerGo = NewUI("CenterCameraButton", panel.transform,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(36f, 32f));
        centerGo.AddComponent<Image>().color = BattleButtonFrame;
        GameObject centerInner = NewUI("Fill", centerGo.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        RectTransform centerInnerRt = centerInner.GetComponent<RectTransform>();
        centerInnerRt.offsetMin = new Vector2(2f, 2f);
        centerInnerRt.offsetMax = new Vector2(-2f, -2f);
        centerInner.AddComponent<Image>().color = new Color(0.08f, 0.16f, 0.28f, 1f);
        // The click handler is cleared before CenterCamera is added, so CenterCamera remains the
        // only runtime listener on this button.
        centerButton = centerGo.AddComponent<Button>();
        centerButton.onClick.RemoveAllListeners();
        centerButton.onClick.AddListener(CenterCamera);

        GameObject centerTextGo = NewUI("CenterCameraText", centerGo.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        TextMeshProUGUI centerText = centerTextGo.AddComponent<TextMeshProUGUI>();
        // The glyph size is taken from ExpBarAltura, so changing that constant also resizes the
        // "C".
        EstiloTextoHud(centerText, ExpBarAltura);
        centerText.text = "C";

        // ---- EXP bar (right, x=-6) ----
        GameObject expBg = NewUI("EXPOverlayFillBG", panel.transform,
            new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f),
            new Vector2(-6f, 0f), new Vector2(330f, -6f));
        // The EXP bar repeats the HP bar's frame and rim, but the label sits on the left and the
        // track is inset from the left instead.
        Image expBgImg = expBg.AddComponent<Image>();
        expBgImg.sprite = ObtenerSpriteUiBlanco();
        expBgImg.color  = BattleButtonFrame;
        GameObject expRim = NewUI("Rim", expBg.transform, Vector2.zero, Vector2.one,
            new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        RectTransform expRimRt = expRim.GetComponent<RectTransform>();
        expRimRt.offsetMin = new Vector2(1f, 1f); expRimRt.offsetMax = new Vector2(-1f, -1f);
        Image expRimImg = expRim.AddComponent<Image>();
        expRimImg.sprite = ObtenerSpriteUiBlanco();
        expRimImg.color = new Color(0.55f, 0.38f, 0.14f, 0.7f);
        expRimImg.raycastTarget = false;

        // Label "EXP" at left of EXP bar
        GameObject expLblGo = NewUI("EXPLabel", expBg.transform,
            new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f),
            new Vector2(2f, 0f), new Vector2(44f, -4f));
        expLblGo.AddComponent<Image>().color = new Color(0.06f, 0.12f, 0.28f, 1f);
        TextMeshProUGUI expLabel = NewUI("T", expLblGo.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero)
            .AddComponent<TextMeshProUGUI>();
        EstiloTextoHud(expLabel, 13f);
        expLabel.text = "EXP";

        GameObject expInner = NewUI("EXPInner", expBg.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        RectTransform expInnerRt = expInner.GetComponent<RectTransform>();
        // The 48 px left inset clears the EXP label: 2 px offset plus 44 px width plus a 2 px gap.
        expInnerRt.offsetMin = new Vector2(48f, 2f); expInnerRt.offsetMax = new Vector2(-2f, -2f);
        expInner.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.08f, 1f);

        GameObject expFillGo = NewUI("EXPOverlayFill", expInner.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        expFill = expFillGo.AddComponent<Image>();
        expFill.color        = ColorExpFill;
        expFill.sprite       = ObtenerSpriteUiBlanco();
        // Unlike the HP fill, the EXP fill is set up right here as a horizontal Filled image, so
        // fillAmount from 0 to 1 shows progress. It starts at 0 (empty).
        expFill.type         = Image.Type.Filled;
        expFill.fillMethod   = Image.FillMethod.Horizontal;
        expFill.fillAmount   = 0f;

        GameObject expTextGo = NewUI("EXPOverlayText", expInner.transform,
            Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        expText = expTextGo.AddComponent<TextMeshProUGUI>();
        EstiloTextoHud(expText, 15f);
        expText.text = "0";
    }

    /// <summary>
    /// Shared text style for HUD labels. The text is centred and white, and it is not a raycast
    /// target, so clicks reach the button underneath. It switches to the TMP default font only when
    /// one is configured. An existing Outline is reused rather than added again, so styling the
    /// same text twice does not stack outline effects.
    /// </summary>
    private static void EstiloTextoHud(TextMeshProUGUI tmp, float size)
    {
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.fontSize = size;
        tmp.color = Color.white;
        tmp.raycastTarget = false;
        if (TMP_Settings.defaultFontAsset != null) tmp.font = TMP_Settings.defaultFontAsset;
        Outline olc = tmp.GetComponent<Outline>();
        if (olc == null) olc = tmp.gameObject.AddComponent<Outline>();
        olc.effectColor = new Color(0f, 0f, 0f, 0.8f);
        olc.effectDistance = new Vector2(1f, -1f);
    }

    /// <summary>
    /// Makes sure a logout button named BtnSalir exists. If none is found, it clones the lobby's
    /// Tienda button, falls back to BtnAbrirAstillero, and builds a plain button if neither exists.
    /// On mobile the button is then hidden. Otherwise it is restyled with the lobby shop's colours
    /// and, unless it lives under PanelSuperior, moved to the canvas top-right.
    /// </summary>
    private void EnsureBotonSalirSuperior(Canvas canvas)
    {
        if (canvas == null) return;

        GameObject salirGo = GameObject.Find("BtnSalir");
        if (salirGo == null)
        {
            Button tiendaBtn = GameObject.Find("Tienda")?.GetComponent<Button>();
            if (tiendaBtn == null)
                tiendaBtn = GameObject.Find("BtnAbrirAstillero")?.GetComponent<Button>();
            if (tiendaBtn != null)
            {
                // Passing false keeps the clone's local layout values relative to the canvas
                // instead of preserving its world position.
                salirGo = Object.Instantiate(tiendaBtn.gameObject, canvas.transform, false);
                salirGo.name = "BtnSalir";
                // Any of the four toggle behaviours copied with the clone are removed, so clicking
                // the logout button does not also run them.
                foreach (var mb in salirGo.GetComponents<MonoBehaviour>())
                {
                    if (mb is TiendaToggle || mb is AstilleroToggle ||
                        mb is PerfilToggle || mb is MisionesToggle)
                        DestroyImmediate(mb);
                }
                // The graphic is read before the old Button is destroyed so the new Button can
                // reuse it. DestroyImmediate matters here: with a deferred Destroy, the later
                // GetComponent<Button> could still return the old component.
                Button old = salirGo.GetComponent<Button>();
                Graphic g = old != null ? old.targetGraphic : salirGo.GetComponent<Image>();
                if (old != null) DestroyImmediate(old);
                btnSalir = salirGo.AddComponent<Button>();
                if (g != null) btnSalir.targetGraphic = g;
                var tmpChild = salirGo.GetComponentInChildren<TextMeshProUGUI>(true);
                // Only the first TextMeshProUGUI found under the clone, including inactive ones,
                // is relabelled.
                if (tmpChild != null) tmpChild.text = Loc.T("menu.salir");
            }
            else
            {
                salirGo = NewUI("BtnSalir", canvas.transform,
                    new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                    new Vector2(-14f, -14f), new Vector2(96f, 34f));
                salirGo.AddComponent<Image>().color = BattleButtonBg;
                btnSalir = salirGo.AddComponent<Button>();
                TextMeshProUGUI t = NewUI("Text", salirGo.transform,
                    Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero)
                    .AddComponent<TextMeshProUGUI>();
                t.text = Loc.T("menu.salir");
                t.alignment = TextAlignmentOptions.Center;
                t.fontSize = 13f;
                t.color = Color.white;
                t.raycastTarget = false;
            }
        }

        // On mobile the button is deactivated and returned early, so none of the styling or
        // placement below runs.
        if (OrientacionMovil.EsDispositivoMovil())
        {
            salirGo.SetActive(false);
            return;
        }

        Transform lobbyPanel = GameObject.Find("PanelSuperior")?.transform;
        // IsChildOf is true for any descendant of PanelSuperior, and also for PanelSuperior
        // itself.
        bool enLobby = lobbyPanel != null && salirGo.transform.IsChildOf(lobbyPanel);

        btnSalir = salirGo.GetComponent<Button>();
        if (btnSalir == null) btnSalir = salirGo.AddComponent<Button>();
        if (btnSalir == null) return;

        Image img = salirGo.GetComponent<Image>();
        if (img != null) btnSalir.targetGraphic = img;

        Button tiendaLobby = lobbyPanel != null
            ? lobbyPanel.Find("Tienda")?.GetComponent<Button>()
            : null;

        // This brown is the fallback. When a Tienda button exists under PanelSuperior, its normal
        // colour is used instead so the two buttons match.
        Color botonMarron = new Color(0.54782593f, 0.33730618f, 0.021526502f, 1f);
        if (tiendaLobby != null) botonMarron = tiendaLobby.colors.normalColor;

        if (img != null) img.color = botonMarron;
        TextMeshProUGUI lblSalir = salirGo.GetComponentInChildren<TextMeshProUGUI>(true);
        TextMeshProUGUI lblTienda = tiendaLobby != null
            ? tiendaLobby.GetComponentInChildren<TextMeshProUGUI>(true)
            : null;
        if (lblSalir != null && lblTienda != null)
            lblSalir.color = lblTienda.color;

        // With transition set to None, hover and press leave the colour set above unchanged.
        // Navigation is a struct, so it is copied, edited and assigned back. Mode None keeps
        // keyboard or gamepad navigation from selecting this button.
        btnSalir.transition = Selectable.Transition.None;
        Navigation nav = btnSalir.navigation;
        nav.mode = Navigation.Mode.None;
        btnSalir.navigation = nav;

        // A button that sits inside the lobby panel keeps the lobby's layout and is not moved.
        if (enLobby) return;

        RectTransform rt = salirGo.GetComponent<RectTransform>();
        if (rt != null)
        {
            // SetParent with false keeps the local values, which are then overwritten. Anchors and
            // pivot go to the top-right corner, and (-14, -14) places the 96×34 button 14 px in
            // from that corner, the same as the freshly built fallback.
            rt.SetParent(canvas.transform, false);
            rt.anchorMin        = new Vector2(1f, 1f);
            rt.anchorMax        = new Vector2(1f, 1f);
            rt.pivot            = new Vector2(1f, 1f);
            rt.sizeDelta        = new Vector2(96f, 34f);
            rt.anchoredPosition = new Vector2(-14f, -14f);
        }
    }

    /// <summary>
    /// Creates or reconciles the two hotbar rows. The quick-slot count per row is 6 on mobile and
    /// HotbarSlots otherwise. Both branches fill slotsQuick and the action-slot fields, then a
    /// fixed chain of setup calls runs on those fields.
    /// </summary>
    private void EnsureHotbarUI(Canvas canvas)
    {
        if (canvas == null) return;

        GameObject panel = GameObject.Find("BattleHotbarAbajo");
        GameObject arriba = GameObject.Find("BattleHotbarArriba");

        int slotsFila = HudMovil ? 6 : HotbarSlots;

        if (panel == null)
        {
            arriba = CrearFilaHotbar(canvas.transform, "BattleHotbarArriba", YFilaArriba, HudMovil ? 3 : 0);
            slotsQuick = new HudSlot[slotsFila];
            for (int i = 0; i < slotsFila; i++)
            {
                slotsQuick[i] = CrearSlotHotbar(arriba.transform, "BtnHotbarUp" + i,
                    "", null, false, HudMovil ? MovilSlotChico : 0f);
                ConfigurarQuickDrop(slotsQuick[i], i);
            }

            panel = CrearFilaHotbar(canvas.transform, "BattleHotbarAbajo", YFilaAbajo,
                HudMovil ? 4 : 0);

            // On mobile, fire and cancel are parented to the canvas rather than the lower row and
            // get their own sizes. The other action slots use MovilSlot.
            if (HudMovil)
            {
                slotReparar   = CrearSlotHotbar(panel.transform, "BtnReparar",      Loc.T("hud.repair"),    "reparar",   true, MovilSlot);
                slotVelocidad = CrearSlotHotbar(panel.transform, "BtnVelocidad",    Loc.T("hud.speed"),     "velocidad", true, MovilSlot);
                slotCohete    = CrearSlotHotbar(panel.transform, "BtnMunCohete",    Loc.T("hud.rocket"),    "cohete",    true, MovilSlot);
                slotPolvora   = CrearSlotHotbar(panel.transform, "BtnTogglePolvora",Loc.Item("polvora"),    "polvora",   true, MovilSlot);
                slotPlacas    = CrearSlotHotbar(panel.transform, "BtnTogglePlacas", Loc.Item("placas"),     "placas",    true, MovilSlot);
                slotBalas     = CrearSlotHotbar(panel.transform, "BtnBalas",        Loc.T("hud.bullets"),   "balas",     true, MovilSlot);
                slotArpones   = CrearSlotHotbar(panel.transform, "BtnArpones",      Loc.T("hud.harpoons"),  "arpones",   true, MovilSlot);
                slotItems     = CrearSlotHotbar(panel.transform, "BtnItems",        Loc.T("hud.items"),     "items",     true, MovilSlot);

                slotDisparar  = CrearSlotHotbar(canvas.transform, "BtnDisparar",    Loc.T("hud.fire"),      "disparar",  true, MovilDisparoTam);
                slotCancelar  = CrearSlotHotbar(canvas.transform, "BtnCancelar",    Loc.T("ui.cancel"),     "cancelar",  true, MovilCancelarTam);
            }
            else
            {
                slotDisparar  = CrearSlotHotbar(panel.transform, "BtnDisparar",    Loc.T("hud.fire"),     "disparar",  true, 0f);
                slotCancelar  = CrearSlotHotbar(panel.transform, "BtnCancelar",    Loc.T("ui.cancel"),    "cancelar",  true, 0f);
                slotReparar   = CrearSlotHotbar(panel.transform, "BtnReparar",     Loc.T("hud.repair"),   "reparar",   true, 0f);
                slotVelocidad = CrearSlotHotbar(panel.transform, "BtnVelocidad",   Loc.T("hud.speed"),    "velocidad", true, 0f);
                slotCohete    = CrearSlotHotbar(panel.transform, "BtnMunCohete",   Loc.T("hud.rocket"),   "cohete",    true, 0f);
                slotPolvora   = CrearSlotHotbar(panel.transform, "BtnTogglePolvora",Loc.Item("polvora"),   "polvora",   true, 0f);
                slotPlacas    = CrearSlotHotbar(panel.transform, "BtnTogglePlacas", Loc.Item("placas"),    "placas",    true, 0f);
                slotBalas     = CrearSlotHotbar(panel.transform, "BtnBalas",       Loc.T("hud.bullets"),  "balas",     true, 0f);
                slotArpones   = CrearSlotHotbar(panel.transform, "BtnArpones",     Loc.T("hud.harpoons"), "arpones",   true, 0f);
                slotItems     = CrearSlotHotbar(panel.transform, "BtnItems",       Loc.T("hud.items"),    "items",     true, 0f);
            }
        }
        else
        {
            // When the upper row is missing it is recreated. On desktop an existing upper row is
            // reset to YFilaArriba and HotbarAncho × HotbarSlot. On mobile, existing rows keep
            // their current RectTransforms.
            if (arriba == null)
                arriba = CrearFilaHotbar(canvas.transform, "BattleHotbarArriba", YFilaArriba,
                    HudMovil ? 3 : 0);
            else if (!HudMovil)
            {
                RectTransform arribaRt = arriba.GetComponent<RectTransform>();
                if (arribaRt != null)
                {
                    arribaRt.anchoredPosition = new Vector2(0f, YFilaArriba);
                    arribaRt.sizeDelta = new Vector2(HotbarAncho, HotbarSlot);
                }
            }

            if (!HudMovil)
            {
                RectTransform rtPanel = panel.GetComponent<RectTransform>();
                if (rtPanel != null)
                {
                    rtPanel.anchoredPosition = new Vector2(0f, YFilaAbajo);
                    rtPanel.sizeDelta = new Vector2(HotbarAncho, HotbarSlot);
                }
            }

            // slotsQuick is always rebuilt. Quick slots missing from the scene are created in the
            // upper row, and found ones are wrapped with LeerSlot. Each one is then given its drop
            // and drag wiring.
            slotsQuick = new HudSlot[slotsFila];
            for (int i = 0; i < slotsFila; i++)
            {
                GameObject up = GameObject.Find("BtnHotbarUp" + i);
                if (up == null && arriba != null)
                    slotsQuick[i] = CrearSlotHotbar(arriba.transform, "BtnHotbarUp" + i, "", null, false, 0f);
                else
                    slotsQuick[i] = LeerSlot(up);
                ConfigurarQuickDrop(slotsQuick[i], i);
            }
            if (HudMovil)
            {
                // Mobile uses only indexes 0–5, so scene slots from index 6 up to HotbarSlots-1
                // are deactivated rather than left visible.
                for (int i = 6; i < HotbarSlots; i++)
                {
                    GameObject extra = GameObject.Find("BtnHotbarUp" + i);
                    if (extra != null) extra.SetActive(false);
                }
            }

            // Objects named BtnAutoBalas or BtnAutoCohete are removed immediately if they are
            // present.
            GameObject legacyAutoBal = GameObject.Find("BtnAutoBalas");
            if (legacyAutoBal != null) DestroyImmediate(legacyAutoBal);
            GameObject legacyAutoCoh = GameObject.Find("BtnAutoCohete");
            if (legacyAutoCoh != null) DestroyImmediate(legacyAutoCoh);

            // In the reuse path, every action slot is located purely by its GameObject name, so
            // those names must stay in step with the creation branch above.
            slotDisparar = LeerSlot(GameObject.Find("BtnDisparar"));
            slotCancelar = LeerSlot(GameObject.Find("BtnCancelar"));
            slotReparar  = LeerSlot(GameObject.Find("BtnReparar"));
            slotVelocidad= LeerSlot(GameObject.Find("BtnVelocidad"));
            slotCohete   = LeerSlot(GameObject.Find("BtnMunCohete"));
            slotPolvora  = LeerSlot(GameObject.Find("BtnTogglePolvora"));
            slotPlacas   = LeerSlot(GameObject.Find("BtnTogglePlacas"));
            slotBalas    = LeerSlot(GameObject.Find("BtnBalas"));
            slotArpones  = LeerSlot(GameObject.Find("BtnArpones"));
            slotItems    = LeerSlot(GameObject.Find("BtnItems"));
        }

        // Both branches meet here, so each helper below sees slot fields populated by either
        // creation or lookup. Setting municionDirty last flags the ammunition display for code
        // that checks it.
        AsegurarAutoIndicador(slotDisparar, "AutoIndBalas", true);
        AsegurarAutoIndicador(slotCohete, "AutoIndCohete", false);
        AsegurarCantidadVisible(slotCohete);

        PedirIconoClave(slotDisparar, "disparar", "disparar");
        PedirIconoClave(slotCancelar, "cancelar", "cancelar");

        AsegurarCandadoHud(canvas);
        AplicarOffsetHotbar();
        VincularSlotsAccion();
        EnsureBalasPopup(canvas);
        EnsureArponesPopup(canvas);
        EnsureItemsPopup(canvas);
        WireDragSources(canvas);
        CargarQuickSlotsGuardados();
        HookPolPlacButtons();
        HookMunButtons();
        HookActionButtons();
        AsegurarConsumoClicHud();
        municionDirty = true;
    }

    // ------------------------------------------------------------------
    // Quick-slot drag & drop
    // ------------------------------------------------------------------
    private void ConfigurarQuickDrop(HudSlot slot, int index)
    {
        // The slot's GameObject is taken as the parent of its fill image, with a fallback to
        // lookup by the name "BtnHotbarUp"+index. If neither is found, the method returns without
        // wiring anything. An existing HotbarQuickDrop is reused, so calling this again only
        // overwrites its index and callbacks.
        GameObject go = null;
        if (slot?.fill != null)
            go = slot.fill.transform.parent.gameObject;
        if (go == null)
            go = GameObject.Find("BtnHotbarUp" + index);
        if (go == null) return;

        HotbarQuickDrop drop = go.GetComponent<HotbarQuickDrop>();
        if (drop == null) drop = go.AddComponent<HotbarQuickDrop>();
        drop.index = index;
        drop.alClick = EjecutarQuickSlot;
        drop.alClear = LimpiarQuickSlot;
        AsegurarPointerDownConsumirMapa(go);

        // The drag source starts with the action stored for this index in HudPrefs.
        WireQuickSlotDrag(go, index, HudPrefs.GetQuickSlot(index));
    }

    private void WireQuickSlotDragDesdeSlot(int index, string actionId)
    {
        // Finds the quick slot's object the same way as ConfigurarQuickDrop, but takes the action
        // from the caller rather than from HudPrefs. An index outside slotsQuick (for example -1)
        // falls back to the name lookup, and a null result makes WireQuickSlotDrag return.
        GameObject go = null;
        if (slotsQuick != null && index >= 0 && index < slotsQuick.Length
            && slotsQuick[index]?.fill != null)
            go = slotsQuick[index].fill.transform.parent.gameObject;
        if (go == null)
            go = GameObject.Find("BtnHotbarUp" + index);
        WireQuickSlotDrag(go, index, actionId);
    }

    private void WireQuickSlotDrag(GameObject go, int index, string actionId)
    {
        if (go == null) return;

        // An existing drag source is reused and reconfigured rather than duplicated. A null action
        // is passed as "". The sprite is supplied as a lambda, so SpriteDeAccion runs when the
        // source invokes it rather than once at wiring time.
        HotbarDragSource src = go.GetComponent<HotbarDragSource>();
        if (src == null) src = go.AddComponent<HotbarDragSource>();

        Canvas canvas = go.GetComponentInParent<Canvas>();
        string icoKey = IconoDeAccion(actionId);
        src.Configurar(
            actionId ?? "",
            icoKey,
            EtiquetaDeAccion(actionId),
            canvas,
            () => SpriteDeAccion(actionId),
            ResolverQuickBajoPuntero,
            OnDropEnQuick,
            index);
    }

    /// <summary>
    /// Returns null for a null or empty id. Ids of the form "bala:N" take the text after the
    /// 5-character prefix. For example, "bala:2" parses to 2 and calls SpriteTipoBalaAhora(2). If
    /// the parse fails, as with "bala:x", or the id has another form, the sprite comes from
    /// HudIconos using IconoDeAccion.
    /// </summary>
    private Sprite SpriteDeAccion(string actionId)
    {
        if (string.IsNullOrEmpty(actionId)) return null;
        if (actionId.StartsWith("bala:") && int.TryParse(actionId.Substring(5), out int t))
            return SpriteTipoBalaAhora(t);
        return HudIconos.Obtener(IconoDeAccion(actionId));
    }
}
