// Parte del sustituto del servicio web PHP del juego: misiones de capitán (por ciclo), misión de nivel y temporada.
using System.Text.Json.Nodes;
using static Backend.Estado;

namespace Backend;

public static class Misiones
{
    static readonly string[] PartesNivel = { "ubicaciones", "brillos", "monstruos", "npc1", "npc2" };

    public static void Mapear(Rutas r)
    {
        r.Get("obtener_misiones", (e, p) => Recursos.ConCuenta(e, p, c => EstadoMisiones(e, c, "")));
        r.Post("mision_accion", AccionMision);
        r.Get("obtener_mision_nivel", (e, p) => Recursos.ConCuenta(e, p, c => EstadoNivel(e, c, "")));
        r.Post("mision_nivel_accion", AccionNivel);
        r.Get("temporada_estado", (e, p) => Recursos.ConCuenta(e, p, c => EstadoTemporada(e, c, "")));
        r.Post("temporada_evento", EventoTemporada);
        r.Post("temporada_accion", AccionTemporada);
    }

    /// <summary>Entrega oro/exp/perlas/pel de una fila y devuelve el texto «Ganaste …».</summary>
    static string Premiar(Estado e, Cuenta c, JsonNode def, string prefijo)
    {
        var partes = new List<string>();
        foreach (var (k, nombre) in new[] { ("oro", "oro"), ("exp", "EXP"), ("perlas", "perlas"), ("pel", "PEL") })
        {
            int n = Int(def[prefijo + k]);
            if (n <= 0) continue;
            e.Dar(c, k, n);
            partes.Add($"{n:N0} {nombre}");
        }
        return partes.Count > 0 ? "Ganaste " + string.Join(", ", partes) + "." : "";
    }

    static JsonObject Recompensas(JsonNode def, JsonObject o)
    {
        foreach (var k in new[] { "recompensa_oro", "recompensa_exp", "recompensa_perlas", "recompensa_pel" }) o[k] = Int(def[k]);
        return o;
    }

    // ================= misiones de capitán =================

    static EstadoMision Mision(Cuenta c, string tipo) => c.Misiones.TryGetValue(tipo, out var m) ? m : c.Misiones[tipo] = new EstadoMision();

    static JsonObject EstadoMisiones(Estado e, Cuenta c, string mensaje)
    {
        int dur = Math.Max(60, Int(e.Ajuste("misiones_ciclo_seg"), 14400));
        long ahoraUnix = Unix(DateTime.UtcNow), ciclo = ahoraUnix / dur;
        if (c.CicloMisiones != ciclo)
        {
            foreach (var m in c.Misiones.Values.Where(m => m.Estado != "activa")) { m.Estado = "disponible"; m.Progreso = 0; m.Puntos = new JsonArray(); }
            c.CicloMisiones = ciclo;
        }
        int nivel = e.Nivel(c);
        string ocupada = "";
        var lista = new JsonArray();
        foreach (var def in e.Lista("misiones"))
        {
            string tipo = Str(def["tipo"]);
            var m = Mision(c, tipo);
            if (m.Estado == "cancelada" && m.CancelHasta <= DateTime.UtcNow) m.Estado = "disponible";
            if (m.Estado == "activa") ocupada = tipo;
            lista.Add(Recompensas(def, new JsonObject
            {
                ["tipo"] = tipo, ["titulo"] = Str(def["titulo"]), ["descripcion"] = Str(def["descripcion"]), ["estado"] = m.Estado, ["mapa"] = m.Mapa,
                ["progreso"] = m.Progreso, ["objetivo"] = Int(def["objetivo"], 1), ["nivel_ref"] = m.NivelRef > 0 ? m.NivelRef : nivel,
                ["cooldown_segundos"] = m.Estado == "cancelada" ? (int)Math.Ceiling((m.CancelHasta - DateTime.UtcNow).TotalSeconds) : 0,
                ["ciclo_id"] = ciclo, ["bloqueada"] = nivel < Int(def["nivel_min"], 1) ? 1 : 0, ["puntos"] = m.Puntos.DeepClone(),
            }));
        }
        var r = new JsonObject
        {
            ["ok"] = true, ["mensaje"] = mensaje, ["nivel"] = nivel, ["mision_ocupada"] = ocupada,
            ["ciclo"] = new JsonObject { ["segundos_ciclo"] = (int)(dur - ahoraUnix % dur), ["segundos_dia"] = (int)(DateTime.Today.AddDays(1) - DateTime.Now).TotalSeconds },
            ["misiones"] = lista,
        };
        return e.ConRecursos(r, c);
    }

