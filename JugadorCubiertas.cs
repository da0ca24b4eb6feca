/*
 * Keeps a player's "cubiertas" as one int packing eight 2-bit tiers, plus eight bonus multipliers,
 * and loads them as JSON from obtener_cubiertas.php. The local client waits for a user id, fetches
 * up to 16 times and then polls every 8 seconds; the server waits for JugadorDatos.idUsuario,
 * fetches once and then polls every 10 seconds. Every response goes through AplicarJson, which
 * stores the values locally and then hands them to SincronizarConRed. On the server that writes
 * the SyncVars directly; on the local client it sends a command through JugadorDatos. Readers go
 * through PackActual and the Mult* properties, which prefer locally applied values over synced
 * ones.
 */
using Mirror;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;

/// <summary>Cubiertas: packed 8 slots × 2 bits (0 ninguna, 1 oro, 2 perla).</summary>
public class JugadorCubiertas : NetworkBehaviour
{
    /// <summary>
    /// Cached reference set by the start callbacks and DeJugadorLocal; OnStopLocalPlayer clears it
    /// only while it still points at this instance.
    /// </summary>
    public static JugadorCubiertas Local { get; private set; }

    /// <summary>
    /// -1 means no pack has been applied yet, and PackActual and OnPackCambiado test for that. Any
    /// applied pack, including 0, is stored as a value of 0 or more.
    /// </summary>
    private int _packLocal = -1;
    /// <summary>
    /// These guard flags make each coroutine start at most once. OnStartLocalPlayer, OnStartClient
    /// and Start can each trigger the same local load.
    /// </summary>
    private bool _cargaLocalArrancada;
    private bool _pollLocalArrancado;
    private bool _pollServidorArrancado;
    /// <summary>
    /// Set once a command has carried the values to the server; it ends the local retry loop early.
    /// </summary>
    private bool _comandoEnviado;

    /// <summary>Mejor valor disponible: payload de red (cliente) o sesión local si el hook aún no llegó.</summary>
    public float MultVida => Mejor(_multVida, syncMultVida);
    public float MultDanio => Mejor(_multDanio, syncMultDanio);
    public float MultDanioNpc => Mejor(_multDanioNpc, syncMultDanioNpc);
    public float MultDanioPvp => Mejor(_multDanioPvp, syncMultDanioPvp);
    public float MultDefensa => Mejor(_multDefensa, syncMultDefensa);
    public float MultPel => Mejor(_multPel, syncMultPel);
    public float MultOro => Mejor(_multOro, syncMultOro);
    public float MultExp => Mejor(_multExp, syncMultExp);

    /// <summary>
    /// Precedence runs as follows: the local player's own applied pack, then
    /// JugadorDatos.cubiertasPackSync when that component exists, then any applied pack, then the
    /// SyncVar.
    /// </summary>
    public int PackActual
    {
        get
        {
            if (EsJugadorLocal() && _packLocal >= 0)
                return _packLocal;
            if (TryGetComponent(out JugadorDatos jd))
                return unchecked(jd.cubiertasPackSync);
            if (_packLocal >= 0)
                return _packLocal;
            return unchecked(cubiertasPack);
        }
    }

    public bool HayAlguna => PackActual != 0;

    /// <summary>
    /// Mirror calls the hook when this value changes; it is written only in AplicarEnServidor and
    /// AplicarPackDesdeRed.
    /// </summary>
    [SyncVar(hook = nameof(OnPackCambiado))]
    public int cubiertasPack;

    /// <summary>
    /// Written only by AplicarEnServidor, so clients see bonuses only after the server has applied
    /// them.
    /// </summary>
    [SyncVar] public float syncMultVida;
    [SyncVar] public float syncMultDanio;
    [SyncVar] public float syncMultDanioNpc;
    [SyncVar] public float syncMultDanioPvp;
    [SyncVar] public float syncMultDefensa;
    [SyncVar] public float syncMultPel;
    [SyncVar] public float syncMultOro;
    [SyncVar] public float syncMultExp;

    /// <summary>
    /// Filled by AplicarJson or AplicarEnServidor; 0 means nothing loaded, which lets Mejor fall
    /// back to the synced value.
    /// </summary>
    private float _multVida;
    private float _multDanio;
    private float _multDanioNpc;
    private float _multDanioPvp;
    private float _multDefensa;
    private float _multPel;
    private float _multOro;
    private float _multExp;

    /// <summary>
    /// Values at or below 0.0001 count as absent. With local 0 and sync 0.15 the result is 0.15,
    /// with local 0.2 and sync 0.15 it is 0.2, and a negative sync gives 0.
    /// </summary>
    private static float Mejor(float local, float sync)
        => local > 0.0001f ? local : (sync > 0.0001f ? sync : 0f);

