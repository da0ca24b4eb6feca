/*
 * Ship ids come from file names. ExisteGlb accepts an id when either the Resources index or the
 * StreamingAssets folder has it, and ListarIdsGlb merges both sources into one ascending list with
 * no duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Barcos como GLB en StreamingAssets: {id}.glb.
/// Carpeta: StreamingAssets/Ships/
/// Empaquetados en ModelosEmpaquetados/Ships/ (Resources).
/// </summary>
public static class ShipLocalAssets
{
    public const string Carpeta = "Ships";

    public static string RutaDisco(string nombreArchivo)
    {
        return Path.Combine(Application.streamingAssetsPath, Carpeta, nombreArchivo);
    }

    public static string UrlArchivo(string nombreArchivo)
    {
        string disco = RutaDisco(nombreArchivo).Replace('\\', '/');
        if (disco.Contains("://"))
            return disco;
        return "file:///" + disco.TrimStart('/');
    }

    public static string UrlGlb(int id)
    {
        return UrlArchivo(id + ".glb");
    }

    /// <summary>
    /// Ids below 1 are rejected, and the bundled index is checked before the disk. The disk check
    /// uses File.Exists, so it finds nothing where streamingAssetsPath is not a plain folder.
    /// </summary>
    public static bool ExisteGlb(int id)
    {
        if (id < 1)
            return false;
        if (ModelosEmpaquetados.Existe(Carpeta, id + ".glb"))
            return true;
        return File.Exists(RutaDisco(id + ".glb"));
    }

    public static List<int> ListarIdsGlb()
    {
        var ids = new List<int>();
        string dir = Path.Combine(Application.streamingAssetsPath, Carpeta);
        if (Directory.Exists(dir))
        {
            foreach (string path in Directory.GetFiles(dir, "*.glb"))
            {
                // Only names that parse as positive integers count: "12.glb" yields 12, while
                // "boat.glb" and "0.glb" are skipped.
                if (int.TryParse(Path.GetFileNameWithoutExtension(path), out int id) && id > 0 && !ids.Contains(id))
                    ids.Add(id);
            }
        }
        foreach (string archivo in ModelosEmpaquetados.ListarArchivos(Carpeta))
        {
            if (int.TryParse(Path.GetFileNameWithoutExtension(archivo), out int id) && id > 0 && !ids.Contains(id))
                ids.Add(id);
        }
        ids.Sort();
        return ids;
    }
}
