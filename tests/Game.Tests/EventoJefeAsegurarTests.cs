/*
 * Checks that the boss-event setup call does nothing while no server runs, and that once a server
 * is started it creates one EventoJefeServidor running as server and one EventoJefePollServidor,
 * even when called twice.
 */
using Mirror;
using UnityEngine;
using Xunit;

public class EventoJefeAsegurarTests : Entorno
{
    public override void Dispose()
    {
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        base.Dispose();
    }

    [Fact]
    public void EnServidorSpawneaElEventoYSuPollUnaSolaVez()
    {
        // With no NetworkManager or server yet, the call must leave no event instance.
        EventoJefeAsegurar.EnServidor();
        Assert.Null(EventoJefeServidor.Instance);

        var go = new GameObject("NetworkManager");
        // Adding the component to an inactive object delays its Awake until SetActive(true), so
        // dontDestroyOnLoad is already false when it runs.
        go.SetActive(false);
        go.AddComponent<NetworkManager>().dontDestroyOnLoad = false;
        go.SetActive(true);
        NetworkManager.singleton.StartServer();
        EventoJefeAsegurar.EnServidor();
        // The repeated call is what the single-instance assertions below test.
        EventoJefeAsegurar.EnServidor();

        var eventos = Object.FindObjectsByType<EventoJefeServidor>(FindObjectsSortMode.None);
        Assert.Single(eventos);
        Assert.True(eventos[0].isServer);
        Assert.Single(Object.FindObjectsByType<EventoJefePollServidor>(FindObjectsSortMode.None));
    }
}
