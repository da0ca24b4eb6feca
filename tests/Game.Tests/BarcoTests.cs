using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>In the mapa scene: ships without glTF models fall back to their hull sprite, design and
/// heading reach the other players, and the own ship's cosmetics.</summary>
public class BarcoTests : MundoBase
{
    const BindingFlags Privado = BindingFlags.Instance | BindingFlags.NonPublic;

    static JugadorDatos OtroJuntoAMi(int id)
    {
        Yo.transform.position = Libre();   // open water inside the NPCs' patrol box, away from the edges, wherever the ship came out
        var jd = NetworkClient.ConectarOtro().identity.GetComponent<JugadorDatos>();
        jd.CmdAsignarDatos(id, 0, 40, "Mapa_1_1", 100000, 100000, 1);
        Esperar(() => jd.transform.parent != null && jd.transform.parent.name == "Mapa_1_1");
        jd.transform.position = Yo.transform.position + new Vector3(3f, 0f, 0f);
        return jd;
    }

    static bool CascoVisible(Component barco) => barco.GetComponent<JugadorDiseño>()?.spriteRenderer.enabled
        ?? barco.GetComponentsInChildren<SpriteRenderer>().Any(r => r.enabled);

    [Fact]
    public void SinModelosGlbLosBarcosSeVenConSuSpriteDeCasco()
    {
        Zarpar(70);
        JugadorDatos otro = OtroJuntoAMi(71);
        NPCBarco npc = Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).First(n => n.mapaActual == "Mapa_1_1");
        npc.transform.position = Yo.transform.position + new Vector3(-3f, 0f, 0f);
        // Each model is asked for (packaged, cache, StreamingAssets, the service) and none loads: the hull stays.
        Esperar(() => CascoVisible(Yo) && CascoVisible(otro) && CascoVisible(npc));
        Cuadros(30);
        Assert.All(new Component[] { Yo, otro }, b => Assert.False(b.GetComponent<JugadorDiseño>().UsandoModelo3D));
        Assert.True(CascoVisible(Yo) && CascoVisible(otro) && CascoVisible(npc));
        Assert.DoesNotContain(Yo.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("EliteGlb"));
    }

    [Fact]
    public void ElDisenoYElRumboDeCadaBarcoLlegaALosDemas()
    {
        Zarpar(72);
        JugadorDatos otro = OtroJuntoAMi(73);
        var suDiseno = otro.GetComponent<JugadorDiseño>();

        // My ship sails north: its hull turns there and the server gets the heading.
        consola.Ejecutar(Mar(Yo.transform.position + new Vector3(0f, 6f, 0f)));
        Esperar(() => Mathf.Abs(Mathf.DeltaAngle(Yo.GetComponent<JugadorDiseño>().visual.transform.eulerAngles.z, 90f)) < 2f);
        Assert.Equal(90f, (float)typeof(JugadorDiseño).GetField("rotacionZ", Privado).GetValue(Yo.GetComponent<JugadorDiseño>()), 0);

        // The other player's client sends its heading and its design: my screen turns its hull and takes the design.
        typeof(JugadorDiseño).GetMethod("CmdActualizarRotacion", Privado).Invoke(suDiseno, new object[] { 180f });
        suDiseno.CmdAplicarDiseño(2);
        suDiseno.CmdAplicarDiseño(0);   // not a design
        Esperar(() => Mathf.Abs(Mathf.DeltaAngle(suDiseno.visual.transform.eulerAngles.z, 180f)) < 2f);
        Assert.Equal(2, suDiseno.diseñoId);
    }

    static string Mar(Vector3 p) => System.FormattableString.Invariant($"mar {p.x} {p.y}");   // the console line that clicks the sea there

    [Fact]
    public void TuBarcoLlevaAnilloYAlcanceYAlNavegarDejaEstelaLosDemasNoLlevanAnillo()
    {
        Zarpar(74);
        JugadorDatos otro = OtroJuntoAMi(75);
        Esperar(() => Yo.transform.Find("AnilloMiBarcoVisual") != null && Yo.transform.Find("FxRangoDisparo") != null);
        Assert.True(Yo.transform.Find("AnilloMiBarcoVisual").GetComponent<SpriteRenderer>().enabled);
        Transform rango = Yo.transform.Find("FxRangoDisparo");
        float radio = JugadorHabilidades.RangoDisparoDe(Yo.GetComponent<JugadorHabilidades>());
        Assert.Equal(48, rango.childCount);
        Assert.Equal(radio, Vector3.Distance(rango.position, rango.GetChild(0).position), 2);
        Assert.Null(otro.transform.Find("AnilloMiBarcoVisual"));
        Assert.Null(otro.transform.Find("FxRangoDisparo"));

        TrailRenderer estela = Yo.transform.Find("FxEstela").GetComponent<TrailRenderer>();
        Assert.False(estela.emitting);
        consola.Ejecutar(Mar(Yo.transform.position + new Vector3(8f, 0f, 0f)));
        Esperar(() => estela.emitting);
        Esperar(() => !estela.emitting);
    }
}
