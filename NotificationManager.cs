/*
 * Shows short player-facing notices in a main panel and an optional secondary panel built at
 * runtime beneath it. Each message is first cleaned to characters the TextMeshPro font can draw,
 * stripped of server jargon and passed through Loc.Aviso; messages that match internal or
 * technical patterns are dropped. Showing a message activates the panel, restyles and repositions
 * it below the top bar, and schedules its hiding with Invoke. The secondary panel copies the main
 * panel's look and is placed one panel height below it. Every shown main message also starts a
 * short coroutine that refreshes the gold and pearl HUD two frames later.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Text.RegularExpressions;

public class NotificationManager : MonoBehaviour
{
    public static NotificationManager instance;
    public GameObject panelNotificacion;
    public TextMeshProUGUI textoNotificacion;

    GameObject _panelSecundario;
    TextMeshProUGUI _textoSecundario;
    Coroutine _coRefrescarHudOro;

    void Awake()
    {
        // Keeps the first instance as the singleton; any later copy destroys its whole GameObject,
        // so `instance` keeps pointing at the first one.
        if (instance == null)
        {
            instance = this;
        }
        else Destroy(gameObject);
    }

    public void Mostrar(string mensaje)
    {
        ShowMessage(mensaje);
    }

    /// <summary>Un solo mensaje: conquista de isla por clan (nombre corto).</summary>
    public void MostrarIslaConquistada(string mapaBonito, string clanTag)
    {
        string tag = string.IsNullOrWhiteSpace(clanTag) ? "MOD" : clanTag.Trim();
        // Only strips brackets that wrap at least one character: "[ABC]" becomes "ABC", while "[]"
        // is left as it is.
        if (tag.StartsWith("[") && tag.EndsWith("]") && tag.Length > 2) tag = tag.Substring(1, tag.Length - 2);
        string island = string.IsNullOrWhiteSpace(mapaBonito) ? "?" : mapaBonito.Trim();
        ShowMessage($"La Isla del {island} fue tomada por <color=#EBC82E><b>{tag}</b></color>");
    }

    /// <summary>Aviso en la isla: está siendo atacada.</summary>
    public void MostrarIslaBajoAtaque(string mapaBonito)
    {
        string island = string.IsNullOrWhiteSpace(mapaBonito) ? "?" : mapaBonito.Trim();
        ShowMessage($"La isla del mapa <color=#EBC82E><b>{island}</b></color> está bajo ataque");
    }

    public void ShowMessage(string mensaje)
    {
        ShowMessage(mensaje, Color.white);
    }

    /// <summary>Mensajes de clan: color dorado fijo.</summary>
    public void MostrarClan(string mensaje)
    {
        ShowMessage(mensaje, new Color(0.92f, 0.80f, 0.18f, 1f));
    }

    public void ShowMessage(string mensaje, Color color)
    {
        // Both inspector references are required; without them the message is logged as an error
        // and not shown.
        if (textoNotificacion == null || panelNotificacion == null)
        {
            Debug.LogError("❌ Faltan referencias en NotificationManager");
            return;
        }
        // Sanear caracteres de ancho cero / surrogates huérfanos ANTES de traducir
        string cruda = mensaje ?? "";
        mensaje = TextoParaJugador(cruda);
        if (string.IsNullOrWhiteSpace(mensaje))
        {
            // If cleaning and translation leave nothing, the raw text is shown with only character
            // cleaning applied. If that is also empty, a generic reward line is shown.
            mensaje = TextoSeguroParaTmp(cruda);
            if (string.IsNullOrWhiteSpace(mensaje)) mensaje = "Has ganado una recompensa.";
        }
        // The filter runs on the translated text, so it also catches messages that only become
        // internal-looking after translation.
        if (EsMensajeInterno(mensaje)) return;
        panelNotificacion.SetActive(true);
        // SetActive(true) does not make the panel visible while an ancestor is inactive, so each
        // inactive parent up the chain is switched on as well.
        if (!panelNotificacion.activeInHierarchy)
        {
            for (Transform p = panelNotificacion.transform; p != null; p = p.parent)
                if (!p.gameObject.activeSelf) p.gameObject.SetActive(true);
            panelNotificacion.SetActive(true);
        }

        // The text must be set before styling, because AplicarEstiloAHost reads it for line breaks
        // to choose the panel height.
        textoNotificacion.text = mensaje;
        AplicarEstiloRecompensa();
        // This runs after styling because AplicarEstiloAHost resets the text color to white, which
        // would overwrite the requested color.
        textoNotificacion.color = color;
        if (textoNotificacion.font == null && TMP_Settings.defaultFontAsset != null)
            textoNotificacion.font = TMP_Settings.defaultFontAsset;

        // Cancelling the pending hide first means a new message restarts the full display time
        // instead of inheriting the previous timer.
        CancelInvoke(nameof(OcultarMensaje));
        Invoke(nameof(OcultarMensaje), OrientacionMovil.EsDispositivoMovil() ? 3.6f : 2.5f);
        // Re-places the secondary panel, because the main panel may have just moved or become
        // visible.
        ColocarSecundarioDebajo();
        // Only one refresh coroutine runs at a time. A burst of messages keeps restarting it, so
        // the HUD refresh happens once, two frames after the last message.
        if (_coRefrescarHudOro != null) StopCoroutine(_coRefrescarHudOro);
        _coRefrescarHudOro = StartCoroutine(CoRefrescarHudOroTrasRed());
    }

    IEnumerator CoRefrescarHudOroTrasRed()
    {
        // Each null yield waits one frame; two frames pass before the HUD reads the session
        // values.
        yield return null;
        yield return null;
        RecursosHUD.instance?.RefrescarTextoOroPerlasDesdeSesion();
        _coRefrescarHudOro = null;
    }

    /// <summary>
    /// This checks activeSelf rather than activeInHierarchy, so it can report true while an
    /// inactive parent hides the panel.
    /// </summary>
    public bool SecundarioVisible =>
        _panelSecundario != null && _panelSecundario.activeSelf
        && _textoSecundario != null && !string.IsNullOrWhiteSpace(_textoSecundario.text);

    public void ShowSecundario(string mensaje)
    {
        mensaje = TextoParaJugador(mensaje);
        // Unlike ShowMessage, empty or internal messages are simply ignored, with no fallback
        // text.
        if (string.IsNullOrWhiteSpace(mensaje) || EsMensajeInterno(mensaje)) return;

        AsegurarPanelSecundario();
        // Creation can fail when no parent is found; then nothing is shown.
        if (_panelSecundario == null || _textoSecundario == null) return;

        if (_textoSecundario.font == null && TMP_Settings.defaultFontAsset != null)
            _textoSecundario.font = TMP_Settings.defaultFontAsset;

        _panelSecundario.SetActive(true);
        // Styling first puts the secondary box in the main panel's slot; ColocarSecundarioDebajo
        // then moves it below the main panel when that panel has a RectTransform.
        AplicarEstiloAHost(_panelSecundario, _textoSecundario);
        _textoSecundario.color = Color.white;
        _textoSecundario.text = mensaje;
        ColocarSecundarioDebajo();

        CancelInvoke(nameof(OcultarSecundario));
        Invoke(nameof(OcultarSecundario), OrientacionMovil.EsDispositivoMovil() ? 3.6f : 2.5f);
    }

    void OcultarSecundario()
    {
        if (_panelSecundario != null)
            _panelSecundario.SetActive(false);
    }

    /// <summary>
    /// Builds the secondary panel and its child text only once; later calls return at the first
    /// check.
    /// </summary>
    void AsegurarPanelSecundario()
    {
        if (_panelSecundario != null && _textoSecundario != null) return;

        // The parent is the main panel's parent, otherwise the Canvas on the object named "Panel".
        // Without either, both fields stay null and callers return.
        Transform parent = null;
        if (panelNotificacion != null)
            parent = panelNotificacion.transform.parent;
        if (parent == null)
        {
            var cv = GameObject.Find("Panel")?.GetComponent<Canvas>();
            parent = cv != null ? cv.transform : null;
        }
        if (parent == null) return;

        _panelSecundario = new GameObject("PanelNotificacionSecundaria",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        _panelSecundario.transform.SetParent(parent, false);

        var img = _panelSecundario.GetComponent<Image>();
        // Copying sprite, color and image type makes the secondary box look like the main one.
        if (panelNotificacion != null)
        {
            var src = panelNotificacion.GetComponent<Image>();
            if (src != null)
            {
                img.sprite = src.sprite;
                img.color = src.color;
                img.type = src.type;
            }
        }
        img.raycastTarget = false;

        var txtGo = new GameObject("Texto", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        txtGo.transform.SetParent(_panelSecundario.transform, false);
        _textoSecundario = txtGo.GetComponent<TextMeshProUGUI>();
        if (textoNotificacion != null)
        {
            _textoSecundario.font = textoNotificacion.font;
            _textoSecundario.fontSharedMaterial = textoNotificacion.fontSharedMaterial;
        }
        else if (TMPro.TMP_Settings.defaultFontAsset != null)
            _textoSecundario.font = TMPro.TMP_Settings.defaultFontAsset;

        _textoSecundario.raycastTarget = false;
    }

    /// <summary>
    /// Puts the secondary panel directly under the main panel, or in its place when the main panel
    /// is hidden.
    /// </summary>
    void ColocarSecundarioDebajo()
    {
        if (_panelSecundario == null || _textoSecundario == null) return;

        bool movil = OrientacionMovil.EsDispositivoMovil();
        _textoSecundario.color = Color.white;
        _textoSecundario.fontSize = movil ? 28f : 18f;
        _textoSecundario.enableAutoSizing = false;
        _textoSecundario.fontStyle = FontStyles.Normal;
        _textoSecundario.alignment = TextAlignmentOptions.Center;
        _textoSecundario.textWrappingMode = TextWrappingModes.Normal;
        _textoSecundario.raycastTarget = false;

        var rtSal = _panelSecundario.GetComponent<RectTransform>();
        if (rtSal == null) return;

        RectTransform rtDorado = panelNotificacion != null
            ? panelNotificacion.GetComponent<RectTransform>() : null;

        if (rtDorado != null)
        {
            if (rtSal.parent != rtDorado.parent)
                rtSal.SetParent(rtDorado.parent, false);
            rtSal.anchorMin = rtDorado.anchorMin;
            rtSal.anchorMax = rtDorado.anchorMax;
            rtSal.pivot = rtDorado.pivot;
            // A near-zero size, such as the zero sizeDelta of stretched anchors, falls back to a
            // fixed box: 900×68 on mobile or 520×48 on desktop.
            rtSal.sizeDelta = rtDorado.sizeDelta.sqrMagnitude > 1f
                ? rtDorado.sizeDelta
                : new Vector2(movil ? 900f : 520f, movil ? 68f : 48f);

            // Example: the main panel is 48 high at (0,-122). The secondary goes to (0,-178),
            // which is the height plus an 8-unit gap below it.
            float alto = rtDorado.rect.height > 8f ? rtDorado.rect.height : rtSal.sizeDelta.y;
            if (alto < 8f) alto = movil ? 68f : 48f;
            // When the main panel is inactive, the secondary takes its exact position so no empty
            // gap is left.
            bool dorado = panelNotificacion.activeInHierarchy;
            rtSal.anchoredPosition = dorado
                ? rtDorado.anchoredPosition + new Vector2(0f, -alto - 8f)
                : rtDorado.anchoredPosition;
        }
        else
        {
            AplicarEstiloAHost(_panelSecundario, _textoSecundario);
        }

        var rtTxt = _textoSecundario.rectTransform;
        // The text fills the box with 12 units of horizontal and 4 units of vertical padding.
        if (rtTxt.parent != rtSal)
            rtTxt.SetParent(rtSal, false);
        rtTxt.anchorMin = Vector2.zero;
        rtTxt.anchorMax = Vector2.one;
        rtTxt.offsetMin = new Vector2(12f, 4f);
        rtTxt.offsetMax = new Vector2(-12f, -4f);

        rtSal.SetAsLastSibling();
    }

    void OcultarMensaje()
    {
        if (panelNotificacion != null)
            panelNotificacion.SetActive(false);
    }

    /// <summary>Caja panel + texto bajo PanelSuperior, por encima del HUD.</summary>
    void AplicarEstiloRecompensa()
    {
        AplicarEstiloAHost(panelNotificacion, textoNotificacion);
    }

    /// <summary>
    /// Applies the common style to any panel and text pair. It also parents the pair under the HUD
    /// root, raises it in sort order and anchors it centered below the top bar.
    /// </summary>
    void AplicarEstiloAHost(GameObject panel, TextMeshProUGUI texto)
    {
        if (panel == null || texto == null) return;

        bool esMovil = OrientacionMovil.EsDispositivoMovil();
        // A text with a line break gets the taller box: 108 instead of 68 on mobile, 76 instead of
        // 48 on desktop.
        bool multilinea = texto.text != null && texto.text.IndexOf('\n') >= 0;
        texto.color = Color.white;
        texto.fontSize = esMovil ? 28 : 18;
        texto.enableAutoSizing = false;
        texto.fontStyle = FontStyles.Normal;
        texto.alignment = TextAlignmentOptions.Center;
        texto.textWrappingMode = TextWrappingModes.Normal;
        texto.raycastTarget = false;
        texto.richText = true;

        var graf = panel.GetComponent<Graphic>();
        if (graf != null)
        {
            graf.raycastTarget = false;
            // Nearly transparent backgrounds are replaced with a dark, mostly opaque color so the
            // white text stays readable.
            if (graf.color.a < 0.15f)
                graf.color = new Color(0.06f, 0.07f, 0.1f, 0.88f);
        }

        var canvasPanel = GameObject.Find("Panel")?.GetComponent<Canvas>();
        RectTransform hudRoot = canvasPanel != null ? canvasPanel.transform as RectTransform : null;
        if (hudRoot == null && texto.canvas != null)
            hudRoot = texto.canvas.transform as RectTransform;
        if (hudRoot == null) return;

        var rt = panel.GetComponent<RectTransform>();
        if (rt == null) rt = texto.rectTransform;
        if (rt == null) return;

        // This only reparents when the RectTransform belongs to the panel itself, not when it fell
        // back to the text's transform.
        if (rt.parent != hudRoot && (rt == panel.transform || rt == panel.GetComponent<RectTransform>()))
            rt.SetParent(hudRoot, false);

        var canvasPanelHost = rt.GetComponent<Canvas>();
        if (canvasPanelHost != null && canvasPanel != null && canvasPanelHost != canvasPanel)
        {
            canvasPanelHost.enabled = true;
            canvasPanelHost.overrideSorting = true;
            // Puts nested canvases above the HUD canvas: a HUD order of 10 gives 120, an order of
            // 100 gives 140. The text canvas is set one higher at 291.
            canvasPanelHost.sortingOrder = Mathf.Max(canvasPanel.sortingOrder + 40, 120);
        }

        var canvasTexto = texto.GetComponent<Canvas>();
        if (canvasTexto != null && canvasPanel != null && canvasTexto != canvasPanel)
        {
            canvasTexto.enabled = true;
            canvasTexto.overrideSorting = true;
            canvasTexto.sortingOrder = Mathf.Max(canvasPanel.sortingOrder + 41, 121);
        }

        float altoTopBar = esMovil ? 112f : 78f;
        var topBar = GameObject.Find("PanelSuperior")?.GetComponent<RectTransform>();
        // The top bar's real height is used when it is larger. Example: on desktop with a 90-high
        // bar, the panel top sits at y = -(90+44) = -134.
        if (topBar != null && topBar.rect.height > 8f)
            altoTopBar = Mathf.Max(altoTopBar, topBar.rect.height);

        // A top-center anchor and pivot let a negative anchored Y measure straight down from the
        // top of the screen.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = esMovil
            ? new Vector2(900f, multilinea ? 108f : 68f)
            : new Vector2(520f, multilinea ? 76f : 48f);
        rt.anchoredPosition = new Vector2(0f, -(altoTopBar + (esMovil ? 56f : 44f)));
        rt.SetAsLastSibling();

        var rtTexto = texto.rectTransform;
        if (rtTexto != null && rtTexto != rt)
        {
            if (rtTexto.parent != rt)
                rtTexto.SetParent(rt, false);
            rtTexto.anchorMin = Vector2.zero;
            rtTexto.anchorMax = Vector2.one;
            rtTexto.pivot = new Vector2(0.5f, 0.5f);
            rtTexto.offsetMin = new Vector2(12f, 4f);
            rtTexto.offsetMax = new Vector2(-12f, -4f);
            rtTexto.anchoredPosition = Vector2.zero;
            rtTexto.sizeDelta = Vector2.zero;
        }
    }

    /// <summary>
    /// Matching is by lowercase substring, so any message that contains one of these phrases
    /// anywhere is suppressed. Callers pass non-null text.
    /// </summary>
    static bool EsMensajeInterno(string mensaje)
    {
        string m = mensaje.ToLowerInvariant();
        return m.Contains("usuario sin fila") || m.Contains("sin fila en recursos")
            || m.Contains("error al guardar") || m.Contains("error preparando")
            || m.Contains("tabla recursos") || m.Contains("columnas de recompensa")
            || m.Contains("mysqli") || m.Contains("operation not permitted")
            || m.Contains("xampp") || m.Contains("conexion_local")
            || m.Contains("no hay conexión a la base") || m.Contains("no hay conexion a la base")
            || m.Contains("servicio de datos no disponible")
            || m.Contains("el servidor no está disponible ahora")
            || MensajeSeguro.EsTecnico(mensaje);
    }

    /// <summary>Traduce mensajes técnicos / en inglés del servidor.</summary>
    public static string TextoParaJugador(string s)
    {
        // Characters are cleaned first so the patterns below work on the same text that will be
        // shown.
        s = TextoSeguroParaTmp(s ?? "");
        if (string.IsNullOrWhiteSpace(s)) return "";

        // Quitar jerga técnica aunque el servidor aún envíe texto viejo
        s = Regex.Replace(s, @"\s*\(\s*se asigna a la base de datos\s*\)\s*", " ",
            RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\s*\(\s*se agrega a la base de datos\s*\)\s*", " ",
            RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\s*\(\s*asignad[oa] a la base de datos\s*\)\s*", " ",
            RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\s*se asigna a la base de datos\.?", " ",
            RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\s*se agrega a la base de datos\.?", " ",
            RegexOptions.IgnoreCase);
        // Each removal leaves a space behind; this collapses runs of whitespace. Example: "Oro +5
        // (se asigna a la base de datos)" becomes "Oro +5".
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // "Recogiste un cofre: Cofre: Perla" becomes "Recogiste un cofre: Perla", and the next
        // line turns "Cofre: Cofre: X" into "Cofre: X".
        s = Regex.Replace(s, @"^(Recogiste un cofre:\s*)+Cofre:\s*", "Recogiste un cofre: ",
            RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"^(Cofre:\s*){2,}", "Cofre: ", RegexOptions.IgnoreCase);
        s = s.Trim();

        return Loc.Aviso(s);
    }

    /// <summary>
    /// Quita emojis / supplementary planes sueltos y caracteres de ancho
    /// cero que corrompen el atlas de TMP (“Unsupported sub character sequence type 13”).
    /// </summary>
    public static string TextoSeguroParaTmp(string s)
    {
        // Null or empty input is returned unchanged, so this method can return null.
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsHighSurrogate(c))
            {
                // A valid surrogate pair is skipped as a whole by advancing past its low half. A
                // lone high surrogate skips only itself.
                if (i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    i++; // omitir emoji completo (2 chars UTF-16)
                continue;
            }
            if (char.IsLowSurrogate(c)) continue;
            // Printable ASCII is kept. Line breaks and tabs are also kept, a non-breaking space
            // becomes a normal space, and Latin-1 letters from U+00A1 to U+00FF (such as ñ and ¡)
            // are kept. Every other character is dropped, including control characters and
            // anything above U+00FF.
            if (c >= 0x20 && c <= 0x7E) { sb.Append(c); continue; }
            switch (c)
            {
                case '\n': case '\r': case '\t': sb.Append(c); break;
                case '\u00A0': sb.Append(' '); break;
                default:
                    if (c >= 0x00A1 && c <= 0x00FF) sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
