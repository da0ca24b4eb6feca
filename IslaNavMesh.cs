/*
 * Builds a 2D navigation mesh for each island map on clients and moves entities along paths found
 * on it. AsegurarEnMapa attaches the component to a map root and registers it in PorMapa by map
 * name. It then builds a child hierarchy of bake sources: a faint walkable floor quad,
 * non-walkable stamps from the island art or a ring fallback, and blockers for living towers. A
 * coroutine waits out a delay and bakes asynchronously; a request made during a bake makes it
 * chain another. TryPasoMundo keeps one cached corner list per entity in static state and returns
 * one bounded step toward the next corner.
 */
using System.Collections.Generic;
using NavMeshPlus.Components;
using NavMeshPlus.Extensions;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// NavMesh 2D dentro del mapa del jugador.
/// Con PNG de isla: la zona opaca del arte (isla_u.png) NO se bakea.
/// </summary>
[DisallowMultipleComponent]
public class IslaNavMesh : MonoBehaviour
{
    private const string RootName = "IslaNavMeshRoot";
    private const string SurfaceName = "NavSurface2D";
    private const string SourcesName = "NavSources";
    private const string FloorName = "NavMarWalkable";
    private const string IslaName = "NavIslaObstaculo";
    private const string TorresName = "NavTorresBloqueo";
    private const int BakeLayer = 2;

    /// <summary>
    /// Default area indices, replaced in AsegurarJerarquia by the "Not Walkable" and "Walkable"
    /// indices when those area names exist.
    /// </summary>
    private static int AreaNotWalkableRuntime = 1;
    private static int AreaWalkableRuntime = 0;

    /// <summary>
    /// Map name to component; OnEnable and OnDisable keep it in step, and on duplicate names the
    /// last registration wins.
    /// </summary>
    private static readonly Dictionary<string, IslaNavMesh> PorMapa = new Dictionary<string, IslaNavMesh>();
    /// <summary>
    /// Cached paths keyed by entity instance ID; an entry is dropped when path calculation fails or
    /// InvalidarPath is called.
    /// </summary>
    private static readonly Dictionary<int, PathCache> PathsPorEntidad = new Dictionary<int, PathCache>();
    /// <summary>
    /// One shared NavMeshPath reused for every query, so its corners are cloned before they are
    /// stored in a cache.
    /// </summary>
    private static NavMeshPath _pathTmp;

    /// <summary>
    /// Destino detects a changed goal, Corners is a private copy of the path, Idx is the corner
    /// being walked to, and UltimoRecalc is the unscaled time of the last calculation.
    /// </summary>
    private struct PathCache
    {
        public Vector3 Destino;
        public Vector3[] Corners;
        public int Idx;
        public float UltimoRecalc;
    }

    private string _mapa;
    private NavMeshSurface _surface;
    private Transform _sources;
    private Transform _torresRoot;
    private bool _listo;
    private bool _bakeEnCurso;
    /// <summary>
    /// Earliest unscaled time a bake may start; CoBakeCuandoToque also compares it before and after
    /// a bake to detect a newer request.
    /// </summary>
    private float _proxRebake;
    private static bool _dummyAgentOk;

    private static Sprite _sprQuad;
    /// <summary>
    /// Starts at -1 so the first QuadSprite call never matches and always creates the sprite.
    /// </summary>
    private static float _sprQuadPpu = -1f;

    private static NavMeshPath PathTmp => _pathTmp ?? (_pathTmp = new NavMeshPath());
    /// <summary>
    /// The flag alone is not enough: the surface must also hold baked data.
    /// </summary>
    public bool Listo => _listo && _surface != null && _surface.navMeshData != null;

    /// <summary>
    /// Does nothing for null roots, maps without an island, or a dedicated server; it can be called
    /// again, re-registers the map and schedules a 0.5 s bake only when nothing is ready or
    /// running.
    /// </summary>
    public static void AsegurarEnMapa(Transform mapa)
    {
        if (mapa == null || !IslaBeneficios.MapaTieneIsla(mapa.name))
            return;
        if (DedicatedServerBootstrap.EsServidorDedicado)
            return;
        var nav = mapa.GetComponent<IslaNavMesh>();
        if (nav == null)
            nav = mapa.gameObject.AddComponent<IslaNavMesh>();
        nav._mapa = mapa.name;
        PorMapa[mapa.name] = nav;
        nav.AsegurarJerarquia();
        if (!nav.Listo && !nav._bakeEnCurso)
            nav.SolicitarBake(0.5f);
    }

