/*
 * Runs ship combat for one networked player: the owning client picks a target, checks range, ammo
 * and map rules in Update, draws a predicted projectile at once and sends a Command. The server
 * checks the shot again, works out damage, applies it through AlImpactarBala and
 * AplicarDanioProyectil, confirms the hit to the shooter and relays a light projectile RPC to
 * other players on the same map. Shots that reach the server before its cadence gate wait in a
 * one-slot queue per kind, which the server drains in Update. Ammo lives in SyncVar counters plus
 * a JSON stock string; it is merged upward from the database when the player joins and written
 * back after a short debounce.
 */
using UnityEngine;
using Mirror;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;

public class JugadorCombate : NetworkBehaviour
{
    /// <summary>
    /// Target currently selected on the owning client. It is cleared when it turns out to be the
    /// player's own ship, when it is sunk, or on cancel. Server paths never read it; they take the
    /// target from the Command argument instead.
    /// </summary>
    public GameObject objetivoActual;
    /// <summary>
    /// Manual auto-fire flag, armed by the attack key or the UI button. HudPrefs.AutoDisparoBalas
    /// is a separate, persistent toggle that also fires without this flag. Most client-side
    /// refusals clear the flag so firing does not silently resume.
    /// </summary>
    private bool disparoAutomaticoActivo;
    /// <summary>
    /// Remembers the object the last block warning was shown for, so a blocked target warns only
    /// once instead of every frame. It is reset whenever the selected target really changes.
    /// </summary>
    private GameObject _pveAvisoObjetivo;

    /// <summary>
    /// Only the owning client may change the target, and a sunk ship cannot. Selecting the player's
    /// own ship (itself, a child or a parent) clears the target instead of keeping it. Any call,
    /// even one that re-selects the same object, stops manual auto-fire. The warning memory is
    /// reset only when the object differs from the current one.
    /// </summary>
    public void EstablecerObjetivo(Transform nuevoObjetivo)
    {
        if (!isLocalPlayer && !isOwned)
        {
            return;
        }

        var vidaActual = GetComponent<JugadorVida>();
        if (vidaActual != null && vidaActual.estaMuerto)
        {
            return;
        }

        if (nuevoObjetivo != null && ObjetivoEsPropio(nuevoObjetivo.gameObject))
        {
            objetivoActual = null;
            disparoAutomaticoActivo = false;
            _pveAvisoObjetivo = null;
            return;
        }

        if (objetivoActual != (nuevoObjetivo != null ? nuevoObjetivo.gameObject : null))
        {
            _pveAvisoObjetivo = null;
        }

        objetivoActual = nuevoObjetivo != null ? nuevoObjetivo.gameObject : null;
        disparoAutomaticoActivo = false; // Detener el disparo automático cuando se cambia de objetivo
    }

    /// <summary>
    /// Bloquea ataques entre jugadores en mapas PvE.
    /// </summary>
    private bool BloquearAtaqueJugadorEnPve(GameObject objetivo)
    {
        // Repair ammo is exempt from the PvE player rule, so a healer can still aim at other
        // players.
        if (TiposBalaCatalogo.EsCura(claseMunicionLocal)) return false;
        if (!MapaRutas.AtaqueEntreJugadoresBloqueado(gameObject, objetivo))
            return false;

        // The warning shows once per target, but auto-fire is stopped on every blocked call.
        if (_pveAvisoObjetivo != objetivo)
        {
            _pveAvisoObjetivo = objetivo;
            NotificationManager.instance?.ShowMessage("No puedes atacar a un jugador en mapas PvE. " +
                                                      "El combate entre piratas empieza en el mapa 3.");
        }

        disparoAutomaticoActivo = false;
        return true;
    }

    /// <summary>
    /// NPC de bono en PvE no puede ser atacado por otro jugador si el asegurador ya está a tiro.
    /// </summary>
    private bool BloquearNpcAseguradoPve(GameObject objetivo)
    {
        if (objetivo == null) return false;
        var npc = objetivo.GetComponent<NPCBarco>();
        if (npc == null) npc = objetivo.GetComponentInParent<NPCBarco>();
        // The NPCBarco may sit on the object or on a parent. Unlike the other two block checks,
        // this one leaves the auto-fire flag armed. The shot is then refused again at every
        // reload, while the warning appears only once.
        if (npc == null || !npc.EstaAseguradoPvePorOtro(netId))
            return false;

        if (_pveAvisoObjetivo != objetivo)
        {
            _pveAvisoObjetivo = objetivo;
            NotificationManager.instance?.ShowMessage("No puedes atacar NPC en mapas PVE si otro jugador está disparándole.");
        }

        return true;
    }

    /// <summary>Bloquea ataque cliente a NPC/torre/jugador en otro instancia-mapa.</summary>
    private bool BloquearAtaqueOtroMapa(GameObject objetivo)
    {
        if (objetivo == null) return false;
        // A target on the same combat map is never blocked here. Otherwise a diagnostic toast and
        // a player message are shown once per target.
        if (MapaRutas.MismoMapaCombate(gameObject, objetivo)) return false;

        if (_pveAvisoObjetivo != objetivo)
        {
            _pveAvisoObjetivo = objetivo;
            string diag = DiagnosticoMapaBono.ResumenCombate(gameObject, objetivo);
            DiagnosticoMapaBono.ToastLocal("Bono/mapa: no combate — " + diag);
            NotificationManager.instance?.ShowMessage("Objetivo en otro mapa.");
        }

        disparoAutomaticoActivo = false;
        return true;
    }

    private bool BloquearAtaqueNoPermitido(GameObject objetivo)
    {
        // The order matters because || stops at the first block that fires. Only that block's
        // warning shows and only its side effects run. For example, a player on another map gets
        // the "other map" notice, never the PvE one.
        return BloquearAtaqueOtroMapa(objetivo)
            || BloquearAtaqueJugadorEnPve(objetivo)
            || BloquearNpcAseguradoPve(objetivo);
    }

    [Server]
    private bool RechazarNpcAseguradoPve(GameObject objetivo)
    {
        if (objetivo == null) return false;
        var npc = objetivo.GetComponent<NPCBarco>();
        if (npc == null) npc = objetivo.GetComponentInParent<NPCBarco>();
        if (npc == null || !npc.OtroJugadorAseguraPve(gameObject))
            return false;

        TargetAvisoCombate(connectionToClient,
            "No puedes atacar NPC en mapas PVE si otro jugador está disparándole.");
        return true;
    }

    public void Update()
    {
        // The server drains queued shots every frame, before the local-player check. This covers
        // the server copies of remote players as well as a host's own ship.
        if (isServer)
            ServidorTickDisparosPendientes();

        if (!isLocalPlayer)
        {
            return;
        }

        var vidaActual = GetComponent<JugadorVida>();
        if (vidaActual != null && vidaActual.estaMuerto)
        {
            return;
        }

        // The rocket class is never kept as the selected bullet; rockets only go through their own
        // key, button and auto-rocket path.
        if (claseMunicionLocal == TiposBalaCatalogo.ClaseMunicionCohete)
            claseMunicionLocal = 0;

        // While a boss event bullet type is visible, tipoBalaLocal becomes 1 only if the selected
        // class matches it. For example, event type 7 with class 7 selected gives 1, and any other
        // class gives 0. When no event is visible, the previous value is left unchanged.
        int tipoEvento = EventoJefeServidor.TipoBalaEventoVisible();
        if (tipoEvento > 0)
            tipoBalaLocal = (claseMunicionLocal == tipoEvento) ? 1 : 0;

        // Against a monster the allowed distance is the harpoon range derived from the ship's
        // shooting range. Every other target uses the plain shooting range.
        float rango = JugadorHabilidades.RangoDisparoDe(GetComponent<JugadorHabilidades>());
        Monster monstruo = ObjetivoComoMonstruo(objetivoActual);
        float rangoObjetivo = monstruo != null ? CombateBalance.RangoArponDe(rango) : rango;

        // Activar el disparo automático al presionar la tecla de ataque
        bool puedeDisparar = objetivoActual != null
                             && !ObjetivoEsPropio(objetivoActual)
                             && DistanciaCombateHasta(objetivoActual.transform) <= rangoObjetivo;

        // The attack key only arms auto-fire when the target is valid and in range. The shot
        // itself is taken further down in this same frame, once the reload allows it.
        if (puedeDisparar && KeybindPrefs.Down("attack"))
        {
            disparoAutomaticoActivo = true; // Iniciar el disparo automático
        }

        // Cancel clears both HUD auto toggles, the target and the click selection, not just the
        // current burst.
        if (KeybindPrefs.Down("cancel")) // Cancelar disparo o deseleccionar objetivo
        {
            CancelarDisparoDesdeUI();
        }

        if (KeybindPrefs.Down("repair"))
        {
            GetComponent<JugadorVida>()?.IntentarRepararDesdeLocal();
        }

        if (KeybindPrefs.Down("speed"))
        {
            GetComponent<ClickHandler>()?.IntentarUsarBoostVelocidad();
        }

        // The rocket key is ignored while a monster is targeted, because the server path would
        // refuse it anyway.
        if (KeybindPrefs.Down("rocket") && monstruo == null)
        {
            DispararCoheteDesdeUI();
        }

        // Bullets fire automatically with either the persistent HUD toggle or the manually armed
        // flag. In both cases puedeDisparar must hold.
        bool disparoAutomaticoBalas = puedeDisparar
            && (HudPrefs.AutoDisparoBalas || disparoAutomaticoActivo);

        if (disparoAutomaticoBalas)
        {
            // The reload time is re-read from CombateBalance every frame, so any Inspector value
            // in tiempoEntreDisparos is overwritten.
            tiempoEntreDisparos = CombateBalance.TiempoRecargaDisparo;
            // Example: with a reload of 3 and the last shot at 10.0, the next attempt is allowed
            // from 13.0. The timestamp moves only when a shot is sent or a rejection arrives.
            if (Time.time - tiempoUltimoDisparo >= tiempoEntreDisparos)
            {
                // This repeats the dead and own-ship checks at shot time, because either can
                // change between frames. Auto-fire is disarmed in both cases.
                if (GetComponent<JugadorVida>()?.estaMuerto == true
                    || objetivoActual == null
                    || ObjetivoEsPropio(objetivoActual))
                {
                    if (GetComponent<JugadorVida>()?.estaMuerto == true)
                        AvisoHundidoSinDisparo();
                    if (ObjetivoEsPropio(objetivoActual))
                        objetivoActual = null;
                    disparoAutomaticoActivo = false;
                    return;
                }

                // A monster target switches the whole shot to the harpoon path. Normal ammo, the
                // map-block checks and the cure rules are not consulted here.
                if (monstruo != null)
                {
                    if (claseArponLocal <= 0)
                    {
                        NotificationManager.instance?.ShowMessage("Elige un arpón (Bronce/Plata/Oro).");
                        disparoAutomaticoActivo = false;
                        return;
                    }
                    // Without stock, this branch returns without changing the flag or
                    // tiempoUltimoDisparo. The check and its message therefore repeat every frame
                    // while auto-fire stays armed.
                    if (!TieneArponSeleccionado())
                    {
                        NotificationManager.instance?.ShowMessage("No tienes arpones de ese tipo.");
                        return;
                    }
                    var oidArpon = objetivoActual.GetComponent<NetworkIdentity>();
                    if (oidArpon != null)
                    {
                        Vector3 origenArpon = transform.position;
                        Vector3 destinoArpon = objetivoActual.transform.position;
                        float vueloArpon = CombateBalance.TiempoVueloBalaActual();
                        string spriteUrlArpon = ArponesCatalogo.UrlParaDisparo(claseArponLocal);
                        // Harpoon visuals use class id 100 plus the harpoon class, the same range
                        // the server uses when it relays harpoons to other clients.
                        DisparoVisualLocal.Lanzar(origenArpon, destinoArpon, 100 + claseArponLocal,
                            vueloArpon, spriteUrlArpon, true, 0);
                        // The local timer advances as soon as the Command is sent. The server
                        // keeps its own gate in _proxBalaServidor and may queue or reject the
                        // shot.
                        CmdDispararArpon(oidArpon, claseArponLocal);
                        tiempoUltimoDisparo = Time.time;
                    }
                    return;
                }

                // Hollow ammo (class 0 or below) always passes this check, so only the stocked
                // classes can run dry.
                if (!TieneMunicionParaDisparo())
                {
                    AvisarSinMunicion();
                    return;
                }

                // The map and PvE rules are checked after the ammo check, so an empty magazine
                // reports "no ammo" first.
                if (BloquearAtaqueNoPermitido(objetivoActual))
                    return;

                if (TiposBalaCatalogo.EsCura(claseMunicionLocal))
                {
                    // Repair ammo aimed at an NPC is refused on the client, matching the server's
                    // refusal in ServidorDispararCura.
                    bool curaNpc = (objetivoActual.GetComponent<NPCBarco>()
                        ?? objetivoActual.GetComponentInParent<NPCBarco>()) != null;
                    if (curaNpc)
                    {
                        disparoAutomaticoActivo = false;
                        NotificationManager.instance?.ShowMessage("La bala reparadora solo cura a otros jugadores.");
                        return;
                    }
                }

                // A sunk player target is dropped silently. The generic alive check below covers
                // NPCs, towers and monsters.
                var jugadorVidaActual = objetivoActual.GetComponent<JugadorVida>();
                if (jugadorVidaActual != null)
                {
                    if (jugadorVidaActual.estaMuerto || jugadorVidaActual.hp <= 0)
                    {
                        objetivoActual = null;
                        disparoAutomaticoActivo = false;
                        return;
                    }
                }

                if (!ObjetivoCombateVivo(objetivoActual))
                {
                    objetivoActual = null;
                    disparoAutomaticoActivo = false;
                    return;
                }

                var oid = objetivoActual.GetComponent<NetworkIdentity>();
                if (oid != null)
                {
                    Vector3 origen = transform.position;
                    Vector3 destino = objetivoActual.transform.position;
                    float vuelo = CombateBalance.TiempoVueloBalaActual();
                    // Classes 1 and 2 keep their own visual id, repair classes keep their own id,
                    // and every other class draws as 0.
                    int tipoVisual = claseMunicionLocal == 1 ? 1 : claseMunicionLocal == 2 ? 2 : 0;
                    if (TiposBalaCatalogo.EsCura(claseMunicionLocal))
                        tipoVisual = claseMunicionLocal;
                    string spriteUrlLocal = null;
                    // The catalog sprite is used only for stocked classes with a non-blank
                    // spriteUrl. Otherwise null is passed and the visual falls back to its
                    // default.
                    var tipoLocal = claseMunicionLocal > 0
                        ? TiposBalaCatalogo.Asegurar()?.Obtener(claseMunicionLocal)
                        : null;
                    if (tipoLocal != null && !string.IsNullOrWhiteSpace(tipoLocal.spriteUrl))
                        spriteUrlLocal = tipoLocal.spriteUrl;
                    // The predicted projectile is drawn at once, passing true where the network
                    // path in ClienteProyectilLigero passes false. The server's
                    // TargetDisparoConfirmado or TargetDisparoRechazado later resolves this
                    // prediction.
                    DisparoVisualLocal.Lanzar(origen, destino, tipoVisual, vuelo, spriteUrlLocal, true, claseMunicionLocal);
                    CmdDisparar(oid, tipoBalaLocal, claseMunicionLocal);
                    tiempoUltimoDisparo = Time.time;
                }
            }
        }
        else if (disparoAutomaticoActivo && !puedeDisparar)
        {
            // Losing range or the target disarms manual auto-fire. Coming back into range then
            // needs another attack press, unless the HUD toggle is on.
            disparoAutomaticoActivo = false;
        }

        // Auto-rockets are evaluated in the same frame as bullets. Any return in the bullet block
        // above ends the frame first, so a frame whose bullet was blocked never auto-fires a
        // rocket.
        bool disparoAutoCohetes = puedeDisparar
            && HudPrefs.AutoDisparoCohetes
            && monstruo == null;

        // The block checks run every frame while auto-rockets are on; their warnings stay quiet
        // after the first because of _pveAvisoObjetivo.
        if (disparoAutoCohetes && !BloquearAtaqueNoPermitido(objetivoActual))
        {
            if (!ObjetivoCombateVivo(objetivoActual))
            {
                objetivoActual = null;
                return;
            }

            var oidCohete = objetivoActual.GetComponent<NetworkIdentity>();
            // Four client gates apply: the server cooldown SyncVar must be 0, the locally
            // predicted cooldown must have passed, stock must be positive, and rocket Commands
            // must be at least 0.45 s apart.
            bool cdCliente = cdCoheteSegundos == 0 && Time.time >= _cdCoheteClienteHasta;
            if (oidCohete != null && cdCliente && cntCohete > 0 && Time.time - _debounceCmdCohete >= 0.45f)
            {
                LanzarCoheteLocalYCmd(oidCohete);
            }
        }
    }

