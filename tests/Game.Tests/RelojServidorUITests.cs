using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;

public class RelojServidorUITests : Entorno
{
    public override void Dispose()
    {
        PirateRealmsApi.SetBaseUrl("");
        base.Dispose();
    }

    [Fact]
    public void MuestraLaHoraDeBogotaQueDaElServidor()
    {
        // 1700000000 = 14/11/2023 22:13:20 UTC = 17:13:20 en Bogotá (UTC−5).
        using var srv = new ServidorHttpPrueba(ruta =>
            ruta.EndsWith("/obtener_hora_servidor.php") ? Encoding.UTF8.GetBytes("{\"epoch\":1700000000}") : null);
        PirateRealmsApi.SetBaseUrl(srv.Base);
        var texto = new GameObject("HoraServidorColombia", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        texto.text = "Mercado del puerto";

        RelojServidorUI.Registrar(texto);
        Assert.Equal("Mercado del puerto", texto.text);
        for (int i = 0; i < 1000 && texto.text == "Mercado del puerto"; i++) { Motor.Cuadro(); Thread.Sleep(5); }

        Assert.StartsWith(Loc.Tf("reloj.servidor", "17:13:2"), texto.text);
        Object.DestroyImmediate(texto.gameObject);
    }
}
