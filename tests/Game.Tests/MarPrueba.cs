using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>A logged-in player at sea, as the program gets there: the web-service stand-in in process, an account,
/// the login scene typed and clicked through the console, then the mapa scene with its ship. The NPC ships of the
/// seed data crawl (velocidad 0.05) so a test can sail up to one and click it; the account has no chest key.</summary>
public abstract class MarPrueba : Entorno
{
    protected readonly WebApplication backend;
    protected readonly Consola consola = new Consola(TextReader.Null);
    protected readonly List<string> errores = new List<string>();
    /// <summary>Everything the game wrote with Debug.Log* (its standard output).</summary>
    protected readonly List<string> salida = new List<string>();
    readonly string datos = Path.Combine(Path.GetTempPath(), "datos-mar-" + Guid.NewGuid().ToString("N") + ".json");

    protected MarPrueba(Action<JsonObject> ajustarDatos = null)
    {
        var d = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json"))).AsObject();
        foreach (var npc in d["npcs"].AsArray()) npc["velocidad"] = 0.05;
        d["cuenta_inicial"]["llaves"] = 0;   // a chest met on the way stays shut: no loot mixed into the counts
        ajustarDatos?.Invoke(d);
        File.WriteAllText(datos, d.ToJsonString());
        backend = Backend.Servicio.Crear(0, null, 0, datos);
        backend.StartAsync().GetAwaiter().GetResult();
        PirateRealmsApi.UrlServicio = backend.Urls.First();
        Debug.Escrito += Anotar;
    }

    void Anotar(string texto, LogType tipo)
    {
        lock (salida) salida.Add(texto);
        if (tipo == LogType.Error || tipo == LogType.Exception) lock (errores) errores.Add(texto);
    }

    public override void Dispose()
    {
        Debug.Escrito -= Anotar;
        Time.timeScale = 1f;
        base.Dispose();
        Motor.DescargarEscena();
        GuardadoTemporal.idUsuario = GuardadoTemporal.elite = GuardadoTemporal.danioTotal = GuardadoTemporal.diseño = 0;
        GuardadoTemporal.vidaActual = GuardadoTemporal.vidaMaxElite = GuardadoTemporal.nivelDesbloqueado = GuardadoTemporal.pel = 0;
        GuardadoTemporal.usuario = GuardadoTemporal.mapa = null;
        GameNetworkManager.OlvidarPosicionUsuario(1);
        PirateRealmsApi.UrlServicio = null;
        PirateRealmsApi.SetBaseUrl("");
        backend.StopAsync().GetAwaiter().GetResult();
        backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
        File.Delete(datos);
    }

    protected string Url => backend.Urls.First();

    /// <summary>POST to the web service as a test's own setup (an account, a purchase); returns the answer's text.</summary>
    protected string Post(string php, params (string, string)[] campos)
    {
        using var http = new HttpClient();
        var r = http.PostAsync(Url + "/" + php, new FormUrlEncodedContent(campos.Select(c => new KeyValuePair<string, string>(c.Item1, c.Item2))));
        return r.GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    protected string Get(string phpYConsulta)
    {
        using var http = new HttpClient();
        return http.GetStringAsync(Url + "/" + phpYConsulta).GetAwaiter().GetResult();
    }

    protected void Ordenes(params string[] lineas) { foreach (var l in lineas) consola.Ejecutar(l); }

    protected static void Esperar(Func<bool> listo, double segundos = 30)
    {
        var fin = DateTime.Now.AddSeconds(segundos);
        while (DateTime.Now < fin && !listo()) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo(), "tiempo agotado");
    }

    protected static void Cuadros(double segundos)
    {
        var fin = DateTime.Now.AddSeconds(segundos);
        while (DateTime.Now < fin) { Motor.Cuadro(); Thread.Sleep(5); }
    }

    protected static GameObject Yo => NetworkClient.localPlayer != null ? NetworkClient.localPlayer.gameObject : null;

    /// <summary>Signs up "pepe" (id 1; its saved map and hull as given) and logs in through the login scene;
    /// returns once the ship is at sea in its map.</summary>
    protected GameObject Entrar(string mapa = null, int vida = 0, Action antesDelLogin = null)
    {
        Assert.Contains("\"ok\"", Post("register.php", ("usuario", "pepe"), ("correo", "pepe@mar.com"), ("password", "clave1"), ("version", Application.version)));
        antesDelLogin?.Invoke();
        if (mapa != null) Assert.Contains("\"ok\":true", Post("actualizar_mapa.php", ("id_usuario", "1"), ("mapa", mapa)));
        if (vida > 0) Assert.Contains("\"ok\":true", Post("actualizar_vida_jugador.php", ("id_usuario", "1"), ("vida_actual", vida.ToString())));
        Program.Iniciar("login");
        Motor.Cuadro();
        Ordenes("escribir UsuarioInput pepe", "escribir PasswordInput clave1", "clic BtnIniciar");
        Esperar(() => SceneManager.GetActiveScene().name == "mapa" && Yo != null && Yo.GetComponent<JugadorDatos>().idUsuario > 0
            && !string.IsNullOrEmpty(Yo.GetComponent<JugadorDatos>().mapaActual) && !CargaMundoUI.Bloqueando);
        return Yo;
    }

    /// <summary>A cannonball's damage: the ±5 % spread, or double that on a critical hit (5 % of shots).</summary>
    protected static void Golpe(int danio, int min, int max) =>
        Assert.True(danio >= min && danio <= max || danio >= 2 * min && danio <= 2 * max, $"daño {danio} fuera de {min}–{max} (o crítico)");

    protected static string N(float f) => f.ToString(CultureInfo.InvariantCulture);

    /// <summary>The first NPC ship of the player's map, once the spawner has put them at sea.</summary>
    protected static NPCBarco Npc()
    {
        string mapa = Yo.GetComponent<JugadorDatos>().mapaActual;
        NPCBarco n = null;
        Esperar(() => (n = UnityEngine.Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None)
            .FirstOrDefault(x => x.mapaActual == mapa && x.hp > 0 && x.rolEventoNpc == 0 && !x.esTrasladador)) != null);
        return n;
    }

    /// <summary>Puts the ship beside the target (as if it had sailed there), waits to see it and clicks it on the map.</summary>
    protected void ApuntarA(Transform objetivo, float distancia = 1.5f)
    {
        Yo.transform.position = objetivo.position + new Vector3(distancia, 0f, 0f);
        Motor.Cuadro();   // the camera follows the ship
        // Close by, the target comes out of the fog (its collider turns on with the fade-in).
        Esperar(() => objetivo.GetComponentsInChildren<Collider2D>().All(c => c.enabled));
        Cuadros(0.4);     // a HUD button pressed just before swallows map clicks for 0.35 s
        Ordenes("mar " + N(objetivo.position.x) + " " + N(objetivo.position.y));
        Motor.Cuadro();
        Motor.Cuadro();
        Assert.Equal(objetivo.gameObject, Yo.GetComponent<JugadorCombate>().objetivoActual);
    }
}
