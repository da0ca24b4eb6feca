using System;
using System.IO;
using System.Linq;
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

    /// <summary>The server has put the ship in the water of its map: it hangs from the map's root then.</summary>
    protected static bool EnSuMapa(JugadorDatos barco) =>
        barco.transform.parent != null && MapaRutas.MismoCodigo(barco.transform.parent.name, barco.mapaActual);

    protected static T[] Todos<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    /// <summary>A point of Mapa_1_1 with no loot or ship within reach, where the ship waits without touching anything;
    /// inside the NPCs' patrol box (±32) and away from the map's edges, wherever the ship came out.</summary>
    protected static Vector3 Libre()
    {
        var ocupados = Todos<Brillo>().Select(b => b.transform.position).Concat(Todos<Cofre>().Select(c => c.transform.position))
            .Concat(Todos<NPCBarco>().Select(n => n.transform.position)).ToList();
        for (float x = -24f; x <= 24f; x += 3f)
            for (float y = -24f; y <= 24f; y += 3f)
                if (ocupados.All(o => Vector2.Distance(o, new Vector2(x, y)) > 8f)) return new Vector3(x, y, 0f);
        return new Vector3(-28f, -28f, 0f);
    }
}
