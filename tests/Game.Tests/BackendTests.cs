using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

/// <summary>Reglas propias del sustituto del servicio web, contra el servicio arrancado en un puerto libre.</summary>
public class BackendTests : IAsyncLifetime
{
    WebApplication app;
    HttpClient http;

    public async Task InitializeAsync()
    {
        app = Backend.Servicio.Crear(0);
        await app.StartAsync();
        http = new HttpClient { BaseAddress = new System.Uri(app.Urls.First()) };
    }

    public async Task DisposeAsync()
    {
        http.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
    }

    async Task<JsonNode> Post(string php, params (string campo, string valor)[] campos)
    {
        var cuerpo = new FormUrlEncodedContent(campos.Select(c => new KeyValuePair<string, string>(c.campo, c.valor)));
        var r = await http.PostAsync(php, cuerpo);
        return JsonNode.Parse(await r.Content.ReadAsStringAsync());
    }

    Task<JsonNode> Registrar(string usuario, string correo) =>
        Post("register.php", ("usuario", usuario), ("correo", correo), ("password", "clave1"), ("idioma", "es"), ("version", "1.0"));

    Task<JsonNode> Login(string usuario, string password) =>
        Post("login.php", ("usuario", usuario), ("password", password), ("version", "1.0"));

    [Fact]
    public async Task RegistroGuardaLaCuentaYElLoginCompruebaLaClave()
    {
        Assert.Equal("ok", (string)(await Registrar("pepe", "pepe@mar.com"))["status"]);
        Assert.Equal("error", (string)(await Registrar("PEPE", "otro@mar.com"))["status"]);
        Assert.Equal("error", (string)(await Registrar("juan", "pepe@mar.com"))["status"]);
        Assert.Equal("error", (string)(await Registrar("juan", "sin-arroba"))["status"]);

        Assert.NotEqual("success", (string)(await Login("pepe", "otra"))["status"]);
        var ok = await Login("pepe", "clave1");
        Assert.Equal("success", (string)ok["status"]);
        Assert.True((int)ok["id"] > 0);
        Assert.Equal("actualizacion", (string)(await Post("login.php", ("usuario", "pepe"), ("password", "clave1"), ("version", "0.9")))["codigo"]);
    }

    [Fact]
    public async Task CompraCobraElPrecioYEntregaElPaqueteSoloSiAlcanza()
    {
        await Registrar("ana", "ana@mar.com");
        string id = ((int)(await Login("ana", "clave1"))["id"]).ToString();
        var antes = await Post("get_recursos.php", ("id_usuario", id));

        var compra = await Post("comprar_recurso.php", ("idUsuario", id), ("id_usuario", id), ("idItem", "10"), ("unidades", "1"));
        Assert.True((bool)compra["ok"]);
        Assert.Equal((int)antes["oro"] - (int)compra["precio"], (int)compra["oro"]);
        Assert.Equal((int)compra["cantidad"], (int)compra["stock_balas"]["2"]);

        var caro = await Post("comprar_recurso.php", ("idUsuario", id), ("id_usuario", id), ("idItem", "10"), ("unidades", "1000"));
        Assert.False((bool)caro["ok"]);
        Assert.Equal((int)compra["oro"], (int)(await Post("get_recursos.php", ("id_usuario", id)))["oro"]);
    }

    [Fact]
    public async Task PujaSuperadaDevuelveElOroAlLiderAnterior()
    {
        await Registrar("ana", "ana@mar.com");
        await Registrar("luis", "luis@mar.com");
        string a = ((int)(await Login("ana", "clave1"))["id"]).ToString(), b = ((int)(await Login("luis", "clave1"))["id"]).ToString();
        int oroAna = (int)(await Post("get_recursos.php", ("id_usuario", a)))["oro"];

        Assert.Equal("ganando", (string)(await Post("pujar_subasta.php", ("idUsuario", a), ("loteId", "2"), ("monto", "2500")))["tipo"]);
        Assert.Equal(oroAna - 2500, (int)(await Post("get_recursos.php", ("id_usuario", a)))["oro"]);
        Assert.Equal("fallida", (string)(await Post("pujar_subasta.php", ("idUsuario", b), ("loteId", "2"), ("monto", "2500")))["tipo"]);
        Assert.Equal("ganando", (string)(await Post("pujar_subasta.php", ("idUsuario", b), ("loteId", "2"), ("monto", "3000")))["tipo"]);
        Assert.Equal(oroAna, (int)(await Post("get_recursos.php", ("id_usuario", a)))["oro"]);
    }

    [Fact]
    public async Task CofreGastaUnaLlaveYSinLlaveNoSeAbre()
    {
        await Registrar("ana", "ana@mar.com");
        string id = ((int)(await Login("ana", "clave1"))["id"]).ToString();
        var abierto = await Post("asignar_recompensa_cofre.php", ("id_usuario", id), ("evento", "0"));
        Assert.True((bool)abierto["ok"]);
        Assert.Equal(0, (int)abierto["llaves"]);
        Assert.False((bool)(await Post("asignar_recompensa_cofre.php", ("id_usuario", id), ("evento", "0")))["ok"]);
    }
}
