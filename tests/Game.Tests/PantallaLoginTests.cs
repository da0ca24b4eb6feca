/*
 * Runs the login scene against the in-process web service in two ways. LocLangBarTests clicks the
 * language flags and reads the localized labels and each flag's outline alpha.
 * ActualizacionClienteTests starts the service with a data file whose minimum version is raised.
 * It then checks that the update panel covers the login, that its button prints the download URL,
 * and that a login attempt stays on the login scene. Both classes reset static state in Dispose so
 * the next test starts fresh.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The language flags of the login screen, as `Game --api URL` shows it.</summary>
public class LocLangBarTests : PartidaBase
{
    public override void Dispose()
    {
        // Set back to Spanish so a test that switched to English leaves no language behind.
        Loc.SetLang("es", false);
        base.Dispose();
    }

    /// <summary>
    /// The outline alpha marks the selected flag: 1 when highlighted, 0 when not.
    /// </summary>
    static float Anillo(string bandera) => GameObject.Find("CanvasLoginNuevo/LangFlags/" + bandera + "/Outline").GetComponent<Image>().color.a;

    [Fact]
    public void LaBanderaCambiaElIdiomaDeLaPantallaYSeResalta()
    {
        Program.Iniciar("login");
        Motor.Cuadro();
        Assert.Equal((1f, 0f), (Anillo("FlagES"), Anillo("FlagEN")));

        Ordenes("clic CanvasLoginNuevo/LangFlags/FlagEN");
        Assert.Equal("Sign in", Texto("Subtitulo"));
        Assert.Equal("Log in", GameObject.Find("BtnIniciar").GetComponentInChildren<TMPro.TMP_Text>().text);
        Assert.Equal((0f, 1f), (Anillo("FlagES"), Anillo("FlagEN")));
        Assert.Equal("Show", Texto("PasswordInput/BtnOjo/Texto"));
        // Polled rather than asserted at once, because the status text can arrive frames after the
        // language switch.
        Esperar(() => Texto("EstadoServidor/Texto") == "Server: online");

        Ordenes("clic CanvasLoginNuevo/LangFlags/FlagES");
        Assert.Equal("Iniciar sesión", Texto("Subtitulo"));
        Assert.Equal((1f, 0f), (Anillo("FlagES"), Anillo("FlagEN")));
    }
}

/// <summary>A client older than the service's minimum version is stopped at the door.</summary>
public class ActualizacionClienteTests : PartidaBase
{
    static string archivo;

    /// <summary>
    /// The path goes in a static field because an instance field cannot be assigned in the
    /// base-constructor argument; Dispose reads it to delete the file.
    /// </summary>
    public ActualizacionClienteTests() : base(archivo = DatosConVersion("1.2")) { }

    static string DatosConVersion(string minima)
    {
        var datos = JsonNode.Parse(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "datos.json")));
        datos["ajustes"]["version_minima"] = minima;
        datos["ajustes"]["url_windows"] = "http://127.0.0.1/descargas/juego-" + minima + ".zip";
        // A fresh GUID in the name keeps concurrent test instances from sharing one data file.
        string ruta = Path.Combine(Path.GetTempPath(), "datos-version-" + System.Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(ruta, datos.ToJsonString());
        return ruta;
    }

    public override void Dispose()
    {
        base.Dispose();
        File.Delete(archivo);
        // The block lasts for the whole process (the game never lifts it): the next test starts as a fresh process would.
        typeof(ActualizacionCliente).GetProperty(nameof(ActualizacionCliente.DebeActualizar)).SetValue(null, false);
    }

    [Fact]
    public void ConVersionViejaElAvisoTapaElLoginYLlevaALaDescarga()
    {
        Assert.Contains("\"ok\"", Post("register.php", ("usuario", "pepe"), ("correo", "pepe@mar.com"), ("password", "clave1"), ("version", "1.2")));
        Program.Iniciar("login");
        Esperar(() => Texto("ActualizacionCanvas/Panel/Msg").Contains("Nueva: 1.2"));
        Assert.Contains("Tu versión: " + Application.version, Texto("ActualizacionCanvas/Panel/Msg"));

        // Console output is swapped for a StringWriter to catch the [OpenURL] line, and restored
        // in finally even if the click throws.
        var salida = System.Console.Out;
        var escrito = new StringWriter();
        System.Console.SetOut(escrito);
        try { Ordenes("clic BtnActualizar"); }
        finally { System.Console.SetOut(salida); }
        Assert.Contains("[OpenURL] http://127.0.0.1/descargas/juego-1.2.zip", escrito.ToString());

        Ordenes("escribir UsuarioInput pepe", "escribir PasswordInput clave1", "clic BtnIniciar");
        Cuadros(1f);
        Assert.Equal("login", SceneManager.GetActiveScene().name);
        Assert.Contains("actualizar", Texto("Mensaje"));
    }
}