    static object AccionMision(Estado e, Peticion p) => Recursos.ConCuenta(e, p, c =>
    {
        EstadoMisiones(e, c, "");
        string tipo = p.S("tipo");
        var def = e.Lista("misiones").FirstOrDefault(d => Str(d["tipo"]) == tipo);
        if (def == null) return Fallo("Misión desconocida.");
        var m = Mision(c, tipo);
        int objetivo = Int(def["objetivo"], 1);
        string msg = "";
        switch (p.S("accion"))
        {
            case "aceptar":
                if (m.Estado != "disponible") return Fallo("Esa misión no está disponible.");
                if (e.Nivel(c) < Int(def["nivel_min"], 1)) return Fallo("Tu nivel es muy bajo para esa misión.");
                if (c.Misiones.Values.Any(x => x.Estado == "activa")) return Fallo("Ya tienes una misión activa.");
                m.Puntos = new JsonArray();
                if (tipo == "coordenadas")
                {
                    if (p.Json("puntos") is not JsonArray pts || pts.Count == 0 || p.S("mapa") == "") return Fallo("Faltan las coordenadas.");
                    m.Puntos.Add(pts[0].DeepClone());
                    m.Mapa = p.S("mapa");
                }
                m.Estado = "activa";
                m.Progreso = 0;
                m.NivelRef = e.Nivel(c);
                msg = $"Misión aceptada: {Str(def["titulo"])}.";
                break;
            case "cancelar":
                if (m.Estado != "activa") return Fallo("Esa misión no está activa.");
                m.Estado = "cancelada";
                m.Progreso = 0;
                m.Puntos = new JsonArray();
                m.CancelHasta = DateTime.UtcNow.AddSeconds(Int(def["cooldown_segundos"]));
                msg = "Misión cancelada.";
                break;
            case "reclamar":
                if (m.Estado != "lista") return Fallo("Esa misión aún no está cumplida.");
                m.Estado = "reclamada";
                msg = Premiar(e, c, def, "recompensa_");
                e.Registrar(c, $"Misión «{Str(def["titulo"])}» reclamada. {msg}", "mision");
                break;
            case "progreso":
            {
                if (m.Estado != "activa") return new JsonObject { ["ok"] = true, ["ignorado"] = true };
                if (tipo == "coordenadas")
                {
                    int i = p.I("indice", -1);
                    if (i < 0 || i >= m.Puntos.Count || Int(m.Puntos[i]["ok"]) == 1) return new JsonObject { ["ok"] = true, ["ignorado"] = true };
                    m.Puntos[i]["ok"] = 1;
                    m.Progreso++;
                    if (m.Progreso < objetivo && p.Json("puntos") is JsonObject sig) m.Puntos.Add(sig);
                }
                else if (tipo == "npc_nivel" && p.I("npcNivel") < m.NivelRef)
                    return new JsonObject { ["ok"] = true, ["ignorado"] = true };
                else
                    m.Progreso += Math.Max(0, p.I("cantidad"));
                if (m.Progreso >= objetivo) { m.Progreso = objetivo; m.Estado = "lista"; }
                break;
            }
            default:
                return Fallo("Acción desconocida.");
        }
        return EstadoMisiones(e, c, msg);
    });

    // ================= misión de nivel =================

    static JsonNode DefNivel(Estado e, int nivel) => e.Lista("misiones_nivel").FirstOrDefault(d => Int(d["nivel"]) == nivel);
    static int ObjetivoParte(JsonNode def, string parte) => parte.StartsWith("npc") ? Int(def[parte]?["objetivo"]) : Int(def[parte]);

