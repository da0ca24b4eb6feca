/*
 * Resolves relative image paths to textures compiled into Resources under ImagenesEmpaquetadas. A
 * text index, loaded once, maps each relative path to a Resources key, matched without regard to
 * case. Existe and CargarTextura consult that index, and loaded textures are cached per key in
 * _texturas. RutaDesdeUrlLocal turns a file: or jar: StreamingAssets URL back into a relative
 * path, so CargarDesdeUrlLocal can find the same image here.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Imágenes junto al APK: compiladas en Resources/ImagenesEmpaquetadas/ (no en StreamingAssets).
/// Indice: ImagenesEmpaquetadas/indice  ->  Imagenes/sol.png|Texturas_Planetas/sol
/// </summary>
public static class ImagenesEmpaquetadas
{
    public const string RaizResources = "ImagenesEmpaquetadas";
    private const string ArchivoIndice = RaizResources + "/indice";

    private static Dictionary<string, string> _recursos;

    private static void AsegurarIndice()
    {
        // Built only once; if the index asset is missing or empty, the dictionary stays empty for
        // the rest of the session.
        if (_recursos != null) return;
        _recursos = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        var txt = Resources.Load<TextAsset>(ArchivoIndice);
        if (txt == null || string.IsNullOrEmpty(txt.text))
            return;

        using (var rd = new StringReader(txt.text))
        {
            string linea;
            while ((linea = rd.ReadLine()) != null)
            {
                linea = linea.Trim().Replace('\\', '/');
                // Blank lines and lines starting with # are ignored.
                if (linea.Length == 0 || linea.StartsWith("#")) continue;
                int sep = linea.IndexOf('|');
                string relNorm = sep >= 0 ? linea.Substring(0, sep).Trim() : linea;
                // Without a | separator the key is the path minus its extension, e.g.
                // Imagenes/sol.png maps to Imagenes/sol.
                string resKey = sep >= 0 ? linea.Substring(sep + 1).Trim() : Path.ChangeExtension(linea, null);
                // A later line for the same path overrides an earlier one.
                _recursos[relNorm] = resKey;
            }
        }
    }

    private static string Normalizar(string rel) =>
        (rel ?? "").Replace('\\', '/').TrimStart('/');

    public static bool Existe(string carpeta, string archivo) =>
        Existe((carpeta ?? "").Trim('/') + "/" + (archivo ?? "").Trim('/'));

    public static bool Existe(string rutaRel)
    {
        if (string.IsNullOrEmpty(rutaRel)) return false;
        AsegurarIndice();
        // Lookups strip leading slashes and use forward slashes before matching index entries.
        return _recursos.ContainsKey(Normalizar(rutaRel));
    }

    public static Texture2D CargarTextura(string rutaRel)
    {
        if (string.IsNullOrEmpty(rutaRel)) return null;
        AsegurarIndice();

        string resKey;
        if (!_recursos.TryGetValue(Normalizar(rutaRel), out resKey))
            return null;

        Texture2D tex;
        if (_texturas.TryGetValue(resKey, out tex) && tex != null)
            return tex;

        tex = Resources.Load<Texture2D>(RaizResources + "/" + resKey);
        if (tex == null)
            Debug.LogWarning("[ImagenesEmpaquetadas] En índice pero sin textura: " + rutaRel);
        _texturas[resKey] = tex;
        return tex;
    }

    /// <summary>Ruta relativa desde file:///ruta/al/juego/StreamingAssets/Imagenes/...</summary>
    public static string RutaDesdeUrlLocal(string url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        string u = url.Replace('\\', '/');
        if (!u.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase) &&
            !u.StartsWith("jar:", System.StringComparison.OrdinalIgnoreCase))
            return "";

        int ia = u.LastIndexOf("/StreamingAssets/", System.StringComparison.OrdinalIgnoreCase);
        if (ia >= 0)
            return System.Uri.UnescapeDataString(u.Substring(ia + "/StreamingAssets/".Length));

        // Android jar URL: StreamingAssets content sits under !/assets/ inside the APK, so the
        // rest of the path is taken from there.
        int jar = u.IndexOf("!/assets/", System.StringComparison.OrdinalIgnoreCase);
        if (jar >= 0)
            return System.Uri.UnescapeDataString(u.Substring(jar + "!/assets/".Length));

        return "";
    }

    public static Texture2D CargarDesdeUrlLocal(string url) =>
        CargarTextura(RutaDesdeUrlLocal(url));

    /// <summary>
    /// Static field initializers run before the class is first used, so this cache is ready even
    /// though it is declared last.
    /// </summary>
    static readonly Dictionary<string, Texture2D> _texturas =
        new Dictionary<string, Texture2D>(System.StringComparer.OrdinalIgnoreCase);
}
