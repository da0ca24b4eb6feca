using System;
using System.Linq;
using System.Text;
using System.Threading;
using Mirror;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>Datos de red del jugador: entrar al mundo, cambiar de mapa, reconectar, salir, AFK y a quién se ve.</summary>
public class JugadorDatosTests : Entorno
{
    readonly ServidorHttpPrueba web = new ServidorHttpPrueba(ruta => Encoding.UTF8.GetBytes("{}"));
    GameNetworkManager red;

    public override void Dispose()
    {
        Time.timeScale = 1f;
        base.Dispose();
        // Las peticiones aún en vuelo llegan antes de cerrar el servidor de prueba.
        for (int n = -1; n != web.Peticiones; Thread.Sleep(100)) n = web.Peticiones;
        foreach (int id in new[] { 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17 }) GameNetworkManager.OlvidarPosicionUsuario(id);
        GuardadoTemporal.idUsuario = GuardadoTemporal.vidaActual = GuardadoTemporal.vidaMaxElite = GuardadoTemporal.nivelDesbloqueado = 0;
        GuardadoTemporal.mapa = null;
        PirateRealmsApi.SetBaseUrl("");
        web.Dispose();
    }

    void Arrancar(bool conClienteLocal)
    {
        PirateRealmsApi.SetBaseUrl(web.Base);
        var go = new GameObject("NetworkManager");
        go.SetActive(false);
        red = go.AddComponent<GameNetworkManager>();
        red.autoCreatePlayer = false;
        go.SetActive(true);
        if (conClienteLocal) red.StartHost(); else red.StartServer();
        Motor.Cuadro();
    }

    /// <summary>Un barco para la conexión, como lo lleva el prefab del jugador: identidad, datos y vida.</summary>
    static JugadorDatos Barco(NetworkConnectionToClient conn)
    {
        var barco = new GameObject("Barco");
        barco.AddComponent<NetworkIdentity>();
        var jd = barco.AddComponent<JugadorDatos>();
        barco.AddComponent<JugadorVida>();
        NetworkServer.AddPlayerForConnection(conn, barco);
        Motor.Cuadro();
        return jd;
    }

