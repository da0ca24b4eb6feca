using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>As a player runs it: log in through the login scene against the in-process
/// backend, the mapa scene connects to the server in this process, the ship comes out at sea with the HUD; logging out,
/// a second connection, a cut.</summary>
public class AlMarTests : Entorno
{
    readonly WebApplication backend = Backend.Servicio.Crear(0);
    readonly Consola consola = new Consola(TextReader.Null);
    /// <summary>What reached the web service: "ruta?campo=valor&amp;…".</summary>
    readonly ConcurrentQueue<string> pedidos = new ConcurrentQueue<string>();

    public AlMarTests()
    {
        backend.Use(async (ctx, siguiente) =>
        {
            var campos = ctx.Request.Query.Select(f => f.Key + "=" + f.Value);
            if (ctx.Request.HasFormContentType) campos = campos.Concat((await ctx.Request.ReadFormAsync()).Select(f => f.Key + "=" + f.Value));
            pedidos.Enqueue(ctx.Request.Path + "?" + string.Join("&", campos));
            await siguiente(ctx);
        });
        backend.StartAsync().GetAwaiter().GetResult();
        PirateRealmsApi.UrlServicio = backend.Urls.First();   // como --api
    }

    public override void Dispose()
    {
        base.Dispose();
        GuardadoTemporal.idUsuario = GuardadoTemporal.elite = GuardadoTemporal.danioTotal = GuardadoTemporal.diseño = 0;
        GuardadoTemporal.vidaActual = GuardadoTemporal.vidaMaxElite = GuardadoTemporal.nivelDesbloqueado = GuardadoTemporal.pel = 0;
        GuardadoTemporal.usuario = GuardadoTemporal.mapa = null;
        PirateRealmsApi.UrlServicio = null;
        PirateRealmsApi.SetBaseUrl("");
        backend.StopAsync().GetAwaiter().GetResult();
        backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    static void Esperar(Func<bool> listo, float segundos = 60f)
    {
        var fin = DateTime.Now.AddSeconds(segundos);
        while (!listo() && DateTime.Now < fin) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo(), "tiempo agotado");
    }

    static string Texto(string objeto) => GameObject.Find(objeto)?.GetComponent<TMP_Text>().text ?? "";

