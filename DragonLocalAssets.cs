/*
 * Resolves the Dragon folder's .glb with the same search order as CapitanJackLocalAssets: packaged
 * candidate names, then packaged non-HD files, then StreamingAssets candidates, then non-HD and HD
 * disk files, and finally dragon.glb. Path, URL and existence checks all repeat the resolution on
 * every call.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Carpeta Dragon en disco — mismo criterio que <see cref="CapitanJackLocalAssets"/>.
/// </summary>
public static class DragonLocalAssets
{
    public const string Carpeta = "Dragon";
    public const string NombreGlb = "dragon.glb";

    /// <summary>
    /// Earlier entries take priority when more than one is present.
    /// </summary>
    private static readonly string[] NombresCandidatos =
    {
        "dragon.glb",
        "Dragon.glb",
        "DRAGON.glb",
        "dragoncito.glb"
    };

    public static string NombreArchivoResuelto()
    {
        foreach (string nombre in NombresCandidatos)
        {
            if (ModelosEmpaquetados.Existe(Carpeta, nombre))
                return nombre;
        }

        // Packaged files containing " HD", "_hd" or "-hd" in any case are ignored at this step.
        foreach (string archivo in ModelosEmpaquetados.ListarArchivos(Carpeta))
        {
            if (archivo.IndexOf(" HD", StringComparison.OrdinalIgnoreCase) < 0
                && archivo.IndexOf("_hd", StringComparison.OrdinalIgnoreCase) < 0
                && archivo.IndexOf("-hd", StringComparison.OrdinalIgnoreCase) < 0)
                return archivo;
        }

        string carpetaAbs = Path.Combine(Application.streamingAssetsPath, Carpeta);
        // A missing folder still yields dragon.glb, so ExisteGlb reports false unless the packaged
        // models contain it.
        if (!Directory.Exists(carpetaAbs))
            return NombreGlb;

        foreach (string nombre in NombresCandidatos)
        {
            if (File.Exists(Path.Combine(carpetaAbs, nombre)))
                return nombre;
        }

        string alternativo = null;
        // The enumeration order of GetFiles decides which match comes first.
        foreach (string ruta in Directory.GetFiles(carpetaAbs, "*.glb"))
        {
            string archivo = Path.GetFileName(ruta);
            if (string.IsNullOrEmpty(archivo)) continue;
            if (archivo.IndexOf(" HD", StringComparison.OrdinalIgnoreCase) >= 0
                || archivo.IndexOf("_hd", StringComparison.OrdinalIgnoreCase) >= 0
                || archivo.IndexOf("-hd", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Only the first HD file is kept, as a last resort before the default.
                if (alternativo == null)
                    alternativo = archivo;
                continue;
            }

            return archivo;
        }

        return alternativo ?? NombreGlb;
    }

    public static string RutaDisco()
    {
        return Path.Combine(Application.streamingAssetsPath, Carpeta, NombreArchivoResuelto());
    }

    public static string UrlGlb()
    {
        string path = RutaDisco().Replace('\\', '/');
        // A path that already has a scheme is used as is.
        if (path.Contains("://"))
            return path;
        // TrimStart stops a leading slash from producing four slashes after file:.
        return "file:///" + path.TrimStart('/');
    }

    public static bool ExisteGlb()
    {
        // ExisteGlb checks the packaged models first, then falls back to the file on disk.
        if (ModelosEmpaquetados.Existe(Carpeta, NombreArchivoResuelto()))
            return true;
        return File.Exists(RutaDisco());
    }
}
