using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Núcleo del HUD de batalla: campos, medidas, colores y ciclo de vida. Va en el canvas "Panel"
/// del mapa; construye la fila HP/EXP, la barra de acciones y el botón Salir, y los reconstruye
/// cuando ForzarRebuildHud borra el marcador de estilo.
/// </summary>
public partial class LocalBattleOverlayUI : MonoBehaviour
{
    /// <summary>Partes de una ranura (hotbar o fila de lista).</summary>
    class HudSlot
    {
        public Button btn;
        public Image fill;
        public Image icon;
        public TextMeshProUGUI label;
        public TextMeshProUGUI qty;
    }

    // ---- Medidas (escritorio: filas ancladas abajo al centro) ----
    const int HotbarSlots = 10;
    const float SlotTam = 52f;
    const float HotbarSlot = 52f;
    const float HotbarAncho = HotbarSlots * SlotTam + (HotbarSlots - 1) * 4f; // 556
    const float HotbarBottom = 28f;
    const float YFilaAbajo = HotbarBottom;
    const float YFilaArriba = YFilaAbajo + HotbarSlot + 4f;
    const float YFilaHp = YFilaArriba + HotbarSlot + 4f;
    const float ExpBarAltura = 16f;
    const float ListaAncho = 220f;
    const float ListaFilaH = 44f;
    // ---- Medidas móvil (esquina inferior derecha) ----
    const float MovilSlotChico = 50f;
    const float MovilSlot = 70f;
    const float MovilDisparoTam = 120f;
    const float MovilCancelarTam = 50f;
    const float MovilGap = 10f;
    const float MovilPadDer = 26f;
    const float MovilPadAbajo = 20f;
    // Huella del grupo de botones móvil (misma esquina que calcula PosicionarHotbarMovil).
    const float MovilGridW = 531f;
    const float MovilGridH = 278f;
    /// <summary>Marcador del estilo actual; si falta, el HUD se reconstruye.</summary>
    const string EstiloHudMarker = "BattleHudEstiloV15";

    public const float YFilaAbajoPublica = YFilaAbajo;
    public const float YFilaArribaPublica = YFilaArriba;
    public const float YFilaHpPublica = YFilaHp;

    static readonly Color BattleButtonFrame = new Color(0.78f, 0.6f, 0.26f, 1f);
    static readonly Color BattleButtonBg = new Color(0.07f, 0.06f, 0.05f, 0.95f);
    static readonly Color BattleButtonSelected = new Color(0.72f, 0.5f, 0.1f, 1f);
    static readonly Color BattleButtonAgotado = new Color(0.22f, 0.07f, 0.07f, 0.95f);
    static readonly Color BattleButtonEnRango = new Color(0.12f, 0.32f, 0.72f, 1f);
    static readonly Color ColorHpFill = new Color(0.2f, 0.75f, 0.28f, 1f);
    static readonly Color ColorExpFill = new Color(0.25f, 0.5f, 0.95f, 1f);

    /// <summary>Durante la cuenta atrás de salida el mapa no acepta clics ni teclas.</summary>
    public static bool BloqueandoInputMapa;
    static bool HudMovil;
    static Sprite _spriteBlanco, _spriteCirculo;

    Image hpFill, expFill;
    TextMeshProUGUI hpText, expText;
    Button centerButton, btnSalir;
    HudSlot[] slotsQuick;
    HudSlot slotDisparar, slotCancelar, slotReparar, slotVelocidad, slotCohete, slotPolvora, slotPlacas,
        slotBalas, slotArpones, slotItems, slotMunHueca, slotMunFuego, slotMunLum;
    HudSlot slotItemLlaves, slotItemLlavesEvento, slotItemMojos, slotItemVelocidad, slotItemReparar,
        slotArpBronce, slotArpPlata, slotArpOro;
    readonly List<HudSlot> slotsMunTipos = new List<HudSlot>();
    readonly List<int> idsMunTipos = new List<int>();
    Image slideBalasTrack, slideBalasKnob, slideCoheteTrack, slideCoheteKnob;
    bool municionDirty;
    JugadorCombate localCombate;
    JugadorVida localVida;
    ClickHandler localClick;
    bool _cargandoCatalogoBalas;
    int _iconoBalaPedido;
    Button btnDisparar, btnCancelar, btnReparar, btnTogglePolvora, btnTogglePlacas,
        munBtnCohete, munBtnHueca, munBtnFuego, munBtnLum;
    Image imgTogglePolvora, imgTogglePlacas, munImgCohete, munImgHueca, munImgFuego, munImgLum;
    TextMeshProUGUI labelTogglePolvora, labelTogglePlacas, munTxtCohete;
    GameObject panelBalasPopup, panelItemsPopup, panelArponesPopup;
    Transform listaBalas, listaItems;
    bool salidaEnCurso;
    int hpPrevioParaSalir;
    GameObject salidaBlocker;
    Coroutine coSalir;
    TextMeshProUGUI salidaTextoTmp;
    Button salidaCancelarBtn;
    GameObject _marcador;
    float _proximaBusqueda;
    bool? _bloqueoVisto;

