/*
 * Shows the server time in Bogotá on every registered label. The first call to Registrar creates a
 * single persistent instance. Update requests the epoch every 60 s, starting on the first frame,
 * and repaints once per second. Between requests, the time is extrapolated from the last epoch
 * plus the real time elapsed since it arrived. A failed or malformed response keeps the previous
 * epoch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Hora del servidor en Colombia (America/Bogota, UTC−5 sin horario de verano) en las etiquetas
/// registradas. Pide obtener_hora_servidor.php ("epoch": segundos Unix) cada minuto y entre medias
/// cuenta con el reloj local. Hasta la primera respuesta la etiqueta conserva su texto.
/// </summary>
public class RelojServidorUI : MonoBehaviour
{
    const float IntervaloPedir = 60f;
    /// <summary>
    /// A fixed -5 hour offset, with no daylight saving.
    /// </summary>
    static readonly TimeSpan Bogota = TimeSpan.FromHours(-5);
    static RelojServidorUI _instancia;

    readonly List<TextMeshProUGUI> _textos = new List<TextMeshProUGUI>();
    long _epoch;
    /// <summary>
    /// -1 means no epoch has arrived yet; until then Pintar leaves the labels untouched.
    /// </summary>
    float _recibido = -1f;
    float _proxPedir;
    float _proxPintar;

    public static void Registrar(TextMeshProUGUI texto)
    {
        if (texto == null) return;
        if (_instancia == null)
        {
            GameObject go = new GameObject("RelojServidorUI");
            DontDestroyOnLoad(go);
            _instancia = go.AddComponent<RelojServidorUI>();
        }
        // Duplicate labels are ignored; destroyed labels are pruned in Pintar.
        if (!_instancia._textos.Contains(texto)) _instancia._textos.Add(texto);
        _instancia.Pintar();
    }

    void Update()
    {
        if (Time.unscaledTime >= _proxPedir)
        {
            // The next request is scheduled before this one is sent.
            _proxPedir = Time.unscaledTime + IntervaloPedir;
            StartCoroutine(CoPedirHora());
        }
        if (Time.unscaledTime >= _proxPintar)
        {
            _proxPintar = Time.unscaledTime + 1f;
            Pintar();
        }
    }

    IEnumerator CoPedirHora()
    {
        using (UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_hora_servidor.php")))
        {
            PirateRealmsApi.Preparar(www);
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success) yield break;
            JSONNode j = null;
            // Parse errors are swallowed; a null result or a missing "epoch" ends the request
            // without changes.
            try { j = JSON.Parse(www.downloadHandler.text); }
            catch { }
            if (j == null || j["epoch"] == null) yield break;
            _epoch = j["epoch"].AsLong;
            _recibido = Time.realtimeSinceStartup;
            Pintar();
        }
    }

    void Pintar()
    {
        _textos.RemoveAll(t => t == null);
        if (_recibido < 0f) return;
        // Elapsed time is truncated to whole seconds. Example: epoch 1000 received 75.6 s ago
        // gives 1075.
        long ahora = _epoch + (long)(Time.realtimeSinceStartup - _recibido);
        string hora = DateTimeOffset.FromUnixTimeSeconds(ahora).ToOffset(Bogota).ToString("HH:mm:ss");
        string texto = Loc.Tf("reloj.servidor", hora);
        foreach (TextMeshProUGUI t in _textos) t.text = texto;
    }
}
