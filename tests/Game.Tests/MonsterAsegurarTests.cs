/*
 * Checks that MonsterAsegurar.EnServidor adds a MonsterSpawner to the NetworkManager only once the
 * server is running, and that repeated calls still leave exactly one.
 */
using Mirror;
using UnityEngine;
using Xunit;

public class MonsterAsegurarTests : Entorno
{
    public override void Dispose()
    {
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        base.Dispose();
    }

    [Fact]
    public void EnServidorPoneUnSoloSpawnerEnElNetworkManager()
    {
        var go = new GameObject("NetworkManager");
        // Built inactive so dontDestroyOnLoad can be turned off before the component's Awake runs
        // on activation, letting DescargarEscena remove it in Dispose.
        go.SetActive(false);
        go.AddComponent<NetworkManager>().dontDestroyOnLoad = false;
        go.SetActive(true);
        MonsterAsegurar.EnServidor();
        Assert.Null(go.GetComponent<MonsterSpawner>());

        NetworkManager.singleton.StartServer();
        MonsterAsegurar.EnServidor();
        MonsterAsegurar.EnServidor();

        Assert.Single(Object.FindObjectsByType<MonsterSpawner>(FindObjectsSortMode.None));
        Assert.NotNull(go.GetComponent<MonsterSpawner>());
    }
}
