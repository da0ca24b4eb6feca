using System;
using System.Collections;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;

public class IslaBeneficiosTests : Entorno
{
    class Anfitrion : MonoBehaviour { }

    public override void Dispose()
    {
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        PirateRealmsApi.SetBaseUrl("");
        base.Dispose();
    }

    static void Ejecutar(IEnumerator co)
    {
        bool fin = false;
        new GameObject("Anfitrion").AddComponent<Anfitrion>().StartCoroutine(Envolver(co, () => fin = true));
        for (int i = 0; i < 1000 && !fin; i++) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(fin);
    }

    static IEnumerator Envolver(IEnumerator co, Action alFinal)
    {
        yield return co;
        alFinal();
    }

    [Fact]
    public void SoloLosMapasNivelCincoOMasTienenIsla()
    {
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
        IslaBeneficios.SetDueño("Mapa 5 1", 41, "[AAA]");
        Assert.True(IslaBeneficios.JugadorEsDueñoEnMapa(41, "mapa_5_1"));
        Assert.False(IslaBeneficios.JugadorEsDueñoEnMapa(41, "Mapa_6_1"));
        Assert.Equal(0.03f, IslaBeneficios.BonusDanioNpc(41));
        IslaBeneficios.SetDueño("Mapa_6_1", 41, "[AAA]");
        Assert.Equal(0.06f, IslaBeneficios.BonusDanioNpc(41));
        IslaBeneficios.SetDueño("Mapa_7_1", 41, "[AAA]");
        IslaBeneficios.SetDueño("Mapa_8_1", 41, "[AAA]");
        Assert.Equal(0.10f, IslaBeneficios.BonusDanioNpc(41));

        // Conquistada por otro clan y luego devuelta al sistema: el anterior pierde isla y bono.
        IslaBeneficios.SetDueño("Mapa_5_1", 42, "[BBB]");
        IslaBeneficios.SetDueño("Mapa_6_1", 0, "[MOD]");
        Assert.False(IslaBeneficios.JugadorEsDueñoEnMapa(41, "Mapa_5_1"));
        Assert.True(IslaBeneficios.JugadorEsDueñoEnMapa(42, "Mapa_5_1"));
        Assert.False(IslaBeneficios.JugadorEsDueñoEnMapa(0, "Mapa_6_1"));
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

        Assert.Equal(12, IslaBeneficios.ClanIdDe(casco));
        Assert.Equal(0, IslaBeneficios.ClanIdDe(new GameObject("SinPlaca")));
        Assert.Equal(0, IslaBeneficios.ClanIdDe(null));
    }

    [Fact]
    public void ElRefrescoDelServidorLeeDueñosYStatsDeLosMapasConIsla()
    {
        string estado = "{\"ok\":true,\"clan_id\":55,\"clan_tag\":\"NUE\",\"stats_niveles\":{\"3\":{\"danio\":222}},\"torres\":[]}";
        using var srv = new ServidorHttpPrueba(ruta => ruta == "/juego/islas_obtener.php" ? System.Text.Encoding.UTF8.GetBytes(estado) : null);
        PirateRealmsApi.SetBaseUrl(srv.Base);
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartServer();
        var mapas = new GameObject("Mapas");
        foreach (string m in new[] { "Mapa_1_1", "Mapa_5_2", "Mapa_6_2" })
            new GameObject(m).transform.SetParent(mapas.transform);

        Ejecutar(IslaBeneficios.CoRefrescarDuenosYStats(true));

        // Mapa_1_1 no tiene isla: solo dos peticiones.
        Assert.Equal(2, srv.Peticiones);
        Assert.True(IslaBeneficios.JugadorEsDueñoEnMapa(55, "Mapa_6_2"));
        Assert.Equal(0.06f, IslaBeneficios.BonusDanioNpc(55));
        Assert.Equal(222, IslaTorreStats.De(3).danio);

        // Sin forzar no vuelve a pedir los mapas cuyo dueño ya conoce.
        Ejecutar(IslaBeneficios.CoRefrescarDuenosYStats(false));
        Assert.Equal(2, srv.Peticiones);
    }
}
