// Parte del sustituto del servicio web PHP del juego: recursos, munición, llaves, daño/PEL, premios, caldero, cubiertas y habilidades.
using System.Text.Json.Nodes;
using static Backend.Estado;

namespace Backend;

public static class Recursos
{
    public static void Mapear(Rutas r)
    {
        r.Post("get_recursos", (e, p) => ConCuenta(e, p, c => { var o = e.Recursos(c); o["ok"] = true; return o; }));
        r.Post("actualizar_bala_reparadora", (e, p) => Fijar(e, p, "bala_reparadora"));
        r.Post("actualizar_llaves", (e, p) => Fijar(e, p, "llaves"));
        r.Post("actualizar_reparar", (e, p) => Fijar(e, p, "reparar"));
        r.Post("actualizar_velocidad", (e, p) => Fijar(e, p, "velocidad"));
        r.Post("actualizar_municion_combate", ActualizarMunicion);
        r.Post("actualizar_vida_jugador", (e, p) => ConCuenta(e, p, c =>
        {
            c.VidaActual = Math.Max(0, p.I("vida_actual"));
            return Ok();
        }));
        r.Post("cargar_llaves", (e, p) => ConCuenta(e, p, c => new JsonObject { ["ok"] = true, ["llaves"] = c.Get("llaves"), ["llaves_evento"] = c.Get("llaves_evento") }));
        r.Post("registrar_danio", RegistrarDanio);
        r.Post("guardar_recompensa", SumarRecompensa);
        r.Post("recompensa", SumarRecompensa);
        r.Post("asignar_recompensa_brillo", (e, p) => ConCuenta(e, p, c => Premio(e, c, "brillo")));
        r.Post("asignar_recompensa_cofre", AbrirCofre);
        r.Post("asignar_recompensa_{tipo}", (e, p) => ConCuenta(e, p, c => Premio(e, c, p.S("ruta_tipo"))));
        r.Post("caldero_conjuro", Conjuro);
        r.Get("obtener_cubiertas", ObtenerCubiertas);
        r.Get("obtener_cubierta_caldero", (e, p) => ConCuenta(e, p, c => e.Beneficio(c, "cubierta_caldero")));
        r.Get("obtener_cubierta_huesos", (e, p) => ConCuenta(e, p, c => e.Beneficio(c, "cubierta_huesos")));
        r.Get("obtener_habilidades", (e, p) => ConCuenta(e, p, c =>
        {
            var n = new JsonObject();
            foreach (var kv in c.Habilidades) n[kv.Key] = kv.Value;
            return new JsonObject { ["ok"] = true, ["niveles"] = n };
        }));
        r.Post("mapa_bono_muerte", (e, p) => ConCuenta(e, p, c =>
        {
            c.MuertesBono++;
            e.Registrar(c, "Hundido en el mapa bono", "bono");
            return Ok();
        }));
    }

    public static object ConCuenta(Estado e, Peticion p, Func<Cuenta, object> f)
    {
        var c = e.Cuenta(p.IdUsuario);
        return c == null ? Fallo("Usuario no encontrado.") : f(c);
    }

    /// <summary>Guarda el contador que el cliente ya calculó (kits, impulsos, llaves…).</summary>
    static object Fijar(Estado e, Peticion p, string columna) => ConCuenta(e, p, c =>
    {
        if (!p.Tiene(columna)) return Fallo("Falta " + columna + ".");
        c.R[columna] = Math.Max(0, p.I(columna));
        return Ok();
    });

    static object ActualizarMunicion(Estado e, Peticion p) => ConCuenta(e, p, c =>
    {
        foreach (var k in new[] { "bala_fuego", "bala_luminosa", "cohete", "polvora", "placas", "arpon_bronce", "arpon_plata", "arpon_oro" })
            if (p.Tiene(k)) c.R[k] = Math.Max(0, p.I(k));
        if (p.Json("stock_balas") is JsonObject stock)
        {
            c.Stock.Clear();
            foreach (var kv in stock)
                if (int.TryParse(kv.Key, out int tipo) && e.BuscarPorId("tipos_bala", tipo) != null)
                    c.Stock[tipo] = Math.Max(0, Int(kv.Value));
        }
        var r = Ok();
        r["success"] = true;
        return r;
    });

    static object RegistrarDanio(Estado e, Peticion p) => ConCuenta(e, p, c =>
    {
        c.DanioTotal += Math.Max(0, p.I("danio"));
        c.Sumar("pel", Math.Max(0, p.I("pel")));
        c.Elite = Math.Max(c.Elite, e.EliteDesdePel(c.Get("pel")));
        var r = Ok();
        r["pel"] = c.Get("pel"); r["elite"] = c.Elite; r["vida_max_elite"] = Int(e.EliteDe(c)["vida"]);
        return r;
    });

    static object SumarRecompensa(Estado e, Peticion p)
    {
        var c = e.Cuenta(p.IdUsuario);
        if (c == null) return "Error: usuario no encontrado";
        foreach (var k in new[] { "oro", "exp", "perlas", "pel" }) e.Dar(c, k, Math.Max(0, p.I(k)));
        c.DanioTotal += Math.Max(0, p.I("danio"));
        return $"Recompensa guardada: oro={c.Get("oro")} exp={c.Get("exp")}";
    }

