using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Atajos de teclado reasignables (pantalla de configuración), guardados en PlayerPrefs.
/// </summary>
public static class KeybindPrefs
{
    /// <summary>
    /// Changing this prefix leaves every saved binding unread.
    /// </summary>
    const string P = "tecla_";

    /// <summary>Acciones, clave de texto (Loc) y tecla por defecto. R y H reparan fijas en JugadorDisparo: "repair" usa otra.</summary>
    static readonly (string id, string texto, KeyCode def)[] Acciones =
    {
        ("cam_up", "cfg.up", KeyCode.UpArrow),
        ("cam_down", "cfg.down", KeyCode.DownArrow),
        ("cam_left", "cfg.left", KeyCode.LeftArrow),
        ("cam_right", "cfg.right", KeyCode.RightArrow),
        ("cam_center", "cfg.center", KeyCode.Space),
        ("attack", "cfg.attack", KeyCode.F),
        ("cancel", "ui.cancel", KeyCode.Escape),
        ("repair", "cfg.repair", KeyCode.T),
        ("rocket", "cfg.rocket", KeyCode.Q),
        ("speed", "cfg.speed", KeyCode.LeftShift),
        ("map", "cfg.change_map", KeyCode.M),
        ("profile", "cfg.profile", KeyCode.P),
        ("config", "cfg.settings", KeyCode.O),
    };

    public static IEnumerable<(string id, string label, KeyCode def)> Todas()
    {
        foreach (var a in Acciones)
            yield return (a.id, Loc.T(a.texto), a.def);
    }

    static KeyCode Defecto(string accion)
    {
        foreach (var a in Acciones)
            if (a.id == accion) return a.def;
        return KeyCode.None;
    }

    /// <summary>
    /// An id not in Acciones defaults to KeyCode.None, so Down never fires for it unless a key was
    /// saved.
    /// </summary>
    public static KeyCode Get(string accion) => Get(accion, Defecto(accion));

    /// <summary>
    /// Bindings are stored as ints under "tecla_" plus the action id; a key never set returns the
    /// given default.
    /// </summary>
    public static KeyCode Get(string accion, KeyCode def) => (KeyCode)PlayerPrefs.GetInt(P + accion, (int)def);

    public static void Set(string accion, KeyCode tecla)
    {
        PlayerPrefs.SetInt(P + accion, (int)tecla);
        PlayerPrefs.Save();
    }

    /// <summary>True solo en el cuadro en que se pulsa la tecla asignada.</summary>
    public static bool Down(string accion)
    {
        KeyCode k = Get(accion);
        return k != KeyCode.None && Input.GetKeyDown(k);
    }

    public static void ResetAll()
    {
        // Only listed actions are deleted; afterwards Get falls back to each default.
        foreach (var a in Acciones)
            PlayerPrefs.DeleteKey(P + a.id);
        PlayerPrefs.Save();
    }

    public static string NombreBonito(KeyCode tecla)
    {
        // Alpha0–Alpha9 and Keypad0–Keypad9 are contiguous, so Alpha7 gives "7" and Keypad3 gives
        // "Num 3".
        if (tecla >= KeyCode.Alpha0 && tecla <= KeyCode.Alpha9) return ((int)(tecla - KeyCode.Alpha0)).ToString();
        if (tecla >= KeyCode.Keypad0 && tecla <= KeyCode.Keypad9) return "Num " + (int)(tecla - KeyCode.Keypad0);
        switch (tecla)
        {
            case KeyCode.None: return "-";
            case KeyCode.Space: return "Espacio";
            case KeyCode.Escape: return "Esc";
            case KeyCode.Return: return "Enter";
            case KeyCode.UpArrow: return "Arriba";
            case KeyCode.DownArrow: return "Abajo";
            case KeyCode.LeftArrow: return "Izquierda";
            case KeyCode.RightArrow: return "Derecha";
            case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
            case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
            case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
        }
        return tecla.ToString();
    }
}
