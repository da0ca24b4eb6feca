using System.Collections.Generic;
using UnityEngine;
using Mirror;

/// <summary>
/// Bala/cohete visual del jugador local, sin NetworkIdentity.
///
/// Prediccion: la bala vuela aqui YA mismo mientras el mensaje de red va al host. Si el host confirma,
/// el texto de daño se muestra al impactar. Si se cancela, el visual se borra.
/// </summary>
public class DisparoVisualLocal : MonoBehaviour
{
    // Hasta cuándo hay una predicción local activa (ver HayPrediccionActiva).
    static float _prediccionHasta;

    // Cada proyectil predictivo lanzado se registra aqui y se quita al destruirse.
    // Asi CancelarTodos() puede limpiarlos todos.
    static readonly List<DisparoVisualLocal> _activos = new List<DisparoVisualLocal>();

    Vector3 _origen;
    Vector3 _destino;
    float _duracion;
    float _t;
    SpriteRenderer _sr;
    bool _confirmado;       // el host confirmó impacto
    bool _rechazado;        // cancelado (no mostrar)
    int _danioConfirmado;     // daño confirmado por el host (mostrar al impactar)
    bool _esCura;
    Color _colorDanio = Color.white;
    float _fontDanio = 22f;
    /// <summary>
    /// Lanzar drops new shots once this many predictive projectiles are alive, which caps the work
    /// done when firing fast.
    /// </summary>
    const int MaxPredictivos = 14;

    // Cohete: vuelo en arco Bezier. Bala: recta con arco senoidal.
    bool  _esCohete;
    float _offsetRot       = -90f; // rotacion extra del sprite
    float _anguloActual;
    Vector3 _control;


    /// <summary>True si hay algún proyectil predictivo local vivo.</summary>
    public static bool HayPrediccionActiva()
    {
        return Time.unscaledTime < _prediccionHasta;
    }

