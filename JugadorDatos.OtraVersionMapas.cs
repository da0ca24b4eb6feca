/*
 * Handles the player's movement between maps and bonus maps over Mirror, and relays bonus-map HUD,
 * loot and buff data to the owning client. Position checking is a round trip. The server sends
 * TargetPedirPosMapa with a generation number, and the client replies through CmdReportarPosMapa
 * with its own map code, parent and local position. The server drops replies from older
 * generations, then either moves the player into water or locks the position and forces the client
 * to resync. CmdCambiarMapa picks a bonus-instance connection, a main-map fallback or the normal
 * map-change coroutine.
 */
using System.Collections;
using UnityEngine;
using Mirror;

public partial class JugadorDatos : NetworkBehaviour
{
    [ClientRpc]
    private void RpcAnclaMapaNetworkTransform(bool anclar, Vector3 localPos, string codigoMapa)
    {
        // Runs on every client and passes the anchoring arguments unchanged to
        // CoAnclaMapaNetworkTransform.
        CoAnclaMapaNetworkTransform(anclar, localPos, codigoMapa);
    }

    [Command]
    public void CmdSalirMapaBonoHundido(string mapaDestino)
    {
        // If the destination is not a bonus return map and has the same persistable code as the
        // current map, the exit would land on the same map, so MapaDestinoRetornoBono supplies the
        // destination instead.
        if (!MapaRutas.EsMapaBonoRetorno(mapaDestino) && MapaRutas.CodigoPersistible(mapaDestino) == MapaRutas.CodigoPersistible(mapaActual))
        {
            mapaDestino = MapaDestinoRetornoBono();
        }
        // The sink exit passes abortarAnclaPrevia true; the voluntary exit passes false.
        ExitBonusMap(mapaDestino, abortarAnclaPrevia: true, returnReason: "sink");
    }

    [Command]
    public void CmdSalirMapaBonoVoluntario()
    {
        // A voluntary exit takes no client input, so the destination always comes from
        // MapaDestinoRetornoBono.
        string mapaDestino = MapaDestinoRetornoBono();
        ExitBonusMap(mapaDestino, abortarAnclaPrevia: false, returnReason: "voluntary");
    }

    [Server]
    private IEnumerator CoInterestTrasCambioMapa(string mapaDestino, string mapaAnterior)
    {
        // The overlay update finishes first, and the interest notification is then sent on two
        // later frames with identical arguments.
        yield return RutaMapaOverlay.CoActualizarJugador(this, mapaDestino);
        yield return null;
        MapaInterestManagement.NotificarCambioMapa(netIdentity, mapaAnterior, mapaDestino);
        yield return null;
        MapaInterestManagement.NotificarCambioMapa(netIdentity, mapaAnterior, mapaDestino);
        // The view refresh is sent only when the player has a client connection.
        if (connectionToClient != null)
            TargetRefrescarVistaMapa(connectionToClient, mapaDestino);
        // Live collision tracking hears about the map change only while ColisionistasVivos is
        // active.
        if (ColisionistasVivos.Activo)
            ColisionistasVivos.HazCambioMapaJugador(idUsuario, mapaDestino);
    }

    [TargetRpc]
    private void TargetPedirPosMapa(NetworkConnection target, string codigoServidor, int gen, string padreServidor, Vector3 localServidor, Vector3 mundoServidor)
    {
        // The server-side arguments are ignored. The client reports its own map code, parent name
        // (empty when unparented) and local position, and echoes gen so the server can match the
        // reply.
        string codigoCliente = mapaActual;
        string padreCliente = transform.parent != null ? transform.parent.name : "";
        Vector3 localCliente = transform.localPosition;
        CmdReportarPosMapa(codigoCliente, padreCliente, localCliente, gen);
    }

