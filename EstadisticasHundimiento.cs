using System;
using System.Collections;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Servidor: cuenta los hundimientos en el perfil (registrar_hundimiento.php). En PvP la API decide
/// los PB: premio del atacante, pérdida de la víctima, castigo si son del mismo clan/alianza y el
/// tope diario de hundimientos con PB contra el mismo rival.
/// </summary>
public static class EstadisticasHundimiento
{
    const string Php = "registrar_hundimiento.php";

    public static void RegistrarNpc(int idUsuario)
    {
        if (idUsuario <= 0) return;
        CorrutinaHost.Run(Enviar(null, ("tipo", "npc"), ("id_usuario", idUsuario.ToString())));
    }

    /// <summary>cb(ok, premio, penal, castigo, amistad, limitado, veces, max, mensaje); también si la petición falla (ok false, todo a 0).</summary>
    public static void RegistrarJugador(int idAtacante, int idVictima,
        Action<bool, int, int, int, bool, bool, int, int, string> cb)
    {
        CorrutinaHost.Run(Enviar(cb, ("tipo", "jugador"),
            ("id_atacante", idAtacante.ToString()), ("id_victima", idVictima.ToString())));
    }

    static IEnumerator Enviar(Action<bool, int, int, int, bool, bool, int, int, string> cb,
        params (string campo, string valor)[] campos)
    {
        JSONNode n = null;
        string error = "";
        using (UnityWebRequest www = PirateRealmsApi.PostCampos(Php, campos))
        {
            yield return www.SendWebRequest();
            error = www.error ?? "";
            if (www.result == UnityWebRequest.Result.Success)
            {
                try { n = JSON.Parse(www.downloadHandler.text ?? ""); }
                catch (Exception e) { error = e.Message; }
            }
        }
        if (n == null)
        {
            Debug.LogWarning(Php + " sin respuesta válida: " + error);
            cb?.Invoke(false, 0, 0, 0, false, false, 0, 0, error);
            yield break;
        }
        cb?.Invoke(n["ok"].AsBool, n["premio"].AsInt, n["penal"].AsInt, n["castigo"].AsInt,
            n["amistad"].AsBool, n["limitado"].AsBool, n["veces"].AsInt, n["max"].AsInt, n["mensaje"].Value);
    }
}
