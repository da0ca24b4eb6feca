/*
 * Server-side spawner for map NPC ships. It loads NPC templates from a web endpoint, spawns up to
 * six copies of each onto its map under the "Mapas" scene object, and then periodically tops each
 * template back up to its count. Three coroutines start with the server: the initial load, a
 * two-second poll that watches a world-reset counter, applies experience tables and reloads
 * templates, and a fast loop that refreshes a static, lock-guarded cache of maps that have
 * players. The npcsBaseDatos template list and the npcsInstanciados tracking list are shared by
 * spawning, counting, stat refresh and cleanup. Cleanup passes after loading remove NPCs on
 * EsTortuga maps and Barbosa or esTrasladador NPCs.
 */
using UnityEngine;

using Mirror;
using SimpleJSON;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using System;

public class NPCSpawner : NetworkBehaviour
{
    /// <summary>
    /// Prefab instantiated for every spawned NPC. It must carry an NPCBarco component, otherwise
    /// CrearNPCDesdeJSON throws the instance away.
    /// </summary>
    public GameObject npcPrefab;
    public Vector2 rangoMin = new Vector2(-16f, -16f);
    public Vector2 rangoMax = new Vector2(16f, 16f);
    /// <summary>
    /// Period of VerificarYCompletarNPCs. The scheduler raises anything below 5 seconds to 5, so a
    /// value of 2 still runs every 5 seconds.
    /// </summary>
    [Tooltip("Cada cuántos segundos el servidor revisa cuántos NPC faltan por plantilla/mapa y spawnea solo lo faltante.")]
    public float intervaloVerificacionSeg = 60f;

    /// <summary>
    /// Template list, holding one cloned JSON object per NPC entry from the endpoint. The initial
    /// load dedupes it by id, and the periodic reload replaces the whole list with a fresh one.
    /// </summary>
    List<JSONNode> npcsBaseDatos = new List<JSONNode>();
    /// <summary>
    /// Objects this spawner spawned, both template and event NPCs. Quota counts come only from this
    /// list, so an NPC missing from it is not counted and is destroyed as untracked by
    /// DestruirNpcsDeEscenaNoSpawneados.
    /// </summary>
    List<GameObject> npcsInstanciados = new List<GameObject>();
    /// <summary>
    /// Set on the first server start and again after each load; ReiniciarMundo clears it before
    /// reloading.
    /// </summary>
    private bool yaGenerados;
    /// <summary>Mapas con al menos un jugador (caché que se actualiza periódicamente en el servidor).</summary>
    private static readonly HashSet<string> MapasConJugadores = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>True si algún jugador online está en ese mapa — consulta la caché y, si no, JugadorDatos.</summary>
    public static bool HayJugadorEnMapa(string mapa)
    {
        // Null or empty names never match.
        if (string.IsNullOrEmpty(mapa))
            return false;

        // Cache keys are stored trimmed with spaces turned into underscores, so "Isla Norte" is
        // looked up as "Isla_Norte". The merely trimmed form is also tried.
        var clave = mapa.Trim().Replace(' ', '_');
        // Same lock as the refresh loop, which replaces the set's contents while holding it.
        lock (MapasConJugadores)
        {
            if (MapasConJugadores.Contains(clave) || MapasConJugadores.Contains(mapa.Trim()))
                return true;
            // Fallback for names that differ in format but resolve to the same code under
            // MapaRutas.MismoCodigo.
            foreach (var k in MapasConJugadores)
            {
                if (MapaRutas.MismoCodigo(k, mapa))
                    return true;
            }
        }

        // On a cache miss the live player list is scanned directly, because the cache is only
        // refreshed every 0.35 s and can lag behind players who just moved.
        JugadorDatos.AsegurarListaServidor();
        var lista = JugadorDatos.todosLosJugadores;
        if (lista == null)
            return false;

        for (int i = 0; i < lista.Count; i++)
        {
            var jd = lista[i];
            if (jd == null)
                continue;

            // The effective map is preferred, and mapaActual is the fallback when it is empty.
            string eff = jd.MapaEfectivo();
            if (string.IsNullOrEmpty(eff))
                eff = jd.mapaActual;

            if (!string.IsNullOrEmpty(eff) && MapaRutas.MismoCodigo(eff, mapa))
                return true;

            // Besides the stored fields, the map is also derived from where the player's transform
            // sits in the hierarchy, and finally from its direct parent's name.
            string codigo = MapaRutas.CodigoDeEntidad(jd.transform);
            if (!string.IsNullOrEmpty(codigo) && MapaRutas.MismoCodigo(codigo, mapa))
                return true;

            var padre = jd.transform.parent;
            if (padre != null && MapaRutas.MismoCodigo(padre.name, mapa))
                return true;
        }

        return false;
    }

    public override void OnStartServer()
    {
        // Stops a second call from starting the coroutines again.
        if (yaGenerados)
            return;

        yaGenerados = true;
        // The load and the poll run side by side, and the poll's first iteration also reloads
        // templates.
        StartCoroutine(CargarNPCsDesdeBD());
        StartCoroutine(VigilarReinicioAdmin());
        StartCoroutine(ActualizarMapasConJugadores());
        MonsterAsegurar.EnServidor();
    }

