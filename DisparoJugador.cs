using UnityEngine;
using Mirror;
using System.Collections;

[RequireComponent(typeof(Rigidbody2D))]
public class DisparoJugador : NetworkBehaviour
{
    public int danio = 100;
    public float tiempoImpacto = 1f;
    [HideInInspector] 
    public NetworkConnectionToClient connectionToClient;
    private Rigidbody2D rb;

    // Variables sincronizadas usando Mirror
    [SyncVar] public GameObject objetivoAsociado;
    [SyncVar] public string mapaOrigen;
    [SyncVar(hook = nameof(OnObjetivoPosChanged))] public Vector3 objetivoPosicionFija;
    [SyncVar(hook = nameof(OnOrigenSincronizadoChanged))] public Vector3 origenSincronizado;
    [SyncVar(hook = nameof(OnTrayectoListoChanged))] public bool trayectoListo;

    private Vector3 posicionInicial;
    private Vector3 posicionFrameAnterior;
    private float tiempoTranscurrido;
    private Renderer[] renderers;
    private Collider2D[] colliders;
    private bool listoParaMover = false;
    private bool _seguirObjetivo;
    private bool _danioAlImpactar;
    private bool _yaImpacto;
    private GameObject _fuenteDanio;
    private uint _fuenteNetId;
    private int _tipoBalaEvento;
    private int _claseMunicion;
    private bool _golpePolvora;
    private bool _textoPlacasVictima;
    private bool _esCritico;
    private bool _esCura;

    [SyncVar(hook = nameof(OnClaseVisualChanged))] public int claseVisualMunicion = 0;
    [SyncVar(hook = nameof(OnPolvoraTinteChanged))] public bool proyectilConTintePolvora;
    [SyncVar(hook = nameof(OnRespetarSpritePrefabChanged))] public bool respetarSpriteDelPrefab;
    public string spriteUrlProyectil;
    [SyncVar] public uint fuenteNetIdSync;
    [SyncVar] public bool ocultarSiPrediccionLocal;
    private bool _ocultoPorPrediccion;
    private bool _estelaCoheteLista;

    public void Inicializar(Vector3 origen, Vector3 destino, NetworkConnectionToClient conn, GameObject objetivo, int danioBase, int claseVisual = 0, bool tintePolvora = false, bool usarSpriteDelPrefabSinRecolor = false, float duracionVuelo = 0f, bool seguirObjetivo = false, bool danioAlImpactar = false, GameObject fuenteDanio = null)
    {
        connectionToClient = conn;
        objetivoAsociado = objetivo;
        danio = danioBase;
        claseVisualMunicion = claseVisual;
        proyectilConTintePolvora = tintePolvora;
        respetarSpriteDelPrefab = usarSpriteDelPrefabSinRecolor;
        origenSincronizado = origen;
        objetivoPosicionFija = destino;
        // Any given target implies homing: the flight follows the live target instead of the fixed
        // point.
        _seguirObjetivo = seguirObjetivo || objetivo != null;
        _danioAlImpactar = danioAlImpactar;
        _fuenteDanio = fuenteDanio;
        _claseMunicion = claseVisual;
        _fuenteNetId = 0;
        fuenteNetIdSync = 0;
        ocultarSiPrediccionLocal = false;
        if (fuenteDanio != null)
        {
            // The source's netId is stored, both locally and in the SyncVar, so clients can tell
            // whether the local player fired the shot and recover the source after the reference
            // is gone.
            var fuenteId = fuenteDanio.GetComponent<NetworkIdentity>();
            if (fuenteId == null) fuenteId = fuenteDanio.GetComponentInParent<NetworkIdentity>();
            if (fuenteId != null)
            {
                _fuenteNetId = fuenteId.netId;
                fuenteNetIdSync = fuenteId.netId;
            }
            // Shots from a player can be hidden on the shooter's own client, where a locally
            // predicted copy is already shown.
            if (fuenteDanio.GetComponent<JugadorCombate>() != null ||
                fuenteDanio.GetComponentInParent<JugadorCombate>() != null)
            {
                ocultarSiPrediccionLocal = true;
            }
        }
        // An explicit flight time wins only above 0.05 s. Otherwise non-rocket shots use the
        // shared bullet flight time, and rockets keep their current value.
        if (duracionVuelo > 0.05f)
            tiempoImpacto = duracionVuelo;
        else if (claseVisual != 4)
            tiempoImpacto = CombateBalance.TiempoVueloBalaActual();

        // Resolver SIEMPRE el mapa del shooter aquí, en el SERVIDOR, y guardarlo en el SyncVar.
        // Si conn.identity tiene JugadorDatos, gana ese mapa (sobrescribe el que se haya pasado
        // desde fuera). Si no existe (ej. la fuente es una construcción/torreta), se resuelve
        // desde fuenteDanio cuando mapaOrigen sigue vacío.
        if (conn != null && conn.identity != null)
        {
            // The caller's effective map overrides any mapaOrigen set before. An empty value from
            // the caller leaves it untouched.
            var jd = conn.identity.GetComponent<JugadorDatos>();
            if (jd != null)
            {
                string mapaCaller = jd.MapaEfectivo();
                if (!string.IsNullOrEmpty(mapaCaller))
                    mapaOrigen = mapaCaller;
            }
        }
        if (string.IsNullOrEmpty(mapaOrigen) && fuenteDanio != null)
            mapaOrigen = MapaRutas.CodigoMapaDe(fuenteDanio.transform);

        // Posición inicial como respaldo local inmediato (antes de que SyncVars lleguen)
        transform.position = origen;
        posicionInicial = origen;
        posicionFrameAnterior = origen;
        listoParaMover = true;
        // Setting trayectoListo fires the client hook that snaps the projectile to its origin and
        // starts the flight.
        trayectoListo = true;
    }

    void OnFxConfigChanged(string _, string __)
    {
        AplicarFxLocal();
    }

    public static void AplicarFxTipo(GameObject go, TipoBalaInfo tipo)
    {
        if (go == null) return;

        string mode = tipo != null && !string.IsNullOrWhiteSpace(tipo.fxModo)
            ? tipo.fxModo.Trim().ToLowerInvariant() : "ninguno";
        if (mode == "ninguno")
        {
            LootDestellos.Quitar(go);
            return;
        }

        // An unparseable hex color falls back to a fixed warm yellow; the same default is used in
        // AplicarFxLocal.
        if (!LootDestellos.TryParseHex(tipo.fxColor, out var col)) col = new Color(1f, 0.89f, 0.48f, 1f);
        LootDestellos.Asegurar(go, LootDestellos.Estilo.Amarillo);
        var loot = go.GetComponent<LootDestellos>();
        if (loot == null) return;
        loot.estela = true;
        loot.AplicarConfig(tipo.fxTamano, tipo.fxIntensidad, col,
            LootDestellos.ParseModo(mode), LootDestellos.ParseTono(tipo.fxTono));
    }