    /// <summary>
    /// Only registered maps rebake; repeated calls inside the delay restart the wait, so a burst of
    /// requests ends in one bake.
    /// </summary>
    public static void SolicitarRebake(string mapa, float delay = 1.2f)
    {
        if (string.IsNullOrEmpty(mapa))
            return;
        if (PorMapa.TryGetValue(mapa, out var nav) && nav != null)
            nav.SolicitarBake(delay);
    }

    /// <summary>
    /// Falls back to GetComponent when the registry has no live entry, for example after OnDisable
    /// removed it; the null check also catches destroyed components.
    /// </summary>
    public static IslaNavMesh DeMapa(Transform mapa)
    {
        if (mapa == null)
            return null;
        if (PorMapa.TryGetValue(mapa.name, out var nav) && nav != null)
            return nav;
        return mapa.GetComponent<IslaNavMesh>();
    }

    /// <summary>
    /// On false, siguiente is the entity's current position (or the goal when entidad is null), so
    /// a caller can apply it without moving; dirVisual is the raw step vector, not normalized.
    /// </summary>
    public static bool TryPasoMundo(Transform entidad, Vector2 destinoMundo, float stepMax,
        out Vector2 siguiente, out Vector2 dirVisual)
    {
        siguiente = entidad != null ? ((Vector2)entidad.position) : destinoMundo;
        dirVisual = Vector2.zero;
        if (entidad == null || stepMax <= 0.0001f)
            return false;

        var mapa = SpawnZonaMapa.RaizMapaDe(entidad);
        var nav = DeMapa(mapa);
        if (nav == null || !nav.Listo)
            return false;

        Vector3 desde = entidad.position;
        Vector3 hasta = new Vector3(destinoMundo.x, destinoMundo.y, desde.z);
        int id = entidad.GetInstanceID();
        PathsPorEntidad.TryGetValue(id, out PathCache pc);

        // A goal counts as changed when it moves more than about 0.59 units (squared distance
        // 0.35) from the cached one.
        bool destinoCambio = pc.Corners == null || (hasta - pc.Destino).sqrMagnitude > 0.35f;
        // Unscaled time is used, so paths age even when timeScale is zero; a step above 0.35
        // recalculates every 2.5 s, a smaller one every 1.8 s.
        float intervalo = stepMax > 0.35f ? 2.5f : 1.8f;
        bool recalcular =
            destinoCambio ||
            pc.Corners == null ||
            pc.Idx >= pc.Corners.Length ||
            (Time.unscaledTime - pc.UltimoRecalc) > intervalo;

        // A next corner more than 10 units away (squared 100) forces a new path, which covers an
        // entity that jumped far from its route.
        if (!recalcular && pc.Corners != null && pc.Idx < pc.Corners.Length)
        {
            Vector3 a = pc.Corners[pc.Idx];
            if (((Vector2)(a - desde)).sqrMagnitude > 100f)
                recalcular = true;
        }

        if (recalcular)
        {
            // A hit within 0.4 keeps the raw position as start; only when that fails is the
            // position snapped within 2.5, and missing both leaves the cache untouched.
            Vector3 startMesh = desde;
            if (!SampleWalkable(desde, 0.4f, out _) &&
                !SampleWalkable(desde, 2.5f, out startMesh))
                return false;

            // If no mesh lies within 6 units of the goal, the raw goal is passed on and
            // CalculatePath decides.
            if (!SampleWalkable(hasta, 6f, out Vector3 goal))
                goal = hasta;

            PathTmp.ClearCorners();
            // Paths with fewer than two corners are rejected, because corner 0 is the start and a
            // move needs a target after it.
            if (!NavMesh.CalculatePath(startMesh, goal, NavMesh.AllAreas, PathTmp) ||
                PathTmp.status == NavMeshPathStatus.PathInvalid ||
                PathTmp.corners == null || PathTmp.corners.Length < 2)
            {
                // Dropping the entry forces a fresh attempt on the next call.
                PathsPorEntidad.Remove(id);
                return false;
            }

            pc = new PathCache
            {
                Destino = hasta,
                Corners = (Vector3[])PathTmp.corners.Clone(),
                Idx = 1,
                UltimoRecalc = Time.unscaledTime
            };
            // Skips corners already within reach of this step; the loop stops before the last
            // corner, so the final goal is never skipped. Example: stepMax 0.1 gives lookahead
            // max(0.12, 0.09) = 0.12.
            float lookaheadCache = Mathf.Max(0.12f, stepMax * 0.9f);
            while (pc.Idx < pc.Corners.Length - 1 &&
                   ((Vector2)pc.Corners[pc.Idx] - (Vector2)desde).sqrMagnitude < lookaheadCache * lookaheadCache)
                pc.Idx++;
            PathsPorEntidad[id] = pc;
        }

        // Runs on every call, cached or new, and compares only x and y. Example: stepMax 1 skips
        // corners closer than 0.95.
        float lookahead = Mathf.Max(0.16f, stepMax * 0.95f);
        while (pc.Idx < pc.Corners.Length - 1 &&
               ((Vector2)pc.Corners[pc.Idx] - (Vector2)desde).sqrMagnitude < lookahead * lookahead)
            pc.Idx++;
        // PathCache is a struct, so the advanced index must be written back or the next call
        // starts from the old corner.
        PathsPorEntidad[id] = pc;

        if (pc.Idx >= pc.Corners.Length)
            return false;

        Vector3 objetivo = pc.Corners[pc.Idx];
        // MoveTowards never overshoots the corner, so a step ends at most on it.
        Vector3 nuevo = Vector3.MoveTowards(desde, objetivo, stepMax);
        siguiente = new Vector2(nuevo.x, nuevo.y);
        dirVisual = siguiente - (Vector2)desde;
        // Reports false when the entity already sits on its target corner, such as at the end of
        // the path.
        return dirVisual.sqrMagnitude > 1e-7f;
    }