    void Awake()
    {
        BloqueandoInputMapa = false;
        TiposBalaCatalogo.OnCatalogoListo += NotificarMunicionCambiada;
    }

    void OnDestroy()
    {
        // Al dejar el mapa (p. ej. tras salir) el bloqueo no debe quedar puesto.
        BloqueandoInputMapa = false;
        TiposBalaCatalogo.OnCatalogoListo -= NotificarMunicionCambiada;
    }

    void Start() => ConstruirHud();

    void Update()
    {
        if (_marcador == null) ConstruirHud();
        if ((localCombate == null || localVida == null) && Time.unscaledTime >= _proximaBusqueda)
        {
            _proximaBusqueda = Time.unscaledTime + 1f;
            FindLocalPlayerRefs();
            if (localCombate != null) municionDirty = true;
        }
        ActualizarBarrasHpExp();
        TickHotkeysRapidos();
        // Candado del HUD cambiado (botón LK/ED o Configuración): su rótulo y el arrastre de las barras le siguen.
        if (_bloqueoVisto != HudPrefs.UiBloqueado) { _bloqueoVisto = HudPrefs.UiBloqueado; ActualizarCandadoVisual(); AsegurarDragHudSiDesbloqueado(); }
        if (!municionDirty) return;
        municionDirty = false;
        // Filas de balas según el catálogo (llega tarde al entrar al mapa).
        var cat = TiposBalaCatalogo.Asegurar();
        if (cat.Tipos.Count > 0 && cat.Tipos.Count != slotsMunTipos.Count) ReconstruirSlotsBalasAdmin(false);
        RefreshMunicionVisual();
    }

    Canvas LienzoHud()
    {
        Canvas c = GetComponentInParent<Canvas>();
        if (c == null) c = GameObject.Find("Panel")?.GetComponent<Canvas>();
        return c;
    }

    /// <summary>Fila HP/EXP, botón Salir, barra de acciones y popups; deja el marcador de estilo.</summary>
    void ConstruirHud()
    {
        Canvas canvas = LienzoHud();
        if (canvas == null) return;
        HudMovil = OrientacionMovil.EsDispositivoMovil();

        GameObject fila = GameObject.Find("HudHpExpRow");
        if (fila != null) DestroyImmediate(fila);
        fila = NewUI("HudHpExpRow", canvas.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0.5f, 0f), new Vector2(0f, YFilaHp), new Vector2(720f, 34f));
        CrearBarraHpExp(fila);

        // Antes que la barra: HookActionButtons (dentro de EnsureHotbarUI) engancha btnSalir.
        EnsureBotonSalirSuperior(canvas);
        EnsureHotbarUI(canvas);
        if (HudMovil) PosicionarPopupsMovil();

