/*
 * Drives the login screen: it prepares the input fields and the language, remember-account and
 * password-recovery UI, then posts the credentials to the server and turns a successful JSON reply
 * into session state before loading the "mapa" scene. Control runs IniciarSesion → EnviarLogin (up
 * to three attempts) → CompletarLoginOk, which may wait on ObtenerDanioDesdeElite when the reply
 * carries no damage. Results land in two shared stores, the SessionManager instance and the static
 * GuardadoTemporal fields, and failures at each stage stop with a localized message instead of
 * changing scene. Remembered credentials live in PlayerPrefs, with the password XOR-scrambled and
 * Base64-encoded.
 */
using System.Collections;
using System.Text;
using SimpleJSON;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Unity component that must share a scene with the login UI; most references are optional, and
/// missing pieces are either created at runtime or the step that needs them is skipped.
/// </summary>
public class LoginManager : MonoBehaviour
{
    public TMP_InputField usuarioInput;
    public TMP_InputField passwordInput;
    public TextMeshProUGUI mensajeTexto;
    public Toggle recordarCuentaToggle;
    [Tooltip("Editor: XAMPP. En el .exe y la APK, 127.0.0.1 se cambia a https://torlatix.com/play")]
    [SerializeField] string apiBaseUrl = "http://127.0.0.1/PirateRealms";
    /// <summary>
    /// PlayerPrefs keys for the remembered account; PrefOn defaults to 1 when it is absent, so
    /// remembering is on for a first-time player.
    /// </summary>
    const string PrefUser  = "pr_login_user";
    const string PrefPass  = "pr_login_pass";
    const string PrefOn    = "pr_login_remember";
    /// <summary>
    /// Used only as the repeating XOR key in Cifrar and Descifrar; changing it makes any password
    /// already stored decode to a different string.
    /// </summary>
    const string PrefSalt  = "pr.acc.v1";

    [Tooltip("Editor: conectar a Hostinger + servidor Boston (cuenta real). Desactiva StartHost local.")]
    [SerializeField] bool conectarAProduccionEnEditor = false;

    /// <summary>
    /// Awake runs before every Start, so the API base URL is set before Start preloads elite models
    /// and before any login request builds a URL through PirateRealmsApi.Url.
    /// </summary>
    void Awake()
    {
        PirateRealmsApi.SetBaseUrl(PirateRealmsApi.UrlParaCliente(apiBaseUrl));
    }

    // ==== Recuperación de contraseña ====
    public TMP_InputField correoRecuperarInput;
    public TMP_InputField usuarioRecuperarInput;
    public TMP_InputField nuevaPassInput;
    public TMP_InputField confirmarPassInput;
    public GameObject grupoLogin;
    public GameObject grupoRecuperar;
    /// <summary>
    /// Stays null in a scene whose name contains "mapa" or when no Canvas is found;
    /// MostrarRecuperar then does nothing and a "cambiar_password" reply shows the server message
    /// instead.
    /// </summary>
    RecuperarPasswordUI _recuperar;