    /// <summary>Lanza la predicción visual local.
    /// marcarPrediccionLocal: activa la ventana de HayPrediccionActiva.
    /// spriteUrl: sprite opcional por URL.
    /// claseVisual: 4 = cohete, o 101-103 = arpon_1..3.
    /// tipoBalaFx: tipo de bala para sprite y FX.</summary>
    public static void Lanzar(Vector3 origen, Vector3 destino, int claseVisual,
        float duracionVuelo, string spriteUrl = null, bool marcarPrediccionLocal = true, int tipoBalaFx = 0)
    {
        // At the cap the shot is skipped with no visual and no prediction window.
        if (_activos.Count >= MaxPredictivos) return;
        // The flight lasts at least 0.2 seconds, so a zero or negative duration never divides by
        // zero in Update.
        float dur = Mathf.Max(0.2f, duracionVuelo);
        // La ventana de prediccion dura poco, no todo el viaje del proyectil.
        if (marcarPrediccionLocal)
            _prediccionHasta = Time.unscaledTime + Mathf.Min(dur + 0.35f, 1.2f);

        bool esCohete = claseVisual == 4;
        GameObject prefab = esCohete
            ? Resources.Load<GameObject>("Cohete") : Resources.Load<GameObject>("BalaHueca");
        // If the rocket prefab is missing, the hollow bullet prefab is used, and without that
        // prefab nothing is shown.
        if (prefab == null) prefab = Resources.Load<GameObject>("BalaHueca");
        if (prefab == null) return;

        var go = Instantiate(prefab);
        go.name = esCohete ? "CoheteLocalPredictivo" : "DisparoLocalPredictivo";

        // Quitar los NetworkBehaviour y la NetworkIdentity: es un visual solo local.
        foreach (var beh in go.GetComponents<MonoBehaviour>())
        {
            // GetComponents can return null entries for scripts that failed to load.
            if (beh == null) continue;
            if (beh is NetworkBehaviour)
                Destroy(beh);     // Behaviour Mirror; no deberia ser un visual local
        }
        var ni = go.GetComponent<NetworkIdentity>();
        if (ni != null) Destroy(ni);

        // Arpón: clases 101-103.
        bool esArpon = claseVisual >= 101 &&
                       claseVisual <= 103;
        float tamSprite = DisparoJugador.TamanoMundoProyectil(esCohete, esArpon);

        var innerSr = go.GetComponentInChildren<SpriteRenderer>();
        float baseSize = 1f;
        if (innerSr != null && innerSr.sprite != null)
            baseSize = Mathf.Max(innerSr.sprite.bounds.size.x, innerSr.sprite.bounds.size.y);
        // Tiny or empty sprite bounds would blow up the scale, so they count as 1.
        if (baseSize < 0.01f) baseSize = 1f;
        // The scale is chosen so the largest side of the sprite matches tamSprite. For example,
        // 0.8 over a sprite 2 units wide gives 0.4, clamped to between 0.01 and 2.
        go.transform.localScale = Vector3.one * Mathf.Clamp(tamSprite / baseSize, 0.01f, 2f);

        // ----- VISUAL LOCAL (no replicado) -----
        var scr = go.AddComponent<DisparoVisualLocal>();
        scr._origen = origen;
        scr._destino = destino;
        scr._duracion = dur;
        scr._t = 0f;
        scr._esCohete = esCohete;
        scr._offsetRot = -90f;
        if (esCohete)
        {
            scr._control = CombateBalance.ControlArcoCohete(origen, destino);
            Vector3 dir0 = destino - origen;
            // For a zero-length shot there is no direction, so the starting rotation stays as it
            // was.
            if (dir0.sqrMagnitude > 0.0001f)
            {
                float ang0 = Mathf.Atan2(dir0.y, dir0.x) * Mathf.Rad2Deg + scr._offsetRot;
                go.transform.rotation = Quaternion.Euler(0, 0, ang0);
                // Seeding _anguloActual stops Update from smoothing in from 0 degrees on the first
                // frame.
                scr._anguloActual = ang0;
            }
        }
        go.transform.position = origen;

        // SpriteRenderer del visual principal.
        scr._sr = go.GetComponentInChildren<SpriteRenderer>();
        if (scr._sr != null) scr._sr.enabled = true;

        // Rockets never use the bullet-type catalog, and neither does type 0.
        TipoBalaInfo lanzarTipo = !esCohete && tipoBalaFx > 0
            ? TiposBalaCatalogo.Asegurar()?.Obtener(tipoBalaFx) : null;
        if (string.IsNullOrEmpty(spriteUrl) && lanzarTipo != null)
            spriteUrl = lanzarTipo.spriteUrl;
        var dibujada = esCohete ? null : SpriteBalaLocal(claseVisual, tipoBalaFx);
        // A locally drawn sprite takes priority over spriteUrl and is scaled to the current sprite
        // size, or to 0.55 if there is none.
        if (dibujada != null && scr._sr != null)
        {
            float s = scr._sr.sprite != null
                ? Mathf.Max(scr._sr.sprite.bounds.size.x, scr._sr.sprite.bounds.size.y)
                : 0.55f;
            scr._sr.sprite = UrlSprites.SpriteRecortado(dibujada.texture, Mathf.Max(0.01f, s));
            scr._sr.color = Color.white;
        }
        else if (!string.IsNullOrEmpty(spriteUrl) && scr._sr != null)
        {
            // Sprite por URL manteniendo el tamaño en mundo.
            UrlSprites.Asegurar()?.AplicarManteniendoTamanoMundo(spriteUrl, scr._sr, false);
        }

        // Only one FX path applies, in this order: rocket, then catalog bullet type, then the
        // hard-coded look for class 1.
        if (esCohete)
            scr.AsegurarFxCoheteLocal();
        else if (lanzarTipo != null)
            DisparoJugador.AplicarFxTipo(go, lanzarTipo);
        else if (claseVisual == 1)
        {
            if (scr._sr != null) scr._sr.color =
                new Color(1f, 0.38f, 0.06f, 1f);
            LootDestellos.Asegurar(go, LootDestellos.Estilo.Amarillo);
            var ldT = go.GetComponent<LootDestellos>();
            if (ldT != null)
            {
                ldT.estela = true;
                ldT.AplicarConfig(1.12f, 1.85f,
                    new Color(1f, 0.23f, 0f, 1f),
                    LootDestellos.ParseModo("fuego"), LootDestellos.ParseTono("claro"));
            }
        }

        // The shot is registered only after setup succeeds, so the early returns leave nothing in
        // _activos.
        _activos.Add(scr);

        // Autodestruccion visual local un toque despues.
        Destroy(go, dur + 0.35f);
    }