        _marcador = NewUI(EstiloHudMarker, canvas.transform, Vector2.zero, Vector2.zero, Vector2.zero,
            Vector2.zero, Vector2.zero);
        municionDirty = true;
    }

    void ActualizarBarrasHpExp()
    {
        if (hpFill != null && localVida != null)
        {
            int max = localVida.HpMax, hp = Mathf.Clamp(localVida.hp, 0, max);
            hpFill.fillAmount = HealthBarVisual.PasoFillHaciaObjetivo(hpFill.fillAmount, hp / (float)max, Time.deltaTime);
            if (hpText != null) hpText.text = hp.ToString("N0") + " / " + max.ToString("N0");
        }
        SessionManager s = SessionManager.instance;
        if (expFill == null || s == null) return;
        // Progreso dentro del nivel actual; lleno en el último nivel.
        int[] t = s.expNiveles;
        int n = SessionManager.NivelDesdeExp(s.exp);
        float fr = t != null && n < t.Length ? Mathf.InverseLerp(t[n - 1], t[n], s.exp) : 1f;
        expFill.fillAmount = HealthBarVisual.PasoFillHaciaObjetivo(expFill.fillAmount, fr, Time.deltaTime);
        if (expText != null) expText.text = s.exp.ToString("N0");
    }

    /// <summary>Marca la munición como cambiada: el HUD repinta cantidades e iconos.</summary>
    public static void NotificarMunicionCambiada()
    {
        LocalBattleOverlayUI ui = FindFirstObjectByType<LocalBattleOverlayUI>();
        if (ui != null) ui.municionDirty = true;
    }

    static Sprite ObtenerSpriteUiBlanco()
    {
        if (_spriteBlanco == null)
        {
            Texture2D t = Texture2D.whiteTexture;
            _spriteBlanco = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }
        return _spriteBlanco;
    }

    /// <summary>Círculo blanco con borde suave (botones redondos del HUD móvil).</summary>
    static Sprite ObtenerSpriteCirculo()
    {
        if (_spriteCirculo != null) return _spriteCirculo;
        const int n = 64;
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        float r = n * 0.5f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(r, r));
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(r - d)));
            }
        tex.Apply();
        _spriteCirculo = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        return _spriteCirculo;
    }

    /// <summary>La barra de HP se llena de izquierda a derecha en proporción a la vida.</summary>
    static void AsegurarBarraHpProporcional(Image img)
    {
        if (img == null) return;
        img.sprite = ObtenerSpriteUiBlanco();
        img.type = Image.Type.Filled;
        img.fillMethod = Image.FillMethod.Horizontal;
        img.fillOrigin = 0;
    }

    /// <summary>Zonas del indicador automático: alternan el auto-disparo de balas o de cohetes.</summary>
    void AsegurarBotonHudListener(Button b)
    {
        if (b == null) return;
        bool esBalas = b.transform.parent != null && b.transform.parent.name == "AutoIndBalas";
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(() =>
        {
            if (localCombate == null) FindLocalPlayerRefs();
            if (localCombate == null) return;
            if (esBalas) localCombate.AlternarAutoDisparoBalas();
            else localCombate.AlternarDisparoAutomaticoIncluyeCohetes();
            municionDirty = true;
        });
        AsegurarPointerDownConsumirMapa(b.gameObject);
    }

    /// <summary>Móvil: la fila HP/EXP va abajo a la izquierda y se arrastra con HudMovilMover.</summary>
    void AplicarLayoutHpExpMovil()
    {
        GameObject fila = GameObject.Find("HudHpExpRow");
        if (!HudMovil || fila == null) return;
        RectTransform rt = fila.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
        Vector2 pb = new Vector2(20f, 20f);
        rt.anchoredPosition = pb + HudPrefs.OffsetPopup("hpexp");
        HudMovilMover mv = fila.GetComponent<HudMovilMover>();
        if (mv == null) mv = fila.AddComponent<HudMovilMover>();
        mv.PosicionBase = pb;
        mv.GuardarOffset = o => HudPrefs.SetOffsetPopup("hpexp", o);
    }

    /// <summary>Acciones de la barra y de las listas que se pueden arrastrar a un quick slot.</summary>
    void WireDragSources(Canvas canvas)
    {
        if (canvas == null) return;
        void Fuente(Transform t, string accion)
        {
            if (t != null) WireQuickSlotDrag(t.gameObject, -1, accion);
        }
        string[] barra = { "BtnReparar", "reparar", "BtnVelocidad", "velocidad", "BtnMunCohete", "cohete",
            "BtnTogglePolvora", "polvora", "BtnTogglePlacas", "placas", "BtnBalas", "balas",
            "BtnArpones", "arpones", "BtnItems", "items" };
        for (int i = 0; i < barra.Length; i += 2) Fuente(GameObject.Find(barra[i])?.transform, barra[i + 1]);

        if (listaBalas != null) Fuente(listaBalas.Find("BtnMunHueca"), "bala:0");
        for (int i = 0; i < slotsMunTipos.Count; i++)
            Fuente(slotsMunTipos[i]?.btn != null ? slotsMunTipos[i].btn.transform : null, "bala:" + idsMunTipos[i]);
        if (panelArponesPopup != null)
        {
            Transform lista = panelArponesPopup.transform.Find("Lista");
            if (lista == null) lista = panelArponesPopup.transform;
            string[] arp = { "BtnArpBronce", "Arpones Bronce", "BtnArpPlata", "Arpones Plata", "BtnArpOro", "Arpones Oro" };
            for (int k = 0; k < 3; k++)
            {
                if (lista.Find(arp[k * 2]) == null) CrearFilaArponSiFalta(lista, arp[k * 2], arp[k * 2 + 1], k + 1);
                Fuente(lista.Find(arp[k * 2]), "arpon:" + (k + 1));
            }
        }
        if (listaItems != null)
        {
            Fuente(listaItems.Find("BtnItemVelocidad"), "velocidad");
            Fuente(listaItems.Find("BtnItemReparar"), "reparar");
        }
    }

    void CargarQuickSlotsGuardados()
    {
        if (slotsQuick == null) return;
        for (int i = 0; i < slotsQuick.Length; i++) PintarQuickSlot(i, HudPrefs.GetQuickSlot(i));
    }

    /// <summary>Icono (o etiqueta), cantidad y estado de la acción guardada en un quick slot.</summary>
    void PintarQuickSlot(int index, string accion)
    {
        if (slotsQuick == null || index < 0 || index >= slotsQuick.Length || slotsQuick[index] == null) return;
        HudSlot sl = slotsQuick[index];
        accion = NormalizarAccionQuick(accion);
        if (sl.label != null) sl.label.text = EtiquetaDeAccion(accion);
        if (accion.StartsWith("bala:") && int.TryParse(accion.Substring(5), out int tipo)) AplicarIconoTipoBala(sl, tipo);
        else AplicarIconoSlot(sl, SpriteDeAccion(accion));
        string q = QtyDeAccion(accion);
        Qty(sl, q);
        JugadorCombate c = localCombate;
        bool activo = c != null && (accion == "bala:" + c.claseMunicionLocal || accion == "arpon:" + c.claseArponLocal
            || (accion == "polvora" && c.activoPolvora) || (accion == "placas" && c.activoPlacas));
        PintarSlot(sl, activo, q == "0");
    }

    void LimpiarQuickSlot(int index) => AsignarQuick(index, "");

    void AsignarQuick(int index, string accion)
    {
        HudPrefs.SetQuickSlot(index, accion);
        PintarQuickSlot(index, accion);
        WireQuickSlotDragDesdeSlot(index, accion);
    }

    /// <summary>Índice del quick slot bajo el puntero, o -1.</summary>
    int ResolverQuickBajoPuntero()
    {
        if (slotsQuick == null) return -1;
        Vector2 p = Input.mousePosition;
        for (int i = 0; i < slotsQuick.Length; i++)
        {
            RectTransform rt = slotsQuick[i]?.fill != null ? slotsQuick[i].fill.transform.parent as RectTransform : null;
            if (rt == null || !rt.gameObject.activeInHierarchy) continue;
            Canvas c = rt.GetComponentInParent<Canvas>();
            Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
            if (RectTransformUtility.RectangleContainsScreenPoint(rt, p, cam)) return i;
        }
        return -1;
    }

    /// <summary>Soltar una acción en un quick slot la guarda; desde otro quick slot, los intercambia.</summary>
    void OnDropEnQuick(string accion, int quickIndex, int origenQuick)
    {
        accion = NormalizarAccionQuick(accion);
        if (slotsQuick == null || quickIndex < 0 || quickIndex >= slotsQuick.Length
            || quickIndex == origenQuick || accion.Length == 0) return;
        if (origenQuick >= 0 && origenQuick < slotsQuick.Length)
            AsignarQuick(origenQuick, NormalizarAccionQuick(HudPrefs.GetQuickSlot(quickIndex)));
        AsignarQuick(quickIndex, accion);
    }

    /// <summary>Clave de acción limpia; los nombres de bala sueltos pasan a su id (bala:N).</summary>
    static string NormalizarAccionQuick(string accion)
    {
        accion = (accion ?? "").Trim().ToLowerInvariant();
        switch (accion)
        {
            case "hueca": return "bala:0";
            case "fuego": return "bala:1";
            case "luminosa": return "bala:2";
        }
        return accion;
    }

    void PedirSalida() => IniciarSalida();

    void CancelarSalida(string motivo)
    {
        if (coSalir != null) StopCoroutine(coSalir);
        coSalir = null;
        salidaEnCurso = false;
        BloqueandoInputMapa = false;
        if (salidaBlocker != null) salidaBlocker.SetActive(false);
        if (!string.IsNullOrEmpty(motivo) && NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage(motivo);
    }

    /// <summary>
    /// Cuenta atrás de salida; recibir daño la cancela. Al llegar a 0 pide al servidor el logout
    /// limpio (guarda el mapa y desconecta); la desconexión lleva al login.
    /// </summary>
    IEnumerator CoSalidaCuentaRegresiva(int segundos)
    {
        if (salidaBlocker != null)
        {
            salidaBlocker.SetActive(true);
            salidaBlocker.transform.SetAsLastSibling();
        }
        float fin = Time.unscaledTime + segundos;
        int mostrado = -1;
        while (Time.unscaledTime < fin)
        {
            if (localVida != null && hpPrevioParaSalir >= 0 && localVida.hp < hpPrevioParaSalir)
            {
                CancelarSalida("Salida cancelada: recibiste daño.");
                yield break;
            }
            int s = Mathf.CeilToInt(fin - Time.unscaledTime);
            if (s != mostrado && salidaTextoTmp != null)
                salidaTextoTmp.text = "Saliendo en " + s + " s...\nSi recibes daño se cancela.";
            mostrado = s;
            yield return null;
        }
        coSalir = null;
        if (salidaTextoTmp != null) salidaTextoTmp.text = "Saliendo...";
        ConexionAutomatica.SalidaVoluntaria = true;
        JugadorDatos jd = JugadorDatos.localJugador;
        if (jd != null) jd.CmdSolicitarLogoutLimpio();
    }
}
