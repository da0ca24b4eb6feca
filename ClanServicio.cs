/*
 * Keeps the local player's clan membership, rank and ally/enemy clan lists, and turns other clans'
 * ids into tag colours for nameplates. Update polls the server every 8 unscaled seconds,
 * PedirAhora polls at once, and Accion posts clan actions. Every successful reply goes through
 * AplicarSnapshot, which replaces the stored state and then shows new announcements, refreshes
 * resources and updates nameplates. The highest announcement id seen is stored in PlayerPrefs
 * under the player id, so already-seen announcements stay hidden after a restart.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;

/// <summary>Estado de clan del jugador y datos públicos para nameplates/minimapa.</summary>
public class ClanServicio : MonoBehaviour
{
    /// <summary>
    /// Awake sets this and OnDestroy clears it. Asegurar creates an instance when none exists.
    /// </summary>
    public static ClanServicio Instance { get; private set; }
    public static readonly Color ColorPropio = new Color(0.92f, 0.80f, 0.18f, 1f);
    public static readonly Color ColorNeutral = new Color(0.92f, 0.80f, 0.18f, 1f);
    public static readonly Color ColorAliado = new Color(0.29f, 0.87f, 0.50f, 1f);
    public static readonly Color ColorEnemigo = new Color(0.94f, 0.27f, 0.27f, 1f);

    /// <summary>
    /// Each snapshot overwrites these properties, and a missing key resets them to false, 0 or an
    /// empty string. CosteCrear keeps its previous value when the key is absent.
    /// </summary>
    public bool EnClan { get; private set; }
    public int ClanId { get; private set; }
    public string Tag { get; private set; } = "";
    public string Nombre { get; private set; } = "";
    public string Rango { get; private set; } = "";
    public int CosteCrear { get; private set; } = 300000;
    /// <summary>
    /// Holds the whole last accepted reply, whether it came from a poll or from Accion.
    /// </summary>
    public JSONNode Ultimo { get; private set; }

    /// <summary>
    /// Highest announcement id already handled; it is sent to the server as ultimo_anuncio and
    /// persisted.
    /// </summary>
    private int _ultimoAnuncioMostrado;
    /// <summary>
    /// Set on the first non-empty announcement list this instance processes; that first pass may
    /// suppress older announcements.
    /// </summary>
    private bool _baselineAnuncios;
    /// <summary>
    /// PlayerPrefs are read only once and only after a positive player id exists; until then the
    /// counter stays 0.
    /// </summary>
    private bool _prefsAnuncio;
    /// <summary>
    /// Starts at 0, so the first Update with a valid id polls immediately.
    /// </summary>
    private float _nextPoll;

    // Clave por jugador: evita que varios clientes en la misma máquina compartan el
    // último anuncio visto.
    private static string ClaveAnuncio()
    {
        int id = IdLocal();
        return id > 0 ? "pr_clan_anuncio_" + id : "pr_clan_anuncio";
    }

    private void CargarAnuncioVisto()
    {
        if (_prefsAnuncio || IdLocal() <= 0) return;
        _ultimoAnuncioMostrado = PlayerPrefs.GetInt(ClaveAnuncio(), 0);
        _prefsAnuncio = true;
    }

    private void GuardarAnuncioVisto()
    {
        if (IdLocal() <= 0) return;
        PlayerPrefs.SetInt(ClaveAnuncio(), _ultimoAnuncioMostrado);
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Both sets are cleared and refilled on every snapshot, and ColorTag reads them.
    /// </summary>
    private readonly HashSet<int> _aliados = new HashSet<int>();
    private readonly HashSet<int> _enemigos = new HashSet<int>();

    /// <summary>
    /// AddComponent runs Awake, which registers the new component as Instance.
    /// </summary>
    public static ClanServicio Asegurar()
    {
        if (Instance != null) return Instance;
        GameObject go = new GameObject("ClanServicio");
        DontDestroyOnLoad(go);
        return go.AddComponent<ClanServicio>();
    }

    void Awake()
    {
        // A second copy destroys itself, which keeps a single polling service.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        if (Time.unscaledTime < _nextPoll) return;
        // The timer advances before the id check, so without a logged-in player the check simply
        // repeats every 8 seconds.
        _nextPoll = Time.unscaledTime + 8f;
        if (IdLocal() <= 0) return;
        StartCoroutine(CoObtener(false));
    }

    public void PedirAhora()
    {
        // Ignores the poll timer and forces an open ClanUI to refresh. It does not reset
        // _nextPoll.
        StartCoroutine(CoObtener(true));
    }

    private static int IdLocal()
    {
        // Prefers the session id and falls back to GuardadoTemporal.idUsuario.
        if (SessionManager.instance != null && SessionManager.instance.id > 0)
            return SessionManager.instance.id;
        return GuardadoTemporal.idUsuario;
    }

    public bool EsOficial()
    {
        // Exact, case-sensitive comparison with the rank string stored from the server.
        return Rango == "lider" || Rango == "colider";
    }

    public bool EsLider()
    {
        return Rango == "lider";
    }

    public static Color ColorTag(int clanId)
    {
        if (clanId <= 0) return ColorNeutral;
        ClanServicio s = Instance;
        if (s == null) return ColorNeutral; // sin clan y sin datos: etiqueta dorada
        // Enemies are checked before allies, so a clan id that appears in both lists is coloured
        // as an enemy.
        if (s._enemigos.Contains(clanId)) return ColorEnemigo;
        if (s._aliados.Contains(clanId)) return ColorAliado;
        return ColorNeutral;
    }

    public IEnumerator Accion(string accion, Dictionary<string, string> campos, System.Action<JSONNode> done)
    {
        int id = IdLocal();
        // The caller must run this as a coroutine. done is called exactly once: with null when
        // there is no id, the request fails or parsing throws, and otherwise with the parsed reply
        // even if ok is false.
        if (id <= 0) { done?.Invoke(null); yield break; }

        WWWForm f = new WWWForm();
        f.AddField("idUsuario", id);
        f.AddField("accion", accion ?? "");
        if (campos != null)
        {
            foreach (KeyValuePair<string, string> kv in campos)
                f.AddField(kv.Key, kv.Value ?? "");
        }

        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("clan_accion.php"), f))
        {
            yield return www.SendWebRequest();
            JSONNode j = null;
            if (www.result == UnityWebRequest.Result.Success)
            {
                // Parse errors are swallowed, leaving j null.
                try { j = JSON.Parse(www.downloadHandler.text); }
                catch { }
            }
            // Aplicar al instante el estado/anuncios devueltos, sin esperar al siguiente poll.
            if (j != null && j["ok"] != null && j["ok"].AsBool && j["en_clan"] != null)
                AplicarSnapshot(j, true);
            done?.Invoke(j);
        }
    }

    private IEnumerator CoObtener(bool forzarUi)
    {
        int id = IdLocal();
        if (id <= 0) yield break;

        CargarAnuncioVisto();
        // Sends the highest announcement id already handled, so the announcement check below can
        // ignore older ones.
        string url = PirateRealmsApi.Url("clan_obtener.php?idUsuario=" + id
            + "&ultimo_anuncio=" + _ultimoAnuncioMostrado);

        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();
            // A failed request or reply leaves the current state untouched until the next poll.
            if (www.result != UnityWebRequest.Result.Success) yield break;

            JSONNode j = null;
            try { j = JSON.Parse(www.downloadHandler.text); }
            catch { yield break; }
            if (j == null || j["ok"] == null || !j["ok"].AsBool) yield break;

            AplicarSnapshot(j, forzarUi);
        }
    }

    private void AplicarSnapshot(JSONNode j, bool forzarUi)
    {
        if (j == null) return;
        Ultimo = j;
        EnClan = j["en_clan"] != null && j["en_clan"].AsBool;
        ClanId = j["clan_id"] != null ? j["clan_id"].AsInt : 0;
        Tag = j["tag"] != null ? j["tag"].Value : "";
        Nombre = j["nombre"] != null ? j["nombre"].Value : "";
        Rango = j["rango"] != null ? j["rango"].Value : "";
        // Negative costs are clamped to 0.
        if (j["coste_crear"] != null) CosteCrear = Mathf.Max(0, j["coste_crear"].AsInt);

        _aliados.Clear();
        _enemigos.Clear();
        JSONNode al = j["alianzas"];
        if (al != null && al.IsArray)
        {
            for (int i = 0; i < al.Count; i++)
            {
                // Entries without a positive id are skipped.
                int oid = al[i]["id"] != null ? al[i]["id"].AsInt : 0;
                if (oid > 0) _aliados.Add(oid);
            }
        }
        JSONNode en = j["enemigos"];
        if (en != null && en.IsArray)
        {
            for (int i = 0; i < en.Count; i++)
            {
                int oid = en[i]["id"] != null ? en[i]["id"].AsInt : 0;
                if (oid > 0) _enemigos.Add(oid);
            }
        }

        // Si el servidor manda recursos, se aplican y se refresca el HUD de oro/perlas.
        if (j["recursos"] != null)
        {
            SessionManager.AplicarRecursosClienteDesdeJson(j["recursos"], true);
            SessionManager.NotificarClienteRecursosActualizados();
            RecursosHUD.instance?.RefrescarTextoOroPerlasDesdeSesion();
        }

        // State is assigned first, so the nameplate sync below uses the new ClanId and Tag.
        MostrarAnunciosNuevos(j["anuncios"]);
        SincronizarNameplateLocal();
        RefrescarNameplates();
        if (forzarUi) ClanUI.Instance?.RefrescarSiAbierto();
    }

    private void MostrarAnunciosNuevos(JSONNode anuncios)
    {
        if (anuncios == null || !anuncios.IsArray || anuncios.Count == 0) return;
        // maxId starts from the stored value, so the counter never moves backwards.
        int maxId = _ultimoAnuncioMostrado;
        List<JSONNode> nuevos = new List<JSONNode>();
        for (int i = 0; i < anuncios.Count; i++)
        {
            int aid = anuncios[i]["id"] != null ? anuncios[i]["id"].AsInt : 0;
            if (aid > maxId) maxId = aid;
            // Example: with 5 stored and incoming ids 4, 6, 9, the new list is 6 and 9 and maxId
            // becomes 9.
            if (aid > _ultimoAnuncioMostrado) nuevos.Add(anuncios[i]);
        }
        // Primera vez sin estado previo (id guardado = 0): solo se muestra el último
        // anuncio recibido y el resto queda marcado como visto.
        if (!_baselineAnuncios)
        {
            _baselineAnuncios = true;
            if (_ultimoAnuncioMostrado <= 0)
            {
                // Example: with nothing stored and ids 3, 7, 8, only 8 is shown and 8 is saved.
                // This shows the last item in list order, not necessarily the highest id.
                if (nuevos.Count > 0) NotificarAnuncio(nuevos[nuevos.Count - 1]);
                _ultimoAnuncioMostrado = maxId;
                GuardarAnuncioVisto();
                return;
            }
            // Estado guardado previo: caemos al bucle normal.
        }
        // En el orden en que llegan del servidor.
        foreach (var a in nuevos) NotificarAnuncio(a);
        // Saved even when nothing new was shown, provided the reply carried announcements.
        _ultimoAnuncioMostrado = maxId;
        GuardarAnuncioVisto();
    }

    /// <summary>
    /// Muestra un anuncio del clan en el cartel de notificaciones.
    /// </summary>
    private static void NotificarAnuncio(JSONNode a)
    {
        if (a == null) return;
        string autor = a["autor"] != null ? a["autor"].Value : "";
        string texto = a["texto"] != null ? a["texto"].Value : "";
        // Blank texts are not shown, but they still count as seen because maxId already includes
        // them.
        if (string.IsNullOrWhiteSpace(texto)) return;
        string linea = string.IsNullOrEmpty(autor) ? texto : autor + ": " + texto;
        NotificationManager.instance?.MostrarClan(linea);
    }

    private void SincronizarNameplateLocal()
    {
        // Scans every active nameplate on each snapshot, but only the local player's nameplate
        // receives the clan id and tag.
        MostrarNombreEnPrefab[] todos = FindObjectsByType<MostrarNombreEnPrefab>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < todos.Length; i++)
        {
            MostrarNombreEnPrefab m = todos[i];
            if (m != null && m.isLocalPlayer)
                m.SincronizarClanLocal(ClanId, Tag);
        }
    }

    /// <summary>
    /// Static, so it can run without an instance and lets every nameplate recompute its public
    /// text.
    /// </summary>
    public static void RefrescarNameplates()
    {
        MostrarNombreEnPrefab[] todos = FindObjectsByType<MostrarNombreEnPrefab>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < todos.Length; i++)
        {
            if (todos[i] != null) todos[i].RefrescarTextoPublico();
        }
    }
}
