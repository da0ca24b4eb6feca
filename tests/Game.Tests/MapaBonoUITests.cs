/*
 * Tests the bonus-map UI: the wave HUD text and the loot panel, which stays visible after the HUD
 * is switched off when a map is finished. Dispose removes the canvas the UI builds.
 */
using TMPro;
using UnityEngine;
using Xunit;

public class MapaBonoUITests : Entorno
{
    public override void Dispose()
    {
        Object.DestroyImmediate(GameObject.Find("MapaBonoCanvas"));
        base.Dispose();
    }

    static GameObject Panel(string nombre) => GameObject.Find("MapaBonoCanvas").transform.Find(nombre).gameObject;
    static string Texto(string nombre) => Panel(nombre).GetComponentInChildren<TextMeshProUGUI>(true).text;

    [Fact]
    public void ElBotinDelMapaCompletadoSigueVisibleAlApagarseElHud()
    {
        var ui = MapaBonoUI.Instance;
        ui.MostrarHudOleada(3, 3, "Quedan 2 enemigos", true);
        // Wave, final-wave notice and a second line of status text.
        Assert.Equal("Oleada 3/3  ¡Oleada final!\nQuedan 2 enemigos", Texto("MapaBonoHud"));

        // Orden de JugadorDatos.TargetMapaBonoLoot con el mapa completado: botín y luego HUD a cero.
        ui.MostrarLootOleada(3, 300, 200, 0, 0, 0, "¡Mapa bono completado!");
        ui.MostrarHudOleada(0, 0, "");
        Assert.False(Panel("MapaBonoHud").activeSelf);
        Assert.True(Panel("MapaBonoBotin").activeSelf);
        // Amounts of zero add no line, so only gold and experience appear.
        Assert.Equal("¡Mapa bono completado!\n+300 Oro\n+200 Experiencia", Texto("MapaBonoBotin"));
    }
}
