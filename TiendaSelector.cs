/*
 * Runs the client side of the shop and the auction. One persistent component loads the resource
 * shop once, polls the auction endpoint and applies auction and bid replies to the BazarUI panel.
 * PedirSubasta forwards every request to the host returned by Asegurar, and the _subastaCo handle
 * keeps at most one auction GET running at a time. A bid sets _pujando and stops any GET in
 * flight, and its reply is painted directly. AplicarRespuestaSubasta parses each reply, filters it
 * by round id, revision and fingerprint, then paints it, and keeps JSON that arrived before lots
 * could be shown for AplicarSiPendiente. Purchases post to the server, merge the returned
 * resources into SessionManager, then resync ammunition with retries.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Mirror;
using SimpleJSON;

public class TiendaSelector : MonoBehaviour
{
    public List<UnityEngine.Sprite> spritesItems;
    /// <summary>
    /// Handle of the auction GET now running; while it is non-null, PedirSubasta drops new
    /// requests. CargarSubasta clears it in its finally block, bids and forced reloads stop it, and
    /// OnDisable resets it.
    /// </summary>
    Coroutine _subastaCo;
    Coroutine _vivoCo;
    /// <summary>
    /// True while a bid POST is outstanding: the polling loop and PedirSubasta stay idle and GET
    /// results are discarded. _tPuja holds its start time so ForzarSubasta can clear a bid stuck
    /// for more than 8 seconds.
    /// </summary>
    bool _pujando;
    float _tPuja;
    /// <summary>
    /// Fingerprint of the last painted auction; a polled reply with the same fingerprint is not
    /// repainted, and emptying it forces the next repaint.
    /// </summary>
    string _huella;
    /// <summary>
    /// Highest revision seen; polled replies with a lower revision are ignored once lots are
    /// painted.
    /// </summary>
    int _revision;
    /// <summary>
    /// Last round id seen; a different positive id always forces a repaint.
    /// </summary>
    int _rondaId;
    /// <summary>Subasta recibida cuando la escena aún no tiene el panel listo.</summary>
    string _jsonPendiente;

    [Header("Referencia al panel de mensaje")]
    public MensajeCompraUI mensajeCompraUI;

    /// <summary>Refresh rápido mientras el mercado está abierto: si hay nueva oferta/ronda lo pinta en la misma escena.</summary>
    IEnumerator BucleSubastaViva()
    {
        // Real-time wait, so polling keeps its 0.8 s rhythm even when Time.timeScale is changed or
        // zero.
        var wait = new WaitForSecondsRealtime(0.8f);
        while (true)
        {
            var bazar = ResolverBazar();
            // Polls only while the market is open, no bid is pending and the BazarUI silence
            // window is over; a slow GET is not stacked because PedirSubasta drops calls while one
            // runs.
            if (bazar != null && bazar.MercadoAbierto && !_pujando && Time.unscaledTime >= BazarUI.SilencioPollHasta)
                PedirSubasta();
            yield return wait;
        }
    }

    /// <summary>Segunda carga si el JSON llegó antes de tener la UI.</summary>
    public void AplicarSiPendiente()
    {
        if (string.IsNullOrEmpty(_jsonPendiente))
            return;
        // Cleared before applying; if the lots still cannot be painted, AplicarRespuestaSubasta
        // stores the JSON again.
        var pendiente = _jsonPendiente;
        _jsonPendiente = null;
        AplicarRespuestaSubasta(pendiente, false);
    }
    void Start()
    {
        // The shop catalogue and the first auction fetch start together and complete
        // independently.
        StartCoroutine(CargarItemsDesdePHP());
        PedirSubasta();
        mensajeCompraUI?.Esconder();
    }
    void OnEnable()
    {
        // Guarded so that enabling the component again does not start a second polling loop.
        if (_vivoCo == null)
            _vivoCo = StartCoroutine(BucleSubastaViva());
    }
    void OnDisable()
    {
        if (_vivoCo != null) { StopCoroutine(_vivoCo); _vivoCo = null; }
        // Both guards are reset so that PedirSubasta is not blocked after the component is enabled
        // again.
        _subastaCo = null;
        _pujando = false;
    }

    public static TiendaSelector Asegurar()
    {
        // The selector lives on a root object with this name, found or created on demand;
        // SetParent(null) makes it a root object, which DontDestroyOnLoad requires to keep it
        // across scene loads.
        const string PadreReservado = "PirateRealmsBackend";
        // No colgar el singleton de transportes/prefabs; activo y sin apagar componentes por error.
        var go = GameObject.Find(PadreReservado);
        if (go == null)
            go = new GameObject(PadreReservado);
        go.transform.SetParent(null);
        UnityEngine.Object.DontDestroyOnLoad(go);

        // The object and component are switched back on if needed, because coroutines cannot start
        // on an inactive object or disabled component.
        if (!go.activeSelf)
            go.SetActive(true);

        var sel = go.GetComponent<TiendaSelector>();
        if (sel == null)
            sel = go.AddComponent<TiendaSelector>();
        if (!sel.enabled)
            sel.enabled = true;

        return sel;
    }

    /// <summary>Carga el mercado para el jugador actual.</summary>
    public void PedirSubasta()
    {
        // Any other instance forwards to the persistent host, so every request shares one
        // _subastaCo guard.
        var host = Asegurar();
        if (host != this)
        {
            host.PedirSubasta();
            return;
        }

        if (_pujando)
            return;
        if (_subastaCo != null)
            return;

        _subastaCo = StartCoroutine(CargarSubasta());
    }

    /// <summary>Recarga forzada — invalida huella para no ignorar respuesta vacía.</summary>
    public void ForzarSubasta()
    {
        var host = Asegurar();
        if (host != this)
        {
            host.ForzarSubasta();
            return;
        }

        // A bid still pending after 8 seconds of unscaled time counts as stuck and is released; a
        // younger bid makes the forced reload return without doing anything.
        if (_pujando && Time.unscaledTime - _tPuja > 8f)
            _pujando = false;
        if (_pujando)
            return;

        _huella = "";
        // The running GET is stopped so that PedirSubasta starts a new one instead of dropping the
        // request.
        if (_subastaCo != null)
        {
            StopCoroutine(_subastaCo);
            _subastaCo = null;
        }
        PedirSubasta();
    }

    /// <summary>Rellena la subasta desde un JSON que ya llegó.</summary>
    public void AplicarJsonSubasta(string json)
    {
        if (string.IsNullOrEmpty(json))
            return;
        AplicarRespuestaSubasta(json, false);
    }

    static BazarUI ResolverBazar()
    {
        // The static instance is preferred; the fallback also searches inactive objects and can
        // still return null, so callers use ?. on the result.
        if (BazarUI.Instancia != null)
            return BazarUI.Instancia;
        return UnityEngine.Object.FindFirstObjectByType<BazarUI>(FindObjectsInactive.Include);
    }

    public void PujarLote(int loteId, int monto)
    {
        StartCoroutine(EnviarPuja(loteId, monto));
    }

    /// <summary>GET plano (sin multipart POST).</summary>
    IEnumerator CargarSubasta()
    {
        string url = PirateRealmsApi.Url("obtener_subasta.php?idUsuario=" + GuardadoTemporal.Id);
        try
        {
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            // Timeout in seconds; an expired request ends up in the failure branch with the retry
            // message.
            www.timeout = 12;
            www.SetRequestHeader("Accept", "application/json");
            yield return www.SendWebRequest();

            // A bid that started while this GET was waiting takes priority, since its reply
            // carries the updated auction.
            if (_pujando)
                yield break;

            if (www.result == UnityWebRequest.Result.Success && www.downloadHandler != null)
            {
                AplicarRespuestaSubasta(www.downloadHandler.text, false);
            }
            else
            {
                Debug.LogWarning("Subasta: " + www.error);
                ResolverBazar()?.MostrarEstadoLista("No se pudo cargar el mercado. Reintentando...");
            }
        }
        }
        finally
        {
            // Clears the guard on success, on failure and when leaving through the yield break
            // above, so the next poll can start.
            _subastaCo = null;
        }
    }

    IEnumerator EnviarPuja(int loteId, int monto)
    {
        // Set before the POST is sent so polling stays idle until the reply has been applied.
        _pujando = true;
        _tPuja = Time.unscaledTime;
        // Parar el GET hasta que el PHP devuelva la subasta ya actualizada.
        if (_subastaCo != null)
        {
            StopCoroutine(_subastaCo);
            _subastaCo = null;
        }

        WWWForm form = new WWWForm();
        form.AddField("idUsuario", GuardadoTemporal.Id);
        form.AddField("loteId", loteId);
        form.AddField("monto", monto);

        using var www = UnityWebRequest.Post(PirateRealmsApi.Url("pujar_subasta.php"), form);
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            // The bid reply already holds the updated auction, so it is applied as a bid with the
            // lot id.
            AplicarRespuestaSubasta(www.downloadHandler.text, true, loteId);
        }
        else
        {
            // On transport failure, the lot's optimistic winning state is released, and _pujando
            // is cleared before PedirSubasta, which would otherwise return immediately.
            BazarUI.Aviso("No se pudo pujar.");
            ResolverBazar()?.SoltarGanando(loteId);
            _pujando = false;
            PedirSubasta();
            yield break;
        }

        _pujando = false;
    }

    /// <summary>También acepta respuestas del PHP: texto antes/después del JSON.</summary>
    static JSONNode ParsearJsonSubasta(string raw)
    {
        // Tries a full parse first and accepts only an object or array. Otherwise it parses the
        // span from the first '{' to the last '}'; for example "Notice: x {"ok":1}" yields
        // {"ok":1}. An array wrapped in text is not recovered this way.
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            var n = JSON.Parse(raw);
            if (n != null && (n.IsObject || n.IsArray)) return n;
        }
        catch { }

        int i = raw.IndexOf('{');
        int fin = raw.LastIndexOf('}');
        if (i < 0 || fin <= i) return null;
        try { return JSON.Parse(raw.Substring(i, fin - i + 1)); }
        catch { return null; }
    }

    void AplicarRespuestaSubasta(string json, bool desdePuja, int lotePujado = 0)
    {
        var root = ParsearJsonSubasta(json);
        if (root == null)
        {
            if (desdePuja)
                BazarUI.Aviso("Respuesta inválida del muelle.");
            else
                ResolverBazar()?.MostrarEstadoLista("No se pudo cargar el mercado. Reintentando...");
            return;
        }

        // A missing "ok" counts as success, and a reply that fails but still carries lots is
        // painted instead of being treated as an error.
        bool okSrv = root["ok"] == null || JsonFlagOk(root);
        bool hayLotes = root["lotes"] != null && root["lotes"].IsArray && root["lotes"].Count > 0;
        if (!okSrv && !hayLotes)
        {
            var msgErr = MensajeSeguro.Limpiar(root["mensaje"] != null ? root["mensaje"].Value : "", "No se pudo pujar.");
            if (desdePuja)
            {
                BazarUI.Aviso(msgErr);
                if (lotePujado > 0)
                    ResolverBazar()?.SoltarGanando(lotePujado);
                // Emptied so that the refresh requested next repaints even if its fingerprint did
                // not change.
                _huella = "";
                // Refresco inmediato: evita quedar atascado en «¡Pujando!».
                PedirSubasta();
                return;
            }
            ResolverBazar()?.MostrarEstadoLista(string.IsNullOrEmpty(msgErr)
                ? "No se pudo cargar el mercado. Reintentando..."
                : msgErr);
            return;
        }

        // Resources are applied only when the reply carries an "oro" field.
        if (root["oro"] != null)
        {
            SessionManager.AplicarRecursosClienteDesdeJson(root, true);
            SessionManager.NotificarClienteRecursosActualizados();
            if (RecursosHUD.instance != null)
                RecursosHUD.instance.ActualizarRecursos();
        }

        var bar = ResolverBazar();
        if (bar != null && root["segundos_restantes"] != null)
            bar.FijarSegundosRestantes(root["segundos_restantes"].AsInt);

        int rev = root["revision"] != null ? root["revision"].AsInt : 0;
        int ronId = root["ronda_id"] != null ? root["ronda_id"].AsInt : 0;
        // A round id of zero or absent leaves the stored round unchanged and never counts as new.
        bool nuevaRonda = ronId > 0 && ronId != _rondaId;
        if (ronId > 0)
        {
            BazarUI.NuevaRonda(ronId);
            _rondaId = ronId;
        }

        bool tieneLotes = bar != null && bar.TieneLotesPintados();
        // Stale poll filter: with _revision 7 and lots painted, a poll with revision 5 is dropped;
        // revision 0 (missing), a new round or an empty panel always passes.
        if (!desdePuja && !nuevaRonda && rev > 0 && rev < _revision && tieneLotes)
            return;
        if (rev > _revision)
            _revision = rev;

        string huella = root["huella"] != null ? root["huella"].Value : "";
        // A poll repaints unless its fingerprint matches the painted one, or it falls inside the
        // silence window while lots are shown; bid replies and new rounds always repaint.
        bool mismaHuella = !desdePuja && tieneLotes && !string.IsNullOrEmpty(huella) && huella == _huella;
        bool enSilencio = !desdePuja && Time.unscaledTime < BazarUI.SilencioPollHasta;
        bool repintar = nuevaRonda || (!mismaHuella && (!enSilencio || !tieneLotes));

        string tipo = root["tipo"] != null ? root["tipo"].Value : "";
        string msg = root["mensaje"] != null ? root["mensaje"].Value : "";
        // A bid counts as successful when tipo is "ganando" or "subida", or the message contains
        // one of the two phrases; tipo "fallida" always counts as failed.
        bool pujaOk = desdePuja && tipo != "fallida" && (tipo == "ganando" || tipo == "subida" ||
                msg.IndexOf("va ganando", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("Subiste tu puja", System.StringComparison.OrdinalIgnoreCase) >= 0);
        bool pujaFallida = desdePuja && tipo == "fallida";
        string miNombre = GuardadoTemporal.Nombre;
        int miIdSrv = GuardadoTemporal.Id;
        string loteNombreSrv = null;

        // A failed bid first drops the lot's pending winning state.
        if (pujaFallida && lotePujado > 0 && bar != null)
            bar.SoltarGanando(lotePujado);

        if (repintar)
        {
            var lotes = new List<LoteSubasta>();
            var arr = root["lotes"];
            if (arr != null && arr.IsArray)
            {
                foreach (var ent in arr.AsArray)
                {
                    var n = (JSONNode)ent;
                    if (n == null) continue;
                    var ln = new LoteSubasta
                    {
                        id = n["id"] != null ? n["id"].AsInt : 0,
                        nombre = n["nombre"] != null ? n["nombre"].Value : "",
                        columna_recurso = n["columna_recurso"] != null ? n["columna_recurso"].Value : "",
                        cantidad = n["cantidad"] != null ? n["cantidad"].AsInt : 1,
                        descripcion = n["descripcion"] != null ? n["descripcion"].Value : "",
                        precio_minimo = n["precio_minimo"] != null ? n["precio_minimo"].AsInt : 1,
                        sprite_url = n["sprite_url"] != null ? n["sprite_url"].Value : "",
                        lider_id = n["lider_id"] != null ? n["lider_id"].AsInt : 0,
                        lider_nombre = n["lider_nombre"] != null ? n["lider_nombre"].Value : "",
                        monto = n["monto"] != null ? n["monto"].AsInt : 0,
                        ultimo_ganador_id = n["ultimo_ganador_id"] != null ? n["ultimo_ganador_id"].AsInt : 0,
                        ultimo_ganador_nombre = n["ultimo_ganador_nombre"] != null ? n["ultimo_ganador_nombre"].Value : "",
                        ultimo_monto = n["ultimo_monto"] != null ? n["ultimo_monto"].AsInt : 0,
                        tu_oferta = n["tu_oferta"] != null ? n["tu_oferta"].AsInt : 0
                    };

                    // For the lot just won, the local player is shown as leader even if the server
                    // row has not caught up yet, and tu_oferta falls back to the lot amount.
                    if (pujaOk && ln.id == lotePujado && miIdSrv > 0)
                    {
                        ln.lider_id = miIdSrv;
                        if (!string.IsNullOrEmpty(miNombre))
                            ln.lider_nombre = miNombre;
                        if (ln.tu_oferta <= 0 && ln.monto > 0)
                            ln.tu_oferta = ln.monto;
                    }
                    // Fills in a leader name the server left empty when the leader is the local
                    // player.
                    if (ln.lider_id == miIdSrv && string.IsNullOrEmpty(ln.lider_nombre) && !string.IsNullOrEmpty(miNombre))
                        ln.lider_nombre = miNombre;

                    // Keeps the leader name of the bid lot for the failed-bid label further down.
                    if (ln.id == lotePujado)
                        loteNombreSrv = ln.lider_nombre;

                    lotes.Add(ln);
                }
            }

            if (bar != null)
                bar.PintarLotes(lotes);

            if (!string.IsNullOrEmpty(huella))
                _huella = huella;

            // Lots that could not be painted yet are kept for AplicarSiPendiente; once lots are
            // painted, the pending copy is dropped.
            if (!desdePuja && lotes.Count > 0 && (bar == null || !bar.TieneLotesPintados()))
                _jsonPendiente = json;
            else if (bar != null && bar.TieneLotesPintados())
                _jsonPendiente = null;
        }
        else if (!desdePuja && hayLotes && (bar == null || !bar.TieneLotesPintados()))
            _jsonPendiente = json;

        if (pujaOk && lotePujado > 0 && bar != null)
        {
            bar.ConfirmarGanando(lotePujado);
        }
        else if (pujaFallida && lotePujado > 0 && bar != null)
        {
            // An em dash stands in when the server gave no leader name for the lot.
            string valiente = string.IsNullOrEmpty(loteNombreSrv) ? "—" : loteNombreSrv;
            bar.PintarVaGanando(lotePujado, valiente);
        }

        if (root["avisos"] != null && root["avisos"].IsArray)
        {
            // Each non-empty notice goes to mensajeCompraUI, or to BazarUI.Aviso when that panel
            // is missing, and is logged.
            foreach (var av in root["avisos"].AsArray)
            {
                var item = (JSONNode)av;
                var txt = item != null ? item.Value : "";
                if (!string.IsNullOrEmpty(txt))
                {
                    if (mensajeCompraUI != null) mensajeCompraUI.MostrarMensaje(txt);
                    else BazarUI.Aviso(txt);
                    RegistroLogger.Registrar(txt, "subasta", 0);
                }
            }
        }

        // Only bid replies show "mensaje" as a notice; for polls the field is used only in the
        // error path above.
        if (desdePuja && root["mensaje"] != null)
        {
            string aviso = root["mensaje"].Value;
            if (!string.IsNullOrEmpty(aviso) && mensajeCompraUI != null)
                mensajeCompraUI.MostrarMensaje(aviso);
            else if (!string.IsNullOrEmpty(aviso))
                BazarUI.Aviso(aviso);

            if (!string.IsNullOrEmpty(aviso))
                RegistroLogger.Registrar(aviso, "subasta", 0);
        }
    }

    static bool JsonFlagOk(JSONNode j)
    {
        // A missing key is false; booleans are used as they are, numbers are true when non-zero,
        // and strings are trimmed and lowercased, so "Yes " is true and "0" is false.
        if (j == null || !j.HasKey("ok") || j["ok"] == null) return false;
        var o = j["ok"];
        if (o.IsBoolean) return o.AsBool;
        if (o.IsNumber) return o.AsInt != 0;
        var s = (o.Value ?? "").Trim().ToLowerInvariant();
        return s == "true" || s == "1" || s == "yes";
    }
    List<ItemTienda> items = new List<ItemTienda>();

    IEnumerator CargarItemsDesdePHP()
    {
        UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_tienda_recursos.php"));
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            string json = www.downloadHandler.text;
            // The list is replaced as a whole; a failed request keeps the previous list.
            items = ParsearItemsTienda(json);

            // 🔁 Actualiza la UI con los ítems cargados
            TiendaUI tiendaUI = UnityEngine.Object.FindFirstObjectByType<TiendaUI>(FindObjectsInactive.Include);
            if (tiendaUI != null)
                tiendaUI.Inicializar(items);
        }
        else
        {
            Debug.LogError("Error al obtener tienda: " + www.error);
        }
    }

    static List<ItemTienda> ParsearItemsTienda(string json)
    {
        var lista = new List<ItemTienda>();
        JSONNode root = null;
        try { root = JSON.Parse(json); } catch { }
        // Only a top-level array is read; an object or a parse failure gives an empty list.
        // Missing fields default to cantidad 1, precio 0 and moneda "oro".
        if (root == null || !root.IsArray) return lista;

        foreach (var entry in root.AsArray)
        {
            JSONNode node = (JSONNode)entry;
            if (node == null) continue;
            lista.Add(new ItemTienda
            {
                id = node["id"] != null ? node["id"].AsInt : 0,
                nombre = node["nombre"] != null ? node["nombre"].Value : "",
                columna_recurso = node["columna_recurso"] != null ? node["columna_recurso"].Value : "",
                cantidad = node["cantidad"] != null ? node["cantidad"].AsInt : 1,
                precio = node["precio"] != null ? node["precio"].AsInt : 0,
                moneda = node["moneda"] != null ? node["moneda"].Value : "oro",
                es_especial = node["es_especial"] != null ? node["es_especial"].AsInt : 0,
                sprite_url = node["sprite_url"] != null ? node["sprite_url"].Value : ""
            });
        }
        return lista;
    }

    public void ComprarItem(ItemTienda item, int unidades = 0)
    {
        Debug.Log("📨 Enviando compra de: " + item.nombre);
        StartCoroutine(ComprarItemDesdePHP(item, unidades));
    }

    IEnumerator ComprarItemDesdePHP(ItemTienda item, int unidades)
    {
        // Uses the SessionManager id when it is positive, otherwise the saved id; it is sent under
        // both field names.
        int idComprador = SessionManager.instance != null && SessionManager.instance.id > 0
          ? SessionManager.instance.id : GuardadoTemporal.idUsuario;

        WWWForm form = new WWWForm();
        form.AddField("idUsuario", idComprador);
        form.AddField("id_usuario", idComprador);
        form.AddField("idItem", item.id);
        // Units are sent only when positive; with 0 the request does not include the field at all.
        if (unidades > 0)
            form.AddField("unidades", unidades);

        UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("comprar_recurso.php"), form);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            AvisoCompra("No se pudo contactar el servidor.");
            yield break;
        }

            string resp = www.downloadHandler.text;
            // Reuses the lenient parser; besides an ok flag, the literal "Compra exitosa" anywhere
            // in the raw text also counts as success.
            var compraRoot = ParsearJsonSubasta(resp);
            bool compraOk = JsonFlagOk(compraRoot);
            if (!compraOk && resp != null && resp.IndexOf("Compra exitosa") >= 0)
                compraOk = true;
            if (!compraOk)
            {
                string msgErr = compraRoot != null && compraRoot["mensaje"] != null ? compraRoot["mensaje"].Value : "";
                AvisoCompra(MensajeSeguro.Limpiar(msgErr, "No se pudo comprar."));
                yield break;
            }

        if (compraRoot != null)
            SessionManager.AplicarRecursosClienteDesdeJson(compraRoot, true);

        // Units come from the request or the item's pack size, and a positive "cantidad" in the
        // reply overrides both.
        int uds = unidades > 0 ? unidades : (item != null ? item.cantidad : 0);
        if (compraRoot != null && compraRoot["cantidad"] != null && compraRoot["cantidad"].AsInt > 0)
            uds = compraRoot["cantidad"].AsInt;

        // Price 50 with 3 units gives 150; with unidades 0 it stays 50 whatever uds is; a positive
        // "precio" in the reply overrides both.
        int pagado = item != null ? item.precio * Mathf.Max(1, uds) : 0;
        if (unidades <= 0)
            pagado = item != null ? item.precio : 0;
        if (compraRoot != null && compraRoot["precio"] != null && compraRoot["precio"].AsInt > 0)
            pagado = compraRoot["precio"].AsInt;

        string col = SessionManager.NormalizarColumnaTienda(item != null ? item.columna_recurso : "");

        // Adds the units locally only when the reply did not carry that resource column, so an
        // amount already applied from the JSON is not counted twice.
        if (!SessionManager.JsonTieneColumnaRecurso(compraRoot, col) && uds > 0)
            SessionManager.SumarRecursoColumna(col, uds);
        SessionManager.NotificarClienteRecursosActualizados();

        if (JugadorRecompensas.local != null && compraRoot != null)
            JugadorRecompensas.local.SincronizarLlavesDesdeSnapshot(compraRoot);
        // Ammunition is synced, waiting for the local player if needed, and synced once more after
        // 0.6 s of real time.
        yield return StartCoroutine(SincronizarMunicionTrasCompraConReintento());
        LocalBattleOverlayUI.NotificarMunicionCambiada();
        if (RecursosHUD.instance != null)
        {
            RecursosHUD.instance.RefrescarTextoOroPerlasDesdeSesion();
            RecursosHUD.instance.ActualizarRecursos();
        }

        yield return new WaitForSecondsRealtime(0.6f);
        yield return StartCoroutine(SincronizarMunicionTrasCompraConReintento());
        LocalBattleOverlayUI.NotificarMunicionCambiada();

        string texto = string.Format("Has comprado x{0:N0} {1}", uds, item.nombre);
        AvisoCompra(texto);

        RegistroLogger.Registrar(
            string.Format("Compraste x{0:N0} {1} por {2:N0} {3}", uds, item.nombre, pagado, item.moneda),
            "compra",
            0);
    }

    void AvisoCompra(string texto)
    {
        // The message goes to every channel present: the purchase panel, NotificationManager and
        // BazarUI.
        if (mensajeCompraUI != null)
            mensajeCompraUI.MostrarMensaje(texto);
        NotificationManager.instance?.ShowMessage(texto);
        BazarUI.Aviso(texto);
    }

    IEnumerator SincronizarMunicionTrasCompraConReintento()
    {
        // Up to 20 attempts 0.25 s apart, about 5 s in all; each attempt syncs, and the loop ends
        // once the network local player has a JugadorCombate.
        for (int i = 0; i < 20; i++)
        {
            SincronizarMunicionJugadorLocalTrasCompra();
            if (NetworkClient.localPlayer != null
                && NetworkClient.localPlayer.GetComponent<JugadorCombate>() != null)
                yield break;
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    static void SincronizarMunicionJugadorLocalTrasCompra()
    {
        JugadorCombate jc = null;
        // The network local player is preferred, with JugadorDatos.localJugador as fallback; if
        // neither has a JugadorCombate, nothing is synced.
        if (NetworkClient.active && NetworkClient.localPlayer != null)
            jc = NetworkClient.localPlayer.GetComponent<JugadorCombate>();
        if (jc == null && JugadorDatos.localJugador != null)
            jc = JugadorDatos.localJugador.GetComponent<JugadorCombate>();
        jc?.SincronizarMunicionDesdeSessionManager();
    }
}
