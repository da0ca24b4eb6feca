/*
 * Builds and runs a pop-up panel where the local player spends mojos at a nearby cauldron. The
 * panel lives on its own overlay canvas that is kept across scene loads. The player picks a count
 * from a fixed list, the count is posted to caldero_conjuro.php, and the server's summary and
 * prize lines are shown. Asegurar and Mostrar find or create the component and rebuild its UI tree
 * through Construir when the layout is stale; Abrir then shows the panel, and Update closes it
 * once no cauldron is near. Empezar checks the request and CoConjuro sends it, applying the
 * returned balance and resources to SessionManager and prepending prize lines to a history buffer
 * that outlives rebuilds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Interfaz estilo caldero: tirada contra la mesa (PHP caldero_conjuro.php).
/// </summary>
public class CalderoUI : MonoBehaviour
{
    /// <summary>
    /// Name given to the root panel object that Construir creates.
    /// </summary>
    public const string PanelName = "CalderoMojoPanel";

    /// <summary>
    /// Raising this constant makes Asegurar and Abrir rebuild any existing panel, because the
    /// instance's _layoutVersion then no longer matches; Construir copies it into _layoutVersion as
    /// its last layout step.
    /// </summary>
    private const int LayoutVersion = 6;

    /// <summary>
    /// Stays 0 until Construir finishes, so a freshly added component always counts as out of date.
    /// </summary>
    private int _layoutVersion;
    /// <summary>
    /// Allowed counts per cast. The UI stores an index into this array rather than the count, so
    /// the arrows step 1, 5, 10, 25, 50, 100 and stop at either end.
    /// </summary>
    private static readonly int[] Veces = new[] { 1, 5, 10, 25, 50, 100 };

    private GameObject _panel;
    private Image _imgCaldero;
    private Image _imgMojo;
    private TextMeshProUGUI _mojosTxt;
    private TextMeshProUGUI _qtyTxt;
    private TextMeshProUGUI _logTxt;
    private TextMeshProUGUI _resultado;
    private ScrollRect _logScroll;
    /// <summary>
    /// History text kept outside the UI tree, so it survives Construir destroying and recreating
    /// the panel; newest entries sit at the front and it is cut to 2500 characters.
    /// </summary>
    private readonly StringBuilder _logBuf = new StringBuilder();

    /// <summary>
    /// Count sent as "veces"; PintarCantidad always re-derives it from _idxVeces, so set the index,
    /// not this field.
    /// </summary>
    private int _veces = 1;
    private int _idxVeces;
    /// <summary>
    /// Set while CoConjuro waits for the server; Empezar ignores clicks while it is true, so at
    /// most one request runs at a time.
    /// </summary>
    private bool _ocupado;

    private static readonly Color ColorPanel = new Color(0f, 0f, 0f, 0.97f);
    private static readonly Color ColorHueco = new Color(0.04f, 0.04f, 0.05f, 0.95f);
    private static readonly Color ColorOro = new Color(0.82f, 0.58f, 0.22f, 1f);
    private static readonly Color ColorOroTexto = new Color(0.95f, 0.78f, 0.28f, 1f);
    private static readonly Color ColorTexto = new Color(0.94f, 0.94f, 0.92f, 1f);

    /// <summary>
    /// Returns the first CalderoUI in the scene, including one on an inactive object, and creates
    /// and builds one under the canvas when none exists.
    /// </summary>
    public static CalderoUI Asegurar()
    {
        var ui = FindFirstObjectByType<CalderoUI>(FindObjectsInactive.Include);
        if (ui != null)
        {
            // Rebuilds when the layout version is old, the panel is gone, or the panel is no
            // longer a direct child of the object named "CalderoMojoCanvas", for example after
            // that canvas was destroyed; Construir destroys the old panel first.
            if (ui._layoutVersion != LayoutVersion
                || ui._panel == null
                || ui._panel.transform.parent == null
                || ui._panel.transform.parent.name != "CalderoMojoCanvas")
                ui.Construir(ParentHud());
            return ui;
        }

        Transform parent = ParentHud();
        var go = new GameObject("CalderoUI");
        // The component object sits under the canvas, so it shares the canvas's DontDestroyOnLoad
        // lifetime.
        go.transform.SetParent(parent, false);
        ui = go.AddComponent<CalderoUI>();
        ui.Construir(parent);
        return ui;
    }

    /// <summary>
    /// Does nothing while the local player is sunk, when there is no local player, or when
    /// MapaRutas.EsTortuga rejects the current map; with no cauldron near it only shows a notice.
    /// </summary>
    public static void Mostrar()
    {
        if (JugadorVida.LocalHundido())
            return;
        var me = JugadorDatos.localJugador;
        if (me == null || !MapaRutas.EsTortuga(me.mapaActual))
            return;
        if (!HayCalderoCerca())
        {
            NotificationManager.instance?.ShowMessage(Loc.T("aviso.acercate_al_caldero"));
            return;
        }
        Asegurar().Abrir();
    }

    private static Transform ParentHud() => AsegurarCanvas();

    /// <summary>Canvas propio del panel del caldero.</summary>
    private static Transform AsegurarCanvas()
    {
        // GameObject.Find only returns active objects, so if the canvas object was deactivated a
        // second canvas is created instead of reusing it.
        var existente = GameObject.Find("CalderoMojoCanvas");
        if (existente != null)
            return existente.transform;

        var go = new GameObject("CalderoMojoCanvas",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        var canvas = go.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        // Sorting order 450 with overrideSorting puts this canvas above overlay canvases with
        // lower orders; Abrir reapplies the same values each time.
        canvas.sortingOrder = 450;
        canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1
            | AdditionalCanvasShaderChannels.Tangent
            | AdditionalCanvasShaderChannels.Normal;

        var ray = go.GetComponent<GraphicRaycaster>();
        ray.ignoreReversedGraphics = true;

        var scaler = go.GetComponent<CanvasScaler>();
        if (scaler != null)
            UiResponsive.AplicarScaler(scaler);

        // Keeps the canvas, and the CalderoUI object and panel parented under it, alive across
        // scene loads, which is why the history and chosen count persist between scenes.
        DontDestroyOnLoad(go);
        return go.transform;
    }

    /// <summary>
    /// Does nothing when no CalderoUI exists; it only hides the panel, so history and the chosen
    /// count remain.
    /// </summary>
    public static void CerrarSiAbierto()
    {
        FindFirstObjectByType<CalderoUI>(FindObjectsInactive.Include)?.Cerrar();
    }

    private static bool HayCalderoCerca()
    {
        // Only active cauldrons count; this scans the whole scene on each call, and Update calls
        // it every frame while the panel is open.
        var calderos = FindObjectsByType<CalderoLocal>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < calderos.Length; i++)
        {
            if (calderos[i] != null && CalderoLocal.JugadorLocalCerca(calderos[i].transform))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Same scan as HayCalderoCerca but returns the first match; with several cauldrons in range,
    /// which one is returned depends on the unsorted find order.
    /// </summary>
    private static CalderoLocal CalderoCercano()
    {
        var calderos = FindObjectsByType<CalderoLocal>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < calderos.Length; i++)
        {
            if (calderos[i] != null && CalderoLocal.JugadorLocalCerca(calderos[i].transform))
                return calderos[i];
        }
        return null;
    }

    private void Update()
    {
        // All checks are skipped while the panel is hidden.
        if (_panel == null || !_panel.activeSelf) return;
        // Walking away from every cauldron or becoming sunk closes the panel; otherwise the mojo
        // count is re-read every frame so changes made elsewhere show up.
        if (!HayCalderoCerca() || JugadorVida.LocalHundido())
        {
            Cerrar();
            return;
        }
        PintarMojos();
    }

    private void Abrir()
    {
        var layer = AsegurarCanvas();
        if (_panel == null || _layoutVersion != LayoutVersion)
            Construir(layer);
        if (_panel == null) return;
        // Reparents the panel if it ended up outside the canvas, then moves it to the last sibling
        // so it draws over other children of the canvas.
        if (_panel.transform.parent != layer)
            _panel.transform.SetParent(layer, false);
        _panel.SetActive(true);
        _panel.transform.SetAsLastSibling();

        // Forces the canvas and raycaster back on with order 450, so the panel both shows and
        // receives clicks even if those components were changed after creation.
        var canvas = layer.GetComponent<Canvas>();
        if (canvas != null)
        {
            canvas.enabled = true;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 450;
        }
        var ray = layer.GetComponent<GraphicRaycaster>();
        if (ray != null) ray.enabled = true;

        if (_resultado != null && string.IsNullOrEmpty(_resultado.text))
            _resultado.text = "";
        // Images are reloaded on every open, so the portrait follows whichever cauldron is nearest
        // at that moment.
        PintarMojos();
        PintarCantidad();
        CargarImagenCaldero();
        CargarIconoMojo();
    }

    private void Cerrar()
    {
        if (_panel != null) _panel.SetActive(false);
    }

    private void PintarMojos()
    {
        // With no SessionManager the balance reads as 0.
        int m = SessionManager.instance != null ? SessionManager.instance.mojos : 0;
        if (_mojosTxt != null) _mojosTxt.text = m.ToString();
    }

    private void PintarCantidad()
    {
        // The clamp keeps the lookup in range even if _idxVeces were out of bounds; index 3 gives
        // 25.
        _veces = Veces[Mathf.Clamp(_idxVeces, 0, Veces.Length - 1)];
        if (_qtyTxt != null) _qtyTxt.text = _veces.ToString();
    }

    private void CambiarVeces(int dir)
    {
        // dir is +1 from the up arrow and -1 from the down arrow; pressing down at index 0 stays
        // on 1, and pressing up at index 5 stays on 100.
        _idxVeces = Mathf.Clamp(_idxVeces + dir, 0, Veces.Length - 1);
        PintarCantidad();
    }

    /// <summary>
    /// Builds the whole panel tree from scratch, stores the widgets that other methods null-check
    /// in fields, restores the log from _logBuf, and leaves the panel hidden, so Abrir must run to
    /// show it.
    /// </summary>
    private void Construir(Transform parent)
    {
        if (parent == null) parent = AsegurarCanvas();
        // Destroy takes effect at the end of the frame, so the old panel lingers briefly, but the
        // fields point to the new widgets as soon as this method returns.
        if (_panel != null) Destroy(_panel);

        // Anclado al centro via RectTransform.
        _panel = new GameObject(PanelName,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Outline));
        _panel.transform.SetParent(parent, false);
        var rt = _panel.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = UiResponsive.TamPanel(1080f, 620f);
        _panel.GetComponent<Image>().color = ColorPanel;
        var outline = _panel.GetComponent<Outline>();
        outline.effectColor = ColorOro;
        outline.effectDistance = new Vector2(2.2f, -2.2f);

        // — Cabecera —
        var head = CrearBloque(_panel.transform, "Head", new Color(0.05f, 0.04f, 0.03f, 1f));
        var headRt = head.GetComponent<RectTransform>();
        headRt.anchorMin = new Vector2(0f, 1f);
        headRt.anchorMax = new Vector2(1f, 1f);
        headRt.pivot = new Vector2(0.5f, 1f);
        headRt.sizeDelta = new Vector2(0f, 42f);
        headRt.anchoredPosition = Vector2.zero;

        var titulo = CrearTmp(head.transform, "Titulo", Loc.T("caldero.title"), 22, ColorOroTexto, TextAlignmentOptions.Left);
        var titRt = titulo.GetComponent<RectTransform>();
        titRt.anchorMin = new Vector2(0f, 0f);
        titRt.anchorMax = new Vector2(0.68f, 1f);
        titRt.offsetMin = new Vector2(18f, 0f);
        titRt.offsetMax = new Vector2(-8f, 0f);
        titulo.GetComponent<TextMeshProUGUI>().fontStyle = FontStyles.Bold;

        var infoT = CrearTmp(head.transform, "InfoTitulo", Loc.T("caldero.info"), 20, ColorOroTexto, TextAlignmentOptions.Left);
        var infTRt = infoT.GetComponent<RectTransform>();
        infTRt.anchorMin = new Vector2(0.7f, 0f);
        infTRt.anchorMax = new Vector2(0.92f, 1f);
        infTRt.offsetMin = new Vector2(8f, 0f);
        infTRt.offsetMax = new Vector2(0f, 0f);
        infoT.GetComponent<TextMeshProUGUI>().fontStyle = FontStyles.Bold;

        // Boton X
        var x = new GameObject("X",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        x.transform.SetParent(head.transform, false);
        var xRt = x.GetComponent<RectTransform>();
        xRt.anchorMin = xRt.anchorMax = new Vector2(1f, 0.5f);
        xRt.pivot = new Vector2(1f, 0.5f);
        xRt.sizeDelta = new Vector2(36f, 32f);
        xRt.anchoredPosition = new Vector2(-10f, 0f);
        x.GetComponent<Image>().color = Color.clear;
        // The X button only hides the panel; the component, history and chosen count stay.
        x.GetComponent<Button>().onClick.AddListener(Cerrar);
        var xTxt = CrearTmp(x.transform, "L", "X", 26, Color.white, TextAlignmentOptions.Center);
        xTxt.fontStyle = FontStyles.Bold;

        // — Columnas: 70 % historia + 30 % instrucciones —
        var colIzq = new GameObject("ColIzq", typeof(RectTransform));
        colIzq.transform.SetParent(_panel.transform, false);
        // Anclar insets are left, bottom, right, top: the left column spans 0 to 0.695 of the
        // width, the right column 0.705 to 1, and both start 50 below the top to clear the 42-high
        // header.
        Anclar(colIzq.GetComponent<RectTransform>(), 0f, 0f, 0.695f, 1f, 10f, 10f, 8f, 50f);
        var colDer = CrearBloque(_panel.transform, "ColDer", ColorHueco);
        Anclar(colDer.GetComponent<RectTransform>(), 0.705f, 0f, 1f, 1f, 8f, 10f, 10f, 50f);
        // CrearBloque turns raycasts off; turning them on here makes the column catch clicks
        // instead of letting them fall through to whatever is behind the panel.
        colDer.GetComponent<Image>().raycastTarget = true;
        var derO = colDer.AddComponent<Outline>();
        derO.effectColor = ColorOro;
        derO.effectDistance = new Vector2(1.2f, -1.2f);

        // — Lienzo (retrato); toda la imagen visible —
        var lienzo = CrearBloque(colIzq.transform, "Retrato", ColorHueco);
        // The portrait takes the left 38% of the left column and its upper 58% (0.42 to 1);
        // preserveAspect fits the whole sprite inside that box.
        Anclar(lienzo.GetComponent<RectTransform>(), 0f, 0.42f, 0.38f, 1f, 0f, 0f, 0f, 0f);
        var lienzoO = lienzo.AddComponent<Outline>();
        lienzoO.effectColor = ColorOro;
        lienzoO.effectDistance = new Vector2(1.1f, -1.1f);
        _imgCaldero = lienzo.GetComponent<Image>();
        _imgCaldero.preserveAspect = true;
        _imgCaldero.raycastTarget = false;

        // — Historial —
        var log = CrearBloque(colIzq.transform, "Log", ColorHueco);
        Anclar(log.GetComponent<RectTransform>(), 0.4f, 0.42f, 1f, 1f, 8f, 0f, 0f, 0f);
        var logO = log.AddComponent<Outline>();
        logO.effectColor = new Color(0.45f, 0.32f, 0.12f, 1f);
        logO.effectDistance = new Vector2(1f, -1f);
        _logTxt = CrearScroll(log.transform, "LogScroll", out _logScroll, 15f, ColorTexto);
        // A fresh panel shows the hint text only when no prizes have been logged yet; otherwise it
        // restores the saved history.
        if (_logBuf.Length == 0)
            _logTxt.text = Loc.T("caldero.log_hint");
        else
            _logTxt.text = _logBuf.ToString();

        // — Fila Mojos / Qty / Start —
        var strip = CrearBloque(colIzq.transform, "Acciones", new Color(0.06f, 0.05f, 0.04f, 1f));
        // Action strip from 0.265 to 0.415 of the column height. Its children use fixed pixel x
        // positions from the left edge: icon 14 to 66, count 74 to 154, quantity box 168 to 254,
        // start button 270 to 510.
        Anclar(strip.GetComponent<RectTransform>(), 0f, 0.265f, 1f, 0.415f, 0f, 4f, 0f, 4f);
        strip.GetComponent<Image>().raycastTarget = true;
        var stripO = strip.AddComponent<Outline>();
        stripO.effectColor = ColorOro;
        stripO.effectDistance = new Vector2(1f, -1f);

        // Icono de mojos (primera posición)
        var iconHolder = new GameObject("IconMojo",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Outline));
        iconHolder.transform.SetParent(strip.transform, false);
        var iconRt = iconHolder.GetComponent<RectTransform>();
        iconRt.anchorMin = new Vector2(0f, 0.5f);
        iconRt.anchorMax = new Vector2(0f, 0.5f);
        iconRt.pivot = new Vector2(0f, 0.5f);
        iconRt.sizeDelta = new Vector2(52f, 52f);
        iconRt.anchoredPosition = new Vector2(14f, 0f);
        _imgMojo = iconHolder.GetComponent<Image>();
        _imgMojo.color = Color.white;
        _imgMojo.preserveAspect = true;
        _imgMojo.raycastTarget = false;
        var iconO = iconHolder.GetComponent<Outline>();
        iconO.effectColor = ColorOro;
        iconO.effectDistance = new Vector2(1f, -1f);

        _mojosTxt = CrearTmp(strip.transform, "Mojos", "0", 20, Color.white, TextAlignmentOptions.Left);
        var mojRt = _mojosTxt.rectTransform;
        mojRt.anchorMin = new Vector2(0f, 0f);
        mojRt.anchorMax = new Vector2(0f, 1f);
        mojRt.pivot = new Vector2(0f, 0.5f);
        mojRt.sizeDelta = new Vector2(80f, 0f);
        mojRt.anchoredPosition = new Vector2(74f, 0f);
        _mojosTxt.fontStyle = FontStyles.Bold;

        var qty = CrearBloque(strip.transform, "Qty", new Color(0.08f, 0.08f, 0.09f, 1f));
        var qtyRt = qty.GetComponent<RectTransform>();
        qtyRt.anchorMin = new Vector2(0f, 0.5f);
        qtyRt.anchorMax = new Vector2(0f, 0.5f);
        qtyRt.pivot = new Vector2(0f, 0.5f);
        qtyRt.sizeDelta = new Vector2(86f, 44f);
        qtyRt.anchoredPosition = new Vector2(168f, 0f);
        var qtyO = qty.AddComponent<Outline>();
        qtyO.effectColor = ColorOro;
        qtyO.effectDistance = new Vector2(1f, -1f);
        _qtyTxt = CrearTmp(qty.transform, "N", "1", 22, Color.white, TextAlignmentOptions.Center);
        var qNRt = _qtyTxt.rectTransform;
        qNRt.anchorMin = new Vector2(0f, 0f);
        qNRt.anchorMax = new Vector2(0.62f, 1f);
        qNRt.offsetMax = qNRt.offsetMin = Vector2.zero;
        _qtyTxt.fontStyle = FontStyles.Bold;

        var arrows = new GameObject("Flechas", typeof(RectTransform));
        arrows.transform.SetParent(qty.transform, false);
        var arRt = arrows.GetComponent<RectTransform>();
        arRt.anchorMin = new Vector2(0.62f, 0.08f);
        arRt.anchorMax = new Vector2(0.96f, 0.92f);
        arRt.offsetMax = arRt.offsetMin = Vector2.zero;
        // The up arrow fills the upper half of the arrow column and steps +1; the down arrow fills
        // the lower half and steps -1.
        CrearFlecha(arrows.transform, "Up", "▲", new Color(0.25f, 0.78f, 0.28f, 1f), 0.5f, 1f, +1);
        CrearFlecha(arrows.transform, "Dn", "▼", new Color(0.78f, 0.32f, 0.22f, 1f), 0f, 0.5f, -1);

        // The button's object is named after its label text (see CrearBotonOro).
        var start = CrearBotonOro(strip.transform, Loc.T("caldero.start"), Empezar);
        var stRt = start.GetComponent<RectTransform>();
        stRt.anchorMin = new Vector2(0f, 0.5f);
        stRt.anchorMax = new Vector2(0f, 0.5f);
        stRt.pivot = new Vector2(0f, 0.5f);
        stRt.sizeDelta = new Vector2(240f, 46f);
        stRt.anchoredPosition = new Vector2(270f, 0f);

        // — Pozo del caldero (resultados) —
        var pot = CrearBloque(colIzq.transform, "Pozo", ColorHueco);
        Anclar(pot.GetComponent<RectTransform>(), 0f, 0f, 1f, 0.255f, 0f, 0f, 0f, 0f);
        var potO = pot.AddComponent<Outline>();
        potO.effectColor = new Color(0.35f, 0.25f, 0.1f, 1f);
        potO.effectDistance = new Vector2(1f, -1f);

        // Result area for the boiling, error and summary texts; wrapping is enabled because server
        // summaries can be long.
        _resultado = CrearTmp(pot.transform, "Res", "", 15, new Color(0.78f, 0.82f, 0.72f, 1f), TextAlignmentOptions.TopLeft);
        var resRt = _resultado.rectTransform;
        resRt.offsetMin = new Vector2(12f, 8f);
        resRt.offsetMax = new Vector2(-12f, -8f);
        _resultado.textWrappingMode = TextWrappingModes.Normal;

        // — Instrucciones a la derecha —
        var infoScroll = CrearScroll(colDer.transform, "LoreScroll", out var loreScroll, 14.5f, ColorTexto);
        infoScroll.lineSpacing = 4f;
        infoScroll.text = Loc.T("caldero.lore");

        // The panel is hidden before UiResponsive.AgrandarTextosEn runs, and that call comes after
        // every text above has been created under _panel.
        _panel.SetActive(false);
        UiResponsive.AgrandarTextosEn(_panel);
        _layoutVersion = LayoutVersion;
        // The count index is a field that is not reset here, so the box shows the last chosen
        // count after a rebuild.
        PintarCantidad();
        CargarImagenCaldero();
        CargarIconoMojo();
    }

    private void CrearFlecha(Transform padre, string name, string glifo, Color color, float yMin, float yMax, int dir)
    {
        // Transparent button filling the band yMin..yMax of padre; the lambda captures dir for
        // CambiarVeces, and the glyph has raycasts off so the button's Image takes the click.
        var b = new GameObject(name,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        b.transform.SetParent(padre, false);
        var rt = b.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, yMin);
        rt.anchorMax = new Vector2(1f, yMax);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        b.GetComponent<Image>().color = Color.clear;
        b.GetComponent<Button>().onClick.AddListener(() => CambiarVeces(dir));

        var g = CrearTmp(b.transform, "G", glifo, 14, color, TextAlignmentOptions.Center);
        g.raycastTarget = false;
    }

    private void CargarImagenCaldero()
    {
        if (_imgCaldero == null) return;
        var loc = CalderoCercano();
        // First shows the nearest cauldron's SpriteCuerpo at once, when there is one; a sprite
        // that arrives later from a URL replaces it.
        if (loc != null && loc.SpriteCuerpo != null)
        {
            _imgCaldero.sprite = loc.SpriteCuerpo;
            _imgCaldero.color = Color.white;
            _imgCaldero.enabled = true;
        }

        string url = loc != null ? loc.UrlDisenoActual : "";
        // With no nearby cauldron or a blank design URL, it falls back to the sprite from
        // obtener_caldero.php.
        if (string.IsNullOrWhiteSpace(url))
        {
            StartCoroutine(CoPedirSpriteAdmin());
            return;
        }
        // Captures the current Image so that a late callback writes only to it; if a rebuild
        // destroyed it meanwhile, Unity's null check makes the callback skip.
        var dest = _imgCaldero;
        UrlSprites.Asegurar().Pedir(url, sp =>
        {
            if (dest == null || sp == null) return;
            dest.sprite = sp;
            dest.color = Color.white;
            dest.enabled = true;
        });
    }

    /// <summary>
    /// Fallback portrait loader: it quietly ends on a network error, an unparsable body, a blank
    /// "sprite_url", or a panel whose image has gone; the using block disposes the request on every
    /// exit.
    /// </summary>
    private IEnumerator CoPedirSpriteAdmin()
    {
        string url = PirateRealmsApi.Url("obtener_caldero.php");
        using (var www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success) yield break;
            if (_imgCaldero == null) yield break;
            JSONNode j = null;
            // The empty catch leaves j null on a malformed body, which the next line treats as
            // having no sprite.
            try { j = JSON.Parse(www.downloadHandler.text); } catch {}
            string sprite = j != null && j["sprite_url"] != null ? j["sprite_url"].Value : "";
            if (string.IsNullOrWhiteSpace(sprite)) yield break;
            var dest = _imgCaldero;
            UrlSprites.Asegurar().Pedir(sprite, sp =>
            {
                if (dest == null || sp == null) return;
                dest.sprite = sp;
                dest.color = Color.white;
                dest.enabled = true;
            });
        }
    }

    private void CargarIconoMojo()
    {
        if (_imgMojo == null) return;

        // Shows a HUD icon first, trying "mojos" and then "items", and keeps it unless the catalog
        // provides a usable URL.
        var baseCat = HudIconos.Obtener("mojos") ?? HudIconos.Obtener("items");
        if (baseCat != null)
        {
            _imgMojo.sprite = baseCat;
            _imgMojo.enabled = true;
        }

        var cat = ItemsCatalogo.Asegurar();
        var info = cat.Obtener("mojos");
        // Without a "mojos" catalog entry that has a sprite URL, the HUD icon set above stays.
        if (info == null || string.IsNullOrWhiteSpace(info.spriteUrl)) return;

        var dest = _imgMojo;
        UrlSprites.Asegurar().Pedir(info.spriteUrl, sp =>
        {
            if (dest == null || sp == null) return;
            dest.sprite = sp;
            dest.color = Color.white;
            dest.enabled = true;
        });
    }

    /// <summary>
    /// Checks run in order: busy, proximity, balance. With 12 mojos and 25 selected it shows the
    /// need_mojo notice with 25 and sends nothing. These are client checks; the server's reply
    /// decides the outcome.
    /// </summary>
    private void Empezar()
    {
        if (_ocupado) return;
        if (!HayCalderoCerca())
        {
            NotificationManager.instance?.ShowMessage(Loc.T("aviso.acercate_al_caldero"));
            return;
        }
        int m = SessionManager.instance != null ? SessionManager.instance.mojos : 0;
        if (m < _veces)
        {
            NotificationManager.instance?.ShowMessage(Loc.Tf("aviso.need_mojo", _veces));
            return;
        }
        StartCoroutine(CoConjuro());
    }

    /// <summary>
    /// Hiding the panel does not stop this coroutine, since it runs on the component's own object,
    /// so a reply that arrives after closing still updates the balance, resources and log.
    /// </summary>
    private IEnumerator CoConjuro()
    {
        _ocupado = true;
        if (_resultado != null)
            _resultado.text = Loc.T("caldero.boiling");

        var form = new WWWForm();
        // Uses GuardadoTemporal.idUsuario when there is no SessionManager.
        form.AddField("id_usuario", SessionManager.instance != null
            ? SessionManager.instance.id
            : GuardadoTemporal.idUsuario);
        // _veces is read once here; changing the count while waiting does not change this request.
        form.AddField("veces", _veces);
        using var www = UnityWebRequest.Post(PirateRealmsApi.Url("caldero_conjuro.php"), form);
        www.timeout = 20;
        yield return www.SendWebRequest();
        // Cleared as soon as the request returns, before any exit below, so every path, failures
        // included, allows a new cast.
        _ocupado = false;

        if (www.result != UnityWebRequest.Result.Success)
        {
            if (_resultado != null) _resultado.text = Loc.T("caldero.fail_net");
            yield break;
        }

        JSONNode j = null;
        try { j = JSON.Parse(www.downloadHandler.text); } catch {}

        // Anything but a parsed body with a true "ok" counts as failure; the server's "mensaje"
        // goes through Loc.Aviso when present, otherwise the generic fail text is used.
        if (j == null || j["ok"] == null || !j["ok"].AsBool)
        {
            string res = j != null && j["mensaje"] != null ? Loc.Aviso(j["mensaje"].Value) : Loc.T("caldero.fail");
            if (_resultado != null) _resultado.text = res;
            NotificationManager.instance?.ShowMessage(res);
            yield break;
        }

        if (j["mojos"] != null && SessionManager.instance != null)
            SessionManager.instance.mojos = j["mojos"].AsInt;
        var acumu = j["acumulado"];
        if (acumu != null && acumu.IsObject)
        {
            foreach (var kv in acumu.Linq)
            {
                var k = kv.Key;
                // "mojos" is skipped here because the balance was already set above; every other
                // key is a resource column, and its "cantidad" is added, with zeros skipped.
                if (k == "mojos") continue;
                int c = kv.Value["cantidad"] != null ? kv.Value["cantidad"].AsInt : 0;
                if (c != 0) SessionManager.SumarRecursoColumna(k, c);
            }
        }

        AgregarPremiosAlLog(j["recompensas"], j["acumulado"]);

        // Summary prefers "resumen", then "mensaje", then the ready text; whichever is chosen is
        // then passed through Loc.Aviso.
        string resumen = j["resumen"] != null ? j["resumen"].Value
            : (j["mensaje"] != null ? j["mensaje"].Value : Loc.T("caldero.ready"));
        resumen = Loc.Aviso(resumen);

        if (j["cubierta_caldero"] != null)
            SessionManager.AplicarCubiertaCalderoDesdeJson(j["cubierta_caldero"]);

        // A rare prize shows its own notice and is also prefixed to the summary with " · ", so two
        // notices appear.
        if (j["cubierta_caldero_premio"] != null && j["cubierta_caldero_premio"].AsBool)
        {
            string premioMsg = Loc.T("caldero.rare_prize");
            resumen = $"{premioMsg} · {resumen}";
            NotificationManager.instance?.ShowMessage(premioMsg);
        }

        if (_resultado != null) _resultado.text = resumen;
        NotificationManager.instance?.ShowMessage(resumen);

        // Refreshes the panel count, then tells other clients of SessionManager and the resources
        // HUD that values changed.
        PintarMojos();
        SessionManager.NotificarClienteRecursosActualizados();
        var hudRec = RecursosHUD.instance;
        if (hudRec != null) hudRec.RefrescarTextoOroPerlasDesdeSesion();
    }

    /// <summary>
    /// Prefers the "recompensas" array: each entry needs a nonzero "cantidad" and a label from
    /// "mensaje", or "recurso" when "mensaje" is blank. For example {cantidad: 3, recurso: "x"}
    /// yields Loc.Tf("aviso.you_won", "3 " + Loc.Db("x")) followed by ".\n".
    /// </summary>
    private void AgregarPremiosAlLog(JSONNode lineas, JSONNode acum)
    {
        var sb = new StringBuilder();
        if (lineas != null && lineas.IsArray)
        {
            for (int i = 0; i < lineas.Count; i++)
            {
                var L = lineas[i];
                if (L == null) continue;
                int can = L["cantidad"] != null ? L["cantidad"].AsInt : 0;
                string msg = L["mensaje"] != null ? L["mensaje"].Value : "";
                if (string.IsNullOrWhiteSpace(msg) && L["recurso"] != null)
                    msg = L["recurso"].Value;
                if (can == 0 || string.IsNullOrWhiteSpace(msg)) continue;
                sb.Append(Loc.Tf("aviso.you_won", can + " " + Loc.Db(msg.Trim()))).Append(".\n");
            }
        }

        // The "acumulado" object is used only when the array produced no lines; its label is
        // "desc" or else the key.
        if (sb.Length == 0 && acum != null && acum.IsObject)
        {
            foreach (var kv in acum.Linq)
            {
                int can = kv.Value["cantidad"] != null ? kv.Value["cantidad"].AsInt : 0;
                string msg = kv.Value["desc"] != null ? kv.Value["desc"].Value : kv.Key;
                if (can == 0) continue;
                sb.Append(Loc.Tf("aviso.you_won", can + " " + Loc.Db(msg))).Append(".\n");
            }
        }

        if (sb.Length == 0) return;
        // New lines are inserted at index 0, so the latest cast appears at the top of the log.
        if (_logBuf.Length == 0)
            _logBuf.Append(sb);
        else
            _logBuf.Insert(0, sb.ToString());

        const int logMax = 2500;
        // Truncation keeps the first 2500 characters, so the oldest text at the end is dropped,
        // possibly mid-line.
        if (_logBuf.Length > logMax)
            _logBuf.Length = logMax;

        if (_logTxt != null)
            _logTxt.text = _logBuf.ToString();

        if (_logScroll != null)
            _logScroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Plain coloured block with raycasts off so decorative blocks do not swallow clicks; callers
    /// switch raycasts on where a block should catch them.
    /// </summary>
    private static GameObject CrearBloque(Transform padre, string name, Color color)
    {
        var go = new GameObject(name,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(padre, false);
        go.GetComponent<Image>().color = color;
        go.GetComponent<Image>().raycastTarget = false;
        return go;
    }

    /// <summary>
    /// Dark button with a gold outline and bold label; the Image is set as targetGraphic so the
    /// Button's colour transitions tint it.
    /// </summary>
    private static GameObject CrearBotonOro(Transform padre, string texto, UnityEngine.Events.UnityAction click)
    {
        var go = new GameObject(texto,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(Outline));
        go.transform.SetParent(padre, false);
        var img = go.GetComponent<Image>();
        img.color = new Color(0.1f, 0.08f, 0.05f, 1f);
        img.raycastTarget = true;
        var o = go.GetComponent<Outline>();
        o.effectColor = ColorOro;
        o.effectDistance = new Vector2(1.6f, -1.6f);
        var b = go.GetComponent<Button>();
        b.targetGraphic = img;
        b.onClick.AddListener(click);
        var tx = CrearTmp(go.transform, "T", texto, 17, ColorOroTexto, TextAlignmentOptions.Center);
        tx.fontStyle = FontStyles.Bold;
        return go;
    }

    /// <summary>
    /// Builds ScrollRect, then a Viewport clipped by RectMask2D, then a Content text anchored to
    /// the top whose height follows its preferred height, so longer text grows downward and becomes
    /// scrollable. Returns the text and hands back the ScrollRect through scroll.
    /// </summary>
    private static TextMeshProUGUI CrearScroll(Transform padre, string name, out ScrollRect scroll,
        float fontSize, Color color)
    {
        var scrollGo = new GameObject(name,
            typeof(RectTransform), typeof(ScrollRect), typeof(Image));
        scrollGo.transform.SetParent(padre, false);
        Stretch(scrollGo.GetComponent<RectTransform>(), 6f);
        scrollGo.GetComponent<Image>().color = new Color(0.03f, 0.03f, 0.03f, 0.6f);
        scrollGo.GetComponent<Image>().raycastTarget = true;

        scroll = scrollGo.GetComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 26f;

        var viewport = new GameObject("Viewport",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D));
        viewport.transform.SetParent(scrollGo.transform, false);
        Stretch(viewport.GetComponent<RectTransform>(), 4f);
        // A nearly transparent Image with raycasts on gives the viewport a hit area, so wheel and
        // drag input over empty space still reaches the ScrollRect.
        viewport.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);
        viewport.GetComponent<Image>().raycastTarget = true;
        scroll.viewport = viewport.GetComponent<RectTransform>();

        var content = new GameObject("Content",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI),
            typeof(ContentSizeFitter));
        content.transform.SetParent(viewport.transform, false);
        var crt = content.GetComponent<RectTransform>();
        crt.anchorMin = new Vector2(0f, 1f);
        crt.anchorMax = new Vector2(1f, 1f);
        crt.pivot = new Vector2(0.5f, 1f);
        crt.sizeDelta = new Vector2(0f, 40f);
        crt.anchoredPosition = Vector2.zero;

        var fit = content.GetComponent<ContentSizeFitter>();
        fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var txt = content.GetComponent<TextMeshProUGUI>();
        txt.fontSize = fontSize;
        txt.alignment = TextAlignmentOptions.TopLeft;
        txt.color = color;
        txt.textWrappingMode = TextWrappingModes.Normal;
        txt.raycastTarget = false;

        scroll.content = crt;
        return txt;
    }

    /// <summary>
    /// Anchors to fractions of the parent, then applies pixel insets; right and top are given as
    /// positive values and negated into offsetMax, so (10, 10, 8, 50) becomes offsetMin (10, 10)
    /// and offsetMax (-8, -50).
    /// </summary>
    private static void Anclar(RectTransform rt, float xMin, float yMin, float xMax, float yMax,
        float left, float bottom, float right, float top)
    {
        rt.anchorMin = new Vector2(xMin, yMin);
        rt.anchorMax = new Vector2(xMax, yMax);
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Fills the parent with the same inset on all four sides.
    /// </summary>
    private static void Stretch(RectTransform rt, float pad)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(pad, pad);
        rt.offsetMax = new Vector2(-pad, -pad);
    }

    /// <summary>
    /// Text that fills its parent with raycasts off; callers re-anchor the returned rectTransform
    /// when they need another layout.
    /// </summary>
    private static TextMeshProUGUI CrearTmp(Transform parent, string name, string text, float size,
        Color color, TextAlignmentOptions align)
    {
        var go = new GameObject(name,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var t = go.GetComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.alignment = align;
        t.color = color;
        t.raycastTarget = false;
        var rt = t.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return t;
    }
}
