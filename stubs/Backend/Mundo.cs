// Parte del sustituto del servicio web PHP del juego: catálogos del mundo, servidor de juego, chat/moderación, eventos y panel de admin.
using System.Text.Json.Nodes;
using static Backend.Estado;

namespace Backend;

public static class Mundo
{
    public static void Mapear(Rutas r)
    {
        r.Get("obtener_mapas", (e, p) => e.CopiaLista("mapas"));
        r.Get("obtener_npcs", (e, p) => e.CopiaLista("npcs"));
        r.Get("obtener_monstruos", (e, p) => e.CopiaLista("monstruos"));
        r.Get("obtener_tipos_bala", (e, p) => new JsonObject { ["ok"] = true, ["tipos"] = e.CopiaLista("tipos_bala") });
        r.Get("obtener_arpones", (e, p) =>
        {
            var danios = new JsonObject();
            foreach (var a in e.Lista("arpones")) danios[Str(a["clase"])] = Int(a["danio"]);
            return new JsonObject { ["ok"] = true, ["danios"] = danios, ["arpones"] = e.CopiaLista("arpones") };
        });
        r.Get("obtener_loot_visual", (e, p) => { var o = e.Copia("loot_visual"); o["ok"] = true; return o; });
        r.Get("obtener_barbosa", (e, p) => e.Copia("barbosa"));
        r.Get("obtener_caldero", (e, p) => { var o = e.Copia("caldero"); o["ok"] = true; return o; });
        r.Get("obtener_servidor", ObtenerServidor);
        r.Post("reinicio_servidor_ack", (e, p) =>
        {
            if (p.S("accion") != "limpiar") return Fallo("Acción desconocida.");
            e.ReinicioEn = 0;
            return Ok();
        });
        r.Get("obtener_hora_servidor", (e, p) =>
        {
            var ahora = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-5));
            return new JsonObject { ["ok"] = true, ["zona"] = "America/Bogota", ["epoch"] = ahora.ToUnixTimeSeconds(), ["fecha"] = ahora.ToString("yyyy-MM-dd"), ["hora"] = ahora.ToString("HH:mm:ss") };
        });
        r.Post("almirante_evento", Almirante);
        r.Get("evento_jefe_poll", PollEventoJefe);
        r.Post("admin_evento_jefe", AdminEventoJefe);
        r.Post("admin", Admin);
        r.Get("chat_avisos", ChatAvisos);
        r.Post("chat_guardar", ChatGuardar);
        r.Post("chat_kick_limpiar", (e, p) => Recursos.ConCuenta(e, p, c => { c.KickPendiente = false; return Ok(); }));
    }

    /// <summary>Dirección del servidor de juego (nombre de esta máquina, nunca loopback), reinicio del mundo y reinicio programado.</summary>
    static object ObtenerServidor(Estado e, Peticion p)
    {
        long ahora = Unix(DateTime.UtcNow);
        // Un reinicio cuya hora pasó hace rato ya terminó (un servidor que corría como host con sus jugadores se paró sin confirmarlo).
        if (e.ReinicioEn > 0 && ahora - e.ReinicioEn > 30) e.ReinicioEn = 0;
        return new JsonObject
        {
            ["status"] = "ok", ["address"] = e.Host, ["port"] = e.PuertoJuego, ["online"] = true, ["mundo_reset"] = e.MundoReset,
            ["exp_niveles"] = e.CopiaLista("exp_niveles"), ["reinicio_en"] = e.ReinicioEn,
            ["reinicio_en_seg"] = e.ReinicioEn > 0 ? Math.Max(0, e.ReinicioEn - ahora) : -1,
        };
    }

    /// <summary>Capitán Jack hundido: el primer aviso de cada zona hace aparecer un Almirante; almirante_hundido lo libera.</summary>
    static object Almirante(Estado e, Peticion p)
    {
        if (p.S("accion") == "almirante_hundido")
        {
            if (!e.AlmirantesVivos.Remove(p.I("zona_id"))) return Fallo("Ese almirante no estaba vivo.");
            return Ok();
        }
        if (p.S("accion") != "jack_hundido") return Fallo("Acción desconocida.");
        var zona = e.Lista("zonas_almirante").FirstOrDefault(z => (z["niveles"] as JsonArray ?? new JsonArray()).Any(n => Int(n) == p.I("nivel")));
        var r = Ok();
        r["spawn"] = new JsonArray();
        if (zona == null || e.AlmirantesVivos.ContainsKey(Int(zona["zona_id"]))) return r;
        var mapas = (zona["mapas"] as JsonArray ?? new JsonArray()).Select(m => Str(m)).ToList();
        string mapa = mapas.Contains(p.S("mapa"), StringComparer.OrdinalIgnoreCase) || mapas.Count == 0 ? p.S("mapa") : mapas[e.Azar.Next(mapas.Count)];
        e.AlmirantesVivos[Int(zona["zona_id"])] = mapa;
        r["spawn"].AsArray().Add(new JsonObject { ["zona_id"] = Int(zona["zona_id"]), ["mapa"] = mapa, ["nombre"] = Str(zona["nombre"]) });
        return r;
    }

    /// <summary>Reparte al servidor de juego las órdenes del panel (una vez cada una) y la ventana del evento de jefe.</summary>
    static object PollEventoJefe(Estado e, Peticion p)
    {
        if (e.EventoActivo && DateTime.UtcNow >= e.EventoFin) { e.EventoActivo = false; e.EventoMensaje = "evento_terminado"; }
        var r = new JsonObject
        {
            ["comando"] = e.EventoComando ?? "", ["definicionJson"] = e.EventoDefinicion, ["disparar"] = e.EventoActivo,
            ["mensaje"] = e.EventoActivo ? "" : e.EventoMensaje,
        };
        e.EventoComando = null;
        return r;
    }

    /// <summary>Panel de admin del evento de jefe: accion = empezar | actualizar | finalizar; definicion (JSON, opcional: si falta, la del archivo de datos).</summary>
    static object AdminEventoJefe(Estado e, Peticion p)
    {
        string accion = p.S("accion");
        if (accion == "finalizar")
        {
            e.EventoActivo = false;
            e.EventoMensaje = "finalizar_admin";
        }
        else if (accion is "empezar" or "actualizar")
        {
            var def = p.Json("definicion") as JsonObject ?? e.Copia("evento_jefe");
            e.EventoDefinicion = def.ToJsonString(Rutas.Opciones);
            e.EventoActivo = true;
            e.EventoMensaje = "";
            e.EventoFin = DateTime.UtcNow.AddSeconds(Math.Max(30, Int(def["duracionSegundos"], 120)) + 15);
        }
        else return Fallo("Acción desconocida.");
        e.EventoComando = accion;
        return Ok("Orden enviada: " + accion);
    }

    /// <summary>Panel de admin: accion = reinicio (segundos) | cancelar_reinicio | mundo_reset | aviso (tipo mod/ban/kick/sancion/premio, id_usuario, texto, minutos, recurso, cantidad).</summary>
    static object Admin(Estado e, Peticion p)
    {
        switch (p.S("accion"))
        {
            case "reinicio":
                e.ReinicioEn = Unix(DateTime.UtcNow) + Math.Max(1, p.I("segundos", 300));
                return Ok("Reinicio programado.");
            case "cancelar_reinicio":
                e.ReinicioEn = 0;
                return Ok("Reinicio cancelado.");
            case "mundo_reset":
                e.MundoReset++;
                return Ok("Mundo reiniciado: " + e.MundoReset);
            case "aviso":
            {
                string tipo = p.S("tipo");
                var c = e.Cuenta(p.IdUsuario);
                if (tipo != "mod" && c == null) return Fallo("Usuario no encontrado.");
                switch (tipo)
                {
                    case "mod": break;
                    case "ban": c.Baneado = true; break;
                    case "kick": c.KickPendiente = true; break;
                    case "sancion": c.SilenciadoHasta = DateTime.UtcNow.AddMinutes(Math.Max(1, p.I("minutos", 43200))); break;
                    case "premio":
                        if (!e.Dar(c, p.S("recurso"), p.I("cantidad"))) return Fallo("Recurso no válido.");
                        break;
                    default: return Fallo("Tipo de aviso desconocido.");
                }
                if (c != null) e.Registrar(c, $"Moderación: {tipo} {p.S("texto")}".Trim(), "moderacion");
                e.Avisos.Add(new JsonObject
                {
                    ["id"] = e.SigAviso++, ["unix"] = Unix(DateTime.UtcNow), ["tipo"] = tipo, ["id_usuario"] = c?.Id ?? 0,
                    ["usuario"] = tipo == "mod" ? (p.S("usuario") != "" ? p.S("usuario") : "MOD") : c.Usuario, ["texto"] = p.S("texto"),
                });
                return Ok("Aviso publicado.");
            }
        }
        return Fallo("Acción desconocida.");
    }

    /// <summary>Avisos posteriores a «desde»; la primera consulta (desde=0) no repite sanciones viejas: solo los kicks pendientes
    /// y lo publicado en el último minuto.</summary>
    static object ChatAvisos(Estado e, Peticion p)
    {
        int desde = p.I("desde");
        long reciente = Unix(DateTime.UtcNow) - 60;
        var lista = desde <= 0
            ? e.Avisos.Where(a => Str(a["tipo"]) == "kick" && e.Cuenta(Int(a["id_usuario"]))?.KickPendiente == true || (long)a["unix"] >= reciente)
            : e.Avisos.Where(a => Int(a["id"]) > desde);
        return new JsonObject { ["ok"] = true, ["ultimo"] = e.SigAviso - 1, ["avisos"] = new JsonArray(lista.Select(a => a.DeepClone()).ToArray()) };
    }

    static object ChatGuardar(Estado e, Peticion p) => Recursos.ConCuenta(e, p, c =>
    {
        if (c.SilenciadoHasta > DateTime.UtcNow)
        {
            var r = Ok();
            r["silenciado"] = true;
            r["mensaje"] = "Estás silenciado del chat hasta " + c.SilenciadoHasta.ToLocalTime().ToString("dd-MM HH:mm") + ".";
            return r;
        }
        string texto = p.S("texto");
        if (texto == "") return Fallo("Mensaje vacío.");
        e.Chat.Add(new JsonObject { ["id_usuario"] = c.Id, ["usuario"] = c.Usuario, ["canal"] = p.S("canal"), ["clan_id"] = p.I("clan_id"), ["texto"] = texto, ["fecha"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
        if (e.Chat.Count > 500) e.Chat.RemoveAt(0);
        var ok = Ok();
        ok["silenciado"] = false;
        return ok;
    });
}
