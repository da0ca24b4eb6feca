using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Gives each test its own data folder (PlayerPrefs, persistentDataPath) so saved state never leaks between tests.</summary>
public abstract class Entorno : IDisposable
{
    protected Entorno()
    {
        Application.CarpetaDatos = Path.Combine(Path.GetTempPath(), "juego-pruebas-" + Guid.NewGuid().ToString("N"));
        PlayerPrefs.Recargar();
    }

    public virtual void Dispose()
    {
        if (Mirror.NetworkServer.active || Mirror.NetworkClient.active) Mirror.NetworkManager.singleton?.StopHost();
        Motor.DestruirTodo();
        try { Directory.Delete(Application.CarpetaDatos, true); } catch (IOException) { }
        PlayerPrefs.Recargar();
    }
}
