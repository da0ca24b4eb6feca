/*
 * Keeps one component alive across scenes. Every three real seconds it polls the mission state
 * from the server, mirrors it in the public fields and the Misiones list, and raises OnActualizada
 * after each parsed response. Amounts reported for the stored user (GuardadoTemporal.Id) are
 * summed per type in a buffer and posted once per cycle, just before the state is requested again.
 * Reports for any other user are posted at once. Claims use their own request, and string keys in
 * _enviando stop duplicate sends while a request is in flight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;

/// <summary>Temporada: misiones de temporada.
/// El cliente acumula avances y los manda agrupados; reclamar recompensas pasa por el servidor.</summary>
public class TemporadaServicio : MonoBehaviour
{
    public static TemporadaServicio Instance { get; private set; }

    public static event Action OnActualizada;

    /// <summary>
    /// Returns the existing instance, or finds or creates the "PirateRealmsBackend" object, keeps
    /// it across scene loads, and reuses or adds the component on it, so Reportar works before any
    /// instance exists.
    /// </summary>
    public static TemporadaServicio Asegurar()
    {
        if (Instance != null) return Instance;
        GameObject go = GameObject.Find("PirateRealmsBackend");
        if (go == null) go = new GameObject("PirateRealmsBackend");
        DontDestroyOnLoad(go);
        Instance = go.GetComponent<TemporadaServicio>();
        if (Instance == null) Instance = go.AddComponent<TemporadaServicio>();
        return Instance;
    }

    void Awake()
    {
        // A duplicate removes only this component, not its GameObject.
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public bool activa;
    public bool temporadaViva;
    public string nombre = "";
    public int segundosRestantes;
    public string mensaje = "";
    public readonly List<TemporadaMisionDatos> Misiones = new List<TemporadaMisionDatos>();

    /// <summary>
    /// Pending amounts per type for the stored user, summed between flushes.
    /// </summary>
    readonly Dictionary<string, int> _buf = new Dictionary<string, int>();
    /// <summary>
    /// Keys of requests in flight: "r:" plus the type for claims, and "f:" or "x:" plus a sequence
    /// number for events.
    /// </summary>
    readonly HashSet<string> _enviando = new HashSet<string>();
    /// <summary>
    /// Realtime deadline of the period, or -1 when the server sent no temporada object, which halts
    /// the countdown in Update. Realtime keeps running when timeScale is 0.
    /// </summary>
    float _finRealtime = -1f;
    Coroutine _poll;
    /// <summary>
    /// Incremented for every event so that each event key is unique.
    /// </summary>
    int _seq;

    void OnEnable()
    {
        if (_poll == null) _poll = StartCoroutine(Bucle());
    }

    void OnDisable()
    {
        // Buffered amounts stay in _buf while disabled and are flushed after the loop restarts.
        if (_poll != null) { StopCoroutine(_poll); _poll = null; }
    }

    void Update()
    {
        if (_finRealtime > 0f)
            segundosRestantes = Mathf.Max(0, Mathf.CeilToInt(_finRealtime - Time.realtimeSinceStartup));
    }

    /// <summary>
    /// Requests the state at once, then on each tick starts the event posts before the state
    /// request. Both run as separate coroutines, so their responses are not ordered.
    /// </summary>
    IEnumerator Bucle()
    {
        var wait = new WaitForSecondsRealtime(3f);
        Pedir();
        while (true)
        {
            yield return wait;
            Flush();
            Pedir();
        }
    }

    public static void Reportar(int idUsuario, string tipo, int cantidad)
    {
        // Non-positive amounts or ids and empty types are dropped without any request.
        if (cantidad <= 0 || idUsuario <= 0 || string.IsNullOrEmpty(tipo)) return;
        Asegurar();
        Instance.Encolar(idUsuario, tipo, cantidad);
    }

    void Encolar(int idUsuario, string tipo, int cantidad)
    {
        // Flush always posts under the stored id, so reports for other users bypass the buffer and
        // post immediately with an "x:" key.
        if (idUsuario != GuardadoTemporal.Id)
        {
            StartCoroutine(CoEvento(idUsuario, tipo, cantidad, "x:" + (++_seq)));
            return;
        }

        // Reporting 2 and then 3 of one type before a flush results in a single post of 5.
        if (!_buf.ContainsKey(tipo)) _buf[tipo] = 0;
        _buf[tipo] += cantidad;
    }

    void Flush()
    {
        if (_buf.Count == 0) return;
        // The buffer is copied and then cleared before posting, so new reports and re-queued
        // failures go into the next cycle.
        var lista = new List<KeyValuePair<string, int>>(_buf);
        _buf.Clear();
        foreach (var kv in lista)
        {
            if (kv.Value <= 0) continue;
            StartCoroutine(CoEvento(GuardadoTemporal.Id, kv.Key, kv.Value, "f:" + (++_seq)));
        }
    }

    public void Pedir()
    {
        if (GuardadoTemporal.Id <= 0) return;
        StartCoroutine(CoEstado());
    }

    public void Reclamar(string tipo)
    {
        // A claim is ignored while one for the same type is still in flight.
        if (string.IsNullOrEmpty(tipo) || _enviando.Contains("r:" + tipo)) return;
        StartCoroutine(CoReclamar(tipo));
    }

    IEnumerator CoEstado()
    {
        string url = PirateRealmsApi.Url("temporada_estado.php?idUsuario=" + GuardadoTemporal.Id);
        using (var www = UnityWebRequest.Get(url))
        {
            PirateRealmsApi.Preparar(www);
            www.timeout = 8;
            yield return www.SendWebRequest();
            // A failed fetch is dropped, and the next tick requests the state again.
            if (www.result != UnityWebRequest.Result.Success) yield break;
            AplicarJson(www.downloadHandler.text);
        }
    }

    IEnumerator CoEvento(int idUsuario, string tipo, int cantidad, string key)
    {
        if (_enviando.Contains(key)) yield break;
        _enviando.Add(key);
        var f = new WWWForm();
        f.AddField("idUsuario", idUsuario);
        f.AddField("tipo", tipo);
        f.AddField("cantidad", cantidad);
        using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("temporada_evento.php"), f))
        {
            PirateRealmsApi.Preparar(www);
            www.timeout = 8;
            yield return www.SendWebRequest();
            // A timeout or network error puts the amount back into the buffer for the next flush.
            if (www.result == UnityWebRequest.Result.ConnectionError && idUsuario == GuardadoTemporal.Id)
                Encolar(idUsuario, tipo, cantidad);
        }
        // The key is removed whatever the outcome. An amount re-queued after a connection error
        // gets a new key at the next flush, and HTTP error responses are not re-queued.
        _enviando.Remove(key);
    }

    IEnumerator CoReclamar(string tipo)
    {
        string key = "r:" + tipo;
        // The key blocks further Reclamar calls for this type until the response arrives.
        _enviando.Add(key);
        var f = new WWWForm();
        f.AddField("idUsuario", GuardadoTemporal.Id);
        f.AddField("accion", "reclamar");
        f.AddField("tipo", tipo);
        using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("temporada_accion.php"), f))
        {
            PirateRealmsApi.Preparar(www);
            www.timeout = 12;
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                AplicarJson(www.downloadHandler.text);
                // Only a successful claim updates the state, and the server message, if any, is
                // shown as a notification.
                if (!string.IsNullOrEmpty(mensaje))
                    NotificationManager.instance?.ShowMessage(mensaje);
            }
        }
        _enviando.Remove(key);
    }

    void AplicarJson(string raw)
    {
        JSONNode j = null;
        try { j = JSON.Parse(raw); }
        catch { /* malformado */ }
        // Unparseable text leaves every field and the list untouched and does not raise
        // OnActualizada.
        if (j == null) return;

        // Both branches store mensaje whenever the server sent one, so ok only affects which
        // branch is taken. The result is the server text or an empty string.
        if (j["ok"] != null && !j["ok"].AsBool && j["mensaje"] != null) mensaje = j["mensaje"].Value;
        else if (j["mensaje"] != null) mensaje = j["mensaje"].Value;
        else mensaje = "";

        // A missing key reads as false.
        activa = j["activa"] != null && j["activa"].AsBool;
        temporadaViva = j["temporada_viva"] != null && j["temporada_viva"].AsBool;

        var t = j["temporada"];
        if (t != null && t.IsObject)
        {
            nombre = t["nombre"] != null ? t["nombre"].Value : "";
            segundosRestantes = t["segundos_restantes"] != null ? Mathf.Max(0, t["segundos_restantes"].AsInt) : 0;
            // Remaining seconds become a local realtime deadline: 90 received at realtime 10 gives
            // 100, which Update counts down.
            _finRealtime = Time.realtimeSinceStartup + segundosRestantes;
        }
        else
        {
            nombre = "";
            segundosRestantes = 0;
            _finRealtime = -1f;
        }

        // The list is rebuilt on every response, and a missing or non-array misiones leaves it
        // empty.
        Misiones.Clear();
        var ms = j["misiones"];
        if (ms != null && ms.IsArray)
        {
            for (int i = 0; i < ms.Count; i++)
            {
                var m = ms[i];
                if (m == null) continue;
                // Missing fields default to an empty string, 0 or false, while objetivo and rondas
                // are raised to at least 1.
                Misiones.Add(new TemporadaMisionDatos
                {
                    tipo = m["tipo"] != null ? m["tipo"].Value : "",
                    titulo = m["titulo"] != null ? m["titulo"].Value : "",
                    descripcion = m["descripcion"] != null ? m["descripcion"].Value : "",
                    progreso = m["progreso"] != null ? m["progreso"].AsLong : 0L,
                    objetivo = m["objetivo"] != null ? Math.Max(1L, m["objetivo"].AsLong) : 1L,
                    rondas = m["rondas"] != null ? Mathf.Max(1, m["rondas"].AsInt) : 1,
                    rondasHechas = m["rondas_hechas"] != null ? m["rondas_hechas"].AsInt : 0,
                    rondasReclamadas = m["rondas_reclamadas"] != null ? m["rondas_reclamadas"].AsInt : 0,
                    rondasPendientes = m["rondas_pendientes"] != null ? m["rondas_pendientes"].AsInt : 0,
                    oro = m["oro"] != null ? m["oro"].AsInt : 0,
                    exp = m["exp"] != null ? m["exp"].AsInt : 0,
                    perlas = m["perlas"] != null ? m["perlas"].AsInt : 0,
                    pel = m["pel"] != null ? m["pel"].AsInt : 0,
                    extrasLinea = TextoExtras(m["extras"]),
                    puedeReclamar = m["puede_reclamar"] != null && m["puede_reclamar"].AsBool,
                    completada = m["completada"] != null && m["completada"].AsBool
                });
            }
        }
        // Fires even when the response held no missions or temporada object.
        OnActualizada?.Invoke();
    }

    static string TextoExtras(JSONNode extras)
    {
        // Joins the extras that have a positive cantidad as the amount formatted with N0 plus a
        // name, separated by " · ". It uses clave when nombre is empty and skips entries with no
        // name. For example, 1500 with nombre "X" gives "1,500 X" under an English culture.
        if (extras == null || !extras.IsArray || extras.Count == 0) return "";
        var partes = new List<string>(extras.Count);
        for (int i = 0; i < extras.Count; i++)
        {
            var x = extras[i];
            if (x == null) continue;
            int cant = x["cantidad"] != null ? x["cantidad"].AsInt : 0;
            if (cant <= 0) continue;
            string nom = x["nombre"] != null ? x["nombre"].Value : "";
            if (string.IsNullOrEmpty(nom) && x["clave"] != null) nom = x["clave"].Value;
            if (!string.IsNullOrEmpty(nom))
                partes.Add(cant.ToString("N0") + " " + nom);
        }
        return partes.Count > 0 ? string.Join(" · ", partes) : "";
    }
}
