/*
 * Keeps one persistent catalogue of loot skins for three kinds (brillo, cofre, cofre_evento) and
 * applies them to the loot objects in the scene. A coroutine polls the backend every 8 seconds and
 * turns each kind's JSON into a Diseno, downloading a spritesheet texture only when the base URL
 * or grid changes. It then pushes the result to every Brillo and Cofre through AplicarA, which
 * uses the textured design or restores the prefab's own sprite and scale. A LootVisualFallback on
 * each object stores that prefab state and the last applied key, so repeated polls skip work when
 * nothing changed.
 */
using System.Collections;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// Catálogo backend de skins de loot (brillo, cofre, cofre de evento):
/// - si hay spritesheet publicado: se aplica animación (SpriteSheetAnim) y escala configurada.
/// - si no hay textura (o falla la descarga): usa el sprite original del prefab y escala original.
/// - el destello (tamaño, intensidad, color, modo y tono) se configura por tipo.
public class LootVisualCatalogo : MonoBehaviour
{
    /// <summary>
    /// Set by Asegurar or by the first Awake; a later duplicate component destroys itself.
    /// </summary>
    public static LootVisualCatalogo Instance { get; private set; }

    /// <summary>
    /// One kind's skin: spritesheet URL and grid, playback and scale, flash settings, and the
    /// downloaded texture. A null tex means the prefab sprite is used.
    /// </summary>
    public struct Diseno
    {
        public string url;              // path de bucket (loot_skin/brillo.png), puede estar vacío
        public int cols, rows;
        public float fps;
        public float escala;
        public float destelloTamano;
        public float destelloIntensidad;
        public Color destelloColor;
        /// <summary>
        /// True only when destello_color parsed as a six-digit hex colour; otherwise
        /// AplicarDestello picks a per-kind default.
        /// </summary>
        public bool destelloColorOk;
        public string destelloModo;
        public string destelloTono;
        public Texture2D tex;
    }

    /// <summary>
    /// Struct fields, so CargarTipo gets copies and writes back through the setter lambdas in
    /// Pedir.
    /// </summary>
    Diseno _brillo, _cofre, _cofreEvento;
    /// <summary>
    /// Joined signature of the last processed response; cleared whenever a download fails so the
    /// next poll reloads.
    /// </summary>
    string _firma = "";
    Coroutine _poll;
    /// <summary>
    /// Stops a second Pedir from running while one is still waiting on the network.
    /// </summary>
    bool _pidiendo;
    bool _listo;

    /// <summary>
    /// Finds or creates the "PirateRealmsBackend" object, keeps it across scene loads and attaches
    /// the component if absent.
    /// </summary>
    public static LootVisualCatalogo Asegurar()
    {
        if (Instance != null) return Instance;
        var host = GameObject.Find("PirateRealmsBackend");
        if (host == null) host = new GameObject("PirateRealmsBackend");
        DontDestroyOnLoad(host);
        Instance = host.GetComponent<LootVisualCatalogo>();
        if (Instance == null) Instance = host.AddComponent<LootVisualCatalogo>();
        return Instance;
    }

    void Awake()
    {
        // Only the component is destroyed, not its GameObject, so a shared host keeps its other
        // components.
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnEnable()
    {
        if (_poll == null) _poll = StartCoroutine(Bucle());
    }

    void OnDisable()
    {
        // Stopping the coroutine mid-request would otherwise leave _pidiendo stuck at true and
        // block every later poll.
        if (_poll != null) { StopCoroutine(_poll); _poll = null; }
        _pidiendo = false;
    }

    IEnumerator Bucle()
    {
        // Realtime wait, so polling continues at the same pace when Time.timeScale is 0.
        var wait = new WaitForSecondsRealtime(8f);
        yield return Pedir();
        while (true)
        {
            yield return wait;
            yield return Pedir();
        }
    }

    IEnumerator Pedir()
    {
        // Overlapping calls end at once instead of queuing.
        if (_pidiendo) yield break;
        _pidiendo = true;

        UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_loot_visual.php"));
        PirateRealmsApi.Preparar(www);
        www.timeout = 15;
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            www.Dispose();
            _pidiendo = false;
            yield break;
        }

        JSONNode j = null;
        // Unparseable text leaves j null, which is handled like a failed response.
        try { j = JSON.Parse(www.downloadHandler.text); } catch { }
        www.Dispose();

        // A missing "ok" field counts as success; only an explicit false rejects the response.
        if (j == null || (j["ok"] != null && !j["ok"].AsBool))
        {
            _pidiendo = false;
            yield break;
        }

        // Query strings are dropped from URLs here, so a response that differs only after '?'
        // gives the same signature and triggers no reload.
        string firma = FirmaTipo(j["brillo"]) + "|" + FirmaTipo(j["cofre"]) + "|" + FirmaTipo(j["cofre_evento"]);
        // Unchanged settings: nothing is reloaded or reapplied.
        if (firma == _firma)
        {
            _listo = true;
            _pidiendo = false;
            yield break;
        }

        _firma = firma;
        // The three kinds load one after another; each yield waits for that kind's download before
        // the next starts.
        yield return CargarTipo("brillo", j["brillo"], _brillo, d => _brillo = d);
        yield return CargarTipo("cofre", j["cofre"], _cofre, d => _cofre = d);
        yield return CargarTipo("cofre_evento", j["cofre_evento"], _cofreEvento, d => _cofreEvento = d);
        _listo = true;
        // Runs after all three kinds are stored, so every object sees a consistent set.
        AplicarATodos();
        _pidiendo = false;
    }

