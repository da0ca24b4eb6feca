/*
 * Runs a server-only polling loop that reads the boss-event panel's JSON and drives
 * EventoJefeServidor.Instance from it. The coroutine waits up to 90 seconds for the Mirror server,
 * calls EventoJefeAsegurar.EnServidor, and waits for MapasDesdeAdmin.AsegurarMapas. It then
 * alternates one GET request with a clamped pause, so requests never overlap. A comando value
 * takes priority over disparar, and _ultimoNoDisparar is the only state kept between cycles.
 */
using System.Collections;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Servidor: consulta api_pr/evento_jefe_poll.php cada pocos segundos.
/// comando empezar / actualizar / finalizar o disparar:true → aplica el JSON del panel.
/// Con disparar:false y mensaje de fin (evento_terminado, ventana_casi_cerrada, finalizar_admin) termina el evento activo.
/// Por defecto el poll añade ahora=1 para ignorar programación de día/hora en el panel.
/// </summary>
[DisallowMultipleComponent]
public class EventoJefePollServidor : MonoBehaviour
{
    [Tooltip("Si no está vacío, se aplica al arrancar (útil en servidor dedicado sin escena de login).")]
    [SerializeField] string apiBaseUrlServidor = "";
    [Tooltip("Debe coincidir con el token del panel admin_evento_jefe.php")]
    public string pollToken = "YOUR_POLL_TOKEN";

    [Tooltip("Si es true, el poll añade ahora=1. Con fecha/hora exactas en el panel, PHP igual respeta inicio y fin.")]
    [SerializeField] bool omitirProgramacionDiaHora = true;
    [SerializeField] float intervaloSegundos = 1.5f;
    [SerializeField] float demoraInicialSegundos = 0.2f;
    [SerializeField] bool logConsolaServidor = true;

    /// <summary>
    /// Last disparar=false message seen, used only to log each distinct message once while it
    /// repeats; it is reset to null on disparar=true so the same message logs again later.
    /// </summary>
    string _ultimoNoDisparar;

    void Awake()
    {
        if (!string.IsNullOrWhiteSpace(apiBaseUrlServidor))
        {
            // Awake runs before Start, so the base URL is set before the first poll URL is built.
            PirateRealmsApi.SetBaseUrl(apiBaseUrlServidor);
        }
    }

    void Start()
    {
        StartCoroutine(BuclePoll());
    }

    IEnumerator BuclePoll()
    {
        float espera = 0f;
        // Uses unscaled time so a changed time scale does not stretch the 90 s limit; if the
        // server never starts, the coroutine ends without ever polling.
        while (!NetworkServer.active && espera < 90f)
        {
            espera += Time.unscaledDeltaTime;
            yield return null;
        }
        if (!NetworkServer.active)
            yield break;

        EventoJefeAsegurar.EnServidor();
        yield return MapasDesdeAdmin.AsegurarMapas();

        float demora = Mathf.Clamp(demoraInicialSegundos, 0.05f, 15f);
        // Clamps keep the cadence between 1 and 2.5 s, e.g. 0.5 becomes 1 and 5 becomes 2.5; a
        // delay clamped to 0.05 is skipped by the check below.
        float cada = Mathf.Clamp(intervaloSegundos, 1f, 2.5f);
        if (demora > 0.05f)
            yield return new WaitForSeconds(demora);

        if (logConsolaServidor)
            Debug.Log("[EventoJefePoll] Servidor activo. API: " + PirateRealmsApi.BaseUrl);

        // The loop stops once the server shuts down; because the poll is awaited, a slow request
        // pushes back the next one.
        while (NetworkServer.active)
        {
            yield return IntentarPollUnaVez();
            yield return new WaitForSeconds(cada);
        }
    }

