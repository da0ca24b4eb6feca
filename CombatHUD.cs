/*
 * Builds a target health panel entirely at runtime and animates it: a side label, a circular ship
 * portrait, a name strip and a health bar with a trailing strip. Mostrar sets the texts, colours
 * and target fill fractions and restarts a timer. Update eases both bars toward their targets and
 * deactivates the object once the timer runs out. AsegurarLayout runs at most once per instance
 * and replaces any existing children. The procedural sprites are static, so every instance shares
 * one set.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CombatHUD : MonoBehaviour
{
    // Barra con marco bronce, nombre azul/naranja, vida teal.
    static readonly Color Bronce = new Color(0.72f, 0.52f, 0.28f, 1f);
    static readonly Color AzulNombre = new Color(0.22f, 0.45f, 0.72f, 1f);
    static readonly Color NaranjaNombre = new Color(0.72f, 0.45f, 0.08f, 1f);
    static readonly Color TealVida = new Color(0.18f, 0.58f, 0.52f, 1f);
    static readonly Color PistaVida = new Color(0.18f, 0.18f, 0.2f, 0.95f);
    static readonly Color FondoPanel = new Color(0.10f, 0.09f, 0.08f, 0.92f);

    /// <summary>
    /// These public fields are overwritten by AsegurarLayout with the objects it creates, so
    /// references assigned in the inspector do not survive.
    /// </summary>
    public TextMeshProUGUI nombreTexto;
    public TextMeshProUGUI vidaTexto;
    public Image barraVida;
    public Image fondo;

    /// <summary>
    /// Seconds after the last Mostrar call before Update deactivates the panel.
    /// </summary>
    const float TiempoOcultar = 5.5f;
    /// <summary>
    /// Applied to the root RectTransform. The child offsets below are hard-coded pixel values that
    /// assume this 340 by 64 size.
    /// </summary>
    const float Ancho = 340f;
    const float Alto = 64f;

    /// <summary>
    /// Static sprites shared by every instance. AsegurarSprites creates each one only when it is
    /// null.
    /// </summary>
    static Sprite _sprCirculo;
    static Sprite _sprAnillo;
    static Sprite _sprBarco;
    static Sprite _sprPanel;

    TextMeshProUGUI _lblArAs;
    Image _imgNombre;
    Image _imgBarco;
    Image _pista;
    Image _fill;
    /// <summary>
    /// Trailing fill drawn behind _fill. It only shows where it reaches further right than the main
    /// fill.
    /// </summary>
    Image _ghost;
    Image _marcoPanel;
    /// <summary>
    /// Target fractions in 0..1 that Update steps the displayed fills toward.
    /// </summary>
    float _fillObjetivo = 1f;
    float _ghostObjetivo = 1f;
    /// <summary>
    /// Time.time of the last Mostrar call, used by the hide timer.
    /// </summary>
    float _tiempoUltima;
    /// <summary>
    /// Set on the first AsegurarLayout call so the hierarchy is built only once.
    /// </summary>
    bool _listo;

    void Awake()
    {
        AsegurarLayout();
    }

    public void Mostrar(string nombre, int vidaActual, int vidaMax, bool esAtaque, Sprite spriteBarco = null)
    {
        // Also called here because Awake does not run while the object has never been active, and
        // Mostrar may be the first call.
        AsegurarLayout();
        gameObject.SetActive(true);

        // The maximum is forced to at least 1 to avoid dividing by zero, and current health is
        // clamped into range. For example, vidaActual 150 with vidaMax 100 gives act 100, a full
        // bar.
        int max = Mathf.Max(1, vidaMax);
        int act = Mathf.Clamp(vidaActual, 0, max);
        // On a drop of more than 1% of the bar, the ghost jumps to the fill's current width. For
        // example, with the fill at 0.8 and new health 400/1000, the ghost is set to 0.8 and both
        // targets become 0.4. The ghost then trails down as a visible strip. On a heal there is no
        // jump.
        if (_fill != null && _fill.fillAmount > (float)act / max + 0.01f && _ghost != null)
        {
            _ghost.fillAmount = _fill.fillAmount;
        }

        _fillObjetivo = (float)act / max;
        _ghostObjetivo = _fillObjetivo;
        // Resets the hide timer, so each call keeps the panel visible for another TiempoOcultar
        // seconds.
        _tiempoUltima = Time.time;

        if (_lblArAs != null)
            _lblArAs.text = esAtaque ? "AR" : "AS";
        if (nombreTexto != null)
            nombreTexto.text = string.IsNullOrEmpty(nombre) ? "—" : nombre;
        if (vidaTexto != null)
            vidaTexto.text = $"{act:N0} / {max:N0}";
        if (_imgNombre != null)
            _imgNombre.color = esAtaque ? AzulNombre : NaranjaNombre;

        AplicarSpriteBarco(spriteBarco);
    }

    /// <summary>Icono del barco; sin sprite se usa el icono generico en bronce.</summary>
    void AplicarSpriteBarco(Sprite sp)
    {
        // _imgBarco only exists after AsegurarLayout has built the hierarchy.
        if (_imgBarco == null) return;
        if (sp != null)
        {
            _imgBarco.sprite = sp;
            _imgBarco.color = Color.white;
            _imgBarco.preserveAspect = true;
        }
        else
        {
            _imgBarco.sprite = _sprBarco;
            // Same tint AsegurarLayout gives the generic icon, so clearing a custom sprite
            // restores the default look.
            _imgBarco.color = new Color(0.85f, 0.68f, 0.28f, 1f);
            _imgBarco.preserveAspect = true;
        }
    }

    void Update()
    {
        if (!gameObject.activeSelf) return;

        // The two bars step toward their own targets with different rate arguments, 14 for the
        // fill and 4.5 for the ghost.
        if (_fill != null)
            _fill.fillAmount = HealthBarVisual.PasoFillHaciaObjetivo(
                _fill.fillAmount, _fillObjetivo, Time.deltaTime, 14f);
        if (_ghost != null)
            _ghost.fillAmount = HealthBarVisual.PasoFillHaciaObjetivo(
                _ghost.fillAmount, _ghostObjetivo, Time.deltaTime, 4.5f);
        // Deactivating the object stops Update until Mostrar activates it again.
        if (Time.time - _tiempoUltima > TiempoOcultar)
            gameObject.SetActive(false);
    }

    /// <summary>Construye la barra por código (sin depender del prefab del inspector).</summary>
    void AsegurarLayout()
    {
        if (_listo) return;
        // The flag is set before building, so any later call returns immediately even if the build
        // is still in progress.
        _listo = true;
        AsegurarSprites();

        // Children are removed back to front so the remaining indices stay valid. DestroyImmediate
        // removes them at once instead of at frame end, which keeps them from coexisting with the
        // new children.
        for (int i = transform.childCount - 1; i >= 0; i--)
            DestroyImmediate(transform.GetChild(i).gameObject);

        RectTransform rt = GetComponent<RectTransform>();
        if (rt != null)
            rt.sizeDelta = new Vector2(Ancho, Alto);

        // The root keeps an Image, made fully transparent and non-raycast. Any Outline on the root
        // is removed.
        fondo = GetComponent<Image>();
        if (fondo == null) fondo = gameObject.AddComponent<Image>();
        fondo.color = new Color(0, 0, 0, 0);
        fondo.raycastTarget = false;
        Outline contorno = GetComponent<Outline>();
        if (contorno != null) DestroyImmediate(contorno);

        // The side label sits at the left-middle anchor, 14 px in from the edge, in a 28 by 28
        // box.
        _lblArAs = CrearTmp(transform, "Lbl", "AR", 15f, FontStyles.Bold, TextAlignmentOptions.Center,
            new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(14f, 0f), new Vector2(28f, 28f));
        _lblArAs.color = Color.white;

        // The 54 px portrait is centred 52 px from the left, spanning x 25 to 79. The 58 px ring
        // spans 23 to 81, so the panel starting at 82 sits just right of it.
        float retratoSize = 54f;
        float retratoSep = 52f;

        // Retrato circular del barco.
        GameObject goCirc = new GameObject("Retrato",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        goCirc.transform.SetParent(transform, false);
        RectTransform rtRetrato = goCirc.GetComponent<RectTransform>();
        rtRetrato.anchorMin = rtRetrato.anchorMax = new Vector2(0f, 0.5f);
        rtRetrato.pivot = new Vector2(0.5f, 0.5f);
        rtRetrato.anchoredPosition = new Vector2(retratoSep, 0f);
        rtRetrato.sizeDelta = new Vector2(retratoSize, retratoSize);
        Image circImg = goCirc.GetComponent<Image>();
        circImg.sprite = _sprCirculo;
        circImg.color = new Color(0.08f, 0.07f, 0.06f, 1f);
        circImg.raycastTarget = false;
        // The mask clips the ship icon to the circular sprite. showMaskGraphic keeps the dark disk
        // visible behind the icon.
        Mask circMask = goCirc.AddComponent<Mask>();
        circMask.showMaskGraphic = true;

        // Icono del barco, centrado dentro del retrato.
        GameObject goBarco = new GameObject("Barco",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        goBarco.transform.SetParent(goCirc.transform, false);
        // A 6 px inset leaves the icon a 42 by 42 area inside the 54 px circle.
        Stretch(goBarco.GetComponent<RectTransform>(), 6f);
        _imgBarco = goBarco.GetComponent<Image>();
        _imgBarco.sprite = _sprBarco;
        _imgBarco.color = new Color(0.85f, 0.68f, 0.28f, 1f);
        _imgBarco.preserveAspect = true;
        _imgBarco.raycastTarget = false;

        // Anillo grueso del retrato.
        GameObject goAnillo = new GameObject("Anillo",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        // The ring is parented to the root, not the masked portrait, so it is not clipped. Because
        // it is created later, it draws over the portrait.
        goAnillo.transform.SetParent(transform, false);
        RectTransform rtAn = goAnillo.GetComponent<RectTransform>();
        rtAn.anchorMin = rtAn.anchorMax = new Vector2(0f, 0.5f);
        rtAn.pivot = new Vector2(0.5f, 0.5f);
        rtAn.anchoredPosition = new Vector2(retratoSep, 0f);
        rtAn.sizeDelta = new Vector2(retratoSize + 4f, retratoSize + 4f);
        Image anImg = goAnillo.GetComponent<Image>();
        anImg.sprite = _sprAnillo;
        anImg.color = Bronce;
        anImg.raycastTarget = false;

        // Panel principal (marco bronce + cuerpo oscuro), a la derecha del retrato.
        float panelIzquierdo = 82f;
        GameObject goMarco = new GameObject("Marco",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        goMarco.transform.SetParent(transform, false);
        RectTransform rtMarco = goMarco.GetComponent<RectTransform>();
        rtMarco.anchorMin = new Vector2(0f, 0f);
        rtMarco.anchorMax = new Vector2(1f, 1f);
        // Inset 82 px on the left, 6 px on the right and 4 px top and bottom. At 340 by 64 this
        // gives a 252 by 56 frame.
        rtMarco.offsetMin = new Vector2(panelIzquierdo, 4f);
        rtMarco.offsetMax = new Vector2(-6f, -4f);
        _marcoPanel = goMarco.GetComponent<Image>();
        _marcoPanel.sprite = _sprPanel;
        _marcoPanel.type = Image.Type.Sliced;
        _marcoPanel.color = Bronce;
        _marcoPanel.raycastTarget = false;

        GameObject goPanel = new GameObject("Panel",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        goPanel.transform.SetParent(goMarco.transform, false);
        // The dark body is inset 2 px, leaving a 2 px bronze border from the frame behind it.
        Stretch(goPanel.GetComponent<RectTransform>(), 2f);
        Image panel = goPanel.GetComponent<Image>();
        panel.sprite = _sprPanel;
        panel.type = Image.Type.Sliced;
        panel.color = FondoPanel;
        panel.raycastTarget = false;

        // Mitad superior: nombre sobre fondo azul/naranja
        GameObject goNombre = new GameObject("NombreBar",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        goNombre.transform.SetParent(panel.transform, false);
        RectTransform rtN = goNombre.GetComponent<RectTransform>();
        // The name strip fills the top half and the health track the bottom half. Each keeps a 3
        // px side margin and a 1 px gap at the middle.
        rtN.anchorMin = new Vector2(0f, 0.5f);
        rtN.anchorMax = new Vector2(1f, 1f);
        rtN.offsetMin = new Vector2(3f, 1f);
        rtN.offsetMax = new Vector2(-3f, -3f);
        _imgNombre = goNombre.GetComponent<Image>();
        _imgNombre.sprite = _sprPanel;
        _imgNombre.type = Image.Type.Sliced;
        _imgNombre.color = AzulNombre;
        _imgNombre.raycastTarget = false;

        nombreTexto = CrearTmp(goNombre.transform, "Nombre", "—", 15f, FontStyles.Bold, TextAlignmentOptions.Left,
            Vector2.zero, Vector2.one, new Vector2(10f, 0f), new Vector2(-8f, 0f));
        // Overrides the offsets CrearTmp applied, giving the name 10 px padding on the left and 8
        // px on the right.
        StretchTmp(nombreTexto.rectTransform, 10f, 0f, 8f, 0f);
        nombreTexto.color = Color.white;

        // Mitad inferior: vida (pista teal)
        GameObject goVida = new GameObject("VidaBar",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        goVida.transform.SetParent(panel.transform, false);
        RectTransform rtV = goVida.GetComponent<RectTransform>();
        rtV.anchorMin = new Vector2(0f, 0f);
        rtV.anchorMax = new Vector2(1f, 0.5f);
        rtV.offsetMin = new Vector2(3f, 3f);
        rtV.offsetMax = new Vector2(-3f, -1f);
        _pista = goVida.GetComponent<Image>();
        _pista.sprite = _sprPanel;
        _pista.type = Image.Type.Sliced;
        _pista.color = PistaVida;
        _pista.raycastTarget = false;

        // The ghost is created before the fill so it renders underneath it.
        _ghost = CrearFill(goVida.transform, "Ghost", new Color(0.55f, 0.35f, 0.20f, 0.55f));
        _fill = CrearFill(goVida.transform, "Fill", TealVida);
        // The public barraVida field points at the main fill, not the ghost.
        barraVida = _fill;

        // Created last among the track's children, so the numbers draw over both fills.
        vidaTexto = CrearTmp(goVida.transform, "Vida", "0 / 0", 13f, FontStyles.Bold,
            TextAlignmentOptions.Center, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        Stretch(vidaTexto.rectTransform, 0f);
        vidaTexto.color = Color.white;
        vidaTexto.raycastTarget = false;
    }

    /// <summary>
    /// A horizontal, left-origin filled image. fillAmount 0.25 shows the left quarter of the track.
    /// </summary>
    static Image CrearFill(Transform parent, string name, Color c)
    {
        GameObject go = new GameObject(name,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(parent, false);
        Stretch(go.GetComponent<RectTransform>(), 0f);
        Image im = go.GetComponent<Image>();
        im.sprite = _sprPanel;
        im.type = Image.Type.Filled;
        im.fillMethod = Image.FillMethod.Horizontal;
        im.fillOrigin = (int)Image.OriginHorizontal.Left;
        im.fillAmount = 1f;
        im.color = c;
        im.raycastTarget = false;
        return im;
    }

    /// <summary>
    /// When both anchors are equal, anchoredPos and sizeDelta are used as position and size. When
    /// they differ, they become offsetMin and the negated offsetMax, so zero vectors stretch the
    /// text over the whole parent.
    /// </summary>
    static TextMeshProUGUI CrearTmp(Transform parent, string name, string text, float size,
        FontStyles style, TextAlignmentOptions align,
        Vector2 aMin, Vector2 aMax, Vector2 anchoredPos, Vector2 sizeDelta)
    {
        GameObject go = new GameObject(name,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = aMin;
        rt.anchorMax = aMax;
        rt.pivot = new Vector2(0.5f, 0.5f);
        if (aMin == aMax)
        {
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = sizeDelta;
        }
        else
        {
            rt.offsetMin = anchoredPos;
            rt.offsetMax = -sizeDelta;
        }

        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.fontStyle = style;
        t.alignment = align;
        t.color = Color.white;
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Truncate;
        // The font is only replaced when TMP settings provide a default font asset.
        if (TMP_Settings.defaultFontAsset != null)
            t.font = TMP_Settings.defaultFontAsset;
        return t;
    }

    static void StretchTmp(RectTransform rt, float left, float bottom, float right, float top)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
    }

    static void Stretch(RectTransform rt, float inset = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
    }

    // --- Sprites procedurales ---

    static void AsegurarSprites()
    {
        // A destroyed sprite compares equal to null under Unity's equality, so it would be
        // regenerated here.
        if (_sprCirculo == null) _sprCirculo = SpriteCirculo(64, false);
        if (_sprAnillo == null) _sprAnillo = SpriteCirculo(64, true);
        if (_sprBarco == null) _sprBarco = SpriteBarco(64);
        if (_sprPanel == null) _sprPanel = SpritePanel(32);
    }

    static Sprite SpriteCirculo(int size, bool anillo)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        // For size 64 the centre is 31.5, the outer radius 30.72 and the inner radius 24.32.
        float c = (size - 1) * 0.5f;
        float outer = size * 0.48f;
        float inner = size * 0.38f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                float a;
                if (anillo)
                {
                    if (dist > outer || dist < inner) a = 0f;
                    else
                    {
                        // Alpha peaks at the band's middle radius of 27.52 and falls off linearly
                        // over 3.52 px. At the outer radius it is 1 - 3.2/3.52, about 0.09, which
                        // softens both edges.
                        a = Mathf.Clamp01(1f - Mathf.Abs(dist - (outer + inner) * 0.5f) / ((outer - inner) * 0.55f));
                    }
                }
                else
                {
                    // The disk fades from alpha 0 at the outer radius to full alpha 0.25 px inside
                    // it, giving a one-pixel anti-aliased rim.
                    a = dist <= outer ? Mathf.Clamp01((outer - dist) * 4f) : 0f;
                }

                // Muescas radiales en el anillo.
                if (anillo && a > 0.2f)
                {
                    float ang = Mathf.Atan2(y - c, x - c);
                    // Repeat splits the full turn into twelve 30-degree sectors. Subtracting π/12
                    // measures the angle from each sector's centre, so alpha is capped near twelve
                    // evenly spaced directions.
                    float spoke = Mathf.Abs(Mathf.Repeat(ang + Mathf.PI, Mathf.PI / 6f) - Mathf.PI / 12f);
                    // The dist check skips the innermost pixel ring, so the notches do not cut the
                    // inner edge.
                    if (spoke < 0.08f && dist > inner + 1f)
                        a = Mathf.Min(a, 0.35f);
                }
                tex.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        }
        // The second argument frees the CPU-side pixel copy, so SetPixel cannot be used on this
        // texture afterwards.
        tex.Apply(false, true);
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    static Sprite SpriteBarco(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        // Clears the texture so that only the filled shapes below are opaque.
        Clear(tex);
        // Cuerpo, mástil y vela (alfa blanco: el color bronce lo da Image.color).
        RellenarTrapecio(tex, size * 0.22f, size * 0.28f, size * 0.78f, size * 0.28f,
            size * 0.18f, size * 0.42f, Color.white);
        // A deck bar above the hull, a thin vertical mast at about x 31 to 33, then a triangular
        // sail to the right of the mast.
        RellenarRect(tex, size * 0.28f, size * 0.40f, size * 0.72f, size * 0.48f, Color.white);
        RellenarRect(tex, size * 0.48f, size * 0.48f, size * 0.52f, size * 0.78f, Color.white);
        RellenarTri(tex, size * 0.52f, size * 0.75f, size * 0.52f, size * 0.50f, size * 0.72f, size * 0.58f,
            Color.white);
        tex.Apply(false, true);
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    static Sprite SpritePanel(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                tex.SetPixel(x, y, Color.white);
        tex.Apply(false, true);
        // The 6 px borders on every side let Sliced images stretch the middle while keeping the
        // corners intact.
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f,
            0, SpriteMeshType.FullRect, new Vector4(6, 6, 6, 6));
    }

    static void Clear(Texture2D tex)
    {
        Color clear = new Color(0, 0, 0, 0);
        for (int y = 0; y < tex.height; y++)
            for (int x = 0; x < tex.width; x++)
                tex.SetPixel(x, y, clear);
    }

    /// <summary>
    /// Floor and ceil round outward, and both bounds are inclusive and clamped to the texture, so
    /// out-of-range shapes are cut off rather than throwing.
    /// </summary>
    static void RellenarRect(Texture2D tex, float x0, float y0, float x1, float y1, Color c)
    {
        int i0 = Mathf.Clamp(Mathf.FloorToInt(x0), 0, tex.width - 1);
        int i1 = Mathf.Clamp(Mathf.CeilToInt(x1), 0, tex.width - 1);
        int j0 = Mathf.Clamp(Mathf.FloorToInt(y0), 0, tex.height - 1);
        int j1 = Mathf.Clamp(Mathf.CeilToInt(y1), 0, tex.height - 1);
        for (int y = j0; y <= j1; y++)
            for (int x = i0; x <= i1; x++)
                tex.SetPixel(x, y, c);
    }

    static void RellenarTrapecio(Texture2D tex, float xTopL, float yTop, float xTopR, float yBotUnused,
        float xBotL, float yBot, Color c)
    {
        // Rows are taken from the smaller to the larger of the two y values, so the call works
        // whichever edge is numerically higher.
        int j0 = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(yBot, yTop)), 0, tex.height - 1);
        int j1 = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(yBot, yTop)), 0, tex.height - 1);
        for (int y = j0; y <= j1; y++)
        {
            // t goes from 0 at the yBot row to 1 at the yTop row and interpolates both
            // horizontal limits. If there is only one row, that row uses the lower edge.
            float t = j1 == j0 ? 0f : (yBot <= yTop ? y - j0 : j1 - y) / (float)(j1 - j0);
            float left = Mathf.Lerp(xBotL, xTopL, t);
            float right = Mathf.Lerp(tex.width - xBotL, xTopR, t);
            int i0 = Mathf.Clamp(Mathf.FloorToInt(left), 0, tex.width - 1);
            int i1 = Mathf.Clamp(Mathf.CeilToInt(right), 0, tex.width - 1);
            for (int x = i0; x <= i1; x++)
                tex.SetPixel(x, y, c);
        }
    }

    static void RellenarTri(Texture2D tex, float x0, float y0, float x1, float y1, float x2, float y2, Color c)
    {
        // Only the clamped bounding box is scanned, and each pixel is tested at its centre, x +
        // 0.5 and y + 0.5.
        int i0 = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(x0, x1, x2)), 0, tex.width - 1);
        int i1 = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(x0, x1, x2)), 0, tex.width - 1);
        int j0 = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(y0, y1, y2)), 0, tex.height - 1);
        int j1 = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(y0, y1, y2)), 0, tex.height - 1);
        for (int y = j0; y <= j1; y++)
            for (int x = i0; x <= i1; x++)
                if (PuntoEnTri(x + 0.5f, y + 0.5f, x0, y0, x1, y1, x2, y2))
                    tex.SetPixel(x, y, c);
    }

    static bool PuntoEnTri(float px, float py, float x0, float y0, float x1, float y1, float x2, float y2)
    {
        // Each value is the cross product of the point against one edge. The point is inside or on
        // an edge when the three signs are not mixed, which holds for either winding order.
        float d1 = (px - x1) * (y0 - y1) - (x0 - x1) * (py - y1);
        float d2 = (px - x2) * (y1 - y2) - (x1 - x2) * (py - y2);
        float d3 = (px - x0) * (y2 - y0) - (x2 - x0) * (py - y0);
        bool neg = d1 < 0 || d2 < 0 || d3 < 0;
        bool pos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(neg && pos);
    }
}
