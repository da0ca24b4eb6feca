/*
 * Builds a screen-space overlay login canvas entirely in code, with language flags, username and
 * password fields, and a hidden password-recovery group, then hands those controls to the
 * LoginManager on the same object. Awake first makes sure an EventSystem exists, then constructs
 * the UI, then subscribes AplicarIdioma to Loc.OnChanged so that labels and placeholders are
 * re-read from Loc.T whenever the language changes. Buttons only forward to LoginManager methods.
 * LoginManager switches between the groups through the grupoLogin and grupoRecuperar references
 * assigned at the end of ConstruirPanel. The Crear helpers share one pattern: a centre-anchored
 * RectTransform, a white sprite when the Image has none, and TextMeshPro text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Login sobre la escena de juego.
/// </summary>
[DefaultExecutionOrder(-200)]
[RequireComponent(typeof(LoginManager))]
[DisallowMultipleComponent]
public class NuevoPanelLogin : MonoBehaviour
{
    /// <summary>
    /// Inspector-tunable look. altoPanel is not used as-is: ConstruirPanel adds 210, so the
    /// defaults give a 520 x 590 panel.
    /// </summary>
    [SerializeField] private Color colorPanel = new Color(0.12f, 0.12f, 0.14f, 0.96f);
    [SerializeField] private Color colorCampo = Color.white;
    [SerializeField] private float anchoPanel = 520f;
    [SerializeField] private float altoPanel = 380f;
    /// <summary>
    /// Every field built by CrearInputField gets this size. With the text area's 10 and 6 unit
    /// insets, the defaults leave a 420 x 40 typing area.
    /// </summary>
    [SerializeField] private float altoCampo = 52f;
    [SerializeField] private float anchoCampo = 440f;

    /// <summary>
    /// Filled in Awake from the required LoginManager. It receives the built controls and every
    /// button click.
    /// </summary>
    private LoginManager _login;
    /// <summary>
    /// Kept only so AplicarIdioma can rewrite these labels. They stay null if ConstruirPanel
    /// returns early, which is why every use is null-checked.
    /// </summary>
    private TextMeshProUGUI _subtitulo;
    private TextMeshProUGUI _btnIniciarTxt;
    private TextMeshProUGUI _btnRecuperarTxt;
    private TextMeshProUGUI _btnGuardarTxt;
    private TextMeshProUGUI _btnVolverTxt;
    /// <summary>
    /// The six inputs are handed to LoginManager and are also relabelled on a language change
    /// through their placeholders.
    /// </summary>
    private TMP_InputField _usuario;
    private TMP_InputField _password;
    private TMP_InputField _userRec;
    private TMP_InputField _correo;
    private TMP_InputField _nueva;
    private TMP_InputField _conf;
    /// <summary>
    /// Outline images behind each flag. Only their alpha changes, to mark the active language.
    /// </summary>
    private Image _flagEsOutline;
    private Image _flagEnOutline;
    private Transform _panelRoot;

    private void Awake()
    {
        _login = GetComponent<LoginManager>();
        // The EventSystem is ensured before anything else so the buttons and fields built next can
        // receive clicks and typing.
        AsegurarEventSystem();
        ConstruirPanel();
        // Subscribing lets later Loc changes reach the panel. The direct call right after syncs
        // the flag outlines and the LoginManager texts with the current language immediately.
        Loc.OnChanged += AplicarIdioma;
        AplicarIdioma();
    }

    private void OnDestroy()
    {
        // Loc.OnChanged is a static event. Without this line it would keep a delegate to this
        // destroyed component and call into it on the next language change.
        Loc.OnChanged -= AplicarIdioma;
    }

    private static void AsegurarEventSystem()
    {
        // Nothing is created when an EventSystem is already current, so this method never adds a
        // second one.
        if (EventSystem.current != null)
            return;
        GameObject eventGo = new GameObject("EventSystem");
        eventGo.AddComponent<EventSystem>();
        eventGo.AddComponent<StandaloneInputModule>();
        EventSystemAsegurar.Parchear();
    }

    private void ConstruirPanel()
    {
        // Guards against a second canvas with this name. In that case no controls are built or
        // assigned to LoginManager, and the cached references stay null.
        if (GameObject.Find("CanvasLoginNuevo") != null)
            return;

        GameObject canvasGo = new GameObject("CanvasLoginNuevo", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // Layer 5 is Unity's built-in UI layer.
        canvasGo.layer = 5;
        Canvas canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 10;
        UiResponsive.AplicarScaler(canvasGo.GetComponent<CanvasScaler>());
        EstadoServidorLogin.Asegurar(canvasGo.transform);

        GameObject panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
        panelGo.transform.SetParent(canvasGo.transform, false);
        _panelRoot = panelGo.transform;
        RectTransform panelRt = panelGo.GetComponent<RectTransform>();
        panelRt.anchorMin = new Vector2(0.5f, 0.5f);
        panelRt.anchorMax = new Vector2(0.5f, 0.5f);
        // The panel is centred on screen. With the defaults it is 520 wide and 380 + 210 = 590
        // tall, so it spans y -295 to 295 around the centre.
        panelRt.sizeDelta = new Vector2(anchoPanel, altoPanel + 210f);
        panelRt.anchoredPosition = Vector2.zero;

        Image panelImg = panelGo.GetComponent<Image>();
        panelImg.color = colorPanel;
        // The background takes raycasts, so clicks on the panel outside its controls hit the panel
        // itself.
        panelImg.raycastTarget = true;
        // A freshly added Image has no sprite, so one is built from Unity's built-in white texture
        // and the Image colour tints it.
        if (panelImg.sprite == null)
        {
            Texture2D white = Texture2D.whiteTexture;
            panelImg.sprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(0.5f, 0.5f), 100f);
        }

        // The flags are built first, near the top at y 248.
        CrearSelectorIdioma(panelGo.transform);

        Sprite logoMarca = JuegoMarca.Logo();
        // The logo only appears when JuegoMarca.Logo returns a sprite. The rest of the layout
        // stays in place when it is missing.
        if (logoMarca != null)
        {
            GameObject logo = new GameObject("Logo", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            logo.transform.SetParent(panelGo.transform, false);
            RectTransform lrt = logo.GetComponent<RectTransform>();
            lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 0.5f);
            lrt.anchoredPosition = new Vector2(0f, 168f);
            lrt.sizeDelta = new Vector2(72f, 72f);
            Image limg = logo.GetComponent<Image>();
            limg.sprite = logoMarca;
            limg.preserveAspect = true;
            limg.raycastTarget = false;
            limg.color = Color.white;
        }

        // Positions are fixed offsets from the panel centre, top to bottom: flags 248, logo 168,
        // title 108, subtitle 76, user 35, password -45, login buttons -230 and -286, recovery
        // fields 20 to -175 with their buttons at -250 and -302, and the message at -340. The
        // title is a fixed string that AplicarIdioma never updates.
        CrearTexto(panelGo.transform, "Titulo", "Pirate Of Warriors", 28f, new Vector2(0f, 108f), new Vector2(480f, 44f));
        _subtitulo = CrearTexto(panelGo.transform, "Subtitulo", Loc.T("login.subtitle"), 16f, new Vector2(0f, 76f), new Vector2(400f, 28f));

        // Both fields start as direct panel children. The password field is moved into GrupoLogin
        // later.
        _usuario = CrearInputField(panelGo.transform, "UsuarioInput", Loc.T("login.user"), false, new Vector2(0f, 35f));
        _password = CrearInputField(panelGo.transform, "PasswordInput", Loc.T("login.pass"), true, new Vector2(0f, -45f));

        GameObject loginGroup = new GameObject("GrupoLogin", typeof(RectTransform));
        loginGroup.transform.SetParent(panelGo.transform, false);
        // The group fills the panel, so centre-anchored children keep the same offsets they would
        // have as direct panel children.
        StretchFullPanel(loginGroup.GetComponent<RectTransform>());

        GameObject btnIrLoginGo = new GameObject("BtnIniciar", typeof(RectTransform), typeof(Image), typeof(Button));
        btnIrLoginGo.transform.SetParent(loginGroup.transform, false);
        RectTransform ibrt = btnIrLoginGo.GetComponent<RectTransform>();
        ibrt.anchorMin = new Vector2(0.5f, 0.5f);
        ibrt.anchorMax = new Vector2(0.5f, 0.5f);
        ibrt.sizeDelta = new Vector2(220f, 48f);
        ibrt.anchoredPosition = new Vector2(0f, -230f);
        Image ibtnImg = btnIrLoginGo.GetComponent<Image>();
        ibtnImg.color = new Color(0.2f, 0.45f, 0.75f, 1f);
        if (ibtnImg.sprite == null)
        {
            Texture2D white = Texture2D.whiteTexture;
            ibtnImg.sprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(0.5f, 0.5f), 100f);
        }
        _btnIniciarTxt = CrearTexto(btnIrLoginGo.transform, "Texto", Loc.T("login.submit"), 22f, Vector2.zero, new Vector2(200f, 40f));
        _btnIniciarTxt.raycastTarget = false;
        // The lambda reads _login at click time and only forwards the click.
        btnIrLoginGo.GetComponent<Button>().onClick.AddListener(() => _login.IniciarSesion());

        Button btnRecuperar = CrearBotonTexto(loginGroup.transform, "BtnIrRecuperar", Loc.T("login.recover"), new Vector2(0f, -286f), new Vector2(240f, 36f), new Color(0.25f, 0.28f, 0.32f, 1f), 16f);
        _btnRecuperarTxt = btnRecuperar.GetComponentInChildren<TextMeshProUGUI>();
        // MostrarRecuperar(true) is the counterpart of the back button below, which passes false.
        btnRecuperar.onClick.AddListener(() => _login.MostrarRecuperar(true));

        GameObject recGroup = new GameObject("GrupoRecuperar", typeof(RectTransform));
        recGroup.transform.SetParent(panelGo.transform, false);
        StretchFullPanel(recGroup.GetComponent<RectTransform>());
        // Starts inactive, so the login layout is what shows first.
        recGroup.SetActive(false);

        _userRec = CrearInputField(recGroup.transform, "UsuarioRecInput", Loc.T("login.recover_user"), false, new Vector2(0f, 20f));
        _correo = CrearInputField(recGroup.transform, "CorreoInput", Loc.T("login.recover_mail"), false, new Vector2(0f, -45f));
        _nueva = CrearInputField(recGroup.transform, "NuevaPassInput", Loc.T("login.recover_new"), true, new Vector2(0f, -110f));
        _conf = CrearInputField(recGroup.transform, "ConfirmarPassInput", Loc.T("login.recover_confirm"), true, new Vector2(0f, -175f));

        Button btnGuardar = CrearBotonTexto(recGroup.transform, "BtnGuardarPass", Loc.T("login.recover_save"), new Vector2(0f, -250f), new Vector2(260f, 46f), new Color(0.18f, 0.55f, 0.32f, 1f), 18f);
        _btnGuardarTxt = btnGuardar.GetComponentInChildren<TextMeshProUGUI>();
        btnGuardar.onClick.AddListener(() => _login.EnviarRecuperar());

        Button btnVolver = CrearBotonTexto(recGroup.transform, "BtnVolverLogin", Loc.T("login.back"), new Vector2(0f, -302f), new Vector2(160f, 34f), new Color(0.25f, 0.28f, 0.32f, 1f), 16f);
        _btnVolverTxt = btnVolver.GetComponentInChildren<TextMeshProUGUI>();
        btnVolver.onClick.AddListener(() => _login.MostrarRecuperar(false));

        // A single message label shared by both modes, starting empty. LoginManager receives it
        // through mensajeTexto.
        TextMeshProUGUI mensaje = CrearTexto(panelGo.transform, "Mensaje", "", 16f, new Vector2(0f, -340f), new Vector2(460f, 40f));
        mensaje.color = new Color(1f, 0.4f, 0.4f, 1f);
        mensaje.alignment = TextAlignmentOptions.Center;

        // worldPositionStays true keeps the field where it is on screen. Because GrupoLogin
        // stretches over the whole panel, its local offset stays (0, -45). Inside the group it now
        // follows the group's active state, while the username field remains a direct panel child.
        _password.transform.SetParent(loginGroup.transform, true);

        // The built controls reach LoginManager through its public fields.
        // DefaultExecutionOrder(-200) makes this Awake run ahead of scripts at the default order.
        _login.usuarioInput = _usuario;
        _login.passwordInput = _password;
        _login.usuarioRecuperarInput = _userRec;
        _login.correoRecuperarInput = _correo;
        _login.nuevaPassInput = _nueva;
        _login.confirmarPassInput = _conf;
        _login.grupoLogin = loginGroup;
        _login.grupoRecuperar = recGroup;
        _login.mensajeTexto = mensaje;

        // Called for each of the six inputs after all of them exist and sit under their final
        // parents.
        LoginManager.InstallHitOverlay(_usuario);
        LoginManager.InstallHitOverlay(_password);
        LoginManager.InstallHitOverlay(_userRec);
        LoginManager.InstallHitOverlay(_correo);
        LoginManager.InstallHitOverlay(_nueva);
        LoginManager.InstallHitOverlay(_conf);
    }

    /// <summary>
    /// The flag buttons sit 48 units either side of centre. Clicking one only calls Loc.SetLang;
    /// the outlines change only through RefrescarSeleccionBanderas, which is called here and from
    /// AplicarIdioma.
    /// </summary>
    private void CrearSelectorIdioma(Transform panel)
    {
        GameObject flagsRoot = new GameObject("LangFlags", typeof(RectTransform));
        flagsRoot.transform.SetParent(panel, false);
        RectTransform rt = flagsRoot.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(0f, 248f);
        rt.sizeDelta = new Vector2(200f, 48f);

        _flagEsOutline = CrearBotonBandera(flagsRoot.transform, "FlagES", LocFlags.Espana(), new Vector2(-48f, 0f), () => Loc.SetLang("es", false));
        _flagEnOutline = CrearBotonBandera(flagsRoot.transform, "FlagEN", LocFlags.Inglaterra(), new Vector2(48f, 0f), () => Loc.SetLang("en", false));
        RefrescarSeleccionBanderas();
    }

    /// <summary>
    /// Returns the outline Image rather than the button, because the outline is the only part the
    /// caller changes later.
    /// </summary>
    private Image CrearBotonBandera(Transform padre, string nombre, Sprite spr, Vector2 pos, UnityEngine.Events.UnityAction onClick)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(72f, 48f);
        rt.anchoredPosition = pos;

        // Created before the flag, so it renders underneath it. Offsets of 3 on each side make it
        // 78 x 54, a 3-unit border around the 72 x 48 button. Alpha starts at 0, hiding it.
        GameObject outlineGo = new GameObject("Outline", typeof(RectTransform), typeof(Image));
        outlineGo.transform.SetParent(go.transform, false);
        RectTransform orrt = outlineGo.GetComponent<RectTransform>();
        orrt.anchorMin = Vector2.zero;
        orrt.anchorMax = Vector2.one;
        orrt.offsetMin = new Vector2(-3f, -3f);
        orrt.offsetMax = new Vector2(3f, 3f);
        Image outline = outlineGo.GetComponent<Image>();
        outline.color = new Color(1f, 0.85f, 0.2f, 0f);
        outline.raycastTarget = false;
        if (outline.sprite == null)
        {
            Texture2D white = Texture2D.whiteTexture;
            outline.sprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(0.5f, 0.5f), 100f);
        }

        GameObject flagGo = new GameObject("Flag", typeof(RectTransform), typeof(Image));
        flagGo.transform.SetParent(go.transform, false);
        RectTransform frt = flagGo.GetComponent<RectTransform>();
        frt.anchorMin = Vector2.zero;
        frt.anchorMax = Vector2.one;
        frt.offsetMin = Vector2.zero;
        frt.offsetMax = Vector2.zero;
        Image img = flagGo.GetComponent<Image>();
        img.sprite = spr;
        img.preserveAspect = true;
        img.raycastTarget = false;
        img.color = Color.white;

        Image bg = go.GetComponent<Image>();
        bg.color = new Color(0.08f, 0.09f, 0.11f, 0.9f);
        // Only this background Image takes raycasts, so the Button reacts anywhere on its 72 x 48
        // area; the outline and flag have raycastTarget off.
        bg.raycastTarget = true;
        if (bg.sprite == null)
        {
            Texture2D white = Texture2D.whiteTexture;
            bg.sprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(0.5f, 0.5f), 100f);
        }

        go.GetComponent<Button>().onClick.AddListener(onClick);
        return outline;
    }

    /// <summary>
    /// The two outlines get opposite alphas from Loc.EsEspanol: 1 for the active language and 0 for
    /// the other. Any non-Spanish language therefore highlights the English flag.
    /// </summary>
    private void RefrescarSeleccionBanderas()
    {
        if (_flagEsOutline != null)
            _flagEsOutline.color = Loc.EsEspanol
                ? new Color(1f, 0.85f, 0.2f, 1f)
                : new Color(1f, 0.85f, 0.2f, 0f);
        if (_flagEnOutline != null)
            _flagEnOutline.color = !Loc.EsEspanol
                ? new Color(1f, 0.85f, 0.2f, 1f)
                : new Color(1f, 0.85f, 0.2f, 0f);
    }

    /// <summary>
    /// Rewrites every localized label and placeholder from Loc.T. The null checks cover the case
    /// where ConstruirPanel skipped building. It finishes by asking LoginManager to refresh its own
    /// texts.
    /// </summary>
    private void AplicarIdioma()
    {
        RefrescarSeleccionBanderas();
        if (_subtitulo != null)
            _subtitulo.text = Loc.T("login.subtitle");
        if (_btnIniciarTxt != null)
            _btnIniciarTxt.text = Loc.T("login.submit");
        if (_btnRecuperarTxt != null)
            _btnRecuperarTxt.text = Loc.T("login.recover");
        if (_btnGuardarTxt != null)
            _btnGuardarTxt.text = Loc.T("login.recover_save");
        if (_btnVolverTxt != null)
            _btnVolverTxt.text = Loc.T("login.back");
        SetPlaceholder(_usuario, Loc.T("login.user"));
        SetPlaceholder(_password, Loc.T("login.pass"));
        SetPlaceholder(_userRec, Loc.T("login.recover_user"));
        SetPlaceholder(_correo, Loc.T("login.recover_mail"));
        SetPlaceholder(_nueva, Loc.T("login.recover_new"));
        SetPlaceholder(_conf, Loc.T("login.recover_confirm"));
        _login?.RefrescarTextosIdioma();
    }

    private static void SetPlaceholder(TMP_InputField field, string texto)
    {
        if (field == null)
            return;
        // Only a TextMeshProUGUI placeholder is updated. Any other Graphic set as placeholder is
        // left as it is.
        if (field.placeholder is TextMeshProUGUI tmp)
            tmp.text = texto;
    }

    /// <summary>
    /// Anchors 0..1 with zero offsets make the rect exactly its parent's size.
    /// </summary>
    private static void StretchFullPanel(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Shared by the recover, save and back buttons. The label is sized to the whole button, so
    /// text centres across its full area.
    /// </summary>
    private Button CrearBotonTexto(Transform padre, string nombre, string texto, Vector2 pos, Vector2 tam, Color color, float font)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = tam;
        rt.anchoredPosition = pos;
        Image img = go.GetComponent<Image>();
        img.color = color;
        if (img.sprite == null)
        {
            Texture2D white = Texture2D.whiteTexture;
            img.sprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(0.5f, 0.5f), 100f);
        }
        // This label is the button's only TextMeshProUGUI child, which is why callers can fetch it
        // with GetComponentInChildren to relabel it later.
        TextMeshProUGUI tmp = CrearTexto(go.transform, "Texto", texto, font, Vector2.zero, tam);
        tmp.raycastTarget = false;
        return go.GetComponent<Button>();
    }

    private static TextMeshProUGUI CrearTexto(Transform padre, string nombre, string texto, float tam, Vector2 pos, Vector2 tamano)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = tamano;
        rt.anchoredPosition = pos;
        TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
        tmp.text = texto;
        tmp.fontSize = tam;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.color = new Color(0.95f, 0.93f, 0.88f, 1f);
        // Labels never take raycasts, so text over a button does not intercept its clicks.
        tmp.raycastTarget = false;
        // Uses the project's default TMP font when one is configured; otherwise the component
        // keeps the font it starts with.
        if (TMP_Settings.defaultFontAsset != null)
            tmp.font = TMP_Settings.defaultFontAsset;
        return tmp;
    }

    private TMP_InputField CrearInputField(Transform padre, string nombre, string placeholder, bool password, Vector2 pos)
    {
        // Builds the hierarchy TMP_InputField needs: a background Image on the root, a masked Text
        // Area, and Placeholder and Text children that fill it.
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(TMP_InputField));
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(anchoCampo, altoCampo);
        rt.anchoredPosition = pos;
        Image img = go.GetComponent<Image>();
        img.color = colorCampo;
        img.raycastTarget = true;
        if (img.sprite == null)
        {
            Texture2D white = Texture2D.whiteTexture;
            img.sprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(0.5f, 0.5f), 100f);
        }

        GameObject areaGo = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
        areaGo.transform.SetParent(go.transform, false);
        RectTransform areaRt = areaGo.GetComponent<RectTransform>();
        areaRt.anchorMin = Vector2.zero;
        areaRt.anchorMax = Vector2.one;
        // Insets of 10 horizontally and 6 vertically. RectMask2D clips the text to this inner
        // area.
        areaRt.offsetMin = new Vector2(10f, 6f);
        areaRt.offsetMax = new Vector2(-10f, -6f);

        GameObject phGo = new GameObject("Placeholder", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        phGo.transform.SetParent(areaGo.transform, false);
        RectTransform phRt = phGo.GetComponent<RectTransform>();
        phRt.anchorMin = Vector2.zero;
        phRt.anchorMax = Vector2.one;
        phRt.offsetMin = Vector2.zero;
        phRt.offsetMax = Vector2.zero;
        TextMeshProUGUI ph = phGo.GetComponent<TextMeshProUGUI>();
        ph.text = placeholder;
        // Font size 28 is fixed and does not follow altoCampo. With the default 52 height, the
        // text area is 40 tall.
        ph.fontSize = 28f;
        ph.color = new Color(0.35f, 0.35f, 0.38f, 0.9f);
        ph.alignment = TextAlignmentOptions.Left;
        ph.raycastTarget = false;
        if (TMP_Settings.defaultFontAsset != null)
            ph.font = TMP_Settings.defaultFontAsset;

        GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textGo.transform.SetParent(areaGo.transform, false);
        RectTransform textRt = textGo.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = Vector2.zero;
        textRt.offsetMax = Vector2.zero;
        TextMeshProUGUI text = textGo.GetComponent<TextMeshProUGUI>();
        text.text = "\u200B";
        text.fontSize = 28f;
        text.color = new Color(0.15f, 0.15f, 0.18f, 1f);
        text.alignment = TextAlignmentOptions.Left;
        text.raycastTarget = false;
        if (TMP_Settings.defaultFontAsset != null)
            text.font = TMP_Settings.defaultFontAsset;

        TMP_InputField input = go.GetComponent<TMP_InputField>();
        // The field renders typed text, shows the placeholder and clips to the viewport through
        // these three references.
        input.textViewport = areaRt;
        input.textComponent = text;
        input.placeholder = ph;
        // A single-line field combined with no wrapping keeps the entry on one line.
        input.lineType = TMP_InputField.LineType.SingleLine;
        text.textWrappingMode = TextWrappingModes.NoWrap;

        // Both the content type and the input type are set to Password so that typed characters
        // are masked.
        if (password)
        {
            input.contentType = TMP_InputField.ContentType.Password;
            input.inputType = TMP_InputField.InputType.Password;
        }

        // Focusing a field leaves its existing text unselected instead of selecting all of it.
        input.onFocusSelectAll = false;
        return input;
    }
}
