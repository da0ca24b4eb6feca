/*
 * On the server, finds the maps under the "Mapas" root and, for each map that has an island,
 * requests its tower data from a web endpoint, then instantiates and network-spawns TorreIsla
 * objects at the map's layout slots. IslaAsegurar, run after scene load, makes sure one spawner
 * component exists and is started, attaching it to an NPCSpawner or NetworkManager object if none
 * is found. A static set of loaded maps stops a map from being respawned unless it is forced or
 * its existing towers fail the layout checks. After the first pass, owners and stats are refreshed
 * every 12 seconds while the server stays active.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Servidor: crea TorreIsla en cada mapa con isla según JSON.
/// </summary>
public class IslaConquistaSpawner : MonoBehaviour
{
    /// <summary>
    /// Static so that every instance and the static CoSpawnMapa share it. A name is added only
    /// after a successful spawn, and the set is cleared at subsystem registration so names do not
    /// carry over between play sessions.
    /// </summary>
    static readonly HashSet<string> MapasCargados = new HashSet<string>();
    /// <summary>
    /// Stops a second load pass from starting while one runs. It is cleared when the pass ends or
    /// when no "Mapas" root is found.
    /// </summary>
    bool _corriendo;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatic()
    {
        MapasCargados.Clear();
    }

    void Start()
    {
        if (NetworkServer.active)
            Iniciar();
    }

    /// <summary>
    /// On first activation both OnEnable and Start call Iniciar, and the flag turns the second call
    /// into a no-op.
    /// </summary>
    void OnEnable()
    {
        if (NetworkServer.active && !_corriendo)
            Iniciar();
    }

    public void Iniciar()
    {
        if (!NetworkServer.active || _corriendo) return;
        _corriendo = true;
        StartCoroutine(CoCargarTodos());
    }

    /// <summary>
    /// Lets clients instantiate towers that the server spawns. The Contains check avoids duplicate
    /// entries, and a missing prefab is skipped silently.
    /// </summary>
    public static void RegistrarPrefabCliente()
    {
        var prefab = Resources.Load<GameObject>("TorreIsla");
        if (prefab == null) return;
        var nm = NetworkManager.singleton;
        if (nm != null && !nm.spawnPrefabs.Contains(prefab))
            nm.spawnPrefabs.Add(prefab);
    }

    GameObject PrefabTorre()
    {
        var go = Resources.Load<GameObject>("TorreIsla");
        if (go != null) return go;
        Debug.LogError("[Isla] Falta Resources/TorreIsla.prefab");
        return null;
    }

    IEnumerator CoCargarTodos()
    {
        float esperado = 0f;
        // Polls every 0.5 s for up to 12 s (24 polls) until the root has at least one child. After
        // the timeout it carries on with whatever Find returns.
        while (esperado < 12f)
        {
            var root = GameObject.Find("Mapas");
            if (root != null && root.transform.childCount > 0) break;
            esperado += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }

        var mapasRoot = GameObject.Find("Mapas");
        if (mapasRoot == null)
        {
            _corriendo = false;
            yield break;
        }

        for (int i = 0; i < mapasRoot.transform.childCount; i++)
        {
            var child = mapasRoot.transform.GetChild(i);
            if (child == null) continue;
            string nom = child.name;
            if (!IslaBeneficios.MapaTieneIsla(nom)) continue;
            // Maps load one after another, each waiting for its own web request.
            yield return CoSpawnMapa(nom, false);
        }

        StartCoroutine(CoRefrescoDuenosPeriodico());
        _corriendo = false;
    }

    IEnumerator CoRefrescoDuenosPeriodico()
    {
        while (NetworkServer.active)
        {
            yield return IslaBeneficios.CoRefrescarDuenosYStats(true);
            // Uses realtime waits, so the interval does not change with Time.timeScale.
            yield return new WaitForSecondsRealtime(12f);
        }
    }

    /// <summary>
    /// True when any active tower of the map sits more than 1.5 units (squared 2.25) in XY from its
    /// slot position. For example, a tower at (2,0) with its slot at (0,0) gives 4 &gt; 2.25, so
    /// the result is true. A map centre within 0.1 of the origin returns false.
    /// </summary>
    static bool TorresDesplazadasDelLayout(string mapa)
    {
        Vector2 centro = IslaLayout.CentroLocalDeMapa(mapa);
        if (centro.sqrMagnitude < 0.01f) return false;

        var torres = Object.FindObjectsByType<TorreIsla>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (var t in torres)
        {
            if (t == null || !MapaRutas.MismoCodigo(t.mapaActual, mapa)) continue;
            Vector3 esperado = IslaLayout.PosSlotLocal(mapa, t.slot);
            if (((Vector2)t.transform.localPosition - (Vector2)esperado).sqrMagnitude > 2.25f)
                return true;
        }
        return false;
    }

    /// <summary>6 slots 0-5: borrar y respawnear.</summary>
    static bool TorresEnMapaSonPatronConsecutivoViejo(string mapa)
    {
        // The set counts duplicate slots once. The result is true only for exactly slots 0 to 5;
        // for example, {0,1,2,3,4,6} has six entries but no 5, so it gives false.
        var set = new HashSet<int>();
        var torres = Object.FindObjectsByType<TorreIsla>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < torres.Length; i++)
        {
            if (torres[i] == null || !MapaRutas.MismoCodigo(torres[i].mapaActual, mapa)) continue;
            set.Add(torres[i].slot);
        }

        if (set.Count != 6) return false;
        for (int s = 0; s < 6; s++)
        {
            if (!set.Contains(s)) return false;
        }

        return true;
    }

    public static IEnumerator CoSpawnMapa(string mapa, bool forzar)
    {
        if (!NetworkServer.active || string.IsNullOrEmpty(mapa)) yield break;
        if (!IslaBeneficios.MapaTieneIsla(mapa)) yield break;
        // A map already loaded is skipped unless a check flags its towers, in which case it is
        // treated as forced so the old towers get replaced.
        if (!forzar && MapasCargados.Contains(mapa))
        {
            if (!TorresEnMapaSonPatronConsecutivoViejo(mapa) && !TorresDesplazadasDelLayout(mapa))
                yield break;
            forzar = true;
        }

        // The method is static, so it reaches the prefab through an instance, which logs an error
        // if the prefab is missing, or loads it directly.
        var inst = Object.FindFirstObjectByType<IslaConquistaSpawner>();
        GameObject prefab = null;
        if (inst != null) prefab = inst.PrefabTorre();
        else prefab = Resources.Load<GameObject>("TorreIsla");
        if (prefab == null) yield break;

        // Falls back to a direct child of "Mapas" that has the map's name.
        Transform mapaTransform = MapasDesdeAdmin.Buscar(mapa);
        if (mapaTransform == null)
        {
            var root = GameObject.Find("Mapas");
            if (root != null) mapaTransform = root.transform.Find(mapa);
        }

        if (mapaTransform == null) yield break;

        string url = PirateRealmsApi.Url("islas_obtener.php?mapa=" + UnityWebRequest.EscapeURL(mapa));
        using (var uwr = UnityWebRequest.Get(url))
        {
            PirateRealmsApi.Preparar(uwr);
            yield return uwr.SendWebRequest();

            JSONNode root = null;
            if (uwr.result == UnityWebRequest.Result.Success)
            {
                // Parse errors are swallowed. A failed request, unparsable text or ok=false ends
                // the coroutine without marking the map as loaded.
                try { root = JSON.Parse(uwr.downloadHandler.text); } catch { }
            }

            if (root == null || root["ok"] == null || !root["ok"].AsBool)
                yield break;

            int clanId = root["clan_id"] != null ? root["clan_id"].AsInt : 0;
            string tag = root["clan_tag"] != null ? root["clan_tag"].Value : "";

            if (root["stats_niveles"] != null)
                IslaTorreStats.AplicarDesdeJson(root["stats_niveles"]);

            // The label is "[tag]" when the clan id is positive and the tag is non-empty,
            // otherwise "[MOD]". Clan 7 with tag "ABC" gives "[ABC]", and clan 0 gives "[MOD]".
            // The owner is set even if the tower list turns out empty.
            IslaBeneficios.SetDueño(mapa, clanId, clanId > 0 && !string.IsNullOrEmpty(tag) ? "[" + tag + "]" : "[MOD]");

            var arr = root["torres"] != null ? root["torres"].AsArray : null;
            // An empty list leaves the map unmarked, so a later call tries again.
            if (arr == null || arr.Count == 0)
                yield break;

            // Old towers are destroyed only after a good response with towers, so a failed request
            // leaves them in place.
            if (forzar || MapasCargados.Contains(mapa))
            {
                var existentes = Object.FindObjectsByType<TorreIsla>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                for (int i = 0; i < existentes.Length; i++)
                {
                    if (existentes[i] == null) continue;
                    if (!MapaRutas.MismoCodigo(existentes[i].mapaActual, mapa)) continue;
                    NetworkServer.Destroy(existentes[i].gameObject);
                }
            }

            int n = arr.Count;
            for (int i = 0; i < n; i++)
            {
                var item = arr[i];
                if (item == null) continue;
                // The slot defaults to the array index and the level to 1. Items with missing or
                // non-positive hp are not spawned.
                int slot = item["slot"] != null ? item["slot"].AsInt : i;
                int nivel = item["nivel"] != null ? item["nivel"].AsInt : 1;
                int hp = item["hp"] != null ? item["hp"].AsInt : 0;
                if (hp <= 0) continue;

                Vector3 pos = IslaLayout.PosSlotLocal(mapa, slot);

                var go = Object.Instantiate(prefab, mapaTransform);
                go.transform.localPosition = pos;
                go.transform.localRotation = Quaternion.identity;

                var torre = go.GetComponent<TorreIsla>();
                if (torre == null) torre = go.AddComponent<TorreIsla>();

                torre.Configurar(mapa, slot, nivel, hp, clanId, tag);

                // Overrides set after Configurar, with floors of 1 for danio and rango and 0.3 for
                // cadencia. hpMax never drops below the current hp, so hp_max 50 with hp 80 gives
                // 80.
                if (item["danio"] != null)
                    torre.danio = Mathf.Max(1, item["danio"].AsInt);
                if (item["rango"] != null)
                    torre.rango = Mathf.Max(1f, item["rango"].AsFloat);
                if (item["cadencia"] != null)
                    torre.cadencia = Mathf.Max(0.3f, item["cadencia"].AsFloat);
                if (item["hp_max"] != null)
                    torre.hpMax = Mathf.Max(torre.hp, item["hp_max"].AsInt);

                bool rep = item["reparando"] != null && item["reparando"].AsBool;
                // The repair start hp defaults to the current hp.
                int repIni = item["reparando_hp_inicio"] != null ? item["reparando_hp_inicio"].AsInt : hp;
                int repTot = item["reparacion_seg_total"] != null ? item["reparacion_seg_total"].AsInt : 0;
                int repRest = item["reparacion_seg_restantes"] != null ? item["reparacion_seg_restantes"].AsInt : 0;
                torre.AplicarEstadoReparacion(rep, repIni, repTot, repRest);

                // Spawned only after all fields are set, so the configured values exist when the
                // object goes onto the network.
                NetworkServer.Spawn(go);
            }

            MapasCargados.Add(mapa);
            // The count is the array length and includes items skipped for hp.
            Debug.Log($"[Isla] Spawn {(arr.Count)} torres en {mapa} dueño={clanId}");
        }
    }
}

/// <summary>Comprueba tras cargar la escena que exista el controlador servidor.</summary>
public static class IslaAsegurar
{
    /// <summary>
    /// Covers a server already active at the first scene load. EnServidor is public so the check
    /// can run again later.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void AlCargar()
    {
        if (NetworkServer.active)
            EnServidor();
    }

    public static void EnServidor()
    {
        if (!NetworkServer.active) return;

        var existente = Object.FindFirstObjectByType<IslaConquistaSpawner>();
        if (existente != null)
        {
            existente.Iniciar();
            return;
        }

        GameObject host = null;
        // Prefers the NPCSpawner's object, then the NetworkManager's. With neither present, no
        // spawner is created.
        var spawner = Object.FindFirstObjectByType<NPCSpawner>();
        if (spawner != null)
            host = spawner.gameObject;
        else if (NetworkManager.singleton != null)
            host = NetworkManager.singleton.gameObject;

        if (host == null) return;

        var comp = host.GetComponent<IslaConquistaSpawner>();
        if (comp == null)
            comp = host.AddComponent<IslaConquistaSpawner>();
        comp.Iniciar();
    }
}
