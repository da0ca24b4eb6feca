// Parte del sustituto del servicio web PHP del juego: tienda de recursos y subasta por rondas (muelle).
using System.Text.Json.Nodes;
using static Backend.Estado;

namespace Backend;

public sealed class Subasta
{
    public int Ronda, Revision;
    public DateTime Fin;
    public readonly List<Lote> Lotes = new();
}

public sealed class Lote
{
    public JsonNode Def;
    public int LiderId, Monto, UltimoGanadorId, UltimoMonto;
    public string UltimoGanadorNombre = "";
    public readonly Dictionary<int, int> Ofertas = new();
}

public static class Tienda
{
    public static void Mapear(Rutas r)
    {
        r.Get("obtener_tienda_recursos", (e, p) => e.CopiaLista("tienda"));
        r.Post("comprar_recurso", Comprar);
        r.Get("obtener_subasta", (e, p) => EstadoSubasta(e, e.Cuenta(p.IdUsuario)));
        r.Post("pujar_subasta", Pujar);
    }

    /// <summary>unidades = número de paquetes del artículo (1 si no llega): se cobra precio × paquetes.</summary>
    static object Comprar(Estado e, Peticion p) => Recursos.ConCuenta(e, p, c =>
    {
        var item = e.BuscarPorId("tienda", p.I("idItem"));
        if (item == null) return Fallo("Ese artículo no existe.");
        int paquetes = Math.Clamp(p.I("unidades", 1), 1, 1000);
        string moneda = Str(item["moneda"], "oro") == "perlas" ? "perlas" : "oro";
        int precio = Int(item["precio"]) * paquetes, cantidad = Math.Max(1, Int(item["cantidad"], 1)) * paquetes;
        if (c.Get(moneda) < precio) return Fallo(moneda == "oro" ? "No tienes oro suficiente." : "No tienes perlas suficientes.");
        c.Sumar(moneda, -precio);
        if (!e.Dar(c, Str(item["columna_recurso"]), cantidad))
        {
            c.Sumar(moneda, precio);
            return Fallo("No se pudo entregar ese artículo.");
        }
        var r = e.ConRecursos(Ok("Compra exitosa"), c);
        r["cantidad"] = cantidad;
        r["precio"] = precio;
        return r;
    });

    /// <summary>Cierra la ronda vencida (entrega cada lote a su líder, cuyo oro ya se cobró al pujar) y abre la siguiente.</summary>
    static Subasta Avanzar(Estado e)
    {
        var s = e.Subasta;
        var ahora = DateTime.UtcNow;
        int segundos = Math.Max(10, Int(e.Datos["subasta"]?["segundos_ronda"], 120));
        if (s == null)
        {
            s = e.Subasta = new Subasta { Ronda = 1, Revision = 1, Fin = ahora.AddSeconds(segundos) };
            foreach (var def in e.Datos["subasta"]?["lotes"] as JsonArray ?? new JsonArray()) s.Lotes.Add(new Lote { Def = def });
            return s;
        }
        if (ahora < s.Fin) return s;
        foreach (var l in s.Lotes)
        {
            var ganador = e.Cuenta(l.LiderId);
            if (ganador != null)
            {
                int cant = Math.Max(1, Int(l.Def["cantidad"], 1));
                e.Dar(ganador, Str(l.Def["columna_recurso"]), cant);
                ganador.AvisosSubasta.Add($"¡Ganaste la subasta de {Str(l.Def["nombre"])} x{cant:N0} por {l.Monto:N0} oro!");   // el cliente lo anota en el registro al leerlo
            }
            l.UltimoGanadorId = l.LiderId;
            l.UltimoGanadorNombre = ganador?.Usuario ?? "";
            l.UltimoMonto = l.Monto;
            l.LiderId = l.Monto = 0;
            l.Ofertas.Clear();
        }
        s.Ronda++;
        s.Revision++;
        s.Fin = ahora.AddSeconds(segundos);
        return s;
    }

    static JsonObject EstadoSubasta(Estado e, Cuenta c)
    {
        var s = Avanzar(e);
        var lotes = new JsonArray();
        foreach (var l in s.Lotes)
        {
            var o = l.Def.DeepClone().AsObject();
            o["lider_id"] = l.LiderId;
            o["lider_nombre"] = e.Cuenta(l.LiderId)?.Usuario ?? "";
            o["monto"] = l.Monto;
            o["ultimo_ganador_id"] = l.UltimoGanadorId;
            o["ultimo_ganador_nombre"] = l.UltimoGanadorNombre;
            o["ultimo_monto"] = l.UltimoMonto;
            o["tu_oferta"] = c != null && l.Ofertas.TryGetValue(c.Id, out int mia) ? mia : 0;
            lotes.Add(o);
        }
        var r = new JsonObject
        {
            ["ok"] = true, ["lotes"] = lotes, ["segundos_restantes"] = Math.Max(0, (int)Math.Ceiling((s.Fin - DateTime.UtcNow).TotalSeconds)),
            ["revision"] = s.Revision, ["ronda_id"] = s.Ronda, ["huella"] = s.Ronda + "." + s.Revision,
        };
        if (c != null)
        {
            e.ConRecursos(r, c);
            r["avisos"] = new JsonArray(c.AvisosSubasta.Select(a => (JsonNode)a).ToArray());
            c.AvisosSubasta.Clear();
        }
        return r;
    }

    /// <summary>La puja cobra el oro al momento; al ser superado, el líder anterior recupera el suyo.</summary>
    static object Pujar(Estado e, Peticion p) => Recursos.ConCuenta(e, p, c =>
    {
        var s = Avanzar(e);
        var l = s.Lotes.FirstOrDefault(x => Int(x.Def["id"]) == p.I("loteId"));
        int monto = p.I("monto");
        string tipo, mensaje;
        if (l == null) { tipo = "fallida"; mensaje = "Ese lote ya no está en subasta."; }
        else if (monto < Int(l.Def["precio_minimo"], 1)) { tipo = "fallida"; mensaje = $"La puja mínima es {Int(l.Def["precio_minimo"], 1):N0} oro."; }
        else if (monto <= l.Monto) { tipo = "fallida"; mensaje = $"{e.Cuenta(l.LiderId)?.Usuario ?? "Otro pirata"} va ganando con {l.Monto:N0} oro."; }
        else
        {
            bool soyLider = l.LiderId == c.Id;
            int aPagar = soyLider ? monto - l.Monto : monto;
            if (c.Get("oro") < aPagar) { tipo = "fallida"; mensaje = "No tienes oro suficiente."; }
            else
            {
                if (!soyLider) e.Cuenta(l.LiderId)?.Sumar("oro", l.Monto);
                c.Sumar("oro", -aPagar);
                l.LiderId = c.Id;
                l.Monto = monto;
                l.Ofertas[c.Id] = monto;
                s.Revision++;
                tipo = soyLider ? "subida" : "ganando";
                mensaje = soyLider ? $"Subiste tu puja a {monto:N0} oro." : $"¡Vas ganando {Str(l.Def["nombre"])} con {monto:N0} oro!";
            }
        }
        var r = EstadoSubasta(e, c);
        r["tipo"] = tipo;
        r["mensaje"] = mensaje;
        return r;
    });
}
