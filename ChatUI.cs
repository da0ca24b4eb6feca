/*
 * Keeps one persistent chat manager that builds a chat window in every scene whose name contains
 * "mapa". Bootstrap creates the manager before the first scene loads, except on dedicated servers,
 * and Awake subscribes to scene loads so Construir can build the canvas, channel tabs, resize
 * corner, log and input field. Incoming text goes through AgregarMensaje or MostrarAvisoModeracion
 * into a capped line list, and Pintar writes that list to the log. Enviar sends the typed text
 * through ChatRed on the selected channel, and the window's position and size persist in
 * PlayerPrefs.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Ventana de chat del mapa ("ChatHud"): últimas líneas de global y clan, mensajes de moderador y
/// avisos; el campo "ChatInput" envía por ChatRed al canal elegido (global, clan o barco; lo de barco
/// solo se ve como globo sobre el barco). Se crea sola al arrancar y arma la ventana en cada mapa.
/// </summary>
public class ChatUI : MonoBehaviour
{
    public static ChatUI Instance { get; private set; }

    /// <summary>
    /// Prefix of the PlayerPrefs keys; x, y, w and h are appended for position and size.
    /// </summary>
    const string Clave = "chat_ventana_";
    /// <summary>
    /// Order matters: index i sets each tab's horizontal slot in Construir.
    /// </summary>
    static readonly string[] Canales = { "global", "clan", "barco" };
    static readonly Color Fondo = new Color(0.05f, 0.06f, 0.08f, 0.78f);
    static readonly Color BotonNormal = new Color(0.16f, 0.14f, 0.12f, 0.95f);
    static readonly Color BotonElegido = new Color(0.72f, 0.45f, 0.14f, 1f);

    /// <summary>
    /// Shown lines, oldest first; Agregar trims them to ChatRed.MaxEnPantalla.
    /// </summary>
    readonly List<string> _lineas = new List<string>();
    /// <summary>
    /// Tab image per channel, so ElegirCanal can recolour the selected tab.
    /// </summary>
    readonly Dictionary<string, Image> _botones = new Dictionary<string, Image>();
    /// <summary>
    /// Channel used by Enviar; it outlives rebuilt windows, and Construir reapplies it.
    /// </summary>
    string _canal = "global";
    TextMeshProUGUI _log;
    TMP_InputField _input;

    /// <summary>
    /// Runs before the first scene loads; it is skipped on dedicated servers and when a ChatUI
    /// already exists.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        // Nadie más crea el chat: un gestor persistente que arma la ventana al entrar a un mapa.
        if (DedicatedServerBootstrap.EsServidorDedicado || FindFirstObjectByType<ChatUI>() != null) return;
        GameObject go = new GameObject("ChatUIManager");
        DontDestroyOnLoad(go);
        go.AddComponent<ChatUI>();
    }

    void Awake()
    {
        // A second instance destroys its whole GameObject, so only one sceneLoaded subscription
        // exists.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        SceneManager.sceneLoaded += OnScene;
    }

    void OnDestroy()
    {
        // Unsubscribing keeps the static sceneLoaded event from calling a destroyed instance.
        SceneManager.sceneLoaded -= OnScene;
        if (Instance == this) Instance = null;
    }

    void OnScene(Scene s, LoadSceneMode m) { if (EsMapa(s.name)) Construir(); }
    /// <summary>
    /// Construir's guard makes a second call, from Start or from sceneLoaded, return without
    /// building.
    /// </summary>
    void Start() { if (EsMapa(SceneManager.GetActiveScene().name)) Construir(); }

    /// <summary>
    /// Case-insensitive substring match: a name such as "Mapa2" counts, while null or empty never
    /// does.
    /// </summary>
    static bool EsMapa(string n) => !string.IsNullOrEmpty(n) && n.IndexOf("mapa", System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// True only while the chat input field has focus; false when there is no instance or no
    /// window.
    /// </summary>
    public static bool EstaEscribiendo() => Instance != null && Instance._input != null && Instance._input.isFocused;

    /// <summary>Guarda posición y tamaño de la ventana (al soltar el arrastre de ChatHudMover).</summary>
    public static void GuardarLayout(RectTransform ventana)
    {
        if (ventana == null) return;
        // Stores the anchored position and size under the four keys that Construir reads back.
        PlayerPrefs.SetFloat(Clave + "x", ventana.anchoredPosition.x);
        PlayerPrefs.SetFloat(Clave + "y", ventana.anchoredPosition.y);
        PlayerPrefs.SetFloat(Clave + "w", ventana.sizeDelta.x);
        PlayerPrefs.SetFloat(Clave + "h", ventana.sizeDelta.y);
        PlayerPrefs.Save();
    }

    public void AgregarMensaje(string canal, string autor, string texto, bool esModerador)
    {
        // Moderator messages get [MOD] whatever their channel, clan messages get the localized
        // clan tag, and the rest get no prefix.
        string prefijo = esModerador ? "[MOD] " : canal == "clan" ? "[" + Loc.T("chat.clan") + "] " : "";
        Agregar(prefijo + autor + ": " + texto);
    }

    public void MostrarAvisoModeracion(string texto) => Agregar("⚠ " + texto);

    /// <summary>Sesión de red nueva: registro vacío y de vuelta al canal global.</summary>
    public void ReiniciarSesionChat()
    {
        _lineas.Clear();
        ElegirCanal("global");
        Pintar();
    }

    void Agregar(string linea)
    {
        _lineas.Add(linea);
        while (_lineas.Count > ChatRed.MaxEnPantalla) _lineas.RemoveAt(0);
        Pintar();
    }

    void Pintar()
    {
        // Before a window exists, lines are only kept in the list, and Construir paints them
        // later.
        if (_log != null) _log.text = string.Join("\n", _lineas);
    }

    void ElegirCanal(string canal)
    {
        _canal = canal;
        // Tabs whose images were destroyed with an old window are skipped.
        foreach (KeyValuePair<string, Image> b in _botones)
            if (b.Value != null) b.Value.color = b.Key == canal ? BotonElegido : BotonNormal;
    }

    void Enviar()
    {
        if (_input == null) return;
        string texto = _input.text;
        // The field is cleared even when the text turns out blank.
        _input.text = "";
        // Enter suelta el foco: vuelven los atajos de teclado.
        _input.DeactivateInputField();
        // Blank or whitespace-only input is discarded without sending.
        if (!string.IsNullOrWhiteSpace(texto)) ChatRed.Enviar(_canal, texto);
    }

    void Construir()
    {
        // The canvas isn't kept across scene loads, so after a map change _log compares equal to
        // null and the window is rebuilt; within one scene this check prevents a second window.
        if (_log != null || DedicatedServerBootstrap.EsServidorDedicado) return;
        GameObject lienzo = new GameObject("ChatCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        Canvas canvas = lienzo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 300;
        UiResponsive.AplicarScaler(lienzo.GetComponent<CanvasScaler>());

        RectTransform ventana = Caja("ChatHud", lienzo.transform, Fondo, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
        // Bottom-left pivot and anchors make the saved position the offset of the window's
        // lower-left corner from the screen's; the defaults are 12, 120 and the default size is
        // 420 by 240.
        ventana.pivot = Vector2.zero;
        ventana.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(Clave + "x", 12f), PlayerPrefs.GetFloat(Clave + "y", 120f));
        ventana.sizeDelta = new Vector2(PlayerPrefs.GetFloat(Clave + "w", 420f), PlayerPrefs.GetFloat(Clave + "h", 240f));

        // Barra superior: arrastra la ventana; canales a la izquierda, esquina de tamaño a la derecha.
        RectTransform barra = Caja("ChatBarra", ventana, BotonNormal, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -30f), Vector2.zero);
        barra.gameObject.AddComponent<ChatHudMover>().ventana = ventana;
        // Cleared so the tab images of a destroyed window don't linger.
        _botones.Clear();
        for (int i = 0; i < Canales.Length; i++)
        {
            string canal = Canales[i];
            // For example, "clan" becomes "ChatCanalClan".
            string nombre = "ChatCanal" + char.ToUpperInvariant(canal[0]) + canal.Substring(1);
            // Each tab is 80 units wide in an 84-unit slot with 3-unit vertical margins; channel 1
            // spans x 88 to 168 from the bar's left edge.
            RectTransform b = Caja(nombre, barra, BotonNormal, Vector2.zero, new Vector2(0f, 1f), new Vector2(4f + i * 84f, 3f), new Vector2(84f + i * 84f, -3f));
            // The canal variable is declared fresh in each iteration, so each listener captures
            // its own channel.
            b.gameObject.AddComponent<Button>().onClick.AddListener(() => ElegirCanal(canal));
            Texto(b, "Texto", canal == "clan" ? Loc.T("chat.clan") : canal == "barco" ? Loc.T("chat.barco") : Loc.T("chat.global"), 14, TextAlignmentOptions.Center);
            _botones[canal] = b.GetComponent<Image>();
        }
        // An 18-unit square in the bar's top-right corner; its mover resizes the window instead of
        // moving it.
        RectTransform esquina = Caja("ChatRedimensionar", barra, BotonElegido, Vector2.one, Vector2.one, new Vector2(-22f, -22f), new Vector2(-4f, -4f));
        ChatHudMover tam = esquina.gameObject.AddComponent<ChatHudMover>();
        tam.ventana = ventana;
        tam.redimensionar = true;

        _log = Texto(ventana, "ChatLog", "", 15, TextAlignmentOptions.BottomLeft);
        // The log fills the space between the input row, which ends 32 units up, and the 30-unit
        // bar, with small gaps.
        _log.rectTransform.offsetMin = new Vector2(8f, 38f);
        _log.rectTransform.offsetMax = new Vector2(-8f, -34f);
        _log.overflowMode = TextOverflowModes.Truncate;

        // The field leaves 88 units on the right for the send button.
        RectTransform campo = Caja("ChatInput", ventana, new Color(0f, 0f, 0f, 0.6f), Vector2.zero, new Vector2(1f, 0f), new Vector2(4f, 4f), new Vector2(-88f, 32f));
        _input = campo.gameObject.AddComponent<TMP_InputField>();
        _input.textComponent = Texto(campo, "Texto", "", 15, TextAlignmentOptions.MidlineLeft);
        TextMeshProUGUI ph = Texto(campo, "Placeholder", Loc.T("chat.ph"), 15, TextAlignmentOptions.MidlineLeft);
        ph.color = new Color(1f, 1f, 1f, 0.45f);
        _input.placeholder = ph;
        _input.characterLimit = ChatRed.MaxCaracteres;
        _input.lineType = TMP_InputField.LineType.SingleLine;
        // Single-line mode makes Enter submit through onSubmit instead of inserting a newline.
        _input.onSubmit.AddListener(_ => Enviar());

        RectTransform enviar = Caja("ChatEnviar", ventana, BotonElegido, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-84f, 4f), new Vector2(-4f, 32f));
        enviar.gameObject.AddComponent<Button>().onClick.AddListener(Enviar);
        Texto(enviar, "Texto", Loc.T("chat.send"), 14, TextAlignmentOptions.Center);

        // Recolours the tabs for the remembered channel and shows lines received before the window
        // existed.
        ElegirCanal(_canal);
        Pintar();
    }

    /// <summary>
    /// The offsets are measured from the anchors, so equal anchors give a fixed size and separate
    /// anchors make the box stretch.
    /// </summary>
    static RectTransform Caja(string nombre, Transform padre, Color color, Vector2 anclaMin, Vector2 anclaMax, Vector2 offMin, Vector2 offMax)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(padre, false);
        go.GetComponent<Image>().color = color;
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = anclaMin;
        rt.anchorMax = anclaMax;
        rt.offsetMin = offMin;
        rt.offsetMax = offMax;
        return rt;
    }

    /// <summary>
    /// The text stretches over its parent with 6-unit side margins and ignores raycasts, so clicks
    /// reach the button or field underneath.
    /// </summary>
    static TextMeshProUGUI Texto(Transform padre, string nombre, string texto, float tam, TextAlignmentOptions alineacion)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(6f, 0f);
        rt.offsetMax = new Vector2(-6f, 0f);
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        t.text = texto;
        t.fontSize = tam;
        t.color = Color.white;
        t.alignment = alineacion;
        t.raycastTarget = false;
        return t;
    }
}
