using System;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Único sitio que conoce la URL base del backend PHP y arma cada URL de .php y de recursos ("uploads/…").
/// Sirve también en el servidor dedicado, que llama a Url/Preparar antes de cualquier login.
/// </summary>
public static class PirateRealmsApi
{
    /// <summary>Valor por defecto del inspector (XAMPP del editor).</summary>
    const string UrlEditor = "http://127.0.0.1/PirateRealms";
    const int TimeoutSeg = 15;

    static string _baseUrl;

    /// <summary>URL del servicio fijada al arrancar (ajuste --api); reemplaza la del editor fuera del editor.</summary>
    public static string UrlServicio { get; set; }

    public static string BaseUrl => string.IsNullOrEmpty(_baseUrl) ? UrlParaCliente(UrlEditor).TrimEnd('/') : _baseUrl;

    public static void SetBaseUrl(string url)
    {
        _baseUrl = (url ?? "").Trim().TrimEnd('/');
    }

    /// <summary>Fuera del editor, la URL por defecto del editor pasa a ser la del servicio configurado.</summary>
    public static string UrlParaCliente(string url)
    {
        if (Application.isEditor || string.IsNullOrEmpty(UrlServicio))
            return url;
        bool esEditor = string.Equals((url ?? "").Trim().TrimEnd('/'), UrlEditor, StringComparison.OrdinalIgnoreCase);
        return esEditor ? UrlServicio : url;
    }

    /// <summary>"x.php?consulta" o "uploads/…" sobre la base; una URL absoluta (http, https, file) se devuelve tal cual.</summary>
    public static string Url(string relPath)
    {
        string rel = (relPath ?? "").Trim();
        if (rel.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || rel.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || rel.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return rel;
        return BaseUrl + "/" + rel.TrimStart('/');
    }

    /// <summary>Ajustes comunes antes de enviar: un tiempo límite si el llamador no puso otro.</summary>
    public static void Preparar(UnityWebRequest www)
    {
        if (www != null && www.timeout <= 0)
            www.timeout = TimeoutSeg;
    }

    /// <summary>POST de formulario a un .php, ya preparado.</summary>
    public static UnityWebRequest PostCampos(string php, params (string campo, string valor)[] campos)
    {
        WWWForm form = new WWWForm();
        foreach (var c in campos)
            form.AddField(c.campo, c.valor ?? "");
        UnityWebRequest www = UnityWebRequest.Post(Url(php), form);
        Preparar(www);
        return www;
    }
}
