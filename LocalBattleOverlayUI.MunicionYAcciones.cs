using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Mirror;


public partial class LocalBattleOverlayUI : MonoBehaviour
{
    /// <summary>
    /// Wires the ammo popup buttons. The fixed hollow-ammo button selects class 0. Each catalog row
    /// selects the id stored at the same index in idsMunTipos, so slotsMunTipos and idsMunTipos
    /// must stay index-aligned. RemoveAllListeners runs before each AddListener, so calling this
    /// again after a rebuild never stacks duplicate handlers.
    /// </summary>
    private void HookMunButtons()
    {
        // Binds one button to ammo class clase. If localCombate is missing, the player references
        // are looked up again at click time, and the click does nothing if the local player still
        // can't be found.
        void Bind(Button b, int clase)
        {
            if (b == null) return;
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() =>
            {
                if (localCombate == null) FindLocalPlayerRefs();
                if (localCombate != null)
                {
                    // Selecting, then closing the popup, then refreshing makes the HUD show the
                    // new choice in the same click instead of waiting for the next dirty-flag
                    // redraw.
                    ElegirMunicion(clase);
                    CerrarBalasPopup();
                    RefreshMunicionVisual();
                }
            });
        }

        Bind(munBtnHueca, 0);
        for (int i = 0; i < slotsMunTipos.Count; i++)
        {
            // The id is copied into a loop-local variable so each closure captures its own value;
            // a C# for-loop variable is shared, so capturing i would make every row see the final
            // index.
            int id = idsMunTipos[i];
            var sl = slotsMunTipos[i];
            // Rows whose slot or button is null get no handler, but their index still holds an id,
            // so later rows remain paired with the right type.
            if (sl?.btn == null) continue;
            sl.btn.onClick.RemoveAllListeners();
            sl.btn.onClick.AddListener(() =>
            {
                if (localCombate == null) FindLocalPlayerRefs();
                if (localCombate != null)
                {
                    ElegirMunicion(id);
                    CerrarBalasPopup();
                    RefreshMunicionVisual();
                }
            });
        }
    }

    /// <summary>
    /// Rebuilds the ammo popup rows from the bullet-type catalog. With forzar set to false, it
    /// returns early when the row count already equals the catalog count, so only a change in count
    /// triggers a rebuild. For example, 4 rows against 4 types does nothing, even if the names
    /// changed.
    /// </summary>
    private void ReconstruirSlotsBalasAdmin(bool forzar = true)
    {
        if (panelBalasPopup == null) return;
        // The rows go under a child named "Lista" if one exists; otherwise they go directly under
        // the popup panel.
        if (listaBalas == null)
            listaBalas = panelBalasPopup.transform.Find("Lista") ?? panelBalasPopup.transform;

        var cat = TiposBalaCatalogo.Asegurar();
        // Evitar reconstruir en cada frame por RefreshMunicionVisual: basta con detectar cambios gruesos.
        if (!forzar && slotsMunTipos.Count > 0 && slotsMunTipos.Count == cat.Tipos.Count)
            return;

        // Reconstruir filas según catálogo (solo tipos con id > 0)
        for (int i = listaBalas.childCount - 1; i >= 0; i--)
        {
            var t = listaBalas.GetChild(i);
            if (t == null) continue;
            // The hollow-ammo button is a fixed row that does not come from the catalog, so it
            // survives every rebuild.
            if (t.name == "BtnMunHueca") continue;
            Object.Destroy(t.gameObject);
        }
        // Both lists are cleared together to keep them aligned. The fire and luminous slot
        // references are nulled here, and nothing in this method sets them again.
        slotsMunTipos.Clear();
        idsMunTipos.Clear();
        slotMunFuego = null;
        slotMunLum = null;
        munBtnFuego = null;
        munBtnLum = null;

        // Si el catálogo está vacío (p.ej. recién ingresas al mapa), dispara una pedida.
        if (cat.Tipos.Count == 0 && !_cargandoCatalogoBalas)
            StartCoroutine(CargarCatalogoYSlots());

        // When the catalog is empty, no rows are created and the popup holds only the hollow
        // button until a later rebuild after the reload finishes.
        for (int i = 0; i < cat.Tipos.Count; i++)
        {
            var t = cat.Tipos[i];
            // Null entries and ids of 0 or below are skipped, because class 0 is already covered
            // by the fixed hollow row.
            if (t == null || t.id <= 0) continue;

            string icon = FallbackIconoTipoBala(t.id);
            var sl = CrearFilaLista(listaBalas, "BtnMunTipo" + t.id, t.nombre, icon);
            if (sl?.label != null)
            {
                sl.label.text = t.nombre;
                sl.label.enabled = true;
            }

            // Fallback: si el catálogo trae URL, pedirla (cubre IDs extra o iconos no propios)
            {
                // Icon priority: a locally owned sprite wins. Only when none exists is the catalog
                // spriteUrl downloaded, and the row keeps its fallback icon until then.
                var spOwn = SpriteBalaPropio(t.id);
                if (spOwn != null)
                {
                    if (sl?.icon != null)
                    {
                        sl.icon.sprite = spOwn;
                        sl.icon.color = Color.white;
                        sl.icon.enabled = true;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(t.spriteUrl))
                {
                    if (sl?.icon != null)
                        UrlSprites.Asegurar().Pedir(t.spriteUrl, sp =>
                        {
                            // The download can finish after a rebuild has destroyed this row.
                            // Unity's overloaded null check treats the destroyed Image as null, so
                            // a late sprite is simply dropped.
                            if (sl.icon != null && sp != null)
                            {
                                sl.icon.sprite = sp;
                                sl.icon.color = Color.white;
                                sl.icon.enabled = true;
                            }
                        });
                }
            }

            // The slot and its id are appended together, even when sl is null, so index i means
            // the same type in HookMunButtons and RefreshMunicionVisual.
            slotsMunTipos.Add(sl);
            idsMunTipos.Add(t.id);
        }

        // The extra 1 accounts for the hollow row: 3 catalog types size the list for 4 rows.
        AjustarAltoLista(panelBalasPopup, 1 + slotsMunTipos.Count);
        // Handlers are attached only after the rows exist; hooking earlier would miss the new
        // buttons.
        HookMunButtons();

        // Arrastre del panel mostrado
        var c = panelBalasPopup.GetComponentInParent<Canvas>();
        if (c != null) WireDragSources(c);
        // Marks the ammo display as needing a redraw, so the new rows get their stock and
        // selection colours.
        municionDirty = true;
    }

    /// <summary>
    /// Waits one frame, then asks the catalog to reload, so the request happens outside the rebuild
    /// call that started it.
    /// </summary>
    private System.Collections.IEnumerator CargarCatalogoYSlots()
    {
        yield return null;
        TiposBalaCatalogo.Asegurar().Recargar();
    }
    /// <summary>
    /// Colour precedence: exhausted beats active, active beats in-range, and otherwise the default
    /// background applies. For example, a selected ammo type with 0 stock shows the exhausted
    /// colour, not the selected one.
    /// </summary>
    private static void PintarSlot(HudSlot slot, bool activo, bool agotado = false, bool enRango = false)
    {
        if (slot?.fill == null) return;
        if (agotado)
        {
            // Slot apagado — nunca "brillar" esto
            slot.fill.color = BattleButtonAgotado;
            return;
        }
        if (activo)
        {
            slot.fill.color = BattleButtonSelected;
            return;
        }
        if (enRango)
        {
            // Azul: hay objetivo en rango — lista para iniciar el ataque
            slot.fill.color = BattleButtonEnRango;
            return;
        }
        slot.fill.color = BattleButtonBg;
    }

    /// <summary>
    /// Writes the quantity text (null becomes empty) and resets size and colour on every call.
    /// Callers that want a different style must restyle after calling this.
    /// </summary>
    private static void Qty(HudSlot slot, string texto)
    {
        if (slot?.qty == null) return;
        slot.qty.text = texto ?? "";
        slot.qty.fontSize = HudMovil ? 14 : HotbarSlots;
        slot.qty.color = Color.white;
    }

    /// <summary>
    /// Redraws every battle HUD slot from the local combat, health and click components. Counts
    /// fall back to SessionManager or JugadorRecompensas when no local player is found. Everything
    /// after the early return needs localCombate.
    /// </summary>
    private void RefreshMunicionVisual()
    {
        // This local copy of the field is what the nested PintarArponFila captures.
        JugadorCombate localCombate = this.localCombate;

        // Draws one harpoon row. Stock comes from the combat component when present, otherwise
        // from the SessionManager field for class 1, 2 or 3, and any other class counts as 0. The
        // row is active when it is the chosen class and exhausted at 0 stock.
        void PintarArponFila(HudSlot sl, int clase, string nombre)
        {
            if (sl == null) return;
            int q = 0;
            if (localCombate != null) q = localCombate.StockArpon(clase);
            else if (SessionManager.instance != null)
                q = clase == 1 ? SessionManager.instance.arponBronce
                    : clase == 2 ? SessionManager.instance.arponPlata
                    : clase == 3 ? SessionManager.instance.arponOro : 0;

            AplicarIconoSlot(sl, ArponesCatalogo.Sprite(clase));
            if (sl.label != null)
            {
                sl.label.text = nombre;
                sl.label.enabled = true;
            }
            Qty(sl, q.ToString("N0"));
            bool sel = localCombate != null && localCombate.claseArponLocal == clase;
            PintarSlot(sl, sel, q <= 0);
        }

        bool rangoDisparo = localCombate != null && localCombate.ObjetivoEnRangoDisparo;
        bool autoDisparo = localCombate != null && localCombate.DisparoAutomaticoActivo;

        // The fire button shows active while auto-fire runs. It shows the in-range colour only
        // when a target is in range and auto-fire is off.
        PintarSlot(slotDisparar, autoDisparo, false, rangoDisparo && !autoDisparo);
        // Cancelar: siempre gris (evita destello azul).
        PintarSlot(slotCancelar, false, false, false);

        int cntRepX = SessionManager.instance != null ? SessionManager.instance.reparar : 0;
        bool reparandoX = localVida != null && localVida.EstaReparandoLocal;
        Qty(slotReparar, cntRepX.ToString("N0"));
        // Repair is drawn as exhausted only when no kits remain and no repair is running, so a
        // repair that used the last kit still shows as active.
        PintarSlot(slotReparar, reparandoX, cntRepX <= 0 && !reparandoX);
        PedirIconoClave(slotReparar, "reparar", "reparar");

        // Arpones: icono + stock de la clase elegida (si hay)
        int claseArp = localCombate != null ? localCombate.claseArponLocal : HudPrefs.ClaseArpon;
        int stockArp = 0;
        // With a combat component but class 0, this falls to the SessionManager branch, which
        // leaves stock at 0 because no class matches.
        if (localCombate != null && claseArp > 0) stockArp = localCombate.StockArpon(claseArp);
        else if (SessionManager.instance != null)
        {
            if (claseArp == 1) stockArp = SessionManager.instance.arponBronce;
            else if (claseArp == 2) stockArp = SessionManager.instance.arponPlata;
            else if (claseArp == 3) stockArp = SessionManager.instance.arponOro;
        }
        // The tag letter follows the class numbering used by the popup rows: 3 is Oro, 2 is Plata,
        // 1 is Bronce. For example, class 2 with 1500 stock shows "P 1,500" under an English
        // culture, since N0 inserts group separators.
        string claseTag = claseArp switch { 3 => "O", 2 => "P", 1 => "B", _ => "—" };
        Qty(slotArpones, claseArp > 0 ? $"{claseTag} {stockArp:N0}" : "—");
        // The harpoon slot is active while its popup is open or any class is chosen. It is
        // exhausted only when a class is chosen and that class has no stock.
        PintarSlot(slotArpones, (panelArponesPopup != null && panelArponesPopup.activeSelf) || claseArp > 0, claseArp > 0 && stockArp <= 0);
        if (claseArp > 0) AplicarIconoSlot(slotArpones, ArponesCatalogo.Sprite(claseArp));
        else PedirIconoClave(slotArpones, "arpones", "arpones");

        PintarSlot(slotItems, panelItemsPopup != null && panelItemsPopup.activeSelf, false);

        // Velocidad: stock + cooldown del boost (si está en CD, mostrar segundos)
        {
            // While the boost is cooling down, the remaining seconds replace the stock count; a
            // cooldown of 7 shows "7s". The slot counts as exhausted only with no stock and no
            // cooldown.
            int stockVel = SessionManager.instance != null ? SessionManager.instance.velocidad : 0;
            int cdVel = (localClick != null) ? localClick.CdVelocidadSegundos : 0;
            if (cdVel > 0) Qty(slotVelocidad, $"{cdVel}s");
            else Qty(slotVelocidad, stockVel.ToString("N0"));
            PintarSlot(slotVelocidad, localClick != null && localClick.BoostVelocidadActivo, stockVel <= 0 && cdVel <= 0);
        }

        PedirIconoClave(slotVelocidad, "velocidad", "velocidad");
        PedirIconoClave(slotDisparar, "disparar", "disparar");
        PedirIconoClave(slotCancelar, "cancelar", "cancelar");
        PedirIconoClave(slotCohete, "cohete", "cohete");
        PedirIconoClave(slotItemLlaves, "llaves", "items");
        PedirIconoClave(slotItemLlavesEvento, "llaves_evento", "items");
        PedirIconoClave(slotItemMojos, "mojos", "items");
        PedirIconoClave(slotItemVelocidad, "velocidad", "velocidad");
        PedirIconoClave(slotItemReparar, "reparar", "reparar");
        if (slotItemLlaves?.label != null) slotItemLlaves.label.enabled = true;
        if (slotItemLlavesEvento?.label != null) slotItemLlavesEvento.label.enabled = true;
        if (slotItemMojos?.label != null) slotItemMojos.label.enabled = true;
        if (slotItemVelocidad?.label != null) slotItemVelocidad.label.enabled = true;
        if (slotItemReparar?.label != null) slotItemReparar.label.enabled = true;
        // Each item count prefers SessionManager, then the local rewards component, then 0.
        int llavesI = SessionManager.instance != null ? SessionManager.instance.llaves
            : (JugadorRecompensas.local != null ? JugadorRecompensas.local.llaves : 0);
        int llavesEvI = SessionManager.instance != null ? SessionManager.instance.llavesEvento
            : (JugadorRecompensas.local != null ? JugadorRecompensas.local.llavesEvento : 0);
        int mojosI = SessionManager.instance != null ? SessionManager.instance.mojos
            : (JugadorRecompensas.local != null ? JugadorRecompensas.local.mojos : 0);
        Qty(slotItemLlaves, llavesI.ToString("N0"));
        Qty(slotItemLlavesEvento, llavesEvI.ToString("N0"));
        Qty(slotItemMojos, mojosI.ToString("N0"));
        {
            // Repeats the speed-boost logic for the items popup row, so the hotbar slot and the
            // popup row always show the same state.
            int stockVelI = SessionManager.instance != null ? SessionManager.instance.velocidad : 0;
            int cdVelI = (localClick != null) ? localClick.CdVelocidadSegundos : 0;
            if (cdVelI > 0) Qty(slotItemVelocidad, $"{cdVelI}s");
            else Qty(slotItemVelocidad, stockVelI.ToString("N0"));
            PintarSlot(slotItemVelocidad, localClick != null && localClick.BoostVelocidadActivo, stockVelI <= 0 && cdVelI <= 0);
        }
        Qty(slotItemReparar, cntRepX.ToString("N0"));
        PintarSlot(slotItemReparar, reparandoX, cntRepX <= 0 && !reparandoX);
        // The slide toggles mirror the saved auto-fire preferences for bullets and rockets.
        ActualizarSlideVisual(HudPrefs.AutoDisparoBalas, slideBalasTrack, slideBalasKnob);
        ActualizarSlideVisual(HudPrefs.AutoDisparoCohetes, slideCoheteTrack, slideCoheteKnob);

        RefrescarQuickSlotsVisual();

        // Without a local combat component, the powder, plates, rocket, ammo and harpoon rows
        // below keep whatever they last showed.
        if (localCombate == null) return;

        Qty(slotPolvora, localCombate.cntPolvora.ToString("N0"));
        PintarSlot(slotPolvora, localCombate.activoPolvora, localCombate.cntPolvora <= 0);

        Qty(slotPlacas, localCombate.cntPlacas.ToString("N0"));
        PintarSlot(slotPlacas, localCombate.activoPlacas, localCombate.cntPlacas <= 0);

        // During the rocket cooldown the text shows the count and the seconds together; for
        // example, 3 rockets with 5 seconds left shows "3  5s".
        if (localCombate.cdCoheteSegundos > 0)
            Qty(slotCohete, $"{localCombate.cntCohete:N0}  {localCombate.cdCoheteSegundos}s");
        else
            Qty(slotCohete, localCombate.cntCohete.ToString("N0"));
        // Asegurar que la cantidad está siempre encima del icono de misil
        AsegurarCantidadVisible(slotCohete);
        // This restyles the rocket quantity on every refresh, overriding the font size Qty just
        // set. SetAsLastSibling draws the number on top of the icon.
        if (slotCohete?.qty != null)
        {
            slotCohete.qty.fontSize = HudMovil ? 18 : 13;
            slotCohete.qty.fontStyle = FontStyles.Bold;
            slotCohete.qty.color = Color.white;
            slotCohete.qty.outlineWidth = 0.22f;
            slotCohete.qty.outlineColor = new Color(0f, 0f, 0f, 0.9f);
            slotCohete.qty.transform.SetAsLastSibling();
        }
        // The rocket slot is never drawn as active. It is exhausted only when no rockets remain
        // and no cooldown is running.
        PintarSlot(slotCohete, false, localCombate.cntCohete <= 0 && localCombate.cdCoheteSegundos <= 0);

        AplicarIconoBalaSeleccionada(localCombate);
        PintarSlot(slotBalas, panelBalasPopup != null && panelBalasPopup.activeSelf);

        // The hollow row shows "*" instead of a count and is active when class 0 is selected.
        Qty(slotMunHueca, "*");
        PintarSlot(slotMunHueca, localCombate != null && localCombate.claseMunicionLocal == 0);

        for (int i = 0; i < slotsMunTipos.Count; i++)
        {
            int id = idsMunTipos[i];
            // Stock per row comes from the id at the same index, which relies on the list
            // alignment kept by the rebuild.
            int q = localCombate != null ? localCombate.StockTipo(id) : 0;
            Qty(slotsMunTipos[i], q.ToString("N0"));
            PintarSlot(slotsMunTipos[i], localCombate != null && localCombate.claseMunicionLocal == id, q <= 0);
        }

        // Drawing the harpoon rows after the early return means they only update when a local
        // combat component exists, even though PintarArponFila has a SessionManager fallback.
        PintarArponFila(slotArpBronce, 1, "Arpones Bronce");
        PintarArponFila(slotArpPlata, 2, "Arpones Plata");
        PintarArponFila(slotArpOro, 3, "Arpones Oro");
    }

    /// <summary>
    /// An icon and its label are shown exclusively. A sprite hides the label. With no sprite, the
    /// icon is hidden and the label is shown only if it has text, so an empty slot shows nothing.
    /// </summary>
    private static void AplicarIconoSlot(HudSlot slot, Sprite sp)
    {
        if (slot?.icon == null) return;
        if (sp == null)
        {
            slot.icon.enabled = false;
            if (slot.label != null && !string.IsNullOrEmpty(slot.label.text))
                slot.label.enabled = true;
            return;
        }
        slot.icon.sprite = sp;
        slot.icon.color = Color.white;
        slot.icon.enabled = true;
        if (slot.label != null) slot.label.enabled = false;
    }

    /// <summary>
    /// Sets the main ammo button's icon and count for the selected class. Class 0 or below shows
    /// the hollow icon (or the generic bullets icon) with no count. Resetting _iconoBalaPedido to 0
    /// makes any pending download ignore its result.
    /// </summary>
    private void AplicarIconoBalaSeleccionada(JugadorCombate jc)
    {
        if (jc == null || slotBalas == null) return;

        int cx = jc.claseMunicionLocal;
        if (cx <= 0)
        {
            _iconoBalaPedido = 0;
            AplicarIconoSlot(slotBalas, HudIconos.Obtener("hueca") ?? HudIconos.Obtener("balas"));
            Qty(slotBalas, "");
            return;
        }

        var ti = TiposBalaCatalogo.Asegurar().Obtener(cx);
        var sp = SpriteBalaPropio(cx);
        var iconoBase = sp ?? HudIconos.Obtener("balas");
        AplicarIconoSlot(slotBalas, iconoBase);
        Qty(slotBalas, jc.StockTipo(cx).ToString("N0"));
        // A download is requested only when no owned sprite exists and the catalog entry has a
        // URL; the generic bullets icon stays visible meanwhile.
        if (sp != null || ti == null || string.IsNullOrWhiteSpace(ti.spriteUrl)) return;

        // Records which class the download is for. The callback applies the sprite only if the
        // local player's current class still matches, so a late download for an earlier selection
        // is dropped.
        _iconoBalaPedido = cx;
        UrlSprites.Asegurar().Pedir(ti.spriteUrl, spr =>
        {
            if (spr == null || localCombate == null || localCombate.claseMunicionLocal != _iconoBalaPedido) return;
            AplicarIconoSlot(slotBalas, spr);
        });
    }

    /// <summary>
    /// Scans objects tagged "Player" for a ClickHandler. The one whose Mirror NetworkIdentity is
    /// the local player gets esJugadorLocal set. The first object flagged local supplies all three
    /// references. If none qualifies, the existing references are left unchanged.
    /// </summary>
    private void FindLocalPlayerRefs()
    {
        foreach (var go in GameObject.FindGameObjectsWithTag("Player"))
        {
            var click = go.GetComponent<ClickHandler>();
            var ni = go.GetComponent<NetworkIdentity>();
            if (click == null) continue;
            if (ni != null && ni.isLocalPlayer) click.esJugadorLocal = true;
            if (click.esJugadorLocal)
            {
                localVida = go.GetComponent<JugadorVida>();
                localCombate = go.GetComponent<JugadorCombate>();
                localClick = click;
                break;
            }
        }
    }

    /// <summary>
    /// Creates a bare UI object. SetParent with worldPositionStays false keeps the anchors, pivot
    /// and size relative to the parent rect rather than to world space.
    /// </summary>
    private GameObject NewUI(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 anchoredPos, Vector2 sizeDelta)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot; rt.anchoredPosition = anchoredPos; rt.sizeDelta = sizeDelta;
        return go;
    }

    private void CenterCamera()
    {
        // Does nothing if there is no main camera or it has no CameraController.
        var cam = Camera.main != null ? Camera.main.GetComponent<CameraController>() : null;
        if (cam == null) return;
        cam.ForzarSeguirJugador();
    }

    /// <summary>
    /// Binds the battle action buttons. Every action handler closes the ammo popup first. Clearing
    /// the listeners beforehand makes repeated calls replace handlers rather than add to them.
    /// </summary>
    private void HookActionButtons()
    {
        if (btnDisparar != null)
        {
            btnDisparar.onClick.RemoveAllListeners();
            btnDisparar.onClick.AddListener(() =>
            {
                CerrarBalasPopup();
                if (localCombate != null)
                {
                    localCombate.ActivarDisparoDesdeUI();
                }
                municionDirty = true;
            });
        }

        if (btnCancelar != null)
        {
            btnCancelar.onClick.RemoveAllListeners();
            // Storing the action in a variable lets onClick and the EventTrigger PointerClick
            // entry run the exact same code.
            UnityEngine.Events.UnityAction cancelarClick = () =>
            {
                CerrarBalasPopup();
                if (localClick == null) FindLocalPlayerRefs();
                localClick?.ConsumirClickMapaPorUI();
                if (localCombate != null) localCombate.CancelarDisparoDesdeUI();
                municionDirty = true;
            };
            btnCancelar.onClick.AddListener(cancelarClick);
            // Consume el click del mapa y añade un disparador de PointerClick.
            AsegurarPointerDownConsumirMapa(btnCancelar.gameObject);
            var trCancel = btnCancelar.GetComponent<EventTrigger>();
            if (trCancel == null) trCancel = btnCancelar.gameObject.AddComponent<EventTrigger>();
            if (trCancel.triggers == null) trCancel.triggers = new List<EventTrigger.Entry>();
            bool yaPointerClick = false;
            // RemoveAllListeners does not touch EventTrigger entries, so this looks for an
            // existing PointerClick entry to avoid adding another one on each call.
            for (int ti = 0; ti < trCancel.triggers.Count; ti++)
                if (trCancel.triggers[ti] != null && trCancel.triggers[ti].eventID == EventTriggerType.PointerClick)
                {
                    yaPointerClick = true;
                    break;
                }
            if (!yaPointerClick)
            {
                var eCancel = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
                eCancel.callback.AddListener(_ => cancelarClick());
                trCancel.triggers.Add(eCancel);
            }
        }

        if (btnReparar != null)
        {
            btnReparar.onClick.RemoveAllListeners();
            btnReparar.onClick.AddListener(() =>
            {
                CerrarBalasPopup();
                if (localVida != null) localVida.IntentarRepararDesdeLocal();
            });
        }

        // The speed button asks the click handler to consume the map click before trying the
        // boost, and looks up the player references first if they are missing.
        if (slotVelocidad?.btn != null)
        {
            slotVelocidad.btn.onClick.RemoveAllListeners();
            slotVelocidad.btn.onClick.AddListener(() =>
            {
                CerrarBalasPopup();
                if (localClick == null) FindLocalPlayerRefs();
                localClick?.ConsumirClickMapaPorUI();
                localClick?.IntentarUsarBoostVelocidad();
            });
            AsegurarPointerDownConsumirMapa(slotVelocidad.btn.gameObject);
        }

        if (slotCohete?.btn != null)
        {
            slotCohete.btn.onClick.RemoveAllListeners();
            slotCohete.btn.onClick.AddListener(() =>
            {
                CerrarBalasPopup();
                if (localCombate == null) FindLocalPlayerRefs();
                localCombate?.DispararCoheteDesdeUI();
                municionDirty = true;
            });
        }

        // The harpoon and items slots only toggle their popups; the stock and colour changes come
        // from the next refresh.
        if (slotArpones?.btn != null)
        {
            slotArpones.btn.onClick.RemoveAllListeners();
            slotArpones.btn.onClick.AddListener(ToggleArponesPopup);
        }

        if (slotItems?.btn != null)
        {
            slotItems.btn.onClick.RemoveAllListeners();
            slotItems.btn.onClick.AddListener(ToggleItemsPopup);
        }

        if (btnSalir != null)
        {
            btnSalir.onClick.RemoveAllListeners();
            btnSalir.onClick.AddListener(PedirSalida);
        }
    }

    /// <summary>
    /// Starts the exit countdown, and only once: salidaEnCurso blocks re-entry until something
    /// resets it. It blocks map input and records the current hp, or -1 without a health component.
    /// The countdown defaults to 15 seconds. VIP players use SalidaMapaSegundos clamped to at least
    /// 1, so a configured 0 becomes 1.
    /// </summary>
    private void IniciarSalida()
    {
        if (salidaEnCurso) return;
        salidaEnCurso = true;
        BloqueandoInputMapa = true;
        hpPrevioParaSalir = localVida != null ? localVida.hp : -1;

        EnsureSalidaOverlay();
        // Any previous countdown coroutine is stopped first, so only one countdown ever drives the
        // overlay.
        if (coSalir != null) StopCoroutine(coSalir);
        int segundos = 15;
        if (SessionManager.instance != null && SessionManager.instance.vipActivo)
        {
            segundos = Mathf.Max(1, SessionManager.instance.SalidaMapaSegundos);
        }
        coSalir = StartCoroutine(CoSalidaCuentaRegresiva(segundos));
    }

    /// <summary>
    /// Builds the exit overlay lazily and only once. It needs an object named "Panel" that has a
    /// Canvas. Without one nothing is built, salidaBlocker stays null, and the next call tries
    /// again.
    /// </summary>
    private void EnsureSalidaOverlay()
    {
        if (salidaBlocker != null) return;

        Canvas c = GameObject.Find("Panel")?.GetComponent<Canvas>();
        if (c == null) return;

        // Zero-to-one anchors with zero size stretch the dimming blocker over the whole canvas. It
        // starts inactive, and the countdown is expected to show it.
        salidaBlocker = NewUI("SalirOverlayBlocker", c.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        var img = salidaBlocker.AddComponent<Image>();
        img.color = new Color(0f, 0f, 0f, 0.45f);
        salidaBlocker.SetActive(false);

        var panel = NewUI("SalirOverlayPanel", salidaBlocker.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(380f, 140f));
        var panelImg = panel.AddComponent<Image>();
        panelImg.color = new Color(0.08f, 0.1f, 0.14f, 0.98f);

        var txt = NewUI("SalirOverlayText", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(340f, MovilCancelarTam));
        salidaTextoTmp = txt.AddComponent<TextMeshProUGUI>();
        salidaTextoTmp.alignment = TextAlignmentOptions.Center;
        salidaTextoTmp.fontSize = MovilPadAbajo;
        salidaTextoTmp.textWrappingMode = TextWrappingModes.Normal;
        salidaTextoTmp.color = Color.white;
        salidaTextoTmp.raycastTarget = false;

        // The cancel button is anchored to the bottom centre of the panel, 12 units up, and
        // cancels the exit with a message.
        var (cancelBtn, _, _) = CreateBattleStyleButton(panel.transform, "BtnCancelarSalida", "Cancelar", 110f, 34f);
        salidaCancelarBtn = cancelBtn;
        var cancelRT = salidaCancelarBtn.GetComponent<RectTransform>();
        cancelRT.anchorMin = new Vector2(0.5f, 0f);
        cancelRT.anchorMax = new Vector2(0.5f, 0f);
        cancelRT.pivot = new Vector2(0.5f, 0f);
        cancelRT.anchoredPosition = new Vector2(0f, 12f);
        salidaCancelarBtn.onClick.RemoveAllListeners();
        salidaCancelarBtn.onClick.AddListener(() => CancelarSalida("Salida cancelada."));
    }
}
