/*
 * Per-player Mirror component that holds the server-synced reward counters and a moving flag, and
 * links reward events to a PHP backend. On the server, the brillo and chest coroutines post to PHP
 * with up to four attempts and parse the JSON reply. On success they add the granted resource to
 * the synced fields, write a journal entry, report missions and push fresh values to the owner
 * through ClientRpc and TargetRpc calls. On the local client, startup loads key counts from PHP
 * and forwards them to the server with Commands, falling back to the SessionManager login
 * snapshot; purchase paths forward keys the same way. The client-side SessionManager copy is kept
 * in step so the HUD shows what the server holds.
 */
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;
using UnityEngine.SceneManagement;


public class JugadorRecompensas : NetworkBehaviour
{
    /// <summary>
    /// Values of zero or less mean no session is known yet; the reward coroutines then try to fill
    /// it from JugadorDatos before giving up.
    /// </summary>
    [SyncVar] public int idUsuario;
    [SyncVar] public int oro;
    [SyncVar] public int exp;
    [SyncVar] public int mojos;
    [SyncVar] public int vida;
    [SyncVar] public int llaves;
    [SyncVar] public int llavesEvento;
    /// <summary>
    /// Written only through CmdSetMoviendose, which the owner's Update calls when its own movement
    /// test changes.
    /// </summary>
    [SyncVar] public bool moviendose;

    /// <summary>
    /// Set on the owning client in OnStartLocalPlayer, so on a client it points at the last local
    /// player that started.
    /// </summary>
    public static JugadorRecompensas local;

    /// <summary>
    /// Order matters: ultimaPosicion is seeded before the first Update so spawning is not read as
    /// movement, and the id is sent before the client load starts, because the server starts its
    /// own key refresh as soon as it receives an id above zero.
    /// </summary>
    public override void OnStartLocalPlayer()
    {
        base.OnStartLocalPlayer();
        local = this;
        ultimaPosicion = transform.position;

        CmdAsignarID(GuardadoTemporal.idUsuario);

        StartCoroutine(CargarLlavesDesdeBD());
    }

    /// <summary>
    /// Previous frame's position, read and written only by the local player's Update.
    /// </summary>
    private Vector2 ultimaPosicion;

    void Update()
    {
        if (!isLocalPlayer) return;

        // The threshold is per frame, so moving 0.005 units in one frame counts as standing still.
        bool seMueve = Vector2.Distance(transform.position, ultimaPosicion) > 0.01f;

        // A Command is sent only when the result differs from the synced flag, so a steady state
        // sends nothing; until the new value syncs back, later frames may send it again.
        if (seMueve != moviendose)
            CmdSetMoviendose(seMueve);

        ultimaPosicion = transform.position;
    }

    /// <summary>
    /// Runs on the server with the id the client read from GuardadoTemporal; an id of zero or less
    /// is stored but no refresh is started.
    /// </summary>
    [Command]
    public void CmdAsignarID(int nuevoID)
    {
        idUsuario = nuevoID;
        if (nuevoID > 0)
            StartCoroutine(CoRefrescarLlavesDesdePhpServidor());
    }

