/*
 * Checks the local saves in GuardadoTemporal: map and ship design are stored per user id and
 * survive a PlayerPrefs reload, unset users read defaults, and a saved sea position is returned
 * only for the same map and while under two minutes old.
 */
using System;
using UnityEngine;
using Xunit;

public class GuardadoTemporalTests : Entorno
{
    [Fact]
    public void MapaYDisenoSeGuardanPorUsuarioEnDisco()
    {
        GuardadoTemporal.GuardarMapaLocal(1, "Mapa_2_1");
        GuardadoTemporal.GuardarDiseñoLocal(1, 4);
        GuardadoTemporal.GuardarMapaLocal(2, "Mapa_3_2");
        PlayerPrefs.Recargar();

        Assert.Equal("Mapa_2_1", GuardadoTemporal.LeerMapaLocal(1));
        Assert.Equal(4, GuardadoTemporal.LeerDiseñoLocal(1));
        Assert.Equal("Mapa_3_2", GuardadoTemporal.LeerMapaLocal(2));
        // User 3 saved nothing and user 2 saved no design, so both reads fall back to their
        // defaults.
        Assert.Equal("", GuardadoTemporal.LeerMapaLocal(3));
        Assert.Equal(0, GuardadoTemporal.LeerDiseñoLocal(2));
    }

    [Fact]
    public void LaPosicionEnElMarSoloValeRecienteYEnSuMapa()
    {
        GuardadoTemporal.GuardarPosicionMar("Mapa_2_1", new Vector3(12.5f, -3.25f, 0f));

        // The lowercase map name still matches the saved "Mapa_2_1", so the map comparison ignores
        // case.
        Assert.True(GuardadoTemporal.TryPosicionMarReciente("mapa_2_1", out Vector3 pos));
        Assert.Equal(new Vector3(12.5f, -3.25f, 0f), pos);
        Assert.False(GuardadoTemporal.TryPosicionMarReciente("Mapa_3_1", out _));

        GuardadoTemporal.LimpiarPosicionMar();
        Assert.False(GuardadoTemporal.TryPosicionMarReciente("Mapa_2_1", out _));
    }

    [Fact]
    public void UnaPosicionDeHaceMasDeDosMinutosNoSeRestaura()
    {
        GuardadoTemporal.GuardarPosicionMar("Mapa_2_1", new Vector3(1f, 2f, 0f));
        // The stored entry ends in '|' and a Unix time in seconds; the tail is swapped for a time
        // 121 s back, one second past the two-minute limit, leaving the rest intact.
        string s = PlayerPrefs.GetString("pr_pos_mar");
        long antes = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 121;
        PlayerPrefs.SetString("pr_pos_mar", s.Substring(0, s.LastIndexOf('|') + 1) + antes);

        Assert.False(GuardadoTemporal.TryPosicionMarReciente("Mapa_2_1", out _));
    }
}
