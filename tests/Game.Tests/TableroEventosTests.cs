using System.Linq;
using Mirror;
using Xunit;

/// <summary>The event feed: a sinking at sea reaches every player's feed, and a player who joins later gets the history.</summary>
public class TableroEventosTests : EnElMar
{
    [Fact]
    public void UnHundimientoLlegaAlTableroYQuienEntraDespuesRecibeElHistorial()
    {
        // PvP is off in the first zone: the pirate last sailed a level-5 map.
        Post("actualizar_mapa.php", ("id_usuario", Cuenta("pepe").ToString()), ("mapa", "Mapa_5_1"));
        JugadorDatos yo = Entrar("pepe", crearCuenta: false);
        Esperar(() => yo.mapaActual == "Mapa_5_1");
        NetworkConnectionToClient ana = OtroJugador(901, "ana", yo.mapaActual);

        // Ana's guns sink the own ship (the server applies the hits).
        var vida = yo.GetComponent<JugadorVida>();
        vida.RecibirDanio(vida.hp + 10, ana.identity.gameObject);
        Cuadros(3);
        TableroEventoMessage kill = Assert.Single(ana.Recibidos.OfType<TableroEventoMessage>());
        Assert.Equal((TableroEventosRed.TipoKill, "ana", "pepe"), (kill.tipo, kill.actor, kill.extra));

        // The own screen: the HUD panel by the minimap, its "Tablero" tab.
        Ordenes("clic TabTab");
        Assert.Equal("ana <color=#E23B3B>Kill</color> pepe", Texto("Txt"));

        NetworkConnectionToClient luis = OtroJugador(902, "luis", yo.mapaActual);
        Assert.Equal("0\tana\tpepe", Assert.Single(luis.Recibidos.OfType<TableroHistorialMessage>()).packed);
        Assert.Empty(errores);
    }
}
