// Parte del sustituto del servicio web PHP del juego: estado en memoria (catálogo del archivo de datos, cuentas, clanes…).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Backend;

public sealed class Cuenta
{
    public int Id;
    public string Usuario, Correo, Hash;
    public bool PasswordTemporal, Baneado, KickPendiente;
    public DateTime SilenciadoHasta, UltimoLatido, CreadaEn = DateTime.UtcNow;
    public readonly Dictionary<string, int> R = new();
    public readonly Dictionary<int, int> Stock = new();
    public readonly Dictionary<string, DateTime> Hasta = new();
    public readonly Dictionary<string, int> Habilidades = new();
    public readonly string[] Cubiertas = new string[8];
    public readonly HashSet<int> ElitesGanadas = new();
    public int Elite = 1, Diseno, VidaActual, NivelDesbloqueado = 1, ClanId, MuertesBono;
    public long DanioTotal;
    public string Rango = "", Mapa = "", MapaVista = "", Version = "";
    public float X, Y;
    public readonly List<JsonObject> Registros = new();
    public readonly Dictionary<string, EstadoMision> Misiones = new();
    public long CicloMisiones = -1;
    public EstadoMision MisionNivel = new() { Estado = "" };
    public readonly Dictionary<string, long> TemporadaProgreso = new();
    public readonly Dictionary<string, int> TemporadaReclamadas = new();
    public readonly List<string> AvisosSubasta = new();

    public int Get(string k) => R.TryGetValue(k, out int n) ? n : 0;
    public void Sumar(string k, int n) => R[k] = Math.Max(0, Get(k) + n);
    public bool EnLinea => (DateTime.UtcNow - UltimoLatido).TotalSeconds < 30;
}

public sealed class EstadoMision
{
    public string Estado = "disponible", Mapa = "";
    public int Progreso, NivelRef;
    public DateTime CancelHasta;
    public JsonArray Puntos = new();
    public readonly Dictionary<string, int> Partes = new();
}

public sealed class Estado
{
    /// <summary>Columnas de recurso de la cuenta (las de la tabla de usuarios del PHP).</summary>
    public static readonly string[] Columnas = { "oro", "perlas", "exp", "pel", "mojos", "llaves", "llaves_evento", "velocidad",
        "bala_fuego", "bala_luminosa", "cohete", "bala_reparadora", "polvora", "placas", "reparar", "arpon_bronce", "arpon_plata", "arpon_oro" };
    static readonly HashSet<string> Municion = new(Columnas.Skip(8));
    /// <summary>Beneficios con caducidad: se compran o ganan en días.</summary>
    public static readonly string[] Temporales = { "vip", "cubierta_caldero", "cubierta_huesos", "buff_hp_bono" };

    public readonly object Cerrojo = new();
    public readonly JsonObject Datos;
    public readonly string Host;
    public readonly int PuertoJuego;
    public readonly Random Azar = new();
    public readonly DateTime Inicio = DateTime.UtcNow;
    public readonly Dictionary<int, Cuenta> Cuentas = new();
    public readonly Dictionary<int, Clan> Clanes = new();
    public readonly Dictionary<string, Isla> IslasPorMapa = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<JsonObject> Avisos = new(), Chat = new();
    public readonly Dictionary<int, string> AlmirantesVivos = new();
    public int SigCuenta = 1, SigClan = 1, SigAviso = 1, SigAnuncio = 1, MundoReset;
    public long ReinicioEn;
    public Subasta Subasta;
    public bool EventoActivo;
    public DateTime EventoFin;
    public string EventoComando, EventoMensaje = "", EventoDefinicion = "";

    public Estado(string archivo, string host, int puertoJuego)
    {
        Datos = JsonNode.Parse(File.ReadAllText(archivo)).AsObject();
        bool loopback = string.IsNullOrWhiteSpace(host) || host == "localhost" || (System.Net.IPAddress.TryParse(host, out var ip) && (System.Net.IPAddress.IsLoopback(ip) || ip.Equals(System.Net.IPAddress.Any)));
        Host = loopback ? System.Net.Dns.GetHostName() : host;
        PuertoJuego = puertoJuego > 0 ? puertoJuego : Int(Ajuste("puerto_juego"), 7777);
        foreach (var isla in Lista("islas"))
        {
            var i = new Isla { Mapa = Str(isla["mapa"]) };
            foreach (var s in isla["torres_iniciales"]?.AsArray() ?? new JsonArray())
                i.Torres[Int(s)] = new Torre { Nivel = 1, Hp = TorreStat(1, "hp") };
            IslasPorMapa[i.Mapa] = i;
        }
    }

