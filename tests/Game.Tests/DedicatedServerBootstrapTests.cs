/*
 * Checks that, in batch mode, DedicatedServerBootstrap moves from the login scene to mapa and
 * starts the server, under both headless start modes. The bootstrap's
 * [RuntimeInitializeOnLoadMethod] hooks are invoked by reflection, as at startup, before login
 * loads. Anotar keeps every message that is not a plain Log, so any warning or error fails the
 * test.
 */
using System.Collections.Generic;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class DedicatedServerBootstrapTests : Entorno
{
    readonly List<string> avisos = new List<string>();

    public DedicatedServerBootstrapTests()
    {
        Debug.Escrito += Anotar;
    }

    void Anotar(string texto, LogType tipo)
    {
        if (tipo != LogType.Log) avisos.Add(texto);
    }

    public override void Dispose()
    {
        Debug.Escrito -= Anotar;
        // The server is stopped only if it started, so a failed run does not leave it active for
        // later tests.
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        Application.isBatchMode = false;
        SceneManager.Constructores.Remove("login");
        SceneManager.Constructores.Remove("mapa");
        base.Dispose();
    }

    [Theory]
    [InlineData(HeadlessStartOptions.DoNothing)]
    [InlineData(HeadlessStartOptions.AutoStartServer)]
    public void EnBatchModeCargaMapaYArrancaElServidorUnaVez(HeadlessStartOptions modo)
    {
        SceneManager.Constructores["login"] = () => new GameObject("LoginManager");
        SceneManager.Constructores["mapa"] = () =>
        {
            var go = new GameObject("NetworkManager");
            // The object stays inactive while the component is configured. Its Awake therefore
            // only runs on SetActive(true), with the start mode already set.
            go.SetActive(false);
            NetworkManager nm = go.AddComponent<NetworkManager>();
            // Without this, the manager would outlive the scene unload in Dispose.
            nm.dontDestroyOnLoad = false;
            nm.headlessStartMode = modo;
            go.SetActive(true);
        };
        Application.isBatchMode = true;
        // Como el arranque: los ganchos de inicio antes de cargar la primera escena.
        foreach (MethodInfo m in typeof(DedicatedServerBootstrap).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                m.Invoke(null, null);

        SceneManager.CargarAhora("login");
        Motor.Cuadro();
        Motor.Cuadro();

        Assert.Equal("mapa", SceneManager.GetActiveScene().name);
        Assert.True(NetworkServer.active);
        Assert.Empty(avisos);
    }
}