    /// <summary>
    /// Forces the next TryPasoMundo call for this entity to recalculate.
    /// </summary>
    public static void InvalidarPath(Transform entidad)
    {
        if (entidad == null)
            return;
        PathsPorEntidad.Remove(entidad.GetInstanceID());
    }

    /// <summary>
    /// The hit's z is replaced by the input z, so callers keep their own depth; on a miss the input
    /// is returned unchanged with false.
    /// </summary>
    public static bool SampleWalkable(Vector3 mundo, float maxDist, out Vector3 sobreMesh)
    {
        if (NavMesh.SamplePosition(mundo, out var hit, maxDist, NavMesh.AllAreas))
        {
            sobreMesh = hit.position;
            sobreMesh.z = mundo.z;
            return true;
        }
        sobreMesh = mundo;
        return false;
    }

    /// <summary>
    /// The component only gates readiness; the sample itself is a global NavMesh query at z = 0
    /// with a 6 unit radius.
    /// </summary>
    public static bool ProyectarDestinoWalkable(Transform mapa, Vector2 destinoMundo, out Vector2 walkable)
    {
        walkable = destinoMundo;
        var nav = DeMapa(mapa);
        if (nav == null || !nav.Listo)
            return false;

        Vector3 probe = new Vector3(destinoMundo.x, destinoMundo.y, 0f);
        if (!SampleWalkable(probe, 6f, out Vector3 w))
            return false;

        walkable = new Vector2(w.x, w.y);
        return true;
    }

    /// <summary>
    /// AddComponent runs this before AsegurarEnMapa sets _mapa, so the first registration uses the
    /// object's name, which equals the map name there.
    /// </summary>
    private void OnEnable()
    {
        if (string.IsNullOrEmpty(_mapa))
            _mapa = name;
        PorMapa[_mapa] = this;
    }

    private void OnDisable()
    {
        // Removes only its own entry, so disabling a replaced component leaves the newer one
        // registered.
        if (!string.IsNullOrEmpty(_mapa) &&
            PorMapa.TryGetValue(_mapa, out var x) && x == this)
            PorMapa.Remove(_mapa);
    }

    private void SolicitarBake(float delay)
    {
        // The delay is clamped to at least 0.05 s, and readiness drops at once, so TryPasoMundo
        // and ProyectarDestinoWalkable return false until the new bake ends.
        _proxRebake = Time.unscaledTime + Mathf.Max(0.05f, delay);
        _listo = false;
        if (!isActiveAndEnabled)
            return;
        // A running bake is left to finish; it starts another bake when it sees a newer request.
        if (_bakeEnCurso)
            return;
        // Stops a coroutine that is still waiting, so the delay restarts from this request.
        StopAllCoroutines();
        StartCoroutine(CoBakeCuandoToque());
    }

