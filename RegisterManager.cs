/*
 * Drives the account sign-up form. It enlarges the input fonts, wraps the message label in a
 * coloured box under the form's button row, checks the fields locally and posts them to the
 * server. Awake sets the API base URL before any request can be sent. Registrar turns away a
 * client that must update, a send already in flight and invalid input, then starts EnviarRegistro.
 * When the reply arrives, EnviarRegistro clears the in-flight flag and shows success or an error,
 * or forces a client update.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;

public class RegisterManager : MonoBehaviour
{
    public TMP_InputField usuarioInput;
    public TMP_InputField correoInput;
    public TMP_InputField passwordInput;
    public TextMeshProUGUI mensajeTexto;

    [Tooltip("Editor: XAMPP. En el .exe y la APK, 127.0.0.1 se cambia a https://servidor-juego.example/play")]
    [SerializeField] string apiBaseUrl = "http://127.0.0.1/PirateRealms";

    /// <summary>
    /// Checked after Trim, so "ab " is rejected.
    /// </summary>
    const int MinCaracteresUsuario = 3;
    /// <summary>Tamaño de letra en los campos (más grande que el por defecto del prefab ~18).</summary>
    const float TamLetraCampo = 24f;
    const float TamLetraPlaceholder = 22f;
    const float TamLetraMensaje = 22f;
    const float AltoMensaje = 64f;

    /// <summary>
    /// Box backgrounds for the Info, Ok and Error messages, chosen in Mostrar.
    /// </summary>
    static readonly Color ColorFondoInfo = new Color(0.10f, 0.10f, 0.12f, 0.92f);
    static readonly Color ColorFondoOk = new Color(0.07f, 0.38f, 0.16f, 0.95f);
    static readonly Color ColorFondoError = new Color(0.55f, 0.09f, 0.09f, 0.95f);

    /// <summary>
    /// Set when a send starts and cleared when any reply or network error returns; Registrar
    /// ignores clicks while it is true.
    /// </summary>
    bool _enviando;
    /// <summary>
    /// Created by PrepararCajaMensaje; if that returned early it stays null, and Mostrar then only
    /// sets the text.
    /// </summary>
    Image _fondoMensaje;
    enum TipoMensaje { Info, Ok, Error }

    [System.Serializable]
    public class RespuestaServidor
    {
        /// <summary>
        /// JsonUtility fills these fields by matching the JSON keys by name.
        /// </summary>
        public string status;
        public string mensaje;
    }

    void Awake()
    {
        // Runs in Awake so the base URL is in place before Registrar can build a request URL.
        PirateRealmsApi.SetBaseUrl(PirateRealmsApi.UrlParaCliente(apiBaseUrl));
    }

    void Start()
    {
        CampoPasswordOjo.Aplicar(passwordInput);
        // A limit of 20 is set only when the field has none (0 or less).
        if (usuarioInput != null && usuarioInput.characterLimit <= 0)
            usuarioInput.characterLimit = 20;

        AgrandarLetraCampo(usuarioInput);
        AgrandarLetraCampo(correoInput);
        AgrandarLetraCampo(passwordInput);
        PrepararCajaMensaje();
    }

    static void AgrandarLetraCampo(TMP_InputField campo)
    {
        if (campo == null)
            return;
        if (campo.textComponent != null)
        {
            campo.textComponent.enableAutoSizing = false;
            campo.textComponent.fontSize = TamLetraCampo;
            campo.textComponent.alignment = TextAlignmentOptions.MidlineLeft;
            campo.textComponent.color = new Color(0.10f, 0.10f, 0.12f, 1f);
        }
        // The placeholder is restyled only when it is a TextMeshPro text.
        if (campo.placeholder is TextMeshProUGUI ph)
        {
            ph.enableAutoSizing = false;
            ph.fontSize = TamLetraPlaceholder;
            ph.alignment = TextAlignmentOptions.MidlineLeft;
        }
        campo.pointSize = TamLetraCampo;
        campo.ForceLabelUpdate();
    }

    void PrepararCajaMensaje()
    {
        if (mensajeTexto == null || passwordInput == null)
            return;

        Transform padre = passwordInput.transform.parent;
        // The box is placed under a Login or Register button among the password field's siblings,
        // or under the password field itself.
        RectTransform refFila = (padre.Find("LoginButton") ?? padre.Find("RegisterButton")) as RectTransform;
        if (refFila == null)
            refFila = passwordInput.GetComponent<RectTransform>();

        var caja = new GameObject("CajaMensaje", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        caja.layer = mensajeTexto.gameObject.layer;
        caja.transform.SetParent(padre, false);
        var rt = caja.GetComponent<RectTransform>();
        rt.anchorMin = refFila.anchorMin;
        rt.anchorMax = refFila.anchorMax;
        rt.pivot = new Vector2(0.5f, 1f);
        // Falls back to 480 px when the reference has not been laid out yet (width of 1 or less).
        float ancho = refFila.rect.width > 1f ? refFila.rect.width : 480f;
        rt.sizeDelta = new Vector2(ancho, AltoMensaje);
        // Bottom edge of the reference: y minus height times pivot.y, so y −100, height 60 and
        // pivot 0.5 give −130, and the box, pivoted at its top, starts at −140.
        float topDeFila = refFila.anchoredPosition.y - refFila.rect.height * refFila.pivot.y;
        rt.anchoredPosition = new Vector2(refFila.anchoredPosition.x, topDeFila - 10f);
        caja.transform.SetAsLastSibling();

        _fondoMensaje = caja.GetComponent<Image>();
        _fondoMensaje.color = ColorFondoInfo;
        _fondoMensaje.raycastTarget = false;

        // The text fills the box, inset 12 px at the sides and 6 px at top and bottom.
        mensajeTexto.transform.SetParent(caja.transform, false);
        var trt = mensajeTexto.rectTransform;
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.pivot = new Vector2(0.5f, 0.5f);
        trt.offsetMin = new Vector2(12f, 6f);
        trt.offsetMax = new Vector2(-12f, -6f);

        // Auto-sizing between 16 and 22 lets long messages shrink to fit.
        mensajeTexto.enableAutoSizing = true;
        mensajeTexto.fontSizeMin = 16f;
        mensajeTexto.fontSizeMax = TamLetraMensaje;
        mensajeTexto.fontSize = TamLetraMensaje;
        mensajeTexto.fontStyle = FontStyles.Bold;
        mensajeTexto.alignment = TextAlignmentOptions.Center;
        mensajeTexto.textWrappingMode = TextWrappingModes.Normal;
        mensajeTexto.color = Color.white;
        mensajeTexto.raycastTarget = false;

        // The box stays hidden until there is text to show.
        caja.SetActive(!string.IsNullOrEmpty(mensajeTexto.text));
    }

    // ── Validación local antes de llamar al servidor ──

    public void Registrar()
    {
        if (ActualizacionCliente.DebeActualizar)
        {
            Mostrar(Loc.EsEspanol ? "Debes actualizar el juego para entrar." : "You must update the game to play.", TipoMensaje.Error);
            return;
        }
        if (_enviando)
            return;

        string usuario = usuarioInput != null ? usuarioInput.text.Trim() : "";
        string correo = correoInput != null ? correoInput.text.Trim() : "";
        string pass = passwordInput != null ? passwordInput.text : "";
        bool es = Loc.EsEspanol;

        if (usuario.Length < MinCaracteresUsuario)
        {
            Mostrar(es ? "El usuario debe tener mínimo 3 caracteres." : "The user must have at least 3 characters.", TipoMensaje.Error);
            return;
        }
        if (correo == "" || correo.IndexOf('@') < 1 || correo.LastIndexOf('.') < correo.IndexOf('@'))
        {
            Mostrar(es ? "Escribe un correo válido." : "Enter a valid email.", TipoMensaje.Error);
            return;
        }
        // The password is not trimmed; only an empty one is rejected.
        if (string.IsNullOrEmpty(pass))
        {
            Mostrar(es ? "Escribe una contraseña." : "Enter a password.", TipoMensaje.Error);
            return;
        }

        StartCoroutine(EnviarRegistro(usuario, correo, pass));
    }

    void Mostrar(string texto, TipoMensaje tipo = TipoMensaje.Error)
    {
        if (mensajeTexto != null)
            mensajeTexto.text = texto;
        if (_fondoMensaje != null)
        {
            // Ok is green, Info is grey and anything else is red; empty text hides the box.
            _fondoMensaje.color = tipo == TipoMensaje.Ok ? ColorFondoOk : (tipo == TipoMensaje.Info ? ColorFondoInfo : ColorFondoError);
            _fondoMensaje.gameObject.SetActive(!string.IsNullOrEmpty(texto));
        }
    }

    IEnumerator EnviarRegistro(string usuario, string correo, string pass)
    {
        _enviando = true;
        Mostrar(Loc.EsEspanol ? "Creando cuenta…" : "Creating account…", TipoMensaje.Info);

        // WWWForm, no JSON: con Litespeed/Apache antiguos el cuerpo JSON puede llegar como $_POST vacío.
        WWWForm form = new WWWForm();
        form.AddField("usuario", usuario);
        form.AddField("correo", correo);
        form.AddField("password", pass);
        form.AddField("idioma", Loc.EsEspanol ? "es" : "en");
        form.AddField("version", Application.version);
        // form.data is url-encoded; the raw upload handler sends no content type, so the header is
        // set by hand.
        byte[] cuerpo = form.data;
        UnityWebRequest www = new UnityWebRequest(PirateRealmsApi.Url("register.php"), "POST");
        www.uploadHandler = new UploadHandlerRaw(cuerpo);
        www.downloadHandler = new DownloadHandlerBuffer();
        www.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");

        yield return www.SendWebRequest();
        // Cleared before the reply is handled, so the user can retry after any outcome.
        _enviando = false;

        if (www.result == UnityWebRequest.Result.Success)
        {
            string texto = www.downloadHandler.text;
            Debug.Log("Respuesta: " + texto);

            RespuestaServidor resp = null;
            // An unparseable body leaves resp null and shows the server-unavailable message.
            try { resp = JsonUtility.FromJson<RespuestaServidor>(texto); } catch { }

            if (resp == null)
                Mostrar(MensajeSeguro.ServidorNoDisponible, TipoMensaje.Error);
            else if (resp.status == "ok")
                Mostrar(MensajeSeguro.Limpiar(resp.mensaje, Loc.EsEspanol ? "Cuenta creada." : "Account created."), TipoMensaje.Ok);
            else if (resp.status == "error" && texto != null && texto.IndexOf("actualizacion") >= 0)
            {
                // Taken only when status is "error" and the raw body contains "actualizacion"; a
                // field that reads as null becomes an empty string, and the message falls back to
                // resp.mensaje.
                var data = SimpleJSON.JSON.Parse(texto);
                ActualizacionCliente.Forzar(
                    data["mensaje"] != null ? data["mensaje"].Value : resp.mensaje,
                    data["version_minima"] != null ? data["version_minima"].Value : "",
                    data["url_pagina"] != null ? data["url_pagina"].Value : "",
                    data["url_windows"] != null ? data["url_windows"].Value : "",
                    data["url_android"] != null ? data["url_android"].Value : "",
                    data["url_ios"] != null ? data["url_ios"].Value : "");
            }
            else
                Mostrar(MensajeSeguro.Limpiar(resp.mensaje, null), TipoMensaje.Error);
        }
        else
        {
            Debug.LogWarning("[Registro] Red: " + www.error);
            // The error detail goes only to the log; the user sees the generic unavailable
            // message.
            Mostrar(MensajeSeguro.ServidorNoDisponible, TipoMensaje.Error);
        }
    }
}
