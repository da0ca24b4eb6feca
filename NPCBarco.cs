/*
 * Server-side enemy ship NPC for a Mirror game. The server moves it, holds it in place when hit,
 * chases players in bonus maps and roams a bounded zone for the roles that loot by damage. It
 * picks targets from a table of recent attackers, applies damage to players and spawns a networked
 * projectile, and on sinking splits gold, exp and pearls among attackers. SyncVars carry name, HP,
 * map code, position and heading to clients, whose hooks refresh the health bar, model and sunk
 * visuals. Damage enters through RecibirDanio, which marks the attacker via MarcarBajoFuego;
 * coroutines then destroy the object. In PVE zones, _pveAseguradoNetId locks the NPC to one
 * player.
 */
using UnityEngine;
using Mirror;
using System.Collections.Generic;
using System.Collections;
using TMPro;
using UnityEngine.UI;
using SimpleJSON;

public class NPCBarco : NetworkBehaviour, ISeleccionable, IRecibirDanio
{
    /// <summary>
    /// Hook refreshes the label and hides the combat UI when the name equals "Barbosa"
    /// (case-insensitive) or the NPC is a trasladador.
    /// </summary>
    [SyncVar(hook = nameof(OnNombreActualizado))]
    public string nombre;
    /// <summary>
    /// Written only by the server in RecibirDanio. The client hook clears any forced bar value and
    /// switches to the sunk visuals at 0.
    /// </summary>
    [SyncVar(hook = nameof(OnVidaActualizada))]
    public int hp = 100;
    /// <summary>
    /// Damage actually applied by the latest RecibirDanio call. Every rejecting path sets it to 0,
    /// so callers can read it right after the call to know whether the hit counted.
    /// </summary>
    [HideInInspector] public int UltimoDanioAplicado = 0;
    /// <summary>
    /// Hook reapplies the model. AplicarSpriteRemoto loads the local GLB for this id, or falls back
    /// to glbId when this id has none.
    /// </summary>
    [SyncVar(hook = nameof(OnNpcIdCambiado))] public int npcId = 0;
    /// <summary>
    /// Hook snaps the bar to hp/hpMax. A value of 0 or less disables the bar math everywhere, which
    /// avoids dividing by zero.
    /// </summary>
    [SyncVar(hook = nameof(OnHpMaxCambiada))] public int hpMax = 100;
    [SyncVar] public int oroMin = 10;
    [SyncVar] public int oroMax = 20;
    [SyncVar] public int perlasMin = 0;
    [SyncVar] public int perlasMax = 0;
    [SyncVar] public int exp = 1;
    public int pelRecompensa = 0;
    [SyncVar] public int tipoNPC = 0;
    /// <summary>
    /// Alternate model id, used only when npcId has no local GLB and this id does.
    /// </summary>
    [SyncVar(hook = nameof(OnGlbIdCambiado))] public int glbId = 0;
    /// <summary>
    /// Besides model scale (through its hook), this feeds EliteModels.FactorDesdeTamano for the
    /// dragon body radius and mouth reach.
    /// </summary>
    [SyncVar(hook = nameof(OnTamanoVisualCambiado))] public float tamanoVisual = 8f;
    /// <summary>
    /// Map code of the NPC. The server changes it only through AsignarMapaActualServidor so
    /// interest management is always notified.
    /// </summary>
    [SyncVar(hook = nameof(OnMapaActualNpcCambiado))] public string mapaActual;
    /// <summary>
    /// Local position published by the server in LateUpdate. Pure clients snap their transform to
    /// it.
    /// </summary>
    [SyncVar(hook = nameof(OnSyncPosMar))] private Vector2 syncPosMar;
    /// <summary>
    /// Role code. Any value above 0 switches targeting to TickCombateEvento. 50 marks a bonus-map
    /// NPC, 60 and AlmiranteJackServidor.RolAlmirante the Jack types, 62 the dragon. 1 and 2 select
    /// event models, and 2 also triggers boss reward evaluation on death.
    /// </summary>
    [SyncVar] public int rolEventoNpc = 0;
    /// <summary>
    /// netId of the player holding the PVE lock, 0 when free. Because it is a SyncVar, clients can
    /// evaluate EstaAseguradoPvePorOtro too.
    /// </summary>
    [SyncVar]
    uint _pveAseguradoNetId = 0;
    /// <summary>
    /// User id owning this bonus instance. When above 0, the map code comes from
    /// MapaBonoInstancia.CodigoPara and only that user is chased.
    /// </summary>
    [SyncVar] public int bonoDueñoUsuarioId = 0;
    public const string MsgPveNpcAsegurado = "No puedes atacar NPC en mapas PVE si otro jugador está disparándole.";
    /// <summary>Si true, NPCSpawner no auto-dispara (p. ej. Jefe usa TickCombateEvento).</summary>
    public bool disparoAuto;
    /// <summary>
    /// HP value pushed by RpcActualizarVidaVisual ahead of the hp SyncVar, or -1 for none. It is
    /// cleared as soon as the synced hp reaches or drops below it.
    /// </summary>
    private int _hpBarraForzada = -1;
    /// <summary>
    /// Heading in degrees (0 = right). The server writes it only when it changes by at least 3° (1°
    /// while aiming the dragon), limiting SyncVar traffic.
    /// </summary>
    [SyncVar(hook = nameof(OnRotacionVisualNpcCambiada))]
    float rotacionVisualZ;
    /// <summary>
    /// A trasladador takes no damage, skips combat and PVE locking, and roams fast through
    /// PatrullarMapaCompleto.
    /// </summary>
    [HideInInspector] public bool esTrasladador = false;
    /// <summary>
    /// Fallback damage per shot, used only when the JSON config yields no positive value.
    /// </summary>
    public int danioAtaque = 40;
    /// <summary>
    /// Values of 0.1 or less become 6, then the range is clamped to [1, 40] in RangoRespuestaSq.
    /// </summary>
    public float rangoAgresion = 6f; // 🔹 Distancia para que el NPC ataque
    [SyncVar(hook = nameof(OnSpriteUrlCambiada))] public string spriteUrl = "";
    [SyncVar(hook = nameof(OnModeloUrlCambiada))] public string modeloUrl = "";
    public TextMeshProUGUI nombreTexto;
    public GameObject marcoSeleccion;
    public GameObject textoDanoGO;

    public GameObject textoDanoCoheteGO;
    public Image barraVida;
    TextMeshProUGUI _tmpDanoBala;
    TextMeshProUGUI _tmpDanoCohete;

    public GameObject prefabDisparo;
    [HideInInspector] public NPCSpawner spawner;
    /// <summary>
    /// Raw spawn config. DanioAdminActual reads damage from it and NivelParaMision reads "nivel".
    /// </summary>
    [HideInInspector] public JSONNode jsonOriginal;

    /// <summary>
    /// Seconds between shots. Values of 0.3 or less are replaced by 3 in normal and event combat
    /// and by 2.5 for Jack and bonus-map NPCs.
    /// </summary>
    public float intervaloDisparoCfg = 3f;
    /// <summary>
    /// A near-zero vector means "stopped". Every patrol routine picks a fresh random unit direction
    /// when its squared length is below 0.01.
    /// </summary>
    Vector2 direccionMovimiento;
    public float velocidad = 0.65f; // TODOS los NPCs igual
    /// <summary>
    /// Maps each attacking player to the Time.time of their latest hit, written by MarcarBajoFuego.
    /// Entries older than 10 s are pruned by LimpiarAtacantesInactivos, and CancelarAtaqueAJugador
    /// removes one explicitly.
    /// </summary>
    Dictionary<JugadorDisparo, float> atacantes = new Dictionary<JugadorDisparo, float>();
    /// <summary>
    /// Island circling sense: 0 undecided, positive one tangent, negative the other. It is shared
    /// by reference with IslaLayout.ResolverPasoLocal and read by EvitarIslaTrasMover, which sets
    /// it to 1 when it was undecided.
    /// </summary>
    int _islaSentidoRodear;

    // Cada npc guarda qué jugador le está disparando
    GameObject _objetivoFuego;
    /// <summary>
    /// Next Time.time at which the throttled AI tick runs.
    /// </summary>
    float _proxAi;
    Rigidbody2D _rbSrv;
    /// <summary>
    /// Tracks the idle state so DormirFisicaIdle acts only on transitions. Going to sleep only sets
    /// this flag.
    /// </summary>
    bool _fisicaDormida;
    /// <summary>
    /// Window after the latest hit during which a normal NPC still counts as in combat.
    /// tiempoUltimoDanio starts at -999 so this is false at spawn.
    /// </summary>
    const float SegundosPausaTrasGolpe = 8f;
    float tiempoUltimoDanio = -999f;
    /// <summary>
    /// Anchor for holding position. _posCombate is captured once when _paradoEnCombate turns true;
    /// clearing the flag makes the next hold capture a new spot.
    /// </summary>
    bool _paradoEnCombate;
    Vector3 _posCombate;

    /// <summary>
    /// Base speed times a health-based multiplier from BarcoFuegoDanio, so damaged ships move at a
    /// different speed.
    /// </summary>
    float VelocidadMovimientoActual()
    {
        return velocidad * BarcoFuegoDanio.MultVelocidadPorVida(hp, hpMax);
    }
    /// <summary>
    /// Earliest Time.time at which the next shot may be fired.
    /// </summary>
    float tiempoDisparo;

    /// <summary>
    /// Reward held back when a loot-by-damage NPC sinks. CoJackLagYHundir pays it after the
    /// late-damage window. _jackOverkillRestante caps how much damage arriving after the sinking
    /// can still be credited.
    /// </summary>
    bool _recompensaJackPendiente;
    int _jackOroPend, _jackExpPend, _jackPerlasPend, _jackPelPend;
    int _jackOverkillRestante;
    JugadorDisparo _jackUltimoGolpe;

    /// <summary>
    /// After this many consecutive landed hits on one event target, ElegirObjetivoEvento excludes
    /// that player if another valid candidate exists.
    /// </summary>
    const int MaxGolpesSeguidosMismoEvento = 5;
    JugadorDisparo _objetivoEventoActual;
    int _golpesSeguidosMismoEvento;
    /// <summary>
    /// Clients apply syncPosMar only after its hook has fired at least once.
    /// </summary>
    bool _syncPosRecibida;

    /// <summary>
    /// Projectile effect configs assigned to bala.fxConfig for Almirante and dragon shots.
    /// </summary>
    const string BalaFuegoAlmirante = "fuego|1.8|2.4|#FF6A10|claro";
    const string BalaFuegoDragon = "fuego|1.12|1.85|#FF3A00|claro";
    /// <summary>
    /// Cached "Cuerpo" transform inside the dragon model instance, looked up lazily by
    /// AsegurarHuesoCuerpoDragon.
    /// </summary>
    Transform _huesoCuerpoDragon;

    /// <summary>
    /// Damage per player, merged by user id in SumarDanioAtacante. It drives the reward split,
    /// kill-credit fallback and ObtenerJugadorMayorDañoJefe.
    /// </summary>
    readonly Dictionary<JugadorDisparo, int> _danioPorJugador = new Dictionary<JugadorDisparo, int>();
    /// <summary>
    /// Reusable candidate buffer for ElegirObjetivoEvento, cleared on each collection instead of
    /// allocated per tick.
    /// </summary>
    readonly List<JugadorDisparo> _candidatosEvento = new List<JugadorDisparo>(8);

