/*
 * Holds a networked player's synced identity, map code, absence and logout flags and deck bonuses,
 * and keeps a static registry of every player instance for both the client and the server. On the
 * local client, IniciarJugadorLocal runs once: it sends the saved session data to the server by
 * command, starts a heartbeat POST every 8 s that reports the map and position and can force a
 * client update, and schedules visibility checks. The server places the ship on its map once that
 * map's parent exists, reloads deck states over HTTP into SyncVars, and disconnects clients that
 * stay idle past a fixed limit. Every 0.4 s the local player decides, for each other player,
 * whether it is shown, using the map code, bonus maps and the vision ring with hysteresis. Remote
 * players then fade in or hide in their own Update, using a cached list of child renderers and
 * canvases.
 */
using Mirror;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using UnityEngine.Networking; 
using System;

// =====================================================================
// 👤 JugadorDatos · Configuración del jugador en red
// =====================================================================
public partial class JugadorDatos : NetworkBehaviour
{
    /// <summary>
    /// Stays 0 until the server assigns it; IdentidadLista and the visibility check treat any value
    /// of 0 or below as not ready yet.
    /// </summary>
    [SyncVar] public int idUsuario;
    [SyncVar] public int elite;
    /// <summary>Nivel anunciado para tablero élite.</summary>
    private int _nivelAnunciadoTablero;

    /// <summary>
    /// Set on the server by ServidorColocarAlEntrarAlAgua; placeholder codes are treated as absent
    /// by MapaEfectivo and by the heartbeat.
    /// </summary>
    [SyncVar(hook = nameof(OnMapaActualCambiado))]
    public string mapaActual;

    /// <summary>Posición local fija durante un cambio de mapa (evita que NetworkTransform la sobrescriba antes de tiempo).</summary>
    Vector3 _posMapaLockLocal;
    float _posMapaLockHasta;
    Transform _posMapaLockPadre;
    /// <summary>Salida voluntaria (barra / tecla salir): el latido no marca ausente durante la cuenta atrás.</summary>
    [SyncVar] public bool LogoutLimpioAutorizado;
    /// <summary>
    /// In the code shown here, only ServidorMarcarAusentePorCierreForzado sets this to true; the
    /// hook refreshes the public name text.
    /// </summary>
    [SyncVar(hook = nameof(OnAusenteCambiado))]
    public bool ausentePorDesconexion;

    // VIP: solo al iniciar sesión el cliente envía su estado (CmdSetVip desde Start).
    [SyncVar(hook = nameof(OnVipCambiado))]
    public bool vipActivo;

    // Cubierta: mismo criterio que VIP — CmdSetCubiertaCaldero al iniciar / refrescar sesión.
    [SyncVar(hook = nameof(OnCubiertaCalderoCambiada))]
    public bool cubiertaCalderoActiva;

    /// <summary>
    /// The three percentages below are clamped to 0..50 by AplicarCubiertaHuesosDesdePhp and forced
    /// to 0 whenever the deck is inactive.
    /// </summary>
    [SyncVar(hook = nameof(OnCubiertaHuesosCambiada))]
    public bool cubiertaHuesosActiva;
    [SyncVar] public int cubiertaHuesosDanioPvpPct;
    [SyncVar] public int cubiertaHuesosDanioNpcPct;
    [SyncVar] public int cubiertaHuesosRedPvpPct;
    /// <summary>
    /// The hook passes the new packed value straight to JugadorCubiertas.AplicarPackDesdeRed and
    /// then refreshes the deck visuals.
    /// </summary>
    [SyncVar(hook = nameof(OnCubiertasPackCambiado))]
    public int cubiertasPackSync;

    /// <summary>
    /// Set in IniciarJugadorLocal; OnStopClient clears it only if it still points to this instance.
    /// </summary>
    public static JugadorDatos localJugador;
    /// <summary>
    /// One static list per process, so a host shares it between server and client; entries can
    /// become destroyed objects, which is why readers skip nulls.
    /// </summary>
    public static List<JugadorDatos> todosLosJugadores = new List<JugadorDatos>();

    /// <summary>Control único: el servidor ve spawns antes de que el SyncVar esté en el registro.</summary>
    public static void AsegurarListaServidor()
    {
        // Clients return at once; this list is only repaired while a server is running.
        if (!NetworkServer.active)
        {
            return;
        }

        // Walks backwards so RemoveAt does not skip the next entry; Unity's null check also
        // catches destroyed components.
        for (int i = todosLosJugadores.Count - 1; i >= 0; i--)
        {
            if (todosLosJugadores[i] == null)
            {
                todosLosJugadores.RemoveAt(i);
            }
        }

        // The connections pass runs on every call and adds each connection's player object if it
        // is missing.
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
        {
            if (conn?.identity == null)
            {
                continue;
            }

            if (conn.identity.TryGetComponent(out JugadorDatos j) && !todosLosJugadores.Contains(j))
            {
                todosLosJugadores.Add(j);
            }
        }

        // The full scan of spawned objects is throttled to once per unscaled second, and the timer
        // is static, so the throttle is shared by all instances.
        if (Time.unscaledTime < _proxEscaneoSpawned)
        {
            return;
        }

        _proxEscaneoSpawned = Time.unscaledTime + 1f;

        // This scan picks up player objects that are spawned but not reached through a connection
        // identity.
        foreach (NetworkIdentity identity in NetworkServer.spawned.Values)
        {
            if (identity == null || !identity.TryGetComponent(out JugadorDatos j))
            {
                continue;
            }

            if (!todosLosJugadores.Contains(j))
            {
                todosLosJugadores.Add(j);
            }
        }
    }

