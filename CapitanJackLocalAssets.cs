/*
 * Picks which .glb file to use from the CapitanJack folder and builds its disk path and file URL.
 * It first tries the candidate names among the packaged models, then the first packaged file with
 * no HD marker. Next it tries the candidates in StreamingAssets, then the first non-HD .glb there,
 * then the first HD .glb, and finally falls back to jack.glb. RutaDisco, UrlGlb and ExisteGlb each
 * run this search again on every call.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Carpeta CapitanJack en StreamingAssets o en los modelos empaquetados.
/// </summary>
public static class CapitanJackLocalAssets
{
    public const string Carpeta = "CapitanJack";
    public const string NombreGlb = "jack.glb";

    /// <summary>
    /// Order matters: an earlier name wins when several exist.
    /// </summary>
    private static readonly string[] NombresCandidatos =
    {
        "jack.glb",
        "Jack.glb",
        "JACK.glb",
        "capitan_jack.glb",
        "CapitanJack.glb"
    };

    public static string NombreArchivoResuelto()
    {
        foreach (string nombre in NombresCandidatos)
        {
            if (ModelosEmpaquetados.Existe(Carpeta, nombre))
                return nombre;
        }

        // Here, files marked HD are skipped outright. For example, jack_HD.glb is never returned
        // from this list.
        foreach (string archivo in ModelosEmpaquetados.ListarArchivos(Carpeta))
        {
            if (archivo.IndexOf(" HD", StringComparison.OrdinalIgnoreCase) < 0
                && archivo.IndexOf("_hd", StringComparison.OrdinalIgnoreCase) < 0
                && archivo.IndexOf("-hd", StringComparison.OrdinalIgnoreCase) < 0)
                return archivo;
        }

        string carpetaAbs = Path.Combine(Application.streamingAssetsPath, Carpeta);
        // With no folder, the default name is returned even though no such file exists.
        if (!Directory.Exists(carpetaAbs))
            return NombreGlb;

        foreach (string nombre in NombresCandidatos)
        {
            if (File.Exists(Path.Combine(carpetaAbs, nombre)))
                return nombre;
        }

        string alternativo = null;
        // GetFiles gives no guaranteed order, so "first" depends on the file system.
        foreach (string ruta in Directory.GetFiles(carpetaAbs, "*.glb"))
        {
            string archivo = Path.GetFileName(ruta);
            if (string.IsNullOrEmpty(archivo)) continue;
            if (archivo.IndexOf(" HD", StringComparison.OrdinalIgnoreCase) >= 0
                || archivo.IndexOf("_hd", StringComparison.OrdinalIgnoreCase) >= 0
                || archivo.IndexOf("-hd", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (alternativo == null)
                    alternativo = archivo;
                continue;
            }

            return archivo;
        }

        // A folder holding only HD files yields the first HD one found.
        return alternativo ?? NombreGlb;
    }

    public static string RutaDisco()
    {
        // The resolved name is always joined to StreamingAssets, even when it was found among the
        // packaged models.
        return Path.Combine(Application.streamingAssetsPath, Carpeta, NombreArchivoResuelto());
    }

    public static string UrlGlb()
    {
        string path = RutaDisco().Replace('\\', '/');
        // A path that already has a scheme, as on platforms where StreamingAssets is itself a URL,
        // is returned unchanged.
        if (path.Contains("://"))
            return path;
        return "file:///" + path.TrimStart('/');
    }

    public static bool ExisteGlb()
    {
        // The packaged models are checked before the disk.
        if (ModelosEmpaquetados.Existe(Carpeta, NombreArchivoResuelto()))
            return true;
        return File.Exists(RutaDisco());
    }
}
