/*
 * Builds two modal windows for the password flows from code, on the login canvas, and posts their
 * forms to the game API. Asegurar attaches one instance to the root canvas and builds the UI once.
 * AbrirOlvide and AbrirCambio close whatever is open, show one window on top and reset its status
 * box. Clicks and Enter go to EnviarOlvide or GuardarCambio, which validate locally and start a
 * coroutine that posts a WWWForm, parses the JSON reply and shows it. Both flows share the
 * _ocupado flag, and a successful change hands the account and new password to the callback given
 * to Asegurar.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using SimpleJSON;

/// <summary>
/// Flujos de contraseña del login, ambos servidos por la API del juego:
///  - "Olvidé mi contraseña": pide el correo y el servidor manda una contraseña temporal al correo de la cuenta.
///  - "Cambiar contraseña": pide la actual (la temporal) y la nueva dos veces; la cambia en el servidor.
/// Es una clase-ayudante creada por código dentro del Canvas del login (no hay prefab al que referenciar);
/// el LoginManager solo llama a <see cref="Asegurar"/> y a <see cref="AbrirOlvide"/> / <see cref="AbrirCambio"/>.
/// Las ventanas reaccionan al idioma (Loc.OnChanged).
/// </summary>
public class RecuperarPasswordUI : MonoBehaviour
{
    /// <summary>
    /// Lower bound on the new password length checked in GuardarCambio; a 3-character password such
    /// as "abc" is rejected before any request.
    /// </summary>
    const int MinCaracteresNueva = 4;
    const float AnchoPanel = 620f;
    const float AnchoCampo = 520f;
    const float AltoCampo = 64f;
    const float TamLetraCampo = 28f;

    /// <summary>
    /// Status box backgrounds: neutral for progress and hints, green for a server reply with ok
    /// true, red for validation and server errors.
    /// </summary>
    static readonly Color ColorFondoInfo = new Color(0.10f, 0.10f, 0.12f, 0.92f);
    static readonly Color ColorFondoOk = new Color(0.07f, 0.38f, 0.16f, 0.95f);
    static readonly Color ColorFondoError = new Color(0.55f, 0.09f, 0.09f, 0.95f);

    /// <summary>
    /// Controls of the forgot-password window, assigned in Construir and used by the send flow.
    /// </summary>
    GameObject _ventanaOlvide;
    TMP_InputField _correo;
    TextMeshProUGUI _msgOlvide;
    Image _fondoMsgOlvide;
    Button _btnEnviar;

    /// <summary>
    /// Controls of the change-password window; _usuarioCambio holds the account set by AbrirCambio,
    /// which is both posted to the server and shown in the label.
    /// </summary>
    GameObject _ventanaCambio;
    TextMeshProUGUI _usuarioCambioTxt;
    string _usuarioCambio = "";
    TMP_InputField _actual, _nueva, _repetir;
    TextMeshProUGUI _msgCambio;
    Image _fondoMsgCambio;
    Button _btnGuardar;

    /// <summary>
    /// Set while either request is in flight; EnviarOlvide and GuardarCambio return at once while
    /// it is true, so one pending request blocks both windows.
    /// </summary>
    bool _ocupado;
    System.Action<string, string> _alCambiar; // (usuario, nuevaPassword) tras cambiarla con éxito

    /// <summary>
    /// Read on every use, so each string built afterwards follows the language active at that
    /// moment.
    /// </summary>
    static bool Es { get { return Loc.EsEspanol; } }
    /// <summary>
    /// Cached white sprite shared by every Image this class creates.
    /// </summary>
    static Sprite _spBlanco;

    /// <summary>Crea (si falta) la ayudante de recuperación bajo el canvas raíz del login.</summary>
    public static RecuperarPasswordUI Asegurar(Canvas canvas, System.Action<string, string> alCambiarPassword)
    {
        // Without a canvas nothing is created and the caller gets null.
        if (canvas == null) return null;
        // Attaching to the root canvas makes nested canvases resolve to the same single instance.
        Canvas root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
        // An existing instance is reused, so repeated calls build the windows only once.
        RecuperarPasswordUI rp = root.GetComponent<RecuperarPasswordUI>();
        if (rp == null)
        {
            rp = root.gameObject.AddComponent<RecuperarPasswordUI>();
            rp.Construir(root.transform);
        }
        // Assigned on every call, including reuse, so the latest callback replaces any earlier
        // one.
        rp._alCambiar = alCambiarPassword;
        return rp;
    }

    /// <summary>Abre la ventana de pedir correo (desde el botón del login).</summary>
    public void AbrirOlvide(string correoSugerido = "")
    {
        // Closing first guarantees at most one of the two windows is visible.
        Cerrar();
        _ventanaOlvide.SetActive(true);
        // Moving the window to the end of its siblings makes it draw above, and catch clicks
        // before, the rest of the login canvas.
        _ventanaOlvide.transform.SetAsLastSibling();
        if (!string.IsNullOrWhiteSpace(correoSugerido) && string.IsNullOrWhiteSpace(_correo.text))
            _correo.text = correoSugerido.Trim();
        // Empty text hides any status box left from a previous attempt.
        MostrarMsg(_msgOlvide, _fondoMsgOlvide, "", ColorFondoInfo);
        RefrescarTextos();
    }

    /// <summary>Abre la ventana de cambiar contraseña con el aviso de contraseña temporal.</summary>
    public void AbrirCambio(string usuario, string mensaje = "")
    {
        Cerrar();
        // Stored before RefrescarTextos so the "User:" label shows this account; null becomes
        // empty, which leaves the label blank.
        _usuarioCambio = usuario ?? "";
        // Clears all three fields so no password from a previous opening remains.
        _actual.text = _nueva.text = _repetir.text = "";
        _ventanaCambio.SetActive(true);
        _ventanaCambio.transform.SetAsLastSibling();
        RefrescarTextos();
        // Shown after the refresh because RefrescarTextos never touches the status box, so this
        // hint stays until the next message.
        MostrarMsg(_msgCambio, _fondoMsgCambio,
            Es ? "Por seguridad, cambia tu contraseña temporal antes de zarpar." : "For security, change your temporary password before setting sail.",
            ColorFondoInfo);
    }

    /// <summary>
    /// Only hides the windows; field contents and any pending request are left as they are.
    /// </summary>
    public void Cerrar()
    {
        if (_ventanaOlvide != null) _ventanaOlvide.SetActive(false);
        if (_ventanaCambio != null) _ventanaCambio.SetActive(false);
    }

    public bool EstaAbierta
    {
        get
        {
            // Uses activeSelf, so this reflects the windows' own flags even if the canvas itself
            // is inactive.
            return (_ventanaOlvide != null && _ventanaOlvide.activeSelf) ||
                   (_ventanaCambio != null && _ventanaCambio.activeSelf);
        }
    }

    // === Olvidé mi contraseña ===============================================

    void EnviarOlvide()
    {
        if (_ocupado) return;
        string correo = _correo.text.Trim();
        if (correo == "" || correo.IndexOf('@') < 1 || correo.LastIndexOf('.') < correo.IndexOf('@'))
        {
            MostrarMsg(_msgOlvide, _fondoMsgOlvide,
                Es ? "Escribe un correo válido." : "Enter a valid email.", ColorFondoError);
            return;
        }
        // Only an address that passed the check starts the coroutine; shape errors never reach the
        // server.
        StartCoroutine(CoEnviarOlvide(correo));
    }

    System.Collections.IEnumerator CoEnviarOlvide(string correo)
    {
        // Busy flag and disabled button are set before the request so a second click or Enter
        // cannot start a parallel send.
        _ocupado = true;
        _btnEnviar.interactable = false;
        MostrarMsg(_msgOlvide, _fondoMsgOlvide, Es ? "Enviando…" : "Sending…", ColorFondoInfo);
        WWWForm form = new WWWForm();
        form.AddField("correo", correo);
        // Language and app version are sent along with the address.
        form.AddField("idioma", Es ? "es" : "en");
        form.AddField("version", Application.version);
        // The using block disposes the request on every exit, including yield break.
        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("olvide_password.php"), form))
        {
            PirateRealmsApi.Preparar(www);
            yield return www.SendWebRequest();
            // Cleared as soon as the request returns, before parsing, so every outcome leaves the
            // form usable again.
            _ocupado = false;
            _btnEnviar.interactable = true;

            JSONNode j = null;
            // Only a transport success is parsed; a parse exception is swallowed and leaves j
            // null.
            if (www.result == UnityWebRequest.Result.Success)
            {
                try { j = JSON.Parse(www.downloadHandler.text); } catch { }
            }
            // No JSON or no "ok" key is shown as server unavailable, separate from a real reply
            // with ok false.
            if (j == null || j["ok"] == null)
            {
                MostrarMsg(_msgOlvide, _fondoMsgOlvide, MensajeSeguro.ServidorNoDisponible, ColorFondoError);
                yield break;
            }
            bool ok = j["ok"].AsBool;
            // A missing "mensaje" passes an empty string, with MensajeSeguro.ErrorInesperado given
            // as the fallback.
            string msg = MensajeSeguro.Limpiar(j["mensaje"] != null ? j["mensaje"].Value : "", MensajeSeguro.ErrorInesperado);
            // The server's text is shown in both cases; only the background colour depends on
            // "ok".
            MostrarMsg(_msgOlvide, _fondoMsgOlvide, msg, ok ? ColorFondoOk : ColorFondoError);
        }
    }

    // === Cambiar contraseña ==================================================

    void GuardarCambio()
    {
        if (_ocupado) return;
        // Passwords are taken exactly as typed, without the trimming applied to the email.
        string actual = _actual.text;
        string nueva = _nueva.text;
        string repetir = _repetir.text;
        // Checks stop at the first failure: empty fields, then length, then match. New "abc" with
        // repeat "abc" hits the length rule; "abcd" with "abce" hits the mismatch rule.
        if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(nueva) || string.IsNullOrEmpty(repetir))
        {
            MostrarMsg(_msgCambio, _fondoMsgCambio,
                Es ? "Completa los tres campos." : "Fill in the three fields.", ColorFondoError);
            return;
        }
        if (nueva.Length < MinCaracteresNueva)
        {
            MostrarMsg(_msgCambio, _fondoMsgCambio,
                Es ? "La contraseña nueva debe tener mínimo 4 caracteres." : "The new password must have at least 4 characters.", ColorFondoError);
            return;
        }
        if (nueva != repetir)
        {
            MostrarMsg(_msgCambio, _fondoMsgCambio,
                Es ? "Las contraseñas nuevas no coinciden." : "The new passwords do not match.", ColorFondoError);
            return;
        }
        // Only the current and new passwords are sent; the repeat serves only this local
        // comparison.
        StartCoroutine(CoGuardarCambio(actual, nueva));
    }

    System.Collections.IEnumerator CoGuardarCambio(string actual, string nueva)
    {
        _ocupado = true;
        _btnGuardar.interactable = false;
        MostrarMsg(_msgCambio, _fondoMsgCambio, Es ? "Guardando…" : "Saving…", ColorFondoInfo);
        WWWForm form = new WWWForm();
        // The account comes from AbrirCambio, not from any field in the window.
        form.AddField("usuario", _usuarioCambio);
        form.AddField("actual", actual);
        form.AddField("nueva", nueva);
        form.AddField("idioma", Es ? "es" : "en");
        form.AddField("version", Application.version);
        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("cambiar_password.php"), form))
        {
            PirateRealmsApi.Preparar(www);
            yield return www.SendWebRequest();
            _ocupado = false;
            _btnGuardar.interactable = true;

            JSONNode j = null;
            if (www.result == UnityWebRequest.Result.Success)
            {
                try { j = JSON.Parse(www.downloadHandler.text); } catch { }
            }
            // Same handling as the forgot flow: no JSON or no "ok" key means server unavailable.
            if (j == null || j["ok"] == null)
            {
                MostrarMsg(_msgCambio, _fondoMsgCambio, MensajeSeguro.ServidorNoDisponible, ColorFondoError);
                yield break;
            }
            string msg = MensajeSeguro.Limpiar(j["mensaje"] != null ? j["mensaje"].Value : "", MensajeSeguro.ErrorInesperado);
            // On failure the window stays open with the fields intact so the user can retry.
            if (!j["ok"].AsBool)
            {
                MostrarMsg(_msgCambio, _fondoMsgCambio, msg, ColorFondoError);
                yield break;
            }
            MostrarMsg(_msgCambio, _fondoMsgCambio, msg, ColorFondoOk);
            // A realtime wait keeps the success message visible for 0.8 s even when Time.timeScale
            // is zero.
            yield return new WaitForSecondsRealtime(0.8f);
            Cerrar();
            // Runs after closing, with the posted account and the new password, so the caller can
            // continue the login with them.
            _alCambiar?.Invoke(_usuarioCambio, nueva);
        }
    }

    // === Construcción UI =====================================================

    void Construir(Transform canvas)
    {
        // --- Ventana «Olvidé mi contraseña» (pedir correo) ---
        _ventanaOlvide = CrearVentana(canvas, "VentanaOlvidePassword", AnchoCampo, out Transform pO);
        // Titles, help texts and button labels start empty; RefrescarTextos fills them by object
        // name at the end of Construir.
        CrearTexto(pO, "Titulo", "", 34, new Vector2(0, 200), new Vector2(580, 50), new Color(1f, 0.80f, 0.2f), FontStyles.Bold | FontStyles.Italic);
        CrearTexto(pO, "Ayuda", "", 20, new Vector2(0, 135), new Vector2(AnchoCampo, 70), new Color(0.92f, 0.90f, 0.84f), FontStyles.Normal);
        _correo = CrearCampo(pO, "CorreoInput", new Vector2(0, 55), false);
        _correo.contentType = TMP_InputField.ContentType.EmailAddress;
        _btnEnviar = CrearBoton(pO, "BtnEnviar", new Vector2(0, -35), () => EnviarOlvide());
        CrearBoton(pO, "BtnVolver", new Vector2(0, -110), () => Cerrar());
        CrearCajaMensaje(pO, new Vector2(0, -175), out _msgOlvide, out _fondoMsgOlvide);
        // Enter in the email field submits, like the Send button.
        _correo.onSubmit.AddListener(_ => EnviarOlvide());

        // --- Ventana «Cambiar contraseña» ---
        _ventanaCambio = CrearVentana(canvas, "VentanaCambiarPassword", 640f, out Transform pC);
        CrearTexto(pC, "Titulo", "", 34, new Vector2(0, 262), new Vector2(580, 50), new Color(1f, 0.80f, 0.2f), FontStyles.Bold | FontStyles.Italic);
        // Kept in a field because its text depends on the current account, unlike the labels
        // looked up by name.
        _usuarioCambioTxt = CrearTexto(pC, "Usuario", "", 22, new Vector2(0, 215), new Vector2(AnchoCampo, 36), new Color(0.92f, 0.90f, 0.84f), FontStyles.Normal);
        _actual = CrearCampo(pC, "ActualInput", new Vector2(0, 145), true);
        _nueva = CrearCampo(pC, "NuevaInput", new Vector2(0, 65), true);
        _repetir = CrearCampo(pC, "RepetirInput", new Vector2(0, -15), true);
        _btnGuardar = CrearBoton(pC, "BtnGuardar", new Vector2(0, -105), () => GuardarCambio());
        CrearBoton(pC, "BtnCancelar", new Vector2(0, -180), () => Cerrar());
        CrearCajaMensaje(pC, new Vector2(0, -240), out _msgCambio, out _fondoMsgCambio);
        // Enter moves from current to new to repeat, and Enter on the last field saves.
        _actual.onSubmit.AddListener(_ => _nueva.ActivateInputField());
        _nueva.onSubmit.AddListener(_ => _repetir.ActivateInputField());
        _repetir.onSubmit.AddListener(_ => GuardarCambio());

        // Subscribed once here and removed in OnDestroy; the first refresh fills every label
        // created empty above.
        Loc.OnChanged += RefrescarTextos;
        RefrescarTextos();
        // Both windows start hidden until AbrirOlvide or AbrirCambio is called.
        Cerrar();
    }

    void OnDestroy()
    {
        Loc.OnChanged -= RefrescarTextos;
    }

    void RefrescarTextos()
    {
        // Nothing to update until Construir has created the windows.
        if (_ventanaOlvide == null) return;
        SetTexto(_ventanaOlvide, "Titulo", Es ? "¿Olvidaste tu contraseña?" : "Forgot your password?");
        SetTexto(_ventanaOlvide, "Ayuda", Es
            ? "Escribe el correo de tu cuenta. Te enviaremos tu usuario y una contraseña temporal."
            : "Enter your account email. We'll send you your user and a temporary password.");
        SetPlaceholder(_correo, Es ? "Correo de tu cuenta" : "Your account email");
        SetTextoBoton(_ventanaOlvide, "BtnEnviar", Es ? "Enviar" : "Send");
        SetTextoBoton(_ventanaOlvide, "BtnVolver", Es ? "Volver" : "Back");

        SetTexto(_ventanaCambio, "Titulo", Es ? "Cambiar contraseña" : "Change password");
        // Blank until an account is set; for account "pirata1" in English it reads "User:
        // pirata1".
        if (_usuarioCambioTxt != null)
            _usuarioCambioTxt.text = string.IsNullOrEmpty(_usuarioCambio) ? "" : (Es ? "Usuario: " : "User: ") + _usuarioCambio;
        SetPlaceholder(_actual, Es ? "Contraseña actual (temporal)" : "Current (temporary) password");
        SetPlaceholder(_nueva, Es ? "Contraseña nueva" : "New password");
        SetPlaceholder(_repetir, Es ? "Repite la contraseña nueva" : "Repeat the new password");
        SetTextoBoton(_ventanaCambio, "BtnGuardar", Es ? "Guardar y zarpar" : "Save and set sail");
        SetTextoBoton(_ventanaCambio, "BtnCancelar", Es ? "Cancelar" : "Cancel");
    }

    /// <summary>Fija el texto de una caja de mensaje y apaga/enciende su fondo coloreado.</summary>
    static void MostrarMsg(TextMeshProUGUI txt, Image fondo, string texto, Color color)
    {
        // Null text is written as empty.
        if (txt != null) txt.text = texto ?? "";
        if (fondo != null)
        {
            fondo.color = color;
            // The text is a child of the background object, so hiding the background hides the
            // whole box; empty text therefore means no box.
            fondo.gameObject.SetActive(!string.IsNullOrEmpty(texto));
        }
    }

    static Sprite SpriteBlanco()
    {
        if (_spBlanco == null)
        {
            // Built from Unity's built-in white texture with a centred pivot at 100 pixels per
            // unit; each Image tints it with its own colour.
            Texture2D blanca = Texture2D.whiteTexture;
            _spBlanco = Sprite.Create(blanca, new Rect(0, 0, blanca.width, blanca.height), new Vector2(0.5f, 0.5f), 100f);
        }
        return _spBlanco;
    }

    /// <summary>
    /// Full-screen dim overlay with a raycast-target image, so clicks do not reach the login behind
    /// it, plus a centred panel AnchoPanel wide and alto high returned through panel for children
    /// to attach to.
    /// </summary>
    static GameObject CrearVentana(Transform canvas, string nombre, float alto, out Transform panel)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        // Layer 5 is Unity's built-in UI layer, used for every object created here.
        go.layer = 5;
        // Passing false keeps local values, so the anchors and offsets below are relative to the
        // canvas.
        go.transform.SetParent(canvas, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        Image fondo = go.GetComponent<Image>();
        fondo.sprite = SpriteBlanco();
        fondo.color = new Color(0f, 0f, 0f, 0.72f);
        fondo.raycastTarget = true;

        // The name "Panel" is part of the paths SetTexto and SetTextoBoton look up.
        GameObject p = new GameObject("Panel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        p.layer = 5;
        p.transform.SetParent(go.transform, false);
        RectTransform pRt = p.GetComponent<RectTransform>();
        pRt.anchorMax = pRt.anchorMin = new Vector2(0.5f, 0.5f);
        pRt.sizeDelta = new Vector2(AnchoPanel, alto);
        Image pImg = p.GetComponent<Image>();
        pImg.sprite = SpriteBlanco();
        pImg.color = new Color(0.08f, 0.09f, 0.11f, 0.97f);
        pImg.raycastTarget = true;
        panel = p.transform;
        return go;
    }

    /// <summary>
    /// Fixed-size box anchored at the parent's centre and offset by pos; raycasts are off so it
    /// never blocks the button under it.
    /// </summary>
    static TextMeshProUGUI CrearTexto(Transform padre, string nombre, string texto, float tam, Vector2 pos, Vector2 size, Color color, FontStyles estilo)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.layer = 5;
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        // Without a TMP default font asset, the component keeps whatever font it already has.
        if (TMP_Settings.defaultFontAsset != null) t.font = TMP_Settings.defaultFontAsset;
        t.text = texto;
        t.fontSize = tam;
        t.fontStyle = estilo;
        t.color = color;
        t.alignment = TextAlignmentOptions.Center;
        t.textWrappingMode = TextWrappingModes.Normal;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>Campo de una línea; los campos de contraseña llevan ojo para verla.</summary>
    static TMP_InputField CrearCampo(Transform padre, string nombre, Vector2 pos, bool password)
    {
        // Field AnchoCampo by AltoCampo at pos with a white background and a text area inset 14 px
        // left and right and 6 px top and bottom.
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(TMP_InputField));
        go.layer = 5;
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(AnchoCampo, AltoCampo);
        rt.anchoredPosition = pos;
        Image fondo = go.GetComponent<Image>();
        fondo.sprite = SpriteBlanco();
        fondo.color = Color.white;

        // RectMask2D clips typed text that scrolls past the inset area.
        GameObject area = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
        area.layer = 5;
        area.transform.SetParent(go.transform, false);
        RectTransform areaRt = area.GetComponent<RectTransform>();
        areaRt.anchorMin = Vector2.zero;
        areaRt.anchorMax = Vector2.one;
        areaRt.offsetMin = new Vector2(14f, 6f);
        areaRt.offsetMax = new Vector2(-14f, -6f);

        TextMeshProUGUI placeholder = CrearTextoCampo(area.transform, "Placeholder", 26f, new Color(0.4f, 0.4f, 0.44f, 0.9f));
        TextMeshProUGUI texto = CrearTextoCampo(area.transform, "Text", TamLetraCampo, new Color(0.1f, 0.1f, 0.12f, 1f));
        texto.text = "\u200B"; // espacio de ancho cero: la caja siempre tiene una línea de altura

        TMP_InputField input = go.GetComponent<TMP_InputField>();
        input.textViewport = areaRt;
        input.textComponent = texto;
        input.placeholder = placeholder;
        // Single line, so Enter fires onSubmit instead of adding a newline, which the Enter chains
        // in Construir rely on.
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.pointSize = TamLetraCampo;
        input.onFocusSelectAll = false;
        // Password fields accept up to 64 characters, the email field up to 120.
        input.characterLimit = password ? 64 : 120;
        LoginManager.InstallHitOverlay(input);
        if (password) CampoPasswordOjo.Aplicar(input);
        return input;
    }

    /// <summary>
    /// Stretched over the whole text area, left-aligned and unwrapped, as a single-line field
    /// needs.
    /// </summary>
    static TextMeshProUGUI CrearTextoCampo(Transform padre, string nombre, float tam, Color color)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.layer = 5;
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null) t.font = TMP_Settings.defaultFontAsset;
        t.fontSize = tam;
        t.color = color;
        t.alignment = TextAlignmentOptions.MidlineLeft;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>
    /// Button AnchoCampo by 58 at pos, with its dark image as the transition target; its label
    /// child is named "Texto" and starts empty for SetTextoBoton to fill.
    /// </summary>
    static Button CrearBoton(Transform padre, string nombre, Vector2 pos, UnityEngine.Events.UnityAction accion)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        go.layer = 5;
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(AnchoCampo, 58);
        rt.anchoredPosition = pos;
        Image img = go.GetComponent<Image>();
        img.sprite = SpriteBlanco();
        img.color = new Color(0.16f, 0.15f, 0.15f, 1f);
        Button b = go.GetComponent<Button>();
        b.targetGraphic = img;
        b.onClick.AddListener(accion);
        CrearTexto(go.transform, "Texto", "", 24, Vector2.zero, new Vector2(500, 50), Color.white, FontStyles.Bold);
        return b;
    }

    /// <summary>Caja de mensaje de estado (fondo + texto): ancha como los campos, se ve solo con mensaje.</summary>
    static void CrearCajaMensaje(Transform padre, Vector2 pos, out TextMeshProUGUI txt, out Image fondo)
    {
        GameObject go = new GameObject("CajaMensaje", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.layer = 5;
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        // The top-centre pivot makes pos the box's top edge.
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(AnchoCampo, AltoCampo);
        rt.anchoredPosition = pos;
        fondo = go.GetComponent<Image>();
        fondo.sprite = SpriteBlanco();
        fondo.color = ColorFondoInfo;
        fondo.raycastTarget = false;
        txt = CrearTexto(go.transform, "Texto", "", 20, Vector2.zero, new Vector2(496, 58), Color.white, FontStyles.Bold);
        // Auto-sizing shrinks the font from 20 down to 14 so longer server messages fit the fixed
        // 496 by 58 area.
        txt.enableAutoSizing = true;
        txt.fontSizeMin = 14;
        txt.fontSizeMax = 20;
        // Starts hidden; MostrarMsg shows it once there is text.
        go.SetActive(false);
    }

    static void SetTexto(GameObject ventana, string nombre, string texto)
    {
        // Looks up Panel/<name> under the window; a missing object or component is skipped, so a
        // renamed child just stops being updated.
        Transform t = ventana.transform.Find("Panel/" + nombre);
        if (t != null && t.TryGetComponent(out TextMeshProUGUI tmp)) tmp.text = texto;
    }

    static void SetTextoBoton(GameObject ventana, string nombre, string texto)
    {
        // Buttons keep their label in a child named "Texto".
        Transform t = ventana.transform.Find("Panel/" + nombre + "/Texto");
        if (t != null && t.TryGetComponent(out TextMeshProUGUI tmp)) tmp.text = texto;
    }

    static void SetPlaceholder(TMP_InputField campo, string texto)
    {
        // Only TextMeshProUGUI placeholders are updated, the kind CrearCampo installs.
        if (campo != null && campo.placeholder is TextMeshProUGUI tmp) tmp.text = texto;
    }
}
