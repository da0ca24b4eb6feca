/*
 * Holds the player's session state in one persistent Unity object: currency and ammo counters,
 * VIP, two timed deck bonuses, an HP buff and level thresholds. Server JSON enters through
 * AplicarRecursosClienteDesdeJson. It copies the keys that are present and passes the nested vip,
 * cubierta_caldero, cubierta_huesos and buff_hp_bono objects to their own appliers. Those appliers
 * recompute VidaMaxCombate and push values to the local player when a flag or total changes. Local
 * purchases go through NormalizarColumnaTienda and then SumarRecursoColumna. Bonus time is kept as
 * server seconds plus a realtime mark and counted down when read.
 */
using UnityEngine;
using SimpleJSON;


public class SessionManager : MonoBehaviour
{
    /// <summary>
    /// The single live instance, set in Awake and cleared in OnDestroy; the static helpers below
    /// read and write state through it.
    /// </summary>
    public static SessionManager instance;
    public string vipHasta = "";
    /// <summary>
    /// VIP map-exit wait in seconds; SalidaMapaSegundos uses it only while VIP is active.
    /// AplicarVipDesdeJson overwrites it from salida_seg with a floor of 1.
    /// </summary>
    public int vipSalidaSegundos = 15;
    public string bonoHpHasta = "";
    public string cubiertaCalderoHasta = "";
    public int cubiertaCalderoSalidaSeg = 15;
    public string cubiertaCalderoNombre = "Cubierta del Caldero";
    public string cubiertaHuesosHasta = "";

    /// <summary>Se notifica tras aplicar recursos desde el servidor (inventario, mapa, login).</summary>
    public static event System.Action OnClienteRecursosActualizados;

    /// <summary>
    /// Raises OnClienteRecursosActualizados; the null-conditional invoke makes it a no-op when
    /// nothing is subscribed. The appliers in this class do not call it themselves.
    /// </summary>
    public static void NotificarClienteRecursosActualizados()
    {
        OnClienteRecursosActualizados?.Invoke();
    }

    /// <summary>
    /// Aplica JSON de recursos (cliente y/o progreso) al SessionManager para UI del lobby/inventario.
    /// motivo: incluir bala_fuego, arponBronce, etc.; el servidor es autoritativo en combate.
    /// </summary>
    public static void AplicarRecursosClienteDesdeJson(JSONNode r, bool incluirMunicion = true, bool soloOroYPerlas = false)
    {
        // Arrays, primitives and null are ignored entirely, so every field keeps its previous
        // value.
        if (instance == null || r == null || !r.IsObject)
            return;

        JSONObject o = r.AsObject;
        // Each field is copied only when its key is present, so a partial snapshot updates just
        // those values and leaves the rest untouched.
        if (o.HasKey("oro")) instance.oro = o["oro"].AsInt;
        if (o.HasKey("perlas")) instance.perlas = o["perlas"].AsInt;
        // Recompensas de misiones: el resto del snapshot no se toca.
        if (soloOroYPerlas) return;
        if (o.HasKey("exp")) instance.exp = o["exp"].AsInt;
        if (o.HasKey("pel"))
        {
            instance.pel = o["pel"].AsInt;
            // pel is mirrored into GuardadoTemporal.pel so both copies agree; SumarRecursoColumna
            // keeps the same pairing.
            GuardadoTemporal.pel = instance.pel;
        }
        if (o.HasKey("mojos")) instance.mojos = o["mojos"].AsInt;
        if (o.HasKey("llaves")) instance.llaves = o["llaves"].AsInt;
        if (o.HasKey("llaves_evento")) instance.llavesEvento = o["llaves_evento"].AsInt;
        if (o.HasKey("velocidad")) instance.velocidad = o["velocidad"].AsInt;
        // With incluirMunicion false, ammo, repair and harpoon counts keep their local values,
        // while the other counters and the bonus objects are still applied.
        if (incluirMunicion)
        {
            if (o.HasKey("bala_fuego")) instance.balaFuego = o["bala_fuego"].AsInt;
            if (o.HasKey("bala_luminosa")) instance.balaLuminosa = o["bala_luminosa"].AsInt;
            // stock_balas is stored as raw JSON text of per-type counts keyed by type id, and is
            // replaced only when it is an object. SumarStockBalaTipo parses and rewrites this same
            // string.
            if (o.HasKey("stock_balas") && o["stock_balas"].IsObject)
                instance.stockBalasJson = o["stock_balas"].ToString();
            if (o.HasKey("cohete")) instance.cohete = o["cohete"].AsInt;
            if (o.HasKey("bala_reparadora")) instance.balaReparadora = o["bala_reparadora"].AsInt;
            if (o.HasKey("polvora")) instance.polvora = o["polvora"].AsInt;
            if (o.HasKey("placas")) instance.placas = o["placas"].AsInt;
            if (o.HasKey("reparar")) instance.reparar = o["reparar"].AsInt;
            if (o.HasKey("arpon_bronce")) instance.arponBronce = o["arpon_bronce"].AsInt;
            if (o.HasKey("arpon_plata")) instance.arponPlata = o["arpon_plata"].AsInt;
            if (o.HasKey("arpon_oro")) instance.arponOro = o["arpon_oro"].AsInt;
        }

        // Each bonus object goes through its own applier, which compares max HP before and after
        // and notifies the local player only on a change.
        if (o.HasKey("vip"))
            AplicarVipDesdeJson(o["vip"]);

        if (o.HasKey("cubierta_caldero"))
            AplicarCubiertaCalderoDesdeJson(o["cubierta_caldero"]);

        if (o.HasKey("cubierta_huesos"))
            AplicarCubiertaHuesosDesdeJson(o["cubierta_huesos"]);

        if (o.HasKey("buff_hp_bono"))
            AplicarBonoHpDesdeJson(o["buff_hp_bono"]);
    }