    private System.Collections.IEnumerator CoBakeCuandoToque()
    {
        while (Time.unscaledTime < _proxRebake)
            yield return null;

        // Guards against a second coroutine reaching the bake while one is building.
        if (_bakeEnCurso)
            yield break;

        // Sources are rebuilt right before each bake so the island art and tower positions are
        // current.
        AsegurarJerarquia();
        ActualizarIslaDesdeArte();
        ActualizarTorres();

        // Waits a frame, syncs 2D transforms, waits a physics step and another frame so newly
        // created source objects are settled before collection.
        yield return null;
        Physics2D.SyncTransforms();
        yield return new WaitForFixedUpdate();
        yield return null;

        _bakeEnCurso = true;
        _listo = false;
        // Snapshot of the request time; SolicitarBake moves _proxRebake during the build without
        // starting anything, which the check at the end detects.
        float pedido = _proxRebake;
        AsyncOperation op = null;
        if (_surface != null)
        {
            // A failed start logs the error and ends with nothing ready and no bake marked as
            // running.
            try
            {
                op = _surface.BuildNavMeshAsync();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[IslaNavMesh] Bake falló: " + e.Message);
                _listo = false;
                _bakeEnCurso = false;
                yield break;
            }
        }

        if (op != null)
        {
            while (!op.isDone)
                yield return null;
        }

        // Readiness depends on data existing after the build, not on the operation merely
        // finishing.
        _listo = _surface != null && _surface.navMeshData != null;
        if (!_listo)
            Debug.LogWarning("[IslaNavMesh] Bake sin navMeshData en " + _mapa);
        else
            AsegurarDummyAgent();
        _bakeEnCurso = false;
        // A newer request arrived mid-build, so the chained coroutine waits until that request's
        // time and bakes again.
        if (_proxRebake != pedido)
        {
            _listo = false;
            StartCoroutine(CoBakeCuandoToque());
        }
    }

    /// <summary>
    /// Find-or-create for each node, so repeated calls reuse objects and reset their transforms
    /// instead of duplicating them.
    /// </summary>
    private void AsegurarJerarquia()
    {
        var raiz = transform.Find(RootName);
        if (raiz == null)
        {
            raiz = new GameObject(RootName).transform;
            raiz.SetParent(transform, false);
        }
        raiz.localPosition = Vector3.zero;
        raiz.localRotation = Quaternion.identity;
        raiz.localScale = Vector3.one;

        Transform surf = raiz.Find(SurfaceName);
        if (surf == null)
        {
            surf = new GameObject(SurfaceName).transform;
            surf.SetParent(raiz, false);
        }
        surf.localPosition = Vector3.zero;
        // The surface is turned -90 degrees on X so its XZ build plane lies on the map's XY plane,
        // which is why size and center put map Y into their Z component.
        surf.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        surf.localScale = Vector3.one;

        _surface = surf.GetComponent<NavMeshSurface>();
        if (_surface == null)
            _surface = surf.gameObject.AddComponent<NavMeshSurface>();

        // GetAreaFromName returns -1 for a missing name, in which case the defaults stay.
        int waIdx = NavMesh.GetAreaFromName("Walkable");
        int naIdx = NavMesh.GetAreaFromName("Not Walkable");
        if (waIdx >= 0) AreaWalkableRuntime = waIdx;
        if (naIdx >= 0) AreaNotWalkableRuntime = naIdx;

        var centroLocal = IslaLayout.CentroLocalDeMapa(_mapa);
        float navTodo = 110f;
        // Example: RadioZonaNavMesh 20 gives a 41 unit bake square, slightly larger than the 40
        // unit floor AsegurarFloor makes; in whole-map mode the 110 square encloses the 106 floor.
        float navSz = IslaLayout.ZonaNavTodoElMapa ? navTodo : IslaLayout.RadioZonaNavMesh * 2.05f;
        _surface.collectObjects = CollectObjects.All;
        // Only objects on the bake layer are collected, and every source object below is put on
        // that layer.
        _surface.layerMask = 1 << BakeLayer;
        _surface.size = new Vector3(navSz, 2f, navSz);
        if (IslaLayout.ZonaNavTodoElMapa)
            _surface.center = Vector3.zero;
        else
            _surface.center = new Vector3(centroLocal.x, 0f, centroLocal.y);
        // Render meshes are collected because the sources are sprite quads that CollectSources2d
        // turns into build geometry.
        _surface.useGeometry = NavMeshCollectGeometry.RenderMeshes;
        _surface.defaultArea = AreaWalkableRuntime;
        _surface.hideEditorLogs = true;
        _surface.overrideVoxelSize = true;
        // Voxel size 0.1 sets the mesh resolution, and regions under 0.25 square units are
        // discarded.
        _surface.voxelSize = 0.1f;
        _surface.minRegionArea = 0.25f;
        _surface.ignoreNavMeshAgent = true;
        _surface.ignoreNavMeshObstacle = true;

        if (surf.GetComponent<CollectSources2d>() == null)
            surf.gameObject.AddComponent<CollectSources2d>();
        var roots = surf.GetComponent<RootSources2d>();
        if (roots == null)
            roots = surf.gameObject.AddComponent<RootSources2d>();

        _sources = raiz.Find(SourcesName);
        if (_sources == null)
        {
            _sources = new GameObject(SourcesName).transform;
            _sources.SetParent(raiz, false);
        }
        _sources.localPosition = Vector3.zero;
        _sources.localRotation = Quaternion.identity;
        _sources.localScale = Vector3.one;
        SetBakeLayer(_sources.gameObject);
        // Replaces the root list with NavSources alone, so only this hierarchy feeds the bake.
        roots.RootSources = new List<GameObject> { _sources.gameObject };

        AsegurarFloor();
        AsegurarIslaRoot();

        _torresRoot = _sources.Find(TorresName);
        if (_torresRoot == null)
        {
            _torresRoot = new GameObject(TorresName).transform;
            _torresRoot.SetParent(_sources, false);
        }
        SetBakeLayer(_torresRoot.gameObject);
    }