    /// <summary>
    /// Slot n occupies bits (n-1)*2 and (n-1)*2+1. For pack 9 (binary 1001), slot 1 is 9&amp;3 = 1
    /// (oro) and slot 2 is (9&gt;&gt;2)&amp;3 = 2 (perla). Slots outside 1..8 return 0.
    /// </summary>
    public int TierSlot(int slot1a8)
    {
        if (slot1a8 < 1 || slot1a8 > 8) return 0;
        return (PackActual >> ((slot1a8 - 1) * 2)) & 3;
    }

    /// <summary>Cubiertas del jugador local (NetworkClient.localPlayer o JugadorDatos.localJugador).</summary>
    public static JugadorCubiertas DeJugadorLocal()
    {
        // Returns the cached instance if there is one; otherwise it caches the first component
        // found on either local-player reference.
        if (Local != null) return Local;
        if (NetworkClient.localPlayer != null)
        {
            var c = NetworkClient.localPlayer.GetComponent<JugadorCubiertas>();
            if (c != null)
            {
                Local = c;
                return c;
            }
        }
        if (JugadorDatos.localJugador != null)
        {
            var c2 = JugadorDatos.localJugador.GetComponent<JugadorCubiertas>();
            if (c2 != null)
            {
                Local = c2;
                return c2;
            }
        }
        return null;
    }

    /// <summary>
    /// These static helpers return 0 for a null player, so callers need no null check.
    /// </summary>
    public static float MultVidaDe(JugadorCubiertas c)
        => c != null ? c.MultVida : 0f;
    /// <summary>
    /// Adds the general damage bonus to the NPC or PvP bonus. For example, danio 0.1 with PvP 0.03
    /// gives 0.13 against players.
    /// </summary>
    public static float MultDanioDe(JugadorCubiertas c, bool vsNpc)
        => c == null ? 0f : c.MultDanio + (vsNpc ? c.MultDanioNpc : c.MultDanioPvp);
    public static float MultDefensaDe(JugadorCubiertas c)
        => c != null ? c.MultDefensa : 0f;
    public static float MultPelDe(JugadorCubiertas c)
        => c != null ? c.MultPel : 0f;

    /// <summary>
    /// A positive SessionManager id wins; otherwise the value stored in GuardadoTemporal is used.
    /// </summary>
    private static int IdUsuarioLocal()
    {
        if (SessionManager.instance != null && SessionManager.instance.id > 0)
            return SessionManager.instance.id;
        return GuardadoTemporal.idUsuario;
    }

    /// <summary>
    /// Counts as local if any one of the three checks matches, because the identity flag and the
    /// static references may be set at different moments.
    /// </summary>
    private bool EsJugadorLocal()
    {
        var id = netIdentity != null ? netIdentity : GetComponent<NetworkIdentity>();
        if (id != null && id.isLocalPlayer) return true;
        if (NetworkClient.localPlayer != null && NetworkClient.localPlayer.gameObject == gameObject)
            return true;
        if (JugadorDatos.localJugador != null && JugadorDatos.localJugador.gameObject == gameObject)
            return true;
        return false;
    }

    public override void OnStartLocalPlayer()
    {
        base.OnStartLocalPlayer();
        Local = this;
        IniciarCargaLocalConReintentos();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (EsJugadorLocal())
        {
            Local = this;
            IniciarCargaLocalConReintentos();
        }
        // Refreshes the visual on every client copy, not only on the local player.
        GetComponent<MostrarNombreEnPrefab>()?.RefrescarCubiertasVisual();
    }

    private void Start()
    {
        if (EsJugadorLocal())
        {
            Local = this;
            IniciarCargaLocalConReintentos();
        }
    }

    public override void OnStopLocalPlayer()
    {
        if (Local == this) Local = null;
        base.OnStopLocalPlayer();
    }

