/*
 * Builds and runs a settings overlay entirely from code at runtime. It covers key rebinding,
 * graphics level, fullscreen or window mode, HUD lock and reset, and the fog and rain toggles.
 * Bootstrap creates one persistent instance before the first scene loads. Each scene load drops
 * every cached widget reference, so the next Alternar or Abrir rebuilds the tree through
 * AsegurarUI under the "Panel" canvas or the first canvas found. Clicking a key cell stores its
 * action id in _esperandoId, and the next Update key press is saved through KeybindPrefs. After
 * each change, the Refrescar methods repaint buttons from the stored preferences.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ConfiguracionUI : MonoBehaviour
{
    /// <summary>
    /// Palette shared by every built widget. CajaActiva marks a selected, ON or awaiting-key button
    /// and CajaVerde the idle state. CajaBorde is used both for button outlines and for the notice
    /// text.
    /// </summary>
    static readonly Color Fondo = new Color(0.11f, 0.11f, 0.11f, 0.98f);
    static readonly Color CajaVerde = new Color(0.07f, 0.22f, 0.16f, 1f);
    static readonly Color CajaBorde = new Color(0.95f, 0.55f, 0.12f, 1f);
    static readonly Color CajaActiva = new Color(0.10f, 0.32f, 0.22f, 1f);
    /// <summary>
    /// Semi-transparent backdrop that covers the whole canvas behind the panel.
    /// </summary>
    static readonly Color DimColor = new Color(0f, 0f, 0f, 0.55f);
    static readonly Color TextoBlanco = new Color(0.96f, 0.96f, 0.96f, 1f);

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only when it still points at this instance.
    /// </summary>
    public static ConfiguracionUI Instance { get; private set; }

    /// <summary>
    /// _root holds both the dim backdrop and the panel, and _panel is the visible box inside it. A
    /// null _panel tells AsegurarUI the tree must be built.
    /// </summary>
    GameObject _root;
    GameObject _panel;
    /// <summary>
    /// Action id to key-button label and image, filled by CrearCeldaTecla and read by
    /// RefrescarTeclas and the cell click handlers. Both maps are cleared on every scene load.
    /// </summary>
    readonly Dictionary<string, TextMeshProUGUI> _lblTecla = new Dictionary<string, TextMeshProUGUI>();
    readonly Dictionary<string, Image> _imgTecla = new Dictionary<string, Image>();
    /// <summary>
    /// Action id waiting for a new key, or null when not rebinding. While it is set, Update spends
    /// each frame only on key capture.
    /// </summary>
    string _esperandoId;
    /// <summary>
    /// Status line used for the rebind prompt and the reset confirmation.
    /// </summary>
    TextMeshProUGUI _aviso;
    /// <summary>
    /// Toggle widgets stay null until AsegurarUI runs. PintarToggleValor skips nulls, so a refresh
    /// before the build does nothing.
    /// </summary>
    Image _btnFsImg;
    Image _btnWinImg;
    Image _btnLockImg;
    Image _btnNieblaImg;
    Image _btnLluviaImg;
    TextMeshProUGUI _btnFsTxt;
    TextMeshProUGUI _btnWinTxt;
    TextMeshProUGUI _btnLockTxt;
    TextMeshProUGUI _btnNieblaTxt;
    TextMeshProUGUI _btnLluviaTxt;
    /// <summary>
    /// One button per graphics level 0 to 3, matched by index in RefrescarGrafica.
    /// </summary>
    Image _btnGfxBajoImg;
    Image _btnGfxMedioImg;
    Image _btnGfxAltoImg;
    Image _btnGfxUltraImg;
    TextMeshProUGUI _btnGfxBajoTxt;
    TextMeshProUGUI _btnGfxMedioTxt;
    TextMeshProUGUI _btnGfxAltoTxt;
    TextMeshProUGUI _btnGfxUltraTxt;

    /// <summary>
    /// Evaluated on every access, and picks the larger mobile sizes throughout the build.
    /// </summary>
    static bool Movil => OrientacionMovil.EsDispositivoMovil();

    /// <summary>
    /// Runs before the first scene loads and creates the manager only if none exists yet.
    /// DontDestroyOnLoad keeps it alive across scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        if (FindFirstObjectByType<ConfiguracionUI>() != null)
        {
            return;
        }

        GameObject go = new GameObject("ConfiguracionUIManager");
        DontDestroyOnLoad(go);
        go.AddComponent<ConfiguracionUI>();
    }

    /// <summary>
    /// Keeps a single instance: any later copy destroys its whole GameObject before subscribing to
    /// scene loads.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    /// <summary>
    /// Unsubscribes so a destroyed instance no longer receives sceneLoaded callbacks.
    /// </summary>
    void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Widgets from the previous scene lived under that scene's canvas. Dropping every reference
    /// makes AsegurarUI rebuild on the next open, and any pending rebind is cancelled.
    /// </summary>
    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        _panel = null;
        _root = null;
        _lblTecla.Clear();
        _imgTecla.Clear();
        _aviso = null;
        _btnFsImg = _btnWinImg = _btnLockImg = _btnNieblaImg = _btnLluviaImg = null;
        _btnFsTxt = _btnWinTxt = _btnLockTxt = _btnNieblaTxt = _btnLluviaTxt = null;
        _btnGfxBajoImg = _btnGfxMedioImg = _btnGfxAltoImg = _btnGfxUltraImg = null;
        _btnGfxBajoTxt = _btnGfxMedioTxt = _btnGfxAltoTxt = _btnGfxUltraTxt = null;
        _esperandoId = null;
    }

    void Update()
    {
        // Rebind capture takes priority: while an id is pending, the config and profile hotkeys
        // are not checked.
        if (_esperandoId != null)
        {
            // Escape cancels the capture instead of binding, so Escape cannot be assigned through
            // this panel.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _esperandoId = null;
                if (_aviso != null)
                {
                    _aviso.text = "";
                }

                RefrescarTeclas();
                return;
            }

            // Scans every KeyCode each frame, and the first one pressed in enum order wins. Left
            // and right mouse buttons are skipped, so clicking the UI never becomes a binding.
            // Other mouse buttons and joystick codes can still be bound.
            foreach (KeyCode kc in Enum.GetValues(typeof(KeyCode)))
            {
                if (kc == KeyCode.None || kc == KeyCode.Mouse0 || kc == KeyCode.Mouse1)
                {
                    continue;
                }

                if (Input.GetKeyDown(kc))
                {
                    // The id is cleared before RefrescarTeclas runs, so the captured cell repaints
                    // as CajaVerde instead of staying active.
                    KeybindPrefs.Set(_esperandoId, kc);
                    _esperandoId = null;
                    if (_aviso != null)
                    {
                        _aviso.text = "";
                    }

                    RefrescarTeclas();
                    return;
                }
            }

            // Ends the frame even when no key was pressed, so capture keeps waiting on later
            // frames.
            return;
        }

        // The config and profile hotkeys only work in scenes whose name passes EscenaMapa.
        if (!EscenaMapa())
        {
            return;
        }

        if (KeybindPrefs.Down("config"))
        {
            Alternar();
        }

        // The profile key forwards to the first PerfilPanelUI in the scene and does nothing if
        // none exists.
        if (KeybindPrefs.Down("profile"))
        {
            PerfilPanelUI perfil = FindFirstObjectByType<PerfilPanelUI>();
            if (perfil == null)
            {
                return;
            }

            perfil.EnviarClickPerfilPublico();
        }
    }

    /// <summary>
    /// Case-insensitive substring test, so names like "MapaMundo" or "Nivel_MAPA2" both match.
    /// </summary>
    static bool EscenaMapa()
    {
        string n = SceneManager.GetActiveScene().name;
        return n != null && n.IndexOf("mapa", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Builds the UI if needed and does nothing when no canvas exists. The new state is the
    /// opposite of _root.activeSelf. Opening moves the root to last sibling so it draws over its
    /// siblings, reapplies ElevarMenu and repaints every value. Closing cancels any pending rebind.
    /// </summary>
    public void Alternar()
    {
        AsegurarUI();
        if (_root == null)
        {
            return;
        }

        bool abrir = !_root.activeSelf;
        _root.SetActive(abrir);
        if (_panel != null)
        {
            _panel.SetActive(abrir);
        }

        if (abrir)
        {
            _root.transform.SetAsLastSibling();
            UiResponsive.ElevarMenu(_root, 440);
            RefrescarTodo();
        }
        else
        {
            _esperandoId = null;
        }
    }

    /// <summary>
    /// Always shows the menu and repaints it. Unlike Alternar, it neither reorders siblings nor
    /// calls ElevarMenu.
    /// </summary>
    public void Abrir()
    {
        AsegurarUI();
        if (_root == null)
        {
            return;
        }

        _root.SetActive(true);
        if (_panel != null)
        {
            _panel.SetActive(true);
        }

        RefrescarTodo();
    }

    /// <summary>
    /// Safe to call before the UI exists. The dim backdrop and the X button both route here.
    /// </summary>
    public void Cerrar()
    {
        if (_root != null)
        {
            _root.SetActive(false);
        }

        if (_panel != null)
        {
            _panel.SetActive(false);
        }

        _esperandoId = null;
    }

    /// <summary>
    /// Chooses a parent canvas in order: the Canvas on the object named "Panel", then the first
    /// active canvas that is not WorldSpace, then any canvas. If a MapaMundoUI with a panel exists,
    /// it is reused and reparented when needed. Otherwise MapaMundoUI.Asegurar creates one. The map
    /// is then opened and raised above its siblings.
    /// </summary>
    public static void AbrirMapaMundo()
    {
        // Buscar canvas principal (priorizar el "Panel", que es el del juego)
        GameObject panelGo = GameObject.Find("Panel");
        Canvas canvas = panelGo != null ? panelGo.GetComponent<Canvas>() : null;
        if (canvas == null)
        {
            foreach (Canvas c in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (c != null && c.renderMode != UnityEngine.RenderMode.WorldSpace)
                {
                    canvas = c;
                    break;
                }
            }
        }

        if (canvas == null)
        {
            canvas = FindFirstObjectByType<Canvas>();
        }

        Transform parent = canvas != null ? canvas.transform : null;
        // Includes inactive objects so a hidden map from an earlier open is reused rather than
        // created again.
        MapaMundoUI mapa = FindFirstObjectByType<MapaMundoUI>(FindObjectsInactive.Include);
        if (mapa == null || mapa.Panel == null)
        {
            mapa = MapaMundoUI.Asegurar(parent);
        }
        else if (parent != null && mapa.Panel.transform.parent != parent)
        {
            // Passing false keeps the panel's local layout values when it moves to the new canvas.
            mapa.Panel.transform.SetParent(parent, false);
        }

        if (mapa == null)
        {
            return;
        }

        mapa.Abrir();
        if (mapa.Panel != null)
        {
            mapa.Panel.transform.SetAsLastSibling();
            Canvas mapaCanvas = mapa.Panel.GetComponentInParent<Canvas>();
            if (mapaCanvas != null)
            {
                // Only ever raises the order, never lowers it: an order of 10 becomes 40, while 60
                // stays 60.
                mapaCanvas.sortingOrder = Mathf.Max(mapaCanvas.sortingOrder, 40);
            }
        }
    }

    /// <summary>
    /// Each refresh reads the current preferences, so this repaints every button in one pass.
    /// </summary>
    void RefrescarTodo()
    {
        RefrescarTeclas();
        RefrescarUiMode();
        RefrescarCandado();
        RefrescarGrafica();
        RefrescarNiebla();
        RefrescarLluvia();
    }

    /// <summary>
    /// Builds the whole tree at most once per scene and returns early while _panel exists. The
    /// first check finds a panel that lacks the empty "ConfigPanelV8" marker child created below,
    /// and destroys it so a full rebuild follows.
    /// </summary>
    void AsegurarUI()
    {
        if (_panel != null && _panel.transform.Find("ConfigPanelV8") == null)
        {
            if (_root != null)
            {
                Destroy(_root);
            }

            _panel = null;
            _root = null;
        }

        if (_panel != null)
        {
            return;
        }

        // Prefers the Canvas on the object named "Panel" and falls back to the first canvas found.
        // With no canvas at all, nothing is built and _root stays null.
        Canvas canvas = null;
        GameObject panelGo = GameObject.Find("Panel");
        if (panelGo != null)
        {
            canvas = panelGo.GetComponent<Canvas>();
        }

        canvas = canvas ?? FindFirstObjectByType<Canvas>();
        if (canvas == null)
        {
            return;
        }

        // Removes a leftover ConfiguracionRoot under this canvas so two overlays never stack.
        // Destroy is deferred until the end of the frame.
        Transform old = canvas.transform.Find("ConfiguracionRoot");
        if (old != null)
        {
            Destroy(old.gameObject);
        }

        _root = new GameObject("ConfiguracionRoot", typeof(RectTransform));
        _root.transform.SetParent(canvas.transform, false);
        StretchFull(_root.GetComponent<RectTransform>(), 0f);
        UiResponsive.ElevarMenu(_root, 440);

        // Full-canvas backdrop whose Button closes the menu when clicked outside the panel. The
        // panel sits above it and takes the clicks inside its own area.
        GameObject dim = new GameObject("Dim", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        dim.transform.SetParent(_root.transform, false);
        StretchFull(dim.GetComponent<RectTransform>(), 0f);
        dim.GetComponent<Image>().color = DimColor;
        dim.GetComponent<Button>().onClick.AddListener(Cerrar);

        _panel = new GameObject("ConfigPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        _panel.transform.SetParent(_root.transform, false);
        UiResponsive.AnclarPanelMovil(_panel.GetComponent<RectTransform>(), 0.08f, 0.06f, 0.92f, 0.94f);
        _panel.GetComponent<Image>().color = Fondo;

        // Empty marker child whose presence AsegurarUI checks to decide whether an existing panel
        // can be kept.
        GameObject v8 = new GameObject("ConfigPanelV8", typeof(RectTransform));
        v8.transform.SetParent(_panel.transform, false);

        GameObject header = new GameObject("Header", typeof(RectTransform));
        header.transform.SetParent(_panel.transform, false);
        RectTransform hdrRt = header.GetComponent<RectTransform>();
        hdrRt.anchorMin = new Vector2(0f, 1f);
        hdrRt.anchorMax = new Vector2(1f, 1f);
        hdrRt.pivot = new Vector2(0.5f, 1f);
        // Header is anchored to the top edge and spans the full width, with a taller row on
        // mobile.
        hdrRt.sizeDelta = new Vector2(0f, Movil ? 56f : 48f);
        hdrRt.anchoredPosition = Vector2.zero;

        TextMeshProUGUI title = CrearTexto(header.transform, "Titulo", Loc.T("cfg.title"), 24, TextAlignmentOptions.Left);
        title.color = TextoBlanco;
        title.fontStyle = FontStyles.Bold;
        RectTransform tr1 = title.rectTransform;
        tr1.anchorMin = new Vector2(0f, 0f);
        tr1.anchorMax = new Vector2(1f, 1f);
        tr1.offsetMin = new Vector2(28f, 0f);
        // Insets leave 28 units on the left and 56 on the right, where the X button sits.
        tr1.offsetMax = new Vector2(-56f, 0f);

        GameObject xBtn = CrearCajaBoton(header.transform, "X", Cerrar, Movil ? 52f : 40f, Movil ? 44f : 34f);
        RectTransform xbRt = xBtn.GetComponent<RectTransform>();
        xbRt.anchorMin = new Vector2(1f, 0.5f);
        xbRt.anchorMax = new Vector2(1f, 0.5f);
        xbRt.pivot = new Vector2(1f, 0.5f);
        xbRt.anchoredPosition = new Vector2(-16f, 0f);
        xBtn.GetComponent<Image>().color = new Color(0.55f, 0.12f, 0.10f, 1f);

        GameObject scrollGo = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
        scrollGo.transform.SetParent(_panel.transform, false);
        RectTransform scrRt = scrollGo.GetComponent<RectTransform>();
        scrRt.anchorMin = Vector2.zero;
        scrRt.anchorMax = Vector2.one;
        // Leaves 20 units on each side, 36 at the bottom and 52 at the top, so the list starts
        // below the header.
        scrRt.offsetMin = new Vector2(20f, 36f);
        scrRt.offsetMax = new Vector2(-20f, -52f);
        // A nearly transparent image gives the scroll area a raycast target for drag and wheel
        // input.
        scrollGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);

        ScrollRect scroll = scrollGo.GetComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 32f;

        GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
        viewport.transform.SetParent(scrollGo.transform, false);
        StretchFull(viewport.GetComponent<RectTransform>(), 0f);
        viewport.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);
        viewport.GetComponent<Image>().raycastTarget = true;

        // Content is anchored to the top and grows downward. Its ContentSizeFitter sets the height
        // to the preferred height, which gives the ScrollRect its scroll range.
        GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        content.transform.SetParent(viewport.transform, false);
        RectTransform contentRt = content.GetComponent<RectTransform>();
        contentRt.anchorMin = new Vector2(0f, 1f);
        contentRt.anchorMax = new Vector2(1f, 1f);
        contentRt.pivot = new Vector2(0.5f, 1f);
        contentRt.anchoredPosition = Vector2.zero;
        contentRt.sizeDelta = Vector2.zero;

        VerticalLayoutGroup vlg = content.GetComponent<VerticalLayoutGroup>();
        vlg.padding = new RectOffset(12, 12, 8, 20);
        vlg.spacing = 22f;
        vlg.childForceExpandHeight = false;
        vlg.childForceExpandWidth = true;
        vlg.childControlHeight = true;
        vlg.childControlWidth = true;
        vlg.childAlignment = global::UnityEngine.TextAnchor.UpperLeft;

        ContentSizeFitter fit = content.GetComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.content = contentRt;
        scroll.viewport = viewport.GetComponent<RectTransform>();

        // SECCIÓN CÁMARA
        CrearSeccionTeclas(content.transform, Loc.T("cfg.cam_section"), Movil ? 2 : 4, new[]
        {
            ("cam_up", Loc.T("cfg.up")),
            ("cam_down", Loc.T("cfg.down")),
            ("cam_right", Loc.T("cfg.right")),
            ("cam_left", Loc.T("cfg.left")),
            ("cam_center", Loc.T("cfg.center"))
        });

        // SECCIÓN ATAQUE
        CrearSeccionTeclas(content.transform, Loc.T("cfg.atk_section"), Movil ? 2 : 3, new[]
        {
            ("attack", Loc.T("cfg.attack")),
            ("cancel", Loc.T("ui.cancel")),
            ("repair", Loc.T("cfg.repair"))
        });

        // SECCIÓN HABILIDADES
        CrearSeccionTeclas(content.transform, Loc.T("cfg.skill_section"), 2, new[]
        {
            ("rocket", Loc.T("cfg.rocket")),
            ("speed", Loc.T("cfg.speed"))
        });

        // SECCIÓN OTROS
        CrearSeccionTeclas(content.transform, Loc.T("cfg.other_section"), Movil ? 2 : 3, new[]
        {
            ("map", Loc.T("cfg.change_map")),
            ("profile", Loc.T("cfg.profile")),
            ("config", Loc.T("cfg.settings"))
        });

        // Clicking one of the four cells passes its index 0 to 3 to ElegirGrafica, and
        // RefrescarGrafica lights the cell equal to GraficaCalidad.Nivel.
        CrearTituloSeccion(content.transform, Loc.T("cfg.gfx_section"));
        Transform gfxGrid = CrearGrid(content.transform, "GfxGrid", Movil ? 2 : 4, Movil ? 56f : 42f);
        _btnGfxBajoImg = CrearCeldaToggle(gfxGrid, Loc.T(""), () => ElegirGrafica(0), out _btnGfxBajoTxt);
        _btnGfxMedioImg = CrearCeldaToggle(gfxGrid, Loc.T(""), () => ElegirGrafica(1), out _btnGfxMedioTxt);
        _btnGfxAltoImg = CrearCeldaToggle(gfxGrid, Loc.T(""), () => ElegirGrafica(2), out _btnGfxAltoTxt);
        _btnGfxUltraImg = CrearCeldaToggle(gfxGrid, Loc.T(""), () => ElegirGrafica(3), out _btnGfxUltraTxt);
        // The hint wraps and gets a fixed preferred height, because the vertical layout controls
        // child heights.
        TextMeshProUGUI gfxHint = CrearTexto(content.transform, "HintGfx", Loc.T(""), 13, TextAlignmentOptions.Left);
        gfxHint.color = new Color(0.78f, 0.78f, 0.78f, 1f);
        gfxHint.textWrappingMode = TextWrappingModes.Normal;
        gfxHint.gameObject.AddComponent<LayoutElement>().preferredHeight = Movil ? 52f : 36f;

        CrearTituloSeccion(content.transform, Loc.T("cfg.ui_section"));
        // Holds the fullscreen, window, reset and lock cells.
        Transform uiGrid = CrearGrid(content.transform, "UiGrid", Movil ? 2 : 4, Movil ? 56 : 42);
        // Sets the fullscreen mode and flag, stores the choice in HudPrefs and repaints the
        // fullscreen and window pair.
        _btnFsImg = CrearCeldaToggle(uiGrid, Loc.T(""), delegate
        {
            Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
            Screen.fullScreen = true;
            HudPrefs.UiFullscreen = true;
            RefrescarUiMode();
        }, out _btnFsTxt);
        _btnWinImg = CrearCeldaToggle(uiGrid, Loc.T("cfg.window"), delegate
        {
            Screen.fullScreen = false;
            HudPrefs.UiFullscreen = false;
            RefrescarUiMode();
        }, out _btnWinTxt);
        // Resets both the HUD layout and every keybind, rebuilds the HUD and the camera joystick
        // and reapplies the mobile zoom. It then repaints all values and shows the confirmation in
        // _aviso.
        CrearCeldaAccion(uiGrid, Loc.T("cfg.reset_ui"), "OK", delegate
        {
            HudPrefs.ResetUiLayout();
            KeybindPrefs.ResetAll();
            LocalBattleOverlayUI.ForzarRebuildHud();
            LocalBattleOverlayUI.AplicarOffsetHotbarEstatico();
            CameraJoystickUI.Asegurar();
            // Skipped when Camera.main returns null or the camera has no CameraController.
            Camera.main?.GetComponent<CameraController>()?.ReaplicarZoomMovil();
            RefrescarTodo();
            if (_aviso != null)
            {
                _aviso.text = Loc.T("cfg.reset_ok");
            }
        });

        // Flips the HUD lock, repaints it and updates the HUD overlay. The message depends on the
        // new state and, when unlocking, on the platform.
        _btnLockImg = CrearCeldaToggle(uiGrid, Loc.T("cfg.hud_lock"), delegate
        {
            HudPrefs.UiBloqueado = !HudPrefs.UiBloqueado;
            RefrescarCandado();
            LocalBattleOverlayUI.NotificarMunicionCambiada();
            LocalBattleOverlayUI.AplicarOffsetHotbarEstatico();
            if (NotificationManager.instance != null)
            {
                NotificationManager.instance.ShowMessage(HudPrefs.UiBloqueado
                    ? Loc.T("cfg.hud_locked")
                    : (Movil ? Loc.T("cfg.hud_edit_mobile") : Loc.T("cfg.hud_edit_pc")));
            }
        }, out _btnLockTxt);

        // Mobile-only hint, built only when Movil is true at build time.
        if (Movil)
        {
            TextMeshProUGUI hintMovil = CrearTexto(content.transform, "HintHudMovil", Loc.T("cfg.hud_hint_mobile"), 16, TextAlignmentOptions.Left);
            hintMovil.color = new Color(0.85f, 0.78f, 0.55f, 1f);
            hintMovil.textWrappingMode = TextWrappingModes.Normal;
            hintMovil.gameObject.AddComponent<LayoutElement>().preferredHeight = 64f;
        }

        // One column on mobile puts the hint below the toggle, while two columns on desktop put
        // them side by side. The hint is a grid child, so it gets the same cell size.
        Transform nieblaRow = CrearGrid(content.transform, "NieblaRow", Movil ? 1 : 2, Movil ? 56f : 42f);
        _btnNieblaImg = CrearCeldaToggle(nieblaRow, Loc.T("cfg.fog"), delegate
        {
            HudPrefs.EfectoNiebla = !HudPrefs.EfectoNiebla;
            RefrescarNiebla();
            if (NotificationManager.instance != null)
            {
                NotificationManager.instance.ShowMessage(HudPrefs.EfectoNiebla
                    ? Loc.T("cfg.fog_on")
                    : Loc.T("cfg.fog_off"));
            }
        }, out _btnNieblaTxt);
        TextMeshProUGUI nieblaHint = CrearTexto(nieblaRow, "Hint", Loc.T("cfg.fog_hint"), 13, TextAlignmentOptions.Left);
        nieblaHint.color = new Color(0.78f, 0.78f, 0.78f, 1f);
        nieblaHint.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        nieblaHint.textWrappingMode = TextWrappingModes.Normal;

        // Besides flipping the preference, calls LluviaMapaBonoFX.RefrescarAhora so the rain
        // effect changes at once.
        Transform lluviaRow = CrearGrid(content.transform, "LluviaRow", Movil ? 1 : 2, Movil ? 56f : 42f);
        _btnLluviaImg = CrearCeldaToggle(lluviaRow, Loc.T("cfg.rain"), delegate
        {
            HudPrefs.EfectoLluviaBono = !HudPrefs.EfectoLluviaBono;
            RefrescarLluvia();
            LluviaMapaBonoFX.RefrescarAhora();
            if (NotificationManager.instance != null)
            {
                NotificationManager.instance.ShowMessage(HudPrefs.EfectoLluviaBono
                    ? Loc.T("cfg.rain_on")
                    : Loc.T("cfg.rain_off"));
            }
        }, out _btnLluviaTxt);
        TextMeshProUGUI lluviaHint = CrearTexto(lluviaRow, "HintLluvia", Loc.T("cfg.rain_hint"), 13, TextAlignmentOptions.Left);
        lluviaHint.color = new Color(0.78f, 0.78f, 0.78f, 1f);
        lluviaHint.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        lluviaHint.textWrappingMode = TextWrappingModes.Normal;

        // Status line that starts empty. Update clears it when a capture ends or is cancelled.
        _aviso = CrearTexto(content.transform, "Aviso", "", 14, TextAlignmentOptions.Center);
        _aviso.color = CajaBorde;
        _aviso.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;

        // The panel is active while AgrandarTextosEn runs. The root is then hidden so the menu
        // starts closed until Alternar or Abrir shows it.
        _panel.SetActive(true);
        UiResponsive.AgrandarTextosEn(_panel);
        _root.SetActive(false);
        RefrescarTodo();
    }

    /// <summary>
    /// Adds a bold title and then a grid with one key cell per tuple, where each id is the
    /// KeybindPrefs key for that action. The grid name includes the title, so each section gets a
    /// distinct object name.
    /// </summary>
    void CrearSeccionTeclas(Transform parent, string titulo, int columnas, (string id, string label)[] items)
    {
        CrearTituloSeccion(parent, titulo);
        Transform grid = CrearGrid(parent, "Grid_" + titulo, columnas, Movil ? 56f : 40f);
        for (int i = 0; i < items.Length; i++)
        {
            string id = items[i].id;
            string label = items[i].label;
            CrearCeldaTecla(grid, id, label);
        }
    }

    /// <summary>
    /// The fixed 28-unit preferred height keeps titles the same height in the vertical layout.
    /// </summary>
    void CrearTituloSeccion(Transform parent, string titulo)
    {
        TextMeshProUGUI lbl = CrearTexto(parent, "Sec_" + titulo, titulo, 18, TextAlignmentOptions.Left);
        lbl.color = TextoBlanco;
        lbl.fontStyle = FontStyles.Bold;

        LayoutElement le = lbl.gameObject.AddComponent<LayoutElement>();
        le.preferredHeight = 28f;
    }

    /// <summary>
    /// Fixed-column grid, clamped to at least one column, that fills row by row with cells 280 wide
    /// on mobile or 210 on desktop. The fitter sizes its height from the rows. For example, five
    /// keys in four columns with 40-high rows make 2 rows, so 2×40 + 10 spacing = 90. On mobile,
    /// two columns and 56-high rows make 3 rows, so 3×56 + 2×14 = 196.
    /// </summary>
    Transform CrearGrid(Transform parent, string name, int columnas, float altoFila)
    {
        GameObject grid = new GameObject(name, typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter), typeof(LayoutElement));
        grid.transform.SetParent(parent, false);
        GridLayoutGroup glg = grid.GetComponent<GridLayoutGroup>();
        glg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        glg.constraintCount = Mathf.Max(1, columnas);
        glg.cellSize = new Vector2(Movil ? 280 : 210, altoFila);
        glg.spacing = new Vector2(Movil ? 14f : 18f, Movil ? 14f : 10f);
        glg.startCorner = GridLayoutGroup.Corner.UpperLeft;
        glg.startAxis = GridLayoutGroup.Axis.Horizontal;
        glg.childAlignment = global::UnityEngine.TextAnchor.UpperLeft;

        ContentSizeFitter fit = grid.GetComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        LayoutElement le = grid.GetComponent<LayoutElement>();
        le.flexibleWidth = 1f;

        return grid.transform;
    }

    /// <summary>
    /// Builds a label and a button for one action. Clicking the button stores this id as pending,
    /// writes the prompt, shows "..." and paints the button active. The closure captures its own id
    /// and label. A second cell with the same id would overwrite the dictionary entries.
    /// </summary>
    void CrearCeldaTecla(Transform grid, string id, string label)
    {
        GameObject cel = new GameObject("Cel_" + id, typeof(RectTransform), typeof(HorizontalLayoutGroup));
        cel.transform.SetParent(grid, false);
        HorizontalLayoutGroup hlg = cel.GetComponent<HorizontalLayoutGroup>();
        hlg.spacing = 6f;
        hlg.childAlignment = global::UnityEngine.TextAnchor.MiddleLeft;
        hlg.childControlWidth = true;
        hlg.childControlHeight = true;
        hlg.childForceExpandWidth = false;
        hlg.childForceExpandHeight = true;
        hlg.padding = new RectOffset(0, 0, 0, 0);

        TextMeshProUGUI lbl = CrearTexto(cel.transform, "L", label + ":", 15, TextAlignmentOptions.Left);
        lbl.color = TextoBlanco;
        LayoutElement lblLe = lbl.gameObject.AddComponent<LayoutElement>();
        // The label stays fixed at 88 wide and does not grow, so the key button takes the rest of
        // the row.
        lblLe.preferredWidth = 88;
        lblLe.flexibleWidth = 0f;

        // The starting text is replaced by RefrescarTeclas when AsegurarUI finishes.
        GameObject btn = CrearCajaBoton(cel.transform, KeybindPrefs.NombreBonito(KeybindPrefs.Get(id)), delegate
        {
            _esperandoId = id;
            if (_aviso != null)
            {
                _aviso.text = Loc.Tf("cfg.press_key", label);
            }

            if (_lblTecla.TryGetValue(id, out TextMeshProUGUI t))
            {
                t.text = "...";
            }

            if (_imgTecla.TryGetValue(id, out Image im) && im != null)
            {
                im.color = CajaActiva;
            }
        }, Movil ? 120 : 100, Movil ? 48 : 32);
        btn.GetComponent<LayoutElement>().flexibleWidth = 1f;
        btn.GetComponent<LayoutElement>().preferredWidth = Movil ? 120 : 100;
        // Finds the "Label" child that CrearCajaBoton creates, so RefrescarTeclas and the click
        // handler can rewrite it.
        TextMeshProUGUI tlk = btn.transform.Find("Label")?.GetComponent<TextMeshProUGUI>();
        if (tlk != null)
        {
            _lblTecla[id] = tlk;
        }

        _imgTecla[id] = btn.GetComponent<Image>();
    }

    /// <summary>
    /// Same row layout as a key cell, but with a 118-wide label. The button shows "-" until a
    /// Refrescar method writes ON or OFF. It returns the image and its text so the caller can keep
    /// them in fields for repainting.
    /// </summary>
    Image CrearCeldaToggle(Transform grid, string label, UnityAction onClick, out TextMeshProUGUI valueTxt)
    {
        GameObject cel = new GameObject("Cel_" + label, typeof(RectTransform), typeof(HorizontalLayoutGroup));
        cel.transform.SetParent(grid, false);
        HorizontalLayoutGroup hlg = cel.GetComponent<HorizontalLayoutGroup>();
        hlg.spacing = 6f;
        hlg.childAlignment = global::UnityEngine.TextAnchor.MiddleLeft;
        hlg.childControlWidth = true;
        hlg.childControlHeight = true;
        hlg.childForceExpandWidth = false;
        hlg.childForceExpandHeight = true;

        TextMeshProUGUI lbl = CrearTexto(cel.transform, "L", label + ":", 14, TextAlignmentOptions.Left);
        lbl.color = TextoBlanco;
        LayoutElement lblLe = lbl.gameObject.AddComponent<LayoutElement>();
        lblLe.preferredWidth = 118;

        GameObject btn = CrearCajaBoton(cel.transform, "-", onClick, Movil ? 110 : 90, Movil ? 48 : 32);
        btn.GetComponent<LayoutElement>().flexibleWidth = 1f;
        valueTxt = btn.transform.Find("Label")?.GetComponent<TextMeshProUGUI>();
        return btn.GetComponent<Image>();
    }

    /// <summary>
    /// Like CrearCeldaToggle, but keeps no references, so the button text is fixed and never
    /// repainted.
    /// </summary>
    void CrearCeldaAccion(Transform grid, string label, string valor, UnityAction onClick)
    {
        GameObject cel = new GameObject("Cel_" + label, typeof(RectTransform), typeof(HorizontalLayoutGroup));
        cel.transform.SetParent(grid, false);
        HorizontalLayoutGroup hlg = cel.GetComponent<HorizontalLayoutGroup>();
        hlg.spacing = 6f;
        hlg.childAlignment = global::UnityEngine.TextAnchor.MiddleLeft;
        hlg.childControlWidth = true;
        hlg.childControlHeight = true;
        hlg.childForceExpandWidth = false;
        hlg.childForceExpandHeight = true;

        TextMeshProUGUI lbl = CrearTexto(cel.transform, "L", label + ":", 14, TextAlignmentOptions.Left);
        lbl.color = TextoBlanco;
        LayoutElement lblLe = lbl.gameObject.AddComponent<LayoutElement>();
        lblLe.preferredWidth = 118;

        GameObject btn = CrearCajaBoton(cel.transform, valor, onClick, Movil ? 110 : 90, Movil ? 48 : 32);
        btn.GetComponent<LayoutElement>().flexibleWidth = 1f;
    }

    /// <summary>
    /// Builds a bordered box with a centred bold label stretched over it. The minimum height stops
    /// the layout from shrinking it below h.
    /// </summary>
    GameObject CrearCajaBoton(Transform parent, string texto, UnityAction onClick, float w, float h)
    {
        GameObject go = new GameObject("Caja", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Outline), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        LayoutElement le = go.GetComponent<LayoutElement>();
        le.preferredWidth = w;
        le.preferredHeight = h;
        le.minHeight = h;
        Image bg = go.GetComponent<Image>();
        bg.color = CajaVerde;
        bg.raycastTarget = true;
        Outline ot = go.GetComponent<Outline>();
        ot.effectColor = CajaBorde;
        // The offset draws the orange outline shifted right and down.
        ot.effectDistance = new Vector2(1.8f, -1.8f);
        TextMeshProUGUI lbl = CrearTexto(go.transform, "Label", texto, 14, TextAlignmentOptions.Center);
        StretchFull(lbl.rectTransform, 0f);
        lbl.color = TextoBlanco;
        lbl.fontStyle = FontStyles.Bold;
        Button btn = go.GetComponent<Button>();
        btn.targetGraphic = bg;
        btn.onClick.AddListener(onClick);
        // Button tinting multiplies the image colour, so white leaves CajaVerde or CajaActiva
        // unchanged. Highlight brightens it by 12 percent and press darkens it, for example the
        // green channel goes from 0.22 to about 0.18.
        ColorBlock cb = btn.colors;
        cb.normalColor = Color.white;
        cb.highlightedColor = new Color(1.12f, 1.12f, 1.12f, 1f);
        cb.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
        btn.colors = cb;
        return go;
    }

    /// <summary>
    /// Walks every binding that KeybindPrefs.Todas returns and paints only ids that have a built
    /// cell. The label shows the stored key or its default, and the pending id stays CajaActiva.
    /// </summary>
    void RefrescarTeclas()
    {
        foreach ((string id, string _label, KeyCode def) in KeybindPrefs.Todas())
        {
            if (_lblTecla.TryGetValue(id, out TextMeshProUGUI t) && t != null)
            {
                t.text = KeybindPrefs.NombreBonito(KeybindPrefs.Get(id, def));
            }

            if (_imgTecla.TryGetValue(id, out Image im) && im != null)
            {
                im.color = (_esperandoId == id) ? CajaActiva : CajaVerde;
            }
        }
    }

    /// <summary>
    /// Both buttons come from Screen.fullScreen, so exactly one of the pair shows ON.
    /// </summary>
    void RefrescarUiMode()
    {
        bool fs = Screen.fullScreen;
        PintarToggleValor(_btnFsImg, _btnFsTxt, fs, fs ? "ON" : "OFF");
        PintarToggleValor(_btnWinImg, _btnWinTxt, !fs, !fs ? "ON" : "OFF");
    }

    void RefrescarCandado()
    {
        bool bloqueado = HudPrefs.UiBloqueado;
        PintarToggleValor(_btnLockImg, _btnLockTxt, bloqueado, bloqueado ? "ON" : "OFF");
    }

    void RefrescarNiebla()
    {
        bool activo = HudPrefs.EfectoNiebla;
        PintarToggleValor(_btnNieblaImg, _btnNieblaTxt, activo, activo ? "ON" : "OFF");
    }

    void RefrescarLluvia()
    {
        bool activo = HudPrefs.EfectoLluviaBono;
        PintarToggleValor(_btnLluviaImg, _btnLluviaTxt, activo, activo ? "ON" : "OFF");
    }

    /// <summary>
    /// Applies the level, repaints the four cells and announces the level name with
    /// GraficaCalidad.FpsObjetivo.
    /// </summary>
    void ElegirGrafica(int nivel)
    {
        GraficaCalidad.SetNivel(nivel);
        RefrescarGrafica();
        if (NotificationManager.instance != null)
        {
            NotificationManager.instance.ShowMessage(Loc.Tf("cfg.gfx_applied",
                GraficaCalidad.Nombre(nivel), GraficaCalidad.FpsObjetivo));
        }
    }

    /// <summary>
    /// Exactly one cell is ON when Nivel is 0 to 3, and all four are OFF for any other value.
    /// </summary>
    void RefrescarGrafica()
    {
        int n = GraficaCalidad.Nivel;
        PintarToggleValor(_btnGfxBajoImg, _btnGfxBajoTxt, n == 0, n == 0 ? "ON" : "OFF");
        PintarToggleValor(_btnGfxMedioImg, _btnGfxMedioTxt, n == 1, n == 1 ? "ON" : "OFF");
        PintarToggleValor(_btnGfxAltoImg, _btnGfxAltoTxt, n == 2, n == 2 ? "ON" : "OFF");
        PintarToggleValor(_btnGfxUltraImg, _btnGfxUltraTxt, n == 3, n == 3 ? "ON" : "OFF");
    }

    /// <summary>
    /// Works with null image or text, so refreshes before a build or after a scene-load reset do
    /// nothing.
    /// </summary>
    static void PintarToggleValor(Image img, TextMeshProUGUI txt, bool activo, string valor)
    {
        if (img != null)
        {
            img.color = activo ? CajaActiva : CajaVerde;
        }

        if (txt != null)
        {
            txt.text = valor;
            txt.color = TextoBlanco;
            txt.fontStyle = FontStyles.Bold;
        }
    }

    /// <summary>
    /// Anchors to all four parent edges with the same inset on every side. Every call in this class
    /// passes 0.
    /// </summary>
    static void StretchFull(RectTransform rt, float inset = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
    }

    /// <summary>
    /// Text does not block raycasts, so clicks reach the button behind it. It defaults to one
    /// truncated line, and hint callers switch on wrapping afterwards. The TMP default font is used
    /// when one is configured.
    /// </summary>
    static TextMeshProUGUI CrearTexto(Transform parent, string name, string text, float size, TextAlignmentOptions align)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
        tmp.text = text;
        tmp.fontSize = size;
        tmp.alignment = align;
        tmp.color = TextoBlanco;
        tmp.raycastTarget = false;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Truncate;
        if (TMP_Settings.defaultFontAsset != null)
        {
            tmp.font = TMP_Settings.defaultFontAsset;
        }

        return tmp;
    }
}