    /// <summary>Sortea un premio de la tabla recompensas[tabla] y lo entrega.</summary>
    static JsonObject Premio(Estado e, Cuenta c, string tabla)
    {
        if (e.Datos["recompensas"]?[tabla] is not JsonArray filas || filas.Count == 0) return Fallo("Recompensa desconocida.");
        var (recurso, cantidad, desc) = e.Sortear(filas);
        if (!e.Dar(c, recurso, cantidad)) return Fallo("No se pudo entregar la recompensa.");
        if (tabla is not ("brillo" or "cofre" or "cofre_evento"))   // los de brillo y cofre los anota el servidor de juego
            e.Registrar(c, $"Recompensa ({tabla}): +{cantidad} {desc}", "recompensa");
        return new JsonObject { ["ok"] = true, ["recurso"] = Normalizar(recurso), ["cantidad"] = cantidad, ["mensaje"] = $"Has ganado +{cantidad:N0} {desc}." };
    }

    static object AbrirCofre(Estado e, Peticion p) => ConCuenta(e, p, c =>
    {
        bool evento = p.I("evento") == 1;
        string llave = evento ? "llaves_evento" : "llaves";
        if (c.Get(llave) <= 0) return Fallo(evento ? "Necesitas una llave de evento." : "Necesitas al menos 1 llave para abrir este cofre.");
        c.Sumar(llave, -1);
        var r = Premio(e, c, evento ? "cofre_evento" : "cofre");
        if (r["ok"]?.GetValue<bool>() != true) c.Sumar(llave, 1);
        r["llaves"] = c.Get("llaves");
        r["llaves_evento"] = c.Get("llaves_evento");
        return r;
    });

    static readonly int[] VecesValidas = { 1, 5, 10, 25, 50, 100 };

    static object Conjuro(Estado e, Peticion p) => ConCuenta(e, p, c =>
    {
        int veces = p.I("veces");
        if (!VecesValidas.Contains(veces)) return Fallo("Cantidad de conjuros no válida.");
        int coste = veces * Math.Max(1, Int(e.Ajuste("caldero_coste_mojos"), 1));
        if (c.Get("mojos") < coste) return Fallo($"Necesitas {coste} mojos.");
        if (e.Datos["recompensas"]?["caldero"] is not JsonArray tabla || tabla.Count == 0) return Fallo("El caldero está vacío.");
        c.Sumar("mojos", -coste);
        var acumulado = new JsonObject();
        var lista = new JsonArray();
        bool cubierta = false;
        for (int i = 0; i < veces; i++)
        {
            var (recurso, cantidad, desc) = e.Sortear(tabla);
            if (!e.Dar(c, recurso, cantidad)) continue;
            recurso = Normalizar(recurso);
            cubierta |= recurso == "cubierta_caldero";
            lista.Add(new JsonObject { ["cantidad"] = cantidad, ["mensaje"] = desc, ["recurso"] = recurso });   // el juego antepone la cantidad
            var a = acumulado[recurso] as JsonObject ?? new JsonObject { ["cantidad"] = 0, ["desc"] = desc };
            a["cantidad"] = Int(a["cantidad"]) + cantidad;
            acumulado[recurso] = a;
        }
        string resumen = $"{veces} conjuro(s): " + string.Join(", ", acumulado.Select(kv => $"+{Int(kv.Value["cantidad"]):N0} {Str(kv.Value["desc"])}"));
        e.Registrar(c, resumen, "caldero");
        return new JsonObject
        {
            ["ok"] = true, ["mensaje"] = resumen, ["mojos"] = c.Get("mojos"), ["acumulado"] = acumulado, ["recompensas"] = lista,
            ["resumen"] = resumen, ["cubierta_caldero"] = e.Beneficio(c, "cubierta_caldero"), ["cubierta_caldero_premio"] = cubierta,
        };
    });

    /// <summary>Ocho ranuras de cubierta (oro/perla); cada una suma los bonos de su tier del archivo de datos (fracciones: 0.02 = +2 %).</summary>
    static object ObtenerCubiertas(Estado e, Peticion p) => ConCuenta(e, p, c =>
    {
        var slots = new JsonObject();
        var suma = new Dictionary<string, double>();
        for (int s = 0; s < 8; s++)
        {
            if (c.Cubiertas[s] == null) continue;
            slots[(s + 1).ToString()] = c.Cubiertas[s];
            foreach (var kv in e.Datos["cubiertas"]?[c.Cubiertas[s]] as JsonObject ?? new JsonObject())
                suma[kv.Key] = suma.GetValueOrDefault(kv.Key) + Num(kv.Value);
        }
        var bonos = new JsonObject();
        foreach (var k in new[] { "vida", "danio", "danio_npc", "danio_pvp", "defensa", "pel", "oro", "exp" })
            bonos[k] = Math.Round(suma.GetValueOrDefault(k), 4);   // fracción añadida (0 = sin cubiertas): el juego multiplica por 1 + bono
        return new JsonObject
        {
            ["ok"] = true, ["slots"] = slots, ["bonos"] = bonos, ["cubierta_huesos"] = e.Beneficio(c, "cubierta_huesos"),
            ["oro"] = c.Get("oro"), ["perlas"] = c.Get("perlas"),
        };
    });
}