    /// <summary>
    /// The order matters: the toggle is built before CargarCuentaGuardada sets it, and the language
    /// texts are refreshed last, once every generated control exists.
    /// </summary>
    void Start()
    {
        if (EventSystem.current == null)
        {
            Debug.LogError("[Login] EventSystem ausente en Start. Añade GameObject > UI > Event System.");
        }
        // Overlays are added before CampoPasswordOjo touches the password fields, so both work on
        // the finished field hierarchy.
        InstallHitOverlay(usuarioInput);
        InstallHitOverlay(passwordInput);
        CampoPasswordOjo.Aplicar(passwordInput);
        CampoPasswordOjo.Aplicar(nuevaPassInput);
        CampoPasswordOjo.Aplicar(confirmarPassInput);

        // Garantizar Canvas antes de cualquier EstadoServidorLogin
        var canvas = GameObject.Find("CanvasLoginNuevo")?.GetComponent<Canvas>();
        if (canvas == null)
            canvas = GameObject.Find("Canvas")?.GetComponent<Canvas>();
        if (canvas == null)
            canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
            canvas = FindFirstObjectByType<Canvas>();

        // El login ya entró al juego: no mostrar estado del servidor (solo en la escena login).
        if ((SceneManager.GetActiveScene().name ?? "").IndexOf("mapa", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            EstadoServidorLogin.OcultarEnMapa();
        }
        else if (canvas != null)
        {
            EstadoServidorLogin.Asegurar(canvas.transform);
            LocLangBar.Asegurar(canvas.transform);
            _recuperar = RecuperarPasswordUI.Asegurar(canvas, EntrarTrasCambioPassword);

            // Botón "¿Olvidaste tu contraseña?" — crear si no hay grupoLogin.
            if (grupoLogin == null)
                CrearBotonOlvide();
        }

        RangoCatalogo.Asegurar();
        EliteModels.Asegurar().PrecargarDesdeServidor();
        // Enter en el usuario: pasa al campo contraseña.
        // Enter en la contraseña: inicia sesión.
        if (usuarioInput != null)
            usuarioInput.onSubmit.AddListener(OnUsuarioSubmit);
        if (passwordInput != null)
            passwordInput.onSubmit.AddListener(OnPasswordSubmit);

        AsegurarToggleRecordar();
        CargarCuentaGuardada();
        // Unsubscribed in OnDestroy; without that, the static event would keep calling into a
        // destroyed component after the scene changes.
        Loc.OnChanged += RefrescarTextosIdioma;
        RefrescarTextosIdioma();
    }

    /// <summary>
    /// Worldspace: el raycast largo del canvas daba más área útil que el viewport.
    /// Overlay cubre el viewport completo y reenvía clics al input (LoginFieldHitOverlay).
    /// </summary>
    public static void InstallHitOverlay(TMP_InputField field)
    {
        if (field == null) return;
        // The overlay goes inside the text viewport when the field has one, so it covers exactly
        // the area the text is drawn in.
        Transform host = field.textViewport != null ? field.textViewport : field.transform;
        // Makes the call idempotent: a second call for the same field returns here.
        if (host.Find("InputHitOverlay") != null) return;

        // Clears an overlay left directly under the field root, which can exist when the host is
        // now the viewport instead.
        var existente = field.transform.Find("InputHitOverlay");
        if (existente != null) Destroy(existente.gameObject);

        var ov = new GameObject("InputHitOverlay", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LoginFieldHitOverlay));
        ov.transform.SetParent(host, false);
        var rt = ov.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        // Anchors 0–1 with zero offsets stretch the overlay to fill its host whatever the field
        // size.
        rt.pivot = new Vector2(0.5f, 0.5f);
        ov.GetComponent<LoginFieldHitOverlay>().Init(field);
        // Last sibling is drawn on top and hit first by raycasts, so clicks reach the overlay
        // before the field's own children.
        ov.transform.SetAsLastSibling();
    }

    void OnDestroy()
    {
        Loc.OnChanged -= RefrescarTextosIdioma;
        if (usuarioInput != null) usuarioInput.onSubmit.RemoveListener(OnUsuarioSubmit);
        if (passwordInput != null) passwordInput.onSubmit.RemoveListener(OnPasswordSubmit);
    }

    void OnUsuarioSubmit(string _)
    {
        // Enter in the username moves focus to the password; it does not validate or submit
        // anything.
        passwordInput?.ActivateInputField();
    }

    void OnPasswordSubmit(string _)
    {
        IniciarSesion();
    }

    string LoginUrl => PirateRealmsApi.Url("login.php");

    public void MostrarRecuperar(bool on)
    {
        if (_recuperar == null) return;
        if (on)
            _recuperar.AbrirOlvide(correoRecuperarInput != null ? correoRecuperarInput.text : "");
        else
            _recuperar.Cerrar();
    }

    public void EnviarRecuperar() { MostrarRecuperar(true); }

    /// <summary>
    /// Callback handed to RecuperarPasswordUI. It refills the fields with the new credentials and
    /// logs in again; an empty username leaves the typed one in place.
    /// </summary>
    void EntrarTrasCambioPassword(string usuario, string nueva)
    {
        if (usuarioInput != null && !string.IsNullOrEmpty(usuario))
            usuarioInput.text = usuario;
        if (passwordInput != null)
            passwordInput.text = nueva;
        IniciarSesion();
    }

    // ====== UI helpers ======

