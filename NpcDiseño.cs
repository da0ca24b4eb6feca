/*
 * Chooses and shows an NPC's look: either a GLB model placed under a "Visual" child, or the hull
 * sprites when no model is in use. Each loader (NPC id, local event role, remote URL, Jack,
 * dragon) first checks whether the local player shares the NPC's map. If not, it records a pending
 * request that IntentarCargarPendienteSiVisible replays later. Loads go through EliteModels with a
 * callback, and a request counter discards results that arrive after a newer request or after
 * destruction. An installed model is scaled, oriented for top-down and given a selection collider
 * and a portrait sprite, and Update eases the Visual toward the target heading.
 */
using UnityEngine;

/// <summary>
/// Visual del NPC: modelo GLB (carpeta Npcs/, eventos, Jack o dragón) y giro del visual.
/// </summary>
public class NpcDiseño : MonoBehaviour
{
    /// <summary>
    /// Child that receives the heading rotation and is the parent of the GLB. If it is left empty,
    /// AsegurarRefs finds or creates a child named "Visual".
    /// </summary>
    [Header("Visual")]
    [SerializeField] Transform visual;
    /// <summary>
    /// Main hull sprite. AsegurarRefs falls back to the SpriteRenderer on this object, and
    /// PintarRotacion mirrors it on X when no 3D model is shown.
    /// </summary>
    [SerializeField] SpriteRenderer spriteRenderer;
    [SerializeField, Tooltip("0 = proa al movimiento. Si va el rabo, 180. Si va de lado, ±90.")]
    float offsetYawModelo = 0f;
    /// <summary>
    /// Default extra yaw added only for the dragon (marker -62). YawDragonSegunRig replaces it with
    /// 0 when the rig already carries a 90° turn.
    /// </summary>
    const float OffsetYawDragon = -90f;

    /// <summary>
    /// Added to the heading in both the 3D path and the sprite path of PintarRotacion.
    /// </summary>
    [SerializeField] float offsetRotacionVisualGrados = 0f;

    [Header("Modelo 3D (igual que jugador)")]
    [SerializeField] float escalaModelo = 1f;
    /// <summary>
    /// Base tilt passed to EliteModels.RotacionWrapperTopDown; the resulting rotation is cached in
    /// _rotWrapper.
    /// </summary>
    [SerializeField, Tooltip("Igual que el jugador: tumbar el GLB para top-down.")]
    Vector3 rotacionBaseModelo = new Vector3(-90f, 0f, 0f);
    float _yawDragonExtra = OffsetYawDragon;

    /// <summary>
    /// Turn speed used by Update. Values below 60 are raised to 60, and the speed is multiplied by
    /// 2.2 while more than 45° remain.
    /// </summary>
    [SerializeField] float velocidadGiroGradosPorSeg = 480f;

    /// <summary>
    /// Currently loaded model, owned by this component: it is destroyed when replaced, in
    /// LimpiarModelo and on destroy.
    /// </summary>
    GameObject _modeloInstancia;
    bool _usandoModelo3D;
    /// <summary>
    /// True from the moment a request is sent until its callback runs. It blocks duplicate requests
    /// and keeps DebeOcultarSpriteCasco true during the download.
    /// </summary>
    bool _glbCargando;
    /// <summary>
    /// Target and displayed headings in degrees, both kept within [-180, 180]. _anguloIniciado
    /// stays false until the first AplicarRotacionVisual, so a new model is not painted with an
    /// unset heading.
    /// </summary>
    float _anguloObjetivo;
    float _anguloActual;
    bool _anguloIniciado;
    /// <summary>
    /// Request counter. Every load increments it and its callback keeps the value it saw; a
    /// mismatch means a newer request or OnDestroy superseded it, and the late model is destroyed.
    /// </summary>
    int _pedidoModelo;
    /// <summary>
    /// Rotation computed by FijarRotacionWrapper. It is reapplied on every paint, so the heading
    /// lives only on the Visual parent.
    /// </summary>
    Quaternion _rotWrapper = Quaternion.identity;
    /// <summary>
    /// Identifier of what is loaded: a positive NPC id, or a negative marker set by the special
    /// loaders (-60 Jack, -62 dragon, -80 remote URL, -81 or -82 local event). The value -1 means
    /// nothing is loaded.
    /// </summary>
    int _npcIdCargado = -1;
    /// <summary>
    /// File id that NpcLocalAssets.ResolverIdGlb picked for the NPC. PedirGlb reloads when it
    /// changes, even if the npcId is the same.
    /// </summary>
    int _idArchivoGlb = 0;
    /// <summary>
    /// Absolute URL of the current or deferred remote model. When _urlRemotaPendiente is set, it
    /// holds a request postponed until the player shares the map.
    /// </summary>
    string _urlRemotaCargada = "";
    bool _urlRemotaPendiente;
    Vector3 _escalaBaseModelo = Vector3.one;
    Sprite _spriteRetratoGlb;
    Coroutine _capturaRetrato;
    /// <summary>
    /// Shared by all instances, so the missing-GLB log appears only once per npcId across every
    /// NPC.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<int> _avisosSinGlb =
        new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// Set when AplicarDesdeNpcId finds no GLB for the id, so repeated calls with that id return
    /// early instead of searching again. LimpiarModelo clears it.
    /// </summary>
    bool _sinGlbConfirmado;

    /// <summary>
    /// True after SetModeloGlbActivo(false). The model still exists, but its animators and
    /// renderers are disabled.
    /// </summary>
    bool _modeloDormido;

    /// <summary>
    /// Deferred requests recorded while DebeMostrarModeloLocal is false;
    /// IntentarCargarPendienteSiVisible consumes them. _npcIdPendiente holds either a positive NPC
    /// id or an event marker (-81/-82), and _tipoPendiente holds the NPC type or the event role.
    /// </summary>
    bool _jackPendiente;
    bool _dragonPendiente;
    int _npcIdPendiente;
    int _tipoPendiente;