    [Command]
    private void CmdReportarPosMapa(string codigoCliente, string padreCliente, Vector3 localCliente, int gen)
    {
        // A reply is processed only if its generation matches the latest request. Replies to
        // superseded requests are dropped silently.
        if (gen != _verifPosMapaGen)
            return;

        Transform mapaGo = MapasDesdeAdmin.Buscar(mapaActual);
        if (mapaGo == null)
            return;

        string codCli = MapaRutas.NormalizarRuntime(codigoCliente);
        string codSrv = MapaRutas.NormalizarRuntime(mapaActual);
        // When the spawn system has no server target, the player's own GameObject is used as the
        // reference position.
        var targetSpawner = SpawnZonaMapa.ObtenerTargetServidor() ?? gameObject;
        var (directServerZone, targetSrv, _, _, _) = SpawnZonaMapa.ResolverSpawnZonaParaCodigo(mapaActual, targetSpawner.transform.position);
        var runtimeMap = RuntimeMapRuntimeService.Find(mapaActual);
        // Zones are copied into a new list, which is empty when there is no runtime map or it has
        // no zones.
        var srvZones = runtimeMap?.Zonas == null
            ? new System.Collections.Generic.List<ZonaMapaInfo>()
            : new System.Collections.Generic.List<ZonaMapaInfo>(runtimeMap.Zonas);
        var serverZone = runtimeMap?.FindZoneAtWorldPosition(targetSpawner.transform.position, targetSrv);
        var (_, targetCli, _, _, _) = SpawnZonaMapa.ResolverSpawnZonaParaCodigo(mapaActual, SpawnZonaMapa.WorldDesdeLocalMapa(localCliente, mapaGo), true);
        var clientZone = runtimeMap?.FindZoneAtMapLocalPosition(localCliente, targetCli, true);
        string padreSrv = mapaGo.name;
        // An empty client code counts as a disagreement, even if the server code is also empty.
        bool mismoComprado = !string.IsNullOrEmpty(codCli) && MapaRutas.MismoCodigo(codCli, codSrv);

        // Client and server disagree on the map. Several checks below leave the player untouched;
        // otherwise the player may be moved to water, and this branch always returns.
        if (!mismoComprado)
        {
            bool clienteEnZonaSinCompra = runtimeMap != null
                && runtimeMap.TryFindPurchaseCodeAtWorldPosition(
                    SpawnZonaMapa.WorldDesdeLocalMapa(localCliente, mapaGo),
                    out string codigoCompraLocal,
                    out _)
                && MapaRutas.MismoCodigo(codigoCompraLocal, codSrv);
            if (clienteEnZonaSinCompra)
                return;

            if (PosicionCorrespondeZonaMapa(targetSpawner.transform.position, targetSrv, srvZones) != null)
                return;

            bool clienteDentroDeAlgunaZona = ClienteDentroDeAlgunaZona(localCliente, targetCli, srvZones);
            if (clienteDentroDeAlgunaZona)
                return;

            // Looks for any collider under the player's world position other than the player
            // itself, the map or its children, and map walls.
            bool clienteOverlappingFisico = false;
            Collider2D[] hits = Physics2D.OverlapPointAll(transform.position);
            foreach (Collider2D h in hits)
            {
                if (h == null || h.gameObject == gameObject)
                    continue;
                if (h.transform == mapaGo || h.transform.IsChildOf(mapaGo))
                    continue;
                if (h.GetComponent<MapWallCollider>() != null)
                    continue;
                if (h.GetComponentInParent<MapWallCollider>() != null)
                    continue;
                clienteOverlappingFisico = true;
                break;
            }

            // The client counts as anchored only when its local position, converted to world,
            // exactly equals the server's world position, and its parent matches the map by name
            // or by normalized code.
            bool clienteAncladoAMapaLocal = SpawnZonaMapa.WorldDesdeLocalMapa(localCliente, mapaGo) == transform.position
                && (padreCliente == mapaGo.name || MapaRutas.MismoCodigo(MapaRutas.NormalizarRuntime(padreCliente), codSrv));

            Vector3 local = transform.localPosition;
            // The limits clamp x and y to ±46.55 (47 − 0.45); for example, x = 50 becomes 46.55.
            // The clamped copy is used only for the checks below and is not written back to the
            // transform.
            float lim = 47f;
            float margen = 0.45f;
            // A NaN local position is replaced by the map's water position and applied to the
            // transform before clamping.
            if (float.IsNaN(local.x) || float.IsNaN(local.y))
            {
                local = SpawnZonaMapa.PosicionLocalAgua(mapaGo, mapaActual, transform);
                transform.localPosition = local;
            }
            local.x = Mathf.Clamp(local.x, -lim + margen, lim - margen);
            local.y = Mathf.Clamp(local.y, -lim + margen, lim - margen);
            local.z = 0f;
            if (!string.IsNullOrEmpty(codCli)
                && PosicionCorrespondeZonaMapa(Vector3.zero, codCli, srvZones) != null)
                return;
            if (PosicionCorrespondeZonaMapa(local, codCli, srvZones) != null)
                return;
            // With a directly resolved server zone, the player is relocated if they physically
            // overlap something, are anchored locally, stand on a purchase code, or neither the
            // server nor the client position is in water.
            if (directServerZone != null
                && (clienteOverlappingFisico
                    || clienteAncladoAMapaLocal
                    || runtimeMap.TryFindPurchaseCodeAtMapLocalPosition(local, out _, out _)
                    || (!directServerZone.PosicionEnAgua(local) && !directServerZone.PosicionEnAgua(localCliente))))
            {
                // Relocation order: place in water, tell the client to snap, apply parent and
                // position, then persist the map as the last one visited.
                SpawnZonaMapa.ColocarEnAgua(transform, mapaGo, mapaActual);
                ServidorIndicarTeleportSnap(SpawnZonaMapa.CodigoMapaCompradoDeAguaZona(directServerZone, mapaActual));
                ServidorAplicarPadreYPos(mapaGo, transform.localPosition);
                ServidorMarcarUltimoMapaBD(mapaActual);
                Debug.LogWarning($"[Server] POS MAPA: {userName} estaba sin zona comprada en {mapaActual}; servidor lo movió al agua local={transform.localPosition:F1} world={transform.position:F1} zona={targetSrv?.name}");
                return;
            }
            if (serverZone != null)
            {
                // The fallback chain tries the client code at the clamped position and then at the
                // map origin, then the zone's own purchase code in the same order, and finally
                // keeps the zone found earlier.
                serverZone = PosicionCorrespondeZonaMapa(local, codCli, srvZones)
                    ?? PosicionCorrespondeZonaMapa(Vector3.zero, codCli, srvZones)
                    ?? PosicionCorrespondeZonaMapa(local, serverZone.codigoMapaComprado, srvZones)
                    ?? PosicionCorrespondeZonaMapa(Vector3.zero, serverZone.codigoMapaComprado, srvZones)
                    ?? serverZone;
                // Relocation happens only when neither the clamped position nor the map origin
                // lies inside the chosen zone.
                if (!PosicionDentroZonaMapa(serverZone, local) && !PosicionDentroZonaMapa(serverZone, Vector3.zero))
                {
                    SpawnZonaMapa.ColocarEnAgua(transform, mapaGo, mapaActual);
                    ServidorIndicarTeleportSnap(SpawnZonaMapa.CodigoMapaCompradoDeAguaZona(serverZone, mapaActual));
                    ServidorAplicarPadreYPos(mapaGo, transform.localPosition);
                    ServidorMarcarUltimoMapaBD(mapaActual);
                    Debug.LogWarning($"[Server] POS MAPA: {userName} salió de su zona comprada en {mapaActual}; servidor lo llevó al agua/centro con compra. Local={transform.localPosition:F1} World={transform.position:F1} zona={serverZone?.name} serverLocal={local:F1}");
                }
            }
            else if (runtimeMap == null || !runtimeMap.TryFindPurchaseCodeAtMapLocalPosition(local, out _, out _))
            {
                // There is no server zone and no purchase code at the clamped position (or no
                // runtime map at all), so the player goes to water using the target spawn zone's
                // code.
                SpawnZonaMapa.ColocarEnAgua(transform, mapaGo, mapaActual);
                ServidorIndicarTeleportSnap(SpawnZonaMapa.CodigoMapaCompradoDeAguaZona(targetSrv, mapaActual));
                ServidorAplicarPadreYPos(mapaGo, transform.localPosition);
                ServidorMarcarUltimoMapaBD(mapaActual);
                Debug.LogWarning($"[Server] POS MAPA: {userName} no está en zona comprada de {mapaActual}; servidor lo movió al agua. Local={transform.localPosition:F1} World={transform.position:F1} zona={targetSrv?.name}");
            }
            return;
        }

        // The codes agree. A correction is triggered by a wrong parent, drift from the server, or
        // a position outside every zone.
        bool padreMal = false;
        if (!string.IsNullOrEmpty(padreCliente))
        {
            // The parent is wrong only when it is neither a child of the map with that name nor
            // the map itself by normalized code.
            Transform cli = mapaGo.Find(padreCliente);
            bool esXHijoDelMapa = MapaRutas.MismoCodigo(MapaRutas.NormalizarRuntime(padreCliente), MapaRutas.NormalizarRuntime(padreSrv));
            if (cli == null && !esXHijoDelMapa)
                padreMal = true;
        }

        // The threshold is 0.25 in squared units. For example, a difference of (0.4, 0.4) gives
        // 0.32, so the player counts as off-center.
        float tol2 = 0.5f * 0.5f;
        bool descentrado = (localCliente - transform.localPosition).sqrMagnitude > tol2;
        // Being outside all zones counts only when the parent is valid, so a bad parent is not
        // counted twice.
        bool personajeFueraDeZonas = !padreMal && clientZone == null;

        if (padreMal || descentrado || personajeFueraDeZonas)
        {
            // Correction messages are sent only if the position lock actually starts.
            if (ServidorIniciarLockPosMapa(mapaGo, transform.localPosition))
            {
                RpcActualizarPadre(mapaActual);
                TargetMapaSyncCorregido(connectionToClient, SegLockMapa);
            }
        }
    }