    void CrearBotonOlvide()
    {
        if (passwordInput == null) return;
        // Padre = donde está el campo de password
        var parent = passwordInput.transform.parent;
        // Prevents a second button if Start runs again on the same hierarchy.
        if (parent.Find("BtnOlvidePassword") != null) return;

        // Posición: debajo del botón de registro o de login (plantilla)
        var loginBtn = parent.Find("RegisterButton") ?? parent.Find("LoginButton");
        RectTransform plantilla = loginBtn as RectTransform;
        if (plantilla == null)
            plantilla = passwordInput.GetComponent<RectTransform>();

        var go = new GameObject("BtnOlvidePassword",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        go.layer = passwordInput.gameObject.layer;
        go.transform.SetParent(parent, false);

        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = plantilla.anchorMin;
        rect.anchorMax = plantilla.anchorMax;
        rect.pivot = new Vector2(0.5f, 1f);
        // A template width of 1 or less (for example, layout not computed yet) falls back to 500
        // units.
        float ancho = plantilla.rect.width > 1f ? plantilla.rect.width : 500f;
        rect.sizeDelta = new Vector2(ancho, 48f);

        // Debajo del borde inferior de la plantilla
        float yPlantilla = plantilla.anchoredPosition.y - plantilla.rect.height * plantilla.pivot.y;
        rect.anchoredPosition = new Vector2(plantilla.anchoredPosition.x, yPlantilla - 10f);

        var img = go.GetComponent<Image>();
        // Alpha is nearly zero, so the background does not show, but the Image still acts as the
        // button's click target.
        img.color = new Color(0, 0, 0, 0.001f);

        var btn = go.GetComponent<Button>();
        btn.targetGraphic = img;
        btn.onClick.AddListener(() => MostrarRecuperar(true));

        // Texto
        var txtGo = new GameObject("Texto", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        txtGo.layer = go.layer;
        txtGo.transform.SetParent(go.transform, false);
        var txtRect = txtGo.GetComponent<RectTransform>();
        txtRect.anchorMin = Vector2.zero;
        txtRect.anchorMax = Vector2.one;
        txtRect.offsetMin = Vector2.zero;
        txtRect.offsetMax = Vector2.zero;

        var tmp = txtGo.GetComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null)
            tmp.font = TMP_Settings.defaultFontAsset;
        tmp.fontSize = 26f;
        tmp.fontStyle = FontStyles.Underline | FontStyles.Bold;
        // Amarillo dorado visible en fondo oscuro del login
        tmp.color = new Color(1f, 0.82f, 0.25f, 1f);
        tmp.alignment = TextAlignmentOptions.Center;
        // The label ignores raycasts so clicks fall through to the button's Image.
        tmp.raycastTarget = false;

        _txtBtnOlvide = tmp;
        RefrescarTextoBotonOlvide();
    }

    /// <summary>
    /// Only set when CrearBotonOlvide ran; otherwise RefrescarTextoBotonOlvide does nothing.
    /// </summary>
    TextMeshProUGUI _txtBtnOlvide;

    void RefrescarTextoBotonOlvide()
    {
        if (_txtBtnOlvide != null)
            _txtBtnOlvide.text = Loc.EsEspanol ? "¿Olvidaste tu contraseña?" : "Forgot your password?";
    }

    void SetMensaje(string texto)
    {
        if (mensajeTexto != null)
            mensajeTexto.text = texto;
        Debug.Log("[Login] " + texto);
    }

    /// <summary>Idioma cambiado: actualiza textos del login.</summary>
    public void RefrescarTextosIdioma()
    {
        var canvas = GameObject.Find("CanvasLoginNuevo")?.GetComponent<Canvas>();
        if (canvas == null) canvas = GameObject.Find("Canvas")?.GetComponent<Canvas>();
        if (canvas == null) canvas = GetComponentInParent<Canvas>();
        if (canvas == null) canvas = FindFirstObjectByType<Canvas>();
        if (canvas != null)
            LocLangBar.RefrescarSeleccion(canvas.transform);

        RefrescarTextoBotonOlvide();
        if (recordarCuentaToggle != null)
        {
            var lbl = recordarCuentaToggle.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (lbl != null) lbl.text = Loc.T("login.remember");
        }
        SetPlaceholder(usuarioInput, Loc.T("login.user"));
        SetPlaceholder(passwordInput, Loc.T("login.pass"));
        if (canvas != null)
        {
            // Scans every TextMeshProUGUI under the canvas, inactive ones included, and matches by
            // its own name or its parent's name.
            foreach (var tmp in canvas.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
            {
                if (tmp == null) continue;
                string n = tmp.gameObject.name ?? "";
                var p = tmp.transform.parent;
                string pn = p != null ? p.name : "";
                if (n == "Iniciar Sesión" || n == "Iniciar Sesión")
                    tmp.text = Loc.T("login.subtitle");
                else if (pn == "LoginButton" || (n.Contains("Text") && pn == "LoginButton"))
                    tmp.text = Loc.T("login.submit");
                else if (pn == "RegisterButton")
                    tmp.text = Loc.T("login.register");
            }
            // Second pass for buttons that are direct children of the canvas, setting the first
            // text found under each.
            var lb = canvas.transform.Find("LoginButton");
            if (lb != null)
            {
                var t = lb.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                if (t != null) t.text = Loc.T("login.submit");
            }
            var rb = canvas.transform.Find("RegisterButton");
            if (rb != null)
            {
                var t = rb.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                if (t != null) t.text = Loc.T("login.register");
            }
            var sub = canvas.transform.Find("Iniciar Sesión");
            if (sub == null) sub = canvas.transform.Find("Iniciar Sesión");
            if (sub != null)
            {
                var st = sub.GetComponent<TMPro.TextMeshProUGUI>();
                if (st != null) st.text = Loc.T("login.subtitle");
            }
        }
    }

    static void SetPlaceholder(TMPro.TMP_InputField field, string texto)
    {
        if (field == null) return;
        // Placeholders that are not TextMeshProUGUI keep their text.
        if (field.placeholder is TMPro.TextMeshProUGUI ph) ph.text = texto;
    }

    /// <summary>
    /// Entry point from the button, Enter in the password field and the password-change callback.
    /// Every check here stops before any request is sent.
    /// </summary>
    public void IniciarSesion()
    {
        if (ActualizacionCliente.DebeActualizar)
        {
            SetMensaje(Loc.T("login.update_required"));
            return;
        }

        if (usuarioInput == null || passwordInput == null)
        {
            Debug.LogError("[Login] Asigna usuario y contraseña (TMP_InputField) en el Inspector.");
            return;
        }
        if (string.IsNullOrWhiteSpace(usuarioInput.text) || string.IsNullOrWhiteSpace(passwordInput.text))
        {
            SetMensaje(Loc.T("login.empty"));
            return;
        }

        // Cancels a login still running on this component, so a repeated Enter or click cannot run
        // two logins in parallel; it also stops a pending elite-damage query.
        StopAllCoroutines();
        SetMensaje(Loc.T("login.connecting"));
        StartCoroutine(EnviarLogin());
    }

    IEnumerator EnviarLogin()
    {
        // Up to 3 attempts with a 0.7 s real-time pause before the 2nd and 3rd. Network errors,
        // empty bodies and recognised database errors are retried; non-JSON or unparsable replies
        // stop at once.
        const int maxIntentos   = 3;
        const float esperaSeg   = 0.7f;

        for (int intento = 0; intento < maxIntentos; intento++)
        {
            if (intento > 0)
            {
                SetMensaje("Reintentando login (base de datos ocupada)…");
                // Real-time wait, so the pause still ends when Time.timeScale is 0.
                yield return new WaitForSecondsRealtime(esperaSeg);
            }

            WWWForm form = new WWWForm();
            form.AddField("usuario", usuarioInput.text.Trim());
            form.AddField("password", passwordInput.text);
            // The client version is sent so the server can answer with the "actualizacion" code
            // handled below.
            form.AddField("version", Application.version);

            using (UnityWebRequest www = UnityWebRequest.Post(LoginUrl, form))
            {
                // Each attempt builds a fresh form and request, because a UnityWebRequest is
                // disposed by the using block and cannot be sent twice.
                PirateRealmsApi.Preparar(www);
                yield return www.SendWebRequest();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    // On the last attempt the loop falls through to the network error message and
                    // ends.
                    if (intento < maxIntentos - 1) continue; // reintento
                    Debug.LogWarning("[Login] Red: " + www.error);
                    SetMensaje(Loc.T("login.network"));
                    yield break;
                }

                string raw = www.downloadHandler.text;
                Debug.Log("[Login] Respuesta cruda (primeros 500 chars): " +
                    (raw.Length > 500 ? raw.Substring(0, 500) + "..." : raw));

                if (string.IsNullOrWhiteSpace(raw))
                {
                    if (intento < maxIntentos - 1) continue; // reintento
                    SetMensaje(Loc.T("login.empty_response"));
                    yield break;
                }

                // Catches HTML or plain-text error pages before the parser sees them.
                if (!TieneAspectoDeJson(raw))
                {
                    SetMensaje(Loc.T("login.not_json"));
                    yield break;
                }

                JSONNode data = null;
                string parseErr = null;
                try
                {
                    data = JSON.Parse(raw);
                }
                catch (System.Exception ex)
                {
                    Debug.LogException(ex);
                    parseErr = ex.Message;
                }

                if (parseErr != null)
                {
                    SetMensaje(Loc.T("login.bad_json"));
                    yield break;
                }

                // Error de DB de servidor → reintentar si quedan intentos
                string dbNode = data["status"] != null ? data["status"].Value : "";
                // Retries only when the status is not "success" and the raw body names a database
                // problem. On the last attempt the reply falls through to the generic error
                // handling below.
                if (data["status"] != null && dbNode != "success" &&
                    (raw.IndexOf("Operation not permitted", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                     raw.IndexOf("db_no_disponible", System.StringComparison.Ordinal) >= 0))
                {
                    if (intento < maxIntentos - 1)
                    {
                        SetMensaje(Loc.T("login.connecting"));
                        continue; // reintento
                    }
                }

                // Contraseña expirada/temporal
                if (data["status"] != null && data["status"].Value == "cambiar_password")
                {
                    string uRem = data["usuario"] != null ? data["usuario"].Value : usuarioInput.text.Trim();
                    SetMensaje("");
                    if (_recuperar != null)
                        _recuperar.AbrirCambio(uRem, "");
                    else
                        SetMensaje(MensajeSeguro.Limpiar(data["mensaje"] != null ? data["mensaje"].Value : "", MensajeSeguro.ErrorInesperado));
                    yield break;
                }

                // A missing status also counts as failure; the "actualizacion" code hands the
                // update links to ActualizacionCliente instead of showing an error.
                if (data["status"] == null || data["status"].Value != "success")
                {
                    string codigoNode = data["codigo"] != null ? data["codigo"].Value : "";
                    if (codigoNode == "actualizacion")
                    {
                        ActualizacionCliente.Forzar(
                            data["mensaje"] != null ? data["mensaje"].Value : "",
                            data["version_minima"] != null ? data["version_minima"].Value : "",
                            data["url_pagina"] != null ? data["url_pagina"].Value : "",
                            data["url_windows"] != null ? data["url_windows"].Value : "",
                            data["url_android"] != null ? data["url_android"].Value : "",
                            data["url_ios"] != null ? data["url_ios"].Value : "");
                        yield break;
                    }
                    string msgErr = data["mensaje"] != null ? data["mensaje"].Value : "";
                    // The server message passes through MensajeSeguro.Limpiar before being shown.
                    SetMensaje(Loc.Tf("login.notice", MensajeSeguro.Limpiar(msgErr, null)));
                    yield break;
                }

                // Runs the success handling inside this coroutine and then ends it, so no later
                // attempt starts.
                yield return CompletarLoginOk(data);
                yield break;
            }
        }
    }

    /// <summary>
    /// Copies the reply into SessionManager and GuardadoTemporal. Any exception while mapping
    /// fields aborts with a message and no scene change, as does a failure applying resources;
    /// "mapa" is loaded only at the very end.
    /// </summary>
    IEnumerator CompletarLoginOk(JSONNode data)
    {
        SessionManager sm = SessionManager.instance;
        if (sm == null)
        {
            SetMensaje(Loc.T("login.no_session"));
            yield break;
        }

        string fail = null;
        try
        {
            // Fields read without a null check here ("id", "elite") depend on SimpleJSON's
            // handling of missing keys; any exception raised lands in the catch below.
            sm.id       = data["id"].AsInt;
            sm.usuario  = data["usuario"] != null ? data["usuario"].Value : "";
            sm.correo   = data["correo"] != null ? data["correo"].Value : "";
            sm.elite    = data["elite"].AsInt;

            GuardadoTemporal.idUsuario = sm.id;
            GuardadoTemporal.usuario   = sm.usuario;
            GuardadoTemporal.elite     = sm.elite;
            // El servidor suele devolver el slot 0 («faro_1») por defecto; eso forzaba el arranque en el faro
            // y la región de guardado al abrir sesión. Usar el mapa guardado en este equipo si existe.
            GuardadoTemporal.mapa = MapaRutas.ElegirMapaEntrada(
                data["mapa"] != null ? data["mapa"].Value : "",
                GuardadoTemporal.LeerMapaLocal(sm.id));
            // Design fallback chain: server value if 1 or more, else the value stored locally for
            // this id, else the elite number if positive, else 1. Example: no "diseño", nothing
            // stored, elite 3 gives 3. The result is saved locally again.
            GuardadoTemporal.diseño    = data["diseño"] != null ? data["diseño"].AsInt : 0;
            if (GuardadoTemporal.diseño < 1)
                GuardadoTemporal.diseño = GuardadoTemporal.LeerDiseñoLocal(sm.id);
            // No degradar a 1 si hay elite válido (JSON a veces omite diseño; en cliente no es valor válido).
            if (GuardadoTemporal.diseño < 1)
                GuardadoTemporal.diseño = sm.elite > 0 ? sm.elite : 1;
            GuardadoTemporal.GuardarDiseñoLocal(sm.id, GuardadoTemporal.diseño);
            if (data["vida_actual"] != null)
            {
                sm.vidaActual = data["vida_actual"].AsInt;
                GuardadoTemporal.vidaActual = sm.vidaActual;
            }
            if (data["vida_max_elite"] != null)
            {
                sm.vidaMaxElite = data["vida_max_elite"].AsInt;
                GuardadoTemporal.vidaMaxElite = sm.vidaMaxElite;
            }
            if (data["vip"] != null)
                SessionManager.AplicarVipDesdeJson(data["vip"]);
            if (data["cubierta_caldero"] != null)
                SessionManager.AplicarCubiertaCalderoDesdeJson(data["cubierta_caldero"]);
            if (data["cubierta_huesos"] != null)
                SessionManager.AplicarCubiertaHuesosDesdeJson(data["cubierta_huesos"]);
            if (data["buff_hp_bono"] != null)
                SessionManager.AplicarBonoHpDesdeJson(data["buff_hp_bono"]);
            // Replaces the raw "vida_max_elite" stored above with sm.VidaMaxCombate, read after
            // the VIP, deck and bonus sections have been applied.
            GuardadoTemporal.vidaMaxElite = sm.VidaMaxCombate;

            if (data["exp_niveles"] != null)
                sm.AplicarExpNiveles(data["exp_niveles"]);
            else if (data["exp_por_nivel"] != null)
            {
                // Builds 50 cumulative thresholds i × step. Example: step 100 gives 0, 100, 200 …
                // 4900; a zero or negative value is raised to 1.
                int step = Mathf.Max(1, data["exp_por_nivel"].AsInt);
                var acum = new int[50];
                for (int i = 0; i < acum.Length; i++) acum[i] = i * step;
                sm.expNiveles = acum;
            }

            if (data["nivel_misiones"] != null)
                sm.nivelMisiones = Mathf.Max(1, data["nivel_misiones"].AsInt);
            // When missing, both levels reset to 1. When present, the mission level defaults to
            // it, and both GuardadoTemporal and the session value are then replaced by sm.Nivel.
            if (data["nivel_desbloqueado"] != null)
            {
                sm.nivelDesbloqueado = Mathf.Max(1, data["nivel_desbloqueado"].AsInt);
                if (data["nivel_misiones"] == null)
                    sm.nivelMisiones = sm.nivelDesbloqueado;
                GuardadoTemporal.nivelDesbloqueado = sm.Nivel;
                sm.nivelDesbloqueado = sm.Nivel;
            }
            else
            {
                sm.nivelDesbloqueado = 1;
                sm.nivelMisiones = 1;
                GuardadoTemporal.nivelDesbloqueado = 1;
            }

            JSONNode eliteStats = data["elite_stats"];
            if (eliteStats != null && eliteStats.IsObject)
            {
                if (eliteStats["bono_dano"] != null)
                    sm.bonoDano = (float)eliteStats["bono_dano"].AsDouble;
                if (eliteStats["danio_total"] != null)
                {
                    sm.danioTotal = eliteStats["danio_total"].AsInt;
                    GuardadoTemporal.danioTotal = sm.danioTotal;
                }
                if (eliteStats["velocidad_jugador"] != null)
                    sm.velocidadJugadorElite = Mathf.Clamp((float)eliteStats["velocidad_jugador"].AsDouble, 0.5f, 20f);
                if (eliteStats["rango_disparo"] != null)
                    sm.rangoDisparoElite = Mathf.Clamp((float)eliteStats["rango_disparo"].AsDouble, 1f, 20f);
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogException(ex);
            fail = ex.Message;
        }

        if (fail != null)
        {
            SetMensaje(Loc.T("login.missing_fields"));
            yield break;
        }

        // No usable damage came from the login reply, so the login waits for the elite query; it
        // falls back to 40 on any failure.
        if (sm.danioTotal <= 0)
            yield return StartCoroutine(ObtenerDanioDesdeElite(sm.elite));

        string failRec = null;
        try
        {
            // Resources and bullet types get their own try block so a failure here reports a
            // resources error instead of missing fields.
            SessionManager.AplicarRecursosClienteDesdeJson(data["recursos"]);
            TiposBalaCatalogo.AplicarDesdeLogin(data);
        }
        catch (System.Exception ex)
        {
            Debug.LogException(ex);
            failRec = ex.Message;
        }

        if (failRec != null)
        {
            SetMensaje(Loc.T("login.resources_error"));
            yield break;
        }

        SetMensaje(Loc.Tf("login.welcome", sm.usuario));

        // Credentials are stored or cleared only after a fully successful login.
        GuardarCuentaSiCorresponde();

        EliteModels.Asegurar().PrecargarDesdeServidor();
        if (GuardadoTemporal.diseño > 0)
            EliteModels.Asegurar().PrecargarImport(GuardadoTemporal.diseño);
        // The loading overlay is shown before the synchronous scene load, so it is visible while
        // "mapa" loads.
        CargaMundoUI.Mostrar();
        CargaMundoUI.Progreso(4f, Loc.T("login.entering"));

        SceneManager.LoadScene("mapa");
    }

    /// <summary>
    /// Builds a toggle only when none is assigned and the password field has a parent, placing it
    /// 52 units below the password field, or at (0, -96) if the field has no RectTransform.
    /// </summary>
    void AsegurarToggleRecordar()
    {
        if (recordarCuentaToggle != null || passwordInput == null)
            return;

        Transform parent = passwordInput.transform.parent;
        if (parent == null) return;

        var go = new GameObject("RecordarCuenta", typeof(RectTransform), typeof(Toggle));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(440f, 32f);
        var pwRt = passwordInput.GetComponent<RectTransform>();
        rt.anchoredPosition = pwRt != null ? pwRt.anchoredPosition + new Vector2(0f, -52f) : new Vector2(0f, -96f);

        var bgGo = new GameObject("Background", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        bgGo.transform.SetParent(go.transform, false);
        var bgRt = bgGo.GetComponent<RectTransform>();
        bgRt.anchorMin = new Vector2(0f, 0.5f);
        bgRt.anchorMax = new Vector2(0f, 0.5f);
        bgRt.pivot = new Vector2(0f, 0.5f);
        bgRt.anchoredPosition = new Vector2(8f, 0f);
        bgRt.sizeDelta = new Vector2(26f, 26f);
        var bgImg = bgGo.GetComponent<Image>();
        bgImg.color = Color.white;

        var chkGo = new GameObject("Checkmark", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        chkGo.transform.SetParent(bgGo.transform, false);
        var chkRt = chkGo.GetComponent<RectTransform>();
        chkRt.anchorMin = Vector2.zero;
        chkRt.anchorMax = Vector2.one;
        chkRt.offsetMin = new Vector2(4f, 4f);
        chkRt.offsetMax = new Vector2(-4f, -4f);
        var chkImg = chkGo.GetComponent<Image>();
        chkImg.color = new Color(0.18f, 0.55f, 0.22f, 1f);

        var lblGo = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        lblGo.transform.SetParent(go.transform, false);
        var lblRt = lblGo.GetComponent<RectTransform>();
        lblRt.anchorMin = Vector2.zero;
        lblRt.anchorMax = Vector2.one;
        lblRt.offsetMin = new Vector2(42f, 0f);
        lblRt.offsetMax = new Vector2(-8f, 0f);
        var lbl = lblGo.GetComponent<TextMeshProUGUI>();
        lbl.text = Loc.T("login.remember");
        lbl.fontSize = 18f;
        lbl.color = new Color(0.92f, 0.9f, 0.82f, 1f);
        lbl.alignment = TextAlignmentOptions.Left;
        lbl.raycastTarget = false;
        if (TMPro.TMP_Settings.defaultFontAsset != null)
            lbl.font = TMPro.TMP_Settings.defaultFontAsset;

        recordarCuentaToggle = go.GetComponent<Toggle>();
        recordarCuentaToggle.targetGraphic = bgImg;
        recordarCuentaToggle.graphic = chkImg;
        // Starts from the stored preference, on by default.
        recordarCuentaToggle.isOn = PlayerPrefs.GetInt(PrefOn, 1) == 1;
        recordarCuentaToggle.onValueChanged.AddListener(OnToggleRecordar);
    }

    void OnToggleRecordar(bool on)
    {
        PlayerPrefs.SetInt(PrefOn, on ? 1 : 0);
        // Switching off removes the stored username and password at once, not only at the next
        // login.
        if (!on)
        {
            PlayerPrefs.DeleteKey(PrefUser);
            PlayerPrefs.DeleteKey(PrefPass);
        }
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Restores the fields only when remembering is on; an empty or undecodable stored value leaves
    /// the field untouched.
    /// </summary>
    void CargarCuentaGuardada()
    {
        if (usuarioInput == null || passwordInput == null)
            return;
        if (PlayerPrefs.GetInt(PrefOn, 1) != 1)
            return;

        string u = PlayerPrefs.GetString(PrefUser, "");
        string p = Descifrar(PlayerPrefs.GetString(PrefPass, ""));
        if (!string.IsNullOrEmpty(u)) usuarioInput.text = u;
        if (!string.IsNullOrEmpty(p)) passwordInput.text = p;
        if (recordarCuentaToggle != null) recordarCuentaToggle.isOn = true;
    }

    void GuardarCuentaSiCorresponde()
    {
        // A toggle switched off clears the stored account; a missing toggle is treated as on.
        if (recordarCuentaToggle != null && !recordarCuentaToggle.isOn)
        {
            PlayerPrefs.DeleteKey(PrefUser);
            PlayerPrefs.DeleteKey(PrefPass);
            PlayerPrefs.SetInt(PrefOn, 0);
            PlayerPrefs.Save();
            return;
        }
        if (usuarioInput == null || passwordInput == null) return;

        PlayerPrefs.SetInt(PrefOn, 1);
        PlayerPrefs.SetString(PrefUser, usuarioInput.text.Trim());
        PlayerPrefs.SetString(PrefPass, Cifrar(passwordInput.text));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// XORs each character with the salt character at i modulo the salt length, then UTF-8 encodes
    /// and Base64-encodes the result; Descifrar applies the same steps in reverse.
    /// </summary>
    static string Cifrar(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        char[] o = s.ToCharArray();
        for (int i = 0; i < o.Length; i++)
            o[i] = (char)(o[i] ^ PrefSalt[i % PrefSalt.Length]);
        return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(o));
    }

    /// <summary>
    /// Returns "" for an empty input or for text that is not valid Base64, so broken prefs never
    /// throw during Start.
    /// </summary>
    static string Descifrar(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        try
        {
            byte[] raw = System.Convert.FromBase64String(s);
            char[] o = Encoding.UTF8.GetString(raw).ToCharArray();
            for (int i = 0; i < o.Length; i++)
                o[i] = (char)(o[i] ^ PrefSalt[i % PrefSalt.Length]);
            return new string(o);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Skips leading whitespace and checks for '{' or '['. Example: "  {..." is true,
    /// "&lt;html&gt;" and an all-whitespace string are false.
    /// </summary>
    static bool TieneAspectoDeJson(string s)
    {
        int i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        return i < s.Length && (s[i] == '{' || s[i] == '[');
    }

    /// <summary>
    /// Queries damage, bonus and health for the given elite number. Network failure, a non-success
    /// status and parse errors all set damage to 40; health is applied only when positive.
    /// </summary>
    IEnumerator ObtenerDanioDesdeElite(int elite)
    {
        string url = PirateRealmsApi.Url("consultar_elite.php?elite=" + elite);
        using (UnityWebRequest uwr = UnityWebRequest.Get(url))
        {
            yield return uwr.SendWebRequest();
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[Login] consultar_elite: " + uwr.error);
                if (SessionManager.instance != null) SessionManager.instance.danioTotal = 40;
                GuardadoTemporal.danioTotal = 40;
                yield break;
            }
            try
            {
                JSONNode d = JSON.Parse(uwr.downloadHandler.text);
                if (d["status"] != null && d["status"].Value == "success")
                {
                    int dmg = d["danio_total"].AsInt;
                    SessionManager.instance.danioTotal = dmg;
                    GuardadoTemporal.danioTotal = dmg;
                    if (d["bono_dano"] != null && SessionManager.instance != null)
                        SessionManager.instance.bonoDano = (float)d["bono_dano"].AsDouble;
                    if (d["vida"] != null && SessionManager.instance != null)
                    {
                        int vi = d["vida"].AsInt;
                        if (vi > 0)
                        {
                            SessionManager.instance.vidaMaxElite = vi;
                            GuardadoTemporal.vidaMaxElite = vi;
                        }
                    }
                }
                else
                {
                    SessionManager.instance.danioTotal = 40;
                    GuardadoTemporal.danioTotal = 40;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Login] consultar_elite JSON: " + e.Message);
                if (SessionManager.instance != null) SessionManager.instance.danioTotal = 40;
                GuardadoTemporal.danioTotal = 40;
            }
        }
    }
}
