// Parte del sustituto del servicio web PHP del juego: cuentas (registro, login, contraseñas), versión, presencia, cuaderno y élites.
using System.Text.Json.Nodes;
using static Backend.Estado;

namespace Backend;

public static class Cuentas
{
    public static void Mapear(Rutas r)
    {
        r.Post("register", Registrar);
        r.Post("login", Login);
        r.Post("olvide_password", OlvidePassword);
        r.Post("cambiar_password", CambiarPassword);
        r.Get("obtener_version", ObtenerVersion);
        r.Post("latido", Latido);
        r.Get("obtener_registros", ObtenerRegistros);
        r.Post("registrar_accion", RegistrarAccion);
        r.Post("actualizar_mapa", ActualizarMapa);
        r.Get("consultar_elite", ConsultarElite);
        r.Get("obtener_elites", ObtenerElites);
        r.Post("guardar_elite", GuardarElite);
        r.Post("registrar_hundimiento", RegistrarHundimiento);
    }

    static string T(Peticion p, string es, string en) => p.S("idioma") == "en" ? en : es;

    static bool CorreoValido(string c)
    {
        int a = c.IndexOf('@');
        return a >= 1 && c.LastIndexOf('.') > a + 1 && !c.EndsWith('.') && !c.Contains(' ') && a == c.LastIndexOf('@');
    }

    static object Registrar(Estado e, Peticion p)
    {
        var act = e.BloqueActualizacion(p.S("version"));
        if (act != null) { act["status"] = "error"; return act; }
        string u = p.S("usuario"), correo = p.S("correo"), pass = p.Crudo("password");
        if (u.Length < 3 || u.Length > 20 || !u.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
            return Fallo(T(p, "El usuario debe tener de 3 a 20 letras, números o _.", "The user must have 3 to 20 letters, digits or _."));
        if (!CorreoValido(correo))
            return Fallo(T(p, "Escribe un correo válido.", "Enter a valid email."));
        if (pass.Length < 4)
            return Fallo(T(p, "La contraseña debe tener mínimo 4 caracteres.", "The password must have at least 4 characters."));
        if (e.PorNombre(u) != null)
            return Fallo(T(p, "Ese usuario ya existe.", "That user already exists."));
        if (e.Cuentas.Values.Any(c => string.Equals(c.Correo, correo, StringComparison.OrdinalIgnoreCase)))
            return Fallo(T(p, "Ese correo ya está registrado.", "That email is already registered."));

        var cuenta = new Cuenta { Id = e.SigCuenta++, Usuario = u, Correo = correo, Hash = Hashear(pass), Mapa = Str(e.Ajuste("mapa_inicial"), "Mapa_1_1") };
        foreach (var k in Columnas) cuenta.R[k] = Int(e.Datos["cuenta_inicial"]?[k]);
        foreach (var h in new[] { "velocidad", "cohete", "reparacion", "critico", "vigia", "bala_reparar" })
            cuenta.Habilidades[h] = Math.Max(1, Int(e.Datos["cuenta_inicial"]?["habilidades"]?[h], 1));
        cuenta.Elite = e.EliteDesdePel(cuenta.Get("pel"));
        cuenta.Diseno = cuenta.Elite;
        cuenta.VidaActual = Int(e.EliteDe(cuenta)["vida"]);
        e.Cuentas[cuenta.Id] = cuenta;
        e.Registrar(cuenta, "Cuenta creada", "registro", p.Ip);
        return new JsonObject { ["status"] = "ok", ["mensaje"] = T(p, "Cuenta creada. Ya puedes iniciar sesión.", "Account created. You can log in now.") };
    }

    static object Login(Estado e, Peticion p)
    {
        var act = e.BloqueActualizacion(p.S("version"));
        if (act != null) { act["status"] = "error"; return act; }
        var c = e.PorNombre(p.S("usuario"));
        if (c == null || !Verificar(p.Crudo("password"), c.Hash)) return Fallo("Usuario o contraseña incorrectos.");
        if (c.Baneado) return Fallo("Tu cuenta está suspendida.");
        if (c.PasswordTemporal)
            return new JsonObject { ["status"] = "cambiar_password", ["usuario"] = c.Usuario, ["mensaje"] = "Entraste con una contraseña temporal: elige una nueva." };