    IEnumerator IntentarPollUnaVez()
    {
        EventoJefeServidor ej = EventoJefeServidor.Instance;
        // Without an instance this cycle is skipped and retried on the next one.
        if (ej == null) yield break;
        if (string.IsNullOrEmpty(pollToken))
        {
            if (logConsolaServidor)
                Debug.LogWarning("[EventoJefePoll] pollToken vacío: asigna el mismo token que en el panel PHP.");
            yield break;
        }

        // Escaping keeps characters such as & or = in the token from breaking the query string.
        string extra = "token=" + UnityWebRequest.EscapeURL(pollToken);
        if (omitirProgramacionDiaHora) extra += "&ahora=1";
        string url = PirateRealmsApi.Url("evento_jefe_poll.php?" + extra);

        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            PirateRealmsApi.Preparar(www);
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                if (logConsolaServidor)
                    Debug.LogWarning("[EventoJefePoll] Error HTTP: " + www.error + " URL: " + url);
                yield break;
            }
            JSONNode json = JSON.Parse(www.downloadHandler.text);
            if (json == null) yield break;

            string comando = json["comando"] != null ? json["comando"].Value : "";
            JSONNode defNode = json["definicionJson"];
            string defJson = null;
            if (defNode != null)
            {
                // definicionJson may arrive as a string holding JSON or as a nested object; the
                // object is re-serialized, so both cases yield JSON text.
                defJson = defNode.IsString ? defNode.Value : defNode.ToString();
            }

            if (comando == "finalizar")
            {
                if (ej.EventoActivo || ej.Poblando)
                    ej.FinalizarEvento();
                if (logConsolaServidor)
                    Debug.Log("[EventoJefePoll] comando=finalizar");
                yield break;
            }
            if (comando == "empezar")
            {
                if (string.IsNullOrEmpty(defJson)) yield break;
                ej.ReiniciarEventoDesdePoll(defJson);
                if (logConsolaServidor)
                    Debug.Log("[EventoJefePoll] comando=empezar: evento relanzado.");
                yield break;
            }
            if (comando == "actualizar")
            {
                if (string.IsNullOrEmpty(defJson)) yield break;
                // Espera a que termine de poblar (máximo 25 s)
                float esperaAct = 0f;
                // Waits up to 25 s for population to finish, then continues either way, so a stuck
                // populate cannot block the loop forever.
                while (ej.Poblando && esperaAct < 25f)
                {
                    esperaAct += Time.unscaledDeltaTime;
                    yield return null;
                }
                if (ej.EventoActivo)
                    ej.AplicarAjustesEnVivo(defJson);
                else
                    ej.TryIniciarEventoDesdePoll(defJson, true);
                if (logConsolaServidor)
                    Debug.Log("[EventoJefePoll] comando=actualizar: ajustes aplicados.");
                yield break;
            }

            // Reached only when comando is not finalizar, empezar or actualizar.
            bool disparar = json["disparar"].AsBool;
            if (!disparar)
            {
                string msg = json["mensaje"] != null ? json["mensaje"].Value : "";
                if (ej.EventoActivo)
                {
                    // Only these three messages end a running event; any other disparar=false
                    // message leaves it running.
                    if (msg == "evento_terminado" || msg == "ventana_casi_cerrada" || msg == "finalizar_admin")
                        ej.FinalizarEvento();
                }
                if (logConsolaServidor && !string.IsNullOrEmpty(msg) && msg != _ultimoNoDisparar)
                    Debug.Log("[EventoJefePoll] disparar=false: " + msg);
                _ultimoNoDisparar = msg;
                yield break;
            }

            _ultimoNoDisparar = null;
            if (string.IsNullOrEmpty(defJson)) yield break;

            // Repeated disparar=true responses do not restart an event that is already running or
            // populating.
            if (ej.EventoActivo || ej.Poblando)
                yield break;
            // Backs off for 12 s after a failed populate; at the default 1.5 s interval that skips
            // roughly eight polls before retrying.
            if (ej.SegundosDesdeFalloPoblar < 12f)
                yield break;

            ej.TryIniciarEventoDesdePoll(defJson, false);
            if (logConsolaServidor)
                Debug.Log("[EventoJefePoll] disparar=true: evento aplicado en el servidor.");
        }
    }
}
