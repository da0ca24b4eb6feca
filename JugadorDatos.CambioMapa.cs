/*
 * Handles a player's move from one map to another and the bonus-map messages sent to the owning
 * client. CmdCambiarMapa runs on the server: it rejects sunk players, requests inside the
 * cooldown, moves into a PvE zone while under attack, maps above the player's level, repeats of
 * the current map and exits that are not neighbours. It then reparents and places the player,
 * clamps the position and resets the network transform. Finally it informs clients, updates
 * interest management and saves the map. mapaActual, _proxCambioMapaServidor and _mapaPosRpcGen
 * carry state between these calls.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System;
using SimpleJSON;

public partial class JugadorDatos : NetworkBehaviour
{
    [TargetRpc]
    public void TargetMapaBonoHud(NetworkConnection target, int oleada, int maxOleadas, bool finalFase, string estado)
    {
        MapaBonoUI.Instance?.MostrarHudOleada(oleada, maxOleadas, estado, finalFase);
    }

    [TargetRpc]
    public void TargetMapaBonoLoot(NetworkConnection target, int oleada, int oro, int exp, int pel, int placas, int polvora, string mensaje, bool mapaCompletado)
    {
        if (SessionManager.instance != null)
        {
            // Only oro, exp and pel are added to the local session totals; placas and polvora are
            // only passed on to the loot display.
            SessionManager.instance.oro += oro;
            SessionManager.instance.exp += exp;
            SessionManager.instance.pel += pel;
            SessionManager.NotificarClienteRecursosActualizados();
        }
        MapaBonoUI.Instance?.MostrarLootOleada(oleada, oro, exp, pel, placas, polvora, mensaje);
        // When the map is completed, the HUD is called again with wave 0 of 0 and an empty state.
        if (mapaCompletado)
            MapaBonoUI.Instance?.MostrarHudOleada(0, 0, "");
    }

    [TargetRpc]
    public void TargetMapaBonoBuff(NetworkConnection target, string buffJson)
    {
        if (string.IsNullOrEmpty(buffJson)) return;
        // Any exception from parsing or applying the buff is caught and dropped, so a bad payload
        // changes nothing.
        try { SessionManager.AplicarBonoHpDesdeJson(JSON.Parse(buffJson)); } catch { }
    }

    /// <summary>Nivel desbloqueado del jugador: el SyncVar si ya llegó; si no,
    /// el nivel local del cliente; 1 por defecto.</summary>
    private int NivelDesdeRecursos()
    {
        if (nivelDesbloqueado > 0) return nivelDesbloqueado;
        if (isLocalPlayer) return MapaRutas.NivelJugadorLocal();
        return 1;
    }

    // Este método se ejecuta en el servidor cuando el jugador cambia de mapa
[Command]
public void CmdCambiarMapa(string nuevoMapa, string direccionSalida, Vector3 posicionSalida)
{
    JugadorVida vSv = GetComponent<JugadorVida>();
    if (vSv != null && vSv.EstaHundido) return;

    // Checked with unscaled time, so the cooldown ignores Time.timeScale; a rejected request does
    // not start a new cooldown, because it is only set further down.
    if (Time.unscaledTime < _proxCambioMapaServidor)
        return;

    if (vSv != null && vSv.EstaBajoAtaque() && MapaRutas.EsZonaPve(nuevoMapa))
    {
        TargetAvisoTortugaAtaque(connectionToClient);
        return;
    }

    int nivelJug = NivelDesdeRecursos();
    if (!MapaRutas.PuedeEntrar(nuevoMapa, nivelJug))
    {
        TargetAvisoNivelMapa(connectionToClient, MapaRutas.MensajeNivelInsuficiente(nuevoMapa));
        return;
    }

    // An empty target or the current map is a silent no-op.
    if (string.IsNullOrEmpty(nuevoMapa) || MapaRutas.MismoCodigo(mapaActual, nuevoMapa))
        return;

    string dir = (direccionSalida ?? "").Trim();
    bool porTraslado = string.Equals(dir, "traslado", StringComparison.OrdinalIgnoreCase);

    // A normal exit is accepted if the route table's destination for that direction matches the
    // requested map, or if the two maps are orthogonal neighbours; "traslado" skips both checks.
    if (!porTraslado)
    {
        string dirKey = dir.ToLowerInvariant();
        string destinoCorrecto = MapaRutas.Destino(mapaActual, dirKey);
        bool vecinoValido = !string.IsNullOrEmpty(destinoCorrecto)
                            && MapaRutas.MismoCodigo(destinoCorrecto, nuevoMapa);
        if (!vecinoValido && !MapaRutas.EsVecinoOrtogonal(mapaActual, nuevoMapa))
        {
            Debug.LogWarning($"CmdCambiarMapa rechazado: actual={mapaActual} dir={dir} nuevo={nuevoMapa} esperado={destinoCorrecto}");
            return;
        }
    }

    // Set only after every check has passed, so failed requests never block the next 2.75 seconds.
    _proxCambioMapaServidor = Time.unscaledTime + 2.75f;

    string mapaAnterior = mapaActual;
    mapaActual = nuevoMapa;

    Transform padreAnterior = MapasDesdeAdmin.Buscar(mapaAnterior);
    Transform padreNuevo = MapasDesdeAdmin.Buscar(nuevoMapa);

    Vector3 nuevaPos = transform.localPosition;

    if (porTraslado)
    {
        if (padreNuevo != null)
        {
            SpawnZonaMapa.ColocarEnAgua(transform, padreNuevo, nuevoMapa);
            nuevaPos = transform.localPosition;
        }
    }
    else
    {
        // If the player is not parented under the old map, its world position is converted into
        // that map's local space and clamped to ±49.8, so the edge calculation works in map units.
        Vector3 localSnap = transform.localPosition;
        if (padreAnterior != null && transform.parent != padreAnterior)
        {
            localSnap = padreAnterior.InverseTransformPoint(transform.position);
            const float lim = 49.8f;
            localSnap.x = Mathf.Clamp(localSnap.x, -lim, lim);
            localSnap.y = Mathf.Clamp(localSnap.y, -lim, lim);
        }

        nuevaPos = CalcularPosicionEntradaBordeLocal(direccionSalida, localSnap);

        if (padreNuevo != null)
        {
            transform.SetParent(padreNuevo, false);
            transform.localPosition = nuevaPos;
        }
    }

    // Both paths end here: the local position is clamped to ±48.8 and z is set to 0; if the new
    // map is not found, the current position is kept unchanged.
    if (padreNuevo != null)
    {
        const float limMap = 48.8f;
        nuevaPos = transform.localPosition;
        nuevaPos.x = Mathf.Clamp(nuevaPos.x, -limMap, limMap);
        nuevaPos.y = Mathf.Clamp(nuevaPos.y, -limMap, limMap);
        nuevaPos.z = 0f;
        transform.localPosition = nuevaPos;
    }
    else
    {
        nuevaPos = transform.localPosition;
    }

    var nt = GetComponent<NetworkTransformBase>();
    if (nt != null)
    {
        // Sync direction is forced to ClientToServer, and ResetState drops snapshots buffered from
        // before the jump.
        if (nt.syncDirection != SyncDirection.ClientToServer)
            nt.syncDirection = SyncDirection.ClientToServer;
        nt.ResetState();
    }

    if (padreNuevo != null)
        ServidorIniciarLockPosMapa(padreNuevo, nuevaPos, 0.55f);

    var clickHandler = GetComponent<ClickHandler>();
    clickHandler?.DetenerMovimiento();

    Debug.Log($"🧭 {name} cambió al mapa {nuevoMapa} desde {direccionSalida} ➜ local: {nuevaPos}");
    // All clients receive the map and position; only the owning connection gets the view refresh.
    RpcActivarMapa(nuevoMapa, nuevaPos);

    if (connectionToClient != null)
        TargetRefrescarVistaMapa(connectionToClient, nuevoMapa);

    StartCoroutine(CoInterestTrasCambioMapa(nuevoMapa, mapaAnterior));

    ServidorVerificarPosTrasCambioMapa(nuevoMapa);

    // On the server this branch is taken only for a host's own player, whose camera is forced to
    // follow it.
    if (isLocalPlayer)
    {
        CameraController cam = Camera.main != null ? Camera.main.GetComponent<CameraController>() : null;
        if (cam != null) cam.ForzarSeguirJugador();
    }

    ActualizarMapaEnBD(nuevoMapa, "cambio");
    GameNetworkManager.RecordarMapaUsuario(idUsuario, nuevoMapa);
}

    /// <summary>
    /// Mirrors an exit edge to the opposite edge of the new map. Example: leaving "derecha" at (46,
    /// 10) gives (-45.3, 10, 0). An empty or "traslado" direction is inferred from the larger axis,
    /// so (3, -20) becomes "abajo" and gives y = 45.3. An unknown direction leaves the point as it
    /// is, and the result is always clamped to ±48.8 with z = 0.
    /// </summary>
    public static Vector3 CalcularPosicionEntradaBordeLocal(string direccionSalida, Vector3 localOrigen)
    {
        string dir = (direccionSalida ?? "").Trim().ToLowerInvariant();
        Vector3 p = localOrigen;
        float borde = 45.3f;
        if (string.IsNullOrEmpty(dir) || dir == "traslado")
        {
            if (Mathf.Abs(p.y) >= Mathf.Abs(p.x))
                dir = p.y < 0f ? "abajo" : "arriba";
            else
                dir = p.x < 0f ? "izquierda" : "derecha";
        }
        switch (dir)
        {
            case "izquierda":
                p.x = borde;
                break;
            case "derecha":
                p.x = -borde;
                break;
            case "arriba":
                p.y = -borde;
                break;
            case "abajo":
                p.y = borde;
                break;
        }
        float lim = 48.8f;
        p.x = Mathf.Clamp(p.x, -lim, lim);
        p.y = Mathf.Clamp(p.y, -lim, lim);
        p.z = 0f;
        return p;
    }

    [Server]
    IEnumerator CoInterestTrasCambioMapa(string nuevoMapa, string mapaAnterior)
    {
        // Waits two frames before the first interest update; the second update after 0.35 real
        // seconds is skipped if the player has since moved to another map.
        yield return null;
        yield return null;
        var ni = netIdentity;
        if (ni == null) yield break;
        MapaInterestManagement.NotificarCambioMapa(ni, mapaAnterior, nuevoMapa);
        yield return new WaitForSecondsRealtime(0.35f);
        if (!MapaRutas.MismoCodigo(mapaActual, nuevoMapa)) yield break;
        var niTarde = netIdentity;
        if (niTarde == null) yield break;
        MapaInterestManagement.NotificarCambioMapa(niTarde, mapaAnterior, nuevoMapa);
    }

    [ClientRpc]
    void RpcActualizarPadre(string nombreMapa)
    {
        StartCoroutine(MapasDesdeAdmin.AsignarPadreCuandoExista(transform, nombreMapa, "Jugador"));
    }

    [ClientRpc]
    void RpcActivarMapa(string nombreMapa, Vector3 nuevaPos)
    {
        // Each RPC gets a higher generation number, which is passed to the coroutine together with
        // the map and position.
        int gen = ++_mapaPosRpcGen;
        StartCoroutine(ActivarMapaCuandoExista(nombreMapa, true, nuevaPos, gen));
    }
}
