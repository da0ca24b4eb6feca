/*
 * Stores resources as files under a RecursoCache folder in persistentDataPath, keyed by
 * slash-separated relative paths. It also builds those keys for ships, NPCs, monsters, islands,
 * the CapitanJack and Dragon models, and arbitrary URLs. Files shorter than 8 bytes count as
 * absent for existence checks, reads and writes. Writes go to a .tmp file that is then moved into
 * place. The whole folder is wiped when the app version saved in PlayerPrefs differs from
 * Application.version; this is checked before the first scene and again by callers such as the
 * loading curtain.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Cache de recursos en persistentDataPath/RecursoCache.
/// </summary>
public static class RecursoDiskCache
{
    private const string CarpetaNombre = "RecursoCache";

    public static string CarpetaRaiz =>
        Path.Combine(Application.persistentDataPath, CarpetaNombre);

    /// <summary>
    /// Runs before the first scene loads, so files from an older build are gone before anything
    /// reads them. This call already saves the new version, so a later check in the same run
    /// returns false.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void AlArrancarApp()
    {
        InvalidarSiCambioVersionApp();
    }

    private const string PrefVersionCache = "recurso_cache_app_version";

    /// <summary>
    /// Al cambiar la versión de la app (new build), borra disco + guarda nueva versión.
    /// Devuelve true si hubo invalidación.
    /// </summary>
    public static bool InvalidarSiCambioVersionApp()
    {
        // An empty version is stored as "0". The saved default "" never equals a non-empty
        // version, so when no version has been saved the cache is always wiped.
        string ver = (Application.version ?? "").Trim();
        if (string.IsNullOrEmpty(ver))
            ver = "0";

        string guardada = PlayerPrefs.GetString(PrefVersionCache, "");
        if (guardada == ver)
            return false;

        // The folder is wiped before the version is saved. If the app stops in between, the next
        // start sees the old version and wipes again.
        BorrarTodo();
        PlayerPrefs.SetString(PrefVersionCache, ver);
        PlayerPrefs.Save();
        Debug.Log("[RecursoDiskCache] Versión " + guardada + " → " + ver + ": cache de recursos borrada.");
        return true;
    }

    public static void BorrarTodo()
    {
        try
        {
            string dir = CarpetaRaiz;
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[RecursoDiskCache] BorrarTodo: " + ex.Message);
            // If the recursive delete throws, files and then folders are removed one at a time,
            // and each failure is ignored, so as much as possible still gets deleted.
            try
            {
                string dir = CarpetaRaiz;
                if (!Directory.Exists(dir))
                    return;
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try { File.Delete(f); } catch { }
                }
                foreach (string d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories))
                {
                    try { Directory.Delete(d, true); } catch { }
                }
                try { Directory.Delete(dir, true); } catch { }
            }
            catch (Exception ex2)
            {
                Debug.LogWarning("[RecursoDiskCache] BorrarTodo fallback: " + ex2.Message);
            }
        }
    }

    public static string Ruta(string rel)
    {
        // Keys are normalized to forward slashes with no leading slash, then mapped to the
        // platform separator. "/Ships\3.glb" and "Ships/3.glb" therefore name the same file, and a
        // null key gives the root folder itself.
        rel = (rel ?? "").Replace('\\', '/').TrimStart('/');
        return Path.Combine(CarpetaRaiz, rel.Replace('/', Path.DirectorySeparatorChar));
    }

    public static bool Existe(string rel)
    {
        try
        {
            string path = Ruta(rel);
            if (!File.Exists(path))
                return false;
            // The 8-byte minimum matches Guardar, which refuses shorter data, so a truncated or
            // empty file is not reported as cached.
            return new FileInfo(path).Length >= 8;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryLeer(string rel, out byte[] data)
    {
        data = null;
        try
        {
            string path = Ruta(rel);
            if (!File.Exists(path))
                return false;
            data = File.ReadAllBytes(path);
            // For a short file, data is still filled but the method returns false, so callers must
            // check the return value rather than data.
            return data != null && data.Length >= 8;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[RecursoDiskCache] Lectura falló " + rel + ": " + ex.Message);
            data = null;
            return false;
        }
    }

    public static void Guardar(string rel, byte[] data)
    {
        if (data == null || data.Length < 8 || string.IsNullOrWhiteSpace(rel))
            return;
        try
        {
            string path = Ruta(rel);
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // Writing to a .tmp first means a write that throws leaves the previous file, or none,
            // under the real name rather than a partial one. The existing target is deleted first
            // because File.Move throws when the destination exists.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tmp, path);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[RecursoDiskCache] Guardar falló " + rel + ": " + ex.Message);
        }
    }

    public static string ClaveShip(int id) => "Ships/" + id + ".glb";

    public static string ClaveNpc(int id) => "Npcs/" + id + ".glb";

    public static string ClaveNpcTipo(int tipo) => "Npcs/tipo_" + tipo + ".glb";

    public static string ClaveJack()
    {
        string f = CapitanJackLocalAssets.NombreArchivoResuelto();
        if (string.IsNullOrEmpty(f))
            f = "jack.glb";
        return "CapitanJack/" + f;
    }

    public static string ClaveDragon()
    {
        string f = DragonLocalAssets.NombreArchivoResuelto();
        if (string.IsNullOrEmpty(f))
            f = "dragon.glb";
        return "Dragon/" + f;
    }

    public static string ClaveMonster(int id) => "Monsters/" + id + ".glb";

    public static string ClaveIsla(string archivo) => "Islas/" + archivo;

    public static string ClaveUrl(string url)
    {
        url = (url ?? "").Trim();
        if (string.IsNullOrEmpty(url))
            return "net/empty.bin";

        // A URL that points into StreamingAssets gets the same key the boot copy uses, so it
        // resolves to files already cached from there.
        string desdeSa = ClaveDesdeUrlStreaming(url);
        if (!string.IsNullOrEmpty(desdeSa))
            return desdeSa;

        string hash;
        using (var md5 = MD5.Create())
        {
            byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(url));
            var sb = new StringBuilder(32);
            for (int i = 0; i < h.Length; i++)
                sb.Append(h[i].ToString("x2"));
            hash = sb.ToString();
        }

        string ext = ".bin";
        int q = url.IndexOf('?');
        string baseUrl = q >= 0 ? url.Substring(0, q) : url;
        string dotExt = Path.GetExtension(baseUrl);
        if (!string.IsNullOrEmpty(dotExt) && dotExt.Length <= 5)
            ext = dotExt.ToLowerInvariant();

        return "net/" + hash + ext;
    }

    private static string ClaveDesdeUrlStreaming(string url)
    {
        string u = url.Replace('\\', '/');
        // "/assets/" is checked first and case-insensitively, so any URL with that segment, even a
        // remote one, is keyed by the text after it.
        int iAssets = u.IndexOf("/assets/", StringComparison.OrdinalIgnoreCase);
        if (iAssets >= 0)
            return u.Substring(iAssets + "/assets/".Length).TrimStart('/');
        int iSa = u.IndexOf("/StreamingAssets/", StringComparison.OrdinalIgnoreCase);
        if (iSa >= 0)
            return u.Substring(iSa + "/StreamingAssets/".Length).TrimStart('/');
        return "";
    }

    public static string ClaveDesdePathStreaming(string pathDisco)
    {
        if (string.IsNullOrEmpty(pathDisco))
            return "";
        string p = pathDisco.Replace('\\', '/');
        string raiz = Application.streamingAssetsPath.Replace('\\', '/');
        // When the path contains streamingAssetsPath, the rest of the path is the key. Otherwise
        // the key falls back to parent folder plus file name, e.g. "C:/x/Npcs/1.glb" gives
        // "Npcs/1.glb", and a bare file name gives just that name.
        int idx = p.IndexOf(raiz, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
            return p.Substring(idx + raiz.Length).TrimStart('/');
        string fn = Path.GetFileName(p);
        string padre = Path.GetFileName(Path.GetDirectoryName(p) ?? "");
        if (!string.IsNullOrEmpty(padre) && !string.IsNullOrEmpty(fn))
            return padre + "/" + fn;
        return fn;
    }

    public static string UrlFileLocal(string rel)
    {
        string disco = Ruta(rel).Replace('\\', '/');
        if (disco.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            return disco;
        return "file:///" + disco.TrimStart('/');
    }
}