    System.Collections.IEnumerator ActualizarMapasConJugadores()
    {
        // The set is reused across iterations and filled outside the lock, so the lock only covers
        // the quick copy into MapasConJugadores.
        var siguiente = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        while (NetworkServer.active)
        {
            siguiente.Clear();
            // Only active JugadorDatos objects are counted, so a player whose object is disabled
            // does not keep a map marked as occupied.
            var jugadores = FindObjectsByType<JugadorDatos>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var jd in jugadores)
            {
                if (jd == null)
                    continue;
                var eff = jd.MapaEfectivo();
                if (string.IsNullOrEmpty(eff))
                    eff = jd.mapaActual;
                // Keys get the same trim and space-to-underscore normalisation that
                // HayJugadorEnMapa uses.
                if (!string.IsNullOrEmpty(eff))
                    siguiente.Add(eff.Trim().Replace(' ', '_'));
                var codigo = MapaRutas.CodigoDeEntidad(jd.transform);
                if (!string.IsNullOrEmpty(codigo))
                    siguiente.Add(codigo.Trim().Replace(' ', '_'));
            }
            lock (MapasConJugadores)
            {
                // Clearing and refilling under the lock means a reader sees either the full old
                // set or the full new one.
                MapasConJugadores.Clear();
                foreach (var m in siguiente)
                    MapasConJugadores.Add(m);
            }
            yield return new WaitForSeconds(0.35f);
        }
    }

    IEnumerator CargarNPCsDesdeBD()
    {
        // Asegurar mapas antes de spawn (Mundo → Mapas en red)
        yield return MapasDesdeAdmin.AsegurarMapas();

        // The response is either a bare array or an object whose "npcs" key holds the array.
        UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_npcs.php"));
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            JSONNode raiz = JSON.Parse(www.downloadHandler.text);
            JSONNode listaNpc = raiz;
            if (raiz != null && !raiz.IsArray && raiz.HasKey("npcs"))
                listaNpc = raiz["npcs"];

            npcsBaseDatos.Clear();
            if (listaNpc != null && listaNpc.IsArray)
            {
                // Tracks the ids already taken. An entry whose positive id was seen before is
                // dropped, while entries with id 0 or no id are all kept.
                var plantillasVistas = new HashSet<int>();
                foreach (KeyValuePair<string, JSONNode> entrada in listaNpc)
                {
                    var datos = entrada.Value;
                    // An entry needs both "mapa" and "cantidad" to be used at all.
                    if (datos == null || !datos.HasKey("mapa") || !datos.HasKey("cantidad"))
                        continue;
                    int npcId = datos["id"] != null ? datos["id"].AsInt : 0;
                    if (npcId > 0 && !plantillasVistas.Add(npcId))
                        continue; // duplicado

                    // The template is stored even for EsTortuga maps, so it can still be found by
                    // id; only spawning is skipped for those maps.
                    npcsBaseDatos.Add(ClonarJson(datos));

                    string nombreMapa = (string)datos["mapa"];
                    if (MapaRutas.EsTortuga(nombreMapa))
                        continue;

                    // The count is capped at six, so "cantidad": 10 spawns six, and zero or a
                    // negative value spawns none.
                    int cantidad = datos["cantidad"].AsInt;
                    if (cantidad > 6)
                        cantidad = 6;

                    for (int i = 0; i < cantidad; i++)
                        CrearNPCDesdeJSON(ClonarJson(datos), nombreMapa);
                }
            }

            yaGenerados = true;
            // Runs only when this spawner already tracks NPCs. With an empty list, every non-event
            // NPC in the scene would count as untracked and be destroyed.
            if (npcsInstanciados.Count > 0)
                DestruirNpcsDeEscenaNoSpawneados();
            AplicarStatsANpcsVivos();
            // Stats are reapplied again after delays to reach NPCs that finish appearing after
            // this point.
            StartCoroutine(ReaplicarStatsTrasCarga());
        }

        // The steps from here run whether or not the request succeeded.
        yaGenerados = true;
        LimpiarNpcsEnTortugas();
        QuitarBarbosaDeRedEnTodosLosMapas();

        // Cancelling first keeps a single repeating schedule when this coroutine runs again after
        // ReiniciarMundo.
        CancelInvoke(nameof(VerificarYCompletarNPCs));
        float intervalo = Mathf.Max(5f, intervaloVerificacionSeg);
        InvokeRepeating(nameof(VerificarYCompletarNPCs), intervalo, intervalo);
    }

    public override void OnStopServer()
    {
        // The coroutines end on their own once NetworkServer.active turns false, but the
        // InvokeRepeating schedule has to be cancelled explicitly.
        CancelInvoke(nameof(VerificarYCompletarNPCs));
    }

    /// <summary>Re-spawn incremental: en cada mapa no-tortuga, genera solo los NPC que faltan respecto a la cantidad de cada plantilla (sin duplicar).</summary>
    [Server]
    private void VerificarYCompletarNPCs()
    {
        // Does nothing until templates are loaded.
        if (!NetworkServer.active || npcsBaseDatos == null || npcsBaseDatos.Count == 0)
            return;

        // Limpiar referencias muertas
        for (int i = npcsInstanciados.Count - 1; i >= 0; i--)
        {
            // Destroyed Unity objects compare equal to null, so pruning them keeps the counts
            // working on live objects only.
            if (npcsInstanciados[i] == null)
                npcsInstanciados.RemoveAt(i);
        }

        // Unlike the initial load, templates without a positive id are skipped here, and only the
        // first template for each id is considered.
        var plantillasVistas = new HashSet<int>();

        foreach (JSONNode npc in npcsBaseDatos)
        {
            if (npc == null || !npc.HasKey("mapa") || !npc.HasKey("cantidad"))
                continue;

            int npcId = npc["id"] != null ? npc["id"].AsInt : 0;
            if (npcId <= 0 || !plantillasVistas.Add(npcId))
                continue;

            string nombreMapa = (string)npc["mapa"];
            if (MapaRutas.EsTortuga(nombreMapa))
                continue;

            int cantidadObjetivo = npc["cantidad"].AsInt;
            if (cantidadObjetivo > 6)
                cantidadObjetivo = 6;
            if (cantidadObjetivo <= 0)
                continue;

            // Example: a cantidad of 9 caps to 6. With 2 alive on that map, faltan is 4 and four
            // clones are spawned.
            int vivos = ContarNpcsVivos(npcId, nombreMapa);
            int faltan = cantidadObjetivo - vivos;
            if (faltan <= 0)
                continue;

            Debug.Log($"👾 [NPCSpawner] Mapa '{nombreMapa}' id={npcId}: hay {vivos}/{cantidadObjetivo}, generando {faltan}.");
            for (int i = 0; i < faltan; i++)
                CrearNPCDesdeJSON(ClonarJson(npc), nombreMapa);
        }
    }

    /// <summary>Cuántos NPCBarco hay vivos de una plantilla en un mapa (excluye eventos y trasladador).</summary>
    [Server]
    private int ContarNpcsVivos(int npcId, string mapa)
    {
        int cuenta = 0;
        for (int i = 0; i < npcsInstanciados.Count; i++)
        {
            var go = npcsInstanciados[i];
            if (go == null)
                continue;
            var n = go.GetComponent<NPCBarco>();
            // Event NPCs (non-zero rolEventoNpc) and esTrasladador NPCs do not fill template
            // quotas.
            if (n == null || n.rolEventoNpc != 0 || n.esTrasladador)
                continue;
            if (n.npcId != npcId)
                continue;
            // Map names are compared through MapaRutas.MismoCodigo, not by plain string equality.
            if (!MapaRutas.MismoCodigo(n.mapaActual, mapa))
                continue;
            cuenta++;
        }
        return cuenta;
    }

    System.Collections.IEnumerator ReaplicarStatsTrasCarga()
    {
        // Two passes, 0.5 s after the load and again 2 s later, with the untracked-NPC sweep
        // repeated after the first pass.
        yield return new WaitForSeconds(0.5f);
        AplicarStatsANpcsVivos();
        if (npcsInstanciados.Count > 0)
            DestruirNpcsDeEscenaNoSpawneados();
        yield return new WaitForSeconds(2f);
        AplicarStatsANpcsVivos();
    }

    [Server]
    void LimpiarNpcsEnTortugas()
    {
        // Works on the children of the scene object named "Mapas"; without that object nothing is
        // cleaned.
        var mundo = GameObject.Find("Mapas")?.transform;
        if (mundo == null)
            return;

        foreach (Transform mapa in mundo)
        {
            if (!MapaRutas.EsTortuga(mapa.name))
                continue;

            MapasDesdeAdmin.LimpiarEntidadesDeTortuga(mapa);

            // Includes inactive children. Every NPCBarco under an EsTortuga map is removed from
            // tracking and destroyed.
            foreach (var n in mapa.GetComponentsInChildren<NPCBarco>(true))
            {
                if (n == null)
                    continue;
                if (string.Equals(n.nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase) || n.esTrasladador)
                {
                    QuitarDeLista(n.gameObject);
                    // A non-zero netId means the object was network-spawned and goes through
                    // NetworkServer.Destroy so clients drop it too; otherwise a local Destroy is
                    // used.
                    if (n.netId != 0)
                        NetworkServer.Destroy(n.gameObject);
                    else
                        Destroy(n.gameObject);
                    continue;
                }

                QuitarDeLista(n.gameObject);
                if (n.netId != 0)
                    NetworkServer.Destroy(n.gameObject);
                else
                    Destroy(n.gameObject);
            }
        }
    }

    /// <summary>Borra de la red las copias de Barbosa y trasladadores que no cuelgan de un BarbosaLocal.</summary>
    [Server]
    void QuitarBarbosaDeRedEnTodosLosMapas()
    {
        var lista = FindObjectsByType<NPCBarco>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var n in lista)
        {
            if (n == null)
                continue;
            // NPCs under a BarbosaLocal are left alone. All other Barbosa NPCs (matched by
            // case-insensitive name) and esTrasladador NPCs are removed.
            if (n.GetComponentInParent<BarbosaLocal>() != null)
                continue;
            if (!n.esTrasladador && !string.Equals(n.nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase))
                continue;

            QuitarDeLista(n.gameObject);
            if (n.netId != 0)
                NetworkServer.Destroy(n.gameObject);
            else
                Destroy(n.gameObject);
        }
    }

    IEnumerator VigilarReinicioAdmin()
    {
        // Last seen value of "mundo_reset". A value of -1 means there has been no successful
        // response yet, so the first reading only sets the baseline.
        int visto = -1;
        // Starting at 20 makes the first iteration reload templates (20 + 2 = 22). After that the
        // counter reaches 20 again on every tenth iteration, about every 20 s plus request time.
        float tPlantillas = 20f; // forzar recarga tras arrancar
        while (NetworkServer.active)
        {
            UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_servidor.php"));
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                JSONNode srv = JSON.Parse(www.downloadHandler.text);
                int num = srv != null ? srv["mundo_reset"].AsInt : 0;
                // "exp_niveles" takes precedence, and "exp_por_nivel" is only used when it is
                // absent.
                if (srv != null && srv["exp_niveles"] != null && SessionManager.instance != null)
                    SessionManager.instance.AplicarExpNiveles(srv["exp_niveles"]);
                else if (srv != null && srv["exp_por_nivel"] != null && SessionManager.instance != null)
                {
                    // Builds a linear 50-level table. With a step of 100 the entries are 0, 100,
                    // 200 … 4900, and a step below 1 becomes 1.
                    int step = Mathf.Max(1, srv["exp_por_nivel"].AsInt);
                    var tabla = new int[50];
                    for (int i = 0; i < tabla.Length; i++)
                        tabla[i] = i * step;
                    SessionManager.instance.expNiveles = tabla;
                }
                if (visto < 0)
                {
                    visto = num;
                }
                else if (num > visto)
                {
                    // Only an increase triggers a reset; an equal or lower value leaves the world
                    // as it is.
                    visto = num;
                    ReiniciarMundo();
                }
            }

            tPlantillas += 2f;
            if (tPlantillas >= 20f)
            {
                tPlantillas = 0f;
                // Waits for the reload to finish before reapplying stats, so live NPCs pick up the
                // new values.
                yield return RecargarPlantillasDesdeBd();
                AplicarStatsANpcsVivos();
            }
            yield return new WaitForSeconds(2f);
        }
    }

    /// <summary>
    /// Replaces the template list with a fresh copy from the endpoint, and keeps the old list when
    /// the request fails or the payload is not an array. Entries need only "mapa" and are not
    /// deduplicated, so PlantillaPorId returns the first one with a matching id.
    /// </summary>
    IEnumerator RecargarPlantillasDesdeBd()
    {
        UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_npcs.php"));
        yield return www.SendWebRequest();
        if (www.result != UnityWebRequest.Result.Success)
            yield break;

        JSONNode raiz = JSON.Parse(www.downloadHandler.text);
        JSONNode lista = raiz;
        if (raiz != null && !raiz.IsArray && raiz.HasKey("npcs"))
            lista = raiz["npcs"];
        if (lista == null || !lista.IsArray)
            yield break;

        var nueva = new List<JSONNode>();
        foreach (KeyValuePair<string, JSONNode> kv in lista)
        {
            var npc = kv.Value;
            if (npc == null || !npc.HasKey("mapa"))
                continue;
            nueva.Add(ClonarJson(npc));
        }
        // The list is swapped in one assignment rather than edited in place.
        npcsBaseDatos = nueva;
    }

    /// <summary>Destruye NPCs existentes y genera los nuevos desde la BD</summary>
    [Server]
    public void ReiniciarMundo()
    {
        if (!NetworkServer.active)
            return;

        // Every NPCBarco in the scene is destroyed, including inactive and event NPCs, and the
        // tracking list is cleared to match.
        NPCBarco[] npcs = FindObjectsByType<NPCBarco>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < npcs.Length; i++)
        {
            if (npcs[i] == null)
                continue;
            if (npcs[i].netId != 0)
                NetworkServer.Destroy(npcs[i].gameObject);
            else
                Destroy(npcs[i].gameObject);
        }
        npcsInstanciados.Clear();
        // Cleared so the reload below runs as a fresh generation.
        yaGenerados = false;

        // The coroutine only runs up to its first yield here, so the CofreSpawner, BrilloSpawner
        // and monster resets below happen before the NPCs reappear.
        StartCoroutine(CargarNPCsDesdeBD());

        CofreSpawner cofres = FindFirstObjectByType<CofreSpawner>();
        if (cofres != null)
            cofres.ReiniciarTodos();

        BrilloSpawner brillos = FindFirstObjectByType<BrilloSpawner>();
        if (brillos != null)
            brillos.ReiniciarTodos();

        MonsterSpawner.ReiniciarSiExiste();

        var mundo = GameObject.Find("Mapas")?.transform;
        if (mundo != null)
        {
            // Entities on EsTortuga maps are cleared as part of the reset.
            foreach (Transform mapa in mundo)
            {
                if (MapaRutas.EsTortuga(mapa.name))
                    MapasDesdeAdmin.LimpiarEntidadesDeTortuga(mapa);
            }
        }
    }

    // Crear NPC desde JSON y asignarlo a mapa
    [Server]
    void CrearNPCDesdeJSON(JSONNode npc, string nombreMapa)
    {
        if (!NetworkServer.active) return;
        // EsTortuga maps never get NPCs, whatever the template says.
        if (MapaRutas.EsTortuga(nombreMapa))
            return;

        GameObject mapas = GameObject.Find("Mapas");
        if (mapas == null) return;

        // The map is looked up by exact child name under "Mapas", and an unknown name silently
        // spawns nothing.
        Transform mapa = mapas.transform.Find(nombreMapa);
        if (mapa == null) return;

        // Positions of NPCs already on the map, passed to PuntoAleatorioLejosDe with
        // SpawnZonaMapa.SepNpc as the separation.
        var ocupados = SpawnZonaMapa.RecolectarNpcLocal(nombreMapa);
        Vector2 spawnLocal = SpawnZonaMapa.PuntoAleatorioLejosDe(nombreMapa, ocupados, SpawnZonaMapa.SepNpc, 48);
        Vector3 posLocal = new Vector3(spawnLocal.x, spawnLocal.y, 0f);
        // Instantiated as a child of the map, so the spawn point is a local position inside that
        // map.
        GameObject npcObj = Instantiate(npcPrefab, mapa);
        npcObj.transform.localPosition = posLocal;
        npcObj.transform.localRotation = Quaternion.identity;

        NPCBarco script = npcObj.GetComponent<NPCBarco>();
        if (script == null)
        {
            Destroy(npcObj);
            return;
        }

        // Fields are filled before NetworkServer.Spawn so the spawn carries them, and hp starts
        // full at hpMax.
        int hpMax = npc["hp"].AsInt;
        script.npcId = npc["id"].AsInt;
        script.nombre = (string)npc["nombre"];
        script.hp = hpMax;
        script.hpMax = hpMax;
        script.oroMin = npc["oro_min"].AsInt;
        script.oroMax = npc["oro_max"].AsInt;
        script.exp = npc["exp"].AsInt;
        script.tipoNPC = npc["tipo"].AsInt;
        script.mapaActual = nombreMapa;
        // jsonOriginal gets its own clone, which then supplies combat stats and sprite_url.
        script.jsonOriginal = ClonarJson(npc);
        AplicarStatsCombate(script, script.jsonOriginal);
        script.spriteUrl = script.jsonOriginal != null && script.jsonOriginal.HasKey("sprite_url")
            ? (string)script.jsonOriginal["sprite_url"]
            : "";
        script.spawner = this;

        NPCVisibilidad vis = npcObj.GetComponent<NPCVisibilidad>();
        if (vis != null)
            vis.mapaAsignado = nombreMapa;

        NetworkServer.Spawn(npcObj);
        // Tracking after spawning makes the NPC count in ContarNpcsVivos and keeps the
        // untracked-NPC sweep from destroying it.
        npcsInstanciados.Add(npcObj);
        script.NotificarSpriteClientes();
    }

    [ClientRpc]
    void RpcAsignarPadre(GameObject npc, string nombreMapa)
    {
        // Runs on clients. Parenting is handed to a coroutine that waits until the map named
        // nombreMapa exists.
        if (npc == null)
            return;
        StartCoroutine(MapasDesdeAdmin.AsignarPadreCuandoExista(npc.transform, nombreMapa, "NPC"));
    }

    /// <summary>Vuelve a generar un NPC dado por baja (misma plantilla, nuevo ID de red y posición aleatoria).</summary>
    [Server]
    public void ReaparecerNPC(JSONNode npc)
    {
        if (!NetworkServer.active || npc == null)
            return;

        // A missing "id" gives 0, which PlantillaPorId rejects, so nothing is spawned.
        int npcId = npc.HasKey("id") ? npc["id"].AsInt : 0;
        string nombreMapa = npc.HasKey("mapa") ? (string)npc["mapa"] : "";
        ReaparecerPorId(npcId, nombreMapa);
    }

    /// <summary>Respawn por ID de plantilla (usado tras la muerte si el NPC en escena ya se destruyó).</summary>
    [Server]
    public void ReaparecerPorId(int npcId, string nombreMapa)
    {
        if (!NetworkServer.active)
            return;

        // Uses the current template rather than the dead NPC's JSON, so values from the latest
        // reload apply to the respawn.
        JSONNode plantilla = PlantillaPorId(npcId);
        if (plantilla == null)
            return;

        // The given map wins, and the template's map is the fallback.
        string mapa = !string.IsNullOrEmpty(nombreMapa) ? nombreMapa : (string)plantilla["mapa"];
        CrearNPCDesdeJSON(plantilla, mapa);
    }

    /// <summary>Quita un NPC de la lista de vivos (al morir en combate).</summary>
    [Server]
    public void QuitarDeLista(GameObject npc)
    {
        if (!NetworkServer.active || npc == null)
            return;
        // Only drops tracking; the object itself is not destroyed here.
        npcsInstanciados.Remove(npc);
    }

    static void BarajarLista(List<GameObject> lista)
    {
        // Fisher–Yates shuffle in place, using Unity's random generator.
        for (int i = lista.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            var tmp = lista[i];
            lista[i] = lista[j];
            lista[j] = tmp;
        }
    }

    /// <summary>Destruye un porcentaje de los NPC normales del mapa y devuelve cuántos.</summary>
    [Server]
    public int ReducirPoblacionNormalEnMapa(string nombreMapa, float porcentaje01)
    {
        if (!NetworkServer.active)
            return 0;
        // Example: 7 candidates at 0.5 destroy floor(3.5) = 3, and inputs above 1 are treated as
        // 1.
        porcentaje01 = Mathf.Clamp01(porcentaje01);
        var candidatos = CandidatosNormalesEnMapa(nombreMapa);
        BarajarLista(candidatos);
        int cantidad = Mathf.FloorToInt(candidatos.Count * porcentaje01);
        // The candidate list is already shuffled, so the first entries form a random subset.
        for (int i = 0; i < cantidad; i++)
            DestruirNpcDeLista(candidatos[i]);
        return cantidad;
    }

    [Server]
    public List<GameObject> CandidatosNormalesEnMapa(string nombreMapa)
    {
        if (!NetworkServer.active)
            return new List<GameObject>();
        var candidatos = new List<GameObject>();
        foreach (var go in npcsInstanciados)
        {
            if (go == null) continue;
            NPCBarco n = go.GetComponent<NPCBarco>();
            if (n == null) continue;
            // Only ordinary template NPCs qualify; event and esTrasladador NPCs are never
            // candidates.
            if (n.rolEventoNpc != 0 || n.esTrasladador) continue;
            // The map is matched by exact, case-sensitive string equality.
            if (n.mapaActual != nombreMapa) continue;
            candidatos.Add(go);
        }
        BarajarLista(candidatos);
        return candidatos;
    }

    /// <summary>Destruye el NPC sin contar recompensa (la batalla ya pagó la derrota).</summary>
    [Server]
    public void DestruirNpcDeLista(GameObject go)
    {
        if (!NetworkServer.active || go == null)
            return;
        npcsInstanciados.Remove(go);
        // Goes straight to NetworkServer.Destroy, and no reward is granted here.
        NetworkServer.Destroy(go);
    }

    [Server]
    public void RepoblarNormalEnMapa(string nombreMapa, int cantidad)
    {
        // Needs loaded templates and a positive count.
        if (!NetworkServer.active || cantidad <= 0 || npcsBaseDatos.Count == 0)
            return;
        if (MapaRutas.EsTortuga(nombreMapa))
            return;
        var plantillas = new List<JSONNode>();
        foreach (var npc in npcsBaseDatos)
        {
            if (npc == null || !npc.HasKey("mapa")) continue;
            // The template's map is compared with exact string equality.
            if ((string)npc["mapa"] != nombreMapa) continue;
            plantillas.Add(npc);
        }
        if (plantillas.Count == 0)
            return;
        for (int i = 0; i < cantidad; i++)
        {
            // Each new NPC picks a template uniformly at random, so counts per template are not
            // balanced.
            var npc = plantillas[UnityEngine.Random.Range(0, plantillas.Count)];
            CrearNPCDesdeJSON(npc, nombreMapa);
        }
    }

    /// <summary>Prefab válido con NPCBarco (evita NRE si el spawner no tiene prefab en inspector).</summary>
    public bool PrefabNpcListo =>
        npcPrefab != null && npcPrefab.GetComponent<NPCBarco>() != null;

    /// <summary>Spawnea NPC de evento sin entrada en npcs (servidor).</summary>
    /// <param name="bonoDueñoUsuarioId">Si &gt; 0, el NPC aparece cerca del jugador y el mapa se prepara como a orilla tierra.</param>
    /// <param name="posLocalFija">Si se indica (evento mapa), spawn en esa posición local sin la lógica de cerca/agua del barco pirata.</param>
    public GameObject SpawnNpcEvento(
        string nombreMapa,
        string nombreNpc,
        int vida,
        int oroMinN,
        int oroMaxN,
        int expN,
        int rolEvento,
        int tipoVisual = 1,
        int perlasMinN = 0,
        int perlasMaxN = 0,
        string spriteUrl = "",
        int spriteNpcId = 0,
        int danio = 0,
        float intervaloDisparo = 0f,
        float velocidad = 0f,
        int bonoDueñoUsuarioId = 0,
        string modeloUrl = "",
        Vector3? posLocalFija = null)
    {
        // Returns null on every failure path, so callers must check the result.
        if (!NetworkServer.active)
        {
            Debug.LogError("EventoJefe spawn: NetworkServer no activo.");
            return null;
        }
        if (npcPrefab == null)
        {
            Debug.LogError($"EventoJefe spawn: npcPrefab vacío en {name}");
            return null;
        }
        // EsTortuga maps are refused without a log message.
        if (MapaRutas.EsTortuga(nombreMapa))
            return null;

        Transform mapa = MapasDesdeAdmin.Buscar(nombreMapa);
        if (mapa == null)
        {
            Debug.LogWarning($"EventoJefe spawn: no está el mapa '{nombreMapa}'.");
            return null;
        }

        // The occupied positions are also used by the near-player placement below.
        var ocupados = SpawnZonaMapa.RecolectarNpcLocal(mapa.name);
        Vector2 spawnLocal = posLocalFija.HasValue
            ? (Vector2)posLocalFija.Value
            : SpawnZonaMapa.PuntoAleatorioLejosDe(nombreMapa, ocupados, SpawnZonaMapa.SepNpc, 48);

        // Bonus mode places the NPC near the owning player instead of at the random or fixed
        // point.
        if (bonoDueñoUsuarioId > 0)
        {
            // Linear search by idUsuario, where the first match wins.
            JugadorDatos.AsegurarListaServidor();
            JugadorDatos jugadorBono = null;
            for (int j = 0; j < JugadorDatos.todosLosJugadores.Count; j++)
            {
                var jd = JugadorDatos.todosLosJugadores[j];
                if (jd != null && jd.idUsuario == bonoDueñoUsuarioId)
                {
                    jugadorBono = jd;
                    break;
                }
            }

            if (jugadorBono != null)
                jugadorBono.ServidorPrepararPosicionParaOleadaBono();

            Vector2? posBono = null;
            if (jugadorBono != null)
            {
                // A player not yet under this map is reparented to it and moved to a water
                // position chosen by SpawnZonaMapa.PosicionLocalAguaBono.
                if (jugadorBono.transform.parent != mapa)
                {
                    jugadorBono.transform.SetParent(mapa, false);
                    jugadorBono.transform.localPosition = SpawnZonaMapa.PosicionLocalAguaBono(
                        mapa, nombreMapa, jugadorBono.transform);
                }
                posBono = jugadorBono.transform.localPosition;
            }

            if (posBono.HasValue)
            {
                Vector2 j = posBono.Value;
                // Both the player position and every candidate point are clamped to ±18 on each
                // axis, so a player at (20, 0) is treated as (18, 0).
                const float limIslaInterior = 18f;
                j.x = Mathf.Clamp(j.x, -limIslaInterior, limIslaInterior);
                j.y = Mathf.Clamp(j.y, -limIslaInterior, limIslaInterior);

                bool colocadoCerca = false;
                // Makes up to 28 random tries at 3.2–5.8 units from the player. A try is rejected
                // if SpawnZonaMapa.EsSoloTierra reports land only, or if any occupied position
                // lies within 2.8 units.
                for (int ring = 0; ring < 28; ring++)
                {
                    float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float dist = UnityEngine.Random.Range(3.2f, 5.8f);
                    Vector2 alt = j + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * dist;
                    alt.x = Mathf.Clamp(alt.x, -limIslaInterior, limIslaInterior);
                    alt.y = Mathf.Clamp(alt.y, -limIslaInterior, limIslaInterior);
                    if (SpawnZonaMapa.EsSoloTierra(mapa, alt))
                        continue;
                    bool libre = true;
                    for (int k = 0; k < ocupados.Count; k++)
                    {
                        if ((ocupados[k] - alt).sqrMagnitude < 2.8f * 2.8f)
                        {
                            libre = false;
                            break;
                        }
                    }
                    if (!libre)
                        continue;
                    spawnLocal = alt;
                    colocadoCerca = true;
                    break;
                }

                // Fallback when no try succeeded or the point is more than 8 units away: 4.2 units
                // along +x, then clamped, so a player at (18, 0) yields (18, 0).
                if (!colocadoCerca || (spawnLocal - j).sqrMagnitude > 8f * 8f)
                {
                    spawnLocal = j + new Vector2(4.2f, 0f);
                    spawnLocal.x = Mathf.Clamp(spawnLocal.x, -limIslaInterior, limIslaInterior);
                    spawnLocal.y = Mathf.Clamp(spawnLocal.y, -limIslaInterior, limIslaInterior);
                }
            }
        }

        Vector3 posLocal = new Vector3(spawnLocal.x, spawnLocal.y, 0f);
        GameObject npcObj = Instantiate(npcPrefab, mapa);
        npcObj.transform.localPosition = posLocal;
        npcObj.transform.localRotation = Quaternion.identity;

        NPCBarco script = npcObj.GetComponent<NPCBarco>();
        if (script == null)
        {
            NetworkServer.Destroy(npcObj);
            return null;
        }

        // Without a sprite id, a negative pseudo-id is generated: rolEvento 2 with a random 5
        // gives -1000 - 200 - 5 = -1205. Negative ids never match a template in PlantillaPorId.
        script.npcId = spriteNpcId > 0 ? spriteNpcId : -1000 - rolEvento * 100 - UnityEngine.Random.Range(0, 99);
        script.nombre = nombreNpc;
        // Health is at least 1.
        script.hp = Mathf.Max(1, vida);
        script.hpMax = Mathf.Max(1, vida);
        script.oroMin = oroMinN;
        script.oroMax = oroMaxN;
        script.perlasMin = perlasMinN;
        script.perlasMax = perlasMaxN;
        script.exp = expN;
        script.tipoNPC = tipoVisual > 0 ? tipoVisual : rolEvento;
        script.mapaActual = mapa.name;
        // Default damage is vida / 20 with a minimum of 1, so 500 health gives 25 and 10 health
        // gives 1.
        script.danioAtaque = danio > 0 ? Mathf.Max(1, danio) : Mathf.Max(1, vida / 20);
        script.rangoAgresion = 6f;
        // Intervals of 0.3 s or less are ignored. In that case rolEvento 2 fires every 2 s and
        // other roles every 3 s.
        script.intervaloDisparoCfg = intervaloDisparo > 0.3f ? intervaloDisparo : (rolEvento == 2 ? 2f : 3f);
        script.velocidad = EventoJefeServidor.ClampVelocidadEvento(velocidad);
        script.disparoAuto = false;
        script.spawner = this;
        // No template JSON is attached. With a non-zero rolEventoNpc, AplicarStatsAEste never
        // overwrites these values.
        script.jsonOriginal = null;
        script.rolEventoNpc = rolEvento;
        script.spriteUrl = spriteUrl ?? "";
        script.modeloUrl = modeloUrl ?? "";
        // Non-positive owner ids are stored as 0.
        script.bonoDueñoUsuarioId = bonoDueñoUsuarioId > 0 ? bonoDueñoUsuarioId : 0;

        NPCVisibilidad vis = npcObj.GetComponent<NPCVisibilidad>();
        if (vis != null)
            vis.mapaAsignado = mapa.name;

        NetworkServer.Spawn(npcObj);
        // Tracked alongside template NPCs, so EnviarNPCsExistentes includes it. Quota counts still
        // skip it when rolEvento is non-zero.
        npcsInstanciados.Add(npcObj);
        script.NotificarSpriteClientes();
        return npcObj;
    }

    /// <summary>Al entrar un jugador: reenvía NPCs ya existentes.</summary>
    [Server]
    public void EnviarNPCsExistentes(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active)
            return;
        foreach (GameObject npc in npcsInstanciados)
        {
            // Destroyed entries and objects inactive in the hierarchy are skipped.
            if (npc != null && npc.activeInHierarchy)
                NetworkServer.Spawn(npc, conn);
        }
    }

    static int LeerDanio(JSONNode npc)
    {
        return LeerDanioDeJson(npc);
    }

    /// <summary>Lee el daño del ataque del NPC desde cualquiera de sus alias en la plantilla.</summary>
    public static int LeerDanioDeJson(JSONNode npc)
    {
        // Aliases are tried in the order "danio", "danio_ataque", "dano", and the first positive
        // value wins: danio 0 with danio_ataque 35 returns 35. A result of 0 means none was found.
        int v = LeerEntero(npc, "danio", 0);
        if (v > 0)
            return v;
        v = LeerEntero(npc, "danio_ataque", 0);
        if (v > 0)
            return v;
        v = LeerEntero(npc, "dano", 0);
        if (v > 0)
            return v;
        return 0;
    }

    /// <summary>Aplica bd: modelo, tamaño, daño, rango, intervalo y velocidad en el script del NPC (plantilla + vivo).</summary>
    public static void AplicarStatsCombate(NPCBarco script, JSONNode npc)
    {
        if (script == null || npc == null)
            return;

        // "glb_id" and "tamano" only overwrite the script when present, while the other stats fall
        // back to defaults.
        if (npc.HasKey("glb_id"))
            script.glbId = npc["glb_id"].AsInt;

        if (npc.HasKey("tamano"))
            script.tamanoVisual = npc["tamano"].AsFloat;

        int danio = LeerDanio(npc);
        // With no positive damage in the template, damage becomes 40.
        script.danioAtaque = danio > 0 ? Mathf.Max(1, danio) : 40;

        float rango = npc.HasKey("rango_agresion") ? npc["rango_agresion"].AsFloat : 6f;
        // A missing or near-zero range becomes 6, and the result is clamped to 1–24, so 0.05
        // becomes 6 and 30 becomes 24.
        script.rangoAgresion = Mathf.Clamp(rango > 0.1f ? rango : 6f, 1f, 24f);

        // The interval is floored at 0.4 s and defaults to 3 s.
        script.intervaloDisparoCfg = npc.HasKey("intervalo_disparo")
            ? Mathf.Max(0.4f, npc["intervalo_disparo"].AsFloat)
            : 3f;

        script.disparoAuto = false;

        // Speed is clamped to 0.05–8 and defaults to 0.65 when absent.
        if (npc.HasKey("velocidad"))
            script.velocidad = Mathf.Clamp(npc["velocidad"].AsFloat, 0.05f, 8f);
        else
            script.velocidad = 0.65f;
    }

    [Server]
    public void AplicarStatsAEste(NPCBarco n)
    {
        // Event and esTrasladador NPCs keep their own values.
        if (!NetworkServer.active || n == null || n.esTrasladador || n.rolEventoNpc != 0)
            return;

        // Lookup order is the current template by id, then the NPC's own stored JSON, then a match
        // by name and map.
        JSONNode plantilla = n.npcId > 0 ? PlantillaPorId(n.npcId) : null;
        if (plantilla == null && n.jsonOriginal != null)
            plantilla = n.jsonOriginal;
        if (plantilla == null)
            plantilla = BuscarPlantilla(n);
        if (plantilla == null)
            return;

        // The stored JSON is refreshed from the chosen template, so values from a later reload
        // replace stale ones on the next pass.
        n.jsonOriginal = ClonarJson(plantilla);
        // Adopts the template id when the NPC had none, so later lookups can match it by id.
        if (n.npcId <= 0 && plantilla.HasKey("id"))
            n.npcId = plantilla["id"].AsInt;

        AplicarStatsCombate(n, plantilla);
    }

    [Server]
    void AplicarStatsANpcsVivos()
    {
        if (!NetworkServer.active)
            return;

        // Covers every NPCBarco in the scene, including inactive and untracked ones.
        var lista = FindObjectsByType<NPCBarco>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < lista.Length; i++)
            AplicarStatsAEste(lista[i]);
    }

    JSONNode PlantillaPorId(int id)
    {
        // Non-positive ids never match, and that includes event pseudo-ids.
        if (id <= 0)
            return null;
        for (int i = 0; i < npcsBaseDatos.Count; i++)
        {
            var p = npcsBaseDatos[i];
            if (p != null && p.HasKey("id") && p["id"].AsInt == id)
                return p;
        }
        return null;
    }

    JSONNode BuscarPlantilla(NPCBarco n)
    {
        if (n == null)
            return null;

        JSONNode porId = PlantillaPorId(n.npcId);
        if (porId != null)
            return porId;

        // The map comes from the hierarchy first and mapaActual second. Both the name and the map
        // are required.
        string mapa = MapaRutas.CodigoDeEntidad(n.transform);
        if (string.IsNullOrEmpty(mapa))
            mapa = n.mapaActual ?? "";
        if (string.IsNullOrEmpty(n.nombre) || string.IsNullOrEmpty(mapa))
            return null;

        for (int i = 0; i < npcsBaseDatos.Count; i++)
        {
            var p = npcsBaseDatos[i];
            if (p == null || !p.HasKey("mapa") || !p.HasKey("nombre"))
                continue;
            if (!MapaRutas.MismoCodigo((string)p["mapa"], mapa))
                continue;
            // Names are compared case-insensitively, and the first template on the same map wins.
            if (string.Equals(p["nombre"], n.nombre, System.StringComparison.OrdinalIgnoreCase))
                return p;
        }
        return null;
    }

    static JSONNode ClonarJson(JSONNode n)
    {
        if (n == null)
            return null;
        // Deep copy made by serialising and reparsing. If that throws, the original node is
        // returned and shared.
        try { return JSON.Parse(n.ToString()); }
        catch { return n; }
    }

    /// <summary>Destruye los NPCs de escena que no spawneó este spawner, además de Barbosa y trasladadores.</summary>
    [Server]
    void DestruirNpcsDeEscenaNoSpawneados()
    {
        if (!NetworkServer.active)
            return;

        var lista = FindObjectsByType<NPCBarco>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var n in lista)
        {
            // Event NPCs are never touched by this sweep.
            if (n == null || n.rolEventoNpc != 0)
                continue;
            // Barbosa and esTrasladador NPCs are destroyed even if tracked, with no BarbosaLocal
            // exemption here. Their stale list entries are pruned later in
            // VerificarYCompletarNPCs.
            if (n.esTrasladador || string.Equals(n.nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase))
            {
                if (n.netId != 0)
                    NetworkServer.Destroy(n.gameObject);
                else
                    Destroy(n.gameObject);
                continue;
            }
            // Anything tracked in npcsInstanciados is kept, and every other non-event NPC is
            // destroyed.
            if (npcsInstanciados.Contains(n.gameObject))
                continue;

            if (n.netId != 0)
                NetworkServer.Destroy(n.gameObject);
            else
                Destroy(n.gameObject);
        }
    }

    static int LeerEntero(JSONNode n, string clave, int def)
    {
        // A null node or missing key yields the default.
        if (n == null || !n.HasKey(clave))
            return def;
        var v = n[clave];
        int i = v.AsInt;
        // A non-zero AsInt is returned directly. Otherwise the raw text is parsed as an integer,
        // so an explicit "0" returns 0 rather than the default.
        if (i != 0)
            return i;
        if (int.TryParse(v.Value, out i))
            return i;
        // As a last try the value is read as a float and rounded, with magnitudes up to 0.01
        // ignored.
        float f = v.AsFloat;
        if (Mathf.Abs(f) > 0.01f)
            return Mathf.RoundToInt(f);
        return def;
    }

    static bool LeerBool01(JSONNode n, string clave, bool def)
    {
        // A null node or missing key yields the default.
        if (n == null || !n.HasKey(clave))
            return def;
        var v = n[clave];
        if (v.AsInt != 0)
            return true;
        if (v.AsBool)
            return true;
        // Recognised text forms are "1", "true", "si" and "on" for true and "0", "false", "no" and
        // "off" for false; anything else gives the default.
        string s = (v.Value ?? "").Trim().ToLowerInvariant();
        if (s == "1" || s == "true" || s == "si" || s == "on")
            return true;
        if (s == "0" || s == "false" || s == "no" || s == "off")
            return false;
        return def;
    }

}