    /// <summary>Alias de columna en datos / catálogo → nombre SQL.</summary>
    public static string NormalizarColumnaTienda(string columna)
    {
        // Null, empty or whitespace-only input becomes an empty string, which matches no case in
        // SumarRecursoColumna.
        if (string.IsNullOrWhiteSpace(columna))
            return "";
        // Trimming and lower-casing happen first, so " Rocket " becomes "rocket" and then
        // "cohete". Unlisted names come back in this normalized form; for example, "bala_tipo_3"
        // passes through to the per-type ammo path.
        string c = columna.Trim().ToLowerInvariant();
        switch (c)
        {
            case "bala_reparadora":
            case "bala_reparar":
            case "bala_de_reparar":
                return "bala_reparadora";
            case "kit_reparacion":
            case "kit_reparar":
            case "repair":
                return "reparar";
            case "cohetes":
            case "rocket":
                return "cohete";
            case "arpones_bronce":
            // Accented spellings match only when the input uses the same characters, because
            // ToLowerInvariant keeps diacritics.
            case "arpón_bronce":
                return "arpon_bronce";
            case "arpones_plata":
            case "arpón_plata":
                return "arpon_plata";
            case "arpones_oro":
            case "arpón_oro":
                return "arpon_oro";
            case "llave":
            case "key":
            case "keys":
                return "llaves";
            case "llave_evento":
            case "llaves_evento":
            case "llaveevento":
            case "event_key":
            case "eventkey":
                return "llaves_evento";
            case "speed":
            case "boost":
                return "velocidad";
            case "powder":
                return "polvora";
            case "placa":
                return "placas";
            case "mojo":
                return "mojos";
            default:
                return c;
        }
    }

    /// <summary>Columna de recurso presente en el JSON del inventario.</summary>
    public static bool JsonTieneColumnaRecurso(JSONNode j, string columna)
    {
        // Reports whether an inventory object can supply a column, including columns that the
        // inventory stores under another key.
        if (j == null || !j.IsObject || string.IsNullOrEmpty(columna))
            return false;
        if (j.HasKey(columna))
            return true;
        // A reparar column counts as present when the payload carries only bala_reparadora.
        if (columna == "reparar" && j.HasKey("bala_reparadora"))
            return true;
        // Any bala_tipo_N column counts as present whenever stock_balas is an object, without
        // checking that key N exists inside it.
        if (columna.StartsWith("bala_tipo_") && j["stock_balas"] != null && j["stock_balas"].IsObject)
            return true;
        return false;
    }

