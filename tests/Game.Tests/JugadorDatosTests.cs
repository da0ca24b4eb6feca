/*
 * Tests for the player's networked data: entering takes map and life from the client and saves the
 * map to the account, bonus maps fall back to Mapa_1_1, an abrupt disconnect leaves the ship for
 * the next login, a clean logout from a bonus saves the earlier map, map changes are checked,
 * border entry points are computed, the AFK challenge kicks, and visibility depends on map and id.
 * Arrancar starts a host or a bare server, and Barco builds a player object for each connection.
 * Most tests then wait on the map stored in the account.
 */
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>Datos de red del jugador: entrar al mundo, cambiar de mapa, reconectar, salir, AFK y a quién se ve; el mapa se
/// guarda en la cuenta del servicio web (el sustituto en proceso).</summary>
public class JugadorDatosTests : ConServicio
{
    /// <summary>
    /// Manager created by Arrancar for the current test.
    /// </summary>
    GameNetworkManager red;

    public override void Dispose()
    {
        // The AFK test speeds time up 200×, which would leak into later tests.
        Time.timeScale = 1f;
        base.Dispose();
        // Ids 1 to 17 cover the accounts and fixed ids used here, so no stored position carries
        // over to the next test.
        for (int id = 1; id <= 17; id++) GameNetworkManager.OlvidarPosicionUsuario(id);
        GuardadoTemporal.idUsuario = GuardadoTemporal.vidaActual = GuardadoTemporal.vidaMaxElite = GuardadoTemporal.nivelDesbloqueado = 0;
        GuardadoTemporal.mapa = null;
    }

    void Arrancar(bool conClienteLocal)
    {
        var go = new GameObject("NetworkManager");
        // Unity delays Awake on an inactive object, so autoCreatePlayer is already false when the
        // manager wakes.
        go.SetActive(false);
        red = go.AddComponent<GameNetworkManager>();
        red.autoCreatePlayer = false;
        go.SetActive(true);
        // A host brings a local client that sends GuardadoTemporal; a bare server gets its clients
        // from ConectarOtro.
        if (conClienteLocal) red.StartHost(); else red.StartServer();
        Motor.Cuadro();
    }

    /// <summary>Un barco para la conexión, como lo lleva el prefab del jugador: identidad, datos y vida.</summary>
    static JugadorDatos Barco(NetworkConnectionToClient conn)
    {
        var barco = new GameObject("Barco");
        // AddPlayerForConnection needs the NetworkIdentity.
        barco.AddComponent<NetworkIdentity>();
        var jd = barco.AddComponent<JugadorDatos>();
        barco.AddComponent<JugadorVida>();
        NetworkServer.AddPlayerForConnection(conn, barco);
        Motor.Cuadro();
        return jd;
    }

    /// <summary>Otro mapa guardado en la cuenta, para ver llegar el siguiente guardado.</summary>
    void Guardar(int id, string mapa) => Post("actualizar_mapa.php", ("id_usuario", id.ToString()), ("mapa", mapa), ("origen", "salir"));

    [Fact]
    public void AlEntrarElServidorTomaMapaYVidaDelClienteYGuardaElMapa()
    {
        Arrancar(true);
        int id = Cuenta("pepe");
        // The local client's saved state is what the server should adopt.
        GuardadoTemporal.idUsuario = id; GuardadoTemporal.mapa = "Mapa_2_1";
        GuardadoTemporal.vidaMaxElite = 250; GuardadoTemporal.vidaActual = 30;
        JugadorDatos jd = Barco(NetworkServer.localConnection);
        Esperar(() => Mapa("pepe") == "Mapa_2_1");

        Assert.Equal(id, jd.idUsuario);
        Assert.Equal("Mapa_2_1", jd.mapaActual);
        var vida = jd.GetComponent<JugadorVida>();
        // Life comes from the client: 30 out of 250.
        Assert.Equal((30, 250), (vida.hp, vida.hpMax));
    }