    // ---- lectura del catálogo ----
    public JsonNode Ajuste(string k) => Datos["ajustes"]?[k];
    public JsonArray Lista(string k) => Datos[k] as JsonArray ?? new JsonArray();
    public JsonObject Copia(string k) => Datos[k]?.DeepClone() as JsonObject ?? new JsonObject();
    public JsonArray CopiaLista(string k) => Lista(k).DeepClone().AsArray();
    public JsonNode BuscarPorId(string lista, int id) => Lista(lista).FirstOrDefault(n => Int(n["id"]) == id);
    public int TorreStat(int nivel, string k) => Int(Datos["torres"]?["niveles"]?[nivel.ToString()]?[k]);

    public static int Int(JsonNode n, int def = 0)
    {
        if (n is not JsonValue v) return def;
        if (v.TryGetValue(out int i)) return i;
        if (v.TryGetValue(out double d)) return (int)d;
        if (v.TryGetValue(out bool b)) return b ? 1 : 0;
        return v.TryGetValue(out string s) && int.TryParse(s, out i) ? i : def;
    }

    public static double Num(JsonNode n, double def = 0) =>
        n is JsonValue v && v.TryGetValue(out double d) ? d : def;

    public static string Str(JsonNode n, string def = "") =>
        n is JsonValue v && v.TryGetValue(out string s) ? s : (n == null ? def : n.ToJsonString());

    // ---- cuentas ----
    public Cuenta Cuenta(int id) => Cuentas.TryGetValue(id, out var c) ? c : null;
    public Cuenta PorNombre(string u) => Cuentas.Values.FirstOrDefault(c => string.Equals(c.Usuario, u, StringComparison.OrdinalIgnoreCase));

    public static string Hashear(string password)
    {
        byte[] sal = RandomNumberGenerator.GetBytes(16);
        byte[] h = Rfc2898DeriveBytes.Pbkdf2(password, sal, 100_000, HashAlgorithmName.SHA256, 32);
        return "pbkdf2$100000$" + Convert.ToBase64String(sal) + "$" + Convert.ToBase64String(h);
    }

    public static bool Verificar(string password, string guardado)
    {
        string[] p = (guardado ?? "").Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2") return false;
        byte[] esperado = Convert.FromBase64String(p[3]);
        byte[] h = Rfc2898DeriveBytes.Pbkdf2(password ?? "", Convert.FromBase64String(p[2]), int.Parse(p[1]), HashAlgorithmName.SHA256, esperado.Length);
        return CryptographicOperations.FixedTimeEquals(h, esperado);
    }

