// The login and registro scenes' content (what the Unity scenes hold), built by code.
// login: the session holder and the login object (NuevoPanelLogin builds the canvas, fields and buttons; LoginManager runs the flow).
// registro: a canvas with the sign-up form (UsuarioInput, CorreoInput, PasswordInput, RegisterButton → RegisterManager.Registrar, Mensaje).
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class EscenaLogin
{
    /// <summary>
    /// The camera comes first. Objeto activates each object before the next one is made, so
    /// SessionManager's Awake runs before the Login object exists.
    /// </summary>
    public static void Login()
    {
        Camara();
        Objeto("SessionManager", typeof(SessionManager));
        Objeto("Login", typeof(NuevoPanelLogin));
    }

    public static void Registro()
    {
        Camara();
        Objeto("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        // The canvas stays inactive while it is filled. RegisterManager then wakes at the final
        // SetActive(true), with all its input and message fields already assigned.
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvas.SetActive(false);
        // Layer 5 is Unity's built-in UI layer. Rect gives every child the same layer.
        canvas.layer = 5;
        canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        Texto(canvas.transform, "Titulo", "Pirate Of Warriors", 40f, new Vector2(0f, 220f));
        Texto(canvas.transform, "Subtitulo", "Crear cuenta", 24f, new Vector2(0f, 170f));
        var reg = canvas.AddComponent<RegisterManager>();
        reg.usuarioInput = CampoTexto(canvas.transform, "UsuarioInput", "Usuario", new Vector2(0f, 100f), TMP_InputField.ContentType.Standard);
        reg.correoInput = CampoTexto(canvas.transform, "CorreoInput", "Correo", new Vector2(0f, 30f), TMP_InputField.ContentType.EmailAddress);
        reg.passwordInput = CampoTexto(canvas.transform, "PasswordInput", "Contraseña", new Vector2(0f, -40f), TMP_InputField.ContentType.Password);
        // The button is 440 by 56, the same size as the input fields. Its centre sits 120 units
        // below the canvas centre, under the password field at -40.
        var boton = Rect(canvas.transform, "RegisterButton", new Vector2(0f, -120f), new Vector2(440f, 56f), typeof(Image), typeof(Button));
        boton.GetComponent<Button>().targetGraphic = boton.GetComponent<Image>();
        // The click calls Registrar on the RegisterManager created above. That method reads the
        // three fields wired on the lines before.
        boton.GetComponent<Button>().onClick.AddListener(reg.Registrar);
        Texto(boton.transform, "Text (TMP)", "Registrarse", 24f, Vector2.zero);
        // The message line starts empty and sits 80 units below the button, so RegisterManager has
        // a place to write its result.
        reg.mensajeTexto = Texto(canvas.transform, "Mensaje", "", 22f, new Vector2(0f, -200f));
        canvas.SetActive(true);
    }

    static void Camara()
    {
        var cam = Objeto("Main Camera", typeof(Camera));
        cam.tag = "MainCamera";
        // Both scenes use an orthographic main camera, tagged so Camera.main finds it.
        cam.GetComponent<Camera>().orthographic = true;
    }

    /// <summary>A scene object: built inactive, its components added, then activated (Awake/OnEnable by execution order).</summary>
    static GameObject Objeto(string nombre, params System.Type[] componentes)
    {
        var g = new GameObject(nombre);
        g.SetActive(false);
        foreach (var t in componentes) g.AddComponent(t);
        g.SetActive(true);
        return g;
    }

    /// <summary>
    /// The anchors sit at the parent's centre, so pos is an offset from that centre and tam is the
    /// absolute size. Passing false to SetParent keeps these local values instead of converting
    /// world coordinates.
    /// </summary>
    static GameObject Rect(Transform padre, string nombre, Vector2 pos, Vector2 tam, params System.Type[] componentes)
    {
        var g = new GameObject(nombre, typeof(RectTransform));
        g.layer = 5;
        g.transform.SetParent(padre, false);
        foreach (var t in componentes) g.AddComponent(t);
        var rt = g.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = tam;
        rt.anchoredPosition = pos;
        return g;
    }

    static TextMeshProUGUI Texto(Transform padre, string nombre, string texto, float tam, Vector2 pos)
    {
        // Every label gets a 440 by 50 box. Turning raycastTarget off lets clicks on the button's
        // label reach the button's Image.
        var t = Rect(padre, nombre, pos, new Vector2(440f, 50f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        t.text = texto;
        t.fontSize = tam;
        t.alignment = TextAlignmentOptions.Center;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>A TMP input field as the editor's UI > Input Field - TextMeshPro makes it: Text Area with Placeholder and Text.</summary>
    static TMP_InputField CampoTexto(Transform padre, string nombre, string marcador, Vector2 pos, TMP_InputField.ContentType tipo)
    {
        // The text area is 420 by 44 inside a 440 by 56 field. That leaves a 10-unit margin left
        // and right and 6 above and below. RectMask2D clips the typed text to this area.
        var g = Rect(padre, nombre, pos, new Vector2(440f, 56f), typeof(Image), typeof(TMP_InputField));
        var area = Rect(g.transform, "Text Area", Vector2.zero, new Vector2(420f, 44f), typeof(RectMask2D));
        var ph = Texto(area.transform, "Placeholder", marcador, 22f, Vector2.zero);
        ph.fontStyle = FontStyles.Italic;
        var campo = g.GetComponent<TMP_InputField>();
        campo.textViewport = area.GetComponent<RectTransform>();
        // The Text is created after the Placeholder, so it is a later sibling and draws on top of
        // it.
        campo.textComponent = Texto(area.transform, "Text", "", 22f, Vector2.zero);
        campo.placeholder = ph;
        campo.contentType = tipo;
        if (tipo == TMP_InputField.ContentType.Password) campo.inputType = TMP_InputField.InputType.Password;
        campo.targetGraphic = g.GetComponent<Image>();
        return campo;
    }
}
