/*
 * Finds harpoon images shipped under StreamingAssets/Arpones as 1.png to 3.png and turns their
 * paths into loadable URLs.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// Arpones empaquetados en el build (StreamingAssets/Arpones/1..3.png).
/// </summary>
public static class ArponesLocalAssets
{
    public const string Carpeta = "Arpones";

    public static string RutaDisco(int clase)
    {
        return Path.Combine(Application.streamingAssetsPath, Carpeta, clase + ".png");
    }

    public static string Url(int clase)
    {
        string ruta = RutaDisco(clase).Replace('\\', '/');
        if (ruta.Contains("://"))
            return ruta;
        return "file:///" + ruta.TrimStart('/');
    }

    public static bool Existe(int clase)
    {
        if (clase < 1 || clase > 3)
            return false;
        // The packaged-image index is checked before the disk.
        if (ImagenesEmpaquetadas.Existe(Carpeta, clase + ".png"))
            return true;
        return File.Exists(RutaDisco(clase));
    }
}
