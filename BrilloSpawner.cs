using Mirror;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class BrilloSpawner : NetworkBehaviour
{
    public GameObject brilloPrefab;
    public int cantidadPorMapa = 10;

    public Vector2 rangoMin = new Vector2(-30f, -30f);
    public Vector2 rangoMax = new Vector2(30f, 30f);

    /// <summary>
    /// Stops the first check from running twice on a repeated start; OnStopServer resets it.
    /// </summary>
    private bool yaGenerados = false;

    [Tooltip("Cada cuántos segundos el servidor comprueba que haya cantidadPorMapa brillos por mapa.")]
    public float intervaloVerificacionSeg = 60f;

    // Caché por ciclo (O(m+n) en vez de O(m×n)); se setea solo durante VerificarYCompletarBrillos.
    Brillo[] _brillosPasada;
    Cofre[] _cofresPasada;

    public override void OnStartServer()
    {
        StartCoroutine(IniciarServidor());
    }

    IEnumerator IniciarServidor()
    {
        yield return MapasDesdeAdmin.AsegurarMapas();
        if (!yaGenerados)
        {
            Debug.Log("✨ BrilloSpawner activo");
            VerificarYCompletarBrillos();
            yaGenerados = true;
        }
        // Cancelling first keeps a second start from stacking two repeating schedules.
        CancelInvoke(nameof(VerificarYCompletarBrillos));
        // Lower bound of 5 s: a setting of 2 still checks every 5 s.
        float iv = Mathf.Max(5f, intervaloVerificacionSeg);
        InvokeRepeating(nameof(VerificarYCompletarBrillos), iv, iv);
    }

    public override void OnStopServer()
    {
        CancelInvoke(nameof(VerificarYCompletarBrillos));
        yaGenerados = false;
    }


    [Server]
    int ObjetivoBrillos()
    {
        EventoJefeServidor ev = EventoJefeServidor.Instance;
        // Example: 10 per map with PctBrillosEvento 0.3 gives RoundToInt(7) = 7; a percentage
        // above 1 is clamped to 0.
        if (ev != null && ev.EventoActivo)
            return Mathf.Max(0, Mathf.RoundToInt(cantidadPorMapa * (1f - ev.PctBrillosEvento)));
        return cantidadPorMapa;
    }

    // Con caché del ciclo la reutiliza; fuera del ciclo busca directo en la escena.
    Brillo[] TodosBrillos() { return _brillosPasada ?? FindObjectsByType<Brillo>(FindObjectsInactive.Include, FindObjectsSortMode.None); }
    Cofre[] TodosCofres() { return _cofresPasada ?? FindObjectsByType<Cofre>(FindObjectsInactive.Include, FindObjectsSortMode.None); }

    [Server]
    int ContarEnMapa(string mapa)
    {
        int n = 0;
        foreach (Brillo b in TodosBrillos())
        {
            if (b == null) continue;
            if (MapaRutas.MismoCodigo(b.mapa, mapa)) n++;
        }
        return n;
    }


    [Server]
    void DestruirExcedentes(string mapa, int dejar)
    {
        Brillo[] todos = TodosBrillos();

        // Keeps the first `dejar` matches in array order; with dejar 10 and 13 matches, the last 3
        // are destroyed.
        int n = 0;
        for (int i = 0; i < todos.Length; i++)
        {
            Brillo b = todos[i];
            if (b == null) continue;
            if (!MapaRutas.MismoCodigo(b.mapa, mapa)) continue;

            n++;
            if (n <= dejar) continue;

            // netId 0 means the object was never network spawned, so a local Destroy is used.
            if (b.netId != 0)
                NetworkServer.Destroy(b.gameObject);
            else
                Destroy(b.gameObject);
        }
    }

    // Destruye brillos fuera de la zona y los que quedaron pegados a otro brillo
    // o a un cofre (se respawnean en la siguiente verificación).
    [Server]
    void LimpiarMalColocados(string mapa)
    {
        Transform mapaObj = GameObject.Find("Mapas")?.transform.Find(mapa);
        if (mapaObj == null) return;

        // Same 4.2 spacing GenerarBrillo uses, so a freshly placed item passes this check.
        // Distance 4 gives 16 < 17.64, which counts as too close.
        const float SeparacionMin = 4.2f;
        const float SeparacionMin2 = SeparacionMin * SeparacionMin;

        Brillo[] brillos = TodosBrillos();

        List<Vector2> cofres = new List<Vector2>(16);
        foreach (Cofre c in TodosCofres())
        {
            if (c == null) continue;
            if (!MapaRutas.MismoCodigo(c.mapa, mapa)) continue;
            Vector3 loc = mapaObj.InverseTransformPoint(c.transform.position);
            cofres.Add(new Vector2(loc.x, loc.y));
        }

        // Greedy: an item kept earlier blocks later ones near it, so only the later item of a
        // close pair is removed.
        List<Vector2> aceptados = new List<Vector2>(32);
        for (int i = 0; i < brillos.Length; i++)
        {
            Brillo b = brillos[i];
            if (b == null) continue;
            if (!MapaRutas.MismoCodigo(b.mapa, mapa)) continue;

            Vector3 loc = mapaObj.InverseTransformPoint(b.transform.position);
            Vector2 p = new Vector2(loc.x, loc.y);

            // Items outside the zone are removed without distance checks.
            bool fuera = !SpawnZonaMapa.Dentro(p);
            bool cerca = false;
            if (!fuera)
            {
                for (int a = 0; a < aceptados.Count; a++)
                {
                    float dx = p.x - aceptados[a].x;
                    float dy = p.y - aceptados[a].y;
                    if (dx * dx + dy * dy < SeparacionMin2) { cerca = true; break; }
                }
                if (!cerca)
                {
                    for (int k = 0; k < cofres.Count; k++)
                    {
                        float dx = p.x - cofres[k].x;
                        float dy = p.y - cofres[k].y;
                        if (dx * dx + dy * dy < SeparacionMin2) { cerca = true; break; }
                    }
                }
            }

            if (fuera || cerca)
            {
                if (b.netId != 0)
                    NetworkServer.Destroy(b.gameObject);
                else
                    Destroy(b.gameObject);
            }
            else
            {
                aceptados.Add(p);
            }
        }
    }

    public void VerificarYCompletarBrillos()
    {
        // Timer or coroutine calls do nothing when the server is not active.
        if (!NetworkServer.active) return;
        var mapasRaiz = GameObject.Find("Mapas")?.transform;
        if (mapasRaiz == null) return;

        _brillosPasada = FindObjectsByType<Brillo>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        _cofresPasada = FindObjectsByType<Cofre>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        int objetivo = ObjetivoBrillos();
        try
        {
            foreach (Transform mapaObj in mapasRaiz)
            {
                string mapa = mapaObj.name;
                if (MapaRutas.EsTortuga(mapa) || MapaRutas.EsMapaBono(mapa))
                {
                    DestruirExcedentes(mapa, 0);
                    continue;
                }

                LimpiarMalColocados(mapa);

                int actual = ContarEnMapa(mapa);
                // Example: target 10 with 7 present spawns 3; with 12 present, 2 are destroyed and
                // none spawn.
                if (actual > objetivo)
                {
                    DestruirExcedentes(mapa, objetivo);
                    continue;
                }
                int faltan = objetivo - actual;
                for (int i = 0; i < faltan; i++)
                    GenerarBrillo(mapa);
            }
        }
        finally
        {
            _brillosPasada = null;
            _cofresPasada = null;
        }
    }

    [Server]
    public void GenerarBrillo(string nombreMapa)
    {
        // Guard for direct callers, since VerificarYCompletarBrillos already skips these maps.
        if (MapaRutas.EsTortuga(nombreMapa) || MapaRutas.EsMapaBono(nombreMapa)) return;

        Transform mapaTransform = GameObject.Find("Mapas")?.transform.Find(nombreMapa);
        if (mapaTransform == null)
        {
            Debug.LogWarning("⚠️ No se encontró el mapa " + nombreMapa);
            return;
        }

        List<Vector2> lootOcupado = SpawnZonaMapa.RecolectarLootLocal(nombreMapa);
        // The new point keeps the same 4.2 spacing from loot already on the map.
        Vector2 v = SpawnZonaMapa.PuntoAleatorioLejosDe(nombreMapa, lootOcupado, 4.2f, 48);
        Vector3 localPos = new Vector3(v.x, v.y, 0f);


        GameObject brillo = Instantiate(brilloPrefab, mapaTransform);
        brillo.transform.SetParent(mapaTransform, false);
        brillo.transform.localPosition = localPos;
        brillo.transform.localRotation = Quaternion.identity;

        Brillo scriptBrillo = brillo.GetComponent<Brillo>();
        if (scriptBrillo != null)
        {
            // Set before Spawn so the synced map name goes out with the initial spawn state.
            scriptBrillo.mapa = nombreMapa;
        }

        NetworkServer.Spawn(brillo);

        if (brillo != null)
        {
            // Parented again after spawning while keeping the world position.
            brillo.transform.SetParent(mapaTransform, true);
        }

        // Clients also parent the item from Brillo.OnStartClient; this RPC is a second path to the
        // same result.
        RpcAsignarPadre(brillo, nombreMapa);
    }

    [Server]
    public void ReiniciarTodos()
    {
        Brillo[] brillos = FindObjectsByType<Brillo>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < brillos.Length; i++)
        {
            if (brillos[i] == null) continue;
            if (brillos[i].netId != 0)
                NetworkServer.Destroy(brillos[i].gameObject);
            else
                Destroy(brillos[i].gameObject);
        }

        // The refill waits one frame so the destroyed items are gone before the maps are counted,
        // so a reset leaves each map at its target count.
        StartCoroutine(CompletarTrasFrame());
    }

    /// <summary>
    /// Waiting a frame lets the destroyed items disappear before the maps are counted.
    /// </summary>
    IEnumerator CompletarTrasFrame()
    {
        yield return null;
        VerificarYCompletarBrillos();
    }
    [ClientRpc]
    public void RpcAsignarPadre(GameObject brillo, string mapa)
    {
        if (brillo == null) return;
        StartCoroutine(MapasDesdeAdmin.AsignarPadreCuandoExista(brillo.transform, mapa, "Brillo"));
    }
}
