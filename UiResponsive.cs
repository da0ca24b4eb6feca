using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Tamaños de los paneles hechos por código: PC o móvil (escalado, alto táctil, letra, botón cerrar).</summary>
public static class UiResponsive
{
    static readonly Vector2 Referencia = new Vector2(1920f, 1080f);
    const float FactorMovil = 1.2f;

    public static bool EsMovil => OrientacionMovil.EsDispositivoMovil();

    /// <summary>Escala con la pantalla sobre 1920x1080; en móvil manda el alto (apaisado).</summary>
    public static void AplicarScaler(CanvasScaler cs)
    {
        if (cs == null) return;
        cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        cs.referenceResolution = Referencia;
        cs.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        cs.matchWidthOrHeight = EsMovil ? 1f : 0.5f;
    }

    /// <summary>En móvil el panel crece, sin pasar de la pantalla de referencia.</summary>
    public static Vector2 TamPanel(float ancho, float alto)
    {
        if (!EsMovil) return new Vector2(ancho, alto);
        return new Vector2(Mathf.Min(ancho * FactorMovil, Referencia.x - 40f), Mathf.Min(alto * FactorMovil, Referencia.y - 40f));
    }

    public static float AltoToque(float pc, float movil) => EsMovil ? movil : pc;

    public static float FuenteMenu(float tam) => EsMovil ? tam * FactorMovil : tam;

    /// <summary>En móvil agranda todos los textos del panel (llamar una vez, con el panel ya construido).</summary>
    public static void AgrandarTextosEn(GameObject raiz)
    {
        if (raiz == null || !EsMovil) return;
        foreach (TMP_Text t in raiz.GetComponentsInChildren<TMP_Text>(true))
        {
            t.fontSize *= FactorMovil;
            t.fontSizeMin *= FactorMovil;
            t.fontSizeMax *= FactorMovil;
        }
    }

    /// <summary>Canvas propio con orden forzado para que el menú quede encima del HUD del mismo lienzo.</summary>
    public static void ElevarMenu(GameObject raiz, int sortingOrder)
    {
        if (raiz == null) return;
        Canvas cv = raiz.GetComponent<Canvas>();
        if (cv == null) cv = raiz.AddComponent<Canvas>();
        cv.overrideSorting = true;
        cv.sortingOrder = sortingOrder;
        // Un canvas anidado necesita su propio raycaster para recibir clics.
        if (raiz.GetComponent<GraphicRaycaster>() == null) raiz.AddComponent<GraphicRaycaster>();
    }

    /// <summary>PC: el panel ocupa la fracción de pantalla pedida. Móvil: casi toda la pantalla.</summary>
    public static void AnclarPanelMovil(RectTransform rt, float xMin, float yMin, float xMax, float yMax)
    {
        if (rt == null) return;
        rt.anchorMin = EsMovil ? new Vector2(0.02f, 0.03f) : new Vector2(xMin, yMin);
        rt.anchorMax = EsMovil ? new Vector2(0.98f, 0.97f) : new Vector2(xMax, yMax);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>Coloca la X en la esquina superior derecha del panel, del tamaño del toque, encima de todo.</summary>
    public static void AplicarBotonCerrar(Transform panel, string nombreBoton)
    {
        Transform boton = panel != null ? panel.Find(nombreBoton) : null;
        if (boton == null) return;
        RectTransform rt = boton.GetComponent<RectTransform>();
        float lado = AltoToque(36f, 52f);
        rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.one;
        rt.sizeDelta = new Vector2(lado, lado);
        rt.anchoredPosition = new Vector2(-8f, -8f);
        boton.SetAsLastSibling();
    }
}
