/*
 * Spawns networked monsters on the server from template rows fetched over HTTP, and keeps each map
 * topped up afterwards. CargarDesdeBd waits for the maps, resolves and registers the prefab,
 * downloads the rows and stores cloned templates in plantillas. It then spawns each row's count
 * through CrearDesdeJson, which records every instance in instanciados. After the load, a
 * repeating timer runs VerificarYCompletar to refill maps from plantillas. VigilarReinicio polls a
 * reset counter, refreshes the templates periodically and calls ReiniciarTodos, which destroys
 * every monster and runs the load again. yaGenerados and iniciando stop a second load from
 * starting while one is running or done.
 */
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;
using Mirror;

/// <summary>
/// SOLO en servidor. Carga los monstruos desde la BD vía PHP y los instancia
/// como NetworkObjects (se replican a todos los clientes). Si un mapa ya está lleno,
/// no se generan monstruos de más en ese mapa.
/// </summary>
public class MonsterSpawner : MonoBehaviour
{
    // Si lo dejas vacío se carga Resources/Monster.prefab (recomendado).
    public GameObject monsterPrefab;

    // Cada cuántos segundos verificar la cantidad objetivo de cada monstruo.
    public float intervaloVerificacionSeg = 60f; // 1 minuto

    // Espera tras cargar la escena antes de pedir datos (la red y la BD deben estar listos).
    public float demoraInicialSeg = 1.5f;

    /// <summary>
    /// Each row is a deep clone, so the top-up timer can rebuild monsters long after the download
    /// finished.
    /// </summary>
    private List<JSONNode> plantillas = new List<JSONNode>();   // filas del JSON (para poder recrear)
    /// <summary>
    /// Destroyed monsters stay here as Unity-null entries until VerificarYCompletar prunes them or
    /// QuitarDeLista removes them.
    /// </summary>
    private List<GameObject> instanciados = new List<GameObject>();
    private bool yaGenerados = false;
    private bool iniciando = false;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetEstaticos()
    {
    }

    private void Start()
    {
        if (NetworkServer.active)
            IniciarSiHaceFalta();
    }

    /// <summary>
    /// OnEnable runs before Start. Whichever one fires first starts the load, and the flags turn
    /// the other call into a no-op.
    /// </summary>
    void OnEnable()
    {
        // Start() si corre; OnEnable cubre escenas que se activan después
        if (NetworkServer.active && !yaGenerados && !iniciando)
            IniciarSiHaceFalta();
    }

    public void IniciarSiHaceFalta()
    {
        // Setting iniciando before the coroutine starts makes any repeated call return here until
        // the load finishes or fails.
        if (!NetworkServer.active || yaGenerados || iniciando) return;
        iniciando = true;
        StartCoroutine(CargarDesdeBd());
    }

    /// <summary>
    /// Only a completed load restarts this timer, so re-enabling the component alone does not
    /// resume top-ups.
    /// </summary>
    void OnDisable() { CancelInvoke(nameof(VerificarYCompletar)); }

    private GameObject ResolverPrefab()
    {
        // A prefab without a Monster component is ignored. A valid Resources prefab is cached into
        // monsterPrefab, so later calls return early.
        if (monsterPrefab != null && monsterPrefab.GetComponent<Monster>() != null)
            return monsterPrefab;

        GameObject p = Resources.Load<GameObject>("Monster");
        if (p != null && p.GetComponent<Monster>() != null)
        {
            monsterPrefab = p;
            return monsterPrefab;
        }

        Debug.LogError("[MonsterSpawner] No hay Resources/Monster.prefab. " +
            "Crea el prefab o asígnalo.");
        return null;
    }

    public static void RegistrarPrefabCliente()
    {
        GameObject p = Resources.Load<GameObject>("Monster");
        if (p == null)
        {
            Debug.LogWarning("[Monster] Resources/Monster.prefab no encontrado.");
            return;
        }
        var nm = NetworkManager.singleton;
        // Mirror clients can only instantiate spawned objects whose prefab is in spawnPrefabs. The
        // Contains check keeps repeated loads from adding it twice.
        if (nm != null && !nm.spawnPrefabs.Contains(p))
            nm.spawnPrefabs.Add(p);
    }