    /// <summary>
    /// Produces "url;cols;rows;fps;escala;tamano;intensidad;modo;tono;color" from the raw JSON
    /// strings, with defaults for absent fields. A missing or non-object node gives "".
    /// </summary>
    static string FirmaTipo(JSONNode n)
    {
        if (n == null || !n.IsObject) return "";
        string url = n["sprite_url"] != null ? UrlSinVersion(n["sprite_url"].Value) : "";
        string cols = n["cols"] != null ? n["cols"].Value : "1";
        string rows = n["rows_sheet"] != null ? n["rows_sheet"].Value : "1";
        string fps = n["fps"] != null ? n["fps"].Value : "0";
        string escala = n["escala"] != null ? n["escala"].Value : "1";
        string tamano = n["destello_tamano"] != null ? n["destello_tamano"].Value : "";
        string intensidad = n["destello_intensidad"] != null ? n["destello_intensidad"].Value : "";
        string modo = n["destello_modo"] != null ? n["destello_modo"].Value : "";
        string tono = n["destello_tono"] != null ? n["destello_tono"].Value : "";
        string color = n["destello_color"] != null ? n["destello_color"].Value : "";
        return url + ";" + cols + ";" + rows + ";" + fps + ";" + escala + ";" +
               tamano + ";" + intensidad + ";" + modo + ";" + tono + ";" + color;
    }

    /// <summary>
    /// For example "loot_skin/cofre.png?v=7" becomes "loot_skin/cofre.png".
    /// </summary>
    static string UrlSinVersion(string url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        int i = url.IndexOf('?');
        return i < 0 ? url : url.Substring(0, i);
    }

    delegate void SetDiseno(Diseno d);

    /// <summary>
    /// Builds a Diseno from one JSON node, reusing or downloading its texture, and always ends by
    /// calling set exactly once.
    /// </summary>
    IEnumerator CargarTipo(string tipo, JSONNode n, Diseno previo, SetDiseno set)
    {
        Diseno d = new Diseno
        {
            url = "",
            cols = 1,
            rows = 1,
            fps = 0f,
            escala = 1f,
            destelloTamano = 1.35f,
            destelloIntensidad = 1f,
            destelloColor = Color.white,
            destelloColorOk = false,
            destelloModo = "destello",
            destelloTono = "claro",
            tex = null
        };

        if (n != null && n.IsObject)
        {
            d.url = n["sprite_url"] != null ? n["sprite_url"].Value : "";
            // Out-of-range values are clamped: cols and rows are at least 1, fps at least 0,
            // escala within 0.05 to 5.
            d.cols = n["cols"] != null ? Mathf.Max(1, n["cols"].AsInt) : 1;
            d.rows = n["rows_sheet"] != null ? Mathf.Max(1, n["rows_sheet"].AsInt) : 1;
            d.fps = n["fps"] != null ? Mathf.Max(0f, n["fps"].AsFloat) : 0f;
            d.escala = n["escala"] != null ? Mathf.Clamp(n["escala"].AsFloat, 0.05f, 5f) : 1f;
            d.destelloTamano = n["destello_tamano"] != null ? Mathf.Clamp(n["destello_tamano"].AsFloat, LootDestellos.TamanoMin, LootDestellos.TamanoMax) : 1.35f;
            d.destelloIntensidad = n["destello_intensidad"] != null ? Mathf.Clamp(n["destello_intensidad"].AsFloat, LootDestellos.IntensidadMin, LootDestellos.IntensidadMax) : 1f;
            d.destelloModo = n["destello_modo"] != null ? n["destello_modo"].Value : "destello";
            d.destelloTono = n["destello_tono"] != null ? n["destello_tono"].Value : "claro";
            Color color;
            if (n["destello_color"] != null && TryParseHexColor(n["destello_color"].Value, out color))
            {
                d.destelloColor = color;
                d.destelloColorOk = true;
            }
        }

        // No URL: the design keeps tex null, so AplicarA restores the prefab.
        if (string.IsNullOrWhiteSpace(d.url))
        {
            set(d);
            yield break;
        }

        // Same base URL and grid: the old texture is reused, so changing only fps, escala or flash
        // settings costs no download.
        if (previo.tex != null && UrlSinVersion(previo.url) == UrlSinVersion(d.url)
            && previo.cols == d.cols && previo.rows == d.rows)
        {
            d.tex = previo.tex;
            set(d);
            yield break;
        }

        string fullUrl = PirateRealmsApi.Url(d.url);
        using (UnityWebRequest texReq = new UnityWebRequest(fullUrl, UnityWebRequest.kHttpVerbGET))
        {
            texReq.downloadHandler = new DownloadHandlerTexture(true);
            texReq.timeout = 20;
            PirateRealmsApi.Preparar(texReq);
            yield return texReq.SendWebRequest();
            if (texReq.result == UnityWebRequest.Result.Success)
            {
                var tex = DownloadHandlerTexture.GetContent(texReq);
                if (tex != null)
                {
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    d.tex = tex;
                }
            }
        }

        // Clearing the signature makes the next 8-second poll retry even if the backend response
        // has not changed.
        if (d.tex == null) _firma = "";
        // Download failed but the base URL is unchanged: keep the old texture and URL with the new
        // settings.
        if (d.tex == null && previo.tex != null && UrlSinVersion(previo.url) == UrlSinVersion(d.url))
        {
            d.tex = previo.tex;
            d.url = previo.url;
        }
        else if (d.tex == null && previo.tex != null && !string.IsNullOrEmpty(previo.url))
        {
            // Mantén el diseño anterior si falla la descarga pero el backend sigue enviando spritesheet válido.
            d = previo;
        }
        set(d);
    }

