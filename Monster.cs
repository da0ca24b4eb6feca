/*
 * Runs a networked sea monster. The server holds its synced stats, applies harpoon damage, pays
 * the attacker on a kill and destroys the object 0.85 s later. Each client decides whether the
 * monster should be seen, fades its renderers toward that state and keeps a world-space name plate
 * with an hp bar. Update re-checks visibility on a timer and advances _fade, and AplicarFade and
 * the plate follow _fade. Hooks and model events mostly set _cacheSucio and _necesitaAplicar so
 * the next Update re-reads renderers and re-applies the fade. OnStartClient must run first, since
 * it creates _diseño and the plate.
 */
using System.Collections;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Monster : NetworkBehaviour, ISeleccionable
{
    /// <summary>
    /// Passed to the model loader together with modeloUrl; ForzarCargaGlbCliente only loads when it
    /// is above 0.
    /// </summary>
    [SyncVar]
    public int monsterId;

    /// <summary>
    /// Map code compared with the local player's effective map for visibility, checked by the
    /// server on spawn, and used to find the parent grid.
    /// </summary>
    [SyncVar]
    public string mapaActual;

    /// <summary>
    /// Not synced, so only meaningful where the spawner assigned it; CoDestruirTrasImpacto uses it
    /// to leave the spawner's list before destruction.
    /// </summary>
    [HideInInspector]
    public MonsterSpawner spawner;

    /// <summary>
    /// An empty name is shown as "Monstruo" both here and in the plate.
    /// </summary>
    [SyncVar(hook = nameof(OnNombreCambiado))]
    public string nombre = "Monstruo";

    /// <summary>
    /// Lowered on the server by RecibirDanioArpon; clients read it to hide the body, the plate and
    /// the collider once it reaches 0.
    /// </summary>
    [SyncVar(hook = nameof(OnHpCambiada))]
    public int hp = 200;

    /// <summary>
    /// A value of 0 skips every bar update, which keeps the hp / hpMax division from running.
    /// </summary>
    [SyncVar(hook = nameof(OnHpMaxCambiada))]
    public int hpMax = 200;

    /// <summary>
    /// oroMin and oroMax form an inclusive gold range on a kill; RecibirDanioArpon orders them, so
    /// swapped values still work.
    /// </summary>
    [SyncVar]
    public int oroMin = 15;

    [SyncVar]
    public int oroMax = 35;

    /// <summary>
    /// Experience given on a kill; negative values are paid as 0.
    /// </summary>
    [SyncVar]
    public int exp = 80;

    /// <summary>
    /// Compared with the killer's nivelDesbloqueado to decide the season count; values below 1
    /// count as 1.
    /// </summary>
    [SyncVar]
    public int nivel = 1;

    [SyncVar]
    public int tipo = 1;

    [SyncVar]
    public int zona = 1;

    /// <summary>
    /// danioBronce, danioPlata and danioOro are the damage for harpoon classes 1, 2 and 3 in
    /// DanioDeArpon.
    /// </summary>
    [SyncVar]
    public int danioBronce = 40;

    [SyncVar]
    public int danioPlata = 80;

    [SyncVar]
    public int danioOro = 160;

    /// <summary>
    /// Changing it reloads the model through RefrescarVisual.
    /// </summary>
    [SyncVar(hook = nameof(OnModeloUrl))]
    public string modeloUrl = "";

    /// <summary>Daño real aplicado en el último RecibirDanioArpon.</summary>
    public int UltimoDanioAplicado { get; private set; }

    /// <summary>
    /// AsegurarPlaca looks for an existing child with this name before creating the plate, so the
    /// plate is built at most once per monster.
    /// </summary>
    private const string UiName = "MonsterPlaca";
    private static readonly Color ColorNombre = new Color(1f, 0.92f, 0.55f, 1f);
    /// <summary>
    /// One sprite shared by every monster's bar, created lazily by SprBarraBlanca.
    /// </summary>
    private static Sprite _sprBarraBlanca;

    /// <summary>
    /// Set on the server when the kill starts, so hits during the 0.85 s destroy delay are ignored;
    /// set on clients by RpcMorirVisual so the plate stays hidden.
    /// </summary>
    private bool _muriendo;
    private GameObject _marco;
    private SpriteRenderer _sr;
    private MonsterDiseño _diseño;
    private Renderer[] _renderers;
    /// <summary>
    /// Seconds since the last visibility check: 1.2 s between checks while hidden and idle, 0.4 s
    /// otherwise.
    /// </summary>
    private float _tVis;
    /// <summary>
    /// _wantVisible is the target state from VerificarVisible; _fade is the current level that
    /// AplicarFade uses as alpha.
    /// </summary>
    private bool _wantVisible;
    private float _fade;

    private Transform _uiHold;
    private TextMeshProUGUI _txtNombre;
    private Image _barraHp;
    private CanvasGroup _uiGrupo;
    private bool _uiLista;

    /// <summary>
    /// -1 means no forced value; otherwise the bar shows this hp until the synced hp reaches it or
    /// goes below.
    /// </summary>
    private int _hpBarraForzada = -1;
    /// <summary>
    /// _cacheSucio makes CacheRenderersSiHaceFalta re-collect renderers; _mostrarPlaceholder
    /// decides whether the root sprite may show; _necesitaAplicar forces AplicarFade on the next
    /// Update.
    /// </summary>
    private bool _cacheSucio = true;
    private bool _mostrarPlaceholder = true;
    private bool _necesitaAplicar = true;

    // -------------- modelo visual --------------
    /// <summary>
    /// Re-intenta cargar el GLB de este monstruo (por ejemplo cuando la lista de modelos
    /// llega después del spawn inicial). Idempotente.
    /// </summary>
    public void ForzarCargaGlbCliente()
    {
        // Nothing is loaded on a dedicated server or on a non-client instance.
        if (!isClient || DedicatedServerBootstrap.EsServidorDedicado)
            return;
        if (_diseño == null)
            _diseño = MonsterDiseño.Asegurar(gameObject);
        VerificarVisible();
        MarcarCacheSucio();
        // Forces the next Update to re-apply the fade to whatever renderers the load produces.
        _necesitaAplicar = true;
        if (monsterId > 0)
            _diseño?.IntentarCargarSiMapaLocal(monsterId, modeloUrl);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Los monstruos se spawnean sin parent (raíz de la escena)
        // para que NetworkTransform interpole en mundo y se muevan
        // suaves. Les emparentamos al MapaObjetos_<mapa> cuando el
        // admin termine de instanciar las grillas (puede tardar unos
        // segundos por la descarga de la lista del admin).
        StartCoroutine(MapasDesdeAdmin.AsignarPadreCuandoExista(transform, mapaActual, "Monster"));
        // The designer is created and its ready event subscribed before the first load request, so
        // a model that finishes later still marks the cache dirty.
        _diseño = MonsterDiseño.Asegurar(gameObject);
        if (_diseño != null) _diseño.OnModeloListo += OnModeloVisualListo;
        RefrescarVisual();
        MarcarCacheSucio();
        // The monster starts hidden with fade 0, and fade 0 is applied at once so no renderer
        // shows on the first frame before Update runs.
        _wantVisible = false;
        _fade = 0f;
        VerificarVisible();
        CacheRenderersSiHaceFalta();
        AplicarFade(0f);
        // Cleared because fade 0 was just applied; if VerificarVisible set _wantVisible to true,
        // Update still takes its active branch and fades in.
        _necesitaAplicar = false;
        AsegurarPlaca();
        // With _fade at 0, RefrescarPlaca deactivates the plate right after building it, so it
        // appears only once the fade passes 0.02.
        RefrescarPlaca(true);
    }

    void OnNombreCambiado(string a, string nuevo)
    {
        // Only the label changes here; RefrescarPlaca re-applies the name every LateUpdate anyway.
        if (_txtNombre != null)
            _txtNombre.text = string.IsNullOrEmpty(nuevo) ? "Monstruo" : nuevo;
    }

    void OnHpCambiada(int a, int nueva)
    {
        // Drops the forced bar value once the synced hp has caught up; forced 120 with a new hp of
        // 150 keeps it, and a new hp of 120 clears it.
        if (_hpBarraForzada >= 0 && nueva <= _hpBarraForzada)
            _hpBarraForzada = -1;
    }

    /// <summary>
    /// Fuerza en el cliente la vida que muestra la barra hasta que el SyncVar de Mirror
    /// llegue a ese valor o menos.
    /// </summary>
    public void ForzarHpBarraCliente(int hpServidor)
    {
        if (!isClient || DedicatedServerBootstrap.EsServidorDedicado)
            return;
        // Negative values are stored as 0, and the refresh fills the bar at once instead of
        // sliding.
        _hpBarraForzada = Mathf.Max(0, hpServidor);
        RefrescarPlaca(true);
    }

    void OnHpMaxCambiada(int a, int __)
    {
        // Mirror has already written the new value into hpMax when the hook runs, so the field is
        // read directly.
        if (_barraHp != null && hpMax > 0)
            _barraHp.fillAmount = Mathf.Clamp01((float)hp / hpMax);
    }

    void OnDestroy()
    {
        // Unsubscribes so the designer does not call back into a destroyed monster.
        if (_diseño != null) _diseño.OnModeloListo -= OnModeloVisualListo;
    }

    void OnModeloVisualListo()
    {
        // A finished model brings new renderers, so they are re-collected, the placeholder
        // decision is re-evaluated and the fade is re-applied.
        MarcarCacheSucio();
        VerificarVisible();
        _necesitaAplicar = true;
    }

    /// <summary>
    /// Sprite del modelo 3D del monstruo (para los GIFs de cacería en la UI). Null si el
    /// monstruo es circulo/cuadrado o todavía no terminó de renderizar.
    /// </summary>
    public UnityEngine.Sprite SpriteRetrato()
    {
        // Creates the designer lazily, so the portrait can be asked for before OnStartClient has
        // run.
        if (_diseño == null) _diseño = MonsterDiseño.Asegurar(gameObject);
        return _diseño != null ? _diseño.SpriteRetratoGlb() : null;
    }

    /// <summary>
    /// A dirty cache always forces a re-apply, because re-collected renderers may not have the
    /// current fade yet.
    /// </summary>
    void MarcarCacheSucio() { _cacheSucio = true; _necesitaAplicar = true; }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Monsters spawned on turtle or bonus maps are removed on the server as soon as they
        // start.
        if (MapaRutas.EsTortuga(mapaActual) || MapaRutas.EsMapaBono(mapaActual))
        {
            NetworkServer.Destroy(gameObject);
            return;
        }
    }

    // -------------- visibilidad --------------
    void Update()
    {
        if (!isClient) return;
        // Servidor dedicado: no hay nada que mostrar.
        if (NetworkServer.active && !NetworkClient.active) return;
        // Idle branch: hidden, fully faded and nothing pending, so only a visibility check every
        // 1.2 s of unscaled time is done.
        if (!_wantVisible && _fade <= 0.001f && !_necesitaAplicar)
        {
            _tVis += Time.unscaledDeltaTime;
            if (_tVis < 1.2f) return;
            _tVis = 0f;
            VerificarVisible();
            return;
        }

        _tVis += Time.unscaledDeltaTime;
        if (_tVis >= 0.4f)
        {
            _tVis = 0f;
            VerificarVisible();
            // Every 0.4 s the renderers are compared with the state the fade implies; a renderer
            // switched on or off from elsewhere, such as by model loading, forces a re-apply.
            if (EstadoRenderDesincronizado()) _necesitaAplicar = true;
        }
        float prev = _fade;
        _fade = VisionDifuminado.Avanzar(_fade, _wantVisible, Time.unscaledDeltaTime, VisionDifuminado.Duracion);
        // Skips the renderer loop when the fade moved less than 0.0005 and nothing is pending,
        // which is the steady state while fully visible.
        if (Mathf.Abs(prev - _fade) < 0.0005f && !_necesitaAplicar) return;
        CacheRenderersSiHaceFalta();
        AplicarFade(_fade);
        ActualizarPlacaVisibilidad();
        _necesitaAplicar = false;
    }

    /// <summary>
    /// Uses the same rules and 0.02 threshold as AplicarFade: plate and frame children are skipped,
    /// the root sprite should be on only when the body shows and the placeholder is wanted, and
    /// every other renderer should follow showBody; it returns true at the first mismatch.
    /// </summary>
    bool EstadoRenderDesincronizado()
    {
        CacheRenderersSiHaceFalta();
        bool showBody = _fade > 0.02f;
        if (_renderers == null) return false;
        for (int i = 0; i < _renderers.Length; i++)
        {
            var r = _renderers[i];
            if (r == null) continue;
            if (_uiHold != null && r.transform.IsChildOf(_uiHold)) continue;
            if (_marco != null && r.transform.IsChildOf(_marco.transform)) continue;
            var sr = r as SpriteRenderer;
            if (sr != null && (sr == _sr || sr.transform == transform))
            {
                bool shouldSr = showBody && _mostrarPlaceholder;
                if (sr.enabled != shouldSr) return true;
                continue;
            }
            if (r.enabled != showBody) return true;
        }
        return false;
    }

    void CacheRenderersSiHaceFalta()
    {
        if (!_cacheSucio && _renderers != null) return;
        // Includes inactive children so renderers of a model that is loaded but disabled are also
        // tracked.
        _renderers = GetComponentsInChildren<Renderer>(true);
        if (_sr == null) _sr = GetComponent<SpriteRenderer>();
        _cacheSucio = false;
        // Newly found renderers still carry their own enabled state and alpha, so the current fade
        // must be applied to them.
        _necesitaAplicar = true;
    }

    /// <summary>El jugador local está físicamente en la misma grilla que el monstruo.</summary>
    bool MismoMapaFisicoQueLocal(JugadorDatos jd)
    {
        if (jd == null) return false;
        var zL = SpawnZonaMapa.RaizMapaDe(jd.transform);
        var zM = SpawnZonaMapa.RaizMapaDe(transform);
        // Both map roots must exist and be the same object; a monster or player outside any map
        // root never matches.
        return zL != null && zM != null && zL == zM;
    }

    void VerificarVisible()
    {
        var jd = JugadorDatos.localJugador;
        // Without a local player or map code nothing changes, so _wantVisible keeps its previous
        // value.
        if (jd == null) return;
        string codLocal = jd.MapaEfectivo();
        if (string.IsNullOrEmpty(codLocal)) return;
        // Monstruo muerto (hp<=0): fade out aunque sea del tileset de proximidad.
        bool muerto = hp <= 0;
        // The body shows when the monster is alive and either its map code matches the local one
        // or both share the same physical map root.
        bool showBody = !muerto && ((!string.IsNullOrEmpty(mapaActual) && MapaRutas.MismoCodigo(codLocal, mapaActual))
            || MismoMapaFisicoQueLocal(jd));
        bool wantVis = showBody;
        // Fog of vision can only narrow visibility; the current _wantVisible is passed in for
        // hysteresis so the monster does not flicker at the edge.
        if (wantVis && NieblaVision.ActivaEnMapaActual())
            wantVis = NieblaVision.EstaEnVisionConHisteresis(transform.position, _wantVisible);
        if (_wantVisible != wantVis) _necesitaAplicar = true;
        _wantVisible = wantVis;
        // The model is kept loaded whenever the body would show, even while fog hides it, and
        // deactivated otherwise.
        if (showBody)
            _diseño?.IntentarCargarSiMapaLocal(monsterId, modeloUrl);
        else
            _diseño?.SetModeloActivo(false);
        // With no designer, the root sprite placeholder is always allowed.
        _mostrarPlaceholder = _diseño == null || _diseño.DebeMostrarSpritePlaceholder();
    }

    void AplicarFade(float alpha)
    {
        // At alpha 0.02 or below every renderer is disabled instead of drawn transparent; for
        // example, 0.01 turns them all off.
        bool show = alpha > 0.02f;
        if (_renderers != null)
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                var r = _renderers[i];
                if (r == null) continue;
                // Plate children are left alone; the plate's CanvasGroup carries its fade.
                if (_uiHold != null && r.transform.IsChildOf(_uiHold))
                    continue;
                if (_marco != null && r.transform.IsChildOf(_marco.transform))
                {
                    // Frame renderers show only while the frame itself is active, so a deselected
                    // frame stays hidden during a fade-in.
                    bool showMarco = show && _marco.activeSelf;
                    var srm = r as SpriteRenderer;
                    if (srm != null)
                    {
                        if (srm.enabled != showMarco)
                            srm.enabled = showMarco;
                        if (showMarco)
                        {
                            var c = srm.color; c.a = alpha; srm.color = c;
                        }
                    }
                    else if (r.enabled != showMarco) r.enabled = showMarco;
                    continue;
                }
                var sr = r as SpriteRenderer;
                if (sr != null && (sr == _sr || sr.transform == transform))
                {
                    // Remembers the root sprite if it was not found earlier.
                    if (_sr == null) _sr = sr;
                    bool showSr = show && _mostrarPlaceholder;
                    if (sr.enabled != showSr)
                        sr.enabled = showSr;
                    if (!showSr) continue;
                    var c = sr.color; c.a = alpha; sr.color = c;
                    continue;
                }
                var sr2 = r as SpriteRenderer;
                // Non-sprite renderers, such as a loaded model, are only switched on or off; alpha
                // is set on sprites alone.
                if (sr2 != null) { if (sr2.enabled != show) sr2.enabled = show; }
                else { if (r.enabled != show) r.enabled = show; }
                if (show) {
                    if (sr2 != null) { var c = sr2.color; c.a = alpha; sr2.color = c; }
                }
            }
        }
        var col = GetComponent<Collider2D>();
        if (col != null)
        {
            // The collider is on only while alive and above alpha 0.35; for example, at alpha 0.3
            // during a fade-in it stays off.
            bool wantCol = show && hp > 0 && alpha > 0.35f;
            if (col.enabled != wantCol) col.enabled = wantCol;
        }
    }

    void OnModeloUrl(string a, string __) { RefrescarVisual(); }

    void RefrescarVisual()
    {
        // Also covers a modeloUrl change that arrives before OnStartClient created the designer.
        if (_diseño == null) _diseño = MonsterDiseño.Asegurar(gameObject);
        _diseño?.IntentarCargarSiMapaLocal(monsterId, modeloUrl);
        MarcarCacheSucio();
    }

    [Server]
    public int DanioDeArpon(int claseArpon)
    {
        // Class 1 uses danioBronce, 2 danioPlata and 3 danioOro, each at least 1 (a danioPlata of
        // 0 deals 1); any other class deals 0.
        switch (claseArpon)
        {
            case 1: return Mathf.Max(1, danioBronce);
            case 2: return Mathf.Max(1, danioPlata);
            case 3: return Mathf.Max(1, danioOro);
            default: return 0;
        }
    }

    [Server]
    public void RecibirDanioArpon(int cantidad, GameObject atacante)
    {
        // Hits during the death delay, on a monster at 0 hp, or with zero or negative damage do
        // nothing and report 0 applied.
        if (_muriendo || hp <= 0 || cantidad <= 0) { UltimoDanioAplicado = 0; return; }

        int aplicado = cantidad;
        UltimoDanioAplicado = aplicado;

        // Hp is written to the SyncVar field, so Mirror marks it dirty; it is clamped at 0,
        // so a hit larger than the remaining hp still leaves hp at exactly 0, and the kill check
        // below fires once.
        hp = Mathf.Max(0, hp - aplicado);

        // Mission damage is reported for every hit from a known user, including the killing one,
        // before the kill check.
        int idAtacante = IdUsuarioDeAtacante(atacante);
        if (idAtacante > 0)
            MisionesServicio.ReportarDanoMonstruo(idAtacante, aplicado);

        if (hp > 0) return;

        // Set before rewards and the destroy coroutine, so a later hit in the same delay cannot
        // pay out twice.
        _muriendo = true;

        // El atacante hundió al monstruo: cuenta para la misión de nivel y,
        // si corresponde, para la temporada.
        if (idAtacante > 0)
        {
            MisionNivelServicio.ReportarMonstruoHundido(idAtacante);

            // Temporada: solo si el monstruo de la isla era el de nivel MÁXIMO
            // que el jugador podía enfrentar (no era spam de monstruos chicos).
            // Compara contra el nivel desbloqueado del jugador EN ESE MOMENTO.
            var jdAtq = atacante != null
                ? atacante.GetComponent<JugadorDatos>()
                : null;
            if (jdAtq == null && atacante != null) jdAtq = atacante.GetComponentInParent<JugadorDatos>();
            // nivelCap is 0 when no JugadorDatos is found, which blocks the season report; for
            // example, nivelDesbloqueado 3 against nivel 3 counts, and nivel 2 does not.
            int nivelCap = jdAtq != null ? Mathf.Max(1, jdAtq.nivelDesbloqueado) : 0;
            if (nivelCap > 0 && nivelCap == Mathf.Max(1, nivel))
                TemporadaServicio.Reportar(idAtacante, "monstruos", 1);
        }

        // Random.Range with ints excludes its upper bound, hence the +1; with 15 and 35 the result
        // is 15 to 35 inclusive.
        int oroTotal = Random.Range(Mathf.Min(oroMin, oroMax), Mathf.Max(oroMin, oroMax) + 1);
        int expTotal = Mathf.Max(0, exp);
        DarRecompensa(atacante, oroTotal, expTotal);

        // Clients get the death visuals right away, while the network object lives 0.85 s more.
        StartCoroutine(CoDestruirTrasImpacto());
        RpcMorirVisual();
    }

    /// <summary>
    /// Prefers a JugadorDatos with an id above 0 on the attacker or its parents, then falls back to
    /// JugadorRecompensas; a null attacker or no match gives 0.
    /// </summary>
    static int IdUsuarioDeAtacante(GameObject atacante)
    {
        if (atacante == null) return 0;
        var jd = atacante.GetComponent<JugadorDatos>();
        if (jd == null) jd = atacante.GetComponentInParent<JugadorDatos>();
        if (jd != null && jd.idUsuario > 0) return jd.idUsuario;
        var rec = atacante.GetComponent<JugadorRecompensas>();
        if (rec == null) rec = atacante.GetComponentInParent<JugadorRecompensas>();
        return rec != null ? rec.idUsuario : 0;
    }

    [ClientRpc]
    void RpcMostrarImpacto(int cantidad)
    {
        // Solo se muestra si el jugador local está en el mismo mapa que el monstruo.
        JugadorDatos jdLocal = JugadorDatos.localJugador;
        if (jdLocal != null)
        {
            string mapLocal = jdLocal.MapaEfectivo();
            if (!string.IsNullOrEmpty(mapLocal) && !string.IsNullOrEmpty(mapaActual)
                && !MapaRutas.MismoCodigo(mapLocal, mapaActual))
                return;
        }
        Color c = CombateBalance.ColorTextoDanio(false);
        MuerteBarcoFX.SpawnTextoDanio(transform.position, cantidad, c, 22f, false, mapaActual);
    }

    [Server]
    void DarRecompensa(GameObject atacante, int oroTotal, int expTotal)
    {
        // Rewards need a JugadorDisparo on the attacker or a parent; without one the kill pays
        // nothing.
        if (atacante == null) return;

        JugadorDisparo disparo = atacante.GetComponent<JugadorDisparo>()
                             ?? atacante.GetComponentInParent<JugadorDisparo>();

        if (disparo == null) return;

        var yo = disparo.GetComponent<MostrarNombreEnPrefab>()
                 ?? disparo.GetComponentInParent<MostrarNombreEnPrefab>();
        int oroEnviar = oroTotal;
        // Clan members who own the island of the attacker's map get 10% more gold, rounded up: 25
        // becomes 27.5 and then 28.
        if (yo != null && yo.clanId > 0 && oroEnviar > 0
            && IslaBeneficios.JugadorEsDueñoEnMapa(yo.clanId, MapaRutas.CodigoDeEntidad(atacante?.transform)))
            oroEnviar = Mathf.CeilToInt(oroEnviar * 1.1f);

        disparo.GanarRecompensa(oroEnviar, expTotal, 0,
            "Derrotaste a " + nombre);
    }

    IEnumerator CoDestruirTrasImpacto()
    {
        yield return new WaitForSeconds(0.85f);

        // Leaves the spawner's list before the network destroy, so the spawner never holds a
        // destroyed object.
        if (spawner != null)
            spawner.QuitarDeLista(gameObject);

        NetworkServer.Destroy(gameObject);
    }

    [ClientRpc]
    void RpcMorirVisual()
    {
        // Keeps RefrescarPlaca from showing the plate again during the remaining delay.
        _muriendo = true;
        if (_uiHold != null) _uiHold.gameObject.SetActive(false);
        if (_sr == null) _sr = GetComponent<SpriteRenderer>();
        if (_sr != null)
        {
            Color col = _sr.color;
            // Only the root sprite dims to 0.35; the next AplicarFade may overwrite this alpha.
            col.a = 0.35f;
            _sr.color = col;
        }

        var col2d = GetComponent<Collider2D>();
        if (col2d != null) col2d.enabled = false;
    }

    // -------------- selección --------------

    public void AlSeleccionar()
    {
        if (_marco != null)
        {
            // Si el marco guardado no es el de selección, se descarta y se crea uno nuevo
            if (_marco.name != "MarcoSeleccionado") { Object.Destroy(_marco); _marco = null; }
        }
        // A new frame adds renderers under the monster, so the cache is marked dirty and
        // AplicarFade starts fading them with the body.
        if (_marco == null)
        {
            _marco = MarcoSeleccionVisual.Crear(transform, -1f);
            MarcarCacheSucio();
        }
        MarcoSeleccionVisual.AjustarEscalaMundo(_marco, transform, -1f);
        _marco.SetActive(true);

        // AplicarFade disables the frame sprite while the frame is inactive, so it is switched
        // back on here to show immediately.
        var srHijo = _marco.GetComponentInChildren<SpriteRenderer>(true);
        if (srHijo != null) srHijo.enabled = true;
    }

    public void AlDeseleccionar()
    {
        // The frame is hidden, not destroyed, and reused on the next selection.
        if (_marco != null) _marco.SetActive(false);
    }

    public Transform ObtenerTransform() => transform;

    void LateUpdate()
    {
        // Keeps the frame's world size matched to the monster every frame while it is shown.
        if (_marco != null && _marco.activeSelf)
            MarcoSeleccionVisual.AjustarEscalaMundo(_marco, transform, -1f);
        if (!isClient || DedicatedServerBootstrap.EsServidorDedicado) return;
        // Non-forced refresh, so the bar slides toward its target each frame.
        RefrescarPlaca(forzarFill: false);
    }

    // -------------- placa --------------
    void AsegurarPlaca()
    {
        if (!isClient || this == null || DedicatedServerBootstrap.EsServidorDedicado) return;
        // Returns early once the plate is complete, so per-frame calls from RefrescarPlaca cost
        // little.
        if (_uiLista && _uiHold != null && _txtNombre != null && _barraHp != null) return;

        if (_uiHold == null)
        {
            var ex = transform.Find(UiName);
            if (ex != null) _uiHold = ex;
        }

        if (_uiHold == null)
        {
            var go = new GameObject(UiName, typeof(RectTransform));
            _uiHold = go.transform;
            _uiHold.SetParent(transform, worldPositionStays: false);
        }
        if (_uiHold is RectTransform rt0) rt0.sizeDelta = new Vector2(180f, 56f);

        // Canvas de MUNDO, ordenado en la capa "Objects" por encima de los monstruos.
        var cvs = _uiHold.GetComponent<Canvas>();
        if (cvs == null) cvs = _uiHold.gameObject.AddComponent<Canvas>();
        cvs.renderMode = RenderMode.WorldSpace;
        cvs.overrideSorting = true;
        cvs.sortingOrder = 42;
        try { cvs.sortingLayerName = "Objects"; } catch { }

        var cam = Camera.main;
        if (cam != null) cvs.worldCamera = cam;

        var gr = _uiHold.GetComponent<GraphicRaycaster>();
        // The raycaster is removed, and blocksRaycasts and interactable are turned off below, so
        // the plate takes no pointer input.
        if (gr != null) Destroy(gr);

        _uiGrupo = _uiHold.GetComponent<CanvasGroup>();
        if (_uiGrupo == null) _uiGrupo = _uiHold.gameObject.AddComponent<CanvasGroup>();
        _uiGrupo.blocksRaycasts = false;
        _uiGrupo.interactable = false;

        if (_txtNombre == null)
            _txtNombre = CrearTmpUi(_uiHold, "Nombre", 20f, new Vector2(0f, 14f), new Vector2(170f, 26f));

        if (_barraHp == null)
        {
            // Reuses an existing HpBar child; a new one gets its Fill child here, and Fill is
            // looked up again below to cover a bar built without one.
            var marco = _uiHold.Find("HpBar");
            if (marco == null)
            {
                var mGo = new GameObject("HpBar", typeof(RectTransform), typeof(Image));
                mGo.transform.SetParent(_uiHold, false);
                marco = mGo.transform;
                var fijoGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                fijoGo.transform.SetParent(marco, false);
            }
            var rmArr = marco as RectTransform;
            rmArr.anchorMin = new Vector2(0.5f, 0.5f);
            rmArr.anchorMax = new Vector2(0.5f, 0.5f);
            rmArr.pivot = new Vector2(0.5f, 0.5f);
            rmArr.anchoredPosition = new Vector2(0f, -6f);
            rmArr.sizeDelta = new Vector2(78f, 9f);
            var im0 = marco.GetComponent<Image>();
            im0.sprite = SprBarraBlanca();
            im0.color = new Color(0.10f, 0.10f, 0.10f, 0.85f);
            im0.raycastTarget = false;

            var fil = marco.Find("Fill");
            if (fil == null)
            {
                var fGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                fGo.transform.SetParent(marco, false);
                fil = fGo.transform;
            }
            var rf = fil as RectTransform;
            rf.anchorMin = Vector2.zero;
            rf.anchorMax = Vector2.one;
            rf.offsetMin = new Vector2(1f, 1f);
            rf.offsetMax = new Vector2(-1f, -1f);
            _barraHp = fil.GetComponent<Image>();
            if (_barraHp == null) _barraHp = fil.gameObject.AddComponent<Image>();
            _barraHp.sprite = SprBarraBlanca();
            // Horizontal fill, so fillAmount is the hp fraction from 0 to 1.
            _barraHp.type = Image.Type.Filled;
            _barraHp.fillMethod = Image.FillMethod.Horizontal;
            _barraHp.color = new Color(0.35f, 0.90f, 0.25f, 1f);
            _barraHp.raycastTarget = false;
            // hpMax 0 shows a full bar instead of dividing by zero.
            _barraHp.fillAmount = hpMax > 0 ? Mathf.Clamp01((float)hp / hpMax) : 1f;
        }

        AjustarEscalaPlaca();
        // Only when both the label and the bar exist does the early return at the top take effect.
        _uiLista = _txtNombre != null && _barraHp != null;
        if (_txtNombre != null)
            _txtNombre.text = string.IsNullOrEmpty(nombre) ? "Monstruo" : nombre;
    }

    void RefrescarPlaca(bool forzarFill)
    {
        if (!isClient || this == null) return;
        AsegurarPlaca();
        if (_uiHold == null) return;

        // Shown only while alive, faded in past 0.02 and not dying.
        bool show = hp > 0 && _fade > 0.02f && !_muriendo;
        if (_uiHold.gameObject.activeSelf != show) _uiHold.gameObject.SetActive(show);
        if (!show) return;

        AjustarEscalaPlaca();

        if (_txtNombre != null)
        {
            var tn = string.IsNullOrEmpty(nombre) ? "Monstruo" : nombre;
            if (_txtNombre.text != tn) _txtNombre.text = tn;
        }
        if (_barraHp != null && hpMax > 0)
        {
            // The forced value wins while it is still above the synced hp: forced 120 with hp 150
            // and hpMax 200 shows 0.6.
            if (_hpBarraForzada >= 0 && hp <= _hpBarraForzada) _hpBarraForzada = -1;
            float t = Mathf.Clamp01((_hpBarraForzada >= 0 ? _hpBarraForzada : hp) / (float)hpMax);
            if (forzarFill)
                _barraHp.fillAmount = t;
            else
                _barraHp.fillAmount = HealthBarVisual.PasoFillHaciaObjetivo(_barraHp.fillAmount, t, Time.deltaTime, 14f);
        }
        if (_uiGrupo != null) _uiGrupo.alpha = Mathf.Clamp01(_fade);
    }

    /// <summary>
    /// Cheap version called from Update when the fade changes; it leaves the label and the bar
    /// untouched.
    /// </summary>
    void ActualizarPlacaVisibilidad()
    {
        if (_uiHold == null) return;
        bool show = hp > 0 && _fade > 0.02f && !_muriendo;
        if (_uiHold.gameObject.activeSelf != show) _uiHold.gameObject.SetActive(show);
        if (_uiGrupo != null && show) _uiGrupo.alpha = Mathf.Clamp01(_fade);
    }

    /// <summary>Compensa la escala del monstruo y orienta la placa hacia la cámara.</summary>
    void AjustarEscalaPlaca()
    {
        if (_uiHold == null) return;
        var tw = transform.localScale;
        // Divides out the monster's scale so the plate keeps one world size; at scale 2, cwX is
        // 0.5 and the plate scale is 0.007, while near-zero scales count as 1.
        float cwX = Mathf.Abs(tw.x) > 0.001f ? 1f / tw.x : 1f;
        float cwY = Mathf.Abs(tw.y) > 0.001f ? 1f / tw.y : 1f;
        const float worldPxPerCanvasUnit = 0.014f;
        _uiHold.localScale = new Vector3(cwX * worldPxPerCanvasUnit, cwY * worldPxPerCanvasUnit, worldPxPerCanvasUnit);
        // Debajo de la base del monstruo
        _uiHold.localPosition = new Vector3(0f, cwY * -1.15f, 0f);
        var camM = Camera.main;
        if (camM != null)
        {
            _uiHold.rotation = camM.transform.rotation;
            var cvMon = _uiHold.GetComponent<Canvas>();
            if (cvMon != null && cvMon.worldCamera == null) cvMon.worldCamera = camM;
        }
    }

    static TextMeshProUGUI CrearTmpUi(Transform parent, string nombreGo, float fontSize,
        Vector2 anchoredPos, Vector2 size)
    {
        // Reuses a child with this name and restyles it on every call; a child without a
        // RectTransform yields null.
        var ex = parent.Find(nombreGo);
        if (ex == null)
        {
            var go = new GameObject(nombreGo, typeof(RectTransform));
            ex = go.transform;
            ex.SetParent(parent, false);
        }
        var r = ex as RectTransform;
        if (r == null) return null;
        r.anchorMin = new Vector2(0.5f, 0.5f);
        r.anchorMax = new Vector2(0.5f, 0.5f);
        r.pivot = new Vector2(0.5f, 0.5f);
        r.anchoredPosition = anchoredPos;
        r.sizeDelta = size;

        var txt = ex.GetComponent<TextMeshProUGUI>();
        if (txt == null) txt = ex.gameObject.AddComponent<TextMeshProUGUI>();
        txt.alignment = TextAlignmentOptions.Center;
        txt.fontSize = fontSize;
        txt.fontStyle = FontStyles.Bold;
        txt.color = ColorNombre;
        txt.textWrappingMode = TextWrappingModes.NoWrap;
        txt.raycastTarget = false;
        txt.outlineWidth = 0.22f;
        txt.outlineColor = new Color32(0, 0, 0, 220);
        if (TMPro.TMP_Settings.defaultFontAsset != null) txt.font = TMPro.TMP_Settings.defaultFontAsset;
        return txt;
    }

    static Sprite SprBarraBlanca()
    {
        if (_sprBarraBlanca != null) return _sprBarraBlanca;
        var tx = Texture2D.whiteTexture;
        // Built once from Unity's white texture with a centred pivot and 100 pixels per unit, then
        // tinted by each Image.
        _sprBarraBlanca = Sprite.Create(tx, new Rect(0, 0, tx.width, tx.height),
            new Vector2(0.5f, 0.5f), 100f);
        return _sprBarraBlanca;
    }
}
