/*
 * Keeps each child of the "Mapas" object stocked with chests on the server. A pass runs once at
 * start, after the maps are ensured, and then on a repeating timer. Each pass snapshots every
 * Cofre and Brillo and computes normal and event targets once, then walks every map. On each map
 * it destroys badly placed chests, grows event chests by converting normal ones before spawning
 * new ones, trims any surplus and spawns the normals still missing. The snapshot arrays are shared
 * by the helpers only during a pass; clients parent new chests through an RPC.
 */
using Mirror;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
///  Sistema de cofres en servidor: cantidad fija por mapa (valor en el Inspector).
///  Al subir el número en el Inspector, se generan en cada mapa hasta llegar al objetivo.
///  Al bajar, se eliminan en cada mapa hasta quedar en el objetivo.
/// </summary>
public class CofreSpawner : NetworkBehaviour
{
    /// <summary>
    /// Target chest count per map; while an event is active it is split between normal and event
    /// chests.
    /// </summary>
    public int cantidadPorMapa = 10;

    public GameObject prefabCofre;
    public Vector2 rangoMin = new Vector2(-30, -30);
    public Vector2 rangoMax = new Vector2(30, 30);

    [Tooltip("Cada cuántos segundos el servidor comprueba que haya cantidadPorMapa cofres por mapa.")]
    public float intervaloVerificacionSeg = 60f;

    /// <summary>
    /// Stops the first pass from running twice if the server start coroutine runs again;
    /// OnStopServer resets it.
    /// </summary>
    private bool yaGenerados = false;

    /// <summary>
    /// Set at the start of VerificarYCompletarCofres and cleared in its finally block, so the
    /// helpers reuse one scene search per pass instead of searching for each map.
    /// </summary>
    private Cofre[] _cofresPasada;
    private Brillo[] _brillosPasada;

    public override void OnStartServer()
    {
        StartCoroutine(IniciarServidor());
    }

    private IEnumerator IniciarServidor()
    {
        // Waits for the maps first, because the pass returns early when no "Mapas" object is
        // found.
        yield return MapasDesdeAdmin.AsegurarMapas();
        if (!yaGenerados)
        {
            Debug.Log("🪙 CofreSpawner activo");
            VerificarYCompletarCofres();
            yaGenerados = true;
        }

        // Cancelling before InvokeRepeating keeps a server restart from stacking a second timer.
        CancelInvoke(nameof(VerificarYCompletarCofres));
        // The interval is clamped to at least 5 seconds: 2 becomes 5, 60 stays 60. The first
        // repeat comes one interval after the initial pass.
        float seg = Mathf.Max(5f, intervaloVerificacionSeg);
        InvokeRepeating(nameof(VerificarYCompletarCofres), seg, seg);
    }

    public override void OnStopServer()
    {
        CancelInvoke(nameof(VerificarYCompletarCofres));
        yaGenerados = false;
    }

    /// <summary>
    /// Uses the pass snapshot when one is set, otherwise a fresh search that includes inactive
    /// objects.
    /// </summary>
    private Cofre[] TodosCofres()
    {
        return _cofresPasada
               ?? FindObjectsByType<Cofre>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    }

    private Brillo[] TodosBrillos()
    {
        return _brillosPasada
               ?? FindObjectsByType<Brillo>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    }

    [Server]
    private int ContarEnMapa(string mapa, bool evento)
    {
        Cofre[] lista = TodosCofres();
        int n = 0;
        foreach (Cofre c in lista)
        {
            if (c == null) continue;
            if (MapaRutas.MismoCodigo(c.mapa, mapa) && c.esEvento == evento) n++;
        }
        return n;
    }

    [Server]
    private int ConvertirNormalesAEvento(string mapa, int cuantos)
    {
        if (cuantos <= 0) return 0;
        int n = 0;
        Cofre[] lista = TodosCofres();
        // Stops after cuantos conversions and returns how many it actually converted. This can be
        // fewer when the map has too few normal chests, and the caller spawns the remainder.
        for (int i = 0; i < lista.Length && n < cuantos; i++)
        {
            Cofre c = lista[i];
            if (c == null || c.esEvento || !MapaRutas.MismoCodigo(c.mapa, mapa)) continue;
            c.esEvento = true;
            c.ForzarAspectoEventoClientes();
            n++;
        }
        return n;
    }

    [Server]
    private int ObjetivoNormales()
    {
        EventoJefeServidor ev = EventoJefeServidor.Instance;
        if (ev != null && ev.EventoActivo)
            return Mathf.Max(0, Mathf.RoundToInt(cantidadPorMapa * (1f - ev.PctCofresEvento)));
        return cantidadPorMapa;
    }

