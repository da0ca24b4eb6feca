/*
 * Runs the Mirror server and client lifecycle for the game. On the server it keeps one live
 * connection per user id, and it remembers each disconnected user's last world map and ship
 * position in static dictionaries keyed by that id. When a client closes without logging out, its
 * ship stays in the world as an orphan with no connection. That orphan's position is saved, and
 * the orphan is destroyed once the same user sends data or opens a new session.
 * RecordarPosicionUsuario writes this cache, TryPosicionReconexion and MapaHuerfanoDe read it, and
 * OlvidarPosicionUsuario empties it. On the client, a disconnect leads either to the login scene
 * or to a reconnection request, depending on the scene and on the ConexionAutomatica flags.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameNetworkManager : NetworkManager
{
    /// <summary>Segundos durante los que se conserva la posición exacta de un usuario desconectado al reconectar.</summary>
    public const float SegundosMismaPosicion = 120f;

    /// <summary>
    /// Per instance, one connection per user id; stale entries are removed by value in
    /// OnServerDisconnect and RegistrarSesionUnica.
    /// </summary>
    readonly Dictionary<int, NetworkConnectionToClient> sesionesPorUsuario = new Dictionary<int, NetworkConnectionToClient>();

    /// <summary>Último mapa de mundo por usuario desconectado.</summary>
    static readonly Dictionary<int, string> mapaAusentePorUsuario = new Dictionary<int, string>();

    /// <summary>
    /// Static like mapaAusentePorUsuario, so entries outlive the manager object; only
    /// OlvidarPosicionUsuario and the play-start reset remove them.
    /// </summary>
    static readonly Dictionary<int, PosicionAusente> posAusentePorUsuario = new Dictionary<int, PosicionAusente>();

    struct PosicionAusente
    {
        public string mapa;
        public Vector3 mundo;
        /// <summary>
        /// Time.realtimeSinceStartup when the window started; RecordarPosicionUsuario may keep an
        /// older value when renovarTiempo is false.
        /// </summary>
        public float realtime;
    }

    /// <summary>
    /// Static fields can keep their contents between editor play sessions when the domain isn't
    /// reloaded; clearing here makes each run start with empty caches.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetMapasAusentes()
    {
        mapaAusentePorUsuario.Clear();
        posAusentePorUsuario.Clear();
    }

    public override void Awake()
    {
        // A second manager destroys its whole GameObject before base.Awake, so the existing
        // singleton keeps running.
        if (singleton != null && singleton != this)
        {
            Destroy(gameObject);
            return;
        }
        dontDestroyOnLoad = false;
        disconnectInactiveConnections = false;
        base.Awake();
        RegistrarPrefabsMunicion();
    }

    public override void ConfigureHeadlessFrameRate()
    {
        // Headless builds send at most 30 times per second and target 30 fps; vSync is turned off
        // because it would otherwise override targetFrameRate.
        if (sendRate > 30)
            sendRate = 30;

        Application.targetFrameRate = 30;
        QualitySettings.vSyncCount = 0;

        if (DedicatedServerBootstrap.EsServidorDedicado)
            ServidorTopeCpu.Asegurar();
    }

    public override void OnStartServer()
    {
        // Registered before base.OnStartServer so the spawnable prefab list is complete when the
        // server starts; the catalogs are only requested when not already loaded.
        RegistrarPrefabsMunicion();
        TiposBalaCatalogo catBal = TiposBalaCatalogo.Asegurar();
        if (!catBal.Listo)
            catBal.PedirAlServidor(0);
        ArponesCatalogo catArp = ArponesCatalogo.Asegurar();
        if (!catArp.Listo)
            catArp.PedirAlServidor();
        // Set on the manager before the base call and on NetworkServer after it, so idle
        // connections end up not being dropped for inactivity.
        disconnectInactiveConnections = false;
        base.OnStartServer();
        if (GetComponent<MapaInterestManagement>() == null)
            gameObject.AddComponent<MapaInterestManagement>();
        NetworkServer.disconnectInactiveConnections = false;
        NetworkServer.RegisterHandler<DatosJugadorMessage>(OnDatosJugadorRecibidos);
        ChatRed.RegistrarServidor();
        TableroEventosRed.RegistrarServidor();
        EventoJefeAsegurar.EnServidor();
        MonsterAsegurar.EnServidor();
        IslaAsegurar.EnServidor();
        // The cleanup coroutine stops by itself once NetworkServer is no longer active.
        StartCoroutine(LimpiezaBarcosFantasma());
    }

    public override void OnStartClient()
    {
        RegistrarPrefabsMunicion();
        MonsterSpawner.RegistrarPrefabCliente();
        IslaConquistaSpawner.RegistrarPrefabCliente();
        TiposBalaCatalogo cat = TiposBalaCatalogo.Asegurar();
        if (!cat.Listo)
            cat.PedirAlServidor(0);
        // Unlike the bullet catalog, the harpoon catalog is requested on every client start, even
        // if it is ready.
        ArponesCatalogo.Asegurar().PedirAlServidor();

        base.OnStartClient();
        ChatRed.RegistrarCliente();
        TableroEventosRed.RegistrarCliente();
        EventoJefeServidor.RegistrarCliente();
        ReinicioServidorNet.RegistrarCliente();
        ChatUI.Instance?.ReiniciarSesionChat();
    }

    /// <summary>
    /// Añade a <c>spawnPrefabs</c> los prefabs de munición y otros objetos cargados desde Resources,
    /// para que los clientes puedan resolver sus spawns.
    /// </summary>
    void RegistrarPrefabsMunicion()
    {
        // Also called from Awake and OnStartServer, and a host runs both start paths, so missing
        // resources and prefabs already in the list are skipped to avoid duplicates.
        string[] rutas = { "BalaHueca", "BalaFuego", "BalaLuminosa", "Cohete", "DisparoNPC", "BalaNPC", "Monster", "TorreIsla" };
        foreach (string ruta in rutas)
        {
            GameObject prefab = Resources.Load<GameObject>(ruta);
            if (prefab == null || spawnPrefabs.Contains(prefab))
                continue;
            spawnPrefabs.Add(prefab);
        }
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // Keys are gathered first because removing from a Dictionary while enumerating it throws.
        List<int> usuariosALimpiar = new List<int>();
        foreach (KeyValuePair<int, NetworkConnectionToClient> par in sesionesPorUsuario)
            if (par.Value == conn)
                usuariosALimpiar.Add(par.Key);
        foreach (int u in usuariosALimpiar)
            sesionesPorUsuario.Remove(u);

        NetworkIdentity identidad = conn != null ? conn.identity : null;
        JugadorDatos datos = identidad != null ? identidad.GetComponent<JugadorDatos>() : null;
        bool logoutVoluntario = datos != null && datos.LogoutLimpioAutorizado;
        bool sinIdentidad = datos == null || datos.idUsuario <= 0;

        // Any identified user gets a fresh-timestamp position before the branch below; on a
        // voluntary logout it is erased again at OlvidarPosicionUsuario.
        if (datos != null && datos.idUsuario > 0)
            RecordarPosicionUsuario(
                datos.idUsuario,
                datos.mapaActual,
                datos.transform.position,
                true);

        // Clean logout or no identity: any bonus instance is torn down, the cache is forgotten and
        // the base call destroys the player object.
        if (logoutVoluntario || identidad == null || sinIdentidad)
        {
            if (datos != null && datos.idUsuario > 0)
            {
                if (MapaRutas.EsMapaBono(datos.mapaActual))
                {
                    MapaBonoOleadas.Asegurar()?.ServidorJugadorSalio(datos);
                    MapaBonoInstancia.DestruirParaUsuario(datos.idUsuario);
                }

                OlvidarPosicionUsuario(datos.idUsuario);
            }

            base.OnServerDisconnect(conn);
            return;
        }

        // Forced close: base.OnServerDisconnect is skipped, and KeepActive leaves the ship in the
        // scene without a connection, where the orphan scans find it later.
        Debug.Log($"[AntiCombatLog] Jugador id={datos.idUsuario} cerró sin Salir → barco permanece en el agua.");
        datos.ServidorMarcarAusentePorCierreForzado();
        NetworkServer.RemovePlayerForConnection(conn, RemovePlayerOptions.KeepActive);
    }

    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();
        if (DedicatedServerBootstrap.EsServidorDedicado)
            return;

        // A voluntary exit drops the saved sea position, so the next entry starts at the map's
        // spawn point.
        if (ConexionAutomatica.SalidaVoluntaria)
        {
            GuardadoTemporal.LimpiarPosicionMar();
            RecursoCacheBoot.ReiniciarParaNuevaSesionCliente();
            if (SceneManager.GetActiveScene().name == "mapa")
                SceneManager.LoadScene("login");
            return;
        }

        if (SceneManager.GetActiveScene().name == "mapa")
        {
            CargaMundoUI.MostrarReconectando();
            ConexionAutomatica.GuardarPosicionLocal();
        }

        if (ConexionAutomatica.NoVolverAlLoginAhora)
            return;

        // On a host the server is still running here, so no reconnection or scene change is
        // attempted.
        if (NetworkServer.active)
            return;

        if (SceneManager.GetActiveScene().name == "mapa")
        {
            ConexionAutomatica.PedirReconexion();
            return;
        }

        if (SceneManager.GetActiveScene().name != "login")
            SceneManager.LoadScene("login");
    }

    public override void OnClientError(TransportError error, string reason)
    {
        base.OnClientError(error, reason);
        if (DedicatedServerBootstrap.EsServidorDedicado)
            return;
        if (ConexionAutomatica.SalidaVoluntaria)
            return;
        // Errors only show the reconnecting screen; scene changes are left to OnClientDisconnect.
        if (SceneManager.GetActiveScene().name == "mapa")
            CargaMundoUI.MostrarReconectando();
    }

    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        Transform start = GetStartPosition();
        GameObject player = start != null
            ? Instantiate(playerPrefab, start.position, start.rotation)
            : Instantiate(playerPrefab);
        player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
        if (player.GetComponent<JugadorHabilidades>() == null)
            player.AddComponent<JugadorHabilidades>();
        if (player.GetComponent<JugadorCubiertas>() == null)
            player.AddComponent<JugadorCubiertas>();
        NetworkServer.AddPlayerForConnection(conn, player);
        // The boss event state and the event board history are sent only after the player object
        // exists for this connection.
        EventoJefeServidor.EnviarEstadoA(conn);
        TableroEventosRed.EnviarHistorialA(conn);
    }

    /// <summary>Mapa recordado de un jugador desconectado (sin barco visible). Null si no hay barco huérfano.</summary>
    public static string MapaHuerfanoDe(int idUsuario)
    {
        // Live orphans come first: an orphan on a bonus map reports its public return map, and
        // only a valid, non-bonus, non-placeholder world code is returned; otherwise the cache is
        // used.
        if (idUsuario <= 0 || !NetworkServer.active)
            return null;

        foreach (JugadorDatos n in Object.FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None))
        {
            if (n == null || n.idUsuario != idUsuario)
                continue;
            if (n.connectionToClient != null)
                continue;

            string mapaN = n.mapaActual;
            if (MapaRutas.EsMapaBono(mapaN))
                mapaN = n.MapaRetornoPublicoDesdeBono();
            if (MapaRutas.EsCodigoMundo(mapaN) && !MapaRutas.EsMapaBono(mapaN) && !MapaRutas.EsPlaceholder(mapaN))
                return mapaN;
        }

        if (mapaAusentePorUsuario.TryGetValue(idUsuario, out string mapa)
            && MapaRutas.EsCodigoMundo(mapa)
            && !MapaRutas.EsMapaBono(mapa)
            && !MapaRutas.EsPlaceholder(mapa))
            return mapa;

        return null;
    }

    /// <summary>Recuerda el último mapa de mundo del usuario (ignora mapas bono y placeholders).</summary>
    public static void RecordarMapaUsuario(int idUsuario, string mapa)
    {
        // Invalid codes, placeholders and bonus maps never overwrite the remembered world map.
        if (idUsuario <= 0 || !MapaRutas.EsCodigoMundo(mapa) || MapaRutas.EsPlaceholder(mapa))
            return;
        if (MapaRutas.EsMapaBono(mapa))
            return;
        mapaAusentePorUsuario[idUsuario] = mapa;
    }

    /// <summary>Guarda mapa y punto en mundo del barco (servidor).</summary>
    public static void RecordarPosicionUsuario(int idUsuario, string mapa, Vector3 mundo, bool renovarTiempo)
    {
        if (idUsuario <= 0 || !MapaRutas.EsCodigoMundo(mapa))
            return;

        // Bonus maps are stored as their persistible code, or the previously cached map, or
        // "Mapa_1_1" if neither exists; the position is zeroed and the timestamp is always
        // rewritten.
        bool bono = MapaRutas.EsMapaBono(mapa);
        if (bono)
        {
            string repCod = MapaRutas.CodigoPersistible(mapa);
            if (string.IsNullOrEmpty(repCod))
                repCod = mapaAusentePorUsuario.TryGetValue(idUsuario, out string prev) ? prev : "Mapa_1_1";
            mapa = string.IsNullOrEmpty(repCod) ? "Mapa_1_1" : repCod;
            mundo = Vector3.zero;
            renovarTiempo = true;
        }

        RecordarMapaUsuario(idUsuario, mapa);
        // With renovarTiempo false and an existing entry, only the map and position change, so the
        // window still counts from the first disconnect.
        if (!renovarTiempo && posAusentePorUsuario.TryGetValue(idUsuario, out PosicionAusente prevPos))
        {
            prevPos.mapa = mapa;
            prevPos.mundo = mundo;
            posAusentePorUsuario[idUsuario] = prevPos;
            return;
        }

        // Desde un bono el tiempo queda ya vencido, para que no se reutilice la posición exacta.
        float t = bono
            ? Time.realtimeSinceStartup - SegundosMismaPosicion - 10f
            : Time.realtimeSinceStartup;
        // Example: a bonus save at realtime 500 stores 370; reading at 501 gives 131 s elapsed,
        // which exceeds 120, so mismaPosicion is false.
        posAusentePorUsuario[idUsuario] = new PosicionAusente { mapa = mapa, mundo = mundo, realtime = t };
    }

    public static void OlvidarPosicionUsuario(int idUsuario)
    {
        if (idUsuario <= 0)
            return;
        posAusentePorUsuario.Remove(idUsuario);
        mapaAusentePorUsuario.Remove(idUsuario);
    }

    /// <summary>
    /// Posición guardada de un usuario inactivo (para reabrir/entrar al mapa).
    /// <paramref name="mismaPosicion"/> indica si sigue vigente la pausa de 2 min para reutilizar el punto exacto.
    /// </summary>
    public static bool TryPosicionReconexion(int idUsuario, out string mapa, out Vector3 mundo, out bool mismaPosicion)
    {
        mapa = null;
        mundo = Vector3.zero;
        mismaPosicion = false;
        // An orphan ship, if present, refreshes the cache first; only the first matching orphan is
        // used because of the breaks.
        if (idUsuario <= 0 || !NetworkServer.active)
            return false;

        // Barco huérfano: su posición es más reciente que la del cache.
        foreach (JugadorDatos n in Object.FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None))
        {
            if (n == null || n.idUsuario != idUsuario)
                continue;
            if (n.connectionToClient != null)
                continue;
            string mapaN = n.mapaActual;
            if (MapaRutas.EsMapaBono(mapaN))
            {
                mapaN = n.MapaRetornoPublicoDesdeBono();
                RecordarPosicionUsuario(idUsuario, mapaN, Vector3.zero, true);
                break;
            }
            RecordarPosicionUsuario(idUsuario, mapaN, n.transform.position, false);
            break;
        }

        if (!posAusentePorUsuario.TryGetValue(idUsuario, out PosicionAusente pos))
            return false;
        if (!MapaRutas.EsCodigoMundo(pos.mapa) || MapaRutas.EsMapaBono(pos.mapa))
            return false;

        mapa = pos.mapa;
        mundo = pos.mundo;
        // Needs a point more than 1 unit from the origin, so zeroed bonus positions fail. Example:
        // recorded at 1000, read at 1100, gives 100 ≤ 120, so the result is true.
        mismaPosicion = pos.mundo.sqrMagnitude > 1f
                        && Time.realtimeSinceStartup - pos.realtime <= SegundosMismaPosicion;
        return true;
    }

    void OnDatosJugadorRecibidos(NetworkConnectionToClient conn, DatosJugadorMessage msg)
    {
        // Orphans are destroyed first, and their positions are recorded, so at most one ship per
        // user remains.
        DestruirHuerfanosDeUsuario(msg.idUsuario);

        if (conn.identity != null)
        {
            // Ya tiene barco spawneado: solo actualiza sus datos y reenvía el estado; no spawnear un segundo barco.
            JugadorDatos datosExistente = conn.identity.GetComponent<JugadorDatos>();
            if (datosExistente != null)
            {
                datosExistente.idUsuario = msg.idUsuario;
                datosExistente.elite = msg.elite;
                datosExistente.danioTotal = msg.danioTotal;
            }
            EventoJefeServidor.EnviarEstadoA(conn);
            TableroEventosRed.EnviarHistorialA(conn);
            return;
        }

        // Unlike OnServerAddPlayer, this spawn ignores the start positions and uses the prefab's
        // own transform.
        GameObject player = Instantiate(playerPrefab);
        if (player.GetComponent<JugadorHabilidades>() == null)
            player.AddComponent<JugadorHabilidades>();
        if (player.GetComponent<JugadorCubiertas>() == null)
            player.AddComponent<JugadorCubiertas>();
        JugadorDatos datos = player.GetComponent<JugadorDatos>();
        if (datos != null)
        {
            datos.idUsuario = msg.idUsuario;
            datos.elite = msg.elite;
            datos.danioTotal = msg.danioTotal;
        }
        NetworkServer.AddPlayerForConnection(conn, player);
        EventoJefeServidor.EnviarEstadoA(conn);
        TableroEventosRed.EnviarHistorialA(conn);
    }

    /// <summary>El servidor cierra conexiones antiguas del mismo usuario.</summary>
    public void RegistrarSesionUnica(int idUsuario, NetworkConnectionToClient nuevaConn)
    {
        if (idUsuario <= 0 || nuevaConn == null)
            return;

        // Every orphan of this user is removed before the session map is updated.
        DestruirHuerfanosDeUsuario(idUsuario);

        // A connection reused under a different user id loses its old entries, so it is listed
        // under one user at most.
        List<int> obsoletas = new List<int>();
        foreach (KeyValuePair<int, NetworkConnectionToClient> par in sesionesPorUsuario)
            if (par.Value == nuevaConn)
                obsoletas.Add(par.Key);
        foreach (int u in obsoletas)
            sesionesPorUsuario.Remove(u);

        if (sesionesPorUsuario.TryGetValue(idUsuario, out NetworkConnectionToClient anterior)
            && anterior != null && anterior != nuevaConn)
        {
            if (anterior.identity != null)
            {
                JugadorDatos da = anterior.identity.GetComponent<JugadorDatos>();
                if (da != null)
                {
                    // Flagged before Disconnect so that OnServerDisconnect takes the clean-logout
                    // branch for the old connection and destroys its ship rather than leaving it
                    // as an orphan.
                    da.LogoutLimpioAutorizado = true;
                    da.TargetSesionReemplazada(anterior, "Tu cuenta se abrió en otro dispositivo.");
                }
            }

            anterior.Disconnect();
        }

        sesionesPorUsuario[idUsuario] = nuevaConn;
    }

    /// <summary>Quita barcos sin conexión del mismo usuario (reconexión tras cierre brusco).</summary>
    static void DestruirHuerfanosDeUsuario(int idUsuario)
    {
        if (idUsuario <= 0 || !NetworkServer.active)
            return;

        // Unlike TryPosicionReconexion, there is no break here, so every orphan of the user is
        // destroyed. Bonus orphans also end their bonus instance, and each orphan's position is
        // saved before the object goes.
        foreach (JugadorDatos n in Object.FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None))
        {
            if (n == null || n.idUsuario != idUsuario)
                continue;
            if (n.connectionToClient != null)
                continue;

            string mapaN = n.mapaActual;
            if (MapaRutas.EsMapaBono(mapaN))
            {
                MapaBonoOleadas.Asegurar()?.ServidorJugadorSalio(n);
                MapaBonoInstancia.DestruirParaUsuario(idUsuario);
                mapaN = n.MapaRetornoPublicoDesdeBono();
                RecordarPosicionUsuario(idUsuario, mapaN, Vector3.zero, true);
            }
            else
                RecordarPosicionUsuario(idUsuario, mapaN, n.transform.position, false);
            // Logs the original map, not the return map computed for bonus orphans.
            Debug.Log($"[AntiCombatLog] Reemplazando barco huérfano de id={idUsuario} mapa={n.mapaActual}");
            NetworkServer.Destroy(n.gameObject);
        }
    }

    /// <summary>Quita barcos sin usuario asignado que no tienen conexión o que llevan demasiado tiempo sin identidad.</summary>
    System.Collections.IEnumerator LimpiezaBarcosFantasma()
    {
        // One WaitForSeconds is reused for every 4-second pass.
        WaitForSeconds espera = new WaitForSeconds(4f);
        while (NetworkServer.active)
        {
            yield return espera;
            foreach (JugadorDatos n in Object.FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None))
            {
                if (n == null || n.idUsuario > 0)
                    continue;

                bool sinConexion = n.connectionToClient == null;
                // Example: a connected ship with no id, spawned 25 s ago, is older than 20 s, so
                // it is disconnected and destroyed; one spawned 10 s ago is kept.
                bool antiguoSinIdentidad = n.SegundosDesdeSpawn > 20f;
                if (!sinConexion && !antiguoSinIdentidad)
                    continue;

                Debug.Log("[AntiCombatLog] Quitando barco fantasma sin identidad.");
                // The connection is closed before the object is destroyed, so a connected ghost
                // loses both its session and its ship.
                if (n.connectionToClient != null)
                    n.connectionToClient.Disconnect();
                NetworkServer.Destroy(n.gameObject);
            }
        }
    }
}
