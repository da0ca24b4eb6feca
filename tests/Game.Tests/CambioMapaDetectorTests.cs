/*
 * Tests CambioMapaDetector together with GestorMapas. A ship tagged Player, with a collider and a
 * JugadorDatos on Mapa_1_1, is set as Mirror's local player through reflection. Each Tocar builds
 * a border detector under the map and delivers the trigger by hand. The test then reads the
 * destination and direction that the manager stores. Dispose clears the local player and the
 * manager instance and hides the loading curtain.
 */
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;

public class CambioMapaDetectorTests : Entorno
{
    readonly GestorMapas _gestor;
    readonly GameObject _barco = new GameObject("Jugador") { tag = "Player" };
    readonly GameObject _mapa = new GameObject("Mapa_1_1");

    public CambioMapaDetectorTests()
    {
        // Sin cuadros: GestorMapas.Start pediría los mapas al servicio web.
        _gestor = new GameObject("Mapas").AddComponent<GestorMapas>();
        // Detectors are placed under this object, which has the same name as the ship's
        // mapaActual.
        _mapa.transform.SetParent(_gestor.transform, false);
        _barco.AddComponent<CircleCollider2D>();
        _barco.AddComponent<JugadorDatos>().mapaActual = "Mapa_1_1";
        // With level 1 unlocked, the upward neighbour is refused and the right-hand one is
        // allowed.
        GuardadoTemporal.nivelDesbloqueado = 1;
        // The localPlayer property is set through reflection; Dispose sets it back to null so
        // later tests see no local player.
        typeof(NetworkClient).GetProperty(nameof(NetworkClient.localPlayer)).SetValue(null, _barco.GetComponent<NetworkIdentity>());
    }

    public override void Dispose()
    {
        typeof(NetworkClient).GetProperty(nameof(NetworkClient.localPlayer)).SetValue(null, null);
        GestorMapas.instancia = null;
        CargaMundoUI.Ocultar();
        Object.DestroyImmediate(_gestor.gameObject);
        Object.DestroyImmediate(_barco);
        base.Dispose();
    }

    void Tocar(CambioMapaDetector.DireccionBorde dir)
    {
        // Each touch makes a new detector named after its direction; it is destroyed along with
        // the manager.
        var borde = new GameObject("Borde" + dir);
        borde.transform.SetParent(_mapa.transform, false);
        var detector = borde.AddComponent<CambioMapaDetector>();
        detector.direccion = dir;
        // El trigger de física llega como mensaje de Unity; sin cuadros se entrega a mano.
        typeof(CambioMapaDetector).GetMethod("OnTriggerEnter2D", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(detector, new object[] { _barco.GetComponent<CircleCollider2D>() });
    }

    [Fact]
    public void ElBordeViejoAbreLaVentanaDeGestorMapasHaciaElVecino()
    {
        Tocar(CambioMapaDetector.DireccionBorde.Arriba);    // Mapa_3_1 pide nivel 3
        Assert.Null(_gestor.mapaDestinoPendiente);

        Tocar(CambioMapaDetector.DireccionBorde.Derecha);
        // From Mapa_1_1, the right border leads to Mapa_1_2 and is stored as "derecha".
        Assert.Equal("Mapa_1_2", _gestor.mapaDestinoPendiente);
        Assert.Equal("derecha", _gestor.direccionUltima);
    }
}