    /// <summary>Sprite local de la bala. Arpón (101-103) desde BalaSprites.</summary>
    public static Sprite SpriteBalaLocal(int claseVisual, int tipoBala)
    {
        if (claseVisual >= 101 &&
            claseVisual <= 103)
            return HudIconos.ObtenerEn("BalaSprites", "arpon_" + (claseVisual - 100));
        // A positive bullet type takes priority over the visual class when picking the flight
        // sprite.
        return HudIconos.SpriteVueloTipoBala(tipoBala > 0 ? tipoBala : claseVisual);
    }

    /// <summary>Cohete predictivo: estela + fuego + humo.
    /// TrailRenderer propio con alpha 0.55 en startColor.</summary>
    void AsegurarFxCoheteLocal()
    {
        Material matFx = MaterialEstelaLocal();

        var trail = GetComponent<TrailRenderer>();
        if (trail == null) trail = gameObject.AddComponent<TrailRenderer>();
        trail.time = 0.06f;
        trail.startWidth = 0.06f;
        trail.endWidth = 0.01f;
        trail.minVertexDistance = 0.12f;
        trail.emitting = true;
        trail.numCapVertices = 0;
        trail.numCornerVertices = 0;
        // Clear removes trail points left from the spawn position before the object is moved to
        // origen.
        trail.Clear();
        if (matFx != null) trail.sharedMaterial = matFx;

        // Estela con alpha 0.55 que se desvanece al final.
        Color trailCol = new Color(1f, 0.45f, 0.1f, 0.55f);
        trail.startColor = trailCol;
        trail.endColor = new Color(trailCol.r, trailCol.g, trailCol.b, 0f);
        trail.sortingOrder = 3;
        // Assigning a missing sorting layer can throw, and the default layer is kept.
        try { trail.sortingLayerName = "Objects"; } catch { }

        // If the prefab already has fire and smoke children, the trail is still configured but the
        // children are not added again.
        if (transform.Find("CoheteFuego") != null) return;

        var goF = new GameObject("CoheteFuego");
        goF.transform.SetParent(transform, false);
        goF.transform.localPosition = new Vector3(0, 0.42f, 0);
        goF.transform.localScale = Vector3.one * 0.35f;
        var srF = goF.AddComponent<SpriteRenderer>();
        srF.sprite = FxSprites.GlowSuave();
        srF.color = new Color(1f, 0.55f, 0.12f, 0.85f);
        srF.sortingOrder = 5;
        try { srF.sortingLayerName = "Objects"; } catch { }

        var goH = new GameObject("CoheteHumo");
        goH.transform.SetParent(transform, false);
        goH.transform.localPosition = new Vector3(0, 0.62f, 0);
        goH.transform.localScale = Vector3.one * 0.40f;
        var srH = goH.AddComponent<SpriteRenderer>();
        srH.sprite = FxSprites.HumoNube();
        srH.color = new Color(0.55f, 0.55f, 0.58f, 0.40f);
        srH.sortingOrder = 2;
        try { srH.sortingLayerName = "Objects"; } catch { }

        var anim = gameObject.GetComponent<CoheteFuegoHumoAnim>();
        if (anim == null) anim = gameObject.AddComponent<CoheteFuegoHumoAnim>();
        anim.Configurar(srF, srH);
    }

