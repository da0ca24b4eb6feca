using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Copia entre escenas del jugador conectado (la llena LoginManager desde SessionManager) y guardado
/// local (PlayerPrefs) del último mapa y el diseño por usuario y de la posición en el mar para reconectar.
/// </summary>
public static class GuardadoTemporal
{
    public static int idUsuario;
    public static string usuario;
    public static int elite, danioTotal, diseño, vidaActual, vidaMaxElite, nivelDesbloqueado, pel;
    public static string mapa;

    public static int Id => idUsuario;
    public static string Nombre => usuario;

    /// <summary>La posición guardada vale lo mismo que la ventana de reconexión del servidor (GameNetworkManager.SegundosMismaPosicion).</summary>
    const long SegundosPosicionReciente = 120;
    const string PrefPosMar = "pr_pos_mar";

    public static string LeerMapaLocal(int idUsuario) => PlayerPrefs.GetString("pr_mapa_" + idUsuario, "");

    public static void GuardarMapaLocal(int idUsuario, string mapa)
    {
        PlayerPrefs.SetString("pr_mapa_" + idUsuario, mapa ?? "");
        PlayerPrefs.Save();
    }

    public static int LeerDiseñoLocal(int idUsuario) => PlayerPrefs.GetInt("pr_diseno_" + idUsuario, 0);

    public static void GuardarDiseñoLocal(int idUsuario, int diseño)
    {
        PlayerPrefs.SetInt("pr_diseno_" + idUsuario, diseño);
        PlayerPrefs.Save();
    }

    /// <summary>Guarda "mapa|x|y|z|hora" tras un corte inesperado.</summary>
    public static void GuardarPosicionMar(string mapa, Vector3 posMundo)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        PlayerPrefs.SetString(PrefPosMar, string.Join("|", mapa ?? "", posMundo.x.ToString("R", c),
            posMundo.y.ToString("R", c), posMundo.z.ToString("R", c), Ahora().ToString(c)));
        PlayerPrefs.Save();
    }

    /// <summary>true si hay una posición de ese mapa guardada hace menos de SegundosPosicionReciente.</summary>
    public static bool TryPosicionMarReciente(string mapa, out Vector3 pos)
    {
        pos = Vector3.zero;
        CultureInfo c = CultureInfo.InvariantCulture;
        string[] p = PlayerPrefs.GetString(PrefPosMar, "").Split('|');
        if (p.Length != 5 || string.IsNullOrEmpty(mapa) || !string.Equals(p[0], mapa, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!long.TryParse(p[4], NumberStyles.Integer, c, out long hora) || Ahora() - hora > SegundosPosicionReciente)
            return false;
        if (!float.TryParse(p[1], NumberStyles.Float, c, out float x) || !float.TryParse(p[2], NumberStyles.Float, c, out float y)
            || !float.TryParse(p[3], NumberStyles.Float, c, out float z))
            return false;
        pos = new Vector3(x, y, z);
        return true;
    }

    /// <summary>Salida voluntaria: la próxima entrada empieza en el punto de inicio del mapa.</summary>
    public static void LimpiarPosicionMar()
    {
        PlayerPrefs.DeleteKey(PrefPosMar);
        PlayerPrefs.Save();
    }

    static long Ahora() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
