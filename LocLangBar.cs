using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Barra de idioma: dos botones-bandera, en runtime y sin prefabs que arrastrar.
/// Clickar cambia el idioma con Loc.SetLang al instante.
/// </summary>
public static class LocLangBar
{
    const string RootName = "LangFlags";

    /// <summary>Idempotente: si ya existe no hace nada (solo refresca el resaltado).</summary>
    public static void Asegurar(Transform canvas)
    {
        if (canvas == null) return;
        // A second call only refreshes the highlight, so no duplicate bar is created under the
        // same canvas.
        if (canvas.Find(RootName) != null) { RefrescarSeleccion(canvas); return; }

        var root = new GameObject(RootName, typeof(RectTransform));
        root.transform.SetParent(canvas, false);
        var rt = root.GetComponent<RectTransform>();
        // Anchored to top centre; the bar hangs 58 units below the canvas top edge.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -58f);   // bajo el titulo del menu
        rt.sizeDelta = new Vector2(200f, 52f);

        // Buttons sit 48 units either side of centre, 26 down, which is half the 52-unit bar
        // height, so they are vertically centred in it.
        CrearBoton(root.transform, "FlagES", LocFlags.Espana(), new Vector2(-48f, -26f),
            () => { Loc.SetLang("es", false); });
        CrearBoton(root.transform, "FlagEN", LocFlags.Inglaterra(), new Vector2(48f, -26f),
            () => { Loc.SetLang("en", false); });
        RefrescarSeleccion(canvas);
        // Drawn last so it renders and receives clicks above earlier siblings.
        root.transform.SetAsLastSibling();   // por encima del panel de opciones
    }

    /// <summary>Resalta (anillo dorado) la bandera del idioma activo.</summary>
    public static void RefrescarSeleccion(Transform canvas)
    {
        if (canvas == null) return;
        var root = canvas.Find(RootName);
        if (root == null) return;
        // Exactly one ring is lit: Spanish when Loc.EsEspanol is true, English otherwise.
        SetOutline(root.Find("FlagES"), Loc.EsEspanol);
        SetOutline(root.Find("FlagEN"), !Loc.EsEspanol);
    }

    static void SetOutline(Transform flag, bool on)
    {
        if (flag == null) return;
        // Only alpha changes; the gold colour is kept so it fades between 0 and 1.
        var im = flag.Find("Outline")?.GetComponent<Image>();
        if (im != null)
            im.color = on ? new Color(1f, 0.85f, 0.2f, 1f) : new Color(1f, 0.85f, 0.2f, 0f);
    }

    static void CrearBoton(Transform padre, string nombre, Sprite spr, Vector2 pos, UnityEngine.Events.UnityAction onClick)
    {
        var go = new GameObject(nombre, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(padre, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(72f, 48f);
        rt.anchoredPosition = pos;
        // anillo de seleccion (sprite blanco, aparece dorado si esta activo)
        var ring = new GameObject("Outline", typeof(RectTransform), typeof(Image));
        ring.transform.SetParent(go.transform, false);
        var ringRt = ring.GetComponent<RectTransform>();
        ringRt.anchorMin = Vector2.zero; ringRt.anchorMax = Vector2.one;
        // Extends 3 units beyond the button on every side, forming the visible border around the
        // dark background.
        ringRt.offsetMin = new Vector2(-3, -3); ringRt.offsetMax = new Vector2(3, 3);
        var ringIm = ring.GetComponent<Image>();
        ringIm.color = new Color(1f, 0.85f, 0.2f, 0f);   // invisible hasta SetOutline
        // Ring and flag do not take raycasts, so clicks reach the background Image that drives the
        // Button.
        ringIm.raycastTarget = false;
        ringIm.sprite = SpriteBlanco();
        // bandera encima
        var flag = new GameObject("Flag", typeof(RectTransform), typeof(Image));
        flag.transform.SetParent(go.transform, false);
        var frt = flag.GetComponent<RectTransform>();
        frt.anchorMin = Vector2.zero; frt.anchorMax = Vector2.one;
        frt.offsetMin = Vector2.zero; frt.offsetMax = Vector2.zero;
        var fim = flag.GetComponent<Image>();
        fim.sprite = spr; fim.preserveAspect = true;
        fim.raycastTarget = false; fim.color = Color.white;
        // fondo oscuro para que el anillo se vea
        var im = go.GetComponent<Image>();
        im.color = new Color(0.08f, 0.09f, 0.11f, 0.92f);
        im.raycastTarget = true;
        im.sprite = SpriteBlanco();
        go.GetComponent<Button>().onClick.AddListener(onClick);
    }

    static Sprite SpriteBlanco()
    {
        var integrado = Texture2D.whiteTexture;
        // A new Sprite is created on every call over Unity's shared white texture.
        return Sprite.Create(integrado, new Rect(0, 0, integrado.width, integrado.height), new Vector2(0.5f, 0.5f), 100f);
    }
}
