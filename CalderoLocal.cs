using UnityEngine;
using UnityEngine.Networking;
using TMPro;

public class CalderoLocal : MonoBehaviour
{
    /// <summary>
    /// Inclusive 2D world-unit radius used by JugadorLocalCerca to decide whether the local player
    /// can use this cauldron.
    /// </summary>
    public const float RangoUsar = 10f;

    /// <summary>
    /// Map code this cauldron belongs to; empty means it shows on any Tortuga map, and its Tortuga
    /// number picks the "tortuga_N" entry in the server JSON.
    /// </summary>
    public string mapaAsignado;

    /// <summary>
    /// Scale applied to the "Cuerpo" child; values from the server are clamped to 0.2–4 before
    /// being stored.
    /// </summary>
    float _escala = 1f;
    /// <summary>
    /// Last visibility actually applied, so LateUpdate only touches components on a change;
    /// AsegurarCollider and the sprite download callback reuse it.
    /// </summary>
    bool _visible;
    /// <summary>
    /// Sprite URL last requested from the server; empty means the generated fallback sprite is in
    /// use.
    /// </summary>
    string _urlDiseno;
    /// <summary>
    /// Fallback sprite shared by every instance, built once on first use.
    /// </summary>
    static Sprite _respaldo;

    // ---------------------- API pública ----------------------

    public string UrlDisenoActual => _urlDiseno;

    public Sprite SpriteCuerpo
    {
        get
        {
            // Includes inactive children, so this returns a sprite even while the cauldron is
            // hidden.
            SpriteRenderer sr = GetComponentInChildren<SpriteRenderer>(true);
            return sr != null ? sr.sprite : null;
        }
    }

    public static Vector3 PosicionPorDefecto(string mapa)
    {
        if (MapaRutas.MismoCodigo(mapa, "Tortuga_2")) return new Vector3(18f, -16f, 0f);
        return new Vector3(-20f, 14f, 0f);
    }

    public static bool JugadorLocalCerca(Transform caldero)
    {
        if (caldero == null || JugadorDatos.localJugador == null) return false;

        // The component is searched on the transform first and then on its parents, so a child
        // transform passed in still resolves its cauldron.
        CalderoLocal cl = caldero.GetComponent<CalderoLocal>();
        if (cl == null) cl = caldero.GetComponentInParent<CalderoLocal>();
        // A cauldron with a map assigned is out of reach on any other map; an empty assignment
        // skips this check.
        if (cl != null && !string.IsNullOrEmpty(cl.mapaAsignado) &&
            !MapaRutas.MismoCodigo(cl.mapaAsignado, JugadorDatos.localJugador.mapaActual))
            return false;

        if (!MapaRutas.EsTortuga(JugadorDatos.localJugador.mapaActual)) return false;
        // For example, player at (0,0) and cauldron at (6,8) gives a distance of exactly 10, which
        // counts as near.
        return Vector2.Distance(JugadorDatos.localJugador.transform.position, caldero.position) <= RangoUsar;
    }

    // ---------------------- Ciclo de vida ----------------------

    void Start()
    {
        AsegurarVisualYClick();
        // Starts the server polling loop once per instance.
        StartCoroutine(VigilarAdmin());
    }

    void LateUpdate()
    {
        // Visibility is rechecked every frame so it follows the player changing maps.
        bool debe = DebeMostrarse();
        if (debe != _visible) AplicarVisibleYClick(debe);
    }

    /// <summary>
    /// Rules in order: no local player or map means hidden; a non-Tortuga player map means hidden;
    /// an empty assignment shows on any Tortuga map; otherwise both maps must be Tortuga and share
    /// a code.
    /// </summary>
    public static bool DebeMostrarseEn(string mapaAsignado)
    {
        if (JugadorDatos.localJugador == null
            || string.IsNullOrEmpty(JugadorDatos.localJugador.mapaActual)) return false;
        if (!MapaRutas.EsTortuga(JugadorDatos.localJugador.mapaActual)) return false;

        if (string.IsNullOrEmpty(mapaAsignado)) return true;
        if (!MapaRutas.EsTortuga(mapaAsignado)) return false;
        return MapaRutas.MismoCodigo(mapaAsignado, JugadorDatos.localJugador.mapaActual);
    }

    bool DebeMostrarse()
    {
        return DebeMostrarseEn(mapaAsignado);
    }

    public void AsegurarVisualYClick()
    {
        AsegurarSprite();
        AsegurarNombre();
        AsegurarCollider();
        // The sprite, label and collider are created before visibility is applied, so the renderer
        // and collider loops find them.
        AplicarVisibleYClick(DebeMostrarse());
    }