    public bool UsandoModelo3D => _usandoModelo3D && _modeloInstancia != null;
    public GameObject ModeloInstancia => _modeloInstancia;
    /// <summary>
    /// Also true while a load is in flight, so callers keep the hull sprite hidden during the
    /// download.
    /// </summary>
    public bool DebeOcultarSpriteCasco => UsandoModelo3D || _glbCargando;

    /// <summary>
    /// Switches an existing model between sleeping and awake without destroying it; with no model
    /// it does nothing. Waking runs only if the model was asleep or its GameObject was deactivated,
    /// for example by OcultarModeloHundido.
    /// </summary>
    public void SetModeloGlbActivo(bool activo)
    {
        if (_modeloInstancia == null)
            return;
        if (activo)
        {
            if (_modeloDormido || !_modeloInstancia.activeSelf)
                DespertarModeloGlb();
            _modeloDormido = false;
        }
        else
        {
            DormirModeloGlb();
            _modeloDormido = true;
        }
    }

    /// <summary>
    /// Disables Animator, legacy Animation and every Renderer under the model, inactive children
    /// included. The GameObject and its hierarchy stay in place.
    /// </summary>
    void DormirModeloGlb()
    {
        if (_modeloInstancia == null)
            return;
        foreach (var anim in _modeloInstancia.GetComponentsInChildren<Animator>(true))
        {
            if (anim != null)
                anim.enabled = false;
        }
        foreach (var anim in _modeloInstancia.GetComponentsInChildren<Animation>(true))
        {
            if (anim != null)
                anim.enabled = false;
        }
        foreach (var r in _modeloInstancia.GetComponentsInChildren<Renderer>(true))
        {
            if (r != null)
                r.enabled = false;
        }
    }

    /// <summary>
    /// Puts the model back under Visual at the origin with the cached wrapper rotation, reactivates
    /// it, then restarts its animation.
    /// </summary>
    void DespertarModeloGlb()
    {
        GameObject go = _modeloInstancia;
        if (go == null)
            return;
        AsegurarRefs();
        // The model must sit under Visual so that the heading rotation applied to Visual reaches
        // it.
        if (visual != null && go.transform.parent != visual)
            go.transform.SetParent(visual, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = _rotWrapper;
        if (visual != null)
            visual.localPosition = Vector3.zero;
        if (!go.activeSelf)
            go.SetActive(true);
        // Skinned meshes are set to update offscreen and animators to always animate, so culling
        // does not stop their updates.
        foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null)
                continue;
            smr.updateWhenOffscreen = true;
            smr.forceMatrixRecalculationPerRender = true;
        }
        foreach (var anim in go.GetComponentsInChildren<Animator>(true))
        {
            if (anim == null)
                continue;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            anim.enabled = true;
            // Rebind followed by Update(0) resets the animator and evaluates its first pose
            // immediately rather than on the next frame.
            anim.Rebind();
            anim.Update(0f);
        }

