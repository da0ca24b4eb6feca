/*
 * Defines the serializable shape of a player log entry and a static logger that posts an action to
 * the server. Registrar cleans the description with TextoParaJugador and drops blank ones. When no
 * user id is given, it takes one from the session or the temporary save. It then starts a
 * coroutine on a runner that survives scene loads, and that coroutine posts three form fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

[Serializable]
public class RegistroJugador
{
    public string fecha;
    public string descripcion;
    public string razon;
    public string ip;
}

[Serializable]
public class RegistroJugadorLista
{
    public List<RegistroJugador> registros;
}

public static class RegistroLogger
{
    public static void Registrar(string descripcion, string razon, int idUsuario = 0)
    {
        descripcion = NotificationManager.TextoParaJugador(descripcion ?? "");
        if (string.IsNullOrWhiteSpace(descripcion))
            return;

        // Zero or a negative value means the current user: SessionManager if present, otherwise
        // GuardadoTemporal.
        if (idUsuario <= 0)
        {
            idUsuario = SessionManager.instance != null
                ? SessionManager.instance.id
                : GuardadoTemporal.idUsuario;
        }

        // Without a positive id, nothing is sent.
        if (idUsuario <= 0)
            return;

        AsegurarRunner().StartCoroutine(Enviar(idUsuario, descripcion, razon ?? ""));
    }

    /// <summary>
    /// When CoroutineRunner.Instance is null, creates a runner on a new object kept across scene
    /// loads.
    /// </summary>
    private static CoroutineRunner AsegurarRunner()
    {
        if (CoroutineRunner.Instance != null)
            return CoroutineRunner.Instance;

        var runnerObj = new GameObject("CoroutineRunner");
        UnityEngine.Object.DontDestroyOnLoad(runnerObj);
        return runnerObj.AddComponent<CoroutineRunner>();
    }

    private static IEnumerator Enviar(int idUsuario, string descripcion, string razon)
    {
        var form = new WWWForm();
        form.AddField("idUsuario", idUsuario);
        form.AddField("descripcion", descripcion);
        form.AddField("razon", razon);

        using UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("registrar_accion.php"), form);
        yield return www.SendWebRequest();

        // A failed request is only logged as a warning; it is not retried.
        if (www.result != UnityWebRequest.Result.Success)
            Debug.LogWarning("Error al registrar acción: " + www.error);
    }
}
