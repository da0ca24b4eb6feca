using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>Economy as a player runs it in the mapa scene, against the web-service stand-in.</summary>
public class EconomiaTests : PartidaConBackend
{
    static string Texto(string objeto) => GameObject.Find(objeto)?.GetComponent<TMP_Text>().text ?? "";

    [Fact]
    public void ComprarEnLaTiendaCobraYEntregaLasUnidadesElegidas()
    {
        Entrar();
        consola.Ejecutar("clic Tienda");
        Esperar(() => Todos<TextMeshProUGUI>().Any(t => t.name == "Nombre" && t.text == "Llave"));
        // El mercado muestra la hora del servicio, la de Bogotá (UTC−5).
        string Bogota(int atras) => DateTimeOffset.UtcNow.AddSeconds(-atras).ToOffset(TimeSpan.FromHours(-5)).ToString("HH:mm");
        Esperar(() => Texto("HoraServidorColombia").Contains(Bogota(0)) || Texto("HoraServidorColombia").Contains(Bogota(60)));
        // La fila de la llave (10 perlas): su botón Comprar abre el pedido de unidades (nunca menos de 1).
        var fila = Todos<TextMeshProUGUI>().First(t => t.name == "Nombre" && t.text == "Llave").transform.parent;
        fila.Find("Boton").GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        int llaves = Recurso("llaves"), perlas = Recurso("perlas");   // el barco pudo aparecer sobre algún botín
        consola.Ejecutar("clic BtnMenos");
        consola.Ejecutar("clic BtnMas");
        Assert.Equal("2", GameObject.Find("CantidadInput").GetComponent<TMP_InputField>().text);
        consola.Ejecutar("clic BtnComprarCantidad");

        Esperar(() => Texto("MensajeCompraTexto").Contains("Llave"));
        Assert.Equal(llaves + 2, Recurso("llaves"));
        Assert.Equal(perlas - 20, Recurso("perlas"));
        Assert.Equal(llaves + 2, SessionManager.instance.llaves);
        Assert.Equal((perlas - 20).ToString("N0"), Texto("TextoPerlas"));
        Assert.Null(GameObject.Find("TiendaCantidadPopup"));
    }

    [Fact]
    public void ElCalderoGastaUnMojoYDaSuPremio()
    {
        var barco = Entrar("Tortuga_1");
        var caldero = Todos<CalderoLocal>().First(c => c.mapaAsignado == "Tortuga_1");
        Esperar(() => caldero.transform.position.x == 4.5f);   // el sitio que fija el panel (obtener_caldero.php)
        // Ya navegó hasta el caldero; un clic sobre él lo abre.
        barco.transform.position = caldero.transform.position + new Vector3(3f, 0f, 0f);
        Esperar(() => Vector2.Distance(Camera.main.transform.position, barco.transform.position) < 0.1f);
        consola.Ejecutar("mar 4.5 -3");
        Cuadros(3);
        Assert.Equal("5", Texto("Mojos"));

        consola.Ejecutar("clic Empezar");
        Esperar(() => Texto("Res").StartsWith("1 conjuro"));
        Assert.Equal("4", Texto("Mojos"));
        Assert.Equal(4, Recurso("mojos"));
    }

    [Fact]
    public void ElHudSigueElOroYLasPerlasDeLaCuenta()
    {
        Entrar();
        Esperar(() => Texto("TextoOro") == Recurso("oro").ToString("N0"));
        // Un premio que llega por fuera del cliente (panel de admin): el HUD lo muestra en su siguiente consulta.
        Post("admin.php", ("accion", "aviso"), ("tipo", "premio"), ("id_usuario", "1"), ("recurso", "perlas"), ("cantidad", "500"));
        int perlas = Recurso("perlas");
        Esperar(() => Texto("TextoPerlas") == perlas.ToString("N0"));
        Assert.Equal(perlas, SessionManager.instance.perlas);
    }
}