    /// <summary>Suma local tras comprar (sin depender solo del servidor).</summary>
    public static void SumarRecursoColumna(string columna, int cantidad)
    {
        // A zero amount returns early. Negative amounts subtract, and the plain counters below are
        // not clamped at zero.
        if (instance == null || cantidad == 0)
            return;
        columna = NormalizarColumnaTienda(columna);
        // bala_tipo_N with a positive integer N goes to the per-type stock; for example,
        // bala_tipo_7 with 20 adds 20 to key "7". A non-numeric or non-positive suffix falls
        // through to the switch, matches no case and is dropped.
        if (columna.StartsWith("bala_tipo_") && int.TryParse(columna.Substring("bala_tipo_".Length), out int tipoId) && tipoId > 0)
        {
            SumarStockBalaTipo(tipoId, cantidad);
            return;
        }
        // Columns that match no case are ignored without error.
        switch (columna)
        {
            case "oro":
                instance.oro += cantidad;
                break;
            case "perlas":
                instance.perlas += cantidad;
                break;
            case "exp":
                instance.exp += cantidad;
                break;
            case "pel":
                instance.pel += cantidad;
                GuardadoTemporal.pel = instance.pel;
                break;
            case "mojos":
                instance.mojos += cantidad;
                break;
            case "llaves":
                instance.llaves += cantidad;
                break;
            case "llaves_evento":
                instance.llavesEvento += cantidad;
                break;
            case "velocidad":
                instance.velocidad += cantidad;
                break;
            case "bala_fuego":
                instance.balaFuego += cantidad;
                break;
            case "bala_luminosa":
                instance.balaLuminosa += cantidad;
                break;
            case "cohete":
                instance.cohete += cantidad;
                break;
            case "bala_reparadora":
                {
                    // Repair ammo goes into the per-type stock when the catalog gives a positive
                    // id. Otherwise it is added to the balaReparadora counter.
                    int tCura = TiposBalaCatalogo.IdCuraPrincipal();
                    if (tCura > 0)
                        SumarStockBalaTipo(tCura, cantidad);
                    else
                        instance.balaReparadora += cantidad;
                    break;
                }
            case "polvora":
                instance.polvora += cantidad;
                break;
            case "placas":
                instance.placas += cantidad;
                break;
            case "arpon_bronce":
                instance.arponBronce += cantidad;
                break;
            case "arpon_plata":
                instance.arponPlata += cantidad;
                break;
            case "arpon_oro":
                instance.arponOro += cantidad;
                break;
            case "reparar":
                instance.reparar += cantidad;
                break;
        }
    }

    /// <summary>
    /// Read-modify-write on stockBalasJson: it parses the stored text, adjusts one type's count and
    /// serializes it back. Callers must have checked that instance is non-null.
    /// </summary>
    private static void SumarStockBalaTipo(int tipoId, int cantidad)
    {
        JSONNode stock;
        try
        {
            // Blank text is parsed as an empty object. A parse error or a non-object result also
            // restarts from an empty object, which discards the previous contents.
            stock = JSON.Parse(string.IsNullOrWhiteSpace(instance.stockBalasJson) ? "{}" : instance.stockBalasJson);
        }
        catch
        {
            stock = new JSONObject();
        }

        if (stock == null || !stock.IsObject)
            stock = new JSONObject();

        string key = tipoId.ToString();
        // A missing key counts as 0, and the sum is clamped at 0: with 5 stored and -8 added, the
        // key becomes 0 rather than -3.
        int cur = stock[key] != null ? stock[key].AsInt : 0;
        stock[key] = Mathf.Max(0, cur + cantidad);
        // Matching type ids also overwrite the named counters, so fields read by the UI agree with
        // the stock.
        if (tipoId == TiposBalaCatalogo.ClaseMunicionFuego)
            instance.balaFuego = stock[key].AsInt;
        if (tipoId == TiposBalaCatalogo.ClaseMunicionLuminosa)
            instance.balaLuminosa = stock[key].AsInt;
        if (TiposBalaCatalogo.EsCura(tipoId))
            instance.balaReparadora = stock[key].AsInt;
        instance.stockBalasJson = stock.ToString();
    }

