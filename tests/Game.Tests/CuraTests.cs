using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>Job 40: the repair bullet (a bullet type marked "cura") fired at an ally heals it.</summary>
public class CuraTests : MarPrueba
{
    [Fact]
    public void LaBalaReparadoraElegidaEnElHudCuraAUnAliadoYGastaUna()
    {
        // pepe (1) lleva 5 balas reparadoras; ana (2) entra herida en el mismo mapa.
        Entrar(antesDelLogin: () => Assert.Contains("\"ok\":true", Post("actualizar_municion_combate.php", ("id_usuario", "1"), ("stock_balas", "{\"3\":5}"))));
        Assert.Contains("\"ok\"", Post("register.php", ("usuario", "ana"), ("correo", "ana@mar.com"), ("password", "clave2"), ("version", Application.version)));
        var combate = Yo.GetComponent<JugadorCombate>();
        Esperar(() => combate.StockTipo(3) == 5);
        NetworkClient.ConectarOtro();
        JugadorDatos ana = null;
        Esperar(() => (ana = Object.FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None).FirstOrDefault(j => !j.isLocalPlayer)) != null);
        ana.CmdAsignarDatos(2, 1, 40, "Mapa_1_1", 1000, 2000, 1);
        var vidaAna = ana.GetComponent<JugadorVida>();
        Esperar(() => vidaAna.hp == 1000);

        ApuntarA(ana.transform, 2f);
        Ordenes("clic BtnBalas", "clic BtnMunTipo3", "tecla F");
        Esperar(() => vidaAna.hp > 1000);
        // cura_hp 1500 con la habilidad de cura base (1500/1500).
        Assert.Equal(2000, vidaAna.hp);
        Assert.Equal(4, combate.StockTipo(3));
        Esperar(() => Post("get_recursos.php", ("id_usuario", "1")).Contains("\"3\":4"));
        Assert.Empty(errores);
    }
}
