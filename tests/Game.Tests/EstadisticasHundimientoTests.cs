using Xunit;

/// <summary>Sink stats (registrar_hundimiento.php) against the web-service stand-in: the PB it decides reach the callback, and a
/// service that does not answer still calls back.</summary>
public class EstadisticasHundimientoTests : ConServicio
{
    object[] Pvp(int atacante, int victima)
    {
        object[] r = null;
        EstadisticasHundimiento.RegistrarJugador(atacante, victima, (ok, premio, penal, castigo, amistad, limitado, veces, max, msg) =>
            r = new object[] { ok, premio, penal, castigo, amistad, limitado, veces, max });
        Esperar(() => r != null);
        return r;
    }

    [Fact]
    public void PvpPasaLosPbQueDecideElServicioAlCallback()
    {
        int ana = Cuenta("ana"), luis = Cuenta("luis");
        Assert.Equal(new object[] { true, 10, 5, 0, false, false, 1, 3 }, Pvp(ana, luis));
    }

    [Fact]
    public void SinRespuestaLlamaIgualConOkFalsoYSinPb()
    {
        backend.StopAsync().GetAwaiter().GetResult();   // the service is down
        Assert.Equal(new object[] { false, 0, 0, 0, false, false, 0, 0 }, Pvp(1, 2));
    }
}
