/*
 * Answers whether a GLB model is bundled in Resources, and loads its prefab, by reading a text
 * index asset of relative paths rather than probing Resources. The index is read lazily, once,
 * into a case-insensitive set. Existe and ListarArchivos query that set. CargarPrefab checks the
 * set before loading and keeps the loaded objects per normalized key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Modelos GLB compilados en Resources.
/// Carpeta en Resources: ModelosEmpaquetados/{Ships|Npcs|CapitanJack|Dragon|Islas|...}/archivo.glb
/// </summary>
public static class ModelosEmpaquetados
{
    public const string RaizResources = "ModelosEmpaquetados";

    private const string ArchivoIndice = "ModelosEmpaquetados/indice";

    private static HashSet<string> _rutas;

    private static void AsegurarIndice()
    {
        if (_rutas != null)
            return;
        // The set is assigned before the asset is loaded. A missing or empty index therefore
        // leaves it empty for the rest of the process and is never re-read, and every lookup then
        // returns false.
        _rutas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var asset = Resources.Load<TextAsset>(ArchivoIndice);
        if (asset == null || string.IsNullOrEmpty(asset.text))
            return;
        using (var sr = new StringReader(asset.text))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                // Backslashes become slashes and lines starting with # are skipped, so the index
                // line "Ships\3.glb" is stored as "Ships/3.glb".
                line = line.Trim().Replace('\\', '/');
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                _rutas.Add(line);
            }
        }
    }

    public static string Ruta(string carpeta, string archivo)
    {
        // Example: Ruta("/Ships/", "3.glb") gives "Ships/3.glb". A null part becomes empty, so
        // Ruta(null, "a.glb") gives "/a.glb", and Existe then strips the leading slash.
        return (carpeta ?? "").Trim('/') + "/" + (archivo ?? "").Trim('/');
    }

    public static bool Existe(string carpeta, string archivo)
    {
        return Existe(Ruta(carpeta, archivo));
    }

    public static bool Existe(string rutaRel)
    {
        if (string.IsNullOrEmpty(rutaRel))
            return false;
        AsegurarIndice();
        return _rutas.Contains(rutaRel.Replace('\\', '/').TrimStart('/'));
    }

    public static List<string> ListarArchivos(string carpeta)
    {
        AsegurarIndice();
        var lista = new List<string>();
        string pre = (carpeta ?? "").Trim('/') + "/";
        foreach (var r in _rutas)
        {
            // Paths are returned relative to carpeta, including those in its subfolders. For
            // example, carpeta "Ships" turns "Ships/a/1.glb" into "a/1.glb".
            if (r.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                lista.Add(r.Substring(pre.Length));
        }
        lista.Sort(StringComparer.OrdinalIgnoreCase);
        return lista;
    }

    /// <summary>Prefab raíz del GLB importado (glTFast), o null si no está empaquetado.</summary>
    private static readonly Dictionary<string, GameObject> _prefabs =
        new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

    public static GameObject CargarPrefab(string rutaRel)
    {
        if (!Existe(rutaRel))
            return null;
        string key = rutaRel.Replace('\\', '/').TrimStart('/');
        if (_prefabs.TryGetValue(key, out GameObject cache) && cache != null)
            return cache;
        // Resources paths carry no extension, so "Ships/3.glb" is loaded from
        // "ModelosEmpaquetados/Ships/3".
        string resPath = Path.ChangeExtension(key, null);
        GameObject go = Resources.Load<GameObject>(RaizResources + "/" + resPath);
        if (go == null)
            Debug.LogWarning("[ModelosEmpaquetados] En índice pero sin prefab: " + key);
        // Storing null does not stop retries. The cache != null test sends a null or destroyed
        // entry back to Resources.Load, which logs the warning again if the load still fails.
        _prefabs[key] = go;
        return go;
    }

    /// <summary>Convierte path tipo StreamingAssets\Npcs\1.glb a clave relativa Npcs/1.glb.</summary>
    public static string RutaDesdePathStreaming(string pathDisco)
    {
        if (string.IsNullOrEmpty(pathDisco))
            return "";
        return RecursoDiskCache.ClaveDesdePathStreaming(pathDisco);
    }
}
