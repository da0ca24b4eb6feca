/*
 * Shows a player's ship either as a GLB 3D model that EliteModels instantiates asynchronously, or
 * as hull sprites while no model is ready, and turns the "Visual" child toward the direction of
 * travel. The design id travels as a Mirror SyncVar that only the server writes, through a command
 * the local player sends, and resends, with its stored choice; the local copy also waits for
 * RecursoCacheBoot's curtain before loading. Each load takes a number from a request counter, so a
 * late callback from an outdated request destroys its instance instead of installing it. Failed
 * loads retry with growing delays and finally mark the id as exhausted, leaving the sprites shown.
 * LateUpdate keeps retrying and also shows or hides the model by map and fog visibility. Heading
 * is smoothed each frame in Update toward a target angle, which is shared through a second
 * SyncVar.
 */
using System.Collections;
using Mirror;
using UnityEngine;

/// <summary>
/// Cambia el sprite del jugador según el diseño elegido (sincronizado con Mirror).
/// También rota el sprite para que apunte hacia donde está yendo el barco.
/// </summary>
public class JugadorDiseño : NetworkBehaviour
{
    /// <summary>
    /// Hook OnCambiarSprite runs on clients when the server changes this value; the server only
    /// writes it in CmdAplicarDiseño, which ignores ids below 1.
    /// </summary>
    [SyncVar(hook = nameof(OnCambiarSprite))]
    public int diseñoId = 1;

    // Dirección en la que estamos yendo, sincronizada con Mirror para que la vean todos
    [SyncVar(hook = nameof(OnRotacionVisualCambiada))]
    private float rotacionZ;

    // El SpriteRenderer del diseño actual
    public SpriteRenderer spriteRenderer;

    // El hijo "Visual" que contiene el sprite (se rota por separado)
    public GameObject visual;

    /// <summary>
    /// Multiplied into the instance's own scale when a model is installed; values under 0.01 are
    /// treated as 0.01.
    /// </summary>
    [Header("Modelo 3D (GLB)")]
    [Tooltip("Escala del barco GLB en el mundo 2D.")]
    [SerializeField] private float escalaModelo = 1f;
    /// <summary>
    /// Passed to EliteModels.RotacionWrapperTopDown; the resulting wrapper rotation is reapplied to
    /// the instance on every repaint.
    /// </summary>
    [Tooltip("Tumbar el GLB para cámara top-down (eje X típico −90).")]
    [SerializeField] private Vector3 rotacionBaseModelo = new Vector3(-90f, 0f, 0f);
    /// <summary>
    /// Update never uses less than 60 degrees per second, whatever this field holds.
    /// </summary>
    [Tooltip("Velocidad del giro suave (grados por segundo).")]
    [SerializeField] private float velocidadGiroGradosPorSeg = 480f;

    /// <summary>
    /// Added to the heading in both the sprite path and the 3D path of PintarRotacion.
    /// </summary>
    [Header("Rotación")]
    [SerializeField]
    [Tooltip("Ajuste fino de proa en el plano (grados).")]
    private float offsetRotacionVisualGrados;

    /// <summary>
    /// Added only while a 3D model is shown, on top of offsetRotacionVisualGrados.
    /// </summary>
    [SerializeField]
    [Tooltip("Proa del GLB: 0 = punta al destino. Si va el rabo, pon 180.")]
    private float offsetYawModelo;

    private GameObject _modeloInstancia;
    private bool _usandoModelo3D;
    private float _anguloObjetivo;
    private float _anguloActual;
    private bool _anguloIniciado;
    /// <summary>
    /// Request counter: each load takes ++value, and a callback installs its instance only while
    /// its captured number still equals this field.
    /// </summary>
    private int _pedidoModelo;
    private Sprite _spriteRetratoGlb;
    private Quaternion _rotWrapper = Quaternion.identity;
    private Vector3 _escalaBaseModelo = Vector3.one;
    private Coroutine _capturaRetrato;
    /// <summary>
    /// Last known design id, used while the SyncVar is still 0 or before a deferred load actually
    /// starts.
    /// </summary>
    private int _diseñoPendiente;
    /// <summary>
    /// Id of the installed instance; 0 when there is none or when the instance was found to have no
    /// geometry.
    /// </summary>
    private int _modeloIdCargado;
    /// <summary>
    /// Together with _idCargaGlb marks a load in flight, so repeated requests for the same id are
    /// skipped instead of starting a second load.
    /// </summary>
    private bool _esperandoGlb;
    private int _idCargaGlb;
    private float _tSinModeloLocal;
    /// <summary>
    /// Counts LateUpdate's automatic retries for the local ship; ReintentarCargaGlb sets it to 99
    /// on giving up so LateUpdate stops retrying.
    /// </summary>
    private int _reintentosLocalAuto;
    /// <summary>
    /// Id whose retries were exhausted; AplicarModelo refuses it and only shows sprites until a
    /// different id is requested.
    /// </summary>
    private int _glbAgotadoId;
    private Coroutine _coEsperarCache;
    private Coroutine _coGlbRemotoDiff;
    /// <summary>
    /// Throttles LateUpdate's visibility check for an installed model to once every 0.5 s of
    /// unscaled time.
    /// </summary>
    private float _tRefuerzoCasco;
    private float _tReintentoRemoto;
    private int _reintentosGlb;

    /// <summary>
    /// Null whenever no instance is installed.
    /// </summary>
    public Transform TransformModelo =>
        _modeloInstancia != null ? _modeloInstancia.transform : null;

    public Vector3 RotacionBaseModelo => rotacionBaseModelo;