    public void AplicarVisibleYClick(bool visible)
    {
        _visible = visible;

        Renderer[] rs = GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++) if (rs[i] != null) rs[i].enabled = visible;

        TextMeshPro[] tms = GetComponentsInChildren<TextMeshPro>(true);
        for (int i = 0; i < tms.Length; i++) if (tms[i] != null) tms[i].enabled = visible;

        var col = GetComponent<CircleCollider2D>();
        if (col != null) col.enabled = visible;

        // Sorting layers are refreshed only when showing, since the player's layer may have
        // changed while hidden.
        if (visible) AplicarCapaDibujo();
    }

    // ---------------------- Estado global ----------------------

    System.Collections.IEnumerator VigilarAdmin()
    {
        // Unity's overloaded null check ends the loop once this component is destroyed.
        while (this != null)
        {
            var www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_caldero.php"));
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                var j = SimpleJSON.JSON.Parse(www.downloadHandler.text);
                // A response without "ok" is accepted; when "ok" is present it must be true.
                if (j != null && (j["ok"] == null || j["ok"].AsBool))
                    AplicarJson(j);
            }
            // Polls every 8 seconds whether or not the request succeeded.
            yield return new WaitForSeconds(8f);
        }
    }

    void AplicarJson(SimpleJSON.JSONNode j)
    {
        // Max with 1 means a map numbered 0 reads "tortuga_1", while map 2 reads "tortuga_2".
        string key = "tortuga_" + Mathf.Max(1, MapaRutas.NumeroTortuga(mapaAsignado));
        var e = j[key];
        // Falls back to the first map's entry when this map has none.
        if (e == null) e = j["tortuga_1"];
        if (e != null)
        {
            // A missing coordinate keeps the current local value; z is always reset to 0.
            float x = e["x"] != null ? e["x"].AsFloat : transform.localPosition.x;
            float y = e["y"] != null ? e["y"].AsFloat : transform.localPosition.y;
            transform.localPosition = new Vector3(x, y, 0);
        }

        if (j["escala"] != null)
        {
            // For example, 5 becomes 4 and 0.1 becomes 0.2.
            _escala = Mathf.Clamp(j["escala"].AsFloat, 0.2f, 4f);
            var cuerpo = transform.Find("Cuerpo");
            if (cuerpo != null) cuerpo.localScale = Vector3.one * _escala;
        }

        string url = j["sprite_url"] != null ? j["sprite_url"].Value : "";
        // Reverts to the fallback sprite only when a design was set before, so repeated empty
        // responses do nothing.
        if (string.IsNullOrWhiteSpace(url))
        {
            if (!string.IsNullOrEmpty(_urlDiseno))
            {
                _urlDiseno = "";
                RendererCuerpo().sprite = SpriteRespaldo();
            }
        }
        else if (url != _urlDiseno)
        {
            // The URL is stored before the download finishes, so polls repeating the same URL do
            // not request it again.
            _urlDiseno = url;
            var sr = RendererCuerpo();
            UrlSprites.Asegurar().Pedir(url, sp =>
            {
                // A failed load keeps the current sprite; the renderer is the one captured when
                // the request was made.
                if (sp == null || sr == null) return;
                sr.sprite = sp;
                sr.color = Color.white;
                AplicarCapaDibujo(sr);
                // The collider is resized to the new sprite bounds, then visibility is reapplied
                // to the new sprite.
                AsegurarCollider();
                AplicarVisibleYClick(_visible);
            });
        }

        // Runs every poll, reapplying the current visibility and refreshing sorting layers.
        AplicarVisibleYClick(_visible);
    }

    // ---------------------- Visual interno ----------------------

    void AsegurarSprite()
    {
        var sr = RendererCuerpo();
        if (sr.sprite == null) sr.sprite = SpriteRespaldo();
        sr.color = Color.white;
        sr.transform.localScale = Vector3.one * _escala;
        AplicarCapaDibujo(sr);
    }

    SpriteRenderer RendererCuerpo()
    {
        var cu = transform.Find("Cuerpo");
        if (cu != null)
        {
            var cur = cu.GetComponent<SpriteRenderer>();
            if (cur != null) return cur;
        }

        var go = new GameObject("Cuerpo");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.zero;
        return go.AddComponent<SpriteRenderer>();
    }

    void AplicarCapaDibujo()
    {
        SpriteRenderer cuerpo = GetComponentInChildren<SpriteRenderer>(true);
        if (cuerpo != null) AplicarCapaDibujo(cuerpo);

        TextMeshPro tm = GetComponentInChildren<TextMeshPro>(true);
        if (tm == null) return;

        var mr = tm.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            // The label shares the body's layer at order 1, drawing above the body at order 0.
            mr.sortingLayerID = cuerpo != null ? cuerpo.sortingLayerID : CapaObjetos();
            mr.sortingOrder = 1;
        }
    }

    static void AplicarCapaDibujo(SpriteRenderer sr)
    {
        if (sr == null) return;
        // Uses the local player's sorting layer so the cauldron draws alongside the player,
        // otherwise the "Objects" layer.
        var refR = ReferenciaCapa();
        if (refR != null)
        {
            sr.sortingLayerID = refR.sortingLayerID;
            sr.sortingOrder = 0;
        }
        else
        {
            sr.sortingLayerID = CapaObjetos();
            sr.sortingOrder = 0;
        }
    }

    static int CapaObjetos()
    {
        int id = SortingLayer.NameToID("Objects");
        return id != 0 ? id : 0;
    }

    static SpriteRenderer ReferenciaCapa()
    {
        if (JugadorDatos.localJugador != null)
        {
            var sr = JugadorDatos.localJugador.GetComponentInChildren<SpriteRenderer>(true);
            // Only a renderer that has a sprite counts as a layer reference.
            if (sr != null && sr.sprite != null) return sr;
        }
        return null;
    }

    void AsegurarNombre()
    {
        // An existing label is left untouched, so repeated calls create nothing new.
        if (transform.Find("Nombre") != null) return;

        var go = new GameObject("Nombre");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0, 2.1f, 0);

        var tm = go.AddComponent<TextMeshPro>();
        tm.text = "Caldero";
        tm.fontSize = 4.2f;
        tm.alignment = TextAlignmentOptions.Center;
        tm.color = new Color(0.95f, 0.78f, 0.28f, 1f);
        tm.rectTransform.sizeDelta = new Vector2(10f, 2f);
        tm.raycastTarget = false;

        var mr = tm.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            mr.sortingLayerID = CapaObjetos();
            mr.sortingOrder = 1;
        }
    }

    void AsegurarCollider()
    {
        var col = GetComponent<CircleCollider2D>();
        if (col == null) col = gameObject.AddComponent<CircleCollider2D>();
        // A trigger detects clicks and overlaps without physically blocking anything.
        col.isTrigger = true;

        var sr = GetComponentInChildren<SpriteRenderer>(true);
        float r = 1.4f;
        if (sr != null && sr.sprite != null)
            r = Mathf.Clamp(Mathf.Max(sr.bounds.extents.x, sr.bounds.extents.y) * 0.95f, 1.2f, 3.5f);
        col.radius = r;
        // The collider follows the last applied visibility, so a hidden cauldron is not clickable.
        col.enabled = _visible;
    }

    static Sprite SpriteRespaldo()
    {
        if (_respaldo != null) return _respaldo;

        int n = 48;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        Color dark = new Color(0.28f, 0.22f, 0.18f, 1f);
        Color fire = new Color(0.92f, 0.45f, 0.12f, 1f);
        Color swirl = new Color(0.22f, 0.72f, 0.32f, 1f);

        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // cx is centred horizontally with a radius of 18 px; cy is centred on row 22 with
                // a radius of 16 px, which forms an ellipse.
                float cx = (x - n * 0.5f + 0.5f) / 18f;
                float cy = (y - 22f) / 16f;
                // The pot is the ellipse with its bottom rows (10 and below) cut off, leaving room
                // for the flame.
                bool pot = cx * cx + cy * cy < 1f && y > 10;
                bool lumia = y > 32 && y < 40 && x > 12 && x < 36;
                bool llama = y < 14 && Mathf.Abs(x - 24) < 8;

                // Precedence: swirl over pot over flame, with transparent pixels everywhere else.
                if (lumia) tex.SetPixel(x, y, swirl);
                else if (pot) tex.SetPixel(x, y, dark);
                else if (llama) tex.SetPixel(x, y, fire);
                else tex.SetPixel(x, y, Color.clear);
            }
        }

        tex.Apply();
        tex.filterMode = FilterMode.Bilinear;
        // At 16 pixels per unit, the 48-pixel texture spans 3 world units, pivoted at its centre.
        _respaldo = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 16);
        _respaldo.name = "CalderoFallback";
        return _respaldo;
    }
}
