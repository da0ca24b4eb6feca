/*
 * Tests localisation: T falls back from English to Spanish and then to the key itself, Item and Tf
 * fill texts, SetLang notifies and saves only on request, Aviso and Db translate free text only in
 * English, and a scan of the game sources checks that every literal key has text in both
 * languages. Dispose puts Spanish back without saving.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class LocTests : Entorno
{
    public override void Dispose()
    {
        Loc.SetLang("es", false);
        base.Dispose();
    }

    [Fact]
    public void SinInglesDaEspanolYSinNingunoDaLaClave()
    {
        Loc.SetLang("en", false);
        Assert.Equal("Exit", Loc.T("menu.salir"));
        Assert.Equal("Clan", Loc.T("clan.bar"));          // fila sin inglés
        Assert.Equal("no.existe", Loc.T("no.existe"));
        Assert.Equal("Gold", Loc.Item("oro"));
        Assert.Equal("cofre_raro", Loc.Item("cofre_raro")); // objeto sin texto: la clave sin prefijo
        Loc.SetLang("es", false);
        Assert.Equal("Salir", Loc.T("menu.salir"));
        Assert.Equal("no.existe", Loc.T("no.existe"));
    }

    [Fact]
    public void TfColocaLosArgumentosEnOrden()
    {
        Loc.SetLang("es", false);
        Assert.Equal("Slot 3: libre en 10 min", Loc.Tf("clan.tower_wait", 3, 10));
        Loc.SetLang("en", false);
        Assert.Equal("You need level 5 to enter Posta.", Loc.Tf("aviso.need_level", 5, "Posta"));
    }

    [Fact]
    public void SetLangAvisaYGuardaSoloSiSePide()
    {
        int avisos = 0;
        Action h = () => avisos++;
        Loc.OnChanged += h;
        try
        {
            Loc.SetLang("en", false);
            Assert.False(Loc.EsEspanol);
            Assert.False(PlayerPrefs.HasKey("idioma"));
            Loc.SetLang("en", true);
            // Both calls notify, even though the second one repeats the current language.
            Assert.Equal(2, avisos);
        }
        finally { Loc.OnChanged -= h; }

        // Como al arrancar de nuevo: preferencias desde disco e idioma sin leer todavía.
        PlayerPrefs.Recargar();
        // Clearing the cached language forces a new read: with "en" saved it is English, and with
        // no prefs it defaults to Spanish.
        typeof(Loc).GetField("_idioma", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Assert.False(Loc.EsEspanol);
        PlayerPrefs.DeleteAll();
        typeof(Loc).GetField("_idioma", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Assert.True(Loc.EsEspanol);
    }

    [Fact]
    public void AvisoYDbTraducenSoloEnIngles()
    {
        Loc.SetLang("es", false);
        Assert.Equal("Fuera de rango.", Loc.Aviso("Fuera de rango."));
        Assert.Equal("Bala de fuego", Loc.Db("Bala de fuego"));
        Loc.SetLang("en", false);
        Assert.Equal("Out of range.", Loc.Aviso("Fuera de rango."));
        // A compound message has both its prefix and its amount translated, while unknown text
        // passes through unchanged.
        Assert.Equal("You opened a chest: You won +5 Gold.", Loc.Aviso("Recogiste un cofre: Has ganado +5 oro."));
        Assert.Equal("Mensaje nuevo del servidor", Loc.Aviso("Mensaje nuevo del servidor"));
        Assert.Equal("Fire shot", Loc.Db("Bala de fuego"));
        Assert.Equal("Gold", Loc.Db("oro"));
        Assert.Equal("Botín raro", Loc.Db("Botín raro"));
    }

    [Fact]
    public void TodaClaveQueUsaElCodigoTieneTexto()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Game.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        var fuentes = Directory.GetFiles(dir, "*.cs", SearchOption.TopDirectoryOnly)
            .Select(File.ReadAllText).ToList();
        // Captures the first string-literal argument of Loc.T and Loc.Tf; keys built at run time
        // are not checked.
        var claves = fuentes.SelectMany(s => Regex.Matches(s, @"Loc\.Tf?\(""([^""]+)""").Select(m => m.Groups[1].Value)).Distinct().ToList();
        var items = fuentes.SelectMany(s => Regex.Matches(s, @"Loc\.Item\(""([^""]+)""").Select(m => m.Groups[1].Value)).Distinct().ToList();
        // Guards against the regex silently matching nothing.
        Assert.True(claves.Count > 150);
        foreach (string idioma in new[] { "es", "en" })
        {
            Loc.SetLang(idioma, false);
            // Failures list language:key so the missing text is named.
            Assert.Empty(claves.Where(k => Loc.T(k) == k).Concat(items.Where(k => Loc.Item(k) == k)).Select(k => idioma + ":" + k));
        }
    }
}
