/*
 * Builds the clan panel at runtime and runs it entirely from code. A bootstrap creates one
 * persistent manager before the first scene loads. On map scenes it adds or reuses a BtnClan
 * button in the top bar "PanelSuperior" and wires it to Alternar. Alternar builds the panel on
 * first use under a canvas, asks ClanServicio for fresh data and calls Pintar. Pintar destroys
 * every list row and rebuilds the rows for the current tab (_tab) from ClanServicio.Ultimo. Clan
 * actions go through Hacer and ClanServicio.Accion, and island towers use direct requests to
 * islas_obtener.php and islas_accion.php.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Panel de clanes. Paleta fija: fondo oscuro, naranja, amarillo (números y
/// títulos), verde solo en los datos numéricos y rojo en los textos negativos.
/// </summary>
public class ClanUI : MonoBehaviour
{
    /// <summary>
    /// Name of an empty marker child placed inside the panel. AsegurarPanel destroys and rebuilds
    /// any cached panel that has no child with this name, so changing the string forces every panel
    /// built without it to be rebuilt.
    /// </summary>
    private const string PanelVersion = "ClanPanelV9";
    /// <summary>
    /// Capacity used by both the header and the side text when the reply has no max_miembros, or a
    /// value of zero or less.
    /// </summary>
    private const int MaxMiembrosDefecto = 75;

    /// <summary>
    /// Full-screen ClanRoot that holds the dim veil and the panel. Its active state is what
    /// Alternar, Cerrar and RefrescarSiAbierto test to decide whether the panel is open.
    /// </summary>
    private GameObject _root;
    private GameObject _panel;
    /// <summary>
    /// Content transform of the scroll view. Every row builder parents its objects here, and Pintar
    /// and CoPintarIslaMapa empty it before they rebuild.
    /// </summary>
    private Transform _lista;
    /// <summary>
    /// Status line beside the footer. Aviso writes to it, Hacer sets it to "…" while a request
    /// runs, and it is not cleared on repaint.
    /// </summary>
    private TextMeshProUGUI _aviso;
    private TextMeshProUGUI _titulo;
    private TextMeshProUGUI _headerOro;
    private TextMeshProUGUI _headerCuenta;
    private TextMeshProUGUI _ladoTxt;
    private GameObject _ladoGo;
    private GameObject _pieClan;
    private GameObject _pieUnirse;
    /// <summary>
    /// Button in the top bar that toggles the panel. While it is null, Update keeps trying to
    /// create or adopt one.
    /// </summary>
    private Button _btnBarra;
    /// <summary>
    /// True once the current bar button has had its Button component replaced. It is reset on scene
    /// load and whenever a new button is cloned, so the replacement happens once per button
    /// instance and later calls only clear runtime listeners.
    /// </summary>
    private bool _botonBarraLimpio;

    /// <summary>
    /// Input fields created by the paint methods. Click lambdas read these fields at click time, so
    /// they always see the field from the latest paint. Pintar nulls them all first, and tabs that
    /// have no input leave them null.
    /// </summary>
    private TMP_InputField _inNombre, _inTag, _inBuscar, _inAnuncio, _inOro, _inPerlas, _inRelTag;
    /// <summary>
    /// Last "resultados" node from a search. Null means no search has run yet and shows the search
    /// hint, while an empty array shows "not found". It is not cleared by repaints, tab changes or
    /// closing the panel.
    /// </summary>
    private JSONNode _busqueda;
    /// <summary>
    /// Flags for the two-step delete and leave buttons. The first click sets the flag and repaints
    /// with the confirm text, and the second click sends the action. Cerrar and switching to a
    /// different tab clear both flags.
    /// </summary>
    private bool _confirmaEliminar;
    private bool _confirmaSalir;

    /// <summary>
    /// Set by the first ClanUI to run Awake. Later copies destroy themselves, so other code can
    /// reach the panel through this property.
    /// </summary>
    public static ClanUI Instance { get; private set; }
    private static readonly Color FondoPanel = new Color(0.07f, 0.07f, 0.08f, 0.98f);
    private static readonly Color BordeNaranja = new Color(0.72f, 0.45f, 0.14f, 1f);
    private static readonly Color VerdeNum = new Color(0.45f, 0.95f, 0.45f, 1f);
    private static readonly Color VerdeOnline = new Color(0.22f, 0.82f, 0.28f, 1f);
    private static readonly Color RojoOffline = new Color(0.85f, 0.18f, 0.16f, 1f);
    /// <summary>
    /// Used only by FilaHint for italic hint rows.
    /// </summary>
    private static readonly Color HintOro = new Color(0.95f, 0.82f, 0.22f, 1f); // amarillo vivo
    private static readonly Color FilaOscura = new Color(0.1f, 0.1f, 0.11f, 0.95f);
    private static readonly Color FilaCab = new Color(0.14f, 0.12f, 0.1f, 1f);

    /// <summary>
    /// Runs before the first scene loads, so the manager exists without being placed in any scene.
    /// It does nothing if a ClanUI already exists. DontDestroyOnLoad keeps it alive across scene
    /// changes, which is why OnScene must drop every reference into the old scene.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        if (FindFirstObjectByType<ClanUI>() != null) return;
        GameObject go = new GameObject("ClanUIManager");
        DontDestroyOnLoad(go);
        go.AddComponent<ClanUI>();
    }

    private void Awake()
    {
        // A duplicate destroys its whole GameObject and returns before subscribing to sceneLoaded.
        // Its OnDestroy then leaves Instance alone because Instance is not this copy.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        SceneManager.sceneLoaded += OnScene;
        // Asegurar is called here as well as before every use of the service in this class. Every
        // method reaches the service through the same call.
        ClanServicio.Asegurar();
    }

    private void OnDestroy()
    {
        // Unsubscribing keeps a destroyed component from receiving scene events. Only the
        // registered instance clears Instance, so the destruction of a duplicate has no effect on
        // it.
        SceneManager.sceneLoaded -= OnScene;
        if (Instance == this) Instance = null;
    }

    private void OnScene(Scene s, LoadSceneMode m)
    {
        // The panel lives under a scene canvas and the button under the scene's bar, so these
        // references go stale on load. _botonBarraLimpio is reset so the next bar button found is
        // rebuilt. _tab, _busqueda and the confirmation flags are kept.
        _root = null; _panel = null; _lista = null; _aviso = null;
        _titulo = null; _headerOro = _headerCuenta = null; _ladoTxt = null; _ladoGo = null; _pieClan = null; _pieUnirse = null;
        _btnBarra = null; _botonBarraLimpio = false;
        // Start and every scene load each begin a poll, so two polls can run at once.
        // AsegurarBotonBarra reuses an existing BtnClan, so the second poll does not add another
        // button.
        StartCoroutine(AsegurarCuandoHayaBarra());
    }

    private void Start() { StartCoroutine(AsegurarCuandoHayaBarra()); }

    /// <summary>
    /// Polls up to 40 times, 0.25 s apart in real time (about 10 s), so the wait also works while
    /// timeScale is 0. It stops at the first success. After a timeout only Update keeps trying.
    /// </summary>
    private IEnumerator AsegurarCuandoHayaBarra()
    {
        // Solo en el mapa: no pegar CLAN sobre la pantalla de login ni personajes.
        for (int i = 0; i < 40; i++)
        {
            // Both conditions must hold at the same moment: the active scene is a map scene and an
            // object named PanelSuperior exists.
            if (EscenaMapa() && GameObject.Find("PanelSuperior") != null) { AsegurarBotonBarra(); yield break; }
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    private static bool EscenaMapa()
    {
        // The check is a case-insensitive substring match on the active scene name. "Mapa1" and
        // "MAPA_norte" both count, and an empty name never counts.
        string n = SceneManager.GetActiveScene().name;
        return !string.IsNullOrEmpty(n) && n.IndexOf("mapa", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void Update()
    {
        // Update is the fallback for when the poll times out or the bar button is destroyed.
        // Outside map scenes it returns at once.
        if (!EscenaMapa()) return;

        // Nunca actuar por frame si BarraMenuUI ya gestiona la fila (compras, perfil, etc.).
        if (BarraMenuUI.Gestiona) return;
        // The GameObject.Find lookup runs every frame only while _btnBarra is null. Once a button
        // is wired, the first condition skips it.
        if (_btnBarra == null && GameObject.Find("PanelSuperior") != null)
            AsegurarBotonBarra();
    }

    /// <summary>
    /// Closing always discards armed confirmations, so reopening never shows a leave or delete
    /// button that is already one click from sending. The dim veil and the X button both call this.
    /// </summary>
    public void Cerrar()
    {
        _confirmaEliminar = false;
        _confirmaSalir = false;
        if (_root != null) _root.SetActive(false);
        if (_panel != null) _panel.SetActive(false);
    }

    public void Alternar()
    {
        // Builds the panel if needed. If no canvas exists, _root stays null and the toggle does
        // nothing.
        AsegurarPanel();
        if (_root == null) return;

        // Opening also closes HabilidadesUI and an active ComercioPanel so the panels do not
        // overlap. Closing leaves them as they are.
        bool mostrar = !_root.activeSelf;
        if (mostrar)
        {
            HabilidadesUI.Instance?.Cerrar();
            GameObject comercio = GameObject.Find("ComercioPanel");
            if (comercio != null && comercio.activeSelf) comercio.SetActive(false);
        }

        _root.SetActive(mostrar);
        if (_panel != null) _panel.SetActive(mostrar);
        if (mostrar)
        {
            // On open the root moves to the last sibling so it draws above the canvas's other
            // children, and ElevarMenu is applied again with the same 440 used at build time.
            _root.transform.SetAsLastSibling();
            UiResponsive.ElevarMenu(_root, 440);
            // Requests fresh data and paints right away from the cached Ultimo instead of waiting
            // for the reply. RefrescarSiAbierto is the public hook for repainting later.
            ClanServicio.Asegurar().PedirAhora();
            Pintar();
        }
    }

    public void RefrescarSiAbierto()
    {
        // Repaints only while the panel is open, so callers can invoke it after any data change
        // without opening a closed panel. CoIslaAccion calls it after a successful action.
        if (_root != null && _root.activeSelf) Pintar();
    }

    private void AsegurarBotonBarra()
    {
        // When BarraMenuUI manages the bar, this class never touches it, not even to relabel an
        // existing BtnClan.
        if (BarraMenuUI.Gestiona) return;

        Transform barra = GameObject.Find("PanelSuperior")?.transform;
        if (barra == null) return;

        // Preferir el CLAN ya colocado por BarraMenuUI: no duplicar otro botón encima.
        Transform existente = barra.Find("BtnClan");
        // A button that already exists is adopted as is. Otherwise the first model found is
        // cloned, in this order: Tienda, BtnAbrirAstillero, then any Button in the bar. Cloning
        // copies the model's look along with its scripts and onClick setup.
        GameObject go;
        if (existente != null)
        {
            go = existente.gameObject;
        }
        else
        {
            Button modelo = barra.Find("Tienda")?.GetComponent<Button>()
                ?? barra.Find("BtnAbrirAstillero")?.GetComponent<Button>()
                ?? barra.GetComponentInChildren<Button>();
            if (modelo == null) return; // no añadir botón vacío en login/selección
            go = Instantiate(modelo.gameObject, barra, false);
            go.name = "BtnClan";
            // A fresh clone still carries the model's behaviour, so the flag is cleared to force
            // the rebuild below.
            _botonBarraLimpio = false;
        }

        // Passing true includes inactive children. The label gets auto-sizing between 11 and 15,
        // no wrapping and an ellipsis, so a long translation of clan.bar stays inside the cloned
        // button's width.
        TextMeshProUGUI t = go.GetComponentInChildren<TextMeshProUGUI>(true);
        if (t != null)
        {
            t.text = Loc.T("clan.bar");
            t.fontSize = 14;
            t.enableAutoSizing = true;
            t.fontSizeMin = 11;
            t.fontSizeMax = 15;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.alignment = TextAlignmentOptions.Center;
        }

        // On the first call per button the Button component is replaced, which drops inspector-set
        // persistent listeners that RemoveAllListeners cannot remove. Later calls only clear
        // runtime listeners, so Alternar is never attached twice.
        if (!_botonBarraLimpio)
        {
            _btnBarra = RecrearBotonSinListenersPersistentes(go);
            _botonBarraLimpio = true;
        }
        else
        {
            _btnBarra = go.GetComponent<Button>();
            if (_btnBarra != null) _btnBarra.onClick.RemoveAllListeners();
        }

        // Falls back to a Button on a child when the root object has none. If there is still none,
        // the button is shown but does nothing.
        if (_btnBarra == null) _btnBarra = go.GetComponentInChildren<Button>();
        if (_btnBarra != null) _btnBarra.onClick.AddListener(Alternar);
        go.SetActive(true);
        // After the button is shown, calls RelayoutBarraSuperior on a PerfilPanelUI if one exists.
        FindFirstObjectByType<PerfilPanelUI>()?.RelayoutBarraSuperior();
    }

    /// <summary>
    /// Removes the listed toggle scripts carried over from the cloned model. It then swaps the
    /// Button for a new one that keeps only targetGraphic and colors. With no old Button, the
    /// object's Image becomes the target and the default colors stay.
    /// </summary>
    private static Button RecrearBotonSinListenersPersistentes(GameObject go)
    {
        if (go == null) return null;

        // GetComponents returns an array, so destroying components inside the loop does not
        // disturb the iteration.
        foreach (MonoBehaviour comp in go.GetComponents<MonoBehaviour>())
        {
            if (comp is TiendaToggle || comp is AstilleroToggle || comp is PerfilToggle ||
                comp is MisionesToggle || comp is CuadernoToggle)
                DestroyImmediate(comp);
        }

        Button old = go.GetComponent<Button>();
        Graphic targetGraphic = old != null ? old.targetGraphic : go.GetComponent<Image>();
        ColorBlock? colors = old != null ? old.colors : (ColorBlock?)null;
        // DestroyImmediate removes the old Button within this call instead of at the end of the
        // frame, before the new Button is added.
        if (old != null) DestroyImmediate(old);

        Button fresh = go.AddComponent<Button>();
        if (targetGraphic != null) fresh.targetGraphic = targetGraphic;
        if (colors.HasValue) fresh.colors = colors.Value;
        return fresh;
    }

    // ------------------------------------------------------------------
    // Panel, todo desde cero con el estándar de la casa
    // ------------------------------------------------------------------

    private void AsegurarPanel()
    {
        // Builds the whole panel hierarchy once and caches references to the parts Pintar updates.
        // A cached panel without the PanelVersion marker child is destroyed together with its root
        // and built again.
        if (_panel != null && _panel.transform.Find(PanelVersion) == null)
        {
            if (_root != null) Destroy(_root);
            _root = null;
            _panel = null;
        }

        // A panel with the marker is reused. After a scene load _panel is null again, so building
        // happens at most once per scene unless the marker check fails.
        if (_panel != null) return;

        // Prefers a Canvas on an object named "Panel" and otherwise takes the first Canvas found.
        // With no canvas, nothing is built and callers see a null _root.
        Canvas canvas = GameObject.Find("Panel")?.GetComponent<Canvas>()
            ?? FindFirstObjectByType<Canvas>();
        if (canvas == null) return;

        // A leftover ClanRoot under the canvas is destroyed before the new one is created. The
        // search runs before creation, so it can only find the old root.
        Transform viejo = canvas.transform.Find("ClanRoot");
        if (viejo != null) Destroy(viejo.gameObject);

        // Raíz a pantalla completa: da igual el tamaño del Canvas.
        _root = new GameObject("ClanRoot", typeof(RectTransform));
        // Passing false to SetParent keeps local values, and Stretch then fills the whole canvas
        // whatever its size.
        _root.transform.SetParent(canvas.transform, false);
        Stretch(_root.GetComponent<RectTransform>());
        UiResponsive.ElevarMenu(_root, 440);

        // Velo único; el propio panel lleva caja negra opaca aparte.
        GameObject dim = new GameObject("Dim", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        dim.transform.SetParent(_root.transform, false);
        Stretch(dim.GetComponent<RectTransform>());
        dim.GetComponent<Image>().color = new Color(0.02f, 0.03f, 0.04f, 0.62f);
        // The veil is a full-screen button behind the panel, so a click anywhere outside the panel
        // closes it. The panel image is a raycast target, so clicks inside the panel stop there.
        dim.GetComponent<Button>().onClick.AddListener(Cerrar);

        // Caja y borde naranja, sin variantes secundarias detrás.
        _panel = new GameObject("ClanPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Outline));
        // The panel uses an Outline for the orange border, offset 2 units right and 2 down.
        _panel.transform.SetParent(_root.transform, false);
        // Passes anchor fractions 0.14–0.86 horizontally and 0.16–0.84 vertically to
        // UiResponsive.AnclarPanelMovil.
        UiResponsive.AnclarPanelMovil(_panel.GetComponent<RectTransform>(), 0.14f, 0.16f, 0.86f, 0.84f);
        _panel.GetComponent<Image>().color = FondoPanel;
        _panel.GetComponent<Image>().raycastTarget = true;
        Outline bd = _panel.GetComponent<Outline>();
        bd.effectColor = BordeNaranja;
        bd.effectDistance = new Vector2(2, -2);

        // Marcador de versión: si falta, el panel existente es de otra versión y se rehace.
        GameObject marca = new GameObject(PanelVersion, typeof(RectTransform));
        marca.transform.SetParent(_panel.transform, false);

        // All content sits in this stretched child, and AplicarBotonCerrar looks up the close
        // button under it by name.
        GameObject inner = new GameObject("ClanInner", typeof(RectTransform));
        inner.transform.SetParent(_panel.transform, false);
        Stretch(inner.GetComponent<RectTransform>());

        // Clan gold header, anchored from 14% to 58% of the width, 8 units below the top edge,
        // with a height of AltoToque(26, 36).
        _headerOro = CrearTmp(inner.transform, "OroClan", "", 20, VerdeNum, TextAlignmentOptions.Midline);
        _headerOro.fontStyle = FontStyles.Bold;
        RectTransform hOroRt = _headerOro.rectTransform;
        hOroRt.anchorMin = new Vector2(0.14f, 1f);
        hOroRt.anchorMax = new Vector2(0.58f, 1f);
        hOroRt.pivot = new Vector2(0.5f, 1f);
        hOroRt.anchoredPosition = new Vector2(0, -8);
        hOroRt.sizeDelta = new Vector2(0, UiResponsive.AltoToque(26, 36));

        // Right margin kept clear for the close X: 98 on mobile and 52 otherwise. The title and
        // the member count both end this far from the right edge.
        float cruzW = UiResponsive.EsMovil ? 98f : 52f; // dos toques si hace falta, para no chocar con X
        float cruzH = UiResponsive.AltoToque(34, 48);
        _titulo = CrearTmp(inner.transform, "Titulo", Loc.T("clan.title"), 20, Color.white, TextAlignmentOptions.MidlineRight);
        _titulo.fontStyle = FontStyles.Bold;
        RectTransform titRt = _titulo.rectTransform;
        titRt.anchorMin = new Vector2(0.5f, 1f);
        titRt.anchorMax = new Vector2(1f, 1f);
        titRt.pivot = new Vector2(1f, 1f);
        // The title covers the right half, from 8 units below the top down to cruzH, and is
        // right-aligned.
        titRt.offsetMin = new Vector2(8, -cruzH);
        titRt.offsetMax = new Vector2(-cruzW, -8);

        _headerCuenta = CrearTmp(inner.transform, "Cuenta", "", 14, new Color(0.85f, 0.85f, 0.85f), TextAlignmentOptions.MidlineRight);
        RectTransform cuRt = _headerCuenta.rectTransform;
        cuRt.anchorMin = new Vector2(0.58f, 1f);
        cuRt.anchorMax = new Vector2(1f, 1f);
        cuRt.pivot = new Vector2(1f, 1f);
        // The count sits right under the title, from cruzH to cruzH + 22 below the top. For
        // example, with cruzH 34 it spans 34 to 56.
        cuRt.offsetMin = new Vector2(8, -(cruzH + 22));
        cuRt.offsetMax = new Vector2(-cruzW, -cruzH);

        // Mismo tinte rojo en PC y móvil.
        GameObject cerrar = new GameObject("BtnCerrarPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        cerrar.transform.SetParent(inner.transform, false);
        cerrar.GetComponent<Image>().color = BazarUI.RojoTiempo;
        // Uses BazarUI.RojoTiempo as its colour. AplicarBotonCerrar runs here and again at the end
        // of the build, once all siblings exist.
        cerrar.GetComponent<Button>().onClick.AddListener(Cerrar);
        TextMeshProUGUI x = CrearTmp(cerrar.transform, "L", "X", 20, Color.white, TextAlignmentOptions.Center);
        Stretch(x.rectTransform);
        x.fontStyle = FontStyles.Bold;
        UiResponsive.AplicarBotonCerrar(inner.transform, "BtnCerrarPanel");

        // Footer and header reserves. The list and the side panel both start at pieH + 4 from the
        // bottom and end topeH from the top, so they stay between the footer and the header rows.
        float pieH = UiResponsive.AltoToque(46, 64);
        float topeH = UiResponsive.AltoToque(58, 102);

        // Área central: lista a la izquierda, lateral derecho con la información
        // del gremio. Se construye una vez y se rellena al pintar.
        GameObject listaArea = new GameObject("ListaArea", typeof(RectTransform));
        // Left 72% of the inner area. The side panel starts at the same 0.72 anchor, so the two do
        // not overlap.
        listaArea.transform.SetParent(inner.transform, false);
        RectTransform laRt = listaArea.GetComponent<RectTransform>();
        laRt.anchorMin = Vector2.zero;
        laRt.anchorMax = new Vector2(0.72f, 1f);
        laRt.offsetMin = new Vector2(10, pieH + 4);
        laRt.offsetMax = new Vector2(-6, -topeH);

        // The scroll view is vertical only and clamped, so rows cannot be dragged past the ends.
        GameObject scroll = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
        scroll.transform.SetParent(listaArea.transform, false);
        Stretch(scroll.GetComponent<RectTransform>());
        scroll.GetComponent<Image>().color = new Color(0.05f, 0.05f, 0.06f, 0.95f);
        ScrollRect sr = scroll.GetComponent<ScrollRect>();
        sr.horizontal = false;
        sr.movementType = ScrollRect.MovementType.Clamped;

        // The near-invisible image gives the viewport something to receive drag events, and
        // RectMask2D clips rows outside it.
        GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
        viewport.transform.SetParent(scroll.transform, false);
        Stretch(viewport.GetComponent<RectTransform>());
        viewport.GetComponent<Image>().color = new Color(1, 1, 1, 0.01f);

        // Content is anchored to the top and grows downward. Its height comes from
        // ContentSizeFitter, so the scroll range follows the rows added.
        GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        content.transform.SetParent(viewport.transform, false);
        RectTransform crt = content.GetComponent<RectTransform>();
        crt.anchorMin = new Vector2(0, 1f);
        crt.anchorMax = new Vector2(1, 1f);
        crt.pivot = new Vector2(0.5f, 1f);
        crt.sizeDelta = Vector2.zero;
        VerticalLayoutGroup vlg = content.GetComponent<VerticalLayoutGroup>();
        vlg.spacing = 2;
        vlg.padding = new RectOffset(4, 4, 4, 8);
        vlg.childAlignment = TextAnchor.UpperCenter;
        vlg.childControlWidth = true;
        vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        // The VerticalLayoutGroup controls child sizes from the LayoutElement heights that the row
        // builders set. Width is forced to the full list width and height is not forced.
        content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        sr.content = crt;
        sr.viewport = viewport.GetComponent<RectTransform>();
        // _lista is the target for every row builder.
        _lista = content.transform;

        // Lateral derecho de información: hermano del área de lista, no su hijo.
        _ladoGo = new GameObject("Lado", typeof(RectTransform), typeof(Image));
        // The side panel is a sibling of the list area, not its child, so clearing _lista never
        // removes it.
        _ladoGo.transform.SetParent(inner.transform, false);
        RectTransform ladoRt = _ladoGo.GetComponent<RectTransform>();
        ladoRt.anchorMin = new Vector2(0.72f, 0f);
        ladoRt.anchorMax = Vector2.one;
        ladoRt.offsetMin = new Vector2(4, pieH + 4);
        ladoRt.offsetMax = new Vector2(-10, -topeH);
        _ladoGo.GetComponent<Image>().color = new Color(0.09f, 0.09f, 0.1f, 1f);

        // Texto del lateral.
        _ladoTxt = CrearTmp(_ladoGo.transform, "LadoTxt", "", 16, Color.white, TextAlignmentOptions.TopLeft);
        // Side text wraps and is inset 10 units inside the side panel. ActualizarLado rewrites it
        // on every paint.
        _ladoTxt.textWrappingMode = TextWrappingModes.Normal;
        Stretch(_ladoTxt.rectTransform);
        RectTransform ladoTxtRt = _ladoTxt.rectTransform;
        ladoTxtRt.offsetMin = new Vector2(10, 10);
        ladoTxtRt.offsetMax = new Vector2(-10, -10);

        // Pie del clan (final de página): pestañas a lo ancho.
        _pieClan = new GameObject("PieClan", typeof(RectTransform));
        // Footer shown only to clan members. The tab buttons share its width equally through
        // forced expansion.
        _pieClan.transform.SetParent(inner.transform, false);
        RectTransform pieRt = _pieClan.GetComponent<RectTransform>();
        pieRt.anchorMin = Vector2.zero;
        pieRt.anchorMax = new Vector2(1f, 0f);
        pieRt.pivot = new Vector2(0.5f, 0f);
        pieRt.offsetMin = new Vector2(10, 8);
        pieRt.offsetMax = new Vector2(-10, pieH);
        HorizontalLayoutGroup pieLayout = _pieClan.AddComponent<HorizontalLayoutGroup>();
        pieLayout.spacing = 6;
        pieLayout.childForceExpandHeight = true;
        pieLayout.childForceExpandWidth = true;
        pieLayout.childControlWidth = true;
        pieLayout.childControlHeight = true;

        // These ids must match the strings Pintar tests. Any id Pintar does not recognise falls
        // through to the member list.
        CrearTabPie(_pieClan.transform, "miembros", Loc.T("clan.members"));
        CrearTabPie(_pieClan.transform, "solicitudes", "Solicitudes");   // líder/colíder
        CrearTabPie(_pieClan.transform, "anuncio", Loc.T("clan.notebook"));
        CrearTabPie(_pieClan.transform, "caja", Loc.T("clan.gold_box"));
        CrearTabPie(_pieClan.transform, "islas", Loc.T("clan.islands"));
        CrearTabPie(_pieClan.transform, "rel", Loc.T("clan.ally"));
        // The leave button is not a tab. It goes through ConfirmarSalirClan, so it always needs a
        // second click.
        GameObject btnSalir = CrearBoton(_pieClan.transform, "Tab_salir", Loc.T("clan.leave"), new Color(0.12f, 0.1f, 0.08f, 1f), BazarUI.Oro);
        btnSalir.GetComponent<Button>().onClick.AddListener(ConfirmarSalirClan);

        // Pie para quien NO está en clan: un único botón a la izquierda.
        _pieUnirse = new GameObject("PieUnirse", typeof(RectTransform));
        // Footer for players outside a clan: one button over the left 32% of the width.
        _pieUnirse.transform.SetParent(inner.transform, false);
        RectTransform unirPieRt = _pieUnirse.GetComponent<RectTransform>();
        unirPieRt.anchorMin = Vector2.zero;
        unirPieRt.anchorMax = new Vector2(0.32f, 0f);
        unirPieRt.pivot = new Vector2(0, 0);
        unirPieRt.offsetMin = new Vector2(10, 8);
        unirPieRt.offsetMax = new Vector2(0, pieH);
        GameObject btnCrear = CrearBoton(_pieUnirse.transform, "BtnCrearGremio", Loc.T("clan.create"), new Color(0.12f, 0.1f, 0.08f, 1f), BazarUI.Oro);
        Stretch(btnCrear.GetComponent<RectTransform>());
        // Sets _tab to "crear" directly. Pintar keeps "crear" only while the player is outside a
        // clan.
        btnCrear.GetComponent<Button>().onClick.AddListener(() => { _tab = "crear"; Pintar(); });

        // Aviso de errores cerca del pie.
        _aviso = CrearTmp(inner.transform, "Aviso", "", 14, BazarUI.Oro, TextAlignmentOptions.MidlineLeft);
        // The status text starts at 34% of the width, just right of the join footer. It ends pieH
        // - 18 above the bottom and overlaps the clan footer's area.
        RectTransform avRt = _aviso.rectTransform;
        avRt.anchorMin = new Vector2(0.34f, 0f);
        avRt.anchorMax = new Vector2(1f, 0f);
        avRt.pivot = new Vector2(0, 0);
        avRt.offsetMin = new Vector2(8, 8);
        avRt.offsetMax = new Vector2(-12, pieH - 18);

        // The panel is built hidden, and only Alternar shows it.
        _root.SetActive(false);
        _panel.SetActive(false);
        UiResponsive.AplicarBotonCerrar(inner.transform, "BtnCerrarPanel");
    }

    private void CrearTabPie(Transform padre, string id, string texto)
    {
        GameObject btn = CrearBoton(padre, "Tab_" + id, texto, new Color(0.12f, 0.1f, 0.08f, 1f), BazarUI.Oro);
        // The id is copied into a local so each tab's lambda keeps its own value.
        string tabId = id;
        btn.GetComponent<Button>().onClick.AddListener(() =>
        {
            // Switching to a different tab clears both confirmations. Clicking the current tab
            // only repaints, so an armed confirmation stays.
            if (_tab != tabId) { _confirmaEliminar = false; _confirmaSalir = false; }
            _tab = tabId;
            Pintar();
        });
    }

    /// <summary>
    /// Current tab id. It survives closing and scene loads, and Pintar forces it to "unirse" or
    /// "crear" outside a clan and away from those two inside one.
    /// </summary>
    private string _tab = "miembros";

    // ------------------------------------------------------------------
    // Pintado
    // ------------------------------------------------------------------

    private void Pintar()
    {
        // Nothing happens before the panel is built. Destroy is deferred to the end of the frame,
        // but the new rows are appended after the old ones, so the old rows never show in the new
        // layout.
        if (_lista == null) return;
        for (int i = _lista.childCount - 1; i >= 0; i--) Destroy(_lista.GetChild(i).gameObject);
        // The old input objects are being destroyed, so the references are cleared, and only the
        // paint method for the new tab sets them again.
        _inNombre = _inTag = _inBuscar = _inAnuncio = _inOro = _inPerlas = _inRelTag = null;

        ClanServicio s = ClanServicio.Asegurar();
        bool enClan = s.EnClan;
        // Example: a player who leaves the clan while on "caja" lands on the search view, and one
        // who joins while on "crear" lands on "miembros".
        if (!enClan && _tab != "crear") _tab = "unirse";
        if (enClan && (_tab == "unirse" || _tab == "crear")) _tab = "miembros";

        // Only one footer is visible at a time, chosen by membership.
        if (_pieClan != null) _pieClan.SetActive(enClan);
        if (_pieUnirse != null) _pieUnirse.SetActive(!enClan);

        // The header and the side text are refreshed on every paint, whatever the tab.
        ActualizarCabecera(s);
        ActualizarLado(s);

        // Outside a clan only the create and search views can appear. "unirse" falls through to
        // PintarBuscar.
        if (!enClan)
        {
            if (_tab == "crear") { PintarCrear(s); return; }
            PintarBuscar(s);
            return;
        }

        if (_tab == "caja") { PintarCaja(s); return; }
        if (_tab == "rel") { PintarRelaciones(s); return; }
        if (_tab == "anuncio") { PintarInfo(s); return; }
        if (_tab == "islas") { PintarIslas(); return; }
        if (_tab == "solicitudes") { PintarSolicitudes(s); return; }
        // "miembros" and any unknown id inside a clan paint the member list.
        PintarMiembros(s);
    }

    /// <summary>
    /// Outside a clan all three header texts are cleared. Inside, they show the gold, "tag  name"
    /// and the member count.
    /// </summary>
    private void ActualizarCabecera(ClanServicio s)
    {
        JSONNode j = s.Ultimo;
        if (!s.EnClan)
        {
            if (_headerOro != null) _headerOro.text = "";
            if (_titulo != null) _titulo.text = "";
            if (_headerCuenta != null) _headerCuenta.text = "";
            return;
        }

        // A missing oro field shows 0. N0 formats with the current culture's group separators and
        // no decimals.
        int oro = j != null && j["oro"] != null ? j["oro"].AsInt : 0;
        if (_headerOro != null) _headerOro.text = oro.ToString("N0");
        // Arriba a la derecha: solo el nombre del gremio.
        if (_titulo != null) _titulo.text = s.Tag + "  " + s.Nombre;

        // The count is the length of the miembros array, or 0 if it is missing. For example, 12
        // members and no max_miembros give "(12/75)".
        int n = 0;
        JSONNode arr = j != null ? j["miembros"] : null;
        if (arr != null && arr.IsArray) n = arr.Count;
        int max = j != null && j["max_miembros"] != null ? j["max_miembros"].AsInt : MaxMiembrosDefecto;
        if (max <= 0) max = MaxMiembrosDefecto;
        if (_headerCuenta != null) _headerCuenta.text = "(" + n + "/" + max + ")";
    }

    /// <summary>
    /// Lateral derecho: fuera de un clan muestra el coste de crear uno; dentro,
    /// el último anuncio del gremio con fecha y hora, y el contador de miembros.
    /// </summary>
    private void ActualizarLado(ClanServicio s)
    {
        // Does nothing if the panel was never built.
        if (_ladoTxt == null) return;

        if (!s.EnClan)
        {
            _ladoTxt.text = Loc.Tf("clan.create_fee", new object[] { s.CosteCrear.ToString("N0") });
            return;
        }

        JSONNode j = s.Ultimo;
        JSONNode anuncios = j != null ? j["anuncios"] : null;
        // Falls back to the current local time and the "beneficio" text when there are no
        // announcements.
        string fecha = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
        string cuerpo = j != null && j["beneficio"] != null ? j["beneficio"].Value : "";
        if (anuncios != null && anuncios.IsArray && anuncios.Count > 0)
        {
            // El servidor ordena ASC: el último elemento es el más reciente.
            JSONNode ult = anuncios[anuncios.Count - 1];
            // Uses the last announcement's creado value only when it is not empty. Otherwise the
            // current time stays.
            if (ult["creado"] != null && !string.IsNullOrEmpty(ult["creado"].Value)) fecha = ult["creado"].Value;
            string autor = ult["autor"] != null ? ult["autor"].Value : "";
            string texto = ult["texto"] != null ? ult["texto"].Value : "";
            // With an author "A" and text "hi", the body becomes "A:\nhi". With no author, only
            // the text is shown.
            cuerpo = (string.IsNullOrEmpty(autor) ? "" : autor + ":\n") + texto;
        }

        int n = 0;
        JSONNode miembros = j != null ? j["miembros"] : null;
        if (miembros != null && miembros.IsArray) n = miembros.Count;
        int max = j != null && j["max_miembros"] != null ? j["max_miembros"].AsInt : MaxMiembrosDefecto;
        if (max <= 0) max = MaxMiembrosDefecto;
        // The layout is the date, the count line, a blank line, then the body.
        _ladoTxt.text = fecha + "\n(" + n + "/" + max + ")\n\n" + cuerpo;
    }

    /// <summary>
    /// Search view: an input row with a button, a header, then one row per result with a request
    /// button.
    /// </summary>
    private void PintarBuscar(ClanServicio s)
    {
        Nota("");
        GameObject fila = FilaBase(42);
        fila.GetComponent<Image>().color = Color.clear;
        // The input is recreated empty on every paint, so the last query is not shown after a
        // repaint.
        _inBuscar = CrearInput(fila.transform, Loc.T("clan.search_ph"), 24);
        GameObject b = CrearBoton(fila.transform, "B", Loc.T("clan.search"), new Color(0.12f, 0.1f, 0.08f, 1f), BazarUI.Oro);
        b.GetComponent<LayoutElement>().preferredWidth = 110;
        b.GetComponent<LayoutElement>().minWidth = 90;
        // The search runs as a coroutine on this component, and its result repaints the panel.
        b.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(Buscar()));

        // A width of 0 marks the flexible name column. The last blank column at 90 sits over the
        // request buttons.
        FilaCabecera(new (string, float)[] {
            ("#", 36), (Loc.T("clan.col_name") ?? "", 0), (Loc.T("clan.col_tag"), 80),
            (Loc.T("clan.col_pirates"), 80), (Loc.T("clan.col_gold"), 120), ("", 90)});
        // Null or not an array means no search has been done yet. An empty array means the search
        // found nothing.
        if (_busqueda == null || !_busqueda.IsArray) { FilaHint(Loc.T("clan.search_hint")); return; }
        if (_busqueda.Count == 0) { FilaHint(Loc.T("clan.not_found")); return; }
        for (int i = 0; i < _busqueda.Count; i++)
        {
            int id = _busqueda[i]["id"] != null ? _busqueda[i]["id"].AsInt : 0;
            string tag = _busqueda[i]["tag"] != null ? _busqueda[i]["tag"].Value : "";
            string nom = _busqueda[i]["nombre"] != null ? _busqueda[i]["nombre"].Value : "";
            int pir = _busqueda[i]["piratas"] != null ? _busqueda[i]["piratas"].AsInt : 0;
            int oro = _busqueda[i]["oro"] != null ? _busqueda[i]["oro"].AsInt : 0;
            GameObject f = FilaBase(36);
            Celda(f.transform, (i + 1).ToString(), 36, Color.white);
            CeldaFlex(f.transform, nom, Color.white);
            Celda(f.transform, tag, 80, BazarUI.Oro);
            Celda(f.transform, pir.ToString(), 80, Color.white);
            Celda(f.transform, oro.ToString("N0"), 120, VerdeNum);
            int clanId = id;
            // Each button sends "solicitar" with its own row's clan id. A missing id is sent as 0.
            CrearBotonMini(f.transform, Loc.T("clan.request"), () => StartCoroutine(Hacer("solicitar", new System.Collections.Generic.Dictionary<string, string> { { "clan_id", clanId.ToString() } })));
        }
    }

    /// <summary>
    /// Create view: name up to 24 characters and tag up to 3 alphanumeric characters. The texts are
    /// sent exactly as typed, without trimming.
    /// </summary>
    private void PintarCrear(ClanServicio s)
    {
        FilaTitulo(Loc.T("clan.create_title"));
        FilaTexto(Loc.Tf("clan.create_help", new object[] { s.CosteCrear.ToString("N0") }), BazarUI.Gris);
        _inNombre = FilaInput(Loc.T("clan.name_ph"), 24);
        _inTag = FilaInput(Loc.T("clan.tag_ph"), 3);
        // Alphanumeric content type limits what can be typed in the tag field. The Standard input
        // type is set again after it.
        if (_inTag != null) { _inTag.contentType = TMP_InputField.ContentType.Alphanumeric; _inTag.inputType = TMP_InputField.InputType.Standard; }
        FilaBoton(Loc.T("clan.create"), () => StartCoroutine(Hacer("crear", new System.Collections.Generic.Dictionary<string, string> {
            { "nombre", _inNombre != null ? _inNombre.text : "" }, { "tag", _inTag != null ? _inTag.text : "" } })));
        // Returns to the search view by setting the tab to "unirse".
        FilaBoton(Loc.T("clan.back_search"), () => { _tab = "unirse"; Pintar(); });
    }

    /// <summary>
    /// Announcements tab: the list newest first, a post form for officials, then the two-step leave
    /// and delete buttons.
    /// </summary>
    private void PintarInfo(ClanServicio s)
    {
        JSONNode j = s.Ultimo;
        Nota("");
        FilaTitulo(Loc.T("clan.announcements"));
        JSONNode anuncios = j != null ? j["anuncios"] : null;
        if (anuncios == null || !anuncios.IsArray || anuncios.Count == 0)
        {
            FilaTexto(Loc.T("clan.no_announcements"), BazarUI.Gris);
        }
        else
        {
            // Iterates backward, so the newest entry is drawn first. This matches ActualizarLado,
            // which takes the last element as the newest.
            for (int i = anuncios.Count - 1; i >= 0; i--)
            {
                string autor = anuncios[i]["autor"] != null ? anuncios[i]["autor"].Value : "";
                string texto = anuncios[i]["texto"] != null ? anuncios[i]["texto"].Value : "";
                string cuando = anuncios[i]["creado"] != null ? anuncios[i]["creado"].Value : "";
                FilaTexto(cuando + "  " + autor + "\n" + texto, Color.white);
            }
        }

        if (s.EsOficial())
        {
            FilaTitulo(Loc.T("clan.post_announcement"));
            // Announcement input limited to 140 characters. The send button reads it at click
            // time.
            _inAnuncio = FilaInput("Ej: Guerra en 10 minutos", 140);
            FilaBoton("Enviar anuncio", () => StartCoroutine(Hacer("anunciar", new System.Collections.Generic.Dictionary<string, string> {
                { "texto", _inAnuncio != null ? _inAnuncio.text : "" } })));
        }

        // Unlike the members tab, no cancel button is drawn here. Switching tabs or closing the
        // panel disarms the confirmation.
        if (!_confirmaSalir) FilaBoton("Salir del clan", () => { _confirmaSalir = true; Pintar(); }, true);
        else FilaBoton(s.EsLider() ? "¿Salir? Si no hay colíder, el clan se eliminará." : "¿Confirmar salir del clan?", () => { _confirmaSalir = false; StartCoroutine(Hacer("salir", null)); }, true);
        if (s.EsLider())
        {
            // Only the leader sees delete. Confirming it also disarms the leave confirmation.
            if (!_confirmaEliminar) FilaBoton("Eliminar clan", () => { _confirmaEliminar = true; Pintar(); }, true);
            else FilaBoton("¿Confirmar eliminar el clan?", () => { _confirmaEliminar = false; _confirmaSalir = false; StartCoroutine(Hacer("disolver", null)); }, true);
        }
    }

    /// <summary>
    /// Members tab: a note about pending requests for officials, a column header, a row per member,
    /// then the leave and delete controls.
    /// </summary>
    private void PintarMiembros(ClanServicio s)
    {
        JSONNode j = s.Ultimo;
        JSONNode solicitudes = j != null ? j["solicitudes"] : null;
        int nSolicitudes = solicitudes != null && solicitudes.IsArray ? solicitudes.Count : 0;
        // Only officials see the pending-request hint. It reports the count and points to the
        // Solicitudes tab.
        if (nSolicitudes > 0 && s.EsOficial())
        {
            FilaHint("Hay " + nSolicitudes + " solicitud(es). Ábrela en la pestaña Solicitudes.");
        }

        FilaCabecera(new (string, float)[] { ("#", 36), (Loc.T("clan.col_player"), 0), (Loc.T("clan.col_online"), 90), (Loc.T("clan.col_rank"), 110), ("", 220) });
        JSONNode arr = j != null ? j["miembros"] : null;
        // A missing array shows "no members". An empty array draws only the header.
        if (arr == null || !arr.IsArray) { FilaTexto(Loc.T("clan.no_members"), BazarUI.Gris); return; }

        for (int i = 0; i < arr.Count; i++)
        {
            int uid = arr[i]["id"] != null ? arr[i]["id"].AsInt : 0;
            // Defaults for missing fields: name "#id", rank "miembro", and offline.
            string nom = arr[i]["usuario"] != null ? arr[i]["usuario"].Value : ("#" + uid);
            string rango = arr[i]["rango"] != null ? arr[i]["rango"].Value : "miembro";
            bool online = arr[i]["en_linea"] != null && arr[i]["en_linea"].AsBool;
            FilaMiembro(s, i + 1, nom, uid, rango, online);
        }

        Nota("Usa «Salir» abajo para abandonar. Si eres líder, transfiere el liderazgo o elimina el clan.");

        // Salir siempre debajo de la lista y con confirmación.
        if (!_confirmaSalir)
        {
            // Leave is always two-step here. The armed state adds a Cancelar row that only disarms
            // and repaints.
            FilaBoton("Salir del clan", () => { _confirmaSalir = true; Pintar(); }, true);
        }
        else
        {
            // The leader gets a different confirm text that mentions what happens without a
            // co-leader.
            string aviso = s.EsLider()
                ? "¿Salir? Si no hay colíder, el clan se eliminará."
                : "¿Confirmar salir del clan?";
            FilaBoton(aviso, () => { _confirmaSalir = false; StartCoroutine(Hacer("salir", null)); }, true);
            FilaBoton("Cancelar", () => { _confirmaSalir = false; Pintar(); });
        }

        // Delete uses the same two-step pattern with its own cancel. It clears only its own flag.
        if (s.EsLider())
        {
            if (!_confirmaEliminar) FilaBoton("Eliminar clan", () => { _confirmaEliminar = true; Pintar(); }, true);
            else
            {
                FilaBoton("¿Confirmar eliminar el clan?", () => { _confirmaEliminar = false; StartCoroutine(Hacer("disolver", null)); }, true);
                FilaBoton("Cancelar eliminar", () => { _confirmaEliminar = false; Pintar(); });
            }
        }
    }

    /// <summary>
    /// Requests tab: non-officials get only a notice. Officials get one name row plus accept and
    /// reject rows per request.
    /// </summary>
    private void PintarSolicitudes(ClanServicio s)
    {
        FilaTitulo("Solicitudes de ingreso");
        if (!s.EsOficial()) { FilaHint("Solo el líder o colíder pueden aceptar solicitudes."); return; }
        JSONNode j = s.Ultimo;
        JSONNode solicitudes = j != null ? j["solicitudes"] : null;
        if (solicitudes == null || !solicitudes.IsArray || solicitudes.Count == 0)
        {
            FilaHint("No hay solicitudes pendientes.");
            return;
        }
        for (int i = 0; i < solicitudes.Count; i++)
        {
            int solicitudId = solicitudes[i]["id"] != null ? solicitudes[i]["id"].AsInt : 0;
            // When id is missing or not positive, id_usuario is used instead. Whichever value is
            // used is sent with both accept and reject.
            if (solicitudId <= 0 && solicitudes[i]["id_usuario"] != null)
                solicitudId = solicitudes[i]["id_usuario"].AsInt;
            string nom = solicitudes[i]["usuario"] != null ? solicitudes[i]["usuario"].Value : ("#" + solicitudId);
            // Entries with no positive id in either field are listed as invalid and get no
            // buttons.
            if (solicitudId <= 0)
            {
                FilaHint("Solicitud inválida: " + nom);
                continue;
            }

            // Fila propia y alta para que el nombre se lea entero.
            FilaMiembroSolicitud(nom, solicitudId);
        }
    }

    /// <summary>
    /// Botón de salir del pie: abre el panel si está cerrado; si no, pide confirmación.
    /// </summary>
    private void ConfirmarSalirClan()
    {
        // When the panel is closed the first click only opens it and arms nothing.
        if (_root == null || !_root.activeSelf)
        {
            Alternar();
            return;
        }

        // When the panel is open, it switches to the members tab and arms the leave confirmation,
        // so a second click on the red button is still needed to leave.
        _tab = "miembros";
        _confirmaSalir = true;
        Pintar();
    }

    /// <summary>
    /// Vault tab: gold and pearls on one line, then a donation form for players of level 5 or
    /// higher.
    /// </summary>
    private void PintarCaja(ClanServicio s)
    {
        JSONNode j = s.Ultimo;
        int oro = j != null && j["oro"] != null ? j["oro"].AsInt : 0;
        int perlas = j != null && j["perlas"] != null ? j["perlas"].AsInt : 0;
        FilaTexto(Loc.Tf("clan.vault_line", new object[] { oro.ToString("N0"), Loc.Item("oro"), perlas.ToString("N0"), Loc.Item("perlas") }), BazarUI.Oro);

        // Without a SessionManager the level counts as 1, which hides the donation form.
        int miNivel = SessionManager.instance != null ? SessionManager.instance.Nivel : 1;
        if (miNivel < 5)
        {
            Nota("Las donaciones requieren nivel 5 o superior.");
            return;
        }

        Nota("Los miembros de nivel 5+ pueden donar oro y perlas a la caja.");
        // Both inputs accept 12 characters. The texts are sent as typed, so an empty field is sent
        // as an empty string.
        _inOro = FilaInput("Oro a donar", 12);
        _inPerlas = FilaInput("Perlas a donar", 12);
        FilaBoton("Donar", () => StartCoroutine(Hacer("donar", new System.Collections.Generic.Dictionary<string, string> {
            { "oro", _inOro != null ? _inOro.text : "0" },
            { "perlas", _inPerlas != null ? _inPerlas.text : "0" } })));
    }

    /// <summary>
    /// Relations tab: allies in ClanServicio.ColorAliado, enemies in ColorEnemigo, then pact
    /// controls for officials only.
    /// </summary>
    private void PintarRelaciones(ClanServicio s)
    {
        Nota("Amarillo: tu clan o desconocido. Verde: aliado. Rojo: enemigo. El tag se pinta sobre el barco tal como se escribió.");
        JSONNode j = s.Ultimo;

        FilaTitulo(Loc.T("clan.allies"));
        PintarListaRel(j != null ? j["alianzas"] : null, ClanServicio.ColorAliado);

        FilaTitulo(Loc.T("clan.enemies"));
        PintarListaRel(j != null ? j["enemigos"] : null, ClanServicio.ColorEnemigo);

        // The pact form reads the tag from a 3-character input when one of the three buttons is
        // clicked.
        if (s.EsOficial())
        {
            FilaTitulo(Loc.T("clan.pact"));
            _inRelTag = FilaInput("Sigla del otro clan", 3);
            FilaBotonesRel();
        }
    }

    /// <summary>
    /// Draws a placeholder at once, then CoPintarIslaMapa replaces the list once the server
    /// answers.
    /// </summary>
    private void PintarIslas()
    {
        FilaTitulo(Loc.T("clan.islands_title"));
        Nota("Mapas nivel 5+: 1 isla c/u. Daño NPC por balas en todos los mapas: 1 isla +3%, 2 islas +6%, 3+ islas +10% (NPCs de mapa/evento/bono/jefe; no cohetes, arpones, monstruos, torres ni jugadores). En el mapa de su isla: +10% oro NPC y reparación rápida (+35%). Máx. 12 torres (Nv1–3).");

        JugadorDatos local = JugadorDatos.localJugador;
        string mapaHere = local != null ? local.mapaActual : "";
        // With no local player, an empty map name, or a map that IslaBeneficios says has no
        // island, only a hint is shown and no request is made.
        if (string.IsNullOrEmpty(mapaHere) || !IslaBeneficios.MapaTieneIsla(mapaHere))
        {
            FilaTexto(Loc.T("clan.island_zone_hint"), BazarUI.Gris);
            return;
        }

        FilaTexto(Loc.Tf("clan.map_now", new object[] { mapaHere }), Color.white);
        FilaTexto(Loc.T("clan.loading_towers"), BazarUI.Gris);
        StartCoroutine(CoPintarIslaMapa(mapaHere));
    }

    private IEnumerator CoPintarIslaMapa(string mapa)
    {
        // The map name is URL-escaped before being added to the query string, and
        // PirateRealmsApi.Preparar runs before the request is sent.
        UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("islas_obtener.php?mapa=" + UnityWebRequest.EscapeURL(mapa)));
        PirateRealmsApi.Preparar(www);
        yield return www.SendWebRequest();

        // If the panel was never built or the user left the islas tab while waiting, the reply is
        // dropped so it cannot overwrite another tab's rows.
        if (_lista == null || _tab != "islas") { www.Dispose(); yield break; }

        JSONNode root = null;
        if (www.result == UnityWebRequest.Result.Success)
        {
            // A body that fails to parse leaves root null and shows the load-failure text, just
            // like a network error.
            try { root = JSON.Parse(www.downloadHandler.text); } catch { }
        }
        www.Dispose();

        // Clears the placeholder rows, then redraws the title, note and map line itself instead of
        // calling Pintar.
        for (int i = _lista.childCount - 1; i >= 0; i--)
            Destroy(_lista.GetChild(i).gameObject);

        FilaTitulo(Loc.T("clan.islands_title"));
        Nota("Debes estar DENTRO de la isla para colocar/reparar. Slot destruido: 10 min de espera. La isla es tierra: hay que rodearla.");
        FilaTexto(Loc.Tf("clan.map_now", new object[] { mapa }), Color.white);

        if (root == null || root["ok"] == null || !root["ok"].AsBool)
        {
            FilaTexto(Loc.T("clan.island_load_fail"), BazarUI.Gris);
            yield break;
        }

        // Owner is shown as the clan tag when clan_id is positive, and as neutral otherwise.
        int clanId = root["clan_id"] != null ? root["clan_id"].AsInt : 0;
        string tag = root["clan_tag"] != null ? root["clan_tag"].Value : "";
        FilaTexto(clanId > 0 ? Loc.Tf("clan.owner", new object[] { tag }) : Loc.T("clan.owner_neutral"), VerdeNum);

        // Tower controls need both: the player's own positive clan id equal to the island owner,
        // and an official rank.
        bool esMiembro = ClanServicio.Asegurar().ClanId > 0 && ClanServicio.Asegurar().ClanId == clanId;
        bool puedeMod = ClanServicio.Asegurar().EsOficial();
        // The position check is done once, when the reply arrives. CoIslaAccion checks again at
        // click time for colocar and reparar.
        bool dentroIslaAhora = JugadorDentroDeIslaActual(mapa);

        FilaTexto(
            dentroIslaAhora ? Loc.T("clan.inside_island") : Loc.T("clan.outside_island"),
            dentroIslaAhora ? VerdeNum : new Color(1f, 0.55f, 0.35f));

        // Slots 0–11 only. Cooldown entries with a slot outside that range or missing are ignored.
        bool[] occ = new bool[12];
        int[] cooldown = new int[12];
        JSONArray cds = root["cooldowns"] != null ? root["cooldowns"].AsArray : null;
        if (cds != null)
        {
            for (int i = 0; i < cds.Count; i++)
            {
                JSONNode c = cds[i];
                if (c == null) continue;
                int slot = c["slot"] != null ? c["slot"].AsInt : -1;
                if (slot < 0 || slot >= 12) continue;
                cooldown[slot] = c["cooldown_seg"] != null ? c["cooldown_seg"].AsInt : 0;
            }
        }

        JSONArray torres = root["torres"] != null ? root["torres"].AsArray : null;
        if (torres != null)
        {
            for (int i = 0; i < torres.Count; i++)
            {
                JSONNode t = torres[i];
                if (t == null) continue;
                // Missing fields take defaults: slot becomes the array index, nivel 1, hp 0, and
                // hp_max equals hp, so a missing hp_max reads as full health.
                int slot = t["slot"] != null ? t["slot"].AsInt : i;
                int nivel = t["nivel"] != null ? t["nivel"].AsInt : 1;
                int hp = t["hp"] != null ? t["hp"].AsInt : 0;
                int hpMax = t["hp_max"] != null ? t["hp_max"].AsInt : hp;
                if (slot >= 0 && slot < 12) occ[slot] = true;

                FilaTexto(string.Format("Slot {0}  Nv{1}  {2:N0}/{3:N0}", slot, nivel, hp, hpMax), Color.white);
                // Controls appear only for living towers (hp > 0) on one's own island when the
                // player is an official.
                if (esMiembro && puedeMod && hp > 0)
                {
                    int slotTorre = slot;
                    bool reparando = t["reparando"] != null && t["reparando"].AsBool;
                    int segRestantes = t["reparacion_seg_restantes"] != null ? t["reparacion_seg_restantes"].AsInt : 0;
                    if (reparando && hp < hpMax)
                    {
                        // Minutes are rounded up with a minimum of 1. For example, 61 s shows 2
                        // min and 0 s shows 1 min.
                        int minR = Mathf.Max(1, Mathf.CeilToInt(segRestantes / 60f));
                        FilaTexto(string.Format("Reparando… ~{0} min restantes", minR), new Color(0.55f, 0.9f, 0.65f));
                    }
                    else if (hp < hpMax)
                    {
                        FilaBoton("Reparar torre (10k · 45 min full)", () => StartCoroutine(CoIslaAccion("reparar", mapa, slotTorre)), false);
                    }
                    // Upgrades go up to level 3. The label names the next level: from Nv1 it
                    // offers Nv2, from Nv2 it offers Nv3.
                    if (nivel < 3)
                    {
                        int next = nivel + 1;
                        FilaBoton(next == 2 ? "Mejorar → Nv2 (100k)" : "Mejorar → Nv3 (250k)",
                            () => StartCoroutine(CoIslaAccion("mejorar", mapa, slotTorre)), false);
                    }
                }
            }
        }

        if (esMiembro && puedeMod)
        {
            FilaTitulo(Loc.T("clan.place_tower"));
            if (!dentroIslaAhora)
                FilaTexto(Loc.T("clan.enter_island_place"), new Color(1f, 0.55f, 0.35f));
            // Counts every unoccupied slot, including those on cooldown, so "towers full" appears
            // only when all 12 slots hold a tower.
            int libres = 0;
            for (int s = 0; s < 12; s++)
            {
                if (occ[s]) continue;
                libres++;
                int slot = s;
                int cd = cooldown[s];
                // A slot on cooldown shows the wait instead of a place button. For example, 90 s
                // rounds up to 2 min.
                if (cd > 0)
                {
                    int min = Mathf.CeilToInt(cd / 60f);
                    FilaTexto(Loc.Tf("clan.tower_wait", new object[] { slot, min }), BazarUI.Gris);
                    continue;
                }
                FilaBoton("Colocar en slot " + slot, () => StartCoroutine(CoIslaAccion("colocar", mapa, slot)), false);
            }
            if (libres == 0) FilaTexto(Loc.T("clan.towers_full"), BazarUI.Gris);
        }
        else if (!esMiembro)
        {
            // Non-members are told to conquer first. A member without an official rank gets no
            // text here.
            FilaTexto(Loc.T("clan.conquer_first"), BazarUI.Gris);
        }
    }

    /// <summary>
    /// Returns false when there is no local player, the map name is empty, or no map root is found.
    /// </summary>
    private static bool JugadorDentroDeIslaActual(string mapa)
    {
        if (JugadorDatos.localJugador == null || string.IsNullOrEmpty(mapa)) return false;
        Transform jt = JugadorDatos.localJugador.transform;
        Transform raiz = SpawnZonaMapa.RaizMapaDe(jt);
        if (raiz == null) return false;
        // Converts the player's world position into the map root's local space before IslaLayout
        // tests the island zone.
        Vector2 pLocal = raiz.InverseTransformPoint(jt.position);
        return IslaLayout.EstaDentroZonaIsla(mapa, pLocal);
    }

    /// <summary>
    /// Only colocar and reparar require the player to be inside the island right now. Mejorar skips
    /// the check and goes straight to the server.
    /// </summary>
    private IEnumerator CoIslaAccion(string accion, string mapa, int slot)
    {
        if (accion == "colocar" || accion == "reparar")
        {
            if (!JugadorDentroDeIslaActual(mapa))
            {
                NotificationManager.instance?.ShowMessage("Debes estar dentro de la isla para hacer eso.");
                yield break;
            }
        }

        // The user id comes from SessionManager when it exists and from GuardadoTemporal
        // otherwise. The same fallback is used in FilaMiembro.
        int idUsuario;
        if (SessionManager.instance != null)
        {
            idUsuario = SessionManager.instance.id;
        }
        else
        {
            idUsuario = GuardadoTemporal.idUsuario;
        }
        WWWForm form = new WWWForm();
        form.AddField("idUsuario", idUsuario);
        form.AddField("accion", accion);
        form.AddField("mapa", mapa ?? "");
        form.AddField("slot", slot);

        UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("islas_accion.php"), form);
        PirateRealmsApi.Preparar(www);
        yield return www.SendWebRequest();

        JSONNode r = null;
        if (www.result == UnityWebRequest.Result.Success)
        {
            try { r = JSON.Parse(www.downloadHandler.text); } catch { }
        }

        // Message choice: the server's mensaje passed through MensajeSeguro.Limpiar; else
        // ServidorNoDisponible on a failed request; else "OK" when the request succeeded without a
        // usable mensaje, including unparsable bodies.
        string msg = r != null && r["mensaje"] != null
            ? MensajeSeguro.Limpiar(r["mensaje"].Value, MensajeSeguro.ErrorInesperado)
            : (www.result != UnityWebRequest.Result.Success ? MensajeSeguro.ServidorNoDisponible : "OK");
        NotificationManager.instance?.ShowMessage(msg ?? "");

        // Only an ok reply updates the island. The estado node is sent as JSON text through
        // CmdAplicarEstadoIsla, and without it CmdRefrescarIslaMapa is used. RefrescarSiAbierto
        // then repaints if the panel is still open.
        if (r != null && r["ok"] != null && r["ok"].AsBool)
        {
            if (r["estado"] != null && JugadorDatos.localJugador != null)
                JugadorDatos.localJugador.CmdAplicarEstadoIsla(mapa, r["estado"].ToString());
            else
                JugadorDatos.localJugador?.CmdRefrescarIslaMapa(mapa);
            RefrescarSiAbierto();
        }

        // The request is disposed only after the message and the island update are done.
        www.Dispose();
    }

    private void PintarListaRel(JSONNode arr, Color col)
    {
        // A missing, non-array or empty list shows a single "none" line.
        if (arr == null || !arr.IsArray || arr.Count == 0) { FilaTexto(Loc.T("clan.none"), BazarUI.Gris); return; }
        for (int i = 0; i < arr.Count; i++)
        {
            string t = arr[i]["tag"] != null ? arr[i]["tag"].Value : "";
            string n = arr[i]["nombre"] != null ? arr[i]["nombre"].Value : "";
            FilaTexto(t + "  " + n, col);
        }
    }

    /// <summary>
    /// The three buttons send "relacion" with tipo alianza, enemigo or ninguna, plus the tag typed
    /// at click time.
    /// </summary>
    private void FilaBotonesRel()
    {
        GameObject fila = FilaBase(40);
        CrearBotonMini(fila.transform, "Alianza", () => Relacion("alianza"));
        CrearBotonMini(fila.transform, "Enemigo", () => Relacion("enemigo"));
        CrearBotonMini(fila.transform, "Quitar", () => Relacion("ninguna"));
    }

    private void Relacion(string tipo)
    {
        StartCoroutine(Hacer("relacion", new System.Collections.Generic.Dictionary<string, string> {
            { "tag", _inRelTag != null ? _inRelTag.text : "" }, { "tipo", tipo } }));
    }

    private void FilaMiembroSolicitud(string nom, int uid)
    {
        // Non-positive ids get no rows. The name falls back to "#id" when it is empty.
        if (uid <= 0) return;
        int id = uid;
        string nombre = string.IsNullOrEmpty(nom) ? ("#" + id) : nom;
        FilaTexto("• " + nombre, Color.white);
        FilaBotonSolicitud("Aceptar a " + nombre, () =>
            StartCoroutine(Hacer("aceptar", DicId(id))), true);
        FilaBotonSolicitud("Rechazar a " + nombre, () =>
            StartCoroutine(Hacer("rechazar", DicId(id))), false);
    }

    /// <summary>
    /// Green background for accept and BazarUI.RojoTiempo for reject. The button stretches to fill
    /// its own tall row.
    /// </summary>
    private void FilaBotonSolicitud(string texto, UnityAction click, bool aceptar)
    {
        GameObject fila = FilaBase(UiResponsive.AltoToque(48, 60));
        Color fondo = aceptar ? new Color(0.10f, 0.42f, 0.22f, 1f) : BazarUI.RojoTiempo;
        GameObject go = CrearBoton(fila.transform, "SolBtn", texto, fondo, Color.white);
        LayoutElement le = go.GetComponent<LayoutElement>();
        le.flexibleWidth = 1f;
        le.minWidth = 180f;
        le.preferredWidth = 280f;
        le.preferredHeight = UiResponsive.AltoToque(44, 54);
        go.GetComponent<Button>().onClick.AddListener(click);
        TextMeshProUGUI txt = go.GetComponentInChildren<TextMeshProUGUI>();
        if (txt != null)
        {
            txt.enableAutoSizing = false;
            txt.fontSize = UiResponsive.FuenteMenu(17);
            txt.fontStyle = FontStyles.Bold;
            txt.color = Color.white;
        }
    }

    /// <summary>
    /// The button object takes its name from the label. Fixed width of 108, minimum 84, no flexible
    /// growth.
    /// </summary>
    private GameObject CrearBotonMini(Transform padre, string texto, UnityAction click)
    {
        GameObject go = CrearBoton(padre, texto, texto, new Color(0.12f, 0.1f, 0.08f, 1f), BazarUI.Oro);
        LayoutElement le = go.GetComponent<LayoutElement>();
        le.preferredWidth = 108;
        le.minWidth = 84;
        le.flexibleWidth = 0f;
        go.GetComponent<Button>().onClick.AddListener(click);
        TextMeshProUGUI t = go.GetComponentInChildren<TextMeshProUGUI>();
        if (t != null) { t.enableAutoSizing = false; t.fontSize = UiResponsive.FuenteMenu(14); }
        return go;
    }

    /// <summary>
    /// Member row: number, flexible name, online dot and rank label, followed by action buttons
    /// chosen by the viewer's rank.
    /// </summary>
    private void FilaMiembro(ClanServicio s, int num, string nom, int uid, string rango, bool online)
    {
        GameObject fila = FilaBase(38);
        Celda(fila.transform, num.ToString(), 36, Color.white);
        CeldaFlex(fila.transform, nom, Color.white);
        PuntoOnline(fila.transform, online);
        Celda(fila.transform, EtiquetaRango(rango), 110, VerdeNum);

        int miId = SessionManager.instance != null ? SessionManager.instance.id : GuardadoTemporal.idUsuario;
        int uidCopy = uid;
        // The viewer's own row and the leader's row never get action buttons.
        if (uid == miId || rango == "lider") return;

        // Colíder no puede expulsar a otro colíder; líder gestiona todos.
        if (s.EsLider())
        {
            // The leader gets all five actions on every other member.
            CrearBotonMini(fila.transform, "Hacer líder", () => StartCoroutine(Hacer("transferir_lider", DicId(uidCopy))));
            CrearBotonMini(fila.transform, "Colíder", () => Rango(uidCopy, "colider"));
            CrearBotonMini(fila.transform, "Veterano", () => Rango(uidCopy, "veterano"));
            CrearBotonMini(fila.transform, "Miembro", () => Rango(uidCopy, "miembro"));
            CrearBotonMini(fila.transform, "Expulsar", () => StartCoroutine(Hacer("expulsar", DicId(uidCopy))));
        }
        else if (s.EsOficial() && rango != "colider")
        {
            // An official who is not the leader can act only on members below co-leader, and gets
            // no promotion to co-leader or leadership transfer.
            CrearBotonMini(fila.transform, "Veterano", () => Rango(uidCopy, "veterano"));
            CrearBotonMini(fila.transform, "Miembro", () => Rango(uidCopy, "miembro"));
            CrearBotonMini(fila.transform, "Expulsar", () => StartCoroutine(Hacer("expulsar", DicId(uidCopy))));
        }
    }

    /// <summary>
    /// Sends "rango" with the target id under id_objetivo only, unlike DicId.
    /// </summary>
    private void Rango(int uid, string rango)
    {
        StartCoroutine(Hacer("rango", new System.Collections.Generic.Dictionary<string, string> { { "id_objetivo", uid.ToString() }, { "rango", rango } }));
    }

    /// <summary>
    /// The same id is sent under both id_objetivo and id_usuario_objetivo.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> DicId(int uid)
    {
        return new System.Collections.Generic.Dictionary<string, string> {
            { "id_objetivo", uid.ToString() },
            { "id_usuario_objetivo", uid.ToString() } };
    }

    private IEnumerator Buscar()
    {
        // The trimmed query is sent as both tag and nombre. The tab stays as it is.
        string q = _inBuscar != null ? _inBuscar.text.Trim() : "";
        // The callback stores resultados, sets a not-found status when it is missing or empty, and
        // always repaints.
        yield return ClanServicio.Asegurar().Accion("buscar",
            new System.Collections.Generic.Dictionary<string, string> { { "tag", q }, { "nombre", q } },
            j => { _busqueda = j != null ? j["resultados"] : null; if (_busqueda == null || !_busqueda.IsArray || _busqueda.Count == 0) Aviso("No se encontró ese clan."); Pintar(); });
    }

    /// <summary>
    /// Runs a clan action through ClanServicio.Accion and reports the outcome in both the status
    /// line and a notification.
    /// </summary>
    private IEnumerator Hacer(string accion, System.Collections.Generic.Dictionary<string, string> campos)
    {
        Aviso("…");
        yield return ClanServicio.Asegurar().Accion(accion, campos, j =>
        {
            // A null reply or one without mensaje shows ServidorNoDisponible.
            string msg = j != null && j["mensaje"] != null
                ? MensajeSeguro.Limpiar(j["mensaje"].Value, MensajeSeguro.ErrorInesperado)
                : MensajeSeguro.ServidorNoDisponible;
            Aviso(msg);
            // On failure the message is shown but nothing is repainted. Only an ok reply repaints
            // from ClanServicio.Ultimo.
            if (j == null || j["ok"] == null || !j["ok"].AsBool)
            {
                NotificationManager.instance?.ShowMessage(msg);
                return;
            }
            NotificationManager.instance?.ShowMessage(msg);
            Pintar();
        });
    }

    /// <summary>
    /// Null becomes an empty string. Does nothing before the panel is built.
    /// </summary>
    private void Aviso(string s) { if (_aviso != null) _aviso.text = s ?? ""; }

    /// <summary>
    /// An empty note adds no row, so Nota("") calls add nothing.
    /// </summary>
    private void Nota(string s) { if (!string.IsNullOrEmpty(s)) FilaTexto(s, BazarUI.Gris); }

    /// <summary>
    /// Any unknown rank string is shown as "Miembro".
    /// </summary>
    private static string EtiquetaRango(string r)
    {
        switch (r)
        {
            case "lider": return "Líder";
            case "colider": return "Colíder";
            case "veterano": return "Veterano";
            default: return "Miembro";
        }
    }

    // ------------------------------------------------------------------
    // Constructores de fila
    // ------------------------------------------------------------------

    private GameObject FilaBase(float h)
    {
        // The alternative height is at least 48 and 1.4 times the base. For example, 36 gives 50.4
        // and 30 gives 48.
        h = UiResponsive.AltoToque(h, Mathf.Max(48f, h * 1.4f));
        GameObject fila = new GameObject("Fila", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        fila.transform.SetParent(_lista, false);
        fila.GetComponent<Image>().color = FilaOscura;
        fila.GetComponent<LayoutElement>().preferredHeight = h;
        fila.GetComponent<LayoutElement>().minHeight = h;
        HorizontalLayoutGroup hlg = fila.GetComponent<HorizontalLayoutGroup>();
        hlg.padding = new RectOffset(8, 6, 2, 2);
        hlg.spacing = 4;
        hlg.childAlignment = TextAnchor.MiddleLeft;
        hlg.childControlWidth = true;
        hlg.childControlHeight = true;
        hlg.childForceExpandWidth = false;
        hlg.childForceExpandHeight = true;
        return fila;
    }

    /// <summary>
    /// Header row with the FilaCab colour. Columns with a width of 0.01 or less become the flexible
    /// column, the others fixed width.
    /// </summary>
    private void FilaCabecera((string t, float w)[] cols)
    {
        GameObject fila = FilaBase(UiResponsive.AltoToque(34, 48));
        fila.GetComponent<Image>().color = FilaCab;
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i].w <= 0.01f) CeldaFlex(fila.transform, cols[i].t, Color.white);
            else Celda(fila.transform, cols[i].t, cols[i].w, Color.white);
        }
    }

    /// <summary>
    /// Hint rows are added directly to the list, without a FilaBase background, and they wrap.
    /// </summary>
    private void FilaHint(string texto)
    {
        TextMeshProUGUI t = CrearTmp(_lista, "H", texto, 15, HintOro, TextAlignmentOptions.Midline);
        t.fontStyle = FontStyles.Italic;
        t.gameObject.AddComponent<LayoutElement>().preferredHeight = UiResponsive.AltoToque(40, 52);
        t.textWrappingMode = TextWrappingModes.Normal;
    }

    /// <summary>
    /// Fixed-width cell that can shrink to 70% of its width. For example, 120 becomes a minimum of
    /// 84.
    /// </summary>
    private static void Celda(Transform padre, string texto, float ancho, Color col)
    {
        TextMeshProUGUI t = CrearTmp(padre, "C", texto, 15, col, TextAlignmentOptions.MidlineLeft);
        LayoutElement le = t.gameObject.AddComponent<LayoutElement>();
        le.preferredWidth = ancho;
        le.minWidth = ancho * 0.7f;
        le.flexibleWidth = 0f;
    }

    /// <summary>
    /// Takes whatever width is left in the row, with a minimum of 60.
    /// </summary>
    private static void CeldaFlex(Transform padre, string texto, Color col)
    {
        TextMeshProUGUI t = CrearTmp(padre, "C", texto, 15, col, TextAlignmentOptions.MidlineLeft);
        LayoutElement le = t.gameObject.AddComponent<LayoutElement>();
        le.flexibleWidth = 1f;
        le.minWidth = 60f;
    }

    /// <summary>
    /// A 90-wide slot that centres a square dot, green when online and red when offline.
    /// </summary>
    private static void PuntoOnline(Transform padre, bool online)
    {
        GameObject slot = new GameObject("On", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        slot.transform.SetParent(padre, false);
        LayoutElement le = slot.GetComponent<LayoutElement>();
        le.preferredWidth = 90;
        le.minWidth = 70;
        HorizontalLayoutGroup h = slot.GetComponent<HorizontalLayoutGroup>();
        h.childAlignment = TextAnchor.MiddleCenter;
        h.childForceExpandWidth = false;
        h.childForceExpandHeight = false;
        h.childControlWidth = true;
        h.childControlHeight = true;
        GameObject dot = new GameObject("Dot", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));
        dot.transform.SetParent(slot.transform, false);
        dot.GetComponent<Image>().color = online ? VerdeOnline : RojoOffline;
        LayoutElement dl = dot.GetComponent<LayoutElement>();
        float dotSize = UiResponsive.AltoToque(10f, 16f);
        dl.preferredWidth = dotSize; dl.preferredHeight = dotSize;
        dl.minWidth = dotSize; dl.minHeight = dotSize;
    }

    /// <summary>
    /// Titles never wrap. CrearTmp sets an ellipsis, so long titles are cut with "…".
    /// </summary>
    private void FilaTitulo(string texto)
    {
        TextMeshProUGUI t = CrearTmp(_lista, "T", texto, 16, BazarUI.Oro, TextAlignmentOptions.MidlineLeft);
        t.fontStyle = FontStyles.Bold;
        t.gameObject.AddComponent<LayoutElement>().preferredHeight = UiResponsive.AltoToque(26, 36);
        t.textWrappingMode = TextWrappingModes.NoWrap;
    }

    /// <summary>
    /// Plain text rows wrap, with their preferred height set from AltoToque(36, 48).
    /// </summary>
    private void FilaTexto(string texto, Color col)
    {
        TextMeshProUGUI t = CrearTmp(_lista, "P", texto, 15, col, TextAlignmentOptions.TopLeft);
        t.textWrappingMode = TextWrappingModes.Normal;
        LayoutElement le = t.gameObject.AddComponent<LayoutElement>();
        le.minHeight = UiResponsive.AltoToque(24f, 36f);
        le.preferredHeight = UiResponsive.AltoToque(36, 48);
    }

    /// <summary>
    /// Every input gets its own FilaBase row.
    /// </summary>
    private TMP_InputField FilaInput(string placeholder, int limit)
    {
        return CrearInput(FilaBase(UiResponsive.AltoToque(40, 56)).transform, placeholder, limit);
    }

    /// <summary>
    /// Danger buttons use the red background with white text. The others use the dark background
    /// with gold text. Width is fixed at 180, minimum 140.
    /// </summary>
    private void FilaBoton(string texto, UnityAction click, bool peligro = false)
    {
        GameObject fila = FilaBase(UiResponsive.AltoToque(40, 56));
        GameObject go = CrearBoton(fila.transform, "B", texto,
            peligro ? BazarUI.RojoTiempo : new Color(0.12f, 0.1f, 0.08f, 1f),
            peligro ? Color.white : BazarUI.Oro);
        LayoutElement le = go.GetComponent<LayoutElement>();
        le.preferredWidth = 180;
        le.minWidth = 140f;
        le.flexibleWidth = 0f;
        go.GetComponent<Button>().onClick.AddListener(click);
    }

    // ------------------------------------------------------------------
    // Helpers de UI
    // ------------------------------------------------------------------

    private static GameObject CrearBoton(Transform padre, string nombre, string texto, Color fondo, Color textoCol)
    {
        // Shared button factory: Image background, orange outline offset by 1, and a stretched
        // centred label.
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(LayoutElement), typeof(Outline));
        go.transform.SetParent(padre, false);
        Image img = go.GetComponent<Image>();
        img.color = fondo;
        Outline bd = go.GetComponent<Outline>();
        bd.effectColor = BordeNaranja;
        bd.effectDistance = new Vector2(1, -1);
        go.GetComponent<Button>().targetGraphic = img;
        TextMeshProUGUI t = CrearTmp(go.transform, "Txt", texto, 15, textoCol, TextAlignmentOptions.Center);
        Stretch(t.rectTransform);
        // The label ignores raycasts so clicks reach the Image, which is the button's target
        // graphic.
        t.raycastTarget = false;
        return go;
    }

    // ------------------------------------------------------------------
    // Caja de texto que acepta pegar y teclas.
    // ------------------------------------------------------------------

    private static TMP_InputField CrearInput(Transform padre, string placeholder, int limit)
    {
        // Builds a TMP_InputField hierarchy by hand: a "Text Area" viewport inset 4 with
        // RectMask2D, holding an italic placeholder and the text component.
        GameObject go = new GameObject("Input", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(TMP_InputField), typeof(LayoutElement));
        go.transform.SetParent(padre, false);
        LayoutElement le = go.GetComponent<LayoutElement>();
        le.flexibleWidth = 1f;
        le.minHeight = UiResponsive.AltoToque(34, 52);
        le.preferredHeight = UiResponsive.AltoToque(34, 52);
        Image img = go.GetComponent<Image>();
        img.color = new Color(0.96f, 0.96f, 0.92f, 1f);

        TMP_InputField input = go.GetComponent<TMP_InputField>();

        GameObject viewport = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
        viewport.transform.SetParent(go.transform, false);
        Stretch(viewport.GetComponent<RectTransform>(), 4f);

        TextMeshProUGUI ph = CrearTmp(viewport.transform, "Placeholder", placeholder, 15, new Color(0.42f, 0.42f, 0.4f, 1f), TextAlignmentOptions.MidlineLeft);
        ph.fontStyle = FontStyles.Italic;
        Stretch(ph.rectTransform);

        TextMeshProUGUI txt = CrearTmp(viewport.transform, "Text", "", 16, new Color(0.08f, 0.08f, 0.1f, 1f), TextAlignmentOptions.MidlineLeft);
        Stretch(txt.rectTransform);
        txt.raycastTarget = true;

        input.textViewport = viewport.GetComponent<RectTransform>();
        input.textComponent = txt;
        input.placeholder = ph;
        input.targetGraphic = img;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.contentType = TMP_InputField.ContentType.Standard;
        input.inputType = TMP_InputField.InputType.Standard;
        // characterLimit enforces the limit passed by each caller, such as 3 for tags or 140 for
        // announcements.
        input.characterLimit = limit;
        input.caretColor = Color.black;
        input.customCaretColor = true;
        // pointSize sets the font size of the field's text components to
        // UiResponsive.FuenteMenu(16).
        input.pointSize = UiResponsive.FuenteMenu(16);

        return input;
    }

    /// <summary>
    /// Fills the parent completely, or leaves an equal margin on all four sides when inset is
    /// given.
    /// </summary>
    private static void Stretch(RectTransform rt, float inset = 0)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(inset, inset); rt.offsetMax = new Vector2(-inset, -inset);
    }

    private static TextMeshProUGUI CrearTmp(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions align)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
        // Every text passes through NotificationManager.TextoSeguroParaTmp, and null becomes an
        // empty string first. Defaults: fixed size from FuenteMenu, no wrapping, ellipsis, no
        // raycast.
        tmp.text = NotificationManager.TextoSeguroParaTmp(text ?? "");
        tmp.enableAutoSizing = false;
        tmp.fontSize = UiResponsive.FuenteMenu(size);
        tmp.alignment = align;
        tmp.color = color;
        tmp.raycastTarget = false;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        return tmp;
    }
}