    /// <summary>
    /// Accepts "RRGGBB" or "#RRGGBB" only; other lengths fail and leave c white. Example: " ff8800
    /// " is trimmed and parsed as "#ff8800", with alpha forced to 1.
    /// </summary>
    static bool TryParseHexColor(string hex, out Color c)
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

    void AplicarDestello(GameObject go, string tipo, Diseno d)
    {
        // Only "cofre" gets the CofreLoot style; "brillo" and "cofre_evento" both get BrilloLoot.
        LootDestellos.Estilo estilo = tipo == "cofre" ? LootDestellos.Estilo.CofreLoot : LootDestellos.Estilo.BrilloLoot;
        LootDestellos.Asegurar(go, estilo);
        var destellos = go.GetComponent<LootDestellos>();
        if (destellos == null) return;

        // Without a parsed colour, cofre defaults to white and the other kinds to the fixed RGB
        // (1, 0.82, 0.29).
        Color color = d.destelloColorOk
            ? d.destelloColor
            : (tipo == "cofre" ? Color.white : new Color(1f, 0.82f, 0.29f, 1f));
        // Values at or below 0.01 count as unset and fall back to 1.35 and 1.
        float tamano = d.destelloTamano > 0.01f ? d.destelloTamano : 1.35f;
        float intensidad = d.destelloIntensidad > 0.01f ? d.destelloIntensidad : 1f;
        destellos.AplicarConfig(tamano, intensidad, color,
            LootDestellos.ParseModo(d.destelloModo), LootDestellos.ParseTono(d.destelloTono));
    }

    public bool TieneTexturaCofreEvento { get { return _cofreEvento.tex != null; } }

    /// <summary>
    /// Identifies what was applied. Example: tex present, url "loot_skin/cofre.png?v=2", 4x2 grid,
    /// fps 12, escala 1.5 gives "cofre|loot_skin/cofre.png|4x2|12|1.5"; without tex the key is
    /// "cofre|prefab".
    /// </summary>
    string ClaveAplicacion(string tipo, Diseno d)
    {
        if (d.tex == null) return tipo + "|prefab";
        return tipo + "|" + UrlSinVersion(d.url) + "|" + d.cols + "x" + d.rows + "|" +
               d.fps.ToString("0.###") + "|" + d.escala.ToString("0.###");
    }

