/*
 * Builds the shop's list of market rows and opens a quantity popup when the player buys an item.
 * `Inicializar` clears the resource container, then instantiates one prefab row per item. Each row
 * is styled by `EstiloPuestoMercado`, filled with localized texts and an icon, and its button is
 * wired to `Comprar`. Icons come from HUD icon sets or the inspector table first, then from a
 * remote URL fetched behind a grey placeholder. On start and on enable, the server-time label is
 * found or created and registered with `RelojServidorUI`; enabling also asks `TiendaSelector` for
 * the auction data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;

public class TiendaUI : MonoBehaviour
{
    /// <summary>
    /// The prefab is expected to have children named Nombre, Cantidad, Precio, Imagen and Boton;
    /// any child that is missing is skipped by the null checks in the styling and filling code.
    /// </summary>
    public GameObject itemPrefab;                 
    public Transform contenidoRecursos;           
    public Transform contenidoEspeciales;         
    public List<Sprite> spritesItems;             

    /// <summary>
    /// Inspector entry pairing a resource column key with an icon; `SpritePorColumna` matches it
    /// trimmed and case-insensitively, and the first match wins.
    /// </summary>
    [System.Serializable]
    public class IconoPorRecurso
    {
        [Tooltip("Mismo texto que columna_recurso en BD, ej. llaves, cohete, bala_fuego")]
        public string columna_recurso;
        public Sprite icono;
    }

    [SerializeField] IconoPorRecurso[] iconosPorColumnaRecurso;

    [Tooltip("Opcional: muestra la hora del servidor en Colombia (America/Bogota) vía obtener_hora_servidor.php")]
    public TextMeshProUGUI horaServidorColombia;
    /// <summary>
    /// Static, so one lazily created white sprite is shared by every instance of this component.
    /// </summary>
    static Sprite _spriteBlanco;

    List<ItemTienda> items = new List<ItemTienda>();

    void Start()
    {
        // Runs before `RelojServidorUI.Registrar` so registration receives the created or found
        // label instead of null.
        AsegurarTextoHoraServidorEnPanel();
        AplicarEstiloMercado();
        RelojServidorUI.Registrar(horaServidorColombia);
    }

    public void AplicarIconoPublico(ItemTienda item, Transform imagenT) => AplicarImagenItem(item, imagenT);

    /// Crea el texto de hora en el panel padre si no existe (evita panel negro vacío).
    private void AsegurarTextoHoraServidorEnPanel()
    {
        // A label assigned in the inspector is kept and nothing is created.
        if (horaServidorColombia != null) return;
        // Only direct children of this object's parent are searched for a panel named exactly
        // ComercioPanel.
        var ladoDer = transform.parent;
        if (ladoDer == null) return;
        Transform comercioPanel = null;
        for (int i = 0; i < ladoDer.childCount; i++)
        {
            var ch = ladoDer.GetChild(i);
            if (ch != null && ch.name == "ComercioPanel") { comercioPanel = ch; break; }
        }
        if (comercioPanel == null) return;
        // Reusing an existing label keeps repeated calls from stacking duplicate texts.
        var existente = comercioPanel.Find("HoraServidorColombia");
        if (existente != null)
        {
            horaServidorColombia = existente.GetComponent<TextMeshProUGUI>();
            return;
        }
        var go = new GameObject("HoraServidorColombia");
        go.transform.SetParent(comercioPanel, false);
        var rt = go.AddComponent<RectTransform>();
        // Anchored at the panel's top centre, 88 units down, as a 1100x40 strip.
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -88f);
        rt.sizeDelta = new Vector2(1100f, 40f);
        var txt = go.AddComponent<TextMeshProUGUI>();
        // Takes the font of any text already inside the panel, including inactive ones, and falls
        // back to the TMP default font.
        var refText = comercioPanel.GetComponentInChildren<TextMeshProUGUI>(true);
        if (refText != null && refText.font != null)
            txt.font = refText.font;
        else if (TMP_Settings.defaultFontAsset != null)
            txt.font = TMP_Settings.defaultFontAsset;
        txt.fontSize = 18f;
        txt.alignment = TextAlignmentOptions.Center;
        txt.color = new Color(0.95f, 0.82f, 0.42f);
        // Not a raycast target, so clicks pass through to the controls underneath.
        txt.raycastTarget = false;
        txt.text = Loc.T("shop.dock");
        horaServidorColombia = txt;
    }

    void AplicarEstiloMercado()
    {
        BazarUI.Asegurar(this);
    }

    static Sprite SpriteBlanco()
    {
        if (_spriteBlanco == null)
        {
            var t = Texture2D.whiteTexture;
            _spriteBlanco = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }
        return _spriteBlanco;
    }

    void OnEnable()
    {
        RelojServidorUI.Registrar(horaServidorColombia);
        // The null-conditional skips the auction request when `Asegurar` returns null.
        TiendaSelector.Asegurar()?.PedirSubasta();
    }

    void AplicarImagenItem(ItemTienda item, Transform imagenT)
    {
        if (item == null || imagenT == null) return;
        var img = imagenT.GetComponent<Image>();
        // Looks for the Image on the Imagen transform itself first, then on any descendant,
        // including inactive ones.
        if (img == null) img = imagenT.GetComponentInChildren<Image>(true);
        if (img == null) return;
        img.preserveAspect = true;

        // Normalised key: " Llaves " becomes "llaves", and a null column becomes "".
        string keyNormalizado = item.columna_recurso != null ? item.columna_recurso.Trim().ToLowerInvariant() : "";

        // First priority is the HUD icon set "TiendaIcons"; a hit ends the method with no remote
        // request.
        Sprite porHud = HudIconos.ObtenerEn("TiendaIcons", keyNormalizado);
        if (porHud != null)
        {
            img.sprite = porHud;
            img.color = Color.white;
            return;
        }

        // Second priority is the inspector table plus the HUD alias rules in `SpritePorColumna`.
        var porInspector = SpritePorColumna(keyNormalizado);
        if (porInspector != null)
        {
            img.sprite = porInspector;
            img.color = Color.white;
            return;
        }

        // 3) Visual gris neutro mientras carga URL remota
        img.sprite = SpriteBlanco();
        img.color = new Color(0.38f, 0.42f, 0.48f, 1f);

        // URL sources in order: the item's own `sprite_url`, then the item catalog entry for the
        // key, then the bullet-type catalog.
        string url = item.sprite_url;
        if (string.IsNullOrWhiteSpace(url) && !string.IsNullOrEmpty(keyNormalizado))
        {
            var info = ItemsCatalogo.Asegurar().Obtener(keyNormalizado);
            if (info != null && !string.IsNullOrWhiteSpace(info.spriteUrl))
                url = info.spriteUrl;
        }
        if (string.IsNullOrWhiteSpace(url) && keyNormalizado.StartsWith("bala_tipo_"))
        {
            int id = 0;
            // For "bala_tipo_3", id is 3; a suffix that does not parse, such as "bala_tipo_x",
            // leaves id at 0 and no lookup happens.
            int.TryParse(keyNormalizado.Substring("bala_tipo_".Length), out id);
            var tb = id > 0 ? TiposBalaCatalogo.Asegurar().Obtener(id) : null;
            if (tb != null && !string.IsNullOrWhiteSpace(tb.spriteUrl))
                url = tb.spriteUrl;
        }
        // Without any URL the grey placeholder stays as the final image.
        if (string.IsNullOrWhiteSpace(url)) return;
        UrlSprites.Asegurar().Pedir(url, sp =>
        {
            // The download can finish after the row was destroyed; Unity's overloaded null check
            // catches a destroyed Image.
            if (img == null || sp == null) return;
            img.sprite = sp;
            img.color = Color.white;
            img.preserveAspect = true;
        });
    }

    Sprite SpritePorColumna(string col)
    {
        // An empty key, such as an item with a null column, never matches anything.
        if (string.IsNullOrEmpty(col)) return null;
        if (iconosPorColumnaRecurso != null)
        {
            foreach (var e in iconosPorColumnaRecurso)
            {
                if (e == null || e.icono == null) continue;
                if (string.IsNullOrEmpty(e.columna_recurso)) continue;
                if (string.Equals(e.columna_recurso.Trim(), col, System.StringComparison.OrdinalIgnoreCase))
                    return e.icono;
            }
        }
        string keyHud = col;
        // Both bullet aliases return here, possibly null, without reaching the generic lookup
        // below.
        if (col == "bala_fuego" || col == "bala_tipo_1") return HudIconos.Obtener("bala_tipo_1") ?? HudIconos.Obtener("fuego");
        if (col == "bala_luminosa" || col == "bala_tipo_2") return HudIconos.Obtener("bala_tipo_2") ?? HudIconos.Obtener("luminosa");
        if (col == "llaves") keyHud = "llaves";
        else if (col == "llaves_evento")
        {
            // If the event key icon is absent, the lookup falls through to the regular "llaves"
            // icon.
            var icoEvt = HudIconos.Obtener("llaves_evento");
            if (icoEvt != null) return icoEvt;
            keyHud = "llaves";
        }
        else if (col == "bala_reparadora" || col == "bala_reparar")
        {
            // For the repair bullet, tries the HUD sprite of the main healing bullet type id, then
            // the named icon, then the generic path.
            int cura = TiposBalaCatalogo.IdCuraPrincipal();
            var sprCura = cura > 0 ? HudIconos.SpriteHudTipoBala(cura) : null;
            if (sprCura != null) return sprCura;
            sprCura = HudIconos.Obtener("bala_reparadora");
            if (sprCura != null) return sprCura;
            keyHud = "bala_reparadora";
        }
        // Generic path: try the mapped key, then the raw column if it differs. For "bala_reparar"
        // this tries "bala_reparadora" once more and then "bala_reparar".
        var ico = HudIconos.Obtener(keyHud);
        if (ico != null) return ico;
        if (keyHud != col)
            return HudIconos.Obtener(col);
        return null;
    }

    public void Inicializar(List<ItemTienda> datos)
    {
        // The list is stored by reference, and only the resource container is cleared and rebuilt
        // here.
        items = datos;
        AplicarEstiloMercado();
        LimpiarContenido(contenidoRecursos);

        foreach (var it in items)
        {
            // Null items are skipped, and a missing container skips every item.
            if (it == null || contenidoRecursos == null) continue;
            GameObject nuevo = Instantiate(itemPrefab, contenidoRecursos);
            // Styling runs before the texts are filled; it positions the children and sets fonts
            // and colours, but not content.
            EstiloPuestoMercado(nuevo, it);
            {

                var t1 = nuevo.transform.Find("Nombre")?.GetComponent<TextMeshProUGUI>();
                if (t1 != null) t1.text = Loc.Db(it.nombre);

                var t2 = nuevo.transform.Find("Cantidad")?.GetComponent<TextMeshProUGUI>();
                // The Cantidad label shows a fixed localized price-unit caption, not a quantity.
                if (t2 != null) t2.text = Loc.T("ui.price_unit");

                var t3 = nuevo.transform.Find("Precio")?.GetComponent<TextMeshProUGUI>();
                if (t3 != null) t3.text = BazarUI.OroTxt(it.precio) + " " + Loc.Item(it.moneda);


                var imagenT = nuevo.transform.Find("Imagen");
                AplicarImagenItem(it, imagenT);

                var boton = nuevo.transform.Find("Boton")?.GetComponent<Button>();
                // The lambda captures this item so each button buys its own row.
                var copia = it;
                if (boton != null) {
                    // Listeners already on the prefab button are removed so a click only calls
                    // `Comprar`.
                    boton.onClick.RemoveAllListeners();
                    boton.onClick.AddListener(() => Comprar(copia));
                    var txt = boton.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (txt != null) txt.text = Loc.T("ui.buy");
                }
            }
        }
    }


    void EstiloPuestoMercado(GameObject obj, ItemTienda item)
    {
        if (obj == null) return;
        obj.transform.localScale = Vector3.one;

        // Only `es_especial` == 1 counts as special; any other value styles the row as normal.
        bool esp = item != null && item.es_especial == 1;

        var img = obj.GetComponent<Image>();
        if (img != null)
        {
            img.color = esp ? new Color(0.34f, 0.24f, 0.06f, 0.98f) : BazarUI.Fila;
            img.raycastTarget = true;
        }
        var outline = obj.GetComponent<Outline>();
        if (esp)
        {
            // The outline is added only when needed, and on normal rows it is disabled rather than
            // removed, so a reused row can switch back.
            if (outline == null) outline = obj.AddComponent<Outline>();
            outline.effectColor = BazarUI.Oro;
            outline.effectDistance = new Vector2(2.5f, -2.5f);
            outline.enabled = true;
        }
        else if (outline != null)
            outline.enabled = false;

        var le = obj.GetComponent<LayoutElement>();
        if (le == null) le = obj.AddComponent<LayoutElement>();
        // One touch-aware height drives both the layout element and the rect size.
        float itemAlto = UiResponsive.AltoToque(86f, 118f);
        le.minHeight = itemAlto;
        le.preferredHeight = itemAlto;
        le.flexibleWidth = 1f;
        // A preferred width of -1 leaves the width unset, so the row width comes from
        // `flexibleWidth`.
        le.preferredWidth = -1f;

        var rt = obj.GetComponent<RectTransform>();
        if (rt != null)
        {
            // Stretched horizontally and anchored to the top edge, with the height set by
            // `sizeDelta`.
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(0, itemAlto);
        }

        float imgSz = UiResponsive.AltoToque(64f, 80f);
        // The image sits 16 units from the left edge, vertically centred, as an `imgSz` square.
        ColocarHijo(obj.transform, "Imagen",
            amin: new Vector2(0f, 0.5f), amax: new Vector2(0f, 0.5f),
            pos: new Vector2(16f, 0f), size: new Vector2(imgSz, imgSz),
            pivot: new Vector2(0f, 0.5f), offMin: Vector2.zero, offMax: Vector2.zero);
        // The name fills the upper band of the left 55% of the row, starting `imgSz` + 28 units in
        // so it clears the image; Cantidad takes the band below.
        ColocarHijo(obj.transform, "Nombre",
            amin: new Vector2(0f, 0.52f), amax: new Vector2(0.55f, 1f),
            pos: Vector2.zero, size: Vector2.zero,
            pivot: new Vector2(0f, 1f), offMin: new Vector2(imgSz + 28f, 4f), offMax: new Vector2(-8f, -6f));
        ColocarHijo(obj.transform, "Cantidad",
            amin: new Vector2(0f, 0f), amax: new Vector2(0.55f, 0.52f),
            pos: Vector2.zero, size: Vector2.zero,
            pivot: new Vector2(0f, 0.5f), offMin: new Vector2(imgSz + 28f, 8f), offMax: new Vector2(-8f, 0f));
        // The price takes the 55%–78% column; the button is centred 70 units right of the 78%
        // line.
        ColocarHijo(obj.transform, "Precio",
            amin: new Vector2(0.55f, 0f), amax: new Vector2(0.78f, 1f),
            pos: Vector2.zero, size: Vector2.zero,
            pivot: new Vector2(0.5f, 0.5f), offMin: new Vector2(8f, 8f), offMax: new Vector2(-8f, -8f));
        float btnAlto = UiResponsive.AltoToque(32f, 48f);
        ColocarHijo(obj.transform, "Boton",
            amin: new Vector2(0.78f, 0.5f), amax: new Vector2(0.78f, 0.5f),
            pos: new Vector2(70f, 0f), size: new Vector2(UiResponsive.AltoToque(120f, 150f), btnAlto),
            pivot: new Vector2(0.5f, 0.5f), offMin: Vector2.zero, offMax: Vector2.zero);

        var nomTxt = obj.transform.Find("Nombre")?.GetComponent<TextMeshProUGUI>();
        if (nomTxt != null)
        {
            nomTxt.enableAutoSizing = false;
            nomTxt.fontSize = UiResponsive.FuenteMenu(18f);
            nomTxt.color = esp ? BazarUI.Oro : new Color(0.93f, 0.91f, 0.86f, 1f);
            nomTxt.alignment = TextAlignmentOptions.MidlineLeft;
        }
        var cantTxt = obj.transform.Find("Cantidad")?.GetComponent<TextMeshProUGUI>();
        if (cantTxt != null)
        {
            cantTxt.enableAutoSizing = false;
            cantTxt.fontSize = UiResponsive.FuenteMenu(14f);
            cantTxt.color = BazarUI.Gris;
            cantTxt.alignment = TextAlignmentOptions.TopLeft;
        }
        var precioTxt = obj.transform.Find("Precio")?.GetComponent<TextMeshProUGUI>();
        if (precioTxt != null)
        {
            precioTxt.enableAutoSizing = false;
            precioTxt.fontSize = UiResponsive.FuenteMenu(16f);
            precioTxt.color = BazarUI.Oro;
            precioTxt.alignment = TextAlignmentOptions.MidlineLeft;
        }

        var btnT = obj.transform.Find("Boton");
        var btnImg = btnT != null ? btnT.GetComponent<Image>() : null;
        var boton = btnT != null ? btnT.GetComponent<Button>() : null;
        var btnTxt = btnT != null ? btnT.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        BazarUI.PintarBotonOro(btnImg, btnTxt, boton);

        // Runs last so the special tag is added or hidden after all other styling.
        MarcarEspecial(obj.transform, esp);
    }

    static void MarcarEspecial(Transform card, bool especial)
    {
        // An existing MarcaEspecial child is reused; for normal rows it is only hidden.
        var contLoc = card.Find("MarcaEspecial");
        if (!especial)
        {
            if (contLoc != null) contLoc.gameObject.SetActive(false);
            return;
        }

        TextMeshProUGUI tag;
        if (contLoc == null)
        {
            // A new tag sits at the row's top-right corner, 110x22 units.
            var go = new GameObject("MarcaEspecial", typeof(RectTransform));
            go.transform.SetParent(card, false);
            var grt = go.GetComponent<RectTransform>();
            grt.anchorMin = new Vector2(1f, 1f);
            grt.anchorMax = new Vector2(1f, 1f);
            grt.pivot = new Vector2(1f, 1f);
            grt.anchoredPosition = new Vector2(-10f, -4f);
            grt.sizeDelta = new Vector2(110f, 22f);
            tag = go.AddComponent<TextMeshProUGUI>();
            tag.fontSize = 13f;
            tag.fontStyle = FontStyles.Bold;
            tag.alignment = TextAlignmentOptions.MidlineRight;
            tag.color = BazarUI.Oro;
            tag.raycastTarget = false;
            if (TMP_Settings.defaultFontAsset != null)
                tag.font = TMP_Settings.defaultFontAsset;
        }
        else
        {
            contLoc.gameObject.SetActive(true);
            tag = contLoc.GetComponent<TextMeshProUGUI>();
        }
        // If an existing MarcaEspecial child has no TMP text, tag is null and no text is set.
        if (tag != null) tag.text = Loc.T("ui.special");
    }

    /// <summary>
    /// Shorthand with a centred pivot and no offsets.
    /// </summary>
    static void ColocarHijo(Transform padre, string nombre, Vector2 amin, Vector2 amax, Vector2 pos, Vector2 size)
    {
        ColocarHijo(padre, nombre, amin, amax, pos, size, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
    }

    static void ColocarHijo(Transform padre, string nombre, Vector2 amin, Vector2 amax, Vector2 pos, Vector2 size,
        Vector2 pivot, Vector2 offMin, Vector2 offMax)
    {
        var hijo = padre.Find(nombre);
        if (hijo == null) return;
        var rt = hijo.GetComponent<RectTransform>();
        if (rt == null) return;
        rt.anchorMin = amin;
        rt.anchorMax = amax;
        rt.pivot = pivot;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        // Offsets are applied only when one is non-zero, because setting `offsetMin` or
        // `offsetMax` rewrites the `anchoredPosition` and `sizeDelta` set above; stretched
        // children pass zero position and size and rely on the offsets.
        if (offMin != Vector2.zero || offMax != Vector2.zero)
        {
            rt.offsetMin = offMin;
            rt.offsetMax = offMax;
        }
        // Scale is reset to 1, and children without a matching name or RectTransform are left
        // untouched.
        hijo.localScale = Vector3.one;
    }

    void LimpiarContenido(Transform panel)
    {
        // Destroy is deferred to the end of the frame, so old rows still exist while the new ones
        // are instantiated.
        foreach (Transform child in panel)
            Destroy(child.gameObject);
    }

    public void Comprar(ItemTienda item)
    {
        if (item == null) return;
        var comercioPanel = BazarUI.BuscarComercioPanel(this);
        // The popup is parented to the market panel when one is found, otherwise to this object.
        Transform popupParent = comercioPanel != null ? comercioPanel : transform;
        TiendaCantidadPopup.Mostrar(item, popupParent);
    }
}