    /// <summary>
    /// The server loads independently of the client, keyed by the id stored in JugadorDatos.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        StartCoroutine(CargarDesdePhpServidorCuandoHayaId());
    }

    private void OnPackCambiado(int _, int nuevo)
    {
        // Mirror envía SyncVar propio antes que cubiertasPackSync del JugadorDatos.
        // No dejar que ese 0 pise el pack ya aplicado en el padre.
        if (_packLocal < 0 || nuevo == _packLocal || nuevo != 0)
            _packLocal = nuevo;
        var jd = GetComponent<JugadorDatos>();
        // While a server is active, copies the value into JugadorDatos so the two synced fields
        // agree.
        if (jd != null && NetworkServer.active && jd.cubiertasPackSync != nuevo)
            jd.cubiertasPackSync = nuevo;
        GetComponent<MostrarNombreEnPrefab>()?.RefrescarCubiertasVisual();
    }

    /// <summary>Carga con reintentos hasta que SessionManager tenga id_usuario.</summary>
    public void IniciarCargaLocalConReintentos()
    {
        if (_cargaLocalArrancada) return;
        _cargaLocalArrancada = true;
        Local = this;
        StartCoroutine(CargarLocalHastaAplicar());
    }

    public void IniciarCargaDesdeServidor(int idUsuario)
    {
        // No flag guards this fetch, but ArrancarPollServidor still lets only one poll loop start.
        if (idUsuario <= 0) return;
        StartCoroutine(CargarDesdePhpServidorYPoll(idUsuario));
    }

    private IEnumerator CargarLocalHastaAplicar()
    {
        float t = 0f;
        // Checks every 0.2 real seconds for up to 20 seconds, about 100 checks. If no id appears,
        // it exits without starting the poll.
        while (IdUsuarioLocal() <= 0 && t < 20f)
        {
            t += 0.2f;
            yield return new WaitForSecondsRealtime(0.2f);
        }
        if (IdUsuarioLocal() <= 0) yield break;

        // Makes at most 16 attempts, 0.4 seconds apart. It stops once a command was sent, a slot
        // or life bonus exists, or, from the third attempt on, any pack (even 0) has been applied.
        for (int i = 0; i < 16; i++)
        {
            yield return CargarDesdePhp();
            if (_comandoEnviado || HayAlguna || MultVida > 0.0001f
                || (i >= 2 && _packLocal >= 0))
                break;
            yield return new WaitForSecondsRealtime(0.4f);
        }
        ArrancarPollLocal();
    }

    private void ArrancarPollLocal()
    {
        if (_pollLocalArrancado) return;
        _pollLocalArrancado = true;
        StartCoroutine(PollLocal());
    }

    /// <summary>
    /// Refetches every 8 real seconds for as long as the coroutine runs; failed requests change
    /// nothing.
    /// </summary>
    private IEnumerator PollLocal()
    {
        var wait = new WaitForSecondsRealtime(8f);
        while (true)
        {
            yield return wait;
            yield return CargarDesdePhp();
        }
    }

    private IEnumerator CargarDesdePhpServidorCuandoHayaId()
    {
        float t = 0f;
        // Unlike the client wait, this uses scaled time: 80 checks of 0.25 seconds, after which it
        // gives up with no load and no poll.
        while (t < 20f)
        {
            var jd = GetComponent<JugadorDatos>();
            if (jd != null && jd.idUsuario > 0)
            {
                yield return CargarDesdePhpServidor(jd.idUsuario);
                ArrancarPollServidor(jd.idUsuario);
                yield break;
            }
            t += 0.25f;
            yield return new WaitForSeconds(0.25f);
        }
    }

    private void ArrancarPollServidor(int idUsuario)
    {
        if (_pollServidorArrancado || idUsuario <= 0) return;
        _pollServidorArrancado = true;
        StartCoroutine(PollServidor(idUsuario));
    }

    private IEnumerator PollServidor(int idUsuario)
    {
        var wait = new WaitForSecondsRealtime(10f);
        // idUsuario never changes inside the loop, so this repeats until the coroutine is stopped.
        while (idUsuario > 0)
        {
            yield return wait;
            yield return CargarDesdePhpServidor(idUsuario);
        }
    }

    private IEnumerator CargarDesdePhpServidorYPoll(int idUsuario)
    {
        yield return CargarDesdePhpServidor(idUsuario);
        ArrancarPollServidor(idUsuario);
    }

    /// <summary>
    /// Uses the local user id at call time. A network error, unparsable text or an "ok" that is
    /// missing or false leaves all state unchanged.
    /// </summary>
    private IEnumerator CargarDesdePhp()
    {
        int id = IdUsuarioLocal();
        if (id <= 0) yield break;
        string url = PirateRealmsApi.Url($"obtener_cubiertas.php?id_usuario={id}");
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            PirateRealmsApi.Preparar(www);
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success) yield break;
            JSONNode j = null;
            // Parse exceptions are swallowed, so a malformed body is treated like a failed
            // request.
            try { j = JSON.Parse(www.downloadHandler.text); } catch { }
            if (j == null || j["ok"] == null || !j["ok"].AsBool) yield break;
            AplicarJson(j);
        }
    }

    /// <summary>
    /// Identical to CargarDesdePhp except that the id is passed in by the server instead of read
    /// from the session.
    /// </summary>
    private IEnumerator CargarDesdePhpServidor(int idUsuario)
    {
        if (idUsuario <= 0) yield break;
        string url = PirateRealmsApi.Url($"obtener_cubiertas.php?id_usuario={idUsuario}");
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            PirateRealmsApi.Preparar(www);
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success) yield break;
            JSONNode j = null;
            try { j = JSON.Parse(www.downloadHandler.text); } catch { }
            if (j == null || j["ok"] == null || !j["ok"].AsBool) yield break;
            AplicarJson(j);
        }
    }

    /// <summary>Servidor: relee BD y sincroniza a clientes.</summary>
    public void ServidorForzarRecargaDesdePhp()
    {
        if (!NetworkServer.active) return;
        int idUsuario = 0;
        var jd = GetComponent<JugadorDatos>();
        if (jd != null)
            idUsuario = jd.idUsuario;
        // Falls back to JugadorRecompensas when JugadorDatos has no id.
        if (idUsuario <= 0 && TryGetComponent(out JugadorRecompensas jr))
            idUsuario = jr.idUsuario;
        if (idUsuario <= 0)
            return;
        // A single reload; it does not start or restart polling.
        StartCoroutine(CoForzarRecargaCubiertas(idUsuario));
    }

    private IEnumerator CoForzarRecargaCubiertas(int idUsuario)
    {
        yield return CargarDesdePhpServidor(idUsuario);
    }

    public void NotificarCompraExitosa(JSONNode j)
    {
        // The purchase response is applied before resources are updated, even when SessionManager
        // is absent.
        AplicarJson(j);
        if (j == null || SessionManager.instance == null) return;
        if (j["oro"] != null)
            SessionManager.instance.oro = j["oro"].AsInt;
        if (j["perlas"] != null)
            SessionManager.instance.perlas = j["perlas"].AsInt;
        SessionManager.NotificarClienteRecursosActualizados();
    }

    public void AplicarJson(JSONNode j)
    {
        if (j == null) return;
        int pack = PackDesdeJson(j);
        float mv = 0f, md = 0f, mn = 0f, mp = 0f, mef = 0f, mpel = 0f, moro = 0f, mexp = 0f;
        var bonos = j["bonos"];
        if (bonos != null)
        {
            if (bonos["vida"] != null) mv = bonos["vida"].AsFloat;
            if (bonos["danio"] != null) md = bonos["danio"].AsFloat;
            if (bonos["danio_npc"] != null) mn = bonos["danio_npc"].AsFloat;
            if (bonos["danio_pvp"] != null) mp = bonos["danio_pvp"].AsFloat;
            if (bonos["defensa"] != null) mef = bonos["defensa"].AsFloat;
            if (bonos["pel"] != null) mpel = bonos["pel"].AsFloat;
            if (bonos["oro"] != null) moro = bonos["oro"].AsFloat;
            if (bonos["exp"] != null) mexp = bonos["exp"].AsFloat;
        }
        // Any danio_pvp value from the JSON is replaced with 1% per perla slot, clamped to 1.
        // Three perla slots give 0.03. AplicarEnServidor recomputes it the same way, so it is not
        // passed to SincronizarConRed.
        mp = Mathf.Clamp01(ContarTierEnPack(pack, 2) * 0.01f);
        // Stored before syncing, so PackActual and the Mult* properties reflect the response even
        // if no command is sent.
        _packLocal = pack;
        _multVida = mv;
        _multDanio = md;
        _multDanioNpc = mn;
        _multDanioPvp = mp;
        _multDefensa = mef;
        _multPel = mpel;
        _multOro = moro;
        _multExp = mexp;
        SincronizarConRed(pack, mv, md, mn, mef, mpel, moro, mexp);

        var huesos = j["cubierta_huesos"];
        if (huesos != null)
        {
            if (NetworkServer.active)
                GetComponent<JugadorDatos>()?.AplicarCubiertaHuesosDesdePhp(huesos);
            if (EsJugadorLocal())
                SessionManager.AplicarCubiertaHuesosDesdeJson(huesos);
        }

        GetComponent<MostrarNombreEnPrefab>()?.RefrescarCubiertasVisual();
    }

    /// <summary>
    /// Counts slots holding the given tier. Pack 10 (binary 1010) has tier 2 in slots 1 and 2,
    /// giving 2.
    /// </summary>
    private static int ContarTierEnPack(int pack, int tierBuscado)
    {
        int n = 0;
        for (int s = 0; s < 8; s++)
            if (((pack >> (s * 2)) & 3) == tierBuscado) n++;
        return n;
    }

    /// <summary>
    /// "slots" is read first, keyed "1".."8". The "lista" array is used only when "slots" is
    /// missing or yields 0. For example, {"1":"oro","3":"perla"} gives 1 | (2&lt;&lt;4) = 33.
    /// </summary>
    private static int PackDesdeJson(JSONNode j)
    {
        int pack = 0;
        var slots = j["slots"];
        if (slots != null)
        {
            for (int s = 1; s <= 8; s++)
            {
                var nodo = slots[s.ToString()] ?? slots[s];
                if (nodo == null || nodo.IsNull) continue;
                int tierVal = TierDesdeTexto(nodo.Value ?? "");
                pack |= (tierVal & 3) << ((s - 1) * 2);
            }
            if (pack != 0)
                return pack;
        }
        var lista = j["lista"];
        if (lista != null && lista.IsArray)
        {
            for (int i = 0; i < lista.Count; i++)
            {
                var it = lista[i];
                if (it == null) continue;
                int s = it["slot"] != null ? it["slot"].AsInt : 0;
                // Entries without a slot, or with a slot outside 1..8, are skipped.
                if (s < 1 || s > 8) continue;
                int tierVal = TierDesdeTexto(it["tier"] != null ? it["tier"].Value : "");
                pack |= (tierVal & 3) << ((s - 1) * 2);
            }
        }
        return pack;
    }

    private static int TierDesdeTexto(string tier)
    {
        // Matching is exact and case-sensitive, and any other text means no cover.
        if (string.IsNullOrEmpty(tier)) return 0;
        if (tier == "perla") return 2;
        if (tier == "oro") return 1;
        return 0;
    }

    private void SincronizarConRed(int pack, float vida, float danio, float danioNpc,
        float def, float pel, float oro, float exp)
    {
        // On a server or host the values are applied directly and no command is sent.
        if (NetworkServer.active)
        {
            AplicarEnServidor(pack, vida, danio, danioNpc, def, pel, oro, exp);
            return;
        }
        if (!NetworkClient.active || NetworkClient.connection == null) return;
        // A client sends only for its own player, with a nonzero netId and a JugadorDatos to carry
        // the command. Without JugadorDatos nothing is sent and _comandoEnviado stays false.
        if (!EsJugadorLocal()) return;
        var jd = GetComponent<JugadorDatos>();
        var id = GetComponent<NetworkIdentity>();
        if (id == null && jd != null) id = jd.netIdentity;
        if (id == null || id.netId == 0) return;
        if (jd != null)
        {
            jd.CmdAplicarCubiertas(pack, vida, danio, danioNpc, def, pel, oro, exp);
            _comandoEnviado = true;
        }
    }

    /// <summary>Servidor: fija pack y multiplicadores leídos de BD.</summary>
    public void AplicarEnServidor(int pack, float vida, float danio, float danioNpc,
        float def, float pel, float oro, float exp)
    {
        // Negative inputs are clamped to 0, and the PvP bonus is derived from the perla count, not
        // taken from the caller.
        _packLocal = pack;
        _multVida = Mathf.Max(0f, vida);
        _multDanio = Mathf.Max(0f, danio);
        _multDanioNpc = Mathf.Max(0f, danioNpc);
        _multDanioPvp = Mathf.Clamp01(ContarTierEnPack(pack, 2) * 0.01f);
        _multDefensa = Mathf.Max(0f, def);
        _multPel = Mathf.Max(0f, pel);
        _multOro = Mathf.Max(0f, oro);
        _multExp = Mathf.Max(0f, exp);
        // The SyncVars are written after the private fields, so both hold the same values for
        // readers.
        cubiertasPack = pack;
        syncMultVida = _multVida;
        syncMultDanio = _multDanio;
        syncMultDanioNpc = _multDanioNpc;
        syncMultDanioPvp = _multDanioPvp;
        syncMultDefensa = _multDefensa;
        syncMultPel = _multPel;
        syncMultOro = _multOro;
        syncMultExp = _multExp;
        var jd = GetComponent<JugadorDatos>();
        if (jd != null)
            jd.cubiertasPackSync = pack;
        // HP recalculation runs only after every new multiplier has been stored.
        GetComponent<JugadorVida>()?.ServidorRecalcularHpMaxConCubiertas();
        GetComponent<MostrarNombreEnPrefab>()?.RefrescarCubiertasVisual();
    }

    /// <summary>
    /// Sets only the pack; the multipliers stay as they were.
    /// </summary>
    public void AplicarPackDesdeRed(int pack)
    {
        _packLocal = pack;
        cubiertasPack = pack;
    }
}
