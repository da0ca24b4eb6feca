/*
 * Keeps a networked player ship's hit points under Mirror and drives everything that follows from
 * them. The server owns hp, hpMax and estaMuerto, and clients react through SyncVar hooks. Server
 * paths change hp and then schedule a debounced web POST of the current life: damage, repair
 * ticks, heal bullets, reward deltas and max-HP changes. Reaching zero goes through Hundir, which
 * records the sinking and sends RpcMorir so every client hides the ship. Clients ease the health
 * bar each LateUpdate, hold or force it around projectile impacts, and show repair sparkles for
 * the owner. The local player gets a respawn panel, found in the scene or built at runtime, whose
 * button calls CmdReaparecer; the server answers with RpcReaparecer to show the ship again.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Mirror;
using TMPro;
using System.Collections;
using System.Collections.Generic;

public class JugadorVida : NetworkBehaviour
{
    // Sincronización por jugador.
    public override void OnStartServer()
    {
        base.OnStartServer();
        // Mirror sends this component's SyncVar changes at most every 0.1 s, so bursts of hp
        // changes reach clients grouped at that rate.
        syncInterval = 0.1f;
    }

    /// <summary>
    /// Written by the server; on clients the hook updates bar overrides, repair state, fire effects
    /// and the respawn panel.
    /// </summary>
    [SyncVar(hook = nameof(OnVidaActualizada))]
    public int hp = 100;
    /// <summary>
    /// Effective maximum including the deck bonus; HpMax substitutes 100 while this is zero or
    /// negative.
    /// </summary>
    [SyncVar(hook = nameof(OnHpMaxCambiada))]
    public int hpMax = 100;
    /// <summary>
    /// Set together with hp = 0 by Hundir and cleared by CmdReaparecer; EstaHundido treats either
    /// flag or hp &lt;= 0 as sunk.
    /// </summary>
    [SyncVar] public bool estaMuerto;

    /// <summary>Barra forzada justo tras recibir HP del servidor; se suelta cuando ya coincide o expira.</summary>
    private int _hpBarraForzada = -1;
    /// <summary>
    /// Unscaled time when the forced value was set; LateUpdate drops the forced value once
    /// MaxSegHpBarraForzada (1.5 s) has passed.
    /// </summary>
    private float _tHpBarraForzada;
    private const float MaxSegHpBarraForzada = 1.5f;
    /// <summary>
    /// Unscaled deadline of the impact hold; -1 means no hold is active.
    /// </summary>
    private float _retenerBarraHasta = -1f;
    /// <summary>
    /// HP shown while the hold lasts, captured once from the bar at the first hold; -1 when unset.
    /// </summary>
    private int _hpBarraRetenida = -1;
    /// <summary>
    /// HP applied when the hold deadline passes; -1 means nothing is pending.
    /// </summary>
    private int _hpPendienteTrasImpacto = -1;
    /// <summary>
    /// Server-side mirror of estaReparando; its hook lets the owner client stop its sparkles when
    /// the server ends a repair.
    /// </summary>
    [SyncVar(hook = nameof(OnReparandoCambiado))]
    private bool _reparandoSync;
    /// <summary>
    /// Resets all four bar overrides to their inactive -1 values so LateUpdate shows plain hp
    /// again; called on sinking, on respawn and whenever hp rises.
    /// </summary>
    private void SoltarOverridesBarra()
    {
        _hpBarraForzada = -1;
        _retenerBarraHasta = -1f;
        _hpBarraRetenida = -1;
        _hpPendienteTrasImpacto = -1;
    }

    public Image barraVida;

    /// <summary>Tras <see cref="RecibirDanio"/>: puntos realmente restados (tras placas).</summary>
    [HideInInspector]
    public int UltimoDanioAplicado;
    [HideInInspector]
    public bool UltimoGolpeUsoPlacas;

    public ParticleSystem sistemaParticulasDaño;
    [Header("Daño visual")]
    public GameObject prefabTextoDaño;
    /// <summary>
    /// World-space canvas looked up as the child "CanvasDañoJugador"; AsegurarTextoDanoRuntime
    /// builds one when it is missing.
    /// </summary>
    private GameObject canvasDañoInstancia;
    private TextMeshProUGUI textoDanoTMP;

    [Header("UI Revivir")]
    public GameObject panelReaparecer;
    public Button botonAparecer;
    public TextMeshProUGUI textoCuentaRegresiva;
    [Header("Visual del jugador")]
    public GameObject visual;

    /// <summary>
    /// Start of the respawn countdown; set on sinking, on respawn and again when the countdown
    /// panel opens.
    /// </summary>
    private float tiempoMuerte;
    /// <summary>
    /// Countdown length in seconds before the respawn button unlocks after a recent combat death.
    /// </summary>
    private float tiempoRevivir = 10f;
    /// <summary>
    /// Server flag that gates the 2-second Reparar InvokeRepeating, so a second start request never
    /// stacks a second timer.
    /// </summary>
    private bool estaReparando;
    /// <summary>
    /// Last hp seen while the local repair is shown; a later value below it means the ship took
    /// damage and the repair stops.
    /// </summary>
    private int _hpReparacionSeguimiento = -1;
    /// <summary>Destellos mientras el cliente sabe que reparará (al encolar el kit), antes de la siguiente cura en servidor (2 s).</summary>
    private float _destelloRepararCd;
    private const float RetrasoPersistirVidaSeg = 1.5f;
    /// <summary>
    /// Throttles LateUpdate's retry of the respawn panel to once every 0.4 s of unscaled time.
    /// </summary>
    private float _proxCheckReaparecer;
    /// <summary>
    /// Prevents adding the respawn listener twice; cleared when a fallback panel with a new button
    /// is built.
    /// </summary>
    private bool _botonReaparecerCableado;
    /// <summary>
    /// Remembered so a later sinking without an attacker argument still credits whoever last hit
    /// the ship.
    /// </summary>
    private GameObject _ultimoAtacante;
    private bool _animandoHundimiento;
    /// <summary>
    /// Marks that this death's bookkeeping (log, RpcMorir, persistence) already ran, so a second
    /// Hundir call only resends RpcMorir.
    /// </summary>
    private bool _hundimientoAplicado;
    private List<GameObject> _destellosReparacion;
    /// <summary>
    /// Next unscaled time a remote ship may refresh its fire effect; starts in the past so the
    /// first update is not delayed.
    /// </summary>
    private float _proxFxVidaRemota = -999f;

    /// <summary>
    /// Pins the bar to a server-reported value immediately, skipping the easing, and cancels any
    /// impact hold. Client-only and skipped on a dedicated server. LateUpdate keeps showing this
    /// value until synced hp reaches or drops below it, or 1.5 s pass.
    /// </summary>
    public void ForzarHpBarraCliente(int hpServidor)
    {
        if (!isClient || DedicatedServerBootstrap.EsServidorDedicado) return;
        _retenerBarraHasta = -1f;
        _hpBarraRetenida = -1;
        _hpPendienteTrasImpacto = -1;
        _hpBarraForzada = Mathf.Max(0, hpServidor);
        _tHpBarraForzada = Time.unscaledTime;
        if (barraVida != null)
        {
            int topeBarra = HpMax;
            // Example: 30 HP forced with HpMax 120 gives a fill of 0.25.
            barraVida.fillAmount = topeBarra > 0 ? Mathf.Clamp01((float)_hpBarraForzada / topeBarra) : 0f;
        }
    }

    /// <summary>
    /// For the local player, keeps the bar at its pre-hit level while a projectile is in flight,
    /// then applies hpTrasGolpe once the flight time ends. Remote ships skip the hold and are
    /// forced to the new value at once.
    /// </summary>
    public void RetenerBarraHastaImpacto(int hpTrasGolpe, float vuelo)
    {
        if (!isClient || DedicatedServerBootstrap.EsServidorDedicado) return;
        if (!isLocalPlayer)
        {
            ForzarHpBarraCliente(hpTrasGolpe);
            return;
        }
        int topeBarra = HpMax;
        // The retained value is captured only when no hold is active, so overlapping shots extend
        // the deadline and replace the pending HP but keep the original displayed level.
        if (_hpBarraRetenida < 0)
        {
            // Reads the level currently on screen: a fill of 0.75 with HpMax 200 retains 150.
            if (barraVida != null && topeBarra > 0)
                _hpBarraRetenida = Mathf.RoundToInt(barraVida.fillAmount * topeBarra);
            else if (_hpBarraForzada >= 0)
                _hpBarraRetenida = _hpBarraForzada;
            else
                _hpBarraRetenida = Mathf.Max(hp, hpTrasGolpe);
        }
        // The pending value wins over any earlier one, so the bar ends at the latest server HP.
        _hpPendienteTrasImpacto = Mathf.Max(0, hpTrasGolpe);
        // The flight time is clamped to 0.05–1.25 s; a flight of 2 s still releases the hold after
        // 1.25 s.
        _retenerBarraHasta = Time.unscaledTime + Mathf.Clamp(vuelo, 0.05f, 1.25f);
    }

    /// <summary>
    /// Falls back to 100 when hpMax is zero or negative, so every fill division in this class has a
    /// positive denominator.
    /// </summary>
    public int HpMax => hpMax <= 0 ? 100 : hpMax;

    public bool EstaReparandoLocal { get; private set; }
    /// <summary><see cref="estaMuerto"/> o PV en 0 o menos.</summary>
    public bool EstaHundido => estaMuerto || hp <= 0;

    /// <summary>
    /// False when there is no local player or it has no JugadorVida; otherwise reports that
    /// player's sunk state.
    /// </summary>
    public static bool LocalHundido()
    {
        if (JugadorDatos.localJugador == null) return false;
        var jv = JugadorDatos.localJugador.GetComponent<JugadorVida>();
        return jv != null && jv.EstaHundido;
    }

    /// <summary>
    /// Server-only load of stored life. Stores the base max, applies the deck bonus for the
    /// effective max, and clamps hp at 0. A stored zero sinks the ship at once with RpcMorir and
    /// persistence but without Hundir's kill log; _hundimientoAplicado then stops a later Hundir
    /// from logging again.
    /// </summary>
    public void ServidorInicializarVida(int actual, int maxV)
    {
        if (!isServer) return;
        _hpMaxBaseSinCubierta = Mathf.Max(1, maxV);
        hpMax = HpMaxConCubiertas(_hpMaxBaseSinCubierta);
        hp = Mathf.Max(0, actual);
        estaMuerto = hp <= 0;
        if (estaMuerto) { _hundimientoAplicado = true; tiempoMuerte = Time.time; RpcMorir(); MarcarPersistirVidaServidor(); }
    }

    /// <summary>
    /// VIP path: replaces the base max without raising current hp by the gain.
    /// </summary>
    [Server]
    public void ServidorAplicarHpMaxVip(int nuevoMax)
    {
        ServidorAplicarHpMaxBase(nuevoMax, false);
    }

    /// <summary>
    /// Elite path: current hp rises by the same amount the cap gains.
    /// </summary>
    [Server]
    public void ServidorAplicarHpMaxElite(int nuevoMaxBase)
    {
        ServidorAplicarHpMaxBase(nuevoMaxBase, true);
    }

    /// <summary>
    /// Max HP before the deck multiplier; kept so the bonus can be reapplied when decks change
    /// without compounding.
    /// </summary>
    private int _hpMaxBaseSinCubierta;

    /// <summary>Elite: nuevo máximo base por nivel; la vida actual sube el mismo delta que gana el tope.</summary>
    [Server]
    private void ServidorAplicarHpMaxBase(int nuevoMaxBase, bool sumarDeltaActual)
    {
        // Previous effective max; while hpMax is still unset the stored base stands in.
        int anterior = hpMax > 0 ? hpMax : Mathf.Max(1, _hpMaxBaseSinCubierta);
        _hpMaxBaseSinCubierta = Mathf.Max(1, nuevoMaxBase);
        // Example: new base 120 with a deck multiplier of 0 gives 120; from a previous 100, delta
        // is 20.
        int nuevoMax = HpMaxConCubiertas(_hpMaxBaseSinCubierta);
        int delta = nuevoMax - anterior;
        hpMax = nuevoMax;
        // A sunk ship only receives the new cap; its hp stays 0 until respawn.
        if (estaMuerto || hp <= 0) return;
        // Elite with a gain adds the delta (hp 60 becomes 80 in the example above). An hp already
        // above the old cap is kept as is. Otherwise hp is clamped down to the new cap when the
        // cap shrank.
        if (sumarDeltaActual && delta > 0)
            hp = Mathf.Max(1, hp + delta);
        else if (hp > anterior)
            hp = Mathf.Max(1, hp);
        else if (hp > hpMax)
            hp = hpMax;
    }

    /// <summary>
    /// Recomputes the effective max after the deck multiplier changes and keeps the same hp
    /// proportion.
    /// </summary>
    [Server]
    public void ServidorRecalcularHpMaxConCubiertas()
    {
        // If no base was stored yet, the current hpMax is adopted as the base before the
        // multiplier is applied.
        if (_hpMaxBaseSinCubierta <= 0)
            _hpMaxBaseSinCubierta = Mathf.Max(1, hpMax);
        int anterior = hpMax > 0 ? hpMax : Mathf.Max(1, _hpMaxBaseSinCubierta);
        int nuevoMax = HpMaxConCubiertas(_hpMaxBaseSinCubierta);
        // Example: hp 50 of 100 with a new max of 150 gives ratio 0.5, so hp becomes 75.
        float ratio = anterior > 0 ? (float)hp / anterior : 1f;
        bool vidaPorEncimaDelTope = hp > anterior;
        hpMax = nuevoMax;
        if (hp <= 0 || estaMuerto) return;
        if (vidaPorEncimaDelTope)
            hp = Mathf.Max(1, hp);
        else
            hp = Mathf.Clamp(Mathf.RoundToInt(nuevoMax * ratio), 1, hpMax);
    }

    /// <summary>
    /// Applies the deck life multiplier on top of the base, treating a negative multiplier as 0 and
    /// flooring. Example: base 200 with 0.25 gives floor(250) = 250, and the result is never below
    /// 1.
    /// </summary>
    int HpMaxConCubiertas(int baseMax)
    {
        float mult = JugadorCubiertas.MultVidaDe(GetComponent<JugadorCubiertas>());
        return Mathf.Max(1, Mathf.FloorToInt(baseMax * (1f + Mathf.Max(0f, mult))));
    }

    /// <summary>
    /// Hook for hpMax: the fire effect depends on the hp/max ratio, so it is refreshed on rendering
    /// clients while the ship is alive.
    /// </summary>
    void OnHpMaxCambiada(int _, int __)
    {
        if (isClient && !DedicatedServerBootstrap.EsServidorDedicado && hp > 0)
            BarcoFuegoDanio.Asegurar(transform)?.ActualizarPorVida(hp, HpMax);
    }

    /// <summary>
    /// Runs on the server and on every client. The server safety-sinks, the local player retries
    /// the respawn panel, and every rendering client eases its bar.
    /// </summary>
    void LateUpdate()
    {
        // Catches any path that left hp at 0 without setting estaMuerto and routes it through
        // Hundir with the last known attacker.
        if (isServer && hp <= 0 && !estaMuerto)
            Hundir(_ultimoAtacante);
        // Red de seguridad: si la pantalla de muerte quedo oculta y no hay cuenta atras.
        if (isLocalPlayer && (hp <= 0 || estaMuerto) && !CargaMundoUI.Bloqueando
            && Time.unscaledTime >= _proxCheckReaparecer
            && (panelReaparecer == null || !panelReaparecer.activeSelf))
        {
            // Retries at most every 0.4 s until the panel is active.
            _proxCheckReaparecer = Time.unscaledTime + 0.4f;
            MostrarReaparecerSiHaceFalta();
        }
        // Repair sparkles and their stop checks run only for the owner.
        if (isLocalPlayer)
            TickFxReparacion();
        if (barraVida == null) return;
        // While sunk, all overrides are dropped so the bar follows real hp after respawn.
        if (EstaHundido)
        {
            // La animacion de hundimiento controla la barra; solo la fuerzo a 0 si no hay animacion.
            if (!_animandoHundimiento) barraVida.fillAmount = 0f;
            SoltarOverridesBarra();
            return;
        }
        int mostrarHp;
        // The hold is active while a pending value exists and the deadline has not passed.
        bool estaRetenida = _hpPendienteTrasImpacto >= 0 && Time.unscaledTime < _retenerBarraHasta;
        // The hold just expired: the pending HP becomes a forced value, which starts the forced
        // phase with its own 1.5 s limit.
        if (!estaRetenida && _hpPendienteTrasImpacto >= 0 && Time.unscaledTime >= _retenerBarraHasta)
        {
            int aplicar = _hpPendienteTrasImpacto;
            _hpPendienteTrasImpacto = -1;
            _hpBarraRetenida = -1;
            _retenerBarraHasta = -1f;
            ForzarHpBarraCliente(aplicar);
        }

        // During a hold the captured pre-hit level is shown even if synced hp already dropped.
        if (estaRetenida && _hpBarraRetenida >= 0)
            mostrarHp = _hpBarraRetenida;
        else
        {
            // The forced value is released once synced hp is at or below it, so a lower server
            // value is never hidden, or after 1.5 s regardless.
            if (_hpBarraForzada >= 0 && (hp <= _hpBarraForzada || Time.unscaledTime - _tHpBarraForzada > MaxSegHpBarraForzada))
                _hpBarraForzada = -1;
            mostrarHp = _hpBarraForzada >= 0 ? _hpBarraForzada : hp;
        }

        int topeBarra = HpMax;
        float objetivoFill = topeBarra > 0 ? Mathf.Clamp01((float)mostrarHp / topeBarra) : 0f;
        // The fill is eased toward the target through HealthBarVisual.PasoFillHaciaObjetivo, given
        // the frame time and a factor of 14, instead of being set directly.
        barraVida.fillAmount = HealthBarVisual.PasoFillHaciaObjetivo(
            barraVida.fillAmount,
            objetivoFill,
            Time.deltaTime,
            14f
        );
    }

    /// <summary>
    /// Client and server setup: prepares the damage canvas, starts the fire effect, wires the
    /// respawn panel for the owner and sets the initial bar.
    /// </summary>
    void Start()
    {
        canvasDañoInstancia = transform.Find("CanvasDañoJugador")?.gameObject;
        if (canvasDañoInstancia != null)
        {
            // A child without a Canvas gets a world-space canvas with scaler and raycaster so its
            // text renders over the ship.
            if (canvasDañoInstancia.GetComponent<Canvas>() == null)
            {
                Canvas canvasDGO = canvasDañoInstancia.AddComponent<Canvas>();
                canvasDGO.renderMode = RenderMode.WorldSpace;
                canvasDañoInstancia.AddComponent<CanvasScaler>();
                canvasDañoInstancia.AddComponent<GraphicRaycaster>();
            }
            textoDanoTMP = canvasDañoInstancia.GetComponentInChildren<TextMeshProUGUI>(true);
            if (textoDanoTMP != null)
            {
                textoDanoTMP.fontSize = 24;
                textoDanoTMP.color = Color.red;
                textoDanoTMP.alignment = TextAlignmentOptions.Center;
            }
            ColocarCanvasDanoAlto();
            // Kept hidden until a damage number needs it.
            canvasDañoInstancia.SetActive(false);
        }
        // The fire effect exists only on rendering clients, never on a dedicated server.
        if (isClient && !DedicatedServerBootstrap.EsServidorDedicado && hp > 0)
            BarcoFuegoDanio.Asegurar(transform)?.ActualizarPorVida(hp, HpMax);
        if (isLocalPlayer)
        {
            StartCoroutine(AsignarPanelReaparecerConRetraso());
            // The saved-life check also catches a player who enters sunk before the first hp sync
            // arrives.
            if (hp <= 0 || estaMuerto || GuardadoTemporal.vidaActual <= 0)
                StartCoroutine(RevisarYMostrarPanelReaparecer());
        }
        if (barraVida != null)
        {
            int topeBarra = HpMax;
            // Set directly so the first LateUpdate does not ease from the prefab's default fill.
            barraVida.fillAmount = topeBarra > 0 ? Mathf.Clamp01((float)hp / topeBarra) : 0f;
        }
    }

    /// <summary>
    /// Clears sparkles left from an earlier spawn and schedules fire refreshes for a living ship.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();
        LimpiarFxReparacionCliente();
        if (!DedicatedServerBootstrap.EsServidorDedicado && hp > 0)
            StartCoroutine(CoRefrescarFuegoAlEntrar());
    }

    /// <summary>
    /// Same cleanup and refresh for the owner, which also passes through OnStartClient.
    /// </summary>
    public override void OnStartLocalPlayer()
    {
        base.OnStartLocalPlayer();
        LimpiarFxReparacionCliente();
        if (!DedicatedServerBootstrap.EsServidorDedicado && hp > 0)
            StartCoroutine(CoRefrescarFuegoAlEntrar());
    }

    /// <summary>
    /// Refreshes the fire effect on the next frame, after 0.4 s and after a further 0.8 s, using
    /// realtime waits so time scale does not delay them.
    /// </summary>
    IEnumerator CoRefrescarFuegoAlEntrar()
    {
        yield return null;
        RefrescarFuegoVisual();
        yield return new WaitForSecondsRealtime(0.4f);
        RefrescarFuegoVisual();
        yield return new WaitForSecondsRealtime(0.8f);
        RefrescarFuegoVisual();
    }

    public override void OnStopClient()
    {
        LimpiarFxReparacionCliente();
        base.OnStopClient();
    }

    /// <summary>
    /// Cancels the server repair timer before the object stops being served.
    /// </summary>
    public override void OnStopServer()
    {
        ServidorDetenerReparacion();
        base.OnStopServer();
    }

    void OnDisable()
    {
        LimpiarFxReparacionCliente();
    }

    /// <summary>Sin animación de reparación: limpia FX si reparabas.</summary>
    public void LimpiarFxReparacionCliente()
    {
        EstaReparandoLocal = false;
        _hpReparacionSeguimiento = -1;
        _destelloRepararCd = 0f;
        if (_destellosReparacion != null)
        {
            for (int i = 0; i < _destellosReparacion.Count; i++)
            {
                if (_destellosReparacion[i] != null)
                    Destroy(_destellosReparacion[i]);
            }
            _destellosReparacion.Clear();
        }
        Transform custom = transform;
        for (int i = custom.childCount - 1; i >= 0; i--)
        {
            var ch = custom.GetChild(i);
            if (ch != null && ch.name == "DestelloReparacion")
                Destroy(ch.gameObject);
        }
    }

    /// <summary>
    /// Command path for starting a repair without spending a kit. Sunk or full ships get a failure
    /// reply. A repair already running gets a success reply without a second timer. Otherwise
    /// Reparar runs at once and then every 2 s.
    /// </summary>
    [Command]
    public void CmdIniciarReparacion()
    {
        if (estaMuerto || hp <= 0)
        {
            TargetReparacionResultado(connectionToClient, false, "No se puede reparar hundido.");
            return;
        }
        if (hp >= HpMax)
        {
            TargetReparacionResultado(connectionToClient, false, "Tu casco ya está reparado.");
            return;
        }
        if (estaReparando)
        {
            TargetReparacionResultado(connectionToClient, true, "");
            return;
        }
        estaReparando = true;
        _reparandoSync = true;
        InvokeRepeating(nameof(Reparar), 0f, 2f);
        TargetReparacionResultado(connectionToClient, true, "");
    }

    /// <summary>
    /// Runs only on the owner. A failure clears local repair state and shows the localized message;
    /// a success adopts the repair state if it is not already set.
    /// </summary>
    [TargetRpc]
    void TargetReparacionResultado(NetworkConnectionToClient _, bool ok, string msg)
    {
        if (!isLocalPlayer) return;
        if (!ok)
        {
            DetenerReparacionLocal();
            if (!string.IsNullOrEmpty(msg))
                NotificationManager.instance?.ShowMessage(Loc.Aviso(msg));
            return;
        }
        if (!EstaReparandoLocal)
        {
            EstaReparandoLocal = true;
            _hpReparacionSeguimiento = hp;
            _destelloRepararCd = 0f;
        }
    }

    /// <summary>
    /// Sent by RecibirDanio when a hit interrupts an active repair; stops sparkles and tells the
    /// player why.
    /// </summary>
    [TargetRpc]
    void TargetReparacionCanceladaPorDanio(NetworkConnectionToClient _) 
    {
        if (!isLocalPlayer) return;
        DetenerReparacionLocal();
        NotificationManager.instance?.ShowMessage(Loc.T("repair.stopped_dmg"));
    }

    /// <summary>
    /// Stops the tick timer and clears both flags; the SyncVar change reaches the owner through
    /// OnReparandoCambiado.
    /// </summary>
    [Server]
    public void ServidorDetenerReparacion()
    {
        CancelInvoke(nameof(Reparar));
        estaReparando = false;
        _reparandoSync = false;
    }

    /// <summary>
    /// Toggle: si la barra ya está encendida, detiene cura repetida; si no hay kits, no arranca.
    /// </summary>
    public void IntentarRepararDesdeLocal()
    {
        if (!isLocalPlayer) return;
        if (estaMuerto || hp <= 0)
        {
            NotificationManager.instance?.ShowMessage(Loc.Aviso("No se puede reparar hundido."));
            return;
        }

        // Also checks the synced flag, so the toggle stops a repair the server still reports even
        // when the local flag was cleared.
        if (EstaReparandoLocal || _reparandoSync)
        {
            DetenerReparacionLocal();
            CmdDetenerReparacion();
            return;
        }

        if (hp >= HpMax)
        {
            NotificationManager.instance?.ShowMessage(Loc.Aviso("Tu casco ya está reparado."));
            return;
        }
        // With no session the kit count is taken as 0 and the repair does not start.
        if ((SessionManager.instance != null ? SessionManager.instance.reparar : 0) <= 0)
        {
            NotificationManager.instance?.ShowMessage(Loc.Aviso("No tienes kits de reparación."));
            return;
        }

        EstaReparandoLocal = true;
        _hpReparacionSeguimiento = hp;
        _destelloRepararCd = 0f;
        CmdIniciarReparacionConKit();
    }

    /// <summary>
    /// Server side of a kit repair. It re-checks sunk and full state and reuses a running timer.
    /// The kit itself is not counted here; the owner deducts it when it receives the success reply.
    /// </summary>
    [Command]
    void CmdIniciarReparacionConKit()
    {
        if (estaMuerto || hp <= 0 || hp >= HpMax)
        {
            TargetReparacionKitResultado(connectionToClient, false,
                estaMuerto || hp <= 0 ? "No se puede reparar hundido." : "Tu casco ya está reparado.");
            return;
        }
        if (estaReparando)
        {
            TargetReparacionKitResultado(connectionToClient, true, "");
            return;
        }
        estaReparando = true;
        _reparandoSync = true;
        InvokeRepeating(nameof(Reparar), 0f, 2f);
        TargetReparacionKitResultado(connectionToClient, true, "");
    }

    /// <summary>
    /// Owner side of the kit reply. Every success reply spends one kit while the session count is
    /// above 0, refreshes the resource and ammo UI, and posts the new count.
    /// </summary>
    [TargetRpc]
    void TargetReparacionKitResultado(NetworkConnectionToClient _, bool ok, string msg)
    {
        if (!isLocalPlayer) return;
        if (!ok)
        {
            DetenerReparacionLocal();
            if (!string.IsNullOrEmpty(msg))
                NotificationManager.instance?.ShowMessage(Loc.Aviso(msg));
            return;
        }
        if (SessionManager.instance != null && SessionManager.instance.reparar > 0)
        {
            SessionManager.instance.reparar--;
            SessionManager.NotificarClienteRecursosActualizados();
            LocalBattleOverlayUI.NotificarMunicionCambiada();
            StartCoroutine(PersistirReparar());
        }
        EstaReparandoLocal = true;
        _hpReparacionSeguimiento = hp;
        _destelloRepararCd = 0f;
    }

    [Command]
    public void CmdDetenerReparacion()
    {
        ServidorDetenerReparacion();
    }

    /// <summary>
    /// Hook for the synced repair flag, keeping the owner's sparkles in step with the server.
    /// </summary>
    void OnReparandoCambiado(bool _, bool reparando)
    {
        if (!isLocalPlayer) return;
        // El servidor apaga al recibir daño (antes del hook del HP), sin eso el cliente dejaba de tildar pero seguía animando.
        if (!reparando && EstaReparandoLocal)
        {
            DetenerReparacionLocal();
            return;
        }
        // The server reports a repair the owner does not show yet, so local tracking starts from
        // the current hp.
        if (reparando && !EstaReparandoLocal)
        {
            EstaReparandoLocal = true;
            _hpReparacionSeguimiento = hp;
        }
    }

    /// <summary>
    /// Consume 1 bala de reparar y repara inmediatamente (sin canalizar).
    /// </summary>
    public void IntentarUsarBalaRepararDesdeLocal()
    {
        if (!isLocalPlayer) return;
        if (estaMuerto || hp <= 0)
        {
            NotificationManager.instance?.ShowMessage("No se puede reparar hundido.");
            return;
        }
        if (hp >= HpMax)
        {
            NotificationManager.instance?.ShowMessage("Tu casco ya está reparado.");
            return;
        }
        // Stock is the larger of the session count and the combat stock for the main cure type.
        // Example: session 2 and combat 5 give 5, and the session count becomes 4.
        int stockRepLocal = SessionManager.instance != null ? SessionManager.instance.balaReparadora : 0;
        var combLocal = GetComponent<JugadorCombate>();
        int idCura = TiposBalaCatalogo.IdCuraPrincipal();
        if (idCura > 0 && combLocal != null)
            stockRepLocal = Mathf.Max(stockRepLocal, combLocal.StockTipo(idCura));
        if (stockRepLocal <= 0)
        {
            NotificationManager.instance?.ShowMessage("No tienes balas de reparar.");
            return;
        }
        SessionManager.instance.balaReparadora = stockRepLocal - 1;
        SessionManager.NotificarClienteRecursosActualizados();
        LocalBattleOverlayUI.NotificarMunicionCambiada();
        StartCoroutine(PersistirBalaReparadora());
        CmdUsarBalaReparar();
    }

    /// <summary>
    /// Posts the session's current repair-bullet count for the user. It stops when no positive user
    /// id is available, and the response is not read.
    /// </summary>
    IEnumerator PersistirBalaReparadora()
    {
        int idU = SessionManager.instance != null ? SessionManager.instance.id : GuardadoTemporal.idUsuario;
        if (idU <= 0) yield break;
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idU);
        form.AddField("bala_reparadora", SessionManager.instance != null ? SessionManager.instance.balaReparadora : 0);
        using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("actualizar_bala_reparadora.php"), form))
            yield return www.SendWebRequest();
    }

    /// <summary>
    /// Server heal from a repair bullet. When a main cure type exists and the ship has
    /// JugadorCombate, that stock must be positive and loses one, then is persisted. The heal comes
    /// from the skill level, at least 1, capped at HpMax.
    /// </summary>
    [Command]
    public void CmdUsarBalaReparar()
    {
        if (estaMuerto || hp <= 0) return;
        if (hp >= HpMax) return;

        var combComp = GetComponent<JugadorCombate>();
        int idCura = TiposBalaCatalogo.IdCuraPrincipal();
        if (idCura > 0 && combComp != null)
        {
            if (combComp.StockTipo(idCura) <= 0)
                return;
            combComp.SetStockTipo(idCura, combComp.StockTipo(idCura) - 1);
            combComp.PedirPersistirMunicion();
        }

        int cura = Mathf.Max(1, JugadorHabilidades.CuraBalaRepararDe(GetComponent<JugadorHabilidades>()));
        int hpAntes = hp;
        hp = Mathf.Min(HpMax, hp + cura);
        MarcarPersistirVidaServidor();
        // Example: hp 90, HpMax 100 and a heal of 25 raise hp to 100, so the owner is told +10.
        int aplicado = hp - hpAntes;
        if (connectionToClient != null && aplicado > 0)
            TargetAvisoCuraBala(connectionToClient, aplicado);
    }

    /// <summary>Devuelve HP realmente añadido (para quien disparó la bala de reparar).</summary>
    [Server]
    public int AplicarCuraDesdeBala(int cantidad)
    {
        if (!NetworkServer.active) return 0;
        if (estaMuerto || hp <= 0 || cantidad <= 0) return 0;
        if (hp >= HpMax) return 0;
        int antes = hp;
        hp = Mathf.Min(HpMax, hp + cantidad);
        MarcarPersistirVidaServidor();
        return Mathf.Max(0, hp - antes);
    }

    [TargetRpc]
    void TargetAvisoCuraBala(NetworkConnectionToClient _, int cantidad)
    {
        NotificationManager.instance?.ShowMessage($"Bala de reparar: +{cantidad:N0} HP.");
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    /// <summary>Avisa al aliado receptor (<paramref name="cantidad"/> realmente añadido).</summary>
    [Server]
    public void AvisarCuraRecibida(int cantidad)
    {
        if (!NetworkServer.active) return;
        if (connectionToClient == null || cantidad <= 0) return;
        TargetAvisoCuraAliado(connectionToClient, cantidad);
    }

    [TargetRpc]
    void TargetAvisoCuraAliado(NetworkConnectionToClient _, int cantidad)
    {
        NotificationManager.instance?.ShowMessage($"Un aliado te reparó: +{cantidad:N0} HP.");
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    /// <summary>
    /// Shown on every client. On a bonus map only the owner sees the heal number, and the user id
    /// is passed only there.
    /// </summary>
    [ClientRpc]
    public void RpcMostrarCura(int cantidad)
    {
        if (cantidad <= 0) return;
        var jd = GetComponent<JugadorDatos>();
        string mapaFx = jd != null ? jd.MapaEfectivo() : MapaRutas.CodigoMapaDe(transform);
        if (MapaRutas.EsMapaBono(mapaFx) && (jd == null || !jd.isLocalPlayer))
            return;
        int idVipFx = jd != null && MapaRutas.EsMapaBono(mapaFx) ? jd.idUsuario : 0;
        MuerteBarcoFX.SpawnTextoDanio(
            transform.position, cantidad,
            new Color(0.45f, 0.95f, 0.55f, 1f),
            38f, true, mapaFx, idVipFx);
    }

    /// <summary>
    /// Posts the session's current kit count for the user after a kit is spent; skipped without a
    /// positive user id.
    /// </summary>
    IEnumerator PersistirReparar()
    {
        int idU = SessionManager.instance != null ? SessionManager.instance.id : GuardadoTemporal.idUsuario;
        if (idU <= 0) yield break;
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idU);
        form.AddField("reparar", SessionManager.instance != null ? SessionManager.instance.reparar : 0);
        using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("actualizar_reparar.php"), form))
            yield return www.SendWebRequest();
    }

    /// <summary>
    /// Does nothing when no repair is shown, so repeated calls from hooks and ticks do not repeat
    /// the UI refresh.
    /// </summary>
    void DetenerReparacionLocal()
    {
        if (!EstaReparandoLocal) return;
        EstaReparandoLocal = false;
        _hpReparacionSeguimiento = -1;
        LimpiarFxReparacionCliente();
        LocalBattleOverlayUI.NotificarMunicionCambiada();
    }

    /// <summary>
    /// Per-frame owner check. A sunk or full ship ends the repair on both sides, as does any drop
    /// of hp below the last seen value. Otherwise the tracked hp follows upward and a sparkle
    /// spawns every 0.07 s, about 14 per second.
    /// </summary>
    void TickFxReparacion()
    {
        if (EstaReparandoLocal)
        {
            if (estaMuerto || hp <= 0 || hp >= HpMax)
            {
                DetenerReparacionLocal();
                CmdDetenerReparacion();
            }
            else if (_hpReparacionSeguimiento >= 0 && hp < _hpReparacionSeguimiento)
            {
                DetenerReparacionLocal();
                CmdDetenerReparacion();
            }
            else
                _hpReparacionSeguimiento = hp;
        }

        if (!EstaReparandoLocal) return;
        _destelloRepararCd -= Time.deltaTime;
        if (_destelloRepararCd > 0f) return;
        _destelloRepararCd = 0.07f;
        SpawnDestelloReparacion();
    }

    /// <summary>Un destello verde en la silueta visible del barco.</summary>
    void SpawnDestelloReparacion()
    {
        Vector3 centro = CentroVisualBarco();
        Vector2 offset = Random.insideUnitCircle * 0.5f;
        Vector3 pos = centro + (Vector3)offset;

        var hazGo = new GameObject("DestelloReparacion");
        hazGo.transform.SetParent(transform, true);
        hazGo.transform.position = pos;
        hazGo.transform.localScale = Vector3.one * Random.Range(0.32f, 0.62f);

        if (_destellosReparacion == null)
            _destellosReparacion = new List<GameObject>();
        _destellosReparacion.Add(hazGo);

        SpriteRenderer sr = hazGo.AddComponent<SpriteRenderer>();
        sr.sprite = FxSprites.SoftDot();
        sr.color = new Color(0.35f, 1f, 0.45f, 0.95f);
        FxSprites.CopiarCapaDesde(GetComponentInChildren<SpriteRenderer>(), sr, 20);

        StartCoroutine(FadeDestelloReparacion(sr, hazGo));
    }

    /// <summary>
    /// Uses the combined bounds of enabled mesh and skinned-mesh renderers, ignoring sprites. If
    /// there are none it falls back to the first child sprite's bounds, and then to the transform
    /// position.
    /// </summary>
    Vector3 CentroVisualBarco()
    {
        Renderer[] rs = GetComponentsInChildren<Renderer>(false);
        Bounds? combined = null;
        foreach (Renderer r in rs)
        {
            if (r == null || !r.enabled) continue;
            if (r is SpriteRenderer) continue;
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            if (!combined.HasValue)
                combined = r.bounds;
            else
            {
                Bounds b = combined.Value;
                b.Encapsulate(r.bounds);
                combined = b;
            }
        }

        if (combined.HasValue)
            return combined.Value.center;

        var sr2 = GetComponentInChildren<SpriteRenderer>();
        if (sr2 != null && sr2.enabled)
            return sr2.bounds.center;

        return transform.position;
    }

    /// <summary>
    /// Alpha is computed as 1 − t/0.38, so it falls linearly to 0 over 0.38 s whatever the starting
    /// alpha. The scale shrinks by 4% each frame and the object is destroyed at the end, or earlier
    /// if the renderer disappears.
    /// </summary>
    IEnumerator FadeDestelloReparacion(SpriteRenderer sr, GameObject go)
    {
        float t = 0f;
        Color c = sr != null ? sr.color : Color.green;
        const float dur = 0.38f;
        while (t < dur && sr != null)
        {
            t += Time.deltaTime;
            float a = 1f - (t / dur);
            sr.color = new Color(c.r, c.g, c.b, a);
            if (go != null)
                go.transform.localScale *= 0.96f;
            yield return null;
        }
        if (go != null)
            Destroy(go);
    }

    /// <summary>
    /// Server tick run every 2 s while repairing. It cancels itself and clears both flags once the
    /// ship is sunk, full or no longer on the server.
    /// </summary>
    void Reparar()
    {
        if (!isServer || estaMuerto || hp <= 0 || hp >= HpMax)
        {
            CancelInvoke(nameof(Reparar));
            estaReparando = false;
            _reparandoSync = false;
            return;
        }
        // Cura base: nivel de habilidades (1/tick a nivel 1 … tope a nivel máx).
        int heal = Mathf.Max(1, JugadorHabilidades.ReparacionDe(GetComponent<JugadorHabilidades>()));
        // VIP: +50% de la cura base por tick (arcoíris).
        var datosH = GetComponent<JugadorDatos>();
        if (datosH != null && datosH.vipActivo)
            heal = Mathf.Max(1, Mathf.RoundToInt(heal * 1.5f));
        if (datosH != null && datosH.cubiertaCalderoActiva)
            heal = Mathf.Max(1, Mathf.RoundToInt(heal * 1.05f));
        // Island ownership is checked using the ship's clan id and current map name.
        int idPropietarioHeal = IslaBeneficios.ClanIdDe(gameObject);
        string mapaHeal = datosH != null ? datosH.mapaActual : "";
        if (IslaBeneficios.JugadorEsDueñoEnMapa(idPropietarioHeal, mapaHeal))
            heal = Mathf.Max(1, Mathf.RoundToInt(heal * 1.35f));
        // Multipliers chain in order (VIP, caldero, island owner), each rounded and at least 1. A
        // base of 10 gives 15, then round(15.75) = 16, then round(21.6) = 22, and hp is capped at
        // HpMax.
        hp = Mathf.Min(HpMax, hp + heal);
        MarcarPersistirVidaServidor();
    }

    /// <summary>
    /// A ship counts as under attack for 8 seconds after its last hit.
    /// </summary>
    public const float SegundosBajoAtaque = 8f;
    /// <summary>
    /// Starts far in the past so a new ship is not under attack.
    /// </summary>
    private float _ultimoGolpeRecibido = -999f;
    /// <summary>
    /// Next time the victim's attacker HUD may be sent; limits it to once per 0.2 s.
    /// </summary>
    private float _proxHudRecibido = -999f;
    /// <summary>
    /// Marked on the server by RecibirDanio and on clients by RpcMostrarDano, so the answer is
    /// meaningful on both sides; always false while sunk.
    /// </summary>
    public bool EstaBajoAtaque()
    {
        if (estaMuerto) return false;
        return (Time.time - _ultimoGolpeRecibido) < SegundosBajoAtaque;
    }

    void MarcarGolpeRecibido()
    {
        _ultimoGolpeRecibido = Time.time;
    }

    /// <summary>PvP: recorte de daño con la cubierta de huesos activa.</summary>
    int AplicarReduccionCubiertaHuesosPvp(int danio, GameObject atacante)
    {
        if (danio <= 0 || atacante == null) return danio;
        var vjd = GetComponent<JugadorDatos>();
        if (vjd == null || !vjd.cubiertaHuesosActiva) return danio;
        var jv = atacante.GetComponent<JugadorVida>();
        if (jv == null) jv = atacante.GetComponentInParent<JugadorVida>();
        if (jv == null || jv.gameObject == gameObject) return danio;
        if (atacante.GetComponent<NPCBarco>() != null || atacante.GetComponentInParent<NPCBarco>() != null) return danio;
        float p = Mathf.Clamp(vjd.cubiertaHuesosRedPvpPct, 0, 50) / 100f;
        if (p <= 0.0001f) return danio;
        return Mathf.Max(0, Mathf.FloorToInt(danio * (1f - p)));
    }

    /// <summary>
    /// Damage pipeline in order: ignore sunk ships and blocked PvP, mark the hit, then apply the
    /// deck defense, the bones PvP cut and plates. It then subtracts, cancels any repair, records
    /// the results and HUD, and either sinks or schedules persistence.
    /// </summary>
    [Server]
    public void RecibirDanio(int danio, GameObject atacante = null, bool golpeConPolvoraAtacante = false)
    {
        if (!NetworkServer.active) return;
        if (estaMuerto || hp <= 0)
        {
            UltimoDanioAplicado = 0;
            return;
        }
        if (MapaRutas.AtaqueEntreJugadoresBloqueado(atacante, gameObject))
        {
            UltimoDanioAplicado = 0;
            return;
        }
        MarcarGolpeRecibido();
        // Negative damage is treated as 0.
        int d = Mathf.Max(0, danio);
        float defended = JugadorCubiertas.MultDefensaDe(GetComponent<JugadorCubiertas>());
        // Defense is clamped to 0–1 and floored: 100 damage with 0.2 defense becomes 80.
        if (defended > 0.0001f)
            d = Mathf.Max(0, Mathf.FloorToInt(d * (1f - Mathf.Clamp01(defended))));
        d = AplicarReduccionCubiertaHuesosPvp(d, atacante);
        var vCombat = GetComponent<JugadorCombate>();
        if (vCombat == null) vCombat = GetComponentInParent<JugadorCombate>();
        bool usoPlacaAlGolpear = false;
        if (vCombat != null)
        {
            int placasAntes = vCombat.cntPlacas;
            d = vCombat.AplicarPlacasSiHay(d);
            usoPlacaAlGolpear = vCombat.cntPlacas < placasAntes;
        }
        int hpAntes = Mathf.Max(0, hp);
        // Subtraction is capped at current hp: with hp 30 and 80 damage only 30 is removed, so
        // UltimoDanioAplicado never exceeds the life left.
        int restados = Mathf.Min(d, hpAntes);
        hp = hp - restados;
        hp = Mathf.Max(0, hp);
        // Any hit that passes the initial checks cancels a repair, even when reductions brought it
        // to 0.
        CancelInvoke(nameof(Reparar));
        bool estabaReparando = estaReparando;
        estaReparando = false;
        _reparandoSync = false;
        if (estabaReparando && connectionToClient != null) TargetReparacionCanceladaPorDanio(connectionToClient);
        UltimoDanioAplicado = restados;
        UltimoGolpeUsoPlacas = usoPlacaAlGolpear;
        if (atacante != null) _ultimoAtacante = atacante;
        if (connectionToClient != null)
        {
            string nomAtk = NombreAtacante(atacante);
            ObtenerVidaAtacante(atacante, out int hpAtk, out int hpMaxAtk);
            // The attacker HUD is throttled to one update per 0.2 s per victim.
            if (Time.time >= _proxHudRecibido)
            {
                _proxHudRecibido = Time.time + 0.2f;
                var dispV = GetComponent<JugadorDisparo>();
                dispV?.TargetMostrarHUD(connectionToClient, nomAtk, hpAtk, hpMaxAtk, false, JugadorDisparo.NetIdDe(atacante));
            }
        }
        // The explicit attacker takes precedence; otherwise the last remembered one is credited.
        if (hp <= 0)
            Hundir(atacante != null ? atacante : _ultimoAtacante);
        else
        {
            MarcarPersistirVidaServidor();
            // Cliente vivo: el número lo muestra RpcMostrarDano (mismo impacto con placas / combustión).
        }
    }

    /// <summary>
    /// Damage numbers are sent separately from RecibirDanio so callers choose the amount and
    /// styling; zero or negative amounts show nothing.
    /// </summary>
    [Server]
    public void MostrarNumeroDanio(int cantidad, bool victimPlacasActivas, bool golpeConPolvoraAtacante, bool esCritico = false)
    {
        if (!NetworkServer.active || cantidad <= 0)
            return;
        RpcMostrarDano(cantidad, victimPlacasActivas, golpeConPolvoraAtacante, esCritico);
    }

    /// <summary>
    /// The first call per death stops repair, logs the sinking, sends RpcMorir and persists the 0
    /// HP. Later calls for the same death only resend RpcMorir. It always clears the combat target.
    /// </summary>
    [Server]
    void Hundir(GameObject atacante)
    {
        if (!NetworkServer.active) return;
        hp = 0;
        bool yaTeniaRpcMorir = _hundimientoAplicado;
        estaMuerto = true;
        tiempoMuerte = Time.time;
        CancelInvoke(nameof(Reparar));
        estaReparando = false;
        _reparandoSync = false;
        GetComponent<JugadorCombate>()?.EstablecerObjetivo(null);
        if (!yaTeniaRpcMorir)
        {
            _hundimientoAplicado = true;
            if (atacante == null) atacante = _ultimoAtacante;
            RegistrarHundimientoEnCuaderno(atacante);
            RpcMorir();
            MarcarPersistirVidaServidor();
            var jdHundido = GetComponent<JugadorDatos>();
            // Sinking on a bonus map triggers the server call and the exit from that map.
            if (jdHundido != null && MapaRutas.EsMapaBono(jdHundido.mapaActual))
                StartCoroutine(CoSalirMapaBonoTrasHundir(jdHundido));
            // With the owner gone, pending persistence is flushed immediately instead of waiting
            // 1.5 s, and the orphan object is destroyed shortly after.
            if (jdHundido != null && jdHundido.ausentePorDesconexion)
            {
                CancelInvoke(nameof(EnviarVidaPersistidaDeferred));
                EnviarVidaPersistidaDeferred();
                StartCoroutine(CoDestruirHuerfanoHundido());
            }
        }
        else
            RpcMorir();
    }

    /// <summary>
    /// Posts the bonus-map death for the user if the id is valid, waits 0.35 s and then moves the
    /// player out of the bonus map with an empty argument.
    /// </summary>
    IEnumerator CoSalirMapaBonoTrasHundir(JugadorDatos jd)
    {
        if (jd == null) yield break;
        int idU = jd.idUsuario;
        if (idU > 0)
        {
            WWWForm form = new WWWForm();
            form.AddField("id_usuario", idU);
            using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("mapa_bono_muerte.php"), form))
            {
                PirateRealmsApi.Preparar(www);
                yield return www.SendWebRequest();
            }
        }
        yield return new WaitForSeconds(0.35f);
        if (jd != null)
            jd.ServidorSalirMapaBono("");
    }

    /// <summary>Hundido sin dueño conectado: tras una espera corta se destruye el objeto de red.</summary>
    System.Collections.IEnumerator CoDestruirHuerfanoHundido()
    {
        yield return new WaitForSeconds(2.2f);
        if (!isServer || this == null || gameObject == null) yield break;
        NetworkServer.Destroy(gameObject);
    }

    /// <summary>
    /// Name priority: NPC name, then player nameplate, then the object name without "(Clone)"; a
    /// null attacker is shown as "Enemigo".
    /// </summary>
    static string NombreAtacante(GameObject atacante)
    {
        if (atacante == null) return "Enemigo";
        var npc = atacante.GetComponentInParent<NPCBarco>();
        if (npc != null && !string.IsNullOrEmpty(npc.nombre)) return npc.nombre;
        var md = atacante.GetComponentInParent<MostrarNombreEnPrefab>();
        if (md != null && !string.IsNullOrEmpty(md.nombreJugador)) return md.nombreJugador;
        return atacante.name.Replace("(Clone)", "").Trim();
    }

    /// <summary>
    /// Defaults of 0 and 1 keep the HUD ratio defined when the attacker is null or unrecognized.
    /// </summary>
    static void ObtenerVidaAtacante(GameObject atacante, out int hpAtk, out int hpMaxAtk)
    {
        hpAtk = 0;
        hpMaxAtk = 1;
        if (atacante == null) return;
        var npc = atacante.GetComponentInParent<NPCBarco>();
        if (npc != null)
        {
            hpAtk = Mathf.Max(0, npc.hp);
            hpMaxAtk = Mathf.Max(1, npc.hpMax);
            return;
        }
        var pv = atacante.GetComponentInParent<JugadorVida>();
        if (pv != null)
        {
            hpAtk = Mathf.Max(0, pv.hp);
            hpMaxAtk = Mathf.Max(1, pv.HpMax);
        }
    }

    /// <summary>
    /// Records the sinking. An NPC kill is logged for the victim and notified. A player kill
    /// publishes the kill event and asks EstadisticasHundimiento for the outcome, whose callback
    /// picks one of three branches: daily limit reached, clan or alliance, or a normal PB transfer.
    /// </summary>
    [Server]
    void RegistrarHundimientoEnCuaderno(GameObject atacante)
    {
        if (!NetworkServer.active) return;
        var misDatos = GetComponent<JugadorDatos>();
        var miMd = GetComponent<MostrarNombreEnPrefab>();
        int miId = misDatos != null ? misDatos.idUsuario : 0;
        string miNombre = miMd != null && !string.IsNullOrEmpty(miMd.nombreJugador) ? miMd.nombreJugador : $"ID {miId}";
        // The NPC check looks only at the attacker object itself, while the player lookup below
        // falls back to its parents.
        var npc = atacante != null ? atacante.GetComponent<NPCBarco>() : null;
        if (npc != null)
        {
            if (miId > 0)
                RegistroLogger.Registrar($"Te hundió el NPC {npc.nombre}", "hundido_npc", miId);
            var dispNpc = GetComponent<JugadorDisparo>();
            if (dispNpc != null && connectionToClient != null)
                dispNpc.TargetAvisoHundidoNpc(connectionToClient, npc.nombre ?? "");
            return;
        }
        var atkDatos = atacante != null ? atacante.GetComponent<JugadorDatos>() : null;
        var atkMd = atacante != null ? atacante.GetComponent<MostrarNombreEnPrefab>() : null;
        if (atkDatos == null && atacante != null)
        {
            atkDatos = atacante.GetComponentInParent<JugadorDatos>();
            atkMd = atacante.GetComponentInParent<MostrarNombreEnPrefab>();
        }
        // Without player data on the attacker, only a generic sinking entry is written for the
        // victim.
        if (atkDatos == null) { if (miId > 0) RegistroLogger.Registrar("Te hundieron", "hundido", miId); return; }
        string nomAtk = atkMd != null && !string.IsNullOrEmpty(atkMd.nombreJugador) ? atkMd.nombreJugador : $"ID {atkDatos.idUsuario}";
        TableroEventosRed.PublicarKill(nomAtk, miNombre);
        int idAtk = atkDatos.idUsuario;
        // Connections and components are captured into locals so the callback uses them whenever
        // it runs.
        var connAtk = atkDatos.connectionToClient;
        var connVic = connectionToClient;
        var dispAtk = atkDatos.GetComponent<JugadorDisparo>();
        if (dispAtk == null) dispAtk = atkDatos.GetComponentInParent<JugadorDisparo>();
        var dispVictima = GetComponent<JugadorDisparo>();
        if (idAtk > 0)
            EstadisticasHundimiento.RegistrarJugador(idAtk, miId, (ok, premio, penal, castigo, amistad, limitado, veces, max, msg) =>
            {
                if (limitado)
                {
                    if (miId > 0)
                        RegistroLogger.Registrar(
                            $"Te hundió {nomAtk} (ID {idAtk}). Sin PB (límite {max}/día al mismo rival).",
                            "hundido_pvp", miId);
                    RegistroLogger.Registrar(
                        $"Hundiste a {miNombre} (ID {miId}). Sin PB (límite {max}/día vs este rival).",
                        "hundir_pvp", idAtk);
                    if (dispAtk != null && connAtk != null)
                        dispAtk.TargetAvisoHundimientoPvpLimitado(connAtk, miNombre, miId, max);
                    if (dispVictima != null && connVic != null)
                        dispVictima.TargetAvisoHundidoPvpLimitado(connVic, nomAtk, idAtk, max);
                    return;
                }
                if (amistad)
                {
                    // A castigo of 0 or less from the stats falls back to 7 PB in the log and
                    // notice.
                    int cast = castigo > 0 ? castigo : 7;
                    if (miId > 0)
                        RegistroLogger.Registrar(
                            $"Te hundió {nomAtk} (ID {idAtk}) (clan/alianza). Sin -PB.",
                            "hundido_pvp_amistad", miId);
                    RegistroLogger.Registrar(
                        $"Hundiste a {miNombre} (ID {miId}) (clan/alianza). -{cast} PB castigo.",
                        "hundir_pvp_amistad", idAtk);
                    if (dispAtk != null && connAtk != null)
                        dispAtk.TargetAvisoHundimientoClan(connAtk, miNombre, miId, cast);
                    if (dispVictima != null && connVic != null)
                        dispVictima.TargetAvisoHundidoClan(connVic, nomAtk, idAtk);
                    return;
                }
                if (miId > 0)
                    RegistroLogger.Registrar($"Te hundió {nomAtk} (ID {idAtk}). -{penal} PB", "hundido_pvp", miId);
                RegistroLogger.Registrar($"Hundiste a {miNombre} (ID {miId}). +{premio} PB", "hundir_pvp", idAtk);
                if (dispAtk != null && connAtk != null)
                    dispAtk.TargetAvisoHundimientoPvp(connAtk, miNombre, miId, premio);
                if (dispVictima != null && connVic != null)
                    dispVictima.TargetAvisoHundidoPvp(connVic, nomAtk, idAtk, penal);
            });
        else if (dispVictima != null && connVic != null)
            dispVictima.TargetAvisoHundidoPvp(connVic, nomAtk, 0, 0);
    }

    /// <summary>Aplica un delta de vida sin pasar por daño (recompensas misión / mapa bono).</summary>
    [Server]
    public void ServidorAplicarDeltaVidaRecompensa(int delta)
    {
        if (!NetworkServer.active) return;
        if (delta == 0) return;
        if (estaMuerto) return;
        // If the max was never set on a living ship, the current hp becomes the max so HpMax
        // ratios stay meaningful.
        if (hpMax <= 0 && hp > 0)
            hpMax = Mathf.Max(1, hp);
        hp = Mathf.Max(0, hp + delta);
        CancelInvoke(nameof(Reparar));
        estaReparando = false;
        _reparandoSync = false;
        if (hp <= 0)
            Hundir(null);
        else
            MarcarPersistirVidaServidor();
    }

    /// <summary>
    /// Shown on every client that passes the filters. Ships on a different map than the local
    /// player are skipped, and on bonus maps only the owner sees its own damage.
    /// </summary>
    [ClientRpc]
    public void RpcMostrarDano(int danio, bool victimPlacasActivas, bool golpeConPolvoraAtacante, bool esCritico)
    {
        var localJ = JugadorDatos.localJugador;
        var victimaJd = GetComponent<JugadorDatos>();
        if (localJ != null && victimaJd != null)
        {
            string mLocal = localJ.MapaEfectivo();
            string mVic = victimaJd.MapaEfectivo();
            if (!string.IsNullOrEmpty(mLocal) && !string.IsNullOrEmpty(mVic)
                && !MapaRutas.MismoCodigo(mLocal, mVic))
                return;
            if ((MapaRutas.EsMapaBono(mLocal) || MapaRutas.EsMapaBono(mVic))
                && !victimaJd.isLocalPlayer)
                return;
        }

        // Marking the hit on clients also feeds the respawn panel's choice between a countdown and
        // an immediate button.
        MarcarGolpeRecibido();
        Color textColor = esCritico
            ? CombateBalance.ColorTextoDanioCritico(golpeConPolvoraAtacante)
            : CombateBalance.ColorTextoDanio(golpeConPolvoraAtacante);
        if (victimPlacasActivas)
            textColor = Color.Lerp(textColor, CombateBalance.ColorPlacas, golpeConPolvoraAtacante ? 0.55f : 0.82f);
        string mapaVictima = victimaJd != null ? victimaJd.MapaEfectivo() : MapaRutas.CodigoMapaDe(transform);
        int idVipFx = 0;
        if (victimaJd != null && MapaRutas.EsMapaBono(mapaVictima))
            idVipFx = victimaJd.idUsuario;
        MuerteBarcoFX.SpawnTextoDanio(
            transform.position,
            Mathf.Abs(danio),
            textColor,
            esCritico ? 26f : 22f,
            false,
            mapaVictima,
            idVipFx);
    }

    /// <summary>
    /// Raises the damage canvas to the height computed by UiAlturaBarco; when only the text is
    /// known, its parent canvas is moved only if it hangs directly under this ship.
    /// </summary>
    void ColocarCanvasDanoAlto()
    {
        // Solo el numero de dano usa este walk; el nombre lo maneja MostrarNombreEnPrefab.
        float localYTexto = UiAlturaBarco.LocalYTextoDano(transform);
        if (canvasDañoInstancia != null)
        {
            canvasDañoInstancia.transform.localPosition = Vector3.up * localYTexto;
            return;
        }
        if (textoDanoTMP != null)
        {
            Transform root = textoDanoTMP.GetComponentInParent<Canvas>(true)?.transform;
            if (root != null && root.parent == transform)
                root.localPosition = Vector3.up * localYTexto;
        }
    }

    /// <summary>
    /// Styles a damage number with the same colour rules as RpcMostrarDano but larger sizes, 42 for
    /// criticals and 36 otherwise.
    /// </summary>
    void PintarTextoDano(TextMeshProUGUI texto, int danio, bool victimPlacasActivas, bool golpeConPolvoraAtacante, bool esCritico = false)
    {
        texto.text = Mathf.Abs(danio).ToString();
        Color c = esCritico
            ? CombateBalance.ColorTextoDanioCritico(golpeConPolvoraAtacante)
            : CombateBalance.ColorTextoDanio(golpeConPolvoraAtacante);
        if (victimPlacasActivas)
            c = Color.Lerp(c, CombateBalance.ColorPlacas, golpeConPolvoraAtacante ? 0.55f : 0.82f);
        texto.color = c;
        texto.faceColor = c;
        texto.fontSize = esCritico ? 42 : 36;
        texto.alignment = TextAlignmentOptions.Center;
    }

    /// <summary>
    /// Reuses an existing damage text when found; otherwise it builds a world-space canvas at 0.02
    /// scale and 160×50 units with a stretched TextMeshPro child.
    /// </summary>
    void AsegurarTextoDanoRuntime()
    {
        if (textoDanoTMP != null) return;
        if (canvasDañoInstancia == null)
            canvasDañoInstancia = transform.Find("CanvasDañoJugador")?.gameObject;
        if (canvasDañoInstancia != null)
            textoDanoTMP = canvasDañoInstancia.GetComponentInChildren<TextMeshProUGUI>(true);
        if (textoDanoTMP != null) return;

        var go = new GameObject("CanvasDañoJugador", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.up * UiAlturaBarco.LocalYTextoDano(transform);
        go.transform.localScale = Vector3.one * 0.02f;
        var canvasDGO = go.GetComponent<Canvas>();
        canvasDGO.renderMode = RenderMode.WorldSpace;
        canvasDGO.worldCamera = Camera.main;
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(160f, 50f);
        canvasDañoInstancia = go;

        var gotxt = new GameObject("Texto", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        gotxt.transform.SetParent(go.transform, false);
        var rect = gotxt.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        textoDanoTMP = gotxt.GetComponent<TextMeshProUGUI>();
        // El fallback se arma en runtime; hay que asignarle la fuente o SetText tira 'No font asset assigned'.
        if (TMPro.TMP_Settings.defaultFontAsset != null)
            textoDanoTMP.font = TMPro.TMP_Settings.defaultFontAsset;
        textoDanoTMP.raycastTarget = false;
    }

    void OcultarTextoDanoJugador()
    {
        if (canvasDañoInstancia != null)
            canvasDañoInstancia.SetActive(false);
    }

    /// <summary>
    /// Runs on every client. It sets the local copies of the dead state and empties the bar, then
    /// plays the explosion at the hull and hides the ship. For the owner it also stops movement,
    /// closes travel windows and opens the respawn panel.
    /// </summary>
    [ClientRpc]
    public void RpcMorir()
    {
        estaMuerto = true;
        hp = 0;
        if (barraVida != null)
            barraVida.fillAmount = 0f;
        // When the sinking coroutine is already animating, only hiding is done; otherwise the
        // explosion spawns at the hull's position on the ship's map.
        if (!_animandoHundimiento)
        {
            _animandoHundimiento = true;
            Vector3 posEx = transform.position;
            Transform tEx = TransformDelCasco();
            if (tEx != null)
                posEx = tEx.position;
            var jdM = GetComponent<JugadorDatos>();
            string mapaMuerte = jdM != null ? jdM.MapaEfectivo() : MapaRutas.CodigoMapaDe(transform);
            MuerteBarcoFX.SpawnExplosion(posEx, mapaMuerte);
            OcultarBarcoHundido();
            _animandoHundimiento = false;
        }
        else
            OcultarBarcoHundido();
        if (isLocalPlayer)
        {
            var ch = GetComponent<ClickHandler>();
            ch?.DetenerMovimiento();
            BloquearInteraccionHundido();
            if (!CargaMundoUI.Bloqueando)
                StartCoroutine(RevisarYMostrarPanelReaparecer());
            if (JugadorDatos.localJugador != null)
                JugadorDatos.localJugador.VerificarVisibilidadDeJugadores();
        }
    }

    /// <summary>
    /// Tilts the hull 75° around Z and lowers it 0.85 units over 1.15 s while draining the bar, or
    /// just waits 0.4 s without a hull, then hides the ship.
    /// </summary>
    IEnumerator CoAnimarHundimientoYOcultar()
    {
        _animandoHundimiento = true;
        Transform casco = TransformDelCasco();
        if (casco != null)
        {
            Quaternion rotIni = casco.localRotation;
            Quaternion rotFin = rotIni * Quaternion.Euler(0f, 0f, 75f);
            Vector3 posIni = casco.localPosition;
            float dur = 1.15f;
            float t = 0f;
            while (t < dur && casco != null)
            {
                t += Time.deltaTime;
                float n = Mathf.Clamp01(t / dur);
                casco.localRotation = Quaternion.Slerp(rotIni, rotFin, n);
                casco.localPosition = posIni + Vector3.down * (n * 0.85f);
                if (barraVida != null)
                    barraVida.fillAmount = Mathf.Lerp(barraVida.fillAmount, 0f, n);
                yield return null;
            }
        }
        else
            yield return new WaitForSeconds(0.4f);
        _animandoHundimiento = false;
        OcultarBarcoHundido();
    }

    // Ocultar el barco visualmente al morir, sin quitar objetos de la red.
    void OcultarBarcoHundido()
    {
        if (visual != null && visual != gameObject)
            visual.SetActive(false);
        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
            if (sr != null) sr.enabled = false;
        foreach (var c in GetComponentsInChildren<Canvas>(true))
            if (c != null
                && (panelReaparecer == null || !c.transform.IsChildOf(panelReaparecer.transform))
                && c.gameObject != panelReaparecer)
                c.enabled = false;

        GetComponent<MostrarNombreEnPrefab>()?.SetNameplateVisible(false);
        GetComponent<MostrarNombreEnPrefab>()?.ForzarOcultarCubiertasHundido();
        GetComponent<AnilloMiBarco>()?.SetVisible(false);
        GetComponent<JugadorDiseño>()?.OcultarModeloHundido();
        GetComponent<BarcoFuegoDanio>()?.Apagar();

        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            // Renderers inside a canvas are skipped so the respawn panel's UI stays drawn.
            if (r.GetComponentInParent<Canvas>() != null) continue;
            r.enabled = false;
        }

        SetCollidersHundido(false);
        var rb = GetComponent<Rigidbody2D>();
        if (rb != null) rb.simulated = false;
        if (barraVida != null) barraVida.fillAmount = 0f;
        if (isLocalPlayer) BloquearInteraccionHundido();
    }

    /// <summary>Parte del prefab que rota/se hunde (no la raíz de red ni su XY).</summary>
    Transform TransformDelCasco()
    {
        var diseno = GetComponent<JugadorDiseño>();
        if (diseno != null && diseno.visual != null && diseno.visual != gameObject)
            return diseno.visual.transform;
        if (visual != null && visual != gameObject)
            return visual.transform;
        // Fallback: primer sprite hijo (casco) que no sea la raíz.
        var sr = GetComponentInChildren<SpriteRenderer>();
        if (sr != null && sr.transform != transform)
            return sr.transform;
        return null;
    }

    /// <summary>Revierte cualquier hundimiento en curso y muestra el barco.</summary>
    void MostrarBarcoVivo()
    {
        _animandoHundimiento = false;
        _hundimientoAplicado = false;
        estaMuerto = false;
        var diseno = GetComponent<JugadorDiseño>();
        Transform casco = TransformDelCasco();
        if (casco != null)
        {
            casco.gameObject.SetActive(true);
            casco.localPosition = Vector3.zero;
        }
        if (visual != null && visual != gameObject)
            visual.SetActive(true);
        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
            if (sr != null) sr.enabled = true;
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            if (r.GetComponentInParent<Canvas>() != null) continue;
            r.enabled = true;
        }
        foreach (var c in GetComponentsInChildren<Canvas>(true))
            if (c != null) c.enabled = true;
        var mostrarNombreReaparecer = GetComponent<MostrarNombreEnPrefab>();
        mostrarNombreReaparecer?.SetNameplateVisible(true);
        mostrarNombreReaparecer?.RefrescarTrasReaparecer();
        GetComponent<AnilloMiBarco>()?.SetVisible(isLocalPlayer);
        diseno?.RestaurarTrasReaparecer();
        RefrescarFuegoVisual();
        SetCollidersHundido(true);
        var rb = GetComponent<Rigidbody2D>();
        if (rb != null) rb.simulated = true;
    }

    /// <summary>
    /// Rendering clients only: a living ship gets fire matched to its hp ratio, and a sunk one has
    /// it turned off.
    /// </summary>
    void RefrescarFuegoVisual()
    {
        if (!isClient || DedicatedServerBootstrap.EsServidorDedicado) return;
        var fuego = BarcoFuegoDanio.Asegurar(transform);
        if (fuego == null) return;
        if (hp > 0 && !estaMuerto)
        {
            fuego.ActualizarPorVida(hp, HpMax);
            return;
        }
        fuego.Apagar();
    }

    /// <summary>Llamar tras cambiar el modelo del casco (diseño en caliente).</summary>
    public void RefrescarFuegoTrasModelo()
    {
        RefrescarFuegoVisual();
    }

    /// <summary>
    /// Toggles every 2D collider in the hierarchy, including inactive ones.
    /// </summary>
    void SetCollidersHundido(bool activos)
    {
        foreach (var col in GetComponentsInChildren<Collider2D>(true))
            if (col != null) col.enabled = activos;
    }

    void BloquearInteraccionHundido()
    {
        GetComponent<ClickHandler>()?.DetenerMovimiento();
        GestorMapas.instancia?.OcultarVentanaCambio();
        BarbosaViajeUI.CerrarSiAbierto();
        CalderoUI.CerrarSiAbierto();
    }

    // Reaparecer
    [Command]
    public void CmdReaparecer()
    {
        if (!estaMuerto && hp > 0)
            return;
        estaMuerto = false;

        var jd = GetComponent<JugadorDatos>();
        float fracReap = (jd != null && jd.vipActivo) ? 0.2f : 0.07f;
        // Respawn a 7%, o a 20% con VIP ARCOÍRIS ACTIVO.
        hp = Mathf.Max(1, Mathf.FloorToInt(hpMax * fracReap));
        _hundimientoAplicado = false;
        _animandoHundimiento = false;

        string nombreMapa = jd != null ? jd.mapaActual : "";
        Transform mapaObj = MapasDesdeAdmin.Buscar(nombreMapa);

        Vector3 spawnPos;
        // With a known map the ship is placed in its water, otherwise at a random spawn point.
        if (mapaObj != null)
        {
            SpawnZonaMapa.ColocarEnAgua(transform, mapaObj, nombreMapa);
            spawnPos = transform.position;
        }
        else
        {
            Vector2 puntoAlAzar = SpawnZonaMapa.PuntoAleatorio();
            spawnPos = new Vector3(puntoAlAzar.x, puntoAlAzar.y, 0);
            transform.position = spawnPos;
        }

        tiempoMuerte = Time.time;
        RpcReaparecer(hp, (Vector2)spawnPos, nombreMapa);

        foreach (var npc in FindObjectsByType<NPCBarco>(FindObjectsSortMode.None))
            npc.CancelarAtaqueAJugador(gameObject);

        MarcarPersistirVidaServidor();
    }
    /// <summary>
    /// Applies the respawn on every client: sets hp and position, clears bar overrides and sets the
    /// fill directly, reparents under the named map and shows the ship again.
    /// </summary>
    [ClientRpc]
    public void RpcReaparecer(int nuevaHP, Vector2 nuevaPos, string mapa)
    {
        hp = nuevaHP;
        estaMuerto = false;
        _hundimientoAplicado = false;
        _animandoHundimiento = false;
        SoltarOverridesBarra();
        if (barraVida != null)
            barraVida.fillAmount = HpMax > 0 ? Mathf.Clamp01((float)nuevaHP / HpMax) : 1f;
        transform.position = nuevaPos;

        // The ship is reparented only when a child named after the map exists under "Mapas".
        GameObject mapas = GameObject.Find("Mapas");
        if (mapas != null)
        {
            Transform mapaDest = mapas.transform.Find(mapa);
            if (mapaDest != null)
                transform.SetParent(mapaDest);
        }
        MostrarBarcoVivo();
        StartCoroutine(CoRefrescarFuegoTrasReaparecer());

        // The owner closes the respawn panel, stops the countdown and makes the camera follow the
        // ship again.
        if (isLocalPlayer)
        {
            if (panelReaparecer != null)
            {
                panelReaparecer.SetActive(false);
                CancelInvoke(nameof(ActualizarCuentaRevivir));
            }
            var cam = Camera.main?.GetComponent<CameraController>();
            cam?.ForzarSeguirJugador();
            JugadorDatos.localJugador?.VerificarVisibilidadDeJugadores();
        }
    }

    IEnumerator CoRefrescarFuegoTrasReaparecer()
    {
        yield return null;
        RefrescarFuegoVisual();
        yield return new WaitForSecondsRealtime(0.35f);
        RefrescarFuegoVisual();
    }

    // Compatibilidad: mismo efecto visual que al reaparecer.
    [ClientRpc]
    void RpcActivarVisual()
    {
        estaMuerto = false;
        MostrarBarcoVivo();
    }

    /// <summary>
    /// Hook for hp on clients. It drops a forced bar value that synced hp has reached, releases all
    /// overrides on a heal and ends the owner's repair on a drop, a sinking or a full hull. It also
    /// updates fire effects and opens the respawn panel when hp reaches 0.
    /// </summary>
    public void OnVidaActualizada(int anterior, int nueva)
    {
        if (_hpBarraForzada >= 0 && nueva <= _hpBarraForzada)
            _hpBarraForzada = -1;
        // Any increase clears the holds so a heal appears at once.
        if (nueva > anterior)
            SoltarOverridesBarra();
        if (isLocalPlayer && EstaReparandoLocal)
        {
            if (nueva < anterior || nueva <= 0 || nueva >= HpMax)
            {
                DetenerReparacionLocal();
                // Casco lleno o hundido: no encadenar cura pesada hasta pulsar de nuevo (coste de recursos).
                if (nueva >= HpMax || nueva <= 0)
                    CmdDetenerReparacion();
            }
        }
        if (isClient && !DedicatedServerBootstrap.EsServidorDedicado && nueva > 0 && !estaMuerto)
        {
            // Los barcos remotos actualizan el fuego como mucho cada 0.25 s.
            if (isLocalPlayer || Time.unscaledTime >= _proxFxVidaRemota)
            {
                if (!isLocalPlayer)
                    _proxFxVidaRemota = Time.unscaledTime + 0.25f;
                BarcoFuegoDanio.Asegurar(transform)?.ActualizarPorVida(nueva, HpMax);
            }
        }
        // A living ship needs nothing more; otherwise the owner gets the respawn panel.
        if (nueva > 0 && !estaMuerto)
            return;
        if (isLocalPlayer && !CargaMundoUI.Bloqueando)
            MostrarReaparecerSiHaceFalta();
    }

    /// <summary>
    /// Debounced persistence: each call restarts a 1.5 s timer, so a burst of hits leads to a
    /// single POST carrying the hp at send time. Skipped off the server and for ids 0 or below.
    /// </summary>
    void MarcarPersistirVidaServidor()
    {
        if (!isServer) return;
        var jd = GetComponent<JugadorDatos>();
        if (jd == null || jd.idUsuario <= 0) return;
        CancelInvoke(nameof(EnviarVidaPersistidaDeferred));
        Invoke(nameof(EnviarVidaPersistidaDeferred), RetrasoPersistirVidaSeg);
    }

    /// <summary>
    /// Reads hp when the timer fires, not when it was scheduled.
    /// </summary>
    void EnviarVidaPersistidaDeferred()
    {
        var jd = GetComponent<JugadorDatos>();
        if (jd == null || jd.idUsuario <= 0) return;
        StartCoroutine(CoPostVidaActual(jd.idUsuario, hp));
    }

    IEnumerator CoPostVidaActual(int idUsuario, int vidaActual)
    {
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idUsuario);
        form.AddField("vida_actual", vidaActual);
        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("actualizar_vida_jugador.php"), form))
        {
            yield return www.SendWebRequest();
        }
    }

    void OcultarTexto()
    {
        if (canvasDañoInstancia != null)
            canvasDañoInstancia.SetActive(false);
    }

    /// <summary>
    /// Owner-only and skipped during world loading or while alive. It ensures the panel exists,
    /// forces it on top (sorting 400) and interactive, and wires the button. The countdown is
    /// chosen only when the panel was not already visible.
    /// </summary>
    public void MostrarReaparecerSiHaceFalta()
    {
        if (!isLocalPlayer)
            return;

        if (CargaMundoUI.Bloqueando)
            return;

        if (hp > 0 && !estaMuerto)
            return;

        BuscarRefsPanel();
        if (panelReaparecer == null) return;

        bool yaVisible = panelReaparecer.activeSelf;
        panelReaparecer.SetActive(true);
        var rootCanvasReap = panelReaparecer.GetComponent<Canvas>();
        if (rootCanvasReap == null)
            rootCanvasReap = panelReaparecer.AddComponent<Canvas>();
        rootCanvasReap.overrideSorting = true;
        rootCanvasReap.sortingOrder = 400;
        if (panelReaparecer.GetComponent<GraphicRaycaster>() == null)
            panelReaparecer.AddComponent<GraphicRaycaster>();
        var grp = panelReaparecer.GetComponent<CanvasGroup>();
        if (grp == null)
            grp = panelReaparecer.AddComponent<CanvasGroup>();
        grp.blocksRaycasts = true;
        grp.interactable = true;
        grp.alpha = 1f;
        CablearBotonReaparecer();

        // An already-visible panel keeps its running countdown instead of restarting it.
        if (yaVisible)
            return;

        // A hit within the last 20 s locks the button behind the 10 s countdown; otherwise respawn
        // is available at once.
        bool recienteGolpe = (Time.time - _ultimoGolpeRecibido) < 20f;
        if (recienteGolpe)
        {
            // Hundido por combate reciente: cuenta atrás antes de poder reaparecer.
            if (textoCuentaRegresiva != null)
                textoCuentaRegresiva.text = "10";
            if (botonAparecer != null)
                botonAparecer.interactable = false;
            tiempoMuerte = Time.time;
            CancelInvoke(nameof(ActualizarCuentaRevivir));
            // The countdown text updates every 0.5 s, starting after 0.2 s.
            InvokeRepeating(nameof(ActualizarCuentaRevivir), 0.2f, 0.5f);
        }
        else
        {
            if (botonAparecer != null)
                botonAparecer.interactable = true;
            if (textoCuentaRegresiva != null)
                textoCuentaRegresiva.text = "Reaparecer";
            CancelInvoke(nameof(ActualizarCuentaRevivir));
        }

        // Hiding again here covers a panel opened through the safety retry rather than through
        // RpcMorir.
        OcultarBarcoHundido();

        if (JugadorDatos.localJugador != null)
            JugadorDatos.localJugador.VerificarVisibilidadDeJugadores();
    }

    /// <summary>
    /// Replaces any listeners on the button with one that sends CmdReaparecer, once per button.
    /// </summary>
    void CablearBotonReaparecer()
    {
        if (botonAparecer == null || _botonReaparecerCableado)
            return;
        botonAparecer.onClick.RemoveAllListeners();
        botonAparecer.onClick.AddListener(() =>
        {
            if (isLocalPlayer)
                CmdReaparecer();
        });
        _botonReaparecerCableado = true;
    }

    /// <summary>
    /// Looks for "panelReaparecer" under "Panel". If that fails, it searches every loaded
    /// transform, inactive ones included, keeping only real scene objects whose parent is "Panel".
    /// It then fills missing child references, and builds a fallback panel when nothing is found.
    /// </summary>
    void BuscarRefsPanel()
    {
        if (panelReaparecer != null && botonAparecer != null)
            return;

        var panelBase = GameObject.Find("Panel");
        if (panelBase != null && panelReaparecer == null)
            panelReaparecer = panelBase.transform.Find("panelReaparecer")?.gameObject;
        if (panelReaparecer == null)
        {
            foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (t == null || t.name != "panelReaparecer") continue;
                if (!t.gameObject.scene.IsValid()) continue;
                if (t.parent != null && t.parent.name == "Panel")
                {
                    panelReaparecer = t.gameObject;
                    break;
                }
            }
        }

        if (panelReaparecer != null)
        {
            if (botonAparecer == null)
                botonAparecer = panelReaparecer.transform.Find("botonAparecer")?.GetComponent<Button>();
            if (textoCuentaRegresiva == null)
                textoCuentaRegresiva = panelReaparecer.transform.Find("textoCuentaRegresiva")?.GetComponent<TextMeshProUGUI>();
        }

        if (panelReaparecer == null)
            CrearPanelReaparecerRespaldo();
    }

    /// <summary>
    /// Si el prefab perdió referencias o el panel aún no está en escena, al morir se muestra algo visible
    /// en vez de dejar la cámara sin overlay.
    /// </summary>
    void CrearPanelReaparecerRespaldo()
    {
        var go = new GameObject("panelReaparecer", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(Image));
        var canvas = go.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 420;
        UiResponsive.AplicarScaler(go.GetComponent<CanvasScaler>());
        var bg = go.GetComponent<Image>();
        bg.color = new Color(0.02f, 0.03f, 0.05f, 0.82f);

        var inner = new GameObject("Caja", typeof(RectTransform), typeof(Image));
        inner.transform.SetParent(go.transform, false);
        var innerRT = inner.GetComponent<RectTransform>();
        innerRT.anchorMin = innerRT.anchorMax = new Vector2(0.5f, 0.5f);
        innerRT.sizeDelta = new Vector2(460f, 240f);
        inner.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.05f, 0.96f);

        var titleGO = new GameObject("Titulo", typeof(RectTransform), typeof(TextMeshProUGUI));
        titleGO.transform.SetParent(inner.transform, false);
        var titleRT = titleGO.GetComponent<RectTransform>();
        titleRT.anchorMin = titleRT.anchorMax = new Vector2(0.5f, 0.72f);
        titleRT.sizeDelta = new Vector2(420f, 50f);
        var title = titleGO.GetComponent<TextMeshProUGUI>();
        if (TMPro.TMP_Settings.defaultFontAsset != null) title.font = TMPro.TMP_Settings.defaultFontAsset;
        title.text = "Tu barco se hundio";
        title.fontSize = 28f;
        title.alignment = TextAlignmentOptions.Center;
        title.color = Color.white;

        var countGO = new GameObject("textoCuentaRegresiva", typeof(RectTransform), typeof(TextMeshProUGUI));
        countGO.transform.SetParent(inner.transform, false);
        var countRT = countGO.GetComponent<RectTransform>();
        countRT.anchorMin = countRT.anchorMax = new Vector2(0.5f, 0.48f);
        countRT.sizeDelta = new Vector2(400f, 40f);
        textoCuentaRegresiva = countGO.GetComponent<TextMeshProUGUI>();
        if (TMPro.TMP_Settings.defaultFontAsset != null) textoCuentaRegresiva.font = TMPro.TMP_Settings.defaultFontAsset;
        textoCuentaRegresiva.text = "Reaparecer";
        textoCuentaRegresiva.fontSize = 22f;
        textoCuentaRegresiva.alignment = TextAlignmentOptions.Center;
        textoCuentaRegresiva.color = new Color(0.85f, 0.82f, 0.7f);

        var btnGO = new GameObject("botonAparecer", typeof(RectTransform), typeof(Image), typeof(Button));
        btnGO.transform.SetParent(inner.transform, false);
        var btnRT = btnGO.GetComponent<RectTransform>();
        btnRT.anchorMin = btnRT.anchorMax = new Vector2(0.5f, 0.22f);
        btnRT.sizeDelta = new Vector2(220f, 52f);
        btnGO.GetComponent<Image>().color = new Color(0.18f, 0.45f, 0.28f, 1f);
        botonAparecer = btnGO.GetComponent<Button>();

        var btnTxt = new GameObject("Texto", typeof(RectTransform), typeof(TextMeshProUGUI));
        btnTxt.transform.SetParent(btnGO.transform, false);
        var btnTxtRT = btnTxt.GetComponent<RectTransform>();
        btnTxtRT.anchorMin = Vector2.zero;
        btnTxtRT.anchorMax = Vector2.one;
        btnTxtRT.offsetMin = Vector2.zero;
        btnTxtRT.offsetMax = Vector2.zero;
        var btnTMP = btnTxt.GetComponent<TextMeshProUGUI>();
        if (TMPro.TMP_Settings.defaultFontAsset != null) btnTMP.font = TMPro.TMP_Settings.defaultFontAsset;
        btnTMP.text = "Reaparecer";
        btnTMP.fontSize = 22f;
        btnTMP.alignment = TextAlignmentOptions.Center;
        btnTMP.color = Color.white;

        panelReaparecer = go;
        _botonReaparecerCableado = false;
    }

    /// <summary>
    /// Waits 0.2 s for the scene UI, then wires the panel: it shows it if the ship is already sunk
    /// and loading is done, and hides it if the ship is alive.
    /// </summary>
    IEnumerator AsignarPanelReaparecerConRetraso()
    {
        yield return new WaitForSeconds(0.2f);
        BuscarRefsPanel();
        CablearBotonReaparecer();
        if (panelReaparecer != null)
        {
            var grp = panelReaparecer.GetComponent<CanvasGroup>();
            if (grp == null)
                grp = panelReaparecer.AddComponent<CanvasGroup>();
            grp.blocksRaycasts = true;
            grp.interactable = true;
            grp.alpha = 1f;
            bool muertoRed = hp <= 0 || estaMuerto;
            if (muertoRed && !CargaMundoUI.Bloqueando)
                MostrarReaparecerSiHaceFalta();
            else if (!muertoRed)
                panelReaparecer.SetActive(false);
        }
    }

    /// <summary>
    /// Waits up to 20 s of unscaled time for world loading to finish, then retries finding the
    /// panel for up to 4 s, then shows it if still needed.
    /// </summary>
    IEnumerator RevisarYMostrarPanelReaparecer()
    {
        float timeout = 4f;
        float timer = 0f;
        while (CargaMundoUI.Bloqueando && timer < 20f)
        {
            timer += Time.unscaledDeltaTime;
            yield return null;
        }
        timer = 0f;
        while ((panelReaparecer == null || botonAparecer == null) && timer < timeout)
        {
            BuscarRefsPanel();
            timer += Time.unscaledDeltaTime;
            yield return null;
        }
        MostrarReaparecerSiHaceFalta();
    }

    /// <summary>
    /// Remaining time is rounded up for display: 3.4 s after death gives 6.6 left, shown as 7. At
    /// zero or below the timer stops, the button unlocks and the text changes to the ready message.
    /// </summary>
    void ActualizarCuentaRevivir()
    {
        float restante = tiempoRevivir - (Time.time - tiempoMuerte);
        int num = Mathf.CeilToInt(restante);
        if (textoCuentaRegresiva != null)
            textoCuentaRegresiva.text = num.ToString();
        if (restante <= 0f)
        {
            CancelInvoke(nameof(ActualizarCuentaRevivir));
            if (botonAparecer != null)
                botonAparecer.interactable = true;
            if (textoCuentaRegresiva != null)
                textoCuentaRegresiva.text = "¡Listo!";
        }
    }
}