    /// <summary>
    /// VIP state is filled only by AplicarVipDesdeJson. When the server reports VIP as inactive,
    /// HP, repair, loot and remaining time are zeroed.
    /// </summary>
    public bool vipActivo = false;
    public int vipDiasRestantes = 0;
    public int vipHpExtra = 0;
    public int vipReparacionPct = 0;
    public bool vipLootX2 = false;
    public bool vipStarterUsado = false;
    /// <summary>Segundos de VIP al cargar (servidor); se descuenta con tiempo real en el cliente.</summary>
    public int vipRestanteSeg = 0;
    /// <summary>
    /// Time.realtimeSinceStartup when vipRestanteSeg was last set; VipSegundosRestantes subtracts
    /// the elapsed real time from this mark.
    /// </summary>
    public float vipRestanteMarca = 0f;
    /// <summary>
    /// Added to VidaMaxCombate without any active flag, so it must be zero while the buff is off;
    /// AplicarBonoHpDesdeJson ensures that.
    /// </summary>
    public int bonoHpExtra = 0;
    public int bonoHpDiasRestantes = 0;

    /// <summary>Cubierta del Caldero: bono temporal.</summary>
    public bool cubiertaCalderoActiva = false;
    public int cubiertaCalderoHpExtra = 0;
    public int cubiertaCalderoReparacionPct = 0;
    public int cubiertaCalderoDanioPvpPct = 0; // 10 → ×1,10 PvP
    public bool cubiertaCalderoLootX2 = false;
    public int cubiertaCalderoRestanteSeg = 0;
    public float cubiertaCalderoRestanteMarca = 0f;

    /// <summary>Cubierta de Huesos: bonos de vida, daño y recompensas.</summary>
    public bool cubiertaHuesosActiva = false;
    public int cubiertaHuesosDiasRestantes = 0;
    /// <summary>
    /// Percent values as sent by the server. Only the HP, PvP, NPC-damage and reduction values
    /// trigger a push to the player when they change.
    /// </summary>
    public int cubiertaHuesosHpExtra = 0;
    public int cubiertaHuesosDanioPvpPct = 0;
    public int cubiertaHuesosDanioNpcPct = 0;
    public int cubiertaHuesosRedPvpPct = 0;
    public int cubiertaHuesosOroNpcPct = 0;
    public int cubiertaHuesosExpNpcPct = 0;

    /// <summary>Vida máxima para combate: base del elite + VIP + bonos simultáneos.</summary>
    public int VidaMaxCombate => vidaMaxElite + (vipActivo ? Mathf.Max(0, vipHpExtra) : 0)
        + (cubiertaCalderoActiva ? Mathf.Max(0, cubiertaCalderoHpExtra) : 0)
        + (cubiertaHuesosActiva ? Mathf.Max(0, cubiertaHuesosHpExtra) : 0)
        + Mathf.Max(0, bonoHpExtra);

    /// <summary>
    /// Converts the Caldero PvP percent into a fraction clamped to 0..1: 10 gives 0.10, 150 gives
    /// 1.0 and negatives give 0. The result is zero while the bonus is inactive.
    /// </summary>
    public float BonusDanioPvpCubiertaCaldero =>
        cubiertaCalderoActiva ? Mathf.Clamp01(cubiertaCalderoDanioPvpPct / 100f) : 0f;

    /// <summary>Segundos de espera antes de cambiar de mapa (100% VIP; base 15s).</summary>
    public int SalidaMapaSegundos => vipActivo ? Mathf.Max(1, vipSalidaSegundos) : 15;

    /// <summary>Segundos restantes según reloj del cliente (descuenta con tiempo real desde la última carga).</summary>
    public int CubiertaCalderoSegundosRestantes
    {
        // Server seconds minus the whole seconds of real time since the last apply, floored at 0.
        // For example, 3600 with 90.7 s elapsed gives 3510. Real time keeps counting when the time
        // scale is paused.
        get
        {
            if (!cubiertaCalderoActiva)
                return 0;
            float pasado = Time.realtimeSinceStartup - cubiertaCalderoRestanteMarca;
            int s = cubiertaCalderoRestanteSeg - Mathf.FloorToInt(pasado);
            return Mathf.Max(0, s);
        }
    }

