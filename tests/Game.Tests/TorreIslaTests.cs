using System;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;

public class TorreIslaTests : Entorno
{
    ServidorHttpPrueba srv;
    int acciones;

    public TorreIslaTests()
    {
        // islas_accion.php: sumar_danio y resolver (la isla pasa al clan 77).
        srv = new ServidorHttpPrueba(ruta =>
        {
            if (ruta != "/juego/islas_accion.php") return null;
            Interlocked.Increment(ref acciones);
            return System.Text.Encoding.UTF8.GetBytes("{\"ok\":true,\"clan_id\":77,\"clan_tag\":\"GAN\"}");
        });
        PirateRealmsApi.SetBaseUrl(srv.Base);
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartServer();
    }

    public override void Dispose()
    {
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        PirateRealmsApi.SetBaseUrl("");
        srv.Dispose();
        base.Dispose();
    }

    static void Esperar(Func<bool> listo)
    {
        for (int i = 0; i < 1000 && !listo(); i++) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo());
    }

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
    public void ElDañoSeTopaEnLaVidaYLaUltimaTorreCaidaResuelveLaIsla()
    {
        var a = Torre("Mapa_9_1", 0, 100, 100);
        var b = Torre("Mapa_9_1", 1, 50, 100);

        Assert.Equal(30, a.RecibirDanioDeJugador(30, null));
        Assert.Equal(70, a.RecibirDanioDeJugador(500, null));
        Assert.False(a.EstaViva);
        Assert.Equal(0, a.RecibirDanioDeJugador(10, null));
        // Cada golpe se guarda (sumar_danio); con otra torre en pie no se pide resolver.
        Esperar(() => acciones >= 2);
        for (var fin = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < fin; Thread.Sleep(5)) Motor.Cuadro();
        Assert.Equal(2, acciones);
        Assert.False(IslaBeneficios.JugadorEsDueñoEnMapa(77, "Mapa_9_1"));

        Assert.Equal(50, b.RecibirDanioDeJugador(60, null));
        Esperar(() => IslaBeneficios.JugadorEsDueñoEnMapa(77, "Mapa_9_1"));
    }

    [Fact]
    public void LaReparacionSubeLaVidaHastaQueUnGolpeLaCorta()
    {
        var t = Torre("Mapa_9_2", 0, 40, 100);
        // Reparación de 100 s que va por la mitad: 40 + 60 × 0.5.
        t.AplicarEstadoReparacion(true, 40, 100, 50);
        Motor.Cuadro();
        Assert.Equal(70, t.hp);

        t.RecibirDanioDeJugador(10, null);
        Motor.Cuadro();
        Assert.Equal(60, t.hp);

        // Reparación ya cumplida: vida completa.
        t.AplicarEstadoReparacion(true, 60, 30, 0);
        Motor.Cuadro();
        Assert.Equal(100, t.hp);
    }
}
