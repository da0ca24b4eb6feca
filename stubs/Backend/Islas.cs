// Parte del sustituto del servicio web PHP del juego: islas de clan (torres, reparación, daño por clan y conquista).
using System.Text.Json.Nodes;
using static Backend.Estado;

namespace Backend;

public sealed class Torre
{
    public int Nivel, Hp, HpInicio;
    public bool Reparando;
    public DateTime RepDesde;
}

public sealed class Isla
{
    public string Mapa;
    public int ClanId;
    public readonly Dictionary<int, Torre> Torres = new();
    public readonly Dictionary<int, DateTime> Cooldown = new();
    public readonly Dictionary<int, long> Danio = new();
}

public static class Islas
{
    const int Slots = 12;

    public static void Mapear(Rutas r)
    {
        r.Get("islas_obtener", (e, p) => e.IslasPorMapa.TryGetValue(p.S("mapa"), out var i) ? EstadoIsla(e, i) : Fallo("Este mapa no tiene isla."));
        r.Post("islas_accion", Accion);
    }

    static int Coste(Estado e, string k) => Int(e.Datos["torres"]?["costes"]?[k]);
    static int SegundosReparacion(Estado e) => Math.Max(1, Int(e.Datos["torres"]?["reparacion_seg"], 2700));

    /// <summary>Segundos totales de una reparación: la vida completa tarda reparacion_seg.</summary>
    static int SegTotal(Estado e, Torre t) => Math.Max(1, SegundosReparacion(e) * (e.TorreStat(t.Nivel, "hp") - t.HpInicio) / Math.Max(1, e.TorreStat(t.Nivel, "hp")));

    static void AvanzarReparacion(Estado e, Torre t)
    {
        if (!t.Reparando) return;
        int max = e.TorreStat(t.Nivel, "hp"), total = SegTotal(e, t);
        double pasado = (DateTime.UtcNow - t.RepDesde).TotalSeconds;
        if (pasado >= total) { t.Hp = max; t.Reparando = false; }
        else t.Hp = t.HpInicio + (int)((max - t.HpInicio) * pasado / total);
    }

    static JsonObject EstadoIsla(Estado e, Isla isla)
    {
        var ahora = DateTime.UtcNow;
        var torres = new JsonArray();
        foreach (var (slot, t) in isla.Torres.OrderBy(kv => kv.Key))
        {
            AvanzarReparacion(e, t);
            int total = t.Reparando ? SegTotal(e, t) : 0;
            var stats = e.Datos["torres"]?["niveles"]?[t.Nivel.ToString()];
            torres.Add(new JsonObject
            {
                ["slot"] = slot, ["nivel"] = t.Nivel, ["hp"] = t.Hp, ["hp_max"] = Int(stats?["hp"]), ["danio"] = Int(stats?["danio"]),
                ["rango"] = Num(stats?["rango"]), ["cadencia"] = Num(stats?["cadencia"]), ["reparando"] = t.Reparando,
                ["reparando_hp_inicio"] = t.HpInicio, ["reparacion_seg_total"] = total,
                ["reparacion_seg_restantes"] = t.Reparando ? Math.Max(0, total - (int)(ahora - t.RepDesde).TotalSeconds) : 0,
            });
        }
        var cooldowns = new JsonArray();
        foreach (var (slot, hasta) in isla.Cooldown)
            if (hasta > ahora) cooldowns.Add(new JsonObject { ["slot"] = slot, ["cooldown_seg"] = (int)Math.Ceiling((hasta - ahora).TotalSeconds) });
        return new JsonObject
        {
            ["ok"] = true, ["clan_id"] = isla.ClanId, ["clan_tag"] = e.Clanes.TryGetValue(isla.ClanId, out var k) ? k.Tag : "",
            ["stats_niveles"] = e.Datos["torres"]?["niveles"]?.DeepClone(), ["cooldowns"] = cooldowns, ["torres"] = torres,
        };
    }