    /// <summary>
    /// Server init. The map code is derived from the parent first, then the physics and network
    /// transform are set up. Finally the position SyncVar is seeded, the shot prefab resolved and
    /// spawner stats applied.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        SincronizarMapaDesdePadre();
        tiempoUltimoDanio = -999f;
        var rb = GetComponent<Rigidbody2D>();
        _rbSrv = rb;
        if (rb != null)
        {
            // Kinematic with no gravity, so only the transform writes in the movement routines
            // move the ship.
            rb.bodyType = RigidbodyType2D.Kinematic;
            rb.gravityScale = 0f;
            rb.freezeRotation = true;
            rb.simulated = true;
            rb.interpolation = RigidbodyInterpolation2D.None;
        }
        var box = GetComponent<BoxCollider2D>();
        if (box != null)
            box.size = Vector2.Max(box.size, new Vector2(1.7f, 1.7f));
        var nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
        {
            // Server-authoritative NetworkTransform with no interpolation, local coordinate space
            // and a 0.1 s send interval. The client side repeats the same direction and space
            // settings.
            nt.syncDirection = SyncDirection.ServerToClient;
            nt.interpolatePosition = false;
            nt.interpolateRotation = false;
            nt.syncInterval = 0.1f;
            nt.coordinateSpace = CoordinateSpace.Local;
        }
        // Seeding the SyncVar with the spawn position means the first LateUpdate comparison starts
        // from where the ship actually is.
        syncPosMar = transform.localPosition;
        if (prefabDisparo == null)
            prefabDisparo = Resources.Load<GameObject>("DisparoNPC") ?? Resources.Load<GameObject>("BalaNPC");
        // Uses the assigned spawner, or the first NPCSpawner in the scene if none was assigned.
        var sp = spawner != null ? spawner : FindFirstObjectByType<NPCSpawner>();
        if (sp != null)
            sp.AplicarStatsAEste(this);
    }

    /// <summary>
    /// Client init. Disables the generic MostrarNombreEnPrefab labels, fills the name and bar, and
    /// gives world-space damage canvases a camera. It applies the model with a retry coroutine and
    /// disables UI raycasts, then waits for the map parent to exist before attaching to it.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();
        var nombresPrefab = GetComponentsInChildren<MostrarNombreEnPrefab>(true);
        for (int i = 0; i < nombresPrefab.Length; i++)
        {
            if (nombresPrefab[i] != null)
                nombresPrefab[i].enabled = false;
        }
        if (nombreTexto != null) nombreTexto.text = nombre;
        SincronizarFillBarraSinAnimacion();
        AsignarCamaraWorldCanvasSiFalta(textoDanoGO);
        AsignarCamaraWorldCanvasSiFalta(textoDanoCoheteGO);
        AplicarSpriteRemoto();
        StartCoroutine(ReintentarSpriteCliente());
        ApagarRaycastUiMundo();
        if (EsBarbosa()) { OcultarCombateVisual(); TortugaHub.OcultarSiBarbosaDeRed(this); }
        // A client that spawns the NPC already at 0 HP shows the sunk state immediately.
        if (hp <= 0)
            AplicarHundidoVisual();
        var nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
        {
            nt.syncDirection = SyncDirection.ServerToClient;
            nt.interpolatePosition = false;
            nt.interpolateRotation = false;
            nt.coordinateSpace = CoordinateSpace.Local;
        }
        StartCoroutine(MapasDesdeAdmin.AsignarPadreCuandoExista(transform, mapaActual, "NPC"));
    }

    /// <summary>
    /// Marks that a server position has arrived, which unlocks AplicarSyncPosMarCliente, and
    /// applies it.
    /// </summary>
    void OnSyncPosMar(Vector2 _, Vector2 __)
    {
        _syncPosRecibida = true;
        AplicarSyncPosMarCliente();
    }

    void AplicarSyncPosMarCliente()
    {
        // Skipped on the host and server, where the transform is already authoritative.
        if (!isClient || isServer || !_syncPosRecibida) return;
        var objetivo = new Vector3(syncPosMar.x, syncPosMar.y, 0f);
        // Snaps only when off by 0.4 units or more (squared 0.16). A 0.3-unit drift is left alone.
        if ((transform.localPosition - objetivo).sqrMagnitude < 0.16f) return;
        transform.localPosition = objetivo;
    }

    /// <summary>
    /// Disables every GraphicRaycaster and raycastTarget under the NPC, inactive children included,
    /// so its world UI does not capture pointer raycasts.
    /// </summary>
    void ApagarRaycastUiMundo()
    {
        var raycasters = GetComponentsInChildren<GraphicRaycaster>(true);
        for (int i = 0; i < raycasters.Length; i++)
        {
            if (raycasters[i] != null)
                raycasters[i].enabled = false;
        }
        var graficos = GetComponentsInChildren<Graphic>(true);
        for (int i = 0; i < graficos.Length; i++)
        {
            if (graficos[i] != null)
                graficos[i].raycastTarget = false;
        }
    }

    void OnHpMaxCambiada(int _, int __)
    {
        SincronizarFillBarraSinAnimacion();
        // Fire and damage effects run only on a rendering client and only while the ship is alive.
        if (isClient && !DedicatedServerBootstrap.EsServidorDedicado && hp > 0)
            BarcoFuegoDanio.Asegurar(transform)?.ActualizarPorVida(hp, hpMax);
    }

    /// <summary>
    /// Lazily caches the TMP components under both damage-text objects. It is called from Awake and
    /// again in Start.
    /// </summary>
    void AsegurarReferenciasTextoDano()
    {
        if (textoDanoGO != null && _tmpDanoBala == null)
            _tmpDanoBala = textoDanoGO.GetComponentInChildren<TextMeshProUGUI>(true);
        if (textoDanoCoheteGO != null && _tmpDanoCohete == null)
            _tmpDanoCohete = textoDanoCoheteGO.GetComponentInChildren<TextMeshProUGUI>(true);
    }

    void Awake()
    {
        AsegurarReferenciasTextoDano();
    }

    /// <summary>
    /// The server picks an initial random heading. Every peer hides the selection frame and the
    /// damage texts. Clients then sync the bar and fire effects.
    /// </summary>
    void Start()
    {
        if (isServer)
        {
            direccionMovimiento = Random.insideUnitCircle.normalized;
            tiempoUltimoDanio = -999f;
            if (prefabDisparo == null)
                prefabDisparo = Resources.Load<GameObject>("DisparoNPC") ?? Resources.Load<GameObject>("BalaNPC");
        }
        if (marcoSeleccion != null) marcoSeleccion.SetActive(false);
        AsegurarReferenciasTextoDano();
        if (textoDanoGO != null) textoDanoGO.SetActive(false);
        if (textoDanoCoheteGO != null) textoDanoCoheteGO.SetActive(false);
        if (isClient)
        {
            AsignarCamaraWorldCanvasSiFalta(textoDanoGO);
            AsignarCamaraWorldCanvasSiFalta(textoDanoCoheteGO);
            SincronizarFillBarraSinAnimacion();
            if (!DedicatedServerBootstrap.EsServidorDedicado && hp > 0)
                BarcoFuegoDanio.Asegurar(transform)?.ActualizarPorVida(hp, hpMax);
        }
    }

    /// <summary>
    /// Assigns Camera.main only to a world-space canvas that has no camera yet. It does nothing if
    /// there is no canvas or no main camera.
    /// </summary>
    static void AsignarCamaraWorldCanvasSiFalta(GameObject desdeTextoHijo)
    {
        if (desdeTextoHijo == null) return;
        var canvas = desdeTextoHijo.GetComponentInParent<Canvas>(true);
        if (canvas == null || canvas.renderMode != RenderMode.WorldSpace) return;
        if (canvas.worldCamera != null) return;
        var cam = Camera.main;
        if (cam != null)
            canvas.worldCamera = cam;
    }

    void LateUpdate()
    {
        // The server publishes its local position only after moving more than 0.2 units (squared
        // 0.04), limiting SyncVar updates. Clients reapply the synced value every frame.
        if (isServer)
        {
            Vector2 local = transform.localPosition;
            if ((local - syncPosMar).sqrMagnitude > 0.04f)
                syncPosMar = local;
        }
        else
            AplicarSyncPosMarCliente();

        if (marcoSeleccion != null && marcoSeleccion.activeSelf && !EsBarbosa())
            MarcoSeleccionVisual.AjustarEscalaMundo(marcoSeleccion, transform);

        // Bar animation runs only on clients, never for Barbosa, and only when hpMax is positive.
        if (!isClient || barraVida == null || hpMax <= 0 || EsBarbosa()) return;
        // A forced value is kept until the synced hp catches up. With forced 40 and synced hp
        // still 60, the bar targets 40; once hp is 40 or less, the forced value is dropped.
        if (_hpBarraForzada >= 0 && hp <= _hpBarraForzada)
            _hpBarraForzada = -1;
        float objetivo = Mathf.Clamp01((float)(_hpBarraForzada >= 0 ? _hpBarraForzada : hp) / hpMax);
        // Eases the fill toward the target at rate 14 instead of jumping.
        barraVida.fillAmount = HealthBarVisual.PasoFillHaciaObjetivo(barraVida.fillAmount, objetivo, Time.deltaTime, 14f);
    }

    public void ForzarHpBarraCliente(int hpServidor)
    {
        // Negative server values are clamped to 0. The fill is set immediately, and LateUpdate
        // then keeps it there until hp catches up.
        if (!isClient || DedicatedServerBootstrap.EsServidorDedicado) return;
        _hpBarraForzada = Mathf.Max(0, hpServidor);
        SincronizarFillBarraSinAnimacionForzada();
    }

    void SincronizarFillBarraSinAnimacionForzada()
    {
        if (barraVida == null || hpMax <= 0) return;
        int hpVis = _hpBarraForzada >= 0 ? _hpBarraForzada : hp;
        barraVida.fillAmount = Mathf.Clamp01((float)hpVis / hpMax);
    }

    void OnMapaActualNpcCambiado(string anterior, string nuevo)
    {
        // Runs only on the server. A code change that MapaRutas treats as the same map does not
        // re-notify interest management.
        if (!isServer || netIdentity == null) return;
        if (MapaRutas.MismoCodigo(anterior, nuevo)) return;
        MapaInterestManagement.NotificarCambioMapa(netIdentity, anterior, nuevo);
    }

    /// <summary>
    /// Sets the map SyncVar and, on a dedicated server, invokes the change hook manually.
    /// </summary>
    [Server]
    void AsignarMapaActualServidor(string nuevo)
    {
        string anterior = mapaActual;
        mapaActual = nuevo;
        // Sin cliente local el hook del SyncVar no se ejecuta en el servidor.
        if (!isClient)
            OnMapaActualNpcCambiado(anterior, nuevo);
    }

    bool EstaEnCombateConJugador()
    {
        // Event NPCs count as in combat only while some recorded attacker is still valid and in
        // range. Other NPCs count as in combat if any attacker entry exists or the latest hit is
        // under 8 s old.
        if (rolEventoNpc > 0)
            return HayAtacanteEventoEnRango();
        return atacantes.Count > 0 || Time.time - tiempoUltimoDanio < SegundosPausaTrasGolpe;
    }

    bool HayJugadorCercaParaPatrulla()
    {
        // Returns true on the first player that passes any one test: same effective map (falling
        // back to mapaActual), parent object named like this map, same map root, or combat
        // distance under 80. It returns false for a null list.
        string miMapa = MapaDeEsteNpc();
        JugadorDatos.AsegurarListaServidor();
        var lista = JugadorDatos.todosLosJugadores;
        if (lista == null) return false;
        var zona = SpawnZonaMapa.RaizMapaDe(transform);
        for (int i = 0; i < lista.Count; i++)
        {
            var jd = lista[i];
            if (jd == null) continue;
            string mapaJ = jd.MapaEfectivo();
            if (string.IsNullOrEmpty(mapaJ))
                mapaJ = jd.mapaActual;
            if (!string.IsNullOrEmpty(mapaJ) && MapaRutas.MismoCodigo(mapaJ, miMapa))
                return true;
            string padre = jd.transform.parent != null ? jd.transform.parent.name : "";
            if (!string.IsNullOrEmpty(padre) && MapaRutas.MismoCodigo(padre, miMapa))
                return true;
            var zonaJ = SpawnZonaMapa.RaizMapaDe(jd.transform);
            if (zona != null && zonaJ != null && zona == zonaJ)
                return true;
            if (MapaRutas.DistanciaCombate(transform, jd.transform) < 80f)
                return true;
        }
        return false;
    }

    void DormirFisicaIdle(bool dormir)
    {
        // Acts only on state changes. Waking ensures the rigidbody is simulated again; sleeping
        // just records the flag.
        if (dormir == _fisicaDormida) return;
        if (_rbSrv == null)
            _rbSrv = GetComponent<Rigidbody2D>();
        if (!dormir && _rbSrv != null)
            _rbSrv.simulated = true;
        _fisicaDormida = dormir;
    }

    bool EsBarbosa()
    {
        return string.Equals(nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase);
    }

    void OcultarCombateVisual()
    {
        if (barraVida != null) barraVida.gameObject.SetActive(false);
        if (marcoSeleccion != null) marcoSeleccion.SetActive(false);
    }

    void Update()
    {
        // Server-only loop. In order: trasladador roaming, idle sleep, waking and PVE and map
        // upkeep, holding while sunk, the bonus-map and loot-by-damage special ticks, then generic
        // movement and the throttled combat tick.
        if (!isServer) return;
        if (esTrasladador)
        {
            PatrullarMapaCompleto();
            return;
        }

        bool esBono = EsNpcMapaBono();
        bool esBotin = EsNpcBotinPorDanio();
        string mapa = MapaDeEsteNpc();
        // Bonus-map and loot-by-damage NPCs never sleep. Others sleep when no player is on their
        // map, they are not in combat and no player is near.
        if (!esBono && !esBotin && !NPCSpawner.HayJugadorEnMapa(mapa)
            && !EstaEnCombateConJugador() && !HayJugadorCercaParaPatrulla())
        {
            DormirFisicaIdle(true);
            // The log runs every 400 frames and the map resync every 16, both offset by netId so
            // sleeping NPCs spread the work across frames.
            if (((int)netId + Time.frameCount) % 400 == 0)
                Debug.Log($"[PR] NPC dormido nombre={nombre} mapa={mapa} jugadores={(JugadorDatos.todosLosJugadores != null ? JugadorDatos.todosLosJugadores.Count : 0)}");
            if (((int)netId + Time.frameCount) % 16 == 0)
                SincronizarMapaDesdePadre();
            return;
        }

        DormirFisicaIdle(false);
        LiberarPveSiDuenioSeFue();
        if (bonoDueñoUsuarioId > 0 || rolEventoNpc == 50)
            ServidorAsegurarPadreInstanciaBono();
        SincronizarMapaDesdePadre();
        // Recomputed because the parent sync above may have changed the map code.
        mapa = MapaDeEsteNpc();

        // A sinking ship stays pinned at its anchor until its destroy coroutine runs.
        if (_hundiendo || hp <= 0)
        {
            MantenerPosicionCombate();
            return;
        }
        if (EsNpcMapaBono())
        {
            TickMapaBono();
            return;
        }
        if (EsNpcBotinPorDanio())
        {
            TickCapitanJack();
            return;
        }
        // Repeats the presence check with the refreshed map code.
        if (!NPCSpawner.HayJugadorEnMapa(mapa) && !EstaEnCombateConJugador() && !HayJugadorCercaParaPatrulla())
            return;

        // Holds position while in combat. Otherwise it clears the anchor flag so the next hold
        // captures the new spot, and patrols.
        if (EstaEnCombateConJugador())
            MantenerPosicionCombate();
        else
        {
            _paradoEnCombate = false;
            MoverPatrulla();
        }

        if (Time.time < _proxAi) return;
        // Staggered AI interval: 0.2 s plus 0.03 s per step of netId % 7. netId 10 gives 10 % 7 =
        // 3, so 0.29 s.
        _proxAi = Time.time + 0.2f + (netId % 7) * 0.03f;
        TickCombate();
    }

    public bool EsNpcMapaBono()
    {
        // Role 50 or a map code that MapaRutas considers a bonus map.
        if (rolEventoNpc == 50) return true;
        return MapaRutas.EsMapaBono(MapaDeEsteNpc());
    }

    public bool EsCapitanJack() => rolEventoNpc == 60;
    public bool EsAlmiranteJack() => rolEventoNpc == AlmiranteJackServidor.RolAlmirante;
    public bool EsTipoJack() => rolEventoNpc == 60 || rolEventoNpc == AlmiranteJackServidor.RolAlmirante;
    public bool EsDragon() => rolEventoNpc == 62;
    public bool EsNpcBotinPorDanio() => EsTipoJack() || EsDragon();
    /// <summary>
    /// True only after a loot-by-damage NPC has sunk and before its deferred reward is paid,
    /// letting late bullets still add to the damage table.
    /// </summary>
    public bool AceptaDanioLagJack => EsNpcBotinPorDanio() && _recompensaJackPendiente;

    /// <summary>
    /// Loot-by-damage tick. Target selection is throttled, but movement runs every frame. The
    /// dragon only answers players in its attacker table, after pruning stale ones. Jack types
    /// first take the nearest living player in range even without being attacked, then fall back to
    /// attackers.
    /// </summary>
    [Server]
    void TickCapitanJack()
    {
        if (Time.time >= _proxAi)
        {
            _proxAi = Time.time + 0.18f + (netId % 7) * 0.02f;
            if (EsDragon())
                LimpiarAtacantesInactivos();
            var jd = EsDragon() ? BuscarAtacanteActivo() : BuscarJugadorEnRangoDisparo();
            if (jd == null && !EsDragon())
                jd = BuscarAtacanteActivo();
            if (jd == null)
            {
                _objetivoFuego = null;
                _paradoEnCombate = false;
            }
            else
            {
                _objetivoFuego = jd.gameObject;
                // Shot interval with a 2.5 s fallback.
                float iv = intervaloDisparoCfg > 0.3f ? intervaloDisparoCfg : 2.5f;
                if (Time.time >= tiempoDisparo)
                {
                    DispararAJugador(jd);
                    tiempoDisparo = Time.time + iv;
                }
            }
        }

        if (_objetivoFuego != null)
            MantenerPosicionCombateJack();
        else
            MoverPatrullaCapitanJack();
    }

    /// <summary>
    /// Captures a zone-clamped anchor once, then clamps it again on every frame it is applied.
    /// </summary>
    [Server]
    void MantenerPosicionCombateJack()
    {
        if (!_paradoEnCombate)
        {
            _posCombate = SpawnZonaMapa.CapitanJack.ClampLocal(transform.localPosition);
            _paradoEnCombate = true;
            direccionMovimiento = Vector2.zero;
        }
        transform.localPosition = SpawnZonaMapa.CapitanJack.ClampLocal(_posCombate);
    }

    /// <summary>
    /// Heads toward a point 8 units ahead and lets the island resolver bend the step. If the
    /// resolved step deviates by more than about 81° (dot below 0.15), that direction is adopted.
    /// Leaving the CapitanJack rectangle flips the matching direction component and clamps the
    /// position, e.g. x beyond XMax reverses x.
    /// </summary>
    [Server]
    void MoverPatrullaCapitanJack()
    {
        if (direccionMovimiento.sqrMagnitude < 0.01f)
            direccionMovimiento = Random.insideUnitCircle.normalized;

        const float minX = SpawnZonaMapa.CapitanJack.XMin;
        const float maxX = SpawnZonaMapa.CapitanJack.XMax;
        const float minY = SpawnZonaMapa.CapitanJack.YMin;
        const float maxY = SpawnZonaMapa.CapitanJack.YMax;
        Vector3 pos = transform.localPosition;
        if (!SpawnZonaMapa.CapitanJack.EstaDentro(pos))
            pos = SpawnZonaMapa.CapitanJack.ClampLocal(pos);

        float paso = VelocidadMovimientoActual() * Time.deltaTime;
        var origen = (Vector2)pos;
        var dest = origen + direccionMovimiento.normalized * 8f;
        var resuelto = IslaLayout.ResolverPasoLocal(
            MapaDeEsteNpc(), origen, dest, paso, true, ref _islaSentidoRodear);
        var delta = resuelto - origen;
        if (delta.sqrMagnitude > 1e-4f && Vector2.Dot(delta.normalized, direccionMovimiento) < 0.15f)
            direccionMovimiento = delta.normalized;
        pos = new Vector3(resuelto.x, resuelto.y, 0);
        if (pos.x < minX || pos.x > maxX)
        {
            direccionMovimiento.x = -direccionMovimiento.x;
            pos.x = Mathf.Clamp(pos.x, minX, maxX);
        }
        if (pos.y < minY || pos.y > maxY)
        {
            direccionMovimiento.y = -direccionMovimiento.y;
            pos.y = Mathf.Clamp(pos.y, minY, maxY);
        }
        transform.localPosition = pos;
        EvitarIslaTrasMover();
        ActualizarRotacionVisualNpc(direccionMovimiento);
    }

    /// <summary>
    /// Nearest living player within RangoRespuestaSq who shares the combat map or the map code.
    /// Entries in the player list without a JugadorDisparo are skipped.
    /// </summary>
    [Server]
    JugadorDisparo BuscarJugadorEnRangoDisparo()
    {
        JugadorDatos.AsegurarListaServidor();
        string miMapa = MapaDeEsteNpc();
        float rangoSq = RangoRespuestaSq();
        JugadorDisparo mejor = null;
        float mejorDist = float.MaxValue;
        for (int i = 0; i < JugadorDatos.todosLosJugadores.Count; i++)
        {
            var jd = JugadorDatos.todosLosJugadores[i];
            if (jd == null) continue;
            if (!MapaRutas.MismoMapaCombate(jd.gameObject, gameObject)
                && !MapaRutas.MismoCodigo(jd.MapaEfectivo(), miMapa))
                continue;
            var vida = jd.GetComponent<JugadorVida>();
            if (vida != null && (vida.estaMuerto || vida.hp <= 0 || vida.EstaHundido))
                continue;
            var jv = jd.GetComponent<JugadorDisparo>();
            if (jv == null) continue;
            float d = DistanciaCombateSq(jd.transform);
            if (d > rangoSq) continue;
            if (d < mejorDist)
            {
                mejorDist = d;
                mejor = jv;
            }
        }
        return mejor;
    }

    /// <summary>
    /// Bonus-map tick, run every frame. With no owner or player it holds and logs every 90 frames.
    /// It chases while farther than max(2, 6 × 0.72) = 4.32 units and fires within 6. Between 4.32
    /// and 6 it both chases and fires; inside 4.32 it holds and fires.
    /// </summary>
    [Server]
    void TickMapaBono()
    {
        var jd = BuscarJugadorMapaBonoMasCercano();
        if (jd == null)
        {
            _objetivoFuego = null;
            _paradoEnCombate = false;
            MantenerPosicionCombate();
            if (bonoDueñoUsuarioId > 0 && Time.frameCount % 90 == 0)
                DiagnosticoMapaBono.Log(
                    $"NPC sin dueño visible dueñoId={bonoDueñoUsuarioId} mapa={MapaDeEsteNpc()} padre={(transform.parent != null ? transform.parent.name : "?")}");
            return;
        }
        _objetivoFuego = jd.gameObject;

        var zona = SpawnZonaMapa.RaizMapaDe(transform);
        var zonaJ = SpawnZonaMapa.RaizMapaDe(jd.transform);
        float d = DistanciaCombateSq(jd.transform);
        float rangoPersecucion = 6f;
        float rangoReanudarPersecucion = Mathf.Max(2f, rangoPersecucion * 0.72f);

        if (d > rangoReanudarPersecucion * rangoReanudarPersecucion)
        {
            _paradoEnCombate = false;
            Vector2 origen = transform.localPosition;
            string mapaBono = MapaDeEsteNpc();
            Vector2 destLocal;
            // The destination is expressed in this NPC's local space. With the same root or the
            // same bonus room, the player's local position is used, taken directly if the player
            // is a child of that root and otherwise converted. Otherwise the point is converted
            // through this NPC's root, or the NPC stays put.
            if (zona != null && zonaJ != null && (zona == zonaJ || MapaRutas.MismaSalaMapaBono(zona.name, zonaJ.name)))
                destLocal = zonaJ == jd.transform.parent
                    ? (Vector2)jd.transform.localPosition
                    : (Vector2)zonaJ.InverseTransformPoint(jd.transform.position);
            else if (zona != null && jd.transform.parent == zona)
                destLocal = jd.transform.localPosition;
            else if (zona != null)
                destLocal = (Vector2)zona.InverseTransformPoint(jd.transform.position);
            else
                destLocal = origen;
            // Destinations beyond ±53.8 or NaN are rejected: the NPC holds and logs every 60
            // frames.
            const float limiteLocal = 53.8f;
            if (Mathf.Abs(destLocal.x) > limiteLocal || Mathf.Abs(destLocal.y) > limiteLocal
                || float.IsNaN(destLocal.x) || float.IsNaN(destLocal.y))
            {
                if (Time.frameCount % 60 == 0)
                    DiagnosticoMapaBono.Log(
                        $"NPC no persigue: dest loco {destLocal} dist={Mathf.Sqrt(d):F1} padreJ={(jd.transform.parent != null ? jd.transform.parent.name : "?")} padreNpc={(transform.parent != null ? transform.parent.name : "?")}");
                MantenerPosicionCombate();
            }
            else
            {
                var direccion = destLocal - origen;
                if (direccion.sqrMagnitude > 1e-4f)
                {
                    // Keeps at least 0.2 speed so a heavily damaged ship still pursues.
                    float velBono = Mathf.Max(0.2f, VelocidadMovimientoActual());
                    float paso = velBono * Time.deltaTime;
                    Vector2 resuelto = IslaLayout.ResolverPasoLocal(mapaBono, origen, destLocal, paso, true, ref _islaSentidoRodear);
                    var deltaRodear = resuelto - origen;
                    if (deltaRodear.sqrMagnitude > 1e-4f)
                        direccion = deltaRodear.normalized;
                    var nuevo = new Vector3(resuelto.x, resuelto.y, 0f);
                    // Final clamp to ±48.8, inside the ±53.8 acceptance window.
                    float limLocal = 48.8f;
                    nuevo.x = Mathf.Clamp(nuevo.x, -limLocal, limLocal);
                    nuevo.y = Mathf.Clamp(nuevo.y, -limLocal, limLocal);
                    transform.localPosition = nuevo;
                    direccionMovimiento = direccion;
                    EvitarIslaTrasMover();
                    ActualizarRotacionVisualNpc(direccion);
                }
            }
        }
        else
            MantenerPosicionCombate();

        float intervalo = intervaloDisparoCfg > 0.3f ? intervaloDisparoCfg : 2.5f;
        // Compares squared distances: 6 × 6 = 36.
        if (d <= rangoPersecucion * rangoPersecucion && Time.time >= tiempoDisparo)
        {
            DispararAJugador(jd);
            tiempoDisparo = Time.time + intervalo;
        }
    }

    /// <summary>
    /// With an owner id set, only that user qualifies; otherwise any player on the same map. It
    /// returns the nearest living one with no range limit.
    /// </summary>
    [Server]
    JugadorDisparo BuscarJugadorMapaBonoMasCercano()
    {
        JugadorDatos.AsegurarListaServidor();
        string miMapa = MapaDeEsteNpc();
        JugadorDisparo mejor = null;
        float mejorDist = float.MaxValue;
        for (int i = 0; i < JugadorDatos.todosLosJugadores.Count; i++)
        {
            var jd = JugadorDatos.todosLosJugadores[i];
            if (jd == null) continue;

            if (bonoDueñoUsuarioId > 0)
            {
                if (jd.idUsuario != bonoDueñoUsuarioId)
                    continue;
            }
            else if (!MapaRutas.MismoCodigo(jd.MapaEfectivo(), miMapa))
                continue;

            var vida = jd.GetComponent<JugadorVida>();
            if (vida != null && (vida.estaMuerto || vida.hp <= 0 || vida.EstaHundido))
                continue;
            var jv = jd.GetComponent<JugadorDisparo>();
            if (jv == null) continue;
            float d = DistanciaCombateSq(jd.transform);
            if (d < mejorDist)
            {
                mejorDist = d;
                mejor = jv;
            }
        }
        return mejor;
    }

    /// <summary>
    /// The first call captures the anchor and zeroes the heading; later calls keep pinning the
    /// transform to that anchor.
    /// </summary>
    [Server]
    void MantenerPosicionCombate()
    {
        if (!_paradoEnCombate)
        {
            _posCombate = transform.localPosition;
            _posCombate.z = 0;
            _paradoEnCombate = true;
            direccionMovimiento = Vector2.zero;
        }
        transform.localPosition = _posCombate;
    }

    /// <summary>
    /// Same steering as the Jack patrol but bounded by a ±32 square, with the component-flip bounce
    /// at the edges.
    /// </summary>
    [Server]
    void MoverPatrulla()
    {
        if (direccionMovimiento.sqrMagnitude < 0.01f)
            direccionMovimiento = Random.insideUnitCircle.normalized;
        float paso = VelocidadMovimientoActual() * Time.deltaTime;
        var origen = (Vector2)transform.localPosition;
        var dest = origen + direccionMovimiento.normalized * 8f;
        var resuelto = IslaLayout.ResolverPasoLocal(
            MapaDeEsteNpc(), origen, dest, paso, true, ref _islaSentidoRodear);
        var delta = resuelto - origen;
        if (delta.sqrMagnitude > 1e-4f && Vector2.Dot(delta.normalized, direccionMovimiento) < 0.15f)
            direccionMovimiento = delta.normalized;
        var pos = new Vector3(resuelto.x, resuelto.y, 0);
        if (pos.x < -32f || pos.x > 32f) { direccionMovimiento.x = -direccionMovimiento.x; pos.x = Mathf.Clamp(pos.x, -32f, 32f); }
        if (pos.y < -32f || pos.y > 32f) { direccionMovimiento.y = -direccionMovimiento.y; pos.y = Mathf.Clamp(pos.y, -32f, 32f); }
        transform.localPosition = pos;
        EvitarIslaTrasMover();
        ActualizarRotacionVisualNpc(direccionMovimiento);
    }

    /// <summary>
    /// Runs only on maps with an island. If the ship already stands in a blocked spot, it is pushed
    /// out and sent along a tangent. Otherwise it looks 1.5 units ahead and turns tangent when that
    /// point is blocked.
    /// </summary>
    [Server]
    void EvitarIslaTrasMover()
    {
        var zona = SpawnZonaMapa.RaizMapaDe(transform);
        if (zona == null || !IslaBeneficios.MapaTieneIsla(zona.name)) return;
        Vector2 pos = zona.InverseTransformPoint(transform.position);
        Vector2 centro = IslaLayout.CentroLocalDeMapa(zona.name);
        if (IslaLayout.EsBloqueoNpc(zona.name, pos))
        {
            Vector2 fueraNpc = IslaLayout.ExpulsarFueraDiscoNpc(zona.name, pos);
            // huecoDisco is 8 minus the distance from the centre. Above 0.55 the ship jumps
            // straight to the expelled point; otherwise it steps max(0.45, huecoDisco + 0.2). At
            // distance 7.8, huecoDisco is 0.2, so the step is 0.45; at distance 6, huecoDisco is
            // 2, so it is a full jump.
            float huecoDisco = 8f - (pos - centro).magnitude;
            float pasoEmpuje = huecoDisco > 0.55f
                ? (fueraNpc - pos).magnitude
                : Mathf.Max(0.45f, huecoDisco + 0.2f);
            Vector2 empujado = Vector2.MoveTowards(pos, fueraNpc, pasoEmpuje);
            transform.position = zona.TransformPoint(new Vector3(empujado.x, empujado.y, 0));
            pos = empujado;
            var hacia0 = pos - centro;
            if (hacia0.sqrMagnitude < 0.01f) hacia0 = Vector2.up;
            var outward = hacia0.normalized;
            var tan = new Vector2(-outward.y, outward.x);
            // The tangent side follows _islaSentidoRodear. If that is undecided, the side is
            // chosen to match the current heading.
            if (_islaSentidoRodear < 0)
                tan = -tan;
            else if (_islaSentidoRodear == 0 && Vector2.Dot(direccionMovimiento, tan) < 0f)
                tan = -tan;
            direccionMovimiento = tan;
            if (_islaSentidoRodear == 0)
                _islaSentidoRodear = 1;
            return;
        }
        // With no meaningful heading, the look-ahead uses Vector2.up.
        var delante = direccionMovimiento.sqrMagnitude > 0.01f
            ? direccionMovimiento.normalized
            : Vector2.up;
        var miraEn = pos + delante * 1.5f;
        if (!IslaLayout.EsBloqueoNpc(zona.name, miraEn)) return;
        var hacia = pos - centro;
        if (hacia.sqrMagnitude < 0.01f) hacia = Vector2.up;
        var dir = hacia.normalized;
        var derecha = new Vector2(-dir.y, dir.x);
        var izquierda = -derecha;
        if (_islaSentidoRodear > 0)
            direccionMovimiento = derecha;
        else if (_islaSentidoRodear < 0)
            direccionMovimiento = izquierda;
        else
            direccionMovimiento = Vector2.Dot(delante, derecha) >= Vector2.Dot(delante, izquierda)
                ? derecha : izquierda;
    }

    [Server]
    void LimpiarAtacantesInactivos()
    {
        // Stale keys are collected first and removed afterwards, because a Dictionary cannot be
        // modified while it is being enumerated. The list is allocated only if something is stale.
        if (atacantes.Count == 0) return;
        List<JugadorDisparo> borrar = null;
        foreach (var kv in atacantes)
        {
            if (Time.time - kv.Value > 10f)
            {
                if (borrar == null) borrar = new List<JugadorDisparo>();
                borrar.Add(kv.Key);
            }
        }
        if (borrar == null) return;
        for (int i = 0; i < borrar.Count; i++)
            atacantes.Remove(borrar[i]);
    }

    /// <summary>
    /// Generic combat tick. Normal NPCs shoot only the nearest valid player in their attacker
    /// table, and only once the cooldown has passed. Event NPCs delegate to TickCombateEvento.
    /// </summary>
    [Server]
    void TickCombate()
    {
        LimpiarAtacantesInactivos();
        LiberarPveSiDuenioSeFue();
        float intervalo = intervaloDisparoCfg > 0.3f ? intervaloDisparoCfg : 3f;

        if (rolEventoNpc > 0)
        {
            TickCombateEvento(intervalo);
            return;
        }

        var atacante = BuscarAtacanteActivo();
        if (atacante == null)
        {
            _objetivoFuego = null;
            return;
        }

        _objetivoFuego = atacante.gameObject;
        if (Time.time < tiempoDisparo) return;
        DispararAJugador(atacante);
        tiempoDisparo = Time.time + intervalo;
    }

    /// <summary>
    /// During cooldown it keeps the current event target if still valid, and resets everything once
    /// no attacker is valid. When ready it picks a target, counts a streak hit only if the shot
    /// landed, and restarts the cooldown even when the shot was rejected.
    /// </summary>
    [Server]
    void TickCombateEvento(float intervalo)
    {
        if (Time.time < tiempoDisparo)
        {
            if (_objetivoEventoActual != null && PuedeResponderAlAtacante(_objetivoEventoActual))
                _objetivoFuego = _objetivoEventoActual.gameObject;
            else if (!HayAtacanteEventoEnRango())
            {
                _objetivoFuego = null;
                _objetivoEventoActual = null;
                _golpesSeguidosMismoEvento = 0;
            }
            return;
        }

        var atacante = ElegirObjetivoEvento();
        if (atacante == null)
        {
            _objetivoFuego = null;
            _objetivoEventoActual = null;
            _golpesSeguidosMismoEvento = 0;
            return;
        }

        _objetivoFuego = atacante.gameObject;
        if (DispararAJugador(atacante))
            RegistrarGolpeEvento(atacante);

        tiempoDisparo = Time.time + intervalo;
    }

    // ================= PATRULLA =================
    [Server]
    void PatrullarMapaCompleto()
    {
        // Trasladador: movimiento rápido para que sea realmente difícil de cazar.
        const float velTraslador = 1.1f;
        // Trasladador roaming uses a fixed speed, unaffected by health, in a ±34 square. It uses
        // the same island steering and edge bounce as the normal patrol.
        if (direccionMovimiento.sqrMagnitude < 0.01f)
            direccionMovimiento = Random.insideUnitCircle.normalized;

        float paso = velTraslador * Time.deltaTime;
        var origen = (Vector2)transform.localPosition;
        var dest = origen + direccionMovimiento.normalized * 8f;
        var resuelto = IslaLayout.ResolverPasoLocal(
            MapaDeEsteNpc(), origen, dest, paso, true, ref _islaSentidoRodear);
        var delta = resuelto - origen;
        if (delta.sqrMagnitude > 1e-4f && Vector2.Dot(delta.normalized, direccionMovimiento) < 0.15f)
            direccionMovimiento = delta.normalized;
        var pos = new Vector3(resuelto.x, resuelto.y, 0);
        if (pos.x < -34f || pos.x > 34f)
        {
            direccionMovimiento.x = -direccionMovimiento.x;
            pos.x = Mathf.Clamp(pos.x, -34f, 34f);
        }
        if (pos.y < -34f || pos.y > 34f)
        {
            direccionMovimiento.y = -direccionMovimiento.y;
            pos.y = Mathf.Clamp(pos.y, -34f, 34f);
        }
        transform.localPosition = pos;
        EvitarIslaTrasMover();
        ActualizarRotacionVisualNpc(direccionMovimiento);
    }

    // 🔹 Rotación visual del NPC según la dirección del movimiento
    [Server]
    void ActualizarRotacionVisualNpc(Vector2 direccion)
    {
        // Applies the heading locally at once but writes the SyncVar only when it moved 3° or
        // more. Going from 90° to 92° is not sent.
        if (direccion.sqrMagnitude < 0.0001f) return;

        // Ángulo en grados (0° mira a la derecha)
        float angulo = Mathf.Atan2(direccion.y, direccion.x) * Mathf.Rad2Deg;
        NpcDiseño.Asegurar(gameObject)?.AplicarRotacionVisual(angulo, false);
        if (Mathf.Abs(Mathf.DeltaAngle(rotacionVisualZ, angulo)) >= 3f)
            rotacionVisualZ = angulo;
    }

    void OnRotacionVisualNpcCambiada(float _, float nuevo)
    {
        // The server already applied this rotation in ActualizarRotacionVisualNpc.
        if (isServer) return;
        NpcDiseño.Asegurar(gameObject)?.AplicarRotacionVisual(nuevo, false);
    }
    /// <summary>
    /// A bonus-instance NPC always takes its owner's instance code. Others take the code derived
    /// from their parent hierarchy, and an assignment happens only when that code differs.
    /// </summary>
    [Server]
    void SincronizarMapaDesdePadre()
    {
        if (bonoDueñoUsuarioId > 0)
        {
            string codBono = MapaBonoInstancia.CodigoPara(bonoDueñoUsuarioId);
            if (!string.IsNullOrEmpty(codBono) && mapaActual != codBono)
                AsignarMapaActualServidor(codBono);
            return;
        }
        string m = CodigoDeEntidadCache();
        if (string.IsNullOrEmpty(m)) return;
        // Instancia bono: nunca debe volver a Bono1–Bono7 (referencia huérfana).
        if (MapaBonoInstancia.EsInstancia(mapaActual)
            && MapaRutas.EsMapaBono(m)
            && !MapaBonoInstancia.EsInstancia(m))
            return;
        // Writes through AsignarMapaActualServidor so interest management is notified on a
        // dedicated server as well.
        if (!MapaRutas.MismoCodigo(mapaActual, m))
            AsignarMapaActualServidor(m);
    }

    /// <summary>
    /// Makes sure the owner's bonus instance exists and moves the NPC under it. The local position
    /// is kept unless it lies beyond ±40, in which case a water position inside the zone is chosen.
    /// </summary>
    [Server]
    void ServidorAsegurarPadreInstanciaBono()
    {
        if (bonoDueñoUsuarioId <= 0) return;
        string codigo = MapaBonoInstancia.CodigoPara(bonoDueñoUsuarioId);
        if (string.IsNullOrEmpty(mapaActual) || !MapaBonoInstancia.EsInstancia(mapaActual))
            AsignarMapaActualServidor(codigo);
        Transform zona = MapaBonoInstancia.Asegurar(bonoDueñoUsuarioId);
        if (zona == null)
            zona = MapasDesdeAdmin.Buscar(codigo);
        if (zona == null || transform.parent == zona) return;
        Vector3 local = transform.localPosition;
        local.z = 0f;
        if (Mathf.Abs(local.x) > 40f || Mathf.Abs(local.y) > 40f)
            local = SpawnZonaMapa.PosicionLocalAgua(zona, codigo, transform);
        // SetParent with worldPositionStays false, then local position and rotation are written
        // explicitly.
        transform.SetParent(zona, false);
        transform.localPosition = local;
        transform.localRotation = Quaternion.identity;
    }

    Transform _padreCodigoCache;
    string _codigoEntidadCache;

    string MapaDeEsteNpc()
    {
        // Priority order: bonus-instance code in mapaActual, parent-derived code, mapaActual,
        // NPCVisibilidad.mapaAsignado, then "".
        if (!string.IsNullOrEmpty(mapaActual) && MapaBonoInstancia.EsInstancia(mapaActual))
            return mapaActual;
        string m = CodigoDeEntidadCache();
        if (!string.IsNullOrEmpty(m)) return m;
        if (!string.IsNullOrEmpty(mapaActual)) return mapaActual;
        var vis = GetComponent<NPCVisibilidad>();
        if (vis != null && !string.IsNullOrEmpty(vis.mapaAsignado))
            return vis.mapaAsignado;
        return "";
    }

    /// <summary>Cachea el código del padre para no recorrer la jerarquía en cada Update/disparo.</summary>
    string CodigoDeEntidadCache()
    {
        // The cache is reused only while the parent is unchanged and the cached code is non-empty.
        // An empty result is recomputed on every call.
        var t = transform.parent;
        if (t == _padreCodigoCache && !string.IsNullOrEmpty(_codigoEntidadCache))
            return _codigoEntidadCache;
        _padreCodigoCache = t;
        _codigoEntidadCache = MapaRutas.CodigoDeEntidad(transform);
        return _codigoEntidadCache;
    }

    float RangoRespuestaSq()
    {
        // Example: rangoAgresion 6 gives 36. For a dragon the body radius is added with a floor of
        // 12, so at least 144.
        float r = rangoAgresion > 0.1f ? rangoAgresion : 6f;
        r = Mathf.Clamp(r, 1f, 40f);
        if (EsDragon())
        {
            r += RadioCuerpoDragon();
            r = Mathf.Max(r, 12f);
        }
        return r * r;
    }

    /// <summary>
    /// Half the collider extent times the absolute world scale, taking the larger axis. A 4×2 box
    /// at scale 1 gives 2. If that is 0.4 or less, the radius comes from tamanoVisual × 3.2,
    /// clamped to [1.6, 12].
    /// </summary>
    float RadioCuerpoDragon()
    {
        var col = GetComponent<BoxCollider2D>();
        if (col != null)
        {
            var s = transform.lossyScale;
            float rx = col.size.x * 0.5f * Mathf.Max(0.01f, Mathf.Abs(s.x));
            float ry = col.size.y * 0.5f * Mathf.Max(0.01f, Mathf.Abs(s.y));
            float r = Mathf.Max(rx, ry);
            if (r > 0.4f) return Mathf.Clamp(r, 0.4f, 18f);
        }
        return Mathf.Clamp(
            EliteModels.FactorDesdeTamano(tamanoVisual) * 3.2f, 1.6f, 12f);
    }

    bool PuedeResponderAlAtacante(JugadorDisparo jd)
    {
        // Rejects null or dead players and players in Tortuga. Players on another map are rejected
        // unless a code is empty, the codes match, or both are in the same bonus room. Survivors
        // must be within RangoRespuestaSq.
        if (jd == null) return false;
        var vida = jd.GetComponent<JugadorVida>();
        if (vida != null && (vida.estaMuerto || vida.hp <= 0)) return false;
        var jdatos = jd.GetComponent<JugadorDatos>();
        string mapaJugador = jdatos != null ? jdatos.MapaEfectivo() : "";
        string miMapa = MapaDeEsteNpc();
        if (MapaRutas.EsTortuga(mapaJugador)) return false;
        if (!MapaRutas.MismoMapaCombate(jd.gameObject, gameObject)
            && !string.IsNullOrEmpty(miMapa)
            && !string.IsNullOrEmpty(mapaJugador)
            && !MapaRutas.MismoCodigo(miMapa, mapaJugador)
            && !MapaRutas.MismaSalaMapaBono(miMapa, mapaJugador)) return false;
        return DistanciaCombateSq(jd.transform) <= RangoRespuestaSq();
    }

    bool HayAtacanteEventoEnRango()
    {
        // Stops at the first valid attacker.
        if (atacantes.Count == 0) return false;
        foreach (var kv in atacantes)
        {
            if (PuedeResponderAlAtacante(kv.Key))
                return true;
        }
        return false;
    }

    [Server]
    void RecolectarAtacantesEventoValidos()
    {
        // Refills the shared buffer with every attacker that passes PuedeResponderAlAtacante.
        _candidatosEvento.Clear();
        foreach (var kv in atacantes)
        {
            if (PuedeResponderAlAtacante(kv.Key))
                _candidatosEvento.Add(kv.Key);
        }
    }

    [Server]
    JugadorDisparo ElegirObjetivoEvento()
    {
        // One candidate is returned directly. With several, the current target is removed once its
        // streak reaches MaxGolpesSeguidosMismoEvento, then the pick is uniform at random among
        // the rest.
        RecolectarAtacantesEventoValidos();
        int validos = _candidatosEvento.Count;
        if (validos == 0) return null;
        if (validos == 1) return _candidatosEvento[0];

        if (_objetivoEventoActual != null
            && _golpesSeguidosMismoEvento >= MaxGolpesSeguidosMismoEvento)
        {
            for (int i = _candidatosEvento.Count - 1; i >= 0; i--)
            {
                if (_candidatosEvento[i] == _objetivoEventoActual)
                    _candidatosEvento.RemoveAt(i);
            }
            if (_candidatosEvento.Count == 0)
                RecolectarAtacantesEventoValidos();
        }

        return _candidatosEvento[Random.Range(0, _candidatosEvento.Count)];
    }

    [Server]
    void RegistrarGolpeEvento(JugadorDisparo objetivo)
    {
        // Ignored for non-event NPCs. The same target increments the streak; a new target restarts
        // it at 1.
        if (rolEventoNpc <= 0 || objetivo == null) return;
        if (objetivo == _objetivoEventoActual)
        {
            _golpesSeguidosMismoEvento++;
            return;
        }
        _objetivoEventoActual = objetivo;
        _golpesSeguidosMismoEvento = 1;
    }

    [Server]
    JugadorDisparo BuscarAtacanteActivo()
    {
        // Nearest valid attacker. The <= comparison lets a later entry win a tie.
        if (atacantes.Count == 0) return null;
        JugadorDisparo mejor = null;
        float mejorDist = float.MaxValue;
        foreach (var kv in atacantes)
        {
            var jd = kv.Key;
            if (!PuedeResponderAlAtacante(jd)) continue;
            float d = DistanciaCombateSq(jd.transform);
            if (d <= mejorDist)
            {
                mejorDist = d;
                mejor = jd;
            }
        }
        return mejor;
    }

    float DistanciaLocalSq(Transform jugador) => DistanciaCombateSq(jugador);

    /// <summary>
    /// NPC asegurado por UN jugador en mapas PVE: otro no puede atacarlo mientras esté vivo y
    /// el dueño siga en combate. Mapa Fuerte y Mapa Mundo: todos pueden.
    /// </summary>
    public bool EstaAseguradoPvePorOtro(uint miNetId)
    {
        // Returns false for a zero caller id, no lock, event or trasladador NPCs, non-PVE maps
        // (either code), or the lock owner itself. It works on clients because the lock is a
        // SyncVar.
        if (miNetId == 0 || _pveAseguradoNetId == 0) return false;
        if (rolEventoNpc != 0 || esTrasladador) return false;
        string m1 = MapaDeEsteNpc();
        string m2 = mapaActual ?? "";
        bool esPve = MapaRutas.EsZonaPve(m1) || MapaRutas.EsZonaPve(m2);
        if (!esPve) return false;
        if (_pveAseguradoNetId == miNetId) return false;
        // Cliente sin isServer: si el dueño aún no es visible localmente, no bloquear HUD/JS.
        if (!isServer && !NetworkClient.spawned.ContainsKey(_pveAseguradoNetId))
            return false;
        // Blocked only when all the exemptions above failed.
        return true;
    }

    bool UsaAseguradoPve()
    {
        // The lock applies only to regular NPCs whose effective map is a PVE zone.
        if (rolEventoNpc != 0 || esTrasladador) return false;
        return MapaRutas.EsZonaPve(MapaDeEsteNpc());
    }

    [Server]
    public bool OtroJugadorAseguraPve(GameObject atacante)
    {
        // Releases a stale lock first, so a departed owner never blocks others. While a lock is
        // held, an attacker that does not resolve to a player is refused.
        LiberarPveSiDuenioSeFue();
        if (!UsaAseguradoPve()) return false;
        if (_pveAseguradoNetId == 0) return false;
        var jd = ResolverJugadorAtacante(atacante);
        if (jd == null) return true; // NPC bot o no-jugador intentando atacar
        return jd.netId != _pveAseguradoNetId;
    }

    [Server]
    void ReclamarPve(JugadorDisparo jugador)
    {
        // Takes a free lock or refreshes the owner's; it never steals a lock held by someone else.
        if (jugador == null || !UsaAseguradoPve()) return;
        LiberarPveSiDuenioSeFue();
        if (_pveAseguradoNetId == 0 || _pveAseguradoNetId == jugador.netId)
            _pveAseguradoNetId = jugador.netId;
    }

    [Server]
    void LiberarPveSiDuenioSeFue()
    {
        // Leaving PVE drops the lock outright. Otherwise it is dropped when DuenioPveSeFue says
        // the owner left.
        if (_pveAseguradoNetId == 0) return;
        if (!UsaAseguradoPve())
        {
            _pveAseguradoNetId = 0;
            return;
        }
        var dueño = DuenioPve();
        if (DuenioPveSeFue(dueño))
            _pveAseguradoNetId = 0;
    }

    [Server]
    JugadorDisparo DuenioPve()
    {
        if (_pveAseguradoNetId == 0) return null;
        // Resolves the owner from the server's spawned table, checking the identity object and
        // then its parents.
        if (NetworkServer.spawned.TryGetValue(_pveAseguradoNetId, out var id) && id != null)
        {
            return id.GetComponent<JugadorDisparo>()
                   ?? id.GetComponentInParent<JugadorDisparo>();
        }
        return null;
    }

    [Server]
    bool DuenioPveSeFue(JugadorDisparo dueño)
    {
        // The owner counts as gone if missing or dead or sunk. It also counts as gone if on
        // another map (by mapaActual, not MapaEfectivo), with no hit in 8 s, or beyond max(16,
        // weapon range × 1.45). A range of 10 gives 16; a range of 20 gives 29.
        if (dueño == null) return true;
        var vida = dueño.GetComponent<JugadorVida>();
        if (vida != null && (vida.estaMuerto || vida.EstaHundido || vida.hp <= 0))
            return true;

        var jdat = dueño.GetComponent<JugadorDatos>();
        string mapaDueño = jdat != null ? jdat.mapaActual : "";
        string miMapa = MapaDeEsteNpc();
        if (!string.IsNullOrEmpty(miMapa) && !string.IsNullOrEmpty(mapaDueño)
            && !MapaRutas.MismoCodigo(miMapa, mapaDueño)
            && !MapaRutas.MismaSalaMapaBono(miMapa, mapaDueño))
            return true;

        bool fueraDeCombate = !atacantes.ContainsKey(dueño)
                               || Time.time - atacantes[dueño] > 8f;
        var hab = dueño.GetComponent<JugadorHabilidades>();
        float rango = Mathf.Max(16f, JugadorHabilidades.RangoDisparoDe(hab) * 1.45f);
        bool muyLejos = DistanciaCombateSq(dueño.transform) > rango * rango;
        return fueraDeCombate || muyLejos;
    }

    float DistanciaCombateSq(Transform jugador)
    {
        // A null or huge distance (at least half of float.MaxValue) maps straight to MaxValue, so
        // squaring never overflows to infinity.
        if (jugador == null) return float.MaxValue;
        float dist = MapaRutas.DistanciaCombate(transform, jugador);
        if (dist >= float.MaxValue * 0.5f) return float.MaxValue;
        return dist * dist;
    }

    [Server]
    public void RecibirDanio(int danio, GameObject atacante)
    {
        RecibirDanio(danio, atacante, false, false);
    }

    [Server]
    public void RecibirDanio(int danio, GameObject atacante, bool golpeConPolvoraAtacante)
    {
        RecibirDanio(danio, atacante, golpeConPolvoraAtacante, false);
    }

    /// <summary>
    /// Stops the ship at its current spot, records the player in the attacker table and claims the
    /// PVE lock. A first hit delays the reply by a full interval: a new attacker on a normal NPC,
    /// or the first attacker on an event NPC. Jack types never get this delay.
    /// </summary>
    [Server]
    public void MarcarBajoFuego(GameObject atacante)
    {
        if (esTrasladador) return;
        if (!MapaRutas.MismoMapaCombate(atacante, gameObject)) return;
        if (OtroJugadorAseguraPve(atacante)) return;
        tiempoUltimoDanio = Time.time;
        direccionMovimiento = Vector2.zero;
        if (!_paradoEnCombate)
        {
            _posCombate = transform.localPosition;
            _posCombate.z = 0;
            _paradoEnCombate = true;
        }
        transform.localPosition = _posCombate;
        if (OtroJugadorAseguraPve(atacante)) return;
        var jd = ResolverJugadorAtacante(atacante);
        if (jd == null) return;
        bool esNuevo = !atacantes.ContainsKey(jd);
        atacantes[jd] = Time.time;
        if (rolEventoNpc <= 0)
            _objetivoFuego = jd.gameObject;
        ReclamarPve(jd);

        bool eventoOpeningHit = rolEventoNpc > 0 && esNuevo && atacantes.Count == 1;
        if (!EsTipoJack() && ((rolEventoNpc <= 0 && esNuevo) || eventoOpeningHit))
        {
            float iv = intervaloDisparoCfg > 0.3f ? intervaloDisparoCfg : 3f;
            tiempoDisparo = Time.time + iv;
        }
    }

    [Server]
    public void RecibirDanio(int danio, GameObject atacante, bool golpeConPolvoraAtacante, bool esImpactoCohete)
    {
        // Guard order matters. Trasladador first; then, for a sunk ship, late damage goes to the
        // loot credit. Then hits from another map and PVE-locked hits are rejected, each leaving
        // UltimoDanioAplicado at 0.
        if (esTrasladador) { UltimoDanioAplicado = 0; return; }
        if (_hundiendo || hp <= 0)
        {
            CreditarDanioLagJack(danio, atacante);
            return;
        }
        if (!MapaRutas.MismoMapaCombate(atacante, gameObject))
        {
            UltimoDanioAplicado = 0;
            DiagnosticoMapaBono.LogSiempre("NPC.RecibirDanio bloqueado: " + DiagnosticoMapaBono.ResumenCombate(atacante, gameObject));
            return;
        }
        if (OtroJugadorAseguraPve(atacante)) { UltimoDanioAplicado = 0; return; }

        int hpAntes = Mathf.Max(0, hp);
        int danioEntrada = Mathf.Max(0, danio);
        // Damage is capped at the remaining HP: hp 30 and a hit of 50 apply 30. Loot-by-damage
        // NPCs still credit the full 50 to the damage table.
        int dañoAplicado = Mathf.Min(danioEntrada, hpAntes);
        int danioXpPorDaño = EsNpcBotinPorDanio() ? danioEntrada : dañoAplicado;
        UltimoDanioAplicado = dañoAplicado;

        hp -= dañoAplicado;
        hp = Mathf.Max(0, hp);

        MarcarBajoFuego(atacante);
        var jdAtk = ResolverJugadorAtacante(atacante);
        SumarDanioAtacante(jdAtk, danioXpPorDaño, true);

        // Siempre sincronizar barra tras el golpe (incluido 0 HP y hundido).
        RpcActualizarVidaVisual(hp);

        // The _hundiendo flag makes the sinking path run only once even if several hits reach 0.
        if (hp <= 0)
        {
            if (_hundiendo) return;
            _hundiendo = true;
            ReportarMisionNpcHundido(jdAtk);
            // Random.Range with ints excludes the maximum, hence +1 so oroMax can drop. Pearl
            // bounds are ordered first, and a non-positive upper bound gives 0 pearls.
            int oro = UnityEngine.Random.Range(oroMin, oroMax + 1);
            int perlasLo = Mathf.Min(perlasMin, perlasMax);
            int perlasHi = Mathf.Max(perlasMin, perlasMax);
            int perlas = perlasHi > 0 ? UnityEngine.Random.Range(perlasLo, perlasHi + 1) : 0;

            // Loot-by-damage NPCs defer payment so late bullets can still be credited. Other NPCs
            // pay at once, with the last hitter as winner.
            if (EsNpcBotinPorDanio())
            {
                _recompensaJackPendiente = true;
                _jackOroPend = oro;
                _jackExpPend = exp;
                _jackPerlasPend = perlas;
                _jackPelPend = pelRecompensa;
                _jackUltimoGolpe = jdAtk;
                // Caps the damage that can still be credited after sinking at max(hpMax, this
                // final hit).
                _jackOverkillRestante = Mathf.Max(hpMax, danioEntrada);
                RpcHundirVisual();
                StartCoroutine(CoJackLagYHundir());
            }
            else
            {
                RepartirRecompensaEntreAtacantes(oro, exp, perlas, pelRecompensa, jdAtk);
                if (rolEventoNpc == 2)
                    EventoJefeServidor.Instance?.EvaluarRecompensasJefePorMuerte(this, jdAtk);
                ContarMuerteEventoSiAplica();
                StartCoroutine(CoHundirTrasVueloBala());
                RpcHundirVisual();
            }
        }
    }

    /// <summary>Daño tras haber caído por lag: sumar al historial y ocultar número (cobro por daño total).</summary>
    [Server]
    void CreditarDanioLagJack(int danio, GameObject atacante)
    {
        // Example: with 100 overkill remaining, a 70 hit credits 70 and leaves 30, so a following
        // 50 hit credits 30. Late damage is not reported to missions.
        if (!AceptaDanioLagJack)
        {
            UltimoDanioAplicado = 0;
            return;
        }
        if (!MapaRutas.MismoMapaCombate(atacante, gameObject) || OtroJugadorAseguraPve(atacante))
        {
            UltimoDanioAplicado = 0;
            return;
        }
        int extra = Mathf.Min(Mathf.Max(0, danio), Mathf.Max(0, _jackOverkillRestante));
        if (extra <= 0)
        {
            UltimoDanioAplicado = 0;
            return;
        }
        _jackOverkillRestante -= extra;
        UltimoDanioAplicado = extra;
        SumarDanioAtacante(ResolverJugadorAtacante(atacante), extra, false);
    }

    [Server]
    void SumarDanioAtacante(JugadorDisparo jugador, int cantidad, bool reportarMision)
    {
        if (jugador == null || cantidad <= 0) return;
        // Varios componentes del mismo usuario: unificar por id_usuario.
        int uid = IdUsuarioDe(jugador);
        // Reuses an existing entry of the same user so their damage accumulates on one key.
        if (uid > 0)
        {
            foreach (var kv in _danioPorJugador)
            {
                if (kv.Key == null || kv.Key == jugador) continue;
                if (IdUsuarioDe(kv.Key) != uid) continue;
                jugador = kv.Key;
                break;
            }
        }
        if (!_danioPorJugador.ContainsKey(jugador)) _danioPorJugador[jugador] = 0;
        _danioPorJugador[jugador] += cantidad;
        // Mission and season reporting happens only for live hits and known users, and the counter
        // depends on the role.
        if (!reportarMision || uid <= 0) return;
        if (EsCapitanJack())
        {
            MisionesServicio.ReportarDanoCapitanJack(uid, cantidad);
            TemporadaServicio.Reportar(uid, "danio_jack", cantidad);
        }
        else if (EsAlmiranteJack())
        {
            MisionesServicio.ReportarDanoCapitanJack(uid, cantidad);
            TemporadaServicio.Reportar(uid, "danio_almirante", cantidad);
        }
        else if (EsDragon())
        {
            MisionesServicio.ReportarDanoNpc(uid, cantidad);
            TemporadaServicio.Reportar(uid, "danio_dragon", cantidad);
        }
        else
            MisionesServicio.ReportarDanoNpc(uid, cantidad);
    }

    void ContarMuerteEventoSiAplica()
    {
        // Called from several death paths; the flag lets the event system be notified only once.
        if (_muerteEventoContada || rolEventoNpc <= 0)
            return;
        _muerteEventoContada = true;
        EventoJefeServidor.Instance?.NotificarMuerteEventoNpc(this);
    }

    /// <summary>
    /// Waits for the bullet flight time plus 0.25 s before removal from the spawner list and
    /// network destruction.
    /// </summary>
    IEnumerator CoHundirTrasVueloBala()
    {
        yield return new WaitForSeconds(CombateBalance.TiempoVueloBalaActual() + 0.25f);
        ContarMuerteEventoSiAplica();
        if (spawner != null) spawner.QuitarDeLista(gameObject);
        NetworkServer.Destroy(gameObject);
    }

    /// <summary>
    /// Waits the flight time plus 0.85 s to collect late damage, then pays the held reward and
    /// notifies the Jack or Almirante system. After another 0.15 s it destroys the NPC.
    /// </summary>
    IEnumerator CoJackLagYHundir()
    {
        yield return new WaitForSeconds(CombateBalance.TiempoVueloBalaActual() + 0.85f);
        if (_recompensaJackPendiente)
        {
            _recompensaJackPendiente = false;
            RepartirRecompensaEntreAtacantes(
                _jackOroPend, _jackExpPend, _jackPerlasPend, _jackPelPend, _jackUltimoGolpe);
            if (EsCapitanJack())
                AlmiranteJackServidor.Instance?.NotificarJackHundido(this);
            else if (EsAlmiranteJack())
                AlmiranteJackServidor.Instance?.NotificarAlmiranteHundido(this);
            ContarMuerteEventoSiAplica();
        }
        yield return new WaitForSeconds(0.15f);
        if (spawner != null) spawner.QuitarDeLista(gameObject);
        NetworkServer.Destroy(gameObject);
    }

    /// <summary>
    /// Once-only flags: sinking, death explosion, event death count and profile kill count.
    /// </summary>
    bool _hundiendo;
    bool _fxMuerteHecho;
    bool _muerteEventoContada;
    bool _perfilKillContado;

    [ClientRpc]
    void RpcHundirVisual()
    {
        AplicarHundidoVisual();
    }

    [Server]
    public void MostrarNumeroDanio(int cantidad, bool golpeConPolvoraAtacante, bool esImpactoCohete, bool esCritico = false)
    {
        // Non-positive amounts send no RPC.
        if (cantidad <= 0) return;
        RpcMostrarImpacto(cantidad, golpeConPolvoraAtacante, esImpactoCohete, esCritico);
    }

    [Server]
    void RepartirRecompensaEntreAtacantes(int oroTotal, int expTotal, int perlasTotal, int pelTotal, JugadorDisparo ultimoGolpe)
    {
        // Normal NPCs give the whole reward to the last hitter, or else to the first entry in the
        // damage table. Gold is raised 10% and rounded up when the winner's clan owns the island
        // on the winner's map, so 15 becomes 17.
        if (EsNpcBotinPorDanio())
        {
            RepartirRecompensaPorDanio(oroTotal, expTotal, perlasTotal, pelTotal, ultimoGolpe);
            return;
        }

        var ganador = ultimoGolpe;
        if (ganador == null)
        {
            foreach (var kv in _danioPorJugador)
            {
                if (kv.Key != null && kv.Value > 0)
                {
                    ganador = kv.Key;
                    break;
                }
            }
        }
        if (ganador == null) return;

        int oro = oroTotal;
        var nombrePrefab = ganador.GetComponent<MostrarNombreEnPrefab>()
                           ?? ganador.GetComponentInParent<MostrarNombreEnPrefab>();
        if (nombrePrefab != null && nombrePrefab.clanId > 0 && oro > 0
            && IslaBeneficios.JugadorEsDueñoEnMapa(nombrePrefab.clanId, MapaRutas.CodigoDeEntidad(ganador.transform)))
            oro = Mathf.CeilToInt(oro * 1.1f);
        ganador.GanarRecompensa(oro, expTotal, perlasTotal, "Hundiste al NPC " + nombre, pelTotal, rolEventoNpc > 0, false);
    }

    [Server]
    void RepartirRecompensaPorDanio(int oroTotal, int expTotal, int perlasTotal, int pelTotal, JugadorDisparo ultimoGolpe)
    {
        // Players with damage are sorted by damage, descending, and the last hitter is moved to
        // the end. Each of the others gets floor(total × share), and the last one gets the
        // remainder. With 100 gold, A 300 and B 100 damage, and B as last hitter, A gets 75 and B
        // gets 25.
        var participantes = new List<KeyValuePair<JugadorDisparo, int>>(8);
        long danioTotal = 0;
        foreach (var kv in _danioPorJugador)
        {
            if (kv.Key == null || kv.Value <= 0 || kv.Key.GetComponent<JugadorDatos>() == null) continue;
            participantes.Add(kv);
            danioTotal += kv.Value;
        }
        // With no recorded damage, the last hitter receives everything with a weight of 1.
        if (participantes.Count == 0)
        {
            if (ultimoGolpe == null) return;
            participantes.Add(new KeyValuePair<JugadorDisparo, int>(ultimoGolpe, 1));
            danioTotal = 1;
        }

        participantes.Sort((a, b) => b.Value.CompareTo(a.Value));

        // El último golpe va al final y se lleva el resto del reparto.
        if (ultimoGolpe != null)
        {
            for (int i = 0; i < participantes.Count; i++)
            {
                if (participantes[i].Key == ultimoGolpe)
                {
                    var ultimo = participantes[i];
                    participantes.RemoveAt(i);
                    participantes.Add(ultimo);
                    break;
                }
            }
        }

        int oroResto = Mathf.Max(0, oroTotal);
        int expResto = Mathf.Max(0, expTotal);
        int perlasResto = Mathf.Max(0, perlasTotal);
        int pelResto = Mathf.Max(0, pelTotal);

        for (int i = 0; i < participantes.Count; i++)
        {
            var jugador = participantes[i].Key;
            if (jugador == null) continue;

            int oro, xp, perlas, pel;
            // The final participant gets whatever the floors left, so nothing is lost to rounding.
            if (i == participantes.Count - 1 || danioTotal <= 0)
            {
                oro = oroResto;
                xp = expResto;
                perlas = perlasResto;
                pel = pelResto;
            }
            else
            {
                double parte = (double)participantes[i].Value / danioTotal;
                oro = Mathf.FloorToInt((float)(oroTotal * parte));
                xp = Mathf.FloorToInt((float)(expTotal * parte));
                perlas = Mathf.FloorToInt((float)(perlasTotal * parte));
                pel = Mathf.FloorToInt((float)(pelTotal * parte));
                oroResto -= oro;
                expResto -= xp;
                perlasResto -= perlas;
                pelResto -= pel;
            }

            if (oro > 0 || xp > 0 || perlas > 0 || pel > 0)
            {
                var nombrePrefab = jugador.GetComponent<MostrarNombreEnPrefab>()
                                   ?? jugador.GetComponentInParent<MostrarNombreEnPrefab>();
                // The same clan island bonus as for a single winner, applied per share.
                if (nombrePrefab != null && nombrePrefab.clanId > 0 && oro > 0
                    && IslaBeneficios.JugadorEsDueñoEnMapa(nombrePrefab.clanId, MapaRutas.CodigoDeEntidad(jugador.transform)))
                    oro = Mathf.CeilToInt(oro * 1.1f);
                string motivo = participantes.Count > 1
                    ? "Botín del " + nombre + " (tu parte)"
                    : "Hundiste al " + nombre;
                jugador.GanarRecompensa(oro, xp, perlas, motivo, pel, true, EsAlmiranteJack());
            }
        }
    }

    static JugadorDisparo ResolverJugadorAtacante(GameObject atacante)
    {
        // Only objects with a JugadorDisparo, on themselves or a parent, that also carries
        // JugadorDatos count as players.
        if (atacante == null) return null;
        var jd = atacante.GetComponent<JugadorDisparo>();
        if (jd == null)
            jd = atacante.GetComponentInParent<JugadorDisparo>();
        if (jd == null) return null;
        if (jd.GetComponent<JugadorDatos>() == null) return null;
        return jd;
    }

    static int IdUsuarioDe(JugadorDisparo jugador)
    {
        // Prefers JugadorDatos.idUsuario and falls back to JugadorRecompensas. Returns 0 when the
        // user is unknown.
        if (jugador == null) return 0;
        var datos = jugador.GetComponent<JugadorDatos>();
        if (datos != null && datos.idUsuario > 0)
            return datos.idUsuario;
        var recompensas = jugador.GetComponent<JugadorRecompensas>();
        return recompensas != null ? recompensas.idUsuario : 0;
    }

    [ClientRpc]
    void RpcMostrarImpacto(int cantidad, bool golpeConPolvoraAtacante, bool esImpactoCohete, bool esCritico)
    {
        // Clients on another map, or not allowed to see this bonus instance, skip the text. Sizes
        // are 26 for a critical, 24 for a rocket, 22 otherwise.
        var jd = JugadorDatos.localJugador;
        string miMapa = MapaDeEsteNpc();
        if (jd != null)
        {
            string mapaLocal = jd.MapaEfectivo();
            if (!string.IsNullOrEmpty(miMapa) && !string.IsNullOrEmpty(mapaLocal)
                && !MapaRutas.MismoCodigo(mapaLocal, miMapa))
                return;
            if ((MapaRutas.EsMapaBono(miMapa) || MapaRutas.EsMapaBono(mapaLocal))
                && !MapaRutas.LocalPuedeVerInstanciaBono(bonoDueñoUsuarioId))
                return;
        }
        Color col = esCritico
            ? CombateBalance.ColorTextoDanioCritico(golpeConPolvoraAtacante)
            : CombateBalance.ColorTextoDanio(golpeConPolvoraAtacante);
        float size = esCritico ? 26f : (esImpactoCohete ? 24f : 22f);
        MuerteBarcoFX.SpawnTextoDanio(transform.position, cantidad, col, size, false, miMapa, bonoDueñoUsuarioId);
    }

    void OcultarTextoDano()
    {
        if (textoDanoGO != null) textoDanoGO.SetActive(false);
    }

    void OcultarTextoDanoCohete()
    {
        if (textoDanoCoheteGO != null) textoDanoCoheteGO.SetActive(false);
    }

    [ClientRpc]
    void RpcActualizarVidaVisual(int hpServidor)
    {
        // Delivers the server HP directly as an RPC, separate from the hp SyncVar, and forces the
        // bar to it.
        ForzarHpBarraCliente(hpServidor);
    }

    /// <summary>Aliento dragón: partículas en cliente (capa Objects).</summary>
    [ClientRpc]
    void RpcAlientoDragon(Vector3 boca, Vector3 destino)
    {
        // Emits 14 flame, 6 spark and 3 smoke particles along the mouth-to-target direction, then
        // launches a local visual projectile. A zero direction falls back to the right.
        Vector3 dir = destino - boca;
        dir.z = 0f;
        if (dir.sqrMagnitude < 0.0001f) dir = Vector3.right;
        dir.Normalize();
        int capa = FxParticulasMundo.CapaPorNombre("Objects");
        for (int i = 0; i < 14; i++)
        {
            float u = UnityEngine.Random.Range(0f, 1f);
            Vector3 org = boca + dir * (0.02f + u * 0.16f) + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.05f);
            Color col = Color.Lerp(
                new Color(1f, 0.92f, 0.32f, 0.95f), new Color(1f, 0.16f, 0.02f, 0.92f), UnityEngine.Random.Range(0.12f, 1f));
            Vector3 vel = dir * UnityEngine.Random.Range(0.35f, 1.05f) + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.18f);
            FxParticulasMundo.Emitir(FxParticulasMundo.Tipo.Llama, org, vel,
                UnityEngine.Random.Range(0.22f, 0.42f), UnityEngine.Random.Range(0.16f, 0.32f), col, capa, 24);
        }
        for (int i = 0; i < 6; i++)
        {
            Color col = new Color(1f, UnityEngine.Random.Range(0.5f, 0.95f), 0.1f, 1f);
            FxParticulasMundo.Emitir(FxParticulasMundo.Tipo.Chispa,
                boca + dir * UnityEngine.Random.Range(0.02f, 0.12f),
                dir * UnityEngine.Random.Range(0.6f, 1.4f) + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.28f),
                UnityEngine.Random.Range(0.08f, 0.16f), UnityEngine.Random.Range(0.1f, 0.2f), col, capa, 25);
        }
        for (int i = 0; i < 3; i++)
        {
            float g = UnityEngine.Random.Range(0.1f, 0.2f);
            FxParticulasMundo.Emitir(FxParticulasMundo.Tipo.HumoCorto,
                boca + dir * 0.04f + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.05f),
                dir * 0.18f + Vector3.up * 0.12f,
                UnityEngine.Random.Range(0.28f, 0.48f), UnityEngine.Random.Range(0.28f, 0.48f),
                new Color(g, g, g, 0.42f), capa, 22);
        }
        DisparoVisualLocal.Lanzar(boca, destino, 1, CombateBalance.TiempoVueloBalaActual());
    }

    int DanioAdminActual()
    {
        // JSON damage if positive, otherwise danioAtaque, never below 1.
        int dmg = 0;
        if (jsonOriginal != null)
            dmg = NPCSpawner.LeerDanioDeJson(jsonOriginal);
        if (dmg <= 0) dmg = danioAtaque;
        return Mathf.Max(1, dmg);
    }

    /// <summary>
    /// Applies damage first and spawns the projectile afterwards. It returns false when the target
    /// is invalid or JugadorVida reports 0 damage, and true otherwise, even without a prefab. The
    /// projectile carries the real damage for its impact text.
    /// </summary>
    [Server]
    bool DispararAJugador(JugadorDisparo jugador)
    {
        if (!PuedeResponderAlAtacante(jugador)) return false;

        int dmg = DanioAdminActual();
        var vida = jugador.GetComponent<JugadorVida>();
        int dañoReal = dmg;
        bool usoPlacas = false;
        if (vida != null)
        {
            vida.RecibirDanio(dmg, gameObject, false);
            if (vida.UltimoDanioAplicado <= 0) return false;
            dañoReal = vida.UltimoDanioAplicado;
            usoPlacas = vida.UltimoGolpeUsoPlacas;
        }
        else
            jugador.RecibirDanio(dmg, gameObject, false);

        // === FX VISUAL DE DISPARO HACIA EL JUGADOR ===
        if (prefabDisparo == null)
            prefabDisparo = Resources.Load<GameObject>("DisparoNPC") ?? Resources.Load<GameObject>("BalaNPC");
        if (prefabDisparo == null) return true;

        var destinoMundo = jugador.transform.position;
        var zona = SpawnZonaMapa.RaizMapaDe(transform);
        var zonaJ = SpawnZonaMapa.RaizMapaDe(jugador.transform);
        // When both share a root or a bonus room, the destination is rebuilt from the player's
        // local position through this NPC's root.
        if (zona != null && zonaJ != null
            && (zona == zonaJ || MapaRutas.MismaSalaMapaBono(zona.name, zonaJ.name)))
        {
            var local = zonaJ == jugador.transform.parent
                ? jugador.transform.localPosition
                : zonaJ.InverseTransformPoint(jugador.transform.position);
            destinoMundo = zona.TransformPoint(local);
        }

        bool esDragon = EsDragon();
        // Dragon shots leave from the mouth; others leave from the ship centre.
        Vector3 origenBala = esDragon
            ? OrigenBocaHacia(destinoMundo)
            : transform.position;

        GameObject disparo = Object.Instantiate(prefabDisparo, origenBala, Quaternion.identity);
        var bala = disparo.GetComponent<DisparoJugador>();
        if (bala != null)
        {
            bala.mapaOrigen = MapaDeEsteNpc();
            bala.Inicializar(
                origenBala,
                destinoMundo,
                jugador.connectionToClient,
                jugador.gameObject,
                dañoReal,
                esDragon ? 1 : 0,
                false,
                !esDragon,
                CombateBalance.TiempoVueloBalaActual(),
                fuenteDanio: gameObject);
            bala.ConfigurarTextoImpacto(dañoReal, false, usoPlacas, false);
            // Base scale 0.1, enlarged for the dragon and the Almirante along with their effect
            // configs.
            disparo.transform.localScale = Vector3.one * 0.1f;
            if (esDragon)
            {
                disparo.transform.localScale = Vector3.one * 0.28f;
                bala.fxConfig = BalaFuegoDragon;
            }
            else if (EsAlmiranteJack())
            {
                disparo.transform.localScale = Vector3.one * 0.13f;
                bala.fxConfig = BalaFuegoAlmirante;
            }

            NetworkServer.Spawn(disparo, null);

            var balaNid = disparo.GetComponent<NetworkIdentity>();
            // Registers the spawned projectile with the NPC's map so interest management treats it
            // like the NPC's map.
            if (balaNid != null && !string.IsNullOrEmpty(bala.mapaOrigen))
                MapaInterestManagement.NotificarCambioMapa(balaNid, "", bala.mapaOrigen);

            if (esDragon)
                RpcAlientoDragon(origenBala, destinoMundo);
        }
        else
            Destroy(disparo);

        return true;
    }


    /// <summary>
    /// Turns the dragon toward the target immediately and syncs the heading when it moved 1° or
    /// more. A zero direction falls back to the current heading. It returns the mouth position at
    /// the ship's z.
    /// </summary>
    [Server]
    Vector3 OrigenBocaHacia(Vector3 destinoMundo)
    {
        Vector2 dir = destinoMundo - transform.position;
        if (dir.sqrMagnitude < 0.0001f)
        {
            float ang = rotacionVisualZ * Mathf.Deg2Rad;
            dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
        }
        dir.Normalize();
        float angulo = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        NpcDiseño.Asegurar(gameObject)?.AplicarRotacionVisual(angulo, true);
        if (Mathf.Abs(Mathf.DeltaAngle(rotacionVisualZ, angulo)) >= 1f)
            rotacionVisualZ = angulo;
        Vector3 boca = PuntoHocicoDragon(dir);
        boca.z = transform.position.z;
        return boca;
    }

    /// <summary>Punto del hocico del modelo (hijo «Cuerpo»), no el borde del sprite 2D.</summary>
    Vector3 PuntoHocicoDragon(Vector2 dirXyFallback)
    {
        // The mouth is the body bone minus its up axis times the reach. It is accepted only if it
        // lies 0.4 to 2.5 units from the ship (0.16 to 6.25 squared); otherwise a fixed offset
        // along the aim direction is used.
        AsegurarHuesoCuerpoDragon();
        if (_huesoCuerpoDragon != null)
        {
            Vector3 up = _huesoCuerpoDragon.TransformDirection(Vector3.up);
            Vector2 dirHocico = new Vector2(up.x, up.y);
            if (dirHocico.sqrMagnitude > 0.0001f)
            {
                dirHocico.Normalize();
                float reach = Mathf.Clamp(0.95f * EliteModels.FactorDesdeTamano(tamanoVisual), 0.75f, 1.35f);
                Vector3 boca = _huesoCuerpoDragon.position - (Vector3)(dirHocico * reach);
                float dist = ((Vector2)(boca - transform.position)).sqrMagnitude;
                if (dist >= 0.16f && dist <= 6.25f)
                {
                    boca.z = transform.position.z;
                    return boca;
                }
            }
        }
        float paso = Mathf.Clamp(0.82f * EliteModels.FactorDesdeTamano(tamanoVisual), 0.65f, 1.1f);
        return transform.position + (Vector3)(dirXyFallback * paso);
    }

    void AsegurarHuesoCuerpoDragon()
    {
        // Keeps retrying on later calls until the model instance exists.
        if (_huesoCuerpoDragon != null) return;
        var dis = GetComponent<NpcDiseño>();
        var inst = dis != null ? dis.ModeloInstancia : null;
        if (inst == null) return;
        _huesoCuerpoDragon = BuscarHijoPorNombre(inst.transform, "Cuerpo");
    }

    static Transform BuscarHijoPorNombre(Transform t, string nombre)
    {
        // Depth-first, case-insensitive, and the root itself can match.
        if (t == null) return null;
        if (string.Equals(t.name, nombre, System.StringComparison.OrdinalIgnoreCase))
            return t;
        for (int i = 0; i < t.childCount; i++)
        {
            var r = BuscarHijoPorNombre(t.GetChild(i), nombre);
            if (r != null) return r;
        }
        return null;
    }

    int NivelParaMision()
    {
        // JSON "nivel" wins if positive. Otherwise the second '_' segment of mapaActual is used:
        // "Mapa_3" gives 3, while a code without '_' gives 0.
        if (jsonOriginal != null && jsonOriginal["nivel"] != null)
        {
            int nivJson = jsonOriginal["nivel"].AsInt;
            if (nivJson > 0) return nivJson;
        }
        if (!string.IsNullOrEmpty(mapaActual))
        {
            // mapa_N / Mapa_N → N.
            var partes = mapaActual.Split('_');
            if (partes.Length >= 2 && int.TryParse(partes[1], out int nivMapa) && nivMapa > 0)
                return nivMapa;
        }
        return 0;
    }

    void ReportarMisionNpcHundido(JugadorDisparo ultimoGolpe)
    {
        // Profile kill stats use the last hitter's id, or the first damage entry with a known id.
        // Mission reports need a level above 0 and the last hitter's id, with no fallback.
        if (!_perfilKillContado)
        {
            _perfilKillContado = true;
            int perfilId = IdUsuarioDe(ultimoGolpe);
            if (perfilId <= 0)
            {
                foreach (var kv in _danioPorJugador)
                {
                    if (kv.Key != null && kv.Value > 0)
                    {
                        perfilId = IdUsuarioDe(kv.Key);
                        if (perfilId > 0) break;
                    }
                }
            }
            if (perfilId > 0)
                EstadisticasHundimiento.RegistrarNpc(perfilId);
        }

        int nivel = NivelParaMision();
        if (nivel <= 0) return;

        int uid = IdUsuarioDe(ultimoGolpe);
        if (uid <= 0) return;

        MisionesServicio.ReportarNpcHundido(uid, nivel);
        MisionNivelServicio.ReportarNpcHundido(uid, nombre);
    }

    // ================= MODELO 3D GLB (Capitán Jack / NPCs sincronizados) =================

    /// <summary>
    /// Capitán Jack: rol 60/61 → assets locales (igual que eventos).
    /// </summary>
    void AplicarSpriteRemoto()
    {
        // Barbosa (tortuga): nunca usar modelo Jack.
        if (EsBarbosa()) return;
        // Decision order: Barbosa gets nothing, then dragon, then Jack types (the Almirante also
        // gets AlmiranteJackFX once). Roles 1 and 2 use local event assets, else modeloUrl or a
        // fixed path. Any other modeloUrl comes next, and last npcId, with glbId as fallback.
        if (EsDragon())
        {
            NpcDiseño.Asegurar(gameObject)?.AplicarDragon();
            return;
        }
        if (EsTipoJack())
        {
            NpcDiseño.Asegurar(gameObject)?.AplicarCapitanJack();
            if (EsAlmiranteJack() && GetComponent<AlmiranteJackFX>() == null)
                gameObject.AddComponent<AlmiranteJackFX>();
            return;
        }
        var diseño = NpcDiseño.Asegurar(gameObject);
        if (diseño == null) return;

        if (rolEventoNpc == 1 || rolEventoNpc == 2)
        {
            if (EventoLocalAssets.Existe(rolEventoNpc))
            {
                diseño.AplicarDesdeEventoLocal(rolEventoNpc);
                return;
            }
            string fallbackRemoto = rolEventoNpc == 2
                ? "uploads/eventos/jefe.glb"
                : "uploads/eventos/ayudante.glb";
            string remoto = !string.IsNullOrWhiteSpace(modeloUrl) ? modeloUrl.Trim() : fallbackRemoto;
            diseño.AplicarDesdeUrlRemota(remoto);
            return;
        }

        if (!string.IsNullOrWhiteSpace(modeloUrl))
        {
            diseño.AplicarDesdeUrlRemota(modeloUrl.Trim());
            return;
        }

        if (npcId > 0)
        {
            int modeloId = (!NpcLocalAssets.ExisteGlb(npcId) && glbId > 0 && NpcLocalAssets.ExisteGlb(glbId))
                ? glbId : npcId;
            diseño.AplicarDesdeNpcId(modeloId, tipoNPC);
        }
    }

    /// <summary>Renderer del hijo visual (Cuerpo) o del root.</summary>
    SpriteRenderer RendererCuerpo()
    {
        // Skips children whose names mark them as bar, frame, circle, badge or "Visual".
        if (this == null) return null;
        var cuerpo = transform.Find("Cuerpo");
        if (cuerpo != null)
        {
            var sr = cuerpo.GetComponent<SpriteRenderer>();
            if (sr != null) return sr;
        }

        var raiz = GetComponent<SpriteRenderer>();
        if (raiz != null) return raiz;

        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null) continue;
            string n = sr.name;
            if (n.Contains("Barra") || n.Contains("Marco") || n.Contains("Circle") || n.Contains("Insignia") || n == "Visual")
                continue;
            return sr;
        }

        return null;
    }

    /// <summary>Retrato 2D en HUD (barcos con GLB).</summary>
    public Sprite SpriteRetrato()
    {
        // Returns the GLB portrait when there is one, otherwise null.
        var diseño = GetComponent<NpcDiseño>();
        if (diseño != null)
        {
            var retrato = diseño.SpriteRetratoGlb();
            if (retrato != null)
                return retrato;
            if (!diseño.UsandoModelo3D && diseño.DebeOcultarSpriteCasco)
                return null;
        }
        return null;
    }

    /// <summary>Casco/eje: reintenta sprite y GLB varias veces (el SpriteRenderer puede crearse o aplicarse después de la URL).</summary>
    IEnumerator ReintentarSpriteCliente()
    {
        // Up to 10 attempts 0.45 s apart (about 4.5 s), stopping once the 3D model is active.
        for (int intento = 0; intento < 10; intento++)
        {
            yield return new WaitForSeconds(0.45f);
            var diseño = GetComponent<NpcDiseño>();
            if (diseño != null && diseño.UsandoModelo3D)
                break;
            if (npcId > 0 || EsTipoJack() || EsDragon()
                || !string.IsNullOrWhiteSpace(modeloUrl)
                || rolEventoNpc == 1 || rolEventoNpc == 2)
                AplicarSpriteRemoto();
        }
        yield break;
    }

    /// <summary>Servidor/editor: sincroniza URL y refresca en todos los clientes.</summary>
    public void NotificarSpriteClientes()
    {
        // Applies the model locally and tells every client to reapply it.
        AplicarSpriteRemoto();
        RpcRefrescarDiseñoGlb();
    }

    [ClientRpc]
    void RpcRefrescarDiseñoGlb()
    {
        AplicarSpriteRemoto();
    }

    [ClientRpc]
    void RpcSpriteUrl(string url)
    {
        // A blank URL leaves spriteUrl unchanged before reapplying.
        if (!string.IsNullOrWhiteSpace(url))
            spriteUrl = url;
        AplicarSpriteRemoto();
    }

    void OnNpcIdCambiado(int oldId, int newId)
    {
        // Equal values are ignored to avoid reloading the model.
        if (oldId == newId) return;
        AplicarSpriteRemoto();
    }

    void OnGlbIdCambiado(int oldId, int newId)
    {
        if (oldId == newId) return;
        AplicarSpriteRemoto();
    }

    void OnTamanoVisualCambiado(float oldValor, float newValor)
    {
        // Only a real size change rescales the model.
        if (Mathf.Approximately(oldValor, newValor)) return;
        GetComponent<NpcDiseño>()?.ReaplicarTamano();
    }

    void OnSpriteUrlCambiada(string _, string __) => AplicarSpriteRemoto();

    void OnModeloUrlCambiada(string _, string __) => AplicarSpriteRemoto();

    // ================= UI / SINCRONIZACIÓN =================
    void OnNombreActualizado(string _, string nuevoNombre)
    {
        // Hides the combat UI for Barbosa or a trasladador.
        if (nombreTexto != null) nombreTexto.text = nuevoNombre;
        if (EsBarbosa() || esTrasladador) { OcultarCombateVisual(); TortugaHub.OcultarSiBarbosaDeRed(this); }
    }

    void OnVidaActualizada(int _, int nueva)
    {
        // A synced value at or below the forced one makes the forced value obsolete.
        if (_hpBarraForzada >= 0 && nueva <= _hpBarraForzada)
            _hpBarraForzada = -1;
        if (nueva <= 0)
        {
            _hpBarraForzada = -1;
            GetComponent<BarcoFuegoDanio>()?.Apagar();
            AplicarHundidoVisual();
        }
        else
        {
            SincronizarFillBarraSinAnimacion();
            if (isClient && !DedicatedServerBootstrap.EsServidorDedicado)
                BarcoFuegoDanio.Asegurar(transform)?.ActualizarPorVida(nueva, hpMax);
        }
    }

    void AplicarHundidoVisual()
    {
        // The explosion is spawned once even though this runs from the RPC, the hp hook and
        // OnStartClient. The label, model, sprites, canvases, colliders and frame are all turned
        // off, inactive ones included.
        if (!_fxMuerteHecho)
        {
            _fxMuerteHecho = true;
            MuerteBarcoFX.SpawnExplosion(transform.position, MapaDeEsteNpc());
        }

        if (nombreTexto != null) nombreTexto.gameObject.SetActive(false);

        GetComponent<NpcDiseño>()?.OcultarModeloHundido();

        SpriteRenderer[] sprites = GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < sprites.Length; i++)
        {
            if (sprites[i] != null)
                sprites[i].enabled = false;
        }

        Canvas[] canvases = GetComponentsInChildren<Canvas>(true);
        for (int i = 0; i < canvases.Length; i++)
        {
            if (canvases[i] != null)
                canvases[i].enabled = false;
        }

        Collider2D[] cols = GetComponentsInChildren<Collider2D>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] != null)
                cols[i].enabled = false;
        }

        if (marcoSeleccion != null) marcoSeleccion.SetActive(false);
        GetComponent<BarcoFuegoDanio>()?.Apagar();
    }

    void SincronizarFillBarraSinAnimacion()
    {
        // Sets the fill immediately, preferring the forced HP value.
        if (barraVida != null && hpMax > 0)
        {
            int hpVis = _hpBarraForzada >= 0 ? _hpBarraForzada : hp;
            barraVida.fillAmount = Mathf.Clamp01((float)hpVis / hpMax);
        }
    }

    public void AlSeleccionar()
    {
        // A frame not named "MarcoSeleccionado" is destroyed and rebuilt by
        // MarcoSeleccionVisual.Crear, then scaled and shown.
        if (EsBarbosa()) return;
        if (marcoSeleccion != null && marcoSeleccion.name != "MarcoSeleccionado")
        {
            Destroy(marcoSeleccion);
            marcoSeleccion = null;
        }
        if (marcoSeleccion == null)
            marcoSeleccion = MarcoSeleccionVisual.Crear(transform);
        MarcoSeleccionVisual.AjustarEscalaMundo(marcoSeleccion, transform);
        marcoSeleccion.SetActive(true);
        var sr = marcoSeleccion.GetComponentInChildren<SpriteRenderer>(true);
        if (sr != null) sr.enabled = true;
    }

    public void AlDeseleccionar()
    {
        if (marcoSeleccion != null) marcoSeleccion.SetActive(false);
    }

    // Necesarios para que el sistema de ataque cancele al cambiar de objetivo
    public bool EstaAtacandoA(GameObject jugador)
    {
        // True only when the given object is the current fire target.
        return jugador != null && _objetivoFuego == jugador;
    }

    public void CancelarAtaqueAJugador(GameObject jugador)
    {
        // Removes the player from the attacker table, clears the fire target and resets the event
        // streak if that player held it.
        var disparo = jugador.GetComponent<JugadorDisparo>();
        if (disparo != null && atacantes.ContainsKey(disparo))
        {
            atacantes.Remove(disparo);
            Debug.Log($"🛑 NPC dejó de atacar a {disparo.name}");
        }
        if (_objetivoFuego == jugador)
            _objetivoFuego = null;
        if (disparo != null && disparo == _objetivoEventoActual)
        {
            _objetivoEventoActual = null;
            _golpesSeguidosMismoEvento = 0;
        }
    }

    public Transform ObtenerTransform() => transform;

    public bool TieneAtacantes => atacantes != null && atacantes.Count > 0;

    /// <summary>
    /// Appends the connections of recorded attackers to the list without clearing it, and skips
    /// players with no connection.
    /// </summary>
    public void RecolectarConexionesAtacantes(List<NetworkConnectionToClient> destino)
    {
        if (destino == null || atacantes == null) return;
        foreach (var kv in atacantes)
        {
            var jd = kv.Key;
            if (jd == null || jd.connectionToClient == null) continue;
            destino.Add(jd.connectionToClient);
        }
    }

    /// <summary>
    /// Returns the player with the highest accumulated damage (the first one wins a tie), or null
    /// when nobody dealt damage.
    /// </summary>
    public JugadorDisparo ObtenerJugadorMayorDañoJefe()
    {
        JugadorDisparo mejor = null;
        int mayorDaño = -1;
        foreach (var kv in _danioPorJugador)
        {
            if (kv.Key == null) continue;
            if (kv.Value > mayorDaño) { mayorDaño = kv.Value; mejor = kv.Key; }
        }
        return mejor;
    }
}
