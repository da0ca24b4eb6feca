/*
 * Builds and keeps up the battle HUD's edit tools and layout: the auto-fire indicators on ammo
 * slots, a lock button that switches between locked and edit mode, drag handles, an on-screen edit
 * notice for the mobile layout, and the placement of hotbars, buttons and popups. Every element is
 * looked up by GameObject name and built only when that lookup finds nothing, so most methods can
 * run repeatedly and only refresh colors, text and positions. HudPrefs holds the shared state: the
 * UiBloqueado lock flag, the two auto-fire flags and the hotbar and popup offsets. Offsets flow
 * from AplicarOffsetHotbar or AplicarOffsetHotbarCon into either the desktop row positions or
 * PosicionarHotbarMovil, which also places the lock button and the popups. ForzarRebuildHud
 * destroys the named HUD objects and sets municionDirty on the overlay.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class LocalBattleOverlayUI : MonoBehaviour
{
    /// <summary>
    /// Ensures one auto-fire indicator named nombre on the slot's button: a transparent full-size
    /// root holding a tap area, a colored bar and an "A" badge. The host is the Button's object, or
    /// the fill image's parent when there is no Button. Track and badge images are cached in the
    /// bullet or rocket slide fields and colored from the matching HudPrefs flag.
    /// </summary>
    void AsegurarAutoIndicador(HudSlot slot, string nombre, bool esBalas)
    {
        // Exits when the slot is null or has neither a fill nor a button.
        if (slot?.fill == null && slot?.btn == null)
        {
            return;
        }

        GameObject btnGo = slot.btn != null ? slot.btn.gameObject : slot.fill.transform.parent.gameObject;
        if (btnGo == null)
        {
            return;
        }

        // Any child named SlideAutoBalas or SlideAutoCohete, chosen by esBalas, is removed before
        // the nombre indicator is ensured. DestroyImmediate removes it at once, so the Find calls
        // that follow cannot see it.
        Transform viejo = btnGo.transform.Find(esBalas ? "SlideAutoBalas" : "SlideAutoCohete");
        if (viejo != null)
        {
            DestroyImmediate(viejo.gameObject);
        }

        Transform root = btnGo.transform.Find(nombre);
        if (root == null)
        {
            // The root spans the whole button and takes no raycasts, so by itself it never blocks
            // taps on the button.
            GameObject rootGo = NewUI(nombre, btnGo.transform,
                Vector2.zero, Vector2.one,
                new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            Image rootImg = rootGo.AddComponent<Image>();
            rootImg.color = new Color(0f, 0f, 0f, 0f);
            rootImg.raycastTarget = false;

            // AutoHit covers the lower 45% of the button. Its image is almost invisible but is a
            // raycast target, and because it is drawn after the button's own graphic, taps on that
            // strip reach this Button and not the slot button.
            GameObject hitGo = NewUI("AutoHit", rootGo.transform,
                new Vector2(0f, 0f), new Vector2(1f, 0.45f),
                new Vector2(0.5f, 0f),
                Vector2.zero, Vector2.zero);
            Image hitImg = hitGo.AddComponent<Image>();
            hitImg.sprite = ObtenerSpriteUiBlanco();
            hitImg.color = new Color(1f, 1f, 1f, 0.01f);
            hitImg.raycastTarget = true;
            hitGo.AddComponent<Button>().transition = Selectable.Transition.None;
            hitGo.GetComponent<Button>().targetGraphic = hitImg;

            // Anchored to the bottom edge, the sizeDelta (-4, 6) makes the bar 4 px narrower than
            // the button and 6 px tall, and the position (0, 1) lifts it 1 px.
            Image bar = NewUI("AutoBar", rootGo.transform,
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0.5f, 0f),
                new Vector2(0f, 1f),
                new Vector2(-4f, 6f)).AddComponent<Image>();
            bar.sprite = ObtenerSpriteUiBlanco();
            bar.raycastTarget = false;

            // The badge is pinned to the top-right corner, inset by 1 px, 18 px wide and
            // ExpBarAltura tall. Unlike the bar, it is a raycast target with its own Button.
            GameObject badgeGo = NewUI("AutoBadge", rootGo.transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(1f, 1f),
                new Vector2(-1f, -1f),
                new Vector2(18f, ExpBarAltura));
            Image badgeImg = badgeGo.AddComponent<Image>();
            badgeImg.sprite = ObtenerSpriteUiBlanco();
            badgeImg.raycastTarget = true;
            badgeGo.AddComponent<Button>().transition = Selectable.Transition.None;
            badgeGo.GetComponent<Button>().targetGraphic = badgeImg;
            TextMeshProUGUI badgeTxt = NewUI("T", badgeGo.transform,
                Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero)
                .AddComponent<TextMeshProUGUI>();
            EstiloTextoHud(badgeTxt, 11f);
            badgeTxt.text = "A";
            badgeTxt.color = Color.white;
            badgeTxt.raycastTarget = false;

            root = rootGo.transform;
        }
        else if (root.Find("AutoHit") == null)
        {
            // A root that exists without an AutoHit child is destroyed and rebuilt by calling this
            // method again. The recursion ends after one step because the rebuilt root contains
            // AutoHit.
            DestroyImmediate(root.gameObject);
            AsegurarAutoIndicador(slot, nombre, esBalas);
            return;
        }
        else
        {
            // An existing, complete indicator keeps its children and only has its badge label
            // reset.
            TextMeshProUGUI existTxt = root.Find("AutoBadge/T")?.GetComponent<TextMeshProUGUI>();
            if (existTxt != null)
            {
                existTxt.text = "A";
            }
        }

        Button hit = root.Find("AutoHit")?.GetComponent<Button>();
        Button badge = root.Find("AutoBadge")?.GetComponent<Button>();
        // The build above adds no Button to AutoBar, so on roots built here this lookup gives
        // null.
        Button barBtn = root.Find("AutoBar")?.GetComponent<Button>();
        AsegurarBotonHudListener(hit);
        AsegurarBotonHudListener(badge);
        AsegurarBotonHudListener(barBtn);

        Image track = root.Find("AutoBar")?.GetComponent<Image>();
        Image knob = root.Find("AutoBadge")?.GetComponent<Image>();
        // Moving the root to the last sibling draws it above the button's other children and lets
        // it take hits first. AsegurarCantidadVisible also moves the quantity text last, so
        // whichever of the two runs later ends up on top.
        root.SetAsLastSibling();

        // The fields are overwritten on each call, so they always point at the most recently
        // ensured indicator of each kind.
        if (esBalas)
        {
            slideBalasTrack = track;
            slideBalasKnob = knob;
        }
        else
        {
            slideCoheteTrack = track;
            slideCoheteKnob = knob;
        }

        ActualizarSlideVisual(esBalas ? HudPrefs.AutoDisparoBalas : HudPrefs.AutoDisparoCohetes, track, knob);
    }

    /// <summary>
    /// Pins the slot's quantity text to a strip along the top of the slot. The offsets leave 2 px
    /// on each side and span from 1 px to 24 px below the top edge, which gives a 23 px tall band.
    /// The text is set to bold white, top-aligned, and drawn above its siblings.
    /// </summary>
    static void AsegurarCantidadVisible(HudSlot slot)
    {
        if (slot?.qty == null)
        {
            return;
        }

        RectTransform r = slot.qty.rectTransform;
        r.anchorMin = new Vector2(0f, 1f);
        r.anchorMax = new Vector2(1f, 1f);
        r.pivot = new Vector2(0.5f, 1f);
        r.offsetMin = new Vector2(2f, -24f);
        r.offsetMax = new Vector2(-2f, -1f);
        slot.qty.alignment = TextAlignmentOptions.Top;
        slot.qty.fontStyle = FontStyles.Bold;
        slot.qty.color = Color.white;
        slot.qty.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Paints bar and badge green when on and red when off, and keeps the badge's "T" label white
    /// on both colors. A null bar or badge is skipped.
    /// </summary>
    static void ActualizarSlideVisual(bool on, Image bar, Image badge)
    {
        Color green = new Color(0.15f, 0.85f, 0.25f, 1f);
        Color red = new Color(0.9f, 0.12f, 0.12f, 1f);
        Color c = on ? green : red;
        if (bar != null)
        {
            bar.color = c;
        }

        if (badge != null)
        {
            badge.color = c;
            TextMeshProUGUI t = badge.transform.Find("T")?.GetComponent<TextMeshProUGUI>();
            if (t != null)
            {
                t.color = Color.white;
            }
        }
    }

    /// <summary>
    /// Ensures the lock button, wires its click to toggle HudPrefs.UiBloqueado, and then refreshes
    /// its look and the drag handles. A null canvas does nothing at all.
    /// </summary>
    void AsegurarCandadoHud(Canvas canvas)
    {
        if (canvas == null)
        {
            return;
        }

        GameObject candado = GameObject.Find("HudLockButton");
        if (candado == null)
        {
            // Anchored at bottom center with a left-middle pivot, the button's left edge sits
            // HotbarAncho/2 + MovilGap to the right of center, plus the stored X offset. The same
            // formula is used again in AplicarOffsetHotbarCon.
            candado = NewUI("HudLockButton", canvas.transform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 0.5f),
                new Vector2(HotbarAncho * 0.5f + MovilGap + HudPrefs.UiHotbarOffsetX, YFilaArriba + MovilPadDer + HudPrefs.UiHotbarOffsetY),
                new Vector2(28f, HotbarBottom));
            Image frame = candado.AddComponent<Image>();
            frame.color = BattleButtonFrame;
            GameObject fill = NewUI("Fill", candado.transform,
                Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            RectTransform fr = fill.GetComponent<RectTransform>();
            // Insetting Fill by 2 px on every side leaves the BattleButtonFrame color visible as a
            // border.
            fr.offsetMin = new Vector2(2f, 2f);
            fr.offsetMax = new Vector2(-2f, -2f);
            fill.AddComponent<Image>().color = new Color(0.15f, 0.1f, 0.05f, 1f);
            candado.AddComponent<Button>();
            TextMeshProUGUI txt = NewUI("T", candado.transform,
                Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero)
                .AddComponent<TextMeshProUGUI>();
            EstiloTextoHud(txt, 11f);
            txt.text = "LK";
        }

        Button b = candado.GetComponent<Button>();
        if (b != null)
        {
            // Listeners are cleared first because each call adds one, and repeated calls would
            // otherwise toggle the lock several times per click.
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() =>
            {
                // When HudPanelDrag.ConsumirSiArrastro returns true, the click is dropped without
                // changing the lock.
                if (HudPanelDrag.ConsumirSiArrastro())
                {
                    return;
                }

                // Flipping the flag sets municionDirty and updates the label and fill. It does not
                // touch the HudPanelDrag components.
                HudPrefs.UiBloqueado = !HudPrefs.UiBloqueado;
                municionDirty = true;
                ActualizarCandadoVisual();
            });
        }

        // These run on every call, including when the button already existed, so its look and the
        // drag state always follow the current HudPrefs.
        ActualizarCandadoVisual();
        AsegurarDragHudSiDesbloqueado();
    }

    /// <summary>
    /// Shows "LK" on a brown fill while locked and "ED" on a green fill while editing. Both
    /// children are found by path under HudLockButton, and a missing child is skipped.
    /// </summary>
    void ActualizarCandadoVisual()
    {
        TextMeshProUGUI t = GameObject.Find("HudLockButton/T")?.GetComponent<TextMeshProUGUI>();
        if (t != null)
        {
            t.text = HudPrefs.UiBloqueado ? "LK" : "ED";
        }

        Image f = GameObject.Find("HudLockButton/Fill")?.GetComponent<Image>();
        if (f != null)
        {
            f.color = HudPrefs.UiBloqueado
                ? new Color(0.35f, 0.18f, 0.08f, 1f)
                : new Color(0.18f, 0.35f, 0.12f, 1f);
        }
    }

    void AsegurarDragHudSiDesbloqueado()
    {
        // In the mobile layout only the lock button can be dragged. On desktop the two hotbars and
        // the HP/EXP row can be dragged.
        string[] movibles = HudMovil
            ? new[] { "HudLockButton" }
            : new[] { "BattleHotbarAbajo", "BattleHotbarArriba", "HudHpExpRow" };
        bool editando = !HudPrefs.UiBloqueado;
        foreach (string hotbarDragName in movibles)
        {
            GameObject go = GameObject.Find(hotbarDragName);
            if (go == null)
            {
                continue;
            }

            HudPanelDrag d = go.GetComponent<HudPanelDrag>();
            if (d == null)
            {
                d = go.AddComponent<HudPanelDrag>();
            }

            // Missing HudPanelDrag components are added, and each is enabled only while the HUD is
            // unlocked.
            d.enabled = editando;
            Image img = go.GetComponent<Image>();
            if (img != null && go.name.StartsWith("BattleHotbar"))
            {
                // On mobile, hotbar images never take raycasts. On desktop, only nearly
                // transparent images (alpha below 0.05) follow edit mode, which turns an invisible
                // background into a grab surface while editing. More opaque images keep their
                // setting.
                if (HudMovil)
                {
                    img.raycastTarget = false;
                }
                else if (img.color.a < 0.05f)
                {
                    img.raycastTarget = editando;
                }
            }
        }

        // Asegurar que el hotbar movil no tape los toques para el drag del candado.
        if (HudMovil)
        {
            foreach (string n in new[] { "BattleHotbarAbajo", "BattleHotbarArriba" })
            {
                GameObject h = GameObject.Find(n);
                if (h == null)
                {
                    continue;
                }

                // Any HudPanelDrag already on a mobile hotbar is disabled, not removed.
                HudPanelDrag d = h.GetComponent<HudPanelDrag>();
                if (d != null)
                {
                    d.enabled = false;
                }

                Image img = h.GetComponent<Image>();
                if (img != null)
                {
                    img.raycastTarget = false;
                }
            }
        }

        // Each call also refreshes the mobile edit notice and calls CameraJoystickUI.Asegurar.
        AsegurarAvisoEditarMovil();
        CameraJoystickUI.Asegurar();
    }

    void AsegurarAvisoEditarMovil()
    {
        GameObject aviso = GameObject.Find("HudEditarAviso");
        // The notice appears only in the mobile layout while unlocked. Otherwise an existing
        // notice is deactivated, not destroyed.
        if (!HudMovil || HudPrefs.UiBloqueado)
        {
            if (aviso != null)
            {
                aviso.SetActive(false);
            }

            return;
        }

        // The notice needs a Canvas on the object named "Panel". Without one, nothing is built or
        // shown.
        Canvas canvas = GameObject.Find("Panel")?.GetComponent<Canvas>();
        if (canvas == null)
        {
            return;
        }

        if (aviso == null)
        {
            aviso = new GameObject("HudEditarAviso", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            aviso.transform.SetParent(canvas.transform, false);
            Image img = aviso.GetComponent<Image>();
            img.color = new Color(0.08f, 0.05f, 0.02f, 0.88f);
            img.raycastTarget = false;

            GameObject txtGo = new GameObject("T", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            txtGo.transform.SetParent(aviso.transform, false);
            RectTransform tr = txtGo.GetComponent<RectTransform>();
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(12f, 4f);
            tr.offsetMax = new Vector2(-12f, -4f);
            TextMeshProUGUI tm = txtGo.GetComponent<TextMeshProUGUI>();
            tm.text = Loc.T("cfg.hud_edit_mobile");
            tm.alignment = TextAlignmentOptions.Center;
            tm.fontSize = 18f;
            tm.color = new Color(1f, 0.9f, 0.45f, 1f);
            tm.raycastTarget = false;
        }

        aviso.SetActive(true);
        RectTransform avisoR = aviso.GetComponent<RectTransform>();
        avisoR.anchorMax = new Vector2(0.5f, 1f);
        avisoR.anchorMin = new Vector2(0.5f, 1f);
        avisoR.pivot = new Vector2(0.5f, 1f);
        avisoR.sizeDelta = new Vector2(820f, 44f);
        // Each show places a notice 820×44, centered at the top, 8 px below PanelSuperior. The
        // panel height is at least 80 and defaults to 104 when PanelSuperior is missing. For
        // example, a 60 px panel counts as 80, giving y = -88, and the default gives y = -112.
        float panelSupH = 104f;
        RectTransform rtSup = GameObject.Find("PanelSuperior")?.GetComponent<RectTransform>();
        if (rtSup != null)
        {
            panelSupH = Mathf.Max(80f, rtSup.rect.height);
        }

        avisoR.anchoredPosition = new Vector2(0f, -(panelSupH + 8f));
        aviso.transform.SetAsLastSibling();
    }

    void AplicarOffsetHotbar()
    {
        // Reapplies the stored HudPrefs hotbar offsets.
        AplicarOffsetHotbarCon(HudPrefs.UiHotbarOffsetX, HudPrefs.UiHotbarOffsetY);
    }

    /// <summary>Aplica deltas de hotbar/HP/EXP sin depender del panel de config (ConfiguracionUI.cs).</summary>
    public void AplicarOffsetHotbarCon(float ox, float oy)
    {
        // Sets an object's X to ox alone and its Y to its row base plus oy. Missing objects or
        // RectTransforms are skipped.
        void Pos(string name, float yBase)
        {
            GameObject go = GameObject.Find(name);
            if (go == null)
            {
                return;
            }

            RectTransform rt = go.GetComponent<RectTransform>();
            if (rt == null)
            {
                return;
            }

            rt.anchoredPosition = new Vector2(ox, yBase + oy);
        }

        // In the mobile layout, all placement goes through PosicionarHotbarMovil, and the desktop
        // rows below are skipped.
        if (HudMovil)
        {
            PosicionarHotbarMovil(ox, oy);
            return;
        }

        Pos("BattleHotbarAbajo", YFilaAbajo);
        Pos("BattleHotbarArriba", YFilaArriba);
        Pos("HudHpExpRow", YFilaHp);
        GameObject candado = GameObject.Find("HudLockButton");
        if (candado != null)
        {
            RectTransform cr = candado.GetComponent<RectTransform>();
            if (cr != null)
            {
                // This repeats the lock position formula from AsegurarCandadoHud, using the
                // offsets passed in.
                cr.anchoredPosition = new Vector2(HotbarAncho * 0.5f + MovilGap + ox, YFilaArriba + MovilPadDer + oy);
            }
        }
    }

    /// Layout de botones en pantalla.
    void PosicionarHotbarMovil(float ox, float oy)
    {
        // Lays out the mobile controls relative to the screen's bottom-right corner. Negative X
        // values lie left of the right edge, and every position gets ox and oy added.
        Transform canvas = GameObject.Find("Panel")?.transform;

        void PosBoton(string name, float x, float y, float tam)
        {
            GameObject go = GameObject.Find(name);
            if (go == null)
            {
                return;
            }

            // Buttons are moved under the Panel canvas, keeping their local values, so their
            // bottom-right anchors refer to the screen. ignoreLayout and the disabled grid stop a
            // layout group from overriding the position.
            if (canvas != null && go.transform.parent != canvas)
            {
                go.transform.SetParent(canvas, false);
            }

            LayoutElement le = go.GetComponent<LayoutElement>();
            if (le != null)
            {
                le.ignoreLayout = true;
            }

            GridLayoutGroup grid = go.GetComponent<GridLayoutGroup>();
            if (grid != null)
            {
                grid.enabled = false;
            }

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(tam, tam);
            rt.anchoredPosition = new Vector2(x + ox, y + oy);
        }

        // Containers are not moved to another parent. They are shrunk, and their image stops
        // taking raycasts.
        void PosCaja(string name, float ancho, float alto, float x, float y)
        {
            GameObject go = GameObject.Find(name);
            if (go == null)
            {
                return;
            }

            GridLayoutGroup grid = go.GetComponent<GridLayoutGroup>();
            if (grid != null)
            {
                grid.enabled = false;
            }

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(ancho, alto);
            rt.anchoredPosition = new Vector2(x + ox, y + oy);
            Image img = go.GetComponent<Image>();
            if (img != null)
            {
                img.raycastTarget = false;
            }
        }

        float disparoTam = MovilDisparoTam;
        float slot = MovilSlot;
        float chico = MovilSlotChico;
        float cancelarTam = MovilCancelarTam;
        float padDer = MovilPadDer;
        float padAbajo = MovilPadAbajo;
        float gap = MovilGap;
        float gapFila = 4f;

        // Places the fire button's center left of the right padding, with room for 32% of the
        // cancel button. For example, with padDer 20, cancelarTam 50 and disparoTam 100, x = -20 -
        // 16 - 50 = -86 and y = padAbajo + 50.
        float xDisparo = -padDer - cancelarTam * 0.32f - disparoTam * 0.5f;
        float yDisparo = padAbajo + disparoTam * 0.5f;

        // The powder toggle sits one gap left of the fire button. The plates toggle sits 4 px
        // further left, and both rest on the bottom padding.
        float xToggleApp = xDisparo - disparoTam * 0.5f - gap - slot * 0.5f;
        float xToggleEsca = xToggleApp - slot * 0.5f - gapFila - slot * 0.5f;
        float yToggle = padAbajo + slot * 0.5f;

        // Four small hotbar slots step leftward by chico + 7. The rightmost slot (index 3) starts
        // 12 px left of the plates toggle.
        float pasoHotbar = chico + 7f;
        float xHotbar = xToggleEsca - slot * 0.5f - 12f - chico * 0.5f;
        float yHotbar = padAbajo + chico * 0.5f;

        // The rocket button sits 4 px above the fire button, shifted left by 12% of its size.
        // Speed and repair trail down and to the left of it.
        float xCohete = xDisparo - disparoTam * 0.12f;
        float yCohete = yDisparo + disparoTam * 0.5f + 4f + slot * 0.5f;
        float xVel = xCohete - slot * 0.9f;
        float yVel = yCohete - slot * 0.32f;
        float xRep = xVel - slot * 0.52f;
        float yRep = yVel - slot * 0.92f;
        // Balas, Arpones and Items share a row 14 px above the rocket slot. Items is on the right,
        // near the fire button's right side, and each next button is one slot plus one gap further
        // left.
        float topCohete = yCohete + slot * 0.5f + 14f + slot * 0.5f;
        float xFila3a = xDisparo + disparoTam * 0.48f;
        float xFila3b = xFila3a - slot - gap;
        float xFila3c = xFila3b - slot - gap;
        float topFila3 = topCohete;
        float xItems = xDisparo + disparoTam * 0.36f;
        float yItems = yCohete;
        float xScopeToggle = xVel - slot * 0.5f - gap - chico * 0.5f;
        float yScopeToggle = yVel + slot * 0.22f;

        PosBoton("BtnDisparar", xDisparo, yDisparo, disparoTam);
        // The cancel center lies 0.18×cancelarTam past the fire button's right edge, so the two
        // buttons overlap by 0.32×cancelarTam.
        PosBoton("BtnCancelar", xDisparo + disparoTam * 0.5f + cancelarTam * 0.18f, yDisparo, cancelarTam);
        PosBoton("BtnTogglePolvora", xToggleApp, yToggle, slot);
        PosBoton("BtnTogglePlacas", xToggleEsca, yToggle, slot);
        PosBoton("BtnMunCohete", xCohete, yCohete, slot);
        PosBoton("BtnVelocidad", xVel, yVel, slot);
        PosBoton("BtnReparar", xRep, yRep, slot);
        PosBoton("BtnBalas", xFila3b, topFila3, slot);
        PosBoton("BtnArpones", xFila3c, topFila3, slot);
        PosBoton("BtnItems", xFila3a, topFila3, slot);
        PosBoton("BtnHotbarUp0", xHotbar - 3f * pasoHotbar, yHotbar, chico);
        PosBoton("BtnHotbarUp1", xHotbar - 2f * pasoHotbar, yHotbar, chico);
        PosBoton("BtnHotbarUp2", xHotbar - pasoHotbar, yHotbar, chico);
        PosBoton("BtnHotbarUp3", xHotbar, yHotbar, chico);
        PosBoton("BtnHotbarUp4", xItems, yItems, chico);
        PosBoton("BtnHotbarUp5", xScopeToggle, yScopeToggle, chico);

        // xSlideCol is the left edge of the leftmost small hotbar slot. ySlideCol is the top of
        // the Balas row.
        float xSlideCol = xHotbar - 3f * pasoHotbar - chico * 0.5f;
        float ySlideCol = topFila3 + slot * 0.5f;

        // Both hotbar containers shrink to 8×8 boxes at the padded corner.
        PosCaja("BattleHotbarAbajo", 8f, 8f, -padDer, padAbajo);
        PosCaja("BattleHotbarArriba", 8f, 8f, -padDer, padAbajo);
        // On mobile the lock grows to 56×56 with a right-middle pivot. Its right edge is
        // ExpBarAltura left of xSlideCol, level with the toggle row.
        GameObject candado = GameObject.Find("HudLockButton");
        if (candado != null)
        {
            RectTransform cr = candado.GetComponent<RectTransform>();
            if (cr != null)
            {
                cr.anchorMin = new Vector2(1f, 0f);
                cr.anchorMax = new Vector2(1f, 0f);
                cr.pivot = new Vector2(1f, 0.5f);
                cr.sizeDelta = new Vector2(56f, 56f);
                cr.anchoredPosition = new Vector2(xSlideCol - ExpBarAltura + ox, yToggle + oy);
            }
        }

        AplicarLayoutHpExpMovil();
        // Popups are anchored 8 px left of the slide column and MovilGap above the Balas row.
        PosicionarPopupsMovilEn(xSlideCol - 8f, ySlideCol + MovilGap);
    }

    void PosicionarPopupsMovilEn(float x, float y)
    {
        void PosPopup(string name, string clave)
        {
            GameObject go = GameObject.Find(name);
            if (go == null)
            {
                return;
            }

            RectTransform rt = go.GetComponent<RectTransform>();
            if (rt == null)
            {
                return;
            }

            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            Vector2 posBase = new Vector2(x, y);
            // The base is also stored in any HudPopupMover on the popup or its children, including
            // inactive ones. The shown position is the base plus the per-key HudPrefs offset. For
            // example, a base of (-300, 200) with an offset of (10, -5) gives (-290, 195).
            HudPopupMover mover = go.GetComponentInChildren<HudPopupMover>(true);
            if (mover != null)
            {
                mover.posBase = posBase;
            }

            rt.anchoredPosition = posBase + HudPrefs.OffsetPopup(clave);
        }

        PosPopup("BattleBalasPopup", "balas");
        PosPopup("BattleItemsPopup", "items");
    }

    void PosicionarPopupsMovil()
    {
        // The base is taken from the grid size constants instead of the button layout.
        PosicionarPopupsMovilEn(-MovilPadDer - MovilGridW, MovilPadAbajo + MovilGridH + MovilGap);
    }

    /// <summary>Aplica offsets de ConfiguracionUI sin depender del Update del overlay.</summary>
    public static void AplicarOffsetHotbarEstatico()
    {
        // Does nothing when no overlay exists. Otherwise it applies the stored offsets and then
        // refreshes the drag state.
        LocalBattleOverlayUI overlay = FindFirstObjectByType<LocalBattleOverlayUI>();
        overlay?.AplicarOffsetHotbar();
        if (overlay != null)
        {
            overlay.AsegurarDragHudSiDesbloqueado();
        }
    }

    /// <summary>Reconstruye el HUD (ej. al entrar/salir del modo celular).</summary>
    public static void ForzarRebuildHud()
    {
        string[] borrables =
        {
            "HPOverlayPanel", "BattleHotbarArriba", "BattleHotbarAbajo",
            "BattleBalasPopup", "BattleItemsPopup",
            "HPHotbarBar", "EXPHotbarBar",
            "HudHpExpRow", "HudLockButton",
            "BtnDisparar", "BtnCancelar", "HudEditarAviso",
            "BattleHudEstiloV2", "BattleHudEstiloV3", "BattleHudEstiloV4",
            "BattleHudEstiloV5", "BattleHudEstiloV6", "BattleHudEstiloV7",
            "BattleHudEstiloV8", "BattleHudEstiloV9", "BattleHudEstiloV10",
            "BattleHudEstiloV11", "BattleHudEstiloV12", "BattleHudEstiloV13",
            "BattleHudEstiloV14",
            EstiloHudMarker
        };
        foreach (string name in borrables)
        {
            // GameObject.Find returns only an active object, and each pass removes at most one
            // object per name.
            GameObject go = GameObject.Find(name);
            if (go != null)
            {
                DestroyImmediate(go);
            }
        }

        // After the objects are destroyed, the first overlay found is marked with municionDirty.
        LocalBattleOverlayUI ui = FindFirstObjectByType<LocalBattleOverlayUI>();
        if (ui != null)
        {
            ui.municionDirty = true;
        }
    }
}
