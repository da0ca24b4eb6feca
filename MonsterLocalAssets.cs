/*
 * Builds the disk paths and file URLs for monster models stored as {id}.glb under the Monsters
 * folder of StreamingAssets. It also answers whether a model exists for an id, checking the
 * packaged models first and then the disk. Lookups fall back to one of the two lower ids.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// Rutas únicas para monstruos: prefijo StreamingAssets + Carpeta + "/" + {id}.glb
/// </summary>
public static class MonsterLocalAssets
{
    public const string Carpeta = "Monsters";

    public static string RutaDisco(string nombreArchivo)
    {
        return Path.Combine(Application.streamingAssetsPath, Carpeta, nombreArchivo);
    }

    public static string RutaDisco(int id) => RutaDisco(id + ".glb");

    public static string UrlArchivo(string nombreArchivo)
    {
        string ruta = RutaDisco(nombreArchivo).Replace('\\', '/');
        if (ruta.Contains("://"))
            return ruta;
        return "file:///" + ruta.TrimStart('/');
    }

    public static string UrlGlb(int id) => UrlArchivo(id + ".glb");

    /// <summary>Sin prefijos raros. {id}.glb</summary>
    public static bool ExisteGlb(int id)
    {
        // Ids below 1 never have a model.
        if (id < 1) return false;
        if (ModelosEmpaquetados.Existe(Carpeta, id + ".glb")) return true;
        return File.Exists(RutaDisco(id + ".glb"));
    }

    public static bool TieneGlbPara(int id) => ExisteGlb(id);

    public static string ResolverPathSiExiste(int id) =>
        ExisteGlb(id) ? RutaDisco(id + ".glb") : null;

    /// <summary>Busca {id-1}.glb o {id-2}.glb como alias.</summary>
    public static int AliasHorneado(int id)
    {
        // For id 7 this tries 6 and then 5, returning the first that exists. For id 2 it tries
        // only 1, and 0 means no alias was found.
        if (id < 2) return 0;
        for (int bajar = id - 1; bajar >= id - 2 && bajar >= 1; bajar--)
            if (ExisteGlb(bajar)) return bajar;
        return 0;
    }
}