    /// <summary>
    /// Same countdown as the Caldero one, based on vipRestanteSeg and vipRestanteMarca; it returns
    /// 0 whenever VIP is inactive.
    /// </summary>
    public int VipSegundosRestantes
    {
        get
        {
            if (!vipActivo)
                return 0;
            float pasado = Time.realtimeSinceStartup - vipRestanteMarca;
            int s = vipRestanteSeg - Mathf.FloorToInt(pasado);
            return Mathf.Max(0, s);
        }
    }

    /// <summary>Texto VIP: 1 hora, 3 horas y 45 min, solo minutos, etc.</summary>
    public static string FormatoDuracionVip(int segundos)
    {
        // Negative input counts as 0, and leftover seconds are dropped. For example, 93784 gives
        // "1 d 2 h", 13500 gives "3 h 45 min" and 59 gives "menos de 1 min".
        segundos = Mathf.Max(0, segundos);
        int d = segundos / 86400;
        int h = (segundos % 86400) / 3600;
        int m = (segundos % 3600) / 60;

        if (d > 0)
        {
            if (h > 0)
                return d + " d " + h + " h";
            // With days and no leftover hours, minutes are not shown: 86520 s reads "1 día".
            return d + (d == 1 ? " día" : " días");
        }
        if (h > 0 && m > 0)
            return h + " h " + m + " min";
        if (h > 0)
            return h + (h == 1 ? " hora" : " horas");
        if (m > 0)
            return m + " min";
        return "menos de 1 min";
    }

    /// <summary>
    /// Captures max HP first, so the local player is updated only when the combined total actually
    /// moves.
    /// </summary>
    public static void AplicarBonoHpDesdeJson(JSONNode b)
    {
        if (instance == null || b == null) return;
        int vidaMaxAntes = instance.VidaMaxCombate;
        // A missing activo counts as inactive, and hp_extra is floored at 0. An inactive buff then
        // resets all three fields.
        bool activo = b["activo"] != null && b["activo"].AsBool;
        instance.bonoHpExtra = activo && b["hp_extra"] != null ? Mathf.Max(0, b["hp_extra"].AsInt) : 0;
        instance.bonoHpHasta = b["hasta"] != null ? b["hasta"].Value : "";
        instance.bonoHpDiasRestantes = b["dias_restantes"] != null ? b["dias_restantes"].AsInt : 0;
        if (!activo)
        {
            instance.bonoHpExtra = 0;
            instance.bonoHpHasta = "";
            instance.bonoHpDiasRestantes = 0;
        }
        // Sends the current VIP flag together with the new combined max HP; this is skipped while
        // there is no local player.
        if (instance.VidaMaxCombate != vidaMaxAntes && JugadorDatos.localJugador != null)
            JugadorDatos.localJugador.CmdSetVip(instance.vipActivo, instance.VidaMaxCombate);
    }

