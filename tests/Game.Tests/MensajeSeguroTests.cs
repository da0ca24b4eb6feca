/*
 * Checks that MensajeSeguro.Limpiar swaps server technical text (PHP warnings, SQL errors,
 * exceptions) for the given fallback. It also checks that trimmed player-facing text is kept, that
 * empty input uses the fallback, and that technical text with a null fallback gives
 * ErrorInesperado.
 */
using Xunit;

public class MensajeSeguroTests : Entorno
{
    [Theory]
    [InlineData("<br />\n<b>Warning</b>: mysqli_connect(): (HY000/2002) in C:\\xampp\\htdocs\\login.php on line 5")]
    [InlineData("SQLSTATE[23000]: Integrity constraint violation: 1062 Duplicate entry 'pepe' for key 'usuario'")]
    [InlineData("Fatal error: Uncaught Exception: fallo en clan_accion")]
    public void ElTextoTecnicoSeCambiaPorElDeRespaldo(string tecnico)
    {
        Assert.Equal("No se pudo comprar.", MensajeSeguro.Limpiar(tecnico, "No se pudo comprar."));
    }

    [Fact]
    public void ElTextoDelJugadorSeConservaYElVacioUsaElRespaldo()
    {
        Assert.Equal("Usuario o contraseña incorrectos.", MensajeSeguro.Limpiar("  Usuario o contraseña incorrectos. ", null));
        Assert.Equal("Cuenta creada.", MensajeSeguro.Limpiar("", "Cuenta creada."));
        Assert.Equal(MensajeSeguro.ErrorInesperado, MensajeSeguro.Limpiar("PDOException: could not find driver", null));
    }
}