    /// <summary>Llamar solo en el servidor, una vez instanciado el proyectil con Inicializar.
    /// El efecto nunca bloquea el impacto, solo lo decora.</summary>
    public void ConfigurarFxDesdeTipo(TipoBalaInfo tipo)
    {
        if (tipo == null || string.IsNullOrWhiteSpace(tipo.fxModo) ||
            tipo.fxModo.Trim().ToLowerInvariant() == "ninguno")
        {
            fxConfig = ""; // empty = no effect; the SyncVar syncs and all clients clean up
            LootDestellos.Quitar(gameObject);
            return;
        }
        string col = string.IsNullOrWhiteSpace(tipo.fxColor) ? "#FFE27A" : tipo.fxColor.Trim();
        // Wire format "mode|size|intensity|color|tone". Numbers use invariant culture so a comma
        // locale cannot break parsing on other clients. Example: "rastro|1.5|0.8|#FFE27A|claro".
        fxConfig = tipo.fxModo.Trim().ToLowerInvariant() + "|"
                 + tipo.fxTamano.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "|"
                 + tipo.fxIntensidad.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "|"
                 + col + "|"
                 + (string.IsNullOrWhiteSpace(tipo.fxTono) ? "claro" : tipo.fxTono.Trim().ToLowerInvariant());
        AplicarFxLocal();
        // The config is also sent by RPC as a fallback to the SyncVar.
        if (isServer && netId != 0) RpcFxConfig(fxConfig);
    }

    [ClientRpc]
    void RpcFxConfig(string cfg)
    {
        fxConfig = cfg ?? "";
        AplicarFxLocal();
    }

    void AplicarFxLocal()
    {
        // Class 1 shots not flagged for prediction are never visible, so their effect is removed
        // as well.
        if (_ocultoPorPrediccion || (claseVisualMunicion == 1 && !ocultarSiPrediccionLocal))
        {
            LootDestellos.Quitar(gameObject);
            return;
        }
        if (string.IsNullOrWhiteSpace(fxConfig))
        {
            LootDestellos.Quitar(gameObject);
            return;
        }

        var partes = fxConfig.Split('|');
        // Fewer than four fields is treated as malformed and leaves the current effect untouched.
        // A missing tone defaults to "claro", and unparsed numbers become 0.
        if (partes.Length < 4) return;
        string mode = partes[0];
        if (mode == "ninguno" || mode == "none")
        {
            LootDestellos.Quitar(gameObject);
            return;
        }
        float.TryParse(partes[1], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float tam);
        float.TryParse(partes[2], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float inten);
        string colHex = partes[3];
        string tono = partes.Length > 4 ? partes[4] : "claro";
        if (!LootDestellos.TryParseHex(colHex, out var col)) col = new Color(1f, 0.89f, 0.48f, 1f);

        LootDestellos.Asegurar(gameObject, LootDestellos.Estilo.Amarillo);
        var loot = GetComponent<LootDestellos>();
        if (loot == null) return;
        loot.estela = true;
        loot.AplicarConfig(tam, inten, col, LootDestellos.ParseModo(mode), LootDestellos.ParseTono(tono));
    }

    void OnClaseVisualChanged(int _, int __) { AsegurarEscalaVisualProyectil(); AplicarAparienciaProyectil(); if (EsCoheteVisual()) AsegurarEstelaCohete(); }
    void OnPolvoraTinteChanged(bool _, bool __) { AplicarAparienciaProyectil(); }
    void OnRespetarSpritePrefabChanged(bool _, bool __) { AplicarAparienciaProyectil(); }

    public void ConfigurarImpactoJugador(int tipoBalaEvento, int claseMunicion, bool golpePolvora)
    {
        _tipoBalaEvento = tipoBalaEvento;
        _claseMunicion = claseMunicion;
        _golpePolvora = golpePolvora;
        _danioAlImpactar = true;
    }

    // El texto del daño refleja el daño real de la bala, las placas de la víctima y si el golpe
    // fue con polvora.
    public void ConfigurarTextoImpacto(int cantidad, bool golpePolvora, bool placasVictima, bool esCohete, bool esCritico = false)
    {
        if (cantidad > 0) danio = cantidad;
        _golpePolvora = golpePolvora;
        _textoPlacasVictima = placasVictima;
        if (esCohete) claseVisualMunicion = 4;
        // El número siempre al impactar.
        _mostrarNumeroAlLlegar = true;
        _esCritico = esCritico;
    }

    public void ConfigurarTextoCura(int cantidad)
    {
        if (cantidad > 0) danio = cantidad;
        _esCura = true;
        _mostrarNumeroAlLlegar = true;
        _golpePolvora = false;
        _textoPlacasVictima = false;
        _esCritico = false;
    }

    // Misma textura y mismo tamaño visual que la del shooter, sin cambiar velocidad.
    public void AsignarSpriteRemoto(string url)
    {
        PintarTexturaSinCambiarVuelo(url);
    }

    public void PintarTexturaSinCambiarVuelo(string url)
    {
        spriteUrlProyectil = url ?? "";
        if (string.IsNullOrWhiteSpace(spriteUrlProyectil)) return;

        AplicarTexturaManteniendoTamano();
        if (isServer && netId != 0) RpcPintarTextura(spriteUrlProyectil);
    }

    [ClientRpc]
    void RpcPintarTextura(string url)
    {
        spriteUrlProyectil = url ?? "";
        AplicarTexturaManteniendoTamano();
    }

    void AplicarTexturaManteniendoTamano()
    {
        if (string.IsNullOrWhiteSpace(spriteUrlProyectil)) return;

        // Congelar el tamaño ANTES de la descarga asíncrona: la bala ya tiene su tamaño final.
        var escala = transform.localScale;

        UrlSprites.Asegurar().Pedir(spriteUrlProyectil, (Sprite sp) =>
        {
            if (sp == null || sp.texture == null) return;

            foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
            {
                // Effect children (Loot*, rocket fire and smoke) keep their own sprites and
                // colors.
                if (sr == null || EsRendererFx(sr)) continue;

                // The downloaded texture is cropped to the current sprite's largest side, or 0.55
                // when there is none, so the apparent size does not change.
                float maxDim = sr.sprite != null
                    ? Mathf.Max(sr.sprite.bounds.size.x, sr.sprite.bounds.size.y)
                    : 0.55f;
                if (maxDim < 0.01f) maxDim = 0.55f;

                sr.sprite = UrlSprites.SpriteRecortado(sp.texture, maxDim);
                // Mismo flujo que el disparo local: tinte ligero si lleva polvora, si no blanco.
                sr.color = CombateBalance.ColorConPolvora(Color.white, proyectilConTintePolvora);
            }
            foreach (var trail in GetComponentsInChildren<TrailRenderer>(true))
            {
                if (trail == null) continue;
                var c = CombateBalance.ColorConPolvora(Color.white, proyectilConTintePolvora);
                trail.startColor = c;
                trail.endColor = new Color(c.r, c.g, c.b, 0f);
            }

            // NO tocar la escala: el sprite propio encaja en el mismo tamaño que el de clase.
            transform.localScale = escala;
        });
    }

