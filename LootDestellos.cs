/*
 * Draws a client-side sparkle, smoke, rainbow or fire effect around a prop that has a
 * SpriteRenderer. Each frame, Update first checks that the effect should run and that the prop's
 * sprite is visible. It then refreshes a glow halo for rainbow and fire modes. After that it
 * either drops world-space trail particles along the distance moved (estela) or, on a randomized
 * cooldown, spawns child sprites that fade out in their own coroutines. Spawned children are
 * tracked in _vivos, and the halo pair in _halo/_nucleo, so LimpiarTodos can destroy them all at
 * once on hide, disable or destroy. The static helpers add or remove the component, and the parse
 * helpers turn config strings into the mode, tone and color that AplicarConfig takes.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Destellos estilo "item especial" para props vendibles del Caja de Caos:
/// chispas blancas o destellos dorados con halo suave, parpadeo rápido.
/// Solo corre en el cliente (y en host de una sola copia).
///
/// Las chispas se separan de la silueta del sprite
/// para que se vean dentro Y fuera de la imagen. La intensidad controla cuántas
/// salen a la vez; el tamaño controla qué tan lejos y qué tan grandes.
/// </summary>
[DisallowMultipleComponent]
public class LootDestellos : MonoBehaviour
{
    /// <summary>
    /// Within this class estilo is read only by Asegurar, which uses it to pick colorBase; the
    /// emission code branches on modo and tono instead.
    /// </summary>
    public enum Estilo { Amarillo, Blanco, CofreEvento, CofreNormal, CofreLoot, BrilloLoot }
    /// <summary>
    /// Destello spawns star sparks and Humo spawns smoke clouds; Arcoiris cycles hue and Fuego uses
    /// flame colors, and both of these also get the glow halo.
    /// </summary>
    public enum ModoFx { Destello, Humo, Arcoiris, Fuego }
    public enum TonoFx { Claro, Oscuro }

    /// <summary>Escala mínima (0.2×).</summary>
    public const float TamanoMin = 0.2f;
    /// <summary>Escala máxima (12×).</summary>
    public const float TamanoMax = 12f;
    /// <summary>
    /// Most formulas normalize intensidad as intensidad / IntensidadMax, giving a 0–1 factor.
    /// </summary>
    public const float IntensidadMin = 0.1f;
    public const float IntensidadMax = 3f;

    [Range(TamanoMin, TamanoMax)] public float tamano = 1.35f;
    [Range(IntensidadMin, IntensidadMax)] public float intensidad = 1f;
    /// <summary>
    /// This default is the same color Asegurar assigns for Amarillo.
    /// </summary>
    public Color colorBase = new Color(1f, 0.82f, 0.29f, 1f);
    public Estilo estilo = Estilo.Amarillo;
    public ModoFx modo = ModoFx.Destello;
    public TonoFx tono = TonoFx.Claro;
    /// <summary>
    /// When true, Update skips the timed child sparks and emits world-space particles spaced along
    /// the prop's movement instead.
    /// </summary>
    public bool estela;

    /// <summary>
    /// Seconds left before the next burst of child sparks.
    /// </summary>
    float _cd;
    /// <summary>
    /// Child sparks or smoke still fading; Fade removes each one when it ends.
    /// </summary>
    readonly List<GameObject> _vivos = new List<GameObject>(12);
    /// <summary>
    /// Travelled distance carried between frames that has not yet been used up by a trail step.
    /// </summary>
    float _distAcum;
    /// <summary>
    /// Renderer whose bounds and sorting layer/order the spawned effects are based on.
    /// </summary>
    SpriteRenderer _refSr;
    bool _listo;
    /// <summary>
    /// Position at the end of the previous Update; every return path refreshes it, so actual minus
    /// this is only the last frame's motion.
    /// </summary>
    Vector3 _prevWorld;
    SpriteRenderer _halo;
    SpriteRenderer _nucleo;

    /// <summary>
    /// Cached prop renderer; when it is disabled, the whole effect is cleared.
    /// </summary>
    SpriteRenderer _srPropio;

    /// <summary>
    /// Reuses an existing component rather than adding a second one, but always overwrites
    /// colorBase, replacing any color set earlier through AplicarConfig.
    /// </summary>
    public static void Asegurar(GameObject go, Estilo estilo)
    {
        if (go == null) return;
        var fx = go.GetComponent<LootDestellos>();
        if (fx == null) fx = go.AddComponent<LootDestellos>();
        fx.estilo = estilo;
        // Cofres normales y de loot brillan en blanco; el cofre de evento, en el dorado de su tinte.
        if (estilo == Estilo.Blanco || estilo == Estilo.CofreNormal || estilo == Estilo.CofreLoot)
        {
            fx.colorBase = Color.white;
        }
        else if (estilo == Estilo.CofreEvento)
        {
            fx.colorBase = new Color(1f, 0.72f, 0.08f, 1f);
        }
        else
        {
            fx.colorBase = new Color(1f, 0.82f, 0.29f, 1f);
        }
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, at which point OnDisable/OnDestroy clean up
    /// the spawned children.
    /// </summary>
    public static void Quitar(GameObject go)
    {
        if (go == null) return;
        var fx = go.GetComponent<LootDestellos>();
        if (fx != null) Destroy(fx);
    }

    /// <summary>Tamaño (0.2–12) e intensidad (0.1–3), recortados a sus rangos.</summary>
    public void AplicarConfig(float tamanoCfg, float intensidadCfg, Color colorCfg)
        => AplicarConfig(tamanoCfg, intensidadCfg, colorCfg, modo, tono);

    /// <summary>
    /// Out-of-range values are clamped (tamanoCfg 20 becomes 12). A color with alpha at or below
    /// 0.01 leaves colorBase unchanged, so a transparent color means "keep current".
    /// </summary>
    public void AplicarConfig(float tamanoCfg, float intensidadCfg, Color colorCfg, ModoFx modoCfg, TonoFx tonoCfg)
    {
        tamano = Mathf.Clamp(tamanoCfg, TamanoMin, TamanoMax);
        intensidad = Mathf.Clamp(intensidadCfg, IntensidadMin, IntensidadMax);
        modo = modoCfg;
        tono = tonoCfg;
        if (colorCfg.a > 0.01f) colorBase = colorCfg;
    }

    /// <summary>
    /// Spanish and English aliases, ignoring case and surrounding whitespace; null, blank or
    /// unknown text falls back to Destello.
    /// </summary>
    public static ModoFx ParseModo(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return ModoFx.Destello;
        s = s.Trim().ToLowerInvariant();
        if (s == "humo" || s == "smoke") return ModoFx.Humo;
        if (s == "arcoiris" || s == "rainbow" || s == "multicolor") return ModoFx.Arcoiris;
        if (s == "fuego" || s == "fire" || s == "llamas") return ModoFx.Fuego;
        return ModoFx.Destello;
    }

    public static TonoFx ParseTono(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return TonoFx.Claro;
        s = s.Trim().ToLowerInvariant();
        if (s == "oscuro" || s == "dark") return TonoFx.Oscuro;
        return TonoFx.Claro;
    }

    /// <summary>
    /// Requires exactly six hex digits, with the '#' optional, so three- or eight-digit forms fail
    /// the length check; alpha is forced to 1.
    /// </summary>
    public static bool TryParseHex(string hex, out Color c)
    {
        c = Color.white;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        hex = hex.Trim();
        if (hex[0] == '#') hex = hex.Substring(1);
        if (hex.Length != 6) return false;
        if (!ColorUtility.TryParseHtmlString("#" + hex, out c)) return false;
        c.a = 1f;
        return true;
    }

    /// <summary>
    /// Hue speed runs from 0.25 to 0.9 cycles per second with intensity; for example, intensidad
    /// 1.5 gives factor 0.5 and speed 0.575. Repeat wraps the result into 0–1, so desfase 0.5 gives
    /// the opposite hue.
    /// </summary>
    float HueArcoiris(float desfase)
    {
        float v = Mathf.Lerp(0.25f, 0.9f, Mathf.Clamp01(intensidad / IntensidadMax));
        return Mathf.Repeat(Time.time * v + desfase, 1f);
    }

    /// <summary>
    /// Per-particle color: Arcoiris adds a random offset of up to half a cycle, Fuego picks a
    /// random flame shade, and other modes start from colorBase, pulled 72% (smoke) or 55% toward
    /// near-black when dark, or 18% toward white when light.
    /// </summary>
    Color ColorEmitido()
    {
        if (modo == ModoFx.Arcoiris)
        {
            Color col = Color.HSVToRGB(HueArcoiris(Random.Range(0f, 0.5f)), 0.8f, 1f);
            if (tono == TonoFx.Oscuro) col = Color.Lerp(col, Color.black, 0.35f);
            return col;
        }
        if (modo == ModoFx.Fuego)
            return ColorLlama(Random.value);
        Color baseC = colorBase;
        if (tono == TonoFx.Oscuro)
            baseC = Color.Lerp(baseC, new Color(0.08f, 0.08f, 0.09f, 1f), modo == ModoFx.Humo ? 0.72f : 0.55f);
        else
            baseC = Color.Lerp(baseC, Color.white, 0.18f);
        return baseC;
    }

    void OnEnable()
    {
        // A random start delay of up to 0.2 s keeps props enabled together from bursting in sync;
        // clearing _listo makes Update pick _refSr again.
        _cd = Random.Range(0f, 0.2f);
        _listo = false;
        _prevWorld = transform.position;
    }

    void OnDisable()
    {
        LimpiarTodos();
    }

    void OnDestroy()
    {
        LimpiarTodos();
    }

    /// <summary>
    /// Coroutines are stopped first, so their Fade can no longer remove entries; that is why the
    /// list is destroyed and cleared here directly.
    /// </summary>
    void LimpiarTodos()
    {
        StopAllCoroutines();
        for (int i = 0; i < _vivos.Count; i++)
        {
            if (_vivos[i] != null) Destroy(_vivos[i]);
        }
        _vivos.Clear();
        QuitarHalo();
    }

    void QuitarHalo()
    {
        if (_halo != null) Destroy(_halo.gameObject);
        if (_nucleo != null) Destroy(_nucleo.gameObject);
        _halo = null;
        _nucleo = null;
    }

    /// <summary>
    /// The light is a child at local origin, so it follows and scales with the prop; orden is
    /// passed with _refSr to FxSprites.CopiarCapaDesde (-1 for the halo, 1 for the core).
    /// </summary>
    SpriteRenderer CrearLuz(string nombre, int orden)
    {
        var go = new GameObject(nombre);
        go.transform.SetParent(transform, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = FxSprites.GlowSuave();
        FxSprites.CopiarCapaDesde(_refSr, sr, orden);
        return sr;
    }

    /// <summary>
    /// t = 0 gives pale yellow and t = 1 deep orange-red; t is clamped first.
    /// </summary>
    static Color ColorLlama(float t)
    {
        return Color.Lerp(new Color(1f, 0.93f, 0.55f, 1f), new Color(1f, 0.28f, 0.04f, 1f), Mathf.Clamp01(t));
    }

    /// <summary>
    /// Runs every visible frame; outside Arcoiris/Fuego it only removes leftover lights, so
    /// switching modes cleans up by itself.
    /// </summary>
    void ActualizarHaloArcoiris()
    {
        if (modo != ModoFx.Arcoiris && modo != ModoFx.Fuego)
        {
            if (_halo != null || _nucleo != null) QuitarHalo();
            return;
        }

        if (_halo == null) _halo = CrearLuz("LootLuzHalo", -1);
        if (_nucleo == null) _nucleo = CrearLuz("LootLuzNucleo", 1);

        // Uses the sprite's local bounds because the lights are children and already inherit the
        // prop's scale; dividing by the glow sprite's width turns the target diameter into a
        // scale.
        float areaRef = 1f;
        if (_refSr != null && _refSr.sprite != null)
        {
            var b = _refSr.sprite.bounds.size;
            areaRef = Mathf.Max(0.01f, Mathf.Max(b.x, b.y));
        }
        float spr = Mathf.Max(0.01f, FxSprites.GlowSuave().bounds.size.x);
        float pulso = 1f + 0.12f * Mathf.Sin(Time.time * 9f);
        // Example: a 1-unit sprite with tamano 1.35 gives 1.6 + 0.4725 = 2.0725 units, and the
        // sine pulse varies this between 0.88× and 1.12×.
        float diamHalo = areaRef * (1.6f + 0.35f * tamano) * pulso;
        _halo.transform.localScale = Vector3.one * (diamHalo / spr);
        _nucleo.transform.localScale = Vector3.one * (areaRef * 1.15f * pulso / spr);
        float a = Mathf.Lerp(0.45f, 0.9f, Mathf.Clamp01(intensidad / IntensidadMax));
        Color c1, c2;
        if (modo == ModoFx.Fuego)
        {
            // Seeding the Perlin noise with the instance ID puts each prop's flicker out of phase
            // with the others; the flicker rescales the halo by 0.85–1.2× and sets alpha to
            // 0.6–0.95.
            float flick = Mathf.PerlinNoise(Time.time * 14f, GetInstanceID() * 0.01f);
            _halo.transform.localScale *= 0.85f + 0.35f * flick;
            c1 = ColorLlama(0.75f + 0.25f * flick);
            c2 = ColorLlama(0.1f * flick);
            a = Mathf.Lerp(0.6f, 0.95f, flick);
        }
        else
        {
            c1 = Color.HSVToRGB(HueArcoiris(0f), 0.85f, 1f);
            c2 = Color.HSVToRGB(HueArcoiris(0.5f), 0.55f, 1f);
        }
        if (tono == TonoFx.Oscuro)
        {
            c1 = Color.Lerp(c1, Color.black, 0.35f);
            c2 = Color.Lerp(c2, Color.black, 0.35f);
        }
        c1.a = a;
        c2.a = a * 0.55f;
        _halo.color = c1;
        _nucleo.color = c2;
    }

    void Update()
    {
        if (!Application.isPlaying) return;
        // Runs on a host, where client and server are both active, but not on a server without a
        // local client.
        if (NetworkServer.active && !NetworkClient.active) return;

        if (!_srPropio) _srPropio = GetComponent<SpriteRenderer>();
        if (!_srPropio) _srPropio = GetComponentInChildren<SpriteRenderer>();
        var sprHide = _srPropio;
        // While the prop's sprite is hidden, everything is cleared and _prevWorld kept current, so
        // reappearing does not count the hidden movement as one trail jump.
        if (sprHide != null && !sprHide.enabled)
        {
            if (_vivos.Count > 0 || _halo != null || _nucleo != null) LimpiarTodos();
            _prevWorld = transform.position;
            return;
        }

        // The reference renderer is chosen once, and chosen again only if it is destroyed or the
        // component is re-enabled.
        if (!_listo || _refSr == null)
        {
            _refSr = sprHide;
            _listo = true;
        }

        ActualizarHaloArcoiris();

        if (estela)
        {
            ActualizarEstela();
            _prevWorld = transform.position;
            return;
        }

        _cd -= Time.deltaTime;
        if (_cd > 0f)
        {
            _prevWorld = transform.position;
            return;
        }

        bool humo = modo == ModoFx.Humo;
        // Example: intensidad 1 gives factor 0.333, so sparks wait 0.38 − 0.31·0.333 ≈ 0.277 s;
        // the next line jitters this by ±25%.
        float baseCd = humo
            ? Mathf.Lerp(0.28f, 0.07f, Mathf.Clamp01(intensidad / IntensidadMax))
            : Mathf.Lerp(0.38f, 0.07f, Mathf.Clamp01(intensidad / IntensidadMax));
        _cd = Random.Range(baseCd * 0.75f, baseCd * 1.25f);

        // The integer Random.Range excludes its upper bound, so at intensidad ≥ 1.2 a burst has
        // 1–3 sparks or 1–2 smoke puffs.
        int spawn = intensidad >= 1.2f ? Random.Range(1, humo ? 3 : 4) : 1;
        for (int i = 0; i < spawn; i++)
            EmitirUno(i);

        _prevWorld = transform.position;
    }

    /// <summary>
    /// Step spacing scales with the prop's world size; for example, a 0.5-unit prop at intensidad 3
    /// in spark mode drops particles every 0.2 units. A move of over 6 units in one frame counts as
    /// a teleport and adds no distance.
    /// </summary>
    void ActualizarEstela()
    {
        bool humo = modo == ModoFx.Humo;
        float t = Mathf.Clamp01(intensidad / IntensidadMax);
        float tamMundoRef = TamanoMundoRef();
        float pasoBase = tamMundoRef * (humo ? Mathf.Lerp(0.9f, 0.35f, t) : Mathf.Lerp(1.1f, 0.4f, t));
        pasoBase = Mathf.Max(0.02f, pasoBase);

        Vector3 actual = transform.position;
        Vector3 dirMundo = actual - _prevWorld;
        dirMundo.z = 0f;
        float dist = dirMundo.magnitude;
        if (dist < 0.0001f || dist > 6f) return;

        _distAcum += dist;
        // At most 12 steps per frame; any distance left over stays in _distAcum for later frames.
        int guard = 12;
        while (_distAcum >= pasoBase && guard-- > 0)
        {
            _distAcum -= pasoBase;
            // _distAcum / dist is the fraction back from the current position toward the previous
            // one, so particles spread evenly along the frame's path.
            Vector3 posPaso = Vector3.Lerp(actual, _prevWorld, _distAcum / dist);
            int n = intensidad >= 1.2f ? Random.Range(1, humo ? 2 : 3) : 1;
            for (int j = 0; j < n; j++)
                EmitirEstela(posPaso, dirMundo / dist, j, tamMundoRef);
        }
    }

    /// <summary>
    /// World bounds include the prop's scale; 0.22 is used when there is no reference renderer or
    /// it is nearly zero-sized.
    /// </summary>
    float TamanoMundoRef()
    {
        if (_refSr != null)
        {
            Vector3 b = _refSr.bounds.size;
            float tm = Mathf.Max(b.x, b.y);
            if (tm > 0.01f) return tm;
        }
        return 0.22f;
    }

    /// <summary>Partícula en espacio mundo que sale detrás del prop mientras cae.</summary>
    void EmitirEstela(Vector3 posMundo, Vector3 dir, int i, float tamMundo)
    {
        if (modo == ModoFx.Fuego)
        {
            EmitirLlama(posMundo, dir, i, tamMundo);
            return;
        }

        bool humo = modo == ModoFx.Humo;

        Vector2 sp = Random.insideUnitCircle * tamMundo * (humo ? 0.25f : 0.45f);
        // tFactor reaches 1 at tamano 4.2, so larger sizes no longer grow the Lerp(0.75, 1.6)
        // multiplier.
        float tFactor = Mathf.Clamp01((tamano - TamanoMin) / 4f);
        float life = tamMundo * (humo ? Random.Range(0.9f, 1.5f) : Random.Range(0.45f, 0.8f))
            * Mathf.Lerp(0.75f, 1.6f, tFactor);

        Color c = ColorEmitido();
        float v = humo ? 0.06f : 0.12f;
        c.r = Mathf.Clamp01(c.r + Random.Range(-v, v));
        c.g = Mathf.Clamp01(c.g + Random.Range(-v, v));
        c.b = Mathf.Clamp01(c.b + Random.Range(-v * 0.5f, v * 0.5f));
        c.a = humo ? Mathf.Clamp01(0.3f + 0.25f * intensidad)
            : Mathf.Clamp01(0.75f + 0.25f * Mathf.Clamp01(intensidad));

        float intFactor = Mathf.Clamp01(intensidad * 0.4f);
        float dur = humo ? Mathf.Lerp(0.35f, 0.6f, intFactor) : Mathf.Lerp(0.15f, 0.3f, intFactor);

        Vector3 vel = humo
            ? (Vector3)(Random.insideUnitCircle * 0.12f) + Vector3.up * 0.22f - dir * 0.15f
            : (Vector3)(Random.insideUnitCircle * 0.25f) - dir * TamanoMin;

        int capa = CapaRef();
        int orden = OrdenRef(humo ? -2 : -1);
        var tipo = humo ? FxParticulasMundo.Tipo.HumoCorto : FxParticulasMundo.Tipo.RastroFino;
        FxParticulasMundo.Emitir(tipo, posMundo + (Vector3)sp, vel, life, dur, c, capa, orden);
    }

    int CapaRef() => _refSr != null ? _refSr.sortingLayerID : 0;
    /// <summary>
    /// Without a reference renderer, particles use sorting layer 0 and base order 20.
    /// </summary>
    int OrdenRef(int extra) => (_refSr != null ? _refSr.sortingOrder : 20) + extra;

    /// <summary>
    /// Each call emits one flame particle, plus a gray smoke puff 35% of the time; the smoke is
    /// sorted at −3 so it sits behind the flame at −1.
    /// </summary>
    void EmitirLlama(Vector3 posMundo, Vector3 dir, int i, float tamMundo)
    {
        float tFactor = Mathf.Clamp01((tamano - TamanoMin) / 4f);
        float intFactor = Mathf.Clamp01(intensidad * 0.4f);
        Color c = ColorLlama(Random.Range(0.15f, 1f));
        c.a = Random.Range(0.75f, 0.95f);
        Vector3 vel = (Vector3)(Random.insideUnitCircle * TamanoMin)
            - dir * 0.25f + Vector3.up * IntensidadMin;
        FxParticulasMundo.Emitir(FxParticulasMundo.Tipo.Llama,
            posMundo + (Vector3)(Random.insideUnitCircle * tamMundo * 0.3f),
            vel,
            tamMundo * Random.Range(0.9f, 1.4f) * Mathf.Lerp(0.75f, 1.6f, tFactor),
            Mathf.Lerp(0.18f, 0.32f, intFactor),
            c, CapaRef(), OrdenRef(-1));
        if (Random.value <= 0.35f)
        {
            float g = Random.Range(0.12f, 0.22f);
            Vector3 humoVel = (Vector3)(Random.insideUnitCircle * IntensidadMin) + Vector3.up * 0.22f - dir * 0.12f;
            FxParticulasMundo.Emitir(FxParticulasMundo.Tipo.HumoCorto,
                posMundo + (Vector3)(Random.insideUnitCircle * tamMundo * 0.25f),
                humoVel,
                tamMundo * Random.Range(0.8f, 1.2f) * Mathf.Lerp(0.75f, 1.6f, tFactor),
                Mathf.Lerp(0.4f, 0.65f, intFactor),
                new Color(g, g, g, 0.4f), CapaRef(), OrdenRef(-3));
        }
    }

    void EmitirUno(int i)
    {
        bool humo = modo == ModoFx.Humo;
        // Example: tamano 1.35 gives spark scales 0.297–0.513; the spawn radius grows from 0.45 at
        // tamano 0.5 or less to about 0.70 at 8.5.
        float nubeMin = (humo ? 0.38f : 0.22f) * tamano;
        float nubeMax = (humo ? 0.72f : 0.38f) * tamano;
        float radio = 0.45f * Mathf.Lerp(1f, 1.55f, Mathf.Clamp01((tamano - 0.5f) / 8f) );

        var go = new GameObject(humo ? "LootHumo" : "LootDestello");
        go.transform.SetParent(transform, false);

        Vector3 off = (Vector3)(Random.insideUnitCircle * radio *
            (humo ? 0.55f : 1f));
        Vector3 estelaDir = transform.position - _prevWorld;
        // Smoke is pushed opposite to the last frame's movement, converted to local space, so it
        // lags behind a moving prop.
        if (humo && estelaDir.sqrMagnitude > 0.00005f)
        {
            Vector3 localLag = transform.InverseTransformDirection(-estelaDir.normalized);
            localLag.z = 0f;
            off += localLag * (0.12f + 0.08f * tamano);
        }
        go.transform.localPosition = off;
        go.transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
        go.transform.localScale = Vector3.one * Random.Range(nubeMin, nubeMax);

        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = humo ? FxSprites.HumoNube() : FxSprites.ChispaEstrella();

        Color c = ColorEmitido();
        float v = humo ? 0.06f : 0.12f;
        c.r = Mathf.Clamp01(c.r + Random.Range(-v, v));
        c.g = Mathf.Clamp01(c.g + Random.Range(-v, v));
        c.b = Mathf.Clamp01(c.b + Random.Range(-v * 0.5f, v * 0.5f));
        c.a = humo ? Mathf.Clamp01(0.28f + 0.28f * intensidad)
            : Mathf.Clamp01(0.7f + 0.28f * Mathf.Clamp01(intensidad));
        sr.color = c;

        // Adding i to the sorting order gives sparks from the same burst different orders.
        FxSprites.CopiarCapaDesde(_refSr, sr, (humo ? 4 : 8) + i);
        _vivos.Add(go);
        StartCoroutine(Fade(sr, go, humo));
    }

    /// <summary>
    /// Alpha falls linearly to zero over dur. Each frame a spark shrinks 4%, while smoke grows 1.2%
    /// and drifts mostly upward; these changes are applied per frame, not per second.
    /// </summary>
    IEnumerator Fade(SpriteRenderer sr, GameObject go, bool humo)
    {
        float t = 0f;
        Color c = sr != null ? sr.color : Color.white;
        float intFactor = Mathf.Clamp01(intensidad * 0.4f);
        float dur = humo ? Mathf.Lerp(0.45f, 0.9f, intFactor) : Mathf.Lerp(0.22f, 0.5f, intFactor);
        Vector3 drift = humo
            ? (Vector3)(Random.insideUnitCircle * 0.015f) + Vector3.up * 0.012f
            : Vector3.zero;

        while (t < dur && sr != null && go != null)
        {
            t += Time.deltaTime;
            float a = 1f - (t / dur);
            sr.color = new Color(c.r, c.g, c.b, c.a * a);
            go.transform.localScale *= humo ? 1.012f : 0.96f;
            if (humo)
                go.transform.localPosition += drift;
            yield return null;
        }
        // Removing the object here keeps _vivos limited to children that still exist.
        if (go != null)
        {
            _vivos.Remove(go);
            Destroy(go);
        }
    }
}
