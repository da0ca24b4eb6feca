/*
 * Keeps a coloured dot and a localized status text in the top-left corner of the login canvas,
 * green when the server reports itself online, red when not and gray while unchecked. Asegurar
 * builds the indicator once and stores it in a static field. Start then loops forever: Consultar
 * queries obtener_servidor.php, then it waits 15 real seconds, and the result goes to Pintar.
 * Pintar stores the state in _online so Repintar can redraw it whenever Loc raises OnChanged.
 * OcultarEnMapa destroys the object, and OnDestroy unsubscribes and clears the static reference.
 */
using System.Collections;
using SimpleJSON;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Indicador en línea / fuera de línea del servidor en el lienzo del login, según
/// obtener_servidor.php (campo "online"). En el mapa no se muestra.
/// </summary>
public class EstadoServidorLogin : MonoBehaviour
{
    const float IntervaloSeg = 15f;
    static EstadoServidorLogin _instancia;

    Image _punto;
    TextMeshProUGUI _texto;
    /// <summary>
    /// Null means no answer yet (gray, "checking"); true or false is the last result of Consultar.
    /// </summary>
    bool? _online;

    public static void Asegurar(Transform canvas)
    {
        if (canvas == null) return;
        // A repeat call reuses the existing instance: it moves it to the given canvas and brings
        // it to the front, so objects added later do not cover it.
        if (_instancia != null)
        {
            if (_instancia.transform.parent != canvas)
                _instancia.transform.SetParent(canvas, false);
            _instancia.transform.SetAsLastSibling();
            return;
        }

        GameObject go = new GameObject("EstadoServidor", typeof(RectTransform));
        go.layer = 5;
        go.transform.SetParent(canvas, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        // Anchor and pivot at the top-left, so the offset of 16 and -16 places the box 16 px in
        // from that corner.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(16f, -16f);
        rt.sizeDelta = new Vector2(320f, 32f);

        GameObject punto = new GameObject("Punto", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        punto.transform.SetParent(go.transform, false);
        RectTransform prt = punto.GetComponent<RectTransform>();
        prt.anchorMin = prt.anchorMax = prt.pivot = new Vector2(0f, 0.5f);
        prt.sizeDelta = new Vector2(14f, 14f);

        GameObject txt = new GameObject("Texto", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        txt.transform.SetParent(go.transform, false);
        RectTransform trt = txt.GetComponent<RectTransform>();
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        // The text fills the box but starts 22 px from the left, leaving room for the 14 px dot.
        trt.offsetMin = new Vector2(22f, 0f);
        trt.offsetMax = Vector2.zero;

        _instancia = go.AddComponent<EstadoServidorLogin>();
        _instancia._punto = punto.GetComponent<Image>();
        _instancia._punto.raycastTarget = false;
        _instancia._texto = txt.GetComponent<TextMeshProUGUI>();
        _instancia._texto.fontSize = 18f;
        _instancia._texto.alignment = TextAlignmentOptions.MidlineLeft;
        _instancia._texto.raycastTarget = false;
        // Paints the gray "checking" state before the first response arrives.
        _instancia.Pintar(null);
        Loc.OnChanged += _instancia.Repintar;
    }

    public static void OcultarEnMapa()
    {
        if (_instancia != null)
            Destroy(_instancia.gameObject);
        _instancia = null;
    }

    // En Start y no en Awake: LoginManager ya fijó la URL base de la API.
    IEnumerator Start()
    {
        while (true)
        {
            yield return Consultar();
            // Realtime wait, so polling goes on even with Time.timeScale at zero.
            yield return new WaitForSecondsRealtime(IntervaloSeg);
        }
    }

    IEnumerator Consultar()
    {
        using (UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_servidor.php")))
        {
            PirateRealmsApi.Preparar(www);
            www.timeout = 8;
            yield return www.SendWebRequest();

            bool online = false;
            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    JSONNode datos = JSON.Parse(www.downloadHandler != null ? www.downloadHandler.text : "");
                    // Any failure leaves online false and paints red: a network error, a parse
                    // exception or a missing field. After the first check the indicator never
                    // returns to gray.
                    online = datos != null && datos["online"] != null && datos["online"].AsBool;
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[EstadoServidor] JSON: " + e.Message);
                }
            }
            Pintar(online);
        }
    }

    void Repintar() => Pintar(_online);

    void Pintar(bool? online)
    {
        _online = online;
        _punto.color = online == null ? Color.gray : online.Value ? new Color(0.3f, 0.85f, 0.35f, 1f) : new Color(0.9f, 0.3f, 0.3f, 1f);
        _texto.color = _punto.color;
        _texto.text = Loc.T(online == null ? "login.server_checking" : online.Value ? "login.server_online" : "login.server_offline");
    }

    void OnDestroy()
    {
        Loc.OnChanged -= Repintar;
        // Only the registered instance clears the static field.
        if (_instancia == this) _instancia = null;
    }
}
