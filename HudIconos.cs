/*
 * Loads HUD sprites from Resources by case-insensitive key and caches them. The first lookup
 * indexes the whole HudIcons folder once, and later misses fall back to a direct load of
 * HudIcons/key. Subfolder lookups use a separate cache, and the bullet-type helpers map a type id
 * onto key names. A key-to-URL table is kept alongside.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Iconos del HUD desde Resources/HudIcons o URL en el admin (texture_url).
/// Claves sugeridas: pm2, invite, balas, hp, exp, candado, lock, friends, amigos.
/// </summary>
public static class HudIconos
{
    /// <summary>
    /// Normalized key to sprite for the HudIcons folder, filled both by the folder scan and by
    /// single loads.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
    private static readonly Dictionary<string, string> UrlsAdmin = new Dictionary<string, string>();
    /// <summary>
    /// Folder-qualified cache for ObtenerEn.
    /// </summary>
    private static readonly Dictionary<string, Sprite> CacheCarpetas = new Dictionary<string, Sprite>();
    private static bool _carpetaCargada;

    public static Sprite Obtener(string clave)
    {
        if (string.IsNullOrEmpty(clave)) return null;
        string key = clave.Trim().ToLowerInvariant();
        AsegurarCarpetaCargada();
        // A cached null counts as a miss, so a key that failed to load is loaded again on every
        // call.
        if (Cache.TryGetValue(key, out Sprite s) && s != null) return s;
        Sprite cargado = CargarUno(key);
        Cache[key] = cargado;
        return cargado;
    }

    /// <summary>Igual que <see cref="Obtener"/> pero en una subcarpeta (ej. BalaSprites/reparadora).</summary>
    public static Sprite ObtenerEn(string carpeta, string clave)
    {
        if (string.IsNullOrEmpty(carpeta) || string.IsNullOrEmpty(clave)) return null;
        // The folder is used as given, and only the key is trimmed and lowercased, e.g.
        // (BalaSprites, " Hueca ") becomes BalaSprites/hueca.
        string key = carpeta + "/" + clave.Trim().ToLowerInvariant();
        // Unlike Obtener, a stored null is returned as is, so a missing asset is not searched for
        // again.
        if (CacheCarpetas.TryGetValue(key, out Sprite s))
            return s;
        Sprite cargado = Resources.Load<Sprite>(key);
        // Falls back to a texture asset and wraps it in a new sprite.
        if (cargado == null)
        {
            Texture2D tex = Resources.Load<Texture2D>(key);
            if (tex != null)
                cargado = SpriteDesdeTextura(tex);
        }
        CacheCarpetas[key] = cargado;
        return cargado;
    }

    public static Sprite SpriteHudTipoBala(int tipoId)
    {
        // Type 0 or below uses the hueca icon, and healing types prefer bala_reparadora, then
        // bala_tipo_7. Every other type maps to bala_tipo_N, e.g. 3 gives bala_tipo_3.
        if (tipoId <= 0)
            return Obtener("hueca");
        if (TiposBalaCatalogo.EsCura(tipoId))
        {
            Sprite rep = Obtener("bala_reparadora") ?? Obtener("bala_tipo_7");
            if (rep != null)
                return rep;
        }
        return Obtener("bala_tipo_" + tipoId);
    }

    /// <summary>
    /// Sprite de la bala en vuelo (mismo arte que el proyectil en escena), desde Resources/BalaSprites.
    /// </summary>
    public static Sprite SpriteVueloTipoBala(int tipoId)
    {
        if (tipoId <= 0)
            return ObtenerEn("BalaSprites", "hueca");
        if (TiposBalaCatalogo.EsCura(tipoId))
        {
            Sprite rep = ObtenerEn("BalaSprites", "reparadora") ?? ObtenerEn("BalaSprites", "7");
            if (rep != null)
                return rep;
        }
        Sprite sp = ObtenerEn("BalaSprites", tipoId.ToString());
        // Type 1 has one more fallback: the sprite on the first SpriteRenderer found in the
        // BalaFuego prefab.
        if (sp == null && tipoId == 1)
        {
            GameObject pref = Resources.Load<GameObject>("BalaFuego");
            if (pref != null)
            {
                SpriteRenderer sr = pref.GetComponentInChildren<SpriteRenderer>();
                if (sr != null)
                    sp = sr.sprite;
            }
        }
        return sp;
    }

    public static string UrlAdmin(string clave)
    {
        if (string.IsNullOrEmpty(clave)) return "";
        string key = clave.Trim().ToLowerInvariant();
        return UrlsAdmin.TryGetValue(key, out string u) ? u : "";
    }

    public static void SetUrlAdmin(string clave, string url)
    {
        if (string.IsNullOrEmpty(clave)) return;
        string key = clave.Trim().ToLowerInvariant();
        // An empty URL removes the entry; lookups of missing keys return an empty string.
        if (string.IsNullOrEmpty(url))
        {
            UrlsAdmin.Remove(key);
            return;
        }
        UrlsAdmin[key] = url;
    }

    private static void AsegurarCarpetaCargada()
    {
        if (_carpetaCargada) return;
        // Set before loading so the folder is scanned only once, even if it turns out empty.
        _carpetaCargada = true;
        Object[] all = Resources.LoadAll("HudIcons");
        if (all == null) return;
        for (int i = 0; i < all.Length; i++)
        {
            Object o = all[i];
            if (o == null) continue;
            string key = o.name.Trim().ToLowerInvariant();
            Sprite sp = o as Sprite;
            if (sp == null && o is Texture2D tex) sp = SpriteDesdeTextura(tex);
            if (sp == null) continue;
            // Existing non-null entries are kept, so the first asset seen for a key wins.
            if (!Cache.ContainsKey(key) || Cache[key] == null)
                Cache[key] = sp;
            // Each asset is also registered under its name cut at the last underscore, e.g. hp_2
            // also answers hp. A name whose last underscore is its first character gets no alias.
            int us = key.LastIndexOf('_');
            if (us > 0)
            {
                string baseKey = key.Substring(0, us);
                if (!Cache.ContainsKey(baseKey) || Cache[baseKey] == null)
                    Cache[baseKey] = sp;
            }
        }
    }

    private static Sprite CargarUno(string key)
    {
        Sprite s = Resources.Load<Sprite>("HudIcons/" + key);
        if (s != null) return s;
        Texture2D tex = Resources.Load<Texture2D>("HudIcons/" + key);
        if (tex != null)
            return SpriteDesdeTextura(tex);
        return null;
    }

    private static Sprite SpriteDesdeTextura(Texture2D tex)
    {
        if (tex == null) return null;
        // Uses the whole texture with a centered pivot at 100 pixels per unit. Each call makes a
        // new Sprite, which the caches keep from repeating.
        return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
    }
}