    static Material _matEstelaLocal;
    static Material MaterialEstelaLocal()
    {
        // The material is created once and shared by every local trail.
        if (_matEstelaLocal != null) return _matEstelaLocal;
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("UI/Default");
        // With no shader found, the trail keeps whatever material it already has.
        if (shader == null) return null;
        _matEstelaLocal = new Material(shader);
        _matEstelaLocal.color = Color.white;
        return _matEstelaLocal;
    }

    /// <summary>Cancela TODOS los proyectiles predictivos activos (bala + cohete).</summary>
    public static void CancelarTodos()
    {
        // Setting this to 0 ends HayPrediccionActiva at once, since unscaledTime is never below 0.
        _prediccionHasta = 0f;
        for (int i = _activos.Count - 1; i >= 0; i--)
        {
            var v = _activos[i];
            // Entries for destroyed objects compare equal to null through Unity's overloaded
            // operator and are simply dropped.
            if (v == null) { _activos.RemoveAt(i); continue; }
            // Marking the shot rejected stops Update for the rest of this frame, because Destroy
            // only takes effect later.
            v._rechazado = true;
            Destroy(v.gameObject);
        }
        // OnDestroy would remove each entry later, but clearing now leaves the list empty for any
        // calls made this frame.
        _activos.Clear();
    }

    /// <summary>Cancela solo balas predictivas.</summary>
    public static void CancelarBalas() => CancelarFiltrado(false);
    /// <summary>Cancela solo cohetes predictivos.</summary>
    public static void CancelarCohetes() => CancelarFiltrado(true);

    /// <summary>Cancela el último proyectil predictivo aún sin confirmar del tipo dado.
    /// Si no queda ninguno vivo, termina la ventana de predicción.</summary>
    public static void CancelarUltimoNoConfirmado(bool esCohete)
    {
        for (int i = _activos.Count - 1; i >= 0; i--)
        {
            var v = _activos[i];
            if (v == null) { _activos.RemoveAt(i); continue; }
            // Only the newest shot of this kind that is still pending is cancelled; confirmed
            // shots keep flying so their damage text still appears.
            if (v._esCohete != esCohete || v._confirmado || v._rechazado) continue;
            v._rechazado = true;
            Destroy(v.gameObject);
            // The entry is removed right away so the check below does not count the shot that was
            // just cancelled.
            _activos.RemoveAt(i);
            break;
        }
        bool hayOtros = false;
        for (int i = 0; i < _activos.Count; i++)
            if (_activos[i] != null) { hayOtros = true; break; }
        if (!hayOtros) _prediccionHasta = 0f;
    }

    static void CancelarFiltrado(bool esCohete)
    {
        bool hayOtros = false;
        for (int i = _activos.Count - 1; i >= 0; i--)
        {
            var v = _activos[i];
            if (v == null) { _activos.RemoveAt(i); continue; }
            // The window is kept open only while a shot of the other kind is still alive.
            if (v._esCohete != esCohete) { hayOtros = true; continue; }
            v._rechazado = true;
            Destroy(v.gameObject);
            _activos.RemoveAt(i);
        }
        if (!hayOtros) _prediccionHasta = 0f;
    }

