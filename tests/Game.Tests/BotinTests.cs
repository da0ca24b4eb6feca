using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Loot and rewards: sparkles, chests and keys, loot skins, kill rewards, against the web-service stand-in.</summary>
public class BotinTests : PartidaConBackend
{
    [Fact]
    public void UnBrilloTocadoPagaSuPremioYDesaparece()
    {
        var barco = ServidorConBarco();
        int antes = Recurso("oro") + Recurso("exp") + Recurso("perlas");
        var brillo = Todos<Brillo>().First(b => b.mapa == "Mapa_1_1");

        barco.transform.position = brillo.transform.position;
        Esperar(() => brillo == null);
        Assert.True(Recurso("oro") + Recurso("exp") + Recurso("perlas") > antes);
    }

    [Fact]
    public void CadaCofreGastaUnaLlaveYSinLlaveNoSeAbre()
    {
        var barco = ServidorConBarco();
        var recompensas = barco.GetComponent<JugadorRecompensas>();
        var cofres = Todos<Cofre>().Where(c => c.mapa == "Mapa_1_1" && !c.esEvento).Take(2).ToArray();
        // Como el cliente al aparecer su barco: manda su id y el servidor lee sus llaves (la cuenta nueva trae una).
        recompensas.CmdAsignarID(1);
        Esperar(() => recompensas.llaves == 1);

        barco.transform.position = cofres[0].transform.position;
        Esperar(() => cofres[0] == null);
        Assert.Equal(0, recompensas.llaves);

        barco.transform.position = cofres[1].transform.position;
        Cuadros(60);
        Assert.True(cofres[1] != null);
        // Con una llave nueva (p. ej. comprada) el mismo cofre ya se abre.
        Post("admin.php", ("accion", "aviso"), ("tipo", "premio"), ("id_usuario", "1"), ("recurso", "llaves"), ("cantidad", "1"));
        Esperar(() => cofres[1] == null);
        Assert.Equal(0, Recurso("llaves"));
    }

    [Fact]
    public void HundirUnNpcGuardaSuBotinEnLaCuenta()
    {
        var barco = ServidorConBarco();
        var npc = Todos<NPCBarco>().First(EnMapa11);   // Balandro pirata: 20–60 de oro, 15 de EXP
        int oro = Recurso("oro");
        barco.transform.position = npc.transform.position + new Vector3(3f, 0f, 0f);

        npc.RecibirDanio(npc.hpMax, barco.gameObject);
        Esperar(() => Recurso("exp") == 15);
        Assert.InRange(Recurso("oro") - oro, 20, 60);
    }

    [Fact]
    public void LasSkinsDelPanelSeVenEnCofresYBrillos()
    {
        Entrar();
        Esperar(() => LootVisualCatalogo.Instance != null && LootVisualCatalogo.Instance.Listo);
        Cuadros(5);
        var cofre = Todos<Cofre>().First(c => !c.esEvento && c.isClient);
        var brillo = Todos<Brillo>().First(b => b.isClient);

        // El cofre muestra la hoja publicada (obtener_loot_visual.php → uploads/loot/cofre.png) y su destello #FFD060.
        Assert.NotEqual(cofre.GetComponent<LootVisualFallback>().spriteOriginal, cofre.GetComponent<SpriteRenderer>().sprite);
        ColorUtility.TryParseHtmlString("#FFD060", out Color dorado);
        Assert.True(dorado == cofre.GetComponent<LootDestellos>().colorBase);
        // El brillo con sprite propio conserva el suyo; solo toma el destello del panel.
        Assert.Equal(brillo.GetComponent<LootVisualFallback>().spriteOriginal, brillo.GetComponent<SpriteRenderer>().sprite);
        Assert.Equal(1.2f, brillo.GetComponent<LootDestellos>().tamano, 3);
    }
}
