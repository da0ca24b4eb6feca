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
    [SyncVar] public int idUsuario;
    [SyncVar] public int elite;
    /// <summary>Nivel anunciado para tablero élite.</summary>
    private int _nivelAnunciadoTablero;

    [SyncVar(hook = nameof(OnMapaActualCambiado))]
    public string mapaActual;

    /// <summary>Posición local fija durante un cambio de mapa (evita que NetworkTransform la sobrescriba antes de tiempo).</summary>
    Vector3 _posMapaLockLocal;
    float _posMapaLockHasta;
    Transform _posMapaLockPadre;
    /// <summary>Salida voluntaria (barra / tecla salir): el latido no marca ausente durante la cuenta atrás.</summary>
    [SyncVar] public bool LogoutLimpioAutorizado;
    [SyncVar(hook = nameof(OnAusenteCambiado))]
    public bool ausentePorDesconexion;

    // VIP: solo al iniciar sesión el cliente envía su estado (CmdSetVip desde Start).
    [SyncVar(hook = nameof(OnVipCambiado))]
    public bool vipActivo;

    // Cubierta: mismo criterio que VIP — CmdSetCubiertaCaldero al iniciar / refrescar sesión.
    [SyncVar(hook = nameof(OnCubiertaCalderoCambiada))]
    public bool cubiertaCalderoActiva;

    [SyncVar(hook = nameof(OnCubiertaHuesosCambiada))]
    public bool cubiertaHuesosActiva;
    [SyncVar] public int cubiertaHuesosDanioPvpPct;
    [SyncVar] public int cubiertaHuesosDanioNpcPct;
    [SyncVar] public int cubiertaHuesosRedPvpPct;
    [SyncVar(hook = nameof(OnCubiertasPackCambiado))]
    public int cubiertasPackSync;

    public static JugadorDatos localJugador;
    public static List<JugadorDatos> todosLosJugadores = new List<JugadorDatos>();

    /// <summary>Control único: el servidor ve spawns antes de que el SyncVar esté en el registro.</summary>
    public static void AsegurarListaServidor()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        for (int i = todosLosJugadores.Count - 1; i >= 0; i--)
        {
            if (todosLosJugadores[i] == null)
            {
                todosLosJugadores.RemoveAt(i);
            }
        }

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

        if (Time.unscaledTime < _proxEscaneoSpawned)
        {
            return;
        }

        _proxEscaneoSpawned = Time.unscaledTime + 1f;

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

    static float _proxEscaneoSpawned;

    float _tVisibilidad;
    bool _localIniciado;
    float _spawnRealtime;
    float _proxCambioMapaServidor;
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
    float _snapMapaHasta;
    string _snapMapaCodigo;
    int _afkCodigo;
    bool _afkDesafio;
    float _afkHasta;
    float _afkUltimaActividadServidor;
    float _proxChequeoAfkServidor;
    bool _visCacheInit;
    bool _ultimoVisible;
    bool _wantVisibleFade;
    float _fadeVis;
    float _proxRefreshVisCache;
    Renderer[] _rsCache;
    Canvas[] _csCache;

    /// <summary>Cliente: código vigente para spawn/posición (valor de red o el del mapa en el mundo).</summary>
    public string MapaEfectivo()
    {
        if (!string.IsNullOrEmpty(mapaActual) && !EsMapaPlaceholder(mapaActual)) return mapaActual;
        string enMundo = MapaRutas.CodigoDeEntidad(transform);
        if (!string.IsNullOrEmpty(enMundo)) return enMundo;
        return mapaActual ?? "";
    }

    public bool SnapMapaActivo => isLocalPlayer && Time.realtimeSinceStartup < _snapMapaHasta;

    public bool SnapMapaActivoPara(string codigoMapa) =>
        SnapMapaActivo && !string.IsNullOrEmpty(_snapMapaCodigo) &&
        MapaRutas.MismoCodigo(_snapMapaCodigo, codigoMapa);

    public bool IdentidadLista => idUsuario > 0;
    public float SegundosDesdeSpawn =>
        _spawnRealtime > 0.01f ? Time.realtimeSinceStartup - _spawnRealtime : 0f;

    void Awake()
    {
        _spawnRealtime = Time.realtimeSinceStartup;
        if (GetComponent<JugadorHabilidades>() == null)
            gameObject.AddComponent<JugadorHabilidades>();
        if (GetComponent<JugadorCubiertas>() == null)
            gameObject.AddComponent<JugadorCubiertas>();
    }

    public override void OnStartClient()
    {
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
        _afkUltimaActividadServidor = Time.unscaledTime;
        _proxChequeoAfkServidor = Time.unscaledTime + 30f;
        AjustarNetworkTransformCombate();

        if (!todosLosJugadores.Contains(this)) todosLosJugadores.Add(this);
    }

    void AjustarNetworkTransformCombate()
    {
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
        _wantVisibleFade = true;
        _fadeVis = 1f;
        _ultimoVisible = true;
    }

    void Start()
    {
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
        int nivelCliente = SessionManager.instance != null
            ? Mathf.Max(1, SessionManager.instance.nivelDesbloqueado)
            : Mathf.Max(1, GuardadoTemporal.nivelDesbloqueado);

        string mapaEntrada = MapaRutas.ElegirMapaEntrada(
            GuardadoTemporal.mapa,
            GuardadoTemporal.LeerMapaLocal(GuardadoTemporal.idUsuario));
        GuardadoTemporal.mapa = mapaEntrada;
        GuardadoTemporal.GuardarMapaLocal(GuardadoTemporal.idUsuario, mapaEntrada);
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
            CmdSetVip(SessionManager.instance.vipActivo, SessionManager.instance.VidaMaxCombate);
            CmdSetCubiertaCaldero(SessionManager.instance.cubiertaCalderoActiva);
            CmdSetCubiertaHuesos(SessionManager.instance.cubiertaHuesosActiva);
        }

        GetComponent<JugadorHabilidades>()?.IniciarCargaLocalConReintentos();
        GetComponent<JugadorCubiertas>()?.IniciarCargaLocalConReintentos();

        StartCoroutine(ColocarLocalAlEntrar(mapaEntrada));
        StartCoroutine(LatidoPresencia());
        StartCoroutine(EsperarYVerificarVisibilidad());
        CmdPosicionarTodos(mapaEntrada);
    }

    void Update()
    {
        if (isServer)
        {
            TickAfkServidor();
        }

        if (isLocalPlayer)
        {
            _tVisibilidad += Time.unscaledDeltaTime;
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
        if (Time.unscaledTime < _proxChequeoAfkServidor)
        {
            return;
        }

        _proxChequeoAfkServidor = Time.unscaledTime + 15f;
        if (_afkDesafio)
        {
            return;
        }

        float limite = 1350f;
        if (Time.unscaledTime - _afkUltimaActividadServidor < limite)
        {
            return;
        }

        connectionToClient?.Disconnect();
    }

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
        if (!isLocalPlayer) yield break;
        int id = GuardadoTemporal.idUsuario;
        if (id <= 0) yield break;

        string codMapaRed = MapaEfectivo();
        if (string.IsNullOrEmpty(codMapaRed) || EsMapaPlaceholder(codMapaRed))
            codMapaRed = GuardadoTemporal.mapa;

        string codMapaMina = mapaActual;
        if (string.IsNullOrEmpty(codMapaMina) || EsMapaPlaceholder(codMapaMina))
            codMapaMina = GuardadoTemporal.mapa;

        // Mapas bono son efímeros: el latido sigue reportando la presencia del
        // jugador, pero NO ensucia su mapa con un 'bono_*'; reporta su último
        // mapa mundo conocido en su lugar.
        if (MapaRutas.EsMapaBono(codMapaMina))
        {
            codMapaMina = !string.IsNullOrEmpty(_mapaAntesBono)
                ? _mapaAntesBono
                : GuardadoTemporal.LeerMapaLocal(id);
            if (MapaRutas.EsMapaBono(codMapaMina) || string.IsNullOrEmpty(codMapaMina))
                codMapaMina = "Mapa_1_1";
        }
        codMapaMina = MapaRutas.ElegirMapaEntrada(
            codMapaMina,
            GuardadoTemporal.LeerMapaLocal(id));

        WWWForm form = new WWWForm();
        form.AddField("id_usuario", id);
        form.AddField("version", Application.version ?? "");
        if (!string.IsNullOrEmpty(codMapaRed) && !EsMapaPlaceholder(codMapaRed))
            form.AddField("mapa_vista", codMapaRed);
        if (MapaRutas.EsCodigoMundo(codMapaMina) && !EsMapaPlaceholder(codMapaMina) &&
            !MapaRutas.EsMapaBono(codMapaMina))
        {
            form.AddField("mapa", codMapaMina);
            GuardadoTemporal.GuardarMapaLocal(id, codMapaMina);
        }

        Vector3 p = transform.localPosition;
        form.AddField("pos_x", p.x.ToString("0.###", CultureInfo.InvariantCulture));
        form.AddField("pos_y", p.y.ToString("0.###", CultureInfo.InvariantCulture));

        using UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("latido.php"), form);
        PirateRealmsApi.Preparar(www);
        www.timeout = 12;
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            try
            {
                var j = SimpleJSON.JSON.Parse(www.downloadHandler.text);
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
                    if (NetworkClient.isConnected) NetworkClient.Disconnect();
                    else if (NetworkManager.singleton != null) NetworkManager.singleton.StopClient();
                }
            }
            catch { }
        }
    }

    IEnumerator EsperarYAsignarPadre()
    {
        yield return MapasDesdeAdmin.AsegurarMapas();

        string mapaActual = this.mapaActual;
        if (string.IsNullOrEmpty(mapaActual) || EsMapaPlaceholder(mapaActual))
            yield break;

        yield return MapasDesdeAdmin.AsignarPadreCuandoExista(transform, mapaActual, "Jugador");

        if (localJugador != null)
            localJugador.VerificarVisibilidadDeJugadores();
    }

    static bool EsMapaPlaceholder(string codigo) => MapaRutas.EsPlaceholder(codigo);

    IEnumerator EsperarYVerificarVisibilidad()
    {
        yield return new WaitForSeconds(0.5f);
        if (isLocalPlayer) VerificarVisibilidadDeJugadores();
    }

    // --- COMANDOS Y RPCS ---
    [Command]
    public void CmdAsignarDatos(int id, int elite, int danio, string mapa,
        int vidaActualCliente, int vidaMaxEliteCliente, int nivelDesbloq)
    {
        StartCoroutine(ServidorColocarAlEntrarAlAgua(mapa, false, Vector3.zero));
    }

    /// <summary>
    /// Servidor: fija el código de mapa, espera a que exista su padre en el mundo
    /// y coloca el barco en el agua (o en la posición dada si se mantiene).
    /// </summary>
    IEnumerator ServidorColocarAlEntrarAlAgua(string mapa, bool mantenerPos, Vector3 posMundo)
    {
        yield return MapasDesdeAdmin.AsegurarMapas();
        if (EsMapaPlaceholder(mapa) || MapaRutas.EsMapaBono(mapa))
            mapa = "Mapa_1_1";

        mapaActual = mapa;

        Transform padre = MapasDesdeAdmin.Buscar(mapa);
        float tAgua = 0f;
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
            Debug.LogWarning("ServidorColocarAlEntrarAlAgua: no está " + mapa + ", el barco no se mueve a 1/1.");
            yield break;
        }

        if (mantenerPos)
        {
            transform.SetParent(padre);
            transform.position = posMundo;
        }
        else
        {
            SpawnZonaMapa.ColocarEnAgua(transform, padre, mapa);
        }

        RpcActivarMapa(mapa, transform.localPosition);
    }

    [Command]
    public void CmdAplicarHabilidades(int vel, int coh, int rep, int cri, int vig, float dur,
        int dCohete, int dRep, int dCri, float rango)
    {
        Debug.LogWarning($"[Skill][CmdAplicarHabilidades] idUsuario={idUsuario} id={GetComponent<NetworkIdentity>()?.netId}");
        GetComponent<JugadorHabilidades>()?.ServidorAplicarDesdePanel(
            vel, coh, rep, cri, vig, dur, dCohete, dRep, dCri, rango);
    }

    [Command]
    public void CmdAplicarCuraBalaReparar(int nivel, int cura)
    {
        Debug.LogWarning($"[Skill][CmdAplicarCuraBalaReparar] cv={nivel} cura={cura} idUsuario={idUsuario} id={GetComponent<NetworkIdentity>()?.netId}");
        GetComponent<JugadorHabilidades>()?.ServidorAplicarCuraBalaRepararDesdePanel(nivel, cura);
    }

    [Command]
    public void CmdAplicarCubiertas(int pack, float vida, float danio, float danioNpc,
        float def, float pel, float oro, float exp)
    {
        var hc = GetComponent<JugadorCubiertas>();
        if (hc != null) hc.ServidorAplicarDesdePanel(pack, vida, danio, danioNpc, def, pel, oro, exp);
    }

    // [SERVIDOR] El cliente envía su estado VIP al abrir la sesión,
    // junto con el HP Máximo que debe tener la Elite.
    [Command]
    public void CmdSetVip(bool activo, int hpMaxNuevo)
    {
        if (activo != vipActivo)
            vipActivo = activo;
    }

    // [SERVIDOR] Envía la sincronización de la magia del calderón de forma individual (sin viajar)
    [Command]
    public void CmdSetCubiertaCaldero(bool activo)
    {
        if (activo != cubiertaCalderoActiva)
            cubiertaCalderoActiva = activo;
    }

    public void ServidorRecargarCubiertaCalderoDesdePhp()
    {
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

        if (www.result != UnityWebRequest.Result.Success)
            yield break;

        SimpleJSON.JSONNode json = null;
        try { json = SimpleJSON.JSON.Parse(www.downloadHandler.text); } catch { }
        if (json == null)
            yield break;

        bool activo = json["activo"] != null && json["activo"].AsBool;
        cubiertaCalderoActiva = activo;
    }

    // [SERVIDOR] Envía la sincronización de la magia del Saco de Huesos Mágico (sin viajar)
    [Command]
    public void CmdSetCubiertaHuesos(bool activo)
    {
        if (activo != cubiertaHuesosActiva)
            cubiertaHuesosActiva = activo;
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
        bool activo = j["activo"] != null && j["activo"].AsBool;
        cubiertaHuesosActiva       = activo;
        cubiertaHuesosDanioPvpPct  = activo && j["danio_pvp_pct"] != null ? Mathf.Clamp(j["danio_pvp_pct"].AsInt, 0, 50) : 0;
        cubiertaHuesosDanioNpcPct  = activo && j["danio_npc_pct"] != null ? Mathf.Clamp(j["danio_npc_pct"].AsInt, 0, 50) : 0;
        cubiertaHuesosRedPvpPct    = activo && j["red_pvp_pct"]   != null ? Mathf.Clamp(j["red_pvp_pct"].AsInt,   0, 50) : 0;
    }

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

    [Command]
    public void CmdSolicitarLogoutLimpio()
    {
    }

    [Server]
    public void ServidorMarcarAusentePorCierreForzado()
    {
        // PC cerrada sin CmdSolicitarLogoutLimpio: ausente por desconexión;
        // mantiene mapaActual (último mapa conocido).
        ausentePorDesconexion = true;
        LogoutLimpioAutorizado = false;
        string mapaParaBd = mapaActual;
        ActualizarMapaEnBD(mapaParaBd, "salir");
        var click = GetComponent<ClickHandler>();
        if (click != null)
            click.enabled = false;
        var combate = GetComponent<JugadorCombate>();
        if (combate != null)
            combate.EstablecerObjetivo(null);
        var vida = GetComponent<JugadorVida>();
        vida?.ServidorDetenerReparacion();
    }
}
