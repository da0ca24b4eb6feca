/*
 * Keeps a client-side copy of one server-side level mission and sends player actions to it. A
 * coroutine polls the server every 2.5 real seconds while the component is enabled, then checks
 * whether the local player has reached the current location point. Every response, whether from
 * polling, accepting, cancelling or progress reports, goes through AplicarJson, which overwrites
 * the replicated fields, rebuilds the point list and raises OnActualizada. Other code reports
 * progress through the static Reportar methods, which create the singleton first if needed. String
 * keys in _enviando track requests in flight so the same request isn't started again while
 * pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Misión de NIVEL de SERVICIO: estado, progreso y puntos de ubicación sincronizados con el servidor.
/// </summary>
public class MisionNivelServicio : MonoBehaviour
{
    /// <summary>
    /// Set by Asegurar or Awake. The first instance wins, and any later component destroys itself.
    /// </summary>
    public static MisionNivelServicio Instance { get; private set; }
    /// <summary>
    /// Raised after each applied response, after an ok:false answer, and after accept or cancel
    /// finish, even when the request failed.
    /// </summary>
    public static event Action OnActualizada;

    // ─── estado replicado ──────────────────────────────────────
    public string estado = "bloqueada";
    public int nivelDesbloqueado = 1;
    public int nivelObjetivo = 2;
    public int expActual;
    public int expRequerida;
    public string mensaje = "";

    public string titulo = "";
    public string descripcion = "";
    /// <summary>
    /// In these comma declarations only the second field gets the default. progUbicaciones starts
    /// at 0 and objUbicaciones at 15, and the same holds for the lines below.
    /// </summary>
    public int progUbicaciones, objUbicaciones = 15;
    public int progNpc1, objNpc1 = 10;
    public string npc1Nombre = "";
    public int progNpc2, objNpc2 = 10;
    public string npc2Nombre = "";
    public int progBrillos, objBrillos = 50;
    public int progMonstruos, objMonstruos = 15;
    public int recompensaOro, recompensaExp, recompensaPerlas, recompensaPel;
    /// <summary>
    /// Whole seconds of remaining wait. Update counts it down, and reaching zero triggers a
    /// refresh.
    /// </summary>
    public int cooldownSegundos;
    /// <summary>
    /// Stops PuedeAceptar even when the state is "disponible".
    /// </summary>
    public bool bloqueada;

    public string mapa = "";
    /// <summary>
    /// Readonly list that is cleared and refilled in place, so anyone holding the reference sees
    /// the new contents.
    /// </summary>
    public readonly List<MisionPunto> puntos = new List<MisionPunto>();

    /// <summary>
    /// Holds "listar", "aceptar", "cancelar" and the progress keys built in EnviarProgresoPara.
    /// </summary>
    readonly HashSet<string> _enviando = new HashSet<string>();
    /// <summary>
    /// Point indices already reported as reached. It is cleared whenever mission data is applied,
    /// so each index is reported at most once per received point list.
    /// </summary>
    readonly HashSet<int> _puntosEnviados = new HashSet<int>();
    Coroutine _poll;
    /// <summary>
    /// Appended to non-location progress keys so that each such request gets its own key and they
    /// never block each other.
    /// </summary>
    int _seq;
    string _estadoPrev = "";

    public bool EstaActiva => estado == "activa";
    public bool EstaDisponible => estado == "disponible";
    public bool EstaLista => estado == "lista";
    public bool EstaCancelada => estado == "cancelada";
    public bool PuedeAceptar => EstaDisponible && !bloqueada;

    /// <summary>
    /// Reuses or creates the object named "PirateRealmsBackend", keeps it across scene loads, and
    /// adds this component if it is missing.
    /// </summary>
    public static MisionNivelServicio Asegurar()
    {
        if (Instance != null) return Instance;
        var root = GameObject.Find("PirateRealmsBackend");
        if (root == null) root = new GameObject("PirateRealmsBackend");
        DontDestroyOnLoad(root);
        Instance = root.GetComponent<MisionNivelServicio>();
        if (Instance == null) Instance = root.AddComponent<MisionNivelServicio>();
        return Instance;
    }

    void Awake()
    {
        // Only the duplicate component is destroyed. The GameObject and its other components stay
        // in place.
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnEnable()
    {
        // The guard keeps a second polling loop from starting when the component is re-enabled.
        if (_poll == null) _poll = StartCoroutine(Bucle());
    }

    void OnDisable()
    {
        if (_poll != null) { StopCoroutine(_poll); _poll = null; }
    }

    void Update()
    {
        if (cooldownSegundos <= 0) return;
        float prev = cooldownSegundos;
        float next = cooldownSegundos - Time.unscaledDeltaTime;
        cooldownSegundos = next > 0f ? Mathf.CeilToInt(next) : 0;
        // When the countdown ends, fresh state is requested right away instead of waiting for the
        // next poll.
        if (prev > 0 && cooldownSegundos <= 0) Pedir();
    }

    IEnumerator Bucle()
    {
        // Realtime wait, so polling continues while Time.timeScale is zero. One instance is reused
        // for every iteration.
        var wait = new WaitForSecondsRealtime(2.5f);
        Pedir();
        while (true)
        {
            yield return wait;
            Pedir();
            // Pedir only starts a coroutine, so this check runs against the state from the last
            // completed response.
            RevisarCoordenadas();
        }
    }

    public void Pedir()
    {
        // Does nothing without a logged-in user id. It also skips while a list request is pending,
        // so slow responses don't pile up.
        if (GuardadoTemporal.Id <= 0 || _enviando.Contains("listar")) return;
        StartCoroutine(CoListar());
    }

    IEnumerator CoListar()
    {
        // StartCoroutine runs this body up to the first yield at once, so the key is in place
        // before Pedir returns.
        _enviando.Add("listar");
        string url = PirateRealmsApi.Url("obtener_mision_nivel.php?idUsuario=" + GuardadoTemporal.Id);
        using (var www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();
            // On failure the previous state is kept without any message.
            if (www.result == UnityWebRequest.Result.Success) AplicarJson(www.downloadHandler.text);
        }
        _enviando.Remove("listar");
    }

    public void Aceptar()
    {
        if (_enviando.Contains("aceptar") || !PuedeAceptar) return;
        StartCoroutine(CoAceptar());
    }

    public void Cancelar()
    {
        if (_enviando.Contains("cancelar") || !EstaActiva) return;
        StartCoroutine(CoCancelar());
    }

    IEnumerator CoAceptar()
    {
        _enviando.Add("aceptar");
        var form = new WWWForm();
        form.AddField("idUsuario", GuardadoTemporal.Id);
        form.AddField("accion", "aceptar");
        // Uses the local player's current map and falls back to the saved map when there is no
        // player.
        string mapa = JugadorDatos.localJugador != null
            ? JugadorDatos.localJugador.mapaActual
            : GuardadoTemporal.mapa;
        form.AddField("mapa", mapa ?? "");
        // The first location point is generated on the client and sent as a one-element array.
        form.AddField("puntos", GenerarPrimerPuntoJson());

        using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("mision_nivel_accion.php"), form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
                AplicarJson(www.downloadHandler.text);
            else
                mensaje = "No se pudo contactar el muelle.";
        }

        _enviando.Remove("aceptar");
        OnActualizada?.Invoke();
        // Whether the request succeeded or not, the general mission service is also asked to
        // refresh.
        MisionesServicio.Asegurar().Pedir();
    }

    IEnumerator CoCancelar()
    {
        _enviando.Add("cancelar");
        var form = new WWWForm();
        form.AddField("idUsuario", GuardadoTemporal.Id);
        form.AddField("accion", "cancelar");

        using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("mision_nivel_accion.php"), form))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
                AplicarJson(www.downloadHandler.text);
            else
                mensaje = "No se pudo contactar el muelle.";
        }

        _enviando.Remove("cancelar");
        OnActualizada?.Invoke();
        MisionesServicio.Asegurar().Pedir();
    }

    /// <summary>
    /// Static entry points, which can report for users other than the local one. Asegurar makes
    /// sure Instance exists before it is used.
    /// </summary>
    public static void ReportarNpcHundido(int idUsuario, string npcNombre)
    {
        if (idUsuario <= 0 || string.IsNullOrEmpty(npcNombre)) return;
        Asegurar();
        // An index of -1 marks progress that is not tied to a location point.
        Instance.EnviarProgresoPara(idUsuario, "npc", 1, -1, npcNombre);
    }

    public static void ReportarBrillo(int idUsuario)
    {
        if (idUsuario <= 0) return;
        Asegurar();
        Instance.EnviarProgresoPara(idUsuario, "brillos", 1, -1, "");
    }

    public static void ReportarMonstruoHundido(int idUsuario)
    {
        if (idUsuario <= 0) return;
        Asegurar();
        Instance.EnviarProgresoPara(idUsuario, "monstruos", 1, -1, "");
    }

    /// <summary>
    /// Null counts as empty, and the comparison trims spaces and ignores case, so " Kraken "
    /// matches "kraken".
    /// </summary>
    static bool NombresIguales(string a, string b)
    {
        return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    void EnviarProgreso(string parte, int cantidad, int indice, string npcNombre)
    {
        EnviarProgresoPara(GuardadoTemporal.Id, parte, cantidad, indice, npcNombre);
    }

    void EnviarProgresoPara(int idUsuario, string parte, int cantidad, int indice, string npcNombre)
    {
        if (idUsuario <= 0 || string.IsNullOrEmpty(parte)) return;

        // For the local user, a sunk NPC is mapped to npc1 or npc2 by name, but only while that
        // counter is below its objective. Otherwise the report is dropped. Other users' reports go
        // out as "npc_auto".
        if (parte == "npc")
        {
            if (idUsuario == GuardadoTemporal.Id)
            {
                if (!EstaActiva) return;
                if (NombresIguales(npcNombre, npc1Nombre) && progNpc1 < objNpc1) parte = "npc1";
                else if (NombresIguales(npcNombre, npc2Nombre) && progNpc2 < objNpc2) parte = "npc2";
                else return;
            }
            else
                parte = "npc_auto";
        }
        else if (idUsuario == GuardadoTemporal.Id && !EstaActiva && parte != "ubicaciones")
            return;

        // For example, user 7's third report of "brillos" gives "p:7:brillos:-1:3".
        string key = "p:" + idUsuario + ":" + parte + ":" + indice + ":" + (++_seq);
        if (parte == "ubicaciones")
        {
            // Location keys leave out the sequence, so a second report for the same point is
            // ignored while the first is still pending.
            key = "p:" + idUsuario + ":ubic:" + indice;
            if (_enviando.Contains(key)) return;
        }
        StartCoroutine(CoProgreso(idUsuario, parte, cantidad, indice, npcNombre, key));
    }

    IEnumerator CoProgreso(int idUsuario, string parte, int cantidad, int indice, string npcNombre, string key)
    {
        _enviando.Add(key);
        var form = new WWWForm();
        form.AddField("idUsuario", idUsuario);
        form.AddField("accion", "progreso");
        form.AddField("parte", parte);
        form.AddField("cantidad", cantidad);
        form.AddField("indice", indice);
        form.AddField("npcNombre", npcNombre ?? "");
        // Only the local user's location reports carry a new point, built from the current list.
        if (parte == "ubicaciones" && idUsuario == GuardadoTemporal.Id)
            form.AddField("puntos", GenerarSiguientePuntoJson());

        using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("mision_nivel_accion.php"), form))
        {
            yield return www.SendWebRequest();
            // Responses for other users are not applied, because they describe another player's
            // mission.
            if (www.result == UnityWebRequest.Result.Success && idUsuario == GuardadoTemporal.Id)
                AplicarJson(www.downloadHandler.text);
        }

        _enviando.Remove(key);
    }

    void RevisarCoordenadas()
    {
        // Needs an active mission, known points, a local player and a mission map that matches the
        // player's current map code.
        if (!EstaActiva || puntos == null || puntos.Count == 0) return;
        var jugador = JugadorDatos.localJugador;
        if (jugador == null || string.IsNullOrEmpty(mapa)) return;
        if (!MapaRutas.MismoCodigo(jugador.mapaActual, mapa)) return;

        Transform mapaTf = MapasDesdeAdmin.Buscar(mapa);
        if (mapaTf == null) return;

        int idx = IndicePuntoActual();
        if (idx < 0 || _puntosEnviados.Contains(idx)) return;

        MisionPunto p = puntos[idx];
        if (p == null) return;

        // Points are compared in the map transform's local space, on x and y only.
        Vector3 local = mapaTf.InverseTransformPoint(jugador.transform.position);
        float dist = Vector2.Distance(new Vector2(local.x, local.y), new Vector2(p.x, p.y));
        // Counts as reached within 4.5 local units of the point.
        if (dist > 4.5f) return;

        // Marked before sending, so the next poll doesn't report the same point while the request
        // is pending.
        _puntosEnviados.Add(idx);
        int paso = idx + 1;
        // The larger of the objective and the known point count. With objective 15 and one point,
        // the first arrival shows "(1/15)".
        int total = Mathf.Max(objUbicaciones, puntos.Count);
        string aviso = total > 1
            ? "Has llegado a la ubicación (" + paso + "/" + total + ")."
            : "Has llegado a la ubicación.";
        NotificationManager.instance?.ShowMessage(aviso);
        MisionesMarcas.CelebrarLlegada();
        EnviarProgreso("ubicaciones", 1, idx, "");
    }

    /// <summary>
    /// Returns the first point whose ok is 0, or -1 when the list is empty or every point is
    /// reached.
    /// </summary>
    public int IndicePuntoActual()
    {
        for (int i = 0; i < puntos.Count; i++)
            if (puntos[i] != null && puntos[i].ok == 0) return i;
        return -1;
    }

    public MisionPunto PuntoActual()
    {
        int i = IndicePuntoActual();
        return i < 0 ? null : puntos[i];
    }

    /// <summary>
    /// Builds a one-element JSON array with a point that avoids the player's position when the map
    /// and player can be found.
    /// </summary>
    static string GenerarPrimerPuntoJson()
    {
        var usados = new List<Vector2>();
        var jugador = JugadorDatos.localJugador;
        string mapa = jugador != null ? jugador.mapaActual : GuardadoTemporal.mapa;

        Transform mapaTf = MapasDesdeAdmin.Buscar(mapa);
        if (jugador != null && mapaTf != null)
        {
            Vector3 local = mapaTf.InverseTransformPoint(jugador.transform.position);
            usados.Add(new Vector2(local.x, local.y));
        }

        Vector2 p = PuntoAleatorio(usados, mapa);
        // Invariant culture keeps a dot as the decimal separator in any locale, so 3.14159 becomes
        // "3.14".
        return "[{\"x\":" + p.x.ToString("0.00", CultureInfo.InvariantCulture) +
               ",\"y\":" + p.y.ToString("0.00", CultureInfo.InvariantCulture) + ",\"ok\":0}]";
    }

    // ═══════════════════════════════════════════════════════════
    //  JSON
    // ═══════════════════════════════════════════════════════════

    string GenerarSiguientePuntoJson()
    {
        // Avoids all existing points and the player's position. Unlike the first point, it returns
        // a single object, not an array.
        var usados = new List<Vector2>();
        for (int i = 0; i < puntos.Count; i++)
            if (puntos[i] != null) usados.Add(new Vector2(puntos[i].x, puntos[i].y));

        var jugador = JugadorDatos.localJugador;
        if (jugador != null && !string.IsNullOrEmpty(mapa))
        {
            Transform mapaTf = MapasDesdeAdmin.Buscar(mapa);
            if (mapaTf != null)
            {
                Vector3 local = mapaTf.InverseTransformPoint(jugador.transform.position);
                usados.Add(new Vector2(local.x, local.y));
            }
        }

        Vector2 p = PuntoAleatorio(usados, mapa);
        return "{\"x\":" + p.x.ToString("0.00", CultureInfo.InvariantCulture) +
               ",\"y\":" + p.y.ToString("0.00", CultureInfo.InvariantCulture) + ",\"ok\":0}";
    }

    static Vector2 PuntoAleatorio(List<Vector2> usados, string codigoMapa = null)
    {
        return SpawnZonaMapa.PuntoMisionUbicacion(codigoMapa, usados, 10f, 96);
    }

    void AplicarJson(string raw)
    {
        JSONNode n = null;
        // Parse errors are swallowed. A null result leaves all state unchanged and raises no
        // event.
        try { n = JSON.Parse(raw); } catch { }
        if (n == null) return;

        // An explicit ok:false only updates the message and notifies listeners. The mission state
        // stays as it was.
        if (n["ok"] != null && !n["ok"].AsBool)
        {
            if (n["mensaje"] != null) mensaje = n["mensaje"].Value;
            OnActualizada?.Invoke();
            return;
        }

        // A response marked as ignored changes nothing and raises no event.
        if (n["ignorado"] != null && n["ignorado"].AsBool)
            return;

        string estadoPrev = estado;
        bool mostrarMensaje = false;

        if (n["nivel_misiones"] != null && SessionManager.instance != null)
            SessionManager.instance.nivelMisiones = Mathf.Max(1, n["nivel_misiones"].AsInt);
        // The server's unlocked level goes into SessionManager and is then read back from its
        // Nivel. The local field ends up with the session's value, which is then saved and sent
        // through the player command.
        if (n["nivel_desbloqueado"] != null)
        {
            nivelDesbloqueado = Mathf.Max(1, n["nivel_desbloqueado"].AsInt);
            if (SessionManager.instance != null)
            {
                SessionManager.instance.nivelDesbloqueado = nivelDesbloqueado;
                if (n["nivel_misiones"] == null)
                    SessionManager.instance.nivelMisiones = nivelDesbloqueado;
                nivelDesbloqueado = SessionManager.instance.Nivel;
                SessionManager.instance.nivelDesbloqueado = nivelDesbloqueado;
            }
            GuardadoTemporal.nivelDesbloqueado = nivelDesbloqueado;
            if (JugadorDatos.localJugador != null && JugadorDatos.localJugador.isLocalPlayer)
                JugadorDatos.localJugador.CmdActualizarNivelDesbloqueado(nivelDesbloqueado);
        }
        // Clamped to at least 2.
        if (n["nivel_objetivo"] != null) nivelObjetivo = Mathf.Max(2, n["nivel_objetivo"].AsInt);
        if (n["exp_actual"] != null) expActual = n["exp_actual"].AsInt;
        if (n["exp_requerida"] != null) expRequerida = n["exp_requerida"].AsInt;
        if (n["estado"] != null) estado = n["estado"].Value ?? "bloqueada";

        // When the cooldown field is missing it resets to zero, except in the cancelled state, so
        // a cancel countdown survives responses that don't resend it.
        if (n["cooldown_segundos"] != null)
            cooldownSegundos = Mathf.Max(0, n["cooldown_segundos"].AsInt);
        else if (estado != "cancelada")
            cooldownSegundos = 0;

        // When the flag is missing, it is only kept for the "disponible" state.
        if (n["bloqueada"] != null) bloqueada = n["bloqueada"].AsInt != 0;
        else if (estado != "disponible") bloqueada = false;

        string msgN = n["mensaje"] != null ? n["mensaje"].Value : "";
        string avisoN = n["aviso"] != null ? n["aviso"].Value : "";
        // "mensaje" takes priority over "aviso". If both are empty, the previous message stays.
        if (!string.IsNullOrEmpty(msgN))
            mensaje = msgN;
        else if (!string.IsNullOrEmpty(avisoN))
            mensaje = avisoN;

        // Only messages containing one of these words, and not starting with "Acumula ", become a
        // popup.
        if (!string.IsNullOrEmpty(msgN) && !msgN.StartsWith("Acumula ", StringComparison.OrdinalIgnoreCase))
        {
            if (msgN.IndexOf("aceptada", StringComparison.OrdinalIgnoreCase) >= 0
                || msgN.IndexOf("cancelada", StringComparison.OrdinalIgnoreCase) >= 0
                || msgN.IndexOf("desbloqueado", StringComparison.OrdinalIgnoreCase) >= 0
                || msgN.IndexOf("Ganaste", StringComparison.OrdinalIgnoreCase) >= 0
                || msgN.IndexOf("navegar", StringComparison.OrdinalIgnoreCase) >= 0)
                mostrarMensaje = true;
        }

        // A gold field in the response triggers a refresh of the client's gold and pearl values
        // and the HUD text.
        if (n["oro"] != null)
        {
            SessionManager.AplicarRecursosClienteDesdeJson(n, soloOroYPerlas: true);
            SessionManager.NotificarClienteRecursosActualizados();
            if (RecursosHUD.instance != null)
                RecursosHUD.instance.RefrescarTextoOroPerlasDesdeSesion();
        }

        JSONNode m = n["mision"];
        if (m != null && m.IsObject)
        {
            titulo = m["titulo"] != null ? m["titulo"].Value : "";
            descripcion = m["descripcion"] != null ? m["descripcion"].Value : "";
            // The nested state overrides the top-level one.
            estado = m["estado"] != null ? m["estado"].Value : estado;
            mapa = m["mapa"] != null ? m["mapa"].Value : "";
            recompensaOro = m["recompensa_oro"] != null ? m["recompensa_oro"].AsInt : 0;
            recompensaExp = m["recompensa_exp"] != null ? m["recompensa_exp"].AsInt : 0;
            recompensaPerlas = m["recompensa_perlas"] != null ? m["recompensa_perlas"].AsInt : 0;
            recompensaPel = m["recompensa_pel"] != null ? m["recompensa_pel"].AsInt : 0;
            if (m["cooldown_segundos"] != null)
                cooldownSegundos = Mathf.Max(0, m["cooldown_segundos"].AsInt);
            if (m["bloqueada"] != null) bloqueada = m["bloqueada"].AsInt != 0;

            var ub = m["ubicaciones"];
            // A missing sub-object keeps the previous counters. A present one with missing fields
            // falls back to the defaults.
            if (ub != null)
            {
                progUbicaciones = ub["progreso"] != null ? ub["progreso"].AsInt : 0;
                objUbicaciones = ub["objetivo"] != null ? ub["objetivo"].AsInt : 15;
            }
            var c1 = m["npc1"];
            if (c1 != null)
            {
                npc1Nombre = c1["nombre"] != null ? c1["nombre"].Value : "";
                progNpc1 = c1["progreso"] != null ? c1["progreso"].AsInt : 0;
                objNpc1 = c1["objetivo"] != null ? c1["objetivo"].AsInt : 10;
            }
            var c2 = m["npc2"];
            if (c2 != null)
            {
                npc2Nombre = c2["nombre"] != null ? c2["nombre"].Value : "";
                progNpc2 = c2["progreso"] != null ? c2["progreso"].AsInt : 0;
                objNpc2 = c2["objetivo"] != null ? c2["objetivo"].AsInt : 10;
            }
            var br = m["brillos"];
            if (br != null)
            {
                progBrillos = br["progreso"] != null ? br["progreso"].AsInt : 0;
                objBrillos = br["objetivo"] != null ? br["objetivo"].AsInt : 50;
            }
            var mon = m["monstruos"];
            if (mon != null)
            {
                progMonstruos = mon["progreso"] != null ? mon["progreso"].AsInt : 0;
                objMonstruos = mon["objetivo"] != null ? mon["objetivo"].AsInt : 15;
            }

            // The point list is rebuilt from the server's ok flags, and arrival tracking starts
            // over with it.
            puntos.Clear();
            _puntosEnviados.Clear();
            var ps = m["puntos"];
            if (ps != null && ps.IsArray)
            {
                foreach (JSONNode row in ps.AsArray)
                {
                    if (row == null) continue;
                    puntos.Add(new MisionPunto
                    {
                        x = row["x"] != null ? row["x"].AsFloat : 0f,
                        y = row["y"] != null ? row["y"].AsFloat : 0f,
                        ok = row["ok"] != null ? row["ok"].AsInt : 0
                    });
                }
            }
        }
        else if (estado == "bloqueada" || estado == "maximo" || estado == "cancelada")
        {
            if (estado != "cancelada")
            {
                titulo = "";
                descripcion = !string.IsNullOrEmpty(avisoN) ? avisoN
                            : !string.IsNullOrEmpty(msgN) ? msgN : mensaje;
                puntos.Clear();
            }
            else
                puntos.Clear();
        }

        // A qualifying message popup takes precedence. Otherwise, leaving "activa" for one of
        // these states with no message shows the level notice, so with nivelDesbloqueado 3 it
        // reads "¡Nivel 3 desbloqueado!".
        if (mostrarMensaje)
            NotificationManager.instance?.ShowMessage(msgN);
        else if (estadoPrev == "activa" && estadoPrev != estado
            && (estado == "disponible" || estado == "bloqueada" || estado == "maximo" || estado == "completada"))
        {
            if (string.IsNullOrEmpty(msgN))
                NotificationManager.instance?.ShowMessage("¡Nivel " + nivelDesbloqueado + " desbloqueado!");
        }

        _estadoPrev = estado;
        OnActualizada?.Invoke();
    }
}
