/*
 * Keeps one persistent service that polls the mission server every 2.5 real-time seconds, sends
 * accept, cancel and claim actions and progress reports, and rebuilds the local mission list from
 * each JSON reply. Damage reports for the local player build up in three buffers, and the poll
 * loop sends each buffer as a single progress post; reports for other user ids go out at once.
 * Location missions are driven by the client: it picks each waypoint, checks on every poll whether
 * the local player is within 4.5 units of the current one, and reports arrival with the next
 * waypoint attached. Every reply, whether a list or the result of an action, passes through
 * AplicarJson, which updates level, cycle clocks, rewards and missions and raises
 * OnMisionesActualizadas. The _enviando key set stops a listing, an action on a mission type, or a
 * location report from being sent again while one is still in flight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;

/// <summary>
/// Misiones del capitán sincronizadas vía mision_accion.php.
/// Comprueba ubicación al moverse y avanza la cadena de puntos.
/// </summary>
public class MisionesServicio : MonoBehaviour
{
    /// <summary>
    /// Set by Asegurar or Awake; the first instance wins and any later copy removes itself in
    /// Awake.
    /// </summary>
    public static MisionesServicio Instance { get; private set; }

    /// <summary>
    /// Cleared and refilled each time a reply carries a "misiones" array, so other code should look
    /// entries up again through Obtener rather than hold on to them.
    /// </summary>
    public readonly List<MisionDatos> Misiones = new List<MisionDatos>();
    public int nivel = 1;
    /// <summary>
    /// Set from the server in AplicarJson, then counted down every frame in Update from
    /// _cicloFinRealtime.
    /// </summary>
    public int segundosCiclo;
    public int segundosDia;
    /// <summary>
    /// Holds the last server message or the local error text set when an action request fails.
    /// </summary>
    public string mensaje = "";

    public string misionOcupada = "";

    private Coroutine _poll;
    /// <summary>
    /// Keys of requests in flight: "listar" for the list, the mission type for actions, and
    /// "p:id:tipo:indice" for progress, with ":seq" added for every type except "coordenadas".
    /// </summary>
    private readonly HashSet<string> _enviando = new HashSet<string>();
    /// <summary>
    /// Indices of location points already reported since the list was last rebuilt; AplicarJson
    /// clears it whenever missions are replaced, so a point becomes reportable again after the next
    /// list.
    /// </summary>
    private readonly HashSet<int> _puntosEnviados = new HashSet<int>();
    /// <summary>
    /// Last known estado per mission type; it survives list rebuilds so a change into "lista" or
    /// "reclamada" can be spotted.
    /// </summary>
    private readonly Dictionary<string, string> _estadoPrev = new Dictionary<string, string>();
    private float _tDanoBuf;
    /// <summary>
    /// Local player damage waiting to be sent; each buffer is zeroed when the poll loop flushes it.
    /// </summary>
    private int _danoBuf;
    private int _danoJackBuf;
    private int _danoMonstruoBuf;
    /// <summary>
    /// Counter added to non-location progress keys, so every such report gets a unique key and
    /// concurrent reports of one type never block each other.
    /// </summary>
    private int _seq;
    /// <summary>
    /// Fractional seconds carried between frames; only whole seconds are taken off mission
    /// cooldowns.
    /// </summary>
    private float _cooldownAcum;

    /// <summary>Reloj local entre lecturas del servidor: así el cooldown
    /// avanza suave en Update y no se trunca con cada poll.</summary>
    private float _cicloFinRealtime = -1f;
    /// <summary>
    /// -1 means no server value has arrived yet, so Update leaves segundosDia untouched.
    /// </summary>
    private float _diaFinRealtime = -1f;

    /// <summary>
    /// Raised after any applied reply, after error replies, and after every action, whether it
    /// succeeded or failed.
    /// </summary>
    public static event Action OnMisionesActualizadas;

    /// <summary>
    /// Returns the singleton and creates it if needed; every static Reportar method calls this
    /// before touching Instance. It also ensures a MisionesMarcas component and TemporadaServicio
    /// exist, on both paths.
    /// </summary>
    public static MisionesServicio Asegurar()
    {
        if (Instance != null)
        {
            // Garantizar que el móvil de banda esté vivo también en escenas
            // donde el servicio se creó antes de añadir este componente.
            if (Instance.GetComponent<MisionesMarcas>() == null)
                Instance.gameObject.AddComponent<MisionesMarcas>();
            TemporadaServicio.Asegurar();
            return Instance;
        }
        // An existing object with this name is reused, so the service sits alongside whatever is
        // already attached there.
        GameObject go = GameObject.Find("PirateRealmsBackend");
        if (go == null) go = new GameObject("PirateRealmsBackend");
        DontDestroyOnLoad(go);
        Instance = go.GetComponent<MisionesServicio>();
        if (Instance == null) Instance = go.AddComponent<MisionesServicio>();
        if (go.GetComponent<MisionesMarcas>() == null)
            go.AddComponent<MisionesMarcas>();
        TemporadaServicio.Asegurar();
        return Instance;
    }

    void Awake()
    {
        // A duplicate removes only this component, not its GameObject.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnEnable()
    {
        // The null check keeps a second poll loop from starting when the component is re-enabled.
        if (_poll == null) _poll = StartCoroutine(Bucle());
    }

    void OnDisable()
    {
        // Clearing the handle lets the next OnEnable start a fresh loop.
        if (_poll != null) { StopCoroutine(_poll); _poll = null; }
    }

    void Update()
    {
        // Cuenta regresiva suave mientras no llega el siguiente poll.
        if (_cicloFinRealtime > 0f)
        {
            // Rounding up means, for example, 0.4 seconds left still shows 1, and 0 appears only
            // once the end time has passed.
            segundosCiclo = Mathf.Max(0, Mathf.CeilToInt(_cicloFinRealtime - Time.realtimeSinceStartup));
        }

        if (_diaFinRealtime > 0f)
        {
            segundosDia = Mathf.Max(0, Mathf.CeilToInt(_diaFinRealtime - Time.realtimeSinceStartup));
        }

        // Unscaled time keeps cooldowns running while the game is paused with a time scale of 0.
        float dt = Time.unscaledDeltaTime;
        if (dt <= 0f) return;
        _cooldownAcum += dt;
        // Example: frames of 0.4 seconds give 0.4, 0.8, then 1.2, so the third frame takes 1
        // second off each cooldown and carries 0.2 forward.
        int pasos = Mathf.FloorToInt(_cooldownAcum);
        if (pasos <= 0) return;
        _cooldownAcum -= pasos;
        // Server cooldowns overwrite these values on each list; this countdown fills the gaps
        // between polls.
        for (int i = 0; i < Misiones.Count; i++)
        {
            MisionDatos m = Misiones[i];
            if (m == null || m.cooldown_segundos <= 0) continue;
            m.cooldown_segundos = Mathf.Max(0, m.cooldown_segundos - pasos);
        }
    }

    /// <summary>
    /// Lists once at once, then every 2.5 seconds lists again, checks the location waypoint and
    /// flushes the three damage buffers; each of these starts its own coroutine, so the requests
    /// run side by side.
    /// </summary>
    private IEnumerator Bucle()
    {
        // WaitForSecondsRealtime: que el poll siga aun en pausa del juego.
        var wait = new WaitForSecondsRealtime(2.5f);
        Pedir();
        while (true)
        {
            yield return wait;
            Pedir();
            RevisarCoordenadas();
            FlushDano();
            FlushDanoJack();
            FlushDanoMonstruo();
        }
    }

    /// <summary>
    /// Uses the service level when an instance exists and its level is positive, then the session
    /// level, then 1.
    /// </summary>
    public static int NivelJugador()
    {
        if (Instance != null && Instance.nivel > 0) return Instance.nivel;
        if (SessionManager.instance != null) return SessionManager.instance.Nivel;
        return 1;
    }

    /// <summary>
    /// Linear search returning the first mission whose tipo matches, or null.
    /// </summary>
    public MisionDatos Obtener(string tipo)
    {
        for (int i = 0; i < Misiones.Count; i++)
            if (Misiones[i] != null && Misiones[i].tipo == tipo)
                return Misiones[i];
        return null;
    }

    /// <summary>Misión de ubicaciones en curso (null si no hay).</summary>
    public MisionDatos MisionCoordenadasActiva()
    {
        var m = Obtener("coordenadas");
        return (m != null && m.EstaActiva) ? m : null;
    }

    // ============================================================
    // API
    // ============================================================

    public void Pedir()
    {
        // Nothing is requested without a logged-in id above 0.
        if (GuardadoTemporal.Id <= 0) return;
        if (_enviando.Contains("listar")) return;
        StartCoroutine(CoListar());
    }

    private IEnumerator CoListar()
    {
        // The key is removed after the request whether or not it succeeded; a failed listing is
        // dropped and the next poll tries again.
        _enviando.Add("listar");
        string url = PirateRealmsApi.Url("obtener_misiones.php?idUsuario=" + GuardadoTemporal.Id);
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
                AplicarJson(www.downloadHandler.text);
        }
        _enviando.Remove("listar");
    }

    public void Aceptar(string tipo)
    {
        // The mission type is the in-flight key, so an accept on a type also blocks cancel or
        // claim on that type until it finishes.
        if (string.IsNullOrEmpty(tipo) || _enviando.Contains(tipo)) return;
        StartCoroutine(CoAccion("aceptar", tipo));
    }

    public void Cancelar(string tipo)
    {
        if (string.IsNullOrEmpty(tipo) || _enviando.Contains(tipo)) return;
        StartCoroutine(CoAccion("cancelar", tipo));
    }

    public void Reclamar(string tipo)
    {
        if (string.IsNullOrEmpty(tipo) || _enviando.Contains(tipo)) return;
        StartCoroutine(CoAccion("reclamar", tipo));
    }

    /// <summary>Sumar daño causado a un monstruo (misión genérica «derrota»).
    /// Va en buffer y llega si la misión «derrota» está activa; si no, se descarta.</summary>
    public static void ReportarDanoNpc(int idUsuario, int cantidad)
    {
        // Asegurar runs first so Instance is non-null before the buffer is touched.
        if (cantidad <= 0 || idUsuario <= 0) return;
        Asegurar();
        // Local damage is batched for the poll loop; damage for another user id is posted at once
        // under that id, and EnviarProgresoPara checks active missions only for the local id.
        if (idUsuario == GuardadoTemporal.Id)
        {
            Instance._danoBuf += cantidad; // se vacía cada 2,5 s
            return;
        }
        Instance.EnviarProgresoPara(idUsuario, "dano", cantidad, -1, 0);
    }

    /// <summary>Sumar daño causado a Capitán Jack (misión «capitan_jack»).</summary>
    public static void ReportarDanoCapitanJack(int idUsuario, int cantidad)
    {
        if (cantidad <= 0 || idUsuario <= 0) return;
        Asegurar();
        if (idUsuario == GuardadoTemporal.Id)
        {
            Instance._danoJackBuf += cantidad;
            return;
        }
        Instance.EnviarProgresoPara(idUsuario, "capitan_jack", cantidad, -1, 0);
    }

    /// <summary>Daño al jefe del mapa «dificil» o «confuso» (misión «dano_monstruo»).
    /// igual que Jack: buffer por 2,5 s.</summary>
    public static void ReportarDanoMonstruo(int idUsuario, int cantidad)
    {
        if (cantidad <= 0 || idUsuario <= 0) return;
        Asegurar();
        if (idUsuario == GuardadoTemporal.Id)
        {
            Instance._danoMonstruoBuf += cantidad;
            return;
        }
        Instance.EnviarProgresoPara(idUsuario, "dano_monstruo", cantidad, -1, 0);
    }

    /// <summary>Hundir un NPC de nivel npcNivel (misión «npc_nivel»).</summary>
    public static void ReportarNpcHundido(int idUsuario, int npcNivel)
    {
        // No amount check here: the report always counts 1 and carries the NPC level in its own
        // field.
        if (idUsuario <= 0) return;
        Asegurar();
        Instance.EnviarProgresoPara(idUsuario, "npc_nivel", 1, -1, npcNivel);
    }

    /// <summary>Recoger una flor Brilloro Oro (misión «brillos_oro»).</summary>
    public static void ReportarBrilloOro(int idUsuario)
    {
        if (idUsuario <= 0) return;
        Asegurar();
        Instance.EnviarProgresoPara(idUsuario, "brillos_oro", 1, -1, 0);
    }

    /// <summary>Coger un cofre (misión «cofres»).</summary>
    public static void ReportarCofre(int idUsuario)
    {
        if (idUsuario <= 0) return;
        Asegurar();
        Instance.EnviarProgresoPara(idUsuario, "cofres", 1, -1, 0);
    }

    private void FlushDano()
    {
        if (_danoBuf <= 0) return;
        // The buffer is copied and zeroed before posting, so damage reported during the request
        // starts a new batch. If the "dano" mission is not active, EnviarProgresoPara returns and
        // this amount is dropped.
        int n = _danoBuf;
        _danoBuf = 0;
        EnviarProgreso("dano", n, -1, 0);
    }

    private void FlushDanoJack()
    {
        if (_danoJackBuf <= 0) return;
        int n = _danoJackBuf;
        _danoJackBuf = 0;
        EnviarProgreso("capitan_jack", n, -1, 0);
    }

    private void FlushDanoMonstruo()
    {
        if (_danoMonstruoBuf <= 0) return;
        int n = _danoMonstruoBuf;
        _danoMonstruoBuf = 0;
        EnviarProgreso("dano_monstruo", n, -1, 0);
    }

    private void EnviarProgreso(string tipo, int cantidad, int indice, int npcNivel)
    {
        EnviarProgresoPara(GuardadoTemporal.Id, tipo, cantidad, indice, npcNivel);
    }

    /// <summary>
    /// Example keys: user 7, "coordenadas", index 2 gives "p:7:coordenadas:2", which blocks a
    /// repeat while it is in flight; user 7, "dano", index -1, seq 5 gives "p:7:dano:-1:5", which
    /// is always unique.
    /// </summary>
    private void EnviarProgresoPara(int idUsuario, string tipo, int cantidad, int indice, int npcNivel)
    {
        if (idUsuario <= 0 || string.IsNullOrEmpty(tipo)) return;
        // The active-mission gate applies only to the local player, the only one whose missions
        // are held locally.
        if (idUsuario == GuardadoTemporal.Id)
        {
            var m = Obtener(tipo);
            if (m == null || !m.EstaActiva) return;
        }

        string key = "p:" + idUsuario + ":" + tipo + ":" + indice;
        if (tipo == "coordenadas")
        {
            if (_enviando.Contains(key)) return;
        }
        else
        {
            key += ":" + (++_seq);
        }
        StartCoroutine(CoProgreso(idUsuario, tipo, cantidad, indice, npcNivel, key));
    }

    private IEnumerator CoProgreso(int idUsuario, string tipo, int cantidad, int indice, int npcNivel, string key)
    {
        _enviando.Add(key);
        var form = new WWWForm();
        form.AddField("idUsuario", idUsuario);
        form.AddField("accion", "progreso");
        form.AddField("tipo", tipo);
        form.AddField("cantidad", cantidad);
        form.AddField("indice", indice);
        form.AddField("npcNivel", npcNivel);
        // Solo el reporte del propio jugador genera el siguiente punto del camino.
        if (tipo == "coordenadas" && idUsuario == GuardadoTemporal.Id)
        {
            // The next waypoint is built from the current local point list before the server has
            // confirmed this arrival.
            form.AddField("puntos", GenerarSiguientePuntoJson(Obtener("coordenadas")));
        }

        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("mision_accion.php"), form))
        {
            yield return www.SendWebRequest();
            // Only replies for the local player are applied, because AplicarJson would otherwise
            // replace the local mission list with another user's data.
            if (www.result == UnityWebRequest.Result.Success && idUsuario == GuardadoTemporal.Id)
                AplicarJson(www.downloadHandler.text);
            // A timeout or network error puts a flushed damage amount back into its buffer.
            else if (www.result == UnityWebRequest.Result.ConnectionError && idUsuario == GuardadoTemporal.Id)
            {
                if (tipo == "dano") _danoBuf += cantidad;
                else if (tipo == "capitan_jack") _danoJackBuf += cantidad;
                else if (tipo == "dano_monstruo") _danoMonstruoBuf += cantidad;
            }
        }
        _enviando.Remove(key);
    }

    private IEnumerator CoAccion(string accion, string tipo)
    {
        _enviando.Add(tipo);
        var form = new WWWForm();
        form.AddField("idUsuario", GuardadoTemporal.Id);
        form.AddField("accion", accion);
        form.AddField("tipo", tipo);

        // For a location mission the client sends its current map code and the first waypoint it
        // chose.
        if (accion == "aceptar" && tipo == "coordenadas")
        {
            // The live player's map is preferred over the saved map code.
            string mapa = JugadorDatos.localJugador != null
                ? JugadorDatos.localJugador.mapaActual
                : GuardadoTemporal.mapa;
            form.AddField("mapa", mapa ?? "");
            form.AddField("puntos", GenerarPrimerPuntoJson());
        }

        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("mision_accion.php"), form))
        {
            yield return www.SendWebRequest();
            // A failed action only sets the message; the list is refreshed by the next poll.
            if (www.result == UnityWebRequest.Result.Success)
                AplicarJson(www.downloadHandler.text);
            else
                mensaje = "No se pudo contactar el muelle.";
        }

        // The key release, the event and the level-mission refresh all run after both success and
        // failure.
        _enviando.Remove(tipo);
        OnMisionesActualizadas?.Invoke();
        // Refrescar las misiones por nivel tras cualquier acción.
        if (accion == "aceptar" || accion == "cancelar" || accion == "reclamar")
            MisionNivelServicio.Asegurar().Pedir();
    }

    /// <summary>Primer punto del camino de ubicaciones, elegido por el cliente.
    /// Empieza lejos del sitio donde está el jugador al aceptar.</summary>
    private static string GenerarPrimerPuntoJson()
    {
        // The player's position, converted into the map's local space, is added as a used point so
        // the first waypoint is placed away from where the player stands.
        List<Vector2> usados = new List<Vector2>();
        JugadorDatos local = JugadorDatos.localJugador;
        string codMapa = local != null ? local.mapaActual : GuardadoTemporal.mapa;
        var mapaT = MapasDesdeAdmin.Buscar(codMapa);
        if (local != null && mapaT != null)
        {
            Vector3 lp = mapaT.InverseTransformPoint(local.transform.position);
            usados.Add(new Vector2(lp.x, lp.y));
        }
        var p = PuntoAleatorioLocal(usados, codMapa);
        // Invariant culture with two decimals keeps the decimal point a dot in any locale, for
        // example (12.3, -4) gives [{"x":12.30,"y":-4.00,"ok":0}]; this is a one-element array,
        // unlike the single object built for later points.
        return "[{\"x\":" + p.x.ToString("0.00", CultureInfo.InvariantCulture) +
               ",\"y\":" + p.y.ToString("0.00", CultureInfo.InvariantCulture) +
               ",\"ok\":0}]";
    }

    /// <summary>Siguiente punto del camino de ubicaciones, lejos de los puntos
    /// ya usados y de la posición actual del jugador.</summary>
    private static string GenerarSiguientePuntoJson(MisionDatos m)
    {
        // Every existing point counts as used, whether or not it was reached.
        List<Vector2> usados = new List<Vector2>();
        if (m != null && m.puntos != null)
        {
            for (int i = 0; i < m.puntos.Count; i++)
            {
                var p = m.puntos[i];
                if (p != null) usados.Add(new Vector2(p.x, p.y));
            }
        }
        JugadorDatos local = JugadorDatos.localJugador;
        // The map code is null when there is no mission, and the player position is added only
        // when the mission's map is found.
        string codMapa = m != null ? m.mapa : null;
        if (local != null && m != null && !string.IsNullOrEmpty(m.mapa))
        {
            var mapaT = MapasDesdeAdmin.Buscar(m.mapa);
            if (mapaT != null)
            {
                Vector3 lp = mapaT.InverseTransformPoint(local.transform.position);
                usados.Add(new Vector2(lp.x, lp.y));
            }
        }
        var punto = PuntoAleatorioLocal(usados, codMapa);
        // A single JSON object, sent in the "puntos" field of a progress report.
        return "{\"x\":" + punto.x.ToString("0.00", CultureInfo.InvariantCulture) +
               ",\"y\":" + punto.y.ToString("0.00", CultureInfo.InvariantCulture) +
               ",\"ok\":0}";
    }

    /// <summary>Destino de misión de ubicación: zona del mapa (islas, caminos…).</summary>
    private static Vector2 PuntoAleatorioLocal(List<Vector2> usados, string codigoMapa = null)
    {
        // Al menos 10 u entre destinos; anillo externo del mapa (~96 % del radio).
        return SpawnZonaMapa.PuntoMisionUbicacion(
            codigoMapa,
            usados,
            sepMin: 10f,
            intentos: 96);
    }

    /// <summary>Comprueba si el jugador alcanzó el punto actual, solo cuando
    /// está en el mapa de la misión.</summary>
    private void RevisarCoordenadas()
    {
        // Runs once per poll and needs all of these: an active location mission with points, a
        // local player on the mission's map, and that map's transform.
        MisionDatos m = MisionCoordenadasActiva();
        if (m == null || m.puntos == null || m.puntos.Count == 0) return;
        JugadorDatos local = JugadorDatos.localJugador;
        if (local == null || string.IsNullOrEmpty(m.mapa) || !MapaRutas.MismoCodigo(local.mapaActual, m.mapa)) return;
        var mapaT = MapasDesdeAdmin.Buscar(m.mapa);
        if (mapaT == null) return;
        int i = m.IndicePuntoActual();
        if (i < 0) return;
        // An index already reported is not sent again until a rebuilt list clears the set.
        if (_puntosEnviados.Contains(i)) return;
        var p = m.puntos[i];
        if (p == null) return;
        Vector3 lp = mapaT.InverseTransformPoint(local.transform.position);
        // Distance is measured in the map's local x and y, with z ignored, against a 4.5-unit
        // radius.
        if (Vector2.Distance(new Vector2(lp.x, lp.y), new Vector2(p.x, p.y)) > 4.5f)
            return;

        _puntosEnviados.Add(i);
        int n = i + 1;
        // The larger of objetivo and the point count is used, because the path grows one point at
        // a time; for example, objetivo 5 with 2 points reached at index 1 shows "(2/5)".
        int total = Mathf.Max(m.objetivo, m.puntos.Count);
        string aviso = total <= 1
            ? "Has llegado a la ubicación."
            : "Has llegado a la ubicación (" + n + "/" + total + ").";
        NotificationManager.instance?.ShowMessage(aviso);
        MisionesMarcas.CelebrarLlegada();
        EnviarProgreso("coordenadas", 1, i, 0);
    }

    /// <summary>
    /// Handles every server reply, whether it is a list or the result of an action.
    /// </summary>
    private void AplicarJson(string raw)
    {
        JSONNode root = null;
        try
        {
            root = JSON.Parse(raw);
        }
        catch
        {
            // Respuesta no-JSON (página de error del servidor, cuerpo vacío…): se ignora.
        }
        // Replies that do not parse to JSON change nothing and raise no event.
        if (root == null) return;

        // An explicit ok of false updates only the message and raises the event; level, clocks and
        // missions stay as they were.
        if (root["ok"] != null && !root["ok"].AsBool)
        {
            if (root["mensaje"] != null) mensaje = root["mensaje"].Value;
            OnMisionesActualizadas?.Invoke();
            return;
        }

        // ignorado = el servidor descartó el reporte (misión inactiva
        // o evento repetido): no se toca el estado local.
        if (root["ignorado"] != null && root["ignorado"].AsBool)
            return;

        // The level is never stored below 1.
        if (root["nivel"] != null) nivel = Mathf.Max(1, root["nivel"].AsInt);
        if (root["mision_ocupada"] != null) misionOcupada = root["mision_ocupada"].Value ?? "";

        JSONNode ciclo = root["ciclo"];
        if (ciclo != null)
        {
            int srvCiclo = ciclo["segundos_ciclo"] != null ? ciclo["segundos_ciclo"].AsInt : 0;
            int srvDia   = ciclo["segundos_dia"]   != null ? ciclo["segundos_dia"].AsInt   : 0;
            // Remaining seconds are turned into a real-time end point that Update counts down to.
            float finCiclo = Time.realtimeSinceStartup + Mathf.Max(0, srvCiclo);
            float finDiaReal = Time.realtimeSinceStartup + Mathf.Max(0, srvDia);
            // Evitar “rebote” al repetir polls: sólo resincronizar si cambia de verdad.
            if (_cicloFinRealtime < 0f || Mathf.Abs(finCiclo - _cicloFinRealtime) > 2.5f)
                _cicloFinRealtime = finCiclo;
            if (_diaFinRealtime < 0f || Mathf.Abs(finDiaReal - _diaFinRealtime) > 2.5f)
                _diaFinRealtime = finDiaReal;
            // Set straight from the server; Update recomputes it from the stored end on the next
            // frame, which can differ by up to 2.5 seconds.
            segundosCiclo = Mathf.Max(0, srvCiclo);
            segundosDia   = Mathf.Max(0, srvDia);
        }

        // Recompensas: aplicar a la sesión solo el oro y las perlas.
        if (root["oro"] != null)
        {
            // The presence of "oro" triggers the update, and only gold and pearls are applied to
            // the session.
            SessionManager.AplicarRecursosClienteDesdeJson(root, soloOroYPerlas: true);
            SessionManager.NotificarClienteRecursosActualizados();
            if (RecursosHUD.instance != null)
                RecursosHUD.instance.RefrescarTextoOroPerlasDesdeSesion();
        }

        // A non-empty message here also stops the congratulation message further down.
        if (root["mensaje"] != null && !string.IsNullOrEmpty(root["mensaje"].Value))
        {
            mensaje = root["mensaje"].Value;
            NotificationManager.instance?.ShowMessage(mensaje);
        }

        JSONNode arr = root["misiones"];
        if (arr != null && arr.IsArray)
        {
            // The list and the reported-point set are cleared only when a missions array is
            // present; replies without one leave both as they are.
            Misiones.Clear();
            _puntosEnviados.Clear();
            foreach (KeyValuePair<string, JSONNode> kv in arr.AsArray)
            {
                JSONNode x = kv.Value;
                if (x == null) continue;
                // Missing fields default to an estado of "disponible", an objetivo of 1, a
                // nivel_ref of 1, and zero or empty for the rest.
                var m = new MisionDatos
                {
                    tipo = x["tipo"] != null ? x["tipo"].Value : "",
                    titulo = x["titulo"] != null ? x["titulo"].Value : "",
                    descripcion = x["descripcion"] != null ? x["descripcion"].Value : "",
                    estado = x["estado"] != null ? x["estado"].Value : "disponible",
                    progreso = x["progreso"] != null ? x["progreso"].AsInt : 0,
                    objetivo = x["objetivo"] != null ? x["objetivo"].AsInt : 1,
                    nivel_ref = x["nivel_ref"] != null ? x["nivel_ref"].AsInt : 1,
                    mapa = x["mapa"] != null ? x["mapa"].Value : "",
                    recompensa_oro = x["recompensa_oro"] != null ? x["recompensa_oro"].AsInt : 0,
                    recompensa_exp = x["recompensa_exp"] != null ? x["recompensa_exp"].AsInt : 0,
                    recompensa_perlas = x["recompensa_perlas"] != null ? x["recompensa_perlas"].AsInt : 0,
                    recompensa_pel = x["recompensa_pel"] != null ? x["recompensa_pel"].AsInt : 0,
                    cooldown_segundos = x["cooldown_segundos"] != null ? x["cooldown_segundos"].AsInt : 0,
                    ciclo_id = x["ciclo_id"] != null ? x["ciclo_id"].AsInt : 0,
                    bloqueada = x["bloqueada"] != null && x["bloqueada"].AsInt != 0
                };
                JSONNode pts = x["puntos"];
                if (pts != null && pts.IsArray)
                {
                    foreach (KeyValuePair<string, JSONNode> pkv in pts.AsArray)
                    {
                        JSONNode p = pkv.Value;
                        if (p == null) continue;
                        m.puntos.Add(new MisionPunto
                        {
                            x = p["x"] != null ? p["x"].AsFloat : 0,
                            y = p["y"] != null ? p["y"].AsFloat : 0,
                            ok = p["ok"] != null ? p["ok"].AsInt : 0
                        });
                    }
                }

                // Felicitación al cumplir (sin mensaje de respuesta que lo cubra)
                if (m.EstaLista || m.EstaReclamada)
                {
                    string prev;
                    if (_estadoPrev.TryGetValue(m.tipo, out prev))
                    {
                        if (prev != "lista" && prev != "reclamada")
                        {
                            if (root["mensaje"] == null || string.IsNullOrEmpty(root["mensaje"].Value))
                                NotificationManager.instance?.ShowMessage(
                                    "¡Felicitaciones! Cumpliste «" + m.titulo + "». Ganaste " + m.TextoRecompensa() + ".");
                        }
                    }
                }
                // Missions with an empty tipo are not tracked for state changes.
                if (!string.IsNullOrEmpty(m.tipo)) _estadoPrev[m.tipo] = m.estado;
                Misiones.Add(m);
            }
        }
        // Raised even when the reply had no missions array.
        OnMisionesActualizadas?.Invoke();
    }
}
