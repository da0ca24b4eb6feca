/*
 * Prepares and launches a downloaded update installer: a cache subfolder holds the download, a
 * file name is derived from the download URL, an extension check on the URL decides whether in-app
 * installation is offered, and Instalar opens the file through the shell and then quits the app.
 * Failures come back as message strings, not exceptions.
 */
using System.Diagnostics;
using System.IO;
using UnityEngine;

/// <summary>
/// Carpeta de descarga, nombre del archivo y apertura del instalador.
/// </summary>
public static class ActualizacionInstalar
{
    public static string CarpetaDescarga()
    {
        // A creation failure is only logged, so callers still get the path and may fail later when
        // writing into it.
        string dir = Path.Combine(Application.temporaryCachePath, "pow_update");
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogWarning("actualizacion carpeta: " + ex.Message);
        }

        return dir;
    }

    public static string NombreArchivo(string url)
    {
        string trabajo = (url ?? "").Trim();
        int q = trabajo.IndexOf('?');
        if (q >= 0)
        {
            trabajo = trabajo.Substring(0, q);
        }

        string nombre = Path.GetFileName(trabajo.Replace('\\', '/'));
        if (string.IsNullOrEmpty(nombre))
        {
            nombre = "PirateRealms-Setup.exe";
        }

        foreach (char c in Path.GetInvalidFileNameChars())
        {
            nombre = nombre.Replace(c, '_');
        }

        return nombre;
    }

    public static bool EsArchivoInstalable(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        string minusculas = url.Trim().ToLowerInvariant();
        // Contains rather than EndsWith, so a matching extension anywhere in the URL, even in the
        // query, counts.
        return minusculas.Contains(".apk") || minusculas.Contains(".exe") ||
            minusculas.Contains(".msi") || minusculas.Contains(".zip");
    }

    public static bool PuedeInstalarEnApp()
    {
        return EsArchivoInstalable(ActualizacionCliente.UrlDescarga);
    }

    /// <summary>
    /// Abre el instalador descargado. Devuelve mensaje de error o null si todo OK.
    /// </summary>
    public static string Instalar(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return "No se encontró el archivo descargado.";
        }

        return InstalarWindows(path);
    }

    private static string InstalarWindows(string path)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
            };
            Process.Start(psi);
            // Quitting right after the start lets the installer replace the running files; if the
            // start throws, Quit is skipped and the message returned.
            Application.Quit();
            return null;
        }
        catch (System.Exception ex)
        {
            return "No se pudo abrir el instalador: " + ex.Message;
        }
    }
}
