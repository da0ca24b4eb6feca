/*
 * A local-only Barbosa NPC that drifts slowly inside a square around its parent and shows a name
 * label and a click trigger. Its look comes from the scene's NPC prefab with networking and combat
 * parts stripped, or else from a copied or generated sprite. A coroutine polls the server every 6
 * seconds for an admin sprite URL that swaps the body. Each rebuild reapplies the stored
 * `_visible` flag, so new renderers, text and the collider follow the same visibility.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using Mirror;
using SimpleJSON;

/// <summary>
/// Barbosa es un OBJETO COSMÉTICO LOCAL — NO existe en el servidor.
/// No tiene NetworkBehaviour ni NetworkIdentity: se quitan del visual instanciado
/// y sus colisionadores de combate quedan desactivados.
/// </summary>
public class BarbosaLocal : MonoBehaviour
{
    /// <summary>
    /// Talk range in world units, compared by JugadorLocalCerca against the player's distance.
    /// </summary>
    public const float RangoHablar = 7.5f;

    /// <summary>
    /// When non-empty, the local player's current map must match it through MapaRutas.MismoCodigo;
    /// when empty, the map check is skipped.
    /// </summary>
    public string mapaAsignado;

    /// <summary>
    /// Half-width of the square, in local coordinates, that Update keeps the position inside.
    /// </summary>
    private const float Limite = 34f;
    /// <summary>
    /// Drift speed in units per second.
    /// </summary>
    private const float Vel = 0.22f;

    /// <summary>
    /// Starts false, so after Start everything stays disabled until AplicarVisibleYClick(true) is
    /// called.
    /// </summary>
    private bool _visible;
    private Vector2 _dir = Vector2.up;
    /// <summary>
    /// Last applied admin URL; empty means the prefab or fallback look is in use. It is compared on
    /// each poll so an unchanged URL is not reloaded.
    /// </summary>
    private string _urlDiseno = "";
    /// <summary>
    /// Shared by all instances and built once on first use.
    /// </summary>
    private static Sprite _respaldo;

    /// <summary>
    /// Accepts either the Barbosa transform or one of its children, because it also searches
    /// parents for the component. If no BarbosaLocal is found, the map check is skipped and only
    /// the Tortuga and distance checks apply.
    /// </summary>
    public static bool JugadorLocalCerca(Transform barbosa)
    {
        if (barbosa == null || JugadorDatos.localJugador == null) return false;
        BarbosaLocal bl = barbosa.GetComponent<BarbosaLocal>();
        if (bl == null) bl = barbosa.GetComponentInParent<BarbosaLocal>();
        if (bl != null && !string.IsNullOrEmpty(bl.mapaAsignado)
            && !MapaRutas.MismoCodigo(bl.mapaAsignado, JugadorDatos.localJugador.mapaActual))
            return false;
        // The player must be on a Tortuga map, or EstaEnTortuga must accept the map and position;
        // otherwise distance does not matter.
        if (!MapaRutas.EsTortuga(JugadorDatos.localJugador.mapaActual)
            && !MapaRutas.EstaEnTortuga(JugadorDatos.localJugador.mapaActual, JugadorDatos.localJugador.transform))
            return false;
        return Vector2.Distance(JugadorDatos.localJugador.transform.position, barbosa.position) <= RangoHablar;
    }

    void Start()
    {
        AsegurarVisualYClick();
        // insideUnitCircle can return a point near the origin whose normalized form is zero, so a
        // fixed direction replaces it.
        _dir = UnityEngine.Random.insideUnitCircle.normalized;
        if (_dir.sqrMagnitude < 0.01f)
            _dir = Vector2.right;
        StartCoroutine(VigilarDisenoAdmin());
    }

    /// <summary>Garantiza sprite visible y colisionador (también tras cambiar de mapa).</summary>
    public void AsegurarVisualYClick()
    {
        // The visual is built first so the collider radius is measured from the actual sprite,
        // then the stored visibility is applied to whatever was just created.
        AsegurarVisual();
        AsegurarColliderClick();
        AplicarVisibleYClick(_visible);
    }

    /// <summary>Solo cambia la cara (sprite/nombre/collider). 100% cosmético, sin hitbox de combate.</summary>
    public void AplicarVisibleYClick(bool visible)
    {
        _visible = visible;
        // Inactive children are included, so objects activated later already carry the right
        // enabled state.
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (r != null)
                r.enabled = visible;
        }
        foreach (Canvas cv in GetComponentsInChildren<Canvas>(true))
        {
            if (cv != null)
                cv.enabled = visible;
        }
        CircleCollider2D col = GetComponent<CircleCollider2D>();
        if (col != null)
            col.enabled = visible;
        foreach (TextMeshProUGUI t in GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (t != null)
                t.enabled = visible;
        }
        foreach (TextMeshPro t in GetComponentsInChildren<TextMeshPro>(true))
        {
            if (t != null)
                t.enabled = visible;
        }
    }

    IEnumerator VigilarDisenoAdmin()
    {
        // The loop ends once the component is destroyed, since a destroyed Unity object compares
        // equal to null.
        while (this != null)
        {
            using (UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_barbosa.php")))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    JSONNode j = JSON.Parse(www.downloadHandler.text);
                    // A failed parse or a missing field yields an empty URL, which counts as no
                    // admin design.
                    string url = j != null && j["sprite_url"] != null ? j["sprite_url"].Value : "";
                    if (string.IsNullOrWhiteSpace(url))
                    {
                        // The admin sprite is removed only if one was applied, so repeated blank
                        // responses do nothing.
                        if (!string.IsNullOrEmpty(_urlDiseno))
                        {
                            _urlDiseno = "";
                            QuitarSpriteAdmin();
                        }
                    }
                    else if (url != _urlDiseno)
                    {
                        _urlDiseno = url;
                        AplicarSpriteAdmin(url);
                    }
                }
            }

            // The wait also follows failed requests, so errors are retried at the same 6-second
            // rate.
            yield return new WaitForSeconds(6f);
        }
    }

    void AplicarSpriteAdmin(string url)
    {
        // The prefab visual is hidden so only the Cuerpo child shows the admin sprite.
        Transform vis = transform.Find("Visual");
        if (vis != null)
            vis.gameObject.SetActive(false);

        SpriteRenderer sr = RendererCuerpo();
        // Reactivates a Cuerpo that QuitarSpriteAdmin may have hidden.
        sr.gameObject.SetActive(true);
        SpriteRenderer refSr = SpriteRefPrefab();
        if (refSr != null)
        {
            sr.sortingLayerID = refSr.sortingLayerID;
            // Sorts 3 above the reference renderer, or at a fixed 12 when no reference exists.
            sr.sortingOrder = refSr.sortingOrder + 3;
        }
        else
            sr.sortingOrder = 12;
        sr.color = Color.white;
        sr.enabled = _visible;

        // The sprite arrives asynchronously. The callback checks sr because the object may be gone
        // by then, and a null sprite leaves the old one in place. It then resizes the collider to
        // the new sprite's bounds.
        UrlSprites.Asegurar().Pedir(url, sp =>
        {
            if (sp == null || sr == null) return;
            sr.sprite = sp;
            AsegurarColliderClick();
            AplicarVisibleYClick(_visible);
        });
        PonerNombreSimple();
        // Needed because PonerNombreSimple returns early without reapplying when the label already
        // exists.
        AplicarVisibleYClick(_visible);
    }

    void QuitarSpriteAdmin()
    {
        Transform sprite = transform.Find("Cuerpo");
        if (sprite != null)
            sprite.gameObject.SetActive(false);
        Transform vis = transform.Find("Visual");
        if (vis != null)
            vis.gameObject.SetActive(true);
        // ForzarVisible enables every renderer and canvas, including those inside Visual, so it
        // runs only when the NPC should be shown.
        if (_visible)
            ForzarVisible();
    }

    SpriteRenderer RendererCuerpo()
    {
        // Reuses an existing Cuerpo renderer, so repeated admin URLs do not pile up child objects.
        Transform found = transform.Find("Cuerpo");
        if (found != null)
        {
            SpriteRenderer sr = found.GetComponent<SpriteRenderer>();
            if (sr != null) return sr;
        }
        GameObject go = new GameObject("Cuerpo");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.zero;
        return go.AddComponent<SpriteRenderer>();
    }

    /// <summary>Usa el prefab del NPC + nombre TextMeshPro.</summary>
    void AsegurarVisual()
    {
        // With a Visual child the method returns at once, so calls after a map change do not
        // duplicate it. Without a prefab no Visual exists, so each call replaces the root badge
        // instead.
        if (transform.Find("Visual") != null) return;

        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        // The old root renderer is removed immediately rather than at frame end, so the
        // AddComponent below does not meet an existing SpriteRenderer.
        if (sr != null)
            DestroyImmediate(sr);

        GameObject npcPrefab = PrefabNpc();
        if (npcPrefab != null)
        {
            GameObject vis = Instantiate(npcPrefab, transform);
            vis.name = "Visual";
            vis.transform.localPosition = Vector3.zero;
            vis.transform.localRotation = Quaternion.identity;
            vis.transform.localScale = Vector3.one;

            // Stripping network components keeps the copy local. Disabling colliders and removing
            // rigidbodies leaves no combat hitbox.
            QuitarRedYCombate(vis);
            OcultarHudCombate(vis);
            PonerNombre(vis, "Barbosa");
            return;
        }

        SpriteRenderer badge = gameObject.AddComponent<SpriteRenderer>();
        SpriteRenderer refSr = SpriteRefPrefab();
        if (refSr != null)
        {
            badge.sprite = refSr.sprite;
            badge.sharedMaterial = refSr.sharedMaterial;
            badge.sortingLayerID = refSr.sortingLayerID;
            // Sorts 2 above the reference renderer, reusing its sprite and material.
            badge.sortingOrder = refSr.sortingOrder + 2;
            badge.color = Color.white;
        }
        else
        {
            badge.sprite = SpriteRespaldo();
            badge.sortingOrder = 20;
            // Without any reference renderer, the generated sprite is drawn at order 20 with a
            // tint.
            badge.color = new Color(0.85f, 0.72f, 0.35f, 1f);
        }
        PonerNombreSimple();
    }

    static GameObject PrefabNpc()
    {
        // Inactive objects are searched too, and the first spawner found supplies the prefab.
        NPCSpawner spawner = FindFirstObjectByType<NPCSpawner>(FindObjectsInactive.Include);
        if (spawner != null && spawner.npcPrefab != null)
            return spawner.npcPrefab;
        return null;
    }

    /// <summary>
    /// Tries the prefab's root renderer first, then any NPCBarco in the scene with a sprite, and
    /// returns null if neither has one. Each call scans the scene again.
    /// </summary>
    static SpriteRenderer SpriteRefPrefab()
    {
        GameObject npcPrefab = PrefabNpc();
        if (npcPrefab != null)
        {
            SpriteRenderer srp = npcPrefab.GetComponent<SpriteRenderer>();
            if (srp != null && srp.sprite != null)
                return srp;
        }
        NPCBarco[] barcos = FindObjectsByType<NPCBarco>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < barcos.Length; i++)
        {
            if (barcos[i] == null) continue;
            SpriteRenderer br = barcos[i].GetComponent<SpriteRenderer>();
            if (br != null && br.sprite != null)
                return br;
        }
        return null;
    }

    static Sprite SpriteRespaldo()
    {
        if (_respaldo != null) return _respaldo;
        const int W = 48, H = 64;
        Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
        Color piel = new Color(0.93f, 0.90f, 0.82f, 1f);
        Color dorado = new Color(0.45f, 0.28f, 0.12f, 1f);
        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                // Rows 0–27 at columns 9–39 form a wide block. Rows 28–63 at columns 21–27 form a
                // narrow strip. All other pixels stay transparent.
                bool cara = y < 28 && x > 8 && x < 40;
                bool barba = y >= 28 && x > 20 && x < 28;
                tex.SetPixel(x, y, cara ? dorado : (barba ? piel : Color.clear));
            }
        }
        tex.Apply();
        tex.filterMode = FilterMode.Point;
        // At 32 pixels per unit, the 48x64 texture is 1.5 x 2 world units, centred on the pivot.
        _respaldo = Sprite.Create(tex, new Rect(0f, 0f, W, H), new Vector2(0.5f, 0.5f), 32f);
        _respaldo.name = "BarbosaFallback";
        return _respaldo;
    }

    static void QuitarRedYCombate(GameObject vis)
    {
        foreach (NetworkIdentity ni in vis.GetComponentsInChildren<NetworkIdentity>(true))
        {
            if (ni != null)
                Object.DestroyImmediate(ni);
        }
        foreach (NetworkBehaviour nb in vis.GetComponentsInChildren<NetworkBehaviour>(true))
        {
            if (nb != null)
                Object.DestroyImmediate(nb);
        }
        // Colliders are only disabled, not removed, while rigidbodies below are destroyed.
        foreach (Collider2D col in vis.GetComponentsInChildren<Collider2D>(true))
        {
            if (col != null)
                col.enabled = false;
        }
        foreach (Rigidbody2D rb in vis.GetComponentsInChildren<Rigidbody2D>(true))
        {
            if (rb != null)
                Object.DestroyImmediate(rb);
        }
    }

    static void OcultarHudCombate(GameObject vis)
    {
        // Names must match exactly, so the entry with a trailing space catches objects named that
        // way.
        string[] nombres = { "BarraVida", "BarraFondo", "CanvasVida", "MarcoSeleccionado", "MarcoSeleccionado ", "TextoDano", "TextoCohete", "Circle" };
        foreach (Transform t in vis.GetComponentsInChildren<Transform>(true))
        {
            if (t == null) continue;
            for (int i = 0; i < nombres.Length; i++)
            {
                if (t.name == nombres[i])
                    t.gameObject.SetActive(false);
            }
        }
    }

    static void PonerNombre(GameObject vis, string nombre)
    {
        foreach (TextMeshProUGUI tmp in vis.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (tmp == null) continue;
            Transform t = tmp.transform;
            // A label counts as the name if it or its direct parent contains "Nombre", matched
            // case-sensitively.
            bool esNombre = t.name.Contains("Nombre") || (t.parent != null && t.parent.name.Contains("Nombre"));
            if (esNombre)
                tmp.text = nombre;
        }
    }

    void PonerNombreSimple()
    {
        // Find looks only at direct children, so a nested name label inside Visual does not stop
        // this root label from being created.
        if (transform.Find("Nombre") != null) return;

        GameObject go = new GameObject("Nombre");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, 1.4f, 0f);

        TextMeshPro txt = go.AddComponent<TextMeshPro>();
        txt.text = "Barbosa";
        txt.fontSize = 4f;
        txt.alignment = TextAlignmentOptions.Center;
        txt.color = Color.white;
        // The label is 1.4 units above the centre in an 8 x 2 box and does not block raycasts.
        txt.rectTransform.sizeDelta = new Vector2(8f, 2f);
        txt.raycastTarget = false;

        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        SpriteRenderer refSr = SpriteRefPrefab();
        if (mr != null && refSr != null)
        {
            mr.sortingLayerID = refSr.sortingLayerID;
            // Sorts 8 above the reference renderer so the text stays over the body sprite.
            mr.sortingOrder = refSr.sortingOrder + 8;
        }
        AplicarVisibleYClick(_visible);
    }

    public void AsegurarColliderClick()
    {
        // One trigger collider on the root is reused across calls, and only its radius is updated.
        CircleCollider2D col = GetComponent<CircleCollider2D>();
        if (col == null)
            col = gameObject.AddComponent<CircleCollider2D>();
        col.radius = RadioClickSprite();
        col.isTrigger = true;
        col.enabled = _visible;
    }

    float RadioClickSprite()
    {
        // Only the first SpriteRenderer found, the root included, is checked. If it is inactive,
        // such as a hidden Cuerpo, the default 0.95 is used without searching further.
        SpriteRenderer sr = GetComponentInChildren<SpriteRenderer>(true);
        if (sr != null && sr.sprite != null && sr.gameObject.activeInHierarchy)
        {
            Bounds b = sr.bounds;
            // For example, extents of 1.0 x 1.5 give 0.825, which stays within the clamp. Extents
            // of 3 give 1.65, clamped to 1.2.
            float r = Mathf.Max(b.extents.x, b.extents.y) * 0.55f;
            return Mathf.Clamp(r, 0.55f, 1.2f);
        }
        return 0.95f;
    }

    void ForzarVisible()
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (r != null)
                r.enabled = true;
        }
        foreach (Canvas cv in GetComponentsInChildren<Canvas>(true))
        {
            if (cv != null)
                cv.enabled = true;
        }
        AsegurarColliderClick();
    }

    void Update()
    {
        if (_dir.sqrMagnitude < 0.01f)
            _dir = UnityEngine.Random.insideUnitCircle.normalized;

        // Translate works in the object's own axes, moving 0.22 units per second along _dir.
        transform.Translate((Vector3)_dir * Vel * Time.deltaTime);

        Vector3 lp = transform.localPosition;
        // Leaving the square flips that axis of the direction and clamps it back. For example, x
        // at 34.1 becomes 34 and the NPC heads back toward the centre.
        if (lp.x < -Limite || lp.x > Limite) { _dir.x = -_dir.x; lp.x = Mathf.Clamp(lp.x, -Limite, Limite); }
        if (lp.y < -Limite || lp.y > Limite) { _dir.y = -_dir.y; lp.y = Mathf.Clamp(lp.y, -Limite, Limite); }
        transform.localPosition = lp;
    }
}
