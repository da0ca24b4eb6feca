/*
 * Runs a timed boss event on the server and mirrors its state to clients. A start request, from an
 * admin connection or the poll, parses a JSON definition. The map list is resolved under the
 * "Mapas" root, and a coroutine fills each map with event minions, removing part of the regular
 * NPCs to make room. While the event runs, each minion sinking adds to that map's counter;
 * reaching the goal spawns a boss there, and each dead minion is replaced after a short delay.
 * Update ends the event on expiry, trims extra minions and pushes status to clients. The shared
 * fields `_cfg`, `_estadoPorMapa` and `EventoActivo` are valid only between a start and
 * `FinalizarEvento` or a failed population. The static client-side fields are filled only by the
 * two message handlers registered in `RegistrarCliente`.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;

/// <summary>Evento de jefes: bala de evento con multiplicador contra NPC de evento, esbirros y jefe por mapa.</summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(NetworkIdentity))]
public class EventoJefeServidor : NetworkBehaviour
{
    /// <summary>
    /// Set in `Awake` and cleared in `OnDestroy` only if it still points to this component; the
    /// static helpers read it and treat null as "no event".
    /// </summary>
    public static EventoJefeServidor Instance { get; private set; }

    /// <summary>
    /// Role codes compared against `NPCBarco.rolEventoNpc`; the code treats any value at or below 0
    /// as a regular NPC.
    /// </summary>
    const int RolEsbirro = 1;
    const int RolJefe = 2;

    /// <summary>Tope de esbirros de evento en el agua por mapa.</summary>
    public const int MaxEsbirrosEnAguaPorMapa = 20;

    [Tooltip("IDs de usuario (BD) que pueden iniciar eventos. Si está vacío, ver soloHostSiListaAdminVacia.")]
    [SerializeField] private int[] idsUsuariosAdmin;
    /// <summary>
    /// Used only when `idsUsuariosAdmin` is empty: true limits starting to the host's local
    /// connection, false lets any connection start an event.
    /// </summary>
    [SerializeField] private bool soloHostSiListaAdminVacia = true;

    /// <summary>
    /// Found lazily by `AsegurarSpawner`; every spawn, destroy and repopulate of NPCs goes through
    /// it.
    /// </summary>
    private NPCSpawner _spawner;
    /// <summary>
    /// Current event definition; null whenever no event is running or after a failed population,
    /// which most methods check before doing anything.
    /// </summary>
    private DefinicionEventoJefe _cfg;
    /// <summary>
    /// Per-map sunk counter and boss flag, keyed by the map name returned by `ResolverMapas`;
    /// lookups also accept names that `MapaRutas.MismoCodigo` considers equal.
    /// </summary>
    private Dictionary<string, EstadoEventoMapa> _estadoPorMapa;
    /// <summary>
    /// How many regular NPCs were destroyed in each map at population time, so `FinalizarEvento`
    /// can respawn that many.
    /// </summary>
    private Dictionary<string, int> _normalesEliminadosPorMapa;
    /// <summary>
    /// End time in `Time.time` seconds, compared in Update and used for the remaining seconds sent
    /// to clients.
    /// </summary>
    private float _finTiempoServer;
    /// <summary>
    /// Timestamps that throttle Update: UI text every 0.5 s, client broadcast every 2 s, excess
    /// trimming every 2 s.
    /// </summary>
    private float _ultimaUi, _ultimoEnvioEstado, _ultimoRecorteAgua;
    /// <summary>
    /// True while `CoPoblarEvento` runs; `TryIniciarEventoInterno` refuses to start while it is
    /// set.
    /// </summary>
    private bool _poblando;
    private Coroutine _coPoblar;
    /// <summary>
    /// Starts far in the past so the 12 s failure cooldown never blocks the first start attempt.
    /// </summary>
    private float _ultimoFalloPoblar = -999f;
    /// <summary>
    /// Short status line synced to clients, rebuilt every 0.5 s during the event and cleared on end
    /// or abort.
    /// </summary>
    [SyncVar] public string textoEstadoEvento = "";
    /// <summary>Poblado en curso (no confundir con EventoActivo / sync al cliente).</summary>
    public bool Poblando => _poblando;
    /// <summary>Segundos desde el último fallo al poblar. El poll reintenta tras ~12 s.</summary>
    public float SegundosDesdeFalloPoblar => Time.unscaledTime - _ultimoFalloPoblar;
    /// <summary>
    /// Set true as soon as a start is accepted, before population finishes, so the duration timer
    /// and Update run during population too.
    /// </summary>
    public bool EventoActivo { get; private set; }

    /// <summary>Bala con x2 vs NPC de evento (id bazar); 0 = solo hp reducido.</summary>
    [SyncVar] public int balaEventoTipoIdSync;

    /// <summary>
    /// Boss deaths counted for the elite design draw; reset to 0 on every event start.
    /// </summary>
    private int _jefesMuertosEventoSesion;
    /// <summary>Total de esbirros de inicio = (mapas) × (esbirros en agua por mapa).</summary>
    private int _ayudantesInicialesTotal;

    /// <summary>Multiplicador daño balas contra NPC.rolEventoNpc > 0; 1 = sin bonus extra en servidor.</summary>
    public float MultiplicadorBalaVsNpcEvento { get; private set; } = 2f;
    /// <summary>id_item de la bala con bonus en servidor; &lt;1 = no inicializado.</summary>
    public int BalaEventoTipoId { get; private set; }

    /// <summary>Porcentaje de probabilidad de spawn de cofres durante el evento (0–1).</summary>
    public float PctCofresEvento => EventoActivo && _cfg != null ? Pct01(_cfg.porcentajeCofresEvento) : 0f;

    /// <summary>Porcentaje de probabilidad de spawn de brillos durante el evento (0–1).</summary>
    public float PctBrillosEvento => EventoActivo && _cfg != null ? Pct01(_cfg.porcentajeBrillosEvento) : 0f;

    /// <summary>
    /// Accepts either a fraction or a percentage: 35 becomes 0.35, 0.4 stays 0.4, 1 stays 1, 150
    /// becomes 1 and negatives become 0.
    /// </summary>
    static float Pct01(float v) { if (v > 1f) v *= 0.01f; return Mathf.Clamp01(v); }
    /// <summary>Meta de hundidos de esbirro para invocar el jefe (mínimo 1).</summary>
    public int MetaEsbirrosJefe => _cfg != null ? Mathf.Max(1, _cfg.esbirrosParaJefe) : 100;

    /// <summary>
    /// Minion count per map taken from a definition: null gives 8, 0 becomes 1, 50 becomes 20.
    /// </summary>
    static int EnAguaDeCfg(DefinicionEventoJefe cfg) =>
        cfg != null ? Mathf.Clamp(cfg.cantidadAyudantes, 1, MaxEsbirrosEnAguaPorMapa) : 8;

    /// <summary>Esbirros de evento que debe mantener cada mapa en el agua (entre 1 y <see cref="MaxEsbirrosEnAguaPorMapa"/>).</summary>
    public int EnAguaPorMapa => EnAguaDeCfg(_cfg);

    /// <summary>¿Esta bala cuenta como “bala de evento” para estos NPCs?</summary>
    public static bool EsMunicionDeEvento(int claseMunicion, int tipoBalaFlag = 0)
    {
        // True only while an event is active, its configured ammo id is at least 1, and the shot's
        // ammo class equals that id.
        EventoJefeServidor inst = Instance;
        if (inst == null || !inst.EventoActivo)
            return false;
        int ev = inst.BalaEventoTipoId;
        if (ev < 1)
            return false;
        return claseMunicion == ev;
    }

    /// <summary>Fórmula: x2 (o el multiplicador de evento) solo si la bala es la de evento y el NPC es de evento.</summary>
    /// <param name="danioBase">Daño ya decidido por el servidor (p. ej. tras imperativo).</param>
    /// <param name="claseMunicion">clase_municion del disparo.</param>
    /// <param name="npc">NPC impactado.</param>
    public static int DanioTrasMultiplicadorEvento(int danioBase, int claseMunicion, NPCBarco npc)
    {
        // Zero or negative damage passes through unchanged, so only real hits get scaled.
        if (danioBase <= 0)
            return danioBase;
        // Regular NPCs (role at or below 0) never receive the bonus, even when hit with the event
        // ammo.
        if (npc == null || npc.rolEventoNpc <= 0)
            return danioBase;
        if (!EsMunicionDeEvento(claseMunicion, 0))
            return danioBase;

        EventoJefeServidor inst = Instance;
        if (inst == null || !inst.EventoActivo)
            return danioBase;

        // A multiplier of 1 or just above it (up to 1.0001) counts as no bonus, which avoids
        // rounding noise.
        float m = inst.MultiplicadorBalaVsNpcEvento;
        if (m <= 1.0001f)
            return danioBase;
        // Example: 7 damage at x2 gives 14; 1 damage at x1.5 gives 1.5, floored to 1; the Max
        // keeps any bonused hit at 1 or more.
        return Mathf.Max(1, Mathf.FloorToInt(danioBase * m));
    }

    /// <summary>Tipo de bala de evento visible (servidor o cliente); 0 = ninguna.</summary>
    public static int TipoBalaEventoVisible()
    {
        // Lookup order: live server values first, then the synced SyncVar (how clients see the
        // server's id), and last the cache filled from the status message when no instance exists.
        EventoJefeServidor inst = Instance;
        if (inst != null)
        {
            if (inst.EventoActivo && inst.BalaEventoTipoId > 0)
                return inst.BalaEventoTipoId;
            if (inst.balaEventoTipoIdSync > 0)
                return inst.balaEventoTipoIdSync;
        }
        if (!_eventoActivoCliente)
            return 0;
        return _balaVisibleCliente;
    }

    // --- lado cliente ---
    static bool _eventoActivoCliente;
    /// <summary>
    /// Client-side cache, static so it stays valid even when no `EventoJefeServidor` instance
    /// exists locally; only the message handlers write it.
    /// </summary>
    static int _balaVisibleCliente;
    static EventoJefeEstadoMessage _estadoCliente;
    static float _estadoClienteEn;
    static bool _jefeEnMapaCliente;
    /// <summary>
    /// -1 means no counter message has arrived yet, and `ClienteTextoContadorJefe` then returns an
    /// empty string.
    /// </summary>
    static int _faltanCliente = -1;
    static string _nombreJefeCliente = "";
    static string _mapaContadorCliente = "";

    public static bool ClienteEventoActivo => _eventoActivoCliente;
    public static EventoJefeEstadoMessage ClienteEstado => _estadoCliente;

    /// <summary>
    /// Counts down locally from the last status message: if it said 120 s and 5.7 s have passed, 5
    /// whole seconds are subtracted, giving 115, never below 0.
    /// </summary>
    public static int ClienteSegundosRestantes()
    {
        if (!_eventoActivoCliente) return 0;
        int pasados = Mathf.FloorToInt(Time.unscaledTime - _estadoClienteEn);
        return Mathf.Max(0, _estadoCliente.segundosRestantes - pasados);
    }

    public static int ClienteFaltanJefe => _faltanCliente;

    public static bool ClienteJefeEnMapa => _jefeEnMapaCliente;
    public static string ClienteNombreJefeContador => _nombreJefeCliente;

    /// <summary>
    /// Builds the HUD line from the last counter message; a boss on the map forces "Faltan 0"
    /// whatever the stored count.
    /// </summary>
    public static string ClienteTextoContadorJefe()
    {
        if (_faltanCliente < 0)
            return "";
        string nombre = string.IsNullOrWhiteSpace(_nombreJefeCliente) ? "el jefe" : _nombreJefeCliente;
        // The name comes from server config, so it is passed through the TMP-safe filter before
        // display.
        nombre = NotificationManager.TextoSeguroParaTmp(nombre);
        if (_jefeEnMapaCliente)
            return "Faltan 0 para que aparezca " + nombre;
        return $"Faltan {_faltanCliente} para que aparezca {nombre}";
    }

    /// <summary>Llamar una vez al cargar el juego (clientes).</summary>
    public static void RegistrarCliente()
    {
        // `ReplaceHandler` swaps any earlier handler, so calling this more than once does not
        // stack handlers; the false argument lets these messages through without authentication.
        NetworkClient.ReplaceHandler<EventoJefeEstadoMessage>(OnClienteEstado, false);
        NetworkClient.ReplaceHandler<EventoContadorHundidoMessage>(OnClienteContador, false);
    }

    /// <summary>
    /// Applies a per-map counter update; a boss present forces the remaining count to 0, and
    /// negative counts are raised to 0.
    /// </summary>
    static void OnClienteContador(EventoContadorHundidoMessage msg)
    {
        _mapaContadorCliente = msg.mapa ?? "";
        _faltanCliente = msg.jefeEnMapa ? 0 : Mathf.Max(0, msg.faltan);
        _jefeEnMapaCliente = msg.jefeEnMapa;
        _nombreJefeCliente = msg.nombreJefe ?? "";
        EventoInfoUI.NotificarCambio();
    }

    /// <summary>
    /// Keeps the whole message plus its arrival time so `ClienteSegundosRestantes` can count down
    /// between updates; an inactive message clears the visible ammo id.
    /// </summary>
    static void OnClienteEstado(EventoJefeEstadoMessage msg)
    {
        _estadoCliente = msg;
        _estadoClienteEn = Time.unscaledTime;
        _eventoActivoCliente = msg.activo;
        _balaVisibleCliente = msg.activo ? Mathf.Max(0, msg.balaTipoId) : 0;
        EventoInfoUI.NotificarCambio();
    }

    /// <summary>Envía estado + contador de jefes al conectar.</summary>
    public static void EnviarEstadoA(NetworkConnectionToClient conn)
    {
        // Sent to a single new connection: the general status, then the counter for the map that
        // player is in.
        if (conn == null || Instance == null) return;
        conn.Send(Instance.ArmarEstadoMsg());
        Instance.EnviarContadorConexion(conn);
    }

    /// <summary>
    /// When no event is active, only the flag, ammo id and multiplier are meaningful and the
    /// strings stay empty; when active, the counts come from full scene scans of live event NPCs.
    /// </summary>
    EventoJefeEstadoMessage ArmarEstadoMsg()
    {
        var msg = new EventoJefeEstadoMessage
        {
            activo = EventoActivo,
            balaTipoId = BalaEventoTipoId,
            multiplicador = MultiplicadorBalaVsNpcEvento,
            nombreEvento = "",
            nombreAyudante = "",
            nombreJefe = "",
            mapa = ""
        };
        if (!EventoActivo || _cfg == null)
            return msg;

        int ayuRest = ContarEventoRol(RolEsbirro);
        int jefes = ContarEventoRol(RolJefe);
        msg.nombreEvento = NotificationManager.TextoSeguroParaTmp(_cfg.nombreEvento ?? "");
        msg.nombreAyudante = NotificationManager.TextoSeguroParaTmp(_cfg.nombreAyudante ?? "");
        msg.nombreJefe = NotificationManager.TextoSeguroParaTmp(_cfg.nombreJefe ?? "");
        msg.mapa = string.IsNullOrWhiteSpace(_cfg.mapa) || _cfg.mapa == "*"
            ? "Todos los mapas"
            : _cfg.mapa;
        // Rounded up, so 0.2 s left shows as 1 s rather than 0.
        msg.segundosRestantes = Mathf.Max(0, Mathf.CeilToInt(_finTiempoServer - Time.time));
        msg.ayudantesRestantes = ayuRest;
        msg.ayudantesIniciales = _ayudantesInicialesTotal;
        msg.jefesVivos = jefes;
        msg.ayudanteHp = _cfg.ayudanteHp;
        msg.jefeHp = _cfg.jefeHp;
        msg.ayudanteDanio = _cfg.ayudanteDanio;
        msg.jefeDanio = _cfg.jefeDanio;
        return msg;
    }

    void PublicarEstadoAClientes()
    {
        if (!NetworkServer.active)
            return;
        NetworkServer.SendToAll(ArmarEstadoMsg());
    }

    /// <summary>
    /// If several instances exist, the last one to wake becomes `Instance`.
    /// </summary>
    void Awake() => Instance = this;

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public override void OnStartServer()
    {
        AsegurarSpawner();
        if (_spawner == null)
            Debug.LogWarning("EventoJefeServidor: no hay NPCSpawner en la escena.");
    }

    /// <summary>
    /// Searched only while the cached reference is null, so the scene lookup runs once after a
    /// spawner exists.
    /// </summary>
    void AsegurarSpawner()
    {
        if (_spawner == null)
            _spawner = FindFirstObjectByType<NPCSpawner>();
    }

    /// <summary>
    /// Runs only on the server, and only during an active event with a config.
    /// </summary>
    [ServerCallback]
    void Update()
    {
        if (!EventoActivo || _cfg == null)
            return;

        // Expiry is checked first, so the tick that ends the event does no trimming or UI work
        // afterwards.
        if (Time.time >= _finTiempoServer)
        {
            FinalizarEvento();
            return;
        }

        if (Time.time - _ultimoRecorteAgua >= 2f)
        {
            _ultimoRecorteAgua = Time.time;
            RecortarExcesoEnTodosLosMapas();
        }

        // The client broadcast is nested inside the 0.5 s UI block, so it actually fires between 2
        // and about 2.5 s after the previous one.
        if (Time.time - _ultimaUi >= 0.5f)
        {
            _ultimaUi = Time.time;
            float rest = Mathf.Max(0f, _finTiempoServer - Time.time);
            int ayu = ContarEventoRol(RolEsbirro);
            int jefes = ContarEventoRol(RolJefe);
            // Shows the boss count while any boss is alive in any map, otherwise the total minions
            // across all maps.
            string fase = jefes > 0 ? $"Jefes: {jefes}" : $"Esbirros: {ayu}";
            textoEstadoEvento = $"{_cfg.nombreEvento} | {fase} | {FormatearTiempo(rest)}";
            if (Time.time - _ultimoEnvioEstado >= 2f)
            {
                _ultimoEnvioEstado = Time.time;
                PublicarEstadoAClientes();
            }
        }
    }

    /// <summary>
    /// Splits into days, hours, minutes and seconds and keeps the three largest units: 90061 gives
    /// "1d 1h 1m", 3725 gives "1h 2m 5s", 125 gives "2m 5s", 9 gives "9s".
    /// </summary>
    public static string FormatearTiempo(float segundos)
    {
        int s = Mathf.FloorToInt(segundos);
        int d = s / 86400;
        s %= 86400;
        int h = s / 3600;
        s %= 3600;
        int m = s / 60;
        s %= 60;
        if (d > 0)
            return $"{d}d {h}h {m}m";
        if (h > 0)
            return $"{h}h {m}m {s}s";
        if (m > 0)
            return $"{m}m {s}s";
        return $"{s}s";
    }

    /// <summary>
    /// With a non-empty list, only a player whose `JugadorDatos.idUsuario` appears in it passes,
    /// and a connection with no player object fails. With an empty list, the outcome depends on
    /// `soloHostSiListaAdminVacia`.
    /// </summary>
    bool EsAdmin(NetworkConnectionToClient conn)
    {
        if (conn == null)
            return false;
        if (idsUsuariosAdmin != null && idsUsuariosAdmin.Length > 0)
        {
            JugadorDatos j = conn.identity != null ? conn.identity.GetComponent<JugadorDatos>() : null;
            if (j == null)
                return false;
            foreach (int id in idsUsuariosAdmin)
            {
                if (id == j.idUsuario)
                    return true;
            }
            return false;
        }
        return !soloHostSiListaAdminVacia || conn == NetworkServer.localConnection;
    }

    /// <summary>mapaCfg: "*" o vacío = todos; si no, el mismo criterio que el spawner regular (número en Mapas / código de mapa), nunca comparar solo el nombre del GameObject.</summary>
    public static List<string> ResolverMapas(string mapaCfg)
    {
        // Returns an empty list when the "Mapas" root is missing. Blank, "*" or "__TODOS__" select
        // every child that is not a tortuga map and is a world code or carries `MapaInfo`; if that
        // finds none, every non-tortuga child is used. Any other value resolves through
        // `MapasDesdeAdmin.Buscar` to at most one map.
        var lista = new List<string>();
        Transform mapas = GameObject.Find("Mapas")?.transform;
        if (mapas == null)
            return lista;

        string m = mapaCfg != null ? mapaCfg.Trim() : "";
        if (string.IsNullOrEmpty(m) || m == "*" || m == "__TODOS__")
        {
            for (int i = 0; i < mapas.childCount; i++)
            {
                Transform c = mapas.GetChild(i);
                if (c == null || string.IsNullOrEmpty(c.name))
                    continue;
                if (MapaRutas.EsTortuga(c.name))
                    continue;
                if (MapaRutas.EsCodigoMundo(c.name) || c.GetComponent<MapaInfo>() != null)
                    lista.Add(c.name);
            }
            if (lista.Count == 0)
            {
                for (int i = 0; i < mapas.childCount; i++)
                {
                    Transform c = mapas.GetChild(i);
                    if (c != null && !string.IsNullOrEmpty(c.name) && !MapaRutas.EsTortuga(c.name))
                        lista.Add(c.name);
                }
            }
            return lista;
        }

        Transform hijo = MapasDesdeAdmin.Buscar(m);
        if (hijo != null && !MapaRutas.EsTortuga(hijo.name))
            lista.Add(hijo.name);
        return lista;
    }

    [Server]
    public void TryIniciarEvento(string jsonDef, NetworkConnectionToClient solicitante)
    {
        // Client-requested starts need an admin connection; the poll path below skips this check.
        if (!EsAdmin(solicitante))
        {
            Debug.LogWarning("EventoJefe: conexión no autorizada para iniciar evento.");
            return;
        }

        TryIniciarEventoInterno(jsonDef, "admin");
    }

    /// <summary>
    /// Solo servidor: arranca desde el poll PHP. El JSON sale del API (sin id_usuario), sin validar conexión admin.
    /// </summary>
    public void TryIniciarEventoDesdePoll(string jsonDef, bool ignorarCooldown = false)
    {
        if (!NetworkServer.active)
            return;
        // Clearing the failure timestamp lets the 12 s cooldown in `TryIniciarEventoInterno` pass
        // at once.
        if (ignorarCooldown)
            _ultimoFalloPoblar = -999f;
        TryIniciarEventoInterno(jsonDef, "php");
    }

    /// <summary>Termina el evento actual y arranca uno nuevo desde def (al instante, sin cooldown).</summary>
    public void ReiniciarEventoDesdePoll(string jsonDef)
    {
        if (!NetworkServer.active)
            return;
        _ultimoFalloPoblar = -999f;
        // The population coroutine and the `_poblando` flag are cleared first, because
        // `TryIniciarEventoInterno` refuses while either the event is active or population is
        // running.
        if (_coPoblar != null)
        {
            StopCoroutine(_coPoblar);
            _coPoblar = null;
        }
        _poblando = false;
        if (EventoActivo)
            FinalizarEvento();
        TryIniciarEventoInterno(jsonDef, "php-empezar");
    }

    /// <summary>
    /// Gate order: server running, no active or populating event, and at least 12 s since the last
    /// failed population. Only after these pass is the JSON parsed and the spawner required. An
    /// empty map list does not stop the start, because the coroutine waits for maps to appear.
    /// </summary>
    void TryIniciarEventoInterno(string jsonDef, string origen)
    {
        if (!NetworkServer.active)
            return;
        if (EventoActivo || _poblando)
            return;
        if (Time.unscaledTime - _ultimoFalloPoblar < 12f)
            return; // evita spam log: reintento tras ~12 s

        AsegurarSpawner();
        DefinicionEventoJefe def = DefinicionEventoJefe.FromJson(jsonDef);
        if (def == null)
        {
            Debug.LogWarning("EventoJefe: JSON inválido (" + origen + ").");
            return;
        }
        Debug.Log($"EventoJefe: cfg {origen} agua={def.cantidadAyudantes} (tope {EnAguaDeCfg(def)}) cofres={def.porcentajeCofresEvento} brillos={def.porcentajeBrillosEvento}");

        if (_spawner == null)
            _spawner = FindFirstObjectByType<NPCSpawner>();
        if (_spawner == null)
        {
            Debug.LogError("EventoJefe: sin NPCSpawner.");
            return;
        }

        List<string> mapasResueltos = ResolverMapas(def.mapa);
        if (def.cantidadAyudantes < 1)
        {
            Debug.LogWarning("EventoJefe: cantidadAyudantes debe ser >= 1.");
            return;
        }

        // A positive duration is capped at 2592000 s (30 days); zero or negative falls back to 120
        // s.
        float dur = def.duracionSegundos > 0
            ? Mathf.Min(def.duracionSegundos, 2592000f)
            : 120f;
        _cfg = def;
        _jefesMuertosEventoSesion = 0;
        // Example: 3 maps at 8 minions each give 24. If no map resolved yet, the Max counts one
        // map until `AsegurarEstadoMapas` recomputes the total.
        _ayudantesInicialesTotal = Mathf.Max(1, mapasResueltos.Count) * EnAguaDeCfg(def);
        AplicarBalaYMultDesdeCfg(def);
        _estadoPorMapa = new Dictionary<string, EstadoEventoMapa>();
        _normalesEliminadosPorMapa = new Dictionary<string, int>();
        foreach (string m in mapasResueltos)
        {
            _estadoPorMapa[m] = new EstadoEventoMapa();
            _normalesEliminadosPorMapa[m] = 0;
        }

        // The event is marked active and populating before the coroutine starts, so repeated
        // requests are refused and the end time already counts the population wait.
        EventoActivo = true;
        _poblando = true;
        _finTiempoServer = Time.time + dur;
        _ultimaUi = 0f;
        textoEstadoEvento = def.nombreEvento + " | Preparando… | " + FormatearTiempo(dur);
        PublicarEstadoAClientes();
        _coPoblar = StartCoroutine(CoPoblarEvento(def, dur, origen));
    }

    /// <summary>
    /// Adds missing maps without touching existing entries, so sunk counters survive live
    /// adjustments. The initial total is then recomputed as map count × per-map minions, which
    /// gives 0 when the list is empty.
    /// </summary>
    void AsegurarEstadoMapas(List<string> mapasLista)
    {
        if (_estadoPorMapa == null)
            _estadoPorMapa = new Dictionary<string, EstadoEventoMapa>();
        if (_normalesEliminadosPorMapa == null)
            _normalesEliminadosPorMapa = new Dictionary<string, int>();

        for (int i = 0; i < mapasLista.Count; i++)
        {
            string m = mapasLista[i];
            if (!_estadoPorMapa.ContainsKey(m))
                _estadoPorMapa[m] = new EstadoEventoMapa();
            if (!_normalesEliminadosPorMapa.ContainsKey(m))
                _normalesEliminadosPorMapa[m] = 0;
        }
        _ayudantesInicialesTotal = mapasLista.Count * EnAguaPorMapa;
    }

    /// <summary>
    /// The wait loop runs 27 passes (0 to 19.5 in steps of 0.75), each awaiting map loading and
    /// then 0.75 s, until maps and the NPC prefab are ready. It logs only on the first pass. If
    /// nothing is ready afterwards, the event is aborted and the failure time recorded.
    /// </summary>
    IEnumerator CoPoblarEvento(DefinicionEventoJefe cfg, float dur, string origen)
    {
        _poblando = true;
        try
        {
            // Espera hasta ~20 s a que cargue Mapas + prefab de NPC (inicios del server)
            for (float espera = 0f; espera < 20f; espera += 0.75f)
            {
                yield return MapasDesdeAdmin.AsegurarMapas();
                AsegurarSpawner();
                List<string> mapas = ResolverMapas(cfg != null ? cfg.mapa : "*");
                bool prefabOk = _spawner != null && _spawner.PrefabNpcListo;
                if (mapas.Count > 0 && prefabOk)
                    break;

                if (espera < 0.1f)
                    Debug.Log($"EventoJefe: esperando mapas/prefab (mapas={mapas.Count}, prefab={(prefabOk ? "ok" : "no")})…");

                yield return new WaitForSeconds(0.75f);
            }

            List<string> mapasLista = ResolverMapas(cfg != null ? cfg.mapa : "*");
            AsegurarEstadoMapas(mapasLista);

            if (mapasLista.Count == 0 || _spawner == null || !_spawner.PrefabNpcListo)
            {
                Debug.LogError("EventoJefe: no hay mapas o prefab de NPC. " + DescribirHijosMapas() + " El poll reintentará en 12 s.");
                AbortarPobladoFallido();
                yield break;
            }

            int spawnOk = 0;
            int enAgua = EnAguaPorMapa;
            int intento = 0;
            // Up to 6 spawn passes while nothing has spawned yet; passes after the first reload
            // the maps and wait 1 s before trying again.
            while (intento < 6 && spawnOk < 1 && EventoActivo)
            {
                if (intento > 0)
                {
                    yield return MapasDesdeAdmin.AsegurarMapas();
                    mapasLista = ResolverMapas(cfg.mapa);
                    AsegurarEstadoMapas(mapasLista);
                    yield return new WaitForSeconds(1f);
                }

                // Maps with players are filled first, so occupied maps show event NPCs earliest.
                List<string> mapasOrden = MapasConJugadoresPrimero(mapasLista);
                foreach (string m in mapasOrden)
                {
                    // Stops if the event was ended meanwhile; the finally block still clears the
                    // populating flag.
                    if (!EventoActivo) yield break;

                    int nr = 0;
                    if (_spawner != null)
                    {
                        var cand = _spawner.CandidatosNormalesEnMapa(m);
                        float pct = Mathf.Clamp01(cfg.porcentajeReducirNormales);
                        // The percentage is clamped directly to 0–1: 0.25 with 10 normal
                        // candidates removes the first 2 (floor of 2.5).
                        int objetivo = Mathf.FloorToInt(cand.Count * pct);
                        for (int i = 0; i < objetivo; i++)
                        {
                            _spawner.DestruirNpcDeLista(cand[i]);
                            nr++;
                        }
                    }
                    // Stored so `FinalizarEvento` can respawn the same number of regular NPCs in
                    // this map.
                    _normalesEliminadosPorMapa[m] = nr;

                    RecortarExcesoAyudantesEnMapa(m);

                    int intentosSpawn = 0;
                    // Spawns until the map reaches its target, allowing at most target + 2
                    // attempts; a null spawn stops early because `SpawnUnAyudante` returns null
                    // when it cannot add more.
                    while (ContarAyudantesEnMapa(m) < enAgua && intentosSpawn++ < enAgua + 2)
                    {
                        if (SpawnUnAyudante(m) == null)
                            break;
                        spawnOk++;
                    }

                    // Yields one frame per map so large map lists spread their spawns over several
                    // frames.
                    yield return null;
                }

                intento++;
            }

            _poblando = false;

            if (spawnOk < 1)
            {
                Debug.LogError($"EventoJefe: no se spawneó ningún NPC. {DescribirHijosMapas()} prefab={(_spawner != null && _spawner.PrefabNpcListo)}. Reintento en 12 s.");
                AbortarPobladoFallido();
                yield break;
            }

            // Runs the chest and glow spawners' checks again now that the event is populated.
            RefrescarLootDelEvento();
            PublicarEstadoAClientes();
            if (BalaEventoTipoId < 1)
                Debug.LogWarning("EventoJefe: no hay bala de evento (id 0). El multiplicador extra no se aplicará. Elige la bala (p. ej. veneno) en el panel.");
            Debug.Log($"EventoJefe iniciado ({origen}): {cfg.nombreEvento} en {mapasLista.Count} mapa(s), {enAgua} esbirros/mapa, jefe a los {MetaEsbirrosJefe} hundidos, bala extra id={BalaEventoTipoId} x{MultiplicadorBalaVsNpcEvento}.");
        }
        finally
        {
            // Runs on normal completion and on every yield break, so neither the flag nor the
            // coroutine handle stays set.
            _poblando = false;
            _coPoblar = null;
        }
    }

    /// <summary>
    /// Builds a diagnostic list of the "Mapas" children's names for error logs, or explains that
    /// the root or its children are missing.
    /// </summary>
    static string DescribirHijosMapas()
    {
        Transform mapas = GameObject.Find("Mapas")?.transform;
        if (mapas == null)
            return "No existe GameObject Mapas.";
        StringBuilder sb = new StringBuilder("Mapas hijos: ");
        for (int i = 0; i < mapas.childCount; i++)
        {
            Transform c = mapas.GetChild(i);
            if (c == null) continue;
            if (i > 0) sb.Append(", ");
            sb.Append(c.name);
        }
        if (mapas.childCount == 0) sb.Append("(ninguno)");
        return sb.ToString();
    }

    /// <summary>
    /// Records the failure time for the 12 s retry cooldown, clears the event state and tells
    /// clients it is no longer active.
    /// </summary>
    void AbortarPobladoFallido()
    {
        _poblando = false;
        _ultimoFalloPoblar = Time.unscaledTime;
        EventoActivo = false;
        _cfg = null;
        _estadoPorMapa = null;
        _normalesEliminadosPorMapa = null;
        textoEstadoEvento = "";
        PublicarEstadoAClientes();
    }

    /// <summary>
    /// Tries an exact key first, then any key `MapaRutas.MismoCodigo` matches. `clave` returns the
    /// stored key so callers keep using the dictionary's own spelling of the map name.
    /// </summary>
    bool TryGetEstadoMapa(string mapa, out EstadoEventoMapa st, out string clave)
    {
        st = null;
        clave = mapa ?? "";
        if (_estadoPorMapa == null || string.IsNullOrEmpty(mapa))
            return false;
        if (_estadoPorMapa.TryGetValue(mapa, out st))
            return true;
        foreach (var kv in _estadoPorMapa)
        {
            if (MapaRutas.MismoCodigo(kv.Key, mapa))
            {
                st = kv.Value;
                clave = kv.Key;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Llamado al morir un NPC de evento.
    /// </summary>
    public void NotificarMuerteEventoNpc(NPCBarco npc)
    {
        // Server only, and only for NPCs in a map tracked by the current event.
        if (!NetworkServer.active)
            return;
        if (!EventoActivo || _cfg == null || npc == null || _estadoPorMapa == null)
            return;

        string m = MapaDeAyudante(npc);
        if (string.IsNullOrEmpty(m) || !TryGetEstadoMapa(m, out EstadoEventoMapa st, out string claveMapa))
            return;

        // Minion deaths count toward the boss only while no boss is alive in that map. Example
        // with goal 3: deaths show 2, then 1, then 0 and the boss spawns. Deaths while a boss is
        // alive just announce 0.
        if (npc.rolEventoNpc == RolEsbirro)
        {
            if (!st.JefeVivo)
            {
                st.HundidosAcumulados++;
                int meta = MetaEsbirrosJefe;
                int faltan = Mathf.Max(0, meta - st.HundidosAcumulados);
                AvisarContadorMapa(claveMapa, faltan, false, npc);
                if (st.HundidosAcumulados >= meta)
                    SpawnJefe(claveMapa);
            }
            else
            {
                AvisarContadorMapa(claveMapa, 0, true, npc);
            }

            // Each dead minion is replaced through a delayed coroutine, whether or not a boss
            // spawned.
            StartCoroutine(CoReponerAyudante(claveMapa));
        }
        else if (npc.rolEventoNpc == RolJefe)
        {
            // A boss death resets the map so the next cycle starts from the full goal, and players
            // see the full count again.
            st.JefeVivo = false;
            st.HundidosAcumulados = 0;
            AvisarContadorMapa(claveMapa, MetaEsbirrosJefe, false, npc);
        }
    }

    /// <summary>
    /// Evalúa el sorteo del diseño élite al morir un jefe de evento.
    /// </summary>
    [Server]
    public void EvaluarRecompensasJefePorMuerte(NPCBarco npc, JugadorDisparo ultimoGolpe)
    {
        // Counts only when an elite design is configured and the reward saver exists. A draw
        // happens first at the minimum count and then every `cada` deaths: with minimum 3 and
        // every 2, deaths 3, 5, 7 draw, and 4 and 6 do not.
        if (!EventoActivo || _cfg == null || npc == null || npc.rolEventoNpc != RolJefe)
            return;
        if (_cfg.eliteVisualSorteoId < 1)
            return;
        if (GuardarRecompensa.instance == null)
            return;

        _jefesMuertosEventoSesion++;

        int mins = Mathf.Max(0, _cfg.jefesMuertosMinimosParaSorteoDiseño);
        if (_jefesMuertosEventoSesion < mins)
            return;

        int cada = Mathf.Max(1, _cfg.cadaXJefesSorteoDiseño);
        if ((_jefesMuertosEventoSesion - mins) % cada != 0)
            return;

        int diseño = _cfg.eliteVisualSorteoId;

        // Two independent rolls, each succeeding with roughly the configured percent: one for the
        // last hitter and one for the top damage dealer, who may be the same player and then
        // receive the award twice.
        if (ultimoGolpe != null && _cfg.probabilidadDiseñoUltimoGolpePct > 0f)
        {
            if (Random.value * 100f < _cfg.probabilidadDiseñoUltimoGolpePct)
                OtorgarDiseñoElite(ultimoGolpe, diseño);
        }

        JugadorDisparo mayorDañoJugador = npc.ObtenerJugadorMayorDañoJefe();
        if (mayorDañoJugador != null && _cfg.probabilidadDiseñoMayorDanioPct > 0f)
        {
            if (Random.value * 100f < _cfg.probabilidadDiseñoMayorDanioPct)
                OtorgarDiseñoElite(mayorDañoJugador, diseño);
        }
    }

    [Server]
    void OtorgarDiseñoElite(JugadorDisparo jugador, int diseñoId)
    {
        if (jugador == null || diseñoId < 1)
            return;

        // Sets the design on the player's component, saves it through `GuardarRecompensa` under
        // the player's user id, and announces it on the event board. The announced name falls back
        // to "élite" plus the id when the boss has no name.
        JugadorDiseño jd = jugador.GetComponent<JugadorDiseño>();
        JugadorDatos jdat = jugador.GetComponent<JugadorDatos>();
        if (jd == null || jdat == null)
            return;

        jd.diseñoId = diseñoId;
        string nombre = _cfg != null && !string.IsNullOrEmpty(_cfg.nombreJefe)
            ? _cfg.nombreJefe
            : "élite " + diseñoId;
        string msg = "¡Ganaste el diseño de " + nombre + "! Ya es un barco especial en el astillero.";

        if (GuardarRecompensa.instance != null)
            GuardarRecompensa.instance.GuardarElitePorEvento(jdat.idUsuario, diseñoId, jugador, msg);
        TableroEventosRed.PublicarDiseno(jdat.NombreTablero(), nombre);
    }

    [Server]
    void SpawnJefe(string nombreMapa)
    {
        if (_cfg == null || _spawner == null || _estadoPorMapa == null)
            return;

        // Uses the stored key from the state lookup so the spawn and the counter use the same map
        // name.
        if (!TryGetEstadoMapa(nombreMapa, out EstadoEventoMapa st, out string claveEstado))
            return;
        nombreMapa = claveEstado;

        // At most one boss per map: the flag is set and the counter reset before spawning, so
        // later minion deaths announce 0 instead of counting.
        if (st.JefeVivo)
            return;
        st.JefeVivo = true;
        st.HundidosAcumulados = 0;
        GameObject jefeGo = _spawner.SpawnNpcEvento(
            nombreMapa,
            _cfg.nombreJefe,
            _cfg.jefeHp,
            _cfg.jefeOroMin,
            _cfg.jefeOroMax,
            _cfg.jefeExp,
            RolJefe,
            _cfg.jefeTipoVisual > 0 ? _cfg.jefeTipoVisual : 2,
            _cfg.jefePerlasMin,
            _cfg.jefePerlasMax,
            _cfg.jefeSpriteUrl,
            _cfg.jefeNpcId,
            _cfg.jefeDanio,
            _cfg.jefeIntervaloSeg,
            _cfg.jefeVelocidad,
            0,
            _cfg.jefeModeloUrl);
        AsignarPelEvento(jefeGo, _cfg.jefePel);
        // Tells players in this map, with no attacker list, that the boss is present.
        AvisarContadorMapa(nombreMapa, 0, true);
        Debug.Log("EventoJefe: aparece el jefe '" + _cfg.nombreJefe + "' en " + nombreMapa);
    }

    [Server]
    public void FinalizarEvento()
    {
        // The coroutine is stopped even when no event is active, so a dangling population cannot
        // keep running.
        if (_coPoblar != null)
        {
            StopCoroutine(_coPoblar);
            _coPoblar = null;
        }
        _poblando = false;
        if (!EventoActivo)
            return;

        // Event NPCs are collected first and destroyed afterwards, so the scene scan is not
        // changed while it is being iterated. NPCs flagged by `EsNpcBotinPorDanio` are left in the
        // scene.
        var npcs = FindObjectsByType<NPCBarco>(FindObjectsSortMode.None);
        var aDestruir = new List<GameObject>();
        foreach (NPCBarco npc in npcs)
        {
            if (npc == null || npc.rolEventoNpc <= 0) continue;
            if (npc.EsNpcBotinPorDanio()) continue;
            aDestruir.Add(npc.gameObject);
        }

        foreach (GameObject go in aDestruir)
        {
            if (go == null) continue;
            NPCBarco n = go.GetComponent<NPCBarco>();
            // Removed from the spawner's list before the network destroy so the spawner does not
            // keep a dead reference.
            if (n != null && n.spawner != null)
                n.spawner.QuitarDeLista(go);
            NetworkServer.Destroy(go);
        }

        // Respawns the regular NPCs that population removed in each map.
        if (_spawner != null && _normalesEliminadosPorMapa != null)
        {
            foreach (var kv in _normalesEliminadosPorMapa)
            {
                if (kv.Value > 0)
                    _spawner.RepoblarNormalEnMapa(kv.Key, kv.Value);
            }
        }

        EventoActivo = false;
        _cfg = null;
        _estadoPorMapa = null;
        _normalesEliminadosPorMapa = null;
        _ayudantesInicialesTotal = 0;
        // Restores the default multiplier of 2 and the "no ammo" id of 0, including the synced
        // copy.
        MultiplicadorBalaVsNpcEvento = 2f;
        BalaEventoTipoId = 0;
        balaEventoTipoIdSync = 0;
        textoEstadoEvento = "";
        // Loot percentages drop to 0 once `EventoActivo` is false, so the spawners are rechecked
        // with regular rates.
        RefrescarLootDelEvento();
        PublicarEstadoAClientes();
        Debug.Log("EventoJefe finalizado.");
    }

    [Server]
    static void AsignarPelEvento(GameObject npcGo, int pel)
    {
        if (npcGo == null)
            return;
        NPCBarco b = npcGo.GetComponent<NPCBarco>();
        if (b != null)
            b.pelRecompensa = Mathf.Max(0, pel);
    }

    /// <summary>Jefes/esbirros de evento nunca más lentos ni estáticos (muñeco en seco): piso 0.65 u/s.</summary>
    public static float ClampVelocidadEvento(float v)
    {
        // Anything below 0.05, including 0 or negative, becomes 0.65; other values are limited to
        // 8: 0.03 gives 0.65, 0.05 stays 0.05, 12 gives 8.
        if (v < 0.05f) return 0.65f;
        return Mathf.Clamp(v, 0.05f, 8f);
    }

    void AplicarBalaYMultDesdeCfg(DefinicionEventoJefe cfg)
    {
        if (cfg == null) return;
        // Multipliers below 1 become 1, which `DanioTrasMultiplicadorEvento` treats as no bonus.
        // Negative ammo ids become 0, and the synced copy lets clients see the id.
        MultiplicadorBalaVsNpcEvento = Mathf.Max(1f, cfg.multiplicadorBalaVsNpcEvento);
        BalaEventoTipoId = Mathf.Max(0, cfg.balaEventoTipoId);
        balaEventoTipoIdSync = BalaEventoTipoId;
    }

    /// <summary>
    /// Actualiza timer, stats de NPCs vivos y repone hacia cantidadAyudantes.
    /// </summary>
    public void AplicarAjustesEnVivo(string jsonDef)
    {
        // Only while an event is active. The new config replaces the old one, and the timer
        // restarts from now with the full new duration rather than keeping the time already spent.
        if (!NetworkServer.active || !EventoActivo)
            return;
        DefinicionEventoJefe def = DefinicionEventoJefe.FromJson(jsonDef);
        if (def == null)
            return;

        int balPrev = BalaEventoTipoId;
        float multPrev = MultiplicadorBalaVsNpcEvento;

        _cfg = def;
        AplicarBalaYMultDesdeCfg(def);

        List<string> mapasNuevos = ResolverMapas(def.mapa);
        AsegurarEstadoMapas(mapasNuevos);
        // NPCs outside the new map list are removed; an empty list skips this, and the state
        // pruning below is skipped too.
        QuitarNpcsEventoFueraDeMapas(mapasNuevos);
        if (mapasNuevos.Count > 0)
        {
            var fuera = new List<string>();
            // States of maps no longer listed are dropped. Their regular-NPC counts stay in
            // `_normalesEliminadosPorMapa`, so `FinalizarEvento` still restores those maps.
            foreach (string k in _estadoPorMapa.Keys)
                if (!mapasNuevos.Exists(x => MapaRutas.MismoCodigo(k, x))) fuera.Add(k);
            foreach (string k in fuera) _estadoPorMapa.Remove(k);
        }

        float dur = def.duracionSegundos > 0 ? Mathf.Min(def.duracionSegundos, 2592000f) : 120f;
        _finTiempoServer = Time.time + dur;

        // Order matters: live NPCs get the new stats first, then extra minions are trimmed to the
        // new cap, then maps below it are filled.
        AplicarStatsNpcEventoVivos();
        RecortarExcesoEnTodosLosMapas();
        CompletarAguaEnTodosLosMapas();
        RefrescarLootDelEvento();
        PublicarEstadoAClientes();

        if (balPrev != BalaEventoTipoId || !Mathf.Approximately(multPrev, MultiplicadorBalaVsNpcEvento))
            Debug.Log($"EventoJefe: ajustes en vivo bala id={BalaEventoTipoId} x{MultiplicadorBalaVsNpcEvento}");
        else
            Debug.Log($"EventoJefe: ajustes en vivo aplicados (agua={EnAguaDeCfg(def)} cofres={def.porcentajeCofresEvento}).");
    }

    /// <summary>
    /// Updates every live event NPC except loot NPCs. Names change only when set, damage only when
    /// above 0 (at least 1), and the fire interval only when above 0.3 s. A new max HP only lowers
    /// current HP to fit, never raises it. Speed is always reapplied through
    /// `ClampVelocidadEvento`.
    /// </summary>
    void AplicarStatsNpcEventoVivos()
    {
        if (_cfg == null)
            return;
        float vAyu = ClampVelocidadEvento(_cfg.ayudanteVelocidad);
        float vJef = ClampVelocidadEvento(_cfg.jefeVelocidad);
        foreach (NPCBarco npc in FindObjectsByType<NPCBarco>(FindObjectsSortMode.None))
        {
            if (npc == null) continue;
            if (npc.rolEventoNpc <= 0) continue;
            if (npc.EsNpcBotinPorDanio()) continue;

            if (npc.rolEventoNpc == RolJefe)
            {
                if (!string.IsNullOrWhiteSpace(_cfg.nombreJefe))
                    npc.nombre = _cfg.nombreJefe;
                AplicarVisualEvento(npc, _cfg.jefeNpcId, _cfg.jefeModeloUrl, _cfg.jefeSpriteUrl);
                npc.velocidad = vJef;
                if (_cfg.jefeDanio > 0) npc.danioAtaque = Mathf.Max(1, _cfg.jefeDanio);
                if (_cfg.jefeIntervaloSeg > 0.3f) npc.intervaloDisparoCfg = _cfg.jefeIntervaloSeg;
                if (_cfg.jefeHp > 0)
                {
                    npc.hpMax = Mathf.Max(1, _cfg.jefeHp);
                    if (npc.hp > npc.hpMax) npc.hp = npc.hpMax;
                }
                AsignarPelEvento(npc.gameObject, _cfg.jefePel);
            }
            else if (npc.rolEventoNpc == RolEsbirro)
            {
                if (!string.IsNullOrWhiteSpace(_cfg.nombreAyudante))
                    npc.nombre = _cfg.nombreAyudante;
                AplicarVisualEvento(npc, _cfg.ayudanteNpcId, _cfg.ayudanteModeloUrl, _cfg.ayudanteSpriteUrl);
                npc.velocidad = vAyu;
                if (_cfg.ayudanteDanio > 0) npc.danioAtaque = Mathf.Max(1, _cfg.ayudanteDanio);
                if (_cfg.ayudanteIntervaloSeg > 0.3f) npc.intervaloDisparoCfg = _cfg.ayudanteIntervaloSeg;
                if (_cfg.ayudanteHp > 0)
                {
                    npc.hpMax = Mathf.Max(1, _cfg.ayudanteHp);
                    if (npc.hp > npc.hpMax) npc.hp = npc.hpMax;
                }
                AsignarPelEvento(npc.gameObject, _cfg.ayudantePel);
            }
        }
    }

    /// <summary>
    /// The NPC id changes only when positive, null URLs become empty strings, and clients are
    /// notified so they reload the visuals.
    /// </summary>
    static void AplicarVisualEvento(NPCBarco n, int npcId, string modeloUrl, string spriteUrl)
    {
        if (n == null)
            return;
        if (npcId > 0)
            n.npcId = npcId;
        n.modeloUrl = modeloUrl ?? "";
        n.spriteUrl = spriteUrl ?? "";
        n.NotificarSpriteClientes();
    }

    /// <summary>
    /// Counts live NPCs of one role across every map; NPCs at 0 HP still in the scene are skipped.
    /// Each call is a full scene scan.
    /// </summary>
    int ContarEventoRol(int rol)
    {
        int c = 0;
        var npcs = FindObjectsByType<NPCBarco>(FindObjectsSortMode.None);
        for (int i = 0; i < npcs.Length; i++)
        {
            NPCBarco n = npcs[i];
            if (n == null) continue;
            if (n.rolEventoNpc != rol) continue;
            if (n.hp <= 0) continue;
            c++;
        }
        return c;
    }

    /// <summary>
    /// Same scan restricted to minions whose map, from `MapaDeAyudante`, matches by code.
    /// </summary>
    int ContarAyudantesEnMapa(string mapa)
    {
        int c = 0;
        var npcs = FindObjectsByType<NPCBarco>(FindObjectsSortMode.None);
        for (int i = 0; i < npcs.Length; i++)
        {
            NPCBarco b = npcs[i];
            if (b == null) continue;
            if (b.rolEventoNpc != RolEsbirro) continue;
            if (b.hp <= 0) continue;
            string m = MapaDeAyudante(b);
            if (!MapaRutas.MismoCodigo(m, mapa)) continue;
            c++;
        }
        return c;
    }

    /// <summary>Quita esbirros extra cuando la cuenta en agua salió de más; primero los que no tienen atacantes.</summary>
    void RecortarExcesoAyudantesEnMapa(string mapa)
    {
        if (string.IsNullOrEmpty(mapa) || !NetworkServer.active)
            return;
        int meta = EnAguaPorMapa;
        var lista = new List<NPCBarco>();
        var npcs = FindObjectsByType<NPCBarco>(FindObjectsSortMode.None);
        for (int i = 0; i < npcs.Length; i++)
        {
            NPCBarco b = npcs[i];
            if (b == null) continue;
            if (b.rolEventoNpc != RolEsbirro) continue;
            if (b.hp <= 0) continue;
            if (!MapaRutas.MismoCodigo(MapaDeAyudante(b), mapa))
                continue;
            lista.Add(b);
        }
        if (lista.Count <= meta)
            return;
        // Minions without attackers sort first (0 before 1), so the surplus removed is taken from
        // those first. Example: cap 8 with 11 found removes 3. `List.Sort` is unstable, so the
        // order among equals is not fixed.
        lista.Sort((a, b) =>
        {
            int ea = a != null && a.TieneAtacantes ? 1 : 0;
            int eb = b != null && b.TieneAtacantes ? 1 : 0;
            return ea.CompareTo(eb);
        });
        int quitar = lista.Count - meta;
        for (int i = 0; i < quitar; i++)
        {
            NPCBarco a = lista[i];
            if (a == null)
                continue;
            if (a.spawner != null)
                a.spawner.QuitarDeLista(a.gameObject);
            NetworkServer.Destroy(a.gameObject);
        }
        Debug.Log($"EventoJefe: recortados {quitar} esbirros extra en {mapa} (tope {meta}).");
    }

    void AvisarContadorMapa(string mapa, int faltan, bool jefeEnMapa, NPCBarco npc = null)
    {
        // A boss on the map or a non-positive count is always sent as 0.
        bool mostrarCero = jefeEnMapa || faltan <= 0;
        var msg = new EventoContadorHundidoMessage
        {
            mapa = mapa ?? "",
            faltan = mostrarCero ? 0 : Mathf.Max(0, faltan),
            nombreJefe = NotificationManager.TextoSeguroParaTmp(_cfg != null ? _cfg.nombreJefe ?? "" : ""),
            jefeEnMapa = jefeEnMapa
        };
        // El testigo no necesita estar en el mapa del NPC: lo atacó aunque esté en otro mapa.
        var yaNotificados = new HashSet<int>();
        // Deduplicates by connection id, so a player who is both in the map and an attacker gets
        // one message.
        void EnviarAConnSiNoEsta(NetworkConnectionToClient conn)
        {
            if (conn == null) return;
            if (!yaNotificados.Add(conn.connectionId)) return;
            conn.Send(msg);
        }
        // Jugadores del mapa
        foreach (JugadorDatos jd in FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None))
        {
            if (jd == null) continue;
            if (jd.connectionToClient == null) continue;
            if (!MapaRutas.MismoCodigo(jd.mapaActual, mapa)) continue;
            EnviarAConnSiNoEsta(jd.connectionToClient);
        }
        // Testigos: cualquier barco que haya atacado al NPC, en cualquier mapa.
        if (npc != null)
        {
            var testigos = new List<NetworkConnectionToClient>();
            npc.RecolectarConexionesAtacantes(testigos);
            for (int i = 0; i < testigos.Count; i++) EnviarAConnSiNoEsta(testigos[i]);
        }
    }

    /// <summary>
    /// Sends the counter only for the map the player is in, and stops at the first state that
    /// matches by code.
    /// </summary>
    void EnviarContadorConexion(NetworkConnectionToClient conn)
    {
        if (!EventoActivo || _cfg == null || _estadoPorMapa == null || conn?.identity == null) return;
        JugadorDatos jd = conn.identity.GetComponent<JugadorDatos>();
        if (jd == null || string.IsNullOrEmpty(jd.mapaActual)) return;
        foreach (var kv in _estadoPorMapa)
        {
            if (!MapaRutas.MismoCodigo(kv.Key, jd.mapaActual)) continue;
            EstadoEventoMapa st = kv.Value;
            conn.Send(new EventoContadorHundidoMessage
            {
                mapa = kv.Key,
                faltan = st.JefeVivo ? 0 : Mathf.Max(0, MetaEsbirrosJefe - st.HundidosAcumulados),
                nombreJefe = _cfg.nombreJefe ?? "",
                jefeEnMapa = st.JefeVivo
            });
            break;
        }
    }

    /// <summary>
    /// Asks the chest and glow spawners to top up, which picks up the current event percentages.
    /// </summary>
    void RefrescarLootDelEvento()
    {
        if (!NetworkServer.active)
            return;
        CofreSpawner cs = FindFirstObjectByType<CofreSpawner>();
        if (cs != null)
            cs.VerificarYCompletarCofres();
        BrilloSpawner bs = FindFirstObjectByType<BrilloSpawner>();
        if (bs != null)
            bs.VerificarYCompletarBrillos();
        Debug.Log($"EventoJefe: loot refrescado. cofresEvento={PctCofresEvento:0.###} brillosEvento={PctBrillosEvento:0.###}");
    }

    /// <summary>
    /// One per event map: minions sunk since the last boss, and whether a boss is alive there now.
    /// </summary>
    private sealed class EstadoEventoMapa
    {
        public int HundidosAcumulados;
        public bool JefeVivo;
    }

    /// <summary>
    /// Prefers the NPC's stored map and falls back to its parent object's name; returns an empty
    /// string when neither exists.
    /// </summary>
    static string MapaDeAyudante(NPCBarco b)
    {
        if (b == null) return "";
        if (!string.IsNullOrEmpty(b.mapaActual))
            return b.mapaActual;
        if (b.transform.parent != null)
            return b.transform.parent.name;
        return "";
    }

    /// <summary>
    /// Returns null when there is no config or spawner, or the map is already at its cap; callers
    /// use that null to stop their spawn loops.
    /// </summary>
    GameObject SpawnUnAyudante(string nombreMapa)
    {
        if (_cfg == null)
            return null;
        AsegurarSpawner();
        if (_spawner == null)
            return null;
        if (ContarAyudantesEnMapa(nombreMapa) >= EnAguaPorMapa)
            return null;
        GameObject npcGo = _spawner.SpawnNpcEvento(
            nombreMapa,
            _cfg.nombreAyudante,
            _cfg.ayudanteHp,
            _cfg.ayudanteOroMin,
            _cfg.ayudanteOroMax,
            _cfg.ayudanteExp,
            RolEsbirro,
            _cfg.ayudanteTipoVisual > 0 ? _cfg.ayudanteTipoVisual : 1,
            _cfg.ayudantePerlasMin,
            _cfg.ayudantePerlasMax,
            _cfg.ayudanteSpriteUrl,
            _cfg.ayudanteNpcId,
            _cfg.ayudanteDanio,
            _cfg.ayudanteIntervaloSeg,
            _cfg.ayudanteVelocidad,
            0,
            _cfg.ayudanteModeloUrl);
        AsignarPelEvento(npcGo, _cfg.ayudantePel);
        return npcGo;
    }

    IEnumerator CoReponerAyudante(string mapa)
    {
        // Waits 0.9 s, then gives up if the event ended or the map was dropped. Otherwise it trims
        // first and adds at most one minion.
        yield return new WaitForSeconds(0.9f);
        if (!EventoActivo || _cfg == null || !TryGetEstadoMapa(mapa, out _, out _))
            yield break;
        RecortarExcesoAyudantesEnMapa(mapa);
        if (ContarAyudantesEnMapa(mapa) >= EnAguaPorMapa)
            yield break;
        SpawnUnAyudante(mapa);
    }

    /// <summary>
    /// Stable partition: maps with at least one player keep their order at the front, then the rest
    /// in their order. A null input returns an empty list.
    /// </summary>
    List<string> MapasConJugadoresPrimero(List<string> mapas)
    {
        var con = new List<string>();
        var sin = new List<string>();
        if (mapas == null)
            return con;
        var ocupados = new HashSet<string>();
        foreach (JugadorDatos j in FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None))
        {
            if (j == null) continue;
            if (!string.IsNullOrEmpty(j.mapaActual))
                ocupados.Add(j.mapaActual.Trim());
        }
        for (int i = 0; i < mapas.Count; i++)
        {
            string m = mapas[i];
            bool este = false;
            foreach (string o in ocupados)
            {
                if (MapaRutas.MismoCodigo(o, m)) { este = true; break; }
            }
            if (este) con.Add(m);
            else sin.Add(m);
        }
        con.AddRange(sin);
        return con;
    }

    /// <summary>Cada mapa del evento debe tener siempre <see cref="EnAguaPorMapa"/> esbirros.</summary>
    void CompletarAguaEnTodosLosMapas()
    {
        if (!EventoActivo || _estadoPorMapa == null) return;
        int meta = EnAguaPorMapa;
        foreach (var kv in _estadoPorMapa)
        {
            RecortarExcesoAyudantesEnMapa(kv.Key);
            int intentos = 0;
            // At most `meta` spawn attempts per map, and it stops at the first failed spawn.
            while (ContarAyudantesEnMapa(kv.Key) < meta && intentos++ < meta)
            {
                if (SpawnUnAyudante(kv.Key) == null)
                    break;
            }
        }
    }

    /// <summary>
    /// Called from Update every 2 s and after live adjustments to keep each map at or below its
    /// cap.
    /// </summary>
    void RecortarExcesoEnTodosLosMapas()
    {
        if (!EventoActivo || _estadoPorMapa == null) return;
        foreach (var kv in _estadoPorMapa)
            RecortarExcesoAyudantesEnMapa(kv.Key);
    }

    /// <summary>Quita NPCs de evento en mapas que ya no están en la lista de eventos.</summary>
    void QuitarNpcsEventoFueraDeMapas(List<string> mapasOk)
    {
        // An empty list does nothing, so a failed map resolution cannot wipe every event NPC.
        // Matching uses the NPC's stored `mapaActual` only, and loot NPCs are kept.
        if (mapasOk == null || mapasOk.Count == 0 || !NetworkServer.active) return;
        foreach (NPCBarco npc in FindObjectsByType<NPCBarco>(FindObjectsSortMode.None))
        {
            if (npc == null) continue;
            if (npc.rolEventoNpc <= 0) continue;
            if (npc.EsNpcBotinPorDanio()) continue;
            string m = npc.mapaActual ?? "";
            bool ok = false;
            for (int i = 0; i < mapasOk.Count; i++)
            {
                if (MapaRutas.MismoCodigo(m, mapasOk[i])) { ok = true; break; }
            }
            if (ok) continue;
            GameObject go = npc.gameObject;
            if (npc.spawner != null) npc.spawner.QuitarDeLista(go);
            NetworkServer.Destroy(go);
        }
    }
}