    // En el CLIENTE el recorte se espera a la descarga (que puede tardar). Lo que se PUEDE hacer al
    // instante es recortar el sprite propio que ese cliente ya tiene en su catálogo local: el
    // proyectil no tiene por que flashear al tamaño grande del sprite entero hasta que llegue.
    void AplicarSpriteLocalManteniendoTamano(Sprite propio)
    {
        if (propio == null || propio.texture == null) return;

        // El recorte cambia los bounds; la bala ya tiene su tamaño final, asi que se congela la escala.
        var escala = transform.localScale;

        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null || EsRendererFx(sr)) continue;

            float maxDim = sr.sprite != null
                ? Mathf.Max(sr.sprite.bounds.size.x, sr.sprite.bounds.size.y)
                : 0.55f;
            if (maxDim < 0.01f) maxDim = 0.55f;

            sr.sprite = UrlSprites.SpriteRecortado(propio.texture, maxDim);
            sr.color = CombateBalance.ColorConPolvora(Color.white, proyectilConTintePolvora);
        }

        transform.localScale = escala;
    }

    void Awake()
    {
        ApagarSincronizacionYFisica();

        // Salvo en un servidor dedicado, el proyectil arranca oculto; la visibilidad la decide
        // después VerificarVisibilidad según el mapa.
        if (!NetworkServer.active || NetworkClient.active)
        {
            foreach (var rend in GetComponentsInChildren<Renderer>(true))
            {
                if (rend != null) rend.enabled = false;
            }
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        ApagarSincronizacionYFisica();
        AsegurarEscalaVisualProyectil();
        if (claseVisualMunicion != 4)
            tiempoImpacto = CombateBalance.TiempoVueloBalaActual();

        // A zero origin is trusted only when the trajectory was already marked ready, so an
        // uninitialized spawn keeps its current position.
        if (origenSincronizado != Vector3.zero || trayectoListo)
        {
            transform.position = origenSincronizado;
            posicionInicial = origenSincronizado;
            posicionFrameAnterior = origenSincronizado;
        }
        listoParaMover = true;
        trayectoListo = true;
        ProgramarImpactoServidor();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        ApagarSincronizacionYFisica();
        AsegurarEscalaVisualProyectil();
        // Si el SyncVar ocultarSiPrediccionLocal llegó antes que OnStartClient,
        // el hook OnFxConfigChange y la visibilidad ya se evaluaron sin esa bandera.
        // Releer el estado actual es la fuente de verdad en el instante del spawn.
        if (ocultarSiPrediccionLocal && EsDisparoDelJugadorLocal() && DisparoVisualLocal.HayPrediccionActiva())
            AplicarOcultarPorPrediccion();
        ArrancarVueloClienteYa();
    }

    static bool EsRendererFx(SpriteRenderer sr)
    {
        string n = sr.gameObject.name;
        return n.StartsWith("Loot") || n == "CoheteFuego" || n == "CoheteHumo";
    }

    /// <summary>
    /// Tamaño visible en el mundo de cada tipo de proyectil (bala, cohete, arpón).
    /// </summary>
    public const float TamanoBala = 0.22f;
    public const float TamanoCohete = 0.6f;
    public const float TamanoArpon = 0.19f;

    public static float TamanoMundoProyectil(bool cohete, bool arpon)
    {
        if (cohete) return TamanoCohete;
        if (arpon) return TamanoArpon;
        return TamanoBala;
    }

    void AsegurarEscalaVisualProyectil()
    {
        float visibleDiameter = TamanoMundoProyectil(EsCoheteVisual(), EsArponVisual(out _));
        float spriteDiameter = 1f;
        var sr = GetComponentInChildren<SpriteRenderer>(true);
        if (sr != null && sr.sprite != null)
        {
            spriteDiameter = Mathf.Max(sr.sprite.bounds.size.x, sr.sprite.bounds.size.y);
        }
        // Guards against dividing by a degenerate sprite; an empty-bounds sprite falls back to 1
        // unit.
        if (spriteDiameter < 0.01f) spriteDiameter = 1f;

        float parentScale = 1f;
        if (transform.parent != null)
        {
            // The parent scale is floored at 0.0001 so a zero or mirrored parent never divides by
            // zero or flips the sign.
            parentScale = Mathf.Max(0.0001f, Mathf.Abs(transform.parent.lossyScale.x));
        }

        // Local scale that makes the sprite's largest side cover the wanted world size, divided
        // out by the parent's x scale. Example: a 0.22 bullet with a 0.5-unit sprite and no parent
        // gets 0.44. The result is clamped to 0.01–2.
        float normalized = visibleDiameter / (spriteDiameter * parentScale);
        normalized = Mathf.Clamp(normalized, 0.01f, 2f);
        transform.localScale = Vector3.one * normalized;
    }

    bool EsDisparoDelJugadorLocal()
    {
        if (NetworkClient.localPlayer == null) return false;
        uint src = fuenteNetIdSync != 0 ? fuenteNetIdSync : _fuenteNetId;
        return src != 0 && NetworkClient.localPlayer.netId == src;
    }

    void AplicarOcultarPorPrediccion()
    {
        _ocultoPorPrediccion = true;
        SetRenderersEnabled(false);
        LootDestellos.Quitar(gameObject);
        var trail = GetComponent<TrailRenderer>();
        if (trail != null) trail.enabled = false;
        trail = GetComponentInChildren<TrailRenderer>();
        if (trail != null) trail.enabled = false;
    }

    /// <summary>
    /// Arranca el vuelo en el cliente en cuanto aparece, con el tiempoImpacto correcto, sin
    /// esperar a que lleguen más SyncVars.
    /// </summary>
    void ArrancarVueloClienteYa()
    {
        // The host's server side already drives the flight, so this runs only on pure clients.
        if (isServer) return;
        AsegurarEscalaVisualProyectil();

        if (EsCoheteVisual())
            tiempoImpacto = Mathf.Max(tiempoImpacto, 0.85f);
        else
            tiempoImpacto = Mathf.Max(0.05f, CombateBalance.TiempoVueloBalaActual());

        // A zero synced origin means it has not arrived yet, so the current position is used until
        // the origin hook corrects it.
        var origen = origenSincronizado.sqrMagnitude > 0.0001f ? origenSincronizado : transform.position;
        transform.position = origen;
        posicionInicial = origen;
        posicionFrameAnterior = origen;
        tiempoTranscurrido = 0f;
        listoParaMover = true;

        if (_ocultoPorPrediccion)
            AplicarOcultarPorPrediccion();
        else
        {
            SetRenderersEnabled(true);
            VerificarVisibilidad();
        }
        AplicarAparienciaProyectil();

        if (EsCoheteVisual())
        {
            _claseMunicion = 4;
            if (!_ocultoPorPrediccion) AsegurarEstelaCohete();
            var ap = DestinoVuelo() - origen;
            if (ap.sqrMagnitude > 0.01f)
            {
                float ea = Mathf.Atan2(ap.y, ap.x) * Mathf.Rad2Deg;
                transform.rotation = Quaternion.Euler(0f, 0f, ea + offsetRotacionCoheteGrados);
            }
        }
    }

    /// <summary>
    /// Every side computes the same curve. A leftover NetworkTransform would fight it, and physics
    /// or colliders could trigger unintended contacts.
    /// </summary>
    void ApagarSincronizacionYFisica()
    {
        // El movimiento es determinista en cada lado: cualquier NetworkTransform heredado del
        // prefab se desactiva y se elimina, y la física queda apagada.
        foreach (var leftover in GetComponents<NetworkTransformBase>())
        {
            if (leftover == null) continue;
            leftover.enabled = false;
            Object.Destroy(leftover);
        }

        rb = GetComponent<Rigidbody2D>();
        if (rb != null)
        {
            rb.bodyType       = RigidbodyType2D.Kinematic;
            rb.gravityScale   = 0f;
            rb.simulated      = false;
        }
        foreach (var col in GetComponentsInChildren<Collider2D>(true))
        {
            if (col != null)
                col.enabled   = false;
        }
    }

    void AplicarAparienciaProyectil()
    {
        // Arpón: el tipo escondido en claseVisualMunicion va solo en el arpón;
        // la bala normal nunca se confunde con un arpón.
        if (EsArponVisual(out int clase))
        {
            AplicarSpriteArpon(clase);
            return;
        }

        // An ammo class set on the server takes priority over the visual class, so the sprite
        // matches the real ammo.
        int claseDisplay = _claseMunicion > 0 ? _claseMunicion : claseVisualMunicion;
        var tipo = DisparoVisualLocal.SpriteBalaLocal(claseVisualMunicion, claseDisplay);

        if (tipo != null)
        {
            AplicarSpriteLocalManteniendoTamano(tipo);
            return;
        }

        if (!string.IsNullOrWhiteSpace(spriteUrlProyectil))
        {
            AplicarTexturaManteniendoTamano();
            return;
        }

        AplicarColorProyectilPorClase();
    }

    static bool EsArponClase(int claseVisual) => claseVisual >= 101 && claseVisual <= 103;

    /// <summary>
    /// El arpón viaja usando claseVisualMunicion (valores 101-103) como marca: así se cruza a la
    /// rama de arpones en lugar de tratarlo como bala normal.
    /// </summary>
    bool EsArponVisual(out int clase)
    {
        clase = 0;
        if (EsArponClase(claseVisualMunicion))
        {
            // Classes 101–103 map to harpoon types 1–3.
            clase = claseVisualMunicion - 100;
            return true;
        }
        if (EsArponClase(_claseMunicion))
        {
            clase = _claseMunicion - 100;
            return true;
        }
        return false;
    }

    void AplicarSpriteArpon(int clase)
    {
        // A harpoon sprite is taken from the explicit URL first, then the catalog URL, then the
        // catalog sprite, and last a flat color.
        string url = !string.IsNullOrWhiteSpace(spriteUrlProyectil) ? spriteUrlProyectil : ArponesCatalogo.UrlParaDisparo(clase);
        if (!string.IsNullOrEmpty(url))
        {
            spriteUrlProyectil = url;
            AplicarTexturaManteniendoTamano();
            return;
        }

        var spArpon = ArponesCatalogo.Sprite(clase);
        if (spArpon != null)
        {
            foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr == null) continue;
                sr.sprite = spArpon;
                // El arpón es un sprite propio: igual que una bala de catálogo, se ve tal cual.
                sr.color = Color.white;
                sr.enabled = true;
            }
            return;
        }

        // Fallback: un color por clase de arpón.
        Color tint = clase switch
        {
            1 => new Color(0.82f, 0.52f, 0.18f),
            2 => new Color(0.78f, 0.82f, 0.88f),
            3 => new Color(1f,    0.84f, 0.28f),
            _ => Color.white
        };
        AplicarColorRenderers(tint);
    }

    void AplicarColorProyectilPorClase()
    {
        // Con sprite propio (del prefab o por URL) no se tiñe por clase: el PNG se ve tal cual,
        // solo con el tinte de polvora si corresponde.
        if (respetarSpriteDelPrefab || !string.IsNullOrWhiteSpace(spriteUrlProyectil))
        {
            Color spriteColorPolvora = CombateBalance.ColorConPolvora(Color.white, proyectilConTintePolvora);
            AplicarColorRenderers(spriteColorPolvora);
            return;
        }

        Color c = claseVisualMunicion switch
        {
            1 => new Color(1f, 0.38f, 0.06f),
            2 => new Color(1f, 0.92f, 0.35f),
            4 => new Color(0.9f, 0.22f, 0.18f),
            _ => new Color(0.92f, 0.92f, 0.95f)
        };
        Color colorPolvora = CombateBalance.ColorConPolvora(c, proyectilConTintePolvora);
        AplicarColorRenderers(colorPolvora);
    }

    void AplicarColorRenderers(Color c)
    {
        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null || EsRendererFx(sr)) continue;
            sr.color = c;
        }

        foreach (var trail in GetComponentsInChildren<TrailRenderer>(true))
        {
            if (trail == null) continue;
            trail.startColor = c;
            trail.endColor = new Color(c.r, c.g, c.b, 0f);
        }
    }

    void Start()
    {
        ApagarSincronizacionYFisica();
        renderers = GetComponentsInChildren<Renderer>();
        colliders = GetComponentsInChildren<Collider2D>();
        VerificarVisibilidad();
        // Visibility is checked again twice a second because the local player, its map, or the
        // SyncVars can arrive late.
        InvokeRepeating(nameof(VerificarVisibilidad), 0.1f, 0.5f);
        // Safety lifetime: the object is destroyed 3 s after the normal flight even if the server
        // impact never comes.
        Destroy(gameObject, CombateBalance.TiempoVueloBalaActual() + 3f);
        AplicarAparienciaProyectil();
        AplicarFxLocal();
        if (EsCoheteVisual()) AsegurarEstelaCohete();
        // Respaldo: si en el cliente el vuelo aún no arrancó, se arranca el vuelo determinista YA
        // en vez de esperar a SyncVars que pueden retrasarse con red congestionada.
        if (!listoParaMover && !isServer) ArrancarVueloClienteYa();
    }

    // Allocado UNA vez y compartido entre todos los cohetes.
    static Material _matEstelaCohete;

    /// <summary>
    /// "Misil" para el cohete sin prefab nuevo: estela de fuego + núcleo de fuego y humo en hijos
    /// del proyectil.
    /// </summary>
    void AsegurarEstelaCohete()
    {
        if (_estelaCoheteLista) return;
        var mat = MaterialEstelaCohete();

        var trail = GetComponent<TrailRenderer>();
        if (trail == null) trail = gameObject.AddComponent<TrailRenderer>();
        trail.time = 0.06f;
        trail.startWidth = 0.06f;
        trail.endWidth = 0.01f;
        trail.minVertexDistance = 0.12f;
        trail.emitting = true;
        trail.numCapVertices = 0;
        trail.numCornerVertices = 0;
        trail.autodestruct = false;
        // Clearing the trail removes points recorded before the projectile was placed at its
        // origin.
        trail.Clear(); // sin esto la estela arrastra vértices de la posición anterior al spawn.
        if (mat != null) trail.sharedMaterial = mat;
        var tColor = CombateBalance.ColorConPolvora(new Color(1f, 0.45f, 0.1f, 0.55f), proyectilConTintePolvora);
        trail.startColor = tColor;
        trail.endColor = new Color(tColor.r, tColor.g, tColor.b, 0f);
        trail.sortingOrder = 3;
        // The sorting layer is set inside try so a project without an "Objects" layer keeps the
        // default.
        try { trail.sortingLayerName = "Objects"; } catch { }

        AsegurarFuegoHumoCohete();

        _estelaCoheteLista = true;
    }

    static Material MaterialEstelaCohete()
    {
        // One shared material for all rockets; it is never destroyed.
        if (_matEstelaCohete != null) return _matEstelaCohete;
        var s = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("UI/Default");
        if (s == null) return null;
        _matEstelaCohete = new Material(s);
        _matEstelaCohete.color = Color.white;
        return _matEstelaCohete;
    }

    void AsegurarFuegoHumoCohete()
    {
        // The children are created once; the name check avoids duplicates when this runs again.
        if (transform.Find("CoheteFuego") != null) return;

        var fGo = new GameObject("CoheteFuego");
        fGo.transform.SetParent(transform, false);
        fGo.transform.localPosition = new Vector3(0f, 0.42f, 0f);
        fGo.transform.localScale = Vector3.one * 0.35f;
        var fr = fGo.AddComponent<SpriteRenderer>();
        fr.sprite = FxSprites.GlowSuave();
        fr.color = new Color(1f, 0.55f, 0.12f, 0.85f);
        fr.sortingOrder = 5;
        try { fr.sortingLayerName = "Objects"; } catch { }

        var hGo = new GameObject("CoheteHumo");
        hGo.transform.SetParent(transform, false);
        hGo.transform.localPosition = new Vector3(0f, 0.62f, 0f);
        hGo.transform.localScale = Vector3.one * 0.4f;
        var hr = hGo.AddComponent<SpriteRenderer>();
        hr.sprite = FxSprites.HumoNube();
        hr.color = new Color(0.55f, 0.55f, 0.58f, 0.4f);
        hr.sortingOrder = 2;
        try { hr.sortingLayerName = "Objects"; } catch { }

        var anim = gameObject.GetComponent<CoheteFuegoHumoAnim>();
        if (anim == null) anim = gameObject.AddComponent<CoheteFuegoHumoAnim>();
        anim.Configurar(fr, hr);
    }

    IEnumerator EsperarDatosYComenzar()
    {
        float waited = 0f;
        // Unscaled time, so a paused or slowed game does not stretch the 2 s wait for data.
        while (!trayectoListo && waited < 2f)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        // With no readiness flag and no origin after the wait, the projectile stays hidden and
        // does not move.
        if (!trayectoListo && origenSincronizado.sqrMagnitude < 0.0001f)
        {
            SetRenderersEnabled(false);
            yield break;
        }

        var origen = origenSincronizado.sqrMagnitude > 0.0001f ? origenSincronizado : transform.position;
        transform.position = origen;
        posicionInicial = origen;
        posicionFrameAnterior = origen;
        tiempoTranscurrido = 0f;
        listoParaMover = true;

        if (_ocultoPorPrediccion)
            AplicarOcultarPorPrediccion();
        else
        {
            SetRenderersEnabled(true);
            VerificarVisibilidad();
        }
        if (EsCoheteVisual() && !_ocultoPorPrediccion) AsegurarEstelaCohete();
    }

    void OnObjetivoPosChanged(Vector3 _, Vector3 nuevoValor)
    {
        objetivoPosicionFija = nuevoValor;
    }

    void OnOrigenSincronizadoChanged(Vector3 _, Vector3 nuevoValor)
    {
        origenSincronizado = nuevoValor;
        if (isServer || nuevoValor.sqrMagnitude < 0.0001f) return;
        // Only a snap within the first 0.2 s; a later origin would teleport a projectile already
        // in flight.
        if (tiempoTranscurrido < 0.2f)
        {
            transform.position = nuevoValor;
            posicionInicial = nuevoValor;
            posicionFrameAnterior = nuevoValor;
            listoParaMover = true;
            if (_ocultoPorPrediccion)
                AplicarOcultarPorPrediccion();
            else
                SetRenderersEnabled(true);
        }
    }

    void OnTrayectoListoChanged(bool _, bool listo)
    {
        if (!listo || isServer) return;
        // Si el proyectil llegó tarde (varios segundos de retraso por red), no lo resucito: el
        // servidor ya lo destruyó y la estela se quedaría sola en mitad del agua (fantasma).
        if (tiempoTranscurrido < 0.2f)
        {
            var origen = origenSincronizado.sqrMagnitude > 0.0001f ? origenSincronizado : transform.position;
            transform.position = origen;
            posicionInicial = origen;
            posicionFrameAnterior = origen;
            listoParaMover = true;
            if (_ocultoPorPrediccion)
                AplicarOcultarPorPrediccion();
            else
            {
                SetRenderersEnabled(true);
                VerificarVisibilidad();
            }
            if (EsCoheteVisual() && !_ocultoPorPrediccion) AsegurarEstelaCohete();
        }
    }

    void Update()
    {
        // Late-apply: si el SyncVar ocultarSiPrediccionLocal no llegó antes del primer
        // frame (posible en LAN con jitter), lo aplicamos aquí en cuanto detectamos que
        // este cliente es el shooter y hay prediccion activa.
        if (!_ocultoPorPrediccion && ocultarSiPrediccionLocal && EsDisparoDelJugadorLocal()
            && DisparoVisualLocal.HayPrediccionActiva())
            AplicarOcultarPorPrediccion();
        // Server-only: the moving target's position is pushed into the SyncVar at most every 0.2
        // s, and only when it moved more than 0.2 units (0.04 is the squared distance).
        if (isServer && objetivoAsociado != null && Time.time >= _proxSyncDestinoServidor)
        {
            // El servidor actualiza el destino sincronizado como mucho cada 0.2s y solo si el
            // objetivo se movió lo suficiente, para evitar tráfico innecesario.
            var destinoServidor = objetivoAsociado.transform.position;
            if ((destinoServidor - objetivoPosicionFija).sqrMagnitude > 0.04f)
                objetivoPosicionFija = destinoServidor;
            _proxSyncDestinoServidor = Time.time + 0.2f;
        }
        // Trayectoria determinista: ambos lados calculan la misma curva a partir del origen
        // sincronizado y del objetivo vivo sincronizado.
        if (!listoParaMover) return;

        Vector3 destino = DestinoVuelo();
        tiempoTranscurrido += Time.deltaTime;

        // Duration is floored so t never divides by zero. Rockets take at least 0.85 s, and
        // clients never finish before the shared bullet flight time, so the visual never lands
        // before the server impact.
        float duracion = Mathf.Max(0.05f, tiempoImpacto);
        bool coheteVisual = EsCoheteVisual();
        if (coheteVisual)
            duracion = Mathf.Max(duracion, 0.85f);
        else if (!isServer)
            duracion = Mathf.Max(duracion, CombateBalance.TiempoVueloBalaActual());
        // Normalized progress 0–1. Once it reaches 1 the projectile stays on the destination until
        // the server destroys it.
        float t = Mathf.Clamp01(tiempoTranscurrido / duracion);
        bool arponVisual = EsArponVisual(out _);

        if (coheteVisual)
        {
            ActualizarArcoCohete(destino, Time.deltaTime, t);
            Vector3 curva = CombateBalance.BezierCuadratica(posicionInicial, _controlCohete, _destinoCoheteSuave, t);
            MoverProyectil(curva);
            // Heading is sampled 0.06 ahead on the curve. When that step is too short near the
            // end, it points at the smoothed destination.
            float t2 = Mathf.Min(1f, t + 0.06f);
            Vector3 proximo = CombateBalance.BezierCuadratica(posicionInicial, _controlCohete, _destinoCoheteSuave, t2);
            var dirCurva = proximo - curva;
            if (dirCurva.sqrMagnitude < 1e-6f) dirCurva = _destinoCoheteSuave - curva;
            if (dirCurva.sqrMagnitude > 0.0001f)
            {
                float anguloObjetivo = Mathf.Atan2(dirCurva.y, dirCurva.x) * Mathf.Rad2Deg + offsetRotacionCoheteGrados;
                // Exponential smoothing of the rotation (rate 16/s). On the very first frame the
                // angle is set directly so the rocket does not swing in from zero.
                float suavizado = 1f - Mathf.Exp(-16f * Time.deltaTime);
                if (tiempoTranscurrido < Time.deltaTime * 1.5f)
                    _anguloCoheteActual = anguloObjetivo;
                else
                    _anguloCoheteActual = Mathf.LerpAngle(_anguloCoheteActual, anguloObjetivo, suavizado);
                transform.rotation = Quaternion.Euler(0f, 0f, _anguloCoheteActual);
            }

            posicionFrameAnterior = curva;
        }
        else if (arponVisual)
        {
            // Mismo arco que las balas comunes; el arpón rota hacia el destino (o, muy cerca de
            // él, según el último desplazamiento) más el offsetRotacionCoheteGrados.
            Vector3 arco = PosicionArcoBala(posicionInicial, destino, t);
            MoverProyectil(arco);
            Vector3 dirArpon = destino - arco;
            // Near the target the direction to it becomes unstable, so the harpoon keeps facing
            // along its last displacement.
            if (dirArpon.sqrMagnitude < 0.01f) dirArpon = arco - posicionFrameAnterior;
            if (dirArpon.sqrMagnitude > 0.0001f)
            {
                float ang = Mathf.Atan2(dirArpon.y, dirArpon.x) * Mathf.Rad2Deg;
                transform.rotation = Quaternion.Euler(0f, 0f, ang + offsetRotacionCoheteGrados);
            }
            posicionFrameAnterior = arco;
        }
        else
        {
            // Bala del cañón (normal/fuego/luminosa/perforante): arco visible determinista en ambos lados.
            Vector3 arco = PosicionArcoBala(posicionInicial, destino, t);
            MoverProyectil(arco);
            posicionFrameAnterior = arco;
        }
    }

    float _proxSyncDestinoServidor;
    float _anguloCoheteActual;
    Vector3 _destinoCoheteSuave;
    Vector3 _controlCohete;
    bool _arcoCoheteListo;

    bool EsCoheteVisual()
    {
        // Class 4 or a name starting with "Cohete" marks a rocket, so rocket prefabs work even
        // without the class set.
        if (claseVisualMunicion == 4 || _claseMunicion == 4) return true;
        string goName = gameObject != null ? gameObject.name : "";
        return goName.StartsWith("Cohete", System.StringComparison.OrdinalIgnoreCase);
    }

    Coroutine _impactoRoutine;

    void ProgramarImpactoServidor()
    {
        // El impacto corre 100% en servidor: una Coroutine evita comprobaciones por frame.
        if (!isServer || _impactoRoutine != null) return;

        _impactoRoutine = StartCoroutine(CoImpactoAlLlegar());
    }

    IEnumerator CoImpactoAlLlegar()
    {
        // The impact waits at least 0.4 s and never less than the visual flight (0.85 s for
        // rockets, shared bullet time for the rest), so the damage does not land before the shot
        // is seen arriving.
        float espera = Mathf.Max(0.4f, tiempoImpacto);
        if (EsCoheteVisual())
            espera = Mathf.Max(espera, 0.85f);
        else
            espera = Mathf.Max(espera, CombateBalance.TiempoVueloBalaActual());
        yield return new WaitForSeconds(espera);
        ImpactarSiCorresponde();
    }

    Vector3 DestinoVuelo()
    {
        return objetivoAsociado != null ? objetivoAsociado.transform.position : objetivoPosicionFija;
    }

    [Server]
    void ImpactarSiCorresponde()
    {
        // El arribo se programó al crear la bala; se protege contra un segundo impacto.
        if (_yaImpacto) return;
        _yaImpacto = true;

        GameObject objetivo = objetivoAsociado;
        GameObject fuente = _fuenteDanio;
        // If the source reference was lost, it is recovered from its netId while that object is
        // still spawned.
        if (fuente == null && _fuenteNetId != 0 && NetworkServer.spawned.TryGetValue(_fuenteNetId, out var idFuente))
            fuente = idFuente.gameObject;

        if (_danioAlImpactar && objetivo != null && danio > 0)
        {
            var combateFuente = fuente != null ? fuente.GetComponent<JugadorCombate>() : null;
            // The shooter's connection is a fallback for finding combat logic when the damage
            // source has none.
            if (combateFuente == null && connectionToClient?.identity != null)
                combateFuente = connectionToClient.identity.GetComponent<JugadorCombate>();

            if (combateFuente != null)
            {
                combateFuente.AlImpactarBala(objetivo, danio, _golpePolvora, _tipoBalaEvento, _claseMunicion);
            }
            else
            {
                // Sin JugadorCombate de la fuente, se resuelve el receptor directo y se aplica el
                // daño sin los extras de combate.
                JugadorVida directo = objetivo.GetComponent<JugadorVida>();
                if (directo == null) directo = objetivo.GetComponentInParent<JugadorVida>();
                if (directo != null)
                {
                    directo.RecibirDanio(danio, fuente != null ? fuente : gameObject);
                }
                else
                {
                    JugadorDisparo directoNaval = objetivo.GetComponent<JugadorDisparo>();
                    if (directoNaval == null) directoNaval = objetivo.GetComponentInParent<JugadorDisparo>();
                    if (directoNaval != null)
                    {
                        directoNaval.RecibirDanio(danio, fuente != null ? fuente : gameObject);
                    }
                }
            }

            // El daño realmente aplicado lo tiene el objetivo; se muestra ese valor.
            JugadorVida v = objetivo.GetComponent<JugadorVida>();
            if (v == null) v = objetivo.GetComponentInParent<JugadorVida>();
            // The shown number is replaced by the damage the receiver reports as actually applied,
            // for example after plates absorbed part of it. A value of 0 keeps the projectile's
            // own damage.
            if (v != null && v.UltimoDanioAplicado > 0)
            {
                danio = v.UltimoDanioAplicado;
                _textoPlacasVictima = v.UltimoGolpeUsoPlacas;
            }
            else
            {
                NPCBarco npcAplicado = objetivo.GetComponent<NPCBarco>();
                if (npcAplicado == null) npcAplicado = objetivo.GetComponentInParent<NPCBarco>();
                if (npcAplicado != null && npcAplicado.UltimoDanioAplicado > 0)
                    danio = npcAplicado.UltimoDanioAplicado;
            }
        }

        MostrarNumeroAlImpactar();
        // Destruction comes after the number RPC is queued, so clients still receive it.
        NetworkServer.Destroy(gameObject);
    }

    [Server]
    void MostrarNumeroAlImpactar()
    {
        // Nothing is shown for zero or negative amounts, or when the number was turned off.
        if (!_mostrarNumeroAlLlegar || danio <= 0) return;

        GameObject objetivo = objetivoAsociado;
        bool coheteVisual = claseVisualMunicion == 4 || _claseMunicion == 4;
        Color c = _esCura ? new Color(0.45f, 0.95f, 0.55f, 1f)
            : _esCritico ? CombateBalance.ColorTextoDanioCritico(_golpePolvora)
            : CombateBalance.ColorTextoDanio(_golpePolvora);
        // Si el golpe usó las placas de la víctima, el número se mezcla con el color de placas.
        if (!_esCura && _textoPlacasVictima)
            c = Color.Lerp(c, CombateBalance.ColorPlacas, _golpePolvora ? 0.55f : 0.82f);

        // With no target left, the number floats at the last known destination.
        if (objetivo == null)
        {
            RpcDanioFlotante(DestinoVuelo(), danio, c.r, c.g, c.b, _esCritico ? 26f : 22f);
            return;
        }

        NPCBarco npcOrigen = objetivo.GetComponent<NPCBarco>();
        if (npcOrigen == null) npcOrigen = objetivo.GetComponentInParent<NPCBarco>();
        if (npcOrigen != null)
        {
            npcOrigen.MostrarNumeroDanio(danio, _golpePolvora, coheteVisual, _esCritico);
            return;
        }

        JugadorVida jugadorOrigen = objetivo.GetComponent<JugadorVida>();
        if (jugadorOrigen == null) jugadorOrigen = objetivo.GetComponentInParent<JugadorVida>();
        if (jugadorOrigen != null)
        {
            if (_esCura)
                jugadorOrigen.RpcMostrarCura(danio);
            else
                jugadorOrigen.MostrarNumeroDanio(danio, _textoPlacasVictima, _golpePolvora, _esCritico);
            return;
        }

        TorreIsla torreOrigen = objetivo.GetComponent<TorreIsla>();
        if (torreOrigen == null) torreOrigen = objetivo.GetComponentInParent<TorreIsla>();
        if (torreOrigen != null)
        {
            RpcDanioFlotante(torreOrigen.transform.position, danio, c.r, c.g, c.b, _esCritico ? 26f : 22f);
            return;
        }
    }

    [ClientRpc]
    void RpcDanioFlotante(Vector3 mundo, int cantidad, float r, float g, float b, float fontSize)
    {
        // Gate del shooter: si el número pertenece a una instancia de bono, solo lo ve el AUTOR del
        // bono (los demás no ven números de daño flotar en la zona bono ajena).
        int ownerIdMapa = 0;
        // In bonus instances only the local player allowed to see this shot gets the number. Their
        // user id is passed on for the same check where it spawns.
        if (MapaRutas.EsMapaBono(mapaOrigen))
        {
            var locDatos = JugadorDatos.localJugador;
            if (locDatos == null || !EsProyectilVisibleEnMapaBono()) return;
            ownerIdMapa = locDatos.idUsuario;
        }
        MuerteBarcoFX.SpawnTextoDanio(mundo, cantidad, new Color(r, g, b, 1f), fontSize, false, mapaOrigen, ownerIdMapa);
    }

    void MoverProyectil(Vector3 pos)
    {
        transform.position = pos;
        // The body is normally not simulated, so only the transform moves. The rigidbody is
        // updated only if something turns simulation back on.
        if (rb == null) rb = GetComponent<Rigidbody2D>();
        if (rb != null && rb.simulated)
        {
            rb.position = pos;
        }
    }

    void ActualizarArcoCohete(Vector3 destinoVivo, float dt, float tNorm)
    {
        // The first call only seeds the smoothed destination and control point from the live
        // target; blending starts on the next frame.
        if (!_arcoCoheteListo)
        {
            _destinoCoheteSuave = destinoVivo;
            _controlCohete = CombateBalance.ControlArcoCohete(posicionInicial, destinoVivo);
            _arcoCoheteListo = true;
            return;
        }

        // Smoothing speed grows with t², from 1.6 at launch to 7.0 on arrival, so the rocket holds
        // its curve early and locks onto a moving target near the end.
        float vel = Mathf.Lerp(1.6f, 7.0f, tNorm * tNorm);
        // Frame-rate independent blend factor: 1−e^(−vel·dt). Example: vel 1.6 at 60 fps gives
        // about 0.026 per frame.
        float alpha = 1f - Mathf.Exp(-vel * Mathf.Max(0.0001f, dt));
        _destinoCoheteSuave = Vector3.Lerp(_destinoCoheteSuave, destinoVivo, alpha);
        Vector3 controlObjetivo = CombateBalance.ControlArcoCohete(posicionInicial, _destinoCoheteSuave);
        // The control point follows at 65% of the destination rate, so the bend lags behind the
        // target and does not snap.
        _controlCohete = Vector3.Lerp(_controlCohete, controlObjetivo, alpha * 0.65f);
    }

    [Header("Cohete (clase 4)")]
    [Tooltip("Ajusta si el sprite mira mal respecto a la trayectoria (PNG vertical).")]
    [SerializeField] float offsetRotacionCoheteGrados = -90f;

    [Header("Balas con arco visual")]
    [Tooltip("Altura base del arco para balas normales/fuego/luminosa.")]
    [SerializeField] float alturaArcoBala = 0.6f;
    [Tooltip("Factor por distancia para que tiros largos se noten mas curvos.")]
    [SerializeField] float factorArcoBalaPorDistancia = 0.05f;

    bool _mostrarNumeroAlLlegar = true;

    [SyncVar(hook = nameof(OnFxConfigChanged))] public string fxConfig = "";

    /// <summary>
    /// Arc is a parabola on the straight line from a to b: 4·t·(1−t) is 0 at both ends and 1 at
    /// t=0.5, so peak lift equals height. Example: defaults 0.6 + 10·0.05 give 1.1 for a 10-unit
    /// shot; height is clamped to 0.45–2.4.
    /// </summary>
    Vector3 PosicionArcoBala(Vector3 a, Vector3 b, float t)
    {
        Vector3 lineal = Vector3.Lerp(a, b, t);
        float dist = Vector3.Distance(a, b);
        float height = Mathf.Clamp(alturaArcoBala + dist * factorArcoBalaPorDistancia, 0.45f, 2.4f);
        float arc = 4f * t * (1f - t) * height;
        return lineal + Vector3.up * arc;
    }

    void SetRenderersEnabled(bool visible)
    {
        // La predicción local gana: si el proyectil está oculto por predicción, nunca se muestra.
        if (_ocultoPorPrediccion) visible = false;

        if (renderers == null || renderers.Length == 0)
            renderers = GetComponentsInChildren<Renderer>(true);
        if (renderers == null) return;
        foreach (var r in renderers)
        {
            if (r == null) continue;
            r.enabled = visible;
        }
    }

    void VerificarVisibilidad()
    {
        if (renderers == null) return;
        if (_ocultoPorPrediccion)
        {
            SetRenderersEnabled(false);
            return;
        }
        // Class 1 shots not flagged for prediction stay hidden for every viewer.
        if (claseVisualMunicion == 1 && !ocultarSiPrediccionLocal)
        {
            SetRenderersEnabled(false);
            LootDestellos.Quitar(gameObject);
            return;
        }
        // Clients without a trajectory yet keep their current state rather than guess the map.
        if (!listoParaMover && !isServer)
        {
            // Aún esperando SyncVars en cliente; no ocultar ni mostrar hasta tener el mapa correcto.
            return;
        }
        if (JugadorDatos.localJugador == null)
        {
            // Sin JugadorDatos (cliente sin spawn aún) NO mostramos nada para evitar
            // que proyectiles de otro mapa se muestren cuando aún no hemos cargado el propio.
            SetRenderersEnabled(false);
            return;
        }
        // Si por alguna razón mapaOrigen quedó vacío, forzamos visibilidad global para no
        // quedarnos sin feedback visual del disparo.
        if (string.IsNullOrEmpty(mapaOrigen))
        {
            SetRenderersEnabled(true);
            return;
        }
        string miMapa = JugadorDatos.localJugador.MapaEfectivo();
        // Además del código de mapa, se compara contra el nombre de la raíz del mapa actual del
        // jugador local, para reconocer ambas notaciones.
        Transform raizMapaLocal = SpawnZonaMapa.RaizMapaDe(JugadorDatos.localJugador.transform);
        // The map is compared both by code and by the name of the local player's map root, since
        // either notation can appear in mapaOrigen.
        bool miMapaEsLocalPorNombreRaiz =
            raizMapaLocal != null && MapaRutas.MismoCodigo(raizMapaLocal.name, mapaOrigen);
        bool mismoMapa = MapaRutas.MismoCodigo(miMapa, mapaOrigen) || miMapaEsLocalPorNombreRaiz;
        // En mapas de bono, solo el autor de esa instancia ve sus proyectiles.
        if (mismoMapa)
        {
            // A bonus map on either side restricts visibility to that instance's owner.
            if (MapaRutas.EsMapaBono(miMapa) || MapaRutas.EsMapaBono(mapaOrigen))
                mismoMapa = EsProyectilVisibleEnMapaBono();
        }
        foreach (var r in renderers)
        {
            if (r == null) continue;
            r.enabled = mismoMapa;
        }
    }

    /// <summary>En mapa de bono, la bala es visible solo si es del AUTOR local:
    /// disparada por él (fuenteNetId), dirigida a él, o de la instancia de bono del NPC
    /// objetivo o fuente (bonoDueñoUsuarioId).</summary>
    bool EsProyectilVisibleEnMapaBono()
    {
        var local = JugadorDatos.localJugador;
        if (local == null) return false;
        var localNetId = local.netIdentity;
        uint propagarId = fuenteNetIdSync != 0 ? fuenteNetIdSync : _fuenteNetId;
        // Visible when fired by the local player, aimed at them, or tied to a bonus NPC whose
        // instance the local player may see.
        if (localNetId != null && propagarId != 0 && localNetId.netId == propagarId)
            return true;
        if (objetivoAsociado != null)
        {
            if (objetivoAsociado.GetComponentInParent<JugadorDatos>() == local) return true;
            NPCBarco npcObjetivo = objetivoAsociado.GetComponentInParent<NPCBarco>();
            if (npcObjetivo != null && MapaRutas.LocalPuedeVerInstanciaBono(npcObjetivo.bonoDueñoUsuarioId))
                return true;
        }
        // Se resuelve también por el netId de la fuente cuando ese objeto sigue vivo en el cliente.
        if (propagarId != 0
            && NetworkClient.spawned.TryGetValue(propagarId, out NetworkIdentity fuenteSpawneada)
            && fuenteSpawneada != null)
        {
            NPCBarco npcFuente = fuenteSpawneada.GetComponent<NPCBarco>();
            if (npcFuente == null) npcFuente = fuenteSpawneada.GetComponentInParent<NPCBarco>();
            if (npcFuente != null && MapaRutas.LocalPuedeVerInstanciaBono(npcFuente.bonoDueñoUsuarioId))
                return true;
        }
        return false;
    }
}
