/*
 * Tests key bindings stored in PlayerPrefs: Down follows the bound key, Set persists across a
 * reload, ResetAll restores defaults, and every action has its own default. PulsarYVer presses a
 * key, reads Down on that frame and runs two more frames so the next press starts from a released
 * key.
 */
using UnityEngine;
using Xunit;

public class KeybindPrefsTests : Entorno
{
    static bool PulsarYVer(KeyCode tecla, string accion)
    {
        Input.PulsarTecla(tecla);
        Motor.Cuadro();
        bool abajo = KeybindPrefs.Down(accion);
        Motor.Cuadro();
        Motor.Cuadro();   // released again
        return abajo;
    }

    [Fact]
    public void DownSigueLaTeclaAsignadaQueSeGuardaYResetVuelveAlDefecto()
    {
        Assert.Equal(KeyCode.F, KeybindPrefs.Get("attack"));
        Assert.True(PulsarYVer(KeyCode.F, "attack"));
        Assert.False(PulsarYVer(KeyCode.F, "repair"));

        KeybindPrefs.Set("attack", KeyCode.G);
        // Reloading from disk shows that Set was saved, not just cached.
        PlayerPrefs.Recargar();
        Assert.Equal(KeyCode.G, KeybindPrefs.Get("attack"));
        Assert.False(PulsarYVer(KeyCode.F, "attack"));
        Assert.True(PulsarYVer(KeyCode.G, "attack"));

        KeybindPrefs.ResetAll();
        PlayerPrefs.Recargar();
        Assert.Equal(KeyCode.F, KeybindPrefs.Get("attack"));
    }

    [Fact]
    public void CadaAccionTieneUnaTeclaPropiaPorDefecto()
    {
        var vistas = new System.Collections.Generic.HashSet<KeyCode>();
        int n = 0;
        foreach (var (id, _, def) in KeybindPrefs.Todas())
        {
            n++;
            Assert.True(vistas.Add(def), id + " repeats a default key");
            Assert.Equal(def, KeybindPrefs.Get(id));
        }
        // Thirteen actions; an unknown id maps to None and is never down.
        Assert.Equal(13, n);
        Assert.Equal(KeyCode.None, KeybindPrefs.Get("no_existe"));
        Assert.False(KeybindPrefs.Down("no_existe"));
    }
}
