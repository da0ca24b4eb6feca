using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>A game as the start runs it against the in-process web service: the client (login → mapa, its server in
/// this process as Mirror's host) or the dedicated server (-batchmode, scene mapa); console lines as a player types
/// them; the admin panel's calls by HTTP.</summary>
public abstract class PartidaBase : Entorno
{
    protected readonly WebApplication backend;
    protected readonly Consola consola = new Consola(TextReader.Null);
    protected readonly List<string> errores = new List<string>();
    protected readonly List<string> log = new List<string>();

    protected PartidaBase(string archivoDatos = null)
    {
        backend = Backend.Servicio.Crear(0, archivoDatos: archivoDatos);
        backend.StartAsync().GetAwaiter().GetResult();
        PirateRealmsApi.UrlServicio = backend.Urls.First();   // as the start's --api
        Debug.Escrito += Anotar;
    }

    void Anotar(string texto, LogType tipo)
    {
        lock (log) log.Add(texto);
        if (tipo == LogType.Error || tipo == LogType.Exception) lock (errores) errores.Add(texto);
    }

    public override void Dispose()
    {
        Debug.Escrito -= Anotar;
        if (NetworkServer.active || NetworkClient.active) NetworkManager.singleton?.StopHost();
        Motor.DescargarEscena();
        Application.isBatchMode = false;
        base.Dispose();
        GuardadoTemporal.idUsuario = GuardadoTemporal.elite = GuardadoTemporal.danioTotal = GuardadoTemporal.diseño = 0;
        GuardadoTemporal.vidaActual = GuardadoTemporal.vidaMaxElite = GuardadoTemporal.nivelDesbloqueado = GuardadoTemporal.pel = 0;
        GuardadoTemporal.usuario = GuardadoTemporal.mapa = null;
        PirateRealmsApi.UrlServicio = null;
        PirateRealmsApi.SetBaseUrl("");
        backend.StopAsync().GetAwaiter().GetResult();
        backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>Runs frames until the condition holds (at most about <paramref name="segundos"/>).</summary>
    protected static void Esperar(Func<bool> listo, float segundos = 60f)
    {
        DateTime fin = DateTime.Now.AddSeconds(segundos);
        while (!listo() && DateTime.Now < fin) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo(), "tiempo agotado");
    }

    protected static void Cuadros(float segundos)
    {
        DateTime fin = DateTime.Now.AddSeconds(segundos);
        while (DateTime.Now < fin) { Motor.Cuadro(); Thread.Sleep(5); }
    }

    protected void Ordenes(params string[] lineas) { foreach (var l in lineas) { consola.Ejecutar(l); Motor.Cuadro(); } }

    protected static string Texto(string objeto) => GameObject.Find(objeto)?.GetComponent<TMP_Text>()?.text ?? "";

    /// <summary>A POST to the web service, as the admin panel (or another player's client) sends it.</summary>
    protected string Post(string php, params (string campo, string valor)[] campos)
    {
        using var http = new HttpClient();
        var r = http.PostAsync(backend.Urls.First() + "/" + php,
            new FormUrlEncodedContent(campos.Select(c => new KeyValuePair<string, string>(c.campo, c.valor)))).GetAwaiter().GetResult();
        return r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    /// <summary>`Game -batchmode --api URL --escena mapa`, until its spawners have filled the sea.</summary>
    protected void ServidorDedicado()
    {
        Application.isBatchMode = true;
        Program.Iniciar("mapa");
        Esperar(() => UnityEngine.Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).Length > 0);
    }

    /// <summary>`Game --api URL`: signs up, logs in through the login screen and waits for the own ship on the sea.</summary>
    protected JugadorDatos Entrar(string usuario = "pepe")
    {
        Assert.Contains("\"ok\"", Post("register.php", ("usuario", usuario), ("correo", usuario + "@mar.com"), ("password", "clave1"), ("version", Application.version)));
        Program.Iniciar("login");
        Motor.Cuadro();
        Ordenes("escribir UsuarioInput " + usuario, "escribir PasswordInput clave1", "clic BtnIniciar");
        Esperar(() => NetworkClient.localPlayer != null && GameObject.Find("HudLockButton") != null
            && EnSuMapa(NetworkClient.localPlayer.GetComponent<JugadorDatos>()));
        return NetworkClient.localPlayer.GetComponent<JugadorDatos>();
    }

    protected static T Campo<T>(object obj, string nombre) =>
        (T)obj.GetType().GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(obj);
}
