using System.Collections;
using UnityEngine;

/// <summary>
/// Corre una corrutina en un anfitrión que sobrevive a quien la pide (cargas de escena, objetos
/// destruidos): el CoroutineRunner persistente.
/// </summary>
public static class CorrutinaHost
{
    public static Coroutine Run(IEnumerator rutina)
    {
        // Reuses the existing runner; otherwise creates one that survives scene loads.
        CoroutineRunner runner = CoroutineRunner.Instance;
        if (runner == null)
        {
            GameObject go = new GameObject("CoroutineRunner");
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<CoroutineRunner>();
        }
        return runner.StartCoroutine(rutina);
    }
}
