using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Panel del barquero Barbosa (en las Tortugas): cuadrícula del mundo con una celda "Celda_&lt;código&gt;"
/// por mapa. Elegir un destino abre el cartel de viaje de GestorMapas (dirección "traslado").
/// </summary>
public class BarbosaViajeUI : MonoBehaviour
{
    const string PanelName = "BarbosaViajePanel";

    static readonly Color ColorPanel = new Color(0f, 0f, 0f, 0.92f);
    static readonly Color ColorOro = new Color(0.95f, 0.78f, 0.28f, 1f);
    static readonly Color ColorCelda = new Color(0.10f, 0.22f, 0.34f, 1f);
    static readonly Color ColorBloqueada = new Color(0.18f, 0.18f, 0.18f, 1f);

    Transform _cuadricula;

    static BarbosaViajeUI Buscar() => FindFirstObjectByType<BarbosaViajeUI>(FindObjectsInactive.Include);

    public static void Mostrar()
    {
        var me = JugadorDatos.localJugador;
        if (me == null || JugadorVida.LocalHundido() || !MapaRutas.EsTortuga(me.mapaActual)) return;
        var ui = Buscar();
        if (ui == null) ui = Construir();
        ui.Pintar(me.mapaActual);
        ui.gameObject.SetActive(true);
        ui.transform.SetAsLastSibling();
    }

    public static void CerrarSiAbierto()
    {
        var ui = Buscar();
        if (ui != null) ui.gameObject.SetActive(false);
    }

    /// <summary>Destino válido: un mapa del mundo (o tortuga) distinto del actual y con nivel suficiente.</summary>
    public static void IntentarViajar(string codigoMapa)
    {
        var me = JugadorDatos.localJugador;
        if (me == null || JugadorVida.LocalHundido() || !MapaRutas.EsTortuga(me.mapaActual)) return;
        if (string.IsNullOrEmpty(codigoMapa) || !Destinos().Contains(codigoMapa) || MapaRutas.MismoCodigo(codigoMapa, me.mapaActual))
            return;
        if (!MapaRutas.PuedeEntrarLocal(codigoMapa))
        {
            NotificationManager.instance?.ShowMessage(MapaRutas.MensajeNivelInsuficiente(codigoMapa));
            return;
        }
        CerrarSiAbierto();
        GestorMapas.instancia?.MostrarViajeTortuga(codigoMapa);
    }

    /// <summary>Celdas de la cuadrícula de arriba abajo ("" = hueco) y después las tortugas que no están en ella.</summary>
    static List<string> Destinos()
    {
        var lista = new List<string>();
        for (int f = MapaRutas.Filas - 1; f >= 0; f--)
            for (int c = 0; c < MapaRutas.Columnas; c++)
                lista.Add(MapaRutas.Cuadricula[f, c] ?? "");
        foreach (string t in MapaRutas.TortugasDisponibles())
            if (!MapaRutas.EnCuadricula(t, out _, out _)) lista.Add(t);
        return lista;
    }

    void Update()
    {
        // Se cierra al hundirse o al alejarse de Barbosa.
        if (!JugadorVida.LocalHundido())
            foreach (var b in FindObjectsByType<BarbosaLocal>(FindObjectsSortMode.None))
                if (BarbosaLocal.JugadorLocalCerca(b.transform)) return;
        gameObject.SetActive(false);
    }

    static BarbosaViajeUI Construir()
    {
        var canvasGo = GameObject.Find("BarbosaViajeCanvas");
        if (canvasGo == null)
        {
            canvasGo = new GameObject("BarbosaViajeCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 450;
            UiResponsive.AplicarScaler(canvasGo.GetComponent<CanvasScaler>());
        }

        var panel = new GameObject(PanelName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        panel.transform.SetParent(canvasGo.transform, false);
        var rt = panel.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = UiResponsive.TamPanel(640f, 600f);
        panel.GetComponent<Image>().color = ColorPanel;

        var titulo = Texto(panel.transform, "Titulo", Loc.T("barbosa.title"), 24f);
        var tRt = titulo.rectTransform;
        tRt.anchorMin = new Vector2(0f, 1f);
        tRt.anchorMax = Vector2.one;
        tRt.pivot = new Vector2(0.5f, 1f);
        tRt.sizeDelta = new Vector2(0f, 50f);

        var cerrar = new GameObject("BtnCerrarPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        cerrar.transform.SetParent(panel.transform, false);
        cerrar.GetComponent<Image>().color = ColorBloqueada;
        cerrar.GetComponent<Button>().onClick.AddListener(CerrarSiAbierto);
        Texto(cerrar.transform, "X", "X", 22f);
        UiResponsive.AplicarBotonCerrar(panel.transform, "BtnCerrarPanel");

        var grid = new GameObject("Cuadricula", typeof(RectTransform), typeof(GridLayoutGroup));
        grid.transform.SetParent(panel.transform, false);
        var gRt = grid.GetComponent<RectTransform>();
        gRt.anchorMin = Vector2.zero;
        gRt.anchorMax = Vector2.one;
        gRt.offsetMin = new Vector2(20f, 20f);
        gRt.offsetMax = new Vector2(-20f, -60f);
        var layout = grid.GetComponent<GridLayoutGroup>();
        layout.cellSize = new Vector2(180f, UiResponsive.AltoToque(80f, 96f));
        layout.spacing = new Vector2(10f, 10f);
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;

        var ui = panel.AddComponent<BarbosaViajeUI>();
        ui._cuadricula = grid.transform;
        panel.SetActive(false);
        return ui;
    }

    /// <summary>Rehace las celdas: la cuadrícula puede cambiar desde el admin y el mapa actual no es clicable.</summary>
    void Pintar(string mapaActual)
    {
        for (int i = _cuadricula.childCount - 1; i >= 0; i--)
            DestroyImmediate(_cuadricula.GetChild(i).gameObject);
        _cuadricula.GetComponent<GridLayoutGroup>().constraintCount = MapaRutas.Columnas;

        foreach (string codigo in Destinos())
        {
            bool hueco = string.IsNullOrEmpty(codigo);
            var celda = new GameObject(hueco ? "Hueco" : "Celda_" + codigo, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            celda.transform.SetParent(_cuadricula, false);
            var img = celda.GetComponent<Image>();
            img.color = hueco ? Color.clear : (MapaRutas.PuedeEntrarLocal(codigo) ? ColorCelda : ColorBloqueada);
            if (hueco) continue;
            bool actual = MapaRutas.MismoCodigo(codigo, mapaActual);
            var boton = celda.AddComponent<Button>();
            boton.interactable = !actual;
            boton.onClick.AddListener(() => IntentarViajar(codigo));
            Texto(celda.transform, "Nombre", MapaRutas.NombreBonito(codigo), 18f).color = actual ? ColorOro : Color.white;
        }
    }

    static TextMeshProUGUI Texto(Transform padre, string nombre, string texto, float tam)
    {
        var go = new GameObject(nombre, typeof(RectTransform));
        go.transform.SetParent(padre, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var t = go.AddComponent<TextMeshProUGUI>();
        t.text = texto;
        t.fontSize = UiResponsive.FuenteMenu(tam);
        t.color = ColorOro;
        t.alignment = TextAlignmentOptions.Center;
        t.raycastTarget = false;
        return t;
    }
}
