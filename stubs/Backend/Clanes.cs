// Parte del sustituto del servicio web PHP del juego: clanes (estado, solicitudes, rangos, anuncios, caja y relaciones).
using System.Text.Json.Nodes;
using static Backend.Estado;

namespace Backend;

public sealed class Clan
{
    public int Id, Oro, Perlas;
    public string Tag, Nombre;
    public readonly List<int> Solicitudes = new();
    public readonly List<JsonObject> Anuncios = new();
    public readonly HashSet<int> Aliados = new(), Enemigos = new();
}

public static class Clanes
{
    static readonly string[] RangosAsignables = { "colider", "veterano", "miembro" };

    public static void Mapear(Rutas r)
    {
        r.Get("clan_obtener", (e, p) => Recursos.ConCuenta(e, p, c => Instantanea(e, c, p.I("ultimo_anuncio"))));
        r.Post("clan_accion", Accion);
    }

    public static Clan ClanDe(Estado e, Cuenta c) => c != null && e.Clanes.TryGetValue(c.ClanId, out var k) ? k : null;
    static List<Cuenta> Miembros(Estado e, Clan k) => e.Cuentas.Values.Where(c => c.ClanId == k.Id).OrderBy(c => c.Id).ToList();
    static bool Oficial(Cuenta c) => c.Rango is "lider" or "colider";
    static int MaxMiembros(Estado e) => Int(e.Ajuste("max_miembros_clan"), 75);

    static JsonArray Relaciones(Estado e, IEnumerable<int> ids) => new(ids.Where(e.Clanes.ContainsKey)
        .Select(id => (JsonNode)new JsonObject { ["id"] = id, ["tag"] = e.Clanes[id].Tag, ["nombre"] = e.Clanes[id].Nombre }).ToArray());

    /// <summary>Instantánea del clan del jugador; solo los anuncios posteriores a ultimoAnuncio.</summary>
    static JsonObject Instantanea(Estado e, Cuenta c, int ultimoAnuncio)
    {
        var k = ClanDe(e, c);
        var r = new JsonObject
        {
            ["ok"] = true, ["en_clan"] = k != null, ["clan_id"] = k?.Id ?? 0, ["coste_crear"] = Int(e.Ajuste("coste_crear_clan"), 300000),
            ["recursos"] = e.Recursos(c),
        };
        if (k == null) return r;
        r["tag"] = k.Tag; r["nombre"] = k.Nombre; r["rango"] = c.Rango;
        r["alianzas"] = Relaciones(e, k.Aliados);
        r["enemigos"] = Relaciones(e, k.Enemigos);
        r["anuncios"] = new JsonArray(k.Anuncios.Where(a => Int(a["id"]) > ultimoAnuncio).Select(a => a.DeepClone()).ToArray());
        r["oro"] = k.Oro; r["perlas"] = k.Perlas;
        r["miembros"] = new JsonArray(Miembros(e, k).Select(m => (JsonNode)new JsonObject
        { ["id"] = m.Id, ["usuario"] = m.Usuario, ["rango"] = m.Rango, ["en_linea"] = m.EnLinea }).ToArray());
        r["max_miembros"] = MaxMiembros(e);
        r["beneficio"] = Str(e.Ajuste("beneficio_clan"));
        r["solicitudes"] = new JsonArray(Oficial(c) ? k.Solicitudes.Select(id => (JsonNode)new JsonObject
        { ["id"] = id, ["id_usuario"] = id, ["usuario"] = e.Cuenta(id)?.Usuario ?? "" }).ToArray() : Array.Empty<JsonNode>());
        return r;
    }

    static void Disolver(Estado e, Clan k)
    {
        foreach (var m in Miembros(e, k)) { m.ClanId = 0; m.Rango = ""; }
        foreach (var otro in e.Clanes.Values) { otro.Aliados.Remove(k.Id); otro.Enemigos.Remove(k.Id); }
        foreach (var isla in e.IslasPorMapa.Values.Where(i => i.ClanId == k.Id)) isla.ClanId = 0;
        e.Clanes.Remove(k.Id);
    }