    void Cuenta(string usuario)
    {
        using var http = new HttpClient();
        var r = http.PostAsync(backend.Urls.First() + "/register.php", new FormUrlEncodedContent(new[]
        {
            new System.Collections.Generic.KeyValuePair<string, string>("usuario", usuario),
            new System.Collections.Generic.KeyValuePair<string, string>("correo", usuario + "@mar.com"),
            new System.Collections.Generic.KeyValuePair<string, string>("password", "clave1"),
            new System.Collections.Generic.KeyValuePair<string, string>("version", Application.version),
        })).GetAwaiter().GetResult();
        Assert.Contains("\"ok\"", r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>As `Game --api URL`: the start's hooks and login scene; log in and wait for the ship at sea, curtain gone.</summary>
    JugadorDatos AlMar(string usuario)
    {
        Cuenta(usuario);
        Program.Iniciar("login");
        Motor.Cuadro();
        foreach (var l in new[] { "escribir UsuarioInput " + usuario, "escribir PasswordInput clave1", "clic BtnIniciar" }) consola.Ejecutar(l);
        Esperar(() => JugadorDatos.localJugador != null && JugadorDatos.localJugador.transform.parent != null && !CargaMundoUI.Bloqueando);
        return JugadorDatos.localJugador;
    }

    bool Pedido(string ruta, params string[] campos) => pedidos.Any(p => p.StartsWith("/" + ruta + ".php?") && campos.All(p.Contains));

    [Fact]
    public void ElLoginLlevaAlMarConLosDatosDelServicioYElHud()
    {
        var jd = AlMar("pepe");

        Assert.Equal("mapa", SceneManager.GetActiveScene().name);
        Assert.True(NetworkServer.active && NetworkClient.isConnected && jd.isLocalPlayer && jd.isServer);
        Assert.True(jd.idUsuario > 0);
        Assert.Equal(GuardadoTemporal.idUsuario, jd.idUsuario);
        Assert.Equal("Mapa_1_1", jd.mapaActual);
        var mapa = MapasDesdeAdmin.Buscar("Mapa_1_1");
        Assert.Same(mapa, jd.transform.parent);
        Assert.True(mapa.Find("Mar").GetComponent<SpriteRenderer>().enabled);   // solo se ve su mapa
        Assert.False(MapasDesdeAdmin.Buscar("Mapa_1_2").Find("Mar").GetComponent<SpriteRenderer>().enabled);
        Assert.False(SpawnZonaMapa.EsSoloTierra(mapa, jd.transform.localPosition));
        Assert.True(SpawnZonaMapa.Dentro(jd.transform.localPosition));
        // Vida de la élite 1 (2000) sin cubiertas; recursos de la cuenta nueva (5000 de oro, 20 perlas; el botín de la salida
        // puede sumar); su nombre en la placa.
        Assert.Equal(2000, jd.GetComponent<JugadorVida>().hpMax);
        Assert.Equal("2,000 / 2,000", Texto("HPOverlayText"));
        var sesion = SessionManager.instance;
        Assert.True(sesion.oro >= 5000 && sesion.perlas >= 20, sesion.oro + " de oro, " + sesion.perlas + " perlas");
        Assert.Equal(sesion.oro.ToString("N0"), Texto("TextoOro"));
        Assert.Equal(sesion.perlas.ToString("N0"), Texto("TextoPerlas"));
        Assert.Equal("Velocidad 3", string.Join(" ", GameObject.Find("BtnVelocidad").GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => t != "")));
        Assert.Contains(jd.GetComponentsInChildren<TMP_Text>(), t => t.text == "pepe");
        // La presencia llega al servicio con el mapa.
        Esperar(() => Pedido("latido", "id_usuario=" + jd.idUsuario, "mapa=Mapa_1_1"));
    }

    [Fact]
    public void SalirConLaCuentaAtrasGuardaElMapaYVuelveAlLogin()
    {
        var jd = AlMar("ana");
        consola.Ejecutar("clic BtnSalir");
        Esperar(() => Texto("SalirOverlayText").StartsWith("Saliendo en 1"));
        Assert.Equal("mapa", SceneManager.GetActiveScene().name);

        Esperar(() => SceneManager.GetActiveScene().name == "login");
        Assert.True(jd.LogoutLimpioAutorizado);
        Assert.True(ConexionAutomatica.SalidaVoluntaria);
        Assert.False(NetworkClient.active);
        Assert.False(GuardadoTemporal.TryPosicionMarReciente("Mapa_1_1", out _));
        Esperar(() => Pedido("actualizar_mapa", "id_usuario=" + jd.idUsuario, "mapa=Mapa_1_1", "origen=salir"));

        // La cuenta recordada entra de nuevo en el mismo proceso.
        Motor.Cuadro();
        consola.Ejecutar("clic BtnIniciar");
        Esperar(() => JugadorDatos.localJugador != null && JugadorDatos.localJugador != jd);
    }

    [Fact]
    public void OtraConexionTieneSuBarcoYLaCuentaSoloUnaSesion()
    {
        var jd = AlMar("luis");
        var conexion = NetworkServer.localConnection;
        Cuenta("marta");   // la cuenta siguiente: id + 1

        // Otro cliente entra como marta: su barco, no el local; en el mismo mapa este cliente lo recibe.
        var otra = NetworkClient.ConectarOtro();
        var suyo = otra.identity.GetComponent<JugadorDatos>();
        Assert.False(suyo.isLocalPlayer);
        Assert.Same(jd.netIdentity, NetworkClient.localPlayer);
        suyo.CmdAsignarDatos(jd.idUsuario + 1, 1, 40, "Mapa_1_1", 2000, 2000, 1);
        var mapa = MapasDesdeAdmin.Buscar("Mapa_1_1");
        Esperar(() => suyo.transform.parent == mapa && NetworkClient.spawned.ContainsKey(suyo.netId));
        Assert.False(SpawnZonaMapa.EsSoloTierra(mapa, suyo.transform.localPosition));
        Assert.Equal(2, NetworkServer.connections.Count);

        // Ese cliente entra luego con la cuenta de luis: la sesión anterior de luis, la de este cliente, se cierra.
        suyo.CmdAsignarDatos(jd.idUsuario, 1, 40, "Mapa_1_1", 2000, 2000, 1);
        Assert.False(NetworkServer.connections.ContainsValue(conexion));
        Assert.True(NetworkServer.connections.ContainsValue(otra));
        Assert.False(NetworkClient.isConnected);
        Esperar(() => SceneManager.GetActiveScene().name == "login");
    }

    [Fact]
    public void UnCorteDejaElBarcoAusenteYElClienteVuelveAlMismoSitio()
    {
        var jd = AlMar("eva");
        Vector3 donde = jd.transform.position;

        NetworkServer.localConnection.Disconnect();   // la conexión cae sin pasar por Salir
        Motor.Cuadro();
        Assert.True(jd != null && jd.ausentePorDesconexion);
        Assert.Null(jd.connectionToClient);
        Assert.True(CargaMundoUI.Reconectando);
        Esperar(() => Pedido("actualizar_mapa", "id_usuario=" + jd.idUsuario, "mapa=Mapa_1_1", "origen=salir"));

        // ConexionAutomatica vuelve a pedir el servidor y conecta; el servidor cambia el barco ausente por el nuevo, en su sitio.
        Esperar(() => JugadorDatos.localJugador != null && JugadorDatos.localJugador != jd && !CargaMundoUI.Bloqueando);
        var nuevo = JugadorDatos.localJugador;
        Motor.Cuadro();
        Assert.True(jd == null);
        Assert.Equal(jd.idUsuario, nuevo.idUsuario);
        Assert.Equal("Mapa_1_1", nuevo.mapaActual);
        Assert.True(Vector3.Distance(donde, nuevo.transform.position) < 0.01f, "posición " + nuevo.transform.position + " en vez de " + donde);
        Assert.Single(UnityEngine.Object.FindObjectsByType<JugadorDatos>(FindObjectsSortMode.None));
    }
}
