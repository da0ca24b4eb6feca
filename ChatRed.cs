/*
 * Carries text chat between players over Mirror. A client sends a ChatEnviarMessage, and the
 * server checks it against per-user silence and cooldown timers, cleans it, and sends a
 * ChatRecibirMessage to each connection that should get it by channel. It then posts the message
 * to an HTTP endpoint for history. One component instance, created on demand by Asegurar and kept
 * across scene loads, holds all of that state. The server also polls an endpoint for moderator
 * lines and sanctions, broadcasts them and applies silences, kicks and disconnects. A remote
 * client polls the same endpoint itself, and a bounded set of seen keys stops the same moderator
 * text from showing twice. RegistrarServidor or RegistrarCliente must run to install the handlers
 * and start the polls.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Chat de texto: global (todos), clan, barco (mismo mapa en runtime). Historial guardado en el servidor.</summary>
public class ChatRed : MonoBehaviour
{
    /// <summary>
    /// Set by Asegurar or Awake; the static handlers reach the instance's state through it.
    /// </summary>
    public static ChatRed Instance { get; private set; }

    public const int MaxEnPantalla = 20;
    /// <summary>
    /// Cap in characters (UTF-16 units) that Limpiar applies after trimming.
    /// </summary>
    public const int MaxCaracteres = 140;
    /// <summary>
    /// Minimum gap in unscaled seconds between accepted messages from one user; faster messages are
    /// dropped with no notice.
    /// </summary>
    private const float CdSegundos = 1.25f;
    /// <summary>
    /// Seconds between polls in both polling loops.
    /// </summary>
    private const float IntervaloAvisos = 2.5f;

    /// <summary>
    /// User id to the unscaledTime of that user's last accepted message.
    /// </summary>
    private readonly Dictionary<int, float> _cdPorUsuario = new Dictionary<int, float>();
    /// <summary>
    /// User id to the unscaledTime until which that user's messages are refused; kept only in
    /// memory.
    /// </summary>
    private readonly Dictionary<int, float> _silencioHasta = new Dictionary<int, float>();
    /// <summary>
    /// Highest notice id seen by the server loop; -1 means none yet and is sent as 0.
    /// </summary>
    private int _ultimoAvisoId = -1;
    /// <summary>
    /// Same cursor for the client loop, kept apart from the server's.
    /// </summary>
    private int _ultimoAvisoIdCliente = -1;
    /// <summary>
    /// Guards against a second polling coroutine; the loop clears it when it ends.
    /// </summary>
    private bool _pollAvisos;
    private bool _pollModsCliente;
    /// <summary>
    /// Lookup side of the seen-key set; the queue beside it keeps insertion order so MarcarModVisto
    /// can evict the oldest keys.
    /// </summary>
    private readonly HashSet<string> _modsVistos = new HashSet<string>();
    private readonly Queue<string> _modsVistosOrden = new Queue<string>();
    /// <summary>
    /// Users whose silence came from a kick; this changes the refusal text, and LimpiarKickAlEntrar
    /// clears it on re-entry.
    /// </summary>
    private readonly HashSet<int> _kicksActivos = new HashSet<int>();
    /// <summary>
    /// Throttles the poll-failure warning to one every 30 seconds.
    /// </summary>
    private float _proxLogAvisos;

    /// <summary>
    /// Returns the live instance, or else finds or creates the named GameObject and reuses or adds
    /// exactly one ChatRed on it.
    /// </summary>
    public static ChatRed Asegurar()
    {
        if (Instance != null)
            return Instance;

        GameObject go = GameObject.Find("PirateRealmsBackend");
        if (go == null)
            go = new GameObject("PirateRealmsBackend");
        DontDestroyOnLoad(go);

        Instance = go.GetComponent<ChatRed>();
        if (Instance == null)
            Instance = go.AddComponent<ChatRed>();
        return Instance;
    }

    private void Awake()
    {
        // A duplicate destroys only its own component, so the GameObject and the first instance
        // stay.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public static void RegistrarServidor()
    {
        Asegurar();
        // The false argument lets connections that are not authenticated reach the handler;
        // ProcesarServidor then requires a player object with a positive user id.
        NetworkServer.ReplaceHandler<ChatEnviarMessage>(OnServidorEnviar, false);
        Instance.IniciarPollAvisos();
    }

    public static void RegistrarCliente()
    {
        Asegurar();
        NetworkClient.ReplaceHandler<ChatRecibirMessage>(OnClienteRecibir, false);
        Instance.IniciarPollModsCliente();
    }

    public static void Enviar(string canal, string texto)
    {
        if (!NetworkClient.isConnected)
        {
            if (NotificationManager.instance != null)
                NotificationManager.instance.ShowMessage("Sin conexión al servidor.");
            return;
        }

        // Cleaning before the empty check means whitespace-only input is never sent; the server
        // still cleans and checks again on its side.
        texto = Limpiar(texto);
        if (string.IsNullOrEmpty(texto))
            return;

        if (canal == "clan")
        {
            if (ClanServicio.Instance == null || !ClanServicio.Instance.EnClan)
            {
                if (NotificationManager.instance != null)
                    NotificationManager.instance.ShowMessage("Únete a un clan para usar esa sala.");
                return;
            }
        }

        // A null channel becomes "global"; any other unknown name is normalised by the server.
        NetworkClient.Send(new ChatEnviarMessage
        {
            canal = canal ?? "global",
            texto = texto
        });
    }

    private static void OnServidorEnviar(NetworkConnectionToClient conn, ChatEnviarMessage msg)
    {
        Asegurar().ProcesarServidor(conn, msg);
    }

    private void ProcesarServidor(NetworkConnectionToClient conn, ChatEnviarMessage msg)
    {
        // Messages from connections without a spawned player or a positive idUsuario are dropped
        // silently.
        if (conn == null || conn.identity == null)
            return;

        JugadorDatos datos = conn.identity.GetComponent<JugadorDatos>();
        if (datos == null || datos.idUsuario <= 0)
            return;

        int uid = datos.idUsuario;

        // Silence is checked before the cooldown, so a silenced user gets a notice on every
        // attempt and the cooldown stamp is not touched.
        if (_silencioHasta.TryGetValue(uid, out float hasta) && Time.unscaledTime < hasta)
        {
            string av = _kicksActivos.Contains(uid)
                ? "Kick del chat: sal del juego y vuelve a entrar para hablar."
                : "Estás silenciado del chat.";
            Avisar(conn, av);
            return;
        }

        // For example, a message accepted at 10.0 s and the next one at 11.0 s: 1.0 < 1.25, so it
        // is dropped; one at 11.3 s is accepted and the stamp moves to 11.3. Rejected attempts
        // never refresh the stamp.
        if (_cdPorUsuario.TryGetValue(uid, out float cd) && Time.unscaledTime - cd < CdSegundos)
            return;
        _cdPorUsuario[uid] = Time.unscaledTime;

        string canal = NormalizarCanal(msg.canal);
        string texto = Limpiar(msg.texto);
        if (texto.Length == 0)
            return;

        MostrarNombreEnPrefab muestra = conn.identity.GetComponent<MostrarNombreEnPrefab>();
        // The author is the name on MostrarNombreEnPrefab, else the session name when this is the
        // host's own player, else "#" plus the id, such as "#42".
        string autor = muestra != null && !string.IsNullOrEmpty(muestra.nombreJugador)
            ? muestra.nombreJugador
            : (SessionNombre(datos) ?? ("#" + uid));

        // The clan comes from the name component; only the host's own player falls back to
        // ClanServicio.
        int clanId = muestra != null ? muestra.clanId : 0;
        if (clanId <= 0 && ClanServicio.Instance != null && datos.isLocalPlayer)
            clanId = ClanServicio.Instance.ClanId;

        if (canal == "clan" && clanId <= 0)
        {
            Avisar(conn, "Únete a un clan para usar esa sala.");
            return;
        }

        // An empty map turns off the same-map filter for barco in Difundir.
        string mapa = datos.mapaActual ?? "";

        var outMsg = new ChatRecibirMessage
        {
            canal = canal,
            autor = autor,
            idAutor = uid,
            clanId = clanId,
            texto = texto,
            esModerador = false
        };

        // The broadcast happens before the history save, so a silence returned by the save only
        // affects later messages.
        Difundir(outMsg, mapa, conn);
        CorrutinaHost.Run(CoGuardarHistorial(uid, autor, canal, texto, clanId, conn));
    }

    private static string SessionNombre(JugadorDatos datos)
    {
        if (datos != null && datos.isLocalPlayer && SessionManager.instance != null)
            return SessionManager.instance.usuario;
        return null;
    }

    /// <summary>
    /// Posts the message to the history endpoint with a 3 s timeout and ignores failures and
    /// unparsable replies. A reply with silenciado true silences the user for 3600 unscaled seconds
    /// and tells them, using the server's mensaje when present.
    /// </summary>
    private IEnumerator CoGuardarHistorial(int uid, string autor, string canal, string texto, int clanId, NetworkConnectionToClient conn)
    {
        var f = new WWWForm();
        f.AddField("idUsuario", uid);
        f.AddField("usuario", autor ?? "");
        f.AddField("canal", canal);
        f.AddField("texto", texto);
        f.AddField("clan_id", clanId);

        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("chat_guardar.php"), f))
        {
            PirateRealmsApi.Preparar(www);
            www.timeout = 3;
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
                yield break;

            JSONNode n = null;
            try { n = JSON.Parse(www.downloadHandler.text); }
            catch { }

            if (n != null && n["silenciado"] != null && n["silenciado"].AsBool)
            {
                _silencioHasta[uid] = Time.unscaledTime + 3600f;
                Avisar(conn, n["mensaje"] != null ? n["mensaje"].Value : "Estás silenciado del chat.");
            }
        }
    }

    /// <summary>
    /// Sends to each ready connection. The sender always gets a copy, while global, aviso and
    /// moderator messages reach everyone. Clan needs the receiver's positive clanId to match, and
    /// barco is skipped only when both maps are known and MapaRutas.MismoCodigo says they differ.
    /// </summary>
    private void Difundir(ChatRecibirMessage msg, string mapaOrigen, NetworkConnectionToClient origen)
    {
        foreach (KeyValuePair<int, NetworkConnectionToClient> kv in NetworkServer.connections)
        {
            NetworkConnectionToClient dest = kv.Value;
            if (dest == null || !dest.isReady)
                continue;

            // The echo comes first, so the sender sees their own line even when the clan or map
            // filters below would exclude them.
            if (origen != null && dest == origen)
            {
                dest.Send(msg);
                continue;
            }

            if (msg.canal == "global" || msg.canal == "aviso" || msg.esModerador)
            {
                dest.Send(msg);
                continue;
            }

            if (dest.identity == null)
                continue;

            JugadorDatos dd = dest.identity.GetComponent<JugadorDatos>();
            if (dd == null)
                continue;

            if (msg.canal == "clan")
            {
                MostrarNombreEnPrefab nm = dest.identity.GetComponent<MostrarNombreEnPrefab>();
                int cid = nm != null ? nm.clanId : 0;
                if (cid <= 0 || cid != msg.clanId)
                    continue;
            }
            else if (msg.canal == "barco")
            {
                if (!string.IsNullOrEmpty(mapaOrigen)
                    && !string.IsNullOrEmpty(dd.mapaActual)
                    && !MapaRutas.MismoCodigo(dd.mapaActual, mapaOrigen))
                    continue;
            }

            dest.Send(msg);
        }
    }

    /// <summary>
    /// Aviso goes to the moderation notice, deduplicated under author "Sistema". Barco becomes a
    /// speech bubble over the author and not a chat line. Moderator lines are deduplicated by
    /// author and text. Deduplication runs only while Instance exists.
    /// </summary>
    private static void OnClienteRecibir(ChatRecibirMessage msg)
    {
        if (msg.canal == "aviso")
        {
            if (Instance != null && !Instance.MarcarModVisto(ClaveMod("Sistema", msg.texto)))
                return;
            ChatUI.Instance?.MostrarAvisoModeracion(msg.texto);
            return;
        }

        if (msg.canal == "barco")
        {
            ChatBurbuja.MostrarDeUsuario(msg.idAutor, msg.texto);
            return;
        }

        if (msg.esModerador)
        {
            string k = ClaveMod(msg.autor, msg.texto);
            if (Instance != null && !Instance.MarcarModVisto(k))
                return;
        }

        ChatUI.Instance?.AgregarMensaje(msg.canal, msg.autor, msg.texto, msg.esModerador);
    }

    private void IniciarPollAvisos()
    {
        // Repeated registration starts no second loop.
        if (_pollAvisos) return;
        _pollAvisos = true;
        StartCoroutine(BucleAvisosAdmin());
    }

    private void IniciarPollModsCliente()
    {
        if (_pollModsCliente) return;
        _pollModsCliente = true;
        StartCoroutine(BucleModsCliente());
    }

    /// <summary>Servidor host: baja mensajes mod/sistema de la BD y los difunde.</summary>
    private IEnumerator BucleAvisosAdmin()
    {
        // Waits one second, then polls until the server stops; clearing the flag lets a later
        // RegistrarServidor start it again.
        yield return new WaitForSeconds(1f);
        while (NetworkServer.active)
        {
            yield return CoPollAvisos(true);
            yield return new WaitForSeconds(IntervaloAvisos);
        }
        _pollAvisos = false;
    }

    /// <summary>Solo cliente remoto (host = cliente). Panel web → chat aunque ChatUI tarde más en nacer.</summary>
    private IEnumerator BucleModsCliente()
    {
        yield return new WaitForSeconds(1.2f);
        // Keeps looping while the client is active or connected but polls only when this process
        // is not also the server, so a host polls once, through BucleAvisosAdmin.
        while (NetworkClient.active || NetworkClient.isConnected)
        {
            if (!NetworkServer.active && NetworkClient.isConnected)
                yield return CoPollAvisos(false);
            yield return new WaitForSeconds(IntervaloAvisos);
        }
        _pollModsCliente = false;
    }

    private IEnumerator CoPollAvisos(bool servidor)
    {
        int desde = servidor
            ? (_ultimoAvisoId < 0 ? 0 : _ultimoAvisoId)
            : (_ultimoAvisoIdCliente < 0 ? 0 : _ultimoAvisoIdCliente);

        string url = PirateRealmsApi.Url("chat_avisos.php?desde=" + desde);

        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            PirateRealmsApi.Preparar(www);
            www.timeout = 8;
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                if (servidor && Time.unscaledTime >= _proxLogAvisos)
                {
                    _proxLogAvisos = Time.unscaledTime + 30f;
                    Debug.LogWarning("[ChatRed] chat_avisos falló: " + www.error + " → " + url);
                }
                yield break;
            }

            JSONNode root = null;
            try { root = JSON.Parse(www.downloadHandler.text); }
            catch { }

            // Any reply without ok set to true is ignored, and the cursor stays where it was.
            if (root == null || root["ok"] == null || !root["ok"].AsBool)
                yield break;

            // A missing ultimo keeps desde, and the cursor only moves forward: with the cursor at
            // 15 and a reply of 12, it stays 15.
            int ultimo = root["ultimo"] != null ? root["ultimo"].AsInt : desde;
            JSONNode arr = root["avisos"];

            if (servidor)
            {
                // The cursor moves before the entries are handled, so entries skipped below are
                // not requested again.
                if (_ultimoAvisoId < 0 || ultimo > _ultimoAvisoId)
                    _ultimoAvisoId = ultimo;
            }
            else
            {
                if (_ultimoAvisoIdCliente < 0 || ultimo > _ultimoAvisoIdCliente)
                    _ultimoAvisoIdCliente = ultimo;
            }

            if (arr == null || !arr.IsArray)
                yield break;

            for (int i = 0; i < arr.Count; i++)
            {
                JSONNode av = arr[i];
                if (av == null) continue;

                string tipo = av["tipo"] != null ? av["tipo"].Value : "";
                int idU = av["id_usuario"] != null ? av["id_usuario"].AsInt : 0;
                string texto = av["texto"] != null ? av["texto"].Value : "";
                string adminU = av["usuario"] != null ? av["usuario"].Value : "";
                int avId = av["id"] != null ? av["id"].AsInt : 0;

                // On the server, a mod entry goes out as a global moderator message to everyone.
                // On the client it goes straight to the chat if its key is new, and marking the
                // key hides the same text if it later arrives over the network.
                if (tipo == "mod")
                {
                    if (string.IsNullOrEmpty(texto)) continue;
                    string autor = string.IsNullOrEmpty(adminU) ? "MOD" : adminU;
                    string k = ClaveMod(autor, texto);
                    if (servidor)
                        Difundir(new ChatRecibirMessage
                        {
                            canal = "global",
                            autor = autor,
                            idAutor = 0,
                            clanId = 0,
                            texto = texto,
                            esModerador = true
                        }, "", null);
                    else if (MarcarModVisto(k))
                    {
                        if (avId > 0)
                            MarcarModVisto("id:" + avId);
                        ChatUI.Instance?.AgregarMensaje("global", autor, texto, true);
                    }
                    continue;
                }

                // Entries without text get a line built from the target: usuario, else "#id", else
                // "Jugador". For example, a kick for id 7 with no name gives "#7 ha sido Kick".
                if (string.IsNullOrEmpty(texto))
                {
                    string objetivo = adminU;
                    if (string.IsNullOrEmpty(objetivo))
                        objetivo = idU > 0 ? "#" + idU : "Jugador";
                    if (tipo == "ban")
                        texto = objetivo + " ha sido Baneado";
                    else if (tipo == "kick")
                        texto = objetivo + " ha sido Kick";
                    else if (tipo == "premio")
                        texto = objetivo + " recibió un premio del admin";
                    else
                        texto = objetivo + " ha sido sancionado";
                }

                // The client only shows kick, ban, sancion and premio notices, deduplicated like
                // network notices; all actions are left to the server.
                if (!servidor)
                {
                    if (tipo == "kick" || tipo == "ban" || tipo == "sancion" || tipo == "premio")
                    {
                        string key = ClaveMod("Sistema", texto);
                        if (MarcarModVisto(key))
                        {
                            if (avId > 0)
                                MarcarModVisto("aviso:" + avId);
                            ChatUI.Instance?.MostrarAvisoModeracion(texto);
                        }
                    }
                    continue;
                }

                // The server broadcasts every entry that is not a mod entry as aviso, whatever its
                // type.
                Difundir(new ChatRecibirMessage
                {
                    canal = "aviso",
                    autor = "Sistema",
                    idAutor = 0,
                    clanId = 0,
                    texto = texto,
                    esModerador = false
                }, "", null);

                // Sancion silences for 30 days of unscaled time, which is 2,592,000 seconds.
                if (tipo == "sancion" && idU > 0)
                    _silencioHasta[idU] = Time.unscaledTime + 30f * 24f * 3600f;

                if (tipo == "kick" && idU > 0)
                {
                    // Kick silences for 365 days and marks the user as kicked, so
                    // LimpiarKickAlEntrar lifts it when they join again.
                    _silencioHasta[idU] = Time.unscaledTime + 365f * 24f * 3600f;
                    _kicksActivos.Add(idU);
                    AvisarKickAlJugador(idU);
                }

                if (tipo == "ban" && idU > 0)
                    CorrutinaHost.Run(CoExpulsarBaneado(idU));
            }
        }
    }

    /// <summary>Clave única mensaje admin (anti-duplicado cliente: id BD suena aparte).</summary>
    private static string ClaveMod(string autor, string texto)
    {
        // The same author and text always give the same key, whatever database id they came with.
        return autor + "|" + texto;
    }

    /// <summary>
    /// Returns true the first time a key is seen and false for a repeat; a null or empty key always
    /// counts as new. Only the newest 80 keys are kept, so the 81st insert evicts the oldest, which
    /// could then show again.
    /// </summary>
    private bool MarcarModVisto(string clave)
    {
        if (string.IsNullOrEmpty(clave)) return true;
        if (!_modsVistos.Add(clave)) return false;
        _modsVistosOrden.Enqueue(clave);
        while (_modsVistosOrden.Count > 80)
        {
            string old = _modsVistosOrden.Dequeue();
            _modsVistos.Remove(old);
        }
        return true;
    }

    private void AvisarKickAlJugador(int uid)
    {
        // Only the first connection found for that user gets the notice.
        foreach (KeyValuePair<int, NetworkConnectionToClient> kv in NetworkServer.connections)
        {
            NetworkConnectionToClient conn = kv.Value;
            if (conn?.identity == null) continue;
            JugadorDatos datos = conn.identity.GetComponent<JugadorDatos>();
            if (datos == null || datos.idUsuario != uid) continue;
            Avisar(conn, "Kick del chat: no puedes hablar. Sal del juego y vuelve a entrar para quitártelo.");
            break;
        }
    }

    /// <summary>En el servidor, llamar cuando un jugador aparece (login / escena / red).</summary>
    public void LimpiarKickAlEntrar(int idUsuario)
    {
        // The silence is removed only when it came from a kick; a sancion silence stays. The
        // backend call then runs only while the component is active and enabled.
        if (idUsuario <= 0) return;
        if (_kicksActivos.Remove(idUsuario))
            _silencioHasta.Remove(idUsuario);
        if (isActiveAndEnabled)
            StartCoroutine(CoLimpiarKickPhp(idUsuario));
    }

    /// <summary>
    /// Posts the user id with a 4 s timeout and ignores the result.
    /// </summary>
    private IEnumerator CoLimpiarKickPhp(int idUsuario)
    {
        var f = new WWWForm();
        f.AddField("id_usuario", idUsuario);
        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("chat_kick_limpiar.php"), f))
        {
            www.timeout = 4;
            yield return www.SendWebRequest();
        }
    }

    private IEnumerator CoExpulsarBaneado(int uid)
    {
        // Waits 0.4 s after the ban notice was broadcast, and stops if the server is no longer
        // running.
        yield return new WaitForSeconds(0.4f);
        if (!NetworkServer.active || uid <= 0) yield break;

        // Matches are collected first, so the loop over NetworkServer.connections finishes before
        // any connection is closed.
        var cerrar = new List<NetworkConnectionToClient>();
        foreach (KeyValuePair<int, NetworkConnectionToClient> kv in NetworkServer.connections)
        {
            NetworkConnectionToClient conn = kv.Value;
            if (conn == null || conn.identity == null) continue;
            JugadorDatos datos = conn.identity.GetComponent<JugadorDatos>();
            if (datos != null && datos.idUsuario == uid)
                cerrar.Add(conn);
        }

        for (int i = 0; i < cerrar.Count; i++)
        {
            JugadorDatos j = cerrar[i].identity != null
                ? cerrar[i].identity.GetComponent<JugadorDatos>()
                : null;
            // The flag is set before Disconnect, so it is already in place when the connection
            // closes.
            if (j != null)
                j.LogoutLimpioAutorizado = true;
            cerrar[i].Disconnect();
        }
    }

    /// <summary>
    /// Private system line to one connection on the global channel; it is not aviso and not a
    /// moderator line, so the client shows it without deduplication.
    /// </summary>
    private static void Avisar(NetworkConnectionToClient conn, string texto)
    {
        if (conn == null) return;
        conn.Send(new ChatRecibirMessage
        {
            canal = "global",
            autor = "Sistema",
            idAutor = 0,
            clanId = 0,
            texto = texto,
            esModerador = false
        });
    }

    /// <summary>
    /// Turns line breaks and tabs into spaces, removes angle brackets, trims, then cuts to 140. For
    /// example, "  hi\n&lt;b&gt;there&lt;/b&gt; " becomes "hi bthere/b". The cut happens after the
    /// trim, so the result can end in a space.
    /// </summary>
    public static string Limpiar(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = s.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        s = s.Replace("<", "").Replace(">", "");
        s = s.Trim();
        if (s.Length > MaxCaracteres)
            s = s.Substring(0, MaxCaracteres);
        return s;
    }

    private static string NormalizarCanal(string c)
    {
        // Anything other than clan or barco becomes global, null and "aviso" included, so players
        // cannot send on the notice channel.
        c = (c ?? "").Trim().ToLowerInvariant();
        if (c == "clan" || c == "barco") return c;
        return "global";
    }
}
