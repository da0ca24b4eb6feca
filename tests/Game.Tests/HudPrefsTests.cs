/*
 * Checks that HUD preferences written through HudPrefs survive a PlayerPrefs reload, that
 * ResetUiLayout zeroes the hotbar and popup offsets while the lock and quick slots keep their
 * values, and that a cleared quick slot stays empty after reload.
 */
using UnityEngine;
using Xunit;

public class HudPrefsTests : Entorno
{
    [Fact]
    public void LoGuardadoSobreviveAlReinicioYResetUiSoloDevuelveLasPosiciones()
    {
        HudPrefs.UiBloqueado = false;
        HudPrefs.EfectoNiebla = false;
        HudPrefs.AutoDisparoCohetes = true;
        HudPrefs.ClaseArpon = 2;
        HudPrefs.SetQuickSlot(3, "bala:3");
        HudPrefs.UiHotbarOffsetX = 40f;
        HudPrefs.UiHotbarOffsetY = -12.5f;
        HudPrefs.SetOffsetPopup("items", new Vector2(20f, -10f));
        HudPrefs.SetOffsetPopup("arpones", new Vector2(5f, 6f));

        PlayerPrefs.Recargar();   // what a new run reads from disk
        Assert.False(HudPrefs.UiBloqueado);
        Assert.False(HudPrefs.EfectoNiebla);
        Assert.True(HudPrefs.AutoDisparoCohetes);
        Assert.Equal(2, HudPrefs.ClaseArpon);
        Assert.Equal("bala:3", HudPrefs.GetQuickSlot(3));
        Assert.Equal(40f, HudPrefs.UiHotbarOffsetX);
        Assert.Equal(-12.5f, HudPrefs.UiHotbarOffsetY);
        Assert.Equal(new Vector2(20f, -10f), HudPrefs.OffsetPopup("items"));

        // The reload after the reset confirms the zeroed offsets were saved to disk, not only
        // changed in memory.
        HudPrefs.ResetUiLayout();
        PlayerPrefs.Recargar();
        Assert.Equal(0f, HudPrefs.UiHotbarOffsetX);
        Assert.Equal(0f, HudPrefs.UiHotbarOffsetY);
        Assert.Equal(Vector2.zero, HudPrefs.OffsetPopup("items"));
        Assert.Equal(Vector2.zero, HudPrefs.OffsetPopup("arpones"));
        // The lock state and quick slot set earlier are untouched, so the reset affects positions
        // only.
        Assert.False(HudPrefs.UiBloqueado);
        Assert.Equal("bala:3", HudPrefs.GetQuickSlot(3));
    }

    [Fact]
    public void UnQuickSlotVaciadoSigueVacio()
    {
        HudPrefs.SetQuickSlot(0, "cohete");
        // The empty value must overwrite the earlier "cohete" rather than be skipped, and the
        // reload shows the empty value was saved.
        HudPrefs.SetQuickSlot(0, "");
        PlayerPrefs.Recargar();
        Assert.Equal("", HudPrefs.GetQuickSlot(0));
    }
}