    /// <summary>
    /// Starts at 0, so the first call after startup always scans.
    /// </summary>
    static float _proxEscaneoSpawned;

    /// <summary>
    /// Unscaled seconds accumulated toward the next 0.4 s visibility pass.
    /// </summary>
    float _tVisibilidad;
    /// <summary>
    /// Guards IniciarJugadorLocal, which is called from both OnStartLocalPlayer and Start.
    /// </summary>
    bool _localIniciado;
    /// <summary>
    /// Written in Awake and again in OnStartServer; SegundosDesdeSpawn reports 0 while this is 0.01
    /// or below.
    /// </summary>
    float _spawnRealtime;
    float _proxCambioMapaServidor;
    /// <summary>
    /// When set, the heartbeat reports this map instead of a bonus map code.
    /// </summary>
    string _mapaAntesBono;
    Vector3 _posAntesBonoLocal;
    bool _posAntesBonoValida;
    int _verifPosMapaGen;
    /// <summary>Ancla de mapa temporal (load desde BD); ignora código stale.</summary>
    float _anclaMapaHasta;
    /// <summary>Generación de RpcActivarMapa más reciente emitida (servidor).</summary>
    int _mapaPosRpcGen;
    /// <summary>Última generación ejecutada en el cliente (evita RPCs viejos fuera de orden).</summary>
    int _mapaPosAplicadaGen;
    int _vistaMapaGen;
    /// <summary>
    /// SnapMapaActivo stays true while realtime is below this value, and SnapMapaActivoPara also
    /// requires _snapMapaCodigo to match.
    /// </summary>
    float _snapMapaHasta;
    string _snapMapaCodigo;
    int _afkCodigo;
    /// <summary>
    /// While a challenge is pending, TickAfkServidor never disconnects.
    /// </summary>
    bool _afkDesafio;
    float _afkHasta;
    /// <summary>
    /// Reference time for the idle limit in TickAfkServidor.
    /// </summary>
    float _afkUltimaActividadServidor;
    float _proxChequeoAfkServidor;
    /// <summary>
    /// _visCacheInit false forces the next RefrescarCacheVisibilidad to rebuild, whatever the timer
    /// says.
    /// </summary>
    bool _visCacheInit;
    bool _ultimoVisible;
    /// <summary>
    /// The visibility target set by SetVisible, and the previous state passed to the vision
    /// hysteresis.
    /// </summary>
    bool _wantVisibleFade;
    /// <summary>
    /// Fade level from 0 (hidden) to 1 (fully shown).
    /// </summary>
    float _fadeVis;
    float _proxRefreshVisCache;
    Renderer[] _rsCache;
    Canvas[] _csCache;

    /// <summary>Cliente: código vigente para spawn/posición (valor de red o el del mapa en el mundo).</summary>
    public string MapaEfectivo()
    {
        // Prefers the synced code unless it is empty or a placeholder, then the code of the map
        // the transform sits under, and finally the raw value with null turned into "". Example: a
        // placeholder mapaActual on a ship parented under a map gives that map's code.
        if (!string.IsNullOrEmpty(mapaActual) && !EsMapaPlaceholder(mapaActual)) return mapaActual;
        string enMundo = MapaRutas.CodigoDeEntidad(transform);
        if (!string.IsNullOrEmpty(enMundo)) return enMundo;
        return mapaActual ?? "";
    }

    /// <summary>
    /// Always false for anyone other than the local player.
    /// </summary>
    public bool SnapMapaActivo => isLocalPlayer && Time.realtimeSinceStartup < _snapMapaHasta;

    public bool SnapMapaActivoPara(string codigoMapa) =>
        SnapMapaActivo && !string.IsNullOrEmpty(_snapMapaCodigo) &&
        MapaRutas.MismoCodigo(_snapMapaCodigo, codigoMapa);

    public bool IdentidadLista => idUsuario > 0;
    /// <summary>
    /// Example: spawned at realtime 10 and read at 13.5 gives 3.5.
    /// </summary>
    public float SegundosDesdeSpawn =>
        _spawnRealtime > 0.01f ? Time.realtimeSinceStartup - _spawnRealtime : 0f;

    void Awake()
    {
        // Adds the companion components if they are missing, so later GetComponent calls in this
        // class and its coroutines find them.
        _spawnRealtime = Time.realtimeSinceStartup;
        if (GetComponent<JugadorHabilidades>() == null)
            gameObject.AddComponent<JugadorHabilidades>();
        if (GetComponent<JugadorCubiertas>() == null)
            gameObject.AddComponent<JugadorCubiertas>();
    }

