using Mirror;
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("Network/ Interest Management/ PirateRealms/Mapa Interest Management")]
public class MapaInterestManagement : InterestManagement
{
    public static MapaInterestManagement Instance { get; private set; }

    // Conjunto de mapas cuyo estado cambió desde el último LateUpdate
    private readonly HashSet<string> _mapasSucios = new HashSet<string>();

    // Índice: código de mapa → conjunto de NetworkIdentities que pertenecen a ese mapa
    // Mantenido exclusivamente en el servidor.
    private readonly Dictionary<string, HashSet<NetworkIdentity>> _porMapa
        = new Dictionary<string, HashSet<NetworkIdentity>>();

    // ─────────────────────────────────────────
    // Ciclo de vida
    // ─────────────────────────────────────────

    void Awake()
    {
        // Set even before the server starts (a component loaded with the scene); NotificarCambioMapa
        // itself does nothing unless the server is active.
        Instance = this;
    }

    [ServerCallback]
    void OnDestroy()
    {
        if (!NetworkServer.active) return;
        // Only the registered instance clears the reference, so destroying a second copy leaves
        // the live one in place.
        if (Instance == this) Instance = null;
    }

    // ─────────────────────────────────────────
    // Resolución del mapa
    // ─────────────────────────────────────────

    /// <summary>
    /// Devuelve el código de mapa de una entidad según el tipo de componente que tenga.
    /// </summary>
    public static string MapaDe(NetworkIdentity identity)
    {
        if (identity == null) return "";

        JugadorDatos jugador = identity.GetComponent<JugadorDatos>();
        if (jugador != null)
        {
            string efectivo = jugador.MapaEfectivo();
            return !string.IsNullOrEmpty(efectivo) ? efectivo : (jugador.mapaActual ?? "");
        }

        NPCBarco npc = identity.GetComponent<NPCBarco>();
        if (npc != null)
        {
            // Bonus-map instances take priority over the transform, which would resolve to the
            // shared base map instead.
            if (!string.IsNullOrEmpty(npc.mapaActual) && MapaBonoInstancia.EsInstancia(npc.mapaActual))
                return npc.mapaActual;
            // Map order for NPCs is transform first, then mapaActual, then the NPCVisibilidad
            // assignment; an empty result means the NPC has no map.
            string m = MapaRutas.CodigoDeEntidad(npc.transform);
            if (string.IsNullOrEmpty(m)) m = npc.mapaActual ?? "";
            if (string.IsNullOrEmpty(m))
            {
                NPCVisibilidad vis = npc.GetComponent<NPCVisibilidad>();
                if (vis != null) m = vis.mapaAsignado ?? "";
            }
            return m;
        }

        // Torres: mapaActual o, si falta, el código resuelto desde el transform.
        TorreIsla torre = identity.GetComponent<TorreIsla>();
        if (torre != null)
            return !string.IsNullOrEmpty(torre.mapaActual)
                ? torre.mapaActual
                : (MapaRutas.CodigoDeEntidad(torre.transform) ?? "");

        Monster mon = identity.GetComponent<Monster>();
        if (mon != null)
            return !string.IsNullOrEmpty(mon.mapaActual)
                ? mon.mapaActual
                : (MapaRutas.CodigoDeEntidad(mon.transform) ?? "");

        Cofre cofre = identity.GetComponent<Cofre>();
        if (cofre != null) return cofre.mapa ?? "";

        Brillo brillo = identity.GetComponent<Brillo>();
        if (brillo != null) return brillo.mapa ?? "";

        // DisparoJugador: se usa mapaOrigen y, si falta, el mapa del objetivo asociado.
        DisparoJugador disparo = identity.GetComponent<DisparoJugador>();
        if (disparo != null)
        {
            // A shot with no origin map and no resolvable target falls through to the transform
            // lookup at the end.
            if (!string.IsNullOrEmpty(disparo.mapaOrigen))
                return disparo.mapaOrigen;
            if (disparo.objetivoAsociado != null)
            {
                string obj = MapaRutas.CodigoDeEntidad(disparo.objetivoAsociado.transform);
                if (!string.IsNullOrEmpty(obj)) return obj;
                JugadorDatos owner = disparo.objetivoAsociado.GetComponent<JugadorDatos>()
                    ?? disparo.objetivoAsociado.GetComponentInParent<JugadorDatos>();
                if (owner != null)
                {
                    string me = owner.MapaEfectivo();
                    if (!string.IsNullOrEmpty(me)) return me;
                }
            }
        }

        // Último recurso: código resuelto desde el transform de la entidad
        return MapaRutas.CodigoDeEntidad(identity.transform) ?? "";
    }