    [TargetRpc]
    private void TargetMapaSyncCorregido(NetworkConnection target, float d)
    {
        // The client resynchronizes its transform, then snaps for 0.5 s to its own current local
        // position; the duration argument is not used.
        ForzarResyncTransform();
        StartCoroutine(CoSnapMapa(mapaActual, transform.localPosition, 0.5f));
    }

    [TargetRpc]
    private void TargetSnapMapa(NetworkConnection target, string mapaDestino, Vector3 posLocal, float segundosSnap)
    {
        StartCoroutine(CoSnapMapa(mapaDestino, posLocal, segundosSnap));
    }

    [TargetRpc]
    private void TargetForzarVistaTrasSalirBono(NetworkConnection target, string mapaDestino, Vector3 posLocal)
    {
        // A bonus exit uses a longer 2-second snap and starts a position check tied to the current
        // view generation.
        StartCoroutine(CoSnapMapa(mapaDestino, posLocal, 2f));
        StartCoroutine(CoVerificarPosTrasTeleportBono(mapaDestino, _vistaMapaGen));
    }

    [ClientRpc]
    private void RpcAsegurarInstanciaBono(int idUsuarioBono)
    {
        // If the previous map code starts with "MapaBono_" (ignoring case), the instance is built
        // from it; otherwise it is built from the current map.
        string mapaBono = _mapaAntesBono != null && _mapaAntesBono.StartsWith("MapaBono_", ignoreCase: true, null)
            ? MapaRutas.CodigoPersistible(_mapaAntesBono)
            : MapaRutas.CodigoPersistible(mapaActual);
        MapaBonoInstancia.Prefabricar(mapaBono, idUsuarioBono);
    }

