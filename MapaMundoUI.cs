/*
 * World map window built in code. Asegurar finds an existing instance, or builds a hidden panel
 * with a title, a close button and a grid, creating its own overlay canvas when none is passed in.
 * Abrir rebuilds the grid cells from MapaRutas on every call, highlights the cell matching the
 * player's current map and then shows the panel. Asegurar must run before Abrir, which relies on
 * the panel and grid that Asegurar stores.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Ventana del mapa del mundo: la cuadrícula de MapaRutas (fila de arriba primero) con el mapa actual resaltado.</summary>
public class MapaMundoUI : MonoBehaviour
{
    static readonly Color ColorOro = new Color(0.95f, 0.78f, 0.28f, 1f);

    public GameObject Panel;
    Transform _cuadricula;

    public static MapaMundoUI Asegurar(Transform canvas)
    {
        // Inactive objects are included so a hidden window is still found. An instance whose Panel
        // is null is kept and receives the newly built panel.
        var ui = FindFirstObjectByType<MapaMundoUI>(FindObjectsInactive.Include);
        if (ui != null && ui.Panel != null) return ui;
        if (canvas == null)
        {
            var cGo = new GameObject("MapaMundoCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            cGo.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            UiResponsive.AplicarScaler(cGo.GetComponent<CanvasScaler>());
            canvas = cGo.transform;
        }

        var panel = new GameObject("MapaMundoPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        panel.transform.SetParent(canvas, false);
        var rt = panel.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = UiResponsive.TamPanel(700f, 620f);
        panel.GetComponent<Image>().color = new Color(0.02f, 0.06f, 0.12f, 0.95f);

        var titulo = Texto(panel.transform, "Titulo", Loc.T("mapa.world_title"), 24f);
        // With the helper's top-right anchor, the title stretches across the top edge and is 50
        // units tall. The grid's -60 top offset leaves room for it.
        titulo.rectTransform.anchorMin = new Vector2(0f, 1f);
        titulo.rectTransform.pivot = new Vector2(0.5f, 1f);
        titulo.rectTransform.sizeDelta = new Vector2(0f, 50f);

        var cerrar = new GameObject("BtnCerrarMapaMundo", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        cerrar.transform.SetParent(panel.transform, false);
        cerrar.GetComponent<Image>().color = new Color(0.18f, 0.18f, 0.18f, 1f);
        // Closing only hides the panel, so Abrir can show it again without building the window
        // anew.
        cerrar.GetComponent<Button>().onClick.AddListener(() => panel.SetActive(false));
        Texto(cerrar.transform, "X", "X", 22f);
        UiResponsive.AplicarBotonCerrar(panel.transform, "BtnCerrarMapaMundo");

        var grid = new GameObject("Cuadricula", typeof(RectTransform), typeof(GridLayoutGroup));
        grid.transform.SetParent(panel.transform, false);
        var gRt = grid.GetComponent<RectTransform>();
        gRt.anchorMin = Vector2.zero;
        gRt.anchorMax = Vector2.one;
        gRt.offsetMin = new Vector2(20f, 20f);
        gRt.offsetMax = new Vector2(-20f, -60f);
        var layout = grid.GetComponent<GridLayoutGroup>();
        layout.cellSize = new Vector2(200f, 100f);
        layout.spacing = new Vector2(8f, 8f);
        // The column count is left unset here; Abrir sets it from MapaRutas.Columnas on every
        // opening.
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;

        if (ui == null) ui = panel.AddComponent<MapaMundoUI>();
        ui.Panel = panel;
        ui._cuadricula = grid.transform;
        // The window starts hidden; only Abrir activates it.
        panel.SetActive(false);
        return ui;
    }

    public void Abrir()
    {
        // Without a panel from Asegurar there is nothing to fill, so the call does nothing.
        if (Panel == null) return;
        // La cuadrícula puede cambiar desde el admin: se rehace al abrir.
        for (int i = _cuadricula.childCount - 1; i >= 0; i--)
            DestroyImmediate(_cuadricula.GetChild(i).gameObject);
        _cuadricula.GetComponent<GridLayoutGroup>().constraintCount = MapaRutas.Columnas;
        // Uses the local player's effective map when a local player exists; otherwise uses the map
        // stored in GuardadoTemporal.
        string actual = JugadorDatos.localJugador != null ? JugadorDatos.localJugador.MapaEfectivo() : GuardadoTemporal.mapa;
        // The grid layout fills cells top to bottom, so rows run from Filas-1 down to 0. For
        // example, with 3 rows, row 2 appears at the top.
        for (int f = MapaRutas.Filas - 1; f >= 0; f--)
        {
            for (int c = 0; c < MapaRutas.Columnas; c++)
            {
                string codigo = MapaRutas.Cuadricula[f, c];
                bool aqui = MapaRutas.MismoCodigo(codigo, actual);
                // An empty code still gets a transparent cell named Hueco, so the remaining cells
                // keep their grid positions.
                var celda = new GameObject(string.IsNullOrEmpty(codigo) ? "Hueco" : "MM_" + codigo, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                celda.transform.SetParent(_cuadricula, false);
                // The current map gets a brown fill and a white label; every other map gets a blue
                // fill and a gold label.
                celda.GetComponent<Image>().color = string.IsNullOrEmpty(codigo) ? Color.clear
                    : aqui ? new Color(0.45f, 0.32f, 0.08f, 1f) : new Color(0.10f, 0.22f, 0.34f, 1f);
                if (!string.IsNullOrEmpty(codigo))
                    Texto(celda.transform, "Nombre", MapaRutas.NombreBonito(codigo), 18f).color = aqui ? Color.white : ColorOro;
            }
        }
        Panel.SetActive(true);
    }

    /// <summary>
    /// Text helper that stretches to fill its parent and defaults to gold. It is not a raycast
    /// target, so a label such as the close button's X lets clicks reach the button.
    /// </summary>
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
