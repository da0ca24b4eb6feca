/*
 * Shows a full-width red strip at the top of the screen with a localised server-restart message
 * and an m:ss countdown. Mostrar builds the single canvas if there is none and keeps it across
 * scene loads. It then sets the deadline on the real-time clock and repaints at once. Update
 * repaints only when the whole-second remainder changes, and destroys the canvas 8 seconds after
 * the count reaches zero. OnDestroy clears the static instance, so after Ocultar or that timeout
 * the next Mostrar builds a fresh strip.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cliente: franja de aviso de reinicio del servidor con cuenta atrás. Sobrevive a la vuelta al
/// login para que el aviso final se lea; se quita sola unos segundos después de llegar a cero.
/// </summary>
public class ReinicioServidorUI : MonoBehaviour
{
    const float SegundosTrasCero = 8f;

    static ReinicioServidorUI _instancia;

    TextMeshProUGUI _texto;
    string _mensaje = "";
    float _fin;
    int _ultimoPintado = -1;

    public static void Mostrar(string mensaje, int segundos)
    {
        if (_instancia == null) Crear();
        _instancia._mensaje = Loc.Aviso(mensaje ?? "");
        // Real time since startup keeps the countdown unaffected by time scale. Negative seconds
        // clamp to 0, so the strip shows only the message and disappears 8 seconds later.
        _instancia._fin = Time.realtimeSinceStartup + Mathf.Max(0, segundos);
        // Resetting the cache forces Pintar to write the new message even when the remaining
        // seconds equal the last ones painted.
        _instancia._ultimoPintado = -1;
        _instancia.Pintar();
    }

    public static void Ocultar()
    {
        if (_instancia != null) Destroy(_instancia.gameObject);
    }

    static void Crear()
    {
        GameObject raiz = new GameObject("ReinicioServidorCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        raiz.layer = 5;
        DontDestroyOnLoad(raiz);
        Canvas canvas = raiz.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Por encima del HUD y de la cortina de carga (31000).
        canvas.sortingOrder = 31500;
        UiResponsive.AplicarScaler(raiz.GetComponent<CanvasScaler>());

        GameObject franja = new GameObject("ReinicioFranja", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        franja.layer = 5;
        franja.transform.SetParent(raiz.transform, false);
        RectTransform rt = franja.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(0f, 76f);
        Image fondo = franja.GetComponent<Image>();
        fondo.color = new Color(0.55f, 0.08f, 0.06f, 0.9f);
        fondo.raycastTarget = false;

        GameObject txt = new GameObject("Texto", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        txt.layer = 5;
        txt.transform.SetParent(franja.transform, false);
        RectTransform trt = txt.GetComponent<RectTransform>();
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.offsetMin = new Vector2(12f, 4f);
        trt.offsetMax = new Vector2(-12f, -4f);

        _instancia = raiz.AddComponent<ReinicioServidorUI>();
        _instancia._texto = txt.GetComponent<TextMeshProUGUI>();
        _instancia._texto.fontSize = 22f;
        _instancia._texto.alignment = TextAlignmentOptions.Center;
        _instancia._texto.color = Color.white;
        _instancia._texto.raycastTarget = false;
    }

    void Update()
    {
        if (Time.realtimeSinceStartup >= _fin + SegundosTrasCero)
        {
            Destroy(gameObject);
            return;
        }
        Pintar();
    }

    void Pintar()
    {
        // Rounding up keeps a partial second on screen. For example, 124.3 s left gives 125, shown
        // as "2:05" under the message, and 59.2 s gives 60, shown as "1:00". Once the time has
        // passed, only the message is shown.
        int resta = Mathf.Max(0, Mathf.CeilToInt(_fin - Time.realtimeSinceStartup));
        if (resta == _ultimoPintado) return;
        _ultimoPintado = resta;
        _texto.text = resta > 0 ? _mensaje + "\n<b>" + (resta / 60) + ":" + (resta % 60).ToString("00") + "</b>" : _mensaje;
    }

    void OnDestroy()
    {
        // Clearing the static lets the next Mostrar build a new canvas. The check leaves the
        // reference alone if it already points at another instance.
        if (_instancia == this) _instancia = null;
    }
}
