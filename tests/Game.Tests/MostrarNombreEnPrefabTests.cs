/*
 * Hosts a Mirror server with no automatic players, adds a bare ship as the local player's object
 * and checks its name plate. The plate takes the name from GuardadoTemporal.usuario.
 * SincronizarClanLocal sets the clan id, the [tag] prefix and the clan colour, while clan 0 drops
 * the tag and turns the text white.
 */
using Mirror;
using TMPro;
using UnityEngine;
using Xunit;

public class MostrarNombreEnPrefabTests : Entorno
{
    readonly NetworkManager red;

    public MostrarNombreEnPrefabTests()
    {
        red = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // The test adds the player by hand, so the manager must not create one.
        red.autoCreatePlayer = false;
        red.StartHost();
        Motor.Cuadro();
    }

    public override void Dispose()
    {
        red.StopHost();
        Object.DestroyImmediate(red.gameObject);
        // Cleared so the next test does not inherit the user name.
        GuardadoTemporal.usuario = null;
        Motor.DescargarEscena();
        base.Dispose();
    }

    [Fact]
    public void LaPlacaLlevaElNombreYLaSiglaQueElJugadorLocalMandaAlServidor()
    {
        GuardadoTemporal.usuario = "Ana";
        var barco = new GameObject("Barco");
        barco.AddComponent<NetworkIdentity>();
        MostrarNombreEnPrefab placa = barco.AddComponent<MostrarNombreEnPrefab>();
        // Added for the local connection, so the ship becomes the local player, whose plate sends
        // its name to the server.
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, barco);
        Motor.Cuadro();
        TextMeshPro texto = barco.transform.Find("Placa/Nombre").GetComponent<TextMeshPro>();
        Assert.Equal("Ana", texto.text);
        Assert.Equal("Ana", placa.nombreJugador);

        placa.SincronizarClanLocal(7, "ABC");
        Motor.Cuadro();
        // El servidor enruta el chat de clan con este clanId.
        Assert.Equal(7, placa.clanId);
        Assert.Equal("[ABC] Ana", texto.text);
        Assert.Equal(ClanServicio.ColorTag(7), texto.color);

        // Sin clan no queda sigla aunque llegue una.
        placa.SincronizarClanLocal(0, "ABC");
        Motor.Cuadro();
        Assert.Equal("Ana", texto.text);
        Assert.Equal(Color.white, texto.color);
    }
}
