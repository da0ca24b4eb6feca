using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>Jobs 31–33: cannonballs, rockets and harpoons as a player fires them at sea.</summary>
public class DisparoTests : MarPrueba
{
    // Balandros de 2000 de vida: un cohete (900) no los hunde.
    public DisparoTests() : base(d => d["npcs"][0]["hp"] = 2000) { }

    [Fact]
    public void BalaDeHierroElegidaEnElHudGolpeaAlNpcGastaUnaYNoRepiteAntesDeTresSegundos()
    {
        Entrar();
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        var combate = Yo.GetComponent<JugadorCombate>();
        Esperar(() => combate.StockTipo(1) == 50);
        Ordenes("clic BtnBalas", "clic BtnMunTipo1", "tecla F");
        Esperar(() => npc.hp < npc.hpMax);
        float primero = Time.time;
        // Chalupa: 40 de base, ×1.2 de la bala de hierro, ±5 %.
        Golpe(npc.hpMax - npc.hp, 46, 50);
        Assert.Equal(49, combate.StockTipo(1));
        Esperar(() => Post("get_recursos.php", ("id_usuario", "1")).Contains("\"stock_balas\":{\"1\":49"));

        // El disparo automático sigue, con la puerta de 3 s del servidor.
        int tras1 = npc.hp;
        Time.timeScale = 4f;
        Esperar(() => npc.hp < tras1);
        Assert.True(Time.time - primero >= 3f);
        Assert.Equal(48, combate.StockTipo(1));
        Assert.Empty(errores);
    }

    [Fact]
    public void ElCoheteConLaTeclaGolpeaGastaUnoYEntraEnEnfriamiento()
    {
        Entrar();
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        var combate = Yo.GetComponent<JugadorCombate>();
        Esperar(() => combate.cntCohete == 5);
        Ordenes("tecla Q");
        Esperar(() => npc.hp < npc.hpMax);
        // El cohete hace su daño fijo (900), sin variación ni bonos.
        Assert.Equal(npc.hpMax - 900, npc.hp);
        Assert.Equal(4, combate.cntCohete);
        Assert.InRange(combate.cdCoheteSegundos, 1, 10);

        Ordenes("tecla Q");
        Motor.Cuadro();
        Assert.StartsWith("Cohete en cooldown", NotificationManager.instance.textoNotificacion.text);
        Assert.Equal(4, combate.cntCohete);
        Esperar(() => Post("get_recursos.php", ("id_usuario", "1")).Contains("\"cohete\":4"));
        // La temporada cuenta el cohete (misión «cohete»), en el envío agrupado de cada 3 s.
        Esperar(() => System.Text.RegularExpressions.Regex.IsMatch(Get("temporada_estado.php?id_usuario=1"), "\"tipo\":\"cohete\"[^}]*\"progreso\":1,"), 6);
        Assert.Empty(errores);
    }

    [Fact]
    public void ConArponDeBronceElegidoYAtaqueSeCazaAlKrakenConElDanioDelCatalogo()
    {
        Entrar("Mapa_1_2");
        Monster kraken = null;
        Esperar(() => (kraken = Object.FindObjectsByType<Monster>(FindObjectsSortMode.None).FirstOrDefault(m => m.mapaActual == "Mapa_1_2")) != null);
        ApuntarA(kraken.transform);
        var combate = Yo.GetComponent<JugadorCombate>();
        Esperar(() => combate.cntArponBronce == 10);

        // Sin arpón elegido el ataque no sale.
        Ordenes("tecla F");
        Motor.Cuadro();
        Assert.Equal("Elige un arpón (Bronce/Plata/Oro).", NotificationManager.instance.textoNotificacion.text);
        Ordenes("clic BtnArpones", "clic BtnArpBronce", "tecla F");
        Esperar(() => kraken.hp < kraken.hpMax);
        Assert.Equal(kraken.hpMax - 40, kraken.hp);
        Assert.Equal(9, combate.cntArponBronce);
        Esperar(() => Post("get_recursos.php", ("id_usuario", "1")).Contains("\"arpon_bronce\":9"));
        Assert.Empty(errores);
    }
}
