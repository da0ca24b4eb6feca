/*
 * Builds a small panel beside the minimap at runtime. It can be collapsed and has two tabs: one
 * lists the level mission and the active missions, the other shows the newest lines of the network
 * event feed. AsegurarJuntoA finds or creates the panel under the minimap frame's parent, and
 * Construir then creates every child object and subscribes Pintar to the mission services and to
 * the feed. Pintar rewrites one text block for the selected tab. It runs on those events, on each
 * tab change, and every 1.2 seconds of unscaled time while the panel is expanded. OnDestroy
 * removes the three subscriptions that Construir adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Data for a mission repeated over rondas rounds. objetivo is the target of one round, so the
/// total target shown is objetivo × rondas, and the rewards are paid per round.
/// </summary>
[Serializable]
public class TemporadaMisionDatos
{
    public string tipo = "";
    public string titulo = "";
    public string descripcion = "";
    public long objetivo = 1;
    public long progreso;
    public int rondasHechas;
    public int rondasReclamadas;
    public int rondasPendientes;
    public int rondas = 1;
    /// <summary>Recompensas en UNA ronda.</summary>
    public int oro;
    public int exp;
    public int perlas;
    public int pel;
    public string extrasLinea = "";
    public bool puedeReclamar;
    public bool completada;

    /// <summary>
    /// Joins the non-zero rewards with " · " and appends " / ronda". For example, exp 1200 alone
    /// gives "1,200 exp / ronda" under an English culture. If every reward is zero and there are no
    /// extras, it gives "sin recompensa".
    /// </summary>
    public string TextoRecompensa()
    {
        List<string> p = new List<string>(6);
        if (oro > 0) p.Add(BazarUI.OroTxt(oro) + " oro");
        if (exp > 0) p.Add(exp.ToString("N0") + " exp");
        if (perlas > 0) p.Add(BazarUI.OroTxt(perlas) + " perlas");
        if (pel > 0) p.Add(BazarUI.OroTxt(pel) + " PEL");
        if (!string.IsNullOrEmpty(extrasLinea)) p.Add(extrasLinea);
        if (p.Count == 0) return "sin recompensa";
        return string.Join(" · ", p) + " / ronda";
    }

    public string TextoProgreso()
    {
        // Math.Max treats rondas of zero or less as one round. With progreso 7, objetivo 5, rondas
        // 3 and rondasHechas 1, this gives "7 / 15  ·  ronda 2/3 (hechas 1)". Math.Min keeps the
        // round number at 3/3 once every round is done.
        string s = progreso.ToString("N0") + " / " + (objetivo * Math.Max(1, rondas)).ToString("N0");
        if (rondas > 1)
            s += "  ·  ronda " + Math.Min(rondasHechas + 1, rondas) + "/" + rondas + " (hechas " + rondasHechas + ")";
        s += "  ·  " + TextoRecompensa();
        return s;
    }
}
public class TableroMisionesUI : MonoBehaviour
{
    private RectTransform _panel;
    private RectTransform _cuerpo;
    private RectTransform _tabs;
    private TextMeshProUGUI _txt;
    private TextMeshProUGUI _btnLabel;
    private TextMeshProUGUI _title;
    private Image _tabMisBg;
    private Image _tabTabBg;
    private TextMeshProUGUI _tabMisTxt;
    private TextMeshProUGUI _tabTabTxt;
    /// <summary>
    /// True while the panel is collapsed; this stops the timed repaint in Update.
    /// </summary>
    private bool _oculto;
    /// <summary>
    /// Unscaled seconds since the last timed repaint.
    /// </summary>
    private float _tRefresh;
    private int _pestana; // 0 misiones | 1 tablero/eventos
    /// <summary>
    /// Height restored by Alternar when the panel expands again; set in Construir for the device
    /// type.
    /// </summary>
    private float _altoAbierto;
    private static readonly Color TabOn = new Color(0.18f, 0.32f, 0.44f, 1f);
    private static readonly Color TabOff = new Color(0.10f, 0.16f, 0.22f, 0.95f);

    /// <summary>
    /// The frame is the minimap area's RectTransform parent, or the area itself. The panel goes
    /// under the frame's parent, or under the frame if it has none. An existing panel with a Tabs
    /// child is reused as it is.
    /// </summary>
    public static void AsegurarJuntoA(RectTransform areaMinimapa)
    {
        if (areaMinimapa == null)
            return;
        RectTransform marco = areaMinimapa.parent as RectTransform;
        if (marco == null)
            marco = areaMinimapa;
        Transform padre = marco.parent != null ? marco.parent : marco;
        Transform existente = padre.Find("TableroMisiones");
        if (existente != null)
        {
            if (existente.Find("Tabs") == null) // versión vieja sin pestañas
            {
                // Destroy takes effect at the end of the frame, so the rename stops a later Find
                // by name in the same frame from returning the object being removed.
                existente.gameObject.name = "TableroMisiones_old";
                Destroy(existente.gameObject);
            }
            else
            {
                if (existente.GetComponent<TableroMisionesUI>() == null)
                    existente.gameObject.AddComponent<TableroMisionesUI>();
                return;
            }
        }

        GameObject go = new GameObject("TableroMisiones", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(TableroMisionesUI));
        go.transform.SetParent(padre, false);
        go.GetComponent<TableroMisionesUI>().Construir(marco);
    }

    private void Construir(RectTransform marco)
    {
        bool movil = OrientacionMovil.EsDispositivoMovil();
        float ancho = movil ? 188f : 170f;
        _altoAbierto = movil ? 148f : 138f;
        float altoHead = movil ? 28f : 24f;
        float altoTabs = movil ? 24f : 22f;

        _panel = GetComponent<RectTransform>();
        _panel.anchorMin = marco.anchorMin;
        _panel.anchorMax = marco.anchorMax;
        _panel.pivot = marco.pivot;
        // An anchor in the right half means the minimap sits on the right, so the panel is moved
        // left by the frame width plus 10. A frame 150 wide gives dx = -160, and on the left side
        // it gives +160.
        bool esquinaDerecha = marco.anchorMin.x > 0.5f;
        float anchoRef = Mathf.Abs(marco.rect.width);
        // The rect width can be near zero before layout has run, so a fixed width per device type
        // is used instead.
        if (anchoRef < 10f)
            anchoRef = movil ? 160f : 140f;
        float dx = esquinaDerecha ? -(anchoRef + 10f) : (anchoRef + 10f);
        _panel.sizeDelta = new Vector2(ancho, _altoAbierto);
        _panel.anchoredPosition = marco.anchoredPosition + new Vector2(dx, 0f);

        Image fondo = GetComponent<Image>();
        fondo.color = new Color(0.06f, 0.10f, 0.14f, 0.88f);
        fondo.raycastTarget = true;

        // Cabecera con pestañas
        GameObject head = new GameObject("Head", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        head.transform.SetParent(transform, false);
        RectTransform hRt = head.GetComponent<RectTransform>();
        hRt.anchorMin = new Vector2(0f, 1f);
        hRt.anchorMax = new Vector2(1f, 1f);
        hRt.pivot = new Vector2(0.5f, 1f);
        hRt.sizeDelta = new Vector2(0f, altoHead);
        hRt.anchoredPosition = Vector2.zero;
        head.GetComponent<Image>().color = new Color(0.12f, 0.22f, 0.32f, 0.95f);

        GameObject gTit = new GameObject("T", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        gTit.transform.SetParent(head.transform, false);
        RectTransform tRt = gTit.GetComponent<RectTransform>();
        tRt.anchorMin = Vector2.zero;
        tRt.anchorMax = Vector2.one;
        tRt.offsetMin = new Vector2(6f, 1f);
        // The right inset of 28 leaves room for the 26-wide toggle button anchored at the header's
        // right edge.
        tRt.offsetMax = new Vector2(-28f, -1f);
        _title = gTit.GetComponent<TextMeshProUGUI>();
        _title.text = "Misiones";
        _title.fontSize = movil ? 15f : 13f;
        _title.fontStyle = FontStyles.Bold;
        _title.alignment = TextAlignmentOptions.Left;
        _title.color = new Color(0.85f, 0.92f, 1f);
        _title.raycastTarget = false;
        if (TMP_Settings.defaultFontAsset != null)
            _title.font = TMP_Settings.defaultFontAsset;

        GameObject gBtn = new GameObject("BtnL", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        gBtn.transform.SetParent(head.transform, false);
        RectTransform bRt = gBtn.GetComponent<RectTransform>();
        bRt.anchorMin = new Vector2(1f, 0f);
        bRt.anchorMax = new Vector2(1f, 1f);
        bRt.pivot = new Vector2(1f, 0.5f);
        bRt.sizeDelta = new Vector2(26f, 0f);
        bRt.anchoredPosition = Vector2.zero;
        // The image is invisible but still catches clicks, which gives the button its hit area.
        gBtn.GetComponent<Image>().color = Color.clear;
        gBtn.GetComponent<Button>().onClick.AddListener(Alternar);

        GameObject gL = new GameObject("L", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        gL.transform.SetParent(gBtn.transform, false);
        RectTransform lRt = gL.GetComponent<RectTransform>();
        lRt.anchorMin = Vector2.zero;
        lRt.anchorMax = Vector2.one;
        lRt.offsetMin = Vector2.zero;
        lRt.offsetMax = Vector2.zero;
        _btnLabel = gL.GetComponent<TextMeshProUGUI>();
        // A minus sign while expanded; Alternar switches it to "+" when the panel collapses.
        _btnLabel.text = "−";
        _btnLabel.fontSize = movil ? 18f : 16f;
        _btnLabel.alignment = TextAlignmentOptions.Center;
        _btnLabel.color = Color.white;
        _btnLabel.raycastTarget = false;
        if (TMP_Settings.defaultFontAsset != null)
            _btnLabel.font = TMP_Settings.defaultFontAsset;

        // Barra de pestañas
        GameObject tabs = new GameObject("Tabs", typeof(RectTransform));
        tabs.transform.SetParent(transform, false);
        _tabs = tabs.GetComponent<RectTransform>();
        _tabs.anchorMin = new Vector2(0f, 1f);
        _tabs.anchorMax = new Vector2(1f, 1f);
        _tabs.pivot = new Vector2(0.5f, 1f);
        _tabs.sizeDelta = new Vector2(0f, altoTabs);
        // The tab bar sits directly below the header by moving down the header's height.
        _tabs.anchoredPosition = new Vector2(0f, -altoHead);

        // Each tab fills half the bar, starting at x 0 and 0.5, and its click selects index 0 or
        // 1.
        _tabMisBg = CrearPestana(_tabs, "TabMis", "Misiones", 0f, () => MostrarPestana(0), out _tabMisTxt, movil);
        _tabTabBg = CrearPestana(_tabs, "TabTab", "Tablero", 0.5f, () => MostrarPestana(1), out _tabTabTxt, movil);

        // Cuerpo
        GameObject cuerpo = new GameObject("Body", typeof(RectTransform), typeof(CanvasRenderer));
        cuerpo.transform.SetParent(transform, false);
        _cuerpo = cuerpo.GetComponent<RectTransform>();
        _cuerpo.anchorMin = Vector2.zero;
        _cuerpo.anchorMax = Vector2.one;
        _cuerpo.offsetMin = new Vector2(4f, 4f);
        // The top inset clears the header and the tab bar plus a 2-unit gap, so the text starts
        // below both.
        _cuerpo.offsetMax = new Vector2(-4f, -(altoHead + altoTabs + 2f));

        GameObject go = new GameObject("Txt", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(cuerpo.transform, false);
        RectTransform tr = go.GetComponent<RectTransform>();
        tr.anchorMin = Vector2.zero;
        tr.anchorMax = Vector2.one;
        tr.offsetMin = Vector2.zero;
        tr.offsetMax = Vector2.zero;
        _txt = go.GetComponent<TextMeshProUGUI>();
        _txt.fontSize = movil ? 13f : 11.5f;
        _txt.alignment = TextAlignmentOptions.TopLeft;
        _txt.color = new Color(0.90f, 0.93f, 0.96f);
        _txt.richText = true;
        _txt.textWrappingMode = TextWrappingModes.Normal;
        // Text that runs past the body is cut off, not scrolled, which is why Pintar limits how
        // many lines it writes.
        _txt.overflowMode = TextOverflowModes.Truncate;
        _txt.raycastTarget = false;
        if (TMP_Settings.defaultFontAsset != null)
            _txt.font = TMP_Settings.defaultFontAsset;

        MisionesServicio.Asegurar();
        MisionNivelServicio.Asegurar();
        // These are the same three handlers that OnDestroy removes. MostrarPestana(0) below does
        // the first paint.
        MisionesServicio.OnMisionesActualizadas += Pintar;
        MisionNivelServicio.OnActualizada += Pintar;
        TableroEventosRed.OnCambioCliente += Pintar;
        MostrarPestana(0);
    }

    private Image CrearPestana(Transform parent, string name, string label, float xNorm, UnityEngine.Events.UnityAction onClick, out TextMeshProUGUI txt, bool movil)
    {
        GameObject host = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        host.transform.SetParent(parent, false);
        RectTransform rt = host.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(xNorm, 0f);
        rt.anchorMax = new Vector2(xNorm + 0.5f, 1f);
        // Both tabs keep a 2-unit outer margin and a 1-unit gap between them: the left tab uses 2
        // and -1, the right uses 1 and -2.
        rt.offsetMin = new Vector2(xNorm < 0.1f ? 2f : 1f, 1f);
        rt.offsetMax = new Vector2(xNorm < 0.1f ? -1f : -2f, -1f);
        Image bg = host.GetComponent<Image>();
        bg.color = TabOff;
        Button b = host.GetComponent<Button>();
        b.onClick.AddListener(onClick);

        GameObject tgo = new GameObject("T", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        tgo.transform.SetParent(host.transform, false);
        RectTransform tr = tgo.GetComponent<RectTransform>();
        tr.anchorMin = Vector2.zero;
        tr.anchorMax = Vector2.one;
        tr.offsetMin = Vector2.zero;
        tr.offsetMax = Vector2.zero;
        txt = tgo.GetComponent<TextMeshProUGUI>();
        txt.text = label;
        txt.fontSize = movil ? 12f : 11f;
        txt.fontStyle = FontStyles.Bold;
        txt.alignment = TextAlignmentOptions.Center;
        txt.color = new Color(0.78f, 0.84f, 0.90f);
        txt.raycastTarget = false;
        if (TMP_Settings.defaultFontAsset != null)
            txt.font = TMP_Settings.defaultFontAsset;
        return bg;
    }

    private void MostrarPestana(int idx)
    {
        // Updates the title and the colours of both tabs, then repaints at once so the body
        // matches the new tab.
        _pestana = idx;
        if (_title != null)
            _title.text = idx == 0 ? "Misiones" : "Tablero";
        if (_tabMisBg != null)
            _tabMisBg.color = idx == 0 ? TabOn : TabOff;
        if (_tabTabBg != null)
            _tabTabBg.color = idx == 1 ? TabOn : TabOff;
        if (_tabMisTxt != null)
            _tabMisTxt.color = idx == 0 ? Color.white : new Color(0.72f, 0.78f, 0.84f);
        if (_tabTabTxt != null)
            _tabTabTxt.color = idx == 1 ? Color.white : new Color(0.72f, 0.78f, 0.84f);
        Pintar();
    }

    private void OnDestroy()
    {
        MisionesServicio.OnMisionesActualizadas -= Pintar;
        MisionNivelServicio.OnActualizada -= Pintar;
        TableroEventosRed.OnCambioCliente -= Pintar;
    }

    private void Update()
    {
        // Unscaled time keeps the refresh going while Time.timeScale is 0. Event-driven repaints
        // still run while collapsed, because Pintar does not check _oculto.
        _tRefresh += Time.unscaledDeltaTime;
        if (_tRefresh < 1.2f)
            return;
        _tRefresh = 0f;
        if (!_oculto)
            Pintar();
    }

    private void Alternar()
    {
        // Collapsing hides the body, the tabs and the background, leaving only the header. The
        // header height is worked out again with the same device check as Construir.
        _oculto = !_oculto;
        if (_cuerpo != null)
            _cuerpo.gameObject.SetActive(!_oculto);
        if (_tabs != null)
            _tabs.gameObject.SetActive(!_oculto);
        if (_btnLabel != null)
            _btnLabel.text = _oculto ? "+" : "−";
        Image img = GetComponent<Image>();
        if (img != null)
            img.enabled = !_oculto;
        if (_oculto && _panel != null)
        {
            float altoHead = OrientacionMovil.EsDispositivoMovil() ? 28f : 24f;
            _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, altoHead);
        }
        else if (_panel != null)
            _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, _altoAbierto > 10f ? _altoAbierto : 138f);
    }

    private void Pintar()
    {
        if (_txt == null)
            return;
        // The Tablero tab has its own drawing and skips the mission list.
        if (_pestana == 1)
        {
            PintarTablero();
            return;
        }
        List<string> partes = new List<string>(5);

        MisionNivelServicio nivelSrv = MisionNivelServicio.Instance;
        // Asegurar is tried when there is no instance yet, and its result is null-checked again.
        if (nivelSrv == null)
            nivelSrv = MisionNivelServicio.Asegurar();
        if (nivelSrv != null && (nivelSrv.EstaActiva || nivelSrv.EstaLista))
        {
            string titN = string.IsNullOrEmpty(nivelSrv.titulo) ? "Nivel " + nivelSrv.nivelObjetivo : nivelSrv.titulo;
            // A title longer than 26 characters is cut to 25 plus "…", so a 30-character title
            // shows as 26.
            if (titN.Length > 26)
                titN = titN.Substring(0, 25) + "…";
            // The five progress counters and the five objectives are each summed into one
            // fraction. For example, progress 2+1+0+0+3 against objectives summing to 10 shows "
            // (6/10)". With a total objective of 0 there is no suffix.
            int pN = nivelSrv.progUbicaciones + nivelSrv.progNpc1 + nivelSrv.progNpc2 + nivelSrv.progBrillos + nivelSrv.progMonstruos;
            int oN = nivelSrv.objUbicaciones + nivelSrv.objNpc1 + nivelSrv.objNpc2 + nivelSrv.objBrillos + nivelSrv.objMonstruos;
            // A ready level mission is marked "[OK] ", and an active one is marked "* ".
            string chkN = nivelSrv.EstaLista ? "[OK] " : "* ";
            string sufN = oN > 0 ? " (" + pN + "/" + oN + ")" : "";
            partes.Add(chkN + titN + sufN);
        }

        MisionesServicio srv = MisionesServicio.Instance;
        if (srv != null)
        {
            for (int i = 0; i < srv.Misiones.Count; i++)
            {
                MisionDatos m = srv.Misiones[i];
                if (m == null)
                    continue;
                // Missions that are neither active nor ready are skipped.
                if (!m.EstaActiva && !m.EstaLista)
                    continue;
                // The count is only shown when the objective is above 1.
                string suf = m.objetivo > 1 ? " (" + m.progreso + "/" + m.objetivo + ")" : "";
                string chk = m.EstaLista ? "[OK] " : "- ";
                string tit = string.IsNullOrEmpty(m.titulo) ? m.tipo : m.titulo;
                if (tit.Length > 28)
                    tit = tit.Substring(0, 27) + "…";
                partes.Add(chk + tit + suf);
                // The cap of five lines includes the level mission line, so at most four other
                // missions show beside it.
                if (partes.Count >= 5)
                    break;
            }
        }

        if (partes.Count == 0)
            _txt.text = "Ninguna activa.";
        else
            _txt.text = string.Join("\n", partes);
    }

    private void PintarTablero()
    {
        IReadOnlyList<TableroEventoMessage> eventos = TableroEventosRed.LineasCliente;
        if (eventos == null || eventos.Count == 0)
        {
            _txt.text = "Sin eventos aún.";
            return;
        }

        // Only the first eight entries are shown. The feed inserts at index 0, so these are the
        // newest events.
        int n = Mathf.Min(eventos.Count, 8);
        List<string> lineas = new List<string>(n);
        for (int i = 0; i < n; i++)
            lineas.Add(TableroEventosRed.FormatoRich(eventos[i]));
        _txt.text = string.Join("\n", lineas);
    }
}