    [Server]
    private int ObjetivoEvento()
    {
        EventoJefeServidor ev = EventoJefeServidor.Instance;
        if (ev == null || !ev.EventoActivo) return 0;

        float pctCofres = ev.PctCofresEvento;
        float pctBrillos = ev.PctBrillosEvento;

        // Any percentage above the threshold yields at least one event chest: 10 × 0.05 = 0.5
        // ceils to 1, and 10 × 0.3 = 3.
        int cofEvento = pctCofres > 0.0001f
            ? Mathf.Max(1, Mathf.CeilToInt(cantidadPorMapa * pctCofres))
            : 0;
        int brilloEvento = 0;
        // Event chests also take the BrilloSpawner's share: with its cantidadPorMapa 20 and
        // PctBrillosEvento 0.1, two more are added.
        BrilloSpawner bs = FindFirstObjectByType<BrilloSpawner>();
        if (bs != null && pctBrillos > 0.0001f)
            brilloEvento = Mathf.Max(1, Mathf.CeilToInt(bs.cantidadPorMapa * pctBrillos));

        return Mathf.Max(0, cofEvento + brilloEvento);
    }

    [Server]
    private void DestruirExcedentes(string mapa, int dejar, bool evento)
    {
        Cofre[] lista = TodosCofres();
        int n = 0;
        for (int i = 0; i < lista.Length; i++)
        {
            Cofre c = lista[i];
            if (c == null || !MapaRutas.MismoCodigo(c.mapa, mapa) || c.esEvento != evento) continue;
            n++;
            if (n <= dejar) continue;
            if (c.netId != 0) NetworkServer.Destroy(c.gameObject);
            else Destroy(c.gameObject);
        }
    }

    [Server]
    private void LimpiarMalColocados(string mapa)
    {
        Transform raiz = GameObject.Find("Mapas")?.transform.Find(mapa);
        if (raiz == null) return;

        // Minimum spacing in map-local units; comparing squared distances against 17.64 avoids
        // square roots.
        const float margenDist = 4.2f;
        const float margenDist2 = margenDist * margenDist;

        Cofre[] cofres = TodosCofres();

        var posBrillos = new List<Vector2>(16);
        foreach (Brillo b in TodosBrillos())
        {
            if (b == null || !MapaRutas.MismoCodigo(b.mapa, mapa)) continue;
            // Positions are taken in the map root's local space, the same space GenerarCofre uses
            // for localPosition.
            Vector3 loc = raiz.InverseTransformPoint(b.transform.position);
            posBrillos.Add(new Vector2(loc.x, loc.y));
        }

        // Chests are accepted greedily in array order, so the first of two overlapping chests
        // survives. For example, with (0,0) accepted, a chest at (3,2) gives 9 + 4 = 13 < 17.64
        // and is destroyed.
        var aceptados = new List<Vector2>(32);
        for (int i = 0; i < cofres.Length; i++)
        {
            Cofre c = cofres[i];
            if (c == null || !MapaRutas.MismoCodigo(c.mapa, mapa)) continue;
            Vector3 loc = raiz.InverseTransformPoint(c.transform.position);
            Vector2 posCofre = new Vector2(loc.x, loc.y);

            // A chest outside the zone is removed without any distance checks.
            bool fueraDeZona = !SpawnZonaMapa.Dentro(posCofre);
            bool encima = false;
            if (!fueraDeZona)
            {
                for (int j = 0; j < aceptados.Count; j++)
                {
                    float dx = posCofre.x - aceptados[j].x;
                    float dy = posCofre.y - aceptados[j].y;
                    if (dx * dx + dy * dy < margenDist2) { encima = true; break; }
                }
                if (!encima)
                {
                    for (int j = 0; j < posBrillos.Count; j++)
                    {
                        float dx = posCofre.x - posBrillos[j].x;
                        float dy = posCofre.y - posBrillos[j].y;
                        if (dx * dx + dy * dy < margenDist2) { encima = true; break; }
                    }
                }
            }

            if (fueraDeZona | encima)
            {
                if (c.netId != 0) NetworkServer.Destroy(c.gameObject);
                else Destroy(c.gameObject);
                continue;
            }

            aceptados.Add(posCofre);
        }
    }

    /// <summary>Pasada periódica / al arrancar: completa o poda cada mapa hasta los valores del Inspector.</summary>
    public void VerificarYCompletarCofres()
    {
        // Public and timer-driven, so it does nothing unless a server is active.
        if (!NetworkServer.active) return;

        Transform raizMapas = GameObject.Find("Mapas")?.transform;
        if (raizMapas == null) return;

        _cofresPasada = FindObjectsByType<Cofre>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        _brillosPasada = FindObjectsByType<Brillo>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // Targets are computed once and shared by every map in this pass.
        int objE = ObjetivoEvento();
        int objN = ObjetivoNormales();
        try
        {
            foreach (Transform mapa in raizMapas)
            {
                VerificarMapa(mapa.name, objE, objN);
            }
        }
        finally
        {
            // Clearing in finally means a map that throws still leaves the helpers doing their own
            // scene searches afterwards.
            _cofresPasada = null;
            _brillosPasada = null;
        }
    }

