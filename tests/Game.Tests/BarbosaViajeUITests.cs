/*
 * Tests the travel requests made through BarbosaViajeUI. The constructor puts a local player on
 * Tortuga_1, adds a GestorMapas without running any frames, and adds an inactive change window.
 * Each test calls the static UI entry points and then reads the manager's pending destination, its
 * last direction and whether the window is active. Dispose clears the static player and manager,
 * hides the loading curtain, and destroys every object, including the canvas that the UI creates
 * by name.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class BarbosaViajeUITests : Entorno
{
    readonly JugadorDatos _jugador;
    readonly GestorMapas _gestor;
    readonly GameObject _ventana = new GameObject("VentanaCambio");

    public BarbosaViajeUITests()
    {
        // With only level 1 unlocked, Mapa_2_1 is refused and Mapa_1_2 is accepted.
        GuardadoTemporal.nivelDesbloqueado = 1;
        _jugador = new GameObject("Jugador").AddComponent<JugadorDatos>();
        _jugador.mapaActual = "Tortuga_1";
        // The tests later change mapaActual on this same instance and expect the outcome to
        // follow, so it must be the registered local player.
        JugadorDatos.localJugador = _jugador;
        // Sin cuadros: GestorMapas.Start pediría los mapas al servicio web.
        _gestor = new GameObject("Mapas").AddComponent<GestorMapas>();
        _ventana.SetActive(false);
        // The window starts inactive, so activeSelf turning true shows that an accepted request
        // opened it.
        _gestor.ventanaCambio = _ventana;
    }

    public override void Dispose()
    {
        // Static references are reset so the next test's constructor does not inherit this test's
        // objects.
        JugadorDatos.localJugador = null;
        GestorMapas.instancia = null;
        CargaMundoUI.Ocultar();
        Object.DestroyImmediate(_jugador.gameObject);
        Object.DestroyImmediate(_gestor.gameObject);
        Object.DestroyImmediate(_ventana);
        // Mostrar creates BarbosaViajeCanvas, which is found by name and destroyed here.
        Object.DestroyImmediate(GameObject.Find("BarbosaViajeCanvas"));
        base.Dispose();
    }

    [Fact]
    public void SoloViajaDesdeTortugaAOtroMapaDelMundoConNivel()
    {
        BarbosaViajeUI.IntentarViajar("Tortuga_1");   // ya está ahí
        BarbosaViajeUI.IntentarViajar("Mapa_9_9");    // no está en la cuadrícula
        BarbosaViajeUI.IntentarViajar("Mapa_2_1");    // pide nivel 2
        // None of the three refused requests leaves a pending destination.
        Assert.Null(_gestor.mapaDestinoPendiente);

        _jugador.mapaActual = "Mapa_1_1";             // Barbosa solo está en las tortugas
        BarbosaViajeUI.IntentarViajar("Mapa_1_2");
        Assert.Null(_gestor.mapaDestinoPendiente);
        Assert.False(_ventana.activeSelf);

        _jugador.mapaActual = "Tortuga_1";
        BarbosaViajeUI.IntentarViajar("Mapa_1_2");
        Assert.Equal("Mapa_1_2", _gestor.mapaDestinoPendiente);
        // A Barbosa trip is recorded with the direction "traslado", not with a border direction.
        Assert.Equal("traslado", _gestor.direccionUltima);
        Assert.True(_ventana.activeSelf);
    }

    [Fact]
    public void ElegirUnaCeldaCierraElPanelYPideElViaje()
    {
        BarbosaViajeUI.Mostrar();
        Transform panel = GameObject.Find("BarbosaViajePanel").transform;
        // The player's current map shows as a cell that cannot be clicked.
        Assert.False(panel.Find("Cuadricula/Celda_Tortuga_1").GetComponent<Button>().interactable);

        panel.Find("Cuadricula/Celda_Tortuga_2").GetComponent<Button>().onClick.Invoke();
        Assert.False(panel.gameObject.activeSelf);
        Assert.Equal("Tortuga_2", _gestor.mapaDestinoPendiente);
    }
}
