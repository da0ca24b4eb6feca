/*
 * Builds a paged, scrollable list of player log entries inside a panel named "CuadernoPanel".
 * Inicializar first reshapes the panel (scroll host, masked viewport, vertical layout on the
 * content) and wires the paging buttons. It then clears the old rows and creates one striped row
 * per record, adding a copy button when the row text holds an ID number. Paging loads no data
 * here: the previous and next buttons pass the target page to CuadernoSelector.CargarPagina.
 * paginaActual and hayMasPaginas are public fields that this class reads but never changes.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CuadernoUI : MonoBehaviour
{
    public GameObject filaPrefab;
    public Transform contenidoCuaderno; // Content del ScrollView
    public TextMeshProUGUI paginaTexto;
    private Button btnAnterior;
    private Button btnSiguiente;
    /// <summary>
    /// Set from outside this class; it gates both the next button's interactable state and
    /// PaginaSiguiente.
    /// </summary>
    public bool hayMasPaginas = false;
    public int paginaActual = 1;
    /// <summary>
    /// Caps the next button: on page 3 it is disabled even when hayMasPaginas is true.
    /// </summary>
    public const int PaginasMax = 3;
    private static readonly Color FilaAlt = new Color(0.13f, 0.13f, 0.14f, 0.98f);
    /// <summary>
    /// Matches "ID", optional spaces, an optional '#', ':' or '.', then digits, ignoring case;
    /// group 1 holds the digits. For example, "sold to id: 42" yields "42".
    /// </summary>
    private static readonly Regex IdEnTexto = new Regex(@"\bID\s*[#:.]?\s*(\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Not used for layout or slicing in this class; it is only exposed through PorPagina.
    /// </summary>
    private const int FilasPorPagina = 25;
    private const float AltoFila = 36f;
    private const float EspacioFilas = 4f;
    /// <summary>
    /// Makes sure the click listeners are attached only once per component instance.
    /// </summary>
    private bool paginacionLista;

    public static int PorPagina => FilasPorPagina;

    /// <summary>
    /// Layout and paging setup run first so that paginaTexto and the buttons are found before their
    /// text and state are set. A null list counts as empty. _filaIdx is reset so that each call
    /// starts striping with the first colour.
    /// </summary>
    public void Inicializar(List<RegistroJugador> registros)
    {
        AsegurarLayoutContenido();
        AsegurarPaginacion();

        var panel = BuscarPanel();
        if (panel != null)
            PerfilPanelUI.AplicarEstiloCuaderno(panel.gameObject);

        LimpiarContenido();
        _filaIdx = 0;
        int cantidad = registros != null ? registros.Count : 0;

        if (paginaTexto != null)
        {
            // An empty first page shows "cuaderno.empty". An empty later page shows
            // "cuaderno.page_empty" with its number. Any other page shows "cuaderno.page".
            paginaTexto.text = cantidad == 0
                ? (paginaActual <= 1 ? Loc.T("cuaderno.empty") : Loc.Tf("cuaderno.page_empty", paginaActual))
                : Loc.Tf("cuaderno.page", paginaActual);
            paginaTexto.color = BazarUI.Oro;
            paginaTexto.fontStyle = FontStyles.Bold;
        }

        ActualizarBotones();

        // The label and buttons are already updated, so an empty page still shows the correct
        // paging state.
        if (cantidad == 0 || contenidoCuaderno == null)
            return;

        foreach (var registro in registros)
        {
            var fila = CrearFila();
            var texto = AsegurarTextoFila(fila);
            if (texto == null)
                continue;

            // With fecha "F" and descripcion "D" the line becomes "[F]  D". With no fecha it is
            // just "D".
            string mensaje = string.IsNullOrEmpty(registro.fecha)
                ? registro.descripcion
                : $"[{registro.fecha}]  {registro.descripcion}";

            // The IP is appended only when razon is exactly "sesion".
            if (!string.IsNullOrEmpty(registro.ip) && registro.razon == "sesion")
                mensaje += $"  (IP {registro.ip})";

            texto.text = NotificationManager.TextoParaJugador(mensaje);
            // The ID is searched in the text after TextoParaJugador, so it is found only if that
            // text still contains it.
            AsegurarBotonCopiarId(fila, texto.text);
        }
    }

    /// <summary>
    /// Counts the rows created since the last Inicializar; its parity picks the stripe colour.
    /// </summary>
    private int _filaIdx;

    private GameObject CrearFila()
    {
        // The LayoutElement fixes each row at AltoFila (36). The content's VerticalLayoutGroup
        // controls child height, so every row gets that height, and flexibleWidth 1 stretches it
        // across.
        GameObject fila = new GameObject("FilaRegistro", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));
        fila.transform.SetParent(contenidoCuaderno, false);

        var img = fila.GetComponent<Image>();
        // Post-increment: the first row (index 0) gets BazarUI.Fila and the second gets FilaAlt,
        // alternating from there.
        img.color = (_filaIdx++ % 2 == 0) ? BazarUI.Fila : FilaAlt;
        // The background does not catch pointer events; only the copy button on the row does.
        img.raycastTarget = false;

        var layout = fila.GetComponent<LayoutElement>();
        layout.minHeight = AltoFila;
        layout.preferredHeight = AltoFila;
        layout.flexibleHeight = 0f;
        layout.flexibleWidth = 1f;

        var rt = fila.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(0f, AltoFila);

        return fila;
    }

    /// <summary>
    /// Creates a new text child on every call; it never looks for an existing one.
    /// </summary>
    private static TextMeshProUGUI AsegurarTextoFila(GameObject fila)
    {
        GameObject textoGO = new GameObject("Texto", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textoGO.transform.SetParent(fila.transform, false);
        textoGO.transform.localScale = Vector3.one;

        var textoRT = textoGO.GetComponent<RectTransform>();
        textoRT.anchorMin = Vector2.zero;
        textoRT.anchorMax = Vector2.one;
        textoRT.offsetMin = new Vector2(12f, 4f);
        // The right inset of 88 leaves room for the copy button, which is 74 wide and sits 8 from
        // the edge (82 in total), so truncated text stops before the button.
        textoRT.offsetMax = new Vector2(-88f, -4f);
        textoRT.localScale = Vector3.one;

        var tmp = textoGO.GetComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null)
            tmp.font = TMP_Settings.defaultFontAsset;
        tmp.fontSize = 14f;
        tmp.enableAutoSizing = false;
        tmp.alignment = TextAlignmentOptions.Left;
        // No wrapping plus truncation keeps each entry on a single line within the 36-unit row;
        // longer text is cut off.
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Truncate;
        tmp.color = new Color(0.92f, 0.92f, 0.94f);
        tmp.raycastTarget = false;

        return tmp;
    }

    /// <summary>
    /// Uses only the first ID match in the line. With no match, or an empty group, the row gets no
    /// button.
    /// </summary>
    private static void AsegurarBotonCopiarId(GameObject fila, string linea)
    {
        if (fila == null || string.IsNullOrEmpty(linea))
            return;

        Match m = IdEnTexto.Match(linea);
        if (!m.Success)
            return;

        string id = m.Groups[1].Value;
        if (string.IsNullOrEmpty(id))
            return;

        GameObject btnGO = new GameObject("BtnCopiarId", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        btnGO.transform.SetParent(fila.transform, false);

        var rt = btnGO.GetComponent<RectTransform>();
        // Anchored to the row's right-middle with the pivot on its right edge, so the button stays
        // 8 units in from the right at any row width.
        rt.anchorMin = new Vector2(1f, 0.5f);
        rt.anchorMax = new Vector2(1f, 0.5f);
        rt.pivot = new Vector2(1f, 0.5f);
        rt.sizeDelta = new Vector2(74f, 26f);
        rt.anchoredPosition = new Vector2(-8f, 0f);

        var img = btnGO.GetComponent<Image>();
        var btn = btnGO.GetComponent<Button>();

        GameObject labelGO = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        labelGO.transform.SetParent(btnGO.transform, false);
        var labelRT = labelGO.GetComponent<RectTransform>();
        labelRT.anchorMin = Vector2.zero;
        labelRT.anchorMax = Vector2.one;
        labelRT.offsetMin = Vector2.zero;
        labelRT.offsetMax = Vector2.zero;

        var label = labelGO.GetComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null)
            label.font = TMP_Settings.defaultFontAsset;
        label.text = Loc.T("cuaderno.copy_id");
        label.fontSize = 12f;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;

        BazarUI.PintarBotonOro(img, label, btn);

        // Each lambda captures its own row's id, so every button copies the ID shown on that row.
        btn.onClick.AddListener(() =>
        {
            GUIUtility.systemCopyBuffer = id;
            NotificationManager.instance?.ShowMessage($"ID {id} copiado.");
        });
    }

    /// <summary>
    /// Walks up from the content through its parents to an ancestor named "CuadernoPanel". If there
    /// is none, it falls back to a scene-wide GameObject.Find, which finds only active objects.
    /// Returns null if both fail.
    /// </summary>
    private Transform BuscarPanel()
    {
        Transform t = contenidoCuaderno;
        while (t != null && t.name != "CuadernoPanel")
            t = t.parent;
        if (t != null)
            return t;
        GameObject go = GameObject.Find("CuadernoPanel");
        return go != null ? go.transform : null;
    }

    /// <summary>
    /// Arranges panel → CuadernoScroll (ScrollRect) → CuadernoListaViewport (RectMask2D) →
    /// contenidoCuaderno (VerticalLayoutGroup and ContentSizeFitter). Existing objects are reused
    /// and moved, so running this on every Inicializar does not duplicate them.
    /// </summary>
    private void AsegurarLayoutContenido()
    {
        if (contenidoCuaderno == null)
            return;

        var panel = BuscarPanel();
        if (panel == null)
            return;

        OcultarScrollSuelto(panel);

        // A GridLayoutGroup on "Contenido" would fight the vertical list, so it is switched off.
        var gridProp = panel.Find("Contenido");
        if (gridProp != null)
        {
            var grid = gridProp.GetComponent<GridLayoutGroup>();
            if (grid != null)
                grid.enabled = false;
        }

        Transform scrollHost = panel.Find("CuadernoScroll");
        // The viewport is looked up under the scroll host first, then directly under the panel. A
        // loose one is moved under the host further down.
        Transform viewport = panel.Find("CuadernoScroll/CuadernoListaViewport") ?? panel.Find("CuadernoListaViewport");

        // Both branches give the host the same stretch and insets; only creation differs.
        if (scrollHost == null)
        {
            var go = new GameObject("CuadernoScroll", typeof(RectTransform), typeof(ScrollRect));
            go.transform.SetParent(panel, false);
            scrollHost = go.transform;
            var hostRt = scrollHost.GetComponent<RectTransform>();
            hostRt.anchorMin = new Vector2(0f, 0f);
            hostRt.anchorMax = new Vector2(1f, 1f);
            hostRt.offsetMin = new Vector2(16f, 52f);
            hostRt.offsetMax = new Vector2(-16f, -44f);
        }
        else
        {
            var hostRt = scrollHost.GetComponent<RectTransform>();
            hostRt.anchorMin = new Vector2(0f, 0f);
            hostRt.anchorMax = new Vector2(1f, 1f);
            hostRt.offsetMin = new Vector2(16f, 52f);
            hostRt.offsetMax = new Vector2(-16f, -44f);
        }

        if (viewport == null)
        {
            // RectMask2D clips rows outside the visible area. The raycast-enabled background gives
            // the ScrollRect a surface to receive drag and wheel events.
            var vp = new GameObject("CuadernoListaViewport", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D));
            vp.transform.SetParent(scrollHost, false);
            viewport = vp.transform;
            var bg = vp.GetComponent<Image>();
            bg.color = new Color(0.08f, 0.08f, 0.09f, 0.96f);
            bg.raycastTarget = true;
        }
        else if (viewport.parent != scrollHost)
        {
            viewport.SetParent(scrollHost, false);
        }

        var vpImg = viewport.GetComponent<Image>();
        if (vpImg != null)
            vpImg.color = new Color(0.08f, 0.08f, 0.09f, 0.96f);

        var vpRt = viewport.GetComponent<RectTransform>();
        vpRt.anchorMin = Vector2.zero;
        vpRt.anchorMax = Vector2.one;
        vpRt.offsetMin = Vector2.zero;
        vpRt.offsetMax = Vector2.zero;
        vpRt.localScale = Vector3.one;

        var scroll = scrollHost.GetComponent<ScrollRect>();
        if (scroll == null)
            scroll = scrollHost.gameObject.AddComponent<ScrollRect>();

        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 28f;
        scroll.viewport = vpRt;

        // A ScrollRect left on the panel itself is destroyed, so only one scroller drives the
        // content.
        var oldPanelScroll = panel.GetComponent<ScrollRect>();
        if (oldPanelScroll != null && oldPanelScroll != scroll)
            Destroy(oldPanelScroll);

        // The content must be a child of the viewport to be clipped and scrolled.
        if (contenidoCuaderno.parent != viewport)
            contenidoCuaderno.SetParent(viewport, false);

        scroll.content = contenidoCuaderno as RectTransform;

        var contenidoGrid = contenidoCuaderno.parent != null
            ? contenidoCuaderno.parent.GetComponent<GridLayoutGroup>()
            : null;
        if (contenidoGrid != null)
            contenidoGrid.enabled = false;

        var vLayout = contenidoCuaderno.GetComponent<VerticalLayoutGroup>();
        if (vLayout == null)
            vLayout = contenidoCuaderno.gameObject.AddComponent<VerticalLayoutGroup>();

        vLayout.childAlignment = TextAnchor.UpperCenter;
        vLayout.childControlWidth = true;
        vLayout.childControlHeight = true;
        vLayout.childForceExpandWidth = true;
        // Rows keep their 36-unit height instead of being stretched to fill the viewport.
        vLayout.childForceExpandHeight = false;
        vLayout.spacing = EspacioFilas;
        vLayout.padding = new RectOffset(10, 10, 8, 8);

        var fitter = contenidoCuaderno.GetComponent<ContentSizeFitter>();
        if (fitter == null)
            fitter = contenidoCuaderno.gameObject.AddComponent<ContentSizeFitter>();

        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // The content height follows the rows. For 25 rows: 25×36 + 24×4 spacing + 8 + 8 padding =
        // 1012.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var contRt = contenidoCuaderno.GetComponent<RectTransform>();
        if (contRt != null)
        {
            // Top-stretched with a top pivot, so the content grows downward and scrolling starts
            // at the first row.
            contRt.anchorMin = new Vector2(0f, 1f);
            contRt.anchorMax = new Vector2(1f, 1f);
            contRt.pivot = new Vector2(0.5f, 1f);
            contRt.anchoredPosition = Vector2.zero;
            // The height of 100 is only a starting value; the ContentSizeFitter replaces it with
            // the preferred height.
            contRt.sizeDelta = new Vector2(0f, 100f);
            contRt.offsetMin = new Vector2(0f, contRt.offsetMin.y);
            contRt.offsetMax = new Vector2(0f, 0f);
            contRt.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Deactivates every descendant named "Scroll View", inactive ones included, at any depth.
    /// </summary>
    private static void OcultarScrollSuelto(Transform panel)
    {
        foreach (var t in panel.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "Scroll View")
                t.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Positions and restyles the "Botones" bar on every call. Buttons and the page label are
    /// looked up by child name only while unassigned. Without "Botones", the button fields stay
    /// null.
    /// </summary>
    private void AsegurarPaginacion()
    {
        var panel = BuscarPanel();
        if (panel == null)
            return;

        var botones = panel.Find("Botones");
        if (botones != null)
        {
            var botonesRt = botones.GetComponent<RectTransform>();
            if (botonesRt != null)
            {
                botonesRt.anchorMin = new Vector2(0.5f, 0f);
                botonesRt.anchorMax = new Vector2(0.5f, 0f);
                botonesRt.pivot = new Vector2(0.5f, 0f);
                botonesRt.anchoredPosition = new Vector2(0f, 18f);
                botonesRt.sizeDelta = new Vector2(520f, 42f);
                // Being the last sibling draws the bar above the scroll area.
                botonesRt.SetAsLastSibling();
            }

            var hLayout = botones.GetComponent<HorizontalLayoutGroup>();
            if (hLayout != null)
            {
                hLayout.childAlignment = TextAnchor.MiddleCenter;
                hLayout.spacing = 16f;
                hLayout.childForceExpandWidth = false;
            }

            if (btnAnterior == null)
                btnAnterior = botones.Find("BtnAnterior")?.GetComponent<Button>();
            if (btnSiguiente == null)
                btnSiguiente = botones.Find("BtnSiguiente")?.GetComponent<Button>();
            if (paginaTexto == null)
                paginaTexto = botones.Find("PaginaTexto")?.GetComponent<TextMeshProUGUI>();

            if (btnAnterior != null)
            {
                var img = btnAnterior.GetComponent<Image>();
                var label = btnAnterior.GetComponentInChildren<TextMeshProUGUI>(true);
                BazarUI.PintarBotonOro(img, label, btnAnterior);
            }
            if (btnSiguiente != null)
            {
                var img = btnSiguiente.GetComponent<Image>();
                var label = btnSiguiente.GetComponentInChildren<TextMeshProUGUI>(true);
                BazarUI.PintarBotonOro(img, label, btnSiguiente);
            }
        }

        // The flag is set whether or not buttons were found, so wiring happens on the first call
        // only.
        if (paginacionLista)
            return;
        paginacionLista = true;

        if (btnAnterior != null)
        {
            // RemoveAllListeners drops any earlier listeners first, so each click triggers exactly
            // one page load.
            btnAnterior.onClick.RemoveAllListeners();
            btnAnterior.onClick.AddListener(PaginaAnterior);
        }
        if (btnSiguiente != null)
        {
            btnSiguiente.onClick.RemoveAllListeners();
            btnSiguiente.onClick.AddListener(PaginaSiguiente);
        }
    }

    /// <summary>
    /// On page 1 the previous button is disabled. On page 3 the next button is disabled because 3
    /// is not below PaginasMax.
    /// </summary>
    private void ActualizarBotones()
    {
        if (btnAnterior != null)
            btnAnterior.interactable = paginaActual > 1;
        if (btnSiguiente != null)
            btnSiguiente.interactable = hayMasPaginas && paginaActual < PaginasMax;
    }

    private void PaginaAnterior()
    {
        if (paginaActual <= 1)
            return;
        // Prefers a selector on this same object, then any in the scene, including inactive ones.
        // With none, the click does nothing.
        var selector = GetComponent<CuadernoSelector>();
        if (selector == null)
            selector = FindFirstObjectByType<CuadernoSelector>(FindObjectsInactive.Include);
        if (selector == null)
            return;
        // paginaActual is not changed here; this class only reads it.
        selector.CargarPagina(paginaActual - 1);
    }

    private void PaginaSiguiente()
    {
        if (!hayMasPaginas)
            return;
        var selector = GetComponent<CuadernoSelector>();
        if (selector == null)
            selector = FindFirstObjectByType<CuadernoSelector>(FindObjectsInactive.Include);
        if (selector == null)
            return;
        selector.CargarPagina(paginaActual + 1);
    }

    private void LimpiarContenido()
    {
        if (contenidoCuaderno == null)
            return;
        // Iterates backwards over the children. Destroy is deferred until the end of the frame, so
        // the old rows still exist while the new ones are appended.
        for (int i = contenidoCuaderno.childCount - 1; i >= 0; i--)
            Destroy(contenidoCuaderno.GetChild(i).gameObject);
    }
}
