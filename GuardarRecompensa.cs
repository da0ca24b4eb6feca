using System;
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Servidor: guarda en la BD el botín de cada hundimiento (luego avisa al cliente), los diseños
/// ganados en eventos y el último mapa del jugador. Vive en su propio objeto (que no se destruye
/// al cambiar de escena) junto a RegistrarDanio, así las peticiones terminan aunque el barco ya no exista.
/// </summary>
public class GuardarRecompensa : MonoBehaviour
{
    public static GuardarRecompensa instance;

    void Awake()
    {
        if (instance == null) { instance = this; return; }
        if (instance != this) Destroy(this);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static GuardarRecompensa Asegurar()
    {
        if (instance != null) return instance;
        GameObject go = new GameObject("GuardarRecompensa");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<GuardarRecompensa>();
        return instance;
    }

    /// <summary>Guarda oro/exp/perlas/PEL del botín y, si se guardó, lo confirma al cliente del jugador.</summary>
    public void EnviarRecompensa(int idUsuario, int oro, int exp, JugadorDatos datos, JugadorDisparo disparo,
        int perlas, string origen, int pel, bool npcEvento, bool almirante)
    {
        if (idUsuario <= 0)
        {
            Debug.LogWarning("guardar_recompensa: sin id de usuario");
            return;
        }
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idUsuario);
        form.AddField("oro", oro);
        form.AddField("exp", exp);
        form.AddField("perlas", perlas);
        form.AddField("pel", pel);
        StartCoroutine(Enviar("guardar_recompensa.php", form, true, ok =>
        {
            // El barco pudo irse mientras viajaba la petición: sin conexión no hay a quién avisar.
            NetworkConnectionToClient conn = datos != null ? datos.connectionToClient : null;
            if (ok && disparo != null && conn != null)
                disparo.TargetConfirmarRecompensa(conn, oro, exp, perlas, origen, pel, npcEvento);
        }));
    }

    /// <summary>Da al jugador el diseño élite ganado en el evento y le avisa con el mensaje.</summary>
    public void GuardarElitePorEvento(int idUsuario, int diseñoId, JugadorDisparo jugador, string mensaje)
    {
        if (idUsuario <= 0 || diseñoId < 1) return;
        WWWForm form = new WWWForm();
        form.AddField("idUsuario", idUsuario);
        form.AddField("elite", diseñoId);
        form.AddField("evento", 1);
        StartCoroutine(Enviar("guardar_elite.php", form, false, ok =>
        {
            if (ok && jugador != null && jugador.connectionToClient != null)
                jugador.TargetMensajeEvento(jugador.connectionToClient, mensaje, diseñoId);
        }));
    }

    /// <summary>Último mapa del jugador (origen: entrar, latido, cambio, salir, salida_bono).</summary>
    public static void PersistirMapa(int idUsuario, string mapa, string origen)
    {
        if (idUsuario <= 0 || string.IsNullOrEmpty(mapa)) return;
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idUsuario);
        form.AddField("mapa", mapa);
        form.AddField("origen", origen ?? "");
        Asegurar().StartCoroutine(Enviar("actualizar_mapa.php", form, true, null));
    }

    // Un corte breve no debe perder el guardado: un reintento, como registrar_danio.
    static IEnumerator Enviar(string php, WWWForm form, bool preparar, Action<bool> alTerminar)
    {
        bool ok = false;
        for (int intento = 0; intento < 2 && !ok; intento++)
        {
            using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url(php), form))
            {
                if (preparar) PirateRealmsApi.Preparar(www);
                yield return www.SendWebRequest();
                ok = www.result == UnityWebRequest.Result.Success;
                if (ok) Debug.Log(php + " respuesta: " + www.downloadHandler.text);
                else Debug.LogWarning(php + " error: " + www.error);
            }
        }
        alTerminar?.Invoke(ok);
    }
}
