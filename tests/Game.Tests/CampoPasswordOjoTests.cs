using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class CampoPasswordOjoTests : Entorno
{
    [Fact]
    public void OjoMuestraYOcultaLaContrasena()
    {
        // LoginManager lo aplica también a campos que pueden no existir.
        CampoPasswordOjo.Aplicar(null);

        var go = new GameObject("PasswordInput", typeof(RectTransform), typeof(TMP_InputField));
        var texto = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        texto.transform.SetParent(go.transform, false);
        var campo = go.GetComponent<TMP_InputField>();
        campo.textComponent = texto.GetComponent<TextMeshProUGUI>();
        campo.text = "secreto";

        // Un campo sin marcar como contraseña (RecuperarPasswordUI) queda oculto; aplicar dos veces no duplica el ojo.
        CampoPasswordOjo.Aplicar(campo);
        CampoPasswordOjo.Aplicar(campo);
        Assert.Equal("*******", campo.textComponent.text);
        Assert.Single(go.GetComponentsInChildren<Button>(true));

        var ojo = go.transform.Find("BtnOjo").GetComponent<Button>();
        ojo.OnPointerClick(new PointerEventData(null));
        Assert.Equal("secreto", campo.textComponent.text);
        ojo.OnPointerClick(new PointerEventData(null));
        Assert.Equal("*******", campo.textComponent.text);
        Object.DestroyImmediate(go);
    }
}