    /// <summary>
    /// For the local player the order is session value, then the locally saved design, then the
    /// synced id only when above 1, since 1 is the default and may be a late sync; for example
    /// session 0, saved 0 and diseñoId 1 gives 1. Remote copies prefer the synced id, then the
    /// session value.
    /// </summary>
    private int IdDiseñoPreferido()
    {
        if (isLocalPlayer)
        {
            if (GuardadoTemporal.diseño > 0)
                return GuardadoTemporal.diseño;
            int local = GuardadoTemporal.LeerDiseñoLocal(GuardadoTemporal.Id);
            if (local > 0)
                return local;
            if (diseñoId > 1)
                return diseñoId;
            return 1;
        }
        if (diseñoId > 0)
            return diseñoId;
        if (GuardadoTemporal.diseño > 0)
            return GuardadoTemporal.diseño;
        return 1;
    }

    /// <summary>
    /// The size-change subscription made here is removed in OnDestroy so the static event does not
    /// keep calling a destroyed component.
    /// </summary>
    private void Awake()
    {
        EliteModels.Asegurar();
        AsegurarRaizVisual();
        EliteModels.TamanosCambiados += AplicarTamanoModelo;
    }

    /// <summary>
    /// Final scale is the base captured at install times the per-id factor; with a model scale of
    /// 1, escalaModelo 2 and factor 1.5 the result is 3.
    /// </summary>
    private void AplicarTamanoModelo()
    {
        if (_modeloInstancia == null)
            return;
        _modeloInstancia.transform.localScale =
            _escalaBaseModelo * EliteModels.FactorTamano(_modeloIdCargado);
    }

    /// <summary>
    /// Runs for every client copy: the local ship waits for the cache curtain, while remote ships
    /// only record the id; they load later through IntentarCargarSiVisible once visible.
    /// </summary>
    public override void OnStartClient()
    {
        EliteModels.Asegurar().PrecargarDesdeServidor();
        RestablecerPoseVisual();

        if (isLocalPlayer)
            DiferirModeloHastaCacheListo(IdDiseñoPreferido());
        else
            DiferirModeloHastaVisible(diseñoId > 0 ? diseñoId : 1);

        AsegurarEstela();
        BarcoOlasFX.Asegurar(gameObject);
    }

    /// <summary>
    /// The chosen id is stored in the session and sent to the server; a load starts only if no
    /// model is showing, and the resend coroutine needs an active object to start.
    /// </summary>
    public override void OnStartLocalPlayer()
    {
        RestablecerPoseVisual();
        int id = IdDiseñoPreferido();
        if (id > 0)
            GuardadoTemporal.diseño = id;
        CmdAplicarDiseño(id);
        AsegurarAnilloMiBarco();
        AsegurarEstela();
        BarcoOlasFX.Asegurar(gameObject);
        if (!UsandoModelo3D)
            DiferirModeloHastaCacheListo(id);
        if (gameObject.activeInHierarchy)
            StartCoroutine(CoReforzarDiseñoEnRed(id));
    }

    /// <summary>
    /// SyncVar a veces llega tarde en servidor dedicado; reenvía hasta confirmar.
    /// </summary>
    private IEnumerator CoReforzarDiseñoEnRed(int id)
    {
        // Resends the command after two frames, then after 0.75 s and after another 1.5 s only
        // while the synced value still differs, so about 2.25 s of real time in total.
        if (id < 1)
            yield break;
        yield return null;
        yield return null;
        if (isLocalPlayer && id > 0)
            CmdAplicarDiseño(id);
        yield return new WaitForSecondsRealtime(0.75f);
        if (isLocalPlayer && id > 0 && diseñoId != id)
            CmdAplicarDiseño(id);
        yield return new WaitForSecondsRealtime(1.5f);
        if (isLocalPlayer && id > 0 && diseñoId != id)
            CmdAplicarDiseño(id);
    }

    /// <summary>
    /// Remote copies only remember the id here; nothing is loaded yet.
    /// </summary>
    private void DiferirModeloHastaVisible(int id)
    {
        _diseñoPendiente = id;
    }

    /// <summary>Local: modelo tras cortina de caché, sin depender de SyncVar.</summary>
    private void DiferirModeloHastaCacheListo(int id)
    {
        // A non-positive id falls back to the session value; sprites stay visible while waiting,
        // and any earlier wait is stopped so only one runs.
        _diseñoPendiente = id > 0 ? id : GuardadoTemporal.diseño;
        MostrarSpritesCascoSiSinGlb();
        if (!gameObject.activeInHierarchy)
            return;
        if (_coEsperarCache != null)
            StopCoroutine(_coEsperarCache);
        _coEsperarCache = StartCoroutine(CoEsperarCacheYAplicar());
    }

    private IEnumerator CoEsperarCacheYAplicar()
    {
        // Waits at most 90 s of unscaled time; (int)(t*2)%2 is 0 in the first half of each second,
        // so sprites are reasserted at t=0.3 but not at t=0.7.
        float t = 0f;
        while (t < 90f && !RecursoCacheBoot.CortinaCompletada)
        {
            t += Time.unscaledDeltaTime;
            if ((int)(t * 2f) % 2 == 0)
                MostrarSpritesCascoSiSinGlb();
            yield return null;
        }
        // One more frame after the curtain, and only the local copy goes on to load.
        yield return null;
        _coEsperarCache = null;
        if (!isLocalPlayer || this == null)
            yield break;

        int id = _diseñoPendiente > 0 ? _diseñoPendiente : IdDiseñoPreferido();
        MostrarSpritesCascoSiSinGlb();
        if (id > 0)
            AplicarModelo(id, true);
    }

    /// <summary>
    /// Clears the in-flight marks so AplicarModelo does not treat the id as already loading, and
    /// forgets the loaded id when the instance is gone so it reloads.
    /// </summary>
    public void ReaplicarTrasCambioMapa()
    {
        int id = IdDiseñoPreferido();
        if (id < 1)
            return;
        _esperandoGlb = false;
        _idCargaGlb = 0;
        if (_modeloInstancia == null)
            _modeloIdCargado = 0;
        AplicarModelo(id, true);
    }

