using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>A target picked from the console's list, cannonballs, rockets and harpoons as a player
/// fires them at sea, the damage that the server posts with its PEL, and the target's combat bar.</summary>
public class DisparoTests : CombateBase
{
    // Balandros de 2000 de vida: un cohete (900) no los hunde.
    public DisparoTests() : base(d => d["npcs"][0]["hp"] = 2000) { }

    [Fact]
    public void VerListaElBalandroALaVistaConSuVidaYSitioYMarConEseSitioLoApunta()
    {
        Zarpar();
        NPCBarco npc = Npc();
        Yo.transform.position = npc.transform.position + new Vector3(2f, 0f, 0f);
        Match linea = null;
        Esperar(() =>
        {
            var pantalla = new System.IO.StringWriter();
            var antes = System.Console.Out;
            System.Console.SetOut(pantalla);
            try { Ordenes("ver"); } finally { System.Console.SetOut(antes); }
            linea = Regex.Match(pantalla.ToString(), @"en el mar \[Balandro pirata 2000/2000\] (-?[\d.]+) (-?[\d.]+)");
            return linea.Success;
        });
        Ordenes("mar " + linea.Groups[1].Value + " " + linea.Groups[2].Value);
        Esperar(() => Combate.objetivoActual == npc.gameObject);
        Assert.Empty(errores);
    }

    [Fact]
    public void BalaDeHierroElegidaEnElHudGolpeaAlNpcGastaUnaYNoRepiteAntesDeTresSegundos()
    {
        Zarpar();
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Esperar(() => Combate.StockTipo(1) == 50);
        Ordenes("clic BtnBalas", "clic BtnMunTipo1", "tecla F");
        Esperar(() => npc.hp < npc.hpMax);
        float primero = Time.time;
        // Chalupa: 40 de base, ×1.2 de la bala de hierro, ±5 %.
        Golpe(npc.hpMax - npc.hp, 46, 50);
        Assert.Equal(49, Combate.StockTipo(1));
        Esperar(() => Stock(1) == 49);

        // El disparo automático sigue, con la puerta de 3 s del servidor.
        int tras1 = npc.hp;
        Esperar(() => npc.hp < tras1);
        Assert.True(Time.time - primero >= 3f);
        Assert.Equal(48, Combate.StockTipo(1));
        Assert.Empty(errores);
    }

    [Fact]
    public void ElCoheteConLaTeclaGolpeaGastaUnoYEntraEnEnfriamiento()
    {
        Zarpar();
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Esperar(() => Combate.cntCohete == 5);
        Ordenes("tecla Q");
        Esperar(() => npc.hp < npc.hpMax);
        // El cohete hace su daño fijo (900), sin variación ni bonos.
        Assert.Equal(npc.hpMax - 900, npc.hp);
        Assert.Equal(4, Combate.cntCohete);
        Assert.InRange(Combate.cdCoheteSegundos, 1, 10);

        Ordenes("tecla Q");
        Assert.StartsWith("Cohete en cooldown", NotificationManager.instance.textoNotificacion.text);
        Assert.Equal(4, Combate.cntCohete);
        Esperar(() => Recurso("cohete") == 4);
        // La temporada cuenta el cohete (misión «cohete»), en el envío agrupado de cada 3 s.
        Esperar(() => Get("temporada_estado.php?idUsuario=1")["misiones"].AsArray()
            .Any(m => (string)m["tipo"] == "cohete" && (int)m["progreso"] == 1));
        Assert.Empty(errores);
    }

    [Fact]
    public void ConArponDeBronceElegidoYAtaqueSeCazaAlKrakenConElDanioDelCatalogo()
    {
        Zarpar("Mapa_1_2");
        Monster kraken = null;
        Esperar(() => (kraken = Object.FindObjectsByType<Monster>(FindObjectsSortMode.None).FirstOrDefault(m => m.mapaActual == "Mapa_1_2")) != null);
        ApuntarA(kraken.transform);
        Esperar(() => Combate.cntArponBronce == 10);

        // Sin arpón elegido el ataque no sale.
        Ordenes("tecla F");
        Assert.Equal("Elige un arpón (Bronce/Plata/Oro).", NotificationManager.instance.textoNotificacion.text);
        Ordenes("clic BtnArpones", "clic BtnArpBronce", "tecla F");
        Esperar(() => kraken.hp < kraken.hpMax);
        Assert.Equal(kraken.hpMax - 40, kraken.hp);
        Assert.Equal(9, Combate.cntArponBronce);
        Esperar(() => Recurso("arpon_bronce") == 9);
        Assert.Empty(errores);
    }

    [Fact]
    public void ElDanioDeUnCoheteSumaSuPelYAlPasarElUmbralSubeAGoleta()
    {
        // 480 PEL: a 20 de la Goleta (500).
        Zarpar(antesDelLogin: () => Post("guardar_recompensa.php", ("id_usuario", "1"), ("pel", "480")));
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Ordenes("tecla Q");
        // 900 de cohete pesan ×2 en el registro: 1800 de daño, 27 PEL.
        var datos = Yo.GetComponent<JugadorDatos>();
        Esperar(() => datos.elite == 2 && GuardadoTemporal.elite == 2);
        Assert.Equal(507, GuardadoTemporal.pel);
        Assert.Equal(507, SessionManager.instance.pel);
        Assert.Equal(507, Recurso("pel"));
        Assert.Empty(errores);
    }

    [Fact]
    public void AlDispararLaBarraDeCombateMuestraElObjetivoYSuVida()
    {
        Zarpar();
        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Ordenes("tecla F");
        CombatHUD barra = null;
        Esperar(() => (barra = Object.FindObjectsByType<CombatHUD>(FindObjectsSortMode.None)
            .FirstOrDefault(h => h.gameObject.activeInHierarchy && h.nombreTexto != null && h.nombreTexto.text == "Balandro pirata")) != null
            && barra.vidaTexto.text == $"{npc.hp:N0} / 2,000" && npc.hp < 2000);
        Assert.Empty(errores);
    }
}
