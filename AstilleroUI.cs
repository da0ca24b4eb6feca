using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Panel del astillero ("AstilleroPanel"): una fila por élite con su PEL requerido y un botón
/// "BtnElite_{id}" que elige el barco por AstilleroSelector.SeleccionarElite. El candado sigue
/// Elite.Desbloqueada con los PEL del jugador; el barco en uso no se vuelve a elegir.
/// </summary>
public class AstilleroUI : MonoBehaviour
{
    static readonly Color Fondo = new Color(0.07f, 0.07f, 0.08f, 0.98f);
    static readonly Color Fila = new Color(0.1f, 0.1f, 0.11f, 0.95f);
    static readonly Color Oro = new Color(0.72f, 0.45f, 0.14f, 1f);
    static readonly Color Gris = new Color(0.25f, 0.25f, 0.27f, 1f);

    List<Elite> _elites = new List<Elite>();
    int _pel;
    Transform _lista;
    TextMeshProUGUI _cabecera;

    public void Inicializar(List<Elite> elites, int pel)
    {
        _elites = elites ?? new List<Elite>();
        _pel = pel;
        AsegurarPanel();
        _cabecera.text = Loc.Tf("astillero.pel", pel);
        for (int i = _lista.childCount - 1; i >= 0; i--) DestroyImmediate(_lista.GetChild(i).gameObject);
        foreach (Elite e in _elites)
        {
            if (e != null) CrearFila(e);
        }
    }

    void CrearFila(Elite e)
    {
        bool enUso = GuardadoTemporal.diseño == e.id;
        bool libre = Elite.Desbloqueada(e, _elites, _pel);
        RectTransform fila = Caja("Elite_" + e.id, _lista, Fila);
        fila.gameObject.AddComponent<LayoutElement>().preferredHeight = 40f;
        Texto(fila, "Nombre", e.nombre + " · " + Loc.Tf("astillero.pel_req", e.pel_requerido), TextAlignmentOptions.MidlineLeft)
            .rectTransform.offsetMax = new Vector2(-130f, 0f);

        RectTransform b = Caja("BtnElite_" + e.id, fila, libre && !enUso ? Oro : Gris);
        b.anchorMin = new Vector2(1f, 0f);
        b.anchorMax = Vector2.one;
        b.offsetMin = new Vector2(-124f, 4f);
        b.offsetMax = new Vector2(-4f, -4f);
        Button boton = b.gameObject.AddComponent<Button>();
        boton.interactable = libre && !enUso;
        int id = e.id;
        boton.onClick.AddListener(() => Elegir(id));
        Texto(b, "Texto", Loc.T(enUso ? "astillero.en_uso" : libre ? "astillero.elegir" : "astillero.bloqueado"), TextAlignmentOptions.Center);
    }

    void Elegir(int id)
    {
        AstilleroSelector selector = FindFirstObjectByType<AstilleroSelector>();
        if (selector == null) return;
        selector.SeleccionarElite(id);
        // SeleccionarElite cambia GuardadoTemporal.diseño solo si la élite se pudo elegir.
        Inicializar(_elites, _pel);
    }

    void AsegurarPanel()
    {
        if (_lista != null) return;
        UiResponsive.AnclarPanelMovil(GetComponent<RectTransform>(), 0.25f, 0.15f, 0.75f, 0.85f);
        Image fondo = GetComponent<Image>();
        if (fondo == null) fondo = gameObject.AddComponent<Image>();
        fondo.color = Fondo;
        Texto(transform, "Titulo", Loc.T("astillero.title"), TextAlignmentOptions.Top).fontStyle = FontStyles.Bold;
        _cabecera = Texto(transform, "PelJugador", "", TextAlignmentOptions.Top);
        _cabecera.rectTransform.offsetMax = new Vector2(-6f, -30f);

        RectTransform cerrar = Caja("BtnCerrarPanel", transform, new Color(0.35f, 0.12f, 0.12f, 0.95f));
        cerrar.gameObject.AddComponent<Button>().onClick.AddListener(() => gameObject.SetActive(false));
        Texto(cerrar, "X", "X", TextAlignmentOptions.Center);
        UiResponsive.AplicarBotonCerrar(transform, "BtnCerrarPanel");

        RectTransform lista = Caja("Lista", transform, new Color(0f, 0f, 0f, 0.25f));
        lista.anchorMin = Vector2.zero;
        lista.anchorMax = Vector2.one;
        lista.offsetMin = new Vector2(10f, 10f);
        lista.offsetMax = new Vector2(-10f, -64f);
        VerticalLayoutGroup vlg = lista.gameObject.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = 4f;
        vlg.childControlWidth = true;
        vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        _lista = lista;
    }

    static RectTransform Caja(string nombre, Transform padre, Color color)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(padre, false);
        go.GetComponent<Image>().color = color;
        return go.GetComponent<RectTransform>();
    }

    static TextMeshProUGUI Texto(Transform padre, string nombre, string texto, TextAlignmentOptions alineacion)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(8f, 0f);
        rt.offsetMax = new Vector2(-8f, -4f);
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        t.text = texto;
        t.fontSize = 16f;
        t.color = Color.white;
        t.alignment = alineacion;
        t.raycastTarget = false;
        return t;
    }
}
