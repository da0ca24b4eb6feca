/*
 * Spawns island towers on a bare Mirror server, hits them directly and reads the service's copy
 * through islas_obtener.php. Damage returns the amount actually taken, capped at the remaining hp.
 * A fallen tower disappears from the service, and once no tower on the map stands, the island
 * passes to the attacking ship's clan. A repair state sets hp from its elapsed progress until a
 * hit stops it.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>Island towers on the dedicated server: damage, its saving in the web-service stand-in, the conquest; the repair.</summary>
public class TorreIslaTests : ConServicio
{
    /// <summary>
    /// A server-only NetworkManager, so that NetworkServer.Spawn accepts the towers.
    /// </summary>
    public TorreIslaTests() => new GameObject("NetworkManager").AddComponent<NetworkManager>().StartServer();

    public override void Dispose()
    {
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        base.Dispose();
    }

    /// <summary>The tower of that slot of Mapa_5_1 as the service holds it (null once destroyed).</summary>
    System.Text.Json.Nodes.JsonNode EnServicio(int slot) =>
        Get("islas_obtener.php?mapa=Mapa_5_1")["torres"].AsArray().FirstOrDefault(t => (int)t["slot"] == slot);

    static TorreIsla Torre(string mapa, int slot, int hp, int hpMax)
    {
        var go = new GameObject("TorreIsla", typeof(NetworkIdentity));
        var t = go.AddComponent<TorreIsla>();
        t.Configurar(mapa, slot, 1, hp, 3, "DEF");
        t.AplicarProgreso(1, hp, hpMax, 10, 5f, 2f, 3, "DEF");
        NetworkServer.Spawn(go);
        return t;
    }

    [Fact]
    public void ElDañoSeTopaEnLaVidaSeGuardaYLaUltimaTorreCaidaDaLaIslaAlClanQueLaAtaco()
    {
        int clan = Clan("pepe", "HDM");
        IslaBeneficios.SetDueño("Mapa_5_1", 0, "[MOD]");
        var barco = new GameObject("Barco");
        barco.AddComponent<MostrarNombreEnPrefab>().clanId = clan;
        var a = Torre("Mapa_5_1", 0, 100, 100);
        var b = Torre("Mapa_5_1", 4, 50, 100);

        Assert.Equal(30, a.RecibirDanioDeJugador(30, barco));
        Esperar(() => (int)EnServicio(0)["hp"] == 70);
        // Only 70 hp were left, so the 500 is capped to 70.
        Assert.Equal(70, a.RecibirDanioDeJugador(500, barco));
        Assert.False(a.EstaViva);
        Assert.Equal(0, a.RecibirDanioDeJugador(10, barco));
        Esperar(() => EnServicio(0) == null);

        // b held 50, so the 60 deals 50. With a already down, no tower stands, and the island
        // leaves its [MOD] owner.
        Assert.Equal(50, b.RecibirDanioDeJugador(60, barco));
        Esperar(() => IslaBeneficios.JugadorEsDueñoEnMapa(clan, "Mapa_5_1"));
        Assert.Equal(clan, (int)Get("islas_obtener.php?mapa=Mapa_5_1")["clan_id"]);
    }

    [Fact]
    public void LaReparacionSubeLaVidaHastaQueUnGolpeLaCorta()
    {
        var t = Torre("Mapa_9_2", 0, 40, 100);
        // Reparación de 100 s que va por la mitad: 40 + 60 × 0.5.
        t.AplicarEstadoReparacion(true, 40, 100, 50);
        Motor.Cuadro();
        Assert.Equal(70, t.hp);

        // A hit during repair stops it: 70 − 10 = 60, and the next frame does not raise it again.
        t.RecibirDanioDeJugador(10, null);
        Motor.Cuadro();
        Assert.Equal(60, t.hp);

        // Reparación ya cumplida: vida completa.
        t.AplicarEstadoReparacion(true, 60, 30, 0);
        Motor.Cuadro();
        Assert.Equal(100, t.hp);
    }
}
