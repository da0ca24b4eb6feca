using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Mercado del puerto: dos pestañas sobre el ComercioPanel (tienda de recursos de TiendaUI y subasta
/// por rondas). Pinta los lotes que trae TiendaSelector y envía las pujas por TiendaSelector.PujarLote.
/// También guarda la paleta dorada y el formato de cifras que usan los demás paneles.
/// </summary>
public class BazarUI : MonoBehaviour
{
    public static BazarUI Instancia;
    public static readonly Color Oro = new Color(0.95f, 0.78f, 0.28f, 1f);
    public static readonly Color Gris = new Color(0.62f, 0.62f, 0.64f, 1f);
    public static readonly Color Fila = new Color(0.1f, 0.1f, 0.11f, 0.98f);
    public static readonly Color RojoTiempo = new Color(0.72f, 0.16f, 0.14f, 1f);
    static readonly Color FondoBoton = new Color(0.12f, 0.1f, 0.08f, 1f);

    /// <summary>Hasta este instante (unscaledTime) el sondeo no pisa lo pintado tras una puja.</summary>
    public static float SilencioPollHasta;
    static int _rondaActual;

    class FilaLote { public LoteSubasta lote; public TextMeshProUGUI lider; public TMP_InputField monto; public Button boton; }

    TiendaUI _tienda;
    GameObject _zonaTienda, _zonaSubasta;
    Transform _lista;
    TextMeshProUGUI _estado, _reloj, _aviso;
    Button _tabTienda, _tabSubasta;
    float _finRonda = -1f, _avisoHasta;
    readonly Dictionary<int, FilaLote> _filas = new Dictionary<int, FilaLote>();
    readonly HashSet<int> _pujando = new HashSet<int>();

    public bool MercadoAbierto => isActiveAndEnabled;

    public static BazarUI Asegurar(TiendaUI tienda)
    {
        if (tienda == null) return Instancia;
        Transform panel = BuscarComercioPanel(tienda);
        if (panel == null) panel = tienda.transform;
        var b = panel.GetComponent<BazarUI>();
        if (b == null) b = panel.gameObject.AddComponent<BazarUI>();
        Instancia = b;
        if (b._tienda != tienda)
        {
            b.Construir(tienda);
            TiendaSelector.Asegurar().AplicarSiPendiente();
        }
        return b;
    }

    /// <summary>El "ComercioPanel": la tienda misma, un antecesor o un hermano suyo (como lo busca TiendaUI).</summary>
    public static Transform BuscarComercioPanel(TiendaUI tienda)
    {
        if (tienda == null) return null;
        for (var t = tienda.transform; t != null; t = t.parent)
        {
            if (t.name == "ComercioPanel") return t;
            var hermano = t.parent != null ? t.parent.Find("ComercioPanel") : null;
            if (hermano != null) return hermano;
        }
        var go = GameObject.Find("ComercioPanel");
        return go != null ? go.transform : null;
    }

    void Awake() { if (Instancia == null) Instancia = this; }

    void OnDestroy() { if (Instancia == this) Instancia = null; }

    void Construir(TiendaUI tienda)
    {
        _tienda = tienda;
        // La zona de la tienda es el hijo del panel que contiene la lista de TiendaUI.
        Transform z = tienda.contenidoRecursos;
        while (z != null && z.parent != transform) z = z.parent;
        if (z == null && tienda.transform != transform) z = tienda.transform;
        _zonaTienda = z != null ? z.gameObject : null;

        var tabs = Zona(transform, "PestanasBazar", 0.02f, 0.9f, 0.6f, 0.98f);
        var hl = tabs.gameObject.AddComponent<HorizontalLayoutGroup>();
        hl.spacing = 6;
        _tabTienda = Boton(tabs, "Tab_Tienda", Loc.T("bazar.tab_shop"), MostrarTienda);
        _tabSubasta = Boton(tabs, "Tab_Subasta", Loc.T("bazar.tab_auction"), MostrarSubasta);

        _zonaSubasta = Zona(transform, "ZonaSubasta", 0.02f, 0.08f, 0.98f, 0.88f).gameObject;
        _reloj = Texto(Zona(_zonaSubasta.transform, "Cabecera", 0f, 0.92f, 1f, 1f), "RelojSubasta", "", 18, RojoTiempo);
        _estado = Texto(Zona(_zonaSubasta.transform, "Estado", 0f, 0.84f, 1f, 0.92f), "EstadoSubasta", Loc.T("bazar.loading"), 16, Gris);
        var lista = Zona(_zonaSubasta.transform, "ListaLotes", 0f, 0f, 1f, 0.84f);
        var vl = lista.gameObject.AddComponent<VerticalLayoutGroup>();
        vl.spacing = 4;
        vl.childForceExpandHeight = false;
        _lista = lista;

        _aviso = Texto(Zona(transform, "PieBazar", 0.02f, 0.01f, 0.98f, 0.07f), "AvisoBazar", "", 16, Oro);
        MostrarTienda();
    }

    void Update()
    {
        if (_reloj != null && _finRonda >= 0f)
        {
            int s = Mathf.Max(0, Mathf.CeilToInt(_finRonda - Time.unscaledTime));
            _reloj.text = Loc.Tf("bazar.ends_in", (s / 60) + ":" + (s % 60).ToString("00"));
        }
        if (_aviso != null && _aviso.text.Length > 0 && Time.unscaledTime > _avisoHasta)
            _aviso.text = "";
    }

    public void MostrarTienda() => Pestana(false);

    public void MostrarSubasta()
    {
        Pestana(true);
        var sel = TiendaSelector.Asegurar();
        sel.AplicarSiPendiente();
        sel.ForzarSubasta();
    }

    void Pestana(bool subasta)
    {
        if (_zonaTienda != null) _zonaTienda.SetActive(!subasta);
        if (_zonaSubasta != null) _zonaSubasta.SetActive(subasta);
        // La pestaña activa lleva la letra blanca; la otra, dorada.
        if (_tabTienda != null) _tabTienda.GetComponentInChildren<TextMeshProUGUI>().color = subasta ? Oro : Color.white;
        if (_tabSubasta != null) _tabSubasta.GetComponentInChildren<TextMeshProUGUI>().color = subasta ? Color.white : Oro;
    }

    public static string OroTxt(int cantidad) => cantidad.ToString("N0");

    public static void PintarBotonOro(Image img, TextMeshProUGUI txt, Button btn)
    {
        if (img != null)
        {
            img.color = FondoBoton;
            img.raycastTarget = true;
            var borde = img.GetComponent<Outline>();
            if (borde == null) borde = img.gameObject.AddComponent<Outline>();
            borde.effectColor = Oro;
            borde.effectDistance = new Vector2(1, -1);
        }
        if (txt != null)
        {
            txt.color = Oro;
            txt.fontStyle = FontStyles.Bold;
            txt.raycastTarget = false;
        }
        if (btn != null && img != null) btn.targetGraphic = img;
    }

    public static void Aviso(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return;
        var b = Instancia;
        if (b == null || b._aviso == null) { Debug.Log("[Bazar] " + texto); return; }
        b._aviso.text = Loc.Aviso(texto);
        b._avisoHasta = Time.unscaledTime + 5f;
    }

    /// <summary>Cambio de ronda: las pujas en curso de la anterior ya no cuentan.</summary>
    public static void NuevaRonda(int rondaId)
    {
        if (rondaId <= 0 || rondaId == _rondaActual) return;
        bool habia = _rondaActual > 0;
        _rondaActual = rondaId;
        SilencioPollHasta = 0f;
        if (Instancia != null) Instancia._pujando.Clear();
        if (habia) Aviso(Loc.T("bazar.new_round"));
    }

    public void MostrarEstadoLista(string texto)
    {
        if (_estado != null) _estado.text = Loc.Aviso(texto ?? "");
    }

    public void FijarSegundosRestantes(int seg) => _finRonda = Time.unscaledTime + Mathf.Max(0, seg);

    public bool TieneLotesPintados() => _filas.Count > 0;

    public void PintarLotes(List<LoteSubasta> lotes)
    {
        if (_lista == null) return;
        foreach (Transform h in _lista) Destroy(h.gameObject);
        _filas.Clear();
        if (lotes != null)
            foreach (var l in lotes)
                if (l != null && !_filas.ContainsKey(l.id)) CrearFila(l);
        MostrarEstadoLista(_filas.Count == 0 ? Loc.T("bazar.no_lots") : "");
    }

    void CrearFila(LoteSubasta l)
    {
        var go = new GameObject("Lote_" + l.id, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));
        go.transform.SetParent(_lista, false);
        go.GetComponent<Image>().color = Fila;
        go.GetComponent<LayoutElement>().minHeight = UiResponsive.AltoToque(96f, 128f);

        var imagen = new GameObject("Imagen", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        imagen.transform.SetParent(go.transform, false);
        Anclar(imagen.GetComponent<RectTransform>(), 0.01f, 0.1f, 0.1f, 0.9f);
        if (_tienda != null)
            _tienda.AplicarIconoPublico(new ItemTienda { columna_recurso = l.columna_recurso, sprite_url = l.sprite_url }, imagen.transform);

        Texto(Zona(go.transform, "CNombre", 0.12f, 0.7f, 0.62f, 1f), "Nombre", Loc.Db(l.nombre) + " x" + OroTxt(l.cantidad), 18, Oro);
        Texto(Zona(go.transform, "CDescripcion", 0.12f, 0.45f, 0.62f, 0.7f), "Descripcion", l.descripcion ?? "", 14, Gris);
        var fila = new FilaLote { lote = l };
        fila.lider = Texto(Zona(go.transform, "CLider", 0.12f, 0.22f, 0.62f, 0.45f), "Lider", "", 15, Color.white);
        string ultimo = l.ultimo_ganador_id > 0 ? Loc.Tf("bazar.last_winner", l.ultimo_ganador_nombre, OroTxt(l.ultimo_monto)) : "";
        Texto(Zona(go.transform, "CUltimo", 0.12f, 0f, 0.62f, 0.22f), "Ultimo", ultimo, 13, Gris);

        int id = l.id;
        fila.monto = CampoNumero(Zona(go.transform, "CMonto", 0.64f, 0.3f, 0.8f, 0.7f), "MontoPuja_" + id, 9);
        fila.boton = Boton(Zona(go.transform, "CBoton", 0.82f, 0.3f, 0.98f, 0.7f), "BtnPujar_" + id, Loc.T("bazar.bid"), () => Pujar(id));
        _filas[id] = fila;
        PintarFila(fila);
    }

    /// <summary>Puja mínima siguiente: una moneda sobre el líder, o el precio mínimo si nadie pujó.</summary>
    static int SiguientePuja(LoteSubasta l) => l.monto > 0 ? l.monto + 1 : Mathf.Max(1, l.precio_minimo);

    void PintarFila(FilaLote f)
    {
        var l = f.lote;
        bool pujando = _pujando.Contains(l.id);
        bool mio = l.lider_id > 0 && l.lider_id == GuardadoTemporal.Id;
        if (pujando) f.lider.text = Loc.T("bazar.bidding");
        else if (mio) f.lider.text = Loc.Tf("bazar.you_lead", OroTxt(l.monto));
        else if (l.lider_id > 0) f.lider.text = Loc.Tf("bazar.leader", l.lider_nombre, OroTxt(l.monto));
        else f.lider.text = Loc.Tf("bazar.min_bid", OroTxt(l.precio_minimo));
        f.lider.color = mio ? Oro : Color.white;
        f.boton.interactable = !pujando;
        ((TextMeshProUGUI)f.monto.placeholder).text = OroTxt(SiguientePuja(l));
    }

    void Pujar(int loteId)
    {
        if (!_filas.TryGetValue(loteId, out var f) || _pujando.Contains(loteId)) return;
        // Campo vacío: la puja mínima siguiente.
        if (!int.TryParse(f.monto.text, out int monto) || monto <= 0) monto = SiguientePuja(f.lote);
        _pujando.Add(loteId);
        SilencioPollHasta = Time.unscaledTime + 2f;
        PintarFila(f);
        TiendaSelector.Asegurar().PujarLote(loteId, monto);
    }

    public void ConfirmarGanando(int loteId)
    {
        _pujando.Remove(loteId);
        SilencioPollHasta = Time.unscaledTime + 2f;
        if (!_filas.TryGetValue(loteId, out var f)) return;
        f.lote.lider_id = GuardadoTemporal.Id;
        f.lote.lider_nombre = GuardadoTemporal.Nombre;
        f.monto.text = "";
        PintarFila(f);
    }

    public void PintarVaGanando(int loteId, string texto)
    {
        _pujando.Remove(loteId);
        if (!_filas.TryGetValue(loteId, out var f)) return;
        PintarFila(f);
        if (f.lote.lider_id <= 0) return;   // nadie ha pujado: queda la puja mínima
        f.lider.text = Loc.Tf("bazar.leader", texto, OroTxt(f.lote.monto));
        f.lider.color = Color.white;
    }

    public void SoltarGanando(int loteId)
    {
        _pujando.Remove(loteId);
        SilencioPollHasta = 0f;
        if (_filas.TryGetValue(loteId, out var f)) PintarFila(f);
    }

    // ---- piezas de interfaz compartidas con TiendaCantidadPopup y MensajeCompraUI ----

    internal static void Anclar(RectTransform rt, float xMin, float yMin, float xMax, float yMax)
    {
        rt.anchorMin = new Vector2(xMin, yMin);
        rt.anchorMax = new Vector2(xMax, yMax);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    internal static Transform Zona(Transform padre, string nombre, float xMin, float yMin, float xMax, float yMax)
    {
        var go = new GameObject(nombre, typeof(RectTransform));
        go.transform.SetParent(padre, false);
        Anclar(go.GetComponent<RectTransform>(), xMin, yMin, xMax, yMax);
        return go.transform;
    }

    internal static TextMeshProUGUI Texto(Transform padre, string nombre, string texto, float tam, Color color)
    {
        var go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(padre, false);
        Anclar(go.GetComponent<RectTransform>(), 0f, 0f, 1f, 1f);
        var t = go.GetComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null) t.font = TMP_Settings.defaultFontAsset;
        t.text = texto;
        t.fontSize = UiResponsive.FuenteMenu(tam);
        t.color = color;
        t.alignment = TextAlignmentOptions.MidlineLeft;
        t.raycastTarget = false;
        return t;
    }

    internal static Button Boton(Transform padre, string nombre, string texto, UnityAction accion)
    {
        var go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(padre, false);
        Anclar(go.GetComponent<RectTransform>(), 0f, 0f, 1f, 1f);
        var txt = Texto(go.transform, "Txt", texto, 15, Oro);
        txt.alignment = TextAlignmentOptions.Center;
        var b = go.GetComponent<Button>();
        PintarBotonOro(go.GetComponent<Image>(), txt, b);
        b.onClick.AddListener(accion);
        return b;
    }

    /// <summary>Campo de cifras vacío; el marcador (placeholder) muestra el valor que vale si no se escribe nada.</summary>
    internal static TMP_InputField CampoNumero(Transform padre, string nombre, int maxCifras)
    {
        var go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(TMP_InputField));
        go.transform.SetParent(padre, false);
        Anclar(go.GetComponent<RectTransform>(), 0f, 0f, 1f, 1f);
        go.GetComponent<Image>().color = new Color(0.96f, 0.96f, 0.92f, 1f);
        var c = go.GetComponent<TMP_InputField>();
        c.contentType = TMP_InputField.ContentType.IntegerNumber;
        c.characterLimit = maxCifras;
        c.placeholder = Texto(go.transform, "Placeholder", "", 16, Gris);
        c.textComponent = Texto(go.transform, "Texto", "", 16, Color.black);
        return c;
    }
}