        EliteModels.ReproducirAnimacionesGlb(go);
        // Repaints only once a heading exists; otherwise the first AplicarRotacionVisual does it.
        if (_anguloIniciado)
            PintarRotacion(_anguloActual);
        // Marks the visibility component's cache dirty, since the model's renderers have just
        // changed.
        var vis = GetComponent<NPCVisibilidad>();
        vis?.MarcarCacheSucio();
    }

    /// <summary>
    /// Size factor from EliteModels for the NPCBarco's tamanoVisual, using 8 when there is no
    /// NPCBarco.
    /// </summary>
    float FactorTamano()
    {
        var npc = GetComponent<NPCBarco>();
        return EliteModels.FactorDesdeTamano(npc != null ? npc.tamanoVisual : 8f);
    }

    void FijarEscalaBaseModelo(GameObject go)
    {
        // Stores the imported scale times escalaModelo (at least 0.01) as the base, then applies
        // the size factor on top. Example: import scale 1, escalaModelo 2 and factor 0.5 give base
        // 2 and final scale 1. Keeping the base lets ReaplicarTamano rescale without compounding.
        _escalaBaseModelo = go.transform.localScale * Mathf.Max(0.01f, escalaModelo);
        go.transform.localScale = _escalaBaseModelo * FactorTamano();
    }

    void FijarRotacionWrapper(GameObject go)
    {
        // Steps, in order: strip physics, normalize the baked orientation, detect the dragon rig
        // yaw, then set the top-down wrapper rotation. Callers run this after parenting and
        // scaling, because the lift for Jack (marker -60) measures world bounds and converts
        // through the parent.
        EliteModels.QuitarFisicaDelModelo(go);
        EliteModels.NormalizarOrientacionHorneada(go);
        _yawDragonExtra = YawDragonSegunRig(go);
        _rotWrapper = EliteModels.RotacionWrapperTopDown(go, rotacionBaseModelo);
        go.transform.localRotation = _rotWrapper;
        if (_npcIdCargado == -60)
            LevantarSobreElMar(go);
    }

    /// <summary>
    /// Desplaza el modelo en Z para que sus renderers queden por encima del plano del mar.
    /// </summary>
    static void LevantarSobreElMar(GameObject go)
    {
        // Combines the world bounds of enabled, active renderers. The starting Bounds is only a
        // placeholder replaced by the first renderer's bounds, so the transform position never
        // widens the box.
        if (go == null)
            return;
        Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
        if (rends == null || rends.Length == 0)
            return;

        Bounds combinado = new Bounds(go.transform.position, Vector3.zero);
        bool primero = false;
        for (int i = 0; i < rends.Length; i++)
        {
            if (rends[i] == null || !rends[i].enabled || !rends[i].gameObject.activeInHierarchy)
                continue;
            if (!primero)
            {
                combinado = rends[i].bounds;
                primero = true;
            }
            else
                combinado.Encapsulate(rends[i].bounds);
        }

        // With no visible renderer there is nothing to measure.
        if (!primero)
            return;

        // Target for the model's highest Z. If max.z is already at or below -0.08 nothing moves;
        // otherwise the model shifts by -0.08 - max.z. Example: max.z 0.42 gives a shift of -0.5
        // along world Z, converted into the parent's local space.
        const float tolPopaLocal = -0.08f;
        if (combinado.max.z <= tolPopaLocal)
            return;

        float subirLocalZ = tolPopaLocal - combinado.max.z;
        Transform padre = go.transform.parent;
        Vector3 mundoArriba = new Vector3(0f, 0f, subirLocalZ);
        go.transform.localPosition += padre != null
            ? padre.InverseTransformVector(mundoArriba)
            : mundoArriba;
    }

    static float YawDragonSegunRig(GameObject go)
    {
        // Looks two levels down (first child of the first child) and tests whether its local
        // rotation is close to a 90° turn about Y, a quaternion near (0, ±0.707, 0, ±0.707). With
        // fewer levels it tests the deepest one found, possibly the root itself.
        Transform probe = go != null ? go.transform : null;
        if (probe != null && probe.childCount > 0)
            probe = probe.GetChild(0);
        if (probe != null && probe.childCount > 0)
            probe = probe.GetChild(0);
        if (probe == null)
            return OffsetYawDragon;

        Quaternion q = probe.localRotation;
        // Example: (0, 0.70, 0, 0.71) matches and returns 0. The identity rotation fails, since |0
        // - 0.707| exceeds 0.12, and returns the default -90.
        bool yaw90 = Mathf.Abs(q.x) < 0.2f && Mathf.Abs(q.z) < 0.2f
            && Mathf.Abs(Mathf.Abs(q.y) - 0.707f) < 0.12f
            && Mathf.Abs(Mathf.Abs(q.w) - 0.707f) < 0.12f;
        return yaw90 ? 0f : OffsetYawDragon;
    }

    /// <summary>
    /// Reapplies the stored base scale times the current size factor, so it can follow a change of
    /// tamanoVisual. The selection collider is resized to match.
    /// </summary>
    public void ReaplicarTamano()
    {
        if (_modeloInstancia == null)
            return;
        _modeloInstancia.transform.localScale = _escalaBaseModelo * FactorTamano();
        AsegurarColliderSeleccion();
    }

    /// <summary>
    /// Returns the component already on the object, or adds one; a null object returns null.
    /// </summary>
    public static NpcDiseño Asegurar(GameObject go)
    {
        if (go == null)
            return null;
        var d = go.GetComponent<NpcDiseño>();
        if (d == null)
            d = go.AddComponent<NpcDiseño>();
        return d;
    }

    void Awake()
    {
        AsegurarRefs();
    }

    /// <summary>
    /// Fills references that are still null: the SpriteRenderer on this object, and a Visual child
    /// found by name or created with an identity local transform. Repeated calls change nothing
    /// once both are set.
    /// </summary>
    void AsegurarRefs()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();
        if (visual == null)
        {
            var t = transform.Find("Visual");
            if (t == null)
            {
                var go = new GameObject("Visual");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                t = go.transform;
            }
            visual = t;
        }
    }

    public void AplicarDesdeNpcId(int npcId, int tipoNpc = 0)
    {
        // Entry point for regular NPCs; ids below 1 are ignored. If a local GLB exists for the id
        // or type, the request goes through the map check in PedirGlbSiMapaLocal. Otherwise the
        // model is cleared and the id is marked as having none.
        if (this == null || npcId < 1)
            return;

        AsegurarRefs();
        // Switching to an NPC id forgets any remote URL, so IntentarCargarPendienteSiVisible no
        // longer replays it, since that replay requires a non-empty URL.
        _urlRemotaCargada = "";
        // Ya hay modelo o descarga en curso para este npc: no recargar.
        if (_npcIdCargado == npcId && (UsandoModelo3D || _glbCargando || _sinGlbConfirmado))
            return;

        if (NpcLocalAssets.TieneGlbPara(npcId, tipoNpc))
        {
            _sinGlbConfirmado = false;
            PedirGlbSiMapaLocal(npcId, tipoNpc);
            return;
        }

        LimpiarModelo();
        _npcIdCargado = npcId;
        _glbCargando = false;
        _sinGlbConfirmado = true;
        MostrarSpritesCasco(false);
        // HashSet.Add returns false for an id already logged, which keeps the log to one line per
        // id.
        if (_avisosSinGlb.Add(npcId))
        {
            Debug.Log(
                "[NpcDiseño] Sin ningún GLB en Npcs/ para npcId=" + npcId +
                " (pon Npcs/" + npcId + ".glb, tipo_" + tipoNpc + ".glb o default.glb)");
        }
    }

    public void AplicarDesdeEventoLocal(int rolEvento)
    {
        if (this == null)
            return;
        AsegurarRefs();
        if (!EventoLocalAssets.Existe(rolEvento))
        {
            LimpiarModelo();
            return;
        }
        string ruta = EventoLocalAssets.RutaDiscoSiExiste(rolEvento);
        string rel = EventoLocalAssets.UrlSiExiste(rolEvento);
        string url = "evento:" + EventoLocalAssets.NombreArchivo(rolEvento);
        int marca = rolEvento == 2
            ? -82
            : -81;
        if (_npcIdCargado == marca && (UsandoModelo3D || _glbCargando))
        {
            MostrarSpritesCasco(false);
            return;
        }
        // Player not on this NPC's map: the marker and role are stored for
        // IntentarCargarPendienteSiVisible, and the sprites stay hidden.
        if (!DebeMostrarModeloLocal())
        {
            _npcIdPendiente = marca;
            _tipoPendiente = rolEvento;
            _urlRemotaPendiente = false;
            MostrarSpritesCasco(false);
            return;
        }
        MostrarSpritesCasco(false);
        // Clears the old model and any leftover EliteGlb children before requesting, then bumps
        // the counter so older callbacks are discarded.
        LimpiarModelo();
        LimpiarModelosHuerfanos();
        EliteModels.Asegurar();
        int pedido = ++_pedidoModelo;
        _npcIdCargado = marca;
        _idArchivoGlb = 0;
        _urlRemotaCargada = "";
        _glbCargando = true;
        _sinGlbConfirmado = false;
        // Passes an evento: key, the disk path and the relative URL. The callback receives the
        // instantiated object, or null on failure.
        EliteModels.Asegurar().PedirInstanciaDesdeUrlOArchivoPublico(url, ruta, rel,
            visual,
            go =>
            {
                // The component was destroyed before the load finished, so the new object has no
                // owner and is destroyed.
                if (this == null)
                {
                    if (go != null)
                        Destroy(go);
                    return;
                }
                // Stale result: a newer request was made, a different model was chosen, or Visual
                // is gone.
                if (pedido != _pedidoModelo || _npcIdCargado != marca || visual == null)
                {
                    if (go != null)
                        Destroy(go);
                    return;
                }
                _glbCargando = false;
                if (go == null)
                {
                    Debug.LogWarning("[NpcDiseño] No se pudo cargar GLB de evento local: " + ruta);
                    LimpiarModelo();
                    _npcIdCargado = -1;
                    MostrarSpritesCasco(false);
                    return;
                }
                // Takes ownership of the new object and destroys the previous one if it is still
                // referenced.
                var previo = _modeloInstancia;
                _modeloInstancia = go;
                _usandoModelo3D = true;
                if (previo != null && previo != go)
                    Destroy(previo);
                LimpiarModelosHuerfanos();
                if (this == null || visual == null)
                {
                    Destroy(go);
                    return;
                }
                // Order matters: parent and zero the position, then scale, then orient, then
                // activate and prepare the renderers. The collider is sized last, from the final
                // renderer bounds.
                go.transform.SetParent(visual, false);
                go.transform.localPosition = Vector3.zero;
                FijarEscalaBaseModelo(go);
                FijarRotacionWrapper(go);
                if (!go.activeSelf)
                    go.SetActive(true);
                MostrarSpritesCasco(false);
                AsegurarRenderersGlb(go);
                AsegurarColliderSeleccion();
                GetComponent<NPCVisibilidad>()?.MarcarCacheSucio();
                GetComponent<NPCVisibilidad>()?.ForzarVerificar();
                // Two frames later the model is checked against the map again, which may put it to
                // sleep.
                StartCoroutine(AsegurarVisibleTrasCarga(go));
                // Keeps the heading already shown, or snaps to 0 on a first load.
                if (_anguloIniciado)
                    PintarRotacion(_anguloActual);
                else
                    AplicarRotacionVisual(0f, true);
            });
    }

    public void AplicarDesdeUrlRemota(string modeloUrl)
    {
        if (this == null)
            return;
        AsegurarRefs();
        string url = AbsoluteUrlEvento(modeloUrl);
        if (string.IsNullOrEmpty(url))
        {
            LimpiarModelo();
            _urlRemotaCargada = "";
            return;
        }
        if (_urlRemotaCargada == url && (UsandoModelo3D || _glbCargando))
        {
            MostrarSpritesCasco(false);
            return;
        }
        if (!DebeMostrarModeloLocal())
        {
            // Off-map: the URL is kept with the pending flag so it can be replayed later.
            _urlRemotaCargada = url;
            _urlRemotaPendiente = true;
            MostrarSpritesCasco(false);
            return;
        }
        _urlRemotaPendiente = false;
        MostrarSpritesCasco(false);
        LimpiarModelo();
        LimpiarModelosHuerfanos();
        EliteModels.Asegurar();
        int pedido = ++_pedidoModelo;
        _npcIdCargado = -80;
        _idArchivoGlb = 0;
        _urlRemotaCargada = url;
        _glbCargando = true;
        _sinGlbConfirmado = false;
        EliteModels.Asegurar().PedirInstanciaDesdeUrl(url, visual, go =>
        {
            if (this == null)
            {
                if (go != null)
                    Destroy(go);
                return;
            }
            // Stale when superseded by another request, or when the remembered URL changed, for
            // example because AplicarDesdeNpcId cleared it.
            if (pedido != _pedidoModelo || _urlRemotaCargada != url || visual == null)
            {
                if (go != null)
                    Destroy(go);
                return;
            }
            _glbCargando = false;
            if (go == null)
            {
                Debug.LogWarning("[NpcDiseño] No se pudo cargar GLB de evento: " + url);
                // On failure the URL is forgotten, so a later call with the same URL tries again.
                LimpiarModelo();
                _npcIdCargado = -1;
                _urlRemotaCargada = "";
                MostrarSpritesCasco(false);
                return;
            }
            var previo = _modeloInstancia;
            _modeloInstancia = go;
            _usandoModelo3D = true;
            if (previo != null && previo != go)
                Destroy(previo);
            LimpiarModelosHuerfanos();
            if (this == null || visual == null)
            {
                Destroy(go);
                return;
            }
            go.transform.SetParent(visual, false);
            go.transform.localPosition = Vector3.zero;
            FijarEscalaBaseModelo(go);
            FijarRotacionWrapper(go);
            if (!go.activeSelf)
                go.SetActive(true);
            MostrarSpritesCasco(false);
            AsegurarRenderersGlb(go);
            AsegurarColliderSeleccion();
            GetComponent<NPCVisibilidad>()?.MarcarCacheSucio();
            GetComponent<NPCVisibilidad>()?.ForzarVerificar();
            StartCoroutine(AsegurarVisibleTrasCarga(go));
            if (_anguloIniciado)
                PintarRotacion(_anguloActual);
            else
                AplicarRotacionVisual(0f, true);
        });
    }

    static string AbsoluteUrlEvento(string rel)
    {
        // Leaves absolute http(s) and file: URLs unchanged and sends any other path, minus leading
        // slashes, to PirateRealmsApi.Url. Example: "/modelos/a.glb" becomes
        // PirateRealmsApi.Url("modelos/a.glb"). Null or empty input gives an empty string.
        if (string.IsNullOrEmpty(rel))
            return "";
        if (rel.StartsWith("http", System.StringComparison.OrdinalIgnoreCase)
            || rel.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase))
            return rel;
        return PirateRealmsApi.Url(rel.TrimStart('/'));
    }

    public void AplicarCapitanJack()
    {
        // Loads Jack's model, with -60 as both marker and file id. If the file is missing, the
        // marker is still set, the hull sprites are shown and a warning is logged on every call.
        if (this == null)
            return;
        AsegurarRefs();
        if (!CapitanJackLocalAssets.ExisteGlb())
        {
            LimpiarModelo();
            _npcIdCargado = -60;
            _glbCargando = false;
            _jackPendiente = false;
            MostrarSpritesCasco(true);
            Debug.LogWarning("[NpcDiseño] Falta CapitanJack/jack.glb");
            return;
        }
        if (_npcIdCargado == -60 && (UsandoModelo3D || _glbCargando))
        {
            MostrarSpritesCasco(false);
            _jackPendiente = false;
            return;
        }
        // Off-map: only a flag is stored, and IntentarCargarPendienteSiVisible calls this method
        // again later.
        if (!DebeMostrarModeloLocal())
        {
            _jackPendiente = true;
            return;
        }
        _jackPendiente = false;
        LimpiarModelo();
        LimpiarModelosHuerfanos();
        EliteModels.Asegurar();
        int pedido = ++_pedidoModelo;
        _npcIdCargado = -60;
        _idArchivoGlb = -60;
        _glbCargando = true;
        string ruta = CapitanJackLocalAssets.RutaDisco();
        string rel = CapitanJackLocalAssets.UrlGlb();
        // Key built from the disk path with backslashes turned into forward slashes.
        string url = "npcfile:" + ruta.Replace('\\', '/');
        EliteModels.Asegurar().PedirInstanciaDesdeUrlOArchivoPublico(url, ruta, rel, visual, go =>
        {
            if (this == null)
            {
                if (go != null)
                    Destroy(go);
                return;
            }
            if (pedido != _pedidoModelo || _npcIdCargado != -60 || visual == null)
            {
                if (go != null)
                    Destroy(go);
                return;
            }
            _glbCargando = false;
            if (go == null)
            {
                Debug.LogWarning("[NpcDiseño] No se pudo cargar CapitanJack/jack.glb");
                LimpiarModelo();
                _npcIdCargado = -1;
                _idArchivoGlb = 0;
                // A failed Jack load falls back to the visible hull sprites, whereas event and URL
                // loads keep them hidden.
                MostrarSpritesCasco(true);
                return;
            }
            var previo = _modeloInstancia;
            _modeloInstancia = go;
            _usandoModelo3D = true;
            if (previo != null && previo != go)
                Destroy(previo);
            LimpiarModelosHuerfanos();
            if (this == null || visual == null)
            {
                Destroy(go);
                return;
            }
            go.transform.SetParent(visual, false);
            go.transform.localPosition = Vector3.zero;
            FijarEscalaBaseModelo(go);
            FijarRotacionWrapper(go);
            if (!go.activeSelf)
                go.SetActive(true);
            MostrarSpritesCasco(false);
            AsegurarRenderersGlb(go);
            AsegurarColliderSeleccion();
            GetComponent<NPCVisibilidad>()?.MarcarCacheSucio();
            GetComponent<NPCVisibilidad>()?.ForzarVerificar();
            StartCoroutine(AsegurarVisibleTrasCarga(go));
            if (_anguloIniciado)
                PintarRotacion(_anguloActual);
            else
                AplicarRotacionVisual(0f, true);
            // Replaces any portrait capture in progress. This one waits 1.2 s of real time and
            // captures at 96 px.
            if (_capturaRetrato != null)
                StopCoroutine(_capturaRetrato);
            _capturaRetrato = StartCoroutine(CapturarRetratoJackDiferido(go));
        });
    }

    public void AplicarDragon()
    {
        // Same flow as AplicarCapitanJack, using marker -62 and the dragon files; no warning is
        // logged when the file is missing. The -62 marker also makes PintarRotacion add the
        // rig-dependent dragon yaw.
        if (this == null)
            return;
        AsegurarRefs();
        if (!DragonLocalAssets.ExisteGlb())
        {
            LimpiarModelo();
            _npcIdCargado = -62;
            _glbCargando = false;
            _dragonPendiente = false;
            MostrarSpritesCasco(true);
            return;
        }
        if (_npcIdCargado == -62 && (UsandoModelo3D || _glbCargando))
        {
            MostrarSpritesCasco(false);
            _dragonPendiente = false;
            return;
        }
        if (!DebeMostrarModeloLocal())
        {
            _dragonPendiente = true;
            return;
        }
        _dragonPendiente = false;
        LimpiarModelo();
        LimpiarModelosHuerfanos();
        EliteModels.Asegurar();
        int pedido = ++_pedidoModelo;
        _npcIdCargado = -62;
        _idArchivoGlb = -62;
        _glbCargando = true;
        string ruta = DragonLocalAssets.RutaDisco();
        string rel = DragonLocalAssets.UrlGlb();
        string url = "npcfile:" + ruta.Replace('\\', '/');
        EliteModels.Asegurar().PedirInstanciaDesdeUrlOArchivoPublico(url, ruta, rel, visual, go =>
        {
            if (this == null)
            {
                if (go != null)
                    Destroy(go);
                return;
            }
            if (pedido != _pedidoModelo || _npcIdCargado != -62 || visual == null)
            {
                if (go != null)
                    Destroy(go);
                return;
            }
            _glbCargando = false;
            if (go == null)
            {
                Debug.LogWarning("[NpcDiseño] No se pudo cargar Dragon/dragon.glb");
                LimpiarModelo();
                _npcIdCargado = -1;
                _idArchivoGlb = 0;
                MostrarSpritesCasco(true);
                return;
            }
            var previo = _modeloInstancia;
            _modeloInstancia = go;
            _usandoModelo3D = true;
            if (previo != null && previo != go)
                Destroy(previo);
            LimpiarModelosHuerfanos();
            if (this == null || visual == null)
            {
                Destroy(go);
                return;
            }
            go.transform.SetParent(visual, false);
            go.transform.localPosition = Vector3.zero;
            FijarEscalaBaseModelo(go);
            FijarRotacionWrapper(go);
            if (!go.activeSelf)
                go.SetActive(true);
            // The dragon also starts its GLB animations right after activation.
            EliteModels.ReproducirAnimacionesGlb(go);
            MostrarSpritesCasco(false);
            AsegurarRenderersGlb(go);
            AsegurarColliderSeleccion();
            GetComponent<NPCVisibilidad>()?.MarcarCacheSucio();
            GetComponent<NPCVisibilidad>()?.ForzarVerificar();
            StartCoroutine(AsegurarVisibleTrasCarga(go));
            if (_anguloIniciado)
                PintarRotacion(_anguloActual);
            else
                AplicarRotacionVisual(0f, true);
            // Uses the same delayed 96 px portrait capture as Jack.
            if (_capturaRetrato != null)
                StopCoroutine(_capturaRetrato);
            _capturaRetrato = StartCoroutine(CapturarRetratoJackDiferido(go));
        });
    }

    bool JackEnVisionLocal()
    {
        if (!NieblaVision.ActivaEnMapaActual())
            return true;
        return NieblaVision.EstaEnVision(transform.position, -1f);
    }

    System.Collections.IEnumerator CapturarRetratoJackDiferido(GameObject go)
    {
        // Waits in unscaled time, so it still fires when Time.timeScale is 0. It captures only if
        // this model is still the current one, and releases the previous portrait sprite first.
        yield return new WaitForSecondsRealtime(1.2f);
        if (this == null || go == null || go != _modeloInstancia)
            yield break;
        GlbRetrato.Liberar(_spriteRetratoGlb);
        _spriteRetratoGlb = GlbRetrato.Capturar(go, 96, GlbRetrato.Vista.Superior);
        _capturaRetrato = null;
    }

    void PedirGlb(int npcId, int tipoNpc)
    {
        // Requests a regular NPC model once the map check has passed. If the id and resolved file
        // match and a model is shown or loading, nothing more happens. During the load the hull
        // sprites stay visible; they are hidden once the model is installed.
        AsegurarRefs();
        if (visual == null)
            return;
        int idArchivo = NpcLocalAssets.ResolverIdGlb(npcId, tipoNpc);
        if (_npcIdCargado == npcId && (UsandoModelo3D || _glbCargando) && _idArchivoGlb == idArchivo)
        {
            MostrarSpritesCasco(false);
            return;
        }
        MostrarSpritesCasco(true);
        LimpiarModelo();
        LimpiarModelosHuerfanos();
        EliteModels.Asegurar();
        int pedido = ++_pedidoModelo;
        _npcIdCargado = npcId;
        _idArchivoGlb = idArchivo;
        _glbCargando = true;
        // EliteModels resolves and loads the file for the id and type. The callback uses the same
        // stale checks as the other loaders, keyed on npcId.
        EliteModels.Asegurar().PedirInstanciaNpc(npcId, tipoNpc, visual, go =>
        {
            if (this == null)
            {
                if (go != null)
                    Destroy(go);
                return;
            }
            if (pedido != _pedidoModelo || _npcIdCargado != npcId || visual == null)
            {
                if (go != null)
                    Destroy(go);
                return;
            }
            _glbCargando = false;
            if (go == null)
            {
                Debug.LogWarning("[NpcDiseño] No se pudo cargar GLB npcId=" + npcId + " tipo=" + tipoNpc + " archivo=" + idArchivo);
                LimpiarModelo();
                _npcIdCargado = -1;
                _idArchivoGlb = 0;
                MostrarSpritesCasco(true);
                return;
            }
            var previo = _modeloInstancia;
            _modeloInstancia = go;
            _usandoModelo3D = true;
            if (previo != null && previo != go)
                Destroy(previo);
            LimpiarModelosHuerfanos();
            if (this == null || visual == null)
            {
                Destroy(go);
                return;
            }
            go.transform.SetParent(visual, false);
            go.transform.localPosition = Vector3.zero;
            FijarEscalaBaseModelo(go);
            FijarRotacionWrapper(go);
            if (!go.activeSelf)
                go.SetActive(true);
            MostrarSpritesCasco(false);
            AsegurarRenderersGlb(go);
            AsegurarColliderSeleccion();
            GetComponent<NPCVisibilidad>()?.MarcarCacheSucio();
            GetComponent<NPCVisibilidad>()?.ForzarVerificar();
            StartCoroutine(AsegurarVisibleTrasCarga(go));
            if (_anguloIniciado)
                PintarRotacion(_anguloActual);
            else
                AplicarRotacionVisual(0f, true);
            if (_capturaRetrato != null)
                StopCoroutine(_capturaRetrato);
            // NPC portraits are captured two frames after the model is shown, at 128 px.
            _capturaRetrato = StartCoroutine(CapturarRetratoTrasMostrar(go));
        });
    }

    static void AsegurarRenderersGlb(GameObject go)
    {
        // Sets skinned meshes to update offscreen and animators to always animate, so culling does
        // not stop them; it enables nothing.
        if (go == null)
            return;
        foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null)
                continue;
            smr.updateWhenOffscreen = true;
            smr.forceMatrixRecalculationPerRender = true;
        }

        foreach (var anim in go.GetComponentsInChildren<Animator>(true))
        {
            if (anim != null)
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
    }

    System.Collections.IEnumerator AsegurarVisibleTrasCarga(GameObject go)
    {
        // Waits two frames after installation, then sleeps or wakes the model according to the map
        // check and asks visibility to re-evaluate. It does nothing if the model was replaced in
        // the meantime.
        yield return null;
        yield return null;
        if (this == null || go == null || go != _modeloInstancia)
            yield break;
        SetModeloGlbActivo(DebeMostrarModeloLocal());
        MostrarSpritesCasco(false);
        var vis = GetComponent<NPCVisibilidad>();
        vis?.MarcarCacheSucio();
        vis?.ForzarVerificar();
    }

    bool DebeMostrarModeloLocal()
    {
        // Decides whether this client shows the NPC's model. With a dedicated server or no local
        // player it returns false. It returns true when the player and NPC share a map root, or
        // when their map codes match.
        if (DedicatedServerBootstrap.EsServidorDedicado)
            return false;
        var local = JugadorDatos.localJugador;
        if (local == null)
            return false;
        Transform raizJugador = SpawnZonaMapa.RaizMapaDe(local.transform);
        Transform raizNpc = SpawnZonaMapa.RaizMapaDe(transform);
        if (raizJugador != null && raizNpc != null && raizJugador == raizNpc)
            return true;
        string miMapa = local.MapaEfectivo();
        // The NPC's map code comes from NPCVisibilidad.mapaAsignado, then NPCBarco.mapaActual,
        // then the parent's name, using the first non-empty one.
        string mapaNpc = "";
        var vis = GetComponent<NPCVisibilidad>();
        if (vis != null && !string.IsNullOrEmpty(vis.mapaAsignado))
            mapaNpc = vis.mapaAsignado;
        if (string.IsNullOrEmpty(mapaNpc))
        {
            var npc = GetComponent<NPCBarco>();
            if (npc != null)
                mapaNpc = npc.mapaActual;
        }
        if (string.IsNullOrEmpty(mapaNpc) && transform.parent != null)
            mapaNpc = transform.parent.name;
        if (!string.IsNullOrEmpty(miMapa) && !string.IsNullOrEmpty(mapaNpc)
            && MapaRutas.MismoCodigo(miMapa, mapaNpc))
            return true;
        // When nothing matches, a client without an active NetworkServer still shows the model;
        // only a host with mismatched maps hides it.
        if (!Mirror.NetworkServer.active)
            return true;
        return false;
    }

    /// <summary>Pedir GLB si el mapa del jugador coincide con el del NPC.</summary>
    public void PedirGlbSiMapaLocal(int npcId, int tipoNpc)
    {
        // The request is remembered while off-map, overwriting any earlier pending NPC or event
        // entry.
        if (!DebeMostrarModeloLocal())
        {
            _npcIdPendiente = npcId;
            _tipoPendiente = tipoNpc;
            return;
        }
        PedirGlb(npcId, tipoNpc);
    }

    /// <summary>Si antes no se descargó por mapa, llamar cuando el jugador ya está en el mapa/follow.</summary>
    public void IntentarCargarPendienteSiVisible()
    {
        // Pending requests are tried in a fixed order (remote URL, event, Jack, dragon, then NPC
        // id), and each call handles at most one. None starts while a model is shown or loading.
        if (_urlRemotaPendiente && !string.IsNullOrEmpty(_urlRemotaCargada) && !_glbCargando && !UsandoModelo3D)
        {
            if (!DebeMostrarModeloLocal())
                return;
            // The URL is cleared first, so that AplicarDesdeUrlRemota's same-URL check does not
            // skip the load.
            string u = _urlRemotaCargada;
            _urlRemotaCargada = "";
            _urlRemotaPendiente = false;
            AplicarDesdeUrlRemota(u);
            return;
        }
        // Event markers are negative, so they never collide with the positive-id check further
        // down.
        if ((_npcIdPendiente == -82 || _npcIdPendiente == -81)
            && !_glbCargando && !UsandoModelo3D)
        {
            if (DebeMostrarModeloLocal())
            {
                int rol = _tipoPendiente;
                _npcIdPendiente = 0;
                AplicarDesdeEventoLocal(rol);
            }
            return;
        }
        if (_jackPendiente && !_glbCargando && !UsandoModelo3D)
        {
            if (DebeMostrarModeloLocal())
                AplicarCapitanJack();
            return;
        }
        if (_dragonPendiente && !_glbCargando && !UsandoModelo3D)
        {
            if (DebeMostrarModeloLocal())
                AplicarDragon();
            return;
        }
        // The pending NPC id is cleared only once the request is actually sent.
        if (_npcIdPendiente < 1 || UsandoModelo3D || _glbCargando)
            return;
        if (!DebeMostrarModeloLocal())
            return;
        int npcId = _npcIdPendiente;
        int tipoNpc = _tipoPendiente;
        _npcIdPendiente = 0;
        PedirGlb(npcId, tipoNpc);
    }

    void LimpiarModelosHuerfanos()
    {
        // Destroys children of Visual (or of this object if Visual is missing) whose names start
        // with EliteGlb, except the current model.
        Transform raiz = visual != null ? visual : transform;
        for (int i = raiz.childCount - 1; i >= 0; i--)
        {
            Transform hija = raiz.GetChild(i);
            if (hija == null)
                continue;
            if (!hija.name.StartsWith("EliteGlb"))
                continue;
            if (_modeloInstancia != null && hija.gameObject == _modeloInstancia)
                continue;
            Destroy(hija.gameObject);
        }
    }

    System.Collections.IEnumerator CapturarRetratoTrasMostrar(GameObject go)
    {
        // Waits two frames, then captures a 128 px top view if the model is still current,
        // releasing the previous sprite first.
        yield return null;
        yield return null;
        if (this == null || go == null || go != _modeloInstancia)
            yield break;
        GlbRetrato.Liberar(_spriteRetratoGlb);
        _spriteRetratoGlb = GlbRetrato.Capturar(go, 128, GlbRetrato.Vista.Superior);
        _capturaRetrato = null;
    }

    /// <summary>
    /// Null until a capture completes, and again after LimpiarModelo releases it.
    /// </summary>
    public Sprite SpriteRetratoGlb() => _spriteRetratoGlb;

    void AsegurarColliderSeleccion()
    {
        // Keeps a trigger BoxCollider2D sized to the model. It takes the largest renderer width or
        // height divided by the size factor, never below 2, adds 10% and clamps the result to
        // [1.6, 4.2].
        var col = GetComponent<BoxCollider2D>();
        if (col == null)
            col = gameObject.AddComponent<BoxCollider2D>();
        col.isTrigger = true;
        float ancho = 2f;
        float factor = Mathf.Max(0.01f, FactorTamano());
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r is SpriteRenderer || !r.enabled)
                continue;
            // Sprite renderers and disabled renderers are skipped. Example: a 6-unit mesh with
            // factor 2 gives 3, then 3.3; with no mesh the size is 2.2.
            ancho = Mathf.Max(ancho, r.bounds.size.x / factor, r.bounds.size.y / factor);
        }
        col.offset = Vector2.zero;
        ancho = Mathf.Clamp(ancho * 1.10f, 1.6f, 4.2f);
        col.size = new Vector2(ancho, ancho);
        // When NPCVisibilidad is present, the collider's enabled state is left to its
        // ForzarVerificar; otherwise the collider is switched on here.
        var npcVis = GetComponent<NPCVisibilidad>();
        if (npcVis != null)
            npcVis.ForzarVerificar();
        else
            col.enabled = true;
    }

    void MostrarSpritesCasco(bool visible)
    {
        // Shows or hides the main sprite and every child SpriteRenderer except those with UI-like
        // names. Hiding also clears flipX on the main sprite.
        if (spriteRenderer != null)
        {
            spriteRenderer.enabled = visible;
            if (!visible)
                spriteRenderer.flipX = false;
        }
        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null || EsSpriteUi(sr))
                continue;
            sr.enabled = visible;
        }
    }

    static bool EsSpriteUi(SpriteRenderer sr)
    {
        // Walks from the sprite up to the scene root. If the sprite or any ancestor has a name
        // containing one of these words, it counts as UI, and MostrarSpritesCasco leaves it alone.
        for (Transform t = sr.transform; t != null; t = t.parent)
        {
            string n = t.name;
            if (n.Contains("Canvas") || n.Contains("Barra") || n.Contains("Marco")
                || n.Contains("Circle") || n.Contains("Insignia") || n.Contains("Texto"))
                return true;
        }
        return false;
    }

    public void AplicarRotacionVisual(float nuevoAngulo, bool instantaneo)
    {
        // Sets the target heading. The first call, or a call with instantaneo, snaps and paints at
        // once; later calls only move the target, and Update turns toward it.
        float a = NormalizarAngulo(nuevoAngulo);
        _anguloObjetivo = a;

        if (!_anguloIniciado || instantaneo)
        {
            _anguloActual = a;
            _anguloIniciado = true;
            PintarRotacion(_anguloActual);
        }
    }

    void Update()
    {
        if (!_anguloIniciado || this == null)
            return;

        // Takes the shortest signed difference and stops once it is within 0.05°.
        float resto = Mathf.DeltaAngle(_anguloActual, _anguloObjetivo);
        if (Mathf.Abs(resto) < 0.05f)
            return;

        float vel = Mathf.Max(60f, velocidadGiroGradosPorSeg);
        if (Mathf.Abs(resto) > 45f) vel *= 2.2f;
        // Example: speed 480, 90° remaining and deltaTime 0.016 raise the speed to 1056 and give a
        // step of about 16.9°. The clamp prevents overshooting the target.
        float paso = vel * Time.deltaTime;

        _anguloActual = NormalizarAngulo(_anguloActual + Mathf.Clamp(resto, -paso, paso));
        PintarRotacion(_anguloActual);
    }

    /// <summary>
    /// Wraps the angle into [-180, 180] by whole turns. Example: 270 gives -90 and -190 gives 170.
    /// </summary>
    static float NormalizarAngulo(float a)
    {
        while (a > 180f) a -= 360f;
        while (a < -180f) a += 360f;
        return a;
    }

    void PintarRotacion(float a)
    {
        if (this == null)
            return;
        a = NormalizarAngulo(a);

        // With a 3D model, the whole Visual turns by the heading plus both offsets (and the dragon
        // yaw for marker -62), while the model keeps its wrapper rotation.
        if (_usandoModelo3D && _modeloInstancia != null)
        {
            float offsetRig = offsetYawModelo
                + (_npcIdCargado == -62 ? _yawDragonExtra : 0f);
            float z = a + offsetRotacionVisualGrados + offsetRig;
            if (visual != null)
                visual.localRotation = Quaternion.Euler(0f, 0f, z);
            _modeloInstancia.transform.localRotation = _rotWrapper;
            return;
        }

        // Without a model, headings beyond ±90° mirror the sprite instead of turning it upside
        // down. Example: 120 becomes -60 with flipX, and -150 becomes 30 with flipX.
        bool flip = a > 90f || a < -90f;
        float angFin = flip ? (a > 0f ? a - 180f : a + 180f) : a;
        angFin += offsetRotacionVisualGrados;
        if (visual != null)
            visual.localRotation = Quaternion.Euler(0f, 0f, angFin);
        if (spriteRenderer != null)
            spriteRenderer.flipX = flip;
    }

    void LimpiarModelo()
    {
        // Stops any pending portrait capture, releases the portrait, destroys the model and clears
        // the 3D and no-GLB flags. _npcIdCargado and the request counter are left to the callers.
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
        _sinGlbConfirmado = false;
    }

    public void OcultarModeloHundido()
    {
        // Deactivates the model without destroying it and hides the sprites.
        // SetModeloGlbActivo(true) later reactivates it, because it checks activeSelf.
        if (_modeloInstancia != null)
            _modeloInstancia.SetActive(false);
        MostrarSpritesCasco(false);
    }

    void OnDestroy()
    {
        // Bumping the counter makes any in-flight load stale before the model is destroyed.
        _pedidoModelo++;
        _glbCargando = false;
        LimpiarModelo();
    }
}