    /// <summary>
    /// The floor quad is 1x1 unit, so its scale is its size in units: radius 20 gives a 40 unit
    /// square around the map center, marked walkable.
    /// </summary>
    private void AsegurarFloor()
    {
        Transform fl = _sources.Find(FloorName);
        if (fl == null)
        {
            fl = new GameObject(FloorName).transform;
            fl.SetParent(_sources, false);
        }

        if (IslaLayout.ZonaNavTodoElMapa)
        {
            float lado = 106f;
            fl.localPosition = Vector3.zero;
            fl.localRotation = Quaternion.identity;
            fl.localScale = new Vector3(lado, lado, 1f);
        }
        else
        {
            var centroLocal = IslaLayout.CentroLocalDeMapa(_mapa);
            float marX = IslaLayout.RadioZonaNavMesh * 2f;
            fl.localPosition = new Vector3(centroLocal.x, centroLocal.y, 0f);
            fl.localRotation = Quaternion.identity;
            fl.localScale = new Vector3(marX, marX, 1f);
        }
        SetBakeLayer(fl.gameObject);

        SpriteRenderer sr = fl.GetComponent<SpriteRenderer>();
        if (sr == null)
            sr = fl.gameObject.AddComponent<SpriteRenderer>();
        sr.sprite = QuadSprite();
        // Alpha 0.02 keeps the quad nearly invisible while it still renders for collection.
        sr.color = new Color(1f, 1f, 1f, 0.02f);
        sr.sortingOrder = -50;

        AsegurarRbKinematic(fl.gameObject);
        var mod = fl.GetComponent<NavMeshModifier>();
        if (mod == null)
            mod = fl.gameObject.AddComponent<NavMeshModifier>();
        mod.overrideArea = true;
        mod.area = AreaWalkableRuntime;
        mod.ignoreFromBuild = false;
    }

    /// <summary>
    /// Creates the island node if needed and fills it right away from the art.
    /// </summary>
    private void AsegurarIslaRoot()
    {
        Transform isla = _sources.Find(IslaName);
        if (isla == null)
        {
            isla = new GameObject(IslaName).transform;
            isla.SetParent(_sources, false);
        }
        SetBakeLayer(isla.gameObject);
        ActualizarIslaDesdeArte();
    }

    /// <summary>Un solo sprite PNG por mapa (posición fija).</summary>
    private void ActualizarIslaDesdeArte()
    {
        // Positions the island node at the map center so every stamp below can use coordinates
        // relative to it.
        if (_sources == null)
            return;
        Transform isla = _sources.Find(IslaName);
        if (isla == null)
            return;

        var centroLocal = IslaLayout.CentroLocalDeMapa(_mapa);
        isla.localPosition = new Vector3(centroLocal.x, centroLocal.y, 0f);
        isla.localRotation = Quaternion.identity;

        // Deletes children from the last index down so indices stay valid, and immediately so the
        // next bake cannot collect old stamps.
        for (int i = isla.childCount - 1; i >= 0; i--)
            DestroyImmediate(isla.GetChild(i).gameObject);

        if (IslaLocalAssets.ExisteSpriteIsla())
        {
            Sprite spr = IslaLocalAssets.CargarSpritePng(IslaLocalAssets.IslaSpritePng, 256f);
            // The PNG shape is used only when its center is transparent; a missing, unloadable or
            // solid PNG falls through to the ring.
            if (spr != null && spr.texture != null && PngTieneHuecoCentral(spr))
            {
                TessellarSpriteComoObstaculo(isla, spr, IslaLayout.DiametroArteIsla);
                return;
            }
        }

        CrearObstaculoAnilloU(isla);
    }

