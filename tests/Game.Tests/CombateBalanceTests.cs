/*
 * Checks CombateBalance's combat formulas against fixed numbers, with no scene or network: plate
 * reduction, ammo-class multipliers, harpoon range, and the rocket's arc and launch point.
 */
using UnityEngine;
using Xunit;

public class CombateBalanceTests
{
    /// <summary>
    /// 0 stays 0 while 1 stays 1, so the minimum of one only applies to a non-zero hit.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    [InlineData(7, 5)]
    public void PlacasQuitanUnQuintoConMinimoUno(int golpe, int esperado)
    {
        Assert.Equal(esperado, CombateBalance.DanioTrasPlacas(golpe));
    }

    [Theory]
    [InlineData(1, 2f)]
    [InlineData(2, 1.2f)]
    [InlineData(3, 1f)]
    [InlineData(4, 2f)]
    public void MultiplicadorPelPorClaseDeMunicion(int clase, float esperado)
    {
        Assert.Equal(esperado, CombateBalance.MultPelRegistroPorClase(clase));
    }

    [Fact]
    public void ArponUsaAlcanceDelJugadorSinRangoYNuncaBajaDelMinimo()
    {
        // An input of 0 takes 7.5 × 0.45, and an input of 4 lands on the 2.5 floor.
        Assert.Equal(7.5f * 0.45f, CombateBalance.RangoArponDe(0f), 4);
        Assert.Equal(2.5f, CombateBalance.RangoArponDe(4f));
    }

    [Fact]
    public void ArcoDelCoheteCreceConLaDistanciaEntreSusTopes()
    {
        // The height is clamped between 1.2 and 3.5. A 50-unit gap along z still gives the 1.2
        // floor, so only x and y count.
        Assert.Equal(1.2f, CombateBalance.AlturaArcoCohete(Vector3.zero, new Vector3(1, 0, 50)));
        Assert.Equal(2.2f, CombateBalance.AlturaArcoCohete(Vector3.zero, new Vector3(10, 0, 0)), 4);
        Assert.Equal(3.5f, CombateBalance.AlturaArcoCohete(Vector3.zero, new Vector3(0, 40, 0)));
        Vector3 c = CombateBalance.ControlArcoCohete(Vector3.zero, new Vector3(10, 0, 0));
        // At t = 0.5 the curve's y is half the control point's y, because both ends sit at y 0.
        // The control y is therefore 4.4.
        Assert.Equal(2.2f, CombateBalance.BezierCuadratica(Vector3.zero, c, new Vector3(10, 0, 0), 0.5f).y, 4);
    }

    [Fact]
    public void OrigenDelCoheteSeAdelantaHaciaElObjetivo()
    {
        Assert.Equal(new Vector3(0.1f, 0, 0), CombateBalance.OrigenCohete(new Vector3(0.1f, 0, 0), new Vector3(0.2f, 0, 0)));
        // The origin moves 0.55 along x toward the target, and z keeps the origin's 3. A target
        // only 0.1 away leaves the origin unchanged.
        Assert.Equal(new Vector3(0.55f, 0, 3), CombateBalance.OrigenCohete(new Vector3(0, 0, 3), new Vector3(10, 0, 7)));
    }
}