    [Fact]
    public void UnMapaBonoSeCambiaPorMapa_1_1ConVidaCompletaYSeGuardaComoEntrada()
    {
        Arrancar(false);
        int id = Cuenta("pepe");
        // The account holds Mapa_3_1 beforehand, so waiting for Mapa_1_1 proves a new save.
        Guardar(id, "Mapa_3_1");
        JugadorDatos jd = Barco(NetworkClient.ConectarOtro());
        // A bonus-map code with negative life values and level 0 must end on Mapa_1_1 at 100/100
        // and level 1.
        jd.CmdAsignarDatos(id, 0, 40, MapaBonoInstancia.CodigoPara(id), -1, -1, 0);
        Esperar(() => Mapa("pepe") == "Mapa_1_1");

        Assert.Equal("Mapa_1_1", jd.mapaActual);
        Assert.Equal(1, jd.nivelDesbloqueado);
        var vida = jd.GetComponent<JugadorVida>();
        Assert.Equal((100, 100), (vida.hp, vida.hpMax));
    }

    [Fact]
    public void TrasUnCierreBruscoElBarcoQuedaYAlVolverEntraEnSuMapa()
    {
        Arrancar(false);
        NetworkConnectionToClient antes = NetworkClient.ConectarOtro();
        int id = Cuenta("pepe");
        JugadorDatos viejo = Barco(antes);
        viejo.CmdAsignarDatos(id, 0, 40, "Mapa_4_1", 80, 100, 4);
        Esperar(() => Mapa("pepe") == "Mapa_4_1");
        // Overwriting the save just before the drop shows that the disconnect writes the ship's
        // map back.
        Guardar(id, "Mapa_3_1");
        antes.Disconnect();
        Esperar(() => Mapa("pepe") == "Mapa_4_1");
        // The old ship survives the drop and is marked as absent.
        Assert.True(viejo != null && viejo.ausentePorDesconexion);

        // El cliente vuelve con el mapa de inicio: gana el mapa donde quedó el barco, y el huérfano se va.
        JugadorDatos nuevo = Barco(NetworkClient.ConectarOtro());
        // The reconnect asks for Mapa_1_1 but gets the map where the ship stayed, and one frame
        // later the orphan is destroyed, which Unity's null comparison reports.
        nuevo.CmdAsignarDatos(id, 0, 40, "Mapa_1_1", 80, 100, 4);
        Motor.Cuadro();
        Assert.Equal("Mapa_4_1", nuevo.mapaActual);
        Assert.True(viejo == null);
    }

    [Fact]
    public void SalirDesdeUnBonoGuardaElMapaDeAntesYCierraLaSesion()
    {
        Arrancar(true);
        int id = Cuenta("pepe");
        GuardadoTemporal.idUsuario = id; GuardadoTemporal.mapa = "Mapa_2_1";
        JugadorDatos jd = Barco(NetworkServer.localConnection);
        Esperar(() => Mapa("pepe") == "Mapa_2_1");
        // The move into the bonus is done on the server directly, then Mapa_3_1 is saved so the
        // logout save can be told apart.
        jd.mapaActual = MapaBonoInstancia.CodigoPara(id);
        Motor.Cuadro();
        Guardar(id, "Mapa_3_1");

        jd.CmdSolicitarLogoutLimpio();
        // The logout saves Mapa_2_1, the map before the bonus, drops the client and leaves no
        // orphan map.
        Esperar(() => Mapa("pepe") != "Mapa_3_1" && jd == null);
        Assert.Equal("Mapa_2_1", Mapa("pepe"));
        Assert.False(NetworkClient.isConnected);
        Assert.Null(GameNetworkManager.MapaHuerfanoDe(id));
    }

