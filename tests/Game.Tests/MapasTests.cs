using System.Globalization;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>In the mapa scene: the world maps from the admin list, crossing an edge, the position check
/// after a map change, and per-map network visibility.</summary>
public class MapasTests : MundoBase
{
    static string Num(float f) => f.ToString(CultureInfo.InvariantCulture);

    /// <summary>A second player joined to the scene's server (the player prefab, as the manager adds it) on <paramref name="mapa"/>.</summary>
    static JugadorDatos Otro(int id, string mapa)
    {
        var jd = NetworkClient.ConectarOtro().identity.GetComponent<JugadorDatos>();
        jd.CmdAsignarDatos(id, 0, 40, mapa, 100, 100, 1);
        return jd;
    }

    [Fact]
    public void LosMapasDelServicioSeClonanConSuNivelSuMarYSuCuadriculaYLasTortugasNuncaFaltan()
    {
        Zarpar(30);
        MapaInfo info = MapasDesdeAdmin.Buscar("Mapa_1_2").GetComponent<MapaInfo>();
        Assert.Equal(("Mapa_1_2", 1, "calma"), (info.nombreMapa, info.nivelRequerido, info.mar));
        Assert.Equal(5, MapaRutas.NivelRequerido("Mapa_5_1"));
        // The service's grid replaces the built-in one: nothing above Mapa_1_1 now (it was Mapa_3_1), Tortuga_1 above Mapa_1_2.
        Assert.Equal(("Mapa_1_2", null, "Tortuga_1"),
            (MapaRutas.Destino("Mapa_1_1", "derecha"), MapaRutas.Destino("Mapa_1_1", "arriba"), MapaRutas.Destino("Mapa_1_2", "arriba")));
        // Tortuga_2 is not in the list: it is made from the local template and keeps its bridge cell; the bonus template exists too.
        Assert.NotNull(MapasDesdeAdmin.Buscar("Tortuga_2"));
        Assert.Equal("Tortuga_2", MapaRutas.Destino("Mapa_5_1", "derecha"));
        Assert.Equal("oscuro", MapasDesdeAdmin.Buscar("Mapa_Bono_1").GetComponent<MapaInfo>().mar);
        Assert.All(new[] { "Mapa_1_2", "Tortuga_2" }, m => Assert.NotNull(MapasDesdeAdmin.Buscar(m).Find("Bordes/BordeDerecha")));
    }

    [Fact]
    public void NavegarAlBordeDerechoYPulsarElBotonLlevaAlVecinoPorElBordeOpuesto()
    {
        Zarpar(31);
        Time.timeScale = 8f;
        consola.Ejecutar("mar 49 " + Num(Pos.y));
        Esperar(() => GestorMapas.instancia.VentanaVisible);
        Assert.Equal("Cambiar a 1 / 2", GestorMapas.instancia.textoCambio.text);

        consola.Ejecutar("clic BotonCambiar Mapa");
        Esperar(() => Yo.mapaActual == "Mapa_1_2" && Yo.transform.parent.name == "Mapa_1_2");
        Assert.Equal(-45.3f, Pos.x, 1);
        Esperar(() => MapasDesdeAdmin.Buscar("Mapa_1_2").Find("Mar").GetComponent<SpriteRenderer>().enabled
            && !MapasDesdeAdmin.Buscar("Mapa_1_1").Find("Mar").GetComponent<SpriteRenderer>().enabled);
    }

    [Fact]
    public void TrasUnCambioElServidorTomaLaPosicionQueReportaElClienteSoloSiEsDeEseCambioYEseMapa()
    {
        Zarpar(32);
        Yo.CmdCambiarMapa("Mapa_1_2", "derecha", Yo.transform.position);
        Cuadros(3);
        Assert.Equal(-45.3f, Pos.x, 1);
        // The client's answer to TargetPedirPosMapa, as the network delivers it.
        var reportar = typeof(JugadorDatos).GetMethod("CmdReportarPosMapa", BindingFlags.Instance | BindingFlags.NonPublic);
        int gen = (int)typeof(JugadorDatos).GetField("_verifPosMapaGen", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Yo);
        void Reporta(string mapa, Vector3 local, int g) => reportar.Invoke(Yo, new object[] { mapa, "Mapa_1_2", local, g });

        float y = Pos.y;
        Reporta("Mapa_1_2", new Vector3(-44f, y, 0f), gen);      // within 2 units: no correction
        Reporta("Mapa_1_2", new Vector3(-30f, y, 0f), gen - 1);  // an older check
        Reporta("Mapa_1_1", new Vector3(-30f, y, 0f), gen);      // the client still on the old map
        Assert.Equal(new Vector2(-45.3f, y), Pos);
        Reporta("Mapa_1_2", new Vector3(-30f, 60f, 0f), gen);    // the client's place wins, kept inside the map
        Assert.Equal(new Vector2(-30f, 48.8f), Pos);
        Assert.Equal("Mapa_1_2", Yo.transform.parent.name);
    }

    [Fact]
    public void AlCambiarDeMapaElServidorDejaDeMandarleLosBarcosDelMapaViejoYLeMandaLosDelNuevo()
    {
        Zarpar(33);
        int yo = NetworkServer.localConnection.connectionId;
        JugadorDatos otro = Otro(34, "Mapa_1_1");
        int el = otro.connectionToClient.connectionId;
        NetworkIdentity NpcDe(string mapa) => Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).First(n => n.mapaActual == mapa).netIdentity;
        NetworkIdentity npcAca = NpcDe("Mapa_1_1"), npcAlla = NpcDe("Mapa_1_2");
        Esperar(() => otro.netIdentity.observers.ContainsKey(yo) && Yo.netIdentity.observers.ContainsKey(el));

        otro.CmdCambiarMapa("Mapa_1_2", "derecha", otro.transform.position);
        Esperar(() => !otro.netIdentity.observers.ContainsKey(yo));
        Assert.DoesNotContain(el, Yo.netIdentity.observers.Keys);
        Assert.Contains(el, npcAlla.observers.Keys);
        Assert.DoesNotContain(el, npcAca.observers.Keys);
        Assert.Contains(yo, npcAca.observers.Keys);
    }
}
