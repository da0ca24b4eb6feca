/*
 * Checks that the graphics level starts at 2, clamps values outside 0–3, is saved across a
 * PlayerPrefs reload, sets frame rate, vsync and post-processing flags, and raises Cambiada on
 * each SetNivel call.
 */
using UnityEngine;
using Xunit;

public class GraficaCalidadTests : Entorno
{
    [Fact]
    public void ElNivelSeLimitaSeGuardaYFijaLosFpsYElPostFx()
    {
        Assert.Equal(2, GraficaCalidad.Nivel);
        int avisos = 0;
        System.Action alCambiar = () => avisos++;
        GraficaCalidad.Cambiada += alCambiar;
        try
        {
            // 7 is clamped to the top level, 3, which the asserts tie to 120 fps and both
            // post-processing flags on.
            GraficaCalidad.SetNivel(7);
            Assert.Equal(3, GraficaCalidad.Nivel);
            Assert.Equal(120, Application.targetFrameRate);
            Assert.True(GraficaCalidad.UsaPostFX && GraficaCalidad.UsaBloomFuerte);

            GraficaCalidad.SetNivel(-1);
            // Reading back after a reload shows level 0 was written to disk, not only held in
            // memory.
            PlayerPrefs.Recargar();
            Assert.Equal(0, GraficaCalidad.Nivel);
            Assert.Equal(30, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.False(GraficaCalidad.UsaPostFX);
            Assert.Equal(2, avisos);
        }
        finally { GraficaCalidad.Cambiada -= alCambiar; }
    }
}
