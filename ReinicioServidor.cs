/*
 * Schedules and delivers restart warnings between a Mirror server and its clients. On the server,
 * ReinicioServidorPoll polls a web endpoint every 0.8–3 s for the scheduled restart time. It
 * broadcasts a warning on first sight and at each of its 300/180/60/10-second thresholds, and
 * sends new joiners the remaining time. At zero it disconnects everyone, clears the schedule
 * through a second endpoint and, on a dedicated server, ends the process. ReinicioServidorNet
 * carries the warnings as ReinicioServidorAvisoMessage; a client shows them, arms a realtime
 * deadline, and when the deadline passes or a zero-second notice arrives it stops the client or
 * host and loads the login scene, while a negative seconds value cancels on both sides.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// Comunica al cliente los avisos de reinicio programado y lo expulsa antes del apagado del servidor.
/// </summary>
public class ReinicioServidorNet : MonoBehaviour
{
    /// <summary>
    /// Static guard shared by every instance. It is set when an exit starts and cleared one second
    /// after the login scene is requested, or when the object running the exit is destroyed. Calls
    /// made in between are ignored.
    /// </summary>
    static bool _salidaEnCurso;
    /// <summary>
    /// Realtime moment, unaffected by timeScale, at which the client forces its exit; -1 until a
    /// warning arms it.
    /// </summary>
    float _deadlineRealtime = -1f;
    Coroutine _coDeadlineCliente;
    Coroutine _coSalida;

    /// <summary>
    /// Written by Awake, by AsegurarEnServidor and by AsegurarInstanciaCliente; the last writer
    /// wins.
    /// </summary>
    public static ReinicioServidorNet Instance { get; private set; }

    /// <summary>
    /// Runs at subsystem registration, before the first scene loads, so the guard and Instance
    /// start cleared on each run even when static values would otherwise carry over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetEstaticos()
    {
        _salidaEnCurso = false;
        Instance = null;
    }

    void Awake()
    {
        Instance = this;
        // The handler is static and ReplaceHandler swaps out any earlier registration, so calling
        // this from every instance still leaves a single handler.
        RegistrarCliente();
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        // An exit sequence cut short by destruction must not leave the guard set.
        if (_coSalida != null)
        {
            _salidaEnCurso = false;
        }
    }

    public static void RegistrarCliente()
    {
        // Passing false lets the handler run before the connection is authenticated.
        NetworkClient.ReplaceHandler<ReinicioServidorAvisoMessage>(OnClienteAviso, false);
    }

    /// <summary>
    /// On an active server, attaches a ReinicioServidorNet and a ReinicioServidorPoll to the
    /// NPCSpawner's object, or failing that to the NetworkManager's. Existing components are
    /// reused, so repeated calls add nothing twice, including the call from the poll's own loop.
    /// </summary>
    public static void AsegurarEnServidor()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        GameObject host = null;
        NPCSpawner spawner = FindFirstObjectByType<NPCSpawner>();
        if (spawner != null)
        {
            host = spawner.gameObject;
        }
        else if (NetworkManager.singleton != null)
        {
            host = NetworkManager.singleton.gameObject;
        }

        if (host == null)
        {
            return;
        }

        ReinicioServidorNet net = host.GetComponent<ReinicioServidorNet>();
        if (net == null)
        {
            net = host.AddComponent<ReinicioServidorNet>();
        }
        Instance = net;

        if (host.GetComponent<ReinicioServidorPoll>() == null)
        {
            host.AddComponent<ReinicioServidorPoll>();
        }
    }

    /// <summary>
    /// Server-side broadcast of one warning to every client; a null message is sent as an empty
    /// string. Positive seconds arm the client deadline, zero forces an immediate exit and a
    /// negative value cancels.
    /// </summary>
    public static void ServidorAvisarTodos(string mensaje, int segundos)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        NetworkServer.SendToAll(new ReinicioServidorAvisoMessage
        {
            mensaje = mensaje ?? "",
            segundos = segundos
        });
    }

    /// <summary>
    /// Sends the same message to a single connection, used for clients that join while a restart is
    /// already scheduled.
    /// </summary>
    public static void ServidorAvisarConn(NetworkConnectionToClient conn, string mensaje, int segundos)
    {
        if (!NetworkServer.active || conn == null)
        {
            return;
        }

        conn.Send(new ReinicioServidorAvisoMessage
        {
            mensaje = mensaje ?? "",
            segundos = segundos
        });
    }

    /// <summary>
    /// Returns the client-side instance, creating a persistent object named ReinicioServidorCliente
    /// only when none exists. This gives the deadline and exit coroutines a host that survives the
    /// change to the login scene.
    /// </summary>
    static ReinicioServidorNet AsegurarInstanciaCliente()
    {
        if (Instance != null)
        {
            return Instance;
        }

        GameObject go = GameObject.Find("ReinicioServidorCliente");
        if (go == null)
        {
            go = new GameObject("ReinicioServidorCliente");
            DontDestroyOnLoad(go);
        }

        Instance = go.GetComponent<ReinicioServidorNet>();
        if (Instance == null)
        {
            Instance = go.AddComponent<ReinicioServidorNet>();
        }
        return Instance;
    }

    /// <summary>
    /// Client handler; dedicated servers ignore it. Example: segundos 60 shows the warning and arms
    /// a deadline at now + 60.75 s, a later 0 shows the final text and exits at once, and -1 stops
    /// the deadline and hides the UI.
    /// </summary>
    static void OnClienteAviso(ReinicioServidorAvisoMessage msg)
    {
        if (DedicatedServerBootstrap.EsServidorDedicado)
        {
            return;
        }
        // Negative seconds mean the restart was cancelled: the warning and the exit deadline go.
        if (msg.segundos < 0)
        {
            if (Instance != null && Instance._coDeadlineCliente != null)
            {
                Instance.StopCoroutine(Instance._coDeadlineCliente);
                Instance._coDeadlineCliente = null;
            }
            ReinicioServidorUI.Ocultar();
            return;
        }
        ReinicioServidorUI.Mostrar(msg.mensaje, msg.segundos);

        // Negatives returned above, so only zero reaches this branch.
        if (msg.segundos <= 0)
        {
            ForzarSalidaClientePorReinicio();
            return;
        }

        // Each new positive warning replaces the previous deadline instead of adding a second one.
        ReinicioServidorNet net = AsegurarInstanciaCliente();
        net.ProgramarDeadlineCliente(Mathf.Max(1, msg.segundos));
    }

    void ProgramarDeadlineCliente(int segundos)
    {
        // The extra 0.75 s lets the server's own zero-second notice arrive first. Whichever comes
        // first starts the exit, and the guard drops the other.
        _deadlineRealtime = Time.realtimeSinceStartup + segundos + 0.75f;
        if (_coDeadlineCliente != null)
        {
            StopCoroutine(_coDeadlineCliente);
        }
        _coDeadlineCliente = StartCoroutine(CoDeadlineCliente());
    }

    /// <summary>
    /// Compares against realtime once per frame, so a paused or slowed timeScale does not delay the
    /// exit.
    /// </summary>
    IEnumerator CoDeadlineCliente()
    {
        while (Time.realtimeSinceStartup < _deadlineRealtime)
        {
            yield return null;
        }
        _coDeadlineCliente = null;
        ForzarSalidaClientePorReinicio();
    }

    /// <summary>
    /// Entry point for every client exit. It does nothing on a dedicated server or while an exit is
    /// already running.
    /// </summary>
    public static void ForzarSalidaClientePorReinicio()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado)
        {
            return;
        }
        if (_salidaEnCurso)
        {
            return;
        }
        _salidaEnCurso = true;
        ConexionAutomatica.SalidaVoluntaria = true;
        GuardadoTemporal.LimpiarPosicionMar();
        // Línea extra por si llamaron sin el aviso previo.
        ReinicioServidorUI.Mostrar("El servidor se está reiniciando. Serás desconectado.", 0);

        ReinicioServidorNet net = AsegurarInstanciaCliente();
        // A leftover coroutine from an earlier exit on this instance is stopped before the new one
        // starts.
        if (net._coSalida != null)
        {
            net.StopCoroutine(net._coSalida);
        }
        net._coSalida = net.StartCoroutine(net.CoSalidaLimpia());
    }

    /// <summary>
    /// Waits 0.4 s realtime, then stops the host if this process is both server and client, and
    /// otherwise stops or disconnects the client. After two frames and 0.15 s more it loads the
    /// login scene unless that scene is already active. The guard stays set one more second,
    /// absorbing late notices and deadlines.
    /// </summary>
    IEnumerator CoSalidaLimpia()
    {
        yield return new WaitForSecondsRealtime(0.4f);

        if (NetworkServer.active && NetworkClient.active && !DedicatedServerBootstrap.EsServidorDedicado)
        {
            if (NetworkManager.singleton != null)
            {
                NetworkManager.singleton.StopHost();
            }
        }
        else if (NetworkClient.active || NetworkClient.isConnected)
        {
            if (NetworkClient.isConnected || NetworkClient.active)
            {
                if (NetworkManager.singleton != null)
                {
                    NetworkManager.singleton.StopClient();
                }
                else
                {
                    NetworkClient.Disconnect();
                }
            }
        }

        yield return null;
        yield return null;
        yield return new WaitForSecondsRealtime(0.15f);

        string activa = SceneManager.GetActiveScene().name;
        if (activa != "login")
        {
            SceneManager.LoadScene("login");
        }

        yield return new WaitForSecondsRealtime(1f);
        _salidaEnCurso = false;
        _coSalida = null;
    }
}

/// <summary>Solo en servidor: consulta obtener_servidor.php y dispara avisos.</summary>
public class ReinicioServidorPoll : MonoBehaviour
{
    /// <summary>
    /// Thresholds in seconds, in descending order; each is announced at most once per scheduled
    /// restart time.
    /// </summary>
    static readonly int[] UmbralesSeg = { 300, 180, 60, 10 };

    /// <summary>
    /// Poll interval; Bucle clamps it to 0.8–3 s whatever the serialized value.
    /// </summary>
    [SerializeField] float intervaloSegundos = 1.2f;

    /// <summary>
    /// Unix time in seconds of the scheduled restart; 0 or less means none is scheduled.
    /// </summary>
    long _reinicioUnix;
    /// <summary>
    /// Thresholds already announced for the current _reinicioUnix.
    /// </summary>
    readonly HashSet<int> _avisosHechos = new HashSet<int>();
    /// <summary>
    /// Whether the first warning for the current restart time has been sent.
    /// </summary>
    bool _avisoInicial;
    /// <summary>
    /// Set once the countdown reaches zero; it stops further queries and new-joiner notices until
    /// reset.
    /// </summary>
    bool _expulsando;
    Coroutine _bucle;
    /// <summary>
    /// Unscaled time before which another request failure is not logged, which limits those
    /// warnings to one per 30 s.
    /// </summary>
    float _proxLogFalloPhp;
    int _ultimosRestantes = -1;

    void Start()
    {
        if (_bucle != null)
        {
            StopCoroutine(_bucle);
        }
        _bucle = StartCoroutine(Bucle());
    }

    void OnEnable()
    {
        // Removing before adding keeps a single subscription if OnEnable runs again without
        // OnDisable.
        NetworkServer.OnConnectedEvent -= OnClienteConectado;
        NetworkServer.OnConnectedEvent += OnClienteConectado;
    }

    void OnDisable()
    {
        NetworkServer.OnConnectedEvent -= OnClienteConectado;
    }

    void OnClienteConectado(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active || conn == null || _reinicioUnix <= 0 || _expulsando)
        {
            return;
        }
        StartCoroutine(AvisarConnTrasSpawn(conn));
    }

    /// <summary>
    /// Waits up to 8 s for the connection to become ready, then 1.5 s more. It then recomputes the
    /// remaining seconds, so the new client gets the current count and not the one at connect time.
    /// </summary>
    IEnumerator AvisarConnTrasSpawn(NetworkConnectionToClient conn)
    {
        float espera = 0f;
        while (espera < 8f && conn != null && !conn.isReady)
        {
            espera += Time.unscaledDeltaTime;
            yield return null;
        }
        yield return new WaitForSecondsRealtime(1.5f);

        if (conn == null || !NetworkServer.active || _reinicioUnix <= 0 || _expulsando)
        {
            yield break;
        }

        long ahoraConSpawn = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int restantesConSpawn = (int)(_reinicioUnix - ahoraConSpawn);
        if (restantesConSpawn <= 0)
        {
            yield break;
        }
        ReinicioServidorNet.ServidorAvisarConn(conn, TextoAviso(restantesConSpawn), restantesConSpawn);
    }

    IEnumerator Bucle()
    {
        // Espera hasta 90 s a que arranque NetworkServer.
        float espera = 0f;
        while (!NetworkServer.active && espera < 90f)
        {
            espera += Time.unscaledDeltaTime;
            yield return null;
        }
        if (!NetworkServer.active)
        {
            yield break;
        }

        // Once the server is up, each query runs to completion before the pause, so requests never
        // overlap; the loop ends when the server stops.
        ReinicioServidorNet.AsegurarEnServidor();
        while (NetworkServer.active)
        {
            yield return ConsultarUnaVez();
            yield return new WaitForSecondsRealtime(Mathf.Clamp(intervaloSegundos, 0.8f, 3f));
        }
    }

    /// <summary>
    /// Makes one request to obtener_servidor.php with a 12 s timeout. A failed request or
    /// unparsable JSON ends the step with at most a throttled log, and the warning state is kept
    /// for a later good response.
    /// </summary>
    IEnumerator ConsultarUnaVez()
    {
        if (!NetworkServer.active || _expulsando)
        {
            yield break;
        }

        using (UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_servidor.php")))
        {
            PirateRealmsApi.Preparar(www);
            www.timeout = 12;

            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                if (Time.unscaledTime >= _proxLogFalloPhp)
                {
                    _proxLogFalloPhp = Time.unscaledTime + 30f;
                    Debug.LogWarning("[ReinicioServidor] No se pudo leer obtener_servidor.php: " + www.error +
                        " (API: " + PirateRealmsApi.BaseUrl + ")");
                }
                yield break;
            }

            JSONNode root = null;
            try
            {
                root = JSON.Parse(www.downloadHandler.text);
            }
            catch
            {
                yield break;
            }
            if (root == null)
            {
                yield break;
            }

            long reinicioEn = 0;
            if (root["reinicio_en"] != null)
            {
                reinicioEn = root["reinicio_en"].AsLong;
            }
            // Left at -1 when the field is absent, which disables the cap below.
            int segPhp = root["reinicio_en_seg"] != null ? root["reinicio_en_seg"].AsInt : -1;

            // Zero or a missing "reinicio_en" means the restart was cancelled, and all warning
            // state is cleared; clients already warned drop their exit deadline.
            if (reinicioEn <= 0)
            {
                if (_reinicioUnix > 0)
                {
                    ReinicioServidorNet.ServidorAvisarTodos("", -1);
                }
                ResetEstado();
                yield break;
            }

            // A different restart time starts a fresh countdown, resetting the thresholds, the
            // initial warning and the expel flag.
            if (reinicioEn != _reinicioUnix)
            {
                _reinicioUnix = reinicioEn;
                _avisosHechos.Clear();
                _avisoInicial = false;
                _expulsando = false;
            }

            long ahora = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Example: a restart at now + 200 with reinicio_en_seg 190 gives restantes 190,
            // because the smaller of the two is used.
            int restantes = (int)(_reinicioUnix - ahora);
            if (segPhp >= 0)
            {
                restantes = Mathf.Min(restantes, segPhp);
            }

            _ultimosRestantes = restantes;

            // The first response for a restart time sends one warning with the exact remaining
            // time and marks every threshold at or above it as done. Example: restantes 150 marks
            // 300 and 180 and sends "3 minutos", the ceiling of 2.5. Later polls send 60 and 10 as
            // they are reached.
            if (!_avisoInicial)
            {
                _avisoInicial = true;
                for (int i = 0; i < UmbralesSeg.Length; i++)
                {
                    if (UmbralesSeg[i] >= restantes)
                    {
                        _avisosHechos.Add(UmbralesSeg[i]);
                    }
                }
                EmitirAviso(restantes);
            }

            // Each threshold crossed since the last poll is announced once, in descending order.
            // The threshold itself is the seconds value, so a late poll still reports 60 and not
            // the actual remainder.
            for (int i = 0; i < UmbralesSeg.Length; i++)
            {
                int umbral = UmbralesSeg[i];
                if (_avisosHechos.Contains(umbral))
                {
                    continue;
                }
                if (restantes <= umbral)
                {
                    _avisosHechos.Add(umbral);
                    EmitirAviso(umbral);
                }
            }

            // At zero or below, the query coroutine waits for the whole expel sequence, and
            // _expulsando keeps later polls from starting it again.
            if (restantes <= 0 && !_expulsando)
            {
                _expulsando = true;
                yield return ExpulsarYCerrarProceso();
            }
        }
    }

    /// <summary>
    /// Negative values are raised to 0, so a warning that arrives late becomes the immediate-exit
    /// notice on clients.
    /// </summary>
    void EmitirAviso(int segundosReferencia)
    {
        string texto = TextoAviso(Mathf.Max(0, segundosReferencia));
        int segundosAviso = Mathf.Max(0, segundosReferencia);
        ReinicioServidorNet.ServidorAvisarTodos(texto, segundosAviso);
        Debug.Log("[ReinicioServidor] Aviso: " + texto);
    }

    /// <summary>
    /// At 10 s or less the text always says 10 seconds; above that, minutes round up. For example,
    /// 61 s gives 2 minutos and 60 s gives 1 minuto.
    /// </summary>
    static string TextoAviso(int segundos)
    {
        if (segundos <= 10)
        {
            return "El servidor se reiniciará en 10 segundos. Guarda tu posición.";
        }

        int minutos = Mathf.Max(1, Mathf.CeilToInt(segundos / 60f));
        if (minutos == 1)
        {
            return "El servidor se reiniciará en 1 minuto.";
        }
        return "El servidor se reiniciará en " + minutos + " minutos.";
    }

    /// <summary>
    /// Sends the zero-second notice and waits 2.5 s. On a dedicated or server-only process it then
    /// flags every player, disconnects all, clears the schedule and either ends the process or
    /// resets for the next schedule.
    /// </summary>
    IEnumerator ExpulsarYCerrarProceso()
    {
        Debug.Log("[ReinicioServidor] Tiempo agotado → expulsar jugadores y cerrar proceso.");

        // A host stops with its local client's exit (and this poll with it): the schedule is cleared first.
        if (NetworkClient.active && !DedicatedServerBootstrap.EsServidorDedicado)
        {
            yield return LimpiarProgramacionPhp();
        }
        ReinicioServidorNet.ServidorAvisarTodos("El servidor se está reiniciando. Serás desconectado.", 0);
        yield return new WaitForSecondsRealtime(2.5f);

        if (!NetworkServer.active)
        {
            yield break;
        }

        // In a non-dedicated host, the local client receives the zero-second notice and calls
        // StopHost itself, and the schedule was cleared before the notice, so here only the
        // poll's state is reset.
        if (NetworkClient.active && !DedicatedServerBootstrap.EsServidorDedicado)
        {
            // Host: el cliente local se encarga de cerrar con StopHost.
            Debug.Log("[ReinicioServidor] Host local: esperando StopHost del cliente.");
            ResetEstado();
            yield break;
        }

        // Connections are copied into a list first, so the per-connection fallback below still has
        // them if DisconnectAll throws.
        List<NetworkConnectionToClient> conexiones = new List<NetworkConnectionToClient>();
        foreach (KeyValuePair<int, NetworkConnectionToClient> par in NetworkServer.connections)
        {
            if (par.Value != null)
            {
                conexiones.Add(par.Value);
            }
        }

        // LogoutLimpioAutorizado is set on every player object before any disconnect is issued.
        for (int i = 0; i < conexiones.Count; i++)
        {
            NetworkConnectionToClient conn = conexiones[i];
            if (conn != null && conn.identity != null)
            {
                JugadorDatos datos = conn.identity.GetComponent<JugadorDatos>();
                if (datos != null)
                {
                    datos.LogoutLimpioAutorizado = true;
                }
            }
        }

        // If DisconnectAll throws, each connection is disconnected on its own, and each failure is
        // logged and skipped.
        try
        {
            NetworkServer.DisconnectAll();
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[ReinicioServidor] DisconnectAll: " + ex.Message);
            for (int i = 0; i < conexiones.Count; i++)
            {
                try
                {
                    conexiones[i]?.Disconnect();
                }
                catch (System.Exception exConn)
                {
                    Debug.LogWarning("[ReinicioServidor] Disconnect: " + exConn.Message);
                }
            }
        }

        Debug.Log("[ReinicioServidor] Jugadores expulsados (" + conexiones.Count + ").");
        yield return new WaitForSecondsRealtime(0.8f);

        // Borrar programación antes de que el proceso se apague.
        yield return LimpiarProgramacionPhp();

        if (DedicatedServerBootstrap.EsServidorDedicado)
        {
            Debug.Log("[ReinicioServidor] Cerrando proceso del servidor dedicado...");
            yield return new WaitForSecondsRealtime(0.5f);
            try
            {
                if (NetworkManager.singleton != null)
                {
                    NetworkManager.singleton.StopServer();
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ReinicioServidor] StopServer: " + e.Message);
            }
            // StopServer desactiva los objetos de escena spawneados (este también, como hace Mirror) y con ellos esta
            // corrutina: el cierre sigue en este mismo paso.
            Application.Quit();
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        else
        {
            // A server-only process that is not marked dedicated keeps running and resets here, so
            // a newly scheduled restart starts a fresh countdown.
            ResetEstado();
        }
    }

    /// <summary>
    /// Posts accion=limpiar with the token and an 8 s timeout; neither the response nor any error
    /// is inspected.
    /// </summary>
    IEnumerator LimpiarProgramacionPhp()
    {
        WWWForm form = new WWWForm();
        form.AddField("accion", "limpiar");
        form.AddField("token", EventoJefePollServidorToken());
        using (UnityWebRequest www = UnityWebRequest.Post(
            PirateRealmsApi.Url("reinicio_servidor_ack.php"), form))
        {
            PirateRealmsApi.Preparar(www);
            www.timeout = 8;
            yield return www.SendWebRequest();
        }
    }

    /// <summary>
    /// Takes the token from the first EventoJefePollServidor found with a non-empty pollToken;
    /// otherwise a fixed fallback string is sent.
    /// </summary>
    static string EventoJefePollServidorToken()
    {
        EventoJefePollServidor poll = FindFirstObjectByType<EventoJefePollServidor>();
        if (poll != null && !string.IsNullOrEmpty(poll.pollToken))
        {
            return poll.pollToken;
        }
        return "YOUR_POLL_TOKEN";
    }

    /// <summary>
    /// Returns the poll to the no-restart state. It is called on cancellation and after an expel
    /// sequence that does not end the process.
    /// </summary>
    void ResetEstado()
    {
        _reinicioUnix = 0;
        _avisosHechos.Clear();
        _avisoInicial = false;
        _expulsando = false;
        _ultimosRestantes = -1;
    }
}
