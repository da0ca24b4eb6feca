/*
 * Grants rewards from the Mirror server by posting the user id and map to a PHP endpoint picked by
 * reward type, then sending the returned resource, amount and message to the requesting client's
 * connection. That client adds the amount to the matching field of its local reward player. The
 * first instance to wake becomes the shared static instance.
 */
using UnityEngine;
using Mirror;
using UnityEngine.Networking;
using System.Collections;
using SimpleJSON;

public class RecompensaManager : NetworkBehaviour
{
    public static RecompensaManager instance;
    private void Awake()
    {
        // Later copies destroy their whole GameObject, not just this component.
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }
    [Server]
    public void EntregarRecompensa(int idUsuario, string tipo, string mapa, NetworkConnectionToClient conn)
    {
        StartCoroutine(EnviarRecompensa(idUsuario, tipo, mapa, conn));
    }
    private IEnumerator EnviarRecompensa(int id, string tipo, string mapa, NetworkConnectionToClient conn)
    {
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", id);
        form.AddField("mapa", mapa);
        // The reward type is joined into the script name, so tipo "diaria" posts to
        // "asignar_recompensa_diaria.php".
        UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("asignar_recompensa_" + tipo + ".php"), form);
        yield return www.SendWebRequest();
        if (www.result == UnityWebRequest.Result.Success)
        {
            JSONNode json = JSON.Parse(www.downloadHandler.text);
            // When "ok" is not true, the client gets nothing and no error is logged.
            if (json["ok"] == true)
            {
                string recurso = json["recurso"];
                int cantidad = json["cantidad"];
                string mensaje = json["mensaje"];
                // Mandar al cliente
                TargetAplicarRecompensa(conn, recurso, cantidad, mensaje);
            }
        }
        else
        {
            Debug.LogError("❌ Error al contactar PHP: " + www.error);
        }
    }
    [TargetRpc]
    private void TargetAplicarRecompensa(NetworkConnection target, string recurso, int cantidad, string mensaje)
    {
        // Obtenemos el jugador local donde están los atributos
        JugadorRecompensas jugador = JugadorRecompensas.local;
        if (jugador == null)
        {
            return;
        }
        // An unrecognised resource name changes no field, but the message is still logged.
        switch (recurso)
        {
            case "oro":
                jugador.oro = jugador.oro + cantidad;
                break;
            case "exp":
                jugador.exp = jugador.exp + cantidad;
                break;
            case "mojos":
                jugador.mojos = jugador.mojos + cantidad;
                break;
            case "vida":
                jugador.vida = jugador.vida + cantidad;
                break;
        }
        Debug.Log($"🎁 {mensaje} → {recurso}: {cantidad}");
    }
}