    /// <summary>Mi barco: forzar modelo tras cortina de caché (sin faltar al llegar).</summary>
    public void ForzarModeloTrasCache()
    {
        // Local only; if the same id is installed it just reshows it, otherwise it clears
        // in-flight marks and forces a load.
        if (!isLocalPlayer)
            return;
        int id = IdDiseñoPreferido();
        if (id < 1)
            return;
        _esperandoGlb = false;
        _idCargaGlb = 0;
        if (UsandoModelo3D && _modeloIdCargado == id && _modeloInstancia != null)
        {
            RestaurarTrasReaparecer();
            return;
        }
        AplicarModelo(id, true);
    }

    public void IntentarCargarSiVisible()
    {
        // Remote only. The ship must be on the same map as the local player and, with fog active,
        // inside vision, where hysteresis depends on whether the model is currently shown; then an
        // existing model is reshown or a deferred load replaces any pending one.
        if (isLocalPlayer)
            return;

        JugadorDatos otro = GetComponent<JugadorDatos>();
        JugadorDatos mio = JugadorDatos.localJugador;
        if (otro == null || mio == null)
            return;
        if (string.IsNullOrEmpty(otro.MapaEfectivo()) || string.IsNullOrEmpty(mio.MapaEfectivo()))
            return;
        if (!MapaRutas.MismoCodigo(otro.MapaEfectivo(), mio.MapaEfectivo()))
            return;

        if (NieblaVision.ActivaEnMapaActual())
        {
            bool enModelo = _modeloInstancia != null && _modeloInstancia.activeSelf;
            if (!NieblaVision.EstaEnVisionConHisteresis(transform.position, enModelo))
                return;
        }

        int id = diseñoId > 0 ? diseñoId : _diseñoPendiente;
        if (id <= 0)
            return;

        _diseñoPendiente = id;
        if (_esperandoGlb && id == _idCargaGlb)
            return;

        if (id == _modeloIdCargado && _modeloInstancia != null && ModeloTieneGeometria(_modeloInstancia))
        {
            SetModeloGlbActivo(true);
            return;
        }

        if (_coGlbRemotoDiff != null)
            StopCoroutine(_coGlbRemotoDiff);
        _coGlbRemotoDiff = StartCoroutine(CoCargarGlbRemotoDiferido(id));
    }

    private IEnumerator CoCargarGlbRemotoDiferido(int id)
    {
        // Waits two frames and 0.12 s, then checks map and QuiereVerseEnVision again, because both
        // can change meanwhile; the synced id wins over the argument.
        yield return null;
        yield return null;
        yield return new WaitForSecondsRealtime(0.12f);
        _coGlbRemotoDiff = null;
        if (this == null || isLocalPlayer)
            yield break;

        JugadorDatos otro = GetComponent<JugadorDatos>();
        JugadorDatos mio = JugadorDatos.localJugador;
        if (otro == null || mio == null)
            yield break;
        if (!MapaRutas.MismoCodigo(otro.MapaEfectivo(), mio.MapaEfectivo()))
            yield break;
        if (!otro.QuiereVerseEnVision)
            yield break;

        int desdeSync = diseñoId > 0 ? diseñoId : id;
        if (desdeSync <= 0)
            yield break;

        if (_esperandoGlb && desdeSync == _idCargaGlb)
            yield break;
        if (desdeSync == _modeloIdCargado && _modeloInstancia != null && ModeloTieneGeometria(_modeloInstancia))
        {
            SetModeloGlbActivo(true);
            yield break;
        }

        AplicarModelo(desdeSync, true);
    }

