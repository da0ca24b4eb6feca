using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The auction tab of the market at sea, against the web-service stand-in's round (lot 1: minimum 5,000; lot 2: 2,000).</summary>
public class BazarUITests : PartidaConBackend
{
    static string Lider(int lote) => GameObject.Find("Lote_" + lote + "/CLider/Lider").GetComponent<TextMeshProUGUI>().text;
    static Button Pujar(int lote) => GameObject.Find("BtnPujar_" + lote).GetComponent<Button>();

    void AbrirSubasta()
    {
        Entrar();
        consola.Ejecutar("clic Tienda");
        Esperar(() => GameObject.Find("Tab_Subasta") != null);
        consola.Ejecutar("clic Tab_Subasta");
        Esperar(() => BazarUI.Instancia != null && BazarUI.Instancia.TieneLotesPintados());
    }

    [Fact]
    public void PujaAceptadaPasaDePujandoAVasGanandoYCobraElOro()
    {
        AbrirSubasta();
        int oro = Recurso("oro");
        Assert.Equal("Sin pujas · mínimo 2,000", Lider(2));

        consola.Ejecutar("clic BtnPujar_2");             // campo vacío: la mínima siguiente
        Assert.Equal("¡Pujando!", Lider(2));
        Assert.False(Pujar(2).interactable);
        Esperar(() => Lider(2) != "¡Pujando!");
        Assert.Equal("¡Vas ganando! (2,000)", Lider(2));
        Assert.True(Pujar(2).interactable);
        Assert.Equal(oro - 2000, Recurso("oro"));
        // El aviso de la puja sale en la ventana de MensajeCompraUI.
        Assert.StartsWith("¡Vas ganando Manojo de llaves", GameObject.Find("MensajeCompraTexto").GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void PujaRechazadaSueltaElLoteConSuLiderOSuPujaMinima()
    {
        AbrirSubasta();
        // Otra cuenta va ganando el lote 2.
        Post("register.php", ("usuario", "ana"), ("correo", "ana@mar.com"), ("password", "clave1"), ("version", Application.version));
        Assert.Contains("ganando", Post("pujar_subasta.php", ("idUsuario", "2"), ("loteId", "2"), ("monto", "2500")));

        consola.Ejecutar("escribir MontoPuja_2 2100");
        consola.Ejecutar("clic BtnPujar_2");
        Esperar(() => Lider(2) != "¡Pujando!");
        Assert.Equal("Va ganando ana (2,500)", Lider(2));
        Assert.True(Pujar(2).interactable);

        // Por debajo de la mínima en un lote sin pujas: vuelve a la mínima, sin línea de líder.
        consola.Ejecutar("escribir MontoPuja_1 10");
        consola.Ejecutar("clic BtnPujar_1");
        Esperar(() => Lider(1) != "¡Pujando!");
        Assert.Equal("Sin pujas · mínimo 5,000", Lider(1));
    }
}