    IEnumerator CargarDesdeBd()
    {
        if (demoraInicialSeg > 0)
            yield return new WaitForSeconds(demoraInicialSeg);

        yield return MapasDesdeAdmin.AsegurarMapas();

        // Polls every 0.25 s for up to 10 s (40 checks) for a populated "Mapas" object. After the
        // timeout it carries on anyway, and rows whose map is missing are counted in sinMapa.
        for (float t = 0; t < 10f; t += 0.25f)
        {
            var mp = GameObject.Find("Mapas")?.transform;
            if (mp != null && mp.childCount > 0)
                break;
            yield return new WaitForSeconds(0.25f);
        }

        if (ResolverPrefab() == null)
        {
            iniciando = false;
            yield break;
        }

        RegistrarPrefabCliente();

        UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_monstruos.php"));
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning("[MonsterSpawner] API falló: " + www.error);
            iniciando = false;
            yield break;
        }

        string body = www.downloadHandler != null ? www.downloadHandler.text : "";
        var lista = JSON.Parse(body);

        plantillas.Clear();
        int generados = 0;
        int sinMapa = 0;
        int failSpawn = 0;

        // Even with invalid JSON the load counts as done and starts the timer and the watcher.
        // VerificarYCompletar then does nothing until RecargarPlantillas fills plantillas.
        if (lista == null || !lista.IsArray)
        {
            Debug.LogWarning("[MonsterSpawner] JSON inválido: " + (body.Length > 180 ? body.Substring(0, 180) : body));
        }
        else
        {
            var idsVistos = new HashSet<int>();
            foreach (JSONNode m in lista)
            {
                if (m == null || !m.HasKey("mapa")) continue;
                int idM = m["id"] != null ? m["id"].AsInt : 0;
                // Only positive ids are deduplicated, so every row with id 0 or no id is kept and
                // spawned.
                if (idM > 0 && !idsVistos.Add(idM))
                    continue;

                // The template is stored before the map filters, so rows for excluded maps are
                // also kept in plantillas.
                plantillas.Add(Clonar(m));
                string mapaNombre = m["mapa"];

                if (MapaRutas.EsTortuga(mapaNombre) || MapaRutas.EsMapaBono(mapaNombre))
                    continue;

                Transform mapaT = MapasDesdeAdmin.Buscar(mapaNombre);
                if (mapaT == null)
                {
                    sinMapa++;
                    Debug.LogWarning("[MonsterSpawner] Mapa no encontrado: " + mapaNombre);
                    continue;
                }

                // Out-of-range counts are clamped, e.g. 80 becomes 50 and -3 becomes 0.
                int cantidad = Mathf.Clamp(m["cantidad"].AsInt, 0, 50);

                for (int i = 0; i < cantidad; i++)
                {
                    // Each instance gets its own clone of the row.
                    if (CrearDesdeJson(Clonar(m), mapaNombre, mapaT))
                        generados++;
                    else
                        failSpawn++;
                }
            }
        }

        yaGenerados = true;
        iniciando = false;
        Debug.Log($"[MonsterSpawner] OK plantillas={plantillas.Count} spawneados={generados} sinMapa={sinMapa} failSpawn={failSpawn}");

        // Mantener la cantidad de cada mapa aunque mueran
        CancelInvoke(nameof(VerificarYCompletar));
        // Intervals under 5 s are raised to 5, e.g. 2 becomes 5.
        float iv = Mathf.Max(5f, intervaloVerificacionSeg);
        InvokeRepeating(nameof(VerificarYCompletar), iv, iv);

