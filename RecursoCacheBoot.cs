/*
 * Runs the client's loading-curtain work in a fixed order. First, any app-version invalidation of
 * the on-disk cache; next, each listed StreamingAssets resource is copied into RecursoDiskCache;
 * last, EliteModels preloads ships and NPCs. During the copy, progress goes to CargaMundoUI with
 * values from 8 to 48. A single persistent host GameObject runs the coroutines, and two static
 * flags report when the copy and the whole curtain have finished. On a dedicated server, the
 * curtain is marked complete at once and nothing is copied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Copia los recursos de StreamingAssets a la cache del dispositivo y precarga barcos y NPCs durante la cortina de carga.
/// </summary>
public class RecursoCacheBoot : MonoBehaviour
{
    private static RecursoCacheBoot _inst;
    private static bool _streamingListo;
    private static bool _cortinaCompletada;

    /// <summary>
    /// Creates the host lazily, and it survives scene loads. If the host is destroyed, Unity's null
    /// comparison makes _inst equal null, so a new host is created.
    /// </summary>
    public static RecursoCacheBoot Asegurar()
    {
        if (_inst != null)
            return _inst;
        var go = new GameObject("RecursoCacheBoot");
        DontDestroyOnLoad(go);
        _inst = go.AddComponent<RecursoCacheBoot>();
        return _inst;
    }

    public static bool StreamingCacheListo => _streamingListo;
    public static bool CortinaCompletada => _cortinaCompletada;

    /// <summary>
    /// Only the curtain flag is cleared. _streamingListo stays true, yet the next curtain still
    /// re-checks every file.
    /// </summary>
    public static void ReiniciarParaNuevaSesionCliente()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado)
            return;
        _cortinaCompletada = false;
        var models = EliteModels.Instance;
        if (models != null)
            models.LiberarFlagsConstruccionHuérfanos();
    }

    public static IEnumerator CoLlenarCortina()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado)
        {
            _cortinaCompletada = true;
            yield break;
        }

        // When the version changed, the cache folder has just been deleted. Both flags drop to
        // false, and one frame is yielded so the UI can show the message before the copy begins.
        if (RecursoDiskCache.InvalidarSiCambioVersionApp())
        {
            _streamingListo = false;
            _cortinaCompletada = false;
            CargaMundoUI.Progreso(8f, "Actualizando recursos del dispositivo...");
            yield return null;
        }

        _cortinaCompletada = false;
        EliteModels.Asegurar().LiberarFlagsConstruccionHuérfanos();
        var boot = Asegurar();
        // The copy finishes before the preload starts. _cortinaCompletada turns true only after
        // both, so code waiting on CortinaCompletada sees the cache filled.
        yield return boot.CoCopiarStreamingAssets();
        yield return EliteModels.Asegurar().CoPrecargarBarcosYNpcsCortina();
        _cortinaCompletada = true;
    }

    private IEnumerator CoCopiarStreamingAssets()
    {
        // The StreamingAssets index is preferred. Only when it lists nothing is the folder scanned
        // directly, and that scan finds nothing when streamingAssetsPath is not a directory.
        var lista = LocalStreamingIndex.ListarTodos();
        if (lista.Count == 0)
            lista = EscanearStreamingAssetsDisco();
        if (lista.Count == 0)
        {
            _streamingListo = true;
            yield break;
        }

        int total = lista.Count;
        int hecho = 0;
        int yaHabia = 0;
        int copiados = 0;
        CargaMundoUI.Progreso(8f, "Cache de recursos en el dispositivo...");

        for (int i = 0; i < lista.Count; i++)
        {
            string rel = lista[i];
            if (string.IsNullOrEmpty(rel))
            {
                hecho++;
                continue;
            }
            // A cached file is skipped unless its source looks newer. For skipped files, progress
            // is reported only every 8 items or at the end. Example: with total 40, hecho 20 gives
            // 8 + 40 × 0.5 = 28.
            if (RecursoDiskCache.Existe(rel) && !FuenteStreamingMasNueva(rel))
            {
                yaHabia++;
                hecho++;
                if (hecho % 8 == 0 || hecho == total)
                    CargaMundoUI.Progreso(8f + 40f * (hecho / (float)total), "Cache local (" + hecho + "/" + total + ")");
                continue;
            }

            bool ok = false;
            // ok is set by the callback when CoCopiarUno ends. A failed copy still increments
            // hecho, so hecho reaches total.
            yield return CoCopiarUno(rel, b => ok = b);
            if (ok)
                copiados++;
            hecho++;
            CargaMundoUI.Progreso(8f + 40f * (hecho / (float)total),
                ok ? "Guardando recursos (" + hecho + "/" + total + ")" : "Cache (" + hecho + "/" + total + ")");
        }

        // This is set even when some copies failed; failures show only as a lower copiados count.
        _streamingListo = true;
        if (yaHabia > 0 && copiados == 0)
            CargaMundoUI.Progreso(48f, "Recursos en dispositivo (" + yaHabia + ")");
        else
            CargaMundoUI.Progreso(48f, "Cache lista (+" + copiados + " nuevos)");
    }

    private IEnumerator CoCopiarUno(string rel, Action<bool> done)
    {
        // A direct file read is tried first. If the file is not reachable that way, the read
        // throws, or the file is under 8 bytes, the same location is fetched with UnityWebRequest
        // instead.
        string fuente = Path.Combine(Application.streamingAssetsPath, rel.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(fuente))
        {
            try
            {
                byte[] disco = File.ReadAllBytes(fuente);
                if (disco != null && disco.Length >= 8)
                {
                    RecursoDiskCache.Guardar(rel, disco);
                    done?.Invoke(true);
                    yield break;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[RecursoCacheBoot] Disco SA " + rel + ": " + ex.Message);
            }
        }

        string url = UrlStreaming(rel);
        using (var www = UnityWebRequest.Get(url))
        {
            // A timeout of 0 means the request never times out.
            www.timeout = 0;
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success && www.downloadHandler != null && www.downloadHandler.data != null &&
                www.downloadHandler.data.Length >= 8)
            {
                RecursoDiskCache.Guardar(rel, www.downloadHandler.data);
                done?.Invoke(true);
                yield break;
            }
        }

        done?.Invoke(false);
    }

    /// <summary>
    /// Returns true when the cached copy is absent, differs in size, or is older than the source by
    /// more than 2 seconds, so tiny timestamp differences do not force a recopy. Any IO error, or a
    /// source not reachable as a plain file, returns false and keeps the cached copy.
    /// </summary>
    private static bool FuenteStreamingMasNueva(string rel)
    {
        try
        {
            string src = Path.Combine(Application.streamingAssetsPath, rel.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(src))
                return false;
            string dest = RecursoDiskCache.Ruta(rel);
            if (!File.Exists(dest))
                return true;
            var fs = new FileInfo(src);
            var fd = new FileInfo(dest);
            if (fs.Length != fd.Length)
                return true;
            if (fs.LastWriteTimeUtc > fd.LastWriteTimeUtc.AddSeconds(2))
                return true;
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static string UrlStreaming(string rel)
    {
        string disco = Path.Combine(Application.streamingAssetsPath, rel.Replace('/', Path.DirectorySeparatorChar))
            .Replace('\\', '/');
        if (disco.IndexOf("://", StringComparison.Ordinal) >= 0)
            return disco;
        return "file:///" + disco.TrimStart('/');
    }

    private static List<string> EscanearStreamingAssetsDisco()
    {
        var lista = new List<string>();
        string raiz = Application.streamingAssetsPath;
        if (!Directory.Exists(raiz))
            return lista;

        // Only image and GLB extensions are kept, and anything under a VIEJAS folder at any depth
        // is excluded. Keys use forward slashes, relative to the StreamingAssets root.
        var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".png", ".glb", ".jpg", ".jpeg", ".webp" };
        foreach (string path in Directory.GetFiles(raiz, "*.*", SearchOption.AllDirectories))
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (!exts.Contains(ext))
                continue;
            string rel = path.Substring(raiz.Length).TrimStart('\\', '/').Replace('\\', '/');
            if (rel.IndexOf("/VIEJAS/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                rel.StartsWith("VIEJAS/", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!lista.Contains(rel))
                lista.Add(rel);
        }

        lista.Sort();
        return lista;
    }
}