    /// <summary>Encender/apagar sin reinstanciar GLB (mapa bono o fog of war).</summary>
    public void SetModeloGlbActivo(bool activo)
    {
        // Renderers are re-enabled because AplicarModelo disables them on hidden remote ships, and
        // activating the object alone would not show them.
        if (_modeloInstancia == null)
            return;
        if (_modeloInstancia.activeSelf != activo)
            _modeloInstancia.SetActive(activo);
        if (activo)
        {
            Renderer[] rends = _modeloInstancia.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                if (rends[i] != null)
                    rends[i].enabled = true;
            }
            OcultarSpritesCasco();
        }
    }

    /// <summary>
    /// Runs on the server; ids below 1 are ignored, so the SyncVar hook only fires for valid
    /// designs sent through here.
    /// </summary>
    [Command]
    public void CmdAplicarDiseño(int id)
    {
        if (id < 1)
            return;
        diseñoId = id;
    }

    /// <summary>Modelo inmediato antes del SyncVar de red.</summary>
    public void AplicarDiseñoLocalYa(int id)
    {
        // Writing the session value makes IdDiseñoPreferido return this id, and the load does not
        // wait for the SyncVar.
        if (id < 1)
            return;
        GuardadoTemporal.diseño = id;
        AplicarModelo(id, true);
    }

    /// <summary>Resaltado verde del barco propio en 2D.</summary>
    private void AsegurarAnilloMiBarco()
    {
        // Adds the ring only once and only for the local ship, together with the firing-range
        // visual.
        if (!isLocalPlayer)
            return;
        if (GetComponent<AnilloMiBarco>() == null)
            gameObject.AddComponent<AnilloMiBarco>();
        RangoDisparoVisual.Asegurar(gameObject);
    }

    private void AsegurarEstela()
    {
        // Skipped on a dedicated server, which has nothing to draw.
        if (DedicatedServerBootstrap.EsServidorDedicado)
            return;
        if (GetComponent<EstelaBarcoFX>() == null)
            gameObject.AddComponent<EstelaBarcoFX>();
    }

    private void AsegurarRaizVisual()
    {
        // Finds or creates the "Visual" child with an identity local transform; the sprite
        // renderer is looked up under it, including inactive children.
        if (visual != null)
            return;

        Transform existente = transform.Find("Visual");
        if (existente == null)
        {
            var nuevo = new GameObject("Visual");
            nuevo.transform.SetParent(transform, false);
            nuevo.transform.localPosition = Vector3.zero;
            nuevo.transform.localRotation = Quaternion.identity;
            nuevo.transform.localScale = Vector3.one;
            existente = nuevo.transform;
        }

        visual = existente.gameObject;
        if (spriteRenderer == null)
            spriteRenderer = visual.GetComponentInChildren<SpriteRenderer>(true);
    }

    private Transform RaizVisual()
    {
        AsegurarRaizVisual();
        // Falls back to the root transform when no Visual child exists.
        return visual != null ? visual.transform : transform;
    }

    private void OnCambiarSprite(int _, int nuevoId)
    {
        // The id is remembered even when nothing is applied yet; before the curtain the local copy
        // leaves loading to CoEsperarCacheYAplicar. An id of 0 reaches AplicarModelo, which clears
        // the model and shows sprites.
        if (nuevoId > 0)
            _diseñoPendiente = nuevoId;

        if (isLocalPlayer && !RecursoCacheBoot.CortinaCompletada)
            return;

        // Servidor dedicado: sync tardío id=1 — no sustituir nuestro GLB propio.
        if (isLocalPlayer && nuevoId == 1)
        {
            int id = IdDiseñoPreferido();
            if (id > 1)
            {
                if (_modeloIdCargado == id && UsandoModelo3D && ModeloTieneGeometria(_modeloInstancia))
                {
                    RestaurarTrasReaparecer();
                    return;
                }
                AplicarModelo(id, true);
                return;
            }
        }

        // Skips a load already in flight for this id, and only reshows a model that is installed
        // with geometry.
        if (_esperandoGlb && nuevoId > 0 && nuevoId == _idCargaGlb)
            return;
        if (nuevoId > 0 && nuevoId == _modeloIdCargado && _modeloInstancia != null
            && ModeloTieneGeometria(_modeloInstancia))
        {
            RestaurarTrasReaparecer();
            return;
        }

        AplicarModelo(nuevoId, true);
    }

    /// <summary>Tras catálogo/caché: reintenta el GLB con el id guardado.</summary>
    public void ReaplicarSprite()
    {
        // Local uses its preferred id, remote the synced one; anything below 1 falls back to the
        // synced id or 1.
        int id = isLocalPlayer ? IdDiseñoPreferido() : diseñoId;
        if (id < 1)
            id = diseñoId > 0 ? diseñoId : 1;
        if (UsandoModelo3D && _modeloIdCargado > 0 && _modeloIdCargado == id
            && _modeloInstancia != null && ModeloTieneGeometria(_modeloInstancia))
        {
            RestaurarTrasReaparecer();
            return;
        }
        AplicarModelo(id, true);
    }

    /// <summary>True si el barco usa modelo 3D GLB (oculta el PNG de casco).</summary>
    public bool UsandoModelo3D => _usandoModelo3D && _modeloInstancia != null;

    /// <summary>
    /// True when any MeshFilter or SkinnedMeshRenderer under the object, inactive ones included,
    /// has a mesh with at least one vertex.
    /// </summary>
    private static bool ModeloTieneGeometria(GameObject go)
    {
        if (go == null)
            return false;

        MeshFilter[] mfs = go.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < mfs.Length; i++)
        {
            if (mfs[i] != null && mfs[i].sharedMesh != null && mfs[i].sharedMesh.vertexCount > 0)
                return true;
        }
        SkinnedMeshRenderer[] smrs = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < smrs.Length; i++)
        {
            if (smrs[i] != null && smrs[i].sharedMesh != null && smrs[i].sharedMesh.vertexCount > 0)
                return true;
        }
        MeshRenderer[] mrend = go.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < mrend.Length; i++)
        {
            if (mrend[i] == null)
                continue;
            MeshFilter mf = mrend[i].GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0)
                return true;
        }
        return false;
    }

    /// <summary>True si debe ocultarse el PNG de casco (tiene GLB listo).</summary>
    public bool OcultarSpriteCasco => UsandoModelo3D;

    /// <summary>
    /// Three cases: local ship without model, remote ship without model and no load in flight, or
    /// any ship with a model.
    /// </summary>
    private void LateUpdate()
    {
        if (isLocalPlayer && !UsandoModelo3D)
        {
            JugadorVida vida = GetComponent<JugadorVida>();
            // A sunk local ship neither retries nor shows sprites.
            if (vida != null && vida.EstaHundido)
                return;

            int wanted = IdDiseñoPreferido();
            // For an exhausted id the sprites are only reasserted once per second, with no further
            // loads.
            if (_glbAgotadoId > 0 && _glbAgotadoId == wanted)
            {
                _tSinModeloLocal += Time.unscaledDeltaTime;
                if (_tSinModeloLocal >= 1f)
                {
                    _tSinModeloLocal = 0f;
                    MostrarSpritesCascoSiSinGlb();
                }
                return;
            }

            _tSinModeloLocal += Time.unscaledDeltaTime;
            // Retries every 2 s up to 6 times, about 12 s, unless the same id is already loading;
            // after that the id is marked exhausted and logged once.
            if (_tSinModeloLocal >= 2f && _reintentosLocalAuto < 6)
            {
                _tSinModeloLocal = 0f;
                _reintentosLocalAuto++;
                MostrarSpritesCascoSiSinGlb();
                int id = wanted;
                if (id > 0 && (!_esperandoGlb || id != _idCargaGlb))
                {
                    AplicarModelo(id, true);
                    return;
                }
            }
            else if (_reintentosLocalAuto >= 6)
            {
                if (_glbAgotadoId != wanted)
                {
                    _glbAgotadoId = wanted;
                    Debug.LogWarning($"[JugadorDiseño] GLB id={wanted} agotado en LateUpdate - PNG casco, sin mas reintentos.");
                }
                MostrarSpritesCascoSiSinGlb();
                return;
            }
            else if (_tSinModeloLocal >= 1f)
            {
                MostrarSpritesCascoSiSinGlb();
            }
            return;
        }

        // Remoto visible sin GLB: insistir en cargarlo (sync de id a veces llega tarde).
        if (!isLocalPlayer && !UsandoModelo3D && !_esperandoGlb)
        {
            // A false result means map data is missing, so no retry is attempted.
            bool mapaOk = EstadoVisibilidadMapa(out bool visibleRemoto);
            if (mapaOk && visibleRemoto)
            {
                // A visible remote ship retries every 1.2 s of unscaled time.
                _tReintentoRemoto += Time.unscaledDeltaTime;
                if (_tReintentoRemoto >= 1.2f)
                {
                    _tReintentoRemoto = 0f;
                    IntentarCargarSiVisible();
                }
            }
            return;
        }

        if (!UsandoModelo3D || _modeloInstancia == null)
            return;

        // Having a model resets the local retry counters so a later loss starts fresh.
        _tSinModeloLocal = 0f;
        _reintentosLocalAuto = 0;
        _tRefuerzoCasco += Time.unscaledDeltaTime;
        if (_tRefuerzoCasco < 0.5f)
            return;
        _tRefuerzoCasco = 0f;

        bool mapaRef = EstadoVisibilidadMapa(out bool visibleRef);
        if (!mapaRef)
            return;
        // Undecidable state changes nothing; a not-visible ship has its model deactivated, and a
        // visible one is reshown unless sunk.
        if (!visibleRef)
        {
            if (_modeloInstancia.activeSelf)
                _modeloInstancia.SetActive(false);
            return;
        }

        OcultarSpritesCasco();
        JugadorVida vidaRef = GetComponent<JugadorVida>();
        if (vidaRef != null && vidaRef.EstaHundido)
            return;
        if (!_modeloInstancia.activeSelf)
            _modeloInstancia.SetActive(true);
    }

    /// <summary>
    /// Returns false when it cannot decide, because a data component or a map name is missing, and
    /// true otherwise with visible set. The local ship is always visible; a remote one is hidden on
    /// another map, on either bonus map, outside fog vision or when it does not want to be seen.
    /// </summary>
    private bool EstadoVisibilidadMapa(out bool visible)
    {
        visible = false;
        if (isLocalPlayer)
        {
            visible = true;
            return true;
        }

        JugadorDatos otro = GetComponent<JugadorDatos>();
        JugadorDatos mio = JugadorDatos.localJugador;
        if (otro == null || mio == null)
            return false;
        string mapOtro = otro.MapaEfectivo();
        string miMap = mio.MapaEfectivo();
        if (string.IsNullOrEmpty(mapOtro) || string.IsNullOrEmpty(miMap))
            return false;
        if (!MapaRutas.MismoCodigo(mapOtro, miMap))
            return true;
        if (MapaRutas.EsMapaBono(mapOtro) || MapaRutas.EsMapaBono(miMap))
            return true;
        if (NieblaVision.ActivaEnMapaActual()
            && !NieblaVision.EstaEnVisionConHisteresis(transform.position, otro.QuiereVerseEnVision))
            return true;
        if (!otro.QuiereVerseEnVision)
            return true;
        visible = true;
        return true;
    }

    private bool DebeVerseParaLocal()
    {
        // Undecidable cases count as visible only for the local ship.
        if (!EstadoVisibilidadMapa(out bool visible))
            return isLocalPlayer;
        return visible;
    }

    private void AplicarModelo(int id, bool forzar = false)
    {
        // A sunk ship hides both model and sprites and loads nothing.
        JugadorVida vida = GetComponent<JugadorVida>();
        if (vida != null && vida.EstaHundido)
        {
            if (_modeloInstancia != null)
                _modeloInstancia.SetActive(false);
            OcultarSpritesCasco();
            return;
        }

        // An exhausted id only gets sprites; asking for any other positive id clears the mark.
        if (_glbAgotadoId > 0 && id == _glbAgotadoId)
        {
            MostrarSpritesCascoSiSinGlb();
            return;
        }
        if (_glbAgotadoId > 0 && id > 0 && id != _glbAgotadoId)
            _glbAgotadoId = 0;

        if (_esperandoGlb && id > 0 && id == _idCargaGlb)
            return;

        // A forced request for a different id bumps the counter, so the pending callback is
        // discarded when it arrives.
        if (forzar && _esperandoGlb && id != _idCargaGlb)
        {
            _pedidoModelo++;
            _esperandoGlb = false;
            _idCargaGlb = 0;
        }

        // Same id already installed with geometry: the object and its renderers are reshown and no
        // new load starts.
        if (id > 0 && id == _modeloIdCargado && _modeloInstancia != null
            && _usandoModelo3D && ModeloTieneGeometria(_modeloInstancia))
        {
            _esperandoGlb = false;
            _idCargaGlb = 0;
            if (!_modeloInstancia.activeSelf)
                _modeloInstancia.SetActive(true);
            Renderer[] rends = _modeloInstancia.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                if (rends[i] != null)
                    rends[i].enabled = true;
            }
            OcultarSpritesCasco();
            return;
        }

        // An installed but empty instance is forgotten so the load below replaces it.
        if (_modeloInstancia != null && id > 0 && id == _modeloIdCargado
            && !ModeloTieneGeometria(_modeloInstancia))
        {
            _modeloIdCargado = 0;
            _usandoModelo3D = false;
        }

        // Marks the load as in flight, then destroys the current instance and stray EliteGlb
        // children; LimpiarModelo shows the sprites for the duration of the load.
        RestablecerPoseVisual();
        _esperandoGlb = id > 0;
        _idCargaGlb = _esperandoGlb ? id : 0;
        LimpiarModelo();
        LimpiarModelosHuerfanos();
        _modeloIdCargado = 0;

        // An id below 1 leaves only sprites and no pending load.
        if (id < 1)
        {
            _esperandoGlb = false;
            _idCargaGlb = 0;
            return;
        }

        Transform parent = RaizVisual();
        int pedido = ++_pedidoModelo;
        EliteModels.Asegurar().PedirInstancia(id, parent, go =>
        {
            // The component was destroyed during the load, so the arriving instance is discarded.
            if (this == null)
            {
                if (go != null)
                    Destroy(go);
                return;
            }

            if (pedido != _pedidoModelo)
            {
                if (go != null)
                    Destroy(go);
                return;
            }

            // Sunk during the load: the instance is kept but inactive, so RestaurarTrasReaparecer
            // can reshow it after respawn without reloading.
            JugadorVida vidaAct = GetComponent<JugadorVida>();
            if (vidaAct != null && vidaAct.EstaHundido)
            {
                if (go != null)
                {
                    GameObject viejo = _modeloInstancia;
                    _modeloInstancia = go;
                    _usandoModelo3D = true;
                    _modeloIdCargado = id;
                    _esperandoGlb = false;
                    _idCargaGlb = 0;
                    if (viejo != null && viejo != go)
                        Destroy(viejo);
                    go.transform.SetParent(parent, false);
                    go.transform.localPosition = Vector3.zero;
                    go.SetActive(false);
                }
                OcultarSpritesCasco();
                return;
            }

            // A null result clears the in-flight marks and schedules a delayed retry.
            if (go == null)
            {
                Debug.LogWarning($"[JugadorDiseño] GLB no listo id={id} — reintento");
                if (pedido == _pedidoModelo)
                {
                    _esperandoGlb = false;
                    _idCargaGlb = 0;
                    StartCoroutine(ReintentarCargaGlb(id, pedido));
                }
                return;
            }

            // Empty geometry: the instance is destroyed and EliteModels is asked to invalidate its
            // template for this id before retrying.
            if (!ModeloTieneGeometria(go))
            {
                Debug.LogWarning($"[JugadorDiseño] GLB id={id} sin geometria - reintento");
                Destroy(go);
                if (pedido == _pedidoModelo)
                {
                    _esperandoGlb = false;
                    _idCargaGlb = 0;
                    _usandoModelo3D = false;
                    EliteModels.Asegurar().InvalidarPlantillaShip(id, true);
                    StartCoroutine(ReintentarCargaGlb(id, pedido));
                }
                return;
            }

            // Success clears every retry counter and the exhausted mark, and destroys the previous
            // instance.
            GameObject viejoFinal = _modeloInstancia;
            _modeloInstancia = go;
            _usandoModelo3D = true;
            _modeloIdCargado = id;
            _esperandoGlb = false;
            _reintentosLocalAuto = 0;
            _tSinModeloLocal = 0f;
            _idCargaGlb = 0;
            _reintentosGlb = 0;
            _glbAgotadoId = 0;
            if (viejoFinal != null && viejoFinal != go)
                Destroy(viejoFinal);
            LimpiarModelosHuerfanos();

            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            // Base scale is the instance's own scale times escalaModelo, and the per-id factor is
            // applied on top.
            _escalaBaseModelo = go.transform.localScale * Mathf.Max(0.01f, escalaModelo);
            AplicarTamanoModelo();
            EliteModels.NormalizarOrientacionHorneada(go);
            _rotWrapper = EliteModels.RotacionWrapperTopDown(go, rotacionBaseModelo);
            go.transform.localRotation = _rotWrapper;
            OcultarSpritesCasco();

            // Paints the current synced heading at once so the new model does not start facing a
            // default direction.
            AplicarRotacionVisual(rotacionZ, true);

            // A remote ship on another map or not wanting to be seen keeps the model inactive with
            // renderers off until a visibility path re-enables them.
            if (!isLocalPlayer)
            {
                JugadorDatos otro = GetComponent<JugadorDatos>();
                JugadorDatos mio = JugadorDatos.localJugador;
                if (otro != null && mio != null
                    && !string.IsNullOrEmpty(otro.MapaEfectivo())
                    && !string.IsNullOrEmpty(mio.MapaEfectivo())
                    && (!MapaRutas.MismoCodigo(otro.MapaEfectivo(), mio.MapaEfectivo())
                        || !otro.QuiereVerseEnVision))
                {
                    go.SetActive(false);
                    Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < rends.Length; i++)
                    {
                        if (rends[i] != null)
                            rends[i].enabled = false;
                    }
                }
            }

            GetComponent<JugadorDatos>()?.MarcarCacheVisibilidadSucio();

            GetComponent<JugadorVida>()?.RefrescarFuegoTrasModelo();

            // Only one portrait capture runs; a newer model stops the older one.
            if (_capturaRetrato != null)
                StopCoroutine(_capturaRetrato);
            _capturaRetrato = StartCoroutine(CapturarRetratoTrasMostrar(go));
        });
    }

    private void OcultarSpritesCasco()
    {
        // Covers every child SpriteRenderer, including inactive ones, that EsSpriteCasco accepts,
        // and resets flipX.
        SpriteRenderer[] sprites = GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < sprites.Length; i++)
        {
            SpriteRenderer sr = sprites[i];
            if (sr == null || !EsSpriteCasco(sr))
                continue;
            sr.enabled = false;
            sr.flipX = false;
        }
    }

    private void MostrarSpritesCascoSiSinGlb()
    {
        // Does nothing while a model is in use.
        if (UsandoModelo3D)
            return;
        SpriteRenderer[] sprites = GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < sprites.Length; i++)
        {
            SpriteRenderer sr = sprites[i];
            if (sr == null || !EsSpriteCasco(sr))
                continue;
            sr.enabled = true;
        }
    }

    private IEnumerator ReintentarCargaGlb(int id, int pedido)
    {
        // Delay grows with the count: 0.6, 1.2, 1.8, 2.4 and 3.0 s; the sixth call gives up, marks
        // the id exhausted and sets the local counter to 99 so LateUpdate stops too.
        if (pedido != _pedidoModelo)
            yield break;

        _reintentosGlb++;
        if (_reintentosGlb > 5)
        {
            Debug.LogWarning($"[JugadorDiseño] GLB id={id} no cargo tras reintentos - PNG casco (sin spam).");
            _reintentosGlb = 0;
            _esperandoGlb = false;
            _idCargaGlb = 0;
            _usandoModelo3D = false;
            _glbAgotadoId = id;
            _reintentosLocalAuto = 99;
            MostrarSpritesCascoSiSinGlb();
            yield break;
        }

        yield return new WaitForSecondsRealtime(0.6f * _reintentosGlb);
        // Aborts if a newer request took over, and stops counting if a model appeared by another
        // path.
        if (pedido != _pedidoModelo || this == null)
            yield break;
        if (UsandoModelo3D && ModeloTieneGeometria(_modeloInstancia))
        {
            _reintentosGlb = 0;
            _esperandoGlb = false;
            _idCargaGlb = 0;
            _glbAgotadoId = 0;
            yield break;
        }

        _esperandoGlb = false;
        _idCargaGlb = 0;
        AplicarModelo(id, true);
    }

    private static bool EsSpriteCasco(SpriteRenderer sr)
    {
        // Walks from the renderer up to the root; any object on that path whose name contains one
        // of these substrings, case-sensitive, excludes the sprite, so bars, rings and effects are
        // left alone.
        Transform t = sr.transform;
        while (t != null)
        {
            string n = t.name;
            if (n.Contains("Canvas") || n.Contains("Barra") || n.Contains("Marco") ||
                n.Contains("Circle") || n.Contains("Insignia") || n.Contains("Anillo") ||
                n.Contains("Texto") || n.Contains("Rango") || n.Contains("BrilloVelocidad") ||
                n.Contains("LootDestello") || n.Contains("LootHumo") ||
                n.Contains("DestelloVelocidad") || n.Contains("EstelaVelocidad") ||
                n.Contains("FuegoDanio") || n.Contains("DestelloReparacion") ||
                n.Contains("CubiertasSlots"))
                return false;
            t = t.parent;
        }
        return true;
    }

    private void LimpiarModelosHuerfanos()
    {
        // Strays can sit under the Visual child or directly under the root, so both are swept.
        DestroyEliteGlbBajo(RaizVisual());
        DestroyEliteGlbBajo(transform);
    }

    private void DestroyEliteGlbBajo(Transform parent)
    {
        if (parent == null)
            return;
        // Walks children backwards, skipping anything not named with the EliteGlb prefix and the
        // current instance.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform ch = parent.GetChild(i);
            if (ch == null || !ch.name.StartsWith("EliteGlb"))
                continue;
            if (_modeloInstancia != null && ch.gameObject == _modeloInstancia)
                continue;
            Destroy(ch.gameObject);
        }
    }

    private IEnumerator CapturarRetratoTrasMostrar(GameObject go)
    {
        // Waits two frames, and aborts if the model was replaced meanwhile; the previous portrait
        // is freed before the 128-pixel top view is captured.
        yield return null;
        yield return null;

        if (this == null || go == null || go != _modeloInstancia)
            yield break;

        GlbRetrato.Liberar(_spriteRetratoGlb);
        _spriteRetratoGlb = GlbRetrato.Capturar(go, 128, GlbRetrato.Vista.Superior);
        _capturaRetrato = null;
    }

    private void LimpiarModelo()
    {
        // Stops any pending capture and frees the portrait before destroying the instance; the
        // state then says no model, and sprites return.
        if (_capturaRetrato != null)
        {
            StopCoroutine(_capturaRetrato);
            _capturaRetrato = null;
        }
        GlbRetrato.Liberar(_spriteRetratoGlb);
        _spriteRetratoGlb = null;
        if (_modeloInstancia != null)
        {
            Destroy(_modeloInstancia);
            _modeloInstancia = null;
        }
        _usandoModelo3D = false;
        _modeloIdCargado = 0;
        MostrarSpritesCascoSiSinGlb();
    }

    public void RestablecerPoseVisual()
    {
        // Resets position and scale of the Visual child but not its rotation, which the heading
        // owns; nothing happens when Visual is the root itself.
        Transform raiz = RaizVisual();
        if (raiz == null || raiz == transform)
            return;
        raiz.localPosition = Vector3.zero;
        raiz.localScale = Vector3.one;
        if (_modeloInstancia != null && !_modeloInstancia.activeSelf)
            _modeloInstancia.SetActive(true);
    }

    /// <summary>Vuelve a mostrar el modelo 3D tras aparecer en vista o respawn.</summary>
    public void RestaurarTrasReaparecer()
    {
        // Reshows an existing model with its renderers and heading; without one it falls back to a
        // reload through ReaplicarSprite.
        if (_modeloInstancia != null)
        {
            _modeloInstancia.SetActive(true);
            RestablecerPoseVisual();
            Renderer[] rends = _modeloInstancia.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                if (rends[i] != null)
                    rends[i].enabled = true;
            }
            OcultarSpritesCasco();
            AplicarRotacionVisual(rotacionZ, true);
            return;
        }
        
        // Si no hay modelo en esta instancia (p.ej. vuelve tras hundirse), forzamos una recarga asíncrona
        ReaplicarSprite();
    }

    /// <summary>Ocultar solo el GLB (hundido / respawn).</summary>
    public void OcultarModeloHundido()
    {
        // Sprites are hidden as well, so a sunk ship shows neither.
        if (_modeloInstancia != null)
            _modeloInstancia.SetActive(false);
        OcultarSpritesCasco();
    }

    /// <summary>Retrato top-down del GLB (UI / lobby).</summary>
    public Sprite SpriteRetrato()
    {
        // Null until a capture has finished, and again after the model is cleared.
        return _spriteRetratoGlb;
    }

    /// <summary>
    /// Actualiza la rotación a partir de la dirección del movimiento.
    /// Se llama cada vez que el barco cambia de dirección.
    /// </summary>
    public void ActualizarRotacionVisual(Vector2 direccion, bool giroRapido = false)
    {
        // Local only; Atan2 turns direction (0,1) into 90 degrees, a fast turn snaps instantly
        // past 55 degrees, and the server is told only when the angle differs from the synced one
        // by 3 degrees or more.
        if (direccion == Vector2.zero || !isLocalPlayer)
            return;

        float nuevoAngulo = Mathf.Atan2(direccion.y, direccion.x) * Mathf.Rad2Deg;

        bool instantaneo = giroRapido
            && _anguloIniciado
            && Mathf.Abs(Mathf.DeltaAngle(_anguloActual, nuevoAngulo)) > 55f;
        AplicarRotacionVisual(nuevoAngulo, instantaneo);

        if (Mathf.Abs(Mathf.DeltaAngle(rotacionZ, nuevoAngulo)) >= 3f)
            CmdActualizarRotacion(nuevoAngulo);
    }

    [Command]
    private void CmdActualizarRotacion(float angulo)
    {
        // The server drops NaN and infinite angles and stores a normalized one.
        if (float.IsNaN(angulo) || float.IsInfinity(angulo))
            return;
        rotacionZ = NormalizarAngulo(angulo);
    }

    // Hook: cuando la rotación cambia en el servidor, la aplica el resto de jugadores
    private void OnRotacionVisualCambiada(float _old, float nuevoAngulo)
    {
        // The local ship already applied its own heading when steering.
        if (isLocalPlayer)
            return;
        AplicarRotacionVisual(nuevoAngulo, false);
    }

    private void Update()
    {
        // Nothing to smooth until a first angle was applied; under 0.05 degrees remaining the
        // angle snaps exactly to the target.
        if (!_anguloIniciado)
            return;

        float faltan = Mathf.DeltaAngle(_anguloActual, _anguloObjetivo);
        if (Mathf.Abs(faltan) < 0.05f)
        {
            if (!Mathf.Approximately(_anguloActual, _anguloObjetivo))
            {
                _anguloActual = _anguloObjetivo;
                PintarRotacion(_anguloActual);
            }
            return;
        }

        // Speed is tripled while boost is active, times 1.6 between 45 and 135 degrees off, times
        // 0.85 from 135; with 480, 90 degrees left and dt 0.016 a step is at most 12.288 degrees.
        float velocidad = Mathf.Max(60f, velocidadGiroGradosPorSeg);

        ClickHandler click = GetComponent<ClickHandler>();
        if (click != null && click.BoostVelocidadActivo)
            velocidad *= 3f;
        else if (Mathf.Abs(faltan) > 45f && Mathf.Abs(faltan) < 135f)
            velocidad *= 1.6f;
        else if (Mathf.Abs(faltan) >= 135f)
            velocidad *= 0.85f;

        float maxPaso = velocidad * Time.deltaTime;
        _anguloActual = NormalizarAngulo(_anguloActual + Mathf.Clamp(faltan, -maxPaso, maxPaso));
        PintarRotacion(_anguloActual);
    }

    private void AplicarRotacionVisual(float nuevoAngulo, bool instantaneo)
    {
        // The first call or an instant one paints immediately; otherwise Update moves toward the
        // new target.
        float objetivo = NormalizarAngulo(nuevoAngulo);
        _anguloObjetivo = objetivo;

        if (!_anguloIniciado || instantaneo)
        {
            _anguloActual = objetivo;
            _anguloIniciado = true;
            PintarRotacion(_anguloActual);
        }
    }

    /// <summary>Grados restantes hasta alinear proa con el destino (0..180).</summary>
    public float DesalineacionAbsoluta()
    {
        // Returns 0 before any angle was set.
        if (!_anguloIniciado)
            return 0f;
        return Mathf.Abs(Mathf.DeltaAngle(_anguloActual, _anguloObjetivo));
    }

    private static float NormalizarAngulo(float a)
    {
        // Maps any angle into -180..180; 270 becomes Repeat(450,360)-180 = -90.
        if (a >= -180f && a <= 180f)
            return a;
        return Mathf.Repeat(a + 180f, 360f) - 180f;
    }

    private void PintarRotacion(float anguloZ)
    {
        anguloZ = NormalizarAngulo(anguloZ);

        // With a model, the Visual child carries the yaw plus both offsets while the instance
        // keeps its wrapper rotation; sprites get only the fine offset.
        if (_usandoModelo3D && _modeloInstancia != null)
        {
            float yaw = anguloZ + offsetRotacionVisualGrados + offsetYawModelo;
            // 3Dmini: yaw puede ir en el Visual sin romper el horneado del tile.
            if (visual != null)
                visual.transform.localRotation = Quaternion.Euler(0f, 0f, yaw);
            _modeloInstancia.transform.localRotation = _rotWrapper;
            return;
        }

        if (visual != null)
            visual.transform.localRotation = Quaternion.Euler(0f, 0f, anguloZ + offsetRotacionVisualGrados);
    }

    private void OnDestroy()
    {
        // Unsubscribes from the static event and clears the in-flight marks before destroying the
        // model.
        EliteModels.TamanosCambiados -= AplicarTamanoModelo;
        _esperandoGlb = false;
        _idCargaGlb = 0;
        LimpiarModelo();
    }
}
