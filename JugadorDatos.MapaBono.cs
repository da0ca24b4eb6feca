/*
 * Handles a networked player's map-related state on the server and its client: island-state sync
 * requests, unlocked-level announcements, an idle (AFK) challenge that can end in a disconnect,
 * resource syncing for rank rewards, and session replacement. It also covers entering and leaving
 * a per-user bonus map. On a map change the server reparents the player under the map transform
 * and keeps the local position within ±48.8. It then sets the NetworkTransform sync direction and
 * resets it, and sends RPCs so clients activate the map view and snap to the new position. A short
 * position lock, re-applied in each server LateUpdate, holds that placement. A generation counter
 * lets the server drop stale replies in the position check between server and owning client. On
 * leaving a bonus map, the server takes position authority, and the per-user instance is destroyed
 * two frames later, after the reparenting and RPCs have gone out.
 */
using UnityEngine;
using Mirror;
using System.Collections;
using UnityEngine.SceneManagement;
using TMPro;

public partial class JugadorDatos : NetworkBehaviour
{

    /// <summary>
    /// Accepted only when the map has an island and matches the caller's effective map. The JSON is
    /// only checked for being non-empty; its contents are not read here.
    /// </summary>
    [Command]
    public void CmdAplicarEstadoIsla(string mapa, string estadoJson)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa) || string.IsNullOrEmpty(estadoJson))
            return;
        if (!MapaRutas.MismoCodigo(MapaEfectivo(), mapa)) return;
        // The client's copy only tells that the island changed: the server reads the state itself.
        StartCoroutine(IslaConquistaServicio.CoSincronizarMapaDesdePhp(mapa));
    }

    /// <summary>
    /// nivelDesbloqueado always takes the new value, clamped to at least 1, even when it is lower.
    /// The first call only records a baseline. After that, an announcement is made only for a rise.
    /// Example: baseline 0, receives 5 → baseline 5, nothing published; 5 again → nothing; 6 →
    /// announced level becomes 6 and is published if idUsuario &gt; 0.
    /// </summary>
    [Command]
    public void CmdActualizarNivelDesbloqueado(int nivel)
    {
        int nuevo = Mathf.Max(1, nivel);
        nivelDesbloqueado = nuevo;
        if (_nivelAnunciadoTablero <= 0)
        {
            _nivelAnunciadoTablero = nuevo;
            return;
        }
        if (nuevo <= _nivelAnunciadoTablero)
            return;
        _nivelAnunciadoTablero = nuevo;
        if (idUsuario > 0)
            TableroEventosRed.PublicarLevelUp(NombreTablero(), nuevo);
    }

    /// <summary>
    /// The name is chosen in this order: the non-empty nameplate text, then "#" plus the user id
    /// when that id is positive, then "?".
    /// </summary>
    public string NombreTablero()
    {
        // 1) Lo que tenga el nameplate sobre la cabeza
        var mp = GetComponent<MostrarNombreEnPrefab>();
        if (mp != null && !string.IsNullOrEmpty(mp.nombreJugador))
            return mp.nombreJugador;
        // 2) El SyncVar del usuario
        if (idUsuario > 0) return "#" + idUsuario;
        return "?";
    }

    // ==========
    // SECCION  4 --- AFK CAPTCHA
    // ==========

    [Command(channel = Channels.Unreliable)]
    public void CmdAfkHeartbeat()
    {
        // Sent on the unreliable channel, so a single heartbeat may be lost. It only refreshes the
        // server's last-activity time.
        _afkUltimaActividadServidor = Time.unscaledTime;
    }

    /// <summary>
    /// The client supplies the expected code and the server stores it as given. The deadline is 120
    /// s, but the timeout runs at 122 s. CancelInvoke comes first, so a repeated start restarts the
    /// timer rather than adding a second one.
    /// </summary>
    [Command]
    public void CmdAfkIniciarDesafio(int codigo)
    {
        _afkCodigo = codigo;
        _afkDesafio = true;
        _afkHasta = Time.unscaledTime + 120f;
        _afkUltimaActividadServidor = Time.unscaledTime;
        CancelInvoke(nameof(ServidorTimeoutAfk));
        Invoke(nameof(ServidorTimeoutAfk), 122f);
    }

    /// <summary>
    /// Reached only through Invoke. If the challenge was already answered or cancelled, the flag is
    /// false and nothing happens. Otherwise the flag is cleared and the connection is dropped.
    /// </summary>
    [Server]
    private void ServidorTimeoutAfk()
    {
        if (!_afkDesafio) return;
        _afkDesafio = false;
        if (connectionToClient != null)
        {
            // El cliente no confirmó a tiempo o se fue: lo sacamos.
            connectionToClient.Disconnect();
        }
    }

    /// <summary>
    /// With no open challenge the reply is "expired". A wrong code answers "wrong" but leaves the
    /// challenge and its timer running, so the client can try again until the timeout. A correct
    /// code closes the challenge, cancels the timer and counts as activity.
    /// </summary>
    [Command]
    public void CmdAfkResponder(int codigo)
    {
        if (!_afkDesafio)
        {
            TargetAfkResultado(connectionToClient, false, "expired");
            return;
        }

        if (codigo != _afkCodigo)
        {
            TargetAfkResultado(connectionToClient, false, "wrong");
            return;
        }

        _afkDesafio = false;
        CancelInvoke(nameof(ServidorTimeoutAfk));
        _afkUltimaActividadServidor = Time.unscaledTime;
        TargetAfkResultado(connectionToClient, true, "");
    }

    /// <summary>
    /// The challenge flag and the pending timeout are cleared before the disconnect, so
    /// ServidorTimeoutAfk will not run afterwards for this challenge.
    /// </summary>
    [Command]
    public void CmdAfkExpulsar()
    {
        _afkDesafio = false;
        CancelInvoke(nameof(ServidorTimeoutAfk));
        if (connectionToClient != null)
            connectionToClient.Disconnect();
    }

    [TargetRpc]
    void TargetAfkResultado(NetworkConnectionToClient target, bool ok, string code)
    {
        // The UI receives an empty code on success, or "expired" or "wrong" on failure. Nothing
        // happens when no UI instance exists.
        AfkCaptchaUI.Instance?.OnResultadoServidor(ok, code);
    }

    [Command]
    void CmdPosicionarTodos(string nombreMapa)
    {
        // Relays the map name to every client. Each client acts only on its own local player
        // object.
        RpcPosicionarJugador(nombreMapa);
    }

    [ClientRpc]
    void RpcPosicionarJugador(string nombreMapa)
    {
        // Detener si no soy la instancia local
        if (!isLocalPlayer) return;
        StartCoroutine(ActivarMapaCuandoExista(nombreMapa, false, Vector3.zero));
    }

    // ==========
    // SECCION  6 --- RECOMENSAS POR RANGO 
    // ==========

    [TargetRpc]
    public void TargetSumarPel(NetworkConnection target, int pelExtra)
    {
        // Zero or negative amounts are ignored. A positive amount is added both to the session and
        // to GuardadoTemporal, then listeners are notified.
        if (pelExtra <= 0) return;
        if (SessionManager.instance != null)
            SessionManager.instance.pel += pelExtra;
        GuardadoTemporal.pel += pelExtra;
        SessionManager.NotificarClienteRecursosActualizados();
    }

    [TargetRpc]
    public void TargetSincronizarPelYElite(NetworkConnection target, int pelNuevo, int eliteNivel,
        int oroTotal, int expTotal, int vidaMaxElite)
    {
        // pel is always overwritten. Negative oro or exp, and a vidaMaxElite of zero or less, mean
        // "leave the current value". The elite level is stored only in GuardadoTemporal.
        if (SessionManager.instance != null)
        {
            SessionManager.instance.pel = pelNuevo;
            if (oroTotal >= 0) SessionManager.instance.oro = oroTotal;
            if (expTotal >= 0) SessionManager.instance.exp = expTotal;
            if (vidaMaxElite > 0) SessionManager.instance.vidaMaxElite = vidaMaxElite;
        }

        GuardadoTemporal.pel = pelNuevo;
        GuardadoTemporal.elite = eliteNivel;
        if (vidaMaxElite > 0)
            GuardadoTemporal.vidaMaxElite = vidaMaxElite;
        SessionManager.NotificarClienteRecursosActualizados();
    }

    [TargetRpc]
    public void TargetSesionReemplazada(NetworkConnection target, string motivo)
    {
        if (NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage(motivo);
        // The message is shown first. The local shutdown then runs as a coroutine so it can wait
        // before stopping the client.
        StartCoroutine(CerrarSesionLocalPorReemplazo());
    }

    private IEnumerator CerrarSesionLocalPorReemplazo()
    {
        // Order: mark the exit as voluntary, reset the resource cache for a new session, hide the
        // loading bar, wait, stop the client if it is still connected, and load the login scene
        // unless it is already active.
        ConexionAutomatica.SalidaVoluntaria = true;
        RecursoCacheBoot.ReiniciarParaNuevaSesionCliente();
        // Ocultamos la barra de carga para que no quede pegada sobre la
        // pantalla de login.
        CargaMundoUI.Ocultar();
        // WaitForSeconds uses scaled time, so this wait does not end while the time scale is zero.
        yield return new WaitForSeconds(0.5f);
        if (NetworkManager.singleton != null && NetworkClient.isConnected)
            NetworkManager.singleton.StopClient();
        if (SceneManager.GetActiveScene().name != "login")
            SceneManager.LoadScene("login");
    }

    [TargetRpc]
    void TargetAvisoTortugaAtaque(NetworkConnection target)
    {
        // The map manager's own warning is preferred. The fixed text message is only a fallback
        // when no manager exists.
        if (GestorMapas.instancia != null)
        {
            GestorMapas.instancia.AvisarPveBajoAtaque();
            return;
        }

        if (NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage("No puedes entrar a zona PvE bajo ataque.");
    }

    [TargetRpc]
    void TargetAvisoNivelMapa(NetworkConnection target, string mensaje)
    {
        if (NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage(mensaje);
    }

    // ==============
    // SECCION 7 --- MAPAS DE BONO Y HUD DE OLEADAS
    // ==============

    [Command]
    void CmdEntrarMapaBono()
    {
        // Entry is refused when the player is already in a bonus map, is sunk or under attack, or
        // has no positive user id.
        if (MapaRutas.EsMapaBono(mapaActual)) return;

        JugadorVida vidaSiHundido = GetComponent<JugadorVida>();
        if (vidaSiHundido != null && (vidaSiHundido.EstaHundido || vidaSiHundido.EstaBajoAtaque()))
            return;

        if (idUsuario <= 0) return;

        string codigoBono = MapaBonoInstancia.CodigoPara(idUsuario);
        // The server builds or finds the instance for this user; if none is returned, nothing is
        // changed. All clients are then asked to build their copy.
        Transform zonaBono = MapaBonoInstancia.Asegurar(idUsuario);
        if (zonaBono == null) return;

        // The previous map code and local cell are saved just below, before mapaActual is
        // overwritten. ServidorAplicarSalidaBono uses them to put the player back in the same
        // cell.
        RpcAsegurarInstanciaBono(idUsuario);
       

        // --- antes de cambiar mapa ---
_mapaAntesBono = mapaActual;
_posAntesBonoLocal = transform.localPosition;   // esta posición es local al mapa PVE (hijo del Mapa Principal)
_posAntesBonoValida = true;

        mapaActual = codigoBono; 

        SpawnZonaMapa.ColocarEnAgua(transform, zonaBono, codigoBono);
        // SetParent with false keeps the local numbers rather than the world position, so the
        // local position is saved and written back after the reparent.
        if (transform.parent != zonaBono)
        {
            Vector3 posLocal = transform.localPosition;
            transform.SetParent(zonaBono, false);
            transform.localPosition = posLocal;
        }
       
        // The position chosen by ColocarEnAgua is replaced by the bonus map's own water position.
        transform.localPosition = SpawnZonaMapa.PosicionLocalAguaBono(zonaBono, codigoBono, transform);

        // Any stale anchor is cleared. On entry the client keeps position authority
        // (ClientToServer), unlike on exit, where the server takes it.
        ServidorForzarLocalDentroMapa(zonaBono, codigoBono);
        _anclaMapaHasta = 0f;
        Vector3 pos = transform.localPosition;
        NetworkTransformBase nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
        {
            if (nt.syncDirection != SyncDirection.ClientToServer)
                nt.syncDirection = SyncDirection.ClientToServer;
            nt.ResetState();
        }
        // A 1.2 s server lock and a 1.2 s client snap use the same position. Every client
        // activates the map, and the owner also snaps.
        ServidorIniciarLockPosMapa(zonaBono, pos, 1.2f);
        RpcActivarMapa(codigoBono, pos);
        if (connectionToClient != null)
            TargetSnapMapa(connectionToClient, codigoBono, pos, 1.2f);
        ServidorVerificarPosTrasCambioMapa(codigoBono);
        // The map recorded for the user is the map from before the bonus, not the bonus code.
        GameNetworkManager.RecordarMapaUsuario(idUsuario, _mapaAntesBono);

        StartCoroutine(CoOleadasTrasEntrarBono(zonaBono, codigoBono));
    }

    [Server]
    private IEnumerator CoOleadasTrasEntrarBono(Transform mapaGo, string destino)
    {
        // Waits two frames so the bonus map and the player's parenting are in place before waves
        // start.
        yield return null;
        yield return null;
        // The ?. skips the call when Asegurar returns null.
        MapaBonoOleadas.Asegurar()?.ServidorEmpezarSiJugadorPresente(this, mapaGo);
    }

    [TargetRpc]
    void TargetRefrescarVistaMapa(NetworkConnection target, string mapaDestino)
    {
        // An empty destination is ignored. The refresh runs as a coroutine so it can wait frames.
        if (string.IsNullOrEmpty(mapaDestino)) return;
        StartCoroutine(CoRefrescarVistaMapaSolo(mapaDestino));
    }

    IEnumerator CoRefrescarVistaMapaSolo(string mapaDestino)
    {
        yield return null;
        yield return null;

        // After two frames the refresh stops if the player's map has changed to another real code.
        // An empty or placeholder current map is allowed through.
        if (!MapaRutas.MismoCodigo(mapaActual, mapaDestino) && !string.IsNullOrEmpty(mapaActual) && !EsMapaPlaceholder(mapaActual))
            yield break;

        var gm = GameObject.Find("Mapas")?.GetComponent<GestorMapas>();
        gm?.ActivarMapa(mapaDestino);

        // Si el server me corrigió la posición, la cámara tiene que seguirme
        // a mí — no decirle que vuelva a la isla anterior.
        Camera.main?.GetComponent<CameraController>()?.ForzarSeguirJugador();

        // Player, NPC, vision and island visuals are re-evaluated against the destination map.
        VerificarVisibilidadDeJugadores();
        foreach (var npc in FindObjectsByType<NPCVisibilidad>(FindObjectsSortMode.None))
            npc?.ForzarVerificar();
        foreach (var nav in FindObjectsByType<VisibilidadPorVision>(FindObjectsSortMode.None))
            nav?.ForzarVerificar();

        var islas = TorreIsla.Todas;
        for (int i = 0; i < islas.Count; i++)
            islas[i]?.RefrescarGlbPorMapaActivo(mapaDestino);

        // Edificios GLB con IslaMapaVisual: se refrescan para el mapa destino.
        foreach (var isla in FindObjectsByType<IslaMapaVisual>(FindObjectsSortMode.None))
            isla?.RefrescarGlbPorMapaActivo(mapaDestino);

        // After 0.35 s real time there is a stricter check: a placeholder no longer passes. Then
        // the map activation and the NPC and vision checks are repeated.
        yield return new WaitForSecondsRealtime(0.35f);
        if (!MapaRutas.MismoCodigo(mapaActual, mapaDestino)) yield break;

        gm?.ActivarMapa(mapaDestino);
        foreach (var npc in FindObjectsByType<NPCVisibilidad>(FindObjectsSortMode.None))
            npc?.ForzarVerificar();
        foreach (var nav in FindObjectsByType<VisibilidadPorVision>(FindObjectsSortMode.None))
            nav?.ForzarVerificar();
    }

    [ClientRpc]
    void RpcAnclaMapaNetworkTransform(bool anclar, Vector3 localPos, string codigoMapa)
    {
        // Runs on every client for this player's copy. The zone is looked up only when a code is
        // given.
        NetworkTransformBase nt = GetComponent<NetworkTransformBase>();
        Transform zona = null;
        if (!string.IsNullOrEmpty(codigoMapa))
            zona = MapasDesdeAdmin.Buscar(codigoMapa);

        // Anchoring into a bonus map is skipped while this copy's current map is not a bonus map,
        // or while its parent is not a bonus object.
        if (anclar && !string.IsNullOrEmpty(codigoMapa) &&
            MapaRutas.EsMapaBono(codigoMapa) && !MapaRutas.EsMapaBono(mapaActual))
            return;
        if (anclar && transform.parent != null &&
            !MapaRutas.EsMapaBono(transform.parent.name) && MapaRutas.EsMapaBono(codigoMapa))
            return;

        if (zona != null && transform.parent != zona)
            transform.SetParent(zona, false);

        // After any reparent, this client copy's sync direction becomes ClientToServer.
        if (nt != null)
            nt.syncDirection = SyncDirection.ClientToServer;
    }

    private void LateUpdate()
    {
        // Server only. LateUpdate runs after every Update in the frame, so the lock is re-applied
        // after that frame's movement.
        if (!isServer) return;
        ServidorTickAnclaMapa();
    }

    [Server]
    void ServidorForzarLocalDentroMapa(Transform mapaGo, string codigoMapa)
    {
        if (!NetworkServer.active || mapaGo == null) return;
        if (transform.parent != mapaGo) transform.SetParent(mapaGo, false);

        Vector3 p = transform.localPosition;
        // Both branches give 48.8.
        float lim = MapaRutas.EsMapaBono(codigoMapa) ? 48.8f : 48.8f; // límite del mapa (±48.8)
        bool invalida = float.IsNaN(p.x) || float.IsNaN(p.y);
        // Positions within 8 units past the limit (up to 56.8) are clamped below. Beyond that, or
        // on NaN, they are replaced by a water spawn. Example: (52, 3) becomes (48.8, 3, 0); (60,
        // 0) goes to the water spawn.
        bool fueraDelNodo = Mathf.Abs(p.x) > lim + 8f || Mathf.Abs(p.y) > lim + 8f;
        if (invalida || fueraDelNodo)
        {
            p = MapaRutas.EsMapaBono(codigoMapa)
                ? SpawnZonaMapa.PosicionLocalAguaBono(mapaGo, codigoMapa, transform)
                : SpawnZonaMapa.PosicionLocalAgua(mapaGo, codigoMapa, transform);
            transform.localPosition = p;
            return;
        }
        // Arena bono: si quedó fuera del rect pero en coords razonables,
        // mejor volver al spawn del mapa que dejar al jugador en la isla anterior.
        if (MapaRutas.EsMapaBono(codigoMapa))
        {
            // In a bonus map any axis beyond 24 goes to the bonus water spawn. Example: (30, 10)
            // is replaced, while (20, −5) is kept with z = 0.
            if (Mathf.Abs(p.x) > 24f || Mathf.Abs(p.y) > 24f)
            {
                p = SpawnZonaMapa.PosicionLocalAguaBono(mapaGo, codigoMapa, transform);
                transform.localPosition = p;
                return;
            }
        }
        p.x = Mathf.Clamp(p.x, -lim, lim);
        p.y = Mathf.Clamp(p.y, -lim, lim);
        p.z = 0f;
        transform.localPosition = p;
    }

    [Server]
    void ServidorAbortarAnclaMapaParaSalida()
    {
        // Clears the anchor and gives the client authority with a reset. The exit flow then
        // switches to ServerToClient right after this call.
        if (!NetworkServer.active) return;
        _anclaMapaHasta = 0f;
        var ntb = GetComponent<NetworkTransformBase>();
        if (ntb != null)
        {
            ntb.syncDirection = SyncDirection.ClientToServer;
            ntb.ResetState();
        }
    }

    [Server]
    public void ServidorSoltarAnclaMapa()
    {
        // Unlike the exit abort, this does not reset the NetworkTransform. It only restores
        // ClientToServer when it was set otherwise.
        if (!NetworkServer.active) return;
        _anclaMapaHasta = 0f;
        // Re-habilitamos ClientToServer (el cliente manda su posicion al server).
        var ntb = GetComponent<NetworkTransformBase>();
        if (ntb != null
            && ntb.syncDirection != SyncDirection.ClientToServer)
        {
            ntb.syncDirection = SyncDirection.ClientToServer;
        }
    }

    [Server]
    void ServidorSoltarLockPosMapa()
    {
        if (!NetworkServer.active) return;
        // With no parent stored, the tick returns before doing any lock work.
        _posMapaLockHasta = 0f;
        _posMapaLockPadre = null;
    }

    [Server]
    void ServidorIniciarLockPosMapa(Transform mapaGo, Vector3 local, float segundos)
    {
        if (!NetworkServer.active) return;
        _posMapaLockPadre = mapaGo;
        local.z = 0f;
        _posMapaLockLocal = local;
        // The duration is clamped to 0.35–3 s of real time: 1.2 stays 1.2, 0.1 becomes 0.35 and 5
        // becomes 3. z is zeroed in the stored position.
        _posMapaLockHasta = Time.realtimeSinceStartup + Mathf.Clamp(segundos, 0.35f, 3f);
        // NO cambiamos syncDirection aquí: el server re-aserta el lock en LateUpdate.
    }

    void ServidorTickAnclaMapa()
    {
        // The anchor and the lock expire on their own, separately. An expired anchor only restores
        // client authority.
        if (_anclaMapaHasta > 0f && Time.realtimeSinceStartup > _anclaMapaHasta)
            ServidorSoltarAnclaMapa();

        if (_posMapaLockHasta <= 0f) return;
        if (Time.realtimeSinceStartup > _posMapaLockHasta)
        {
            ServidorSoltarLockPosMapa();
            return;
        }
        if (_posMapaLockPadre == null) return;

        if (transform.parent != _posMapaLockPadre)
            transform.SetParent(_posMapaLockPadre, false);

        Vector3 actual = transform.localPosition;
        actual.z = 0f;
        // The lock snaps the player back when it is more than 2.5 units from the lock point in x
        // and y, on NaN, or when the world position is beyond 80 on either axis. Example: lock
        // (10, 5), current (13, 5) → distance 3, snapped back; (11.5, 5) is left alone.
        if (Vector2.Distance(actual, _posMapaLockLocal) > 2.5f
            || float.IsNaN(actual.x) || float.IsNaN(actual.y)
            || Mathf.Abs(transform.position.x) > 80f || Mathf.Abs(transform.position.y) > 80f)
        {
            transform.localPosition = _posMapaLockLocal;
            var ntb = GetComponent<NetworkTransformBase>();
            if (ntb != null) ntb.ResetState();
        }
    }

    [Command]
    void CmdSalirMapaBonoHundido(string mapaDestino)
    {
        // The sunk path passes its destination code, while the voluntary path passes an empty
        // string. Both fall back through MapaRetornoDesdeBono.
        ServidorSalirMapaBono(mapaDestino);
    }

    [Command]
    void CmdSalirMapaBonoVoluntario()
    {
        ServidorSalirMapaBono("");
    }

    /// <summary>
    /// Fallback order: the preferred code, then the map stored before entering the bonus, then
    /// "Mapa_1_1". The result is never empty.
    /// </summary>
    private string MapaRetornoDesdeBono(string preferido = null)
    {
        // A candidate is used only when MapaRutas.CodigoPersistible returns a non-empty code for
        // it.
        string codigo = MapaRutas.CodigoPersistible(preferido);
        if (!string.IsNullOrEmpty(codigo))
            return codigo;
        codigo = MapaRutas.CodigoPersistible(_mapaAntesBono);
        if (!string.IsNullOrEmpty(codigo))
            return codigo;
        return "Mapa_1_1";
    }

    /// <summary>
    /// Public wrapper, so other classes can resolve the same return map.
    /// </summary>
    public string MapaRetornoPublicoDesdeBono(string preferido = null) => MapaRetornoDesdeBono(preferido);

    [Server]
    public void ServidorSalirMapaBono(string mapaDestino)
    {
        // Does nothing unless the player is currently in a bonus map.
        if (!MapaRutas.EsMapaBono(mapaActual))
            return;
        mapaDestino = MapaRetornoDesdeBono(mapaDestino);
        // Bonus instances are keyed by the user id.
        int idBono = idUsuario;
        // The wave system is told the player left before any position change. This happens even if
        // the destination map is not loaded yet.
        MapaBonoOleadas.Asegurar()?.ServidorJugadorSalio(this);
        Transform mapaGo = MapasDesdeAdmin.Buscar(mapaDestino);
        if (mapaGo == null)
        {
            // If the destination is not loaded yet, the exit is applied later by the coroutine.
            StartCoroutine(CoSalirMapaBonoCuandoExista(mapaDestino, idBono));
            return;
        }
        ServidorAplicarSalidaBono(mapaGo, mapaDestino, idBono);
    }

    [Server]
    private IEnumerator CoSalirMapaBonoCuandoExista(string mapaDestino, int idBono)
    {
        float t = 0f;
        Transform destino = MapasDesdeAdmin.Buscar(mapaDestino);
        // Polls for up to 14 s of scaled game time.
        while (destino == null && t < 14f)
        {
            yield return null;
            t += Time.deltaTime;
            destino = MapasDesdeAdmin.Buscar(mapaDestino);
        }
        // On timeout only a warning is logged. mapaActual stays the bonus code, since only
        // ServidorAplicarSalidaBono changes it.
        if (destino != null)
            ServidorAplicarSalidaBono(destino, mapaDestino, idBono);
        else
            Debug.LogWarning($"[JugadorDatos] Bono sin salida: el mapa destino {mapaDestino} no cargó a tiempo; se deja la rescisión/reingreso pendiente al mapa real.");
    }

    [Server]
    private void ServidorAplicarSalidaBono(Transform mapaGo, string mapaDestino, int idBono)
    {
        // Clears the anchor and resets the transform first. Authority then moves to the server
        // further down.
        ServidorAbortarAnclaMapaParaSalida();
        // Both checks read state that changes below: mapaActual is overwritten next, and
        // _posAntesBonoValida is cleared further down. Keep this line before both.
        bool returnCell = _posAntesBonoValida && MapaRutas.MismoCodigo(mapaDestino, _mapaAntesBono);
        mapaActual = mapaDestino;
        // With SetParent(false) the old local numbers carry over, and both branches below then
        // overwrite them.
        transform.SetParent(mapaGo, false);
        if (returnCell)
        {
            transform.localPosition = _posAntesBonoLocal;
        }
        else
        {
            SpawnZonaMapa.ColocarEnAgua(transform, mapaGo, mapaDestino);
            if (transform.parent != mapaGo)
                transform.SetParent(mapaGo, false);
            transform.localPosition = SpawnZonaMapa.PosicionLocalAgua(mapaGo, mapaDestino, transform);
        }
        // Cleared after use so a later exit does not reuse the cell saved before this bonus.
        _posAntesBonoValida = false;
        // The local position is forced into ±48.8 on x and y with z = 0. For example (60, -3, 2)
        // becomes (48.8, -3, 0).
        float lim = 48.8f;
        Vector3 pTp = transform.localPosition;
        // Mathf.Clamp does not remove NaN, so a NaN coordinate is replaced by a water position
        // before clamping.
        if (float.IsNaN(pTp.x) || float.IsNaN(pTp.y))
            pTp = SpawnZonaMapa.PosicionLocalAgua(mapaGo, mapaDestino, transform);
        pTp.x = Mathf.Clamp(pTp.x, -lim, lim);
        pTp.y = Mathf.Clamp(pTp.y, -lim, lim);
        pTp.z = 0f;
        transform.localPosition = pTp;
        _anclaMapaHasta = 0f;
        var nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
        {
            // The server takes authority before the reset, so the client cannot push back its old
            // bonus-map position.
            if (nt.syncDirection != SyncDirection.ServerToClient)
                nt.syncDirection = SyncDirection.ServerToClient;
            nt.ResetState();
        }
        // Stopping movement keeps pending clicks from moving the player away from the new
        // placement.
        GetComponent<ClickHandler>()?.DetenerMovimiento();
        // The position is locked for 0.55 s so that late movement cannot override the placement.
        ServidorIniciarLockPosMapa(mapaGo, pTp, 0.55f);
        // Every client activates the destination map, and the owner also refreshes its view.
        RpcActivarMapa(mapaDestino, pTp);
        if (connectionToClient != null)
            TargetRefrescarVistaMapa(connectionToClient, mapaDestino);
        // Starts a new verification round, which makes any round still in progress stale.
        ServidorVerificarPosTrasCambioMapa(mapaDestino);

        // This is the code of the bonus instance being left. It is passed as the previous map for
        // interest management.
        string codigoInstanciaBono = MapaBonoInstancia.CodigoPara(idBono);
        MapaInterestManagement.NotificarCambioMapa(netIdentity, codigoInstanciaBono, mapaDestino);

        // Runs after this frame: syncDirection is reasserted and the anchor is released on
        // clients.
        StartCoroutine(CoSoltarAnclaTrasSalidaBono());
        // The instance is destroyed two frames later, so reparenting and the RPCs above go out
        // first.
        StartCoroutine(CoDestruirInstanciaBonoTrasSalida(idBono));
        // The interest coroutine receives both the destination and the bonus code being left.
        StartCoroutine(CoInterestTrasCambioMapa(mapaDestino, codigoInstanciaBono));
        // The destination is stored both in the database and in the manager's memory, so a
        // reconnect lands on the returned map.
        ActualizarMapaEnBD(mapaDestino, "salida_bono");
        GameNetworkManager.RecordarMapaUsuario(idUsuario, mapaDestino);
    }

    [Server]
    private IEnumerator CoSoltarAnclaTrasSalidaBono()
    {
        // Waits one frame before re-asserting server authority, then one more before releasing the
        // anchor on clients.
        yield return null;
        var nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
        {
            nt.syncDirection = SyncDirection.ServerToClient;
            nt.ResetState();
        }
        yield return null;
        _anclaMapaHasta = 0f;
        // Passing false skips the clients' bonus guards, so each copy only reparents under its
        // current map and sets ClientToServer.
        RpcAnclaMapaNetworkTransform(false, transform.localPosition, mapaActual);
    }

    private IEnumerator CoDestruirInstanciaBonoTrasSalida(int idBono)
    {
        yield return null;
        yield return null;
        // The player is still parented under a bonus object while mapaActual names a normal map.
        // Out-of-range or NaN positions go to water; others keep their x and y with z = 0.
        if (transform.parent != null && MapaRutas.EsMapaBono(transform.parent.name) && !MapaRutas.EsMapaBono(mapaActual))
        {
            // The check uses 48.8 on the local axes and 80 in world space. Only a position past
            // those, or NaN, is moved to water.
            Transform mapa = MapasDesdeAdmin.Buscar(mapaActual);
            if (mapa != null && transform.parent != mapa)
            {
                transform.SetParent(mapa, false);
                Vector3 p = transform.localPosition;
                float lim = 48.8f;
                if (Mathf.Abs(p.x) > lim || Mathf.Abs(p.y) > lim || float.IsNaN(p.x) || float.IsNaN(p.y)
                    || Mathf.Abs(transform.position.x) > 80f || Mathf.Abs(transform.position.y) > 80f)
                {
                    p = SpawnZonaMapa.PosicionLocalAgua(mapa, mapaActual, transform);
                    transform.localPosition = p;
                }
                else
                {
                    p.z = 0f;
                    transform.localPosition = p;
                }
            }
        }
        // Clients are told to destroy their copy first, then the server destroys its own.
        RpcDestruirInstanciaBono(idBono);
        MapaBonoInstancia.DestruirParaUsuario(idBono);
    }

    [Server]
    private void ServidorVerificarPosTrasCambioMapa(string mapaDestino)
    {
        // Each call bumps the generation. Earlier verification coroutines and late client reports
        // carry an older number and are dropped (see the checks after the yields and in
        // CmdReportarPosMapa).
        int gen = ++_verifPosMapaGen;
        StartCoroutine(CoVerificarPosTrasCambioMapa(mapaDestino, gen));
    }

    [Server]
    private IEnumerator CoVerificarPosTrasCambioMapa(string mapaDestino, int gen)
    {
        // Only normal maps are checked. A player standing on a land-only spot is moved to water,
        // clamped to ±48.8, and z is zeroed.
        Transform mapaGo = MapasDesdeAdmin.Buscar(mapaDestino);
        if (mapaGo != null && !MapaRutas.EsMapaBono(mapaDestino) && SpawnZonaMapa.EsSoloTierra(mapaGo, transform.localPosition))
        {
            SpawnZonaMapa.ColocarEnAgua(transform, mapaGo, mapaDestino);
            Vector3 p = transform.localPosition;
            float lim = 48.8f;
            p.x = Mathf.Clamp(p.x, -lim, lim);
            p.y = Mathf.Clamp(p.y, -lim, lim);
            p.z = 0f;
            transform.localPosition = p;
            Debug.Log($"[Server] Reposición de spawn: {name} fue llevado del suelo al agua en {mapaDestino}.");
        }
        yield return null;
        // The frame wait can overlap a newer map change. If one started,
        // this pass stops so it cannot ask the client about an older map.
        if (gen != _verifPosMapaGen)
            yield break;
        // Bonus maps skip the client query.
        if (!MapaRutas.EsMapaBono(mapaDestino))
            TargetPedirPosMapa(connectionToClient, mapaDestino, gen, transform.parent != null ? transform.parent.name : "", transform.localPosition, transform.position);
    }

    [TargetRpc]
    void TargetPedirPosMapa(NetworkConnection target, string codigoServidor, int gen,
                            string padreServidor, Vector3 localServidor, Vector3 mundoServidor)
    {
        // Runs on the owning client. The parent name is compared without regard to case, and a gap
        // of more than 2 units in x and y is logged. The client reports back in every case, with
        // the same generation.
        Transform padreCli = transform.parent;
        string padreCliente = padreCli != null ? padreCli.name : "";
        Vector3 localCliente = transform.localPosition;
        float d = Vector2.Distance(localCliente, localServidor);
        if (d > 2f || !string.Equals(padreCliente, padreServidor, System.StringComparison.OrdinalIgnoreCase))
        {
            Debug.LogWarning($"[MapaSync] Desync mapa={codigoServidor} padreSrv='{padreServidor}' padreCli='{padreCliente}' " +
                             $"locSrv=({localServidor.x:F1},{localServidor.y:F1}) locCli=({localCliente.x:F1},{localCliente.y:F1}) " +
                             $"mundoSrv=({mundoServidor.x:F1},{mundoServidor.y:F1}) mundoCli=({transform.position.x:F1},{transform.position.y:F1}) d={d:F1}");
        }
        CmdReportarPosMapa(mapaActual, padreCliente, localCliente, gen);
    }

    [Command]
    void CmdReportarPosMapa(string codigoCliente, string padreCliente, Vector3 localCliente, int gen)
    {
        // A report is dropped when its generation is stale, its map code or non-empty parent name
        // differs from the server's, it has NaN, or the map is not found.
        if (gen != _verifPosMapaGen) return;
        if (!MapaRutas.MismoCodigo(codigoCliente, mapaActual)) return;
        if (!string.IsNullOrEmpty(padreCliente) && !MapaRutas.MismoCodigo(padreCliente, mapaActual)) return;
        if (float.IsNaN(localCliente.x) || float.IsNaN(localCliente.y)) return;

        Transform zona = MapasDesdeAdmin.Buscar(mapaActual);
        if (zona == null) return;

        // Client values are clamped to ±48.8 with z = 0. Example: (60, 2) becomes (48.8, 2, 0).
        float lim = 49f - 0.2f;
        localCliente.x = Mathf.Clamp(localCliente.x, -lim, lim);
        localCliente.y = Mathf.Clamp(localCliente.y, -lim, lim);
        localCliente.z = 0f;

        bool padreMal = transform.parent != zona;
        float d = Vector2.Distance(transform.localPosition, localCliente);
        // The server changes nothing when the parent is right and the gap is 2 units or less.
        // Example: server (10, 0) and client (13, 0) give d = 3, so the server adopts (13, 0).
        if (!padreMal && d <= 2f) return;

        Debug.LogWarning($"[MapaSync] Server corrige {name} mapa={mapaActual} padreMal={padreMal} " +
                         $"locSrv=({transform.localPosition.x:F1},{transform.localPosition.y:F1}) " +
                         $"locCli=({localCliente.x:F1},{localCliente.y:F1}) d={d:F1}");

        // The lock is released first; otherwise the next tick could snap the player back to the
        // lock point.
        ServidorSoltarLockPosMapa();
        if (padreMal)
            transform.SetParent(zona, false);
        transform.localPosition = localCliente;

        NetworkTransformBase nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
            nt.ResetState();

        if (connectionToClient != null)
            TargetMapaSyncCorregido(connectionToClient, d);
    }

    [TargetRpc]
    void TargetMapaSyncCorregido(NetworkConnection target, float d)
    {
        // Only logs. The position itself was already corrected on the server.
        Debug.LogWarning($"[MapaSync] Servidor ajustó tu posición (diferencia {d:F1}u).");
    }

    [TargetRpc]
    void TargetSnapMapa(NetworkConnection target, string mapaDestino, Vector3 posLocal, float segundosSnap)
    {
        StartCoroutine(CoSnapMapa(mapaDestino, posLocal, segundosSnap));
    }

    private IEnumerator CoSnapMapa(string mapaDestino, Vector3 posLocal, float segundosSnap)
    {
        if (string.IsNullOrEmpty(mapaDestino))
            yield break;

        // The view generation at the start is kept for the SigueEnMapaSnap checks. The code and
        // the end time of the snap window are stored in fields.
        int gen = _vistaMapaGen;
        // The snap window is limited to 0.4–3 s. A request of 10 s runs for 3 s.
        float segundos = Mathf.Clamp(segundosSnap, 0.4f, 3f);
        _snapMapaCodigo = mapaDestino;
        _snapMapaHasta = Time.realtimeSinceStartup + segundos;
        GetComponent<ClickHandler>()?.DetenerMovimiento();

        // The coroutine waits for the maps to be ensured. If the destination is still missing, a
        // local copy is requested.
        yield return MapasDesdeAdmin.AsegurarMapas();
        if (!SigueEnMapaSnap(mapaDestino, gen))
            yield break;
        if (MapasDesdeAdmin.Buscar(mapaDestino) == null)
            MapasDesdeAdmin.AsegurarMapaLocal(mapaDestino, null);

        Transform mapa = MapasDesdeAdmin.Buscar(mapaDestino);
        float t = 0f;
        // Waits at most 4 s of unscaled time, so a paused time scale cannot stall the wait.
        while (mapa == null && t < 4f)
        {
            yield return null;
            if (!SigueEnMapaSnap(mapaDestino, gen))
                yield break;
            t += Time.unscaledDeltaTime;
            mapa = MapasDesdeAdmin.Buscar(mapaDestino);
        }
        if (mapa == null || !SigueEnMapaSnap(mapaDestino, gen))
            yield break;
        // The snap is applied three times: now with the position, then after two frames and after
        // 0.4 s real time for parent and view only. Late transform sync cannot then leave the view
        // on the old map.
        AplicarSnapMapa(mapaDestino, mapa, posLocal, true);
        yield return null;
        yield return null;
        if (!SigueEnMapaSnap(mapaDestino, gen))
            yield break;
        // The later passes refresh only the parent and the view; they leave the position as it is.
        AplicarSnapMapa(mapaDestino, MapasDesdeAdmin.Buscar(mapaDestino), posLocal, false);
        yield return new WaitForSecondsRealtime(0.4f);
        if (!SigueEnMapaSnap(mapaDestino, gen))
            yield break;
        AplicarSnapMapa(mapaDestino, MapasDesdeAdmin.Buscar(mapaDestino), posLocal, false);
    }

    private bool SigueEnMapaSnap(string mapaDestino, int genAlIniciar)
    {
        // An empty destination always fails.
        if (string.IsNullOrEmpty(mapaDestino))
            return false;
        // An empty or placeholder current map counts as still valid, since the real code may not
        // have arrived yet.
        if (string.IsNullOrEmpty(mapaActual) || EsMapaPlaceholder(mapaActual))
            return true;
        // A different real map code ends the snap.
        if (!MapaRutas.MismoCodigo(mapaActual, mapaDestino))
            return false;
        if (_vistaMapaGen != genAlIniciar && !MapaRutas.MismoCodigo(mapaActual, mapaDestino))
            return false;
        return true;
    }

    private void AplicarSnapMapa(string mapaDestino, Transform mapa, Vector3 posLocal, bool aplicarPosicion)
    {
        // Runs on the client. Both the destination and the map must resolve, or nothing happens.
        if (string.IsNullOrEmpty(mapaDestino))
            return;
        if (mapa == null)
            mapa = MapasDesdeAdmin.Buscar(mapaDestino);
        if (mapa == null)
            return;

        if (aplicarPosicion)
        {
            // The position pass clamps to ±48.8 with z = 0, reparents, and gives the server
            // authority on this copy with a reset. Then it stops click movement.
            float lim = 48.8f;
            posLocal.x = Mathf.Clamp(posLocal.x, -lim, lim);
            posLocal.y = Mathf.Clamp(posLocal.y, -lim, lim);
            posLocal.z = 0f;

            transform.SetParent(mapa, false);
            transform.localPosition = posLocal;

            // If the world position lands beyond 80 on either axis after reparenting, the parent
            // and position are applied once more.
            if (Mathf.Abs(transform.position.x) > 80f || Mathf.Abs(transform.position.y) > 80f)
            {
                transform.SetParent(mapa, false);
                transform.localPosition = posLocal;
            }

            var nt = GetComponent<NetworkTransformBase>();
            if (nt != null)
            {
                if (nt.syncDirection != SyncDirection.ServerToClient)
                    nt.syncDirection = SyncDirection.ServerToClient;
                nt.ResetState();
            }

            GetComponent<ClickHandler>()?.DetenerMovimiento();
        }
        else if (transform.parent != mapa && MapaRutas.MismoCodigo(mapaActual, mapaDestino))
        {
            // Without a position, reparenting happens only when the current map still matches the
            // destination, and the existing local position is kept.
            Vector3 pos = transform.localPosition;
            transform.SetParent(mapa, false);
            transform.localPosition = pos;
        }

        // Each pass then re-activates the map, makes the camera follow the player, and re-runs all
        // visibility and island visual refreshes.
        var gestor = GameObject.Find("Mapas")?.GetComponent<GestorMapas>();
        gestor?.ActivarMapa(mapaDestino);

        CameraController cam = Camera.main?.GetComponent<CameraController>();
        cam?.ForzarSeguirJugador();

        VerificarVisibilidadDeJugadores();

        foreach (var v in FindObjectsByType<NPCVisibilidad>(FindObjectsSortMode.None))
            v?.ForzarVerificar();
        foreach (var v in FindObjectsByType<VisibilidadPorVision>(FindObjectsSortMode.None))
            v?.ForzarVerificar();

        var torres = TorreIsla.Todas;
        for (int i = 0; i < torres.Count; i++)
            torres[i]?.RefrescarGlbPorMapaActivo(mapaDestino);
        var islasVisuales = FindObjectsByType<IslaMapaVisual>(FindObjectsSortMode.None);
        for (int i = 0; i < islasVisuales.Length; i++)
            islasVisuales[i]?.RefrescarGlbPorMapaActivo(mapaDestino);
    }

    [TargetRpc]
    void TargetForzarVistaTrasSalirBono(NetworkConnection target, string mapaDestino, Vector3 posLocal)
    {
        // Uses a fixed 2 s snap window.
        StartCoroutine(CoSnapMapa(mapaDestino, posLocal, 2f));
    }

    [ClientRpc]
    void RpcAsegurarInstanciaBono(int idUsuarioBono)
    {
        // Every client builds the instance for that user id, not only the owner.
        StartCoroutine(MapaBonoInstancia.CoAsegurar(idUsuarioBono));
    }

    
    [ClientRpc]
    void RpcDestruirInstanciaBono(int idUsuarioBono)
    {
        // Every client destroys its copy. Only the local player then re-activates its current map
        // and view, and only when that map is non-empty and not a bonus map.
        MapaBonoInstancia.DestruirParaUsuario(idUsuarioBono);
        if (isLocalPlayer)
        {
            if (!string.IsNullOrEmpty(mapaActual) && !MapaRutas.EsMapaBono(mapaActual))
            {
                GameObject mp = GameObject.Find("Mapas");
                mp?.GetComponent<GestorMapas>()?.ActivarMapa(mapaActual);
                Camera.main?.GetComponent<CameraController>()?.ForzarSeguirJugador();
                foreach (NPCVisibilidad npc in Object.FindObjectsByType<NPCVisibilidad>(FindObjectsSortMode.None))
                    npc?.ForzarVerificar();
                foreach (VisibilidadPorVision sign in Object.FindObjectsByType<VisibilidadPorVision>(FindObjectsSortMode.None))
                    sign?.ForzarVerificar();
            }
        }
    }

    [Server]
    public void ServidorPrepararPosicionParaOleadaBono()
    {
        // Runs only on an active server while the player is in a bonus map.
        if (!NetworkServer.active) return;
        // Solo si el jugador está en un mapa bono.
        if (!MapaRutas.EsMapaBono(mapaActual)) return;

        // The current parent is preferred when it is a bonus object; otherwise the map is looked
        // up by code.
        Transform mapaGo = transform.parent;
        if (mapaGo == null || !MapaRutas.EsMapaBono(mapaGo.name))
            mapaGo = MapasDesdeAdmin.Buscar(mapaActual);
        if (mapaGo == null) return;

        if (transform.parent != mapaGo)
            transform.SetParent(mapaGo, false);

        Vector3 p = transform.localPosition;
        float lim = 47.8f; // límite del mapa 48.8; 1 u interior
        // The trigger is 48.8 (47.8 + 1), but the clamp is to 47.8. Example: (48.5, 3) stays,
        // while (50, 3) becomes (47.8, 3, 0). NaN survives Mathf.Clamp, so it is reset to zero
        // instead.
        if (float.IsNaN(p.x) || float.IsNaN(p.y) || Mathf.Abs(p.x) > lim + 1f || Mathf.Abs(p.y) > lim + 1f)
        {
            p.x = Mathf.Clamp(p.x, -lim, lim);
            p.y = Mathf.Clamp(p.y, -lim, lim);
            if (float.IsNaN(p.x) || float.IsNaN(p.y)) p = Vector3.zero;
            p.z = 0f;
            transform.localPosition = p;
        }
        // Any anchor is cleared even when the position was left unchanged.
        _anclaMapaHasta = 0f;
    }
}