    // ─────────────────────────────────────────
    // Notificación de cambio de mapa
    // ─────────────────────────────────────────

    /// <summary>
    /// Registra el cambio de mapa de una entidad y reconstruye sus observers.
    /// Solo tiene efecto en el servidor.
    /// </summary>
    public static void NotificarCambioMapa(NetworkIdentity identity, string mapaAnterior, string mapaNuevo)
    {
        if (!NetworkServer.active) return;
        if (Instance == null || identity == null) return;

        Instance.RegistrarCambio(identity, mapaAnterior, mapaNuevo);
    }

    [ServerCallback]
    void RegistrarCambio(NetworkIdentity identity, string mapaAnterior, string mapaNuevo)
    {
        if (!NetworkServer.active) return;

        // Eliminar del mapa anterior
        if (!string.IsNullOrEmpty(mapaAnterior))
        {
            // Both maps are marked dirty even when the entity was not indexed under the old one,
            // so players left behind lose sight of it.
            _mapasSucios.Add(mapaAnterior);
            if (_porMapa.TryGetValue(mapaAnterior, out HashSet<NetworkIdentity> setAnterior))
                setAnterior.Remove(identity);
        }

        // Añadir al mapa nuevo
        if (!string.IsNullOrEmpty(mapaNuevo))
        {
            _mapasSucios.Add(mapaNuevo);
            if (!_porMapa.TryGetValue(mapaNuevo, out HashSet<NetworkIdentity> setNuevo))
            {
                setNuevo = new HashSet<NetworkIdentity>();
                _porMapa[mapaNuevo] = setNuevo;
            }
            setNuevo.Add(identity);
        }

        // Rebuild inmediato para la entidad que cambia
        NetworkServer.RebuildObservers(identity, false);

        // Marcar los mapas tocados para rebuild completo en LateUpdate
        MarcarMapaParaRebuildCompleto(mapaAnterior);
        MarcarMapaParaRebuildCompleto(mapaNuevo);
    }

    /// <summary>Marca un mapa para que el LateUpdate haga RebuildTodoEnMapa</summary>
    void MarcarMapaParaRebuildCompleto(string mapa)
    {
        if (!string.IsNullOrEmpty(mapa)) _mapasSucios.Add(mapa);
    }

    // ─────────────────────────────────────────
    // LateUpdate – procesa mapas sucios
    // ─────────────────────────────────────────

    [ServerCallback]
    void LateUpdate()
    {
        if (!NetworkServer.active) return;
        if (_mapasSucios.Count == 0) return;

        // Each rebuild scans every spawned entity, so several changes to one map in a frame cost a
        // single scan per map.
        foreach (string mapa in _mapasSucios)
            RebuildTodoEnMapa(mapa);

        // Cleared only after the loop, so nothing may add to the set while it is being iterated.
        _mapasSucios.Clear();
    }