    static JsonObject EstadoNivel(Estado e, Cuenta c, string mensaje)
    {
        var mn = c.MisionNivel;
        int objetivoNivel = c.NivelDesbloqueado + 1, exp = c.Get("exp");
        var def = DefNivel(e, objetivoNivel);
        var tabla = e.Lista("exp_niveles");
        int expReq = objetivoNivel - 1 < tabla.Count ? Int(tabla[objetivoNivel - 1]) : 0;
        int cooldown = Math.Max(0, (int)Math.Ceiling((mn.CancelHasta - DateTime.UtcNow).TotalSeconds));
        string aviso = "";
        if (def == null) { mn.Estado = "maximo"; aviso = "Has alcanzado el nivel máximo."; }
        else if (mn.Estado == "activa") { }
        else if (mn.Estado == "cancelada" && cooldown > 0) aviso = $"Podrás aceptar de nuevo en {cooldown} s.";
        else if (exp < expReq) { mn.Estado = "bloqueada"; aviso = $"Acumula {expReq - exp:N0} EXP más para la misión del nivel {objetivoNivel}."; }
        else mn.Estado = "disponible";
        if (mn.Estado != "cancelada") cooldown = 0;

        var r = new JsonObject
        {
            ["ok"] = true, ["mensaje"] = mensaje, ["aviso"] = aviso, ["nivel_misiones"] = c.NivelDesbloqueado, ["nivel_desbloqueado"] = c.NivelDesbloqueado,
            ["nivel_objetivo"] = objetivoNivel, ["exp_actual"] = exp, ["exp_requerida"] = expReq, ["estado"] = mn.Estado,
            ["cooldown_segundos"] = cooldown, ["bloqueada"] = mn.Estado == "bloqueada" ? 1 : 0,
        };
        e.ConRecursos(r, c);
        if (def == null) return r;
        var mision = Recompensas(def, new JsonObject
        {
            ["titulo"] = Str(def["titulo"]), ["descripcion"] = Str(def["descripcion"]), ["estado"] = mn.Estado, ["mapa"] = mn.Mapa,
            ["cooldown_segundos"] = cooldown, ["bloqueada"] = mn.Estado == "bloqueada" ? 1 : 0, ["puntos"] = mn.Puntos.DeepClone(),
        });
        foreach (var parte in PartesNivel)
        {
            var o = new JsonObject { ["progreso"] = mn.Partes.GetValueOrDefault(parte), ["objetivo"] = ObjetivoParte(def, parte) };
            if (parte.StartsWith("npc")) o["nombre"] = Str(def[parte]?["nombre"]);
            mision[parte] = o;
        }
        r["mision"] = mision;
        return r;
    }

    static object AccionNivel(Estado e, Peticion p) => Recursos.ConCuenta(e, p, c =>
    {
        EstadoNivel(e, c, "");
        var mn = c.MisionNivel;
        var def = DefNivel(e, c.NivelDesbloqueado + 1);
        var ignorado = new JsonObject { ["ok"] = true, ["ignorado"] = true };
        string msg = "";
        switch (p.S("accion"))
        {
            case "aceptar":
                if (def == null || mn.Estado != "disponible") return Fallo("La misión de nivel no está disponible.");
                var pts = p.Json("puntos") as JsonArray;
                if (ObjetivoParte(def, "ubicaciones") > 0 && (pts == null || pts.Count == 0)) return Fallo("Faltan las coordenadas.");
                c.MisionNivel = mn = new EstadoMision { Estado = "activa", Mapa = p.S("mapa") };
                if (pts != null && pts.Count > 0) mn.Puntos.Add(pts[0].DeepClone());
                msg = "Misión de nivel aceptada: ¡a navegar!";
                break;
            case "cancelar":
                if (mn.Estado != "activa") return Fallo("No tienes la misión de nivel activa.");
                c.MisionNivel = new EstadoMision { Estado = "cancelada", CancelHasta = DateTime.UtcNow.AddSeconds(Int(def?["cooldown_segundos"])) };
                msg = "Misión de nivel cancelada.";
                break;
            case "progreso":
            {
                if (mn.Estado != "activa" || def == null) return ignorado;
                string parte = p.S("parte"), npc = p.S("npcNombre");
                if (parte == "npc_auto")
                    parte = PartesNivel.Where(x => x.StartsWith("npc")).FirstOrDefault(x =>
                        Str(def[x]?["nombre"]).Equals(npc, StringComparison.OrdinalIgnoreCase) && mn.Partes.GetValueOrDefault(x) < ObjetivoParte(def, x));
                if (parte == null || !PartesNivel.Contains(parte)) return ignorado;
                if (parte.StartsWith("npc") && npc != "" && !Str(def[parte]?["nombre"]).Equals(npc, StringComparison.OrdinalIgnoreCase)) return ignorado;
                int objetivo = ObjetivoParte(def, parte);
                if (mn.Partes.GetValueOrDefault(parte) >= objetivo) return ignorado;
                if (parte == "ubicaciones")
                {
                    int i = p.I("indice", -1);
                    if (i < 0 || i >= mn.Puntos.Count || Int(mn.Puntos[i]["ok"]) == 1) return ignorado;
                    mn.Puntos[i]["ok"] = 1;
                    mn.Partes[parte] = mn.Partes.GetValueOrDefault(parte) + 1;
                    if (mn.Partes[parte] < objetivo && p.Json("puntos") is JsonObject sig) mn.Puntos.Add(sig);
                }
                else
                    mn.Partes[parte] = Math.Min(objetivo, mn.Partes.GetValueOrDefault(parte) + Math.Max(0, p.I("cantidad")));
                if (PartesNivel.All(x => mn.Partes.GetValueOrDefault(x) >= ObjetivoParte(def, x)))
                {
                    string premio = Premiar(e, c, def, "recompensa_");
                    c.NivelDesbloqueado++;
                    c.MisionNivel = new EstadoMision { Estado = "" };
                    msg = $"¡Nivel {c.NivelDesbloqueado} desbloqueado! {premio}".Trim();
                    e.Registrar(c, msg, "mision");
                }
                break;
            }
            default:
                return Fallo("Acción desconocida.");
        }
        return EstadoNivel(e, c, msg);
    });

