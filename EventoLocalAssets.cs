/*
 * Maps a world-event role to its bundled GLB name: role 2 gets the boss file, role 1 the helper
 * file, and any other role an empty name. It also builds disk paths and URLs under the Eventos
 * folder in StreamingAssets. Existe checks ModelosEmpaquetados first and then the disk, and the
 * SiExiste helpers return empty strings when neither has the file.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// Helpers para evento mundial: los GLB incluidos están en StreamingAssets/Eventos/*.glb.
/// </summary>
public static class EventoLocalAssets
{
    public const string Carpeta = "Eventos";
    public const string Ayudante = "ayudante.glb";
    public const string Jefe = "jefe.glb";

    public static string NombreArchivo(int rolEvento)
    {
        if (rolEvento == 2) return Jefe;
        if (rolEvento == 1) return Ayudante;
        return "";
    }

    public static string RutaDisco(string nombreArchivo) =>
        Path.Combine(Application.streamingAssetsPath, Carpeta, nombreArchivo);

    public static string UrlArchivo(string nombreArchivo)
    {
        string p = RutaDisco(nombreArchivo).Replace('\\', '/');
        if (p.Contains("://")) return p;
        return "file:///" + p.TrimStart('/');
    }

    public static bool Existe(int rolEvento)
    {
        string nom = NombreArchivo(rolEvento);
        // Unknown roles map to an empty name and are reported missing.
        if (string.IsNullOrEmpty(nom)) return false;
        if (ModelosEmpaquetados.Existe(Carpeta, nom)) return true;
        return File.Exists(RutaDisco(nom));
    }

    public static string RutaDiscoSiExiste(int rolEvento)
    {
        if (!Existe(rolEvento)) return "";
        return RutaDisco(NombreArchivo(rolEvento));
    }

    /// <summary>URL para EliteModels (GLB) o ImagenesEmpaquetadas (PNG).</summary>
    public static string UrlSiExiste(int rolEvento)
    {
        if (!Existe(rolEvento)) return "";
        return UrlArchivo(NombreArchivo(rolEvento));
    }
}
