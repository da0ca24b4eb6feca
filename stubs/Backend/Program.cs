// Parte del sustituto del servicio web PHP del juego: arranque, rutas y lectura/escritura de peticiones.
using System.Globalization;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

public static class Program
{
    /// <summary>dotnet run --project stubs/Backend -- --puerto 8080 [--host NOMBRE] [--puerto-juego 7777] [--datos datos.json]</summary>
    public static async Task Main(string[] args)
    {
        int puerto = 8080, puertoJuego = 0;
        string host = null, datos = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            switch (args[i])
            {
                case "--puerto": puerto = int.Parse(args[++i]); break;
                case "--host": host = args[++i]; break;
                case "--puerto-juego": puertoJuego = int.Parse(args[++i]); break;
                case "--datos": datos = args[++i]; break;
            }
        }
        var app = Servicio.Crear(puerto, host, puertoJuego, datos);
        await app.StartAsync();
        Console.WriteLine("[Backend] Escuchando en " + string.Join(", ", app.Urls));
        await app.WaitForShutdownAsync();
    }
}

/// <summary>Entrada pública: crea el servicio (sin arrancarlo). Puerto 0 = uno libre (ver app.Urls tras StartAsync).</summary>
public static class Servicio
{
    public static WebApplication Crear(int puerto, string host = null, int puertoJuego = 0, string archivoDatos = null)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, puerto));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var e = new Estado(archivoDatos ?? Path.Combine(AppContext.BaseDirectory, "datos.json"), host, puertoJuego);
        var r = new Rutas(app, e);
        Cuentas.Mapear(r);
        Recursos.Mapear(r);
        Tienda.Mapear(r);
        Clanes.Mapear(r);
        Islas.Mapear(r);
        Misiones.Mapear(r);
        Mundo.Mapear(r);
        Arte.Mapear(app);
        return app;
    }
}

/// <summary>Registra cada endpoint como /nombre.php; todo el estado se toca bajo un único cerrojo.</summary>
public sealed class Rutas
{
    public static readonly JsonSerializerOptions Opciones = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly WebApplication app;
    readonly Estado e;

    public Rutas(WebApplication app, Estado e) { this.app = app; this.e = e; }

    public void Get(string nombre, Func<Estado, Peticion, object> f) => Mapear("GET", nombre, f);
    public void Post(string nombre, Func<Estado, Peticion, object> f) => Mapear("POST", nombre, f);

    void Mapear(string metodo, string nombre, Func<Estado, Peticion, object> f)
    {
        app.MapMethods("/" + nombre + ".php", new[] { metodo }, async (HttpContext ctx) =>
        {
            var p = await Peticion.Leer(ctx);
            object r;
            lock (e.Cerrojo) r = f(e, p);
            if (r is JsonNode n)
            {
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(n.ToJsonString(Opciones));
            }
            else
            {
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                await ctx.Response.WriteAsync(r?.ToString() ?? "");
            }
        });
    }
}

/// <summary>Campos de la petición: query y formulario juntos (como $_REQUEST).</summary>
public sealed class Peticion
{
    readonly Dictionary<string, string> campos = new();
    public string Ip = "";
    public string Ruta = "";

    public static async Task<Peticion> Leer(HttpContext ctx)
    {
        var p = new Peticion { Ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "", Ruta = ctx.Request.Path };
        // A key repeated in the query or in the form ends up as all its values joined by commas,
        // which is what StringValues.ToString does. PHP's $_REQUEST instead keeps only the last
        // value of a repeated key that has no brackets. A form field still overrides a query field
        // with the same name, as with PHP's default request order of GET then POST.
        foreach (var q in ctx.Request.Query) p.campos[q.Key] = q.Value.ToString();
        if (ctx.Request.HasFormContentType)
            foreach (var f in await ctx.Request.ReadFormAsync()) p.campos[f.Key] = f.Value.ToString();
        foreach (var rv in ctx.Request.RouteValues) p.campos["ruta_" + rv.Key] = rv.Value?.ToString() ?? "";
        return p;
    }

    public bool Tiene(string k) => campos.ContainsKey(k);
    public string Crudo(string k) => campos.TryGetValue(k, out var s) ? s : "";
    public string S(string k) => Crudo(k).Trim();

    public int I(string k, int def = 0)
    {
        string s = S(k);
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return n;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (int)d : def;
    }

    public float F(string k, float def = 0f) =>
        float.TryParse(S(k), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : def;

    /// <summary>El juego manda el usuario como id_usuario o idUsuario según el endpoint.</summary>
    public int IdUsuario => Tiene("id_usuario") ? I("id_usuario") : I("idUsuario");

    public JsonNode Json(string k)
    {
        try { return JsonNode.Parse(Crudo(k)); } catch (JsonException) { return null; }
    }
}