    /// <summary>
    /// Snapshots the Caldero flag and max HP before applying. On a real change it sends both the
    /// combined max HP and the new Caldero flag to the local player.
    /// </summary>
    public static void AplicarCubiertaCalderoDesdeJson(JSONNode v)
    {
        if (instance == null || v == null || !v.IsObject)
            return;
        bool activoAntes = instance.cubiertaCalderoActiva;
        int vidaMaxAntes = instance.VidaMaxCombate;
        JSONObject o = v.AsObject;
        instance.cubiertaCalderoActiva = o.HasKey("activo") && o["activo"].AsBool;
        instance.cubiertaCalderoHasta = o.HasKey("hasta") ? o["hasta"].Value : "";
        instance.cubiertaCalderoHpExtra = o.HasKey("hp_extra") ? o["hp_extra"].AsInt : 0;
        // salida_seg is floored at 1 and defaults to 15 when absent.
        instance.cubiertaCalderoSalidaSeg = o.HasKey("salida_seg") ? Mathf.Max(1, o["salida_seg"].AsInt) : 15;
        instance.cubiertaCalderoReparacionPct = o.HasKey("reparacion_pct") ? o["reparacion_pct"].AsInt : 0;
        instance.cubiertaCalderoDanioPvpPct = o.HasKey("danio_pvp_pct") ? o["danio_pvp_pct"].AsInt : 0;
        instance.cubiertaCalderoLootX2 = false;
        if (o.HasKey("nombre") && !string.IsNullOrEmpty(o["nombre"].Value))
            instance.cubiertaCalderoNombre = o["nombre"].Value;
        // Remaining time prefers restante_seg. Otherwise dias_restantes is converted at 86400 s
        // per day, so 2 days gives 172800; with neither key it is 0. The mark below restarts the
        // countdown from this apply.
        if (o.HasKey("restante_seg"))
            instance.cubiertaCalderoRestanteSeg = Mathf.Max(0, o["restante_seg"].AsInt);
        else if (o.HasKey("dias_restantes"))
            instance.cubiertaCalderoRestanteSeg = Mathf.Max(0, o["dias_restantes"].AsInt) * 86400;
        else
            instance.cubiertaCalderoRestanteSeg = 0;
        instance.cubiertaCalderoRestanteMarca = Time.realtimeSinceStartup;
        // An inactive deck zeroes its combat values so that VidaMaxCombate and the PvP bonus drop
        // them; nombre and hasta are kept as received.
        if (!instance.cubiertaCalderoActiva)
        {
            instance.cubiertaCalderoRestanteSeg = 0;
            instance.cubiertaCalderoLootX2 = false;
            instance.cubiertaCalderoReparacionPct = 0;
            instance.cubiertaCalderoDanioPvpPct = 0;
            instance.cubiertaCalderoHpExtra = 0;
        }
        if (activoAntes != instance.cubiertaCalderoActiva || vidaMaxAntes != instance.VidaMaxCombate)
        {
            if (JugadorDatos.localJugador != null)
            {
                JugadorDatos.localJugador.CmdSetVip(instance.vipActivo, instance.VidaMaxCombate);
                JugadorDatos.localJugador.CmdSetCubiertaCaldero(instance.cubiertaCalderoActiva);
            }
        }
    }

    /// <summary>
    /// Snapshots the Bone flag, max HP and three damage percents, then notifies only when one of
    /// them changed. Gold and EXP percents alone trigger nothing.
    /// </summary>
    public static void AplicarCubiertaHuesosDesdeJson(JSONNode v)
    {
        if (instance == null || v == null || !v.IsObject)
            return;
        bool activoAntes = instance.cubiertaHuesosActiva;
        int vidaMaxAntes = instance.VidaMaxCombate;
        int pvpAntes = instance.cubiertaHuesosDanioPvpPct;
        int npcAntes = instance.cubiertaHuesosDanioNpcPct;
        int redAntes = instance.cubiertaHuesosRedPvpPct;
        JSONObject o = v.AsObject;
        instance.cubiertaHuesosActiva = o.HasKey("activo") && o["activo"].AsBool;
        instance.cubiertaHuesosHasta = o.HasKey("hasta") ? o["hasta"].Value : "";
        instance.cubiertaHuesosDiasRestantes = o.HasKey("dias_restantes") ? o["dias_restantes"].AsInt : 0;
        instance.cubiertaHuesosHpExtra = o.HasKey("hp_extra") ? Mathf.Max(0, o["hp_extra"].AsInt) : 0;
        instance.cubiertaHuesosDanioPvpPct = o.HasKey("danio_pvp_pct") ? o["danio_pvp_pct"].AsInt : 0;
        instance.cubiertaHuesosDanioNpcPct = o.HasKey("danio_npc_pct") ? o["danio_npc_pct"].AsInt : 0;
        instance.cubiertaHuesosRedPvpPct = o.HasKey("red_pvp_pct") ? o["red_pvp_pct"].AsInt : 0;
        instance.cubiertaHuesosOroNpcPct = o.HasKey("oro_npc_pct") ? o["oro_npc_pct"].AsInt : 0;
        instance.cubiertaHuesosExpNpcPct = o.HasKey("exp_npc_pct") ? o["exp_npc_pct"].AsInt : 0;
        if (!instance.cubiertaHuesosActiva)
        {
            instance.cubiertaHuesosHasta = "";
            instance.cubiertaHuesosDiasRestantes = 0;
            instance.cubiertaHuesosHpExtra = 0;
            instance.cubiertaHuesosDanioPvpPct = 0;
            instance.cubiertaHuesosDanioNpcPct = 0;
            instance.cubiertaHuesosRedPvpPct = 0;
            instance.cubiertaHuesosOroNpcPct = 0;
            instance.cubiertaHuesosExpNpcPct = 0;
        }
        bool bonosCambiaron =
            activoAntes != instance.cubiertaHuesosActiva
            || vidaMaxAntes != instance.VidaMaxCombate
            || pvpAntes != instance.cubiertaHuesosDanioPvpPct
            || npcAntes != instance.cubiertaHuesosDanioNpcPct
            || redAntes != instance.cubiertaHuesosRedPvpPct;
        if (!bonosCambiaron)
            return;

        if (JugadorDatos.localJugador != null)
        {
            // CmdSetVip is sent only when max HP moved, but the Bone flag is re-sent whenever any
            // tracked value changed.
            if (vidaMaxAntes != instance.VidaMaxCombate)
                JugadorDatos.localJugador.CmdSetVip(instance.vipActivo, instance.VidaMaxCombate);
            JugadorDatos.localJugador.CmdSetCubiertaHuesos(instance.cubiertaHuesosActiva);
        }
        // The null-conditional access lets the name-plate refresh be skipped when there is no
        // local player or it has no such component.
        var placa = JugadorDatos.localJugador?.GetComponent<MostrarNombreEnPrefab>();
        placa?.RefrescarCubiertasVisual();
    }