    /// <summary>
    /// Reconstruye los observers de TODAS las entidades de un mapa.
    /// También actualiza el índice _porMapa con entidades activas.
    /// </summary>
    [ServerCallback]
    void RebuildTodoEnMapa(string mapa)
    {
        if (!NetworkServer.active) return;
        if (string.IsNullOrEmpty(mapa)) return;

        // Reconstruir índice desde el estado real de NetworkServer.spawned
        if (!_porMapa.TryGetValue(mapa, out HashSet<NetworkIdentity> setMapa))
        {
            setMapa = new HashSet<NetworkIdentity>();
            _porMapa[mapa] = setMapa;
        }

        // The index for this map is filled from the live spawned list, but entries that have left
        // the map are not removed here; only RegistrarCambio and OnDestroyed remove them.
        foreach (NetworkIdentity id in NetworkServer.spawned.Values)
        {
            if (id == null) continue;
            string m = MapaDe(id);
            if (!string.IsNullOrEmpty(m) && MapaRutas.MismoCodigo(m, mapa))
            {
                setMapa.Add(id);
                NetworkServer.RebuildObservers(id, false);
            }
        }

        // Limpiar entradas vacías del índice
        if (setMapa.Count == 0) _porMapa.Remove(mapa);
    }

    // ─────────────────────────────────────────
    // Callbacks Mirror – registro de entidades
    // ─────────────────────────────────────────

    /// <summary>
    /// Llamado por Mirror cuando una entidad hace Spawn en el servidor.
    /// Registramos en qué mapa está y lo marcamos para rebuild.
    /// </summary>
    [ServerCallback]
    public override void OnSpawned(NetworkIdentity identity)
    {
        if (!NetworkServer.active) return;

        string mapa = MapaDe(identity);
        if (string.IsNullOrEmpty(mapa)) return;

        if (!_porMapa.TryGetValue(mapa, out HashSet<NetworkIdentity> set))
        {
            set = new HashSet<NetworkIdentity>();
            _porMapa[mapa] = set;
        }
        set.Add(identity);

        _mapasSucios.Add(mapa);
    }

    /// <summary>
    /// Llamado por Mirror cuando una entidad se destruye en el servidor.
    /// </summary>
    [ServerCallback]
    public override void OnDestroyed(NetworkIdentity identity)
    {
        if (!NetworkServer.active) return;

        // The map is read at destruction time, so an entity whose map changed without notification
        // is not found in the set it was indexed under.
        string mapa = MapaDe(identity);
        if (string.IsNullOrEmpty(mapa)) return;

        if (_porMapa.TryGetValue(mapa, out HashSet<NetworkIdentity> set))
        {
            // Only a successful removal dirties the map, which avoids rebuilding for entities that
            // were never indexed.
            if (set.Remove(identity))
            {
                _mapasSucios.Add(mapa);
            }
        }
    }

    // ─────────────────────────────────────────
    // Filtro de observers
    // ─────────────────────────────────────────

    [ServerCallback]
    public override bool OnCheckObserver(NetworkIdentity identity, NetworkConnectionToClient newObserver)
    {
        if (!NetworkServer.active) return false;

        // A connection whose player object is not spawned yet sees nothing.
        if (newObserver?.identity == null) return false;

        // El propio jugador siempre debe ser su observer
        if (newObserver.identity == identity) return true;

        string mapaEntidad  = MapaDe(identity);
        string mapaObs      = MapaDe(newObserver.identity);

        // An observer with no resolvable map sees every entity; an entity with no map is seen only
        // by its owner or by such observers.
        if (string.IsNullOrEmpty(mapaObs)) return true;
        if (string.IsNullOrEmpty(mapaEntidad)) return false;

        return MapaRutas.MismoCodigo(mapaEntidad, mapaObs);
    }

    [ServerCallback]
    public override void OnRebuildObservers(NetworkIdentity identity, HashSet<NetworkConnectionToClient> newObservers)
    {
        if (!NetworkServer.active) return;

        string mapaEntidad = MapaDe(identity);

        // Mirror fills newObservers from this loop, so the rules here must match OnCheckObserver
        // or spawn-time and rebuild-time visibility would disagree.
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
        {
            if (conn?.identity == null) continue;

            if (conn.identity == identity)
            {
                newObservers.Add(conn);
                continue;
            }

            string mapaObs = MapaDe(conn.identity);

            if (string.IsNullOrEmpty(mapaObs))
            {
                newObservers.Add(conn);
                continue;
            }

            if (!string.IsNullOrEmpty(mapaEntidad) && MapaRutas.MismoCodigo(mapaEntidad, mapaObs))
                newObservers.Add(conn);
        }
    }
}
