using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>The mapa scene as `Game --escena mapa --api URL` starts it (client, host mode) against the in-process backend,
/// with the session's user, map and level set as the login leaves them; the console device drives it.</summary>
public abstract class MundoBase : Entorno
{
    protected readonly WebApplication backend = Backend.Servicio.Crear(0);
    protected readonly Consola consola = new Consola(TextReader.Null);
    protected static JugadorDatos Yo => JugadorDatos.localJugador;

    protected MundoBase() => backend.StartAsync().GetAwaiter().GetResult();

    /// <summary>Loads mapa and waits until the local ship is at sea on <paramref name="mapa"/> with the curtain gone.</summary>
    protected void Zarpar(int id, string mapa = "Mapa_1_1", int nivel = 1)
    {
        GuardadoTemporal.idUsuario = id;
        GuardadoTemporal.mapa = mapa;
        GuardadoTemporal.nivelDesbloqueado = nivel;
        GuardadoTemporal.vidaMaxElite = GuardadoTemporal.vidaActual = 1000000;   // a ship the NPCs and towers don't sink mid-test
        PirateRealmsApi.UrlServicio = backend.Urls.First();
        Program.Iniciar("mapa");
        Esperar(() => Yo != null && Yo.mapaActual == mapa && Yo.transform.parent != null && Yo.transform.parent.name == mapa
            && !CargaMundoUI.Bloqueando && MapasDesdeAdmin.Buscar("Mapa_1_2") != null);
    }

    /// <summary>A player's way in: the account (made on the service), the login scene, typing and clicking; then at sea.</summary>
    protected void Entrar(string usuario)
    {
        Post("register.php", ("usuario", usuario), ("correo", usuario + "@mar.com"), ("password", "clave1"), ("version", Application.version));
        PirateRealmsApi.UrlServicio = backend.Urls.First();
        Program.Iniciar("login");
        Cuadros(2);
        foreach (var l in new[] { "borrar UsuarioInput", "borrar PasswordInput", "escribir UsuarioInput " + usuario, "escribir PasswordInput clave1", "clic BtnIniciar" })
            consola.Ejecutar(l);
        Esperar(() => Yo != null && Yo.idUsuario > 0 && Yo.transform.parent != null && Yo.transform.parent.name == Yo.mapaActual
            && !CargaMundoUI.Bloqueando && MapasDesdeAdmin.Buscar("Mapa_1_2") != null);
    }

    /// <summary>A form POST to the service; its answer.</summary>
    protected string Post(string php, params (string, string)[] campos)
    {
        using var http = new System.Net.Http.HttpClient();
        var cuerpo = new System.Net.Http.FormUrlEncodedContent(campos.Select(c => new KeyValuePair<string, string>(c.Item1, c.Item2)));
        return http.PostAsync(backend.Urls.First() + "/" + php, cuerpo).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    protected static void Esperar(Func<bool> listo, int ms = 60000)
    {
        var fin = DateTime.Now.AddMilliseconds(ms);
        while (!listo() && DateTime.Now < fin) { Motor.Cuadro(); Thread.Sleep(2); }
        Assert.True(listo(), "tiempo agotado");
    }

    protected static void Cuadros(int n) { for (int i = 0; i < n; i++) { Motor.Cuadro(); Thread.Sleep(2); } }

    /// <summary>The local ship's position inside its map.</summary>
    protected static Vector2 Pos => Yo.transform.localPosition;

    public override void Dispose()
    {
        Time.timeScale = 1f;
        if (NetworkServer.active || NetworkClient.active) NetworkManager.singleton?.StopHost();
        Motor.DescargarEscena();
        base.Dispose();
        // The session statics the scene fills (as CuentaTests resets them).
        GuardadoTemporal.idUsuario = GuardadoTemporal.elite = GuardadoTemporal.danioTotal = GuardadoTemporal.diseño = 0;
        GuardadoTemporal.vidaActual = GuardadoTemporal.vidaMaxElite = GuardadoTemporal.nivelDesbloqueado = GuardadoTemporal.pel = 0;
        GuardadoTemporal.usuario = GuardadoTemporal.mapa = null;
        JugadorDatos.localJugador = null;
        PirateRealmsApi.UrlServicio = null;
        PirateRealmsApi.SetBaseUrl("");
        // The service's grid replaced the built-in one; later tests expect the built-in grid.
        MapaRutas.AplicarDesdeAdmin(new List<(string, int, int)>
        {
            ("Mapa_1_1", 0, 0), ("Mapa_1_2", 1, 0), ("Mapa_2_1", 2, 0), ("Mapa_3_1", 0, 1), ("Tortuga_1", 1, 1), ("Mapa_2_2", 2, 1),
            ("Mapa_3_2", 0, 2), ("Mapa_4_1", 1, 2), ("Mapa_4_2", 2, 2), ("Mapa_5_1", 0, 3), ("Tortuga_2", 1, 3), ("Mapa_5_2", 2, 3),
        });
        backend.StopAsync().GetAwaiter().GetResult();
        backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
