/*
 * Runs a combat scene with the NPC at 2000 HP to check ammunition. The new account's stocks must
 * reach Combate, and the powder and plate toggles are also saved in HudPrefs. Powder adds to each
 * shot's damage and is spent per shot only while on. The HUD's ammunition list is built from the
 * bullet-type catalogue with ids 1 to 3.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The ammunition a ship carries (stock synced from the web service, powder and plate toggles) and the
/// bullet-type catalogue behind the HUD's ammunition list.</summary>
public class MunicionTests : CombateBase
{
    public MunicionTests() : base(d => d["npcs"][0]["hp"] = 2000) { }

    /// <summary>
    /// Joins the non-empty texts of every TMP label under a button, so a name and a count in
    /// separate children can be checked together.
    /// </summary>
    static string Etiqueta(string boton) =>
        string.Join(" ", GameObject.Find(boton).GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => t != ""));

    [Fact]
    public void AlEntrarElBarcoCargaSuMunicionYLaPolvoraActivadaSumaDanioYSeGasta()
    {
        Zarpar();
        // La cuenta nueva trae 20 de pólvora, 10 placas, 5 cohetes, 10 arpones de bronce y 50/20 balas tipadas.
        Esperar(() => Combate.cntPolvora == 20 && Combate.cntPlacas == 10 && Combate.cntCohete == 5
            && Combate.cntArponBronce == 10 && Combate.StockTipo(1) == 50 && Combate.StockTipo(2) == 20);
        Assert.False(Combate.activoPolvora);
        Assert.Contains("20", Etiqueta("BtnTogglePolvora"));

        Ordenes("clic BtnTogglePolvora", "clic BtnTogglePlacas");
        Esperar(() => Combate.activoPolvora && Combate.activoPlacas);
        Assert.True(HudPrefs.ActivoPolvora && HudPrefs.ActivoPlacas);

        NPCBarco npc = Npc();
        ApuntarA(npc.transform);
        // Key F fires; with powder on, the shot uses one unit.
        Ordenes("tecla F");
        Esperar(() => npc.hp < npc.hpMax);
        // 40 ×1.15 de la pólvora, ±5 %.
        Golpe(npc.hpMax - npc.hp, 44, 48);
        // One shot spends exactly one powder; the HUD label and the service stock follow a few
        // frames later.
        Assert.Equal(19, Combate.cntPolvora);
        Esperar(() => Etiqueta("BtnTogglePolvora").Contains("19"));
        Esperar(() => Recurso("polvora") == 19);

        // Apagada, no suma ni se gasta.
        Ordenes("clic BtnTogglePolvora");
        Esperar(() => !Combate.activoPolvora);
        // No new order is given, because the ongoing attack lands another hit; without the bonus
        // it is 40 ±5%, so 38 to 42.
        int antes = npc.hp;
        Esperar(() => npc.hp < antes);
        Golpe(antes - npc.hp, 38, 42);
        Assert.Equal(19, Combate.cntPolvora);
        Assert.Empty(errores);
    }

    [Fact]
    public void ElCatalogoDeBalasDelServicioArmaLaListaDeMunicionDelHud()
    {
        Zarpar();
        var catalogo = TiposBalaCatalogo.Instance;
        Esperar(() => catalogo.Listo);
        Assert.Equal(new[] { 1, 2, 3 }, catalogo.Tipos.Select(t => t.id));
        Assert.Equal(1.5f, catalogo.Obtener(2).multDanio);
        Assert.True(TiposBalaCatalogo.EsCura(3));
        Assert.False(TiposBalaCatalogo.EsCura(1));

        // Opening the list makes one button per catalogue type, named by its id.
        Ordenes("clic BtnBalas");
        Assert.StartsWith("Bala de hierro", Etiqueta("BtnMunTipo1"));
        Assert.StartsWith("Bala de hueso", Etiqueta("BtnMunTipo2"));
        Assert.StartsWith("Bala reparadora", Etiqueta("BtnMunTipo3"));
        Assert.Empty(errores);
    }
}
