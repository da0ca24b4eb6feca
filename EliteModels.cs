/*
 * Loads binary glTF (GLB) models for ships, NPCs and plain URLs, turns them into GameObjects and
 * hands them to callers through callbacks. Ship ids are resolved to a source: the device cache, a
 * bundled file, or a URL from the server list that CargarLista fetches. Each id is then downloaded
 * and parsed once into a GltfImport, which builds an inactive template under a hidden holder, and
 * later requests clone that template. NPC and URL models take a parallel string-keyed path that
 * instantiates straight from the cached import. Requests for the same key are merged into waiting
 * lists, ConSlotCarga runs at most four downloads at once, and instantiations from one import run
 * one after another through a per-import queue, all on coroutines of the one surviving instance
 * and with no locking.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Logging;
using GLTFast.Materials;
using GLTFast.Loading;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Networking;

public class EliteModels : MonoBehaviour
{
    /// <summary>
    /// Set by Awake to the first instance that wakes. Later instances destroy themselves, and
    /// OnDestroy clears this only while it still points at the instance being destroyed.
    /// </summary>
    public static EliteModels Instance { get; private set; }

    /// <summary>
    /// Seconds allowed for the element-list request and for remote GLB downloads. DescargarBytesUrl
    /// gives local file: or jar: URLs no timeout at all.
    /// </summary>
    const int TimeoutSeg = 12;
    /// <summary>
    /// Limit on download and parse coroutines running inside ConSlotCarga at the same time. A fifth
    /// one polls each frame until one of the four finishes and frees a slot.
    /// </summary>
    const int MaxCargasConcurrentes = 4;
    /// <summary>
    /// Server size that maps to a factor of exactly 1 in FactorDesdeTamano, so a tamano of 8 leaves
    /// the model at its normal scale.
    /// </summary>
    public const float TamanoNormal = 8f;

    /// <summary>
    /// Absolute model URL per ship id, filled by RegistrarUrl. ResolverUrl uses it last, after the
    /// two on-device sources, so a registered URL is only downloaded when no local copy exists.
    /// </summary>
    readonly Dictionary<int, string> _urls = new Dictionary<int, string>();
    /// <summary>
    /// Parsed import per ship id. Whenever an entry is replaced by a different import or
    /// invalidated, the old import is disposed first.
    /// </summary>
    readonly Dictionary<int, GltfImport> _imports = new Dictionary<int, GltfImport>();
    /// <summary>
    /// Source string that the import in _imports came from. PedirImport reuses the cached import
    /// only when this string equals the URL it resolves now; otherwise it goes through a new
    /// Descargar.
    /// </summary>
    readonly Dictionary<int, string> _urlImportada = new Dictionary<int, string>();
    /// <summary>
    /// Callbacks waiting for a ship import, keyed by id. Descargar or FlushPendientes removes the
    /// list and calls each entry, passing null when nothing could be loaded.
    /// </summary>
    readonly Dictionary<int, List<System.Action<GltfImport>>> _esperando
        = new Dictionary<int, List<System.Action<GltfImport>>>();
    /// <summary>
    /// Ids that already have a Descargar coroutine running, so a second request for the same id
    /// only joins _esperando instead of downloading twice.
    /// </summary>
    readonly HashSet<int> _descargando = new HashSet<int>();

    /// <summary>
    /// String-keyed counterparts of the three ship dictionaries, for NPC files and plain URLs. The
    /// key is either the trimmed URL itself or "npcfile:" followed by the disk path with forward
    /// slashes.
    /// </summary>
    readonly Dictionary<string, GltfImport> _importsUrl = new Dictionary<string, GltfImport>();
    readonly Dictionary<string, List<System.Action<GltfImport>>> _esperandoUrl
        = new Dictionary<string, List<System.Action<GltfImport>>>();
    readonly HashSet<string> _descargandoUrl = new HashSet<string>();

    /// <summary>
    /// Pending instantiation requests per import, taken first in, first out by
    /// ProcesarColaInstancia.
    /// </summary>
    readonly Dictionary<GltfImport, Queue<PendienteInstancia>> _colaInstancia
        = new Dictionary<GltfImport, Queue<PendienteInstancia>>();
    /// <summary>
    /// Imports that currently have a ProcesarColaInstancia coroutine; membership keeps it to one
    /// processor per import.
    /// </summary>
    readonly HashSet<GltfImport> _procesandoInstancia = new HashSet<GltfImport>();
    readonly Queue<System.Action> _colaCarga = new Queue<System.Action>();
    /// <summary>
    /// Coroutines currently holding a slot in ConSlotCarga; the decrement is clamped so the count
    /// never goes below zero.
    /// </summary>
    int _cargasEnVuelo;

    /// <summary>
    /// Lazily created DontDestroyOnLoad object that parents every ship template built by
    /// CoCalentarPlantillaShip.
    /// </summary>
    Transform _holderPlantillas;
    /// <summary>
    /// Ship templates keyed by "ship:&lt;id&gt;" from ClavePlantillaShip. A usable entry is
    /// inactive, lives under the holder, has geometry and is only ever cloned by
    /// TryClonarPlantilla.
    /// </summary>
    readonly Dictionary<string, GameObject> _plantillasPorClave = new Dictionary<string, GameObject>();
    /// <summary>
    /// Keys whose template CoCalentarPlantillaShip is building right now. Other warm-ups of the
    /// same key wait on this flag instead of starting a second import.
    /// </summary>
    readonly HashSet<string> _plantillasConstruyendo = new HashSet<string>();
    /// <summary>
    /// Static, so sizes registered from the server survive the destruction of the instance and can
    /// be read through FactorTamano even when no instance exists.
    /// </summary>
    static readonly Dictionary<int, float> _tamanos = new Dictionary<int, float>();
    /// <summary>
    /// _listaPedida stops PrecargarDesdeServidor from fetching twice. _listaLista turns true when
    /// CargarLista ends, whether the request succeeded or not.
    /// </summary>
    bool _listaPedida;
    bool _listaLista;

    /// <summary>
    /// Count of GLB parses in progress, plus the skin-weight quality setting that is restored when
    /// that count returns to zero.
    /// </summary>
    static int _parseGlbSkinRef;
    static SkinWeights _parseGlbSkinAntes;

    /// <summary>
    /// Returns the live instance or creates a persistent object for one. AddComponent runs Awake
    /// straight away, so Instance is already set when this returns.
    /// </summary>
    public static EliteModels Asegurar()
    {
        if (Instance != null) return Instance;
        var go = new GameObject("EliteModels");
        DontDestroyOnLoad(go);
        return go.AddComponent<EliteModels>();
    }

    void Awake()
    {
        // A duplicate destroys its whole GameObject, not just the component, so any other
        // components on that object go with it.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Disposes both import caches. Template objects are only dropped from the dictionary here and
    /// are not destroyed.
    /// </summary>
    void OnDestroy()
    {
        foreach (var kv in _imports)
        {
            kv.Value?.Dispose();
        }
        _imports.Clear();
        foreach (var kv in _importsUrl)
        {
            kv.Value?.Dispose();
        }
        _importsUrl.Clear();
        _plantillasPorClave.Clear();
        _plantillasConstruyendo.Clear();
        _holderPlantillas = null;
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Raised at most once per RegistrarDesdeLista call, and only when at least one id got a new or
    /// different size.
    /// </summary>
    public static event System.Action TamanosCambiados;

    /// <summary>
    /// Scale factor for a ship id. Ids without a registered size scale by 1.
    /// </summary>
    public static float FactorTamano(int id)
    {
        if (!_tamanos.TryGetValue(id, out float t)) return 1f;
        return FactorDesdeTamano(t);
    }

    /// <summary>
    /// Clamps the size to the range 1..40 and divides by 8: 16 gives 2, 0.5 gives 1/8 and 100 gives
    /// 5. Zero, negative values and NaN all fail the positive test and give 1.
    /// </summary>
    public static float FactorDesdeTamano(float tamano)
    {
        if (!(tamano > 0f)) return 1f;
        return Mathf.Clamp(tamano, 1f, 40f) / TamanoNormal;
    }

    /// <summary>Invalida la plantilla del barco; opcionalmente obliga reimport.</summary>
    /// <param name="forzarRecargaImport">True: descarta el import en RAM y el GLB cacheado en disco.</param>
    public void InvalidarPlantillaShip(int id, bool forzarRecargaImport = false)
    {
        // Removes the ship's template. When forzarRecargaImport is true, it also disposes the
        // parsed import and deletes the RecursoDiskCache file, so the next request has to resolve
        // its source again. Ids below 1 are ignored.
        if (id < 1) return;
        string kPlantilla = ClavePlantillaShip(id);
        if (_plantillasPorClave.TryGetValue(kPlantilla, out GameObject viejaPlantilla))
        {
            _plantillasPorClave.Remove(kPlantilla);
            _plantillasConstruyendo.Remove(kPlantilla);
            if (viejaPlantilla != null)
            {
                var holder = _holderPlantillas;
                // A template found under a parent other than the holder is only forgotten, not
                // destroyed, so an object now used outside the holder is left intact.
                if (holder != null && viejaPlantilla.transform.parent != null && viejaPlantilla.transform.parent != holder
                    && viejaPlantilla.transform.parent != holder.parent)
                {
                    Debug.LogWarning("[EliteModels] InvalidarPlantillaShip ship:" + id
                        + " plantilla no esta bajo holder (no destruir barco); se quita del diccionario.");
                }
                else
                {
                    // Deactivated first because Destroy only takes effect at the end of the frame,
                    // and the template must not render until then.
                    viejaPlantilla.SetActive(false);
                    Destroy(viejaPlantilla);
                }
            }
        }
        else
            _plantillasConstruyendo.Remove(kPlantilla);
        // Without the flag the import stays cached, so the next warm-up rebuilds the template from
        // memory without downloading.
        if (!forzarRecargaImport) return;
        if (_imports.TryGetValue(id, out var old) && old != null)
        {
            _imports.Remove(id);
            _urlImportada.Remove(id);
            // Errors from Dispose are swallowed so the disk cleanup below still runs.
            try
            {
                old.Dispose();
            }
            catch
            {
            }
        }
        else
        {
            _imports.Remove(id);
            _urlImportada.Remove(id);
        }
        // Any file error is ignored; a missing file is already the state this aims for.
        try
        {
            string path = RecursoDiskCache.Ruta(RecursoDiskCache.ClaveShip(id));
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>Libera plantillas cuyo import terminó sin retorno (excepción / corrupción) dejando el flag pegado.</summary>
    public void LiberarFlagsConstruccionHuérfanos()
    {
        // Clears every building flag, including those of warm-ups still running, then collects and
        // destroys templates that are gone or have no mesh. Keys are gathered first because the
        // dictionary cannot change while it is being enumerated.
        _plantillasConstruyendo.Clear();
        if (_plantillasPorClave.Count == 0) return;
        var claves = new List<string>();
        foreach (var kv in _plantillasPorClave)
        {
            if (kv.Value == null || !TieneGeometria(kv.Value))
                claves.Add(kv.Key);
        }
        for (int i = 0; i < claves.Count; i++)
        {
            string k = claves[i];
            if (_plantillasPorClave.TryGetValue(k, out var p) && p != null)
                Destroy(p);
            _plantillasPorClave.Remove(k);
        }
    }

    /// <summary>True si hay GLB en disco/URL. No exige que ya esté descargado en RAM (desperdicio de memoria).</summary>
    public bool TieneModelo(int id)
    {
        // True when any of the three sources ResolverUrl would use exists. Nothing is loaded, so a
        // true result does not mean the model will parse.
        if (id < 1) return false;
        if (RecursoDiskCache.Existe(RecursoDiskCache.ClaveShip(id))) return true;
        if (ShipLocalAssets.ExisteGlb(id)) return true;
        return _urls.TryGetValue(id, out string u) && !string.IsNullOrEmpty(u);
    }

    public void RegistrarUrl(int id, string urlRelativaOAbsoluta)
    {
        // Ignores ids below 1 and blank paths. A later call for the same id overwrites the earlier
        // URL.
        if (id < 1 || string.IsNullOrWhiteSpace(urlRelativaOAbsoluta)) return;
        _urls[id] = UrlAbsoluta(urlRelativaOAbsoluta);
    }

    public void RegistrarDesdeLista(List<Elite> elites)
    {
        if (elites == null) return;
        bool huboTamanoNuevo = false;
        for (int i = 0; i < elites.Count; i++)
        {
            var e = elites[i];
            if (e == null) continue;
            RegistrarUrl(e.id, e.modelo_url);
            // An id counts as changed only when it has no size yet or its new size is not
            // approximately equal to the stored one.
            if (!_tamanos.TryGetValue(e.id, out float antes) || !Mathf.Approximately(antes, e.tamano))
            {
                _tamanos[e.id] = e.tamano;
                huboTamanoNuevo = true;
            }
        }
        if (huboTamanoNuevo && TamanosCambiados != null) TamanosCambiados();
    }

    /// <summary>Pide la lista de élites al servidor una sola vez.</summary>
    public void PrecargarDesdeServidor()
    {
        // Later calls do nothing once a request has started; only RecargarLista starts another
        // fetch.
        if (_listaPedida) return;
        _listaPedida = true;
        StartCoroutine(CargarLista());
    }

    public void RecargarLista()
    {
        // Disposes ship imports and forgets their URLs before fetching again. Templates and
        // URL-keyed imports are kept.
        foreach (var kv in _imports)
        {
            kv.Value?.Dispose();
        }
        _imports.Clear();
        _urlImportada.Clear();
        _urls.Clear();
        _listaPedida = true;
        _listaLista = false;
        StartCoroutine(CargarLista());
    }

    IEnumerator CargarLista()
    {
        using (var www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_elites.php")))
        {
            PirateRealmsApi.Preparar(www);
            // Same 12-second limit as remote GLB downloads.
            www.timeout = TimeoutSeg;
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                List<Elite> lista = null;
                try
                {
                    // A parse failure is logged and leaves lista null, so no URLs or sizes are
                    // registered from this response.
                    lista = JsonUtilityWrapper.FromJson<Elite>(www.downloadHandler.text);
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning("[EliteModels] JSON: " + ex.Message);
                }
                if (lista != null) RegistrarDesdeLista(lista);
            }
            else
            {
                Debug.LogWarning("[EliteModels] obtener_elites: " + www.error);
            }
            // Set even after a failed request or bad JSON, so FlushPendientes can answer waiters
            // with null rather than leave them queued indefinitely.
            _listaLista = true;
            FlushPendientes();
        }
    }

    /// <summary>
    /// Clones an existing template at once; otherwise a coroutine warms the template and then
    /// clones it. The callback receives the clone while it is still inactive, and the clone is
    /// activated right after. Ids below 1 get null immediately.
    /// </summary>
    public void PedirInstancia(int id, Transform parent, System.Action<GameObject> cb)
    {
        if (id < 1)
        {
            if (cb != null) cb(null);
            return;
        }
        string clave = ClavePlantillaShip(id);
        if (TryClonarPlantilla(clave, parent, out GameObject clon))
        {
            if (cb != null) cb(clon);
            if (clon != null) clon.SetActive(true);
            return;
        }
        StartCoroutine(CoPedirInstanciaSoloClon(id, parent, cb));
    }

    static string ClavePlantillaShip(int id)
    {
        return "ship:" + id;
    }

    Transform AsegurarHolderPlantillas()
    {
        // Created once and reused; it is kept active while templates under it stay inactive
        // themselves.
        if (_holderPlantillas != null) return _holderPlantillas;
        var holder = new GameObject("EliteModels_Plantillas");
        DontDestroyOnLoad(holder);
        holder.SetActive(true);
        _holderPlantillas = holder.transform;
        return _holderPlantillas;
    }

    /// <summary>
    /// Needs a parent and a stored template. The clone keeps the template's local rotation and
    /// scale, with its position reset to zero. A template or clone without geometry is destroyed
    /// and, for ship keys, the ship is invalidated with a forced reimport so the next warm-up
    /// rebuilds from scratch. Returns false in all of those cases.
    /// </summary>
    bool TryClonarPlantilla(string clave, Transform parent, out GameObject clon)
    {
        clon = null;
        if (string.IsNullOrEmpty(clave) || parent == null) return false;
        if (!_plantillasPorClave.TryGetValue(clave, out GameObject plantilla) || plantilla == null) return false;
        if (!TieneGeometria(plantilla))
        {
            int shipId = ParseIdShipClave(clave);
            _plantillasPorClave.Remove(clave);
            Destroy(plantilla);
            if (shipId > 0) InvalidarPlantillaShip(shipId, true);
            return false;
        }
        // worldPositionStays false places the clone using the template's local transform relative
        // to the new parent.
        clon = Instantiate(plantilla, parent, false);
        clon.name = "EliteGlb";
        // The clone starts inactive; callers activate it only after their callback has run.
        clon.SetActive(false);
        clon.transform.localPosition = Vector3.zero;
        if (!TieneGeometria(clon))
        {
            Destroy(clon);
            clon = null;
            int shipId = ParseIdShipClave(clave);
            if (shipId > 0) InvalidarPlantillaShip(shipId, true);
            else
            {
                _plantillasPorClave.Remove(clave);
                if (plantilla != null) Destroy(plantilla);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// "ship:12" gives 12. A key without the prefix, or with a tail that is not a number, gives 0,
    /// which callers treat as no ship.
    /// </summary>
    static int ParseIdShipClave(string clave)
    {
        if (string.IsNullOrEmpty(clave) || !clave.StartsWith("ship:")) return 0;
        return int.TryParse(clave.Substring(5), out int id) ? id : 0;
    }

    /// <summary>
    /// Makes two rounds: first a warm-up with a 90-second budget followed by a clone, then, if that
    /// fails, a 45-second warm-up and one more clone. Each clone is rechecked for geometry one
    /// frame after it is created. The callback gets null when this component or the parent is gone,
    /// or when both rounds fail.
    /// </summary>
    IEnumerator CoPedirInstanciaSoloClon(int id, Transform parent, System.Action<GameObject> cb)
    {
        string clave = ClavePlantillaShip(id);
        yield return CoCalentarPlantillaShip(id, 90f);
        // Unity's overloaded null test is also true for destroyed objects, so this catches a
        // parent destroyed during the wait.
        if (this == null || parent == null)
        {
            cb?.Invoke(null);
            yield break;
        }
        if (TryClonarPlantilla(clave, parent, out GameObject clon))
        {
            // Lets one frame pass before the clone's geometry is checked again.
            yield return null;
            if (clon != null && !TieneGeometria(clon))
            {
                Destroy(clon);
                clon = null;
                InvalidarPlantillaShip(id, true);
            }
            else
            {
                cb?.Invoke(clon);
                if (clon != null) clon.SetActive(true);
                yield break;
            }
        }
        yield return CoCalentarPlantillaShip(id, 45f);
        if (this == null || parent == null)
        {
            cb?.Invoke(null);
            yield break;
        }
        if (TryClonarPlantilla(clave, parent, out clon))
        {
            yield return null;
            if (clon != null && !TieneGeometria(clon))
            {
                Destroy(clon);
                InvalidarPlantillaShip(id, true);
                Debug.LogWarning("[EliteModels] Sin plantilla usable ship:" + id + " - clon sin geometria tras reintento.");
                cb?.Invoke(null);
                yield break;
            }
            cb?.Invoke(clon);
            if (clon != null) clon.SetActive(true);
            yield break;
        }
        Debug.LogWarning("[EliteModels] Sin plantilla usable ship:" + id + " - no se instancia sobre el jugador (evita robar/blank GLB entre clientes Android).");
        cb?.Invoke(null);
    }

    /// <summary>
    /// Makes sure a usable template exists for the ship, trying a bundled prefab first and the GLB
    /// import second. It returns no value; callers look in _plantillasPorClave once it ends. With
    /// no template afterwards the attempt has failed or timed out.
    /// </summary>
    public IEnumerator CoCalentarPlantillaShip(int id, float timeoutSeg = 60f)
    {
        if (id < 1)
        {
            yield break;
        }
        string clave = ClavePlantillaShip(id);
        if (_plantillasPorClave.TryGetValue(clave, out GameObject existente)
            && existente != null && TieneGeometria(existente))
        {
            yield break;
        }
        // A template that has lost its meshes is discarded before a new one is built.
        if (existente != null && !TieneGeometria(existente))
        {
            _plantillasPorClave.Remove(clave);
            Destroy(existente);
        }
        // A prefab bundled with the app wins over any GLB. It is built through CrearDesdePrefab
        // and stored without creating an import.
        GameObject horneado = ModelosEmpaquetados.CargarPrefab(ModelosEmpaquetados.Ruta("Ships", id + ".glb"));
        if (horneado != null)
        {
            var plantillaH = CrearDesdePrefab(horneado, AsegurarHolderPlantillas());
            if (plantillaH != null && TieneGeometria(plantillaH))
            {
                plantillaH.name = "Plantilla_" + clave.Replace(':', '_');
                _plantillasPorClave[clave] = plantillaH;
                yield break;
            }
            if (plantillaH != null) Destroy(plantillaH);
            Debug.LogWarning("[EliteModels] Prefab horneado ship:" + id + " sin geometria; se usa el GLB.");
        }
        // to is at least 5 s, and the wait for another builder is at least 120 s. For example,
        // timeoutSeg 90 gives to = 90 and a 120 s wait, while timeoutSeg 2 gives to = 5.
        float to = Mathf.Max(5f, timeoutSeg);
        float tEspera = 0f;
        float esperaMax = Mathf.Max(to, 120f);
        // Another coroutine is building this key. This polls each frame and stops early as soon as
        // that builder's template appears.
        while (_plantillasConstruyendo.Contains(clave) && tEspera < esperaMax)
        {
            tEspera += Time.unscaledDeltaTime;
            yield return null;
            if (_plantillasPorClave.TryGetValue(clave, out var horneadaTemprano) && horneadaTemprano != null && TieneGeometria(horneadaTemprano))
                yield break;
        }
        if (_plantillasPorClave.TryGetValue(clave, out existente) && existente != null && TieneGeometria(existente))
            yield break;
        // The builder is still flagged after the first wait. This allows 60 more seconds, then
        // treats the flag as stale, removes it and takes over.
        if (_plantillasConstruyendo.Contains(clave))
        {
            float extra = 0f;
            while (_plantillasConstruyendo.Contains(clave) && extra < 60f)
            {
                extra += Time.unscaledDeltaTime;
                yield return null;
                if (_plantillasPorClave.TryGetValue(clave, out var listaExtra) && listaExtra != null && TieneGeometria(listaExtra))
                    yield break;
            }
            if (_plantillasPorClave.TryGetValue(clave, out var horneadaFinal) && horneadaFinal != null && TieneGeometria(horneadaFinal))
                yield break;
            if (_plantillasConstruyendo.Contains(clave)) _plantillasConstruyendo.Remove(clave);
        }
        // The flag is removed in the finally block whenever this block exits, including the early
        // yield break paths.
        _plantillasConstruyendo.Add(clave);
        try
        {
            bool importListo = false;
            GltfImport imp = null;
            // PedirImport may call back at once when the import is cached, in which case the
            // locals are already set before the loop starts.
            PedirImport(id, i =>
            {
                imp = i;
                importListo = true;
            });
            float extra = 0f;
            // Stops waiting after to seconds. A callback that arrives later only writes to these
            // locals.
            while (!importListo && extra < to)
            {
                extra += Time.unscaledDeltaTime;
                yield return null;
            }
            if (imp == null)
            {
                yield break;
            }
            // Another path may have stored a template while the import was loading.
            if (_plantillasPorClave.TryGetValue(clave, out existente)
                && existente != null && TieneGeometria(existente))
            {
                yield break;
            }
            var holder = AsegurarHolderPlantillas();
            GameObject creado = null;
            bool instListo = false;
            // Goes through the per-import queue, so instantiations from the same import, including
            // clients' direct ones, run one after another.
            EncolarInstancia(imp, holder, go =>
            {
                creado = go;
                instListo = true;
            });
            extra = 0f;
            while (!instListo && extra < to)
            {
                extra += Time.unscaledDeltaTime;
                yield return null;
            }
            if (creado == null)
            {
                yield break;
            }
            // Waits a frame after instantiation before counting meshes, and checks again whether
            // the object was destroyed meanwhile.
            yield return null;
            if (creado == null)
            {
                yield break;
            }
            if (!TieneGeometria(creado))
            {
                // An empty result is not cached. The import and the device-cache file are dropped
                // so that the next attempt parses fresh data instead of the same bytes.
                Debug.LogWarning("[EliteModels] Plantilla ship:" + id + " sin geometria - NO se cachea; se forzara recarga.");
                Destroy(creado);
                if (_imports.TryGetValue(id, out var viejo) && viejo != null)
                {
                    _imports.Remove(id);
                    _urlImportada.Remove(id);
                    try { viejo.Dispose(); } catch { }
                }
                try
                {
                    string ipath = RecursoDiskCache.Ruta(RecursoDiskCache.ClaveShip(id));
                    if (File.Exists(ipath)) File.Delete(ipath);
                }
                catch { }
                yield break;
            }
            // Templates stay inactive at the holder's origin with identity rotation and are only
            // cloned.
            creado.SetActive(false);
            creado.name = "Plantilla_" + clave.Replace(':', '_');
            creado.transform.SetParent(holder, false);
            creado.transform.localPosition = Vector3.zero;
            creado.transform.localRotation = Quaternion.identity;
            _plantillasPorClave[clave] = creado;
        }
        finally
        {
            _plantillasConstruyendo.Remove(clave);
        }
    }

    /// <summary>Precarga el import de un barco de flota por id (cola + cache).</summary>
    public void PrecargarImport(int id)
    {
        // Parses a ship GLB into the cache without building a template. It is skipped when a
        // bundled prefab exists, because warm-up would use that prefab instead.
        if (id < 1) return;
        if (ModelosEmpaquetados.CargarPrefab(ModelosEmpaquetados.Ruta("Ships", id + ".glb")) != null) return;
        PedirImport(id, _ => { });
    }

    /// <summary>Calentar import de un archivo npc/ local o URL; llama onDone al terminar (o falla).</summary>
    public void PrecargarArchivoLocal(string claveCache, string pathDisco, string urlFallback, System.Action onDone)
    {
        // onDone is called on every path: at once when the key is empty, a bundled prefab exists
        // or the import is already parsed; otherwise when DescargarArchivoOUrl finishes, whether
        // or not the import succeeded.
        if (string.IsNullOrEmpty(claveCache))
        {
            onDone?.Invoke();
            return;
        }
        if (ModelosEmpaquetados.CargarPrefab(ModelosEmpaquetados.RutaDesdePathStreaming(pathDisco)) != null)
        {
            onDone?.Invoke();
            return;
        }
        if (_importsUrl.TryGetValue(claveCache, out GltfImport importListo) && importListo != null)
        {
            onDone?.Invoke();
            return;
        }
        if (!_esperandoUrl.TryGetValue(claveCache, out List<System.Action<GltfImport>> cola))
        {
            cola = new List<System.Action<GltfImport>>();
            _esperandoUrl[claveCache] = cola;
        }
        // This waiter ignores the import and only signals completion.
        cola.Add(_ => onDone?.Invoke());
        // A download already running for the same key will also call this waiter.
        if (_descargandoUrl.Contains(claveCache)) return;
        _descargandoUrl.Add(claveCache);
        StartCoroutine(ConSlotCarga(DescargarArchivoOUrl(claveCache, pathDisco, urlFallback)));
    }

    /// <summary>
    /// Counters for the loading screen: items finished and items planned.
    /// </summary>
    struct ProgresoCarga { public int hecho; public int total; }

    static void ReportarProgresoGlb(string msg, ref ProgresoCarga h)
    {
        // Maps progress into the 50–70 % band: with 3 of 12 items done, 50 + 20 × 0.25 gives 55.
        // Max(1, total) keeps a zero total from dividing by zero.
        float p = 50f + 20f * ((float)h.hecho / Mathf.Max(1, h.total));
        CargaMundoUI.Progreso(p, msg);
    }

    /// <summary>Modelos del servidor: GLB en disco y en plantilla Unity.</summary>
    public IEnumerator CoPrecargarBarcosYNpcsCortina()
    {
        // A dedicated server skips model loading entirely.
        if (DedicatedServerBootstrap.EsServidorDedicado)
            yield break;

        PrecargarDesdeServidor();
        float esperaFlota = 0f;
        // Waits up to 8 seconds for the ship list so that registered URLs are known, then carries
        // on with whatever has arrived.
        while (!_listaLista && esperaFlota < 8f)
        {
            esperaFlota += Time.unscaledDeltaTime;
            yield return null;
        }

        var barcos = ShipLocalAssets.ListarIdsGlb();
        var npcIds = NpcLocalAssets.ListarIdsGlb();
        var npcTipos = NpcLocalAssets.ListarTiposGlb();
        bool incluirJack = CapitanJackLocalAssets.ExisteGlb();
        bool incluirDragon = DragonLocalAssets.ExisteGlb();
        int actualId = 0;
        try
        {
            // A failure to read the saved design is ignored and leaves the loading order
            // unchanged.
            if (GuardadoTemporal.diseño > 0) actualId = GuardadoTemporal.diseño;
        }
        catch
        {
        }

        // The player's own ship is moved to the front of the list and later gets 90 seconds
        // instead of 60.
        if (actualId > 0)
        {
            barcos.Remove(actualId);
            barcos.Insert(0, actualId);
        }

        // One unit per ship, per NPC id and per NPC type, plus one each for the captain and the
        // dragon when their files exist. With nothing to load, no progress is reported.
        var h = new ProgresoCarga { total = barcos.Count + npcIds.Count + npcTipos.Count + (incluirJack ? 1 : 0) + (incluirDragon ? 1 : 0) };
        if (h.total < 1)
            yield break;

        h.hecho = 0;
        int enCache = 0;

        ReportarProgresoGlb(enCache > 0 ? "Calentando barcos (cache)..." : "Calentando barcos...", ref h);
        for (int i = 0; i < barcos.Count; i++)
        {
            int id = barcos[i];
            float to = actualId > 0 && id == actualId ? 90f : 60f;
            // Sampled before the warm-up, so it counts models that were already cached on the
            // device.
            bool esCache = RecursoDiskCache.Existe(RecursoDiskCache.ClaveShip(id));
            string lbl = actualId > 0 && id == actualId ? "Tu barco (" + id + ")" : "Barco " + id;
            ReportarProgresoGlb("Calentando " + lbl + "...", ref h);
            // Ships are warmed one at a time; a timeout still advances the counter.
            yield return CoCalentarPlantillaShip(id, to);
            h.hecho++;
            if (esCache) enCache++;
            ReportarProgresoGlb("Modelos 3D (" + h.hecho + "/" + h.total + ") — " + lbl, ref h);
        }

        ReportarProgresoGlb("Calentando flota NPC...", ref h);
        for (int i = 0; i < npcIds.Count; i++)
        {
            int id = npcIds[i];
            string pathDisco = NpcLocalAssets.RutaDisco(id + ".glb");
            string url = NpcLocalAssets.UrlGlb(id);
            // The same npcfile key that PedirInstanciaNpc builds, so a later request reuses the
            // import warmed here.
            string claveCache = "npcfile:" + pathDisco.Replace('\\', '/');

            bool esCache = RecursoDiskCache.Existe(RecursoDiskCache.ClaveNpc(id));
            bool listo = false;
            // Each NPC file gets up to 45 seconds; a timeout still counts as done for progress.
            PrecargarArchivoLocal(claveCache, pathDisco, url, () => listo = true);
            float espera = 0f;
            while (!listo && espera < 45f)
            {
                espera += Time.unscaledDeltaTime;
                yield return null;
            }
            h.hecho++;
            if (esCache) enCache++;
            ReportarProgresoGlb("Modelos NPC (" + h.hecho + "/" + h.total + ")", ref h);
        }

        for (int i = 0; i < npcTipos.Count; i++)
        {
            int tipo = npcTipos[i];
            string pathDisco = NpcLocalAssets.RutaDisco("tipo_" + tipo + ".glb");
            string url = NpcLocalAssets.UrlArchivo("tipo_" + tipo + ".glb");
            string claveCache = "npcfile:" + pathDisco.Replace('\\', '/');

            bool esCache = RecursoDiskCache.Existe(RecursoDiskCache.ClaveNpcTipo(tipo));
            bool listo = false;
            PrecargarArchivoLocal(claveCache, pathDisco, url, () => listo = true);
            float espera = 0f;
            while (!listo && espera < 45f)
            {
                espera += Time.unscaledDeltaTime;
                yield return null;
            }
            h.hecho++;
            if (esCache) enCache++;
            ReportarProgresoGlb("Modelos NPC (" + h.hecho + "/" + h.total + ")", ref h);
        }

        if (incluirJack)
        {
            string pathDisco = CapitanJackLocalAssets.RutaDisco();
            string url = CapitanJackLocalAssets.UrlGlb();
            string claveCache = "npcfile:" + pathDisco.Replace('\\', '/');
            bool listo = false;
            PrecargarArchivoLocal(claveCache, pathDisco, url, () => listo = true);
            float espera = 0f;
            while (!listo && espera < 45f)
            {
                espera += Time.unscaledDeltaTime;
                yield return null;
            }
            h.hecho++;
            ReportarProgresoGlb("Modelos listos (" + h.hecho + "/" + h.total + ")", ref h);
        }

        if (incluirDragon)
        {
            string pathDisco = DragonLocalAssets.RutaDisco();
            string url = DragonLocalAssets.UrlGlb();
            string claveCache = "npcfile:" + pathDisco.Replace('\\', '/');
            bool listo = false;
            PrecargarArchivoLocal(claveCache, pathDisco, url, () => listo = true);
            float esperaDragon = 0f;
            while (!listo && esperaDragon < 45f)
            {
                esperaDragon += Time.unscaledDeltaTime;
                yield return null;
            }
            h.hecho++;
            ReportarProgresoGlb("Modelos listos (" + h.hecho + "/" + h.total + ")", ref h);
        }

        // This extra message appears only when at least one item had a device-cache file before
        // loading started.
        if (enCache > 0)
            CargaMundoUI.Progreso(70f, "GLB listos (cache dispositivo)");
    }

    /// <summary>
    /// Delivers the ship import to cb. It comes immediately if the cached import came from the same
    /// URL; otherwise it comes after the shared download. With no URL yet and the list still
    /// pending, the callback waits for FlushPendientes. With the list loaded and still no URL, it
    /// gets null at once.
    /// </summary>
    void PedirImport(int id, System.Action<GltfImport> cb)
    {
        string url = ResolverUrl(id);
        if (!string.IsNullOrEmpty(url))
        {
            if (_imports.TryGetValue(id, out var listo) && listo != null
                && _urlImportada.TryGetValue(id, out var urlListo)
                && urlListo == url)
            {
                if (cb != null) cb(listo);
                return;
            }
            Encolar(id, cb);
            if (!_descargando.Contains(id))
            {
                _descargando.Add(id);
                StartCoroutine(ConSlotCarga(Descargar(id, url)));
            }
            return;
        }
        if (!_listaLista)
        {
            Encolar(id, cb);
            PrecargarDesdeServidor();
            return;
        }
        if (cb != null) cb(null);
    }

    /// <summary>
    /// Priority is the RecursoDiskCache file, then the bundled ship GLB, then the server URL.
    /// Returns an empty string when none of them exists.
    /// </summary>
    string ResolverUrl(int id)
    {
        string claveCache = RecursoDiskCache.ClaveShip(id);
        if (RecursoDiskCache.Existe(claveCache))
            return RecursoDiskCache.UrlFileLocal(claveCache);
        if (ShipLocalAssets.ExisteGlb(id))
            return ShipLocalAssets.UrlGlb(id);
        if (_urls.TryGetValue(id, out string remota) && !string.IsNullOrEmpty(remota))
            return remota;
        return "";
    }

    /// <summary>
    /// Tries in order: the GlbDiskCache copy, the bundled file (copied into GlbDiskCache on
    /// success), the resolved URL and, for a remote URL that failed, the bundled file's URL. All
    /// waiters for the id are then called with the import or null.
    /// </summary>
    IEnumerator Descargar(int id, string url)
    {
        _descargando.Add(id);
        GltfImport import = null;
        string claveShip = GlbDiskCache.ClaveShip(id);
        if (GlbDiskCache.TryLeer(claveShip, out byte[] cacheBytes))
        {
            yield return ParsearGlbBytes(cacheBytes,
                "file:///" + GlbDiskCache.Ruta(claveShip).Replace('\\', '/'), r => import = r, false);
            if (import != null)
            {
                // A replaced import is disposed unless it is the same object that was just stored.
                if (_imports.TryGetValue(id, out GltfImport viejo) && viejo != null && viejo != import)
                    viejo.Dispose();
                _imports[id] = import;
                _urlImportada[id] = url;
            }
        }

        if (import == null && ShipLocalAssets.ExisteGlb(id))
        {
            string path = ShipLocalAssets.RutaDisco(id + ".glb");
            yield return CargarDesdeArchivoLocal(path, ShipLocalAssets.UrlGlb(id), r => import = r);
            if (import != null)
            {
                try
                {
                    byte[] bytesDisco = File.ReadAllBytes(path);
                    // 12 bytes is the size of a GLB header; data shorter than that is never cached
                    // or parsed.
                    if (bytesDisco != null && bytesDisco.Length >= 12)
                        GlbDiskCache.Guardar(claveShip, bytesDisco);
                }
                catch
                {
                }
                if (_imports.TryGetValue(id, out GltfImport viejo) && viejo != null && viejo != import)
                    viejo.Dispose();
                _imports[id] = import;
                _urlImportada[id] = ShipLocalAssets.UrlGlb(id);
            }
        }

        if (import == null)
            yield return CargarDesdeUrl(id, url, r => import = r);

        // The remote source failed, so this falls back to the bundled copy when one exists.
        if (import == null && !EsUrlLocal(url) && ShipLocalAssets.ExisteGlb(id))
            yield return CargarDesdeUrl(id, ShipLocalAssets.UrlGlb(id), r => import = r);

        // The running flag is cleared before callbacks run, so a callback that asks again starts a
        // fresh download instead of joining a finished one.
        _descargando.Remove(id);
        if (_esperando.TryGetValue(id, out List<System.Action<GltfImport>> cola))
        {
            _esperando.Remove(id);
            for (int i = 0; i < cola.Count; i++)
            {
                cola[i]?.Invoke(import);
            }
        }
    }

    /// <summary>
    /// Checks the id-keyed cache, then the URL-keyed cache, then downloads. A hit in the URL cache
    /// is also copied under the ship key. Downloaded bytes are saved under the ship key when id
    /// &gt; 0, otherwise under the URL key. A successful import replaces the id's entry in
    /// _imports.
    /// </summary>
    IEnumerator CargarDesdeUrl(int id, string url, System.Action<GltfImport> done)
    {
        string claveShip = id > 0 ? GlbDiskCache.ClaveShip(id) : "";
        // Local URLs get no URL cache key and are always read directly.
        string claveNet = !EsUrlLocal(url) ? GlbDiskCache.ClaveUrl(url) : "";
        if (!string.IsNullOrEmpty(claveShip) && GlbDiskCache.TryLeer(claveShip, out byte[] bytesShip))
        {
            yield return ParsearGlbBytes(bytesShip,
                "file:///" + GlbDiskCache.Ruta(claveShip).Replace('\\', '/'), imp =>
                {
                    if (imp != null)
                    {
                        if (_imports.TryGetValue(id, out GltfImport viejo) && viejo != null && viejo != imp)
                            viejo.Dispose();
                        _imports[id] = imp;
                        _urlImportada[id] = "cache:" + claveShip;
                    }
                    done?.Invoke(imp);
                }, false);
            yield break;
        }
        if (!string.IsNullOrEmpty(claveNet) && GlbDiskCache.TryLeer(claveNet, out byte[] bytesNet))
        {
            yield return ParsearGlbBytes(bytesNet,
                "file:///" + GlbDiskCache.Ruta(claveNet).Replace('\\', '/'), imp =>
                {
                    if (imp != null)
                    {
                        if (_imports.TryGetValue(id, out GltfImport viejo) && viejo != null && viejo != imp)
                            viejo.Dispose();
                        _imports[id] = imp;
                        _urlImportada[id] = "cache:" + claveNet;
                        if (!string.IsNullOrEmpty(claveShip))
                            GlbDiskCache.Guardar(claveShip, bytesNet);
                    }
                    done?.Invoke(imp);
                }, false);
            yield break;
        }
        byte[] data = null;
        // Failure or a body under 12 bytes leaves data null and reports null to done.
        yield return DescargarBytesUrl(url, b => data = b);
        if (data == null || data.Length < 12)
        {
            done?.Invoke(null);
            yield break;
        }
        if (!string.IsNullOrEmpty(claveShip))
            GlbDiskCache.Guardar(claveShip, data);
        else if (!string.IsNullOrEmpty(claveNet))
            GlbDiskCache.Guardar(claveNet, data);
        yield return ParsearGlbBytes(data, url, imp =>
        {
            if (imp != null)
            {
                if (_imports.TryGetValue(id, out GltfImport viejo) && viejo != null && viejo != imp)
                    viejo.Dispose();
                _imports[id] = imp;
                _urlImportada[id] = url;
            }
            done?.Invoke(imp);
        }, false);
    }

    /// <summary>
    /// Instantiates a model from a plain URL, trimmed and used as the cache key. A request made
    /// while a download is running joins its waiting list. Each request gets its own instance
    /// through EncolarInstancia, or null if the import failed or its parent was destroyed
    /// meanwhile.
    /// </summary>
    public void PedirInstanciaDesdeUrl(string url, Transform parent, System.Action<GameObject> cb)
    {
        url = (url ?? "").Trim();
        if (string.IsNullOrEmpty(url))
        {
            cb?.Invoke(null);
            return;
        }
        if (_importsUrl.TryGetValue(url, out GltfImport listo) && listo != null)
        {
            EncolarInstancia(listo, parent, cb);
            return;
        }
        if (!_esperandoUrl.TryGetValue(url, out List<System.Action<GltfImport>> cola))
        {
            cola = new List<System.Action<GltfImport>>();
            _esperandoUrl[url] = cola;
        }
        cola.Add(import =>
        {
            if (import == null || parent == null)
            {
                cb?.Invoke(null);
                return;
            }
            EncolarInstancia(import, parent, cb);
        });
        if (!_descargandoUrl.Contains(url))
        {
            _descargandoUrl.Add(url);
            StartCoroutine(ConSlotCarga(DescargarUrl(url)));
        }
    }

    public void PedirInstanciaNpc(int npcId, int tipoNpc, Transform parent, System.Action<GameObject> cb)
    {
        // Returns null when the id is below 1, or when no GLB is known for this id and type.
        if (npcId < 1 || !NpcLocalAssets.TieneGlbPara(npcId, tipoNpc))
        {
            cb?.Invoke(null);
            return;
        }
        string pathDisco = NpcLocalAssets.RutaDiscoGlbResuelto(npcId, tipoNpc);
        string urlFallback = NpcLocalAssets.UrlGlbResuelto(npcId, tipoNpc);
        // Both a disk path and a fallback URL are required, because the key and the download both
        // depend on them.
        if (string.IsNullOrEmpty(pathDisco) || string.IsNullOrEmpty(urlFallback))
        {
            cb?.Invoke(null);
            return;
        }
        string claveCache = "npcfile:" + pathDisco.Replace('\\', '/');
        PedirInstanciaDesdeUrlOArchivo(claveCache, pathDisco, urlFallback, parent, cb);
    }

    public void PedirInstanciaNpc(int npcId, Transform parent, System.Action<GameObject> cb)
    {
        // Same as the typed overload with type 0.
        PedirInstanciaNpc(npcId, 0, parent, cb);
    }

    public void PedirInstanciaDesdeUrlOArchivoPublico(string claveCache, string pathDisco, string urlFallback,
        Transform parent, System.Action<GameObject> cb)
    {
        PedirInstanciaDesdeUrlOArchivo(claveCache, pathDisco, urlFallback, parent, cb);
    }

    static bool GlbExisteEnDisco(string pathDisco)
    {
        return !string.IsNullOrEmpty(pathDisco) && File.Exists(pathDisco);
    }

    /// <summary>
    /// Any non-dragon prefab counts as ready. A dragon prefab counts only if it carries a legacy
    /// clip or an Animator with a controller; otherwise the animated GLB is preferred.
    /// </summary>
    static bool PrefabHorneadoListo(GameObject prefab, string pathDisco)
    {
        if (prefab == null) return false;
        if (!RutaEsDragon(pathDisco) && !RutaEsDragon(prefab.name)) return true;
        var anim = prefab.GetComponentInChildren<Animation>(true);
        if (anim != null && anim.clip != null) return true;
        var animator = prefab.GetComponentInChildren<Animator>(true);
        return animator != null && animator.runtimeAnimatorController != null;
    }

    /// <summary>
    /// Order of sources: a ready bundled prefab; a bundled prefab even without animation when no
    /// GLB file exists on disk; an import already parsed; otherwise this joins or starts the
    /// download for claveCache.
    /// </summary>
    void PedirInstanciaDesdeUrlOArchivo(string claveCache, string pathDisco, string urlFallback, Transform parent, System.Action<GameObject> cb)
    {
        GameObject prefab = ModelosEmpaquetados.CargarPrefab(ModelosEmpaquetados.RutaDesdePathStreaming(pathDisco));
        bool tienePrefabListo = prefab != null && PrefabHorneadoListo(prefab, pathDisco);
        bool tieneGlbEnDisco = GlbExisteEnDisco(pathDisco);
        if (tienePrefabListo || (prefab != null && !tieneGlbEnDisco))
        {
            StartCoroutine(CoInstanciarEmpaquetado(prefab, parent, cb));
            return;
        }
        if (_importsUrl.TryGetValue(claveCache, out GltfImport listo) && listo != null)
        {
            EncolarInstancia(listo, parent, cb);
            return;
        }
        if (!_esperandoUrl.TryGetValue(claveCache, out List<System.Action<GltfImport>> cola))
        {
            cola = new List<System.Action<GltfImport>>();
            _esperandoUrl[claveCache] = cola;
        }
        cola.Add(import =>
        {
            if (import == null || parent == null)
            {
                cb?.Invoke(null);
                return;
            }
            EncolarInstancia(import, parent, cb);
        });
        if (_descargandoUrl.Contains(claveCache)) return;
        _descargandoUrl.Add(claveCache);
        StartCoroutine(ConSlotCarga(DescargarArchivoOUrl(claveCache, pathDisco, urlFallback)));
    }

    /// <summary>
    /// Wraps a copy of the prefab in an inactive root at the parent's origin. It then strips
    /// physics, undoes Sketchfab X rotations, recentres far-off geometry, refreshes the shared
    /// lights and scales the largest extent to 2.2 units. Recentring and scaling measure the meshes
    /// after the rotation fix has changed their transforms. Returns null without a prefab or a
    /// parent.
    /// </summary>
    GameObject CrearDesdePrefab(GameObject prefab, Transform parent)
    {
        if (prefab == null || parent == null) return null;
        var root = new GameObject("EliteGlb");
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;

        var copia = Instantiate(prefab, root.transform, false);
        copia.name = prefab.name;
        QuitarFisicaDelModelo(root);
        NormalizarOrientacionHorneada(root);
        RecentrarPrefabSiDesplazado(root);
        AsegurarLuzLocal(root);
        NormalizarTamano(root, 2.2f);
        return root;
    }

    /// <summary>
    /// Waits one frame before building. The callback sees the root while it is inactive; the root
    /// is then activated and its animations started.
    /// </summary>
    IEnumerator CoInstanciarEmpaquetado(GameObject prefab, Transform parent, System.Action<GameObject> cb)
    {
        yield return null;
        if (this == null || parent == null)
        {
            cb?.Invoke(null);
            yield break;
        }
        GameObject root = CrearDesdePrefab(prefab, parent);
        if (root == null || !TieneGeometria(root))
        {
            if (root != null) Destroy(root);
            Debug.LogWarning("[EliteModels] Prefab horneado sin geometria: " + (prefab != null ? prefab.name : "null"));
            cb?.Invoke(null);
            yield break;
        }
        cb?.Invoke(root);
        if (root != null)
        {
            root.SetActive(true);
            ReproducirAnimacionesGlb(root);
        }
    }

    /// <summary>
    /// Wraps a coroutine so that at most MaxCargasConcurrentes run at once, with waiting ones
    /// polling each frame. The nested yield return runs the wrapped work to completion inside this
    /// coroutine.
    /// </summary>
    IEnumerator ConSlotCarga(IEnumerator trabajo)
    {
        while (_cargasEnVuelo >= MaxCargasConcurrentes)
            yield return null;
        _cargasEnVuelo++;
        try
        {
            yield return trabajo;
        }
        finally
        {
            // The slot is released in finally when the wrapped work ends, even if it throws.
            _cargasEnVuelo = Mathf.Max(0, _cargasEnVuelo - 1);
        }
    }

    IEnumerator DescargarArchivoOUrl(string claveCache, string pathDisco, string urlFallback)
    {
        GltfImport import = null;
        // The cache key comes from the streaming-assets path, or from the URL when the path gives
        // none and the URL is remote. With neither, nothing is read from or written to the cache.
        string relCache = GlbDiskCache.ClaveDesdePathStreaming(pathDisco);
        if (string.IsNullOrEmpty(relCache) && !string.IsNullOrEmpty(urlFallback) && !EsUrlLocal(urlFallback))
            relCache = GlbDiskCache.ClaveUrl(urlFallback);
        // Dragon paths are parsed with legacy animation; everything else is parsed as mesh only.
        bool conAnimNpc = GlbConAnimacion(pathDisco, urlFallback, claveCache);

        if (!string.IsNullOrEmpty(relCache) && GlbDiskCache.TryLeer(relCache, out byte[] cacheBytes))
        {
            yield return ParsearGlbBytes(cacheBytes,
                "file:///" + GlbDiskCache.Ruta(relCache).Replace('\\', '/'), r => import = r, conAnimNpc);
        }

        // The cache missed or failed to parse, so this reads the local file (with its own URL
        // fallback). A success copies the file into the cache for next time.
        if (import == null)
        {
            yield return CargarDesdeArchivoLocal(pathDisco, urlFallback, r => import = r);
            if (import != null && !string.IsNullOrEmpty(relCache) && File.Exists(pathDisco))
            {
                try
                {
                    byte[] bytesDisco = File.ReadAllBytes(pathDisco);
                    if (bytesDisco != null && bytesDisco.Length >= 12)
                        GlbDiskCache.Guardar(relCache, bytesDisco);
                }
                catch
                {
                }
            }
        }

        // Last resort: download the fallback URL, cache the bytes and parse them.
        if (import == null && !string.IsNullOrEmpty(urlFallback))
        {
            byte[] descargados = null;
            yield return DescargarBytesUrl(urlFallback, b => descargados = b);
            if (descargados != null && descargados.Length >= 12)
            {
                if (!string.IsNullOrEmpty(relCache))
                    GlbDiskCache.Guardar(relCache, descargados);
                yield return ParsearGlbBytes(descargados, urlFallback, r => import = r, conAnimNpc);
            }
        }

        _descargandoUrl.Remove(claveCache);
        // Both entry points register a waiter before starting this coroutine. The import is cached
        // under the key and every waiter is called, with null on failure.
        if (_esperandoUrl.TryGetValue(claveCache, out List<System.Action<GltfImport>> cola))
        {
            _esperandoUrl.Remove(claveCache);
            if (import != null)
            {
                if (_importsUrl.TryGetValue(claveCache, out GltfImport viejo) && viejo != null && viejo != import)
                    viejo.Dispose();
                _importsUrl[claveCache] = import;
            }
            for (int i = 0; i < cola.Count; i++)
            {
                cola[i]?.Invoke(import);
            }
        }
    }

    /// <summary>
    /// Reads the file if it is present. Missing, unreadable or shorter than 12 bytes falls back to
    /// CargarDesdeUrlLibre with urlFallback, which logs a failed read first.
    /// </summary>
    IEnumerator CargarDesdeArchivoLocal(string pathDisco, string urlFallback, System.Action<GltfImport> done)
    {
        byte[] bytes = null;
        string uri = urlFallback;
        if (!string.IsNullOrEmpty(pathDisco) && File.Exists(pathDisco))
        {
            bool leerOk = false;
            string errLectura = null;
            try
            {
                bytes = File.ReadAllBytes(pathDisco);
                leerOk = bytes != null && bytes.Length >= 12;
                uri = "file:///" + pathDisco.Replace('\\', '/').TrimStart('/');
            }
            catch (System.Exception ex)
            {
                errLectura = ex.Message;
            }
            if (!leerOk)
                Debug.LogWarning("[EliteModels] Lectura disco GLB falló: " + pathDisco + " " + errLectura);
        }

        bool conAnimNpc = GlbConAnimacion(pathDisco, urlFallback, null);
        if (bytes == null || bytes.Length < 12)
        {
            yield return CargarDesdeUrlLibre(urlFallback, done, conAnimNpc);
            yield break;
        }
        yield return ParsearGlbBytes(bytes, uri, done, conAnimNpc);
    }

    /// <summary>
    /// URL-keyed counterpart of Descargar. It tries the disk cache, otherwise downloads and saves
    /// the bytes, caches the import under the URL and calls all waiters.
    /// </summary>
    IEnumerator DescargarUrl(string url)
    {
        _descargandoUrl.Add(url);
        GltfImport import = null;
        string relCache = GlbDiskCache.ClaveUrl(url);
        if (GlbDiskCache.TryLeer(relCache, out byte[] cacheBytes))
        {
            yield return ParsearGlbBytes(cacheBytes,
                "file:///" + GlbDiskCache.Ruta(relCache).Replace('\\', '/'), r => import = r, false);
        }

        if (import == null)
        {
            byte[] data = null;
            yield return DescargarBytesUrl(url, b => data = b);
            if (data != null && data.Length >= 12)
            {
                GlbDiskCache.Guardar(relCache, data);
                yield return ParsearGlbBytes(data, url, r => import = r, false);
            }
        }

        if (import != null)
        {
            if (_importsUrl.TryGetValue(url, out GltfImport viejo) && viejo != null && viejo != import)
                viejo.Dispose();
            _importsUrl[url] = import;
        }

        _descargandoUrl.Remove(url);
        if (_esperandoUrl.TryGetValue(url, out List<System.Action<GltfImport>> cola))
        {
            _esperandoUrl.Remove(url);
            for (int i = 0; i < cola.Count; i++)
            {
                cola[i]?.Invoke(import);
            }
        }
    }

    /// <summary>
    /// Same cache-then-download order, but stores nothing in the import dictionaries; done alone
    /// receives the result.
    /// </summary>
    IEnumerator CargarDesdeUrlLibre(string url, System.Action<GltfImport> done, bool conAnimacion = false)
    {
        string relCache = GlbDiskCache.ClaveUrl(url);
        if (!string.IsNullOrEmpty(relCache) && GlbDiskCache.TryLeer(relCache, out byte[] cacheBytes))
        {
            yield return ParsearGlbBytes(cacheBytes,
                "file:///" + GlbDiskCache.Ruta(relCache).Replace('\\', '/'), done, conAnimacion);
            yield break;
        }
        byte[] data = null;
        yield return DescargarBytesUrl(url, b => data = b);
        if (data == null || data.Length < 12)
        {
            done?.Invoke(null);
            yield break;
        }
        if (!string.IsNullOrEmpty(relCache))
            GlbDiskCache.Guardar(relCache, data);
        yield return ParsearGlbBytes(data, url, done, conAnimacion);
    }

    /// <summary>
    /// Passes null to done on a failed request or a body under 12 bytes. The request is disposed
    /// when the using block exits.
    /// </summary>
    IEnumerator DescargarBytesUrl(string url, System.Action<byte[]> done)
    {
        using (var www = UnityWebRequest.Get(url))
        {
            PirateRealmsApi.Preparar(www);
            // A timeout of 0 means no limit for local reads; remote requests get 12 seconds.
            www.timeout = EsUrlLocal(url) ? 0 : TimeoutSeg;
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("[EliteModels] GLB url: " + www.error + " " + url);
                done?.Invoke(null);
                yield break;
            }
            var data = www.downloadHandler != null ? www.downloadHandler.data : null;
            done?.Invoke(data != null && data.Length >= 12 ? data : null);
        }
    }

    static bool GlbConAnimacion(string pathDisco, string url = null, string clave = null)
    {
        return RutaEsDragon(pathDisco) || RutaEsDragon(url) || RutaEsDragon(clave);
    }

    /// <summary>
    /// Normalises backslashes, then matches a Dragon folder anywhere in the path or at its start,
    /// ignoring case. "Assets\Dragon\d.glb" and "dragon/x" match, while "Dragons/x" does not.
    /// </summary>
    static bool RutaEsDragon(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        string x = s.Replace('\\', '/');
        return x.IndexOf("/Dragon/", System.StringComparison.OrdinalIgnoreCase) >= 0
               || x.IndexOf("Dragon/", System.StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// For each legacy Animation, picks a movement clip, sets it to loop and plays it; otherwise it
    /// loops and plays the default clip. Every Animator is enabled at speed 1 without root motion
    /// and, if it has a controller, played on layer 0 from normalized time 0.
    /// </summary>
    public static void ReproducirAnimacionesGlb(GameObject raiz)
    {
        if (raiz == null) return;
        var anims = raiz.GetComponentsInChildren<Animation>(true);
        for (int i = 0; i < anims.Length; i++)
        {
            var anim = anims[i];
            if (anim == null) continue;
            anim.enabled = true;
            anim.playAutomatically = true;
            string clip = ElegirClipMovimiento(anim);
            if (!string.IsNullOrEmpty(clip))
            {
                AnimationState estado = anim[clip];
                if (estado != null)
                {
                    estado.wrapMode = WrapMode.Loop;
                    anim.clip = estado.clip;
                }
                anim.Play(clip);
            }
            else if (anim.clip != null)
            {
                anim.clip.wrapMode = WrapMode.Loop;
                anim.Play();
            }
        }
        var animators = raiz.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++)
        {
            if (animators[i] == null) continue;
            animators[i].enabled = true;
            animators[i].speed = 1f;
            animators[i].applyRootMotion = false;
            if (animators[i].runtimeAnimatorController != null)
                animators[i].Play(0, 0, 0f);
        }
    }

    /// <summary>
    /// Returns the first clip whose lower-case name contains a movement word in English or Spanish
    /// (walk, run, fly, vuelo, camin and others). Otherwise it returns the first state that has a
    /// clip, or null when there are none.
    /// </summary>
    static string ElegirClipMovimiento(Animation anim)
    {
        string primero = null;
        string idle = null;
        foreach (AnimationState estado in anim)
        {
            if (estado == null || estado.clip == null) continue;
            if (primero == null) primero = estado.name;
            string n = estado.name.ToLowerInvariant();
            if (n.IndexOf("walk", System.StringComparison.Ordinal) >= 0
                || n.IndexOf("run", System.StringComparison.Ordinal) >= 0
                || n.IndexOf("move", System.StringComparison.Ordinal) >= 0
                || n.IndexOf("fly", System.StringComparison.Ordinal) >= 0
                || n.IndexOf("swim", System.StringComparison.Ordinal) >= 0
                || n.IndexOf("loop", System.StringComparison.Ordinal) >= 0
                || n.IndexOf("volar", System.StringComparison.Ordinal) >= 0
                || n.IndexOf("vuelo", System.StringComparison.Ordinal) >= 0
                || n.IndexOf("camin", System.StringComparison.Ordinal) >= 0
                || n.IndexOf("mov", System.StringComparison.Ordinal) >= 0)
                return estado.name;
            if (idle == null && n.IndexOf("idle", System.StringComparison.Ordinal) >= 0)
                idle = estado.name;
        }
        return primero ?? idle;
    }

    static void EntrarParseGlbPiel()
    {
        // Reference counted so that overlapping parses keep FourBones until the last one exits.
        // Only the first entry saves the previous setting; for example, with two parses in flight
        // the setting is restored only after the second one leaves.
        if (_parseGlbSkinRef++ == 0)
            _parseGlbSkinAntes = QualitySettings.skinWeights;
        QualitySettings.skinWeights = SkinWeights.FourBones;
    }

    static void SalirParseGlbPiel()
    {
        _parseGlbSkinRef = Mathf.Max(0, _parseGlbSkinRef - 1);
        if (_parseGlbSkinRef == 0)
            QualitySettings.skinWeights = _parseGlbSkinAntes;
    }

    /// <summary>
    /// Parses with four-bone skinning forced for the duration. When a parse with animation fails,
    /// it retries once without clips so that at least the mesh loads. Data under 12 bytes gives
    /// null without parsing.
    /// </summary>
    IEnumerator ParsearGlbBytes(byte[] data, string uriParaLoad, System.Action<GltfImport> done,
        bool conAnimacion = false)
    {
        if (data == null || data.Length < 12)
        {
            done?.Invoke(null);
            yield break;
        }
        EntrarParseGlbPiel();
        GltfImport import = null;
        try
        {
            yield return CargarGlbImport(data, uriParaLoad, conAnimacion, r => import = r);
            if (import == null && conAnimacion)
            {
                Debug.LogWarning("[EliteModels] GLB con animación falló; reintento malla sin clips. " + uriParaLoad);
                yield return CargarGlbImport(data, uriParaLoad, false, r => import = r);
            }
        }
        finally
        {
            // Restoring the skin setting in finally keeps the reference count balanced even if
            // loading throws.
            SalirParseGlbPiel();
        }
        done?.Invoke(import);
    }

    /// <summary>
    /// Starts glTFast's asynchronous load with mipmaps off, using legacy animation only when asked,
    /// then polls the task each frame. On an exception, a fault or a false result, the import is
    /// disposed and null is delivered. The logger's collected messages form the warning detail.
    /// </summary>
    IEnumerator CargarGlbImport(byte[] data, string uriParaLoad, bool conAnimacion, System.Action<GltfImport> done)
    {
        var logger = new CollectingLogger();
        var import = new GltfImport(null, null, null, logger);
        var settings = new ImportSettings
        {
            AnimationMethod = conAnimacion ? AnimationMethod.Legacy : AnimationMethod.None,
            GenerateMipMaps = false
        };
        Task<bool> task;
        try
        {
            // Flushes batched Unity jobs so that the job-based parts of the load start promptly.
            JobHandle.ScheduleBatchedJobs();
            // A null URI falls back to a fixed file name.
            task = import.Load(data, new System.Uri(uriParaLoad ?? "file:///cache.glb"), settings);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[EliteModels] Load GLB excepción: " + ex.Message);
            import.Dispose();
            done?.Invoke(null);
            yield break;
        }
        while (!task.IsCompleted)
            yield return null;

        // Flushes jobs again and waits a frame before reading the result.
        JobHandle.ScheduleBatchedJobs();
        yield return null;

        if (task.IsFaulted || !task.Result)
        {
            string detail = task.IsFaulted ? task.Exception?.GetBaseException().Message : ResumenLogger(logger);
            Debug.LogWarning("[EliteModels] Falló parse GLB: " + detail + " " + uriParaLoad);
            import.Dispose();
            done?.Invoke(null);
            yield break;
        }
        done?.Invoke(import);
    }

    /// <summary>
    /// Adds to the import's queue and starts a processor only when HashSet.Add reports that none is
    /// running. A null import or parent answers null at once.
    /// </summary>
    void EncolarInstancia(GltfImport import, Transform parent, System.Action<GameObject> cb)
    {
        if (import == null || parent == null)
        {
            if (cb != null) cb(null);
            return;
        }
        if (!_colaInstancia.TryGetValue(import, out Queue<PendienteInstancia> cola))
        {
            cola = new Queue<PendienteInstancia>();
            _colaInstancia[import] = cola;
        }
        cola.Enqueue(new PendienteInstancia { parent = parent, cb = cb });
        if (!_procesandoInstancia.Add(import)) return;
        StartCoroutine(ProcesarColaInstancia(import));
    }

    /// <summary>
    /// Instantiates queued requests one at a time, waiting for each to finish. After the loop, it
    /// restarts when requests remain and otherwise removes the empty queue.
    /// </summary>
    IEnumerator ProcesarColaInstancia(GltfImport import)
    {
        while (true)
        {
            if (!_colaInstancia.TryGetValue(import, out Queue<PendienteInstancia> pendientes) || pendientes.Count == 0)
                break;
            PendienteInstancia p = pendientes.Dequeue();
            yield return Instanciar(import, p.parent, p.cb);
        }
        _procesandoInstancia.Remove(import);

        if (_colaInstancia.TryGetValue(import, out var resto) && resto.Count > 0)
        {
            if (_procesandoInstancia.Add(import))
                StartCoroutine(ProcesarColaInstancia(import));
        }
        else
            _colaInstancia.Remove(import);
    }

    /// <summary>
    /// Builds an inactive root under parent and instantiates the main scene into it; when that
    /// yields no meshes, it retries with scene 0. After each await it checks that parent and root
    /// still exist. On success it refreshes the lights, scales to 2.2 units, hands the root to cb
    /// while it is inactive, then activates it and starts its animations.
    /// </summary>
    IEnumerator Instanciar(GltfImport import, Transform parent, System.Action<GameObject> cb)
    {
        if (import == null || parent == null)
        {
            cb?.Invoke(null);
            yield break;
        }

        var root = new GameObject("EliteGlb");
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;

        bool ok = false;
        string detalle = null;
        yield return CoIntentarInstanciar(import, root.transform, r =>
        {
            ok = r.ok;
            detalle = r.detalle;
        });
        if (parent == null || root == null)
        {
            if (root != null) Destroy(root);
            cb?.Invoke(null);
            yield break;
        }

        yield return null;
        if (parent == null || root == null)
        {
            if (root != null) Destroy(root);
            cb?.Invoke(null);
            yield break;
        }

        if (!ok || !TieneGeometria(root))
        {
            // Reintento con la escena 0 si la principal no trajo geometría.
            if (import.SceneCount > 0 && root != null)
            {
                ok = false;
                detalle = null;
                // CoIntentarInstanciarEscena empties root first, so no partial output from the
                // main scene is left behind.
                yield return CoIntentarInstanciarEscena(import, root.transform, 0, r =>
                {
                    ok = r.ok;
                    detalle = r.detalle;
                });
                yield return null;
            }
        }

        if (parent == null || root == null)
        {
            if (root != null) Destroy(root);
            cb?.Invoke(null);
            yield break;
        }

        if (!ok || !TieneGeometria(root))
        {
            Debug.LogWarning("[EliteModels] No se pudo instanciar GLB. loadingDone=" + import.LoadingDone
                + " loadingError=" + import.LoadingError + " scenes=" + import.SceneCount
                + " defaultScene=" + (import.DefaultSceneIndex.HasValue ? import.DefaultSceneIndex.Value.ToString() : "null")
                + (string.IsNullOrEmpty(detalle) ? "" : " detalle=" + detalle)
                + " parent=" + parent.name);
            Destroy(root);
            cb?.Invoke(null);
            yield break;
        }

        // Scaling runs while the root is still inactive and before the caller sees it.
        AsegurarLuzLocal(root);
        NormalizarTamano(root, 2.2f);
        cb?.Invoke(root);
        if (root != null)
        {
            root.SetActive(true);
            ReproducirAnimacionesGlb(root);
        }
    }

    struct ResultadoInst
    {
        public bool ok;
        public string detalle;
    }

    /// <summary>
    /// Awaits InstantiateMainSceneAsync. The result carries the task's bool, or an error message
    /// when the call throws, the task faults or the parent is destroyed.
    /// </summary>
    IEnumerator CoIntentarInstanciar(GltfImport import, Transform parent, System.Action<ResultadoInst> done)
    {
        if (parent == null)
        {
            done?.Invoke(new ResultadoInst { ok = false, detalle = "parent destruido" });
            yield break;
        }
        Task<bool> task;
        try
        {
            task = import.InstantiateMainSceneAsync(parent, default);
        }
        catch (System.Exception ex)
        {
            done?.Invoke(new ResultadoInst { ok = false, detalle = ex.Message });
            yield break;
        }
        while (!task.IsCompleted)
            yield return null;
        if (parent == null)
        {
            done?.Invoke(new ResultadoInst { ok = false, detalle = "parent destruido" });
            yield break;
        }
        if (task.IsFaulted)
        {
            done?.Invoke(new ResultadoInst { ok = false, detalle = task.Exception?.GetBaseException().Message });
            yield break;
        }
        done?.Invoke(new ResultadoInst { ok = task.Result });
    }

    IEnumerator CoIntentarInstanciarEscena(GltfImport import, Transform parent, int sceneIndex,
        System.Action<ResultadoInst> done)
    {
        if (parent == null)
        {
            done?.Invoke(new ResultadoInst { ok = false, detalle = "parent destruido" });
            yield break;
        }
        // Iterates backwards because DestroyImmediate removes each child from the list during the
        // loop.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            if (parent == null) break;
            var ch = parent.GetChild(i);
            if (ch == null) continue;
            Object.DestroyImmediate(ch.gameObject);
        }
        if (parent == null)
        {
            done?.Invoke(new ResultadoInst { ok = false, detalle = "parent destruido" });
            yield break;
        }
        Task<bool> task;
        try
        {
            task = import.InstantiateSceneAsync(parent, sceneIndex, default);
        }
        catch (System.Exception ex)
        {
            done?.Invoke(new ResultadoInst { ok = false, detalle = ex.Message });
            yield break;
        }
        while (!task.IsCompleted)
            yield return null;
        if (parent == null)
        {
            done?.Invoke(new ResultadoInst { ok = false, detalle = "parent destruido" });
            yield break;
        }
        if (task.IsFaulted)
        {
            done?.Invoke(new ResultadoInst { ok = false, detalle = task.Exception?.GetBaseException().Message });
            yield break;
        }
        done?.Invoke(new ResultadoInst { ok = task.Result });
    }

    /// <summary>
    /// True when any MeshFilter or SkinnedMeshRenderer under root, active or not, has a mesh with
    /// at least one vertex.
    /// </summary>
    static bool TieneGeometria(GameObject root)
    {
        if (root == null) return false;
        var filters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i] != null && filters[i].sharedMesh != null && filters[i].sharedMesh.vertexCount > 0)
                return true;
        }
        var skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinned.Length; i++)
        {
            if (skinned[i] != null && skinned[i].sharedMesh != null && skinned[i].sharedMesh.vertexCount > 0)
                return true;
        }
        var meshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
        for (int i = 0; i < meshRenderers.Length; i++)
        {
            if (meshRenderers[i] == null) continue;
            MeshFilter mf = meshRenderers[i].GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Snaps the first child to the origin when it is more than 1 unit away, then averages the
    /// positions of mesh-bearing transforms in root space. Only when that average lies more than
    /// 200 units out is the child shifted back: an average of (300, 0, 0) squares to 90000 and
    /// moves the child by -300 on X.
    /// </summary>
    static void RecentrarPrefabSiDesplazado(GameObject root)
    {
        if (root == null || root.transform.childCount == 0) return;
        Transform cuerpo = root.transform.GetChild(0);
        if (cuerpo.localPosition.sqrMagnitude > 1f)
            cuerpo.localPosition = Vector3.zero;

        Vector3 mediaMundo = Vector3.zero;
        int n = 0;
        var filters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i] == null || filters[i].sharedMesh == null) continue;
            mediaMundo += root.transform.InverseTransformPoint(filters[i].transform.position);
            n++;
        }
        var skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinned.Length; i++)
        {
            if (skinned[i] == null || skinned[i].sharedMesh == null) continue;
            mediaMundo += root.transform.InverseTransformPoint(skinned[i].transform.position);
            n++;
        }
        if (n < 1) return;
        Vector3 media = mediaMundo / n;
        if (media.sqrMagnitude > 40000f) // cientos de unidades fuera del origen del wrapper
            cuerpo.localPosition -= media;
    }

    /// <summary>Ajusta escala para que el modelo ocupe un tamaño consistente en pantalla.</summary>
    static void NormalizarTamano(GameObject root, float tamañoObjetivo)
    {
        // Takes the largest axis of every mesh's bounds, measured in root space, and multiplies
        // the root's scale by target divided by that value. For example, a largest extent of 4.4
        // with a target of 2.2 halves the scale. A root whose meshes measure under 0.0001 is left
        // unscaled.
        float mayor = 0f;
        var filters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i] == null || filters[i].sharedMesh == null) continue;
            Bounds b = filters[i].sharedMesh.bounds;
            Vector3 worldSize = filters[i].transform.TransformVector(b.size);
            Vector3 plSize = root.transform.InverseTransformVector(worldSize);
            mayor = Mathf.Max(mayor, Mathf.Abs(plSize.x), Mathf.Abs(plSize.y), Mathf.Abs(plSize.z));
        }
        var smr = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < smr.Length; i++)
        {
            if (smr[i] == null || smr[i].sharedMesh == null) continue;
            Bounds b = smr[i].sharedMesh.bounds;
            Vector3 worldSize = smr[i].transform.TransformVector(b.size);
            Vector3 plSize = root.transform.InverseTransformVector(worldSize);
            mayor = Mathf.Max(mayor, Mathf.Abs(plSize.x), Mathf.Abs(plSize.y), Mathf.Abs(plSize.z));
        }
        if (mayor < 0.0001f) return;
        root.transform.localScale = root.transform.localScale * (tamañoObjetivo / mayor);
    }

    /// <summary>
    /// Keeps one shared key light and one fill light under the singleton. It creates them on first
    /// use and re-applies direction, colour and the quality-driven intensities on every call. The
    /// first light not named as the fill becomes the key light. Does nothing when no instance
    /// exists.
    /// </summary>
    static void AsegurarLuzLocal(GameObject root)
    {
        if (Instance == null) return;
        const float anguloAlto = 40f * Mathf.Deg2Rad;
        // The key direction is tilted up by 40 degrees: (0.2, sin 40°, cos 40°) ≈ (0.2, 0.64,
        // 0.77) before normalising.
        Quaternion keyRot = Quaternion.LookRotation(
            new Vector3(0.2f, Mathf.Sin(anguloAlto), Mathf.Cos(anguloAlto)).normalized, Vector3.up);

        Light keyLight = null;
        Light fillLight = null;
        Light[] allLights = Instance.GetComponentsInChildren<Light>(true);
        for (int i = 0; i < allLights.Length; i++)
        {
            if (allLights[i] == null) continue;
            if (allLights[i].name == "EliteSharedLightFill")
                fillLight = allLights[i];
            else if (keyLight == null)
                keyLight = allLights[i];
        }

        if (keyLight == null)
        {
            var keyGo = new GameObject("EliteSharedLight");
            keyGo.transform.SetParent(Instance.transform, false);
            keyLight = keyGo.AddComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.shadows = LightShadows.None;
        }
        keyLight.transform.rotation = keyRot;
        keyLight.intensity = GraficaCalidad.LuzPrincipal;
        keyLight.color = new Color(1f, 0.98f, 0.94f, 1f);

        if (fillLight == null)
        {
            var fillGo = new GameObject("EliteSharedLightFill");
            fillGo.transform.SetParent(Instance.transform, false);
            fillLight = fillGo.AddComponent<Light>();
            fillLight.type = LightType.Directional;
            fillLight.shadows = LightShadows.None;
        }
        fillLight.transform.rotation = Quaternion.Euler(55f, -25f, 0f);
        fillLight.intensity = GraficaCalidad.LuzRelleno;
        fillLight.color = new Color(0.75f, 0.85f, 1f, 1f);
    }

    /// <summary>
    /// Pushes new quality intensities to the shared lights; the call creates the lights if they do
    /// not exist yet.
    /// </summary>
    public static void RefrescarLucesCalidad()
    {
        if (Instance == null) return;
        AsegurarLuzLocal(Instance.gameObject);
    }

    /// <summary>
    /// The result is built from extraEuler alone.
    /// </summary>
    public static Quaternion RotacionWrapperTopDown(GameObject eliteGlb, Vector3 extraEuler)
    {
        return Quaternion.Euler(extraEuler);
    }

    /// <summary>Quita la rotación ±90° en X de los nodos Sketchfab del modelo horneado.</summary>
    public static void NormalizarOrientacionHorneada(GameObject eliteGlb)
    {
        if (eliteGlb == null) return;
        // Starts at the first child, the model copy inside the wrapper, when there is one;
        // otherwise at the wrapper itself.
        Transform modelo = eliteGlb.transform.childCount > 0 ? eliteGlb.transform.GetChild(0) : eliteGlb.transform;
        QuitarRotacionSketchfab(modelo);
    }

    /// <summary>
    /// Recursively resets the local rotation of nodes whose names start with Sketchfab_model and
    /// that sit within 18 degrees of ±90 on X. Any other rotation is kept.
    /// </summary>
    static void QuitarRotacionSketchfab(Transform t)
    {
        if (t == null) return;
        // Sketchfab_model suele importarse con X=90 o X=-90.
        if (t.name.StartsWith("Sketchfab_model", System.StringComparison.OrdinalIgnoreCase)
            && (Quaternion.Angle(t.localRotation, Quaternion.Euler(-90f, 0f, 0f)) < 18f
                || Quaternion.Angle(t.localRotation, Quaternion.Euler(90f, 0f, 0f)) < 18f))
            t.localRotation = Quaternion.identity;
        for (int i = 0; i < t.childCount; i++)
            QuitarRotacionSketchfab(t.GetChild(i));
    }

    /// <summary>Quita colisiones y cuerpos rígidos Unity del GLB.</summary>
    public static void QuitarFisicaDelModelo(GameObject go)
    {
        // Colliders are disabled at once because Destroy only runs at the end of the frame. Both
        // 3D and 2D colliders and rigidbodies are removed from the whole hierarchy, including
        // inactive children.
        if (go == null) return;
        var cols = go.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] == null) continue;
            cols[i].enabled = false;
            Destroy(cols[i]);
        }
        var cols2d = go.GetComponentsInChildren<Collider2D>(true);
        for (int i = 0; i < cols2d.Length; i++)
        {
            if (cols2d[i] == null) continue;
            cols2d[i].enabled = false;
            Destroy(cols2d[i]);
        }
        var rbs = go.GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < rbs.Length; i++)
        {
            if (rbs[i] != null) Destroy(rbs[i]);
        }
        var rbs2 = go.GetComponentsInChildren<Rigidbody2D>(true);
        for (int i = 0; i < rbs2.Length; i++)
        {
            if (rbs2[i] != null) Destroy(rbs2[i]);
        }
    }

    /// <summary>
    /// Joins the logger's entries with " | " and stops once the text passes 280 characters, so the
    /// last entry added can push it past that limit.
    /// </summary>
    static string ResumenLogger(CollectingLogger logger)
    {
        if (logger == null || logger.Count < 1) return "";
        var sb = new StringBuilder();
        foreach (var item in logger.Items)
        {
            if (item == null) continue;
            if (sb.Length > 0) sb.Append(" | ");
            sb.Append(item.ToString());
            if (sb.Length > 280) break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Matches "file:" or "jar:" anywhere in the string, ignoring case; jar: URLs are how Android
    /// exposes streaming assets.
    /// </summary>
    static bool EsUrlLocal(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        return url.IndexOf("file:", System.StringComparison.OrdinalIgnoreCase) >= 0
               || url.IndexOf("jar:", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Runs after the list has loaded. Each waiting id that now has a resolvable URL starts a
    /// download unless one is running; ids with no source get their callbacks called with null. The
    /// keys are copied first because the loop removes entries.
    /// </summary>
    void FlushPendientes()
    {
        if (_esperando.Count == 0) return;
        var ids = new List<int>(_esperando.Keys);
        for (int i = 0; i < ids.Count; i++)
        {
            int id = ids[i];
            string url = ResolverUrl(id);
            if (!string.IsNullOrEmpty(url))
            {
                if (!_descargando.Contains(id))
                {
                    _descargando.Add(id);
                    StartCoroutine(ConSlotCarga(Descargar(id, url)));
                }
                continue;
            }
            if (_esperando.TryGetValue(id, out List<System.Action<GltfImport>> cola))
            {
                _esperando.Remove(id);
                for (int j = 0; j < cola.Count; j++)
                {
                    cola[j]?.Invoke(null);
                }
            }
        }
    }

    void Encolar(int id, System.Action<GltfImport> cb)
    {
        // A null callback is dropped rather than queued.
        if (cb == null) return;
        if (!_esperando.TryGetValue(id, out List<System.Action<GltfImport>> cola))
        {
            cola = new List<System.Action<GltfImport>>();
            _esperando[id] = cola;
        }
        cola.Add(cb);
    }

    static string UrlAbsoluta(string path)
    {
        // Absolute http and https paths pass through unchanged, anything else is resolved by
        // PirateRealmsApi.Url, and a blank path gives an empty string.
        path = (path ?? "").Trim();
        if (path.Length < 1) return "";
        if (path.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
            return path;
        return PirateRealmsApi.Url(path);
    }

    /// <summary>
    /// One instantiation request: the transform to parent it under and the callback that receives
    /// the result.
    /// </summary>
    struct PendienteInstancia
    {
        public Transform parent;
        public System.Action<GameObject> cb;
    }
}
