/*
 * Tests the static CargaMundoUI curtain. It checks the Bloqueando and Reconectando flags across
 * Mostrar, MostrarReconectando, Progreso and Ocultar, and the text the curtain shows. It also
 * checks that the EsperarMinimoYOcultar coroutine keeps the curtain up for a minimum time. A
 * throwaway MonoBehaviour hosts the coroutine, and frames are pumped in real time with
 * Motor.Cuadro and a Stopwatch. Because the curtain's state is static, Dispose hides it.
 */
using System.Diagnostics;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;

public class CargaMundoUITests : Entorno
{
    /// <summary>
    /// An empty component whose only job is to run the coroutine.
    /// </summary>
    class Anfitrion : MonoBehaviour { }

    public override void Dispose()
    {
        // Hiding here keeps a curtain left up by a failed assert from blocking the next test.
        CargaMundoUI.Ocultar();
        base.Dispose();
    }

    static string TextoCortina() =>
        GameObject.Find("CargaMundoCanvas").transform.Find("Texto").GetComponent<TextMeshProUGUI>().text;

    /// <summary>
    /// Sleeps between frames let real time pass, because the minimum wait is measured in time
    /// rather than frames.
    /// </summary>
    static void CuadrosDurante(double segundos)
    {
        var reloj = Stopwatch.StartNew();
        while (reloj.Elapsed.TotalSeconds < segundos) { Thread.Sleep(20); Motor.Cuadro(); }
    }

    [Fact]
    public void CargaYReconexionBloqueanHastaOcultar()
    {
        CargaMundoUI.Ocultar();
        // Un progreso tardío (precarga de modelos) no vuelve a bloquear el mapa.
        CargaMundoUI.Progreso(60f, "Modelos listos");
        Assert.False(CargaMundoUI.Bloqueando);

        CargaMundoUI.Mostrar();
        Assert.True(CargaMundoUI.Bloqueando);
        Assert.False(CargaMundoUI.Reconectando);

        CargaMundoUI.MostrarReconectando();
        Assert.True(CargaMundoUI.Reconectando);
        // Without an argument, the default reconnect message is shown.
        Assert.Equal("Reconectando...", TextoCortina());
        CargaMundoUI.MostrarReconectando("El servidor de juego no responde.");
        Assert.Equal("El servidor de juego no responde.", TextoCortina());

        // El jugador vuelve a entrar: la cortina pasa a carga normal.
        CargaMundoUI.Mostrar();
        // Mostrar after a reconnect clears Reconectando but keeps the curtain blocking.
        Assert.False(CargaMundoUI.Reconectando);
        Assert.True(CargaMundoUI.Bloqueando);

        CargaMundoUI.MostrarReconectando();
        // Ocultar clears both flags even while reconnecting.
        CargaMundoUI.Ocultar();
        Assert.False(CargaMundoUI.Bloqueando);
        Assert.False(CargaMundoUI.Reconectando);
    }

    [Fact]
    public void EsperarMinimoCuentaDesdeQueLaCortinaAparecio()
    {
        var anfitrion = new GameObject("Anfitrion").AddComponent<Anfitrion>();
        CargaMundoUI.Ocultar();
        CargaMundoUI.Mostrar();
        anfitrion.StartCoroutine(CargaMundoUI.EsperarMinimoYOcultar());
        Motor.Cuadro();
        Assert.True(CargaMundoUI.Bloqueando);
        var reloj = Stopwatch.StartNew();
        // Frames are polled about every 20 ms for up to 5 s; the curtain must drop within that
        // window and only after more than 1 s.
        while (CargaMundoUI.Bloqueando && reloj.Elapsed.TotalSeconds < 5) { Thread.Sleep(20); Motor.Cuadro(); }
        Assert.False(CargaMundoUI.Bloqueando);
        Assert.True(reloj.Elapsed.TotalSeconds > 1.0);

        // Un Mostrar más con la cortina ya visible no reinicia la espera.
        CargaMundoUI.Mostrar();
        // After 1.7 s have passed, the second Mostrar keeps the original start time, so the new
        // coroutine hides the curtain on its first frame.
        CuadrosDurante(1.7);
        CargaMundoUI.Mostrar();
        anfitrion.StartCoroutine(CargaMundoUI.EsperarMinimoYOcultar());
        Motor.Cuadro();
        Assert.False(CargaMundoUI.Bloqueando);
        Object.DestroyImmediate(anfitrion.gameObject);
    }
}
