using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

/// <summary>A test of the game's own code against the in-process web-service stand-in (its seed, with the test's tweaks): the
/// game's requests go to it through the API class's base URL; accounts are made on it and read back as the game reads them.</summary>
public abstract class ConServicio : Entorno
{
    protected readonly WebApplication backend;
    readonly HttpClient http = new HttpClient();
    readonly string datos = Path.Combine(Path.GetTempPath(), "datos-" + Guid.NewGuid().ToString("N") + ".json");

    protected ConServicio(Action<JsonNode> ajustar = null)
    {
        var d = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json")));
        ajustar?.Invoke(d);
        File.WriteAllText(datos, d.ToJsonString());
        backend = Backend.Servicio.Crear(0, archivoDatos: datos);
        backend.StartAsync().GetAwaiter().GetResult();
        PirateRealmsApi.SetBaseUrl(backend.Urls.First());
    }

    public override void Dispose()
    {
        PirateRealmsApi.SetBaseUrl("");
        base.Dispose();
        http.Dispose();
        backend.StopAsync().GetAwaiter().GetResult();
        backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
        File.Delete(datos);
    }

    /// <summary>A form POST to the service, as another program (a client, the admin panel) sends it; its JSON answer.</summary>
    protected JsonNode Post(string php, params (string campo, string valor)[] campos)
    {
        var cuerpo = new FormUrlEncodedContent(campos.Select(c => new KeyValuePair<string, string>(c.campo, c.valor)));
        string r = http.PostAsync(backend.Urls.First() + "/" + php, cuerpo).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
        try { return JsonNode.Parse(r); } catch (System.Text.Json.JsonException) { return JsonValue.Create(r); }
    }

    /// <summary>A GET to the service ("x.php?consulta"); its JSON answer.</summary>
    protected JsonNode Get(string consulta) =>
        JsonNode.Parse(http.GetStringAsync(backend.Urls.First() + "/" + consulta).GetAwaiter().GetResult());

    JsonNode Login(string usuario) => Post("login.php", ("usuario", usuario), ("password", "clave1"), ("version", Application.version));

    /// <summary>Signs the account up; its id.</summary>
    protected int Cuenta(string usuario)
    {
        Assert.Equal("ok", (string)Post("register.php", ("usuario", usuario), ("correo", usuario + "@mar.com"), ("password", "clave1"), ("version", Application.version))["status"]);
        return (int)Login(usuario)["id"];
    }

    /// <summary>The account's saved map, as the login gives it.</summary>
    protected string Mapa(string usuario) => (string)Login(usuario)["mapa"];

    /// <summary>A clan made in the service by a new account (its leader), with the gold the seed asks for; its id.</summary>
    protected int Clan(string lider, string tag)
    {
        int id = Cuenta(lider);
        Post("admin.php", ("accion", "aviso"), ("tipo", "premio"), ("id_usuario", id.ToString()), ("recurso", "oro"), ("cantidad", "300000"));
        return (int)Post("clan_accion.php", ("idUsuario", id.ToString()), ("accion", "crear"), ("nombre", "Clan " + tag), ("tag", tag))["clan_id"];
    }

    protected int Recurso(int id, string nombre) => (int)Post("get_recursos.php", ("id_usuario", id.ToString()))[nombre];

    protected static void Esperar(Func<bool> listo)
    {
        for (var fin = DateTime.Now.AddSeconds(60); !listo() && DateTime.Now < fin; Thread.Sleep(5)) Motor.Cuadro();
        Assert.True(listo(), "tiempo agotado");
    }
}
