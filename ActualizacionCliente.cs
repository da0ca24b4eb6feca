/*
 * On client builds, this adds a checker in the login, registro and mapa scenes that asks the game
 * API for the current version. It blocks play with a full-screen overlay when the server flags an
 * update or reports a version newer than Application.version, and the overlay's button opens a
 * download page. DebeActualizar, VersionServidor and UrlDescarga are static, so they survive scene
 * changes. Once an update is required, every later instance shows the overlay without querying
 * again. Forzar raises the same overlay directly from other code, and version strings are compared
 * numerically, part by part.
 */
using System.Collections;
using Mirror;
using SimpleJSON;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ActualizacionCliente : MonoBehaviour
{
    public const string UrlPlayStore = "https://play.google.com/store/apps/details?id=com.example.game";
    /// <summary>Web oficial: página para descargar el juego (Windows). La API manda la URL exacta.</summary>
    public const string UrlPaginaOficial = "https://descargas.example/descargar.php";
    /// <summary>
    /// Nothing in this class sets this back to false once it is true, so every later Consultar goes
    /// straight to the overlay.
    /// </summary>
    public static bool DebeActualizar { get; private set; }
    public static string VersionServidor { get; private set; } = "";
    /// <summary>
    /// Starts at the official page, so the button has a target even when the request fails or the
    /// response has no url_windows.
    /// </summary>
    public static string UrlDescarga { get; private set; } = UrlPaginaOficial;

    /// <summary>
    /// Root canvas of the overlay, built lazily by Construir on the first Mostrar; null means it
    /// has not been built yet.
    /// </summary>
    GameObject _raiz;
    TextMeshProUGUI _txt;
    TextMeshProUGUI _btnLabel;

    /// <summary>
    /// Runs once before the first scene loads. Removing the handler before adding it keeps it from
    /// being registered twice, and the direct call also checks the scene that is active at this
    /// moment.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        SceneManager.sceneLoaded -= AlCargarEscena;
        SceneManager.sceneLoaded += AlCargarEscena;
        AlCargarEscena(SceneManager.GetActiveScene(), LoadSceneMode.Single);
    }

    static void AlCargarEscena(Scene escena, LoadSceneMode _)
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        // Only these three scene names get a checker, and an existing instance is reused rather
        // than duplicated. The new object is not marked DontDestroyOnLoad, so a Single-mode scene
        // load removes it and the next qualifying scene creates another.
        if (escena.name != "login" && escena.name != "registro" && escena.name != "mapa") return;
        if (FindAnyObjectByType<ActualizacionCliente>() != null) return;
        var go = new GameObject(nameof(ActualizacionCliente));
        go.AddComponent<ActualizacionCliente>();
    }

    void Start()
    {
        StartCoroutine(Consultar());
    }

    /// <summary>-1 si local es antigua, 0 misma, 1 si local es nueva</summary>
    public static int Comparar(string a, string b)
    {
        var pa = Partes(a);
        var pb = Partes(b);
        int n = Mathf.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            int va = i < pa.Length ? pa[i] : 0;
            int vb = i < pb.Length ? pb[i] : 0;
            if (va < vb) return -1;
            if (va > vb) return 1;
        }
        return 0;
    }

    /// <summary>
    /// Splits on '.' and '-', and a non-numeric part becomes 0 while a negative one is clamped to
    /// 0. So "1.2-beta" gives [1,2,0], and a null or blank string gives [0].
    /// </summary>
    static int[] Partes(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return new[] { 0 };
        var split = v.Trim().Split('.', '-');
        var r = new int[split.Length];
        for (int i = 0; i < split.Length; i++)
        {
            if (!int.TryParse(split[i], out int n)) n = 0;
            r[i] = Mathf.Max(0, n);
        }
        return r;
    }

    static string UrlPorDefecto()
    {
        return UrlPaginaOficial;
    }

    /// <summary>
    /// URL de descarga que manda la API (url_windows); si no hay, la página oficial.
    /// </summary>
    public static string UrlSegunPlataforma(JSONNode d)
    {
        // Only url_windows is read, on every platform; a missing or blank value falls back to the
        // official page.
        return PrimeroNoVacio(Valor(d, "url_windows", ""), UrlPorDefecto());
    }

    static string Valor(JSONNode d, string clave, string def)
    {
        // A missing key or a blank value yields def; any other value comes back trimmed.
        if (d == null || d[clave] == null) return def;
        string t = d[clave].Value;
        return string.IsNullOrWhiteSpace(t) ? def : t.Trim();
    }

    IEnumerator Consultar()
    {
        // An earlier instance has already required an update, so the overlay is shown again with
        // the remembered version and no request is made.
        if (DebeActualizar)
        {
            Mostrar("Hay una nueva versión. Debes actualizar el juego para entrar.", Application.version, VersionServidor);
            yield break;
        }

        DebeActualizar = false;
        string local = Application.version;
        string url = PirateRealmsApi.Url("obtener_version.php?version=" + UnityWebRequest.EscapeURL(local));
        using var www = UnityWebRequest.Get(url);
        PirateRealmsApi.Preparar(www);
        // Timeout in seconds.
        www.timeout = 8;
        yield return www.SendWebRequest();
        // A network or HTTP failure, a timeout, or unparsable JSON ends the check silently,
        // leaving DebeActualizar false so the player is not blocked.
        if (www.result != UnityWebRequest.Result.Success) yield break;

        JSONNode d = null;
        try { d = JSON.Parse(www.downloadHandler.text); } catch { yield break; }
        if (d == null) yield break;

        VersionServidor = Valor(d, "version", "");
        // The download URL is refreshed even when no update turns out to be needed.
        UrlDescarga = UrlSegunPlataforma(d);

        // An explicit actualizacion flag forces the update. Without it, the local and server
        // versions are compared: local 1.2 against server 1.3 gives -1 and forces it, while a
        // local build newer than the server's or an empty server version does not.
        bool forzar = d["actualizacion"] != null && d["actualizacion"].AsBool;
        if (!forzar && !string.IsNullOrEmpty(VersionServidor))
            forzar = Comparar(local, VersionServidor) < 0;
        if (!forzar) yield break;

        DebeActualizar = true;
        // The server's mensaje is shown when present, otherwise the default text.
        string msg = Valor(d, "mensaje", "Hay una nueva versión. Debes actualizar el juego para entrar.");
        Mostrar(msg, local, VersionServidor);
    }

    /// <summary>Aviso global: fuerza cerrar el juego hasta actualizar (usado por AdminMensajePanel).</summary>
    public static void Forzar(string mensaje, string versionNueva, string urlPagina,
                               string urlWin, string urlAnd, string urlIos = "")
    {
        DebeActualizar = true;
        // An empty versionNueva keeps the previously known server version. The URL comes from
        // urlWin, falling back to the official page.
        if (!string.IsNullOrEmpty(versionNueva)) VersionServidor = versionNueva;
        UrlDescarga = PrimeroNoVacio(urlWin, UrlPorDefecto());

        // Creates a host object when none exists, so the overlay can be raised from any scene.
        ActualizacionCliente inst = FindAnyObjectByType<ActualizacionCliente>();
        if (inst == null)
        {
            var go = new GameObject(nameof(ActualizacionCliente));
            inst = go.AddComponent<ActualizacionCliente>();
        }
        inst.Mostrar(string.IsNullOrEmpty(mensaje)
            ? "Hay una nueva versión. Debes actualizar el juego para entrar."
            : mensaje, Application.version, VersionServidor);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or the official page when all are blank or none
    /// are given.
    /// </summary>
    static string PrimeroNoVacio(params string[] vals)
    {
        for (int i = 0; i < vals.Length; i++)
            if (!string.IsNullOrWhiteSpace(vals[i])) return vals[i].Trim();
        return UrlPorDefecto();
    }

    /// <summary>
    /// Builds the UI on the first call and otherwise reuses it. The version line is added only when
    /// the new version is known, and the overlay offers no way to close it.
    /// </summary>
    void Mostrar(string mensaje, string versionLocal, string versionNueva)
    {
        if (_raiz == null) Construir();
        if (_raiz != null) _raiz.SetActive(true);
        if (_txt != null)
        {
            string extra = "";
            if (!string.IsNullOrEmpty(versionNueva))
                extra = "\nTu versión: " + versionLocal + "   ·   Nueva: " + versionNueva;
            extra += "\nPulsa Actualizar para ir a la página oficial y descargar la nueva versión.";
            _txt.text = mensaje + extra;
        }
    }

    void Construir()
    {
        var canvasGo = new GameObject("ActualizacionCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasGo.transform.SetParent(transform, false);
        var canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above other screen-space canvases with a lower
        // order.
        canvas.sortingOrder = 32000;
        UiResponsive.AplicarScaler(canvasGo.GetComponent<CanvasScaler>());

        // The Dim image stretches over the whole screen and is a raycast target by default, so it
        // swallows clicks meant for UI underneath.
        var dim = new GameObject("Dim", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        dim.transform.SetParent(canvasGo.transform, false);
        var dimRt = dim.GetComponent<RectTransform>();
        dimRt.anchorMin = Vector2.zero; dimRt.anchorMax = Vector2.one;
        dimRt.offsetMin = dimRt.offsetMax = Vector2.zero;
        dim.GetComponent<Image>().color = new Color(0.02f, 0.03f, 0.06f, 0.92f);

        var panelGo = new GameObject("Panel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        panelGo.transform.SetParent(canvasGo.transform, false);
        var panelRt = panelGo.GetComponent<RectTransform>();
        panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
        panelRt.sizeDelta = new Vector2(600f, 320f);
        panelGo.GetComponent<Image>().color = new Color(0.10f, 0.12f, 0.16f, 0.98f);

        Texto(panelGo.transform, "Titulo", "Nueva versión", 30f, new Vector2(0f, 110f), new Vector2(540f, 40f)).color = new Color(0.92f, 0.78f, 0.28f);
        _txt = Texto(panelGo.transform, "Msg", "Hay una nueva versión. Debes actualizar el juego para entrar.", 18f, new Vector2(0f, 20f), new Vector2(540f, 120f));
        _txt.color = new Color(0.90f, 0.91f, 0.94f);
        _txt.textWrappingMode = TextWrappingModes.Normal;

        var btnGo = new GameObject("BtnActualizar", typeof(RectTransform), typeof(Image), typeof(Button));
        btnGo.transform.SetParent(panelGo.transform, false);
        var btnRt = btnGo.GetComponent<RectTransform>();
        btnRt.anchorMin = btnRt.anchorMax = new Vector2(0.5f, 0.5f);
        btnRt.sizeDelta = new Vector2(360f, 56f);
        btnRt.anchoredPosition = new Vector2(0f, -100f);
        btnGo.GetComponent<Image>().color = new Color(0.92f, 0.72f, 0.12f, 1f);
        // The label ignores raycasts so that clicks reach the button.
        _btnLabel = Texto(btnGo.transform, "T", TextoBoton(), 22f, Vector2.zero, new Vector2(340f, 48f));
        _btnLabel.color = new Color(0.16f, 0.10f, 0.02f);
        _btnLabel.raycastTarget = false;
        btnGo.GetComponent<Button>().onClick.AddListener(AbrirEnlace);

        _raiz = canvasGo;
    }

    static string TextoBoton()
    {
        return "Actualizar";
    }

    void AbrirEnlace()
    {
        // Falls back to the official page if UrlDescarga is empty.
        Application.OpenURL(string.IsNullOrEmpty(UrlDescarga) ? UrlPorDefecto() : UrlDescarga);
    }

    /// <summary>
    /// Creates a centred text box of the given size, offset pos from the parent's centre. It uses
    /// the TMP default font only when one is configured.
    /// </summary>
    static TextMeshProUGUI Texto(Transform padre, string nombre, string texto, float tam, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(nombre, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(padre, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        var t = go.GetComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null) t.font = TMP_Settings.defaultFontAsset;
        t.text = texto;
        t.fontSize = tam;
        t.alignment = TextAlignmentOptions.Center;
        t.raycastTarget = false;
        return t;
    }
}
