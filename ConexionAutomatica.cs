/*
 * Keeps a Mirror client connected to the game server while the "mapa" scene is active, retrying
 * until a local player exists. Start, PedirReconexion and Update all lead into the Conectar
 * coroutine, which loops over ConectarInterno. ConectarInterno asks an HTTP endpoint for the
 * address, port and online flag, then IntentarCliente starts the client and waits for the
 * connection and for the server to spawn the player. Static flags shared across scenes
 * (Conectando, SuprimirVueltaAlLogin, HuboJugadorLocal, SalidaVoluntaria) prevent overlapping
 * reconnect loops and tell other code when it should not return to the login.
 */
using System.Collections;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class ConexionAutomatica : MonoBehaviour
{
    private const float TimeoutConexionSeg = 12f;
    private const float TimeoutJugadorSeg = 8f;
    private const float EsperaReintentoSeg = 2.8f;

    /// <summary>
    /// Holds the last failure message from ConectarInterno for the reconnect spinner. It is cleared
    /// at the start of each attempt, and while it is empty the text falls back to
    /// "Reconectando...".
    /// </summary>
    private static string _avisoCarga;

    /// <summary>
    /// Raised for the whole of Conectar and by DetenerClienteSinIrAlLogin, so stopping the client
    /// during a retry is not taken as a reason to go back to the login.
    /// </summary>
    public static bool SuprimirVueltaAlLogin { get; private set; }

    // true mientras reconectamos; evita que otro aviso/OnDisconnected arranque a la vez
    public static bool Conectando { get; private set; }

    // jugador ya entró al menos una vez (MyNetworkManager ya spawneó el personaje)
    public static bool HuboJugadorLocal { get; private set; }

    /// <summary>Salida voluntaria al login (padre). No reconectar ni guardar posición.</summary>
    public static bool SalidaVoluntaria { get; set; }

    // true cuando NO conviene mandar al login (estamos reconectando o comprobando otro corte)
    public static bool NoVolverAlLoginAhora => SuprimirVueltaAlLogin || Conectando || !HuboJugadorLocal;

    /// <summary>El jugador ya entró al juego (MyNetworkManager lo llama al spawnear).</summary>
    public static void MarcarJugadorLocal()
    {
        HuboJugadorLocal = true;
    }

    /// <summary>
    /// Guarda la última posición del barco en el mar para restaurarla al reconectar,
    /// si JugadorDatos / PlayerMovement siguen vivos (corte inesperado, no salida al login).
    /// </summary>
    public static void GuardarPosicionLocal()
    {
        // A voluntary exit saves nothing, so the next entry does not restore the previous sea
        // position.
        if (SalidaVoluntaria) return;

        JugadorDatos jd = JugadorDatos.localJugador;
        // Saves only when a local player exists and its current map passes
        // MapaRutas.EsCodigoMundo; otherwise nothing is stored.
        if (jd == null || !MapaRutas.EsCodigoMundo(jd.mapaActual)) return;

        GuardadoTemporal.GuardarPosicionMar(jd.mapaActual, jd.transform.position);
    }

    // true si hay conexión viva y NetworkClient tiene play (jugador en el mar)
    public static bool HayJugadorEnMar
    {
        get
        {
            return NetworkClient.isConnected && NetworkClient.localPlayer != null;
        }
    }

    /// <summary>
    /// Runs at subsystem registration, before any scene loads, so the static flags start false in
    /// every play session even when the editor keeps statics between runs.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetEstaticos()
    {
        SuprimirVueltaAlLogin = false;
        Conectando = false;
        HuboJugadorLocal = false;
        SalidaVoluntaria = false;
    }

    void Start()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        // Una nueva entrada al mapa (tras salir al login) ya no es la salida anterior.
        SalidaVoluntaria = false;

        // A client that already has a player (the component created while already connected)
        // counts as having entered and skips the connection loop.
        if (NetworkClient.active && NetworkClient.localPlayer != null)
        {
            DiagnosticoRedUI.Paso("Ya hay red activa, no reconecto");
            HuboJugadorLocal = true;
            return;
        }

        DiagnosticoRedUI.Paso("Build: iniciando Conectar()");
        StartCoroutine(Conectar());
    }

    /// <summary>
    /// Reconexión desde MyNetworkAuthenticator (TransportError / pantalla de error).
    /// </summary>
    public static void PedirReconexion()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        if (SalidaVoluntaria) return;
        if (SceneManager.GetActiveScene().name != "mapa") return;

        // The spinner is shown before the Conectando check, so repeated calls during a running
        // reconnect only refresh its text.
        CargaMundoUI.MostrarReconectando(
            string.IsNullOrEmpty(_avisoCarga) ? "Reconectando..." : _avisoCarga);

        if (Conectando) return;

        // si ya hay barco en el mar, no hace falta reconectar
        if (HayJugadorEnMar) return;

        // If no instance exists, creating one is enough, because its Start launches Conectar
        // itself; returning here avoids starting a second loop.
        ConexionAutomatica conexion = FindAnyObjectByType<ConexionAutomatica>();
        if (conexion == null)
        {
            GameObject go = new GameObject("ConexionAutomaticaRuntime");
            conexion = go.AddComponent<ConexionAutomatica>();
            return;
        }

        DiagnosticoRedUI.Paso("Corte de red → reconectar");
        // The coroutine runs on the found component, so its lifetime is tied to that object.
        conexion.StartCoroutine(conexion.Conectar());
    }

    void OnApplicationPause(bool pause)
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        if (SalidaVoluntaria) return;
        if (SceneManager.GetActiveScene().name != "mapa") return;
    }

    void OnApplicationFocus(bool focus)
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        if (SalidaVoluntaria) return;
        if (SceneManager.GetActiveScene().name != "mapa") return;
    }

    void AlVolverAlFrente()
    {
        if (SalidaVoluntaria) return;
        if (SceneManager.GetActiveScene().name != "mapa") return;

        // si la conexión sigue viva, ocultar cualquier aviso y seguir
        if (HayJugadorEnMar)
        {
            // Hides only a reconnect notice, and only when no loop is running, so the spinner of
            // an active attempt is not removed.
            if (CargaMundoUI.Reconectando && !Conectando)
                CargaMundoUI.Ocultar();
            return;
        }

        // si no hay jugador y ya habíamos entrado, es cuando aparece el popup (pasado o presente)
        if (!HuboJugadorLocal)
            return;

        CargaMundoUI.MostrarReconectando("Reconectando...");
        PedirReconexion();
    }

    // respaldo: si el jugador se queda sin barco, dispara la reconexión de todas formas
    void Update()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        if (SalidaVoluntaria) return;
        if (SceneManager.GetActiveScene().name != "mapa") return;
        if (!HuboJugadorLocal) return; // esperar a que entre al juego
        if (HayJugadorEnMar) return;

        CargaMundoUI.MostrarReconectando(
            string.IsNullOrEmpty(_avisoCarga) ? "Reconectando..." : _avisoCarga);
        // Update runs every frame, so this check, together with the guard at the top of Conectar,
        // keeps it from stacking coroutines.
        if (!Conectando)
            PedirReconexion();
    }

    IEnumerator Conectar()
    {
        // Guard against a second loop. The finally block clears the flag when the loop ends or
        // throws.
        if (Conectando) yield break;
        Conectando = true;

        // vuelta al login no-op mientras tanto (solo se permite con botón Salir / OnDestroy)
        SuprimirVueltaAlLogin = true;

        try
        {
            // True only before any player has ever entered, and it picks the initial progress text
            // instead of the reconnect spinner. The loop exits on a voluntary exit, on a scene
            // change or once a player exists.
            bool primerIntento = !HuboJugadorLocal;
            while (!SalidaVoluntaria &&
                SceneManager.GetActiveScene().name == "mapa" &&
                !DedicatedServerBootstrap.EsServidorDedicado)
            {
                if (NetworkClient.isConnected && NetworkClient.localPlayer != null)
                    break;

                if (!primerIntento)
                    CargaMundoUI.MostrarReconectando("Reconectando...");
                else
                    CargaMundoUI.Progreso(12f, "Consultando el servidor...");

                yield return ConectarInterno(primerIntento);
                primerIntento = false;

                if (NetworkClient.isConnected && NetworkClient.localPlayer != null)
                {
                    HuboJugadorLocal = true;
                    break;
                }

                // la rueda sigue hasta que haya conexión viva
                CargaMundoUI.MostrarReconectando(
                    string.IsNullOrEmpty(_avisoCarga) ? "Reconectando..." : _avisoCarga);
                // A realtime wait, so a Time.timeScale of zero does not stall the retries.
                yield return new WaitForSecondsRealtime(EsperaReintentoSeg);
            }
        }
        finally
        {
            Conectando = false;
            SuprimirVueltaAlLogin = false;
            // A player can exist even when the loop ended through a scene change, so entry is
            // recorded here as well.
            if (NetworkClient.localPlayer != null)
                HuboJugadorLocal = true;
        }
    }

    IEnumerator ConectarInterno(bool primerIntento)
    {
        string address = "127.0.0.1";
        int port = 7777;
        bool online = false;
        _avisoCarga = null;

        // NUNCA vaciar escena aquí: si ya estábamos en el mar y cae Wi‑Fi, quedarnos quietos
        string mensaje = primerIntento ? "Consultando el servidor..." : "Reconectando...";
        CargaMundoUI.Progreso(12f, mensaje);

        int consulta = 0;
        // Makes up to three queries. Each failure increases consulta and waits 0.45 s before the
        // next one. After the third failure, the values from the last round are used.
        while (consulta < 3)
        {
            if (consulta > 0)
            {
                DiagnosticoRedUI.Paso("Reintentando obtener_servidor.php (DB busy)…");
                yield return new WaitForSecondsRealtime(0.45f);
            }
            else
                DiagnosticoRedUI.Paso("Consultando obtener_servidor.php …");

            // These are reset every round so that values from a failed round do not carry into the
            // next.
            address = "127.0.0.1";
            port = 7777;
            online = false;
            bool phpOk = false;

            using (UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_servidor.php")))
            {
                PirateRealmsApi.Preparar(www);
                www.timeout = 8;
                yield return www.SendWebRequest();

                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        JSONNode datos = JSON.Parse(www.downloadHandler != null
                            ? www.downloadHandler.text
                            : "");

                        // A JSON status of "error" leaves phpOk false, so the loop queries again.
                        if (datos != null && datos["status"] != null &&
                            datos["status"].Value.Equals("error", System.StringComparison.OrdinalIgnoreCase))
                        {
                            DiagnosticoRedUI.Paso("obtener_servidor: MySQL no listo");
                            // reintentar
                            phpOk = false;
                        }
                        else if (datos != null)
                        {
                            if (datos["address"] != null && !string.IsNullOrEmpty(datos["address"]))
                                address = datos["address"].Value;
                            if (datos["port"] != null)
                                port = Mathf.Clamp(datos["port"].AsInt, 1, 65535);
                            if (datos["online"] != null)
                                online = datos["online"].AsBool;

                            // A reply that names a loopback address counts as a failed query and
                            // is retried.
                            phpOk = !EsLoopback(address);

                            DiagnosticoRedUI.Paso(
                                "Servidor PHP: online=" + online + " " + address + ":" + port);
                        }
                    }
                    catch (System.Exception e)
                    {
                        DiagnosticoRedUI.Paso("JSON servidor error: " + e.Message);
                        online = false;
                    }
                }
                else
                {
                    DiagnosticoRedUI.Paso("Fallo PHP: " + www.error);
                    online = false;
                }
            }

            if (phpOk) break;
            consulta++;
        }

        if (EsLoopback(address))
        {
            DiagnosticoRedUI.Paso("Dirección loopback: no sirve para clientes remotos");
            _avisoCarga = "El servidor de juego no está disponible. Inténtalo más tarde.";
            CargaMundoUI.MostrarReconectando(_avisoCarga);
            yield break;
        }

        // Ends without starting a client, and the outer loop retries after its wait.
        if (NetworkManager.singleton == null)
        {
            DiagnosticoRedUI.Paso("ERROR: NetworkManager NULL en mapa");
            // sigue la rueda hasta que la escena tenga red
            yield break;
        }

        if (NetworkClient.isConnected && NetworkClient.localPlayer != null)
        {
            DiagnosticoRedUI.Paso("Red ya activa tras PHP");
            yield break;
        }

        // An online value of false is only logged; the connection is still attempted.
        if (!online)
            DiagnosticoRedUI.Paso("PHP no confirma puerto abierto → intento de cliente igual");

        CargaMundoUI.MostrarReconectando(primerIntento ? "Conectando al mar..." : "Reconectando...");
        DiagnosticoRedUI.Paso("Intentando StartClient " + address + ":" + port);

        yield return IntentarCliente(address, port);

        // Success needs a connection, a ready state and a local player. Otherwise the message is
        // shown and Conectar retries after EsperaReintentoSeg.
        bool clienteListo = NetworkClient.isConnected
            && NetworkClient.ready
            && NetworkClient.localPlayer != null;

        if (clienteListo)
        {
            HuboJugadorLocal = true;
            DiagnosticoRedUI.Paso("CLIENTE OK " + address + ":" + port + " localPlayer=OK");
        }
        else
        {
            DiagnosticoRedUI.Paso("Cliente no listo → reintentar");
            CargaMundoUI.MostrarReconectando(
                "El servidor de juego no responde. Puede estar apagado o reiniciando.");
        }
    }

    IEnumerator IntentarCliente(string address, int port)
    {
        // A client left active but not connected by an earlier attempt is stopped first, so
        // StartClient begins fresh.
        if (NetworkClient.active && !NetworkClient.isConnected)
            yield return DetenerClienteSinIrAlLogin();

        // The port and address are set before StartClient, which connects with whatever values the
        // manager and transport hold at that moment.
        AplicarPuerto(port);
        NetworkManager.singleton.networkAddress = address;
        NetworkManager.singleton.StartClient();

        float t = 0f;
        while (t < TimeoutConexionSeg)
        {
            // Leaves early on success, or when the client is no longer active after 1.5 s (for
            // example, a refused connection), instead of waiting the full TimeoutConexionSeg.
            if ((NetworkClient.isConnected && NetworkClient.ready) ||
                (!NetworkClient.active && t > 1.5f))
                break;
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        DiagnosticoRedUI.Paso("Tras StartClient: conn=" + NetworkClient.isConnected
            + " ready=" + NetworkClient.ready);

        if (!NetworkClient.isConnected || !NetworkClient.ready)
        {
            DiagnosticoRedUI.Paso("Cliente no listo → stop");
            yield return DetenerClienteSinIrAlLogin();
            yield break;
        }

        // Spawn lo hace el servidor (SpawnPlayer); no forzar Ready() ni AddPlayer()
        t = 0f;
        // The server spawns the player, so this only waits up to TimeoutJugadorSeg and gives up as
        // soon as the connection drops.
        while (t < TimeoutJugadorSeg && NetworkClient.localPlayer == null)
        {
            if (!NetworkClient.isConnected)
                break;
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        if (NetworkClient.localPlayer != null)
        {
            HuboJugadorLocal = true;
            DiagnosticoRedUI.Paso("localPlayer obtenido");
            yield break;
        }

        // Stops the client, so the next round starts again with StartClient.
        DiagnosticoRedUI.Paso("Sin localPlayer → stop cliente");
        yield return DetenerClienteSinIrAlLogin();
    }

    /// <summary>
    /// Corta Mirror sin disparar el StopClient() del padre (que solo mandaba al login).
    /// </summary>
    IEnumerator DetenerClienteSinIrAlLogin()
    {
        SuprimirVueltaAlLogin = true;
        try
        {
            // Stops the client only when it is active and a manager exists; otherwise this only
            // waits the two frames.
            if (NetworkClient.active && NetworkManager.singleton != null)
                NetworkManager.singleton.StopClient();

            // dejar que Mirror procese el stop antes de reintentar
            yield return null;
            // Two frames let Mirror process the stop before the caller starts a new client.
            yield return null;
        }
        finally
        {
            SuprimirVueltaAlLogin = true;
        }
    }

    static bool EsLoopback(string address)
    {
        // An empty or whitespace address counts as loopback, so a missing address is treated as a
        // failed query.
        if (string.IsNullOrWhiteSpace(address)) return true;
        // Compared after trimming and lowercasing, so " LocalHost " matches.
        string a = address.Trim().ToLowerInvariant();
        return a == "127.0.0.1" || a == "localhost" || a == "::1" || a == "0.0.0.0" || a == "https://example.org/m/orchid";
    }

    static void AplicarPuerto(int port)
    {
        // Clamped again because callers can pass any value, so the ushort cast below cannot wrap.
        port = Mathf.Clamp(port, 1, 65535);
        // Prefers Transport.active and falls back to the manager's transport.
        Transport t = Transport.active;
        if (t == null && NetworkManager.singleton != null)
            t = NetworkManager.singleton.transport;

        // Transports implementing PortTransport take the port through that interface, and
        // Telepathy is set through its own field. Any other transport keeps the port it was
        // configured with.
        if (t is PortTransport pt)
        {
            pt.Port = (ushort)port;
            return;
        }

        if (t is TelepathyTransport tp)
            tp.port = (ushort)port;
    }
}
