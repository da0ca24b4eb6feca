using System.IO;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;

public class TiendaCantidadPopupTests : Entorno
{
    GameObject _panel;

    public override void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(_panel);
        UnityEngine.Object.DestroyImmediate(GameObject.Find("PirateRealmsBackend"));
        PirateRealmsApi.SetBaseUrl("");
        base.Dispose();
    }

    static string Texto(string nombre) => GameObject.Find(nombre).GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void ElBotonComprarPideLasUnidadesElegidas()
    {
        using var srv = new ServidorHttpPrueba(ruta => Encoding.UTF8.GetBytes(
            ruta.EndsWith("comprar_recurso.php") ? "{\"ok\":false,\"mensaje\":\"Sin oro\"}" : ruta.EndsWith("tienda_recursos.php") ? "[]" : "{}"));
        PirateRealmsApi.SetBaseUrl(srv.Base);
        GuardadoTemporal.idUsuario = 7;
        _panel = new GameObject("ComercioPanel", typeof(RectTransform));
        var consola = new Consola(TextReader.Null);

        TiendaCantidadPopup.Mostrar(new ItemTienda { id = 4, nombre = "Cohetes", precio = 50, moneda = "oro" }, _panel.transform);
        Assert.Equal("Total: 50 Oro", Texto("Total"));
        consola.Ejecutar("clic BtnMenos");                  // nunca baja de 1
        consola.Ejecutar("clic BtnMas");
        consola.Ejecutar("clic BtnMas");
        Assert.Equal("Total: 150 Oro", Texto("Total"));
        consola.Ejecutar("escribir CantidadInput 2");     // tras los +, el campo ya dice 3
        Assert.Equal("Total: " + BazarUI.OroTxt(1600) + " Oro", Texto("Total"));
        consola.Ejecutar("clic BtnMenos");

        consola.Ejecutar("clic BtnComprarCantidad");
        for (int i = 0; i < 500 && ServidorHttpPrueba.Pedido(srv, "comprar_recurso") == null; i++) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.Contains("idItem=4", ServidorHttpPrueba.Pedido(srv, "comprar_recurso"));
        Assert.Contains("unidades=31", ServidorHttpPrueba.Pedido(srv, "comprar_recurso"));
        Motor.Cuadro();
        Assert.Null(_panel.transform.Find("TiendaCantidadPopup"));
    }
}