    [ClientRpc]
    private void RpcDestruirInstanciaBono(int idUsuarioBono)
    {
        // Clients with no instance for this user do nothing.
        GameObject inst = MapaBonoInstancia.Buscar(idUsuarioBono);
        if (inst != null)
            Destroy(inst);
    }

    [TargetRpc]
    public void TargetMapaBonoHud(NetworkConnection target, int oleada, int enemigos, bool completado, string mensaje)
    {
        MapaBonoCanvasRuntime.Actualizar(oleada, enemigos, completado, mensaje);
    }

    [TargetRpc]
    public void TargetMapaBonoLoot(NetworkConnection target, int oleada, int oro, int exp, int pel, int placas, int polvora, string mensaje, bool mapaCompletado)
    {
        MapaBonoRewardLogs.RegistrarTargetLoot(oleada, oro, exp, pel, placas, polvora, mensaje, mapaCompletado);
    }

    [TargetRpc]
    public void TargetMapaBonoBuff(NetworkConnection target, string buffJson)
    {
        MapaBonoRewardLogs.RegistrarJson(buffJson);
    }

    [Command]
    public void CmdCambiarMapa(string nuevoMapa, string direccionSalida, Vector3 posicionSalida)
    {
        // An empty persistable code aborts the command.
        string codigoCmd = MapaRutas.CodigoPersistible(nuevoMapa);
        if (string.IsNullOrEmpty(codigoCmd))
            return;

        string usuarioBono = GameNetworkManager.UsuarioDeJugador(this);
        // If the user has an active bonus entry and the target is a bonus map, the player joins
        // that instance at the client-given exit position.
        if (BonusMapService.TryGetForUser(usuarioBono, out MapaBonoEntry bono) && bono.IsActive() && MapaRutas.EsMapaBono(codigoCmd))
        {
            ConnectToBonusMap(bono.bonus_map_instance_id, posicionSalida, direccionSalida);
            return;
        }
        // A move from a bonus map to a bonus map without an active entry reuses the current
        // instance id at the current local position. Without an id, the player is sent to the main
        // map.
        if (MapaRutas.EsMapaBono(mapaActual) && MapaRutas.EsMapaBono(codigoCmd))
        {
            string idInst = MapaRutas.IdInstanciaDeCodigoBono(mapaActual);
            if (!string.IsNullOrEmpty(idInst))
                ConnectToBonusMap(idInst, transform.localPosition, direccionSalida);
            else
                ConnectToMap(MapaRutas.MapaJugadorPrincipal(), posicionSalida, direccionSalida);
            return;
        }
        // Any other case runs the normal server map-change coroutine.
        StartCoroutine(CoCambiarMapaServidor(nuevoMapa, direccionSalida, posicionSalida));
    }