    public override void OnStartClient()
    {
        // Non-local players are hidden at once and stay hidden until a visibility pass shows them;
        // the pass is then run from the local player's point of view.
        if (!todosLosJugadores.Contains(this)) todosLosJugadores.Add(this);
        AjustarNetworkTransformCombate();
        if (!isLocalPlayer)
            OcultarVisualYa();

        if (isLocalPlayer)
            VerificarVisibilidadDeJugadores();
        else if (localJugador != null)
            localJugador.VerificarVisibilidadDeJugadores();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        _spawnRealtime = Time.realtimeSinceStartup;
        // The idle clock starts now, and the first idle check comes 30 s later.
        _afkUltimaActividadServidor = Time.unscaledTime;
        _proxChequeoAfkServidor = Time.unscaledTime + 30f;
        AjustarNetworkTransformCombate();

        if (!todosLosJugadores.Contains(this)) todosLosJugadores.Add(this);
    }

    void AjustarNetworkTransformCombate()
    {
        // Enforces a minimum sync interval of 0.1 s, turns interpolation on and caps
        // bufferResetMultiplier at 2. Example: 0.05 becomes 0.1, while 0.2 stays 0.2.
        var nt = GetComponent<NetworkTransformUnreliable>();
        if (nt == null) return;
        if (nt.syncInterval < 0.1f) nt.syncInterval = 0.1f;
        nt.interpolatePosition = true;
        nt.interpolateRotation = true;
        if (nt.bufferResetMultiplier > 2f) nt.bufferResetMultiplier = 2f;
    }

    public override void OnStopServer()
    {
        todosLosJugadores.Remove(this);
        base.OnStopServer();
    }

    public override void OnStopClient()
    {
        // Repair effects are cleared for every player object; the position save and the
        // localJugador reset apply only to the local one.
        GetComponent<JugadorVida>()?.LimpiarFxReparacionCliente();
        if (isLocalPlayer)
        {
            // Al cerrar la sesión guardamos la posición para restaurarla al volver a entrar.
            // La salida por barra/tecla (ConexionAutomatica.SalidaVoluntaria == true) NO guarda
            // y borra el registro, así al volver entra al inicio del mapa.
            if (!ConexionAutomatica.SalidaVoluntaria) ConexionAutomatica.GuardarPosicionLocal();
            else GuardadoTemporal.LimpiarPosicionMar();
            if (localJugador == this) localJugador = null;
        }

        // Removal happens before the visibility pass, so the leaving player is no longer
        // considered.
        todosLosJugadores.Remove(this);
        if (isLocalPlayer)
            VerificarVisibilidadDeJugadores();
        else if (localJugador != null)
            localJugador.VerificarVisibilidadDeJugadores();
    }

    public override void OnStartLocalPlayer()
    {
        base.OnStartLocalPlayer();
        IniciarJugadorLocal();
        // The local player starts fully visible, with no fade-in.
        _wantVisibleFade = true;
        _fadeVis = 1f;
        _ultimoVisible = true;
    }

    void Start()
    {
        // This is a no-op if OnStartLocalPlayer already ran the setup; the parenting coroutine
        // runs for every instance.
        if (isLocalPlayer) IniciarJugadorLocal();
        StartCoroutine(EsperarYAsignarPadre());
    }

    /// <summary>
    /// Una sola vez por sesión: datos, habilidades y colocación en el mapa exacto
    /// donde el servidor dejó la posición de red.
    /// </summary>
    void IniciarJugadorLocal()
    {
        if (_localIniciado || !isLocalPlayer) return;
        _localIniciado = true;
        localJugador = this;
        ConexionAutomatica.MarcarJugadorLocal();
        AfkCaptchaUI.AsegurarEn(this);
        CargaMundoUI.Mostrar();
        CargaMundoUI.Progreso(5f, "Levantando anclas...");

        // A value of -1 means unknown; it is sent when neither the session nor temporary storage
        // has an elite max life.
        int vidaMaxIni = -1, vidaActIni = -1;
        if (SessionManager.instance != null && SessionManager.instance.vidaMaxElite > 0)
        {
            vidaMaxIni = SessionManager.instance.VidaMaxCombate;
            vidaActIni = SessionManager.instance.vidaActual;
        }
        else if (GuardadoTemporal.vidaMaxElite > 0)
        {
            vidaMaxIni = GuardadoTemporal.vidaMaxElite;
            vidaActIni = GuardadoTemporal.vidaActual;
        }
        // The level sent is at least 1.
        int nivelCliente = SessionManager.instance != null
            ? Mathf.Max(1, SessionManager.instance.nivelDesbloqueado)
            : Mathf.Max(1, GuardadoTemporal.nivelDesbloqueado);

        // The entry map is chosen from the in-memory map and the locally stored one, then written
        // back to both before it is sent.
        string mapaEntrada = MapaRutas.ElegirMapaEntrada(
            GuardadoTemporal.mapa,
            GuardadoTemporal.LeerMapaLocal(GuardadoTemporal.idUsuario));
        GuardadoTemporal.mapa = mapaEntrada;
        GuardadoTemporal.GuardarMapaLocal(GuardadoTemporal.idUsuario, mapaEntrada);
        // Commands go out in this order: base data first, then VIP and deck states, then
        // positioning at the end of this method.
        CmdAsignarDatos(
            GuardadoTemporal.idUsuario,
            GuardadoTemporal.elite,
            GuardadoTemporal.danioTotal,
            mapaEntrada,
            vidaActIni,
            vidaMaxIni,
            nivelCliente);

        if (SessionManager.instance != null)
        {
            // VIP and deck states are only sent when a SessionManager exists; VIP carries the
            // combat max life.
            CmdSetVip(SessionManager.instance.vipActivo, SessionManager.instance.VidaMaxCombate);
            CmdSetCubiertaCaldero(SessionManager.instance.cubiertaCalderoActiva);
            CmdSetCubiertaHuesos(SessionManager.instance.cubiertaHuesosActiva);
        }

        GetComponent<JugadorHabilidades>()?.IniciarCargaLocalConReintentos();
        GetComponent<JugadorCubiertas>()?.IniciarCargaLocalConReintentos();

        StartCoroutine(CorrutinaCargaBienvenida(mapaEntrada));
        StartCoroutine(LatidoPresencia());
        StartCoroutine(EsperarYVerificarVisibilidad());
        // Positioning uses the same entry map that was sent in CmdAsignarDatos.
        CmdPosicionarTodos(mapaEntrada);
    }

