/*
 * Runs the account scenes end to end. The constructor starts a fresh backend on port 0, so the
 * system picks a free port, read back from backend.Urls. It also registers scene builders: "login"
 * and "registro" build their real screens, while "mapa" builds nothing and only marks arrival.
 * Each test loads a scene, types and clicks through the Consola, and polls frames until a text or
 * the active scene changes. Dispose clears the scene builders, the GuardadoTemporal session
 * statics and both API URL settings, then stops the backend.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>As a player runs it: the start's login/registro scenes, typing and clicking through the console, against the in-process backend.</summary>
public class CuentaTests : Entorno
{
    readonly WebApplication backend;
    /// <summary>
    /// It has no input stream, so commands only arrive through Ejecutar.
    /// </summary>
    readonly Consola consola = new Consola(TextReader.Null);

    public CuentaTests()
    {
        backend = Backend.Servicio.Crear(0);
        backend.StartAsync().GetAwaiter().GetResult();
        PirateRealmsApi.UrlServicio = backend.Urls.First();   // as the start's --api
        SceneManager.Constructores["login"] = EscenaLogin.Login;
        SceneManager.Constructores["registro"] = EscenaLogin.Registro;
        SceneManager.Constructores["mapa"] = () => { };      // the end of these paths is that mapa loads
    }

    public override void Dispose()
    {
        base.Dispose();
        SceneManager.Constructores.Remove("login");
        SceneManager.Constructores.Remove("registro");
        SceneManager.Constructores.Remove("mapa");
        // The login fills these statics; later tests start without a session.
        GuardadoTemporal.idUsuario = GuardadoTemporal.elite = GuardadoTemporal.danioTotal = GuardadoTemporal.diseño = 0;
        GuardadoTemporal.vidaActual = GuardadoTemporal.vidaMaxElite = GuardadoTemporal.nivelDesbloqueado = GuardadoTemporal.pel = 0;
        GuardadoTemporal.usuario = GuardadoTemporal.mapa = null;
        PirateRealmsApi.UrlServicio = null;
        PirateRealmsApi.SetBaseUrl("");
        backend.StopAsync().GetAwaiter().GetResult();
        backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// One frame after loading lets the new scene's objects start before commands look them up by
    /// name.
    /// </summary>
    void Escena(string nombre) { SceneManager.CargarAhora(nombre); Motor.Cuadro(); }

    void Ordenes(params string[] lineas) { foreach (var l in lineas) consola.Ejecutar(l); }

    static void Esperar(Func<bool> listo)
    {
        // It tries up to 2000 times, each with a frame and a 5 ms sleep, so at least about 10 s.
        // The final assertion evaluates the condition once more.
        for (int i = 0; i < 2000 && !listo(); i++) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo(), "tiempo agotado");
    }

    /// <summary>
    /// A missing object yields "", so waits can poll before the object exists.
    /// </summary>
    static string Texto(string objeto) => GameObject.Find(objeto)?.GetComponent<TMP_Text>().text ?? "";

    /// <summary>
    /// Creates the account straight on the service, skipping the registro scene. A success is taken
    /// as "ok" appearing anywhere in the raw answer.
    /// </summary>
    void CuentaPorHttp(string usuario, string correo, string clave)
    {
        using var http = new HttpClient();
        var r = http.PostAsync(backend.Urls.First() + "/register.php", new FormUrlEncodedContent(new[]
        {
            new System.Collections.Generic.KeyValuePair<string, string>("usuario", usuario),
            new System.Collections.Generic.KeyValuePair<string, string>("correo", correo),
            new System.Collections.Generic.KeyValuePair<string, string>("password", clave),
            new System.Collections.Generic.KeyValuePair<string, string>("version", Application.version),
        })).GetAwaiter().GetResult();
        Assert.Contains("\"ok\"", r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    [Fact]
    public void RegistroYLoginLlevanAlMapaConLaSesion()
    {
        Escena("registro");
        Ordenes("escribir UsuarioInput pepe", "escribir CorreoInput pepe@mar.com", "escribir PasswordInput clave1", "clic RegisterButton");
        Esperar(() => Texto("Mensaje").Contains("Cuenta creada"));

        Escena("login");
        Ordenes("escribir UsuarioInput pepe", "escribir PasswordInput clave1", "clic BtnIniciar");
        Esperar(() => SceneManager.GetActiveScene().name == "mapa");
        Assert.Equal("pepe", SessionManager.instance.usuario);
        Assert.Equal("pepe", GuardadoTemporal.usuario);
        Assert.Equal(SessionManager.instance.id, GuardadoTemporal.idUsuario);
        Assert.True(GuardadoTemporal.idUsuario > 0);
    }

    [Fact]
    public void ClaveIncorrectaMuestraElErrorYSigueEnLogin()
    {
        CuentaPorHttp("ana", "ana@mar.com", "clave1");
        Escena("login");
        // Submits from the password field itself instead of clicking BtnIniciar.
        Ordenes("escribir UsuarioInput ana", "escribir PasswordInput otra", "enviar PasswordInput");
        Esperar(() => Texto("Mensaje").Contains("incorrectos"));
        // Five more frames give any late scene change a chance to happen before checking that
        // login is still active.
        for (int i = 0; i < 5; i++) Motor.Cuadro();
        Assert.Equal("login", SceneManager.GetActiveScene().name);
        // A null user counts as empty, so either form passes.
        Assert.Equal("", SessionManager.instance.usuario ?? "");
    }

    [Fact]
    public void OlvideLaClaveCambioLaTemporalYEntro()
    {
        CuentaPorHttp("luis", "luis@mar.com", "clave1");
        Escena("login");
        // The recovery mail is read from standard output, so Console.Out is redirected. The
        // synchronized writer guards against the service writing from its request threads while
        // the test reads. The finally block restores the original writer even when the wait fails.
        var salida = Console.Out;
        var correo = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(correo));
        try
        {
            Ordenes("clic BtnIrRecuperar", "escribir CorreoInput luis@mar.com", "clic BtnEnviar");
            Esperar(() => correo.ToString().Contains("contraseña temporal de luis"));
        }
        finally { Console.SetOut(salida); }
        // Captures the word that follows "temporal de luis es" as the temporary password.
        string temporal = Regex.Match(correo.ToString(), "temporal de luis es (\\w+)").Groups[1].Value;

        Ordenes("clic BtnVolver", "escribir UsuarioInput luis", "escribir PasswordInput " + temporal, "clic BtnIniciar");
        // A login with the temporary password opens the change-password form instead of reaching
        // mapa.
        Esperar(() => GameObject.Find("ActualInput") != null);
        Ordenes("escribir ActualInput " + temporal, "escribir NuevaInput nueva1", "escribir RepetirInput nueva1", "clic BtnGuardar");
        Esperar(() => SceneManager.GetActiveScene().name == "mapa");
        Assert.Equal("luis", GuardadoTemporal.usuario);
    }
}
