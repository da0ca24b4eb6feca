/*
 * Client-side bonus-map HUD built entirely in code. A lazily created overlay canvas holds two
 * hidden panels anchored to the top of the screen: one for the wave header and status, one for the
 * wave loot. MostrarHudOleada shows or hides the wave panel. MostrarLootOleada fills the loot
 * panel and schedules it to hide after a fixed delay, restarting that timer on every new loot.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// HUD del mapa bono (cliente): oleada en curso arriba y, aparte, el botín de la oleada unos segundos.
/// El botín va en su propio panel: al completar el mapa el HUD se oculta justo después de mostrarlo.
/// </summary>
public class MapaBonoUI : MonoBehaviour
{
    /// <summary>
    /// How long the loot panel stays visible after each MostrarLootOleada call before OcultarBotin
    /// hides it.
    /// </summary>
    const float SegundosBotin = 6f;

    static MapaBonoUI _instance;
    GameObject _hud, _botin;
    TextMeshProUGUI _hudTxt, _botinTxt;

    /// <summary>Se crea al primer uso; el servidor dedicado no tiene HUD.</summary>
    public static MapaBonoUI Instance
    {
        get
        {
            // On a dedicated server nothing is created and the getter returns null, so callers
            // there must check for null.
            if (_instance == null && !DedicatedServerBootstrap.EsServidorDedicado)
            {
                var go = new GameObject("MapaBonoCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                var canvas = go.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A sorting order of 300 draws this canvas above overlay canvases with a lower
                // sorting order.
                canvas.sortingOrder = 300;
                UiResponsive.AplicarScaler(go.GetComponent<CanvasScaler>());
                _instance = go.AddComponent<MapaBonoUI>();
            }
            return _instance;
        }
    }

    void Awake()
    {
        // The wave panel sits 110 units below the top edge and is 70 tall; the loot panel sits 190
        // below and is 170 tall.
        _hud = CrearPanel("MapaBonoHud", -110f, 70f, out _hudTxt);
        _botin = CrearPanel("MapaBonoBotin", -190f, 170f, out _botinTxt);
    }

    GameObject CrearPanel(string nombre, float y, float alto, out TextMeshProUGUI texto)
    {
        var panel = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        panel.transform.SetParent(transform, false);
        var rt = panel.GetComponent<RectTransform>();
        // Anchor and pivot are at top centre, so a negative y moves the panel down from the top of
        // the screen.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = UiResponsive.TamPanel(420f, alto);
        rt.anchoredPosition = new Vector2(0f, y);
        var img = panel.GetComponent<Image>();
        img.color = new Color(0f, 0f, 0f, 0.7f);
        // Raycasts are off on both the panel and its text, so the HUD never blocks clicks on the
        // game underneath.
        img.raycastTarget = false;

        var t = new GameObject("Texto", typeof(RectTransform));
        t.transform.SetParent(panel.transform, false);
        var trt = t.GetComponent<RectTransform>();
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.offsetMin = trt.offsetMax = Vector2.zero;
        texto = t.AddComponent<TextMeshProUGUI>();
        texto.fontSize = UiResponsive.FuenteMenu(20f);
        texto.alignment = TextAlignmentOptions.Center;
        texto.color = new Color(0.95f, 0.78f, 0.28f, 1f);
        texto.raycastTarget = false;
        // Each panel starts hidden until a show call activates it.
        panel.SetActive(false);
        return panel;
    }

    /// <summary>
    /// Overload without the final-phase flag; its second argument is passed on as the max-wave
    /// count.
    /// </summary>
    public void MostrarHudOleada(int oleada, int enemigosOMax, string texto) =>
        MostrarHudOleada(oleada, enemigosOMax, texto, false);

    /// <summary>Oleada 0 sin estado oculta el HUD (mapa terminado o abandonado).</summary>
    public void MostrarHudOleada(int oleada, int maxOleadas, string estado, bool finalFase)
    {
        // Example: wave 0 with a null or empty status hides the panel, while wave 0 with a
        // non-empty status still shows it.
        if (oleada <= 0 && string.IsNullOrEmpty(estado))
        {
            _hud.SetActive(false);
            return;
        }
        string cab = Loc.Tf("bono.wave", oleada, maxOleadas);
        if (finalFase) cab += "  " + Loc.T("bono.final");
        // The status goes on a second line after the header, passed through Loc.Aviso. With no
        // status, only the header is shown.
        _hudTxt.text = string.IsNullOrEmpty(estado) ? cab : cab + "\n" + Loc.Aviso(estado);
        _hud.SetActive(true);
    }

    public void MostrarLootOleada(int oleada, int oro, int exp, int pel, int placas, int polvora, string mensaje)
    {
        // An empty message falls back to the localized wave-loot header; a non-empty message
        // replaces that header.
        string txt = string.IsNullOrEmpty(mensaje) ? Loc.Tf("bono.loot", oleada) : Loc.Aviso(mensaje);
        txt += Linea(oro, "oro") + Linea(exp, "exp") + Linea(pel, "pel") + Linea(placas, "placas") + Linea(polvora, "polvora");
        _botinTxt.text = txt;
        _botin.SetActive(true);
        // Cancelling first restarts the hide countdown, so loot shown twice within six seconds
        // stays up for six seconds after the latest call.
        CancelInvoke(nameof(OcultarBotin));
        Invoke(nameof(OcultarBotin), SegundosBotin);
    }

    /// <summary>
    /// Zero or negative amounts add nothing. For example, oro 300, exp 200 and the rest 0 give
    /// exactly two lines, +300 and +200, each with its localized item name.
    /// </summary>
    static string Linea(int cantidad, string recurso) => cantidad > 0 ? "\n+" + cantidad + " " + Loc.Item(recurso) : "";

    void OcultarBotin() => _botin.SetActive(false);
}
