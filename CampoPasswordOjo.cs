/*
 * Adds a show/hide button inside a TextMeshPro password field. Aplicar forces the field hidden,
 * builds the button and its label as children of the field, narrows the text viewport by the
 * button's width, and keeps the label tied to the current language through Loc.OnChanged. Each
 * click flips the field through Poner and relabels the button.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Botón "ojo" a la derecha de un campo de contraseña para ver u ocultar lo escrito.</summary>
public static class CampoPasswordOjo
{
    const string NombreBoton = "BtnOjo";
    const float Ancho = 84f;

    public static void Aplicar(TMP_InputField campo)
    {
        // Repeat calls on the same field do nothing, because the button is found by its child
        // name.
        if (campo == null || campo.transform.Find(NombreBoton) != null) return;

        // El campo empieza oculto, aunque quien lo creó no lo marcara como contraseña.
        Poner(campo, true);

        GameObject go = new GameObject(NombreBoton, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        go.layer = 5;
        go.transform.SetParent(campo.transform, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(1f, 0f);
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(1f, 0.5f);
        // Right-anchored and stretched vertically: 84 wide, 8 shorter than the field, inset 4 from
        // the right edge.
        rt.sizeDelta = new Vector2(Ancho, -8f);
        rt.anchoredPosition = new Vector2(-4f, 0f);
        go.GetComponent<Image>().color = new Color(0.85f, 0.86f, 0.9f, 1f);

        GameObject txtGo = new GameObject("Texto", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        txtGo.layer = 5;
        txtGo.transform.SetParent(go.transform, false);
        RectTransform trt = txtGo.GetComponent<RectTransform>();
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.offsetMin = Vector2.zero;
        trt.offsetMax = Vector2.zero;
        TextMeshProUGUI txt = txtGo.GetComponent<TextMeshProUGUI>();
        txt.fontSize = 18f;
        txt.color = new Color(0.15f, 0.15f, 0.18f, 1f);
        txt.alignment = TextAlignmentOptions.Center;
        txt.raycastTarget = false;

        // El texto escrito no pasa por debajo del botón.
        if (campo.textViewport != null)
            campo.textViewport.offsetMax -= new Vector2(Ancho, 0f);

        // El rótulo sigue al idioma (las banderas del login) mientras el botón exista.
        System.Action rotular = null;
        // Once the label has been destroyed, the handler removes itself from the static event, so
        // later language changes stop reaching it.
        rotular = () =>
        {
            if (txt == null) { Loc.OnChanged -= rotular; return; }
            // The label names the action: while the text is hidden it offers "login.show".
            txt.text = Loc.T(campo.contentType == TMP_InputField.ContentType.Password ? "login.show" : "login.hide");
        };
        Loc.OnChanged += rotular;
        rotular();

        go.GetComponent<Button>().onClick.AddListener(() =>
        {
            Poner(campo, campo.contentType != TMP_InputField.ContentType.Password);
            rotular();
        });
    }

    static void Poner(TMP_InputField campo, bool oculto)
    {
        campo.contentType = oculto ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Standard;
        campo.inputType = oculto ? TMP_InputField.InputType.Password : TMP_InputField.InputType.Standard;
        // Redraws the text at once, masked or plain, after the type change.
        campo.ForceLabelUpdate();
    }
}
