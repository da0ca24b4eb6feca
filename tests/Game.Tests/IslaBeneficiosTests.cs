/*
 * Tests for island perks: which map names carry an island, who owns each island, the NPC damage
 * bonus that grows with the number of islands a clan holds, finding a clan from a ship's plate,
 * and the server coroutine that reads owners and tower stats from the web service. Ejecutar runs a
 * coroutine on a throwaway MonoBehaviour and has the test wait on a flag set when it ends. Dispose
 * stops a running server and unloads the scene so later tests start empty.
 */
using System;
using System.Collections;
using Mirror;
using UnityEngine;
using Xunit;

public class IslaBeneficiosTests : ConServicio
{
    class Anfitrion : MonoBehaviour { }

    public override void Dispose()
    {
        // Only the refresh test starts a server, so the stop is guarded.
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        base.Dispose();
    }

    static void Ejecutar(IEnumerator co)
    {
        bool fin = false;
        // Envolver yields the inner coroutine, which Unity runs to completion as a nested
        // coroutine, and only then calls alFinal, so the flag marks the real end of the work.
        new GameObject("Anfitrion").AddComponent<Anfitrion>().StartCoroutine(Envolver(co, () => fin = true));
        Esperar(() => fin);
    }

    static IEnumerator Envolver(IEnumerator co, Action alFinal)
    {
        yield return co;
        alFinal();
    }

    [Fact]
    public void SoloLosMapasNivelCincoOMasTienenIsla()
    {
        // The expected results cover level 5 exactly, a higher level with a non-numeric suffix,
        // level 4, another prefix, and a bonus map whose second segment is not a number.
        Assert.True(IslaBeneficios.MapaTieneIsla("Mapa_5_1"));
        Assert.True(IslaBeneficios.MapaTieneIsla("Mapa_7_Posta"));
        Assert.False(IslaBeneficios.MapaTieneIsla("Mapa_4_2"));
        Assert.False(IslaBeneficios.MapaTieneIsla("Tortuga_1"));
        Assert.False(IslaBeneficios.MapaTieneIsla("Mapa_Bono_12"));
    }

    [Fact]
    public void ElDueñoTieneOroYReparacionSoloEnSuMapaYDañoNpcSegunSusIslas()
    {
        Assert.Equal(0f, IslaBeneficios.BonusDanioNpc(41));
        // The owner is set with spaces and queried in lower case, so map names must match after
        // both are normalised.
        IslaBeneficios.SetDueño("Mapa 5 1", 41, "[AAA]");
        Assert.True(IslaBeneficios.JugadorEsDueñoEnMapa(41, "mapa_5_1"));
        Assert.False(IslaBeneficios.JugadorEsDueñoEnMapa(41, "Mapa_6_1"));
        Assert.Equal(0.03f, IslaBeneficios.BonusDanioNpc(41));
        IslaBeneficios.SetDueño("Mapa_6_1", 41, "[AAA]");
        Assert.Equal(0.06f, IslaBeneficios.BonusDanioNpc(41));
        IslaBeneficios.SetDueño("Mapa_7_1", 41, "[AAA]");
        IslaBeneficios.SetDueño("Mapa_8_1", 41, "[AAA]");
        // Four islands give 0.10 rather than 4 × 0.03 = 0.12, so the bonus does not keep rising by
        // 0.03 per island.
        Assert.Equal(0.10f, IslaBeneficios.BonusDanioNpc(41));

        // Conquistada por otro clan y luego devuelta al sistema: el anterior pierde isla y bono.
        IslaBeneficios.SetDueño("Mapa_5_1", 42, "[BBB]");
        // Owner id 0 returns the island to the system: id 0 is never an owner and earns no bonus.
        IslaBeneficios.SetDueño("Mapa_6_1", 0, "[MOD]");
        Assert.False(IslaBeneficios.JugadorEsDueñoEnMapa(41, "Mapa_5_1"));
        Assert.True(IslaBeneficios.JugadorEsDueñoEnMapa(42, "Mapa_5_1"));
        Assert.False(IslaBeneficios.JugadorEsDueñoEnMapa(0, "Mapa_6_1"));
        // Player 41 keeps Mapa_7_1 and Mapa_8_1 only, so two islands give 0.06.
        Assert.Equal(0.06f, IslaBeneficios.BonusDanioNpc(41));
        Assert.Equal(0f, IslaBeneficios.BonusDanioNpc(0));
    }

    [Fact]
    public void ElClanSaleDeLaPlacaDelBarco()
    {
        var barco = new GameObject("Barco");
        barco.AddComponent<MostrarNombreEnPrefab>().clanId = 12;
        var casco = new GameObject("Casco");
        casco.transform.SetParent(barco.transform);

        // The plate sits on the parent, so the lookup must climb from the hull; an object with no
        // plate and a null object both give 0.
        Assert.Equal(12, IslaBeneficios.ClanIdDe(casco));
        Assert.Equal(0, IslaBeneficios.ClanIdDe(new GameObject("SinPlaca")));
        Assert.Equal(0, IslaBeneficios.ClanIdDe(null));
    }

    /// <summary>A clan that takes Mapa_5_1 (the seed's island) in the service.</summary>
    int ClanDueño(string lider, string tag)
    {
        int clan = Clan(lider, tag);
        // Forcing a resolution with a named winner hands Mapa_5_1 to the clan straight away.
        Post("islas_accion.php", ("mapa", "Mapa_5_1"), ("accion", "resolver"), ("forzar", "1"), ("clan_ganador", clan.ToString()));
        return clan;
    }

    [Fact]
    public void ElRefrescoDelServidorLeeDueñosYStatsDeLosMapasConIsla()
    {
        int primero = ClanDueño("pepe", "HDM");
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartServer();
        var mapas = new GameObject("Mapas");
        // Mapa_1_1 is below level five and carries no island, so only Mapa_5_1 should yield an
        // owner.
        foreach (string m in new[] { "Mapa_1_1", "Mapa_5_1" })
            new GameObject(m).transform.SetParent(mapas.transform);

        Ejecutar(IslaBeneficios.CoRefrescarDuenosYStats(true));
        Assert.True(IslaBeneficios.JugadorEsDueñoEnMapa(primero, "Mapa_5_1"));
        Assert.Equal(0.03f, IslaBeneficios.BonusDanioNpc(primero));
        // The same refresh also loads tower stats, here level 3 damage.
        Assert.Equal(400, IslaTorreStats.De(3).danio);

        // Another clan takes it: without forcing, a map whose owner is known is not asked again; forcing reads the new one.
        int segundo = ClanDueño("ana", "ANA");
        // With false the known owner of Mapa_5_1 stays cached, so the first clan still owns it
        // until a forced refresh.
        Ejecutar(IslaBeneficios.CoRefrescarDuenosYStats(false));
        Assert.True(IslaBeneficios.JugadorEsDueñoEnMapa(primero, "Mapa_5_1"));
        Ejecutar(IslaBeneficios.CoRefrescarDuenosYStats(true));
        Assert.True(IslaBeneficios.JugadorEsDueñoEnMapa(segundo, "Mapa_5_1"));
    }
}
