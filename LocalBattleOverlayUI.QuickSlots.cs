/*
 * Drives the bottom hotbar of the local battle HUD: it builds slot objects in code, resolves
 * icons, labels and quantities for each action key, and runs the action stored in a quick slot.
 * Action keys are either dynamic ("bala:N" for a bullet type, "arpon:N" for a harpoon type) or
 * fixed names such as "reparar" or "polvora", and each lookup parses them in the same way. Number
 * keys, or a slot click, reach EjecutarQuickSlot, which reads the key from HudPrefs and acts on
 * the shared localCombate, localVida and localClick references, re-finding them if any is missing.
 * Ammo changes raise municionDirty, and every popup toggle closes competing popups first. Slot and
 * popup builders give children fixed names ("Fill", "Icon", "Text", "Qty", "BtnHotbarUp<n>") that
 * LeerSlot and AsegurarConsumoClicHud later look up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// Barra inferior al estilo «juego de barco»: cañón/arpón siempre visible;
/// munición por tipo (balas, arpones) se abre como <b>popup arriba</b> (encima de la barra, como Polvora);
/// Polvora y Placas alternan al abrir su lista. Solo UI (local).
/// </summary>
public partial class LocalBattleOverlayUI : MonoBehaviour
{
    // ============================================================
    // Iconos por id en catálogo (pueden superar los estáticos)
    // ============================================================

    static string FallbackIconoTipoBala(int id)
    {
        // Fallback icon keys by id: 0 or negative gives "hueca", 1 "fuego", 2 "luminosa", and
        // anything from 3 up gives the generic "balas" key (id 7 gives "balas").
        if (id <= 0) return "hueca";
        if (id == 1) return "fuego";
        if (id == 2) return "luminosa";
        return "balas";
    }

    static Sprite SpriteBalaPropio(int id)
    {
        // Only positive ids ask HudIconos for a dedicated bullet sprite; id 0 goes straight to the
        // fallback key, so it resolves to HudIconos.Obtener("hueca").
        if (id > 0)
        {
            var sp = HudIconos.SpriteHudTipoBala(id);
            if (sp != null) return sp;
        }

        var fallback = FallbackIconoTipoBala(id);
        // Null here means "no own icon": the generic key does not count as an own icon, so
        // AplicarIconoTipoBala still asks for the catalog's remote image in that case.
        if (fallback == "balas") return null;
        return HudIconos.Obtener(fallback);
    }

    static Sprite SpriteTipoBalaAhora(int id)
    {
        var propio = SpriteBalaPropio(id);
        if (propio != null) return propio;

        // Second choice is the catalog sprite URL, but only if UrlSprites already holds it; TryGet
        // starts no download here.
        var info = TiposBalaCatalogo.Asegurar().Obtener(id);
        if (info != null && !string.IsNullOrWhiteSpace(info.spriteUrl))
        {
            var cache = UrlSprites.Asegurar();
            if (cache.TryGet(info.spriteUrl, out var sp) && sp != null) return sp;
        }

        // Last resort: the fallback key, then "balas". For id 7 with no own or cached sprite, both
        // lookups end up asking for "balas".
        return HudIconos.Obtener(FallbackIconoTipoBala(id)) ?? HudIconos.Obtener("balas");
    }

    /// <summary>
    /// Pone el icono del tipo de bala (por catálogo del juego o fallback) y lo revisa
    /// cuando llega la imagen remota del catálogo.
    /// </summary>
    void AplicarIconoTipoBala(HudSlot slot, int id)
    {
        // The slot gets a sprite right away, possibly only the fallback one, so it is never blank
        // while a remote image is pending.
        var inicial = SpriteTipoBalaAhora(id);
        AplicarIconoSlot(slot, inicial);

        // Si hay un icono local, no se sobrescribe con la URL remota.
        if (SpriteBalaPropio(id) != null) return;

        var info = TiposBalaCatalogo.Asegurar().Obtener(id);
        if (info == null || string.IsNullOrWhiteSpace(info.spriteUrl)) return;

        // El callback llega más tarde: se revalida el destino antes de escribir.
        var destino = slot;
        UrlSprites.Asegurar().Pedir(info.spriteUrl, sp =>
        {
            // destino.icon is a Unity Image, so the null check is also true once the slot's object
            // has been destroyed before the download finishes.
            if (sp == null || destino == null || destino.icon == null) return;
            AplicarIconoSlot(destino, sp);
            // Con icono ya no hace falta el texto de glifo.
            if (destino.label != null) destino.label.enabled = false;
        });
    }

    // ============================================================
    // Catálogo de acciones para la barra de teclas rápidas (Hotbar)
    // ============================================================

    /// <summary>Icono a usar por clave de acción (claves dinámicas: bala:N y arpon:N).</summary>
    static string IconoDeAccion(string actionId)
    {
        if (string.IsNullOrEmpty(actionId)) return null;

        // Text after "bala:" must parse as an int; "bala:abc" gets the generic "balas" icon.
        if (actionId.StartsWith("bala:"))
        {
            if (int.TryParse(actionId.Substring("bala:".Length), out var b))
            {
                if (b <= 0) return "hueca";
                if (b == 1) return "fuego";
                if (b == 2) return "luminosa";
                // Reached only for b of 3 or more, which FallbackIconoTipoBala maps to "balas".
                return FallbackIconoTipoBala(b);
            }
            return "balas";
        }
        if (actionId.StartsWith("arpon:"))
        {
            // Harpoon icon keys come from ArponesCatalogo; an unparseable "arpon:" key falls
            // through and returns the raw key.
            if (int.TryParse(actionId.Substring("arpon:".Length), out int a))
                return ArponesCatalogo.ClaveHud(a);
        }
        // Fixed keys such as "reparar" or "cohete" are used directly as HudIconos keys.
        return actionId;
    }

    /// <summary>Etiqueta legible para el botón asignado (nombre del tipo cuando se conoce).</summary>
    static string EtiquetaDeAccion(string actionId)
    {
        if (string.IsNullOrEmpty(actionId)) return "";

        if (actionId.StartsWith("bala:"))
        {
            // Only positive bullet ids with a non-blank catalog name show that name; "bala:0" and
            // unnamed types show the generic localized bullet text.
            if (int.TryParse(actionId.Substring("bala:".Length), out int b) && b > 0)
            {
                var info = TiposBalaCatalogo.Asegurar().Obtener(b);
                if (info != null && !string.IsNullOrWhiteSpace(info.nombre)) return info.nombre;
            }
            return Loc.T("hud.bullet");
        }
        // Parsing is part of the condition, so "arpon:x" skips this block, misses every switch
        // case and is shown as the raw key.
        if (actionId.StartsWith("arpon:") && int.TryParse(actionId.Substring("arpon:".Length), out int a))
        {
            // Tiers 1, 2 and 3 are bronze, silver and gold; any other number gets the generic
            // harpoon label.
            if (a == 1) return Loc.T("hud.harpoons_bronze");
            if (a == 2) return Loc.T("hud.harpoons_silver");
            if (a == 3) return Loc.T("hud.harpoons_gold");
            return Loc.T("hud.harpoon");
        }

        switch (actionId)
        {
            case "reparar":          return Loc.T("hud.repair");
            // "bala_reparar" and "bala_reparadora" are two aliases of the same action throughout
            // this class.
            case "bala_reparar":
            case "bala_reparadora":  return Loc.T("hud.repair_bullet");
            case "velocidad":        return Loc.T("hud.speed");
            case "cohete":           return Loc.T("hud.rocket");
            case "polvora":          return Loc.Item("polvora");
            case "placas":           return Loc.Item("placas");
            case "balas":            return Loc.T("hud.bullets");
            case "arpones":          return Loc.T("hud.harpoons");
            case "items":            return Loc.T("hud.items");
        }
        // Unknown keys are shown as they are instead of an empty label.
        return actionId;
    }

    /// <summary>Cantidad actual debajo del botón (* para balas huecas).</summary>
    string QtyDeAccion(string actionId)
    {
        if (string.IsNullOrEmpty(actionId)) return "";

        // s is the session (counters stored outside the ship) and c is the local combat component
        // (live stock and cooldowns); each branch chooses which one it can use.
        var s = SessionManager.instance;
        var c = localCombate;

        if (actionId.StartsWith("bala:"))
        {
            if (!int.TryParse(actionId.Substring("bala:".Length), out int b)) return "";
            // Hollow bullets (id 0 or negative) always show "*", even before the combat component
            // exists.
            if (b <= 0) return "*";
            if (c == null) return "";
            // "N0" uses the current culture with group separators and no decimals; a stock of 1234
            // shows "1,234" in en-US.
            return c.StockTipo(b).ToString("N0");
        }
        if (actionId.StartsWith("arpon:"))
        {
            if (!int.TryParse(actionId.Substring("arpon:".Length), out int a)) return "";
            // Live combat stock is preferred; session counters are used only when no combat
            // component is found, and a missing session shows "0" rather than an empty string.
            if (c != null) return c.StockArpon(a).ToString("N0");
            if (s == null) return "0";
            if (a == 1) return s.arponBronce.ToString("N0");
            if (a == 2) return s.arponPlata.ToString("N0");
            if (a == 3) return s.arponOro.ToString("N0");
            return "0";
        }

        switch (actionId)
        {
            case "reparar":
                if (s == null) return "";
                return s.reparar.ToString("N0");
            case "bala_reparar":
            case "bala_reparadora":
                if (s == null) return "";
                return s.balaReparadora.ToString("N0");
            case "velocidad":
                // A running speed cooldown wins over the count: cdVel 12 shows "12s". The cooldown
                // is read from localClick, so it still shows when there is no session.
                int cdVel = (localClick != null) ? localClick.CdVelocidadSegundos : 0;
                if (cdVel > 0) return cdVel + "s";
                if (s == null) return "";
                return s.velocidad.ToString("N0");
            case "cohete":
                if (c == null) return "";
                // Rocket follows the same rule from the combat component: seconds left while
                // cooling down, otherwise the stock.
                if (c.cdCoheteSegundos > 0) return c.cdCoheteSegundos + "s";
                return c.cntCohete.ToString("N0");
            case "polvora":
                if (c == null) return "";
                return c.cntPolvora.ToString("N0");
            case "placas":
                if (c == null) return "";
                return c.cntPlacas.ToString("N0");
        }
        // Popup keys ("balas", "arpones", "items") and unknown keys show no quantity.
        return "";
    }

    /// <summary>Ejecuta la acción de un quick slot por índice (0..9).</summary>
    void EjecutarQuickSlot(int index)
    {
        // The stored key is normalized before dispatch; an empty slot does nothing.
        string clave = NormalizarAccionQuick(HudPrefs.GetQuickSlot(index));
        if (string.IsNullOrEmpty(clave)) return;

        // Re-asegurar refs por si el player acaba de spawnear.
        if (localCombate == null || localVida == null || localClick == null) FindLocalPlayerRefs();

        if (clave.StartsWith("bala:"))
        {
            // Without a combat component the bullet key is still consumed (return), so it never
            // reaches the fixed-key switch.
            if (int.TryParse(clave.Substring("bala:".Length), out int tipo) && localCombate != null)
            {
                ElegirMunicion(tipo);
                CerrarBalasPopup();
                CerrarArponesPopup();
                // municionDirty is raised after each ammo change so the ammo display is refreshed
                // on a later pass.
                municionDirty = true;
            }
            return;
        }
        if (clave.StartsWith("arpon:"))
        {
            if (int.TryParse(clave.Substring("arpon:".Length), out int tipo) && localCombate != null)
            {
                ElegirArponUI(tipo);
                CerrarArponesPopup();
                CerrarBalasPopup();
                municionDirty = true;
            }
            return;
        }

        switch (clave)
        {
            case "reparar":
                CerrarBalasPopup(); CerrarArponesPopup();
                localVida?.IntentarRepararDesdeLocal();
                break;
            case "bala_reparar":
            case "bala_reparadora":
            {
                // The main healing bullet id comes from the catalog; it is selected only when
                // positive, but the popups are closed either way. This is the only case that also
                // closes the items popup.
                int balaReparadora = TiposBalaCatalogo.IdCuraPrincipal();
                if (balaReparadora > 0 && localCombate != null) ElegirMunicion(balaReparadora);
                CerrarBalasPopup(); CerrarArponesPopup(); CerrarItemsPopup();
                municionDirty = true;
                break;
            }
            case "velocidad":
                CerrarBalasPopup(); CerrarArponesPopup();
                // The click is first marked as taken by the UI, then the boost is tried.
                localClick?.ConsumirClickMapaPorUI();
                localClick?.IntentarUsarBoostVelocidad();
                break;
            case "cohete":
                CerrarBalasPopup(); CerrarArponesPopup();
                localCombate?.DispararCoheteDesdeUI();
                municionDirty = true;
                break;
            case "polvora":
                CerrarBalasPopup(); CerrarArponesPopup();
                if (localCombate != null)
                {
                    // The new value is the inverse of the component's current flag. It is saved to
                    // HudPrefs and passed to CmdSetActivoPolvora, so the local preference and the
                    // ship's state are changed together.
                    bool v = !localCombate.activoPolvora;
                    HudPrefs.ActivoPolvora = v;
                    localCombate.CmdSetActivoPolvora(v);
                }
                municionDirty = true;
                break;
            case "placas":
                CerrarBalasPopup(); CerrarArponesPopup();
                if (localCombate != null)
                {
                    bool v = !localCombate.activoPlacas;
                    HudPrefs.ActivoPlacas = v;
                    localCombate.CmdSetActivoPlacas(v);
                }
                municionDirty = true;
                break;
            case "balas":
                // Each ammo popup closes the other before toggling, so at most one of the bullet
                // and harpoon lists is open; "items" toggles without closing either.
                CerrarArponesPopup();
                ToggleBalasPopup();
                break;
            case "arpones":
                CerrarBalasPopup();
                ToggleArponesPopup();
                break;
            case "items":
                ToggleItemsPopup();
                break;
        }
    }

    void RefrescarQuickSlotsVisual()
    {
        if (slotsQuick == null) return;
        // Bounded by both the built array and HotbarSlots, so a shorter array or a larger one is
        // never overrun; each slot is repainted from its stored key.
        for (int i = 0; i < slotsQuick.Length && i < HotbarSlots; i++)
        {
            PintarQuickSlot(i, HudPrefs.GetQuickSlot(i));
        }
    }

    // ============================================================
    // Construcción de la barra de habilidades (todo por código)
    // ============================================================

    /// <summary>Contenedor de la fila; el móvil usa una zona inferior-derecha sin cajón.</summary>
    GameObject CrearFilaHotbar(Transform parent, string nombre, float y, int colsMovil = 0)
    {
        // Mobile uses an 80x80 zone anchored bottom-right, offset by MovilPadDer and
        // MovilPadAbajo, instead of a centered bar; y is not applied on this path.
        if (HudMovil)
        {
            // Clicks solo los aportan los propios botones.
            var zona = NewUI(nombre, parent,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-MovilPadDer, MovilPadAbajo), new Vector2(80f, 80f));
            var zoneImg = zona.AddComponent<Image>();
            // A nearly transparent image with raycastTarget off, so the zone itself never blocks a
            // touch.
            zoneImg.color = new Color(0f, 0f, 0f, 0.01f);
            zoneImg.raycastTarget = false;
            return zona;
        }
        // Desktop bar: bottom-centered at height y, HotbarAncho wide and HotbarSlot tall.
        var hbar = NewUI(nombre, parent,
            new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0, y), new Vector2(HotbarAncho, HotbarSlot));

        // The layout only positions children (4 units apart, centered); sizes come from each
        // slot's LayoutElement, because width and height are not controlled or expanded.
        var h = hbar.AddComponent<HorizontalLayoutGroup>();
        h.spacing = 4; h.padding = new RectOffset(0, 0, 0, 0);
        h.childControlWidth = false;
        h.childControlHeight = false;
        h.childForceExpandWidth = false;
        h.childForceExpandHeight = false;
        h.childAlignment = TextAnchor.MiddleCenter;
        return hbar;
    }

    /// <summary>Crea un slot cuadrado con fondo, fill, icon flotante, etiqueta y cantidad.</summary>
    HudSlot CrearSlotHotbar(Transform parent, string name, string label,
                            string iconoClave, bool clickable, float tamForzado = 0f)
    {
        // tamForzado > 0: ranura con tamaño propio, fuera del layout del contenedor.
        float tam = tamForzado > 0f ? tamForzado : SlotTam;
        // Anchors at zero with a tam x tam size; inside the bar the layout group then places it.
        var go = NewUI(name, parent, Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f),
                       Vector2.zero, new Vector2(tam, tam));
        var le = go.AddComponent<LayoutElement>();
        le.preferredWidth = tam; le.preferredHeight = tam;
        le.minWidth = tam; le.minHeight = tam;
        // A forced size takes the slot out of the parent's layout, so it keeps its own position
        // and size.
        if (tamForzado > 0f) le.ignoreLayout = true;

        bool movil = HudMovil;
        // "grande" is a mobile slot of at least 100 units. Insets grow with it: fill 8/5/3 and
        // icon 8/4/1 for big, mobile and desktop.
        bool grande = movil && tam >= 100f;
        // Mobile slots are round (circle sprite), desktop slots square; every layer uses the same
        // sprite so the shapes match.
        var uiSprite = movil ? ObtenerSpriteCirculo() : ObtenerSpriteUiBlanco();
        // Fondo: borde dorado + cuerpo casi negro.
        var bg = go.AddComponent<Image>();
        bg.sprite = uiSprite;
        bg.color = BattleButtonFrame;
        // The background is the only raycast target in the slot; every child turns raycasts off,
        // so clicks land on bg, which is also the button's target graphic.
        bg.raycastTarget = true;

        var rim = NewUI("Rim", go.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f),
                        Vector2.zero, Vector2.zero);
        var rimR = rim.GetComponent<RectTransform>();
        // The rim is inset 1 unit on each side, leaving a thin band of the frame color around it.
        rimR.offsetMin = new Vector2(1f, 1f); rimR.offsetMax = new Vector2(-1f, -1f);
        var rimI = rim.AddComponent<Image>();
        rimI.sprite = uiSprite;
        rimI.color = new Color(0.55f, 0.38f, 0.14f, 0.85f);
        rimI.raycastTarget = false;

        var fill = NewUI("Fill", go.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f),
                         Vector2.zero, Vector2.zero);
        var fillR = fill.GetComponent<RectTransform>();
        float pad = grande ? 8f : (movil ? 5f : 3f);
        fillR.offsetMin = new Vector2(pad, pad); fillR.offsetMax = new Vector2(-pad, -pad);
        var fillI = fill.AddComponent<Image>();
        fillI.sprite = uiSprite;
        fillI.color = BattleButtonBg;
        fillI.raycastTarget = false;

        // Icono centrado.
        var ic = NewUI("Icon", go.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f),
                       Vector2.zero, Vector2.zero);
        var icR = ic.GetComponent<RectTransform>();
        float pi = grande ? 8f : (movil ? 4f : 1f);
        icR.offsetMin = new Vector2(pi, pi); icR.offsetMax = new Vector2(-pi, -pi);
        var icI = ic.AddComponent<Image>();
        icI.preserveAspect = true;
        icI.raycastTarget = false;
        // With an icon, the glyph text is blanked and hidden; without one, the icon is disabled
        // and made transparent, and the label shows only if it is non-empty.
        var sp = HudIconos.Obtener(iconoClave);
        if (sp != null) {
            icI.sprite = sp;
            icI.color = Color.white;
            icI.enabled = true;
        } else {
            icI.enabled = false;
            icI.color = new Color(1f,1f,1f,0f);
        }

        // Texto de glifo (fallback si no hay icono).
        var tgo = NewUI("Text", go.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f),
                        Vector2.zero, Vector2.zero);
        var tR = tgo.GetComponent<RectTransform>();
        tR.offsetMin = new Vector2(2f, 2f); tR.offsetMax = new Vector2(-2f, -2f);
        var tmp = tgo.AddComponent<TMPro.TextMeshProUGUI>();
        EstiloTextoHud(tmp, movil ? 13f : 11f);
        tmp.text = sp != null ? "" : label;
        tmp.enabled = (sp == null) && !string.IsNullOrEmpty(label);

        // Quantity strip across the full bottom width, 14/16/20 units tall for desktop/mobile/big,
        // with text aligned to the bottom.
        var qgo = NewUI("Qty", go.transform, new Vector2(0f, 0f), new Vector2(1f, 0f),
                        new Vector2(0.5f, 0f), new Vector2(0f, movil ? 3f : 2f),
                        new Vector2(0f, grande ? 20f : (movil ? 16f : 14f)));
        var qty = qgo.AddComponent<TMPro.TextMeshProUGUI>();
        EstiloTextoHud(qty, grande ? 16f : (movil ? 13f : 11f));
        qty.alignment = TMPro.TextAlignmentOptions.Bottom;
        qty.text = "";

        // Tecla rápida que activa esta ranura en escritorio, en la esquina superior derecha.
        if (!movil && name.StartsWith("BtnHotbarUp")
            && int.TryParse(name.Substring("BtnHotbarUp".Length), out int hotkeyIndex)
            && hotkeyIndex >= 0 && hotkeyIndex < HotbarSlots)
        {
            var keyGo = NewUI("Hotkey", go.transform,
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-2f, -1f), new Vector2(14f, 12f));
            var keyTmp = keyGo.AddComponent<TMPro.TextMeshProUGUI>();
            // The badge font size is taken from MovilGap.
            EstiloTextoHud(keyTmp, MovilGap);
            keyTmp.alignment = TMPro.TextAlignmentOptions.TopRight;
            keyTmp.text = hotkeyIndex == 9 ? "0" : (hotkeyIndex + 1).ToString();
            keyTmp.color = new Color(1f, 1f, 1f, .85f);
        }

        Button btn = null;
        if (clickable) {
            btn = go.AddComponent<Button>();
            btn.targetGraphic = bg;
            // Transition None: the button adds no built-in tint or sprite swap to the frame.
            btn.transition = Selectable.Transition.None;
        }

        // btn is null for non-clickable slots; callers check it before wiring clicks.
        return new HudSlot { btn = btn, fill = fillI, icon = icI, label = tmp, qty = qty };
    }

    /// <summary>Tick de atajos: 1-9 y 0 ejecutan sus acciones; se bloquea si el chat está abierto.</summary>
    void TickHotkeysRapidos()
    {
        // Hotkeys are ignored while typing in chat or while map input is blocked.
        if (ChatUI.EstaEscribiendo()) return;
        if (BloqueandoInputMapa) return;

        // Orden consistente con la barra: keycodes Alpha1..Alpha9 y Alpha0.
        var keycodes = new KeyCode[] {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
            KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8,
            KeyCode.Alpha9, KeyCode.Alpha0
        };
        // Index i runs the slot i action; several keys pressed in the same frame each run in array
        // order.
        for (int i = 0; i < keycodes.Length; i++)
            if (Input.GetKeyDown(keycodes[i])) EjecutarQuickSlot(i);
    }

    /// <summary>Envuelve en un HudSlot las partes de una ranura, buscadas por nombre.</summary>
    HudSlot LeerSlot(GameObject go)
    {
        // Child names match those given by CrearSlotHotbar; a missing child leaves its field null,
        // and btn is null for slots built without a button.
        if (go == null) return null;
        return new HudSlot {
            btn   = go.GetComponent<UnityEngine.UI.Button>(),
            fill  = go.transform.Find("Fill")?.GetComponent<UnityEngine.UI.Image>(),
            icon  = go.transform.Find("Icon")?.GetComponent<UnityEngine.UI.Image>(),
            label = go.transform.Find("Text")?.GetComponent<TMPro.TextMeshProUGUI>(),
            qty   = go.transform.Find("Qty")?.GetComponent<TMPro.TextMeshProUGUI>(),
        };
    }

    /// <summary>Une los referencias de los slots con los campos originales de botones de acción.</summary>
    void VincularSlotsAccion()
    {
        // Slot parts are copied into the older button fields; for polvora, placas and cohete the
        // fill goes to the image field and qty to the text field. A null slot leaves its fields
        // untouched.
        if (slotDisparar  != null) btnDisparar          = slotDisparar.btn;
        if (slotCancelar  != null) btnCancelar          = slotCancelar.btn;
        if (slotReparar   != null) btnReparar           = slotReparar.btn;
        if (slotPolvora != null) { btnTogglePolvora = slotPolvora.btn; imgTogglePolvora = slotPolvora.fill; labelTogglePolvora = slotPolvora.qty; }
        if (slotPlacas  != null) { btnTogglePlacas  = slotPlacas.btn;  imgTogglePlacas  = slotPlacas.fill;  labelTogglePlacas  = slotPlacas.qty; }
        if (slotCohete    != null) { munBtnCohete    = slotCohete.btn;    munImgCohete    = slotCohete.fill;    munTxtCohete    = slotCohete.qty; }
    }

    /// <summary>
    /// Los botones del HUD consumen el pointer-down para que el clic no llegue al mapa.
    /// </summary>
    void AsegurarPointerDownConsumirMapa(GameObject go)
    {
        // Safe to call repeatedly: the trigger component is reused, and the method returns early
        // if a PointerDown entry already exists, so listeners are never doubled.
        if (go == null) return;
        var et = go.GetComponent<UnityEngine.EventSystems.EventTrigger>();
        if (et == null) et = go.AddComponent<UnityEngine.EventSystems.EventTrigger>();
        if (et.triggers == null)
            et.triggers = new System.Collections.Generic.List<UnityEngine.EventSystems.EventTrigger.Entry>();
        for (int k = 0; k < et.triggers.Count; k++)
            if (et.triggers[k] != null && et.triggers[k].eventID == UnityEngine.EventSystems.EventTriggerType.PointerDown) return;
        var entry = new UnityEngine.EventSystems.EventTrigger.Entry
        {
            eventID = UnityEngine.EventSystems.EventTriggerType.PointerDown
        };
        entry.callback.AddListener((UnityEngine.EventSystems.BaseEventData _) =>
        {
            // References are looked up at click time, since the player may spawn after the HUD is
            // built.
            if (localClick == null) FindLocalPlayerRefs();
            localClick?.ConsumirClickMapaPorUI();
        });
        et.triggers.Add(entry);
    }

    void AsegurarConsumoClicHud()
    {
        // GameObject.Find returns only active objects, so hidden buttons yield null, which
        // AsegurarPointerDownConsumirMapa ignores.
        string[] botones = {
            "BtnDisparar", "BtnCancelar", "BtnReparar", "BtnVelocidad",
            "BtnMunCohete", "BtnTogglePolvora", "BtnTogglePlacas",
            "BtnBalas", "BtnArpones", "BtnItems", "HudLockButton"
        };
        for (int i = 0; i < botones.Length; i++)
            AsegurarPointerDownConsumirMapa(GameObject.Find(botones[i]));
        // Hotbar slots are found by the same "BtnHotbarUp" + index name used when building them.
        if (slotsQuick != null)
            for (int i = 0; i < slotsQuick.Length; i++)
                AsegurarPointerDownConsumirMapa(
                    GameObject.Find("BtnHotbarUp" + i));
    }

    /// <summary>Panel solo con título y lista vertical (balas/arpones/ítems).</summary>
    GameObject CrearPanelListaOscura(Transform parent, string nombre, float x, string titulo)
    {
        // 180 units tall, bottom-centered, starting 6 units above the top row at horizontal offset
        // x.
        var cont = NewUI(nombre, parent,
            new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(x, YFilaArriba + 6f),
            new Vector2(ListaAncho, 180f));
        var bg = cont.AddComponent<Image>();
        bg.sprite = ObtenerSpriteUiBlanco();
        bg.color = new Color(0.05f, 0.05f, 0.07f, 0.96f);
        var ol = cont.AddComponent<Outline>();
        ol.effectColor = new Color(0.35f, 0.28f, 0.12f, 0.9f);
        ol.effectDistance = new Vector2(2, -2);

        // Cargar posición arrastrada previamente, si el jugador movió el popup.
        var claveMove = nombre.Contains("Items") ? "items" : "balas";
        var pbase = new Vector2(x, YFilaArriba + 6f);
        // Position is the base plus the saved offset; a zero offset keeps the default spot.
        cont.GetComponent<RectTransform>().anchoredPosition = pbase + HudPrefs.OffsetPopup(claveMove);

        var titHost = NewUI("BarraMover", cont.transform,
            new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
            Vector2.zero, new Vector2(0f, 28f));
        var tbg = titHost.AddComponent<Image>();
        tbg.sprite = ObtenerSpriteUiBlanco();
        tbg.color = new Color(0.14f, 0.11f, 0.07f, 0.98f);
        tbg.raycastTarget = true;
        // Mover components go on both the title bar and the container with the same window, key
        // and base; the GetComponent check avoids a second one on the container.
        var mover = titHost.AddComponent<HudPopupMover>();
        mover.ventana = cont.GetComponent<RectTransform>();
        mover.clave = claveMove; mover.posBase = pbase;
        var mc = cont.GetComponent<HudPopupMover>();
        if (mc == null) mc = cont.AddComponent<HudPopupMover>();
        mc.ventana = cont.GetComponent<RectTransform>();
        mc.clave = claveMove; mc.posBase = pbase;
        // Título dentro de la barra de arrastre.
        var tgo = NewUI("Titulo", titHost.transform, Vector2.zero, Vector2.one,
            new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        var titTmp = tgo.AddComponent<TMPro.TextMeshProUGUI>();
        EstiloTextoHud(titTmp, 13f);
        titTmp.text = titulo; titTmp.color = new Color(1f, 0.93f, 0.72f, 1f);
        titTmp.raycastTarget = false;

        var listaGo = NewUI("Lista", cont.transform,
            new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
            Vector2.zero, Vector2.zero);
        var listaR = listaGo.GetComponent<RectTransform>();
        // The list is inset 8 units on the sides and bottom and 32 at the top, clearing the
        // 28-unit title bar.
        listaR.offsetMin = new Vector2(8f, 8f);
        listaR.offsetMax = new Vector2(-8f, -32f);

        // Rows are stretched to the list width but keep their own heights, stacked from the top
        // with 4 units between them.
        var vlg = listaGo.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = 4;
        vlg.childAlignment = TextAnchor.UpperCenter;
        vlg.childControlWidth = true;
        vlg.childControlHeight = false;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        // Panels start hidden; the toggle methods show them.
        cont.SetActive(false);
        return cont;
    }
}
