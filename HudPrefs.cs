using UnityEngine;

/// <summary>
/// Preferencias del HUD y del combate guardadas en PlayerPrefs: candado y posiciones del HUD, auto-disparo,
/// pólvora/placas, munición y arpón elegidos, quick slots, niebla, lluvia y pantalla completa.
/// </summary>
public static class HudPrefs
{
    const string P = "hud_";
    /// <summary>Claves de los popups movibles (balas, items, arpones) que borra ResetUiLayout.</summary>
    static readonly string[] Popups = { "balas", "items", "arpones" };

    static bool LeerBool(string k, bool def) => PlayerPrefs.GetInt(P + k, def ? 1 : 0) != 0;
    static void GuardarBool(string k, bool v) { PlayerPrefs.SetInt(P + k, v ? 1 : 0); PlayerPrefs.Save(); }
    static void GuardarInt(string k, int v) { PlayerPrefs.SetInt(P + k, v); PlayerPrefs.Save(); }
    static void GuardarFloat(string k, float v) { PlayerPrefs.SetFloat(P + k, v); PlayerPrefs.Save(); }

    // Con el candado puesto el HUD no se arrastra; editar es la excepción.
    public static bool UiBloqueado { get => LeerBool("bloqueado", true); set => GuardarBool("bloqueado", value); }
    public static bool EfectoNiebla { get => LeerBool("niebla", true); set => GuardarBool("niebla", value); }
    public static bool EfectoLluviaBono { get => LeerBool("lluvia_bono", true); set => GuardarBool("lluvia_bono", value); }
    public static bool UiFullscreen { get => LeerBool("fullscreen", true); set => GuardarBool("fullscreen", value); }
    public static bool AutoDisparoBalas { get => LeerBool("auto_balas", false); set => GuardarBool("auto_balas", value); }
    public static bool AutoDisparoCohetes { get => LeerBool("auto_cohetes", false); set => GuardarBool("auto_cohetes", value); }
    public static bool ActivoPolvora { get => LeerBool("polvora", false); set => GuardarBool("polvora", value); }
    public static bool ActivoPlacas { get => LeerBool("placas", false); set => GuardarBool("placas", value); }

    /// <summary>0 = bala hueca; 0 en arpón = ninguno.</summary>
    public static int ClaseMunicion { get => PlayerPrefs.GetInt(P + "clase_municion", 0); set => GuardarInt("clase_municion", value); }
    public static int ClaseArpon { get => PlayerPrefs.GetInt(P + "clase_arpon", 0); set => GuardarInt("clase_arpon", value); }

    public static float UiHotbarOffsetX { get => PlayerPrefs.GetFloat(P + "hotbar_x", 0f); set => GuardarFloat("hotbar_x", value); }
    public static float UiHotbarOffsetY { get => PlayerPrefs.GetFloat(P + "hotbar_y", 0f); set => GuardarFloat("hotbar_y", value); }

    public static Vector2 OffsetPopup(string clave) =>
        new Vector2(PlayerPrefs.GetFloat(P + "popup_" + clave + "_x", 0f), PlayerPrefs.GetFloat(P + "popup_" + clave + "_y", 0f));

    public static void SetOffsetPopup(string clave, Vector2 offset)
    {
        PlayerPrefs.SetFloat(P + "popup_" + clave + "_x", offset.x);
        PlayerPrefs.SetFloat(P + "popup_" + clave + "_y", offset.y);
        PlayerPrefs.Save();
    }

    /// <summary>Acción del quick slot (p. ej. "bala:3", "arpon:1", "cohete"); "" = vacío.</summary>
    public static string GetQuickSlot(int index) => PlayerPrefs.GetString(P + "quick_" + index, "");

    public static void SetQuickSlot(int index, string accion)
    {
        PlayerPrefs.SetString(P + "quick_" + index, accion ?? "");
        PlayerPrefs.Save();
    }

    /// <summary>Devuelve la barra y los popups a su sitio; candado, quick slots y ajustes se conservan.</summary>
    public static void ResetUiLayout()
    {
        PlayerPrefs.DeleteKey(P + "hotbar_x");
        PlayerPrefs.DeleteKey(P + "hotbar_y");
        foreach (string c in Popups)
        {
            PlayerPrefs.DeleteKey(P + "popup_" + c + "_x");
            PlayerPrefs.DeleteKey(P + "popup_" + c + "_y");
        }
        PlayerPrefs.Save();
    }
}