        var el = e.EliteDe(c);
        int vidaMax = Int(el["vida"]);
        if (c.VidaActual <= 0) c.VidaActual = vidaMax;
        c.Version = p.S("version");
        e.Registrar(c, "Inicio de sesión", "sesion", p.Ip);
        var r = Ok();
        r["id"] = c.Id; r["usuario"] = c.Usuario; r["correo"] = c.Correo; r["elite"] = c.Elite; r["mapa"] = c.Mapa;
        r["diseño"] = c.Diseno; r["vida_actual"] = c.VidaActual; r["vida_max_elite"] = vidaMax;
        foreach (var t in Temporales) r[t] = e.Beneficio(c, t);
        r["exp_niveles"] = e.CopiaLista("exp_niveles");
        r["nivel_misiones"] = c.NivelDesbloqueado;
        r["nivel_desbloqueado"] = c.NivelDesbloqueado;
        r["elite_stats"] = new JsonObject
        {
            ["bono_dano"] = Num(el["bono_dano"]), ["danio_total"] = Int(el["danio_total"]),
            ["velocidad_jugador"] = Num(el["velocidad_jugador"], 5), ["rango_disparo"] = Num(el["rango_disparo"], 8),
        };
        r["recursos"] = e.Recursos(c);
        r["tipos_bala"] = e.CopiaLista("tipos_bala");
        return r;
    }

    /// <summary>Pone una contraseña temporal; el «correo» se escribe en la consola del servicio.</summary>
    static object OlvidePassword(Estado e, Peticion p)
    {
        string correo = p.S("correo");
        if (!CorreoValido(correo)) return Fallo(T(p, "Escribe un correo válido.", "Enter a valid email."));
        var c = e.Cuentas.Values.FirstOrDefault(x => string.Equals(x.Correo, correo, StringComparison.OrdinalIgnoreCase));
        if (c != null)
        {
            string temporal = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            c.Hash = Hashear(temporal);
            c.PasswordTemporal = true;
            e.Registrar(c, "Contraseña temporal enviada", "seguridad", p.Ip);
            Console.WriteLine($"[Backend] Correo a {c.Correo}: tu contraseña temporal de {c.Usuario} es {temporal}");
        }
        return Ok(T(p, "Si el correo está registrado, te enviamos una contraseña temporal.", "If the email is registered, we sent you a temporary password."));
    }

    static object CambiarPassword(Estado e, Peticion p)
    {
        var c = e.PorNombre(p.S("usuario"));
        if (c == null || !Verificar(p.Crudo("actual"), c.Hash)) return Fallo(T(p, "La contraseña actual no es correcta.", "The current password is wrong."));
        string nueva = p.Crudo("nueva");
        if (nueva.Length < 4) return Fallo(T(p, "La contraseña nueva debe tener mínimo 4 caracteres.", "The new password must have at least 4 characters."));
        c.Hash = Hashear(nueva);
        c.PasswordTemporal = false;
        e.Registrar(c, "Contraseña cambiada", "seguridad", p.Ip);
        return Ok(T(p, "Contraseña cambiada.", "Password changed."));
    }

    static object ObtenerVersion(Estado e, Peticion p)
    {
        var act = e.BloqueActualizacion(p.S("version"));
        return new JsonObject
        {
            ["version"] = Str(e.Ajuste("version_minima")), ["url_windows"] = Str(e.Ajuste("url_windows")),
            ["actualizacion"] = act != null, ["mensaje"] = act != null ? Str(act["mensaje"]) : "",
        };
    }

    static object Latido(Estado e, Peticion p)
    {
        var c = e.Cuenta(p.IdUsuario);
        if (c == null) return Fallo("Usuario no encontrado.");
        c.UltimoLatido = DateTime.UtcNow;
        c.Version = p.S("version");
        if (p.S("mapa") != "") c.Mapa = p.S("mapa");
        if (p.S("mapa_vista") != "") c.MapaVista = p.S("mapa_vista");
        c.X = p.F("pos_x", c.X);
        c.Y = p.F("pos_y", c.Y);
        var act = e.BloqueActualizacion(c.Version);
        if (act != null) return act;
        var r = Ok();
        r["actualizacion"] = false;
        return r;
    }

    static object ObtenerRegistros(Estado e, Peticion p)
    {
        var c = e.Cuenta(p.IdUsuario);
        if (c == null) return Fallo("Usuario no encontrado.");
        int pagina = Math.Clamp(p.I("pagina", 1), 1, 3), porPagina = Math.Clamp(p.I("porPagina", 25), 1, 25);
        var lista = Enumerable.Reverse(c.Registros).Skip((pagina - 1) * porPagina).Take(porPagina).Select(x => x.DeepClone()).ToArray();
        return new JsonObject { ["ok"] = true, ["registros"] = new JsonArray(lista), ["hay_mas"] = pagina < 3 && c.Registros.Count > pagina * porPagina };
    }

