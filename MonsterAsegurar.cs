using Mirror;
using UnityEngine;

/// <summary>
/// Servidor: garantiza un MonsterSpawner (en el objeto del NPCSpawner o del NetworkManager, como
/// IslaAsegurar) y lo arranca si aún no cargó.
/// </summary>
public static class MonsterAsegurar
{
    public static void EnServidor()
    {
        if (!NetworkServer.active) return;

        var spawner = Object.FindFirstObjectByType<MonsterSpawner>();
        if (spawner == null)
        {
            GameObject host = null;
            var npcs = Object.FindFirstObjectByType<NPCSpawner>();
            if (npcs != null)
                host = npcs.gameObject;
            else if (NetworkManager.singleton != null)
                host = NetworkManager.singleton.gameObject;
            if (host == null) return;
            spawner = host.AddComponent<MonsterSpawner>();
        }
        spawner.IniciarSiHaceFalta();
    }
}