    /// <summary>
    /// The client-side cooldown starts at the full rocket cooldown before the server answers, so a
    /// second rocket cannot be predicted while the first is unconfirmed. TargetDisparoRechazado
    /// clears it again when the refusal message does not mention cooldown.
    /// </summary>
    private void LanzarCoheteLocalYCmd(NetworkIdentity oidCohete)
    {
        if (oidCohete == null || objetivoActual == null)
            return;

        _cdCoheteClienteHasta = Time.time + CombateBalance.CooldownCoheteSegundos;
        _debounceCmdCohete = Time.time;

        // The origin comes from CombateBalance.OrigenCohete, the same function the server uses, so
        // the predicted and relayed paths start from the same point.
        Vector3 origenCohete = CombateBalance.OrigenCohete(transform.position, objetivoActual.transform.position);
        DisparoVisualLocal.Lanzar(origenCohete, objetivoActual.transform.position, TiposBalaCatalogo.ClaseMunicionCohete, CombateBalance.TiempoVueloCohete, null, true, 0);

        CmdDispararCohete(oidCohete);
    }

    /// <summary>
    /// Turning the persistent toggle off also disarms the manual flag, so firing stops immediately
    /// rather than at the next range change.
    /// </summary>
    public void AlternarAutoDisparoBalas()
    {
        HudPrefs.AutoDisparoBalas = !HudPrefs.AutoDisparoBalas;
        if (!HudPrefs.AutoDisparoBalas)
        {
            disparoAutomaticoActivo = false;
        }
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    public void AlternarDisparoAutomaticoIncluyeCohetes()
    {
        HudPrefs.AutoDisparoCohetes = !HudPrefs.AutoDisparoCohetes;
        // This field is kept equal to the HUD preference so that both stay consistent for readers
        // of either one.
        disparoAutomaticoIncluyeCohetes = HudPrefs.AutoDisparoCohetes;
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    public bool AutoDisparoBalasActivo
    {
        get { return HudPrefs.AutoDisparoBalas; }
    }

    public bool AutoDisparoCohetesActivo
    {
        get { return HudPrefs.AutoDisparoCohetes; }
    }

    /// <summary>
    /// True when the manual flag is armed, or when the HUD toggle is on and any target is selected,
    /// even one out of range. It reports the player's intent, not whether shots are actually
    /// leaving.
    /// </summary>
    public bool DisparoAutomaticoActivo
    {
        get
        {
            return disparoAutomaticoActivo
                || (HudPrefs.AutoDisparoBalas && objetivoActual != null);
        }
    }

    /// <summary>
    /// Uses the same range rule as Update, with the alive check added, so a sunk target reads as
    /// out of range.
    /// </summary>
    public bool ObjetivoEnRangoDisparo
    {
        get
        {
            if (objetivoActual == null || ObjetivoEsPropio(objetivoActual))
                return false;
            if (!ObjetivoCombateVivo(objetivoActual))
                return false;
            float rango = JugadorHabilidades.RangoDisparoDe(GetComponent<JugadorHabilidades>());
            if (ObjetivoComoMonstruo(objetivoActual) != null)
                rango = CombateBalance.RangoArponDe(rango);
            return DistanciaCombateHasta(objetivoActual.transform) <= rango;
        }
    }

    /// <summary>
    /// UI entry point for starting fire. It only arms the flag; Update takes the actual shots. Each
    /// refusal shows a message chosen by the ammo class or the target type.
    /// </summary>
    public void ActivarDisparoDesdeUI()
    {
        if (!isLocalPlayer)
            return;
        if (objetivoActual == null || ObjetivoEsPropio(objetivoActual))
        {
            if (TiposBalaCatalogo.EsCura(claseMunicionLocal))
                NotificationManager.instance?.ShowMessage("Elige a un jugador para repararlo.");
            else
                NotificationManager.instance?.ShowMessage("Selecciona un objetivo.");
            return;
        }

        // A monster target is checked against the harpoon class, the harpoon stock and the harpoon
        // range. When out of range, a throttled console diagnostic is written and the player is
        // told to come closer.
        if (ObjetivoComoMonstruo(objetivoActual) != null)
        {
            if (claseArponLocal <= 0)
            {
                NotificationManager.instance?.ShowMessage("Elige un arpón (Bronce/Plata/Oro).");
                return;
            }
            if (!TieneArponSeleccionado())
            {
                NotificationManager.instance?.ShowMessage("No tienes arpones de ese tipo.");
                return;
            }
            float rangoArpon = CombateBalance.RangoArponDe(JugadorHabilidades.RangoDisparoDe(GetComponent<JugadorHabilidades>()));
            if (DistanciaCombateHasta(objetivoActual.transform) <= rangoArpon)
                disparoAutomaticoActivo = true;
            else
            {
                LogRangoCliente($"arpón r={rangoArpon:F1}");
                NotificationManager.instance?.ShowMessage("Acércate más para usar el arpón.");
            }
            return;
        }

        if (!TieneMunicionParaDisparo())
        {
            AvisarSinMunicion();
            return;
        }

        if (BloquearAtaqueNoPermitido(objetivoActual))
            return;

        // For bullets, an out-of-range target leaves auto-fire unarmed without any message, unlike
        // the harpoon branch.
        if (DistanciaCombateHasta(objetivoActual.transform)
            <= JugadorHabilidades.RangoDisparoDe(GetComponent<JugadorHabilidades>()))
            disparoAutomaticoActivo = true;
    }

    /// <summary>
    /// A Monster component on the object itself is preferred; otherwise the nearest one in its
    /// parents is used.
    /// </summary>
    private static Monster ObjetivoComoMonstruo(GameObject o)
    {
        if (o == null) return null;
        Monster m = o.GetComponent<Monster>();
        return m != null ? m : o.GetComponentInParent<Monster>();
    }

    /// <summary>
    /// Counts the ship itself, any of its descendants and any of its ancestors as "own". Clicking a
    /// child collider of the player's ship therefore never targets it.
    /// </summary>
    private bool ObjetivoEsPropio(GameObject o)
    {
        if (o == null) return false;
        if (o == gameObject) return true;
        if (o.transform == transform) return true;
        if (o.transform.IsChildOf(transform)) return true;
        if (transform.IsChildOf(o.transform)) return true;
        return false;
    }

    /// <summary>
    /// Class 0 and below is the unlimited hollow ball, so it always has ammo. Other classes read
    /// StockTipo, which consults the SyncVars for fire and luminous and the JSON for the rest.
    /// </summary>
    private bool TieneMunicionParaDisparo()
    {
        if (claseMunicionLocal <= 0)
            return true;
        return StockTipo(claseMunicionLocal) > 0;
    }

    /// <summary>
    /// Auto-fire is disarmed on every call, but the message and HUD refresh are limited to once
    /// every 1.4 unscaled seconds.
    /// </summary>
    private void AvisarSinMunicion()
    {
        disparoAutomaticoActivo = false;
        if (Time.unscaledTime - _avisoSinMunicion < 1.4f)
            return;
        _avisoSinMunicion = Time.unscaledTime;
        NotificationManager.instance?.ShowMessage("No tienes esa munición.");
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    public void DetenerDisparoAutomatico()
    {
        disparoAutomaticoActivo = false; // Detener manualmente el disparo automático
    }
	/// <summary>
	/// Full reset: both persistent HUD auto toggles are switched off along with the manual flags,
	/// the target is cleared through EstablecerObjetivo and click selection is dropped.
	/// </summary>
	public void CancelarDisparoDesdeUI()
    {
        disparoAutomaticoActivo = false;
        disparoAutomaticoIncluyeCohetes = false;
        HudPrefs.AutoDisparoBalas = false;
        HudPrefs.AutoDisparoCohetes = false;
        EstablecerObjetivo(null);
        GetComponent<ClickHandler>()?.DeseleccionarTodo();
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    /// <summary>
    /// UI and hotkey path for a single rocket. It checks, in order: sunk, cooldown, stock, target,
    /// monster, range, map and PvE rules, alive state, then the 0.45 s command debounce.
    /// </summary>
    public void DispararCoheteDesdeUI()
    {
        if (!isLocalPlayer)
            return;
        if (GetComponent<JugadorVida>()?.estaMuerto == true)
            return;

        if (cdCoheteSegundos > 0 || Time.time < _cdCoheteClienteHasta)
        {
            // The server countdown is shown when running; otherwise the remaining client
            // prediction is rounded up. For example, 3.2 s left shows 4 and 0.3 s shows 1, and the
            // display never drops below 1.
            int falta = cdCoheteSegundos > 0 ? cdCoheteSegundos : Mathf.CeilToInt(_cdCoheteClienteHasta - Time.time);
            NotificationManager.instance?.ShowMessage($"Cohete en cooldown ({Mathf.Max(1, falta)}s).");
            return;
        }

        if (cntCohete <= 0)
        {
            NotificationManager.instance?.ShowMessage("No tienes cohetes.");
            return;
        }

        var objetivo = objetivoActual;
        if (objetivo == null)
        {
            NotificationManager.instance?.ShowMessage("Selecciona un objetivo.");
            return;
        }

        if (ObjetivoComoMonstruo(objetivo) != null)
        {
            NotificationManager.instance?.ShowMessage("Los monstruos solo se cazan con arpones.");
            return;
        }

        float rango = JugadorHabilidades.RangoDisparoDe(GetComponent<JugadorHabilidades>());
        if (DistanciaCombateHasta(objetivo.transform) > rango)
        {
            LogRangoCliente("cohete");
            NotificationManager.instance?.ShowMessage("Fuera de rango.");
            return;
        }

        if (BloquearAtaqueNoPermitido(objetivo))
            return;

        if (!ObjetivoCombateVivo(objetivo))
        {
            NotificationManager.instance?.ShowMessage("Objetivo ya hundido.");
            objetivoActual = null;
            return;
        }

        var oid = objetivo.GetComponent<NetworkIdentity>();
        if (oid == null)
            return;

        // The debounce fails silently here, because the previous rocket was sent less than 0.45 s
        // ago.
        if (Time.time - _debounceCmdCohete < 0.45f)
            return;

        LanzarCoheteLocalYCmd(oid);
    }

    /// <summary>
    /// The powder and plate switches live in SyncVars, so they can only be changed through these
    /// Commands. Their hooks refresh the owner's HUD.
    /// </summary>
    [Command]
    public void CmdSetActivoPolvora(bool activo)
    {
        activoPolvora = activo;
    }

    [Command]
    public void CmdToggleActivoPolvora()
    {
        activoPolvora = !activoPolvora;
    }

    [Command]
    public void CmdSetActivoPlacas(bool activo)
    {
        activoPlacas = activo;
    }

    [Command]
    public void CmdToggleActivoPlacas()
    {
        activoPlacas = !activoPlacas;
    }

    /// <summary>Solo admin: inicia el evento global de jefe.</summary>
    [Command]
    public void CmdAdminIniciarEventoJefe(string jsonDef)
    {
        // Hands the JSON definition and the caller's connection to
        // EventoJefeServidor.TryIniciarEvento. Nothing happens when no instance exists.
        EventoJefeServidor.Instance?.TryIniciarEvento(jsonDef, connectionToClient);
    }

    /// <summary>
    /// Called for incoming hits. Damage of 0 or below returns 0. Off the server, with plates
    /// switched off or with none left, damage passes unchanged. Otherwise each call spends one
    /// plate, reduces the damage through CombateBalance.DanioTrasPlacas and schedules persistence.
    /// </summary>
    public int AplicarPlacasSiHay(int danioBase)
    {
        if (danioBase <= 0) return 0;
        if (!NetworkServer.active || !activoPlacas || cntPlacas <= 0) return danioBase;
        cntPlacas = cntPlacas - 1;
        int dFinal = CombateBalance.DanioTrasPlacas(danioBase);
        SchedulePersistMunicion();
        return dFinal;
    }

    /// <summary>
    /// Solo servidor: al entrar el jugador, carga la munición guardada en la BD
    /// (pólvora y placas si están en 0; el resto sin bajar lo actual).
    /// </summary>
    [Server]
    public void ServidorRellenarMunicionDesdeBdSiVacia(int idUsuario)
    {
        if (!NetworkServer.active || idUsuario <= 0) return;
        // A new load cancels any request still in flight, so only the latest database answer is
        // merged.
        if (_cargarMunicionBdRoutine != null)
            StopCoroutine(_cargarMunicionBdRoutine);
        _cargarMunicionBdRoutine = StartCoroutine(CoRellenarMunicionDesdeBdSiVacia(idUsuario));
    }

    private IEnumerator CoRellenarMunicionDesdeBdSiVacia(int idUsuario)
    {
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idUsuario);
        using (UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Post(
                PirateRealmsApi.Url("get_recursos.php"), form))
        {
            yield return www.SendWebRequest();
            // The handle is cleared as soon as the response arrives, before the result is checked,
            // so a failed request does not block later reloads.
            _cargarMunicionBdRoutine = null;
            if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                yield break;

            var node = SimpleJSON.JSON.Parse(www.downloadHandler.text);
            if (node == null || !node.IsObject) yield break;

            // Plates and powder are first copied only when they are 0. The Max lines below then
            // raise every counter to its database value without ever lowering it. Example: a
            // rocket count of 3 with a database value of 5 becomes 5, while 7 stays 7. Negative
            // database values count as 0.
            if (cntPlacas <= 0 && node["placas"] != null)
                cntPlacas = Mathf.Max(0, node["placas"].AsInt);

            if (cntPolvora <= 0 && node["polvora"] != null)
                cntPolvora = Mathf.Max(0, node["polvora"].AsInt);

            if (node["cohete"] != null)
                cntCohete = Mathf.Max(cntCohete, Mathf.Max(0, node["cohete"].AsInt));

            if (node["placas"] != null)
                cntPlacas = Mathf.Max(cntPlacas, Mathf.Max(0, node["placas"].AsInt));
            if (node["polvora"] != null)
                cntPolvora = Mathf.Max(cntPolvora, Mathf.Max(0, node["polvora"].AsInt));
            if (node["arpon_bronce"] != null)
                cntArponBronce = Mathf.Max(cntArponBronce, Mathf.Max(0, node["arpon_bronce"].AsInt));
            if (node["arpon_plata"] != null)
                cntArponPlata = Mathf.Max(cntArponPlata, Mathf.Max(0, node["arpon_plata"].AsInt));
            if (node["arpon_oro"] != null)
                cntArponOro = Mathf.Max(cntArponOro, Mathf.Max(0, node["arpon_oro"].AsInt));

            if (node["bala_fuego"] != null)
                cntBalaFuego = Mathf.Max(cntBalaFuego, Mathf.Max(0, node["bala_fuego"].AsInt));
            if (node["bala_luminosa"] != null)
                cntBalaLuminosa = Mathf.Max(cntBalaLuminosa, Mathf.Max(0, node["bala_luminosa"].AsInt));

            // The JSON stock is merged per key, keeping the larger value; keys that exist only in
            // memory survive. For example, memory {"6":2} and database {"6":5,"9":1} give
            // {"6":5,"9":1}.
            if (node["stock_balas"] != null && node["stock_balas"].IsObject)
            {
                var bd = node["stock_balas"];
                var monedero = ParseStock();
                if (monedero == null || !monedero.IsObject)
                    monedero = new JSONObject();
                foreach (string clave in bd.Keys)
                {
                    int cb = bd[clave] != null ? bd[clave].AsInt : 0;
                    int cm = monedero[clave] != null ? monedero[clave].AsInt : 0;
                    monedero[clave] = Mathf.Max(cm, Mathf.Max(0, cb));
                }
                stockBalasJson = monedero.ToString();
                // stockBalasJson is not a SyncVar, so after merging, the fire and luminous entries
                // are aligned and the string is pushed to the owner explicitly.
                SincronizarLegacyDesdeJson();
                EnviarStockAlDuenio();
            }
        }
    }

    /// <summary>
    /// Chooses the number for the hit text. A JugadorVida with a positive last damage wins and also
    /// supplies the plates flag; then an NPCBarco, then a Monster, each looked up on the object or
    /// its parents. If none has a positive value, danioFallback is shown.
    /// </summary>
    private static void ConfigurarTextoProyectilTrasGolpe(DisparoJugador script, GameObject objetivo,
        int danioFallback, bool golpeUsaPolvora, bool esCohete, bool fueCritico)
    {
        if (script == null)
            return;
        int mostrar = danioFallback;
        bool placas = false;
        if (objetivo != null)
        {
            var jv = objetivo.GetComponent<JugadorVida>();
            if (jv == null) jv = objetivo.GetComponentInParent<JugadorVida>();
            if (jv != null && jv.UltimoDanioAplicado > 0)
            {
                mostrar = jv.UltimoDanioAplicado;
                placas = jv.UltimoGolpeUsoPlacas;
            }
            else
            {
                var npc = objetivo.GetComponent<NPCBarco>();
                if (npc == null) npc = objetivo.GetComponentInParent<NPCBarco>();
                if (npc != null && npc.UltimoDanioAplicado > 0)
                    mostrar = npc.UltimoDanioAplicado;
                else
                {
                    var mon = objetivo.GetComponent<Monster>();
                    if (mon == null) mon = objetivo.GetComponentInParent<Monster>();
                    if (mon != null && mon.UltimoDanioAplicado > 0)
                        mostrar = mon.UltimoDanioAplicado;
                }
            }
        }
        script.ConfigurarTextoImpacto(mostrar, golpeUsaPolvora, placas, esCohete, fueCritico);
    }

    /// <summary>
    /// Solo servidor: confirma el daño al autor y envía el proyectil (cohetes, curas, arpones, balas)
    /// a los demás jugadores del mismo mapa.
    /// </summary>
    [Server]
    private void ServidorEmitirProyectilLigero(GameObject objetivo, Vector3 origen, Vector3 destino,
        int claseVisual, float vuelo, string mapa, string spriteUrl,
        int danioNum, bool polvora, bool placas, bool crit, bool cura)
    {
        // Callers invoke this after applying the hit, so the health values sent are the target's
        // values after the hit.
        ObtenerVidaObjetivoRed(objetivo, out uint objetivoNetId, out int hpRestante, out int hpMaxObj);
        // The confirmation goes only to the shooter's own connection; the rocket flag is derived
        // from the visual class.
        if (danioNum > 0 && objetivo != null)
            ConfirmarPrediccionDanio(objetivo, danioNum, polvora, placas, crit, cura,
                objetivoNetId, hpRestante, hpMaxObj, claseVisual == TiposBalaCatalogo.ClaseMunicionCohete);

        // Receivers compare this id with their local player to tell whether the relayed shot is
        // their own.
        uint fuenteNetId = netIdentity != null ? netIdentity.netId : 0;
        string spriteUrlRed = SpriteUrlRedLigero(claseVisual, spriteUrl);
        ServidorEnviarProyectilLigeroEnMapa(mapa ?? "", origen, destino, claseVisual, vuelo, spriteUrlRed,
            fuenteNetId, danioNum, polvora, placas, crit, cura, objetivoNetId, hpRestante, hpMaxObj);
    }

    [Server]
    private static void ObtenerVidaObjetivoRed(GameObject objetivo, out uint netId, out int hp, out int hpMax)
    {
        // Defaults when nothing is found: netId 0, hp 0 and hpMax 1. Clients skip health updates
        // when the netId is 0.
        netId = 0;
        hp = 0;
        hpMax = 1;
        if (objetivo == null) return;

        var oid = objetivo.GetComponent<NetworkIdentity>();
        if (oid == null) oid = objetivo.GetComponentInParent<NetworkIdentity>();
        if (oid != null) netId = oid.netId;

        var jv = objetivo.GetComponent<JugadorVida>();
        if (jv == null) jv = objetivo.GetComponentInParent<JugadorVida>();
        // The first matching component wins, in this order: player, NPC, tower, monster.
        // Non-player max health is clamped to at least 1.
        if (jv != null) { hp = jv.hp; hpMax = jv.HpMax; return; }
        var npc = objetivo.GetComponent<NPCBarco>();
        if (npc == null) npc = objetivo.GetComponentInParent<NPCBarco>();
        if (npc != null) { hp = npc.hp; hpMax = Mathf.Max(1, npc.hpMax); return; }
        var torre = objetivo.GetComponent<TorreIsla>();
        if (torre == null) torre = objetivo.GetComponentInParent<TorreIsla>();
        if (torre != null) { hp = torre.hp; hpMax = Mathf.Max(1, torre.hpMax); return; }
        var mon = objetivo.GetComponent<Monster>();
        if (mon == null) mon = objetivo.GetComponentInParent<Monster>();
        if (mon != null) { hp = mon.hp; hpMax = Mathf.Max(1, mon.hpMax); return; }
    }

    /// <summary>No enviar sprite personalizado legacy; el cliente usa sprites del prefab + tinte local.</summary>
    private static string SpriteUrlRedLigero(int claseVisual, string spriteUrl)
    {
        // Built-in classes from 0 up to the rocket class, and harpoon ids 100–103, are sent with
        // an empty sprite URL. Any other class forwards its catalog sprite, or an empty string
        // when there is none.
        if (claseVisual >= 0 && claseVisual <= TiposBalaCatalogo.ClaseMunicionCohete)
            return "";
        if (claseVisual >= 100 && claseVisual <= 103)
            return "";
        return spriteUrl ?? "";
    }

    /// <summary>Reparto RPC ligero con vida del objetivo (barra + vuelo retenido).</summary>
    [Server]
    private void ServidorEnviarProyectilLigeroEnMapa(string mapa, Vector3 origen, Vector3 destino,
        int claseVisual, float vuelo, string spriteUrl, uint fuenteNetId,
        int danioNum, bool polvora, bool placas, bool crit, bool cura,
        uint objetivoNetId, int hpRestante, int hpMaxObj)
    {
        // An empty map code falls back to the shooter's effective map, or to the map derived from
        // its transform.
        if (string.IsNullOrEmpty(mapa))
        {
            var jdPropio = GetComponent<JugadorDatos>();
            mapa = jdPropio != null ? jdPropio.MapaEfectivo() : MapaRutas.CodigoMapaDe(transform);
        }

        JugadorDatos.AsegurarListaServidor();
        // Holds connection ids so that a connection listed under several JugadorDatos receives the
        // RPC only once.
        var recip = new HashSet<int>();
        bool mapaBono = MapaRutas.EsMapaBono(mapa);
        int idBonoAutor = mapaBono ? MapaBonoInstancia.IdUsuarioDeCodigo(mapa) : 0;
        foreach (var jd in JugadorDatos.todosLosJugadores)
        {
            if (jd == null || jd.connectionToClient == null)
                continue;
            // The shooter is skipped here; it already received TargetDisparoConfirmado through
            // ConfirmarPrediccionDanio.
            if (connectionToClient != null && jd.connectionToClient == connectionToClient)
                continue;
            string mp = jd.MapaEfectivo();
            if (string.IsNullOrEmpty(mp) || !MapaRutas.MismoCodigo(mp, mapa))
                continue;
            // On bonus maps, the map code identifies a single user, and only that user's
            // connection receives the projectile.
            if (mapaBono && idBonoAutor > 0 && jd.idUsuario != idBonoAutor)
                continue;
            int connId = jd.connectionToClient.connectionId;
            if (!recip.Add(connId))
                continue;
            TargetProyectilLigero(jd.connectionToClient, origen, destino, claseVisual, vuelo, mapa, spriteUrl,
                fuenteNetId, danioNum, polvora, placas, crit, cura, objetivoNetId, hpRestante, hpMaxObj);
        }
    }

    [TargetRpc]
    private void TargetProyectilLigero(NetworkConnectionToClient conn, Vector3 origen, Vector3 destino, int claseVisual,
        float vuelo, string mapa, string spriteUrl, uint fuenteNetId, int danioNum, bool polvora, bool placas, bool crit, bool cura,
        uint objetivoNetId, int hpRestante, int hpMaxObj)
    {
        // Each recipient runs the client handler on its own side; the TargetRpc only forwards the
        // arguments.
        ClienteProyectilLigero(origen, destino, claseVisual, vuelo, mapa, spriteUrl, fuenteNetId, danioNum, polvora,
            placas, crit, cura, objetivoNetId, hpRestante, hpMaxObj);
    }

    private void ClienteProyectilLigero(Vector3 origen, Vector3 destino, int claseVisual, float vuelo,
        string mapa, string spriteUrl, uint fuenteNetId, int danioNum, bool polvora, bool placas, bool crit, bool cura,
        uint objetivoNetId, int hpRestante, int hpMaxObj)
    {
        // A dedicated server draws nothing and tracks no health bars.
        if (DedicatedServerBootstrap.EsServidorDedicado)
            return;

        var jdLocal = JugadorDatos.localJugador;
        // Second, client-side map filter: a client that thinks it is on another map ignores the
        // projectile. An empty local map code lets it through.
        if (jdLocal != null && !string.IsNullOrEmpty(mapa))
        {
            string m = jdLocal.MapaEfectivo();
            if (!string.IsNullOrEmpty(m) && !MapaRutas.MismoCodigo(m, mapa))
                return;
        }

        // Health sync for the target. If this client's own ship is hit by a projectile with
        // visible flight, the bar keeps its old value until impact. Every other case updates the
        // bar immediately.
        if (objetivoNetId != 0 && hpMaxObj > 0)
        {
            if (NetworkClient.localPlayer != null
                && NetworkClient.localPlayer.netId == objetivoNetId
                && vuelo > 0.05f && danioNum > 0)
            {
                // Ataque sobre mí: retener la barra hasta el impacto.
                if (NetworkClient.spawned.TryGetValue(objetivoNetId, out NetworkIdentity idMio) && idMio != null)
                {
                    var vidaMia = idMio.GetComponent<JugadorVida>();
                    if (vidaMia != null)
                        vidaMia.RetenerBarraHastaImpacto(hpRestante, vuelo);
                    else
                        ClienteAplicarVidaObjetivo(objetivoNetId, hpRestante, hpMaxObj);
                }
                // The attack HUD also waits for the flight time, so the health numbers change when
                // the projectile lands, not when the RPC arrives.
                StartCoroutine(CoHudAtaqueTrasVuelo(objetivoNetId, hpRestante, hpMaxObj, vuelo));
            }
            else
                ClienteAplicarVidaObjetivo(objetivoNetId, hpRestante, hpMaxObj);
        }

        // Si el lanzador ya predijo el disparo, solo se confirma el daño para evitar doble proyectil.
        if (NetworkClient.localPlayer != null
            && fuenteNetId != 0
            && NetworkClient.localPlayer.netId == fuenteNetId
            && DisparoVisualLocal.HayPrediccionActiva())
        {
            if (danioNum > 0)
            {
                Color colorURed = ColorDanioProyectil(polvora, placas, crit, cura);
                DisparoVisualLocal.ConfirmarDanioPendiente(danioNum, destino, colorURed,
                    crit ? 26f : 22f, cura,
                    claseVisual == TiposBalaCatalogo.ClaseMunicionCohete);
            }
            return;
        }

        // Relayed harpoons arrive without a sprite, so it is rebuilt from the harpoon class: 101
        // gives class 1, 103 gives class 3.
        string spriteUrlRed = spriteUrl;
        if (string.IsNullOrEmpty(spriteUrlRed) && claseVisual >= 100 && claseVisual <= 103)
        {
            spriteUrlRed = ArponesCatalogo.UrlParaDisparo(claseVisual - 100);
        }

        // Only stocked bullet classes below 100, other than rockets, pass their id as the bullet
        // type; rockets, harpoons and class 0 pass 0.
        int tipoBalaVisual = (claseVisual > 0 && claseVisual != TiposBalaCatalogo.ClaseMunicionCohete
                              && claseVisual < 100)
            ? claseVisual
            : 0;
        DisparoVisualLocal.Lanzar(origen, destino, claseVisual, vuelo, spriteUrlRed, false, tipoBalaVisual);

        if (danioNum > 0)
        {
            Color colorU = ColorDanioProyectil(polvora, placas, crit, cura);
            DisparoVisualLocal.ConfirmarDanioPendiente(danioNum, destino, colorU, crit ? 26f : 22f, cura,
                claseVisual == TiposBalaCatalogo.ClaseMunicionCohete);
        }
    }

    /// <summary>
    /// Static so that RPCs on any player object can update the shared HUD and bars. The first
    /// matching component type is forced, in this order: player, NPC, tower, monster. An object
    /// this client has not spawned only updates the HUD.
    /// </summary>
    public static void ClienteAplicarVidaObjetivo(uint netId, int hpRestante, int hpMaxObj)
    {
        if (netId == 0 || DedicatedServerBootstrap.EsServidorDedicado)
            return;

        var jdLocal = JugadorDatos.localJugador;
        jdLocal?.GetComponent<JugadorDisparo>()?.ActualizarHudAtaqueVida(netId, hpRestante, hpMaxObj);

        if (!NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity id) || id == null)
            return;

        var vida = id.GetComponent<JugadorVida>();
        if (vida != null) { vida.ForzarHpBarraCliente(hpRestante); return; }
        var npc = id.GetComponent<NPCBarco>();
        if (npc != null) { npc.ForzarHpBarraCliente(hpRestante); return; }
        var torre = id.GetComponent<TorreIsla>();
        if (torre != null) { torre.ForzarHpBarraCliente(hpRestante); return; }
        var mon = id.GetComponent<Monster>();
        if (mon != null) mon.ForzarHpBarraCliente(hpRestante);
    }

    private IEnumerator CoHudAtaqueTrasVuelo(uint netId, int hpRestante, int hpMaxObj, float vuelo)
    {
        // The delay follows the flight time, clamped to 0.05–1.25 s. A flight of 2 s waits 1.25 s,
        // and one of 0.5 s waits 0.5 s.
        float espera = Mathf.Clamp(vuelo, 0.05f, 1.25f);
        yield return new WaitForSeconds(espera);
        var jdLocal = JugadorDatos.localJugador;
        jdLocal?.GetComponent<JugadorDisparo>()?.ActualizarHudAtaqueVida(netId, hpRestante, hpMaxObj);
    }

    /// <summary>
    /// Repairs are always green. Otherwise the critical or normal damage colour is picked,
    /// depending on powder. Plates then pull the colour toward ColorPlacas: 55 % of the way with
    /// powder, 82 % without.
    /// </summary>
    private static Color ColorDanioProyectil(bool polvora, bool placas, bool crit, bool cura)
    {
        Color col = cura
            ? new Color(0.45f, 0.95f, 0.55f, 1f)
            : (crit
                ? CombateBalance.ColorTextoDanioCritico(polvora)
                : CombateBalance.ColorTextoDanio(polvora));
        if (!cura && placas)
            col = Color.Lerp(col, CombateBalance.ColorPlacas, polvora ? 0.55f : 0.82f);
        return col;
    }

    [Server]
    private void ServidorHudCombateThrottled(NetworkConnectionToClient conn, string nombre,
        int va, int vm, bool esAtaque, uint netIdBarco)
    {
        if (conn == null) return;
        const float intervalo = 0.1f;
        // Updates within 0.1 s of the last one are dropped, not delayed, so the HUD shows at most
        // ten updates per second per shooter.
        if (Time.time < _proxHudCombate) return;
        _proxHudCombate = Time.time + intervalo;
        var jd = GetComponent<JugadorDisparo>();
        jd?.TargetMostrarHUD(conn, nombre, va, vm, esAtaque, netIdBarco);
    }

    /// <summary>
    /// Bono de daño por rango (0–40%, 10 % por escalón).
    /// </summary>
    private static float BonoDanioSegunElite(JugadorDatos datos)
    {
        // A session bonus of zero or more overrides the elite table. Otherwise elite 2–5 maps to
        // 10–40 %, so elite 4 gives 0.30, and any other value gives 0.
        if (SessionManager.instance != null && SessionManager.instance.bonoDano >= 0f)
            return SessionManager.instance.bonoDano;

        int elite = datos != null ? datos.elite : 0;
        switch (elite)
        {
            case 2: return 0.10f;
            case 3: return 0.20f;
            case 4: return 0.30f;
            case 5: return 0.40f;
            default: return 0f;
        }
    }

    /// <summary>Cubierta caldero: +5 % de daño contra otros jugadores.</summary>
    private int AplicarBonusDanioCubiertaCalderoVsJugador(GameObject objetivo, int danio)
    {
        // Applies only when the deck is active and the target is another player. Example: 150
        // becomes floor(157.5) = 157; very small hits never drop below 1.
        if (danio <= 0 || objetivo == null)
            return danio;
        var jd = GetComponent<JugadorDatos>();
        if (jd == null || !jd.cubiertaCalderoActiva)
            return danio;
        var jv = objetivo.GetComponent<JugadorVida>();
        if (jv == null) jv = objetivo.GetComponentInParent<JugadorVida>();
        if (jv == null || jv.gameObject == gameObject)
            return danio;
        float pct = 0.05f;
        if (pct <= 0.0001f)
            return danio;
        return Mathf.Max(1, Mathf.FloorToInt(danio * (1f + pct)));
    }

    /// <summary>
    /// The NPC bonus is added when vsNpc is true, and the PvP bonus when the target is another
    /// player. Each percentage is clamped to 0–50 before the sum is applied. Example: a 25 % NPC
    /// bonus turns 150 into floor(187.5) = 187.
    /// </summary>
    private int AplicarBonusDanioCubiertaHuesos(GameObject objetivo, int danio, bool vsNpc)
    {
        if (danio <= 0 || objetivo == null)
            return danio;
        var jd = GetComponent<JugadorDatos>();
        if (jd == null || !jd.cubiertaHuesosActiva)
            return danio;

        float mult = 0f;
        if (vsNpc)
            mult += Mathf.Clamp(jd.cubiertaHuesosDanioNpcPct, 0, 50) / 100f;
        var jv = objetivo.GetComponent<JugadorVida>();
        if (jv == null) jv = objetivo.GetComponentInParent<JugadorVida>();
        if (jv != null && jv.gameObject != gameObject)
            mult += Mathf.Clamp(jd.cubiertaHuesosDanioPvpPct, 0, 50) / 100f;
        if (mult <= 0.0001f)
            return danio;
        return Mathf.Max(1, Mathf.FloorToInt(danio * (1f + mult)));
    }

    /// <summary>
    /// Solo servidor: persiste munición en BD con un pequeño debounce (evita saturar PHP).
    /// </summary>
    [Server]
    private void SchedulePersistMunicion()
    {
        // Each call restarts the wait. A burst of hits within 0.2 s therefore sends a single
        // request carrying the latest counts.
        if (_persistRoutine != null) StopCoroutine(_persistRoutine);
        _persistRoutine = StartCoroutine(CoPersistMunicionDebounced());
    }

    /// <summary>
    /// Public entry that other components can call; it does nothing on clients.
    /// </summary>
    public void PedirPersistirMunicion()
    {
        if (isServer)
            SchedulePersistMunicion();
    }

    private IEnumerator CoPersistMunicionDebounced()
    {
        // The handle is cleared after the wait, so calls during the upload start a fresh debounce
        // instead of being lost.
        yield return new WaitForSeconds(0.2f);
        _persistRoutine = null;
        var jd = GetComponent<JugadorDatos>();
        if (jd == null || jd.idUsuario <= 0) yield break;

        WWWForm form = new WWWForm();
        form.AddField("id_usuario", jd.idUsuario);
        form.AddField("bala_fuego", cntBalaFuego);
        form.AddField("bala_luminosa", cntBalaLuminosa);
        form.AddField("cohete", cntCohete);
        form.AddField("polvora", cntPolvora);
        form.AddField("placas", cntPlacas);
        form.AddField("arpon_bronce", cntArponBronce);
        form.AddField("arpon_plata", cntArponPlata);
        form.AddField("arpon_oro", cntArponOro);
        // A blank stock string is sent as an empty JSON object, so the endpoint always receives
        // valid JSON.
        form.AddField("stock_balas", string.IsNullOrWhiteSpace(stockBalasJson) ? "{}" : stockBalasJson);

        using (UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Post(
                PirateRealmsApi.Url("actualizar_municion_combate.php"), form))
        {
            yield return www.SendWebRequest();
            if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                Debug.LogWarning("actualizar_municion_combate: " + www.error);
        }
    }

    /// <summary>
    /// Solo servidor: tras un cohete exitoso, cuenta atrás 10→0 y sincroniza el cliente local (SyncVar).
    /// </summary>
    [Server]
    private void IniciarCooldownCohete()
    {
        // Restarting replaces any running countdown, so the SyncVar is driven by only one
        // coroutine.
        if (_coheteCdRoutine != null) StopCoroutine(_coheteCdRoutine);
        _coheteCdRoutine = StartCoroutine(CoCooldownCohete());
    }

    private IEnumerator CoCooldownCohete()
    {
        // The count starts at the full cooldown and publishes one value per second. With 10 it
        // sends 10, 9 … 1, then 0 after ten seconds, which clients display and the auto-rocket
        // gate reads.
        for (int t = CombateBalance.CooldownCoheteSegundos; t >= 0; t--)
        {
            cdCoheteSegundos = t;
            if (t == 0)
                break;
            yield return new WaitForSeconds(1f);
        }
        cdCoheteSegundos = 0;
        _coheteCdRoutine = null;
    }

    /// <summary>
    /// Servidor: aplica el daño de un proyectil a NPC, jugador o torre y devuelve el daño real aplicado.
    /// </summary>
    [Server]
    private int AplicarDanioProyectil(GameObject objetivo, int danioFinalCalculado, bool golpeUsaPolvora,
        bool esImpactoCohete, int tipoBalaParaMultiplicadorEvento, int claseMunicion = 0)
    {
        // The parent lookup includes inactive objects. An NPC hit keeps its damage only when it is
        // on the same map, has not been claimed by another player in PvE, and the shooter has a
        // connection identity. It is the only target type that goes through the boss event
        // multiplier.
        var npc = objetivo.GetComponent<NPCBarco>();
        if (npc == null) npc = objetivo.transform.GetComponentInParent<NPCBarco>(true);
        if (npc != null)
        {
            if (TiposBalaCatalogo.EsCura(claseMunicion))
                return 0;
            if (!MapaRutas.MismoMapaCombate(gameObject, npc.gameObject))
            {
                string diag = DiagnosticoMapaBono.ResumenCombate(gameObject, npc.gameObject);
                DiagnosticoMapaBono.LogSiempre("Danio bloqueado (mapa): " + diag);
                if (connectionToClient != null)
                    TargetBonoDiag(connectionToClient, "Bono: daño bloqueado — " + diag);
                return 0;
            }
            int danioEvento = EventoJefeServidor.DanioTrasMultiplicadorEvento(danioFinalCalculado, claseMunicion, npc);
            // The attacker is taken from the connection's identity; without one, no damage can be
            // credited, so the hit is dropped.
            if (connectionToClient?.identity == null)
            {
                DiagnosticoMapaBono.LogSiempre("Danio bloqueado: connectionToClient.identity NULL");
                return 0;
            }
            GameObject atacante = connectionToClient.identity.gameObject;
            if (npc.OtroJugadorAseguraPve(atacante))
            {
                DiagnosticoMapaBono.LogSiempre("Danio bloqueado: NPC asegurado PvE");
                return 0;
            }
            npc.RecibirDanio(danioEvento, atacante, golpeUsaPolvora, esImpactoCohete);
            // The NPC reports what it really took. A zero on a bonus map is logged with a
            // diagnostic summary.
            int aplicadoNpc = Mathf.Max(0, npc.UltimoDanioAplicado);
            if (aplicadoNpc <= 0)
            {
                var jdAtacante = GetComponent<JugadorDatos>();
                if (MapaRutas.EsMapaBono(jdAtacante != null ? jdAtacante.MapaEfectivo() : ""))
                    DiagnosticoMapaBono.LogSiempre("Danio 0 tras RecibirDanio. "
                        + DiagnosticoMapaBono.ResumenCombate(atacante, npc.gameObject));
            }
            ServidorHudCombateThrottled(connectionToClient, npc.nombre, npc.hp, npc.hpMax, true,
                JugadorDisparo.NetIdDe(npc.gameObject));
            return aplicadoNpc;
        }

        var jv = objetivo.GetComponent<JugadorVida>();
        if (jv == null) jv = objetivo.transform.GetComponentInParent<JugadorVida>(true);
        // The player's own ship is excluded and falls through to the tower and fallback checks,
        // which end at 0.
        if (jv != null && jv.gameObject != gameObject)
        {
            if (TiposBalaCatalogo.EsCura(claseMunicion))
                return 0;
            if (MapaRutas.AtaqueEntreJugadoresBloqueado(gameObject, jv.gameObject))
                return 0;
            if (!MapaRutas.MismoMapaCombate(gameObject, jv.gameObject))
                return 0;
            jv.RecibirDanio(danioFinalCalculado, gameObject, golpeUsaPolvora);
            string nombre = jv.name;
            var etiqueta = jv.GetComponent<MostrarNombreEnPrefab>();
            if (etiqueta != null && !string.IsNullOrEmpty(etiqueta.nombreJugador))
                nombre = etiqueta.nombreJugador;
            ServidorHudCombateThrottled(connectionToClient, nombre, jv.hp, jv.HpMax, true,
                JugadorDisparo.NetIdDe(jv.gameObject));
            return Mathf.Max(0, jv.UltimoDanioAplicado);
        }

        var torre = objetivo.GetComponent<TorreIsla>();
        if (torre == null) torre = objetivo.transform.GetComponentInParent<TorreIsla>(true);
        // Only standing towers take damage. Both clan ids must be positive for the same-clan rule,
        // so a clanless shooter can hit any tower.
        if (torre != null && torre.hp > 0)
        {
            if (TiposBalaCatalogo.EsCura(claseMunicion))
                return 0;
            if (!MapaRutas.MismoMapaCombate(gameObject, torre.gameObject))
                return 0;
            int clanPropio = IslaBeneficios.ClanIdDe(gameObject);
            if (torre.clanIdDueño > 0 && clanPropio > 0 && clanPropio == torre.clanIdDueño)
                return 0;
            int aplicadoTorre = torre.RecibirDanioDeJugador(danioFinalCalculado, gameObject);
            if (aplicadoTorre > 0 && connectionToClient != null)
                ServidorHudCombateThrottled(connectionToClient, $"Torre Nv{torre.nivel}", torre.hp, torre.hpMax, true,
                    JugadorDisparo.NetIdDe(torre.gameObject));
            return Mathf.Max(0, aplicadoTorre);
        }

        // Objects that are not an NPC, another player or a standing tower take nothing; callers
        // treat 0 as a rejection.
        return 0;
    }

    private static bool ObjetivoJackAceptaLag(NetworkIdentity objetivoNet)
    {
        return objetivoNet != null && ObjetivoJackAceptaLag(objetivoNet.gameObject);
    }

    /// <summary>
    /// True only for an NPCBarco flagged AceptaDanioLagJack. Shots at such targets skip the server
    /// queue and run at once.
    /// </summary>
    private static bool ObjetivoJackAceptaLag(GameObject objetivo)
    {
        if (objetivo == null) return false;
        var npc = objetivo.GetComponent<NPCBarco>();
        if (npc == null) npc = objetivo.GetComponentInParent<NPCBarco>();
        return npc != null && npc.AceptaDanioLagJack;
    }

    /// <summary>
    /// Checks in order: monster, tower, NPC, player. A flagged lag-accepting NPC still counts as
    /// alive at 0 hp, and an object with none of these components counts as alive.
    /// </summary>
    public static bool ObjetivoCombateVivo(GameObject objetivo)
    {
        if (objetivo == null) return false;
        var mon = objetivo.GetComponent<Monster>();
        if (mon == null) mon = objetivo.GetComponentInParent<Monster>();
        if (mon != null) return mon.hp > 0;
        var torre = objetivo.GetComponent<TorreIsla>();
        if (torre == null) torre = objetivo.GetComponentInParent<TorreIsla>();
        if (torre != null) return torre.hp > 0;
        var npc = objetivo.GetComponent<NPCBarco>();
        if (npc == null) npc = objetivo.GetComponentInParent<NPCBarco>();
        if (npc != null) return npc.hp > 0 || npc.AceptaDanioLagJack;
        var jv = objetivo.GetComponent<JugadorVida>();
        if (jv == null) jv = objetivo.GetComponentInParent<JugadorVida>();
        return jv == null || (!jv.estaMuerto && jv.hp > 0);
    }
    /// <summary>
    /// Classes 1–3 map to bronze, silver and gold stock; any other class has no stock.
    /// </summary>
    public int StockArpon(int clase)
    {
        switch (clase)
        {
            case 1: return cntArponBronce;
            case 2: return cntArponPlata;
            case 3: return cntArponOro;
            default: return 0;
        }
    }

    public bool TieneArponSeleccionado()
    {
        return claseArponLocal > 0 && StockArpon(claseArponLocal) > 0;
    }

    /// <summary>
    /// The class is clamped to 0–3 (for example, 5 becomes 3) and stored in HUD preferences, so the
    /// choice survives respawns. 0 means no harpoon.
    /// </summary>
    public void ElegirArpon(int clase)
    {
        claseArponLocal = Mathf.Clamp(clase, 0, 3);
        HudPrefs.ClaseArpon = claseArponLocal;
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    public bool ModoArpon => claseArponLocal > 0;

    [Command]
    private void CmdDispararArpon(NetworkIdentity objetivoNet, int claseArpon)
    {
        // Harpoon rejections use class 100, so the client handles them on the bullet branch and
        // cancels bullet-type predictions.
        if (GetComponent<JugadorVida>()?.estaMuerto == true
            || objetivoNet == null)
        {
            RechazarPrediccion(null, 100);
            return;
        }

        // Harpoons share _proxBalaServidor and the pending slot with bullets, so the two cannot be
        // fired faster than one shared reload.
        if (Time.time < _proxBalaServidor)
        {
            ServidorEncolarBalaOArpon(objetivoNet, 0, Mathf.Clamp(claseArpon, 1, 3), true);
            return;
        }

        ServidorEjecutarDisparoArpon(objetivoNet, claseArpon);
    }

    [Server]
    private void ServidorEjecutarDisparoArpon(NetworkIdentity objetivoNet, int claseArpon)
    {
        if (GetComponent<JugadorVida>()?.estaMuerto == true || objetivoNet == null)
        {
            RechazarPrediccion(null, 100);
            return;
        }

        // The class is clamped again because the value comes from the client.
        claseArpon = Mathf.Clamp(claseArpon, 1, 3);
        if (StockArpon(claseArpon) <= 0)
        {
            RechazarPrediccion("No tienes arpones de ese tipo.", 100);
            return;
        }

        Monster monstruo = objetivoNet.GetComponent<Monster>();
        if (monstruo == null) monstruo = objetivoNet.GetComponentInParent<Monster>();
        if (monstruo == null || monstruo.hp <= 0)
        {
            RechazarPrediccion("Los arpones solo sirven contra monstruos.", 100);
            return;
        }

        if (!MapaRutas.MismoMapaCombate(gameObject, monstruo.gameObject))
        {
            RechazarPrediccion("Objetivo en otro mapa.", 100);
            return;
        }

        if (!ServidorObjetivoEnRangoArpon(monstruo.gameObject))
        {
            RechazarPrediccion("Acércate más para usar el arpón.", 100);
            return;
        }

        // The stock is reduced only after every check has passed, and never below 0.
        switch (claseArpon)
        {
            case 1: cntArponBronce = Mathf.Max(0, cntArponBronce - 1); break;
            case 2: cntArponPlata = Mathf.Max(0, cntArponPlata - 1); break;
            case 3: cntArponOro = Mathf.Max(0, cntArponOro - 1); break;
        }

        // The catalog damage is used when positive; otherwise the monster's own per-class value is
        // used.
        int dmg = ArponesCatalogo.DanioDe(claseArpon);
        if (dmg <= 0) dmg = monstruo.DanioDeArpon(claseArpon);
        monstruo.RecibirDanioArpon(dmg, gameObject);

        ServidorHudCombateThrottled(connectionToClient, monstruo.nombre, monstruo.hp, monstruo.hpMax, true,
            JugadorDisparo.NetIdDe(monstruo.gameObject));

        // The gate starts only after a successful harpoon, so refused shots do not delay the next
        // one.
        _proxBalaServidor = Time.time + CombateBalance.TiempoRecargaDisparo;

        var jd = GetComponent<JugadorDatos>();
        string mapaArpon = jd != null ? jd.MapaEfectivo() : MapaRutas.CodigoMapaDe(transform);
        string spriteArpon = ArponesCatalogo.UrlParaDisparo(claseArpon);
        int visualArpon = 100 + claseArpon;
        // The relayed number prefers what the monster reports as applied, falling back to the
        // computed damage. Harpoons do not go through AlImpactarBala.
        ServidorEmitirProyectilLigero(monstruo.gameObject, transform.position, monstruo.transform.position,
            visualArpon, CombateBalance.TiempoVueloBalaActual(), mapaArpon, spriteArpon,
            monstruo.UltimoDanioAplicado > 0 ? monstruo.UltimoDanioAplicado : dmg,
            false, false, false, false);
        SchedulePersistMunicion();
    }

    private bool DentroDelRango(Vector2 objetivo, float rango)
    {
        return DistanciaCombateHasta(objetivo) <= rango;
    }

    /// <summary>
    /// Straight 2D distance from this ship's position.
    /// </summary>
    private float DistanciaCombateHasta(Vector2 objetivoMundo)
    {
        return Vector2.Distance(transform.position, objetivoMundo);
    }

    /// <summary>Distancia en mapas bono = misma ruta que usa el NPC (path/plano), no el diámetro visual.</summary>
    private float DistanciaCombateHasta(Transform objetivo)
    {
        // A missing transform returns MaxValue, so every range comparison fails.
        if (objetivo == null) return float.MaxValue;
        return MapaRutas.DistanciaCombate(transform, objetivo);
    }

    /// <summary>
    /// Server range check with slack: 2 units, plus 3.5 × rtt capped at 2.5, plus 4 on bonus maps.
    /// Example: range 10 and rtt 0.2 allow 12.7, or 16.7 on a bonus map.
    /// </summary>
    private bool ServidorObjetivoEnRango(GameObject objetivo)
    {
        if (objetivo == null) return false;
        if (!MapaRutas.MismoMapaCombate(gameObject, objetivo))
            return false;
        float rango = JugadorHabilidades.RangoDisparoDe(GetComponent<JugadorHabilidades>());
        // Margen por latencia del cliente y extra en mapas bono.
        float margen = 2f;
        if (connectionToClient != null)
            margen += Mathf.Clamp((float)connectionToClient.rtt * 3.5f, 0f, 2.5f);
        var jd = GetComponent<JugadorDatos>();
        if (jd != null && MapaRutas.EsMapaBono(jd.MapaEfectivo()))
            margen += 4f;
        return DistanciaCombateHasta(objetivo.transform) <= rango + margen;
    }

    private bool ServidorObjetivoEnRangoArpon(GameObject objetivo)
    {
        if (objetivo == null) return false;
        if (!MapaRutas.MismoMapaCombate(gameObject, objetivo))
            return false;
        float rango = CombateBalance.RangoArponDe(JugadorHabilidades.RangoDisparoDe(GetComponent<JugadorHabilidades>()));
        // Harpoons get a fixed 0.75 margin over the harpoon range, with no latency term.
        return DistanciaCombateHasta(objetivo.transform) <= rango + 0.75f;
    }

    /// <summary>
    /// Overwritten in Start and on every auto-fire frame with CombateBalance.TiempoRecargaDisparo.
    /// </summary>
    public float tiempoEntreDisparos = 3f; // Tiempo entre disparos
    /// <summary>
    /// Starts far in the past, so the first shot is never held back by the reload.
    /// </summary>
    private float tiempoUltimoDisparo = -999f;

    [Tooltip("Si disparo automático está activo, también lanzar cohetes. Preferir HudPrefs.AutoDisparoCohetes.")]
    public bool disparoAutomaticoIncluyeCohetes = true;
    /// <summary>
    /// JSON object that maps bullet type ids, as strings, to counts. Fire and luminous also live in
    /// SyncVars. The string is not synced, so the server pushes it to the owner with
    /// TargetStockBalas.
    /// </summary>
    public string stockBalasJson = "{}";

    [Header("Prefabs de proyectil (asignar en el prefab del jugador/barco en el Inspector)")]
    public GameObject balaPrefab;
    [Tooltip("Cohete: si lo asignas, se usa tu diseño (sprite/animación) sin recolorear por tipo; si es null se usa balaPrefab escalada y tinte rojo.")]
    public GameObject cohetePrefab;
    [Tooltip("Bala de fuego: si es null, se usa balaPrefab teñida en naranja por código.")]
    public GameObject balaFuegoPrefab;
    [Tooltip("Bala luminosa: si es null, se usa balaPrefab teñida en amarillo por código.")]
    public GameObject balaLuminosaPrefab;

    [Tooltip("0 = daño normal a todos; 1 = bala de evento (más daño solo a NPC ayudante/jefe mientras el evento esté activo).")]
    public int tipoBalaLocal = 0;
    [Tooltip("0 hueca ∞, 1 fuego, 2 luminosa, 4 cohete")]
    public int claseMunicionLocal = 0;
    /// <summary>
    /// Selected harpoon class: 0 means none and 1–3 select a stock in StockArpon; restored from HUD
    /// preferences.
    /// </summary>
    public int claseArponLocal = 0;
    [Tooltip("Si es true, cada disparo puede gastar 1 pólvora y aplicar el bono de daño.")]
    [SyncVar(hook = nameof(OnActivoPolvora))]
    public bool activoPolvora = true;
    [Tooltip("Si es true, cada golpe puede gastar 1 placa y reducir el daño recibido.")]
    [SyncVar(hook = nameof(OnActivoPlacas))]
    public bool activoPlacas = true;

    [SyncVar(hook = nameof(OnCntPolvora))]
    public int cntPolvora = 0;
    [SyncVar(hook = nameof(OnCntPlacas))]
    public int cntPlacas = 0;
    [SyncVar(hook = nameof(OnCntBalaFuego))]
    public int cntBalaFuego = 0;
    [SyncVar(hook = nameof(OnCntBalaLuminosa))]
    public int cntBalaLuminosa = 0;
    [SyncVar(hook = nameof(OnCntCohete))]
    public int cntCohete = 0;
    /// <summary>0–10: cooldown visible tras cohete exitoso (sincronizado a todos los clientes).</summary>
    [SyncVar(hook = nameof(OnCdCohete))]
    public int cdCoheteSegundos = 0;
    [SyncVar(hook = nameof(OnCntArponBronce))]
    public int cntArponBronce = 0;
    [SyncVar(hook = nameof(OnCntArponPlata))]
    public int cntArponPlata = 0;
    [SyncVar(hook = nameof(OnCntArponOro))]
    public int cntArponOro = 0;

    /// <summary>Refresca el HUD de munición solo en el jugador local.</summary>
    private void NotificarMunicionHudSoloLocal()
    {
        // Hooks also fire on other players' copies; the HUD only reflects this client's own ship.
        if (isLocalPlayer)
            LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    /// <summary>
    /// Each counter hook copies the new value into SessionManager on the owning client, keeping
    /// session data and the synced state in step.
    /// </summary>
    private void OnCntPolvora(int a, int n)
    {
        if (isLocalPlayer && SessionManager.instance != null)
            SessionManager.instance.polvora = n;
        NotificarMunicionHudSoloLocal();
    }

    private void OnCntPlacas(int a, int n)
    {
        if (isLocalPlayer && SessionManager.instance != null)
            SessionManager.instance.placas = n;
        NotificarMunicionHudSoloLocal();
    }

    private void OnCntBalaFuego(int a, int n)
    {
        if (isLocalPlayer && SessionManager.instance != null)
            SessionManager.instance.balaFuego = n;
        NotificarMunicionHudSoloLocal();
    }

    private void OnCntBalaLuminosa(int a, int n)
    {
        if (isLocalPlayer && SessionManager.instance != null)
            SessionManager.instance.balaLuminosa = n;
        NotificarMunicionHudSoloLocal();
    }

    private void OnCntCohete(int a, int n)
    {
        if (isLocalPlayer && SessionManager.instance != null)
            SessionManager.instance.cohete = n;
        NotificarMunicionHudSoloLocal();
    }

    private void OnCntArponBronce(int a, int n)
    {
        if (isLocalPlayer && SessionManager.instance != null)
            SessionManager.instance.arponBronce = n;
        NotificarMunicionHudSoloLocal();
    }

    private void OnCntArponPlata(int a, int n)
    {
        if (isLocalPlayer && SessionManager.instance != null)
            SessionManager.instance.arponPlata = n;
        NotificarMunicionHudSoloLocal();
    }

    private void OnCntArponOro(int a, int n)
    {
        if (isLocalPlayer && SessionManager.instance != null)
            SessionManager.instance.arponOro = n;
        NotificarMunicionHudSoloLocal();
    }

    private void OnCdCohete(int a, int n)
    {
        NotificarMunicionHudSoloLocal();
    }

    private void OnActivoPolvora(bool a, bool __) { NotificarMunicionHudSoloLocal(); }
    private void OnActivoPlacas(bool a, bool __) { NotificarMunicionHudSoloLocal(); }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Raises syncInterval to at least 0.15 s, so the counters sync no more often than that.
        if (syncInterval < 0.15f)
            syncInterval = 0.15f;
    }

    public override void OnStartLocalPlayer()
    {
        base.OnStartLocalPlayer();
        // Removing the handler before adding it prevents a double subscription if the local player
        // starts again.
        SessionManager.OnClienteRecursosActualizados -= OnRecursosSesionActualizados;
        SessionManager.OnClienteRecursosActualizados += OnRecursosSesionActualizados;
        if (SessionManager.instance != null)
        {
            // Both Commands only make the server reload from the database. Counts reported by the
            // client are never applied directly.
            CmdSincronizarMunicionInicial(
                SessionManager.instance.balaFuego, SessionManager.instance.balaLuminosa,
                SessionManager.instance.cohete,
                SessionManager.instance.polvora, SessionManager.instance.placas,
                SessionManager.instance.arponBronce, SessionManager.instance.arponPlata, SessionManager.instance.arponOro);
            CmdSincronizarStockBalas(SessionManager.instance.stockBalasJson ?? "{}");
        }
        // Restores the selected ammo, harpoon and auto-rocket choice from preferences; rockets
        // cannot be the stored ammo.
        claseMunicionLocal = HudPrefs.ClaseMunicion;
        if (claseMunicionLocal == TiposBalaCatalogo.ClaseMunicionCohete)
            claseMunicionLocal = 0;
        claseArponLocal = HudPrefs.ClaseArpon;
        disparoAutomaticoIncluyeCohetes = HudPrefs.AutoDisparoCohetes;
        // The powder and plate switches are pushed to the server so that the SyncVars follow the
        // player's saved preference.
        CmdSetActivoPolvora(HudPrefs.ActivoPolvora);
        CmdSetActivoPlacas(HudPrefs.ActivoPlacas);
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    /// <summary>Cliente local: si la sesión trae más munición que la sincronizada, pide al servidor que la recargue de la BD.</summary>
    private void OnRecursosSesionActualizados()
    {
        if (!isLocalPlayer || SessionManager.instance == null)
            return;
        var sesion = SessionManager.instance;
        // A resync is requested only when the session reports more of some ammo than is synced;
        // equal or lower values change nothing.
        bool hayMas = sesion.balaFuego > cntBalaFuego
            || sesion.balaLuminosa > cntBalaLuminosa
            || sesion.cohete > cntCohete
            || sesion.polvora > cntPolvora
            || sesion.placas > cntPlacas
            || sesion.arponBronce > cntArponBronce
            || sesion.arponPlata > cntArponPlata
            || sesion.arponOro > cntArponOro;
        if (!hayMas)
            return;
        SincronizarMunicionDesdeSessionManager();
    }

    private void OnDisable()
    {
        // Unsubscribing here keeps the static event from holding on to a disabled component.
        SessionManager.OnClienteRecursosActualizados -= OnRecursosSesionActualizados;
    }

    /// <summary>
    /// Servidor: vuelve a leer la munición guardada en la BD, sin bajar los valores actuales.
    /// Así el cmd de arranque no pisa lo que ya restauró get_recursos en servidor con un 0 transitorio en el cliente.
    /// </summary>
    [Command]
    private void CmdSincronizarMunicionInicial(int fuego, int lum, int coh, int pol, int pl,
        int arpBronce, int arpPlata, int arpOro)
    {
        ServidorRecargarMunicionDesdeBd();
    }

    [Server]
    private void ServidorRecargarMunicionDesdeBd()
    {
        var jd = GetComponent<JugadorDatos>();
        // Without a valid user id there is nothing to load, so the call is skipped.
        if (jd != null && jd.idUsuario > 0)
            ServidorRellenarMunicionDesdeBdSiVacia(jd.idUsuario);
    }

    /// <summary>Solo servidor: suma bono de loot al monedero (SyncVar) — sin lectura obsoleta en cliente.</summary>
    [Server]
    public void ServidorSumarLootBono(int polvora, int placas)
    {
        // Only positive amounts are added; zero or negative loot leaves the counters unchanged.
        if (polvora > 0)
            cntPolvora = cntPolvora + polvora;
        if (placas > 0)
            cntPlacas = cntPlacas + placas;
    }

    [Command]
    private void CmdSincronizarStockBalas(string stockJson)
    {
        // An empty or "{}" payload is ignored; anything else starts a database reload.
        if (string.IsNullOrWhiteSpace(stockJson) || stockJson.Trim() == "{}")
            return;
        ServidorRecargarMunicionDesdeBd();
    }

    [TargetRpc]
    private void TargetStockBalas(NetworkConnectionToClient conn, string json)
    {
        // Replaces the client's copy and mirrors the main repair bullet count into the session for
        // the HUD.
        stockBalasJson = string.IsNullOrWhiteSpace(json) ? "{}" : json;
        int curaId = TiposBalaCatalogo.IdCuraPrincipal();
        if (curaId > 0 && SessionManager.instance != null)
            SessionManager.instance.balaReparadora = StockTipo(curaId);
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    private void EnviarStockAlDuenio()
    {
        // Runs only on the server and only while the owner is connected.
        if (!isServer || connectionToClient == null) return;
        TargetStockBalas(connectionToClient, string.IsNullOrWhiteSpace(stockBalasJson) ? "{}" : stockBalasJson);
    }

    private void SincronizarLegacyDesdeJson()
    {
        // StockTipo returns the SyncVars for these two classes. The result is that positive fire
        // and luminous counts are written into the JSON under their ids.
        int fu = StockTipo(TiposBalaCatalogo.ClaseMunicionFuego);
        int lu = StockTipo(TiposBalaCatalogo.ClaseMunicionLuminosa);
        if (fu > cntBalaFuego) cntBalaFuego = fu;
        if (lu > cntBalaLuminosa) cntBalaLuminosa = lu;
        if (cntBalaFuego > 0) SetStockTipo(TiposBalaCatalogo.ClaseMunicionFuego, cntBalaFuego);
        if (cntBalaLuminosa > 0) SetStockTipo(TiposBalaCatalogo.ClaseMunicionLuminosa, cntBalaLuminosa);
    }

    /// <summary>
    /// Fire and luminous come from their SyncVars; any other id is read from the JSON, and an
    /// unreadable JSON or missing key gives 0.
    /// </summary>
    public int StockTipo(int tipoId)
    {
        if (tipoId == TiposBalaCatalogo.ClaseMunicionFuego) return cntBalaFuego;
        if (tipoId == TiposBalaCatalogo.ClaseMunicionLuminosa) return cntBalaLuminosa;
        var root = ParseStock();
        if (root == null) return 0;
        string key = tipoId.ToString();
        return root[key] != null ? Mathf.Max(0, root[key].AsInt) : 0;
    }

    public void SetStockTipo(int tipoId, int cantidad)
    {
        // Negative amounts are clamped to 0. Fire and luminous update their SyncVar as well as the
        // JSON entry, and the owner receives the new JSON after every call.
        cantidad = Mathf.Max(0, cantidad);
        if (tipoId == TiposBalaCatalogo.ClaseMunicionFuego) cntBalaFuego = cantidad;
        if (tipoId == TiposBalaCatalogo.ClaseMunicionLuminosa) cntBalaLuminosa = cantidad;
        var root = ParseStock() ?? new JSONObject();
        root[tipoId.ToString()] = cantidad;
        stockBalasJson = root.ToString();
        // On the owning client, repair bullet counts are also copied into the session.
        if (TiposBalaCatalogo.EsCura(tipoId) && SessionManager.instance != null && isLocalPlayer)
            SessionManager.instance.balaReparadora = cantidad;
        EnviarStockAlDuenio();
    }

    /// <summary>
    /// A blank string or a parse exception yields an empty object, so callers can read keys without
    /// handling errors.
    /// </summary>
    private JSONNode ParseStock()
    {
        if (string.IsNullOrWhiteSpace(stockBalasJson))
            return new JSONObject();
        try { return JSON.Parse(stockBalasJson); }
        catch { return new JSONObject(); }
    }

    /// <summary>En el cliente local, sincroniza los SyncVar con la BD (evita soltar pólvora con 0 tras respawn).</summary>
    public void SincronizarMunicionDesdeSessionManager()
    {
        if (SessionManager.instance == null)
            return;
        // Copies that the client does not own cannot send Commands, so they return early.
        if (!isLocalPlayer && !isOwned)
            return;
        CmdSincronizarMunicionInicial(
            SessionManager.instance.balaFuego, SessionManager.instance.balaLuminosa,
            SessionManager.instance.cohete,
            SessionManager.instance.polvora, SessionManager.instance.placas,
            SessionManager.instance.arponBronce, SessionManager.instance.arponPlata, SessionManager.instance.arponOro);
        string js = SessionManager.instance.stockBalasJson ?? "{}";
        // The stock Command is only sent when the session holds a non-empty object.
        if (!string.IsNullOrWhiteSpace(js) && js.Trim() != "{}")
            CmdSincronizarStockBalas(js);
    }


    /// <summary>
    /// Client time of the last rocket Command; the client enforces a 0.45 s gap between rocket
    /// Commands.
    /// </summary>
    private float _debounceCmdCohete = -999f;
    /// <summary>Cliente: esperar confirmación del servidor antes de otro cohete tras lanzar.</summary>
    private float _cdCoheteClienteHasta = -999f;
    /// <summary>Servidor: entre cohetes consecutivos de la misma barca.</summary>
    private float _proxCoheteServidor = -999f;
    /// <summary>Servidor: entre balas consecutivas. Si un disparo llega antes de tiempo,
    /// no se pierde: se encola y se dispara al llegar su turno.</summary>
    private float _proxBalaServidor = -999f;
    /// <summary>
    /// Unscaled time of the last "no ammo" message, used for its 1.4 s throttle.
    /// </summary>
    private float _avisoSinMunicion = -999f;
    /// <summary>Servidor: TargetRPC HUD tope throttling.</summary>
    private float _proxHudCombate = -999f;

    private void Start()
    {
        // Prefabs are resolved before anything can fire; the component references are cached and
        // an error is logged when one is missing.
        AsegurarPrefabsMunicion();
        tiempoEntreDisparos = CombateBalance.TiempoRecargaDisparo; // Tiempo entre disparos

        if (jugadorVida == null)
        {
            jugadorVida = GetComponent<JugadorVida>();
            if (jugadorVida == null)
            {
                Debug.LogError("JugadorVida no encontrado en JugadorCombate");
            }
        }

        if (jugadorDisparo == null)
        {
            jugadorDisparo = GetComponent<JugadorDisparo>();
            if (jugadorDisparo == null)
            {
                Debug.LogError("JugadorDisparo no encontrado en JugadorCombate");
            }
        }
    }

    /// <summary>
    /// When the BalaHueca resource loads, it replaces the bullet, fire and luminous prefabs, even
    /// ones assigned in the Inspector. The rocket prefab is loaded only when it was left empty.
    /// </summary>
    private void AsegurarPrefabsMunicion()
    {
        if (balaPrefab == null)
            balaPrefab = Resources.Load<GameObject>("BalaHueca");

        GameObject bala = Resources.Load<GameObject>("BalaHueca");
        if (bala != null)
        {
            balaPrefab = bala;
            balaFuegoPrefab = bala;
            balaLuminosaPrefab = bala;
        }

        if (cohetePrefab == null)
            cohetePrefab = Resources.Load<GameObject>("Cohete");
    }
    [HeaderAttribute("Componentes Requeridos")]
    [SerializeField] private JugadorVida jugadorVida;
    [SerializeField] private JugadorDisparo jugadorDisparo;
    private Coroutine _coheteCdRoutine;
    private Coroutine _persistRoutine;
    /// <summary>
    /// One pending slot shared by bullets and harpoons, plus a separate rocket slot. The target is
    /// stored as a netId, so a despawned target is detected when the slot runs.
    /// </summary>
    private bool _pendienteBala;
    private uint _pendienteBalaNetId;
    private int _pendienteBalaTipo;
    private int _pendienteBalaClase;
    private bool _pendienteBalaEsArpon;
    private bool _pendienteCohete;
    private uint _pendienteCoheteNetId;
    private Coroutine _cargarMunicionBdRoutine;
    private float _proxAvisoHundido;
    private float _proxDiagRangoServidor;
    private float _proxDiagRangoCliente;

    /// <summary>
    /// Servidor ejecuta los disparos pendientes al llegar su turno (tick ligero).
    /// </summary>
    [Server]
    private void ServidorTickDisparosPendientes()
    {
        // The bullet slot runs once the shared gate has passed. A vanished target is rejected; the
        // early return also skips the rocket slot for that frame.
        if (_pendienteBala && Time.time >= _proxBalaServidor)
        {
            _pendienteBala = false;
            NetworkIdentity oid;
            if (!NetworkServer.spawned.TryGetValue(_pendienteBalaNetId, out oid) || oid == null)
            {
                RechazarPrediccion(null, _pendienteBalaEsArpon ? 100 : _pendienteBalaClase);
                return;
            }
            if (_pendienteBalaEsArpon)
            {
                ServidorEjecutarDisparoArpon(oid, _pendienteBalaClase);
            }
            else
            {
                ServidorEjecutarDisparoBala(oid, _pendienteBalaTipo, _pendienteBalaClase);
            }
        }

        // A queued rocket also waits for the countdown SyncVar to reach 0, not just the server
        // gate.
        if (_pendienteCohete && Time.time >= _proxCoheteServidor && cdCoheteSegundos <= 0)
        {
            _pendienteCohete = false;
            NetworkIdentity oid;
            if (!NetworkServer.spawned.TryGetValue(_pendienteCoheteNetId, out oid) || oid == null)
            {
                RechazarPrediccion(null, TiposBalaCatalogo.ClaseMunicionCohete);
            }
            else
            {
                ServidorEjecutarDisparoCohete(oid);
            }
        }
    }

    /// <summary>
    /// Cola si el cliente dispara antes del gate. Solo uno pendiente por tipo (no acumular ráfaga).
    /// Con objetivos que aceptan daño con lag (ver ObjetivoJackAceptaLag) las balas se ejecutan de inmediato.
    /// </summary>
    [Server]
    private void ServidorEncolarBalaOArpon(NetworkIdentity objetivoNet, int tipoBala, int claseMunicion, bool esArpon)
    {
        // With the slot taken, a bullet at a lag-accepting NPC runs at once. Anything else is
        // softly rejected, so the client removes only its newest unconfirmed visual instead of
        // every prediction.
        if (_pendienteBala)
        {
            if (!esArpon && ObjetivoJackAceptaLag(objetivoNet))
            {
                ServidorEjecutarDisparoBala(objetivoNet, tipoBala, claseMunicion);
                return;
            }
            // Harpoons are reported with class 100 so the client cancels a bullet-type visual.
            RechazarPrediccionSuave(esArpon ? 100 : claseMunicion);
            return;
        }
        _pendienteBala = true;
        _pendienteBalaNetId = objetivoNet != null ? objetivoNet.netId : 0;
        _pendienteBalaTipo = tipoBala;
        _pendienteBalaClase = claseMunicion;
        _pendienteBalaEsArpon = esArpon;
    }

    [Server]
    private void ServidorEncolarCohete(NetworkIdentity objetivoNet)
    {
        if (_pendienteCohete)
        {
            if (ObjetivoJackAceptaLag(objetivoNet))
            {
                ServidorEjecutarDisparoCohete(objetivoNet);
                return;
            }
            RechazarPrediccionSuave(TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }
        _pendienteCohete = true;
        _pendienteCoheteNetId = objetivoNet != null ? objetivoNet.netId : 0;
    }

    /// <summary>
    /// Bullets that arrive too early are queued, except those aimed at lag-accepting NPCs, which
    /// are executed immediately.
    /// </summary>
    [Command]
    private void CmdDisparar(NetworkIdentity objetivoNet, int tipoBala, int claseMunicion)
    {
        if (GetComponent<JugadorVida>()?.estaMuerto == true)
        {
            RechazarPrediccion("Estás hundido. Usa Reaparecer.", claseMunicion);
            return;
        }
        if (objetivoNet == null)
        {
            RechazarPrediccion(null, claseMunicion);
            return;
        }

        if (Time.time < _proxBalaServidor)
        {
            if (ObjetivoJackAceptaLag(objetivoNet))
            {
                ServidorEjecutarDisparoBala(objetivoNet, tipoBala, claseMunicion);
                return;
            }
            ServidorEncolarBalaOArpon(objetivoNet, tipoBala, claseMunicion, false);
            return;
        }

        ServidorEjecutarDisparoBala(objetivoNet, tipoBala, claseMunicion);
    }

    [Server]
    private void ServidorEjecutarDisparoBala(NetworkIdentity objetivoNet, int tipoBala, int claseMunicion)
    {
        if (GetComponent<JugadorVida>()?.estaMuerto == true)
        {
            RechazarPrediccion("Estás hundido. Usa Reaparecer.", claseMunicion);
            return;
        }
        if (objetivoNet == null)
        {
            RechazarPrediccion(null, claseMunicion);
            return;
        }

        // Rejects the own ship or a child of it; without a message, the client just drops the
        // prediction.
        if (objetivoNet.gameObject == gameObject
            || objetivoNet.transform == transform
            || objetivoNet.transform.IsChildOf(transform))
        {
            RechazarPrediccion(null, claseMunicion);
            return;
        }

        // Repair bullets skip the PvE and same-map rules, so they can reach players wherever those
        // rules would block an attack.
        bool esCura = TiposBalaCatalogo.EsCura(claseMunicion);
        if (!esCura && MapaRutas.AtaqueEntreJugadoresBloqueado(gameObject, objetivoNet.gameObject))
        {
            RechazarPrediccion("No puedes atacar a un jugador en mapas PvE.", claseMunicion);
            return;
        }

        if (!esCura && !MapaRutas.MismoMapaCombate(gameObject, objetivoNet.gameObject))
        {
            string diag = DiagnosticoMapaBono.ResumenCombate(gameObject, objetivoNet.gameObject);
            DiagnosticoMapaBono.LogSiempre("Cmd disparo bloqueado: " + diag);
            RechazarPrediccion("Objetivo en otro mapa. " + diag, claseMunicion);
            return;
        }

        // Rockets sent through the bullet Command are refused; they must use CmdDispararCohete.
        if (claseMunicion == TiposBalaCatalogo.ClaseMunicionCohete)
        {
            RechazarPrediccion(null, claseMunicion);
            return;
        }

        GameObject objetivo = objetivoNet.gameObject;
        if (!ServidorObjetivoEnRango(objetivo))
        {
            string diagRango = DiagnosticoMapaBono.ResumenCombate(gameObject, objetivo);
            DiagnosticoMapaBono.LogSiempre("Fuera de rango: " + diagRango);
            // The detailed range diagnostic is sent to the client at most once per second, while
            // the rejection goes out every time.
            if (connectionToClient != null && Time.unscaledTime >= _proxDiagRangoServidor)
            {
                _proxDiagRangoServidor = Time.unscaledTime + 1f;
                TargetDiagRangoConsola(connectionToClient, "Servidor: Fuera de rango — " + diagRango);
            }
            RechazarPrediccion("Fuera de rango.", claseMunicion);
            return;
        }

        if (claseMunicion > 0 && StockTipo(claseMunicion) <= 0)
        {
            RechazarPrediccion("No tienes esa munición.", claseMunicion);
            return;
        }

        // Repairs branch off before the damage maths. The gate is advanced whether or not
        // ServidorDispararCura accepted the repair.
        if (esCura)
        {
            ServidorDispararCura(objetivo, claseMunicion);
            _proxBalaServidor = Time.time + CombateBalance.TiempoRecargaDisparo;
            return;
        }

        if (RechazarNpcAseguradoPve(objetivo))
        {
            RechazarPrediccion("No puedes atacar NPC en mapas PVE si otro jugador está disparándole.", claseMunicion);
            return;
        }

        if (!ObjetivoCombateVivo(objetivo))
        {
            RechazarPrediccion("Objetivo ya hundido.", claseMunicion);
            return;
        }

        TipoBalaInfo tipoBalaCombate = claseMunicion > 0 ? TiposBalaCatalogo.Asegurar().Obtener(claseMunicion) : null;

        var npcBajo = objetivo.GetComponent<NPCBarco>();
        if (npcBajo == null) npcBajo = objetivo.GetComponentInParent<NPCBarco>();
        // The NPC is marked as under fire before damage is computed, even if the hit later applies
        // nothing.
        npcBajo?.MarcarBajoFuego(gameObject);

        JugadorDatos datos = GetComponent<JugadorDatos>();
        // Damage order: base, elite bonus, powder × 1.15, ammo multiplier, random variation and
        // crit, deck bonus, island bonus for NPCs, then the cauldron and bone decks. Example: base
        // 90 with elite 3 gives 108, powder gives 124, a 1.2 ammo multiplier gives 148; after
        // variation and crit, a 10 % deck bonus would turn 148 into 162.
        int danioBase = datos != null ? datos.danioTotal : 40;
        float bonoElite = BonoDanioSegunElite(datos);
        int dañoFinal = Mathf.FloorToInt(danioBase * (1f + bonoElite));

        bool golpeUsaPolvora = false;
        // Powder counts only when it is switched on and in stock; it is spent below only if the
        // hit lands.
        bool polvoraActivaEnCombate = activoPolvora && cntPolvora > 0;
        if (polvoraActivaEnCombate)
            dañoFinal = Mathf.FloorToInt(dañoFinal * 1.15f);

        // Multiplicador por calibre de bala: Luminosa/Fuego x1.2. Cohete / Hueca x1.0.
        float multBala = (tipoBalaCombate != null) ? tipoBalaCombate.multDanio : 1f;
        // A catalog multiplier below 0.1, or no catalog entry, falls back to the shared fire and
        // luminous multiplier for those two classes and 1 for the rest. Hollow class 0 is never
        // multiplied.
        if (multBala < 0.1f)
            multBala = (claseMunicion == TiposBalaCatalogo.ClaseMunicionFuego || claseMunicion == TiposBalaCatalogo.ClaseMunicionLuminosa) ? CombateBalance.MultDanioBalaFuegoYLuminosa : 1f;
        if (claseMunicion > 0)
            dañoFinal = Mathf.FloorToInt(dañoFinal * multBala);

        dañoFinal = JugadorHabilidades.AplicarVariacionDanio(dañoFinal);
        dañoFinal = JugadorHabilidades.AplicarCritico(GetComponent<JugadorHabilidades>(), dañoFinal, out bool fueCritico);

        // The deck multiplier depends on whether the target is an NPC and is applied only when
        // positive, with a floor of 1.
        bool objetivoEsNpc = IslaBeneficios.EsObjetivoDanioNpc(objetivo);
        float multCubCombate = JugadorCubiertas.MultDanioDe(GetComponent<JugadorCubiertas>(), objetivoEsNpc);
        if (multCubCombate > 0.0001f)
            dañoFinal = Mathf.Max(1, Mathf.FloorToInt(dañoFinal * (1f + multCubCombate)));

        // Bono de daño por isla (sala/forja), aplicado ANTES de las placas para que se
        // reduzca igual sobre el total. Solo afecta ataques a NPC.
        if (objetivoEsNpc)
        {
            float bonoNpc = IslaBeneficios.BonusDanioNpc(IslaBeneficios.ClanIdDe(gameObject));
            if (bonoNpc > 0.0001f)
                dañoFinal = Mathf.Max(1, Mathf.FloorToInt(dañoFinal * (1f + bonoNpc)));
        }

        dañoFinal = AplicarBonusDanioCubiertaCalderoVsJugador(objetivo, dañoFinal);
        dañoFinal = AplicarBonusDanioCubiertaHuesos(objetivo, dañoFinal, objetivoEsNpc);

        // Only stocked classes other than rockets and below 100 keep their id for the relay;
        // everything else draws as hollow.
        int claseVisual = (claseMunicion > 0 && claseMunicion != TiposBalaCatalogo.ClaseMunicionCohete && claseMunicion < 100)
            ? claseMunicion
            : TiposBalaCatalogo.ClaseMunicionHueca;
        int aplicado = AlImpactarBala(objetivo, dañoFinal, polvoraActivaEnCombate, tipoBala, claseMunicion);
        // A hit that applies nothing is rejected without consuming ammo, powder or the cadence
        // gate.
        if (aplicado <= 0)
        {
            RechazarPrediccion(null, claseMunicion);
            return;
        }

        _proxBalaServidor = Time.time + CombateBalance.TiempoRecargaDisparo;

        // One unit of the stocked class is spent per landed hit; SetStockTipo also pushes the new
        // JSON to the owner.
        if (claseMunicion > 0)
            SetStockTipo(claseMunicion, StockTipo(claseMunicion) - 1);

        if (polvoraActivaEnCombate)
        {
            cntPolvora = cntPolvora - 1;
            golpeUsaPolvora = true;
        }

        AsegurarPrefabsMunicion();

        string mapaCombate = datos != null ? datos.MapaEfectivo() : MapaRutas.CodigoMapaDe(transform);
        Vector3 origenLigero = transform.position;
        Vector3 destinoLigero = objetivo.transform.position;
        float vueloLigero = CombateBalance.TiempoVueloBalaActual();
        string spriteLigero = tipoBalaCombate != null ? tipoBalaCombate.spriteUrl : null;
        // Reads whether the struck player's plates absorbed this hit, so the relayed text is
        // tinted.
        bool placasImpacto = false;
        var jvCombate = objetivo.GetComponent<JugadorVida>();
        if (jvCombate == null) jvCombate = objetivo.GetComponentInParent<JugadorVida>();
        if (jvCombate != null)
            placasImpacto = jvCombate.UltimoGolpeUsoPlacas;
        // Relays the actual applied damage, not the computed value, so clients show what the
        // target really lost.
        ServidorEmitirProyectilLigero(objetivo, origenLigero, destinoLigero, claseVisual,
            vueloLigero, mapaCombate, spriteLigero, aplicado, golpeUsaPolvora, placasImpacto, fueCritico, false);
        SchedulePersistMunicion();
    }

    /// <summary>
    /// Servidor: bala reparadora sobre otro jugador; gasta una unidad, cura y avisa a ambos.
    /// </summary>
    [Server]
    private void ServidorDispararCura(GameObject objetivo, int claseMunicion)
    {
        // Checks in order: NPC, not a player, self, sunk, full hull, stock. Each failure sends its
        // own message.
        var npcCura = objetivo.GetComponent<NPCBarco>();
        if (npcCura == null) npcCura = objetivo.GetComponentInParent<NPCBarco>();
        if (npcCura != null)
        {
            RechazarPrediccion("La bala reparadora solo cura a jugadores.", claseMunicion);
            return;
        }

        var jv = objetivo.GetComponent<JugadorVida>();
        if (jv == null) jv = objetivo.GetComponentInParent<JugadorVida>();
        if (jv == null)
        {
            RechazarPrediccion("Elige a un jugador para repararlo.", claseMunicion);
            return;
        }

        if (jv.gameObject == gameObject)
        {
            RechazarPrediccion("La bala reparadora se dispara a otro jugador.", claseMunicion);
            return;
        }

        if (jv.estaMuerto || jv.hp <= 0)
        {
            RechazarPrediccion("No se puede reparar a un barco hundido.", claseMunicion);
            return;
        }

        if (jv.hp >= jv.HpMax)
        {
            RechazarPrediccion("Ese casco ya está reparado.", claseMunicion);
            return;
        }

        if (claseMunicion <= 0 || StockTipo(claseMunicion) <= 0)
        {
            RechazarPrediccion("No tienes balas de reparar.", claseMunicion);
            return;
        }

        // Healing scales with the shooter's repair skill relative to 1500, rounded and never below
        // 1. With 300 base: skill 1500 gives 300, skill 750 gives 150, and skill 0 gives 1.
        int cantidad = TiposBalaCatalogo.CuraHpDe(claseMunicion);
        int bonoCura = JugadorHabilidades.CuraBalaRepararDe(GetComponent<JugadorHabilidades>());
        int aRestaurar = Mathf.Max(1, Mathf.RoundToInt(cantidad * (bonoCura / 1500f)));
        // The HP really restored decides success; 0 means the hull was already full, so no bullet
        // is spent.
        int hpAplicada = jv.AplicarCuraDesdeBala(aRestaurar);
        if (hpAplicada <= 0)
        {
            RechazarPrediccion("Ese casco ya está reparado.", claseMunicion);
            return;
        }

        SetStockTipo(claseMunicion, StockTipo(claseMunicion) - 1);

        JugadorDatos jdReparador = GetComponent<JugadorDatos>();
        // A successful repair is reported to the season service as one unit.
        if (jdReparador != null && jdReparador.idUsuario > 0)
            TemporadaServicio.Reportar(jdReparador.idUsuario, "reparar", 1);

        TipoBalaInfo infoCura = TiposBalaCatalogo.Asegurar().Obtener(claseMunicion);
        string mapaCura = jdReparador != null ? jdReparador.MapaEfectivo() : MapaRutas.CodigoMapaDe(transform);
        string spriteCura = infoCura != null ? infoCura.spriteUrl : null;

        ServidorEmitirProyectilLigero(jv.gameObject, transform.position, jv.transform.position,
            claseMunicion, CombateBalance.TiempoVueloBalaActual(), mapaCura, spriteCura, hpAplicada, false, false, false, true);

        string nombreObjetivo = jv.GetComponent<MostrarNombreEnPrefab>()?.nombreJugador;
        if (string.IsNullOrEmpty(nombreObjetivo))
            nombreObjetivo = "pirata";

        if (jv.gameObject == gameObject)
            TargetAvisoCombate(connectionToClient, $"Te reparaste: +{hpAplicada:N0} HP.");
        else
        {
            TargetAvisoCombate(connectionToClient, $"Reparaste a {nombreObjetivo}: +{hpAplicada:N0} HP.");
            jv.AvisarCuraRecibida(hpAplicada);
        }
        SchedulePersistMunicion();
    }

    [TargetRpc]
    private void TargetAvisoCombate(NetworkConnectionToClient conn, string mensaje)
    {
        NotificationManager.instance?.ShowMessage(mensaje);
    }

    [TargetRpc]
    private void TargetDisparoRechazado(NetworkConnectionToClient conn, string mensaje, int claseMunicion)
    {
        // Rocket rejection: pending rocket visuals are cancelled and the debounce restarts. A
        // message without "cooldown" clears the predicted cooldown so the player can retry at
        // once. An empty message keeps the cooldown, because RechazarPrediccion sends "" for null.
        if (claseMunicion == TiposBalaCatalogo.ClaseMunicionCohete)
        {
            DisparoVisualLocal.CancelarCohetes();
            _debounceCmdCohete = Time.time;
            if (!string.IsNullOrEmpty(mensaje)
                && mensaje.IndexOf("cooldown", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                _cdCoheteClienteHasta = -999f;
            }
        }
        else
        {
            // Bullet rejection: predicted balls are cancelled and the reload restarts from now,
            // delaying the next auto shot by one full interval.
            DisparoVisualLocal.CancelarBalas();
            tiempoUltimoDisparo = Time.time;
        }

        if (!string.IsNullOrEmpty(mensaje))
            NotificationManager.instance?.ShowMessage(mensaje);
    }

    [TargetRpc]
    private void TargetDisparoRechazadoSuave(NetworkConnectionToClient conn, int claseMunicion)
    {
        // A soft rejection removes only the newest unconfirmed visual of that kind and restarts
        // the matching client timer.
        DisparoVisualLocal.CancelarUltimoNoConfirmado(claseMunicion == TiposBalaCatalogo.ClaseMunicionCohete);
        if (claseMunicion == TiposBalaCatalogo.ClaseMunicionCohete)
            _debounceCmdCohete = Time.time;
        else
            tiempoUltimoDisparo = Time.time;
    }

    [Server]
    private void RechazarPrediccionSuave(int claseMunicion)
    {
        if (connectionToClient != null)
            TargetDisparoRechazadoSuave(connectionToClient, claseMunicion);
    }

    [TargetRpc]
    private void TargetDisparoConfirmado(NetworkConnectionToClient conn, int danio, float x, float y, bool polvora, bool placas, bool crit, bool cura,
        uint objetivoNetId, int hpRestante, int hpMaxObj, bool esCohete)
    {
        // Health is updated before the damage text, so the bar and the number appear together.
        if (objetivoNetId != 0 && hpMaxObj > 0)
            ClienteAplicarVidaObjetivo(objetivoNetId, hpRestante, hpMaxObj);

        Color col = cura
            ? new Color(0.45f, 0.95f, 0.55f, 1f)
            : (crit
                ? CombateBalance.ColorTextoDanioCritico(polvora)
                : CombateBalance.ColorTextoDanio(polvora));
        if (!cura && placas)
            col = Color.Lerp(col, CombateBalance.ColorPlacas, polvora ? 0.55f : 0.82f);
        DisparoVisualLocal.ConfirmarDanioPendiente(danio, new Vector3(x, y, 0f), col, crit ? 26f : 22f, cura, esCohete);
    }

    [Server]
    private void RechazarPrediccion(string mensaje = null, int claseMunicion = 0)
    {
        // A null message becomes "", which the client treats as a silent rejection.
        if (connectionToClient != null)
            TargetDisparoRechazado(connectionToClient, mensaje ?? "", claseMunicion);
    }

    private void AvisoHundidoSinDisparo()
    {
        // While sunk, auto-fire would hit this every reload, so the message is limited to once
        // every 2.5 unscaled seconds.
        if (Time.unscaledTime < _proxAvisoHundido) return;
        _proxAvisoHundido = Time.unscaledTime + 2.5f;
        NotificationManager.instance?.ShowMessage("Estás hundido. Usa Reaparecer.");
    }

    /// <summary>Mensaje de diagnóstico en HUD del cliente local.</summary>
    [TargetRpc]
    private void TargetBonoDiag(NetworkConnectionToClient conn, string msg)
    {
        DiagnosticoMapaBono.ToastLocal(msg);
    }

    /// <summary>Mapa donde el servidor cree al jugador vs al barco (Debug.LogWarning en cliente local).</summary>
    [TargetRpc]
    private void TargetDiagRangoConsola(NetworkConnectionToClient conn, string msg)
    {
        // Appends the client's own map view of the target, so server and client can be compared in
        // one log line.
        string local = objetivoActual != null
            ? " | cliente: " + DiagnosticoMapaBono.ResumenCombate(gameObject, objetivoActual)
            : "";
        Debug.LogWarning("[RangoDiag] " + msg + local);
    }

    private void LogRangoCliente(string motivo)
    {
        // Throttled to once per second and skipped when there is no target.
        if (Time.unscaledTime < _proxDiagRangoCliente || objetivoActual == null)
            return;
        _proxDiagRangoCliente = Time.unscaledTime + 1f;
        Debug.LogWarning("[RangoDiag] Cliente: " + motivo + " — "
            + DiagnosticoMapaBono.ResumenCombate(gameObject, objetivoActual));
    }

    [Server]
    private void ConfirmarPrediccionDanio(GameObject objetivo, int aplicado, bool polvora, bool placas, bool crit, bool cura,
        uint objetivoNetId, int hpRestante, int hpMaxObj, bool esCohete)
    {
        // Only positive hits on existing targets are confirmed; the position is sent as x and y
        // because the text is placed in 2D.
        if (connectionToClient == null || aplicado <= 0 || objetivo == null)
            return;
        Vector3 pos = objetivo.transform.position;
        TargetDisparoConfirmado(connectionToClient, aplicado, pos.x, pos.y, polvora, placas, crit, cura,
            objetivoNetId, hpRestante, hpMaxObj, esCohete);
    }


    /// <summary>
    /// Servidor: único punto de daño por impacto de munición. Aplica el daño al objetivo
    /// y registra el daño entregado.
    /// Los bonos (porcentajes, cubiertas, placas) deben aplicarse ANTES de llamar a este método.
    /// </summary>
    [Server]
    public int AlImpactarBala(GameObject objetivo, int danioFinal, bool golpePolvora, int tipoBala, int claseMunicion)
    {
        if (objetivo == null) return 0;

        bool esCohete = claseMunicion == TiposBalaCatalogo.ClaseMunicionCohete;
        // AplicarDanioProyectil decides the real amount; callers must already have added every
        // bonus.
        int realAplicado = AplicarDanioProyectil(objetivo, danioFinal, golpePolvora, esCohete, tipoBala, claseMunicion);

        var datosImpacto = GetComponent<JugadorDatos>();
        // Credit goes to the JugadorDatos user id, or to the JugadorRecompensas id when that is
        // missing.
        int idReg = datosImpacto != null ? datosImpacto.idUsuario : 0;
        if (idReg <= 0)
        {
            var jr = GetComponent<JugadorRecompensas>();
            if (jr != null) idReg = jr.idUsuario;
        }
        if (idReg > 0 && realAplicado > 0)
        {
            // Peso del registro según la clase de munición y la cubierta.
            float multPel = CombateBalance.MultPelRegistroPorClase(claseMunicion);
            float multCub = JugadorCubiertas.MultPelDe(GetComponent<JugadorCubiertas>());
            // Logged weight is the ammo-class factor × (1 + deck bonus). Example: a class factor
            // of 1 with a 0.2 deck bonus logs a weight of 1.2.
            RegistrarDanio.Asegurar().EnviarDanio(idReg, realAplicado, datosImpacto, multPel * (1f + multCub));
        }

        return realAplicado;
    }

    [Command]
    private void CmdDispararCohete(NetworkIdentity objetivoNet)
    {
        // Rockets are checked on arrival and checked again in ServidorEjecutarDisparoCohete,
        // because a queued rocket may run later in a changed state.
        if (GetComponent<JugadorVida>()?.estaMuerto == true || objetivoNet == null || objetivoNet.gameObject == gameObject)
        {
            RechazarPrediccion(null, TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }
        if (MapaRutas.AtaqueEntreJugadoresBloqueado(gameObject, objetivoNet.gameObject))
        {
            RechazarPrediccion("No puedes atacar a un jugador en mapas PvE.", TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }
        if (!MapaRutas.MismoMapaCombate(gameObject, objetivoNet.gameObject))
        {
            RechazarPrediccion("Objetivo en otro mapa.", TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }
        if (cdCoheteSegundos > 0 || cntCohete <= 0)
        {
            RechazarPrediccion(cntCohete <= 0 ? "No tienes cohetes." : "Cohete en cooldown.", TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }

        // Early rockets are queued, except those at lag-accepting NPCs, which run at once.
        if (Time.time < _proxCoheteServidor)
        {
            if (ObjetivoJackAceptaLag(objetivoNet))
            {
                ServidorEjecutarDisparoCohete(objetivoNet);
                return;
            }
            ServidorEncolarCohete(objetivoNet);
            return;
        }

        ServidorEjecutarDisparoCohete(objetivoNet);
    }

    [Server]
    private void ServidorEjecutarDisparoCohete(NetworkIdentity objetivoNet)
    {
        // Repeats the Command checks because this also runs from the queue, when the target or
        // stock may have changed.
        if (GetComponent<JugadorVida>()?.estaMuerto == true || objetivoNet == null || objetivoNet.gameObject == gameObject)
        {
            RechazarPrediccion(null, TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }

        if (MapaRutas.AtaqueEntreJugadoresBloqueado(gameObject, objetivoNet.gameObject))
        {
            RechazarPrediccion("No puedes atacar a un jugador en mapas PvE.", TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }
        if (!MapaRutas.MismoMapaCombate(gameObject, objetivoNet.gameObject))
        {
            RechazarPrediccion("Objetivo en otro mapa.", TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }
        if (cdCoheteSegundos > 0 || cntCohete <= 0)
        {
            RechazarPrediccion(cntCohete <= 0 ? "No tienes cohetes." : "Cohete en cooldown.", TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }

        if (!ServidorObjetivoEnRango(objetivoNet.gameObject))
        {
            RechazarPrediccion("Fuera de rango.", TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }

        if (RechazarNpcAseguradoPve(objetivoNet.gameObject))
        {
            RechazarPrediccion("No puedes atacar NPC en mapas PVE si otro jugador está disparándole.",
                TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }

        if (!ObjetivoCombateVivo(objetivoNet.gameObject))
        {
            RechazarPrediccion("Objetivo ya hundido.", TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }

        GameObject objetivo = objetivoNet.gameObject;

        JugadorDatos datos = GetComponent<JugadorDatos>();
        // Rocket damage is the skill value with a floor of 1, plus the deck, cauldron and bone
        // bonuses. Elite, powder, variation, crit and island bonuses are not applied.
        int dañoBase = JugadorHabilidades.DanioCoheteDe(GetComponent<JugadorHabilidades>());
        int dañoFinal = Mathf.Max(1, dañoBase);
        bool objetivoEsNpcCohete = IslaBeneficios.EsObjetivoDanioNpc(objetivo);
        float multCubCohete = JugadorCubiertas.MultDanioDe(GetComponent<JugadorCubiertas>(), objetivoEsNpcCohete);
        if (multCubCohete > 0.0001f)
            dañoFinal = Mathf.Max(1, Mathf.FloorToInt(dañoFinal * (1f + multCubCohete)));
        dañoFinal = AplicarBonusDanioCubiertaCalderoVsJugador(objetivo, dañoFinal);
        dañoFinal = AplicarBonusDanioCubiertaHuesos(objetivo, dañoFinal, objetivoEsNpcCohete);

        int aplicado = AlImpactarBala(objetivo, dañoFinal, false, 0, TiposBalaCatalogo.ClaseMunicionCohete);
        if (aplicado <= 0)
        {
            RechazarPrediccion(null, TiposBalaCatalogo.ClaseMunicionCohete);
            return;
        }

        // Stock is spent and the season is notified only after the hit applied damage.
        cntCohete = cntCohete - 1;
        if (datos != null && datos.idUsuario > 0)
            TemporadaServicio.Reportar(datos.idUsuario, "cohete", 1);

        // The server gate and the visible countdown both start here, so queued rockets wait for
        // both.
        _proxCoheteServidor = Time.time + CombateBalance.CooldownCoheteSegundos;

        IniciarCooldownCohete();

        string mapaCoh = datos != null ? datos.MapaEfectivo() : MapaRutas.CodigoMapaDe(transform);
        Vector3 destinoCoh = objetivo.transform.position;
        Vector3 origenCoh = CombateBalance.OrigenCohete(transform.position, destinoCoh);
        bool placasImpactoCoh = false;
        var jvCoh = objetivo.GetComponent<JugadorVida>();
        if (jvCoh == null) jvCoh = objetivo.GetComponentInParent<JugadorVida>();
        if (jvCoh != null)
            placasImpactoCoh = jvCoh.UltimoGolpeUsoPlacas;
        // The relay uses the rocket flight time and no sprite, and marks plates when the struck
        // player's plates absorbed the hit.
        ServidorEmitirProyectilLigero(objetivo, origenCoh, destinoCoh,
            TiposBalaCatalogo.ClaseMunicionCohete, CombateBalance.TiempoVueloCohete, mapaCoh, null, aplicado, false, placasImpactoCoh, false, false);
        SchedulePersistMunicion();
    }
}
