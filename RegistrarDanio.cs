using UnityEngine;
using Mirror;
using UnityEngine.Networking;
using System.Collections;

public class RegistrarDanio : MonoBehaviour
{
    public static RegistrarDanio instance;

    // ==========================================================
    // CACHÉ DE DAÑO — batching para reducir peticiones HTTP
    // ==========================================================
    private int   _idPendiente    = 0;
    private int   _danioPendiente = 0;
    private int   _pelPendiente   = 0;
    private JugadorDatos _atacantePendiente = null;
    private float _flushEn        = -1f;
    private bool  _enviando       = false;
    // Cliente acumula PEL de feedback para que el HUD vuele aunque el global corrija después.
    private int _pelClientePendiente = 0;

    // Espera antes de enviar: varios golpes en ráfaga van en una sola petición.
    // Sin esta espera el primer golpe ya dispararía una petición HTTP propia.
    private const float ESPERA_LOTE_SEG = 0.45f;

    // Si se acumulan estos puntos, se envía sin esperar.
    private const int UMBRAL_LOTE = 80;

    void Awake()
    {
        if (instance == null) { instance = this; return; }
        // Only this component is destroyed, not the GameObject, so the host object and its other
        // components survive.
        Destroy(this);
    }

    /// <summary>
    /// Returns the singleton, or attaches one to the GuardarRecompensa host when none exists yet.
    /// </summary>
    public static RegistrarDanio Asegurar()
    {
        if (instance != null) return instance;
        GuardarRecompensa host = GuardarRecompensa.Asegurar();
        RegistrarDanio rd = host.GetComponent<RegistrarDanio>();
        if (rd != null) return rd;
        return host.gameObject.AddComponent<RegistrarDanio>();
    }

    /// <summary>
    /// P.E.L. = proporcional al daño infligido (no 0 ni 1 por hit).
    /// ~1,5% del daño, mínimo 1 si hay golpe.
    /// </summary>
    public static int PelDesdeDanio(int danio)
    {
        if (danio <= 0) return 0;
        // Example: 200 damage gives round(3.0)=3, against 200/100=2, so 3; 40 damage gives
        // round(0.6)=1, the floor of one per hit.
        int proporcional = Mathf.Max(1, Mathf.RoundToInt(danio * 0.015f));
        int fijoMinimo = danio / 100;
        return Mathf.Max(proporcional, fijoMinimo);
    }

    public void EnviarDanio(
        int idUsuario,
        int danio,
        JugadorDatos atacanteParaSincronizar = null,
        float multiplicadorPel = 1f)
    {
        if (idUsuario <= 0 || danio <= 0)
        {
            return;
        }

        // The multiplier is clamped to at least 0.01 and the result to at least 1, so a valid hit
        // never records zero damage; 50 damage at 1.5 gives 75.
        int danioEfectivo = Mathf.Max(1, Mathf.RoundToInt(danio * Mathf.Max(0.01f, multiplicadorPel)));
        int pelEnvio      = PelDesdeDanio(danioEfectivo);
        // Acumular en lote (una sola petición por ráfaga de golpes).
        if (_idPendiente != 0 && _idPendiente != idUsuario)
        {
            // Usuario distinto → manda el lote anterior.
            DespacharPendiente();
        }
        _idPendiente = idUsuario;
        _danioPendiente += danioEfectivo;
        _pelPendiente += pelEnvio;
        if (atacanteParaSincronizar != null)
        {
            _atacantePendiente = atacanteParaSincronizar;
        }
        if (_flushEn < 0f)
        {
            // Ventana corta tras el PRIMER golpe; los siguientes no la reinician.
            _flushEn = Time.unscaledTime + ESPERA_LOTE_SEG;
        }

        // Feedback para el cliente: se acumula y se envía al despachar el lote.
        if (pelEnvio > 0 && atacanteParaSincronizar != null)
        {
            _pelClientePendiente += pelEnvio;
        }

        // With UMBRAL_LOTE at 80, a single 80-damage hit is sent at once without waiting for the
        // window.
        if (_danioPendiente >= UMBRAL_LOTE)
        {
            DespacharPendiente();
        }
    }

    // Red de seguridad: por si la espera expiró con el envío bloqueado o el lote dormido.
    private void Update()
    {
        // While a request is in flight, nothing is flushed from here; the next batch waits for the
        // send to finish.
        if (_danioPendiente <= 0 || _enviando)
        {
            return;
        }
        if (_flushEn > 0f && Time.unscaledTime >= _flushEn)
        {
            DespacharPendiente();
        }
    }