    public void Registrar(Cuenta c, string descripcion, string razon, string ip = "")
    {
        c.Registros.Add(new JsonObject { ["fecha"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["descripcion"] = descripcion, ["razon"] = razon, ["ip"] = ip });
        if (c.Registros.Count > 300) c.Registros.RemoveAt(0);
    }

    // ---- niveles y élite ----
    public int NivelPorExp(int exp)
    {
        int nivel = 1;
        var t = Lista("exp_niveles");
        for (int i = 0; i < t.Count && exp >= Int(t[i]); i++) nivel = i + 1;
        return nivel;
    }

    public int Nivel(Cuenta c) => Math.Max(1, Math.Min(c.NivelDesbloqueado, NivelPorExp(c.Get("exp"))));

    /// <summary>Rango élite: el barco normal de más PEL requerido que la cuenta alcanza.</summary>
    public int EliteDesdePel(int pel)
    {
        int elite = 1, mejor = -1;
        foreach (var el in Lista("elites"))
        {
            int req = Int(el["pel_requerido"]);
            if (Int(el["es_especial"]) == 0 && Int(el["solo_ganado"]) == 0 && req <= pel && req > mejor) { mejor = req; elite = Int(el["id"]); }
        }
        return elite;
    }

    public JsonNode EliteDe(Cuenta c) => BuscarPorId("elites", c.Diseno > 0 ? c.Diseno : c.Elite) ?? BuscarPorId("elites", 1);

    // ---- recursos ----
    /// <summary>Instantánea R de recursos (la que leen SessionManager y los HUD).</summary>
    public JsonObject Recursos(Cuenta c, bool municion = true)
    {
        var o = new JsonObject();
        foreach (var k in Columnas)
            if (municion || !Municion.Contains(k)) o[k] = c.Get(k);
        if (municion)
        {
            var sb = new JsonObject();
            foreach (var kv in c.Stock) sb[kv.Key.ToString()] = kv.Value;
            o["stock_balas"] = sb;
        }
        foreach (var t in Temporales) o[t] = Beneficio(c, t);
        return o;
    }

    /// <summary>Copia R dentro de una respuesta (formato «oro + R»).</summary>
    public JsonObject ConRecursos(JsonObject r, Cuenta c)
    {
        foreach (var kv in Recursos(c)) r[kv.Key] = kv.Value?.DeepClone();
        return r;
    }

    public JsonObject Beneficio(Cuenta c, string clave)
    {
        var ahora = DateTime.UtcNow;
        if (!c.Hasta.TryGetValue(clave, out var h) || h <= ahora) return new JsonObject { ["activo"] = false };
        var o = Datos["beneficios"]?[clave]?.DeepClone() as JsonObject ?? new JsonObject();
        var resto = h - ahora;
        o["activo"] = true;
        o["hasta"] = h.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        o["restante_seg"] = (int)resto.TotalSeconds;
        o["dias_restantes"] = (int)Math.Ceiling(resto.TotalDays);
        return o;
    }

    public static string Normalizar(string col)
    {
        string c = (col ?? "").Trim().ToLowerInvariant();
        return c switch
        {
            "bala_reparar" or "bala_de_reparar" => "bala_reparadora",
            "kit_reparacion" or "kit_reparar" => "reparar",
            "cohetes" => "cohete",
            "llave" => "llaves",
            "llave_evento" => "llaves_evento",
            "placa" => "placas",
            "mojo" => "mojos",
            _ => c,
        };
    }

    /// <summary>Entrega un recurso: columna, stock de un tipo de bala (bala_tipo_N), días de un beneficio o una cubierta.</summary>
    public bool Dar(Cuenta c, string recurso, int cantidad)
    {
        recurso = Normalizar(recurso);
        if (recurso.StartsWith("bala_tipo_") && int.TryParse(recurso[10..], out int tipo) && BuscarPorId("tipos_bala", tipo) != null)
        {
            c.Stock[tipo] = Math.Max(0, (c.Stock.TryGetValue(tipo, out int n) ? n : 0) + cantidad);
            return true;
        }
        if (Temporales.Contains(recurso))
        {
            var desde = c.Hasta.TryGetValue(recurso, out var h) && h > DateTime.UtcNow ? h : DateTime.UtcNow;
            c.Hasta[recurso] = desde.AddDays(cantidad);
            return true;
        }
        if (recurso is "cubierta_oro" or "cubierta_perla")
        {
            // Una ranura por unidad: libre, o (perla) una de oro que mejora; sin sitio para todas, nada.
            int sitio = c.Cubiertas.Count(x => x == null || (recurso == "cubierta_perla" && x == "oro"));
            if (cantidad < 1 || sitio < cantidad) return false;
            for (int i = 0; i < cantidad; i++)
            {
                int libre = Array.IndexOf(c.Cubiertas, null);
                if (libre < 0) libre = Array.IndexOf(c.Cubiertas, "oro");
                c.Cubiertas[libre] = recurso[9..];
            }
            return true;
        }
        if (!Columnas.Contains(recurso)) return false;
        c.Sumar(recurso, cantidad);
        if (recurso == "pel") c.Elite = Math.Max(c.Elite, EliteDesdePel(c.Get("pel")));
        return true;
    }

    /// <summary>Sortea una fila {recurso, min, max, peso, desc} de una tabla de premios.</summary>
    public (string recurso, int cantidad, string desc) Sortear(JsonArray tabla)
    {
        int total = tabla.Sum(f => Math.Max(0, Int(f["peso"], 1)));
        int tiro = Azar.Next(Math.Max(1, total));
        foreach (var f in tabla)
        {
            tiro -= Math.Max(0, Int(f["peso"], 1));
            if (tiro < 0)
                return (Str(f["recurso"]), Azar.Next(Int(f["min"], 1), Int(f["max"], 1) + 1), Str(f["desc"], Str(f["recurso"])));
        }
        return ("", 0, "");
    }

    /// <summary>Bloque de actualización forzada cuando la versión del cliente es menor que version_minima.</summary>
    public JsonObject BloqueActualizacion(string version)
    {
        string minima = Str(Ajuste("version_minima"));
        if (minima == "" || CompararVersion(version, minima) >= 0) return null;
        return new JsonObject
        {
            ["actualizacion"] = true, ["codigo"] = "actualizacion", ["version_minima"] = minima,
            ["mensaje"] = Str(Ajuste("mensaje_actualizacion"), "Hay una nueva versión. Debes actualizar el juego."),
            ["url_pagina"] = Str(Ajuste("url_pagina")), ["url_windows"] = Str(Ajuste("url_windows")),
            ["url_android"] = Str(Ajuste("url_android")), ["url_ios"] = Str(Ajuste("url_ios")),
        };
    }

    public static int CompararVersion(string a, string b)
    {
        string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int.TryParse(i < x.Length ? x[i] : "0", out int m);
            int.TryParse(i < y.Length ? y[i] : "0", out int n);
            if (m != n) return m.CompareTo(n);
        }
        return 0;
    }

    public static JsonObject Fallo(string mensaje) => new() { ["ok"] = false, ["status"] = "error", ["mensaje"] = mensaje };
    public static JsonObject Ok(string mensaje = "") => new() { ["ok"] = true, ["status"] = "success", ["mensaje"] = mensaje };
    public static long Unix(DateTime t) => new DateTimeOffset(t).ToUnixTimeSeconds();
}