    // ================= temporada =================

    static int SegundosTemporada(Estado e) =>
        e.Datos["temporada"] == null ? 0 : Math.Max(0, (int)(e.Inicio.AddDays(Num(e.Datos["temporada"]["duracion_dias"], 30)) - DateTime.UtcNow).TotalSeconds);

    static IEnumerable<JsonNode> MisionesTemporada(Estado e) => e.Datos["temporada"]?["misiones"] as JsonArray ?? new JsonArray();

    static (long prog, int hechas, int reclamadas) Avance(Cuenta c, JsonNode def)
    {
        string tipo = Str(def["tipo"]);
        long prog = c.TemporadaProgreso.GetValueOrDefault(tipo), objetivo = Math.Max(1, Int(def["objetivo"], 1));
        return (prog, (int)Math.Min(Math.Max(1, Int(def["rondas"], 1)), prog / objetivo), c.TemporadaReclamadas.GetValueOrDefault(tipo));
    }

    static JsonObject EstadoTemporada(Estado e, Cuenta c, string mensaje)
    {
        int seg = SegundosTemporada(e);
        var lista = new JsonArray();
        foreach (var def in MisionesTemporada(e))
        {
            var (prog, hechas, recl) = Avance(c, def);
            int rondas = Math.Max(1, Int(def["rondas"], 1)), objetivo = Math.Max(1, Int(def["objetivo"], 1));
            var o = new JsonObject
            {
                ["tipo"] = Str(def["tipo"]), ["titulo"] = Str(def["titulo"]), ["descripcion"] = Str(def["descripcion"]),
                ["progreso"] = hechas >= rondas ? objetivo : prog % objetivo, ["objetivo"] = objetivo, ["rondas"] = rondas,
                ["rondas_hechas"] = hechas, ["rondas_reclamadas"] = recl, ["rondas_pendientes"] = hechas - recl,
                ["extras"] = def["extras"]?.DeepClone() ?? new JsonArray(), ["puede_reclamar"] = hechas > recl, ["completada"] = recl >= rondas,
            };
            foreach (var k in new[] { "oro", "exp", "perlas", "pel" }) o[k] = Int(def[k]);
            lista.Add(o);
        }
        return new JsonObject
        {
            ["ok"] = true, ["mensaje"] = mensaje, ["activa"] = seg > 0, ["temporada_viva"] = seg > 0,
            ["temporada"] = new JsonObject { ["nombre"] = Str(e.Datos["temporada"]?["nombre"]), ["segundos_restantes"] = seg },
            ["misiones"] = seg > 0 ? lista : new JsonArray(),
        };
    }

    static object EventoTemporada(Estado e, Peticion p) => Recursos.ConCuenta(e, p, c =>
    {
        var def = MisionesTemporada(e).FirstOrDefault(d => Str(d["tipo"]) == p.S("tipo"));
        if (SegundosTemporada(e) <= 0 || def == null) return Fallo("Sin temporada para ese evento.");
        long tope = (long)Math.Max(1, Int(def["objetivo"], 1)) * Math.Max(1, Int(def["rondas"], 1));
        string tipo = Str(def["tipo"]);
        c.TemporadaProgreso[tipo] = Math.Min(tope, c.TemporadaProgreso.GetValueOrDefault(tipo) + Math.Max(0, p.I("cantidad")));
        return Ok();
    });

    /// <summary>Reclama una ronda pendiente: oro/exp/perlas/pel y los extras (clave = columna de recurso).</summary>
    static object AccionTemporada(Estado e, Peticion p) => Recursos.ConCuenta(e, p, c =>
    {
        var def = MisionesTemporada(e).FirstOrDefault(d => Str(d["tipo"]) == p.S("tipo"));
        if (p.S("accion") != "reclamar" || def == null || SegundosTemporada(e) <= 0) return EstadoTemporada(e, c, "No se puede reclamar eso.");
        var (_, hechas, recl) = Avance(c, def);
        if (hechas <= recl) return EstadoTemporada(e, c, "Aún no hay ronda para reclamar.");
        c.TemporadaReclamadas[Str(def["tipo"])] = recl + 1;
        string msg = Premiar(e, c, def, "");
        foreach (var x in def["extras"] as JsonArray ?? new JsonArray())
            if (e.Dar(c, Str(x["clave"]), Int(x["cantidad"]))) msg += $" +{Int(x["cantidad"])} {Str(x["nombre"], Str(x["clave"]))}.";
        e.Registrar(c, "Temporada: " + msg, "temporada");
        return EstadoTemporada(e, c, msg.Trim());
    });
}