    [Fact]
    public void CambiarDeMapaExigeVecinoNivelYNoEstarBajoAtaqueEnPve()
    {
        Arrancar(false);
        var avisosGo = new GameObject("Avisos");
        // The manager stays inactive until its panel and text are assigned, since the assertions
        // read that text.
        avisosGo.SetActive(false);
        var avisos = avisosGo.AddComponent<NotificationManager>();
        avisos.panelNotificacion = new GameObject("Panel");
        avisos.textoNotificacion = new GameObject("Texto").AddComponent<TextMeshProUGUI>();
        avisosGo.SetActive(true);

        JugadorDatos atacado = Barco(NetworkClient.ConectarOtro());
        atacado.CmdAsignarDatos(11, 0, 40, "Mapa_1_1", 100, 100, 9);
        // Taking 5 damage marks the ship as under attack, which blocks entering the PvE neighbour.
        atacado.GetComponent<JugadorVida>().RecibirDanio(5);
        atacado.CmdCambiarMapa("Mapa_1_2", "derecha", Vector3.zero);
        Assert.Equal("Mapa_1_1", atacado.mapaActual);
        Assert.Equal("No puedes entrar a zona PvE bajo ataque.", avisos.textoNotificacion.text);

        int id = Cuenta("pepe");
        JugadorDatos jd = Barco(NetworkClient.ConectarOtro());
        jd.CmdAsignarDatos(id, 0, 40, "Mapa_1_1", 100, 100, 1);
        var vida = jd.GetComponent<JugadorVida>();
        // A dead ship cannot change map either.
        vida.estaMuerto = true;
        jd.CmdCambiarMapa("Mapa_1_2", "derecha", Vector3.zero);
        Assert.Equal("Mapa_1_1", jd.mapaActual);
        vida.estaMuerto = false;
        // Level 1 is too low for Mapa_3_1; the notice names the level and the map as "3 / 1".
        jd.CmdCambiarMapa("Mapa_3_1", "arriba", Vector3.zero);
        Assert.Equal("Mapa_1_1", jd.mapaActual);
        Assert.Equal("Necesitas nivel 3 para entrar a 3 / 1.", avisos.textoNotificacion.text);

        // Tortuga_1 está en diagonal: no es vecino por la derecha, pero sí vale como traslado.
        jd.CmdCambiarMapa("Tortuga_1", "derecha", Vector3.zero);
        Assert.Equal("Mapa_1_1", jd.mapaActual);
        // Tortuga_1 is refused as a right-hand neighbour but accepted as a "traslado".
        jd.CmdCambiarMapa("Tortuga_1", "traslado", Vector3.zero);
        Assert.Equal("Tortuga_1", jd.mapaActual);
        Esperar(() => Mapa("pepe") == "Tortuga_1");

        // Justo después de un cambio, otro (aunque válido) se ignora.
        jd.CmdCambiarMapa("Mapa_1_2", "abajo", Vector3.zero);
        Assert.Equal("Tortuga_1", jd.mapaActual);
    }

    [Fact]
    public void LaEntradaDesdeUnBordeCaeEnElBordeOpuestoDentroDelMapa()
    {
        // The entry lands on the opposite border at ±45.3, keeps the other coordinate clamped to
        // ±48.8 (60 becomes 48.8) and drops z; " Izquierda" is trimmed and case-folded.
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
        // Both ships get a challenge; a answers wrong and b answers right.
        a.CmdAfkIniciarDesafio(1234);
        b.CmdAfkIniciarDesafio(4321);
        a.CmdAfkResponder(1111);
        b.CmdAfkResponder(4321);

        float inicio = Time.time;
        // At 200× the timeout passes quickly in game time; the kick must come no earlier than 122
        // game seconds.
        Time.timeScale = 200f;
        Esperar(() => !NetworkServer.connections.ContainsValue(fallo));
        Assert.True(Time.time - inicio >= 122f);
        Assert.True(NetworkServer.connections.ContainsValue(acierto));
    }

    [Fact]
    public void SoloSeVeAOtrosJugadoresIdentificadosEnElMismoMapa()
    {
        Arrancar(true);
        // The host player is id 13 and the other three take ids 14 to 16, all on Mapa_2_1.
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

        // Leaving the map or losing the id hides a ship, while the one still on the map with an id
        // stays visible.
        otros[1].mapaActual = "Mapa_3_1";
        otros[2].idUsuario = 0;
        Esperar(() => otros.Skip(1).All(o => !o.QuiereVerseEnVision));
        Assert.True(otros[0].QuiereVerseEnVision);
    }
}
