/*
 * Keeps one persistent catalogue of the three harpoon classes: their damage, HUD sprites and image
 * URLs. Damage starts at the defaults and is overwritten by the server's obtener_arpones.php
 * response. Packaged images are queued once and take precedence over server sprite URLs. The
 * static helpers create the instance on demand, so callers never need to set it up.
 * OnCatalogoListo fires when a local sprite arrives and after each successful server parse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Catálogo HUD/disparo de arpones + daño del servidor (por defecto 40/80/160).
/// Imágenes empaquetadas o por URL (PirateRealmsApi.Url).
/// </summary>
public class ArponesCatalogo : MonoBehaviour
{
    private readonly Dictionary<int, string> _urls = new Dictionary<int, string>();
    private readonly Dictionary<int, Sprite> _sprites = new Dictionary<int, Sprite>();
    private readonly Dictionary<int, int> _danios = new Dictionary<int, int>();
    /// <summary>
    /// Indexed by class 1..3; index 0 is never used as a key, because ClaveHud returns "arpones"
    /// for other classes.
    /// </summary>
    private static readonly string[] Claves = { "", "arpon_bronce", "arpon_plata", "arpon_oro" };
    private static readonly int[] DanioDefault = { 0, 40, 80, 160 };
    private int _reintentos;
    private bool _pidiendo;
    private bool _localesPedidos;
    private bool _daniosListos;

    public static ArponesCatalogo Instance { get; private set; }
    public static event Action OnCatalogoListo;
    public static ArponesCatalogo Asegurar()
    {
        if (Instance != null)
            return Instance;
        // AddComponent runs Awake immediately on this active object, so the defaults and local
        // requests are ready before the method returns.
        GameObject go = new GameObject("ArponesCatalogo");
        DontDestroyOnLoad(go);
        return go.AddComponent<ArponesCatalogo>();
    }

    private void Awake()
    {
        // A second instance destroys itself, so every static helper works on the first one.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        for (int c = 1; c <= 3; c++)
            _danios[c] = DanioDefault[c];
        PedirLocales();
    }

    public static string ClaveHud(int clase)
    {
        if (clase >= 1 && clase <= 3)
            return Claves[clase];
        return "arpones";
    }

    /// <summary>Daño de la clase de arpón (servidor o por defecto).</summary>
    public static int DanioDe(int clase)
    {
        ArponesCatalogo c = Asegurar();
        int v;
        // Stored values of 0 or less fall back to the default. Example: class 2 with no server
        // value returns 80, and class 5 returns 0.
        if (clase >= 1 && clase <= 3 && c._danios.TryGetValue(clase, out v) && v > 0)
            return v;
        if (clase >= 1 && clase <= 3)
            return DanioDefault[clase];
        return 0;
    }

    /// <summary>True si hay daño cargado para las tres clases (servidor o por defecto).</summary>
    public bool Listo => _daniosListos || _danios.Count >= 3;

    /// <summary>URL para la barca: local empaquetada > /obtener_arpones > icono admin > uploads del servidor.</summary>
    public static string UrlParaDisparo(int clase)
    {
        if (clase < 1 || clase > 3)
            return "";
        // Order: packaged file, then the URL stored in _urls, then the admin HUD icon URL, then
        // uploads/arpones/<class>.png on the API.
        if (ArponesLocalAssets.Existe(clase))
            return ArponesLocalAssets.Url(clase);
        ArponesCatalogo c = Asegurar();
        c.PedirLocales();
        string u;
        if (c._urls.TryGetValue(clase, out u) && !string.IsNullOrEmpty(u))
            return u;
        string url = HudIconos.UrlAdmin(ClaveHud(clase));
        if (!string.IsNullOrEmpty(url))
            return url;
        return PirateRealmsApi.Url("uploads/arpones/" + clase + ".png");
    }

    /// <summary>Sprite HUD; si no hay nada aún, usa el sprite en caché de la URL.</summary>
    public static Sprite Sprite(int clase)
    {
        // The HUD icon registry wins. After it come the locally loaded sprite, then the sprite
        // cached for the admin URL, then the class key or the generic "arpones" icon.
        Sprite s0 = clase >= 1 && clase <= 3 ? HudIconos.Obtener(ClaveHud(clase)) : null;
        if (s0 != null)
            return s0;
        ArponesCatalogo c = Asegurar();
        c.PedirLocales();
        Sprite sp;
        if (c._sprites.TryGetValue(clase, out sp) && sp != null)
            return sp;

        string key = ClaveHud(clase);
        string url = HudIconos.UrlAdmin(key);
        if (!string.IsNullOrEmpty(url) && UrlSprites.Asegurar().TryGet(url, out Sprite cached) && cached != null)
            return cached;
        return HudIconos.Obtener(key) ?? HudIconos.Obtener("arpones");
    }

    public void PedirAlServidor()
    {
        PedirLocales();
        // Coroutines need an active component, and _pidiendo stops overlapping downloads.
        if (!isActiveAndEnabled || _pidiendo) return;
        StartCoroutine(CoDescargar());
    }

    private void PedirLocales()
    {
        // Runs once per instance. Each class with a packaged file gets its URL registered and its
        // sprite requested.
        if (_localesPedidos) return;
        _localesPedidos = true;
        for (int c = 1; c <= 3; c++)
        {
            if (!ArponesLocalAssets.Existe(c)) continue;
            // Copy so each callback keeps its own class rather than the loop variable.
            int clase = c;
            string u = ArponesLocalAssets.Url(clase);
            _urls[clase] = u;
            HudIconos.SetUrlAdmin(ClaveHud(clase), u);
            UrlSprites.Asegurar().Pedir(u, sp =>
            {
                if (sp == null) return;
                _sprites[clase] = sp;
                OnCatalogoListo?.Invoke();
            });
        }
    }

    private IEnumerator CoDescargar()
    {
        _pidiendo = true;
        using (UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_arpones.php")))
        {
            PirateRealmsApi.Preparar(www);
            yield return www.SendWebRequest();
            // Cleared as soon as the response arrives, so a retry started below is not blocked.
            _pidiendo = false;

            if (www.result != UnityWebRequest.Result.Success)
            {
                ReintentarSiHaceFalta();
                yield break;
            }

            JSONNode data = null;
            // A parse exception is swallowed and treated like an empty response: it leads to a
            // retry.
            try { data = JSON.Parse(www.downloadHandler.text); }
            catch { }

            if (data == null)
            {
                ReintentarSiHaceFalta();
                yield break;
            }

            JSONNode danios = data["danios"];
            if (danios != null)
            {
                for (int c = 1; c <= 3; c++)
                {
                    // Expects an object keyed "1".."3". Each value present is stored as at least
                    // 1, so a server 0 becomes 1.
                    if (danios[c.ToString()] != null)
                        _danios[c] = Mathf.Max(1, danios[c.ToString()].AsInt);
                }
                _daniosListos = true;
            }

            JSONNode arr = data["arpones"];
            if (arr != null && arr.IsArray)
            {
                foreach (KeyValuePair<string, JSONNode> kv in arr)
                {
                    JSONNode o = kv.Value;
                    if (o == null) continue;
                    int clase = o["clase"] != null ? o["clase"].AsInt : 0;
                    if (clase < 1 || clase > 3) continue;
                    if (o["danio"] != null)
                    {
                        _danios[clase] = Mathf.Max(1, o["danio"].AsInt);
                        _daniosListos = true;
                    }
                    string spriteUrl = o["sprite_url"] != null ? o["sprite_url"].Value : "";
                    // Packaged images and sprites already loaded are not replaced by server URLs.
                    if (ArponesLocalAssets.Existe(clase)) continue;
                    if (_sprites.TryGetValue(clase, out Sprite ya) && ya != null) continue;
                    if (string.IsNullOrEmpty(spriteUrl)) continue;

                    // Absolute http(s) URLs are used as given. Relative paths lose their leading
                    // slashes and are resolved through PirateRealmsApi.Url.
                    string url = spriteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? spriteUrl
                        : PirateRealmsApi.Url(spriteUrl.TrimStart('/'));
                    _urls[clase] = url;
                    HudIconos.SetUrlAdmin(ClaveHud(clase), url);

                    int c = clase;
                    UrlSprites.Asegurar().Pedir(url, sp =>
                    {
                        if (sp == null) return;
                        // Checked again when the sprite arrives, in case a packaged file exists
                        // for this class.
                        if (ArponesLocalAssets.Existe(c)) return;
                        _sprites[c] = sp;
                    });
                }
            }

            // Success resets the retry budget. The event fires even while server sprites are still
            // downloading.
            _reintentos = 0;
            OnCatalogoListo?.Invoke();
        }
    }

    private void ReintentarSiHaceFalta()
    {
        // At most 6 retries, 1.5 s of real time apart, giving up to 7 attempts until a success
        // resets the count.
        if (_reintentos >= 6) return;
        _reintentos++;
        StartCoroutine(CoReintento());
    }

    private IEnumerator CoReintento()
    {
        yield return new WaitForSecondsRealtime(1.5f);
        PedirAlServidor();
    }
}