    /// <summary>El centro transparente del PNG permite llegar hasta los portales.</summary>
    private static bool PngTieneHuecoCentral(Sprite spr)
    {
        // Samples the pixel at the center of the sprite's rectangle within the atlas; any
        // exception while reading it counts as no hole.
        try
        {
            Texture2D tex = spr.texture;
            Rect r = spr.textureRect;
            float cx = (r.x + r.width * 0.5f) / tex.width;
            float cy = (r.y + r.height * 0.5f) / tex.height;
            return tex.GetPixelBilinear(cx, cy).a < 0.35f;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Sin PNG o PNG sólido: anillo alrededor del tile, abierto al portal principal.</summary>
    private void CrearObstaculoAnilloU(Transform isla)
    {
        // Example: extR 10 and intR 8 give thick max(0.4, 2) = 2 and mid radius 9; 36 segments are
        // tested every 10 degrees and those in the entrance are skipped.
        float extR = IslaLayout.RadioArenaNavExt;
        float intR = IslaLayout.RadioArenaNavInt;
        float thick = Mathf.Max(0.4f, extR - intR);
        float mid = (extR + intR) * 0.5f;
        const int segs = 36;

        for (int i = 0; i < segs; i++)
        {
            float ang = (i / (float)segs) * Mathf.PI * 2f;
            if (IslaLayout.EstaEnEntradaNav(ang))
                continue;

            GameObject ob = new GameObject("ArenaU_" + i);
            ob.transform.SetParent(isla, false);
            ob.transform.localPosition = new Vector3(Mathf.Cos(ang) * mid, Mathf.Sin(ang) * mid, 0f);
            // Each segment is rotated by its angle, so its x scale (0.88 of the thickness) runs
            // along the radius and its y scale across it.
            ob.transform.localRotation = Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg);
            ob.transform.localScale = new Vector3(thick * 0.88f, thick * 0.55f, 1f);
            SetBakeLayer(ob);
            SpriteRenderer sr = ob.AddComponent<SpriteRenderer>();
            sr.sprite = QuadSprite();
            sr.color = new Color(1f, 0.35f, 0.1f, 0.05f);
            sr.sortingOrder = -49;

            AsegurarRbKinematic(ob);
            var mod = ob.AddComponent<NavMeshModifier>();
            mod.overrideArea = true;
            mod.area = AreaNotWalkableRuntime;
        }

        // Two square tips sit at -90 degrees plus or minus half the entrance angle; an angle of 40
        // gives tips at -110 and -70 degrees.
        float half = IslaLayout.AnguloEntradaNavGrados * Mathf.Deg2Rad;
        float baseAng = -Mathf.PI * 0.5f;
        for (int s = -1; s <= 1; s += 2)
        {
            float ang = baseAng + s * (half * 0.5f);
            GameObject tip = new GameObject("ArenaTip_" + s);
            tip.transform.SetParent(isla, false);
            tip.transform.localPosition = new Vector3(Mathf.Cos(ang) * mid, Mathf.Sin(ang) * mid, 0f);
            tip.transform.localScale = Vector3.one * Mathf.Max(0.55f, thick * 0.5f);
            SetBakeLayer(tip);
            SpriteRenderer sr = tip.AddComponent<SpriteRenderer>();
            sr.sprite = QuadSprite();
            sr.color = new Color(1f, 0.35f, 0.1f, 0.05f);
            sr.sortingOrder = -49;

            AsegurarRbKinematic(tip);
            var mod = tip.AddComponent<NavMeshModifier>();
            mod.overrideArea = true;
            mod.area = AreaNotWalkableRuntime;
        }
    }

    /// <summary>
    /// Splits a square of the given diameter into a 36x36 grid; each cell whose art pixel has alpha
    /// of at least 0.35 becomes a non-walkable quad. Example: diameter 18 gives cells of 0.5 and
    /// quads of 0.575.
    /// </summary>
    private void TessellarSpriteComoObstaculo(Transform isla, Sprite spr, float diametro)
    {
        Texture2D tex = spr.texture;
        const int n = 36;
        float cell = diametro / n;
        float half = diametro * 0.5f;
        Rect r = spr.textureRect;
        float tw = tex.width;
        float th = tex.height;
        // Zero because cell positions are already relative to the island node, which sits on the
        // map center.
        Vector2 centroLocal = Vector2.zero;

        for (int jy = 0; jy < n; jy++)
        for (int ix = 0; ix < n; ix++)
        {
            float lx = -half + (ix + 0.5f) * cell;
            float ly = -half + (jy + 0.5f) * cell;
            // Cells inside the navigable mouth wedge stay open even where the art is opaque.
            if (IslaLayout.EnCuñaBocaNavegable(centroLocal, new Vector2(lx, ly)))
                continue;
            float u = (ix + 0.5f) / n;
            float v = (jy + 0.5f) / n;
            float pixU = (r.x + u * r.width) / tw;
            float pixV = (r.y + v * r.height) / th;
            Color c;
            // A cell whose pixel cannot be read is left walkable.
            try { c = tex.GetPixelBilinear(pixU, pixV); }
            catch { continue; }
            if (c.a < 0.35f)
                continue;

            GameObject ob = new GameObject("Art_" + ix + "_" + jy);
            ob.transform.SetParent(isla, false);
            ob.transform.localPosition = new Vector3(lx, ly, 0f);
            // Quads are 1.15 times the cell so neighbors overlap and leave no walkable seams
            // between them.
            ob.transform.localScale = new Vector3(cell * 1.15f, cell * 1.15f, 1f);
            SetBakeLayer(ob);
            SpriteRenderer sr = ob.AddComponent<SpriteRenderer>();
            sr.sprite = QuadSprite();
            sr.color = new Color(1f, 0.4f, 0.1f, 0.03f);
            sr.sortingOrder = -49;

            AsegurarRbKinematic(ob);
            var mod = ob.AddComponent<NavMeshModifier>();
            mod.overrideArea = true;
            mod.area = AreaNotWalkableRuntime;
        }
    }

    /// <summary>
    /// El NavMesh refleja la forma del GLB importado: coloca un quad "no andable" con los bounds
    /// de cada Renderer activo del GLB, en coordenadas locales de la isla. Si no encuentra el GLB
    /// o ningún renderer sirve, devuelve false.
    /// </summary>
    private bool TessellarGlbBounds(Transform isla)
    {
        // Buscamos el renderer raíz del GLB en el MapaVisual.
        Transform mapaRaiz = transform;
        IslaMapaVisual visual = mapaRaiz != null ? mapaRaiz.GetComponent<IslaMapaVisual>() : null;
        Transform glbRoot = null;
        if (visual != null)
        {
            // Visual contenedor principal (mantiene el nombre histórico).
            Transform vroot = mapaRaiz.Find("IslaVisualRoot_v24FitPng");
            if (vroot == null) vroot = mapaRaiz.Find("IslaVisualRoot_v23FitPng");
            if (vroot == null) vroot = mapaRaiz.Find("IslaVisualRoot_v22FitPng");
            if (vroot == null) vroot = mapaRaiz.Find("IslaVisualRoot_v21Art");
            // Fallback genérico: cualquier child cuyo nombre empiece con IslaVisualRoot.
            if (vroot == null)
            {
                for (int i = 0; i < mapaRaiz.childCount; i++)
                {
                    Transform c = mapaRaiz.GetChild(i);
                    if (c != null && c.name.StartsWith("IslaVisualRoot"))
                    {
                        vroot = c;
                        break;
                    }
                }
            }
            if (vroot != null)
                glbRoot = vroot.Find("IslaGlbHold");
        }
        if (glbRoot == null) return false;

        Renderer[] rs = glbRoot.GetComponentsInChildren<Renderer>(true);
        if (rs == null || rs.Length == 0) return false;

        int stamped = 0;
        for (int i = 0; i < rs.Length; i++)
        {
            Renderer r = rs[i];
            if (r == null || !r.enabled) continue;
            Bounds b = r.bounds;
            // Convertir bounds a coordenadas locales de la isla.
            Vector3 lmin = isla.InverseTransformPoint(b.min);
            Vector3 lmax = isla.InverseTransformPoint(b.max);
            float cx = (lmin.x + lmax.x) * 0.5f;
            float cy = (lmin.y + lmax.y) * 0.5f;
            float sx = Mathf.Abs(lmax.x - lmin.x);
            float sy = Mathf.Abs(lmax.y - lmin.y);
            if (sx < 0.15f && sy < 0.15f) continue;

            GameObject ob = new GameObject("GlbBound_" + i);
            ob.transform.SetParent(isla, false);
            ob.transform.localPosition = new Vector3(cx, cy, 0f);
            ob.transform.localScale = new Vector3(Mathf.Max(0.4f, sx), Mathf.Max(0.4f, sy), 1f);
            SetBakeLayer(ob);
            SpriteRenderer sr = ob.AddComponent<SpriteRenderer>();
            sr.sprite = QuadSprite();
            sr.color = new Color(1f, 0.4f, 0.1f, 0.03f);
            sr.sortingOrder = -49;

            AsegurarRbKinematic(ob);
            var mod = ob.AddComponent<NavMeshModifier>();
            mod.overrideArea = true;
            mod.area = AreaNotWalkableRuntime;
            stamped++;
        }
        return stamped > 0;
    }

    /// <summary>Stamp circular amplio cubriendo todo el GLB.</summary>
    private void CrearDiscoObstaculo(Transform isla, float radio)
    {
        GameObject ob = new GameObject("GlbDisco");
        ob.transform.SetParent(isla, false);
        ob.transform.localPosition = Vector3.zero;
        ob.transform.localScale = Vector3.one * (radio * 2f);
        SetBakeLayer(ob);
        SpriteRenderer sr = ob.AddComponent<SpriteRenderer>();
        sr.sprite = QuadSprite();
        sr.color = new Color(1f, 0.4f, 0.1f, 0.03f);
        sr.sortingOrder = -49;

        AsegurarRbKinematic(ob);
        var mod = ob.AddComponent<NavMeshModifier>();
        mod.overrideArea = true;
        mod.area = AreaNotWalkableRuntime;
    }

    [System.Obsolete("Usar ActualizarIslaDesdeArte")]
    private void ActualizarIslaU() => ActualizarIslaDesdeArte();

    /// <summary>
    /// Rebuilds the tower blockers from scratch on each bake: only towers with hp above zero on
    /// this map get a square of side tr * 2 at their slot.
    /// </summary>
    private void ActualizarTorres()
    {
        if (_torresRoot == null)
            return;
        for (int i = _torresRoot.childCount - 1; i >= 0; i--)
            DestroyImmediate(_torresRoot.GetChild(i).gameObject);

        float tr = 1.5999999f;
        foreach (var torre in TorreIsla.Todas)
        {
            if (torre == null || torre.hp <= 0)
                continue;
            if (!MapaRutas.MismoCodigo(torre.mapaActual, _mapa))
                continue;

            Vector3 lp = IslaLayout.PosSlotLocal(_mapa, torre.slot);
            GameObject ob = new GameObject("TorreNav_" + torre.slot);
            ob.transform.SetParent(_torresRoot, false);
            ob.transform.localPosition = new Vector3(lp.x, lp.y, 0f);
            ob.transform.localScale = Vector3.one * (tr * 2f);
            SetBakeLayer(ob);
            SpriteRenderer sr = ob.AddComponent<SpriteRenderer>();
            sr.sprite = QuadSprite();
            sr.color = new Color(0.2f, 0.2f, 1f, 0.05f);
            sr.sortingOrder = -48;

            AsegurarRbKinematic(ob);
            var mod = ob.AddComponent<NavMeshModifier>();
            mod.overrideArea = true;
            mod.area = AreaNotWalkableRuntime;
        }
    }

    private static void SetBakeLayer(GameObject go)
    {
        if (go != null)
            go.layer = BakeLayer;
    }

    /// <summary>
    /// Makes the source object a kinematic body with simulation off, so it takes no part in
    /// physics.
    /// </summary>
    private static void AsegurarRbKinematic(GameObject go)
    {
        var rb = go.GetComponent<Rigidbody2D>();
        if (rb == null)
            rb = go.AddComponent<Rigidbody2D>();
        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.simulated = false;
    }

    /// <summary>
    /// Pixels per unit equal the texture width, making the sprite exactly 1x1 world unit so every
    /// stamp's scale is its size; the cached sprite is reused unless that width changes.
    /// </summary>
    private static Sprite QuadSprite()
    {
        Texture2D wt = Texture2D.whiteTexture;
        float ppu = Mathf.Max(1f, wt.width);
        if (_sprQuad != null && Mathf.Approximately(_sprQuadPpu, ppu))
            return _sprQuad;
        _sprQuadPpu = ppu;
        _sprQuad = Sprite.Create(wt, new Rect(0, 0, wt.width, wt.height), new Vector2(0.5f, 0.5f), ppu);
        _sprQuad.name = "NavQuad1x1";
        return _sprQuad;
    }

    /// <summary>Crea una sola vez un NavMeshAgent deshabilitado y oculto que persiste entre escenas.</summary>
    private static void AsegurarDummyAgent()
    {
        // The static flag stops repeated searches; a name search first reuses an agent object that
        // already exists.
        if (_dummyAgentOk)
            return;
        if (GameObject.Find("__NavMeshDummyAgent") == null)
        {
            var go = new GameObject("__NavMeshDummyAgent");
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            var ag = go.AddComponent<NavMeshAgent>();
            ag.updateRotation = false;
            ag.updateUpAxis = false;
            ag.enabled = false;
        }
        _dummyAgentOk = true;
    }
}