    /// <summary>
    /// El cliente puede mostrar datos viejos si el login cargó antes que la BD; el servidor re-lee llaves y las manda por TargetRPC.
    /// </summary>
    [Server]
    public IEnumerator CoRefrescarLlavesDesdePhpServidor()
    {
        // Without a positive id there is nothing to load, and the keys stay as they are.
        if (idUsuario <= 0)
            yield break;

        WWWForm f = new WWWForm();
        f.AddField("id_usuario", idUsuario);
        // The using block disposes the request whenever the coroutine leaves it, including on
        // every early yield break.
        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("cargar_llaves.php"), f))
        {
            PirateRealmsApi.Preparar(www);
            www.timeout = 12;
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
                yield break;

            // The catch swallows parse exceptions, leaving j null so the check below ends the
            // refresh quietly.
            string body = www.downloadHandler != null ? www.downloadHandler.text : "";
            JSONNode j = null;
            try
            {
                j = JSON.Parse(body);
            }
            catch
            {
            }
            // Only an explicit true ok is applied; any other reply leaves both key counts
            // untouched.
            if (j == null || j["ok"] == null || !j["ok"].AsBool)
                yield break;

            // Missing fields read as 0 and negatives clamp to 0, so a reply with llaves -3 stores
            // 0.
            llaves = Mathf.Max(0, j["llaves"] != null ? j["llaves"].AsInt : 0);
            llavesEvento = Mathf.Max(0, j["llaves_evento"] != null ? j["llaves_evento"].AsInt : 0);

            // The SyncVars already changed above; the TargetRpc also writes the new totals into
            // the owner's SessionManager and refreshes the HUD.
            if (connectionToClient != null)
                TargetSincronizarLlavesDesdeServidor(connectionToClient, llaves, llavesEvento);
        }
    }

    [Command]
    public void CmdSetMoviendose(bool valor)
    {
        moviendose = valor;
    }

    /// <summary>
    /// Only posts the amounts to guardar_recompensa.php; the synced counters are not changed here,
    /// and the oro and exp parameters hide the fields of the same name.
    /// </summary>
    [Server]
    public void GanarRecompensaBrillo(int oro, int exp, int danio = 0)
    {
        Debug.Log($"💰 Recompensa directa: oro={oro}, exp={exp}, id={idUsuario}");
        StartCoroutine(EnviarRecompensaAlServidor(oro, exp, danio));
    }

    /// <summary>
    /// Single attempt with no retry; the result is only logged.
    /// </summary>
    IEnumerator EnviarRecompensaAlServidor(int oro, int exp, int danio)
    {
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idUsuario);
        form.AddField("oro", oro);
        form.AddField("exp", exp);
        form.AddField("danio", danio);

        UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("guardar_recompensa.php"), form);
        PirateRealmsApi.Preparar(www);
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
            Debug.Log("✅ Recompensa guardada: " + www.downloadHandler.text);
        else
            Debug.LogError("❌ Error al guardar recompensa: " + www.error);
    }

    // 🔥 Nuevo método para recompensa por brillo
    [Server]
    public void GanarRecompensaBrilloDesdePHP()
    {
        StartCoroutine(EnviarBrilloYAplicarRecompensa(null));
    }

    [Server]
    public void GanarRecompensaBrilloDesdePHP(Action<bool> onDone)
    {
        StartCoroutine(EnviarBrilloYAplicarRecompensa(onDone));
    }

    /// <summary>
    /// Server flow for a brillo pickup: resolve the user id, skip Tortuga, then up to four POSTs. A
    /// JSON ok reply grants the reward; a JSON ok:false reply stops without retrying; transport or
    /// parse trouble retries. onDone receives true only when a reward was applied.
    /// </summary>
    IEnumerator EnviarBrilloYAplicarRecompensa(Action<bool> onDone)
    {
        int id = idUsuario;
        // Falls back to JugadorDatos when CmdAsignarID has not arrived yet, and stores the id it
        // finds so later calls skip this lookup.
        if (id <= 0)
        {
            var jd = GetComponent<JugadorDatos>();
            if (jd != null)
                id = jd.idUsuario;
            if (id > 0)
                idUsuario = id;
        }

        // With no id at all, the player is told and no request is made.
        if (id <= 0)
        {
            NotificarAlCliente("No se pudo recoger el brillo (sesión).");
            onDone?.Invoke(false);
            yield break;
        }

        // Tortuga = modo promoción: ningún brillo da recompensa.
        JugadorDatos jdTort = GetComponent<JugadorDatos>();
        // Unlike the missing-session case, this exit shows the player no message.
        if (jdTort != null && MapaRutas.EstaEnTortuga(jdTort.mapaActual, transform))
        {
            onDone?.Invoke(false);
            yield break;
        }

        string ultimoError = "";
        // Waits between attempts grow linearly in real time: 0.55 s, 1.10 s and 1.65 s, so 3.3 s
        // in all plus up to 20 s of timeout per request.
        for (int intento = 1; intento <= 4; intento++)
        {
            using (UnityWebRequest www = PirateRealmsApi.PostCampos("asignar_recompensa_brillo.php",
                new System.ValueTuple<string, string>("id_usuario", id.ToString())))
            {
                www.timeout = 20;
                yield return www.SendWebRequest();

                string body = www.downloadHandler != null ? www.downloadHandler.text : "";
                // A non-2xx reply still counts when its body holds a '{', so JSON error messages
                // that PHP sends with an error status are read instead of retried.
                bool httpOk = www.result == UnityWebRequest.Result.Success
                              || (www.responseCode >= 200 && www.responseCode < 300);
                if (!httpOk && !string.IsNullOrEmpty(body) && body.IndexOf('{') >= 0)
                    httpOk = true;

                if (httpOk && !string.IsNullOrEmpty(body))
                {
                    // Text before the first brace is cut off, so a body such as a PHP notice
                    // followed by {"ok":true} parses from the brace; a brace at index 0 leaves the
                    // body as it is.
                    int brace = body.IndexOf('{');
                    if (brace > 0)
                        body = body.Substring(brace);
                    JSONNode json = JSON.Parse(body);
                    // Success order: apply the resource and notify, write the journal, report the
                    // gold mission only when the resource normalizes to "oro" (so "Gold" counts
                    // too), report the level mission, then call onDone(true).
                    if (json != null && JsonRespuestaOk(json))
                    {
                        AplicarYMostrarRecompensa(json);
                        RegistrarCuadernoRecompensa("brillo", json);
                        string recBrillo = NormalizarNombreRecurso(json["recurso"] != null ? json["recurso"].Value : "");
                        if (recBrillo == "oro")
                            MisionesServicio.ReportarBrilloOro(idUsuario);

                        MisionNivelServicio.ReportarBrillo(idUsuario);
                        onDone?.Invoke(true);
                        yield break;
                    }

                    // PHP answered with a valid refusal, so retrying would not help; the reply's
                    // mensaje or a default text is shown.
                    if (json != null)
                    {
                        string msgError = json["mensaje"] != null ? json["mensaje"].Value : "Recompensa de brillo fallida.";
                        NotificarAlCliente(msgError);
                        Debug.LogWarning("Recompensa de brillo fallida: " + msgError + " | url=" + PirateRealmsApi.Url("asignar_recompensa_brillo.php") + " | body: " + body);
                        onDone?.Invoke(false);
                        yield break;
                    }
                }

                // Reached when the body is empty, the request failed with no JSON-looking body, or
                // parsing gave no node; the loop then tries again.
                ultimoError = $"code={www.responseCode} result={www.result} err={www.error} url={PirateRealmsApi.BaseUrl}";
                Debug.LogWarning($"Error PHP brillo intento {intento}/4: {ultimoError} body={body}");
            }

            if (intento < 4)
                yield return new WaitForSecondsRealtime(0.55f * intento);
        }

        // All four attempts failed, and onDone gets false.
        NotificarAlCliente("Sin conexion con el servidor (brillo).");
        Debug.LogError("Error al contactar PHP (brillo) tras reintentos. " + ultimoError);
        onDone?.Invoke(false);
    }

    [Command]
    public void CmdAbrirCofre(string mapa)
    {
        // Only normal keys are checked here; this path always opens a non-event chest with no
        // callback.
        Debug.Log($"📬 CmdAbrirCofre ejecutado para jugador {idUsuario} con llaves: {llaves}");

        if (llaves <= 0)
        {
            // Enviar un mensaje para mostrar un aviso visual
            if (connectionToClient != null)
            {
                TargetNotificar(connectionToClient, "Necesitas al menos 1 llave para abrir este cofre.");
            }

            return;
        }

        StartCoroutine(EnviarCofreYAplicarRecompensa(mapa));
    }

    /// <summary>
    /// Same request and retry structure as the brillo coroutine. It differs in sending an evento
    /// flag, refusing chests whose map is Tortuga, updating key counts from the reply, and
    /// re-reading keys from the database whenever it ends without a reward.
    /// </summary>
    IEnumerator EnviarCofreYAplicarRecompensa(string mapa, bool cofreEvento = false, Action<bool> onDone = null)
    {
        int id = idUsuario;
        if (id <= 0)
        {
            var jd = GetComponent<JugadorDatos>();
            if (jd != null)
                id = jd.idUsuario;
            if (id > 0)
                idUsuario = id;
        }

        if (id <= 0)
        {
            NotificarAlCliente("No se pudo abrir el cofre (sesión).");
            onDone?.Invoke(false);
            yield break;
        }

        // Tortuga = modo promoción: ningún cofre da recompensa.
        JugadorDatos jdTort = GetComponent<JugadorDatos>();
        if (jdTort != null && MapaRutas.EstaEnTortuga(jdTort.mapaActual, transform))
        {
            onDone?.Invoke(false);
            yield break;
        }

        // Cofres de un mapa Tortuga tampoco dan recompensa.
        if (MapaRutas.EsTortuga(mapa))
        {
            onDone?.Invoke(false);
            yield break;
        }

        string ultimoError = "";
        for (int intento = 1; intento <= 4; intento++)
        {
            // The evento field tells PHP whether to use event keys ("1") or normal keys ("0").
            using (UnityWebRequest www = PirateRealmsApi.PostCampos("asignar_recompensa_cofre.php",
                new System.ValueTuple<string, string>("id_usuario", id.ToString()),
                cofreEvento
                    ? new System.ValueTuple<string, string>("evento", "1")
                    : new System.ValueTuple<string, string>("evento", "0")))
            {
                www.timeout = 20;
                yield return www.SendWebRequest();

                string body = www.downloadHandler != null ? www.downloadHandler.text : "";
                bool httpOk = www.result == UnityWebRequest.Result.Success
                              || (www.responseCode >= 200 && www.responseCode < 300);
                if (!httpOk && !string.IsNullOrEmpty(body) && body.IndexOf('{') >= 0)
                    httpOk = true;

                if (httpOk && !string.IsNullOrEmpty(body))
                {
                    int brace = body.IndexOf('{');
                    if (brace > 0)
                        body = body.Substring(brace);
                    JSONNode json = JSON.Parse(body);
                    // On success, key counts come from the reply when present; otherwise only the
                    // matching key type drops by one. For example, with llaves 3, a normal chest
                    // and no "llaves" field, the count becomes 2, and 0 stays at 0.
                    if (json != null && JsonRespuestaOk(json))
                    {
                        AplicarYMostrarRecompensa(json);
                        RegistrarCuadernoRecompensa("cofre", json);
                        // Misiones diarias: report server-side (el cliente no debe mandar "reportar").
                        MisionesServicio.ReportarCofre(idUsuario);
                        // El servidor es la única autoridad de ambas llaves.
                        if (json["llaves"] != null)
                            llaves = Mathf.Max(0, json["llaves"].AsInt);
                        else if (!cofreEvento)
                            llaves = Mathf.Max(llaves - 1, 0);

                        // Same rule for event keys: with llavesEvento 2, an event chest and no
                        // llaves_evento field, the count becomes 1.
                        if (json["llaves_evento"] != null)
                            llavesEvento = Mathf.Max(0, json["llaves_evento"].AsInt);
                        else if (cofreEvento)
                            llavesEvento = Mathf.Max(llavesEvento - 1, 0);

                        // AplicarYMostrarRecompensa already broadcast the counters before the key
                        // update, so these calls resend them with the new key values; the
                        // TargetRpc also writes both totals into the owner's SessionManager.
                        RpcActualizarRecursos(oro, exp, mojos, vida, llaves);
                        RpcActualizarLlavesEvento(llavesEvento);
                        if (connectionToClient != null)
                            TargetSincronizarLlavesDesdeServidor(connectionToClient, llaves, llavesEvento);

                        onDone?.Invoke(true);
                        yield break;
                    }

                    // HTTP OK pero lógica falló (PHP devuelve ok:false) — no reintentar
                    if (json != null)
                    {
                        // A JSON refusal such as an already opened chest is shown to the player
                        // without retrying.
                        string msgError = json["mensaje"] != null ? json["mensaje"].Value : "No se pudo abrir el cofre.";
                        NotificarAlCliente(msgError);
                        // Refresca las llaves desde la BD.
                        yield return CoRefrescarLlavesDesdePhpServidor();
                        // The refresh coroutine above runs to its end before onDone is called, so
                        // callers see database-backed key counts.
                        onDone?.Invoke(false);
                        yield break;
                    }
                }

                // No usable reply came back, so the loop retries after the growing wait.
                ultimoError = $"code={www.responseCode} result={www.result} err={www.error}";
                Debug.LogWarning($"Error PHP cofre intento {intento}/4: {ultimoError}");
            }

            if (intento < 4)
                yield return new WaitForSecondsRealtime(0.55f * intento);
        }

        NotificarAlCliente("Sin conexion con el servidor (cofre).");
        Debug.LogError("Error al contactar PHP (cofre) tras reintentos. " + ultimoError);
        // After the last failed attempt, keys are re-read from the database so the synced counts
        // match it before the callback.
        yield return CoRefrescarLlavesDesdePhpServidor();
        onDone?.Invoke(false);
    }

    /// <summary>
    /// PHP suele responder "ok": true o "ok": "true" (string). false = sin recompensa (p. ej. ya abierto hoy o cofre ilegal).
    /// </summary>
    private static bool JsonRespuestaOk(JSONNode json)
    {
        if (json == null || json["ok"] == null)
            return false;
        JSONNode n = json["ok"];
        if (n.IsBoolean)
            return n.AsBool;
        // Numbers count as true when nonzero, so 1 gives true and 0 gives false. Strings are
        // trimmed and lowercased, so " TRUE " and "yes" give true and "ok" gives false.
        if (n.IsNumber)
            return n.AsInt != 0;
        string s = (n.Value ?? "").Trim().ToLowerInvariant();
        return s == "true" || s == "1" || s == "yes";
    }

    // ================================================
    // 🎁 RECOMPENSAS (cofre / brillo)
    // ================================================
    private static string NormalizarNombreRecurso(string recurso)
    {
        // Null or empty gives "", which no switch case matches, so no resource is applied.
        if (string.IsNullOrEmpty(recurso))
            return "";

        // Aliases collapse to the names the switches use, for example "XP" to "exp", "Gold" to
        // "oro" and "Key" to "llaves"; unknown names come back trimmed and lowercased, such as
        // "Perlas" to "perlas".
        string n = recurso.Trim().ToLowerInvariant();
        if (n == "experiencia" || n == "xp")
            return "exp";
        if (n == "puntos_elite" || n == "punto_elite" || n == "puntos elite" || n == "pel")
            return "pel";
        if (n == "gold" || n == "coins")
            return "oro";
        if (n == "llave" || n == "key" || n == "keys")
            return "llaves";
        // Exact key names are handled first; any other name mentioning evento together with llave
        // or key, such as "llave_evento", becomes "llaves_evento".
        if (n.Contains("evento") && (n.Contains("llave") || n.Contains("key")))
            return "llaves_evento";
        return n;
    }

    private static int LeerCantidadRecompensa(JSONNode json)
    {
        // A missing cantidad gives 0, which callers treat as nothing to add on the client.
        if (json == null || json["cantidad"] == null)
            return 0;

        JSONNode cantidadNode = json["cantidad"];
        // Numeric values are truncated toward zero, so 12.9 gives 12 and -2.7 gives -2.
        if (cantidadNode.IsNumber)
            return (int)Math.Truncate(cantidadNode.AsDouble);

        // String values are parsed with the invariant culture and thousands separators allowed, so
        // "1,000" gives 1000; anything else falls back to SimpleJSON's AsInt.
        if (cantidadNode.IsString && int.TryParse(cantidadNode.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out int cantidadString))
            return cantidadString;

        return cantidadNode.AsInt;
    }

    private void AplicarRecurso(string recurso, int cantidad)
    {
        // Only these six names change server counters, with no lower bound, so a negative amount
        // subtracts. Names such as "pel" or "perlas" change nothing here and reach only the client
        // session through TargetAplicarRecursoSesion.
        switch (NormalizarNombreRecurso(recurso))
        {
            case "oro":
                oro = oro + cantidad;
                break;
            case "exp":
                exp = exp + cantidad;
                break;
            case "mojos":
                mojos = mojos + cantidad;
                break;
            case "vida":
                vida = vida + cantidad;
                // Cofre: también subimos vida *actual* en el servidor; si no, solo el máximo
                // cosmético cambia y la barra vida/máx regenera desde el mínimo en silencio.
                JugadorVida jv = GetComponent<JugadorVida>();
                // The life component is searched on this object first, then on its children
                // including inactive ones.
                if (jv == null)
                    jv = GetComponentInChildren<JugadorVida>(true);
                if (jv != null)
                    jv.ServidorAplicarDeltaVidaRecompensa(cantidad);
                break;
            case "llaves":
                llaves = llaves + cantidad;
                break;
            case "llaves_evento":
                llavesEvento = llavesEvento + cantidad;
                break;
        }
    }

    private void RegistrarCuadernoRecompensa(string origen, JSONNode json)
    {
        // Builds the journal line: the PHP message is cleaned with TextoParaJugador, and a leading
        // "Cofre:" or "Brillo:" is removed to match the origin so the prefix is not written twice.
        string mensajeBD = json != null && json["mensaje"] != null ? json["mensaje"].Value : "";
        mensajeBD = NotificationManager.TextoParaJugador(mensajeBD);

        if (origen == "cofre" && mensajeBD.StartsWith("Cofre:", StringComparison.OrdinalIgnoreCase))
            mensajeBD = mensajeBD.Substring("Cofre:".Length).Trim();
        else if (origen != "cofre" && mensajeBD.StartsWith("Brillo:", StringComparison.OrdinalIgnoreCase))
            mensajeBD = mensajeBD.Substring("Brillo:".Length).Trim();

        string recurso = json != null && json["recurso"] != null ? json["recurso"].Value : "";
        int cantidad = LeerCantidadRecompensa(json);
        // If the message is empty, the amount and the raw, unnormalized resource name are used;
        // for example 1500 and "oro" give "Recogiste un cofre: 1,500 oro", with the separator
        // depending on the current culture.
        string detalle = !string.IsNullOrEmpty(mensajeBD)
            ? mensajeBD
            : cantidad != 0
                ? $"{cantidad:N0} {recurso}"
                : "recompensa";

        RegistroLogger.Registrar((origen == "cofre" ? "Recogiste un cofre" : "Recogiste un brillo") + ": " + detalle, origen, idUsuario);
    }

    private void AplicarYMostrarRecompensa(JSONNode json)
    {
        // The player is notified before the resource is applied. The server fields change first;
        // the owner's SessionManager gets the same delta only when the resource name is non-empty
        // and the amount nonzero.
        string recurso = NormalizarNombreRecurso(json["recurso"] != null ? json["recurso"].Value : "");
        int cantidad = LeerCantidadRecompensa(json);
        string mensaje = ConstruirMensajeRecompensaVisible(json["mensaje"] != null ? json["mensaje"].Value : "", recurso, cantidad);

        NotificarAlCliente(mensaje);

        AplicarRecurso(recurso, cantidad);
        if (connectionToClient != null && !string.IsNullOrEmpty(recurso) && cantidad != 0)
            TargetAplicarRecursoSesion(connectionToClient, recurso, cantidad);

        // For chests this broadcast carries the key count from before the caller's key update,
        // which is why the chest path sends its own broadcast afterwards.
        RpcActualizarRecursos(oro, exp, mojos, vida, llaves);
        // Forzamos refresco del HUD en el cliente tras actualizar los recursos.
        if (isServer && connectionToClient != null)
            TargetPedirRefrescoHud(connectionToClient);
    }

    /// <summary>
    /// Mensaje de la recompensa: primero el mensaje devuelto por PHP; si solo llega el
    /// recurso+cantidad, se arma uno genérico.
    /// </summary>
    private static string ConstruirMensajeRecompensaVisible(string mensajePhp, string recurso, int cantidad)
    {
        // The PHP text wins when it is not blank after cleaning. Otherwise, for example, "oro" and
        // 250 give "Has ganado +250 oro.", while -10 "exp" gives "Has ganado -10 exp." because N0
        // supplies the minus sign.
        string mensaje = NotificationManager.TextoParaJugador(mensajePhp ?? "");
        if (!string.IsNullOrWhiteSpace(mensaje))
            return mensaje;

        if (cantidad != 0 && !string.IsNullOrEmpty(recurso))
        {
            string signo = cantidad > 0 ? "+" : "";
            return $"Has ganado {signo}{cantidad:N0} {recurso}.";
        }
        return "Has ganado una recompensa.";
    }

    private void NotificarAlCliente(string mensaje)
    {
        // Without an owner connection nothing is shown.
        if (connectionToClient == null)
            return;

        string ui = NotificationManager.TextoParaJugador(mensaje ?? "");
        // A blank result after cleaning is replaced by the generic reward text, whatever message
        // was passed in.
        if (string.IsNullOrWhiteSpace(ui))
            ui = "Has ganado una recompensa.";
        TargetNotificar(connectionToClient, ui);
    }

    [TargetRpc]
    void TargetPedirRefrescoHud(NetworkConnection target)
    {
        // Runs on the owning client only; it redraws the HUD and tells session listeners that the
        // resources changed.
        if (RecursosHUD.instance != null)
            RecursosHUD.instance.ActualizarRecursos();

        SessionManager.NotificarClienteRecursosActualizados();
    }

    [TargetRpc]
    void TargetNotificar(NetworkConnection target, string mensaje)
    {
        // Falls back to a scene search when the singleton is not set yet.
        if (NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage(mensaje ?? "");
        else
        {
            var nm = FindFirstObjectByType<NotificationManager>();
            nm?.ShowMessage(mensaje ?? "");
        }

        // Also refreshes the rank label shown on this player object.
        var mn = GetComponent<MostrarNombreEnPrefab>();
        mn?.RefrescarRangoInmediato();
    }

    [ClientRpc]
    void RpcActualizarRecursos(int oro, int exp, int mojos, int vida, int llaves)
    {
        // Runs on every observing client and writes the broadcast values into this object's copy
        // of the fields.
        this.oro = oro;
        this.exp = exp;
        this.mojos = mojos;
        this.vida = vida;
        this.llaves = llaves;

        // 🔄 Sincronizar también en SessionManager para que el HUD lea el valor actualizado
        if (isLocalPlayer && SessionManager.instance != null)
        {
            SessionManager.instance.llaves = llaves;
        }

        if (isLocalPlayer)
            RecursosHUD.instance?.RefrescarTextoOroPerlasDesdeSesion();
    }

    [ClientRpc]
    void RpcActualizarLlavesEvento(int cantidad)
    {
        // The owner also copies the event key count into SessionManager and notifies its
        // listeners.
        llavesEvento = cantidad;

        if (isLocalPlayer && SessionManager.instance != null)
        {
            SessionManager.instance.llavesEvento = cantidad;
            SessionManager.NotificarClienteRecursosActualizados();
        }
    }

    [TargetRpc]
    void TargetAplicarRecursoSesion(NetworkConnection target, string recurso, int cantidad)
    {
        // Adds a delta to the owner's SessionManager rather than setting a total; a missing
        // session or a zero amount does nothing.
        if (SessionManager.instance == null || cantidad == 0)
            return;

        // Recognizes more names than the server switch; "pel" is also copied into
        // GuardadoTemporal, and unknown names fall through to the notification alone.
        switch (NormalizarNombreRecurso(recurso))
        {
            case "oro":
                SessionManager.instance.oro += cantidad;
                break;
            case "perlas":
                SessionManager.instance.perlas += cantidad;
                break;
            case "exp":
                SessionManager.instance.exp += cantidad;
                break;
            case "pel":
                SessionManager.instance.pel += cantidad;
                GuardadoTemporal.pel = SessionManager.instance.pel;
                break;
            case "mojos":
                SessionManager.instance.mojos += cantidad;
                break;
            case "llaves":
                SessionManager.instance.llaves += cantidad;
                break;
            case "llaves_evento":
                SessionManager.instance.llavesEvento += cantidad;
                break;
            case "velocidad":
                SessionManager.instance.velocidad += cantidad;
                break;
            case "bala_fuego":
                SessionManager.instance.balaFuego += cantidad;
                break;
            case "bala_luminosa":
                SessionManager.instance.balaLuminosa += cantidad;
                break;
            case "cohete":
                SessionManager.instance.cohete += cantidad;
                break;
            case "bala_reparadora":
                SessionManager.instance.balaReparadora += cantidad;
                break;
            case "polvora":
                SessionManager.instance.polvora += cantidad;
                break;
            case "placas":
                SessionManager.instance.placas += cantidad;
                break;
            case "reparar":
                SessionManager.instance.reparar += cantidad;
                break;
        }

        SessionManager.NotificarClienteRecursosActualizados();

        // Ammo-type rewards were written only to the session, so the local player's combat
        // component re-reads its ammo from it.
        if (NetworkClient.active)
        {
            NetworkIdentity jugadorLocal = NetworkClient.localPlayer;
            if (jugadorLocal != null)
                jugadorLocal.GetComponent<JugadorCombate>()?.SincronizarMunicionDesdeSessionManager();
        }
    }

    [TargetRpc]
    void TargetSincronizarLlavesDesdeServidor(NetworkConnection target, int llavesTotales, int llavesEventoTotales)
    {
        // Sets absolute totals clamped at 0, overwriting the session values instead of adding to
        // them.
        llaves = Mathf.Max(0, llavesTotales);
        llavesEvento = Mathf.Max(0, llavesEventoTotales);

        if (SessionManager.instance != null)
        {
            SessionManager.instance.llaves = llaves;
            SessionManager.instance.llavesEvento = llavesEvento;
        }

        SessionManager.NotificarClienteRecursosActualizados();
        RecursosHUD.instance?.ActualizarRecursos();
    }
    [TargetRpc]
    public void TargetMostrarMensajeSinLlaves(NetworkConnection target)
    {
        // Fixed text shown on the owning client; nothing else changes.
        NotificationManager.instance?.ShowMessage("Necesitas al menos 1 llave para abrir el cofre.");
    }

    [TargetRpc]
    public void TargetMostrarMensajeSinLlavesEvento(NetworkConnection target)
    {
        // Uses the session key count when a session exists, otherwise this component's synced
        // copy, to decide whether to say that normal keys do not work on event chests.
        bool tieneLlavesNormales = (SessionManager.instance != null ? SessionManager.instance.llaves : llaves) > 0;
        if (tieneLlavesNormales)
        {
            NotificationManager.instance?.ShowMessage("Este cofre es de evento: necesitas Llaves de evento (las llaves normales no sirven).");
        }
        else
        {
            NotificationManager.instance?.ShowMessage("Necesitas una Llave de evento para abrir este cofre.");
        }
    }

    IEnumerator CargarLlavesDesdeBD()
    {
        // Client-side load: wait for an id, then up to three POSTs 0.85 s apart. The first ok
        // reply is forwarded to the server and the session; otherwise the login snapshot is used.
        const int maxIntentos = 3;
        // JugadorRecompensas a veces arranca antes que JugadorDatos.OnStartLocalPlayer; no enviar idUsuario=0.
        float esperaId = 0f;
        // Waits up to 5 s of unscaled time for the id, checking once per frame.
        while (GuardadoTemporal.idUsuario <= 0 && esperaId < 5f)
        {
            yield return null;
            esperaId += Time.unscaledDeltaTime;
        }

        int id = GuardadoTemporal.idUsuario;
        if (id <= 0)
        {
            Debug.LogWarning("⚠️ CargarLlaves: idUsuario aún 0; se omite.");
            yield break;
        }

        for (int intento = 0; intento < maxIntentos; intento++)
        {
            if (intento > 0)
                yield return new WaitForSecondsRealtime(0.85f);

            WWWForm form = new WWWForm();
            form.AddField("id_usuario", id);

            using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("cargar_llaves.php"), form))
            {
                PirateRealmsApi.Preparar(www);
                www.timeout = 12;
                yield return www.SendWebRequest();

                // Transport errors are logged only on the last attempt, and the loop moves on to
                // the next try.
                if (www.result != UnityWebRequest.Result.Success)
                {
                    if (intento == maxIntentos - 1)
                        Debug.LogWarning("⚠️ CargarLlaves red: " + www.error);
                    continue;
                }

                string body = www.downloadHandler != null ? www.downloadHandler.text : "";
                JSONNode json = JSON.Parse(body);
                // Here ok must read as a boolean through AsBool, unlike the looser
                // JsonRespuestaOk. The server clamps only the event count; the normal count is
                // stored as sent.
                if (json != null && json["ok"] != null && json["ok"].AsBool)
                {
                    int ll = json["llaves"] != null ? json["llaves"].AsInt : 0;
                    CmdSincronizarLlaves(ll);
                    int le = json["llaves_evento"] != null ? json["llaves_evento"].AsInt : 0;
                    CmdSincronizarLlavesEvento(le);
                    if (SessionManager.instance != null)
                    {
                        SessionManager.instance.llaves = ll;
                        SessionManager.instance.llavesEvento = le;
                    }

                    SessionManager.NotificarClienteRecursosActualizados();
                    yield break;
                }

                // Known text markers in the body mark the database as busy; that case retries
                // while attempts remain, then uses the login snapshot at once.
                bool dbBusy = !string.IsNullOrEmpty(body)
                              && (body.IndexOf("Operation not permitted", StringComparison.OrdinalIgnoreCase) >= 0
                                  || body.IndexOf("Servicio de datos no disponible", StringComparison.OrdinalIgnoreCase) >= 0
                                  || body.IndexOf("db_no_disponible", StringComparison.Ordinal) >= 0);
                if (dbBusy && intento < maxIntentos - 1)
                    continue;

                if (dbBusy)
                {
                    AplicarLlavesDesdeSesionLogin("MySQL intermitente");
                    yield break;
                }

                // Other failures log the first 120 characters of the body on the last attempt;
                // once the loop ends, the login snapshot is applied.
                if (intento == maxIntentos - 1)
                {
                    string cortado = body.Length > 120 ? body.Substring(0, 120) : body;
                    Debug.LogWarning($"⚠️ CargarLlaves falló. id={id} body={cortado}");
                }
            }
        }

        AplicarLlavesDesdeSesionLogin("PHP sin ok tras reintentos");
    }

    void AplicarLlavesDesdeSesionLogin(string motivo)
    {
        // Without a session there is no snapshot, and the server keeps whatever it has.
        if (SessionManager.instance == null)
            return;

        // Login values are clamped at 0 before being sent to the server.
        int ll = Mathf.Max(0, SessionManager.instance.llaves);
        int le = Mathf.Max(0, SessionManager.instance.llavesEvento);
        CmdSincronizarLlaves(ll);
        CmdSincronizarLlavesEvento(le);
        SessionManager.NotificarClienteRecursosActualizados();
        Debug.Log($"[Llaves] Snapshot de login ({ll}/{le}). Motivo: {motivo}");
    }

    /// <summary>
    /// Tras confirmar la BD desde NotificadorCompraLlaves (PHP), baja la copia EnPrefab
    /// para que <see cref="RecursosHUD"/> no revierta con valores viejos en SessionManager.
    /// </summary>
    public void SincronizarLlavesTrasCompraEnCliente(int cantidad)
    {
        // Only the owner may push counts, because the Commands need client authority over this
        // object.
        if (!isLocalPlayer)
            return;

        if (SessionManager.instance != null)
            SessionManager.instance.llaves = cantidad;

        SessionManager.NotificarClienteRecursosActualizados();
        CmdSincronizarLlaves(cantidad);
    }

    public void SincronizarLlavesEventoTrasCompraEnCliente(int cantidad)
    {
        if (!isLocalPlayer)
            return;

        if (SessionManager.instance != null)
            SessionManager.instance.llavesEvento = cantidad;

        SessionManager.NotificarClienteRecursosActualizados();
        CmdSincronizarLlavesEvento(cantidad);
    }

    /// <summary>
    /// Respuesta de actualizar_recursos_juego: el servidor manda llaves (p. ej. tras comprar en PHP).
    /// El cliente no corre SQL; si no aplicamos aquí, el HUD mira SessionManager viejo y vuelve el número anterior.
    /// </summary>
    public void SincronizarLlavesDesdeSnapshot(JSONNode j)
    {
        if (!isLocalPlayer || j == null)
            return;

        if (j["llaves"] != null)
        {
            int ll = j["llaves"].AsInt;
            bool cambio = SessionManager.instance == null || SessionManager.instance.llaves != ll || llaves != ll;
            if (cambio)
                SincronizarLlavesTrasCompraEnCliente(ll);
        }

        if (j["llaves_evento"] != null)
        {
            int le = j["llaves_evento"].AsInt;
            bool cambio = SessionManager.instance == null || SessionManager.instance.llavesEvento != le || llavesEvento != le;
            if (cambio)
                SincronizarLlavesEventoTrasCompraEnCliente(le);
        }
    }

    /// <summary>
    /// Stores the count as given; the event-key Command below clamps negatives to 0.
    /// </summary>
    [Command]
    private void CmdSincronizarLlaves(int cantidad)
    {
        llaves = cantidad;
    }

    [Command]
    private void CmdSincronizarLlavesEvento(int cantidad)
    {
        llavesEvento = Mathf.Max(0, cantidad);
    }

    /// <summary>
    /// Posts the server's current normal key count for idUsuario; the result is only logged.
    /// </summary>
    IEnumerator ActualizarLlavesEnBD()
    {
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idUsuario);
        form.AddField("llaves", llaves);

        UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("actualizar_llaves.php"), form);
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
            Debug.Log("🔁 Llaves actualizadas en la base de datos.");
        else
            Debug.LogWarning("❌ Error al actualizar las llaves en la base de datos: " + www.error);
    }

    /// <summary>
    /// Server-side entry point with no completion callback.
    /// </summary>
    [Server]
    public void GanarRecompensaCofreDesdePHP(string mapa, bool cofreEvento = false)
    {
        GanarRecompensaCofreDesdePHP(mapa, cofreEvento, null);
    }

    [Server]
    public void GanarRecompensaCofreDesdePHP(string mapa, bool cofreEvento, Action<bool> onDone)
    {
        StartCoroutine(EnviarCofreYAplicarRecompensa(mapa, cofreEvento, onDone));
    }
}
