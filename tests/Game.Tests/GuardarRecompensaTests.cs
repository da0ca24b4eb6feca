using System;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

public class GuardarRecompensaTests : Entorno
{
    static void Esperar(Func<bool> listo)
    {
        for (int i = 0; i < 1000 && !listo(); i++) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo());
    }

    public override void Dispose()
    {
        PirateRealmsApi.SetBaseUrl("");
        if (GuardarRecompensa.instance != null) UnityEngine.Object.DestroyImmediate(GuardarRecompensa.instance.gameObject);
        base.Dispose();
    }

    [Fact]
    public void RecompensaEnviaElBotinYReintentaUnaVezTrasUnFallo()
    {
        int n = 0;
        using var srv = new ServidorHttpPrueba(ruta => Interlocked.Increment(ref n) == 1 ? null : Encoding.UTF8.GetBytes("ok"));
        PirateRealmsApi.SetBaseUrl(srv.Base);
        GuardarRecompensa.Asegurar().EnviarRecompensa(3, 100, 20, null, null, 2, "Hundiste al NPC X", 7, false, false);
        Esperar(() => srv.Peticiones == 2);

        Assert.All(srv.Recibidas, r => Assert.Equal("/juego/guardar_recompensa.php?id_usuario=3&oro=100&exp=20&perlas=2&pel=7", r));
    }

    [Fact]
    public void PersistirMapaEnviaUsuarioMapaYOrigenYSinUsuarioNada()
    {
        using var srv = new ServidorHttpPrueba(ruta => Encoding.UTF8.GetBytes("ok"));
        PirateRealmsApi.SetBaseUrl(srv.Base);
        GuardarRecompensa.PersistirMapa(0, "Mapa_2_1", "cambio");
        GuardarRecompensa.PersistirMapa(5, "Mapa_2_1", "salir");
        Esperar(() => srv.Peticiones == 1);
        for (int i = 0; i < 5; i++) { Motor.Cuadro(); Thread.Sleep(5); }

        Assert.Equal(new[] { "/juego/actualizar_mapa.php?id_usuario=5&mapa=Mapa_2_1&origen=salir" }, srv.Recibidas.ToArray());
    }
}
