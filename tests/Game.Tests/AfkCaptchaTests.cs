/*
 * Walks one logged-in player through the idle check. It moves the private last-activity time of
 * the player's AfkCaptchaUI back past MinutosInactividad minutes by reflection and waits for the
 * code panel. It then sends a too-short answer, a wrong four-digit answer and finally the shown
 * code, checking each message. The test ends by checking that the panel closes and the client
 * stays connected.
 */
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>After 20 idle minutes at sea, a 4-digit code must be typed to keep playing.</summary>
public class AfkCaptchaTests : PartidaBase
{
    [Fact]
    public void TrasVeinteMinutosQuietoPideElCodigoYConElBuenoSigueJugando()
    {
        JugadorDatos yo = Entrar();
        var vigia = yo.GetComponent<AfkCaptchaUI>();
        // 20 minutes and a second without touching anything (the real clock can't be waited on).
        typeof(AfkCaptchaUI).GetField("_ultimaActividad", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(vigia, Time.unscaledTime - AfkCaptchaUI.MinutosInactividad * 60f - 1f);
        Esperar(() => GameObject.Find("AfkCaptchaRoot/Panel/Codigo") != null);
        string codigo = Texto("AfkCaptchaRoot/Panel/Codigo");
        Assert.Matches("^[1-9][0-9]{3}$", codigo);
        Esperar(() => Texto("AfkCaptchaRoot/Panel/Timer") != "");
        Assert.StartsWith("Tiempo restante: 1", Texto("AfkCaptchaRoot/Panel/Timer"));

        // The two-digit answer is rejected within the same call, since the assertion follows the
        // commands with no wait.
        Ordenes("escribir AfkCaptchaRoot/Panel/Input 12", "clic BtnOk");
        Assert.Equal("Escribe las 4 cifras.", Texto("AfkCaptchaRoot/Panel/Aviso"));
        // Picks a well-formed code that differs from the shown one: 1000, or 1001 when the shown
        // code is 1000.
        string otro = codigo == "1000" ? "1001" : "1000";
        Ordenes("escribir AfkCaptchaRoot/Panel/Input " + otro, "clic BtnOk");
        Esperar(() => Texto("AfkCaptchaRoot/Panel/Aviso") == "Código incorrecto.");

        Ordenes("escribir AfkCaptchaRoot/Panel/Input " + codigo, "clic BtnOk");
        Esperar(() => GameObject.Find("AfkCaptchaRoot") == null);
        Assert.Equal("¡Gracias! Sigue jugando.", Texto("PanelNotificacion/TextoNotificacion"));
        Assert.True(NetworkClient.isConnected);
    }
}
