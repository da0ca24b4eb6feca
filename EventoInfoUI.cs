/*
 * Shows the boss event in an overlay panel at the top centre of the screen: title, countdown,
 * remaining helpers, boss counter and the event's bullet type. NotificarCambio is the entry point.
 * It creates the canvas only if the event is active when first called, then repaints. Update also
 * repaints once per unscaled second, so the clock keeps counting down between messages. When the
 * event ends, Pintar only hides the panel; the canvas and the instance remain for the next event.
 * All data come from the client-side state held in EventoJefeServidor.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cliente: panel del evento de jefes (arriba, centrado). Se crea con el primer estado de evento
/// activo, se repinta con cada mensaje y cada segundo (el reloj baja en local) y se oculta al terminar.
/// </summary>
public class EventoInfoUI : MonoBehaviour
{
    static EventoInfoUI _instancia;

    GameObject _panel;
    TextMeshProUGUI _texto;
    float _proxRepintado;

    public static void NotificarCambio()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        if (_instancia == null)
        {
            // With no instance and no active event nothing is built; once built, the instance is
            // never destroyed here.
            if (!EventoJefeServidor.ClienteEventoActivo) return;
            Crear();
        }
        _instancia.Pintar();
    }

    static void Crear()
    {
        GameObject raiz = new GameObject("EventoInfoCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        raiz.layer = 5;
        Canvas canvas = raiz.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sort order 60 draws this canvas over overlay canvases with a lower order.
        canvas.sortingOrder = 60;
        UiResponsive.AplicarScaler(raiz.GetComponent<CanvasScaler>());

        GameObject panel = new GameObject("EventoInfoPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        panel.layer = 5;
        panel.transform.SetParent(raiz.transform, false);
        RectTransform rt = panel.GetComponent<RectTransform>();
        // Anchored at the top centre and placed 70 px below the top edge.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -70f);
        rt.sizeDelta = new Vector2(440f, 118f);
        Image fondo = panel.GetComponent<Image>();
        fondo.color = new Color(0.05f, 0.04f, 0.02f, 0.72f);
        fondo.raycastTarget = false;

        GameObject txt = new GameObject("Texto", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        txt.layer = 5;
        txt.transform.SetParent(panel.transform, false);
        RectTransform trt = txt.GetComponent<RectTransform>();
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.offsetMin = new Vector2(10f, 6f);
        trt.offsetMax = new Vector2(-10f, -6f);

        _instancia = raiz.AddComponent<EventoInfoUI>();
        _instancia._panel = panel;
        _instancia._texto = txt.GetComponent<TextMeshProUGUI>();
        _instancia._texto.fontSize = 18f;
        _instancia._texto.alignment = TextAlignmentOptions.Center;
        _instancia._texto.color = new Color(1f, 0.9f, 0.55f, 1f);
        _instancia._texto.raycastTarget = false;
    }

    void Update()
    {
        // Uses unscaled time, so the countdown still refreshes while the game is paused.
        if (Time.unscaledTime < _proxRepintado) return;
        Pintar();
    }

    void Pintar()
    {
        // Every paint, including those started by NotificarCambio, pushes the next timed repaint
        // one second later.
        _proxRepintado = Time.unscaledTime + 1f;
        bool activo = EventoJefeServidor.ClienteEventoActivo;
        if (_panel.activeSelf != activo) _panel.SetActive(activo);
        if (!activo) return;

        EventoJefeEstadoMessage st = EventoJefeServidor.ClienteEstado;
        int seg = EventoJefeServidor.ClienteSegundosRestantes();
        var sb = new StringBuilder();
        sb.Append("<b>").Append(string.IsNullOrWhiteSpace(st.nombreEvento) ? Loc.T("evento.titulo") : st.nombreEvento).Append("</b>");
        // Minutes and seconds come from the total: 125 s gives 2 and 5.
        sb.Append('\n').Append(Loc.Tf("evento.tiempo", seg / 60, seg % 60));
        // The helper line appears only if the event started with helpers, e.g. "name: 3/10". A
        // blank name falls back to the localized default.
        if (st.ayudantesIniciales > 0)
            sb.Append('\n').Append(string.IsNullOrWhiteSpace(st.nombreAyudante) ? Loc.T("evento.esbirros") : st.nombreAyudante)
                .Append(": ").Append(st.ayudantesRestantes).Append('/').Append(st.ayudantesIniciales);
        string contador = EventoJefeServidor.ClienteTextoContadorJefe();
        // The boss counter line is left out when empty.
        if (!string.IsNullOrEmpty(contador))
            sb.Append('\n').Append(Loc.Aviso(contador));
        int bala = EventoJefeServidor.TipoBalaEventoVisible();
        // A bullet type of 0 or less adds no line. The name comes from the catalog through Loc.Db,
        // or is "#" plus the id if the catalog or name is missing.
        if (bala > 0)
        {
            TipoBalaInfo info = TiposBalaCatalogo.Instance != null ? TiposBalaCatalogo.Instance.Obtener(bala) : null;
            string nombre = info != null && !string.IsNullOrEmpty(info.nombre) ? Loc.Db(info.nombre) : "#" + bala;
            sb.Append('\n').Append(Loc.Tf("evento.bala", nombre, st.multiplicador));
        }
        _texto.text = sb.ToString();
    }

    void OnDestroy()
    {
        // Only the registered instance clears the static field, so NotificarCambio will build a
        // new one later.
        if (_instancia == this) _instancia = null;
    }
}
