/*
 * Tests that each Tortuga hub in the mapa scene has its own BarbosaLocal and CalderoLocal, shown
 * only while the player is on that hub, and that Barbosa's travel panel carries the player to the
 * other hub. De looks up the one component whose parent is named after the map, and Visible and
 * Oculto check the collider together with every renderer. The tests drive the game through console
 * commands and poll with Esperar until the state settles.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>In the mapa scene: the Tortuga hubs' local Barbosa and cauldron, and the ferry with Barbosa.</summary>
public class TortugaTests : MundoBase
{
    /// <summary>
    /// Invariant culture keeps the decimal point as '.', so the coordinates in a console command
    /// never come out with a comma on machines using other cultures.
    /// </summary>
    static string Num(float f) => f.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Single throws on zero or several matches, so the lookup also checks that each map holds
    /// exactly one; inactive objects are included so hidden ones are still found.
    /// </summary>
    static T De<T>(string mapa) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(c => c.transform.parent.name == mapa);

    /// <summary>
    /// Visible and Oculto are not opposites: a half-hidden object (collider on, some renderer off)
    /// fails both checks.
    /// </summary>
    static bool Visible(Component c) => c.GetComponent<Collider2D>().enabled && c.GetComponentsInChildren<Renderer>(true).All(r => r.enabled);
    static bool Oculto(Component c) => !c.GetComponent<Collider2D>().enabled && c.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled);

    [Fact]
    public void CadaTortugaTieneSuBarbosaYSuCalderoYSoloSeVenLosDeLaTortugaDondeEstas()
    {
        Zarpar(40, "Tortuga_1");
        // The default search skips inactive objects, so a count of 2 shows both hubs' objects stay
        // active and hiding only switches components off.
        Assert.Equal(2, Object.FindObjectsByType<BarbosaLocal>(FindObjectsSortMode.None).Length);
        Assert.Equal(2, Object.FindObjectsByType<CalderoLocal>(FindObjectsSortMode.None).Length);
        Assert.True(Visible(De<BarbosaLocal>("Tortuga_1")) && Visible(De<CalderoLocal>("Tortuga_1")));
        Assert.True(Oculto(De<BarbosaLocal>("Tortuga_2")) && Oculto(De<CalderoLocal>("Tortuga_2")));
        // The loot of the sea maps is not drawn from the hub.
        Assert.All(Object.FindObjectsByType<Cofre>(FindObjectsSortMode.None), c => Assert.All(c.GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled)));

        // Leaving for a sea map must hide this hub's pair; the count below stays 2, so they are
        // hidden rather than destroyed.
        Yo.CmdCambiarMapa("Mapa_1_2", "abajo", Yo.transform.position);
        Esperar(() => Yo.mapaActual == "Mapa_1_2" && Oculto(De<BarbosaLocal>("Tortuga_1")) && Oculto(De<CalderoLocal>("Tortuga_1")));
        Assert.Equal(2, Object.FindObjectsByType<BarbosaLocal>(FindObjectsSortMode.None).Length);
    }

    [Fact]
    public void ClicEnBarbosaLejosNavegaHastaElCercaAbreSusViajesYElegirTortuga2LlevaAlla()
    {
        Zarpar(41, "Tortuga_1");
        Transform barbosa = De<BarbosaLocal>("Tortuga_1").transform;
        // Starting 20 units to the right puts the player out of Barbosa's reach, so the first
        // click only sails.
        Yo.transform.localPosition = barbosa.localPosition + new Vector3(20f, 0f, 0f);
        void ClicEnBarbosa() => consola.Ejecutar("mar " + Num(barbosa.position.x) + " " + Num(barbosa.position.y));

        // The first click must bring the ship near without opening the panel; time runs 5× to
        // shorten the trip.
        ClicEnBarbosa();
        Time.timeScale = 5f;
        Esperar(() => BarbosaLocal.JugadorLocalCerca(barbosa));
        Assert.Null(GameObject.Find("BarbosaViajePanel"));
        Time.timeScale = 1f;
        // A few frames at normal speed let the arrival settle before the second click, which opens
        // the panel.
        Cuadros(3);
        ClicEnBarbosa();
        Esperar(() => GameObject.Find("BarbosaViajePanel") != null);

        consola.Ejecutar("clic Celda_Tortuga_2");
        Assert.Equal("Viajar con Barbosa a Tortuga 2", GestorMapas.instancia.textoCambio.text);
        consola.Ejecutar("clic BotonCambiar Mapa");
        Esperar(() => Yo.mapaActual == "Tortuga_2" && Yo.transform.parent.name == "Tortuga_2");
        Esperar(() => Visible(De<BarbosaLocal>("Tortuga_2")) && Oculto(De<BarbosaLocal>("Tortuga_1")));
    }
}