    void Update()
    {
        // On a host, the same object runs both the server idle check and the local-player logic.
        if (isServer)
        {
            TickAfkServidor();
        }

        if (isLocalPlayer)
        {
            _tVisibilidad += Time.unscaledDeltaTime;
            // The local player runs a pass every 0.4 unscaled seconds; remote players advance
            // their own fade every frame.
            if (_tVisibilidad >= 0.4f)
            {
                _tVisibilidad = 0f;
                VerificarVisibilidadDeJugadores();
            }
        }
        else
        {
            TickVisionFade();
        }
    }

    [Server]
    void TickAfkServidor()
    {
        // After the first check, checks run every 15 s.
        if (Time.unscaledTime < _proxChequeoAfkServidor)
        {
            return;
        }

        _proxChequeoAfkServidor = Time.unscaledTime + 15f;
        if (_afkDesafio)
        {
            return;
        }

        // The idle limit is 1350 s, which is 22.5 minutes. Example: with the last activity at
        // t=100, the first check at or after t=1450 disconnects.
        float limite = 1350f;
        if (Time.unscaledTime - _afkUltimaActividadServidor < limite)
        {
            return;
        }

        connectionToClient?.Disconnect();
    }

    /// <summary>
    /// One beat is sent at once, then one every 8 s for as long as this is the local player; the
    /// wait object is reused.
    /// </summary>
    System.Collections.IEnumerator LatidoPresencia()
    {
        yield return EnviarLatido();
        WaitForSeconds espera = new WaitForSeconds(8f);
        while (isLocalPlayer)
        {
            yield return espera;
            yield return EnviarLatido();
        }
    }

    IEnumerator EnviarLatido()
    {
        // No beat is sent unless this is the local player with a positive user id.
        if (!isLocalPlayer) yield break;
        int id = GuardadoTemporal.idUsuario;
        if (id <= 0) yield break;

        // The viewed map comes from MapaEfectivo and falls back to the saved map if it is empty or
        // a placeholder.
        string codMapaRed = MapaEfectivo();
        if (string.IsNullOrEmpty(codMapaRed) || EsMapaPlaceholder(codMapaRed))
            codMapaRed = GuardadoTemporal.mapa;

        // The reported map uses the raw synced value, not MapaEfectivo.
        string codMapaMina = mapaActual;
        if (string.IsNullOrEmpty(codMapaMina) || EsMapaPlaceholder(codMapaMina))
            codMapaMina = GuardadoTemporal.mapa;

        // Mapas bono son efímeros: el latido sigue reportando la presencia del
        // jugador, pero NO ensucia su mapa con un 'bono_*'; reporta su último
        // mapa mundo conocido en su lugar.
        if (MapaRutas.EsMapaBono(codMapaMina))
        {
            // Fallback chain: the map before the bonus, then the stored local map, then "Mapa_1_1"
            // if that is still empty or a bonus map.
            codMapaMina = !string.IsNullOrEmpty(_mapaAntesBono)
                ? _mapaAntesBono
                : GuardadoTemporal.LeerMapaLocal(id);
            if (MapaRutas.EsMapaBono(codMapaMina) || string.IsNullOrEmpty(codMapaMina))
                codMapaMina = "Mapa_1_1";
        }
        // The result is passed through ElegirMapaEntrada again, together with the stored local
        // map.
        codMapaMina = MapaRutas.ElegirMapaEntrada(
            codMapaMina,
            GuardadoTemporal.LeerMapaLocal(id));

        WWWForm form = new WWWForm();
        form.AddField("id_usuario", id);
        form.AddField("version", Application.version ?? "");
        if (!string.IsNullOrEmpty(codMapaRed) && !EsMapaPlaceholder(codMapaRed))
            form.AddField("mapa_vista", codMapaRed);
        // "mapa" is only sent for a world code that is neither a placeholder nor a bonus map, and
        // the same code is stored locally.
        if (MapaRutas.EsCodigoMundo(codMapaMina) && !EsMapaPlaceholder(codMapaMina) &&
            !MapaRutas.EsMapaBono(codMapaMina))
        {
            form.AddField("mapa", codMapaMina);
            GuardadoTemporal.GuardarMapaLocal(id, codMapaMina);
        }

        // The position is local to the map parent. Invariant culture keeps a dot as the decimal
        // separator; example: 12.34567 is sent as "12.346".
        Vector3 p = transform.localPosition;
        form.AddField("pos_x", p.x.ToString("0.###", CultureInfo.InvariantCulture));
        form.AddField("pos_y", p.y.ToString("0.###", CultureInfo.InvariantCulture));

        using UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("latido.php"), form);
        PirateRealmsApi.Preparar(www);
        www.timeout = 12;
        yield return www.SendWebRequest();

