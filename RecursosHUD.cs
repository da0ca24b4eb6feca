/*
 * Keeps the gold and pearl counters of the HUD in step with the session and the server. One live
 * instance subscribes to the session's resource-changed event in Awake. In Start it lays the
 * counters out inside the top panel, asks the item catalogue for their icons and starts a polling
 * loop that posts the user id and waits two seconds after each reply. A valid reply is pushed into
 * the session, the key sync and both texts, and then the session event is raised, which re-renders
 * the texts from session values.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class RecursosHUD : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance and cleared in OnDestroy only while it still points to
    /// this component.
    /// </summary>
    public static RecursosHUD instance;

    public TextMeshProUGUI textoOro;
    public TextMeshProUGUI textoPerlas;

    void Awake()
    {
        // A duplicate destroys only this component, not its GameObject, and returns before
        // subscribing, so just one HUD listens to the session event.
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }
        instance = this;
        // Removed again in OnDestroy; without that, a destroyed HUD would stay in the static
        // event's invocation list.
        SessionManager.OnClienteRecursosActualizados += ActualizarTextosDesdeSesion;
    }

    void OnDestroy()
    {
        SessionManager.OnClienteRecursosActualizados -= ActualizarTextosDesdeSesion;
        // Removing a handler that was never added, as when Start returned early, leaves a C# event
        // unchanged.
        ItemsCatalogo.OnCatalogoListo -= AplicarIconosDesdeCatalogo;
        if (instance == this)
            instance = null;
    }

    /// <summary>Refresco inmediato. Sin coroutines: más estable si el HUD se reinstala.</summary>
    void ActualizarTextosDesdeSesion()
    {
        // Unity's overloaded == makes a destroyed component equal null, so this stops a static
        // event call from reaching a HUD that has already been destroyed.
        if (this == null)
            return;
        RefrescarTextoOroPerlasDesdeSesion();
    }

    /// <summary>Fuerza el texto de oro/perlas con los valores de SessionManager (p. ej. menú Tienda).</summary>
    public void RefrescarTextoOroPerlasDesdeSesion()
    {
        // Does nothing while the HUD is disabled or no session exists; "N0" adds group separators,
        // so 12345 shows as "12,345" under an English culture.
        if (this == null || !isActiveAndEnabled)
            return;
        if (SessionManager.instance == null)
            return;
        if (textoOro != null)
            textoOro.text = SessionManager.instance.oro.ToString("N0");
        if (textoPerlas != null)
            textoPerlas.text = SessionManager.instance.perlas.ToString("N0");
    }

    void Start()
    {
        // Guards a duplicate whose Destroy from Awake has not yet taken effect, so only the kept
        // instance builds the layout and polls.
        if (instance != this)
            return;
        AjustarLayoutEnBarra();

        // Subscribing before Asegurar and then applying at once covers a catalogue that is already
        // loaded as well as one that finishes later.
        ItemsCatalogo.OnCatalogoListo += AplicarIconosDesdeCatalogo;
        ItemsCatalogo.Asegurar();
        AplicarIconosDesdeCatalogo();

        StartCoroutine(ActualizarRecursosPeriodicamente());
    }

    /// <summary>Columna de filas: en cada una el icono a la izquierda y el valor a su derecha (todo dentro de PanelSuperior).</summary>
    public void AjustarLayoutEnBarra()
    {
        if (textoOro == null && textoPerlas == null)
            return;

        // The panel, group and icons are all found by GameObject name across the loaded scene; a
        // missing panel cancels the whole layout.
        var panel = GameObject.Find("PanelSuperior")?.transform;
        if (panel == null)
            return;

        var grupo = GameObject.Find("GrupoRecursos")?.transform;
        // Without an object named "GrupoRecursos", the gold text's current parent becomes the
        // group.
        if (grupo == null && textoOro != null)
            grupo = textoOro.transform.parent;
        if (grupo == null)
            return;

        bool mov = OrientacionMovil.EsDispositivoMovil();
        // Mobile gets a wider group, a bigger icon and a bigger font: 250/28/20 against 200/22/16.
        float anchoGrupoPx = mov ? 250f : 200f;
        float iconoPx = mov ? 28f : 22f;
        float fontSize = mov ? 20f : 16f;

        var grupoRt = grupo.GetComponent<RectTransform>();
        if (grupoRt == null)
            grupoRt = grupo.gameObject.AddComponent<RectTransform>();

        grupoRt.SetParent(panel, false);
        grupoRt.localScale = Vector3.one;
        grupoRt.localRotation = Quaternion.identity;
        // Anchored to the panel's left edge and stretched vertically: 8 px in from the left, inset
        // 4 px at top and bottom, and anchoGrupoPx wide, so on desktop it spans x 8 to 208.
        grupoRt.anchorMin = new Vector2(0f, 0f);
        grupoRt.anchorMax = new Vector2(0f, 1f);
        grupoRt.pivot = new Vector2(0f, 0.5f);
        grupoRt.offsetMin = new Vector2(8f, 4f);
        grupoRt.offsetMax = new Vector2(8f + anchoGrupoPx, -4f);
        // As last sibling the group draws over the panel's other children.
        grupoRt.SetAsLastSibling();

        /* Encima del panel; con ancho PanelSuperior = pantalla el grupo sigue a la izquierda. */
        var grupoCanvas = grupo.GetComponent<Canvas>();
        if (grupoCanvas == null)
            grupoCanvas = grupo.gameObject.AddComponent<Canvas>();
        // The nested canvas with override sorting at order 70 draws the group above canvases with
        // a lower sorting order.
        grupoCanvas.overrideSorting = true;
        grupoCanvas.sortingOrder = 70;
        grupoCanvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;
        if (grupo.GetComponent<GraphicRaycaster>() == null)
        {
            var gr = grupo.gameObject.AddComponent<GraphicRaycaster>();
            // The raycaster is added disabled, so the counters take no clicks.
            gr.enabled = false;
        }

        var col = grupo.GetComponent<VerticalLayoutGroup>();
        if (col == null)
            col = grupo.gameObject.AddComponent<VerticalLayoutGroup>();
        // Children fill the column's width but keep their own preferred height, stacked 2 px
        // apart.
        col.padding = new RectOffset(4, 4, 6, 6);
        col.spacing = 2f;
        col.childAlignment = TextAnchor.MiddleLeft;
        col.childControlWidth = true;
        col.childControlHeight = true;
        col.childForceExpandWidth = true;
        col.childForceExpandHeight = false;

        // Either icon may be missing; the row is then built with only its text.
        var ico = GameObject.Find("IconoOro")?.GetComponent<Image>();
        var ip = GameObject.Find("IconoPerlas")?.GetComponent<Image>();

        ArmarFilaRecurso(grupo, "FilaOro", ico, textoOro, iconoPx, fontSize, new Color(1f, 0.9f, 0.2f, 1f));
        // Pearls use 95 % of the gold font size: 19 on mobile, 15.2 on desktop.
        ArmarFilaRecurso(grupo, "FilaPerlas", ip, textoPerlas, iconoPx, fontSize * 0.95f, new Color(0.55f, 0.92f, 1f, 1f));

        // Hides every other child of the group, including leftovers from the prefab, so only the
        // two rows stay visible.
        for (int i = grupo.childCount - 1; i >= 0; i--)
        {
            var ch = grupo.GetChild(i);
            if (ch.name == "FilaOro" || ch.name == "FilaPerlas")
                continue;
            ch.gameObject.SetActive(false);
        }

        // Rebuilds the layout now so sizes are correct this frame rather than on the next canvas
        // update.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(grupoRt);

        // Icons were just moved into the rows and may still lack a sprite, so the catalogue is
        // asked again.
        AplicarIconosDesdeCatalogo();
    }

    /// <summary>Mantiene el icono del prefab si está; si no, lo pide por la URL del catálogo de items.</summary>
    void AplicarIconosDesdeCatalogo()
    {
        AplicarIconoCatalogo("oro", GameObject.Find("IconoOro")?.GetComponent<Image>());
        AplicarIconoCatalogo("perlas", GameObject.Find("IconoPerlas")?.GetComponent<Image>());
    }

    static void AplicarIconoCatalogo(string clave, Image img)
    {
        // An icon that already has a sprite, such as one set in the prefab, is left untouched;
        // only empty images trigger a download.
        if (img == null || string.IsNullOrEmpty(clave) || img.sprite != null)
            return;
        var info = ItemsCatalogo.Asegurar().Obtener(clave);
        if (info == null || string.IsNullOrWhiteSpace(info.spriteUrl))
            return;
        UrlSprites.Asegurar().Pedir(info.spriteUrl, (sp) =>
        {
            // The sprite may arrive after the Image was destroyed, which Unity's null check
            // catches.
            if (img == null || sp == null)
                return;
            img.sprite = sp;
            // White tint so the downloaded sprite shows with its own colours.
            img.color = UnityEngine.Color.white;
            img.preserveAspect = true;
            img.enabled = true;
        });
    }

    static void ArmarFilaRecurso(Transform grupo, string nombre, Image ico, TextMeshProUGUI txt,
        float tamIcono, float fontSize, Color colorTxt)
    {
        // Reuses a row found by name, so repeated layout passes do not create duplicate rows.
        var existente = grupo.Find(nombre);
        GameObject fila;
        if (existente == null)
        {
            fila = new GameObject(nombre, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            fila.transform.SetParent(grupo, false);
        }
        else
            fila = existente.gameObject;

        var leFila = fila.GetComponent<LayoutElement>();
        // Row height is icon size plus 2: 24 px on desktop, 30 px on mobile.
        leFila.minHeight = tamIcono + 2f;
        leFila.preferredHeight = tamIcono + 2f;
        leFila.flexibleHeight = 0f;
        fila.GetComponent<RectTransform>().sizeDelta = new Vector2(200f, tamIcono + 2f);

        var hlg = fila.GetComponent<HorizontalLayoutGroup>();
        hlg.spacing = 6f;
        hlg.padding = new RectOffset(0, 0, 0, 0);
        hlg.childAlignment = TextAnchor.MiddleLeft;
        // The row does not resize its children; each one keeps the sizeDelta set below and is only
        // positioned left to right, 6 px apart.
        hlg.childControlWidth = false;
        hlg.childControlHeight = false;
        hlg.childForceExpandWidth = false;
        hlg.childForceExpandHeight = false;

        if (ico != null)
        {
            var rt = ico.rectTransform;
            // Moves the existing icon object into the row; false keeps local values, which are
            // reset just after.
            rt.SetParent(fila.transform, false);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(tamIcono, tamIcono);
            rt.anchoredPosition = Vector2.zero;
            var leIco = ico.GetComponent<LayoutElement>();
            if (leIco == null)
                leIco = ico.gameObject.AddComponent<LayoutElement>();
            leIco.minWidth = leIco.preferredWidth = tamIcono;
            leIco.minHeight = leIco.preferredHeight = tamIcono;
            leIco.flexibleWidth = 0f;
            leIco.flexibleHeight = 0f;
            leIco.ignoreLayout = false;
            ico.type = Image.Type.Simple;
            ico.preserveAspect = true;
            ico.color = Color.white;
            ico.enabled = true;
            ico.raycastTarget = false;
            ico.gameObject.SetActive(true);
        }

        if (txt != null)
        {
            var trt = txt.rectTransform;
            trt.SetParent(fila.transform, false);
            trt.localScale = Vector3.one;
            trt.localRotation = Quaternion.identity;
            trt.sizeDelta = new Vector2(180f, tamIcono);

            var leTxt = txt.GetComponent<LayoutElement>();
            if (leTxt == null)
                leTxt = txt.gameObject.AddComponent<LayoutElement>();
            // These widths only feed the row's preferred size; because the row does not control
            // child width, the text is drawn at its 180 px sizeDelta.
            leTxt.minWidth = 80f;
            leTxt.preferredWidth = 180f;
            leTxt.flexibleWidth = 1f;
            leTxt.minHeight = leTxt.preferredHeight = tamIcono;
            leTxt.flexibleHeight = 0f;

            txt.enableAutoSizing = false;
            txt.fontSize = fontSize;
            txt.color = colorTxt;
            txt.alignment = TextAlignmentOptions.MidlineLeft;
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            // With no wrapping and overflow allowed, a long number runs past the box instead of
            // being cut or shrunk.
            txt.overflowMode = TextOverflowModes.Overflow;
            txt.margin = UnityEngine.Vector4.zero;
            txt.raycastTarget = false;
            txt.enabled = true;
            txt.gameObject.SetActive(true);
        }
    }

    IEnumerator ActualizarRecursosPeriodicamente()
    {
        // Ends once the component is disabled or destroyed; disabling a component alone does not
        // stop its coroutines.
        while (this != null && isActiveAndEnabled)
        {
            // Waiting for the request before the 2 s pause keeps this loop from overlapping its
            // own requests, though ActualizarRecursos can start another in parallel.
            yield return StartCoroutine(ObtenerRecursosDesdeServidor());
            yield return new WaitForSeconds(2f);
        }
    }

    IEnumerator ObtenerRecursosDesdeServidor()
    {
        if (this == null || SessionManager.instance == null)
            yield break;

        WWWForm form = new WWWForm();
        form.AddField("id_usuario", SessionManager.instance.id);

        UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("get_recursos.php"), form);
        yield return www.SendWebRequest();
        // The HUD may be destroyed while the request is in flight.
        if (this == null)
            yield break;

        if (www.result == UnityWebRequest.Result.Success)
        {
            var respuesta = SimpleJSON.JSON.Parse(www.downloadHandler.text);

            // Only a JSON object with both "oro" and "perlas" is applied; any other reply is
            // ignored without a warning.
            if (respuesta != null && respuesta.IsObject && respuesta.AsObject.HasKey("oro") && respuesta.AsObject.HasKey("perlas"))
            {
                SessionManager.AplicarRecursosClienteDesdeJson(respuesta, false);
                if (JugadorRecompensas.local != null)
                    JugadorRecompensas.local.SincronizarLlavesDesdeSnapshot(respuesta);

                if (textoOro != null)
                    textoOro.text = respuesta["oro"].AsInt.ToString("N0");
                if (textoPerlas != null)
                    textoPerlas.text = respuesta["perlas"].AsInt.ToString("N0");
                // Raising the event re-runs ActualizarTextosDesdeSesion, which overwrites these
                // texts with the session's values.
                SessionManager.NotificarClienteRecursosActualizados();
            }
        }
        else
        {
            Debug.LogWarning("Error al obtener recursos: " + www.error);
        }
    }

    /// <summary>
    /// One request on demand, outside the periodic loop.
    /// </summary>
    public void ActualizarRecursos()
    {
        if (this == null || !isActiveAndEnabled)
            return;
        StartCoroutine(ObtenerRecursosDesdeServidor());
    }
}
