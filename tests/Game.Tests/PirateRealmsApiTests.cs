/*
 * Checks how PirateRealmsApi builds request URLs from its static service URL and base URL. The
 * constructor sets the service and clears the base, and Dispose clears both, so no test sees
 * another's values.
 */
using System.Text;
using UnityEngine.Networking;
using Xunit;

public class PirateRealmsApiTests : Entorno
{
    const string Editor = "http://127.0.0.1/PirateRealms";
    const string Servicio = "http://127.0.0.1:5080/juego";

    public PirateRealmsApiTests()
    {
        PirateRealmsApi.UrlServicio = Servicio;
        PirateRealmsApi.SetBaseUrl(null);
    }

    public override void Dispose()
    {
        PirateRealmsApi.UrlServicio = null;
        PirateRealmsApi.SetBaseUrl(null);
        base.Dispose();
    }

    [Theory]
    [InlineData(Editor, Servicio)]
    [InlineData("http://127.0.0.1/OtroJuego", "http://127.0.0.1/OtroJuego")]
    public void FueraDelEditorSoloLaUrlDelEditorPasaAlServicio(string url, string esperada)
    {
        // Only the editor address is redirected to the service; any other address comes back
        // unchanged.
        Assert.Equal(esperada, PirateRealmsApi.UrlParaCliente(url));
    }

    [Fact]
    public void SinServicioConfiguradoLaUrlQuedaIgual()
    {
        PirateRealmsApi.UrlServicio = null;
        Assert.Equal(Editor, PirateRealmsApi.UrlParaCliente(Editor));
    }

    [Theory]
    [InlineData("obtener_misiones.php?idUsuario=5", Servicio + "/obtener_misiones.php?idUsuario=5")]
    [InlineData("https://cdn.ejemplo/loot/oro.png?v=3", "https://cdn.ejemplo/loot/oro.png?v=3")]
    public void UrlSobreLaBaseQueFijaElLogin(string rel, string esperada)
    {
        // The base is set from the rewritten editor URL. Relative paths are joined to it, while
        // absolute URLs pass through untouched.
        PirateRealmsApi.SetBaseUrl(PirateRealmsApi.UrlParaCliente(Editor));
        Assert.Equal(esperada, PirateRealmsApi.Url(rel));
    }

    [Fact]
    public void ElServidorSinLoginUsaElServicio()
    {
        // A trailing slash on the service must not produce a double slash.
        PirateRealmsApi.UrlServicio = Servicio + "/";
        Assert.Equal(Servicio + "/obtener_npcs.php", PirateRealmsApi.Url("obtener_npcs.php"));
    }

    [Fact]
    public void PostCamposEsUnFormularioPreparado()
    {
        using UnityWebRequest www = PirateRealmsApi.PostCampos("asignar_recompensa_cofre.php", ("id_usuario", "7"), ("evento", "1"));
        Assert.Equal("POST", www.method);
        Assert.Equal(Servicio + "/asignar_recompensa_cofre.php", www.url);
        // Fields are form-encoded in the order they were given.
        Assert.Equal("id_usuario=7&evento=1", Encoding.UTF8.GetString(www.uploadHandler.data));
        Assert.True(www.timeout > 0);
    }
}
