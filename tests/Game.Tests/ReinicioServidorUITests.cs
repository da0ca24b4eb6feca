/*
 * Shows the server-restart strip twice and checks that only one strip exists and that its text
 * follows the latest call.
 */
using TMPro;
using UnityEngine;
using Xunit;

public class ReinicioServidorUITests : Entorno
{
    public override void Dispose()
    {
        Object.DestroyImmediate(GameObject.Find("ReinicioServidorCanvas"));
        base.Dispose();
    }

    [Fact]
    public void UnaSolaFranjaConCuentaAtrasYSinRelojAlLlegarACero()
    {
        ReinicioServidorUI.Mostrar("El servidor se reiniciará en 2 minutos.", 65);
        Motor.Cuadro();
        var textos = Object.FindObjectsByType<ReinicioServidorUI>(FindObjectsSortMode.None);
        Assert.Single(textos);
        TextMeshProUGUI t = textos[0].GetComponentInChildren<TextMeshProUGUI>();
        // 65 seconds are rendered as 1:05, in bold, on a line under the message.
        Assert.Equal("El servidor se reiniciará en 2 minutos.\n<b>1:05</b>", t.text);

        ReinicioServidorUI.Mostrar("El servidor se está reiniciando. Serás desconectado.", 0);
        Motor.Cuadro();
        Assert.Single(Object.FindObjectsByType<ReinicioServidorUI>(FindObjectsSortMode.None));
        // The same text component is updated in place, and a countdown of 0 drops the time line.
        Assert.Equal("El servidor se está reiniciando. Serás desconectado.", t.text);
    }
}