    static void Esperar(Func<bool> listo)
    {
        for (int i = 0; i < 600 && !listo(); i++) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo());
    }

    /// <summary>Los cuerpos enviados a actualizar_mapa.php, en orden de llegada.</summary>
    string[] MapasGuardados() => web.Recibidas.Where(r => r.StartsWith("/juego/actualizar_mapa.php?")).Select(r => r.Substring(r.IndexOf('?') + 1)).ToArray();

    [Fact]
    public void AlEntrarElServidorTomaMapaYVidaDelClienteYGuardaElMapa()
    {
        Arrancar(true);
        GuardadoTemporal.idUsuario = 7; GuardadoTemporal.mapa = "Mapa_2_1";
        GuardadoTemporal.vidaMaxElite = 250; GuardadoTemporal.vidaActual = 30;
        JugadorDatos jd = Barco(NetworkServer.localConnection);
        Esperar(() => MapasGuardados().Length > 0);

        Assert.Equal(7, jd.idUsuario);
        Assert.Equal("Mapa_2_1", jd.mapaActual);
        var vida = jd.GetComponent<JugadorVida>();
        Assert.Equal((30, 250), (vida.hp, vida.hpMax));
        Assert.Equal(new[] { "id_usuario=7&mapa=Mapa_2_1&origen=latido" }, MapasGuardados());
    }

    [Fact]
    public void UnMapaBonoSeCambiaPorMapa_1_1ConVidaCompletaYSeGuardaComoEntrada()
    {
        Arrancar(false);
        JugadorDatos jd = Barco(NetworkClient.ConectarOtro());
        jd.CmdAsignarDatos(8, 0, 40, MapaBonoInstancia.CodigoPara(8), -1, -1, 0);
        Esperar(() => MapasGuardados().Length > 0);

        Assert.Equal("Mapa_1_1", jd.mapaActual);
        Assert.Equal(1, jd.nivelDesbloqueado);
        var vida = jd.GetComponent<JugadorVida>();
        Assert.Equal((100, 100), (vida.hp, vida.hpMax));
        Assert.Equal(new[] { "id_usuario=8&mapa=Mapa_1_1&origen=entrar" }, MapasGuardados());
    }

    [Fact]
    public void TrasUnCierreBruscoElBarcoQuedaYAlVolverEntraEnSuMapa()
    {
        Arrancar(false);
        NetworkConnectionToClient antes = NetworkClient.ConectarOtro();
        JugadorDatos viejo = Barco(antes);
        viejo.CmdAsignarDatos(9, 0, 40, "Mapa_4_1", 80, 100, 4);
        antes.Disconnect();
        Esperar(() => MapasGuardados().Any(r => r.EndsWith("origen=salir")));
        Assert.True(viejo != null && viejo.ausentePorDesconexion);
        Assert.Contains("id_usuario=9&mapa=Mapa_4_1&origen=salir", MapasGuardados());

        // El cliente vuelve con el mapa de inicio: gana el mapa donde quedó el barco, y el huérfano se va.
        JugadorDatos nuevo = Barco(NetworkClient.ConectarOtro());
        nuevo.CmdAsignarDatos(9, 0, 40, "Mapa_1_1", 80, 100, 4);
        Motor.Cuadro();
        Assert.Equal("Mapa_4_1", nuevo.mapaActual);
        Assert.True(viejo == null);
    }

    [Fact]
    public void SalirDesdeUnBonoGuardaElMapaDeAntesYCierraLaSesion()
    {
        Arrancar(true);
        GuardadoTemporal.idUsuario = 10; GuardadoTemporal.mapa = "Mapa_2_1";
        JugadorDatos jd = Barco(NetworkServer.localConnection);
        Esperar(() => MapasGuardados().Length > 0);
        jd.mapaActual = MapaBonoInstancia.CodigoPara(10);
        Motor.Cuadro();

        jd.CmdSolicitarLogoutLimpio();
        Esperar(() => MapasGuardados().Any(r => r.EndsWith("origen=salir")) && jd == null);
        Assert.Equal("id_usuario=10&mapa=Mapa_2_1&origen=salir", MapasGuardados().Last());
        Assert.False(NetworkClient.isConnected);
        Assert.Null(GameNetworkManager.MapaHuerfanoDe(10));
    }

    [Fact]
    public void CambiarDeMapaExigeVecinoNivelYNoEstarBajoAtaqueEnPve()
    {
        Arrancar(false);
        var avisosGo = new GameObject("Avisos");
        avisosGo.SetActive(false);
        var avisos = avisosGo.AddComponent<NotificationManager>();
        avisos.panelNotificacion = new GameObject("Panel");
        avisos.textoNotificacion = new GameObject("Texto").AddComponent<TextMeshProUGUI>();
        avisosGo.SetActive(true);

        JugadorDatos atacado = Barco(NetworkClient.ConectarOtro());
        atacado.CmdAsignarDatos(11, 0, 40, "Mapa_1_1", 100, 100, 9);
        atacado.GetComponent<JugadorVida>().RecibirDanio(5);
        atacado.CmdCambiarMapa("Mapa_1_2", "derecha", Vector3.zero);
        Assert.Equal("Mapa_1_1", atacado.mapaActual);
        Assert.Equal("No puedes entrar a zona PvE bajo ataque.", avisos.textoNotificacion.text);

        JugadorDatos jd = Barco(NetworkClient.ConectarOtro());
        jd.CmdAsignarDatos(12, 0, 40, "Mapa_1_1", 100, 100, 1);
        var vida = jd.GetComponent<JugadorVida>();
        vida.estaMuerto = true;
        jd.CmdCambiarMapa("Mapa_1_2", "derecha", Vector3.zero);
        Assert.Equal("Mapa_1_1", jd.mapaActual);
        vida.estaMuerto = false;
        jd.CmdCambiarMapa("Mapa_3_1", "arriba", Vector3.zero);
        Assert.Equal("Mapa_1_1", jd.mapaActual);
        Assert.Equal("Necesitas nivel 3 para entrar a 3 / 1.", avisos.textoNotificacion.text);

        // Tortuga_1 está en diagonal: no es vecino por la derecha, pero sí vale como traslado.
        jd.CmdCambiarMapa("Tortuga_1", "derecha", Vector3.zero);
        Assert.Equal("Mapa_1_1", jd.mapaActual);
        jd.CmdCambiarMapa("Tortuga_1", "traslado", Vector3.zero);
        Assert.Equal("Tortuga_1", jd.mapaActual);
        Esperar(() => MapasGuardados().Contains("id_usuario=12&mapa=Tortuga_1&origen=cambio"));

        // Justo después de un cambio, otro (aunque válido) se ignora.
        jd.CmdCambiarMapa("Mapa_1_2", "abajo", Vector3.zero);
        Assert.Equal("Tortuga_1", jd.mapaActual);
    }

    [Fact]
    public void LaEntradaDesdeUnBordeCaeEnElBordeOpuestoDentroDelMapa()
    {
        Assert.Equal(new Vector3(45.3f, 10f, 0f), JugadorDatos.CalcularPosicionEntradaBordeLocal(" Izquierda", new Vector3(-49f, 10f, 3f)));
        Assert.Equal(new Vector3(-45.3f, 48.8f, 0f), JugadorDatos.CalcularPosicionEntradaBordeLocal("derecha", new Vector3(49.9f, 60f, 0f)));
        // Sin dirección decide el eje dominante; el empate va a vertical.
        Assert.Equal(new Vector3(10f, 45.3f, 0f), JugadorDatos.CalcularPosicionEntradaBordeLocal(null, new Vector3(10f, -20f, 0f)));
        Assert.Equal(new Vector3(20f, -45.3f, 0f), JugadorDatos.CalcularPosicionEntradaBordeLocal("traslado", new Vector3(20f, 20f, 0f)));
    }

    [Fact]
    public void SinLaRespuestaCorrectaAlDesafioAfkElServidorExpulsaAlAcabarElTiempo()
    {
        Arrancar(false);
        NetworkConnectionToClient fallo = NetworkClient.ConectarOtro(), acierto = NetworkClient.ConectarOtro();
        JugadorDatos a = Barco(fallo), b = Barco(acierto);
        a.CmdAfkIniciarDesafio(1234);
        b.CmdAfkIniciarDesafio(4321);
        a.CmdAfkResponder(1111);
        b.CmdAfkResponder(4321);

        float inicio = Time.time;
        Time.timeScale = 200f;
        Esperar(() => !NetworkServer.connections.ContainsValue(fallo));
        Assert.True(Time.time - inicio >= 122f);
        Assert.True(NetworkServer.connections.ContainsValue(acierto));
    }

    [Fact]
    public void SoloSeVeAOtrosJugadoresIdentificadosEnElMismoMapa()
    {
        Arrancar(true);
        GuardadoTemporal.idUsuario = 13; GuardadoTemporal.mapa = "Mapa_2_1";
        JugadorDatos yo = Barco(NetworkServer.localConnection);
        Esperar(() => yo.mapaActual == "Mapa_2_1");
        JugadorDatos[] otros = new JugadorDatos[3];
        for (int i = 0; i < otros.Length; i++)
        {
            otros[i] = Barco(NetworkClient.ConectarOtro());
            otros[i].CmdAsignarDatos(14 + i, 0, 40, "Mapa_2_1", 100, 100, 9);
        }
        Esperar(() => otros.All(o => o.QuiereVerseEnVision));

        otros[1].mapaActual = "Mapa_3_1";
        otros[2].idUsuario = 0;
        Esperar(() => otros.Skip(1).All(o => !o.QuiereVerseEnVision));
        Assert.True(otros[0].QuiereVerseEnVision);
    }
}
