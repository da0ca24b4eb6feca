/*
 * Checks the selection frame's size: with a scale factor it keeps a fixed world width whatever the
 * target's and parent's scales, and with a negative factor it sizes itself from the target's
 * visible sprite, leaving its own renderer out.
 */
using UnityEngine;
using Xunit;

public class MarcoSeleccionVisualTests : Entorno
{
    /// <summary>
    /// Read from the renderer's bounds, so every parent scale is included.
    /// </summary>
    static float AnchoMundo(GameObject marco) => marco.GetComponent<SpriteRenderer>().bounds.size.x;

    [Fact]
    public void ElMarcoMantieneSuTamanoEnElMundo()
    {
        var flota = new GameObject("Flota");
        // The parent is scaled by 3, so the frame must cancel inherited scale to keep its width.
        flota.transform.localScale = new Vector3(3f, 3f, 1f);
        var barco = new GameObject("Barco");
        barco.transform.SetParent(flota.transform, false);
        try
        {
            var marco = MarcoSeleccionVisual.Crear(barco.transform, 1f);
            Assert.Equal("MarcoSeleccionado", marco.name);
            float ancho = AnchoMundo(marco);
            Assert.InRange(ancho, 1.5f, 2.2f);

            barco.transform.localScale = new Vector3(0.4f, 0.4f, 1f);
            MarcoSeleccionVisual.AjustarEscalaMundo(marco, barco.transform, 1f);
            Assert.Equal(ancho, AnchoMundo(marco), 3);
            MarcoSeleccionVisual.AjustarEscalaMundo(marco, barco.transform, 2f);
            // Doubling the factor from 1 to 2 doubles the world width.
            Assert.Equal(ancho * 2f, AnchoMundo(marco), 3);
        }
        finally { Object.DestroyImmediate(flota); }
    }

    [Fact]
    public void SinEscalaSigueLoQueSeVeDelObjetivo()
    {
        var monstruo = new GameObject("Monstruo");
        var sr = monstruo.AddComponent<SpriteRenderer>();
        // 100 px at 100 pixels per unit is a 1-unit sprite; at scale 4 it shows 4 units, so the
        // frame is expected at 4 × 1.15 = 4.6.
        sr.sprite = Sprite.Create(new Texture2D(100, 100), new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f), 100f);
        monstruo.transform.localScale = new Vector3(4f, 4f, 1f);
        try
        {
            // A negative factor selects sizing from the target's visible bounds.
            var marco = MarcoSeleccionVisual.Crear(monstruo.transform, -1f);
            float ancho = AnchoMundo(marco);
            Assert.Equal(4f * 1.15f, ancho, 3);
            // El propio marco no cuenta: reajustar cada cuadro no lo hace crecer.
            for (int i = 0; i < 3; i++) MarcoSeleccionVisual.AjustarEscalaMundo(marco, monstruo.transform);
            Assert.Equal(ancho, AnchoMundo(marco), 3);
        }
        finally { Object.DestroyImmediate(monstruo); }
    }
}
