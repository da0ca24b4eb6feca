using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>A game against the in-process web-service stand-in with one account (pepe, id 1): either the player's own path
/// (login scene → mapa, host mode) or the dedicated server with a second connection's ship, as the start runs them.</summary>
public abstract class PartidaConBackend : Entorno
{
    protected readonly WebApplication backend = Backend.Servicio.Crear(0);
    protected readonly Consola consola = new Consola(TextReader.Null);
    readonly HttpClient http = new HttpClient();

    protected PartidaConBackend()
    {
        backend.StartAsync().GetAwaiter().GetResult();
        PirateRealmsApi.UrlServicio = backend.Urls.First();   // as the start's --api
    }

    public override void Dispose()
    {
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        base.Dispose();
        Application.isBatchMode = false;
        GuardadoTemporal.idUsuario = GuardadoTemporal.elite = GuardadoTemporal.danioTotal = GuardadoTemporal.diseño = 0;
        GuardadoTemporal.vidaActual = GuardadoTemporal.vidaMaxElite = GuardadoTemporal.nivelDesbloqueado = GuardadoTemporal.pel = 0;
        GuardadoTemporal.usuario = GuardadoTemporal.mapa = null;
        PirateRealmsApi.UrlServicio = null;
        PirateRealmsApi.SetBaseUrl("");
        http.Dispose();
        backend.StopAsync().GetAwaiter().GetResult();
        backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    protected string Post(string php, params (string campo, string valor)[] campos) =>
        http.PostAsync(backend.Urls.First() + "/" + php, new FormUrlEncodedContent(campos.Select(c => new KeyValuePair<string, string>(c.campo, c.valor))))
            .GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();

    /// <summary>The account's resource as the web service holds it.</summary>
    protected int Recurso(string nombre) => SimpleJSON.JSON.Parse(Post("get_recursos.php", ("id_usuario", "1")))[nombre].AsInt;

    protected static void Esperar(Func<bool> listo, int segundos = 60)
    {
        for (var fin = DateTime.Now.AddSeconds(segundos); DateTime.Now < fin && !listo(); Thread.Sleep(5)) Motor.Cuadro();
        Assert.True(listo(), "tiempo agotado");
    }

    protected static void Cuadros(int n) { for (int i = 0; i < n; i++) { Motor.Cuadro(); Thread.Sleep(5); } }

    void Cuenta(string mapa)
    {
        Assert.Contains("ok", Post("register.php", ("usuario", "pepe"), ("correo", "pepe@mar.com"), ("password", "clave1"), ("version", Application.version)));
        if (mapa != null) Post("actualizar_mapa.php", ("id_usuario", "1"), ("mapa", mapa), ("origen", "salir"));
    }

    /// <summary>The player's path: login scene, typed and clicked as on the console, until the ship is at sea in <paramref name="mapa"/> (the account's last map), hanging from that map.</summary>
    protected JugadorDatos Entrar(string mapa = null)
    {
        Cuenta(mapa);
        Program.Iniciar("login");
        foreach (var linea in new[] { "escribir UsuarioInput pepe", "escribir PasswordInput clave1", "clic BtnIniciar" }) consola.Ejecutar(linea);
        Esperar(() => JugadorDatos.localJugador != null && JugadorDatos.localJugador.idUsuario == 1 && !CargaMundoUI.Bloqueando
            && EnSuMapa(JugadorDatos.localJugador));
        return JugadorDatos.localJugador;
    }

    /// <summary>The dedicated server (`-batchmode --escena mapa`) with its loot and NPCs spawned, and the ship of a second connection
    /// on Mapa_1_1 that the account sailed (what the client's data message gives the server).</summary>
    protected NetworkIdentity ServidorConBarco()
    {
        Cuenta(null);
        Application.isBatchMode = true;
        Program.Iniciar("mapa");
        Esperar(() => Todos<Brillo>().Any(b => b.mapa == "Mapa_1_1") && Todos<Cofre>().Count(c => c.mapa == "Mapa_1_1" && !c.esEvento) >= 2
            && Todos<NPCBarco>().Any(EnMapa11), 20);
        var barco = NetworkClient.ConectarOtro().identity;
        barco.transform.position = Libre();
        Cuadros(2);
        var datos = barco.GetComponent<JugadorDatos>();
        datos.idUsuario = 1;
        datos.mapaActual = "Mapa_1_1";
        return barco;
    }

    protected static bool EnMapa11(Component c) => MapaRutas.MismoCodigo(MapaRutas.CodigoDeEntidad(c.transform), "Mapa_1_1");
}
