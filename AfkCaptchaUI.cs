/*
 * Runs on the local player only and tracks the time since the last key press, mouse-button press
 * or touch, sending a heartbeat command on each input. After 20 minutes idle, with the check
 * paused while CargaMundoUI.Bloqueando holds, it shows a random four-digit code in an overlay and
 * sends the code to the server. The player must type the code within 120 seconds. Answers go to
 * the server through CmdAfkResponder and come back through OnResultadoServidor, while running out
 * of time sends CmdAfkExpulsar and stops the client. Instance points to the most recently attached
 * component, which lets the static RegistrarActividad reach it.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Anti-AFK: si pasan 20 min sin actividad del jugador, captcha numérico (4 dígitos).
/// Si no responde a tiempo, expulsión.
/// </summary>
public class AfkCaptchaUI : MonoBehaviour
{
    /// <summary>
    /// Compared against seconds as MinutosInactividad * 60, which is 1200 s.
    /// </summary>
    public const float MinutosInactividad = 20f;
    public const float SegundosParaResponder = 120f;

    public static AfkCaptchaUI Instance { get; private set; }

    /// <summary>
    /// Update does nothing until AsegurarEn sets this to a local player.
    /// </summary>
    JugadorDatos _jd;
    /// <summary>
    /// Measured with Time.unscaledTime, so changes to timeScale do not speed up or pause the idle
    /// count.
    /// </summary>
    float _ultimaActividad;
    /// <summary>
    /// Absolute unscaled time at which an unanswered challenge ends in expulsion.
    /// </summary>
    float _desafioHasta;
    int _codigoEsperado;
    /// <summary>
    /// While true, the idle check is suspended and input is not sent as a heartbeat.
    /// </summary>
    bool _desafioActivo;

    GameObject _root;
    Canvas _canvasPropio;
    TextMeshProUGUI _codigoTxt;
    TextMeshProUGUI _timerTxt;
    TextMeshProUGUI _aviso;
    TMP_InputField _input;

    /// <summary>
    /// Ignores remote players and reuses an existing component. It resets the idle clock so the 20
    /// minutes count from this call.
    /// </summary>
    public static void AsegurarEn(JugadorDatos jd)
    {
        if (jd == null || !jd.isLocalPlayer) return;
        AfkCaptchaUI ui = jd.GetComponent<AfkCaptchaUI>();
        if (ui == null) ui = jd.gameObject.AddComponent<AfkCaptchaUI>();
        ui._jd = jd;
        Instance = ui;
        ui._ultimaActividad = Time.unscaledTime;
        ui.enabled = true;
    }

    /// <summary>
    /// Entry point for other code to report activity; it is a no-op while no instance exists.
    /// </summary>
    public static void RegistrarActividad()
    {
        if (Instance != null) Instance.RegistrarActividadLocal();
    }

    void OnDestroy()
    {
        // Clears Instance only if it still points here, so a newer component stays registered.
        if (Instance == this) Instance = null;
        CerrarUi();
    }

    void Update()
    {
        if (_jd == null || !_jd.isLocalPlayer) return;

        if (!_desafioActivo && HayInputLocal())
            RegistrarActividadLocal();

        if (_desafioActivo)
        {
            float restante = _desafioHasta - Time.unscaledTime;
            if (_timerTxt != null)
                _timerTxt.text = Loc.Tf("afk.timer", Mathf.Max(0, Mathf.CeilToInt(restante)));
            if (restante <= 0f)
                ExpulsarPorAfk();
            return;
        }

        // The loading screen only postpones the check. Elapsed time keeps growing during it, so a
        // long idle load can trigger the challenge right after it ends.
        if (CargaMundoUI.Bloqueando) return;
        if (Time.unscaledTime - _ultimaActividad < MinutosInactividad * 60f) return;
        LanzarDesafioLocal();
    }

    void RegistrarActividadLocal()
    {
        _ultimaActividad = Time.unscaledTime;
        // During a challenge the time is still updated, but no heartbeat goes to the server.
        if (!_desafioActivo && _jd != null)
            _jd.CmdAfkHeartbeat();
    }

    /// <summary>
    /// Only presses count, not mouse movement. A touch in the Stationary phase counts too, so a
    /// finger held on the screen refreshes activity every frame.
    /// </summary>
    static bool HayInputLocal()
    {
        if (Input.anyKeyDown) return true;
        if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
            return true;
        if (Input.touchCount > 0)
        {
            for (int i = 0; i < Input.touchCount; i++)
            {
                TouchPhase f = Input.GetTouch(i).phase;
                if (f == TouchPhase.Began || f == TouchPhase.Moved || f == TouchPhase.Stationary)
                    return true;
            }
        }
        return false;
    }

    void LanzarDesafioLocal()
    {
        if (_desafioActivo || _jd == null) return;
        _desafioActivo = true;
        // The upper bound is exclusive, so the code is between 1000 and 9999 and has exactly four
        // digits. It is sent to the server, which validates the answer.
        _codigoEsperado = Random.Range(1000, 10000);
        _desafioHasta = Time.unscaledTime + SegundosParaResponder;
        MostrarUi(_codigoEsperado);
        _jd.CmdAfkIniciarDesafio(_codigoEsperado);
    }

    void ExpulsarPorAfk()
    {
        CerrarUi();
        _desafioActivo = false;
        if (NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage(Loc.T("afk.kicked"));
        // The expulsion command is sent before StopClient, while the connection still exists.
        if (_jd != null) _jd.CmdAfkExpulsar();
        if (NetworkClient.active) NetworkManager.singleton?.StopClient();
    }

    /// <summary>Llamado por JugadorDatos tras validar en servidor.</summary>
    public void OnResultadoServidor(bool ok, string code)
    {
        if (ok)
        {
            _desafioActivo = false;
            _ultimaActividad = Time.unscaledTime;
            CerrarUi();
            if (NotificationManager.instance != null)
                NotificationManager.instance.ShowMessage(Loc.T("afk.ok"));
            return;
        }

        // Only "expired" has its own text; "wrong" and any other code show the wrong-answer
        // message. The challenge stays active and its timer keeps running.
        string mensaje = code == "expired" ? Loc.T("afk.expired")
            : code == "wrong" ? Loc.T("afk.wrong")
            : Loc.T("afk.wrong");
        if (_aviso != null) _aviso.text = mensaje;
        // Clears the field and refocuses it, so the player can retype straight away.
        if (_input != null)
        {
            _input.text = "";
            _input.ActivateInputField();
        }
    }

    void EnviarRespuesta()
    {
        if (_input == null || _jd == null) return;
        string s = (_input.text ?? "").Trim();
        // Requires exactly four characters that parse as an integer. The answer is not compared
        // locally; the server decides and replies through OnResultadoServidor.
        if (!int.TryParse(s, out int n) || s.Length != 4)
        {
            if (_aviso != null) _aviso.text = Loc.T("afk.need4");
            return;
        }
        _jd.CmdAfkResponder(n);
    }

    // ─────────────────────────────────────────────── UI

    void MostrarUi(int codigo)
    {
        // Removes any previous overlay first, so repeated calls never stack panels.
        CerrarUi();
        Transform padre = ObtenerPadreHud();
        if (padre == null) return;

        _root = new GameObject("AfkCaptchaRoot", typeof(RectTransform));
        _root.transform.SetParent(padre, false);
        // As the last sibling, it draws on top of everything else in the chosen canvas.
        _root.transform.SetAsLastSibling();
        RectTransform rootRt = _root.GetComponent<RectTransform>();
        rootRt.anchorMin = Vector2.zero;
        rootRt.anchorMax = Vector2.one;
        rootRt.offsetMin = rootRt.offsetMax = Vector2.zero;

        // A full-size overlay that is a raycast target blocks clicks on the HUD beneath it.
        Image overlay = _root.AddComponent<Image>();
        overlay.color = new Color(0f, 0f, 0f, 0.78f);
        overlay.raycastTarget = true;

        GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        panel.transform.SetParent(_root.transform, false);
        RectTransform prt = panel.GetComponent<RectTransform>();
        prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
        prt.sizeDelta = new Vector2(420f, 280f);
        panel.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.05f, 0.98f);

        TextMeshProUGUI titulo = CrearTmp(panel.transform, "Titulo", Loc.T("afk.title"), 20f, new Color(0.95f, 0.78f, 0.28f));
        Anclar(titulo.rectTransform, 1f, -16f, 36f);

        TextMeshProUGUI hint = CrearTmp(panel.transform, "Hint", Loc.T("afk.hint"), 14f, Color.white);
        Anclar(hint.rectTransform, 1f, -52f, 40f);

        _codigoTxt = CrearTmp(panel.transform, "Codigo", codigo.ToString("0000"), 36f, new Color(0.95f, 0.78f, 0.28f));
        Anclar(_codigoTxt.rectTransform, 1f, -100f, 48f);
        _codigoTxt.fontStyle = FontStyles.Bold;

        _timerTxt = CrearTmp(panel.transform, "Timer", "", 13f, new Color(0.85f, 0.55f, 0.45f));
        Anclar(_timerTxt.rectTransform, 1f, -148f, 24f);

        _input = CrearInput(panel.transform);
        RectTransform irt = _input.GetComponent<RectTransform>();
        irt.anchorMin = new Vector2(0.15f, 0.28f);
        irt.anchorMax = new Vector2(0.85f, 0.40f);
        irt.offsetMax = irt.offsetMin = Vector2.zero;

        GameObject btn = new GameObject("BtnOk", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        btn.transform.SetParent(panel.transform, false);
        RectTransform brt = btn.GetComponent<RectTransform>();
        brt.anchorMin = new Vector2(0.25f, 0.08f);
        brt.anchorMax = new Vector2(0.75f, 0.22f);
        brt.offsetMax = brt.offsetMin = Vector2.zero;
        btn.GetComponent<Image>().color = new Color(0.82f, 0.58f, 0.22f, 1f);
        TextMeshProUGUI bl = CrearTmp(btn.transform, "L", Loc.T("afk.confirm"), 16f, new Color(0.10f, 0.06f, 0.02f));
        Stretch(bl.rectTransform);
        btn.GetComponent<Button>().onClick.AddListener(EnviarRespuesta);

        _aviso = CrearTmp(panel.transform, "Aviso", "", 12f, new Color(1f, 0.45f, 0.35f));
        Anclar(_aviso.rectTransform, 0f, 8f, 22f);
        _aviso.alignment = TextAlignmentOptions.Bottom;

        _input.ActivateInputField();
        // Pressing Enter in the field submits, as well as the button.
        _input.onSubmit.AddListener(_ => EnviarRespuesta());
    }

    /// <summary>
    /// Picks the active, non-world-space canvas with the highest sortingOrder so the overlay sits
    /// above other screen UI, and on a tie the first found wins. If none exists, it creates its own
    /// overlay canvas once, at order 8000 with a 1920×1080 reference, and keeps it across scenes.
    /// </summary>
    Transform ObtenerPadreHud()
    {
        Canvas mejor = null;
        int mejorOrden = int.MinValue;
        foreach (Canvas c in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (c == null || !c.isActiveAndEnabled || c.renderMode == RenderMode.WorldSpace) continue;
            int o = c.sortingOrder;
            if (mejor == null || o > mejorOrden)
            {
                mejor = c;
                mejorOrden = o;
            }
        }
        if (mejor != null) return mejor.transform;

        if (_canvasPropio == null)
        {
            GameObject g = new GameObject("AfkCaptchaCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            DontDestroyOnLoad(g);
            _canvasPropio = g.GetComponent<Canvas>();
            _canvasPropio.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvasPropio.sortingOrder = 8000;
            CanvasScaler sc = g.GetComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920, 1080);
        }
        return _canvasPropio.transform;
    }

    /// <summary>
    /// Nulls the references so later timer and result updates skip destroyed objects; calling it
    /// twice is harmless.
    /// </summary>
    void CerrarUi()
    {
        if (_root != null)
        {
            Destroy(_root);
            _root = null;
        }
        _input = null;
        _codigoTxt = null;
        _timerTxt = null;
        _aviso = null;
    }

    static TextMeshProUGUI CrearTmp(Transform parent, string nom, string txt, float size, Color col)
    {
        GameObject go = new GameObject(nom, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        t.text = txt;
        t.fontSize = size;
        t.color = col;
        t.alignment = TextAlignmentOptions.Center;
        t.raycastTarget = false;
        if (TMP_Settings.defaultFontAsset != null) t.font = TMP_Settings.defaultFontAsset;
        return t;
    }

    /// <summary>
    /// Stretches horizontally between 8% and 92% of the parent's width with the pivot at the top.
    /// The box hangs y units from the horizontal line at anchorMaxY and is h units tall.
    /// </summary>
    static void Anclar(RectTransform rt, float anchorMaxY, float y, float h)
    {
        rt.anchorMin = new Vector2(0.08f, anchorMaxY);
        rt.anchorMax = new Vector2(0.92f, anchorMaxY);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, y);
        rt.sizeDelta = new Vector2(0f, h);
    }

    static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// The field accepts integers only, up to four characters, and its text and placeholder both
    /// fill the field's area.
    /// </summary>
    static TMP_InputField CrearInput(Transform parent)
    {
        GameObject go = new GameObject("Input", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(TMP_InputField));
        go.transform.SetParent(parent, false);
        Image bg = go.GetComponent<Image>();
        bg.color = new Color(0.15f, 0.14f, 0.12f, 1f);

        TMP_InputField if_ = go.GetComponent<TMP_InputField>();

        GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textGo.transform.SetParent(go.transform, false);
        Stretch(textGo.GetComponent<RectTransform>());
        TextMeshProUGUI text = textGo.GetComponent<TextMeshProUGUI>();
        text.fontSize = 22;
        text.alignment = TextAlignmentOptions.Center;
        text.color = Color.white;
        if (TMP_Settings.defaultFontAsset != null) text.font = TMP_Settings.defaultFontAsset;

        GameObject phGo = new GameObject("Placeholder", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        phGo.transform.SetParent(go.transform, false);
        Stretch(phGo.GetComponent<RectTransform>());
        TextMeshProUGUI ph = phGo.GetComponent<TextMeshProUGUI>();
        ph.text = Loc.T("afk.ph");
        ph.fontSize = 18;
        ph.alignment = TextAlignmentOptions.Center;
        ph.color = new Color(0.6f, 0.6f, 0.55f, 0.8f);
        if (TMP_Settings.defaultFontAsset != null) ph.font = TMP_Settings.defaultFontAsset;

        if_.textComponent = text;
        if_.placeholder = ph;
        if_.contentType = TMP_InputField.ContentType.IntegerNumber;
        if_.characterLimit = 4;
        return if_;
    }
}