    /// <summary>
    /// Uses the same pattern as the deck appliers. Remaining time comes from restante_seg, or else
    /// from dias_restantes × 86400. A change in the flag or in total max HP sends CmdSetVip and
    /// refreshes the name plate.
    /// </summary>
    public static void AplicarVipDesdeJson(JSONNode v)
    {
        if (instance == null || v == null || !v.IsObject)
            return;
        bool activoAntes = instance.vipActivo;
        int vidaMaxAntes = instance.VidaMaxCombate;
        JSONObject o = v.AsObject;
        instance.vipActivo = o.HasKey("activo") && o["activo"].AsBool;
        instance.vipHasta = o.HasKey("hasta") ? o["hasta"].Value : "";
        instance.vipDiasRestantes = o.HasKey("dias_restantes") ? o["dias_restantes"].AsInt : 0;
        instance.vipHpExtra = o.HasKey("hp_extra") ? o["hp_extra"].AsInt : 0;
        instance.vipSalidaSegundos = o.HasKey("salida_seg") ? Mathf.Max(1, o["salida_seg"].AsInt) : 15;
        instance.vipReparacionPct = o.HasKey("reparacion_pct") ? o["reparacion_pct"].AsInt : 0;
        instance.vipLootX2 = o.HasKey("loot_x2") && o["loot_x2"].AsBool;
        // vipStarterUsado is kept even when VIP is inactive.
        instance.vipStarterUsado = o.HasKey("starter_usado") && o["starter_usado"].AsBool;
        if (o.HasKey("restante_seg"))
            instance.vipRestanteSeg = Mathf.Max(0, o["restante_seg"].AsInt);
        else
            instance.vipRestanteSeg = Mathf.Max(0, instance.vipDiasRestantes) * 86400;
        instance.vipRestanteMarca = Time.realtimeSinceStartup;
        if (!instance.vipActivo)
        {
            instance.vipRestanteSeg = 0;
            instance.vipLootX2 = false;
            instance.vipReparacionPct = 0;
            instance.vipHpExtra = 0;
        }
        if (activoAntes != instance.vipActivo || vidaMaxAntes != instance.VidaMaxCombate)
        {
            if (JugadorDatos.localJugador != null)
            {
                JugadorDatos.localJugador.CmdSetVip(instance.vipActivo, instance.VidaMaxCombate);
                var placa = JugadorDatos.localJugador.GetComponent<MostrarNombreEnPrefab>();
                placa?.RefrescarCubiertasVisual();
            }
        }
    }