    [Server]
    private void TeleportarPosicionMapa(Vector3 nuevaPos)
    {
        // The transform is set directly, and also through ServerTeleport when a
        // NetworkTransformBase is present, so the network transform does not treat the jump as
        // normal movement. Click-driven movement is then stopped.
        transform.position = nuevaPos;
        var nt = GetComponent<Mirror.NetworkTransformBase>();
        if (nt != null)
            nt.ServerTeleport(nuevaPos, transform.rotation);
        GetComponent<ClickHandler>()?.DetenerMovimiento();
    }

    public static Vector3 CalcularPosicionEntradaBorde(string direccionSalida, Vector3 posicionSalidaMundo, Transform mapaOrigen, Transform mapaDestino)
    {
        // The exit point is converted into the origin map's local space, adjusted by
        // CalcularPosicionEntradaBordeLocal, then converted into the destination's world space. A
        // null origin treats the point as already local, and a null destination returns the local
        // result.
        Vector3 local = mapaOrigen != null ? mapaOrigen.InverseTransformPoint(posicionSalidaMundo) : posicionSalidaMundo;
        local = CalcularPosicionEntradaBordeLocal(direccionSalida, local);
        if (mapaDestino != null)
            return mapaDestino.TransformPoint(local);
        return local;
    }

    [ClientRpc]
    private void RpcActualizarPadre(string nombreMapa)
    {
    }

    [ClientRpc]
    private void RpcActivarMapa(string nombreMapa, Vector3 nuevaPos)
    {
    }
}