    private void VerificarMapa(string nombre, int objE, int objN)
    {
        // Tortuga y mapa bono: sin cofres.
        if (MapaRutas.EsTortuga(nombre) || MapaRutas.EsMapaBono(nombre))
        {
            DestruirExcedentes(nombre, 0, false);
            DestruirExcedentes(nombre, 0, true);
            return;
        }

        LimpiarMalColocados(nombre);

        // Evento: al activarlo o subir el %, crecer desde cofres normales ya existentes.
        int cur = ContarEnMapa(nombre, true);
        // Trace with objE 3 and cur 1: if two normal chests exist, conv is 2 and nothing spawns;
        // with only one, conv is 1 and one new event chest spawns. Converted chests lower the
        // normal count, so the normal step below refills them.
        if (cur < objE)
        {
            int deltaE = objE - cur;
            int conv = ConvertirNormalesAEvento(nombre, deltaE);
            deltaE -= conv;
            for (int i = 0; i < deltaE; i++)
                GenerarCofre(nombre, evento: true);
            if (conv > 0 || deltaE > 0)
                Debug.Log($"CofreSpawner: {nombre} cofres de evento objetivo={objE} convertidos={conv} nuevos={Mathf.Max(0, deltaE)}");
        }
        else if (cur > objE)
        {
            DestruirExcedentes(nombre, objE, true);
        }

        // Counted after the event step, so the flags just flipped by conversion are reflected
        // here.
        int curN = ContarEnMapa(nombre, false);
        if (curN > objN)
        {
            DestruirExcedentes(nombre, objN, false);
            return;
        }

        // Zero when the map is exactly at target, so nothing spawns.
        int deltaN = objN - curN;
        for (int i = 0; i < deltaN; i++)
        {
            GenerarCofre(nombre, false);
        }
    }

    [Server]
    public void GenerarCofre(string mapa, bool evento = false)
    {
        // Same exclusion as VerificarMapa, so direct callers cannot place chests on these maps.
        if (MapaRutas.EsTortuga(mapa) || MapaRutas.EsMapaBono(mapa)) return;

        GameObject mapaObj = GameObject.Find("Mapas")?.transform.Find(mapa)?.gameObject;
        if (mapaObj == null)
        {
            Debug.LogWarning($"⚠️ No se encontró el mapa {mapa}");
            return;
        }

        List<Vector2> exclLocals = SpawnZonaMapa.RecolectarLootLocal(mapa);
        // Picks a local point away from existing loot, using the same 4.2 spacing that
        // LimpiarMalColocados enforces.
        Vector2 posLocal = SpawnZonaMapa.PuntoAleatorioLejosDe(mapa, exclLocals, 4.2f, 48);
        Vector3 posLocal3 = new Vector3(posLocal.x, posLocal.y, 0f);

        GameObject nuevoCofre = Instantiate(prefabCofre, mapaObj.transform);
        // worldPositionStays false so the localPosition set next is read in map space.
        nuevoCofre.transform.SetParent(mapaObj.transform, false);
        nuevoCofre.transform.localPosition = posLocal3;
        nuevoCofre.transform.localRotation = Quaternion.identity;

        Cofre cof = nuevoCofre.GetComponent<Cofre>();
        if (cof != null)
        {
            // Map and event flag are set before NetworkServer.Spawn.
            cof.mapa = mapa;
            cof.esEvento = evento;
        }

        NetworkServer.Spawn(nuevoCofre);
        // The event look is forced only after Spawn, the same way ConvertirNormalesAEvento does it
        // for chests already spawned.
        if (cof != null && evento) cof.ForzarAspectoEventoClientes();
        if (nuevoCofre != null)
            nuevoCofre.transform.SetParent(mapaObj.transform, true);

        // Clients reparent the chest under the map through the RPC below.
        RpcAsignarPadre(nuevoCofre, mapa);
    }

    [Server]
    public void ReiniciarTodos()
    {
        // A fresh search rather than the snapshot, since this runs outside a pass.
        Cofre[] todos = FindObjectsByType<Cofre>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < todos.Length; i++)
        {
            if (todos[i] == null) continue;
            if (todos[i].netId != 0) NetworkServer.Destroy(todos[i].gameObject);
            else Destroy(todos[i].gameObject);
        }

        // All chests are destroyed first; the pass runs next frame, once they are gone, so it refills every map from zero.
        StartCoroutine(VerificarSiguienteFrame());
    }

    private IEnumerator VerificarSiguienteFrame()
    {
        // Yielding null resumes on the next frame.
        yield return null;
        VerificarYCompletarCofres();
    }

    [ClientRpc]
    public void RpcAsignarPadre(GameObject cofre, string mapa)
    {
        // The chest reference can arrive null on a client, so the RPC stops there.
        if (cofre == null) return;
        StartCoroutine(MapasDesdeAdmin.AsignarPadreCuandoExista(cofre.transform, mapa, "Cofre"));
    }
}
