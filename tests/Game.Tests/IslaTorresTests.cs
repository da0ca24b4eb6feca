using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Job 46 as a player meets it: the island's towers come from islas_obtener.php and the player's cannon wears
/// them down, each hit saved by islas_accion.php (the rules of damage and conquest are in TorreIslaTests).</summary>
public class IslaTorresTests : MarPrueba
{
    [Fact]
    public void LasTorresDeLaIslaSalenDelServicioYElCanonLesQuitaVidaQueSeGuarda()
    {
        Entrar("Mapa_5_1");
        TorreIsla[] torres = null;
        Esperar(() => (torres = Object.FindObjectsByType<TorreIsla>(FindObjectsSortMode.None).Where(t => t.mapaActual == "Mapa_5_1").ToArray()).Length == 3);
        Assert.All(torres, t => Assert.Equal((20000, 20000), (t.hp, t.hpMax)));

        TorreIsla torre = torres.OrderBy(t => t.slot).First();
        ApuntarA(torre.transform, 2f);
        Ordenes("tecla F");
        Esperar(() => torre.hp < 20000);
        Golpe(20000 - torre.hp, 38, 42);
        Esperar(() => Get("islas_obtener.php?mapa=Mapa_5_1").Contains("\"slot\":" + torre.slot + ",\"nivel\":1,\"hp\":" + torre.hp + ","));
        Assert.Empty(errores);
    }
}
