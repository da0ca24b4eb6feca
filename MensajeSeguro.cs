/// <summary>Cambia el texto técnico que a veces manda el backend (errores PHP/SQL) por un mensaje para el jugador.</summary>
public static class MensajeSeguro
{
    public const string ErrorInesperado = "Ha ocurrido un error inesperado. Inténtalo de nuevo.";
    public const string ServidorNoDisponible = "El servidor no está disponible ahora. Inténtalo más tarde.";

    static readonly string[] Tecnico =
    {
        "sql", "pdo", "exception", "stack trace", "fatal error", "parse error", "syntax error", "warning:",
        "notice:", "deprecated:", "uncaught", " on line ", ".php", "<br", "<b>", "<html", "errno",
        "duplicate entry", "unknown column", "doesn't exist", "access denied", "undefined",
    };

    /// <summary>Texto vacío o técnico: fallback (o ErrorInesperado si no hay); si no, el texto tal cual.</summary>
    public static string Limpiar(string mensaje, string fallback)
    {
        string s = (mensaje ?? "").Trim();
        if (s.Length == 0 || EsTecnico(s))
            return string.IsNullOrEmpty(fallback) ? ErrorInesperado : fallback;
        return s;
    }

    public static bool EsTecnico(string mensaje)
    {
        if (string.IsNullOrEmpty(mensaje)) return false;
        string m = mensaje.ToLowerInvariant();
        foreach (string t in Tecnico)
            if (m.Contains(t)) return true;
        return false;
    }
}
