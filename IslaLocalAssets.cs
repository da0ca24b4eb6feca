/*
 * Resolves files in an Islas folder under StreamingAssets into disk paths and file URLs, and
 * checks for them among packaged models or on disk. PNGs become cached sprites: a request tries an
 * in-memory dictionary keyed by file and pixels-per-unit, then a disk cache, then a direct file
 * read, and finally a UnityWebRequest coroutine run on a lazily created persistent host. Each
 * decoded PNG has its edge-connected light neutral background made transparent by a flood fill,
 * followed by an anti-halo pass. GLB files are instantiated through EliteModels and then
 * positioned, rotated and scaled under the given parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Assets de Isla incluidos (Islas/isla.glb, Islas/torre.glb). PNG via ImagenesEmpaquetadas.
/// </summary>
public static class IslaLocalAssets
{
    public const string Carpeta = "Islas";
    public const string IslaGlb = "isla.glb";
    public const string TorreGlb = "torre.glb";

    public const string IslaSpritePng = "isla_u.png";
    public const string TorreSpritePng = "torre.png";
    public const string ArenaPng = "arena.png";

    /// <summary>
    /// Created on first use by Host() and shared by every coroutine this class starts.
    /// </summary>
    static MonoBehaviour _host;

    /// <summary>
    /// For example, "isla.glb" resolves to streamingAssetsPath/Islas/isla.glb.
    /// </summary>
    public static string RutaDisco(string archivo) =>
        Path.Combine(Application.streamingAssetsPath, Carpeta, archivo);

    public static string UrlArchivo(string archivo)
    {
        string p = RutaDisco(archivo).Replace('\\', '/');
        if (p.Contains("://")) return p;
        return "file:///" + p.TrimStart('/');
    }

    public static string UrlGlb(string archivo) =>
        UrlArchivo(archivo);

    public static bool Existe(string archivo)
    {
        // The packaged-model check runs before the disk check.
        if (ModelosEmpaquetados.Existe(Carpeta, archivo)) return true;
        return File.Exists(RutaDisco(archivo));
    }
    public static bool ExisteIsla() => Existe(IslaGlb);

    public static bool ExisteSpriteIsla() => Existe(IslaSpritePng);

    public static bool ExisteSpriteTorre() => Existe(TorreSpritePng);

    /// <summary>Nombre del modelo 3D según mejora de torre (1–3). Fallback a torre.glb legado.</summary>
    public static string ArchivoTorre(int nivel)
    {
        // The level is clamped first, so 0 is treated as 1. The search order is the exact level,
        // then legacy torre.glb, then lower levels descending, then higher levels ascending. If
        // the level is 3, only torre_nv1.glb exists and torre.glb is missing, the lower loop
        // returns torre_nv1.glb.
        nivel = Mathf.Clamp(nivel, 1, IslaTorreStats.NivelMax);
        string nombre = "torre_nv" + nivel + ".glb";
        if (Existe(nombre))
            return nombre;
        if (Existe(TorreGlb))
            return TorreGlb;
        for (int n = nivel - 1; n >= 1; n--)
        {
            string alt = "torre_nv" + n + ".glb";
            if (Existe(alt))
                return alt;
        }
        for (int n = nivel + 1; n <= IslaTorreStats.NivelMax; n++)
        {
            string alt = "torre_nv" + n + ".glb";
            if (Existe(alt))
                return alt;
        }
        // Reached when nothing exists, so the name returned here may not be present.
        return TorreGlb;
    }

    /// <summary>
    /// ArchivoTorre never returns an empty name, so this is false only when the final torre.glb
    /// fallback is missing.
    /// </summary>
    public static bool ExisteTorre(int nivel) =>
        !string.IsNullOrEmpty(ArchivoTorre(nivel)) && Existe(ArchivoTorre(nivel));

    /// <summary>
    /// Sprite cache keyed by ClaveSprite; a stored sprite may have been destroyed, which is why
    /// lookups also check for null.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
    private static readonly HashSet<string> _cargando = new HashSet<string>();
    /// <summary>
    /// The key joins file and pixels-per-unit rounded to two decimals, so "arena.png" at 256 gives
    /// "arena.png|256|a2", and 1.234 and 1.23 share a key.
    /// </summary>
    private static string ClaveSprite(string archivo, float pixelsPerUnit) =>
        archivo + "|" + pixelsPerUnit.ToString("0.##") + "|a2";

    public static Sprite CargarSpritePng(string archivo, float pixelsPerUnit = 256f)
    {
        if (string.IsNullOrEmpty(archivo)) return null;
        string key = ClaveSprite(archivo, pixelsPerUnit);
        if (_sprites.TryGetValue(key, out var sp) && sp != null)
            return sp;

        // A disk-cache hit is decoded without touching StreamingAssets.
        string diskKey = ClaveIsla(archivo);
        if (RecursoDiskCache.TryLeer(diskKey, out var bytesC))
            return CrearSpriteDesdeBytes(archivo, bytesC, pixelsPerUnit, key);

        // Limpieza de fondo sobre el PNG original.
        try
        {
            string path = RutaDisco(archivo);
            // When the path is not a readable file this returns null, and PedirSpritePng then
            // falls back to the web request.
            if (!File.Exists(path)) return null;
            byte[] data = File.ReadAllBytes(path);
            // The raw, unprocessed bytes are cached, so the background cleanup runs again on every
            // decode.
            RecursoDiskCache.Guardar(diskKey, data);
            return CrearSpriteDesdeBytes(archivo, data, pixelsPerUnit, key);
        }
        catch (Exception e)
        {
            // On any exception a warning is logged and nothing is stored in the sprite cache.
            Debug.LogWarning("[IslaLocalAssets] No se pudo cargar " + archivo + ": " + e.Message);
            return null;
        }
    }

    /// <summary>Path relativo en disk cache (igual que lo escribe CargarSpritePng).</summary>
    private static string ClaveIsla(string archivo) =>
        RecursoDiskCache.ClaveIsla(archivo);

    public static void PedirSpritePng(string archivo, float pixelsPerUnit, Action<Sprite> cb)
    {
        // Without a callback nothing is loaded.
        if (cb == null) return;

        // Missing files are reported synchronously with null.
        if (string.IsNullOrEmpty(archivo) || !Existe(archivo))
        {
            cb(null);
            return;
        }

        string key = ClaveSprite(archivo, pixelsPerUnit);
        if (_sprites.TryGetValue(key, out var sp) && sp != null)
        {
            cb(sp);
            return;
        }

        // The synchronous load covers the memory, disk-cache and direct-file paths; the callback
        // then fires in the same frame.
        Sprite inmediato = CargarSpritePng(archivo, pixelsPerUnit);
        if (inmediato != null)
        {
            cb(inmediato);
            return;
        }

        // Add fails when a load for this key is already running, so this request only waits for
        // it. Otherwise the key is now marked and CoCargarPngAndroid must remove it.
        if (!_cargando.Add(key))
        {
            Host().StartCoroutine(CoEsperarCache(key, cb));
            return;
        }

        Host().StartCoroutine(CoCargarPngAndroid(archivo, pixelsPerUnit, key, cb));
    }

    private static MonoBehaviour Host()
    {
        if (_host != null) return _host;
        // DontDestroyOnLoad keeps running coroutines alive across scene loads; if the host is
        // destroyed anyway, the next call creates a new one.
        var go = new GameObject("IslaLocalAssetsHost");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _host = go.AddComponent<IslaLocalAssetsHost>();
        return _host;
    }

    private static IEnumerator CoEsperarCache(string clave, Action<Sprite> cb)
    {
        // Polls for up to 8 seconds of unscaled time, so it still works while timeScale is 0. It
        // stops early when the sprite appears or the loader clears the key; the callback can
        // receive null after a failed load or a timeout.
        float t = 0f;
        while (t < 8f)
        {
            if (_sprites.TryGetValue(clave, out var sp) && sp != null)
            {
                cb(sp);
                yield break;
            }
            if (!_cargando.Contains(clave)) break;
            t += Time.unscaledDeltaTime;
            yield return null;
        }
        _sprites.TryGetValue(clave, out var fin);
        cb(fin);
    }

    private static IEnumerator CoCargarPngAndroid(string archivo, float ppu, string clave, Action<Sprite> cb)
    {
        // Same disk-cache key that CargarSpritePng reads and writes.
        string rel = ClaveIsla(archivo);
        // Disco (carga previa desde Android o ruta writable) → instantáneo.
        if (RecursoDiskCache.TryLeer(rel, out var buf))
        {
            Sprite sp = CrearSpriteDesdeBytes(archivo, buf, ppu, clave);
            _cargando.Remove(clave);
            cb(sp);
            yield break;
        }

        string url = UrlArchivo(archivo);
        using (var req = UnityWebRequest.Get(url))
        {
            // A timeout of 0 sets no time limit on the request.
            req.timeout = 0;
            yield return req.SendWebRequest();
            Sprite sp = null;
            if (req.result == UnityWebRequest.Result.Success && req.downloadHandler != null)
            {
                byte[] raw = req.downloadHandler.data;
                // Payloads under 32 bytes are not cached, matching the minimum
                // CrearSpriteDesdeBytes accepts.
                if (raw != null && raw.Length >= 32)
                    RecursoDiskCache.Guardar(rel, raw);
                sp = CrearSpriteDesdeBytes(archivo, raw, ppu, clave);
            }
            else
                Debug.LogWarning("[IslaLocalAssets] Falló PNG Android " + archivo + ": " + req.error);
            // The key is cleared on success and on failure, so waiters stop polling and later
            // requests can retry.
            _cargando.Remove(clave);
            cb(sp);
        }
    }

    private static Sprite CrearSpriteDesdeBytes(string archivo, byte[] bytes, float pixelsPerUnit, string clave)
    {
        if (bytes == null || bytes.Length < 32) return null;

        // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image. On
        // decode failure null is returned and nothing is cached.
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        if (!ImageConversion.LoadImage(tex, bytes)) return null;
        // Barrido BFS por el borde sobre el ORIGINAL (solo fondo conectado, no damero interno).
        QuitarDameroFondo(tex, archivo == IslaSpritePng);
        Sprite sp = Sprite.Create(
            tex,
            new Rect(0, 0, tex.width, tex.height),
            new Vector2(0.5f, 0.5f),
            pixelsPerUnit);
        sp.name = Path.GetFileNameWithoutExtension(archivo);
        // Overwrites any earlier entry under the same key.
        _sprites[clave] = sp;
        return sp;
    }

    /// <summary>
    /// Quita fondo conectado al borde (BFS) sobre el PNG original.
    /// Criterio: gris/blanco neutro de la cuadrícula (isla: damero claro+gris), NO isla/arena (marrones).
    /// </summary>
    private static void QuitarDameroFondo(Texture2D tex, bool rellenarCentro)
    {
        if (tex == null) return;
        int w = tex.width, h = tex.height;
        Color32[] px = tex.GetPixels32();

        // Background means near-neutral and bright: (230,225,220) has spread 10 and average 225,
        // so it qualifies, while (200,180,150) has spread 50 and does not.
        static bool EsFondo(Color32 c)
        {
            byte mx = Math.Max(c.r, Math.Max(c.g, c.b));
            byte mn = Math.Min(c.r, Math.Min(c.g, c.b));
            if (mx - mn > 16) return false;      // solo neutros (no marrones/otros colores)
            int lum = (c.r + c.g + c.b) / 3;
            return lum >= 198;                   // blanco + gris claro de la cuadrícula
        }

        // Looser than EsFondo and skips already transparent pixels: (140,135,130) has spread 10
        // and average 135, so it counts.
        static bool EsGrisClaro(Color32 c)
        {
            if (c.a < 8) return false;
            byte mx = Math.Max(c.r, Math.Max(c.g, c.b));
            byte mn = Math.Min(c.r, Math.Min(c.g, c.b));
            if (mx - mn > 20) return false;      // neutro
            int lum = (c.r + c.g + c.b) / 3;
            return lum >= 125;                   // gris crema del damero; isla/torre más oscuros
        }

        // Detectar ya recortado: si hay mucho alpha bajo, no reprocesar.
        bool TieneAlphaReal()
        {
            int transp = 0;
            // Samples about 4000 pixels, with a step of 262 for a 1024x1024 image; more than 20
            // nearly transparent samples means the image is treated as already cut out, and the
            // whole cleanup is skipped.
            int muestreo = Mathf.Max(1, px.Length / 4000);
            for (int i = 0; i < px.Length; i += muestreo)
            {
                if (px[i].a < 8) transp++;
                if (transp > 20) return true;
            }
            return false;
        }

        if (TieneAlphaReal()) return;

        // Marks pixels when they are queued, so each pixel enters the queue at most once.
        bool[] mark = new bool[px.Length];
        var q = new Queue<int>(w * 4);

        void TryPush(int x, int y)
        {
            // The unsigned cast rejects negative and too-large coordinates in a single comparison.
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
            int i = y * w + x;
            if (mark[i] || !EsFondo(px[i])) return;
            mark[i] = true;
            q.Enqueue(i);
        }

        // Semillas en todo el borde del lienzo (robusto a cuadros de damero atravesados).
        for (int x = 0; x < w; x++) { TryPush(x, 0); TryPush(x, h - 1); }
        for (int y = 0; y < h; y++) { TryPush(0, y); TryPush(w - 1, y); }

        // Isla: semillas dentro si el central es fondo.
        if (rellenarCentro)
        {
            // These seeds take effect only where those pixels are themselves background.
            TryPush(w / 2, h / 2);
            TryPush(w / 2, (int)(h * 0.45f));
            TryPush(w / 2, (int)(h * 0.55f));
        }

        while (q.Count > 0)
        {
            int i = q.Dequeue();
            // The fill is 4-connected, so it never crosses diagonal-only gaps.
            int x = i % w, y = i / w;
            TryPush(x - 1, y); TryPush(x + 1, y);
            TryPush(x, y - 1); TryPush(x, y + 1);
        }

        for (int i = 0; i < px.Length; i++)
        {
            // Only background reached by the flood fill becomes transparent; light pixels inside
            // the artwork stay.
            if (!mark[i]) continue;
            var c = px[i];
            c.a = 0;
            px[i] = c;
        }

        // Anti-halo: píxeles grises claros pegados a transparente.
        for (int pasada = 0; pasada < 6; pasada++)
        {
            bool cambio = false;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    Color32 c = px[i];
                    if (!EsGrisClaro(c)) continue;
                    bool adyTransp = false;
                    for (int dy = -1; dy <= 1 && !adyTransp; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0) continue;
                            int nx = x + dx, ny = y + dy;
                            // Pixels outside the image count as transparent, so light grey pixels
                            // on the border are also removed.
                            if ((uint)nx >= (uint)w || (uint)ny >= (uint)h) { adyTransp = true; break; }
                            if (px[ny * w + nx].a < 8) { adyTransp = true; break; }
                        }
                    }
                    if (!adyTransp) continue;
                    var cc = px[i];
                    cc.a = 0;
                    px[i] = cc;
                    cambio = true;
                }
            }
            if (!cambio) break;
        }

        // Writes the edited pixels back; Apply(false, false) builds no mipmaps and keeps the
        // texture readable.
        tex.SetPixels32(px);
        tex.Apply(false, false);
    }

    /// <summary>Isla o torre 3D en parent (raíz del sistema).</summary>
    public static void PedirInstancia(string archivo, Transform parent, float escala, Vector3 rotEuler,
        Action<GameObject> cb)
    {
        // The callback may be null and is then simply skipped.
        if (parent == null || string.IsNullOrEmpty(archivo) || !Existe(archivo))
        {
            cb?.Invoke(null);
            return;
        }

        EliteModels.Asegurar();
        string path = RutaDisco(archivo);
        string url = UrlGlb(archivo);
        // The model key comes from the normalized disk path, so the same file maps to the same
        // key.
        string key = "islafile:" + path.Replace('\\', '/');
        EliteModels.Asegurar().PedirInstanciaDesdeUrlOArchivoPublico(key, path, url, parent, go =>
        {
            if (go == null)
            {
                cb?.Invoke(null);
                return;
            }
            // SetParent with false keeps the values set below as local values relative to the
            // parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            EliteModels.NormalizarOrientacionHorneada(go);
            go.transform.localRotation = EliteModels.RotacionWrapperTopDown(go, rotEuler);
            // Scale is floored at 0.01, so a zero or negative value becomes 0.01.
            go.transform.localScale = Vector3.one * Mathf.Max(0.01f, escala);
            EliteModels.QuitarFisicaDelModelo(go);
            if (!go.activeSelf) go.SetActive(true);
            cb?.Invoke(go);
        });
    }
}

/// <summary>
/// Empty component whose only use is running this class's coroutines.
/// </summary>
internal sealed class IslaLocalAssetsHost : MonoBehaviour { }
