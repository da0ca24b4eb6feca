/*
 * Sends a user's gold and experience reward to a server endpoint as a POST form and logs the
 * server's reply text or the error. Calls go through one shared instance, and the request runs as
 * a coroutine on it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

public class EnviarRecompensa : MonoBehaviour
{
    public static EnviarRecompensa instancia;

    void Awake()
    {
        // The first instance to wake becomes the shared one. Any later copy destroys its whole
        // GameObject, so only one sender stays in the scene.
        if (instancia == null)
            instancia = this;
        else
            Destroy(gameObject);
    }

    public void Enviar(int idUsuario, int oro, int exp)
    {
        StartCoroutine(EnviarDatos(idUsuario, oro, exp));
    }

    IEnumerator EnviarDatos(int idUsuario, int oro, int exp)
    {
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idUsuario);
        form.AddField("oro", oro);
        form.AddField("exp", exp);

        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("recompensa.php"), form))
        {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("❌ Error al enviar recompensa: " + www.error);
            }
            else
            {
                Debug.Log("✅ Recompensa entregada: " + www.downloadHandler.text);
            }
        }
    }
}