    private void DespacharPendiente()
    {
        if (_danioPendiente <= 0 || _idPendiente <= 0)
        {
            return;
        }

        int idUsuario      = _idPendiente;
        int danio          = _danioPendiente;
        // Normally _pelPendiente already holds the sum of per-hit PEL; the recomputation from
        // total damage only applies when that sum is zero.
        int pelEnvio       = _pelPendiente > 0 ? _pelPendiente : PelDesdeDanio(danio);
        int pelCliente     = _pelClientePendiente;
        JugadorDatos atacanteParaSincronizar = _atacantePendiente;

        // Se limpia el lote ANTES de soltar la corrutina: si un golpe nuevo llega mientras la
        // petición sigue volando, arranca un lote nuevo sin pisar el que está en camino.
        _danioPendiente    = 0;
        _pelPendiente      = 0;
        _pelClientePendiente = 0;
        _idPendiente       = 0;
        _atacantePendiente = null;
        _flushEn           = -1f;

        // Client PEL feedback is sent before the request, so the HUD rises even if the server
        // later corrects the total or the request fails.
        if (pelCliente > 0 && atacanteParaSincronizar != null && atacanteParaSincronizar.connectionToClient != null)
        {
            atacanteParaSincronizar.TargetSumarPel(atacanteParaSincronizar.connectionToClient, pelCliente);
        }

        StartCoroutine(EnviarDanioCoroutine(idUsuario, danio, pelEnvio, atacanteParaSincronizar));
    }

    IEnumerator EnviarDanioCoroutine(
        int idUsuario,
        int danio,
        int pelEnvio,
        JugadorDatos atacanteParaSincronizar)
    {
        _enviando = true;
        UnityWebRequest www = PostDanio(idUsuario, danio, pelEnvio);
        yield return www.SendWebRequest();

        // Un fallo transitorio (segundo plano, corte breve de red) NO debe perder el daño:
        // se reintenta una vez antes de darse por vencido.
        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Error al enviar daño: " + www.error);
            www.Dispose();
            www = PostDanio(idUsuario, danio, pelEnvio);
            yield return www.SendWebRequest();
        }

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Error al enviar daño (reintento): " + www.error);
            www.Dispose();
            // Se conserva el daño pendiente y se vuelve a intentar en la próxima ventana.
            _enviando = false;
            // A failed batch is merged back only when no other user's batch has started in the
            // meantime; otherwise this damage is dropped after the two attempts.
            if (_idPendiente == 0 || _idPendiente == idUsuario)
            {
                _idPendiente       = idUsuario;
                _danioPendiente   += danio;
                _pelPendiente     += pelEnvio;
                if (atacanteParaSincronizar != null)
                {
                    _atacantePendiente = atacanteParaSincronizar;
                }
                // The retry is given a longer 1.2 s window so a lasting network outage does not
                // fire a request every frame.
                _flushEn = Time.unscaledTime + 1.2f;
            }
            yield break;
        }

        string json = www.downloadHandler.text;
        Debug.Log("registrar_danio respuesta: " + json);
        www.Dispose();
        _enviando = false;

        try {
            SimpleJSON.JSONNode n = SimpleJSON.JSON.Parse(json);
            if (n != null && n["status"] != null && n["status"].Value == "success")
            {
                int pelDespues = n["pel"] != null ? n["pel"].AsInt : 0;
                // A missing field falls back to elite 1, which is still written to the player, so
                // a success reply without "elite" resets the rank.
                int eliteNuevo = n["elite"] != null ? n["elite"].AsInt : 1;
                int hpMaxElite = n["vida_max_elite"] != null ? n["vida_max_elite"].AsInt : -1;
                if (atacanteParaSincronizar != null)
                {
                    int elitePrev = atacanteParaSincronizar.elite;
                    atacanteParaSincronizar.elite = eliteNuevo;
                    // Max HP is only reapplied when the rank actually changed and the server sent
                    // a positive value.
                    if (hpMaxElite > 0 && eliteNuevo != elitePrev)
                    {
                        var vidaAtk = atacanteParaSincronizar.GetComponent<JugadorVida>();
                        if (vidaAtk != null)
                                vidaAtk.ServidorAplicarHpMaxElite(hpMaxElite);
                    }
                    if (atacanteParaSincronizar.connectionToClient != null)
                    {
                        atacanteParaSincronizar.TargetSincronizarPelYElite(
                            atacanteParaSincronizar.connectionToClient, pelDespues, eliteNuevo, -1, -1, hpMaxElite);
                    }
                }
            }
        } catch(System.Exception e) {
            Debug.LogWarning("registrar_danio JSON: " + e.Message);
        }

        // Llegó daño nuevo mientras viajaba la petición → va en seguida, sin volver a esperar la ventana.
        if (_danioPendiente > 0 && _flushEn < 0f)
        {
            _flushEn = Time.unscaledTime + 0.2f;
        }
    }

    private static UnityWebRequest PostDanio(int idUsuario, int danio, int pel)
    {
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idUsuario);
        form.AddField("danio", danio);
        form.AddField("pel", pel);
        UnityWebRequest www = UnityWebRequest.Post(
            PirateRealmsApi.Url("registrar_danio.php"), form);
        PirateRealmsApi.Preparar(www);
        return www;
    }
}