    public int Nivel
    {
        get
        {
            // The level is capped by progress and by EXP. The progress cap is nivelMisiones when
            // positive, otherwise nivelDesbloqueado. For example, nivelMisiones 3 with 200000 EXP
            // (EXP level 4) gives 3. nivelMisiones 0, nivelDesbloqueado 5 and 40000 EXP gives 2.
            int max = Mathf.Max(1, nivelMisiones > 0 ? nivelMisiones : nivelDesbloqueado);
            return Mathf.Max(1, Mathf.Min(max, NivelPorExp));
        }
    }

    /// <summary>Nivel derivado únicamente de la experiencia del jugador.</summary>
    public int NivelPorExp => NivelDesdeExp(exp);

    /// <summary>Umbrales EXP por nivel (índice 0 = nivel 1). Vendrá del servidor.</summary>
    public int[] expNiveles = new int[] { 0, 35000, 80000, 150000, 300000, 750000, 1000000 };

    /// <summary>
    /// Replaces the thresholds from a server array. Negatives become 0 and each entry is raised to
    /// at least the previous one, so [0, 500, 300] is stored as [0, 500, 500]. Non-arrays and empty
    /// arrays leave the current table.
    /// </summary>
    public void AplicarExpNiveles(JSONNode node)
    {
        if (node == null || !node.IsArray || node.Count < 1)
            return;
        int[] nuevo = new int[node.Count];
        int prev = 0;
        for (int i = 0; i < node.Count; i++)
        {
            int umbral = Mathf.Max(0, node[i].AsInt);
            if (i > 0)
                umbral = Mathf.Max(prev, umbral);
            nuevo[i] = umbral;
            prev = umbral;
        }
        expNiveles = nuevo;
    }

    /// <summary>
    /// The level is the 1-based index of the last threshold at or below the EXP. With the default
    /// table, 80000 gives 3 and 999999 gives 6. The default table is used when there is no instance
    /// or its table is empty.
    /// </summary>
    public static int NivelDesdeExp(int experiencia)
    {
        experiencia = Mathf.Max(0, experiencia);
        var niveles = instance != null && instance.expNiveles != null && instance.expNiveles.Length > 0
            ? instance.expNiveles
            : new int[] { 0, 35000, 80000, 150000, 300000, 750000, 1000000 };
        int nivel = 1;
        for (int i = 0; i < niveles.Length; i++)
        {
            // The early break relies on ascending thresholds, which AplicarExpNiveles enforces; a
            // first threshold above the EXP still yields level 1.
            if (experiencia < niveles[i])
                break;
            nivel = i + 1;
        }
        return Mathf.Max(1, nivel);
    }

    // Datos del Elite que lee el Cliente
    public int nivelDesbloqueado = 1;
    /// <summary>Web: nivel de las misiones en progreso (al elegir mapa).</summary>
    public int nivelMisiones = 1;
    /// <summary>
    /// Player data; the resource counters below are overwritten by AplicarRecursosClienteDesdeJson
    /// and adjusted by SumarRecursoColumna.
    /// </summary>
    public int id;
    public int danioTotal;
    public string usuario;
    public string correo;
    public int elite;
    public int vidaActual;
    /// <summary>
    /// Base max HP; VidaMaxCombate adds the active bonuses on top of it.
    /// </summary>
    public int vidaMaxElite;
    public int oro;
    public int perlas;
    public int exp;
    public int pel;
    public int mojos;
    public int llaves;
    public int llavesEvento;
    public int velocidad;
    public int balaFuego;
    public int balaLuminosa;
    /// <summary>
    /// Starts as "{}" so the first per-type addition parses an empty object.
    /// </summary>
    public string stockBalasJson = "{}";
    public int cohete;
    public int balaReparadora;
    public int polvora;
    public int placas;
    public int reparar;
    public int arponBronce;
    public int arponPlata;
    public int arponOro;

    // Bonos temporales obtenidos en la Tienda
    public float bonoDano = -1f; // -1 significa que no hay bonos

    // Configuración del Elite del servidor
    public float velocidadJugadorElite = 5f;
    public float rangoDisparoElite = 8f;

    /// <summary>
    /// Keeps the first instance: later copies destroy their own GameObject, and the kept one
    /// survives scene loads.
    /// </summary>
    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        // Clears the static only for the current instance, so a destroyed duplicate cannot null
        // out the live one.
        if (instance == this)
            instance = null;
    }
}
