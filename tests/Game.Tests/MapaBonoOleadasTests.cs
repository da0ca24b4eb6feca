/*
 * Enters the bonus map through the entry command's non-public method, sinks the first wave of two
 * ships and checks that a second wave of three follows, with the HUD text tracking wave and
 * remaining count.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>Enemy waves in the player's own bonus map (the entry command has no caller in the game: the test
/// sends it as the client would).</summary>
public class MapaBonoOleadasTests : PartidaBase
{
    /// <summary>
    /// Only ships with event role 50 on the given map and hp above zero count, so sunk ships drop
    /// out of each wave.
    /// </summary>
    static NPCBarco[] Oleada(string mapa) =>
        Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).Where(n => n.rolEventoNpc == 50 && n.mapaActual == mapa && n.hp > 0).ToArray();

    [Fact]
    public void AlEntrarSaleLaPrimeraOleadaYAlHundirlaLlegaLaSiguienteMasGrande()
    {
        JugadorDatos yo = Entrar();
        typeof(JugadorDatos).GetMethod("CmdEntrarMapaBono", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(yo, null);
        string bono = MapaBonoInstancia.CodigoPara(yo.idUsuario);
        Esperar(() => yo.mapaActual == bono && Oleada(bono).Length == 2);
        Esperar(() => Texto("MapaBonoHud/Texto") == "Oleada 1/3\nQuedan 2 enemigos");
        Assert.All(Oleada(bono), n => Assert.Equal(yo.idUsuario, n.bonoDueñoUsuarioId));

        // 100000 damage is meant to sink every ship of the wave in one hit.
        foreach (NPCBarco n in Oleada(bono)) n.RecibirDanio(100000, yo.gameObject);
        Esperar(() => Texto("MapaBonoHud/Texto").Contains("¡Oleada superada!"));
        Esperar(() => Oleada(bono).Length == 3);
        Esperar(() => Texto("MapaBonoHud/Texto") == "Oleada 2/3\nQuedan 3 enemigos");
        Assert.Empty(errores);
    }
}
