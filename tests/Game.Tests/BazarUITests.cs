using System;
using System.IO;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class BazarUITests : Entorno
{
    const string Lote1 = "{\"id\":1,\"nombre\":\"Cohetes\",\"cantidad\":5,\"precio_minimo\":100}";
    const string Ronda = "{\"ok\":true,\"ronda_id\":1,\"segundos_restantes\":90,\"huella\":\"a\",\"lotes\":[" + Lote1 +
        ",{\"id\":2,\"nombre\":\"Perlas\",\"cantidad\":1,\"precio_minimo\":50,\"lider_id\":9,\"lider_nombre\":\"Ana\",\"monto\":300}]}";

    GameObject _panel;
    readonly Consola _consola = new Consola(TextReader.Null);

    public override void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(_panel);
        UnityEngine.Object.DestroyImmediate(GameObject.Find("PirateRealmsBackend"));
        PirateRealmsApi.SetBaseUrl("");
        base.Dispose();
    }

    static void Esperar(Func<bool> listo)
    {
        for (int i = 0; i < 600 && !listo(); i++) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo());
    }

    /// <summary>Mercado abierto como en la escena: ComercioPanel con TiendaUI y MensajeCompraUI; la subasta responde <paramref name="puja"/> a las pujas.</summary>
    ServidorHttpPrueba AbrirSubasta(string puja)
    {
        var srv = new ServidorHttpPrueba(ruta => Encoding.UTF8.GetBytes(
            ruta.EndsWith("obtener_subasta.php") ? Ronda : ruta.EndsWith("pujar_subasta.php") ? puja : "[]"));
        PirateRealmsApi.SetBaseUrl(srv.Base);
        GuardadoTemporal.idUsuario = 7;
        GuardadoTemporal.usuario = "Yo";
        _panel = new GameObject("ComercioPanel", typeof(RectTransform));
        var lista = new GameObject("Lista", typeof(RectTransform));
        lista.transform.SetParent(_panel.transform, false);
        _panel.AddComponent<TiendaUI>().contenidoRecursos = lista.transform;
        var mensaje = new GameObject("MensajeCompra", typeof(RectTransform));
        mensaje.transform.SetParent(_panel.transform, false);
        mensaje.AddComponent<MensajeCompraUI>();
        Motor.Cuadro();
        _consola.Ejecutar("clic Tab_Subasta");
        Assert.False(lista.activeSelf);
        Esperar(() => BazarUI.Instancia.TieneLotesPintados());
        Motor.Cuadro();
        return srv;
    }

    string Lider(int lote) => _panel.transform.Find("ZonaSubasta/ListaLotes/Lote_" + lote + "/CLider/Lider").GetComponent<TextMeshProUGUI>().text;
    Button Pujar(int lote) => _panel.transform.Find("ZonaSubasta/ListaLotes/Lote_" + lote + "/CBoton/BtnPujar_" + lote).GetComponent<Button>();

    [Fact]
    public void PujaAceptadaPasaDePujandoAVasGanando()
    {
        using var srv = AbrirSubasta("{\"ok\":true,\"tipo\":\"ganando\",\"mensaje\":\"Vas ganando\",\"ronda_id\":1,\"huella\":\"b\",\"lotes\":[" + Lote1 +
            ",{\"id\":2,\"nombre\":\"Perlas\",\"cantidad\":1,\"lider_id\":9,\"lider_nombre\":\"Ana\",\"monto\":301}]}");
        Assert.Equal("Sin pujas · mínimo 100", Lider(1));
        Assert.Equal("Va ganando Ana (300)", Lider(2));

        _consola.Ejecutar("clic BtnPujar_2");             // campo vacío: la mínima siguiente
        Assert.Equal("¡Pujando!", Lider(2));
        Assert.False(Pujar(2).interactable);
        Esperar(() => ServidorHttpPrueba.Pedido(srv, "pujar_subasta") != null && Lider(2) != "¡Pujando!");
        Assert.Contains("loteId=2&monto=301", ServidorHttpPrueba.Pedido(srv, "pujar_subasta"));
        // El servidor aún nombra a Ana, pero la puja fue aceptada: el jugador queda como líder.
        Assert.Equal("¡Vas ganando! (301)", Lider(2));
        Assert.True(Pujar(2).interactable);
        // El aviso de la puja sale en la ventana de MensajeCompraUI, que se entregó sola a TiendaSelector.
        Assert.Equal("Vas ganando", GameObject.Find("MensajeCompraTexto").GetComponent<TextMeshProUGUI>().text);
        _consola.Ejecutar("clic BtnAceptarMensaje");
        Assert.Null(GameObject.Find("VentanaMensaje"));
    }

    [Fact]
    public void PujaFallidaSueltaElLoteYMuestraAlLider()
    {
        using var srv = AbrirSubasta("{\"ok\":true,\"tipo\":\"fallida\",\"mensaje\":\"Alguien pujó más\",\"ronda_id\":1,\"lotes\":[" + Lote1 +
            ",{\"id\":2,\"nombre\":\"Perlas\",\"cantidad\":1,\"lider_id\":9,\"lider_nombre\":\"Ana\",\"monto\":400}]}");
        _consola.Ejecutar("escribir MontoPuja_2 350");
        _consola.Ejecutar("clic BtnPujar_2");
        Esperar(() => ServidorHttpPrueba.Pedido(srv, "pujar_subasta") != null && Lider(2) != "¡Pujando!");
        Assert.Contains("monto=350", ServidorHttpPrueba.Pedido(srv, "pujar_subasta"));
        Assert.Equal("Va ganando Ana (400)", Lider(2));
        Assert.True(Pujar(2).interactable);
    }
}
