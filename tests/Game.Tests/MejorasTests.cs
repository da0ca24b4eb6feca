/*
 * Runs a combat scene whose seed gives the NPC 5000 HP, the account 400000 gold and skill levels
 * rocket 3 and lookout 5, then checks the range and rocket damage those levels give. A second test
 * buys eight gold decks (item 15) before login and checks the raised max HP and the 8% damage
 * bonus.
 */
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

/// <summary>Skill levels (obtener_habilidades.php) and the ship's decks (obtener_cubiertas.php) turned into
/// stats on the server and the client.</summary>
public class MejorasTests : CombateBase
{
    public MejorasTests() : base(d =>
    {
        d["npcs"][0]["hp"] = 5000;
        d["cuenta_inicial"]["oro"] = 400000;
        d["cuenta_inicial"]["habilidades"] = new JsonObject { ["cohete"] = 3, ["vigia"] = 5 };
    }) { }

    [Fact]
    public void ConVigiaNivel5SeDisparaDesdeMasLejosYElCoheteNivel3Hace1050()
    {
        Zarpar();
        var hab = Yo.GetComponent<JugadorHabilidades>();
        Esperar(() => hab.nivelVigia == 5 && hab.nivelCohete == 3);
        // Lookout 5 lifts firing range to 4.7, up from the base 3.5 noted below.
        Assert.Equal(4.7f, JugadorHabilidades.RangoDisparoDe(hab));

        // A 4.3: fuera del alcance base (3.5), dentro del de vigía 5.
        NPCBarco npc = Npc();
        ApuntarA(npc.transform, 4.3f);
        Assert.True(Combate.ObjetivoEnRangoDisparo);
        Ordenes("tecla Q");
        Esperar(() => npc.hp < npc.hpMax);
        Assert.Equal(5000 - 1050, npc.hp);
        Assert.Empty(errores);
    }

    [Fact]
    public void OchoCubiertasDeOroSubenLaVidaYElDanioUn8PorCiento()
    {
        // Bought on the service before login, so the ship loads with the decks.
        Zarpar(antesDelLogin: () => Assert.Contains("Compra exitosa", Post("comprar_recurso.php", ("id_usuario", "1"), ("idItem", "15"), ("unidades", "8")).ToJsonString()));
        var cubiertas = Yo.GetComponent<JugadorCubiertas>();
        var vida = Yo.GetComponent<JugadorVida>();
        // 2160 is the max HP with the decks; MultDanio holds only the extra fraction (0.08), not
        // the whole multiplier.
        Esperar(() => vida.HpMax == 2160);
        Assert.Equal(0.08f, cubiertas.MultDanio, 3);

        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        Ordenes("tecla Q");
        Esperar(() => npc.hp < npc.hpMax);
        Assert.Equal(5000 - 1134, npc.hp);   // cohete nivel 3 (1050) ×1.08
        Assert.Empty(errores);
    }
}
