/*
 * Tests the battle HUD overlay: the exit countdown can be cancelled and at its end authorises a
 * clean logout, and actions dropped on quick slots are stored in HudPrefs, fire from their number
 * key, swap between slots and are cleared by a right click. CrearHud preloads the bullet catalogue
 * so the HUD makes no web request. Cuadros runs frames for real seconds, since the countdown runs
 * on time, not frames.
 */
using System;
using System.Threading;
using SimpleJSON;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class LocalBattleOverlayUITests : Entorno
{
    static void CrearHud()
    {
        // Catálogo ya cargado: el HUD no lo pide a la web.
        TiposBalaCatalogo.Asegurar().CargarLista(JSON.Parse("[{\"id\":1,\"nombre\":\"Fuego\"}]"));
        new GameObject("Panel", typeof(RectTransform), typeof(Canvas)).AddComponent<LocalBattleOverlayUI>();
        Motor.Cuadro();
    }

    static void Cuadros(double segundos)
    {
        DateTime fin = DateTime.Now.AddSeconds(segundos);
        // The loop runs at least one frame and sleeps 10 ms between frames.
        do { Motor.Cuadro(); Thread.Sleep(10); } while (DateTime.Now < fin);
    }

    static Button Boton(string nombre) => GameObject.Find(nombre).GetComponent<Button>();

    public override void Dispose()
    {
        Motor.DescargarEscena();
        // The session, local player and voluntary-exit flag are static state that would leak into
        // the next test.
        if (SessionManager.instance != null) UnityEngine.Object.DestroyImmediate(SessionManager.instance.gameObject);
        JugadorDatos.localJugador = null;
        ConexionAutomatica.SalidaVoluntaria = false;
        base.Dispose();
    }

    [Fact]
    public void SalirCuentaAtrasCancelableYAlTerminarPideElLogoutLimpio()
    {
        SessionManager sesion = new GameObject("Sesion").AddComponent<SessionManager>();
        sesion.vipActivo = true;
        // A one-second VIP exit, so 1.3 s is enough for the countdown to end.
        sesion.vipSalidaSegundos = 1;
        JugadorDatos datos = new GameObject("Jugador").AddComponent<JugadorDatos>();
        JugadorDatos.localJugador = datos;
        CrearHud();

        Boton("BtnSalir").onClick.Invoke();
        Motor.Cuadro();
        // The countdown blocks map input until it ends or is cancelled.
        Assert.True(LocalBattleOverlayUI.BloqueandoInputMapa);
        Boton("BtnCancelarSalida").onClick.Invoke();
        Assert.False(LocalBattleOverlayUI.BloqueandoInputMapa);
        Cuadros(1.3);
        // After cancelling, waiting past the countdown authorises nothing.
        Assert.False(datos.LogoutLimpioAutorizado);

        Boton("BtnSalir").onClick.Invoke();
        Cuadros(1.3);
        Assert.True(datos.LogoutLimpioAutorizado);
        Assert.True(ConexionAutomatica.SalidaVoluntaria);
    }

    [Fact]
    public void AccionSoltadaEnQuickSlotSeGuardaSuTeclaLaUsaYClicDerechoLaBorra()
    {
        CrearHud();
        HotbarDragSource balas = GameObject.Find("BtnBalas").GetComponent<HotbarDragSource>();
        // Dropping the bullets action on slot index 2 stores "balas" there, and that slot answers
        // to the 3 key.
        balas.alSoltarEnQuick(balas.actionId, 2, balas.origenQuickIndex);
        Assert.Equal("balas", HudPrefs.GetQuickSlot(2));

        Input.PulsarTecla(KeyCode.Alpha3);
        Motor.Cuadro();
        Assert.NotNull(GameObject.Find("BattleBalasPopup"));

        // Arrastrar de un quick slot a otro los intercambia.
        HotbarDragSource quick = GameObject.Find("BtnHotbarUp2").GetComponent<HotbarDragSource>();
        // Dragging from slot 2 to slot 5 moves the action and leaves 2 empty.
        quick.alSoltarEnQuick(quick.actionId, 5, quick.origenQuickIndex);
        Assert.Equal("balas", HudPrefs.GetQuickSlot(5));
        Assert.True(string.IsNullOrEmpty(HudPrefs.GetQuickSlot(2)));

        GameObject.Find("BtnHotbarUp5").GetComponent<HotbarQuickDrop>()
            .OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Right });
        Assert.True(string.IsNullOrEmpty(HudPrefs.GetQuickSlot(5)));
    }
}