        // A failed request is ignored; the next beat 8 s later tries again.
        if (www.result == UnityWebRequest.Result.Success)
        {
            try
            {
                var j = SimpleJSON.JSON.Parse(www.downloadHandler.text);
                // An update is forced only when "actualizacion" is true; missing fields become "",
                // and the message has a default.
                if (j != null && j["actualizacion"] != null && j["actualizacion"].AsBool)
                {
                    string ver = j["version_minima"] != null ? j["version_minima"].Value : "";
                    string url = j["url_pagina"] != null ? j["url_pagina"].Value : "";
                    string urlWin = j["url_windows"] != null ? j["url_windows"].Value : "";
                    string urlAnd = j["url_android"] != null ? j["url_android"].Value : "";
                    string urlIos = j["url_ios"] != null ? j["url_ios"].Value : "";
                    string msg = j["mensaje"] != null ? j["mensaje"].Value
                        : "Debes actualizar el juego.";
                    ActualizacionCliente.Forzar(msg, ver, url, urlWin, urlAnd, urlIos);
                    // Disconnects when connected, otherwise stops the client through the network
                    // manager.
                    if (NetworkClient.isConnected) NetworkClient.Disconnect();
                    else if (NetworkManager.singleton != null) NetworkManager.singleton.StopClient();
                }
            }
            catch { }
        }
    }

    IEnumerator EsperarYAsignarPadre()
    {
        // Maps are loaded before the synced code is read; an empty or placeholder code skips
        // parenting.
        yield return MapasDesdeAdmin.AsegurarMapas();

        // This local copy shadows the field, so the code is read once, after the maps are loaded.
        string mapaActual = this.mapaActual;
        if (string.IsNullOrEmpty(mapaActual) || EsMapaPlaceholder(mapaActual))
            yield break;

        yield return MapasDesdeAdmin.AsignarPadreCuandoExista(transform, mapaActual, "Jugador");

        // Once parented, this object may now share the local player's map, so visibility is
        // checked again.
        if (localJugador != null)
            localJugador.VerificarVisibilidadDeJugadores();
    }

    static bool EsMapaPlaceholder(string codigo) => MapaRutas.EsPlaceholder(codigo);

    IEnumerator EsperarYVerificarVisibilidad()
    {
        // One extra pass half a second after setup.
        yield return new WaitForSeconds(0.5f);
        if (isLocalPlayer) VerificarVisibilidadDeJugadores();
    }

    // --- COMANDOS Y RPCS ---
    /// <summary>
    /// Servidor: fija el código de mapa, espera a que exista su padre en el mundo
    /// y coloca el barco en el agua (o en la posición dada si se mantiene).
    /// </summary>
    IEnumerator ServidorColocarAlEntrarAlAgua(string mapa, bool mantenerPos, Vector3 posMundo)
    {
        yield return MapasDesdeAdmin.AsegurarMapas();
        // Placeholder and bonus codes are replaced by "Mapa_1_1" before the code is synced.
        if (EsMapaPlaceholder(mapa) || MapaRutas.EsMapaBono(mapa))
            mapa = "Mapa_1_1";

        // The code is synced before the parent is found, so clients get it even if placement fails
        // below.
        mapaActual = mapa;

        Transform padre = MapasDesdeAdmin.Buscar(mapa);
        float tAgua = 0f;
        // Polls every frame for up to 8 unscaled seconds; on failure it reloads the maps and polls
        // up to 8 s more.
        while (padre == null && tAgua < 8f)
        {
            yield return null;
            tAgua += Time.unscaledDeltaTime;
            padre = MapasDesdeAdmin.Buscar(mapa);
        }
        if (padre == null)
        {
            yield return MapasDesdeAdmin.AsegurarMapas();
            tAgua = 0f;
            while (padre == null && tAgua < 8f)
            {
                yield return null;
                tAgua += Time.unscaledDeltaTime;
                padre = MapasDesdeAdmin.Buscar(mapa);
            }
        }

        if (padre == null)
        {
            // On giving up, the ship stays where it is and no RPC is sent.
            Debug.LogWarning("ServidorColocarAlEntrarAlAgua: no está " + mapa + ", el barco no se mueve a 1/1.");
            yield break;
        }

        // Keeps the given world position under the new parent; otherwise the ship is placed in the
        // map's water.
        if (mantenerPos)
        {
            transform.SetParent(padre);
            transform.position = posMundo;
        }
        else
        {
            SpawnZonaMapa.ColocarEnAgua(transform, padre, mapa);
        }

        // The RPC carries the position local to the parent, read after placement.
        RpcActivarMapa(mapa, transform.localPosition);
    }

    public void ServidorRecargarCubiertaCalderoDesdePhp()
    {
        // Runs only on an active server for an assigned user id.
        if (!NetworkServer.active) return;
        if (idUsuario <= 0) return;
        StartCoroutine(CoRecargarCubiertaCaldero(idUsuario));
    }

    IEnumerator CoRecargarCubiertaCaldero(int id)
    {
        string url = PirateRealmsApi.Url($"obtener_cubierta_caldero.php?id_usuario={id}");
        using UnityWebRequest www = UnityWebRequest.Get(url);
        PirateRealmsApi.Preparar(www);
        yield return www.SendWebRequest();

        // On failure or unparsable text, the SyncVar keeps its current value.
        if (www.result != UnityWebRequest.Result.Success)
            yield break;

        SimpleJSON.JSONNode json = null;
        try { json = SimpleJSON.JSON.Parse(www.downloadHandler.text); } catch { }
        if (json == null)
            yield break;

        // A missing "activo" field counts as false.
        cubiertaCalderoActiva = json["activo"] != null && json["activo"].AsBool;
    }

    public void ServidorRecargarCubiertaHuesosDesdePhp()
    {
        if (!NetworkServer.active) return;
        if (idUsuario <= 0) return;
        StartCoroutine(CoRecargarCubiertaHuesos(idUsuario));
    }