    /// <summary>Aplica diseño backend o restaura sprite+escala del prefab.</summary>
    public void AplicarA(GameObject go, string tipo)
    {
        // Silently ignores objects without a SpriteRenderer.
        if (go == null) return;
        SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
        if (sr == null) return;

        Diseno d;
        // An event chest without its own texture borrows the regular chest design.
        if (tipo == "cofre_evento")
            d = _cofreEvento.tex != null ? _cofreEvento : _cofre;
        else if (tipo == "cofre")
            d = _cofre;
        else
            d = _brillo;

        var fallback = go.GetComponent<LootVisualFallback>();
        // Prefab state is captured only on the first call, so later calls always restore that
        // first sprite and scale.
        if (fallback == null)
        {
            fallback = go.AddComponent<LootVisualFallback>();
            fallback.spriteOriginal = sr.sprite;
            fallback.escalaOriginal = go.transform.localScale;
        }

        // Si el prefab ya tiene sprite explícito (p. ej. Brillo_0), solo restauramos escala;
        // evita pisar el sprite con el ícono genérico del catálogo.
        if (tipo == "brillo" && fallback.spriteOriginal != null)
            d.tex = null;

        string clave = ClaveAplicacion(tipo, d);

        // Si nada cambió, no toques componentes otra vez.
        if (fallback.ultimaClave == clave && d.tex != null)
        {
            AplicarDestello(go, tipo, d);
            return;
        }
        // A prefab key alone is not enough; the sprite must also still be the original, or it is
        // restored below.
        if (fallback.ultimaClave == clave && d.tex == null && sr.sprite == fallback.spriteOriginal)
        {
            AplicarDestello(go, tipo, d);
            return;
        }

        // Flash settings are refreshed on every path, even when the sprite is left alone.
        AplicarDestello(go, tipo, d);

        SpriteSheetAnim anim = go.GetComponent<SpriteSheetAnim>();
        if (anim == null) anim = go.AddComponent<SpriteSheetAnim>();

        if (d.tex == null)
        {
            anim.enabled = false;
            if (fallback.spriteOriginal != null) sr.sprite = fallback.spriteOriginal;
            go.transform.localScale = fallback.escalaOriginal;
            fallback.ultimaClave = clave;
            return;
        }

        // Pixels-per-unit comes from the original sprite, else the current sprite, else 100;
        // values of 1 or less are ignored.
        float ppu = fallback.spriteOriginal != null && fallback.spriteOriginal.pixelsPerUnit > 1f
            ? fallback.spriteOriginal.pixelsPerUnit
            : (sr.sprite != null && sr.sprite.pixelsPerUnit > 1f ? sr.sprite.pixelsPerUnit : 100f);
        int rows = Mathf.Max(1, d.rows);
        // Integer division per row. Example: height 256, rows 2, ppu 100 gives cellH 128 and
        // frameUnits 1.28; an original sprite 0.64 units tall gives baseScale 0.5, and escala 1.5
        // gives escalaFinal 0.75.
        float cellH = Mathf.Max(1, d.tex.height / rows);
        float frameUnits = cellH / Mathf.Max(1f, ppu);
        float originalUnits = fallback.spriteOriginal != null
            ? Mathf.Max(0.01f, fallback.spriteOriginal.bounds.size.y)
            : frameUnits;
        float baseScale = frameUnits > 0.0001f ? originalUnits / frameUnits : 1f;
        float extra = Mathf.Max(0.05f, d.escala);
        float escalaFinal = baseScale * extra;

        // The scale is reset to the prefab value first, so the scale set by an earlier application
        // does not compound.
        go.transform.localScale = fallback.escalaOriginal;
        anim.Configurar(d.tex, d.cols, d.rows, d.fps, escalaFinal, ppu, fallback.escalaOriginal);
        fallback.ultimaClave = clave;
    }

    /// <summary>Aplica a todo Brillo/Cofre cargado.</summary>
    public void AplicarATodos()
    {
        // Includes inactive objects, so pooled or hidden loot is updated before it appears.
        var brillos = Object.FindObjectsByType<Brillo>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < brillos.Length; i++)
        {
            if (brillos[i] != null) AplicarA(brillos[i].gameObject, "brillo");
        }
        var cofres = Object.FindObjectsByType<Cofre>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < cofres.Length; i++)
        {
            if (cofres[i] != null) AplicarA(cofres[i].gameObject, cofres[i].esEvento ? "cofre_evento" : "cofre");
        }
    }

    /// <summary>
    /// Becomes true after the first response that passed the checks in Pedir.
    /// </summary>
    public bool Listo { get { return _listo; } }
}

/// Guardas para restaurar el prefab si el skin backend se desactiva, cambia o falla.
public class LootVisualFallback : MonoBehaviour
{
    /// <summary>
    /// Sprite on the object when AplicarA first saw it; the value restored when no texture applies.
    /// </summary>
    public Sprite spriteOriginal;
    public Vector3 escalaOriginal = Vector3.one;
    /// <summary>
    /// Key from ClaveAplicacion for the last state applied, compared on each call to skip redundant
    /// work.
    /// </summary>
    public string ultimaClave = "";
}