    static object Accion(Estado e, Peticion p)
    {
        if (!e.IslasPorMapa.TryGetValue(p.S("mapa"), out var isla)) return Fallo("Este mapa no tiene isla.");
        int slot = p.I("slot", -1);
        isla.Torres.TryGetValue(slot, out var t);
        switch (p.S("accion"))
        {
            case "sumar_danio":
                if (t == null) return Fallo("No hay torre en ese slot.");
                t.Hp = Math.Clamp(p.I("hp"), 0, e.TorreStat(t.Nivel, "hp"));
                t.Reparando = false;
                if (p.I("clan_id") > 0) isla.Danio[p.I("clan_id")] = isla.Danio.GetValueOrDefault(p.I("clan_id")) + Math.Max(0, p.I("danio"));
                if (t.Hp <= 0)
                {
                    isla.Torres.Remove(slot);
                    isla.Cooldown[slot] = DateTime.UtcNow.AddSeconds(Int(e.Datos["torres"]?["cooldown_slot_seg"], 600));
                }
                return Ok();
            case "resolver":
            {
                if (isla.Torres.Values.Any(x => x.Hp > 0) && p.I("forzar") != 1) return Fallo("Aún quedan torres en pie.");
                int ganador = p.I("clan_ganador");
                if (ganador <= 0 && isla.Danio.Count > 0) ganador = isla.Danio.OrderByDescending(kv => kv.Value).First().Key;
                if (e.Clanes.ContainsKey(ganador))
                {
                    isla.ClanId = ganador;
                    isla.Torres.Clear();
                }
                isla.Danio.Clear();
                var r = Ok();
                r["clan_id"] = isla.ClanId;
                r["clan_tag"] = e.Clanes.TryGetValue(isla.ClanId, out var k) ? k.Tag : "";
                return r;
            }
        }

        var c = e.Cuenta(p.IdUsuario);
        var clan = Clanes.ClanDe(e, c);
        if (clan == null || clan.Id != isla.ClanId) return Fallo("Tu clan no es dueño de esta isla.");
        if (c.Rango is not ("lider" or "colider")) return Fallo("Solo el líder o colíder pueden gestionar torres.");
        if (slot < 0 || slot >= Slots) return Fallo("Slot no válido.");
        string msg;
        int coste;
        switch (p.S("accion"))
        {
            case "colocar":
                if (t != null) return Fallo("Ese slot ya tiene torre.");
                if (isla.Cooldown.TryGetValue(slot, out var cd) && cd > DateTime.UtcNow) return Fallo("Ese slot está en espera tras ser destruido.");
                coste = Coste(e, "colocar");
                if (clan.Oro < coste) return Fallo($"La caja del clan necesita {coste:N0} de oro.");
                isla.Torres[slot] = new Torre { Nivel = 1, Hp = e.TorreStat(1, "hp") };
                msg = "Torre colocada.";
                break;
            case "reparar":
                if (t == null) return Fallo("No hay torre en ese slot.");
                AvanzarReparacion(e, t);
                if (t.Reparando) return Fallo("Esa torre ya se está reparando.");
                if (t.Hp >= e.TorreStat(t.Nivel, "hp")) return Fallo("La torre tiene la vida completa.");
                coste = Coste(e, "reparar");
                if (clan.Oro < coste) return Fallo($"La caja del clan necesita {coste:N0} de oro.");
                t.Reparando = true;
                t.HpInicio = t.Hp;
                t.RepDesde = DateTime.UtcNow;
                msg = "Reparación iniciada.";
                break;
            case "mejorar":
                if (t == null) return Fallo("No hay torre en ese slot.");
                if (t.Nivel >= 3) return Fallo("La torre ya está al nivel máximo.");
                coste = Coste(e, "mejorar_" + (t.Nivel + 1));
                if (clan.Oro < coste) return Fallo($"La caja del clan necesita {coste:N0} de oro.");
                AvanzarReparacion(e, t);
                t.Hp += e.TorreStat(t.Nivel + 1, "hp") - e.TorreStat(t.Nivel, "hp");
                t.Nivel++;
                t.HpInicio = t.Hp;
                t.RepDesde = DateTime.UtcNow;
                msg = $"Torre mejorada a nivel {t.Nivel}.";
                break;
            default:
                return Fallo("Acción desconocida.");
        }
        clan.Oro -= coste;
        var res = Ok(msg);
        res["estado"] = EstadoIsla(e, isla);
        return res;
    }
}
