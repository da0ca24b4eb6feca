using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Servidor dedicado: el mismo juego arrancado en batch mode. Carga la escena "mapa" y arranca allí
/// el servidor Mirror (nadie más llama a StartServer).
/// </summary>
public static class DedicatedServerBootstrap
{
    const string EscenaServidor = "mapa";

    public static bool EsServidorDedicado => Application.isBatchMode;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Iniciar()
    {
        if (!EsServidorDedicado) return;
        SceneManager.sceneLoaded -= AlCargarEscena;
        SceneManager.sceneLoaded += AlCargarEscena;
    }

    static void AlCargarEscena(Scene escena, LoadSceneMode modo)
    {
        if (!EsServidorDedicado) return;
        if (escena.name != EscenaServidor)
        {
            SceneManager.LoadScene(EscenaServidor);
            return;
        }

        NetworkManager nm = NetworkManager.singleton;
        if (nm == null)
        {
            Debug.LogError("[Servidor] La escena mapa no tiene NetworkManager.");
            return;
        }
        // Con AutoStartServer lo arranca el propio NetworkManager en Start: una sola vez.
        if (NetworkServer.active || nm.headlessStartMode == HeadlessStartOptions.AutoStartServer) return;
        Debug.Log("[Servidor] Arrancando servidor dedicado.");
        nm.StartServer();
    }
}
