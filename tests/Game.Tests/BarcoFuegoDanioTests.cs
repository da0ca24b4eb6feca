/*
 * Tests BarcoFuegoDanio, which ties a ship's speed and its smoke and fire effects to remaining
 * health. The first test walks hp from full down to zero and checks that the speed multiplier
 * never rises and never reaches zero. The second builds a ship with a hull sprite and steps
 * ActualizarPorVida through 80%, 50%, 20%, 10% and 0% of 1000. After each step it counts particles
 * and checks the glow child, including the cases of a hidden hull and a call to Apagar.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class BarcoFuegoDanioTests : Entorno
{
    [Fact]
    public void LaVelocidadBajaConLaVidaSinLlegarACero()
    {
        Assert.Equal(1f, BarcoFuegoDanio.MultVelocidadPorVida(1000, 1000));
        // A maximum of 0 also yields full speed.
        Assert.Equal(1f, BarcoFuegoDanio.MultVelocidadPorVida(0, 0));
        float previo = 1f;
        // There are 101 samples (1000, 990, … 0), and even at hp 0 the multiplier must stay above
        // zero.
        for (int hp = 1000; hp >= 0; hp -= 10)
        {
            float m = BarcoFuegoDanio.MultVelocidadPorVida(hp, 1000);
            Assert.True(m <= previo && m > 0f, "hp " + hp + ": " + m);
            previo = m;
        }
        // The drop is strict: 10% is slower than 50%, and 50% is already below full.
        Assert.True(BarcoFuegoDanio.MultVelocidadPorVida(100, 1000) < BarcoFuegoDanio.MultVelocidadPorVida(500, 1000));
        Assert.True(BarcoFuegoDanio.MultVelocidadPorVida(500, 1000) < 1f);
    }

    [Fact]
    public void HumoYFuegoSegunElUmbralDeVida()
    {
        var barco = new GameObject("BarcoPrueba");
        var casco = barco.AddComponent<SpriteRenderer>();
        casco.sprite = Sprite.Create(new Texture2D(100, 100), new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f), 100f);
        // Particulas counts only FxParticula renderers at order 7000 or higher, so this order sets
        // apart this ship's particles from any others in the scene.
        casco.sortingOrder = 7000;
        try
        {
            var fuego = BarcoFuegoDanio.Asegurar(barco.transform);
            int Particulas() => Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None)
                .Count(sr => sr.name == "FxParticula" && sr.sortingOrder >= 7000);
            bool Brillo() => barco.GetComponentsInChildren<SpriteRenderer>().Any(sr => sr.name == "FxFuegoDanio" && sr.enabled);

            fuego.ActualizarPorVida(800, 1000);
            // Particles are counted only after a frame runs.
            Motor.Cuadro();
            Assert.Equal(0, Particulas());
            Assert.False(Brillo());

            // Media vida: humo, todavía sin llamas.
            fuego.ActualizarPorVida(500, 1000);
            Motor.Cuadro();
            Assert.True(Particulas() > 0);
            Assert.False(Brillo());

            fuego.ActualizarPorVida(200, 1000);
            // At 20% the glow turns on right away, with no frame needed.
            Assert.True(Brillo());
            // Barco oculto (niebla): sin fuego a la vista.
            casco.enabled = false;
            fuego.ActualizarPorVida(200, 1000);
            Assert.False(Brillo());
            casco.enabled = true;
            fuego.ActualizarPorVida(100, 1000);
            Assert.True(Brillo());

            // After Apagar, further updates, even at 100 and at 0 hp, leave the glow off.
            fuego.Apagar();
            Assert.False(Brillo());
            fuego.ActualizarPorVida(100, 1000);
            fuego.ActualizarPorVida(0, 1000);
            Assert.False(Brillo());
        }
        finally { Object.DestroyImmediate(barco); }
    }
}
