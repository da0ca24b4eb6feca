/*
 * Decides for each loot object whether the local player may see it, and fades its renderers and
 * canvases to match. VisibilidadPorVision polls every 0.35 s of unscaled time. It works out which
 * map the loot belongs to and compares that map with the player's map. It hides loot within
 * RadioLibreMision of an active mission point, and defers to NieblaVision when fog is active on
 * the map. Every frame it moves _fade toward its target with VisionDifuminado.Avanzar, and calls
 * Aplicar only when the fade moved or _necesitaAplicar is set. VisionDifuminado is shared static
 * code that toggles renderers, sets alpha and prepares canvases.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Oculta loot cuando su mapa no coincide, está lejos de la visión 2D o cerca de un punto de misión activa.
/// Difuminado suave al entrar/salir del radio (sin parpadeo: histéresis + no re-aplicar si ya está igual).
/// </summary>
[DisallowMultipleComponent]
public class VisibilidadPorVision : MonoBehaviour
{
    private Renderer[] _renderers;
    private Canvas[] _canvases;
    /// <summary>
    /// True once the child renderers and canvases are collected; MarcarCacheSucio clears it so the
    /// next Cache() scans the children again.
    /// </summary>
    private bool _cache;
    private bool _wantVisible;
    /// <summary>
    /// Forces Aplicar on the next Update even if the fade did not move; it is set when the target
    /// changes, the cache is rebuilt, or the render state drifts.
    /// </summary>
    private bool _necesitaAplicar = true;

    /// <summary>
    /// Current alpha, from 0 to 1, stepped toward 1 or 0 at 1/Duracion per second.
    /// </summary>
    private float _fade;
    /// <summary>
    /// Unscaled-time accumulator for the 0.35 s visibility poll.
    /// </summary>
    private float _t;
    /// <summary>
    /// While this is empty the loot stays hidden, and each poll tries to resolve it again.
    /// </summary>
    private string _mapaLoot = "";

    /// <summary>
    /// Compared as a squared distance on X and Y only.
    /// </summary>
    private const float RadioLibreMision = 8f;

    private void Awake()
    {
        ForzarOcultarYa();
    }

    private void OnEnable()
    {
        _t = 0f;
        ForzarOcultarYa();
    }

    private void Start()
    {
        ForzarOcultarYa();
        // Starting at 0.25 makes the first poll come about 0.1 s later instead of 0.35 s.
        _t = 0.25f;
    }

    public void ForzarOcultarYa()
    {
        // Forced rescan, so children added since the last cache are hidden too.
        Cache(true);
        ResolverMapaLoot();
        _wantVisible = false;
        _fade = 0f;
        VisionDifuminado.Aplicar(_renderers, _canvases, 0f, false, null);
        _necesitaAplicar = false;
    }

    /// <summary>
    /// Runs one check outside the poll. A hidden result snaps to zero, while a visible result only
    /// flags a reapply and the fade still ramps up over later frames.
    /// </summary>
    public void ForzarVerificar()
    {
        ResolverMapaLoot();
        bool visible = DebeSerVisible();
        _wantVisible = visible;
        if (!visible)
        {
            ForzarOcultarYa();
            return;
        }
        _necesitaAplicar = true;
    }

    private void Cache(bool forzar = false)
    {
        if (_cache && !forzar)
            return;
        // Inactive children are included, so objects activated later are already in the list.
        _renderers = GetComponentsInChildren<Renderer>(true);
        _canvases = GetComponentsInChildren<Canvas>(true);
        _cache = true;
        _necesitaAplicar = true;
    }

    public void MarcarCacheSucio()
    {
        _cache = false;
        _necesitaAplicar = true;
    }

    /// <summary>
    /// Priority order is Cofre.mapa, then Brillo.mapa, then the parent's name when the grandparent
    /// is named "Mapas". If none of these match, the previous value is kept.
    /// </summary>
    private void ResolverMapaLoot()
    {
        Cofre c = GetComponent<Cofre>();
        if (c != null && !string.IsNullOrEmpty(c.mapa))
        {
            _mapaLoot = c.mapa;
            return;
        }
        Brillo b = GetComponent<Brillo>();
        if (b != null && !string.IsNullOrEmpty(b.mapa))
        {
            _mapaLoot = b.mapa;
            return;
        }
        if (transform.parent != null && transform.parent.parent != null &&
            transform.parent.parent.name == "Mapas")
            _mapaLoot = transform.parent.name;
    }

    private void Update()
    {
        // A server with no client has no local player to test against.
        if (NetworkServer.active && !NetworkClient.active)
            return;

        // Unscaled time keeps polling and fading running when Time.timeScale is 0.
        _t += Time.unscaledDeltaTime;
        if (_t >= 0.35f)
        {
            _t = 0f;
            if (string.IsNullOrEmpty(_mapaLoot))
                ResolverMapaLoot();

            bool vis = DebeSerVisible();
            if (vis != _wantVisible)
                _necesitaAplicar = true;
            _wantVisible = vis;

            // Hiding does not ramp: at the poll, a fade of, say, 0.7 jumps straight to 0.
            if (!_wantVisible && _fade > 0.02f)
            {
                ForzarOcultarYa();
                return;
            }

            // Catches renderers whose enabled flag no longer matches the fade, so they get
            // reapplied.
            if (EstadoRenderDesincronizado())
                _necesitaAplicar = true;
        }

        float prev = _fade;
        _fade = VisionDifuminado.Avanzar(_fade, _wantVisible, Time.unscaledDeltaTime);
        // When the fade is at rest at 0 or 1, MoveTowards returns the same value, so nothing is
        // reapplied.
        if (Mathf.Abs(prev - _fade) < 0.0005f && !_necesitaAplicar)
            return;

        Cache();
        VisionDifuminado.Aplicar(_renderers, _canvases, _fade);
        _necesitaAplicar = false;
    }

    /// <summary>Detecta renderers o canvases cuyo estado encendido no coincide con el difuminado actual.</summary>
    private bool EstadoRenderDesincronizado()
    {
        Cache();
        // Aplicar turns mesh renderers on only above 0.55. For fades between 0.02 and 0.55 this
        // therefore reports a mismatch, which sets the reapply flag.
        bool want = _fade > 0.02f;
        if (_renderers != null)
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer r = _renderers[i];
                if (r != null && r.enabled != want)
                    return true;
            }
        }
        if (_canvases != null)
        {
            for (int i = 0; i < _canvases.Length; i++)
            {
                if (_canvases[i] != null && _canvases[i].enabled != want)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks run in order: player and map known, loot map resolved, same map code, away from any
    /// mission point, then fog.
    /// </summary>
    private bool DebeSerVisible()
    {
        JugadorDatos local = JugadorDatos.localJugador;
        if (local == null || string.IsNullOrEmpty(local.mapaActual))
            return false;
        if (string.IsNullOrEmpty(_mapaLoot))
            return false;
        if (!MapaRutas.MismoCodigo(local.mapaActual, _mapaLoot))
            return false;

        if (CercaDePuntoMisionUbicacion())
            return false;

        if (!NieblaVision.ActivaEnMapaActual())
            return true;
        // The current target is passed so the fog check can use it for hysteresis.
        return NieblaVision.EstaEnVisionConHisteresis(transform.position, _wantVisible);
    }

    private bool CercaDePuntoMisionUbicacion()
    {
        Vector3 lootW = transform.position;

        // Both the coordinates mission and the level mission are checked; either one can hide the
        // loot.
        MisionDatos coordenadas = MisionesServicio.Instance != null
            ? MisionesServicio.Instance.MisionCoordenadasActiva()
            : null;
        if (coordenadas != null && MapaRutas.MismoCodigo(coordenadas.mapa, _mapaLoot))
        {
            MisionPunto p = coordenadas.PuntoActual();
            Transform mapa = MapasDesdeAdmin.Buscar(coordenadas.mapa);
            if (p != null && mapa != null)
            {
                // The point is local to the map transform. For example, loot 3 and 4 units away on
                // X and Y gives 25 ≤ 64 and is hidden, while 6 and 6 gives 72 and is not.
                Vector3 w = mapa.TransformPoint(new Vector3(p.x, p.y, 0f));
                float dx = lootW.x - w.x;
                float dy = lootW.y - w.y;
                if (dx * dx + dy * dy <= RadioLibreMision * RadioLibreMision)
                    return true;
            }
        }

        MisionNivelServicio lvl = MisionNivelServicio.Instance;
        if (lvl != null && lvl.EstaActiva && MapaRutas.MismoCodigo(lvl.mapa, _mapaLoot))
        {
            MisionPunto p = lvl.PuntoActual();
            Transform mapa = MapasDesdeAdmin.Buscar(lvl.mapa);
            if (p != null && mapa != null)
            {
                Vector3 w = mapa.TransformPoint(new Vector3(p.x, p.y, 0f));
                float dx = lootW.x - w.x;
                float dy = lootW.y - w.y;
                if (dx * dx + dy * dy <= RadioLibreMision * RadioLibreMision)
                    return true;
            }
        }

        return false;
    }
}

public static class VisionDifuminado
{
    private static MaterialPropertyBlock _mpb;
    private static readonly int IdColor = Shader.PropertyToID("_Color");
    private static readonly int IdBaseColor = Shader.PropertyToID("_BaseColor");

    public const float Duracion = 0.42f;

    public static float Avanzar(float actual, bool visible, float dt, float duracion = Duracion)
    {
        float objetivo = visible ? 1f : 0f;
        // Duration is floored at 0.05 s. With dt 0.0167 and 0.42 s, each step is about 0.04, so a
        // full ramp takes about 25 frames.
        float spd = 1f / Mathf.Max(0.05f, duracion);
        return Mathf.MoveTowards(actual, objetivo, dt * spd);
    }

    /// <param name="ocultarSpriteCasco">Apaga los sprites que esCasco identifica como casco.</param>
    public static void Aplicar(Renderer[] renderers, Canvas[] canvases, float alpha,
        bool ocultarSpriteCasco = false, System.Func<SpriteRenderer, bool> esCasco = null)
    {
        // Sprites and canvases switch on above 0.02 alpha; meshes use a separate threshold below.
        bool encender = alpha > 0.02f;

        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;

                // Helmet sprites are turned off before any other rule, whatever the alpha.
                if (ocultarSpriteCasco && r is SpriteRenderer spCasco && esCasco != null && esCasco(spCasco))
                {
                    if (spCasco.enabled)
                        spCasco.enabled = false;
                    continue;
                }

                if (r is SpriteRenderer sr)
                {
                    // Overlay sprites never take alpha. They turn off when hidden, and when shown
                    // only selection rings active in the hierarchy are switched back on.
                    if (EsSpriteUiOverlay(sr))
                    {
                        if (!encender)
                        {
                            if (sr.enabled)
                                sr.enabled = false;
                        }
                        else if (EsAnilloSeleccion(sr) && sr.gameObject.activeInHierarchy && !sr.enabled)
                            sr.enabled = true;
                        continue;
                    }

                    if (sr.enabled != encender)
                        sr.enabled = encender;
                    if (encender)
                    {
                        Color c = sr.color;
                        // The color is written only when it differs by more than 0.01.
                        if (Mathf.Abs(c.a - alpha) > 0.01f)
                        {
                            c.a = alpha;
                            sr.color = c;
                        }
                    }
                    continue;
                }

                // Meshes stay off until 0.55, then fade through a property block.
                bool meshEncender = alpha > 0.55f;
                if (r.enabled != meshEncender)
                    r.enabled = meshEncender;
                if (meshEncender)
                    AplicarAlphaMesh(r, alpha);
            }
        }

        if (canvases == null) return;
        for (int i = 0; i < canvases.Length; i++)
        {
            Canvas cv = canvases[i];
            if (cv == null) continue;
            // A CanvasGroup is added if missing, and raycasts and interaction are always disabled
            // on it.
            var cg = cv.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = cv.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = encender ? alpha : 0f;
            cg.blocksRaycasts = false;
            cg.interactable = false;
            if (cv.enabled != encender)
                cv.enabled = encender;
        }
    }

    private static bool EsAnilloSeleccion(SpriteRenderer sr)
    {
        if (sr == null) return false;
        // Matches if the sprite or any ancestor carries one of these names.
        for (Transform t = sr.transform; t != null; t = t.parent)
        {
            string n = t.name;
            if (n == "MarcoSeleccionado" || n == "Circle" || n.StartsWith("MarcoSelec"))
                return true;
        }
        return false;
    }

    private static bool EsSpriteUiOverlay(SpriteRenderer sr)
    {
        if (sr == null) return false;
        for (Transform t = sr.transform; t != null; t = t.parent)
        {
            string n = t.name;
            // Substring match against the names of the sprite and every ancestor.
            if (n.Contains("Insignia") || n.Contains("Marco") || n.Contains("Circle")
                || n.Contains("Anillo") || n.Contains("Texto") || n.Contains("Rango")
                || n.Contains("Barra") || n.Contains("Canvas")
                || n.Contains("CubiertasSlots") || n.Contains("LootDestello") || n.Contains("FuegoDanio"))
                return true;
        }
        return false;
    }

    private static void AplicarAlphaMesh(Renderer r, float alpha)
    {
        // Near full alpha the fade's property block is dropped, so the material's own color shows.
        if (alpha >= 0.98f)
        {
            if (r.HasPropertyBlock()) r.SetPropertyBlock(null);
            return;
        }
        // One static block is reused. GetPropertyBlock first loads this renderer's existing
        // values, so its other properties survive.
        if (_mpb == null) _mpb = new MaterialPropertyBlock();
        r.GetPropertyBlock(_mpb);
        Color baseC = Color.white;
        baseC.a = alpha;
        // The color is set under both _BaseColor and _Color so a shader using either one gets the
        // alpha; the RGB is forced to white.
        _mpb.SetColor(IdBaseColor, baseC);
        _mpb.SetColor(IdColor, baseC);
        r.SetPropertyBlock(_mpb);
    }
}
