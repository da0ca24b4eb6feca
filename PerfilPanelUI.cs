/*
 * Shows a profile panel that is built the first time it is toggled, under the canvas named "Panel"
 * or, if there is none, the first canvas found. Each time the panel opens, its text is filled from
 * the session or, when there is no session, from GuardadoTemporal. The same class also gives
 * panels a shared dark background with an orange border, and right-aligns the active buttons of
 * PanelSuperior. The panel is created hidden; EnviarClickPerfilPublico toggles it and repaints
 * only when opening.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Perfil del jugador ("PerfilPanel": nombre, ID, nivel, PEL y clan), abierto con la tecla "profile"
/// o el botón PerfilToggle. También ordena los botones de PanelSuperior y da el estilo de cuaderno
/// (fondo oscuro, borde naranja) a los paneles.
/// </summary>
public class PerfilPanelUI : MonoBehaviour
{
    /// <summary>
    /// Shared by AplicarEstiloCuaderno for every styled panel, including this one.
    /// </summary>
    static readonly Color Fondo = new Color(0.07f, 0.07f, 0.08f, 0.98f);
    static readonly Color Borde = new Color(0.72f, 0.45f, 0.14f, 1f);

    GameObject _panel;
    /// <summary>
    /// Created in AsegurarPanel; Pintar relies on it, so Pintar runs only after the panel exists.
    /// </summary>
    TextMeshProUGUI _datos;

    /// <summary>Lo mismo que pulsar el botón de perfil: abre o cierra el panel.</summary>
    public void EnviarClickPerfilPublico()
    {
        AsegurarPanel();
        // With no canvas in the scene, no panel is built and the click does nothing.
        if (_panel == null) return;
        bool abrir = !_panel.activeSelf;
        _panel.SetActive(abrir);
        if (!abrir) return;
        // Moving the panel to the last sibling draws it above the other panels on the canvas.
        _panel.transform.SetAsLastSibling();
        Pintar();
    }

    void Pintar()
    {
        // Without a session, the values come from GuardadoTemporal, and the level shown is at
        // least 1.
        SessionManager s = SessionManager.instance;
        ClanServicio c = ClanServicio.Instance;
        // The clan line reads "[TAG] Name" while in a clan; otherwise it shows the localized
        // no-clan text.
        string clan = c != null && c.EnClan ? "[" + c.Tag + "] " + c.Nombre : Loc.T("perfil.sin_clan");
        _datos.text = Loc.Tf("perfil.datos",
            s != null ? s.usuario : GuardadoTemporal.usuario,
            s != null ? s.id : GuardadoTemporal.idUsuario,
            s != null ? s.Nivel : Mathf.Max(1, GuardadoTemporal.nivelDesbloqueado),
            s != null ? s.pel : GuardadoTemporal.pel,
            clan);
    }

    /// <summary>Pone en fila, pegados a la derecha de PanelSuperior y en el orden de la jerarquía, sus botones activos.</summary>
    public void RelayoutBarraSuperior()
    {
        Transform barra = GameObject.Find("PanelSuperior")?.transform;
        if (barra == null) return;
        // The loop runs from the last child to the first, so the last button in the hierarchy sits
        // rightmost, 8 px from the right edge. Example: if the last child is 40 wide, it goes at x
        // = -8 and the next button at -8 - 40 - 6 = -54.
        float x = -8f;
        for (int i = barra.childCount - 1; i >= 0; i--)
        {
            RectTransform rt = barra.GetChild(i).GetComponent<RectTransform>();
            // Inactive children, children without a RectTransform and non-buttons are skipped and
            // take up no space.
            if (rt == null || !rt.gameObject.activeSelf || rt.GetComponent<Button>() == null) continue;
            // With the anchor and pivot at the right middle, anchoredPosition.x measures distance
            // from the right edge.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            x -= rt.sizeDelta.x + 6f;
        }
    }

    public static void AplicarEstiloCuaderno(GameObject panel)
    {
        if (panel == null) return;
        Image img = panel.GetComponent<Image>();
        // Existing Image and Outline components are reused, so calling this again only restyles
        // the panel.
        if (img == null) img = panel.AddComponent<Image>();
        img.color = Fondo;
        Outline borde = panel.GetComponent<Outline>();
        if (borde == null) borde = panel.AddComponent<Outline>();
        borde.effectColor = Borde;
        borde.effectDistance = new Vector2(2f, -2f);
    }

    void AsegurarPanel()
    {
        if (_panel != null) return;
        // A canvas named "Panel" is preferred; otherwise any canvas is used.
        Canvas canvas = GameObject.Find("Panel")?.GetComponent<Canvas>();
        if (canvas == null) canvas = FindFirstObjectByType<Canvas>();
        if (canvas == null) return;
        _panel = new GameObject("PerfilPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        _panel.transform.SetParent(canvas.transform, false);
        UiResponsive.AnclarPanelMovil(_panel.GetComponent<RectTransform>(), 0.32f, 0.3f, 0.68f, 0.75f);
        AplicarEstiloCuaderno(_panel);

        TextMeshProUGUI titulo = Texto(_panel.transform, "Titulo", Loc.T("cfg.profile"), 22f, TextAlignmentOptions.Top);
        titulo.fontStyle = FontStyles.Bold;
        _datos = Texto(_panel.transform, "Datos", "", 18f, TextAlignmentOptions.TopLeft);
        // The data text starts 48 px below the top, leaving room for the title.
        _datos.rectTransform.offsetMax = new Vector2(-16f, -48f);

        GameObject cerrar = new GameObject("BtnCerrarPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        cerrar.transform.SetParent(_panel.transform, false);
        cerrar.GetComponent<Image>().color = new Color(0.35f, 0.12f, 0.12f, 0.95f);
        // The lambda captures a local copy of the panel.
        GameObject panel = _panel;
        cerrar.GetComponent<Button>().onClick.AddListener(() => panel.SetActive(false));
        Texto(cerrar.transform, "X", "X", 20f, TextAlignmentOptions.Center);
        UiResponsive.AplicarBotonCerrar(_panel.transform, "BtnCerrarPanel");
        // The panel starts hidden, so the first toggle opens it.
        _panel.SetActive(false);
    }

    /// <summary>
    /// The text stretches over the whole parent with an 8 px margin on each side.
    /// </summary>
    static TextMeshProUGUI Texto(Transform padre, string nombre, string texto, float tam, TextAlignmentOptions alineacion)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(8f, 8f);
        rt.offsetMax = new Vector2(-8f, -8f);
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        t.text = texto;
        t.fontSize = tam;
        t.color = Color.white;
        t.alignment = alineacion;
        t.raycastTarget = false;
        return t;
    }
}
