/*
 * Decides on the client whether a networked NPC is shown, and fades its child renderers, canvases
 * and 2D colliders in or out. The NPC's map comes from the synced mapaAsignado, then from
 * NPCBarco.mapaActual, then from a parent sitting under an object named "Mapas". ReubicarEnMapa
 * reparents the NPC under that map's transform. VerificarVisibilidad sets _wantVisible and
 * _forzarOculto from the local player's map, bonus-map privacy and the NieblaVision ellipse.
 * Update steps _fade toward that target and pushes it through VisionDifuminado.Aplicar, while
 * _necesitaAplicar forces a repaint even when the fade has not moved.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Visibilidad de NPC por mapa.
/// </summary>
public class NPCVisibilidad : NetworkBehaviour
{
    /// <summary>
    /// Map code set by the server; on clients the hook reparents the NPC and re-evaluates
    /// visibility whenever it changes.
    /// </summary>
    [SyncVar(hook = nameof(OnMapaAsignadoChanged))]
    public string mapaAsignado;

    /// <summary>
    /// Cached child components, including inactive ones, rebuilt lazily by
    /// CacheComponentesSiHaceFalta when _cacheSucio is set.
    /// </summary>
    private Renderer[] renderers;
    private Canvas[] canvases;
    private Collider2D[] colliders;
    /// <summary>
    /// Target visibility from the last VerificarVisibilidad; _forzarOculto overrides it and keeps
    /// the fade target at 0 regardless.
    /// </summary>
    private bool _wantVisible;
    private bool _forzarOculto;
    private bool _ocultarCascoPng;
    /// <summary>
    /// Si es true hay que volver a cachear renderers, canvases y colliders hijos.
    /// </summary>
    private bool _cacheSucio = true;
    /// <summary>True si hay que repintar aunque el fade coincida.</summary>
    private bool _necesitaAplicar = true;
    /// <summary>
    /// Current fade from 0 (hidden) to 1 (visible), advanced with unscaled time so it keeps moving
    /// when timeScale is 0.
    /// </summary>
    private float _fade;
    /// <summary>
    /// Seconds accumulated since the last visibility check in Update.
    /// </summary>
    private float _tCheck;

    /// <summary>
    /// Starts hidden at fade 0 with a dirty cache, so the first Apply pass repaints every child.
    /// </summary>
    private void Awake()
    {
        MarcarCacheSucio();
        _wantVisible = false;
        _fade = 0f;
        _necesitaAplicar = true;
    }

    /// <summary>Llamar al mover el NPC entre jerarquías o tras SetActive.</summary>
    public void MarcarCacheSucio()
    {
        _cacheSucio = true;
        _necesitaAplicar = true;
    }

    /// <summary>Tras reubicar en otro mapa en caliente: re-evalúa y, si debe ocultarse, corta el fade.</summary>
    public void ForzarVerificar()
    {
        MarcarCacheSucio();
        VerificarVisibilidad();
        // Without a local player VerificarVisibilidad returned before touching _wantVisible, so
        // only a repaint is requested.
        if (JugadorDatos.localJugador == null)
        {
            _necesitaAplicar = true;
            return;
        }
        if (!_wantVisible || _forzarOculto)
        {
            ForzarOcultarYa();
            return;
        }
        _necesitaAplicar = true;
    }

    private void CacheComponentesSiHaceFalta()
    {
        // The null check makes the first call build the cache even if the flag was somehow
        // cleared.
        if (!_cacheSucio && renderers != null)
            return;

        // Passing true includes inactive children, so objects enabled later are already in the
        // arrays.
        Renderer[] all = GetComponentsInChildren<Renderer>(true);
        System.Collections.Generic.List<Renderer> flat = new System.Collections.Generic.List<Renderer>(all.Length);
        for (int i = 0; i < all.Length; i++)
        {
            Renderer r = all[i];
            if (r == null)
                continue;
            flat.Add(r);
        }

        renderers = flat.ToArray();
        canvases = GetComponentsInChildren<Canvas>(true);
        colliders = GetComponentsInChildren<Collider2D>(true);
        _cacheSucio = false;
        // Freshly cached components have never been painted with the current fade.
        _necesitaAplicar = true;
    }

    void Start()
    {
        MarcarCacheSucio();
        VerificarVisibilidad();
        // Hides instantly so no sprite shows for a frame before the first Update.
        ForzarOcultarYa();
    }

    public override void OnStartClient()
    {
        MarcarCacheSucio();
        VerificarVisibilidad();
        ForzarOcultarYa();
        // StartCoroutine needs an active GameObject; inactive NPCs are placed later by the SyncVar
        // hook instead.
        if (gameObject.activeInHierarchy)
            StartCoroutine(EsperarYUbicar());
    }

    /// <summary>
    /// Oculta sin fundido para evitar el primer frame con sprite visible (parpadeo al entrar al mapa).
    /// </summary>
    private void ForzarOcultarYa()
    {
        // Snaps to zero fade only when the NPC should be hidden; a visible target is left for
        // Update to fade in.
        CacheComponentesSiHaceFalta();
        if (!_wantVisible || _forzarOculto)
        {
            _fade = 0f;
            VisionDifuminado.Aplicar(renderers, canvases, 0f, _ocultarCascoPng, EsSpriteCascoNpc);
            ActualizarColliders(false);
            _necesitaAplicar = false;
        }
        else
            _necesitaAplicar = true;
    }

    void Update()
    {
        // A server with no local client has nothing to render.
        if (NetworkServer.active && !NetworkClient.active)
            return;

        // Steady means hidden, fully faded out and nothing pending; checks then run every 1.4 s
        // instead of every 0.75 s.
        bool steady = !_wantVisible && _fade <= 0.001f && !_necesitaAplicar;
        float interval = steady ? 1.4f : 0.75f;
        _tCheck += Time.unscaledDeltaTime;
        if (_tCheck >= interval)
        {
            _tCheck = 0f;
            VerificarVisibilidad();
            // Once the fade is within 0.02 of its target, the real enabled flags are compared
            // against it, and any mismatch forces one more repaint.
            if (!(Mathf.Abs(_fade - (_wantVisible && !_forzarOculto ? 1f : 0f)) > 0.02f) && !steady &&
                EstadoRenderDesincronizado())
                _necesitaAplicar = true;
        }

        // A steady hidden NPC skips fading and painting entirely.
        if (steady && !_wantVisible)
            return;

        float prevFade = _fade;
        bool wantStep = _wantVisible && !_forzarOculto;
        _fade = VisionDifuminado.Avanzar(_fade, wantStep, Time.unscaledDeltaTime, VisionDifuminado.Duracion);

        // Changes below 0.0005 are ignored unless a repaint is pending, so a settled fade at 0 or
        // 1 stops calling Aplicar every frame.
        if (Mathf.Abs(prevFade - _fade) < 0.0005f && !_necesitaAplicar)
            return;

        CacheComponentesSiHaceFalta();
        VisionDifuminado.Aplicar(renderers, canvases, _fade, _ocultarCascoPng, EsSpriteCascoNpc);
        // Colliders only become active once the NPC is more than about a third faded in.
        ActualizarColliders(_fade > 0.35f);
        _necesitaAplicar = false;
    }

    /// <summary>Comprueba que los renderers y canvases coincidan con el fade actual.</summary>
    private bool EstadoRenderDesincronizado()
    {
        CacheComponentesSiHaceFalta();
        // Expected states for this fade: sprites and canvases on above 0.02, other renderers on
        // above 0.55; at fade 0.3, sprites should be enabled and meshes disabled.
        bool wantVisual = _fade > 0.02f;
        bool wantMalla = _fade > 0.55f;
        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                    continue;
                // Helmet sprites that must be hidden count as out of sync whenever they are
                // enabled, whatever the fade.
                if (_ocultarCascoPng && r is SpriteRenderer sr && EsSpriteCascoNpc(sr))
                {
                    if (sr.enabled)
                        return true;
                    continue;
                }
                if (r is SpriteRenderer && r.enabled != wantVisual)
                    return true;
                if (!(r is SpriteRenderer) && r.enabled != wantMalla)
                    return true;
            }
        }

        if (canvases != null)
        {
            for (int i = 0; i < canvases.Length; i++)
            {
                if (canvases[i] == null)
                    continue;
                if (canvases[i].enabled != wantVisual)
                    return true;
            }
        }

        return false;
    }

    void VerificarVisibilidad()
    {
        // Checks run in order: forced hide, local player and map, this NPC's map, same map code,
        // bonus privacy, fog circle.
        CacheComponentesSiHaceFalta();
        var diseño = GetComponent<NpcDiseño>();
        _ocultarCascoPng = diseño != null && diseño.DebeOcultarSpriteCasco;

        var npcBarco = GetComponent<NPCBarco>();
        // Barbosa de red y trasladadores: siempre ocultos salvo bajo BarbosaLocal.
        if (npcBarco != null && GetComponentInParent<BarbosaLocal>() == null &&
            (npcBarco.esTrasladador || string.Equals(npcBarco.nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase)))
        {
            // Flagged for repaint rather than hidden instantly, so Update fades it out.
            _forzarOculto = true;
            _wantVisible = false;
            TortugaHub.OcultarSiBarbosaDeRed(npcBarco);
            ActualizarColliders(false);
            _necesitaAplicar = true;
            return;
        }

        _forzarOculto = false;

        var local = JugadorDatos.localJugador;
        // With no local player or no player map, the previous target is kept unchanged.
        if (local == null) return;

        string miMapaLocal = local.MapaEfectivo();
        if (string.IsNullOrEmpty(miMapaLocal)) return;

        string miMapa = MapaDeEsteNpc();
        if (string.IsNullOrEmpty(miMapa))
        {
            // Sin mapa asignado: ocultar.
            _wantVisible = false;
            _necesitaAplicar = true;
            return;
        }

        // On a different map the NPC is hidden at once, with no fade, and its GLB model is
        // deactivated.
        if (!MapaRutas.MismoCodigo(miMapaLocal, miMapa))
        {
            _wantVisible = false;
            ActualizarColliders(false);
            GetComponent<NpcDiseño>()?.SetModeloGlbActivo(false);
            ForzarOcultarYa();
            return;
        }

        // Mapa bono: NPC del dueño no visibles para otros.
        if (npcBarco != null &&
            MapaRutas.DebeOcultarPorPrivacidadBono(miMapa, npcBarco.bonoDueñoUsuarioId))
        {
            _wantVisible = false;
            ActualizarColliders(false);
            _necesitaAplicar = true;
            GetComponent<NpcDiseño>()?.SetModeloGlbActivo(false);
            return;
        }

        GetComponent<NpcDiseño>()?.IntentarCargarPendienteSiVisible();
        // The previous state feeds the hysteresis, so a visible NPC needs to move further out
        // before it hides.
        bool estabaVisible = _wantVisible;
        // Sin niebla activa en el mapa actual, los actores nunca quedan ocultos por círculo.
        bool inVision = !NieblaVision.ActivaEnMapaActual() ||
                        NieblaVision.EstaEnVisionConHisteresis(transform.position, estabaVisible);

        // GLB activos aunque estén fuera del radio.
        GetComponent<NpcDiseño>()?.SetModeloGlbActivo(true);

        // A repaint is requested only when the target actually flips.
        if (estabaVisible != inVision)
            _necesitaAplicar = true;
        _wantVisible = inVision;
    }

    void ActualizarColliders(bool want)
    {
        // Before the first cache build there are no colliders to touch; only flags that differ are
        // written.
        if (colliders == null) return;
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] == null) continue;
            if (colliders[i].enabled != want)
                colliders[i].enabled = want;
        }
    }

    /// <summary>
    /// Walks from the sprite up to the root; any ancestor whose name contains one of the UI words
    /// marks it as not a helmet. Example: a sprite under "BarraVida" returns false, while a sprite
    /// with no such ancestor returns true.
    /// </summary>
    private static bool EsSpriteCascoNpc(SpriteRenderer sr)
    {
        Transform t = sr.transform;
        while (t != null)
        {
            string n = t.name;
            if (n.Contains("Canvas") || n.Contains("Barra") || n.Contains("Marco") ||
                n.Contains("Circle") || n.Contains("Insignia") || n.Contains("Texto") ||
                n.Contains("Anillo") || n.Contains("Rango"))
                return false;
            t = t.parent;
        }

        return true;
    }

    string MapaDeEsteNpc()
    {
        // Priority: synced map code, then NPCBarco.mapaActual, then the name of a parent that sits
        // directly under "Mapas", else an empty string.
        string fromNet = mapaAsignado;
        if (string.IsNullOrEmpty(fromNet))
        {
            var nb = GetComponent<NPCBarco>();
            if (nb != null && !string.IsNullOrEmpty(nb.mapaActual))
                fromNet = nb.mapaActual;
        }

        if (!string.IsNullOrEmpty(fromNet))
            return fromNet;

        if (transform.parent != null &&
            transform.parent.parent != null &&
            transform.parent.parent.name == "Mapas")
            return transform.parent.name;

        return "";
    }

    System.Collections.IEnumerator EsperarYUbicar()
    {
        // Waits for a map code for up to 8 seconds of scaled time, then places the NPC anyway;
        // ReubicarEnMapa returns early if none arrived.
        float t = 0f;
        // El SyncVar del mapa puede llegar después de OnStartClient.
        while (string.IsNullOrEmpty(MapaDeEsteNpc()) && t < 8f)
        {
            t += Time.deltaTime;
            yield return null;
        }

        ReubicarEnMapa();
        MarcarCacheSucio();
        VerificarVisibilidad();
        ForzarOcultarYa();
    }

    void OnMapaAsignadoChanged(string oldValue, string newValue)
    {
        // Reparenting happens first, so the component cache and the map checks see the new
        // hierarchy.
        ReubicarEnMapa();
        MarcarCacheSucio();
        VerificarVisibilidad();
        if (!_wantVisible || _forzarOculto)
            ForzarOcultarYa();
        else
            _necesitaAplicar = true;
    }

    void ReubicarEnMapa()
    {
        string mapName = MapaDeEsteNpc();
        if (string.IsNullOrEmpty(mapName)) return;

        Transform target = MapasDesdeAdmin.Buscar(mapName);
        // Mapa bono: la instancia puede no existir aún al llegar el SyncVar;
        // se asegura y se reintenta antes de ubicar este NPC.
        if (target == null && MapaBonoInstancia.EsInstancia(mapName))
        {
            // Only a positive user id is used to create the bonus instance before looking it up
            // again.
            int uid = MapaBonoInstancia.IdUsuarioDeCodigo(mapName);
            if (uid > 0)
                MapaBonoInstancia.Asegurar(uid);
            target = MapasDesdeAdmin.Buscar(mapName);
        }

        if (target == null) return;
        // An NPC already under the target keeps its local position untouched.
        if (transform.parent == target) return;

        // Passing false keeps the local values, so the NPC takes its old local offset relative to
        // the new map; z is then flattened to 0.
        transform.SetParent(target, false);
        var p = transform.localPosition;
        p.z = 0f;
        transform.localPosition = p;
    }
}