    static object RegistrarAccion(Estado e, Peticion p)
    {
        var c = e.Cuenta(p.IdUsuario);
        if (c == null || p.S("descripcion") == "") return "error";
        e.Registrar(c, p.S("descripcion"), p.S("razon"), p.Ip);
        return "ok";
    }

    /// <summary>Último mapa del jugador (entrar, latido, cambio, salir…).</summary>
    static object ActualizarMapa(Estado e, Peticion p)
    {
        var c = e.Cuenta(p.IdUsuario);
        string mapa = p.S("mapa");
        if (c == null || mapa == "") return Fallo("Datos incompletos.");
        c.Mapa = mapa;
        return Ok();
    }

    static object ConsultarElite(Estado e, Peticion p)
    {
        var el = e.BuscarPorId("elites", p.I("elite"));
        if (el == null) return Fallo("Élite no encontrada.");
        var r = Ok();
        r["danio_total"] = Int(el["danio_total"]); r["bono_dano"] = Num(el["bono_dano"]); r["vida"] = Int(el["vida"]);
        return r;
    }

    static bool Poseida(Cuenta c, JsonNode el) => c != null && c.ElitesGanadas.Contains(Int(el["id"]));

    static object ObtenerElites(Estado e, Peticion p)
    {
        var c = e.Cuenta(p.IdUsuario);
        var lista = e.CopiaLista("elites");
        foreach (var el in lista) el["poseida"] = Poseida(c, el) ? 1 : 0;
        return lista;
    }

    /// <summary>Elige el diseño de barco: hay que poseerlo o tener el PEL (los exclusivos/especiales solo se ganan).</summary>
    static object GuardarElite(Estado e, Peticion p)
    {
        var c = e.Cuenta(p.IdUsuario);
        var el = e.BuscarPorId("elites", p.I("elite"));
        if (c == null || el == null) return Fallo("Datos inválidos.");
        bool libre = Int(el["exclusivo"]) == 0 && Int(el["es_especial"]) == 0 && Int(el["solo_ganado"]) == 0 && c.Get("pel") >= Int(el["pel_requerido"]);
        if (!libre && !Poseida(c, el)) return Fallo("No tienes ese barco.");
        c.Diseno = Int(el["id"]);
        c.VidaActual = Math.Min(c.VidaActual, Int(el["vida"]));
        e.Registrar(c, "Barco elegido: " + Str(el["nombre"]), "astillero", p.Ip);
        return Ok("Barco guardado.");
    }

    const int PremioPb = 10, PenalPb = 5, CastigoPb = 7, MaxPbMismoRival = 3;

    /// <summary>Hundimientos del perfil. PvP: +PB al atacante y −PB a la víctima; mismo clan: castigo al atacante;
    /// más de 3 al día contra el mismo rival: sin PB.</summary>
    static object RegistrarHundimiento(Estado e, Peticion p)
    {
        if (p.S("tipo") == "npc")
            return Recursos.ConCuenta(e, p, c => { c.Sumar("hundidos_npc", 1); return Ok(); });
        Cuenta atk = e.Cuenta(p.I("id_atacante")), vic = e.Cuenta(p.I("id_victima"));
        if (atk == null) return Fallo("Usuario no encontrado.");
        atk.Sumar("hundidos_pvp", 1);
        var r = Ok();
        r["max"] = MaxPbMismoRival;
        if (vic != null && atk.ClanId > 0 && atk.ClanId == vic.ClanId)
        {
            atk.Sumar("pb", -CastigoPb);
            r["amistad"] = true; r["castigo"] = CastigoPb;
            return r;
        }
        string hoy = "pvp:" + p.I("id_victima") + ":" + DateTime.UtcNow.ToString("yyyyMMdd");
        atk.Sumar(hoy, 1);
        r["veces"] = atk.Get(hoy);
        if (atk.Get(hoy) > MaxPbMismoRival) { r["limitado"] = true; return r; }
        atk.Sumar("pb", PremioPb);
        vic?.Sumar("pb", -PenalPb);
        r["premio"] = PremioPb; r["penal"] = vic != null ? PenalPb : 0;
        return r;
    }
}
