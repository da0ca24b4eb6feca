/*
 * Server-side manager for a boss event, kept as a single persisting instance. AplicarPayload takes
 * config and zones from a polled JSON payload. Every two seconds Update runs SincronizarVivos,
 * which destroys live boss objects whose zone is no longer alive and spawns one for each alive
 * zone with a map and no object. Combat stats come from CapitanJackServidor, with the firing
 * interval scaled by a configurable factor. On a sunk event ship or a sunk boss the API is told,
 * zones are updated and players warned. After either change the poll's alive state for that zone
 * is ignored for 120 seconds.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Eventos de Almirante Jack: configuración y zonas llegan por el poll (NO son
/// NPCs de mapa). La instancia viva vive solo en los servidores de cada mapa.
/// Editar aquí: nombre, msgs, HP, tamaño, factor_intervalo (1/intervalo_combate).
/// Flota y DPS = Capitán Jack. Al hundirse informa a la API
/// y la siguiente zona llama a su mapa.
/// </summary>
public class AlmiranteJackServidor : MonoBehaviour
{
    /// <summary>
    /// Singleton slot: Awake destroys any later duplicate, and OnDestroy clears it only if it still
    /// points here.
    /// </summary>
    static AlmiranteJackServidor _instance;
    public static AlmiranteJackServidor Instance => _instance;

    public const int RolAlmirante = 61;

    /// <summary>
    /// Seconds between sync passes, counted in unscaled time so time scale does not slow them.
    /// </summary>
    const float IntervaloTick = 2f;
    /// <summary>Gracia tras un hundimiento: el poll tarda unos segundos en reflejar el cambio.</summary>
    const float GraciaEstadoLocal = 120f;

    // ---------- Config base (del admin) ----------
    bool _activo = true;
    string _nombre = "Admiral Jack";
    int _hp = 11000000;
    float _factorIntervalo = 0.5f;
    int _exp = 97500;
    int _pel = 185000;
    float _tamano = 12f;
    /// <summary>
    /// Gold reward with no default, so 0 until config sets it; used as both min and max.
    /// </summary>
    int _oro;
    string _msgAparece = "¡El Admiral Jack ha aparecido en {mapa}! Destrúyelo antes de que él te destruya a ti.";
    string _msgHundido = "¡El Admiral Jack ha sido hundido en {mapa}!";

    // ---------- Zonas ----------
    sealed class Zona
    {
        public int id;
        public string nombre = "";
        public readonly List<int> niveles = new List<int>();
        public bool vivo;
        public string mapaVivo = "";
    }
    /// <summary>
    /// Zones from the latest payload, keyed by id; zones missing from a payload's list are dropped.
    /// </summary>
    readonly Dictionary<int, Zona> _zonas = new Dictionary<int, Zona>();
    /// <summary>
    /// Live boss object per zone id on this server; entries whose object is gone are pruned on the
    /// next sync.
    /// </summary>
    readonly Dictionary<int, GameObject> _vivos = new Dictionary<int, GameObject>();
    /// <summary>
    /// Per zone id, the Time.time until which polled vivo and mapa_vivo are ignored.
    /// </summary>
    readonly Dictionary<int, float> _estadoLocalHasta = new Dictionary<int, float>();

    bool _cfgCargada;
    float _tTick;

    /// <summary>
    /// Creates the persistent object on first use; Awake runs inside AddComponent and sets
    /// _instance, so the returned component is the singleton.
    /// </summary>
    public static AlmiranteJackServidor Asegurar()
    {
        if (_instance != null) return _instance;
        var go = new GameObject("AlmiranteJackServidor");
        DontDestroyOnLoad(go);
        return go.AddComponent<AlmiranteJackServidor>();
    }

    /// <summary>Token de la API: el del poll o uno por defecto.</summary>
    public static string TokenServidor()
    {
        // Searched on every call; when no poll component exists or its token is empty, the
        // constant below is sent.
        var poll = FindFirstObjectByType<EventoJefePollServidor>();
        if (poll != null && !string.IsNullOrEmpty(poll.pollToken)) return poll.pollToken;
        return "YOUR_API_TOKEN";
    }

    void Awake()
    {
        if (_instance != null && _instance != this) { Destroy(gameObject); return; }
        _instance = this;
    }

    void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    // ------------------------------------------------------------------
    // Config + zonas (llegan por el poll)
    // ------------------------------------------------------------------
    public void AplicarPayload(JSONNode payload)
    {
        if (payload == null) return;

        JSONNode cfg = payload["config"];
        if (cfg != null)
        {
            // A missing 'activo' leaves the event on; only an explicit 0 turns it off. Every other
            // field keeps its current value when absent and is then clamped, e.g. hp 0 becomes 1
            // and tamano 55 becomes 40.
            _activo = cfg["activo"] == null || cfg["activo"].AsInt != 0;
            if (!string.IsNullOrEmpty(cfg["nombre"]?.Value)) _nombre = cfg["nombre"].Value;
            _hp = Mathf.Max(1, cfg["hp"] != null ? cfg["hp"].AsInt : _hp);
            // Kept in 0.1–2; it multiplies the firing interval, so 0.5 means firing twice as
            // often.
            _factorIntervalo = Mathf.Clamp(cfg["factor_intervalo"] != null ? cfg["factor_intervalo"].AsFloat : _factorIntervalo, 0.1f, 2f);
            _oro = Mathf.Max(0, cfg["oro"] != null ? cfg["oro"].AsInt : _oro);
            _exp = Mathf.Max(0, cfg["exp"] != null ? cfg["exp"].AsInt : _exp);
            _pel = Mathf.Max(0, cfg["pel"] != null ? cfg["pel"].AsInt : _pel);
            _tamano = Mathf.Clamp(cfg["tamano"] != null ? cfg["tamano"].AsFloat : _tamano, 1f, 40f);
            if (!string.IsNullOrEmpty(cfg["msg_aparece"]?.Value)) _msgAparece = cfg["msg_aparece"].Value;
            if (!string.IsNullOrEmpty(cfg["msg_hundido"]?.Value)) _msgHundido = cfg["msg_hundido"].Value;
        }

        JSONNode zonas = payload["zonas"];
        if (zonas != null && zonas.IsArray)
        {
            var vistos = new HashSet<int>();
            for (int i = 0; i < zonas.Count; i++)
            {
                JSONNode zn = zonas[i];
                // Entries without a positive id are skipped and, not being added to vistos, do not
                // keep any zone.
                int zid = (object)zn != null && zn["id"] != null ? zn["id"].AsInt : 0;
                if (zid <= 0) continue;
                vistos.Add(zid);
                Zona z;
                if (!_zonas.TryGetValue(zid, out z)) { z = new Zona { id = zid }; _zonas[zid] = z; }
                z.nombre = zn["nombre"]?.Value ?? "";
                // Levels are replaced on every payload, not merged.
                z.niveles.Clear();
                JSONNode lv = zn["niveles"];
                if (lv != null && lv.IsArray) for (int n = 0; n < lv.Count; n++) z.niveles.Add(lv[n].AsInt);
                // El poll puede ir retrasado unos segundos tras un hundimiento local:
                // no le hacemos caso inmediatamente para no respawnear al instante.
                float gracia;
                // Alive state is only taken from the poll once the grace window has passed. Until
                // then the locally set vivo and mapaVivo stand, while name and levels still
                // update.
                if (!_estadoLocalHasta.TryGetValue(zid, out gracia) || Time.time >= gracia)
                {
                    z.vivo = zn["vivo"] != null && zn["vivo"].AsInt != 0;
                    z.mapaVivo = zn["mapa_vivo"]?.Value ?? "";
                }
            }
            // Zonas que ya no están activas.
            var borrar = new List<int>();
            // Keys are collected first because the dictionary can't be changed while it is
            // enumerated.
            foreach (var kv in _zonas) if (!vistos.Contains(kv.Key)) borrar.Add(kv.Key);
            for (int i = 0; i < borrar.Count; i++) _zonas.Remove(borrar[i]);
        }

        // Marked loaded for any non-null payload, which lets Update start syncing.
        _cfgCargada = true;
        // Pushes the new HP and stats onto bosses already alive.
        AplicarCfgAVivos();
    }

    void Update()
    {
        // Nothing syncs before the first payload, so the default config alone never spawns a boss.
        if (!NetworkServer.active || !_cfgCargada) return;
        _tTick += Time.unscaledDeltaTime;
        if (_tTick < IntervaloTick) return;
        _tTick = 0f;
        SincronizarVivos();
    }

    /// <summary>Quita instancias de zonas que ya no están vivas; spawnea a las que sí (este mapa).</summary>
    void SincronizarVivos()
    {
        // Keys are copied so entries can be removed while iterating.
        var ids = new List<int>(_vivos.Keys);
        for (int i = 0; i < ids.Count; i++)
        {
            int zid = ids[i];
            GameObject go = _vivos[zid];
            bool debeEstar = _activo && _zonas.TryGetValue(zid, out Zona z) && z.vivo;
            if (go == null) { _vivos.Remove(zid); continue; }
            if (!debeEstar)
            {
                NPCBarco npc = go.GetComponent<NPCBarco>();
                // Removed from its spawner's list before the network destroy.
                if (npc != null && npc.spawner != null) npc.spawner.QuitarDeLista(go);
                NetworkServer.Destroy(go);
                _vivos.Remove(zid);
            }
        }

        // With the event off, every live boss was removed above and none are spawned.
        if (!_activo) return;

        // Spawn en este mapa de las zonas que el estado global marca como vivas.
        foreach (var kv in _zonas)
        {
            Zona z = kv.Value;
            if (!z.vivo || string.IsNullOrEmpty(z.mapaVivo)) continue;
            if (_vivos.ContainsKey(z.id)) continue;
            // Spawn returns null when this server doesn't handle that map, so the zone stays out
            // of _vivos and is tried again every tick.
            Spawn(z, null);
        }
    }

    void AplicarCfgAVivos()
    {
        foreach (var kv in _vivos)
        {
            NPCBarco npc = kv.Value != null ? kv.Value.GetComponent<NPCBarco>() : null;
            if (npc == null || npc.hp <= 0) continue;
            if (npc.hpMax != _hp)
            {
                // A boss within 1 HP of its old max counts as full and is refilled to the new max.
                // Otherwise HP is kept but clamped: 900 of 1000 with a new max of 500 becomes 500.
                bool estabaCompleto = npc.hp >= npc.hpMax - 1;
                npc.hpMax = _hp;
                npc.hp = estabaCompleto ? _hp : Mathf.Clamp(npc.hp, 1, _hp);
            }
            // Stats are recomputed from the boss's current map level.
            AplicarStats(npc, MapaRutas.NumeroZona(npc.mapaActual));
        }
    }

    /// <summary>Flota y combate según Capitán Jack, no fijos.</summary>
    void AplicarStats(NPCBarco npc, int nivelMapa)
    {
        // Defaults for when no CapitanJackServidor instance exists; speed is then left unchanged.
        int dmg = 150;
        float intervalo = 2.4f, rango = 8f;
        CapitanJackServidor cj = CapitanJackServidor.Instance;
        if (cj != null)
        {
            cj.StatsCombate(nivelMapa, out dmg, out intervalo, out rango);
            npc.velocidad = cj.Velocidad;
        }
        npc.danioAtaque = Mathf.Max(1, dmg);
        // Scaled by the factor and floored at 0.35 s, e.g. 2.4 × 0.5 = 1.2 s.
        npc.intervaloDisparoCfg = Mathf.Max(0.35f, intervalo * _factorIntervalo);
        npc.rangoAgresion = Mathf.Clamp(rango, 1f, 24f);
        npc.oroMin = _oro;
        npc.oroMax = _oro;
        npc.exp = _exp;
        npc.perlasMin = 0;
        npc.perlasMax = 0;
        npc.pelRecompensa = _pel;
        npc.tamanoVisual = _tamano;
        npc.nombre = _nombre;
    }

    /// <summary>Spawn del Jack de la zona en su mapa. Devuelve null si este mapa no gestiona esa zona.</summary>
    GameObject Spawn(Zona z, Vector3? posLocal)
    {
        NPCSpawner sp = FindAnyObjectByType<NPCSpawner>();
        // Null here, with no ready spawner or no known map, is what callers read as 'this server
        // does not handle the zone'.
        if (sp == null || !sp.PrefabNpcListo) return null;
        if (MapasDesdeAdmin.Buscar(z.mapaVivo) == null) return null;

        int nivelMapa = MapaRutas.NumeroZona(z.mapaVivo);
        CapitanJackServidor cj = CapitanJackServidor.Instance;
        int dmg = 150;
        float intervalo = 2.4f;
        float rango = 8f;
        // cj?. skips the call when there is no instance, keeping the defaults above.
        cj?.StatsCombate(nivelMapa, out dmg, out intervalo, out rango);

        // A given position is used, only clamped; otherwise a random point of the spawn area. Z is
        // forced to 0 before clamping.
        Vector3 p = posLocal ?? SpawnZonaMapa.CapitanJack.PuntoAleatorio();
        p = SpawnZonaMapa.CapitanJack.ClampLocal(new Vector3(p.x, p.y, 0f));
        GameObject n = sp.SpawnNpcEvento(z.mapaVivo, _nombre, _hp, _oro, _oro, _exp,
            rolEvento: RolAlmirante,
            tipoVisual: cj != null ? cj.TipoVisual : 1,
            spriteNpcId: 0,
            spriteUrl: cj != null ? cj.SpriteUrl : "",
            danio: dmg, intervaloDisparo: intervalo * _factorIntervalo,
            velocidad: cj != null ? cj.Velocidad : 1.15f,
            posLocalFija: p);
        if (n == null)
        {
            Debug.LogWarning($"[Almirante] Spawn falló en {z.mapaVivo}");
            return null;
        }

        var npc = n.GetComponent<NPCBarco>();
        if (npc != null)
        {
            // Role and the full stat set (range, rewards, pearls, size, name) are set on the
            // spawned component after spawning.
            npc.rolEventoNpc = RolAlmirante;
            AplicarStats(npc, nivelMapa);
        }

        // Recording the object under the zone id is what stops SincronizarVivos from spawning it
        // again.
        _vivos[z.id] = n;
        return n;
    }

    // ------------------------------------------------------------------
    // Hundimiento: el jugador que mata a Jack avisa a la API
    // ------------------------------------------------------------------
    /// <summary>Llamado al llegar a 0 HP un NPC de evento (cada servidor de mapa avisa).</summary>
    public void NotificarJackHundido(NPCBarco jack)
    {
        // The map is the ship's own map code if set, else one derived from its transform. A
        // non-positive zone number means nothing is reported.
        if (!_activo || jack == null) return;
        string mapa = !string.IsNullOrEmpty(jack.mapaActual)
            ? jack.mapaActual
            : MapaRutas.CodigoDeEntidad(jack.transform);
        int nivel = MapaRutas.NumeroZona(mapa);
        if (nivel <= 0) return;
        StartCoroutine(CoJackHundido(nivel, mapa, jack.transform.localPosition));
    }

    IEnumerator CoJackHundido(int nivel, string mapa, Vector3 posLocal)
    {
        // Cada servidor de mapa puede detectar la muerte; la API acepta el primero.
        var form = new WWWForm();
        // The form is built once and reused for all attempts.
        form.AddField("token", TokenServidor());
        form.AddField("accion", "jack_hundido");
        form.AddField("nivel", nivel);
        form.AddField("mapa", mapa);

        string json = null;
        // Up to three attempts, 2 s apart in real time, each with a 12 s timeout.
        for (int intento = 0; intento < 3; intento++)
        {
            if (intento > 0) yield return new WaitForSecondsRealtime(2f);
            using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("almirante_evento.php"), form))
            {
                PirateRealmsApi.Preparar(www);
                www.timeout = 12;
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success) { json = www.downloadHandler.text; break; }
            }
        }
        if (json == null)
        {
            Debug.LogWarning($"[Almirante] No se pudo registrar Jack hundido en {mapa}");
            yield break;
        }

        // The response's 'spawn' array lists zones that should now have a boss; any other shape
        // ends the coroutine.
        JSONNode spawn = JSON.Parse(json)?["spawn"];
        if (spawn == null || !spawn.IsArray) yield break;

        for (int i = 0; i < spawn.Count; i++)
        {
            JSONNode s = spawn[i];
            int zid = s["zona_id"].AsInt;
            // An entry without a map falls back to the map where the kill happened.
            string mv = !string.IsNullOrEmpty(s["mapa"]?.Value) ? s["mapa"].Value : mapa;
            // A zone unknown here is created with the kill's level as its only level, so the
            // notice reaches that level until a payload supplies the full list.
            if (!_zonas.TryGetValue(zid, out Zona z))
            {
                z = new Zona { id = zid, nombre = s["nombre"]?.Value ?? "" };
                z.niveles.Add(nivel);
                _zonas[zid] = z;
            }
            z.vivo = true;
            z.mapaVivo = mv;
            // Starts the grace window so a poll still showing the zone as dead does not overwrite
            // this.
            _estadoLocalHasta[zid] = Time.time + GraciaEstadoLocal;

            if (!_vivos.TryGetValue(zid, out GameObject g) || g == null)
                Spawn(z, MapaRutas.MismoCodigo(mv, mapa) ? posLocal : (Vector3?)null);

            // Players are warned even when Spawn returned null, which happens when the map belongs
            // to another server.
            AvisarZona(z, _msgAparece, mv);
            Debug.Log($"[Almirante] Aparece en {mv} (zona {z.nombre})");
        }
    }

    /// <summary>Marca como hundido al Almirante de su zona, avisa a sus jugadores e informa a la API.</summary>
    public void NotificarAlmiranteHundido(NPCBarco npc)
    {
        if (npc == null) return;
        int zid = 0;
        // Linear search by object; a ship not tracked here leaves zid at 0 and is ignored.
        foreach (var kv in _vivos)
        {
            if (kv.Value == npc.gameObject) { zid = kv.Key; break; }
        }
        if (zid <= 0) return;

        _vivos.Remove(zid);
        string mapa = npc.mapaActual;
        if (_zonas.TryGetValue(zid, out Zona z))
        {
            z.vivo = false;
            z.mapaVivo = "";
            // The grace window keeps a lagging poll from marking the zone alive and respawning it.
            _estadoLocalHasta[zid] = Time.time + GraciaEstadoLocal;
            AvisarZona(z, _msgHundido, mapa);
        }

        // The API is told even when the zone is no longer in _zonas.
        StartCoroutine(CoAlmiranteHundido(zid));
    }

    IEnumerator CoAlmiranteHundido(int zid)
    {
        // Up to five attempts, 3 s apart; success ends the coroutine before the warning.
        for (int intento = 0; intento < 5; intento++)
        {
            if (intento > 0) yield return new WaitForSecondsRealtime(3f);
            var form = new WWWForm();
            form.AddField("token", TokenServidor());
            form.AddField("accion", "almirante_hundido");
            form.AddField("zona_id", zid);
            using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("almirante_evento.php"), form))
            {
                PirateRealmsApi.Preparar(www);
                www.timeout = 12;
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success) yield break;
            }
        }
        Debug.LogWarning($"[Almirante] No se pudo marcar hundido (zona {zid})");
    }

    /// <summary>Aviso en zona del evento (solo a jugadores de esos niveles).</summary>
    void AvisarZona(Zona z, string plantilla, string mapa)
    {
        if (z == null || string.IsNullOrEmpty(plantilla)) return;
        // {mapa} in the template becomes the map's display name.
        string txt = plantilla.Replace("{mapa}", MapaRutas.NombreBonito(mapa ?? ""));
        // Makes sure the shared player list exists before it is read.
        JugadorDatos.AsegurarListaServidor();
        List<JugadorDatos> lista = JugadorDatos.todosLosJugadores;
        for (int i = 0; i < lista.Count; i++)
        {
            JugadorDatos jd = lista[i];
            if (jd == null || jd.connectionToClient == null) continue;
            // Only players whose current map's zone number is one of the zone's levels get the
            // text, sent through their JugadorDisparo to their own connection.
            if (!z.niveles.Contains(MapaRutas.NumeroZona(jd.mapaActual))) continue;
            JugadorDisparo jdisp = jd.GetComponent<JugadorDisparo>();
            if (jdisp != null) jdisp.TargetAvisoAlmirante(jd.connectionToClient, txt);
        }
    }
}