    /// <summary>Asigna el daño confirmado al primer proyectil predictivo pendiente del tipo dado,
    /// que lo muestra al impactar. Sin proyectil pendiente, se muestra al instante.</summary>
    public static void ConfirmarDanioPendiente(
        int danio, Vector3 destinoImpacto, Color color, float fontSize, bool esCura,
        bool esCohete = false)
    {
        // Zero or negative damage shows no text and leaves every shot pending.
        if (danio <= 0) return;
        DisparoVisualLocal v = null;
        // Shots are matched oldest first, in launch order, so confirmations line up with the order
        // of firing.
        for (int i = 0; i < _activos.Count; i++)
        {
            var c = _activos[i];
            if (c == null || c._rechazado || c._confirmado || c._esCohete != esCohete) continue;
            v = c; break;
        }
        string mapaHud = JugadorDatos.localJugador != null
            ? JugadorDatos.localJugador.MapaEfectivo() : null;
        // Sin proyectil local pendiente: mostrar al instante.
        if (v == null)
        {
            MuerteBarcoFX.SpawnTextoDanio(destinoImpacto, danio, color, fontSize, esCura, mapaHud);
            return;
        }
        v._confirmado = true;
        // The text appears where the host says the hit landed, but the path in flight was already
        // computed with the predicted target.
        v._destino = destinoImpacto;
        v._danioConfirmado = danio;
        v._colorDanio = color;
        v._fontDanio = fontSize;
        v._esCura = esCura;

        // Si el vuelo ya esta por llegar, aparecer el daño de inmediato
        if (v._t >= v._duracion * 0.85f)
        {
            MuerteBarcoFX.SpawnTextoDanio(destinoImpacto, danio, color, fontSize, esCura, mapaHud);
            // Setting this to 0 stops Update from showing the same text again at the end of the
            // flight.
            v._danioConfirmado = 0;
        }
    }

    void OnDestroy()
    {
        _activos.Remove(this);
    }

    // Solo visual: no mueve la entidad del host ni su colision.
    // Cohete: arco Bezier + rotacion suavizada sobre la tangente.
    // Bala: recta con arco.
    void Update()
    {
        // Rejected shots freeze here until the pending Destroy takes effect.
        if (_rechazado) return;

        _t += Time.deltaTime;
        float p = Mathf.Clamp01(_t / _duracion);

        Vector3 pos;
        if (_esCohete)
            pos = CombateBalance.BezierCuadratica(_origen, _control, _destino, p);
        else
        {
            pos = Vector3.Lerp(_origen, _destino, p);
            // Arc height grows with distance: a 10-unit shot peaks 1.1 above the straight line at
            // the midpoint.
            float arco = 0.6f + Vector3.Distance(_origen, _destino) * 0.05f;
            pos.y += Mathf.Sin(p * Mathf.PI) * arco;
        }
        Vector3 posAntes = transform.position;
        transform.position = pos;

        // Direccion: tangente adelantada en el cohete, hacia el destino en la bala.
        Vector3 dir;
        if (_esCohete)
        {
            // Looking ahead 6% along the curve gives the tangent; near the end p2 reaches 1, so
            // the fallback below may use the actual movement instead.
            float p2 = Mathf.Min(1f, p + 0.06f);
            Vector3 posAdelante = CombateBalance.BezierCuadratica(_origen, _control, _destino, p2);
            dir = posAdelante - pos;
        }
        else
            dir = _destino - pos;
        if (dir.sqrMagnitude < 0.000001f) dir = pos - posAntes;
        if (dir.sqrMagnitude > 0.0001f)
        {
            float angObj = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + _offsetRot;
            // On the first frame the sprite snaps to the right angle instead of turning from a
            // stale one.
            if (_t < Time.deltaTime * 1.5f)
                _anguloActual = angObj;
            else
            {
                float vel = _esCohete ? 16f : 8f;
                // This is frame-rate independent smoothing: each frame closes 1 - e^(-vel * dt) of
                // the gap, about 23% at 60 fps for a rocket.
                _anguloActual = Mathf.LerpAngle(_anguloActual, angObj, 1f - Mathf.Exp(-vel * Time.deltaTime));
            }
            transform.rotation = Quaternion.Euler(0, 0, _anguloActual);
        }

        if (_t >= _duracion)
        {
            // Damage is shown only if confirmed and not already shown by ConfirmarDanioPendiente.
            if (_confirmado && _danioConfirmado > 0)
            {
                string mapaHud = JugadorDatos.localJugador != null
                    ? JugadorDatos.localJugador.MapaEfectivo() : null;
                MuerteBarcoFX.SpawnTextoDanio(_destino, _danioConfirmado, _colorDanio, _fontDanio, _esCura, mapaHud);
                _danioConfirmado = 0;
            }
            Destroy(gameObject);
        }
    }
}
