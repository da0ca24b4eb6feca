using System;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

public class EstadisticasHundimientoTests : Entorno
{
    static void Esperar(Func<bool> listo)
    {
        for (int i = 0; i < 1000 && !listo(); i++) { UnityEngine.Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo());
    }

    public override void Dispose()
    {
        PirateRealmsApi.SetBaseUrl("");
        base.Dispose();
    }

    [Fact]
    public void PvpEnviaAtacanteYVictimaYPasaLaRespuestaAlCallback()
    {
        using var srv = new ServidorHttpPrueba(ruta => ruta == "/juego/registrar_hundimiento.php"
            ? Encoding.UTF8.GetBytes("{\"ok\":true,\"premio\":12,\"penal\":5,\"castigo\":7,\"amistad\":true,\"limitado\":false,\"veces\":2,\"max\":3,\"mensaje\":\"hecho\"}")
            : null);
        PirateRealmsApi.SetBaseUrl(srv.Base);
        object[] r = null;
        EstadisticasHundimiento.RegistrarNpc(4);
        EstadisticasHundimiento.RegistrarJugador(7, 9, (ok, premio, penal, castigo, amistad, limitado, veces, max, msg) =>
            r = new object[] { ok, premio, penal, castigo, amistad, limitado, veces, max, msg });
        Esperar(() => r != null && srv.Peticiones == 2);

        Assert.Equal(new object[] { true, 12, 5, 7, true, false, 2, 3, "hecho" }, r);
        Assert.Contains("/juego/registrar_hundimiento.php?tipo=npc&id_usuario=4", srv.Recibidas);
        Assert.Contains("/juego/registrar_hundimiento.php?tipo=jugador&id_atacante=7&id_victima=9", srv.Recibidas);
    }

    [Fact]
    public void SinRespuestaLlamaIgualConOkFalsoYSinPb()
    {
        using var srv = new ServidorHttpPrueba(ruta => null);
        PirateRealmsApi.SetBaseUrl(srv.Base);
        object[] r = null;
        EstadisticasHundimiento.RegistrarJugador(7, 9, (ok, premio, penal, castigo, amistad, limitado, veces, max, msg) =>
            r = new object[] { ok, premio, penal, castigo, amistad, limitado, veces, max });
        Esperar(() => r != null);

        Assert.Equal(new object[] { false, 0, 0, 0, false, false, 0, 0 }, r);
    }
}
