/*
 * Checks the water ripple effect on a map: which sprite layers get the Oleaje component, that
 * applying twice does not add a second one, that the rippling colour stays within about 5% of the
 * renderer's tint and follows a new tint, and that batch mode adds nothing. Each test builds its
 * layers under a fresh Mapa_1_1 transform, which Dispose destroys after resetting batch mode.
 */
using System.Threading;
using UnityEngine;
using Xunit;

public class MarAguaFXTests : Entorno
{
    /// <summary>
    /// Parent of every layer Capa makes; destroyed in Dispose so no layer outlives its test.
    /// </summary>
    readonly Transform mapa = new GameObject("Mapa_1_1").transform;

    public override void Dispose()
    {
        // Reset first so the batch-mode test does not switch the effect off for later tests.
        Application.isBatchMode = false;
        Object.DestroyImmediate(mapa.gameObject);
        base.Dispose();
    }

    /// <summary>
    /// Makes a child sprite layer of mapa with the given name, tag and starting colour; the tests
    /// match one layer by the name Mar and another by the tag Mar.
    /// </summary>
    SpriteRenderer Capa(string nombre, string tag, Color color)
    {
        var go = new GameObject(nombre, typeof(SpriteRenderer)) { tag = tag };
        go.transform.SetParent(mapa, false);
        var sr = go.GetComponent<SpriteRenderer>();
        sr.color = color;
        return sr;
    }

    /// <summary>
    /// Each channel may sit about 5% either side of the tint, e.g. r 0.55 allows 0.522 to 0.578;
    /// alpha must match exactly.
    /// </summary>
    static void CercaDe(Color tinte, Color real)
    {
        Assert.InRange(real.r, tinte.r * 0.949f, tinte.r * 1.051f);
        Assert.InRange(real.g, tinte.g * 0.949f, tinte.g * 1.051f);
        Assert.InRange(real.b, tinte.b * 0.949f, tinte.b * 1.051f);
        Assert.Equal(tinte.a, real.a);
    }

    static void Cuadros(int n)
    {
        // The short sleep lets real time pass between frames, so each frame sees some elapsed
        // time.
        for (int i = 0; i < n; i++) { Thread.Sleep(15); Motor.Cuadro(); }
    }

    [Fact]
    public void ElMarOndulaAlrededorDeSuTinteYSigueAlNuevoTinte()
    {
        var calma = new Color(0.55f, 0.9f, 0.8f, 1f);
        var mar = Capa("Mar", "Untagged", calma);
        var marTag = Capa("Fondo", "Mar", Color.white);
        var arena = Capa("Arena", "Untagged", new Color(0.9f, 0.8f, 0.6f, 1f));

        MarAguaFX.AplicarEnMapa(mapa);
        MarAguaFX.AplicarEnMapa(mapa);   // el mapa se vuelve a activar: no se duplica
        Assert.Single(mar.GetComponents<MarAguaFX.Oleaje>());
        Assert.NotNull(marTag.GetComponent<MarAguaFX.Oleaje>());
        Assert.Null(arena.GetComponent<MarAguaFX.Oleaje>());

        // After ten frames the sea is still near its tint, while the sand, which has no Oleaje,
        // keeps its exact colour.
        Cuadros(10);
        CercaDe(calma, mar.color);
        Assert.Equal(new Color(0.9f, 0.8f, 0.6f, 1f), arena.color);

        // Otro tipo de mar pinta el renderer: el oleaje sigue desde ese color, no vuelve al anterior.
        var tormenta = new Color(0.42f, 0.5f, 0.6f, 1f);
        mar.color = tormenta;
        MarAguaFX.AplicarEnMapa(mapa);
        Cuadros(10);
        CercaDe(tormenta, mar.color);
    }

    [Fact]
    public void ElServidorDedicadoNoAnimaElAgua()
    {
        // Set before AplicarEnMapa so it is in force when the effect is applied; batch mode stands
        // for the dedicated server here.
        Application.isBatchMode = true;
        var mar = Capa("Mar", "Untagged", Color.white);
        MarAguaFX.AplicarEnMapa(mapa);
        Assert.Null(mar.GetComponent<MarAguaFX.Oleaje>());
    }
}