IEnumerator CoRecargarCubiertaHuesos(int id)
    {
        string url = PirateRealmsApi.Url($"obtener_cubierta_huesos.php?id_usuario={id}");
        using UnityWebRequest www = UnityWebRequest.Get(url);
        PirateRealmsApi.Preparar(www);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
            yield break;

        SimpleJSON.JSONNode json = null;
        try { json = SimpleJSON.JSON.Parse(www.downloadHandler.text); } catch { }
        if (json == null)
            yield break;

        AplicarCubiertaHuesosDesdePhp(json);
    }

    /// <summary>Servidor: aplica el saco de huesos según la respuesta recibida.</summary>
    public void AplicarCubiertaHuesosDesdePhp(SimpleJSON.JSONNode j)
    {
        if (j == null) return;
        // Example: activo true with danio_pvp_pct 80 gives 50; activo false gives 0 for all three
        // values, even when the fields are present.
        bool activo = j["activo"] != null && j["activo"].AsBool;
        cubiertaHuesosActiva       = activo;
        cubiertaHuesosDanioPvpPct  = activo && j["danio_pvp_pct"] != null ? Mathf.Clamp(j["danio_pvp_pct"].AsInt, 0, 50) : 0;
        cubiertaHuesosDanioNpcPct  = activo && j["danio_npc_pct"] != null ? Mathf.Clamp(j["danio_npc_pct"].AsInt, 0, 50) : 0;
        cubiertaHuesosRedPvpPct    = activo && j["red_pvp_pct"]   != null ? Mathf.Clamp(j["red_pvp_pct"].AsInt,   0, 50) : 0;
    }

    /// <summary>
    /// These hooks ignore their values and only refresh the deck visuals on the name prefab.
    /// </summary>
    void OnVipCambiado(bool a, bool __)
    {
        GetComponent<MostrarNombreEnPrefab>()?.RefrescarCubiertasVisual();
    }

    void OnCubiertaCalderoCambiada(bool a, bool __)
    {
        GetComponent<MostrarNombreEnPrefab>()?.RefrescarCubiertasVisual();
    }

    void OnCubiertaHuesosCambiada(bool a, bool __)
    {
        GetComponent<MostrarNombreEnPrefab>()?.RefrescarCubiertasVisual();
    }

    void OnCubiertasPackCambiado(int a, int pack)
    {
        var hc = GetComponent<JugadorCubiertas>();
        if (hc != null) hc.AplicarPackDesdeRed(pack);
        GetComponent<MostrarNombreEnPrefab>()?.RefrescarCubiertasVisual();
    }

    /// <summary>
    /// Runs on the server only: marks the player absent, clears the clean-logout flag, records the
    /// map in the database with "salir", turns off click input, clears the combat target and stops
    /// repair.
    /// </summary>
    [Server]
    public void ServidorMarcarAusentePorCierreForzado()
    {
        // PC cerrada sin CmdSolicitarLogoutLimpio: ausente por desconexión;
        // mantiene mapaActual (último mapa conocido).
        ausentePorDesconexion = true;
        LogoutLimpioAutorizado = false;
        ActualizarMapaEnBD(mapaActual, "salir");
        var click = GetComponent<ClickHandler>();
        if (click != null)
            click.enabled = false;
        var combate = GetComponent<JugadorCombate>();
        if (combate != null)
            combate.EstablecerObjetivo(null);
        var vida = GetComponent<JugadorVida>();
        vida?.ServidorDetenerReparacion();
    }

    void OnAusenteCambiado(bool _, bool ausente)
    {
        var n = GetComponent<MostrarNombreEnPrefab>();
        if (n != null) n.RefrescarTextoPublico();
    }
    public bool QuiereVerseEnVision => _wantVisibleFade;

    public void VerificarVisibilidadDeJugadores()
    {
        // Only the local player decides who is shown; the results are written onto the other
        // instances.
        if (!isLocalPlayer) return;

        // Los bonos solo ven a quien está dentro.
        string miMapa = MapaEfectivo();
        bool miMapaBono = MapaRutas.EsMapaBono(miMapa);

        foreach (JugadorDatos jugador in todosLosJugadores)
        {
            // Null entries are destroyed players still in the static list.
            if (jugador == null || jugador == this) continue; // Saltar a uno mismo explícitamente

            string mapaOtro = jugador.MapaEfectivo();

            // Si estoy en bono: no veo a nadie de afuera. Si el otro está en bono: no lo veo desde afuera.
            if (miMapaBono || MapaRutas.EsMapaBono(mapaOtro))
            {
                // Bonus maps hide everyone outside them; hiding is always immediate.
                jugador.SetVisible(false, true);
                continue;
            }

            // Puede llegar mapaActual antes que idUsuario.
            // En ese estado no mostramos jugadores todavía.
            if (jugador.idUsuario <= 0)
            {
                // mapaActual can arrive before idUsuario, so players without an id stay hidden.
                jugador.SetVisible(false, true);
                continue;
            }
            if (string.IsNullOrEmpty(mapaOtro) || string.IsNullOrEmpty(miMapa))
            {
                jugador.SetVisible(false, true);
                continue;
            }

            // No usar "Contains" entre mapas: dentro_01 no debe opinar sobre
            // dentro_10, ni viceversa.
            if (!MapaRutas.MismoCodigo(mapaOtro, miMapa))
            {
                // Map codes must match exactly through MismoCodigo.
                jugador.SetVisible(false, true);
                continue;
            }

            // Histéresis del anillo de visión: encender en _ON, no apagar salvo _OFF.
            bool inVision = NieblaVision.EstaEnVisionConHisteresis(jugador.transform.position, jugador._wantVisibleFade);
            jugador.SetVisible(inVision, !inVision);
        }
    }

    // Oculta/Muestra a este jugador.
    public void SetVisible(bool visible, bool inmediato = false)
    {
        // Un jugador hundido en combate no se muestra.
        var vida = GetComponent<JugadorVida>();
        // A sunk player is forced hidden, whatever the caller asked for.
        if (vida != null && vida.EstaHundido) visible = false;
        _wantVisibleFade = visible;
        if (visible)
            GetComponent<JugadorDiseño>()?.IntentarCargarSiVisible(); // GLB solo si está a la vista
        // The cache is rebuilt when the change is immediate or the cache was never built;
        // otherwise it follows the 1.5 s timer.
        RefrescarCacheVisibilidad(inmediato || !_visCacheInit);

        if (inmediato && !visible)
        {
            OcultarVisualYa();
            return;
        }
        if (inmediato && visible)
        {
            // Immediate show: the fade goes to 1, the design is restored, the cache is rebuilt
            // after those calls, and full alpha is applied.
            _fadeVis = 1f;
            var jdImg = GetComponent<JugadorDiseño>();
            bool ocultarCasco = jdImg != null && jdImg.OcultarSpriteCasco;
            if (jdImg != null && !jdImg.UsandoModelo3D) jdImg.IntentarCargarSiVisible();
            jdImg?.RestaurarTrasReaparecer();
            RefrescarCacheVisibilidad(true);
            // The hull flag is read again after the design calls.
            VisionDifuminado.Aplicar(_rsCache, _csCache, 1f, ocultarCasco || jdImg != null && jdImg.OcultarSpriteCasco, EsSpriteCascoJugador);
            GetComponent<MostrarNombreEnPrefab>()?.SetNameplateVisible(true);
            _ultimoVisible = true;
        }
    }

    /// <summary>
    /// Caché de Renderers y Canvas hijos; se refresca como mucho cada 1.5 s
    /// salvo que se fuerce.
    /// </summary>
    private void RefrescarCacheVisibilidad(bool forzar = false)
    {
        // Rebuilds at most every 1.5 s, unless forced or not yet initialized.
        if (!forzar && _visCacheInit && Time.unscaledTime < _proxRefreshVisCache)
            return;
        _proxRefreshVisCache = Time.unscaledTime + 1.5f;
        _rsCache = GetComponentsInChildren<Renderer>(true);
        _csCache = GetComponentsInChildren<Canvas>(true);
        _visCacheInit = true;
    }

    /// <summary>
    /// Switches off the cached renderers and canvases without rebuilding the cache, which is cheap
    /// enough to do every frame.
    /// </summary>
    private void ApagarRenderersRapido()
    {
        if (_rsCache != null)
            for (int i = 0; i < _rsCache.Length; i++)
                if (_rsCache[i] != null) _rsCache[i].enabled = false;
        if (_csCache != null)
            for (int i = 0; i < _csCache.Length; i++)
                if (_csCache[i] != null) _csCache[i].enabled = false;
        GetComponent<JugadorDiseño>()?.SetModeloGlbActivo(false);
    }

    private void OcultarVisualYa()
    {
        // Full hide: rebuilds the cache, applies alpha 0, disables every cached renderer and
        // canvas, and hides the nameplate, ring, selection frame and GLB model.
        _fadeVis = 0f;
        _wantVisibleFade = false;
        RefrescarCacheVisibilidad(true);
        var jdImg = GetComponent<JugadorDiseño>();
        bool ocultarCasco = jdImg != null && jdImg.OcultarSpriteCasco;
        VisionDifuminado.Aplicar(_rsCache, _csCache, 0f, ocultarCasco, EsSpriteCascoJugador);
        if (_rsCache != null)
            foreach (var r in _rsCache)
                if (r != null) r.enabled = false;
        if (_csCache != null)
            foreach (var c in _csCache)
                if (c != null) c.enabled = false;
        GetComponent<MostrarNombreEnPrefab>()?.SetNameplateVisible(false);
        GetComponent<AnilloMiBarco>()?.SetVisible(false);
        var ss = GetComponent<JugadorSeleccionable>();
        if (ss != null && ss.marcoSeleccion != null) ss.marcoSeleccion.SetActive(false);
        jdImg?.SetModeloGlbActivo(false);
        _ultimoVisible = false;
    }

    private void TickVisionFade()
    {
        // While hidden, a full hide (which also rebuilds the cache) runs each time the 1.5 s timer
        // expires, and a fast disable runs on other frames, so renderers enabled in between are
        // switched off again.
        if (!_wantVisibleFade)
        {
            if (Time.unscaledTime >= _proxRefreshVisCache)
            {
                OcultarVisualYa();
                return;
            }
            // Dentro del intervalo: solo se apagan los renderers cacheados.
            ApagarRenderersRapido();
            return;
        }
        float prev = _fadeVis;
        // Moves the fade toward the target over VisionDifuminado.Duracion.
        _fadeVis = VisionDifuminado.Avanzar(_fadeVis, _wantVisibleFade, Time.unscaledDeltaTime, VisionDifuminado.Duracion);
        // Returns early once the fade has settled at full visibility.
        if (Mathf.Abs(prev - _fadeVis) < 0.0005f && prev >= 0.999f) return;

        RefrescarCacheVisibilidad();

        var jd = GetComponent<JugadorDiseño>();
        bool hideCasco = jd != null && jd.OcultarSpriteCasco;
        bool wasVisible = _ultimoVisible;

        VisionDifuminado.Aplicar(_rsCache, _csCache, _fadeVis, hideCasco, EsSpriteCascoJugador);

        // The nameplate shows above a fade of 0.2; below that, the ring is also hidden.
        bool verNombre = _fadeVis > 0.2f;
        GetComponent<MostrarNombreEnPrefab>()?.SetNameplateVisible(verNombre);
        if (!verNombre)
            GetComponent<AnilloMiBarco>()?.SetVisible(false);

        // Crossing 0.5 upward triggers the model load or restore once; _ultimoVisible records the
        // crossing.
        bool nowFullyVisible = _fadeVis > 0.5f;
        if (nowFullyVisible && !wasVisible)
        {
            if (jd != null && !jd.UsandoModelo3D)
            {
                jd.IntentarCargarSiVisible();
                if (!jd.UsandoModelo3D) jd.RestaurarTrasReaparecer();
            }
            else jd?.RestaurarTrasReaparecer();
        }
        _ultimoVisible = nowFullyVisible;
    }

    /// <summary>Marca la caché de visibilidad como sucia para que se
    /// refresque en el próximo uso.</summary>
    public void MarcarCacheVisibilidadSucio()
    {
        // Forces a rebuild on the next RefrescarCacheVisibilidad call.
        _visCacheInit = false;
        _proxRefreshVisCache = 0f;
    }

    /// <summary>Indica si un SpriteRenderer es parte del casco del jugador:
    /// falso si él o algún padre es un overlay (barras, marcos, textos, efectos).</summary>
    private static bool EsSpriteCascoJugador(SpriteRenderer sr)
    {
        if (sr == null) return false;
        Transform t = sr.transform;
        // Walks from the sprite up to the root; a name containing any listed substring marks an
        // overlay, which returns false.
        while (t != null)
        {
            string n = t.name;
            // Excluir overlays que no son parte del casco.
            if (n.Contains("Canvas") || n.Contains("Barra") || n.Contains("Marco")
                || n.Contains("Circle") || n.Contains("Insignia") || n.Contains("Anillo")
                || n.Contains("Texto") || n.Contains("Rango")
                || n.Contains("BrilloVelocidad") || n.Contains("LootDestello") || n.Contains("LootHumo")
                || n.Contains("DestelloVelocidad") || n.Contains("EstelaVelocidad")
                || n.Contains("FuegoDanio") || n.Contains("DestelloReparacion")
                || n.Contains("CubiertasSlots"))
                return false;
            t = t.parent;
        }
        return true; // no es overlay → es un sprite del casco del jugador
    }
}