    static void Unir(Estado e, Clan k, Cuenta c, string rango)
    {
        c.ClanId = k.Id;
        c.Rango = rango;
        foreach (var otro in e.Clanes.Values) otro.Solicitudes.Remove(c.Id);
    }

    static object Accion(Estado e, Peticion p) => Recursos.ConCuenta(e, p, c =>
    {
        var k = ClanDe(e, c);
        string accion = p.S("accion"), msg;
        var objetivo = e.Cuenta(p.Tiene("id_usuario_objetivo") ? p.I("id_usuario_objetivo") : p.I("id_objetivo"));
        bool objetivoEnClan = k != null && objetivo != null && objetivo.ClanId == k.Id;
        if (accion is not ("buscar" or "solicitar" or "crear") && k == null) return Fallo("No estás en un clan.");
        switch (accion)
        {
            case "buscar":
            {
                string tag = p.S("tag"), nombre = p.S("nombre");
                var encontrados = e.Clanes.Values.Where(x => (tag != "" && x.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
                    || (nombre != "" && x.Nombre.Contains(nombre, StringComparison.OrdinalIgnoreCase))).Take(30);
                var r = Instantanea(e, c, 0);
                r["resultados"] = new JsonArray(encontrados.Select(x => (JsonNode)new JsonObject
                { ["id"] = x.Id, ["tag"] = x.Tag, ["nombre"] = x.Nombre, ["piratas"] = Miembros(e, x).Count, ["oro"] = x.Oro }).ToArray());
                return r;
            }
            case "solicitar":
            {
                if (k != null) return Fallo("Ya estás en un clan.");
                if (!e.Clanes.TryGetValue(p.I("clan_id"), out var destino)) return Fallo("Ese clan no existe.");
                if (Miembros(e, destino).Count >= MaxMiembros(e)) return Fallo("Ese clan está lleno.");
                if (!destino.Solicitudes.Contains(c.Id)) destino.Solicitudes.Add(c.Id);
                msg = $"Solicitud enviada a [{destino.Tag}].";
                break;
            }
            case "crear":
            {
                if (k != null) return Fallo("Ya estás en un clan.");
                string nombre = p.S("nombre"), tag = p.S("tag").ToUpperInvariant();
                int coste = Int(e.Ajuste("coste_crear_clan"), 300000);
                if (nombre.Length < 3 || nombre.Length > 24) return Fallo("El nombre debe tener de 3 a 24 caracteres.");
                if (tag.Length != 3 || !tag.All(char.IsLetterOrDigit)) return Fallo("El tag debe tener 3 letras o números.");
                if (e.Clanes.Values.Any(x => x.Tag == tag || x.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase))) return Fallo("Ese nombre o tag ya existe.");
                if (c.Get("oro") < coste) return Fallo($"Necesitas {coste:N0} de oro para crear un clan.");
                c.Sumar("oro", -coste);
                k = new Clan { Id = e.SigClan++, Tag = tag, Nombre = nombre };
                e.Clanes[k.Id] = k;
                Unir(e, k, c, "lider");
                msg = $"Clan [{tag}] {nombre} creado.";
                break;
            }
            case "anunciar":
            {
                string texto = p.S("texto");
                if (!Oficial(c)) return Fallo("Solo el líder o colíder pueden anunciar.");
                if (texto == "" || texto.Length > 300) return Fallo("El anuncio debe tener de 1 a 300 caracteres.");
                k.Anuncios.Add(new JsonObject { ["id"] = e.SigAnuncio++, ["autor"] = c.Usuario, ["texto"] = texto, ["creado"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") });
                if (k.Anuncios.Count > 50) k.Anuncios.RemoveAt(0);
                msg = "Anuncio publicado.";
                break;
            }
            case "salir":
            {
                if (c.Rango == "lider")
                {
                    var sucesor = Miembros(e, k).FirstOrDefault(m => m.Rango == "colider");
                    if (sucesor == null) { Disolver(e, k); msg = "Saliste y el clan se eliminó."; break; }
                    sucesor.Rango = "lider";
                }
                c.ClanId = 0;
                c.Rango = "";
                msg = "Saliste del clan.";
                break;
            }
            case "disolver":
                if (c.Rango != "lider") return Fallo("Solo el líder puede eliminar el clan.");
                Disolver(e, k);
                msg = "Clan eliminado.";
                break;
            case "donar":
            {
                int oro = Math.Max(0, p.I("oro")), perlas = Math.Max(0, p.I("perlas"));
                if (e.Nivel(c) < 5) return Fallo("Las donaciones requieren nivel 5 o superior.");
                if (oro + perlas <= 0) return Fallo("Indica cuánto donar.");
                if (c.Get("oro") < oro || c.Get("perlas") < perlas) return Fallo("No tienes tanto para donar.");
                c.Sumar("oro", -oro); c.Sumar("perlas", -perlas);
                k.Oro += oro; k.Perlas += perlas;
                msg = $"Donaste {oro:N0} oro y {perlas:N0} perlas.";
                break;
            }
            case "relacion":
            {
                if (!Oficial(c)) return Fallo("Solo el líder o colíder pueden cambiar relaciones.");
                var otro = e.Clanes.Values.FirstOrDefault(x => x.Tag.Equals(p.S("tag"), StringComparison.OrdinalIgnoreCase));
                if (otro == null || otro == k) return Fallo("Clan no encontrado.");
                string tipo = p.S("tipo");
                if (tipo is not ("alianza" or "enemigo" or "ninguna")) return Fallo("Relación no válida.");
                k.Aliados.Remove(otro.Id); k.Enemigos.Remove(otro.Id);
                if (tipo == "alianza") k.Aliados.Add(otro.Id);
                if (tipo == "enemigo") k.Enemigos.Add(otro.Id);
                msg = $"Relación con [{otro.Tag}]: {tipo}.";
                break;
            }
            case "aceptar":
            case "rechazar":
            {
                if (!Oficial(c)) return Fallo("Solo el líder o colíder pueden gestionar solicitudes.");
                if (objetivo == null || !k.Solicitudes.Remove(objetivo.Id)) return Fallo("Esa solicitud ya no existe.");
                if (accion == "rechazar") { msg = "Solicitud rechazada."; break; }
                if (objetivo.ClanId != 0) return Fallo("Ese pirata ya está en otro clan.");
                if (Miembros(e, k).Count >= MaxMiembros(e)) return Fallo("El clan está lleno.");
                Unir(e, k, objetivo, "miembro");
                msg = $"{objetivo.Usuario} se unió al clan.";
                break;
            }
            case "expulsar":
                if (!objetivoEnClan || objetivo == c) return Fallo("Ese pirata no está en tu clan.");
                if (!(c.Rango == "lider" || (c.Rango == "colider" && objetivo.Rango is "veterano" or "miembro")))
                    return Fallo("No tienes rango para expulsar a ese pirata.");
                objetivo.ClanId = 0;
                objetivo.Rango = "";
                msg = $"{objetivo.Usuario} fue expulsado.";
                break;
            case "transferir_lider":
                if (c.Rango != "lider") return Fallo("Solo el líder puede transferir el liderazgo.");
                if (!objetivoEnClan || objetivo == c) return Fallo("Ese pirata no está en tu clan.");
                objetivo.Rango = "lider";
                c.Rango = "colider";
                msg = $"{objetivo.Usuario} es el nuevo líder.";
                break;
            case "rango":
            {
                string rango = p.S("rango");
                if (!objetivoEnClan || objetivo == c) return Fallo("Ese pirata no está en tu clan.");
                if (!RangosAsignables.Contains(rango)) return Fallo("Rango no válido.");
                bool puede = c.Rango == "lider" || (c.Rango == "colider" && objetivo.Rango is "veterano" or "miembro" && rango != "colider");
                if (!puede) return Fallo("No tienes rango para eso.");
                objetivo.Rango = rango;
                msg = $"{objetivo.Usuario} ahora es {rango}.";
                break;
            }
            default:
                return Fallo("Acción desconocida.");
        }
        var res = Instantanea(e, c, 0);
        res["mensaje"] = msg;
        return res;
    });
}