        // Reinicio del mundo cuando cambia `mundo_reset`
        StartCoroutine(VigilarReinicio());
    }

    /// <summary>
    /// Instancia monstruos hasta alcanzar la cantidad objetivo de cada mapa.
    /// Nunca crea de más aunque mueran.
    /// </summary>
    void VerificarYCompletar()
    {
        if (!NetworkServer.active) return;
        if (plantillas.Count == 0) return;

        // Iterates backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = instanciados.Count - 1; i >= 0; i--)
            if (instanciados[i] == null)
                instanciados.RemoveAt(i);

        var vistos = new HashSet<int>();
        foreach (JSONNode m in plantillas)
        {
            if (m == null || !m.HasKey("mapa")) continue;
            int id = m["id"] != null ? m["id"].AsInt : 0;
            // Rows without a positive id are never refilled, because ContarVivos matches on
            // monsterId.
            if (id <= 0) continue;
            // RecargarPlantillas does not deduplicate rows, so the first row for each id decides
            // the map and target.
            if (!vistos.Add(id)) continue;

            string mapa = m["mapa"];
            if (MapaRutas.EsTortuga(mapa) || MapaRutas.EsMapaBono(mapa)) continue;

            Transform mapaT = MapasDesdeAdmin.Buscar(mapa);
            if (mapaT == null) continue;

            int objetivo = Mathf.Clamp(m["cantidad"].AsInt, 0, 50);
            if (objetivo <= 0) continue;

            int vivos = ContarVivos(id, mapa);
            // A zero or negative gap means the loop does not run, so extras are never removed. For
            // example, objetivo 5 with vivos 3 creates 2.
            int faltan = objetivo - vivos;
            for (int f = 0; f < faltan; f++)
                CrearDesdeJson(Clonar(m), mapa, mapaT);
        }
    }

    int ContarVivos(int id, string mapa)
    {
        int n = 0;
        for (int i = 0; i < instanciados.Count; i++)
        {
            var go = instanciados[i];
            if (go == null) continue;
            var mon = go.GetComponent<Monster>();
            if (mon == null) continue;
            if (mon.monsterId != id) continue;
            if (!MapaRutas.MismoCodigo(mon.mapaActual, mapa)) continue;
            // A monster at 0 hp is not counted even while its object still exists, so it can be
            // replaced before it is destroyed.
            if (mon.hp <= 0) continue;
            n++;
        }
        return n;
    }

    /// <summary>Servidor revisa `mundo_reset` cada pocos segundos y regenera si cambió.</summary>
    IEnumerator VigilarReinicio()
    {
        // The first successful read only records the baseline. After that, only a higher
        // mundo_reset value triggers ReiniciarTodos.
        int visto = -1;
        float tReload = 0f;
        while (NetworkServer.active)
        {
            UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_servidor.php"));
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                var j = JSON.Parse(www.downloadHandler.text);
                int rev = j != null ? j["mundo_reset"].AsInt : 0;
                if (visto < 0) visto = rev;
                else if (rev > visto)
                {
                    visto = rev;
                    ReiniciarTodos();
                }
            }

            // The counter adds 2 per pass, so every tenth pass (about 20 s plus request time)
            // reloads the templates. The loop waits for that reload to finish.
            tReload += 2f;
            if (tReload >= 20f)
            {
                tReload = 0f;
                yield return RecargarPlantillas();
            }

            yield return new WaitForSeconds(2f);
        }
    }

    IEnumerator RecargarPlantillas()
    {
        UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_monstruos.php"));
        yield return www.SendWebRequest();
        if (www.result != UnityWebRequest.Result.Success) yield break;
        var lista = JSON.Parse(www.downloadHandler.text);
        if (lista == null || !lista.IsArray) yield break;
        // The new list is built first, so a failed request or bad JSON leaves the old templates in
        // place.
        var nueva = new List<JSONNode>();
        foreach (JSONNode m in lista)
        {
            if (m == null || !m.HasKey("mapa")) continue;
            nueva.Add(Clonar(m));
        }
        plantillas.Clear();
        plantillas.AddRange(nueva);
    }

    /// <summary>Reaparece todos los monstruos (llamado por VigilarReinicio).</summary>
    public void ReiniciarTodos()
    {
        CancelInvoke(nameof(VerificarYCompletar));
        StopAllCoroutines(); // a load still running and the old reset watcher: the reload below starts one of each

        // Inactive objects are included, and every Monster in the scene is destroyed, not only
        // those listed in instanciados.
        Monster[] todos = FindObjectsByType<Monster>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < todos.Length; i++)
        {
            if (todos[i] == null) continue;
            // A nonzero netId means Mirror spawned the object, so NetworkServer.Destroy also
            // removes it from clients.
            if (todos[i].netId != 0)
                NetworkServer.Destroy(todos[i].gameObject);
            else
                Destroy(todos[i].gameObject);
        }
        instanciados.Clear();

        // Clearing both flags lets IniciarSiHaceFalta pass its guard and start a fresh load, which
        // in turn starts a new watcher.
        yaGenerados = false;
        iniciando = false;
        IniciarSiHaceFalta();
    }

    public static void ReiniciarSiExiste()
    {
        var sp = FindFirstObjectByType<MonsterSpawner>();
        if (sp != null) 
            sp.ReiniciarTodos();
    }

    /// <summary>Crea un monstruo clonado desde UNA fila del JSON.</summary>
    bool CrearDesdeJson(JSONNode m, string mapa, Transform mapaT)
    {
        if (!NetworkServer.active)
            return false;

        GameObject prefab = ResolverPrefab();
        if (prefab == null || mapaT == null)
            return false;

        if (MapaRutas.EsTortuga(mapa) || MapaRutas.EsMapaBono(mapa))
            return false;

        // Starts with the map's NPC positions, then adds the local positions of existing monsters
        // on the same map, so the new spawn point keeps SepNpc distance from both.
        List<Vector2> ocupados = SpawnZonaMapa.RecolectarNpcLocal(mapa);
        for (int i = 0; i < instanciados.Count; i++)
        {
            if (instanciados[i] == null) continue;
            var otro = instanciados[i].GetComponent<Monster>();
            if (otro == null) continue;
            if (!MapaRutas.MismoCodigo(otro.mapaActual, mapa)) continue;
            // World positions are converted into mapaT's local space to match the local spawn
            // coordinates.
            var lp = mapaT.InverseTransformPoint(instanciados[i].transform.position);
            ocupados.Add(new Vector2(lp.x, lp.y));
        }
        Vector2 pos = SpawnZonaMapa.PuntoAleatorioLejosDe(mapa, ocupados, SpawnZonaMapa.SepNpc);
        // The monster is parented to the map transform, so its local position places it inside
        // that map.
        var go = Instantiate(prefab, mapaT);
        go.name = "Monster_" + (m["id"] != null ? m["id"].AsInt : 0);
        go.transform.localPosition = new Vector3(pos.x, pos.y, 0f);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.SetActive(true);
        var mon = go.GetComponent<Monster>();
        if (mon == null)
        {
            Destroy(go);
            return false;
        }

        mon.spawner = this;
        mon.monsterId = m["id"].AsInt;
        mon.nombre    = m["nombre"]        != null ? m["nombre"].Value : "Monstruo";
        mon.mapaActual = mapa;
        // hp is at least 1 so a new monster never starts dead, and hpMax copies it.
        mon.hp        = Mathf.Max(1, m["hp"].AsInt);
        mon.hpMax     = mon.hp;
        mon.oroMin    = m["oro_min"].AsInt;
        mon.oroMax    = m["oro_max"].AsInt;
        mon.exp       = m["exp"].AsInt;
        mon.nivel     = m["nivel"].AsInt;
        mon.tipo      = m["tipo"].AsInt;
        mon.zona      = m["zona"]   != null ? m["zona"].AsInt   : 1;
        // Missing harpoon-damage fields fall back to 40, 80 and 160.
        mon.danioBronce = m["danio_arpon_bronce"] != null ? m["danio_arpon_bronce"].AsInt : 40;
        mon.danioPlata  = m["danio_arpon_plata"]  != null ? m["danio_arpon_plata"].AsInt  : 80;
        mon.danioOro    = m["danio_arpon_oro"]    != null ? m["danio_arpon_oro"].AsInt    : 160;
        mon.modeloUrl = m["modelo_url"] != null ? m["modelo_url"].Value : "";

        // Prefab de la escena registrado o respaldo desde Resources/Monster.prefab
        NetworkServer.Spawn(go);

        // The object is listed only after spawning, so ContarVivos and later spawn spacing include
        // it.
        instanciados.Add(go);
        return true;
    }

    /// <summary>
    /// Removing an object here stops ContarVivos from counting it, so the next check replaces it.
    /// </summary>
    public void QuitarDeLista(GameObject go)
    {
        if (go == null) return;
        instanciados.Remove(go);
    }

    static JSONNode Clonar(JSONNode n)
    {
        if (n == null) return null;
        // Round-tripping through text gives a deep copy that shares no nodes with the source.
        return JSON.Parse(n.ToString());
    }
}
