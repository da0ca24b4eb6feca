/*
 * Turns a map code into a sanitized PNG file name and builds its StreamingAssets disk path or file
 * URL under the Mares or Arenas folder. Existence checks try the packaged image lookup first, then
 * the file on disk, with the same sanitized name.
 */
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Resuelve sprites de mapa en StreamingAssets por código de mapa (ISLA_1_1 → ISLA_1_1.png).
/// </summary>
public static class MapaLocalAssets
{
    public const string CarpetaMares  = "Mares";
    public const string CarpetaArenas = "Arenas";

    /// <summary>ISLA_1_1 (código) → ISLA_1_1 (nombre de archivo)</summary>
    public static string CodigoArchivo(string codigo)
    {
        if (string.IsNullOrEmpty(codigo)) return "";
        string c = codigo.Trim().Replace(' ', '_');
        // Trace: " Isla 1_1(Clone)" is trimmed, spaces become underscores, and the suffix is
        // stripped to give "Isla_1_1".
        if (c.EndsWith("(Clone)", System.StringComparison.OrdinalIgnoreCase))
            c = c.Substring(0, c.Length - "(Clone)".Length);
        var sb = new StringBuilder(c.Length);
        foreach (char ch in c)
        {
            // Only ASCII letters, digits and underscores survive, so accented letters and
            // punctuation are dropped.
            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_')
                sb.Append(ch);
        }
        // A code with no surviving characters, such as "ñ!", falls back to "mapa".
        return sb.Length > 0 ? sb.ToString() : "mapa";
    }

    public static string RutaDisco(string carpeta, string codigo)
    {
        string nombreArchivo = CodigoArchivo(codigo) + ".png";
        return Path.Combine(Application.streamingAssetsPath, carpeta, nombreArchivo);
    }

    /// <summary>URL file:// para Unity Android/iOS/PC</summary>
    public static string UrlArchivo(string carpeta, string codigo)
    {
        string ruta = RutaDisco(carpeta, codigo).Replace('\\', '/');
        if (ruta.Contains("://"))
            return ruta;
        return "file:///" + ruta.TrimStart('/');
    }

    public static string UrlMar(string codigo) => UrlArchivo(CarpetaMares, codigo);
    public static string UrlArena(string codigo) => UrlArchivo(CarpetaArenas, codigo);

    /// <summary>Indica si se puede comprobar la existencia de archivos en disco.</summary>
    public static bool PuedeComprobarDisco() => true;

    /// <summary>Comprueba Resources empaquetados y luego disco.</summary>
    public static bool ExisteMar(string codigo)
    {
        if (string.IsNullOrEmpty(codigo)) return false;
        // The packaged lookup takes the sanitized file name, not the raw code.
        if (ImagenesEmpaquetadas.Existe(CarpetaMares, CodigoArchivo(codigo) + ".png")) return true;
        if (File.Exists(RutaDisco(CarpetaMares, codigo))) return true;
        return false;
    }

    public static bool ExisteArena(string codigo)
    {
        if (string.IsNullOrEmpty(codigo)) return false;
        if (ImagenesEmpaquetadas.Existe(CarpetaArenas, CodigoArchivo(codigo) + ".png")) return true;
        if (File.Exists(RutaDisco(CarpetaArenas, codigo))) return true;
        return false;
    }
}
