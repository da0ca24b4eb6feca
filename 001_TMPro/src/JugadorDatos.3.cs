using System.Collections;
using UnityEngine;
using Mirror;

public partial class JugadorDatos : NetworkBehaviour
{
    [ClientRpc]
    private void RpcAnclaMapaNetworkTransform(bool anclar, Vector3 localPos, string codigoMapa)
    {
        CoAnclaMapaNetworkTransform(anclar, localPos, codigoMapa);
    }

    [Server]
    private IEnumerator CoOleadasTrasEntrarBono(Transform mapaGo, string destino)
    {
        // Waits two frames so the bonus map and the player's parenting are in place before waves
        // start.
        yield return null;
        yield return null;
        var bono = MapaBonoDesdeAdmin.Asegurar();
        bono?.ServidorEmpezarSiJugadorPresente(this, mapaGo);
    }

    [Command]
    public void CmdSalirMapaBonoHundido(string mapaDestino)
    {
        // A sink exit aimed at the map the player is already on, and not at a valid return map, is
        // redirected to the stored return map.
        if (!MapaRutas.EsMapaBonoRetorno(mapaDestino) && MapaRutas.CodigoPersistible(mapaDestino) == MapaRutas.CodigoPersistible(mapaActual))
        {
            mapaDestino = MapaDestinoRetornoBono();
        }
        ExitBonusMap(mapaDestino, abortarAnclaPrevia: true, returnReason: "sink");
    }

    [Command]
    public void CmdSalirMapaBonoVoluntario()
    {
        string mapaDestino = MapaDestinoRetornoBono();
        ExitBonusMap(mapaDestino, abortarAnclaPrevia: false, returnReason: "voluntary");
    }

    /// <summary>
    /// Fallback order: the preferred code, then the map stored before entering the bonus, then
    /// "Mapa_1_1". The result is never empty.
    /// </summary>
    private string MapaRetornoDesdeBono(string preferido = null)
    {
        string codigo = MapaRutas.CodigoPersistible(preferido);
        if (!string.IsNullOrEmpty(codigo))
            return codigo;
        codigo = MapaRutas.CodigoPersistible(_mapaAntesBono);
        if (!string.IsNullOrEmpty(codigo))
            return codigo;
        return "Mapa_1_1";
    }

    public string MapaRetornoPublicoDesdeBono(string preferido = null) => MapaRetornoDesdeBono(preferido);

    [Server]
    public void ServidorSalirMapaBono(string mapaDestino)
    {
        // Does nothing unless the player is currently in a bonus map.
        if (!MapaRutas.EsMapaBono(mapaActual))
            return;
        mapaDestino = MapaRetornoDesdeBono(mapaDestino);
        // Bonus instances are keyed by the user id.
        int idBono = idUsuario;
        MapaBonoOleadas.Asegurar()?.ServidorJugadorSalio(this);
        Transform mapaGo = MapasDesdeAdmin.Buscar(mapaDestino);
        if (mapaGo == null)
        {
            StartCoroutine(CoSalirMapaBonoCuandoExista(mapaDestino, idBono));
            return;
        }
        ServidorAplicarSalidaBono(mapaGo, mapaDestino, idBono);
    }

    [Server]
    private IEnumerator CoSalirMapaBonoCuandoExista(string mapaDestino, int idBono)
    {
        float t = 0f;
        Transform destino = MapasDesdeAdmin.Buscar(mapaDestino);
        // Polls for up to 14 s of scaled game time. If the map is still missing after that, the
        // exit goes through the bonus route derived from the instance id.
        while (destino == null && t < 14f)
        {
            yield return null;
            t += Time.deltaTime;
            destino = MapasDesdeAdmin.Buscar(mapaDestino);
        }
        if (destino != null)
            ServidorAplicarSalidaBono(destino, mapaDestino, idBono);
        else if (MapaRutas.EsMapaBono(mapaActual))
            ExitBonusMap(MapaRutas.MapaDesdeIdBono(MapaRutas.IdInstanciaDeCodigoBono(mapaActual)));
        else
            Debug.LogWarning($"[JugadorDatos] Bono sin salida: el mapa destino {mapaDestino} no cargó a tiempo; se deja la rescisión/reingreso pendiente al mapa real.");
    }

    [Server]
    private void ServidorAplicarSalidaBono(Transform mapaGo, string mapaDestino, int idBono)
    {
        ServidorAbortarAnclaMapaParaSalida();
        // Both checks read state that changes below: mapaActual is overwritten next, and
        // _posAntesBonoValida is cleared further down. Keep this line before both.
        bool returnCell = _posAntesBonoValida && MapaRutas.MismoCodigo(mapaDestino, _mapaAntesBono);
        mapaActual = mapaDestino;
        transform.SetParent(mapaGo, false);
        if (returnCell)
        {
            transform.localPosition = _posAntesBonoLocal;
        }
        else
        {
            SpawnZonaMapa.ColocarEnAgua(transform, mapaGo, mapaDestino);
            if (transform.parent != mapaGo)
                transform.SetParent(mapaGo, false);
            transform.localPosition = SpawnZonaMapa.PosicionLocalAgua(mapaGo, mapaDestino, transform);
        }
        // Cleared after use so a later exit does not reuse the cell saved before this bonus.
        _posAntesBonoValida = false;
        // The local position is forced into ±48.8 on x and y with z = 0. For example (60, -3, 2)
        // becomes (48.8, -3, 0).
        float lim = 48.8f;
        Vector3 pTp = transform.localPosition;
        // Mathf.Clamp does not remove NaN, so a NaN coordinate is replaced by a water position
        // before clamping.
        if (float.IsNaN(pTp.x) || float.IsNaN(pTp.y))
            pTp = SpawnZonaMapa.PosicionLocalAgua(mapaGo, mapaDestino, transform);
        pTp.x = Mathf.Clamp(pTp.x, -lim, lim);
        pTp.y = Mathf.Clamp(pTp.y, -lim, lim);
        pTp.z = 0f;
        transform.localPosition = pTp;
        _anclaMapaHasta = 0f;
        var nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
        {
            // The server takes authority before the reset, so the client cannot push back its old
            // bonus-map position.
            if (nt.syncDirection != SyncDirection.ServerToClient)
                nt.syncDirection = SyncDirection.ServerToClient;
            nt.ResetState();
        }
        GetComponent<ClickHandler>()?.DetenerMovimiento();
        // The position is locked for 0.55 s so that late movement cannot override the placement.
        ServidorIniciarLockPosMapa(mapaGo, pTp, 0.55f);
        RpcActivarMapa(mapaDestino, pTp);
        if (connectionToClient != null)
            TargetRefrescarVistaMapa(connectionToClient, mapaDestino);
        ServidorVerificarPosTrasCambioMapa(mapaDestino);

        // This is the code of the bonus instance being left. It is passed as the previous map for
        // interest management.
        string instDest = MapaBonoInstancia.CodigoPara(idBono);
        MapaInterestManagement.NotificarCambioMapa(netIdentity, instDest, mapaDestino);

        // Runs after this frame: syncDirection is reasserted and the anchor is released on
        // clients.
        StartCoroutine(CoSoltarAnclaTrasSalidaBono());
        // The instance is destroyed two frames later, so reparenting and the RPCs above go out
        // first.
        StartCoroutine(CoDestruirInstanciaBonoTrasSalida(idBono));
        StartCoroutine(CoInterestTrasCambioMapa(mapaDestino, instDest));
        // The destination is stored both in the database and in the manager's memory, so a
        // reconnect lands on the returned map.
        ActualizarMapaEnBD(mapaDestino, "salida_bono");
        GameNetworkManager.RecordarMapaUsuario(idUsuario, mapaDestino);
    }

    [Server]
    private IEnumerator CoInterestTrasCambioMapa(string mapaDestino, string mapaAnterior)
    {
        // Interest is re-notified on two later frames and the view refreshed once the overlay has
        // updated. A single notification in the same frame as the reparent may act on old state.
        yield return RutaMapaOverlay.CoActualizarJugador(this, mapaDestino);
        yield return null;
        MapaInterestManagement.NotificarCambioMapa(netIdentity, mapaAnterior, mapaDestino);
        yield return null;
        MapaInterestManagement.NotificarCambioMapa(netIdentity, mapaAnterior, mapaDestino);
        if (connectionToClient != null)
            TargetRefrescarVistaMapa(connectionToClient, mapaDestino);
        if (ColisionistasVivos.Activo)
            ColisionistasVivos.HazCambioMapaJugador(idUsuario, mapaDestino);
    }

    [Server]
    private void ServidorVerificarPosTrasCambioMapa(string mapaDestino)
    {
        // Each call bumps the generation. Earlier verification coroutines and late client reports
        // carry an older number and are dropped (see the checks after the yields and in
        // CmdReportarPosMapa).
        int gen = ++_verifPosMapaGen;
        StartCoroutine(CoVerificarPosTrasCambioMapa(mapaDestino, gen));
    }

    [Server]
    private IEnumerator CoVerificarPosTrasCambioMapa(string mapaDestino, int gen)
    {
        var targetSpawner = SpawnZonaMapa.ObtenerTargetServidor() ?? gameObject;
        var (directZone, _, _) = SpawnZonaMapa.ResolverSpawnZonaParaPoint(mapaDestino, targetSpawner.transform.position);
        ZonaMapaInfo? serverZone = RuntimeMapRuntimeService.Find(mapaDestino)?.FindZoneAtWorldPosition(targetSpawner.transform.position, directZone);
        if (directZone != null && !MapaRutas.EsMapaBono(mapaDestino) && directZone.PosicionEnAgua(transform.localPosition))
        {
            SpawnZonaMapa.ColocarEnAgua(transform, MapasDesdeAdmin.Buscar(mapaDestino), mapaDestino);
            Vector3 p = transform.localPosition;
            float lim = 48.8f;
            p.x = Mathf.Clamp(p.x, -lim, lim);
            p.y = Mathf.Clamp(p.y, -lim, lim);
            p.z = 0f;
            transform.localPosition = p;
            Debug.Log($"[Server] Reposición de spawn: {userName} fue llevado del suelo al agua en {mapaDestino}.");
        }
        else if (serverZone != null && !MapaRutas.EsMapaBono(mapaDestino) && !PosicionDentroZonaMapa(serverZone, WorldPosition))
        {
            SpawnZonaMapa.ColocarEnAgua(transform, MapasDesdeAdmin.Buscar(mapaDestino), mapaDestino);
            Vector3 p = transform.localPosition;
            float lim = 48.8f;
            p.x = Mathf.Clamp(p.x, -lim, lim);
            p.y = Mathf.Clamp(p.y, -lim, lim);
            p.z = 0f;
            transform.localPosition = p;
            Debug.Log($"[Server] Reposición de spawn: {userName} salió de la zona activa y fue llevado al agua en {mapaDestino}.");
        }
        yield return null;
        yield return RutaMapaOverlay.CoActualizarJugador(this, mapaDestino);
        // The overlay update and the frame wait can overlap a newer map change. If one started,
        // this pass stops so it cannot ask the client about an older map.
        if (gen != _verifPosMapaGen)
            yield break;
        targetSpawner = SpawnZonaMapa.ObtenerTargetServidor() ?? targetSpawner;
        (directZone, _, _) = SpawnZonaMapa.ResolverSpawnZonaParaPoint(mapaDestino, targetSpawner.transform.position);
        serverZone = RuntimeMapRuntimeService.Find(mapaDestino)?.FindZoneAtWorldPosition(targetSpawner.transform.position, directZone);
        // Drift means the player landed more than 0.35 units away from the saved cell on the same
        // map.
        bool drift = _posAntesBonoValida
            && MapaRutas.MismoCodigo(mapaDestino, _mapaAntesBono)
            && Vector3.Distance(transform.localPosition, _posAntesBonoLocal) > 0.35f;
        bool currentZone = serverZone != null;
        // Bonus maps skip the client query. Otherwise the client is asked for its own view when no
        // zone was resolved or the player drifted.
        if ((!currentZone || drift) && !MapaRutas.EsMapaBono(mapaDestino))
            TargetPedirPosMapa(connectionToClient, mapaDestino, gen, transform.parent != null ? transform.parent.name : "", transform.localPosition, transform.position);
    }

    [TargetRpc]
    private void TargetPedirPosMapa(NetworkConnection target, string codigoServidor, int gen, string padreServidor, Vector3 localServidor, Vector3 mundoServidor)
    {
        string codigoCliente = mapaActual;
        string padreCliente = transform.parent != null ? transform.parent.name : "";
        Vector3 localCliente = transform.localPosition;
        CmdReportarPosMapa(codigoCliente, padreCliente, localCliente, gen);
    }

    [Command]
    private void CmdReportarPosMapa(string codigoCliente, string padreCliente, Vector3 localCliente, int gen)
    {
        // The report answers a specific verification pass. If another map change has bumped the
        // generation since, the report describes a stale state and is ignored.
        if (gen != _verifPosMapaGen)
            return;

        Transform mapaGo = MapasDesdeAdmin.Buscar(mapaActual);
        if (mapaGo == null)
            return;

        string codCli = MapaRutas.NormalizarRuntime(codigoCliente);
        string codSrv = MapaRutas.NormalizarRuntime(mapaActual);
        var targetSpawner = SpawnZonaMapa.ObtenerTargetServidor() ?? gameObject;
        var (directServerZone, targetSrv, _, _, _) = SpawnZonaMapa.ResolverSpawnZonaParaCodigo(mapaActual, targetSpawner.transform.position);
        var runtimeMap = RuntimeMapRuntimeService.Find(mapaActual);
        var srvZones = runtimeMap?.Zonas == null
            ? new System.Collections.Generic.List<ZonaMapaInfo>()
            : new System.Collections.Generic.List<ZonaMapaInfo>(runtimeMap.Zonas);
        var serverZone = runtimeMap?.FindZoneAtWorldPosition(targetSpawner.transform.position, targetSrv);
        var (_, targetCli, _, _, _) = SpawnZonaMapa.ResolverSpawnZonaParaCodigo(mapaActual, SpawnZonaMapa.WorldDesdeLocalMapa(localCliente, mapaGo), true);
        var clientZone = runtimeMap?.FindZoneAtMapLocalPosition(localCliente, targetCli, true);
        string padreSrv = mapaGo.name;
        // Only a non-empty client code that matches the server's normalized code counts as the
        // same map.
        bool mismoComprado = !string.IsNullOrEmpty(codCli) && MapaRutas.MismoCodigo(codCli, codSrv);

        // The client believes it is on another map. Each early return below leaves the player
        // alone when some zone or purchase still matches the reported position.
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

            bool clienteOverlappingFisico = false;
            // Other colliders at the player's point count as a physical overlap. The player
            // itself, the map's own children and map walls are excluded.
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

            // Exact Vector3 equality, so the client's local position must map to the server's
            // world position, plus a matching parent name or code.
            bool clienteAncladoAMapaLocal = SpawnZonaMapa.WorldDesdeLocalMapa(localCliente, mapaGo) == transform.position
                && (padreCliente == mapaGo.name || MapaRutas.MismoCodigo(MapaRutas.NormalizarRuntime(padreCliente), codSrv));

            Vector3 local = transform.localPosition;
            // The clamp uses a tighter box of ±(47 − 0.45) = ±46.55. For example, x = 50 becomes
            // 46.55.
            float lim = 47f;
            float margen = 0.45f;
            if (float.IsNaN(local.x) || float.IsNaN(local.y))
            {
                local = SpawnZonaMapa.PosicionLocalAgua(mapaGo, mapaActual, transform);
                transform.localPosition = local;
            }
            local.x = Mathf.Clamp(local.x, -lim + margen, lim - margen);
            local.y = Mathf.Clamp(local.y, -lim + margen, lim - margen);
            local.z = 0f;
            // Vector3.zero tests the map centre: if the client's map code matches a zone at the
            // centre, nothing is moved.
            if (!string.IsNullOrEmpty(codCli)
                && PosicionCorrespondeZonaMapa(Vector3.zero, codCli, srvZones) != null)
                return;
            if (PosicionCorrespondeZonaMapa(local, codCli, srvZones) != null)
                return;
            // With a resolved spawn zone, the player is moved to water when overlapping, anchored
            // locally, inside a purchase, or when neither position is in water.
            if (directServerZone != null
                && (clienteOverlappingFisico
                    || clienteAncladoAMapaLocal
                    || runtimeMap.TryFindPurchaseCodeAtMapLocalPosition(local, out _, out _)
                    || (!directServerZone.PosicionEnAgua(local) && !directServerZone.PosicionEnAgua(localCliente))))
            {
                SpawnZonaMapa.ColocarEnAgua(transform, mapaGo, mapaActual);
                ServidorIndicarTeleportSnap(SpawnZonaMapa.CodigoMapaCompradoDeAguaZona(directServerZone, mapaActual));
                ServidorAplicarPadreYPos(mapaGo, transform.localPosition);
                ServidorMarcarUltimoMapaBD(mapaActual);
                Debug.LogWarning($"[Server] POS MAPA: {userName} estaba sin zona comprada en {mapaActual}; servidor lo movió al agua local={transform.localPosition:F1} world={transform.position:F1} zona={targetSrv?.name}");
                return;
            }
            if (serverZone != null)
            {
                // Zone lookup order: client code at the local position, then at the centre, then
                // the server zone's purchase code at both, and finally the zone already found.
                serverZone = PosicionCorrespondeZonaMapa(local, codCli, srvZones)
                    ?? PosicionCorrespondeZonaMapa(Vector3.zero, codCli, srvZones)
                    ?? PosicionCorrespondeZonaMapa(local, serverZone.codigoMapaComprado, srvZones)
                    ?? PosicionCorrespondeZonaMapa(Vector3.zero, serverZone.codigoMapaComprado, srvZones)
                    ?? serverZone;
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
                SpawnZonaMapa.ColocarEnAgua(transform, mapaGo, mapaActual);
                ServidorIndicarTeleportSnap(SpawnZonaMapa.CodigoMapaCompradoDeAguaZona(targetSrv, mapaActual));
                ServidorAplicarPadreYPos(mapaGo, transform.localPosition);
                ServidorMarcarUltimoMapaBD(mapaActual);
                Debug.LogWarning($"[Server] POS MAPA: {userName} no está en zona comprada de {mapaActual}; servidor lo movió al agua. Local={transform.localPosition:F1} World={transform.position:F1} zona={targetSrv?.name}");
            }
            return;
        }

        // Same-map branch: the server checks the parent name, the position offset and zone
        // membership.
        bool padreMal = false;
        if (!string.IsNullOrEmpty(padreCliente))
        {
            Transform cli = mapaGo.Find(padreCliente);
            bool esXHijoDelMapa = MapaRutas.MismoCodigo(MapaRutas.NormalizarRuntime(padreCliente), MapaRutas.NormalizarRuntime(padreSrv));
            if (cli == null && !esXHijoDelMapa)
                padreMal = true;
        }

        // This is the squared tolerance for sqrMagnitude, so it means 0.5 units.
        float tol2 = 0.5f * 0.5f;
        bool descentrado = (localCliente - transform.localPosition).sqrMagnitude > tol2;
        bool personajeFueraDeZonas = !padreMal && clientZone == null;

        if (padreMal || descentrado || personajeFueraDeZonas)
        {
            // The parent RPC and client resync are sent only when a new lock actually starts.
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
        StartCoroutine(CoSnapMapa(mapaDestino, posLocal, 2f));
        StartCoroutine(CoVerificarPosTrasTeleportBono(mapaDestino, _vistaMapaGen));
    }

    private IEnumerator CoSnapMapa(string mapaDestino, Vector3 posLocal, float segundosSnap)
    {
        if (string.IsNullOrEmpty(mapaDestino))
            yield break;

        int gen = _vistaMapaGen;
        // The snap window is limited to 0.4–3 s. A request of 10 s runs for 3 s.
        float segundos = Mathf.Clamp(segundosSnap, 0.4f, 3f);
        _snapMapaCodigo = mapaDestino;
        _snapMapaHasta = Time.realtimeSinceStartup + segundos;
        GetComponent<ClickHandler>()?.DetenerMovimiento();

        yield return MapasDesdeAdmin.AsegurarMapas();
        if (!SigueEnMapaSnap(mapaDestino, gen))
            yield break;
        if (MapasDesdeAdmin.Buscar(mapaDestino) == null)
            MapasDesdeAdmin.AsegurarMapaLocal(mapaDestino, null);

        Transform mapa = MapasDesdeAdmin.Buscar(mapaDestino);
        float t = 0f;
        // Waits at most 4 s of unscaled time, so a paused time scale cannot stall the wait.
        while (mapa == null && t < 4f)
        {
            yield return null;
            if (!SigueEnMapaSnap(mapaDestino, gen))
                yield break;
            t += Time.unscaledDeltaTime;
            mapa = MapasDesdeAdmin.Buscar(mapaDestino);
        }
        if (mapa == null || !SigueEnMapaSnap(mapaDestino, gen))
            yield break;
        // The snap is applied three times: now with the position, then after two frames and after
        // 0.4 s real time for parent and view only. Late transform sync cannot then leave the view
        // on the old map.
        AplicarSnapMapa(mapaDestino, mapa, posLocal, true);
        yield return null;
        yield return null;
        if (!SigueEnMapaSnap(mapaDestino, gen))
            yield break;
        AplicarSnapMapa(mapaDestino, MapasDesdeAdmin.Buscar(mapaDestino), posLocal, false);
        yield return new WaitForSecondsRealtime(0.4f);
        if (!SigueEnMapaSnap(mapaDestino, gen))
            yield break;
        AplicarSnapMapa(mapaDestino, MapasDesdeAdmin.Buscar(mapaDestino), posLocal, false);
    }

    private bool SigueEnMapaSnap(string mapaDestino, int genAlIniciar)
    {
        if (string.IsNullOrEmpty(mapaDestino))
            return false;
        // An empty or placeholder current map counts as still valid, since the real code may not
        // have arrived yet.
        if (string.IsNullOrEmpty(mapaActual) || EsMapaPlaceholder(mapaActual))
            return true;
        if (!MapaRutas.MismoCodigo(mapaActual, mapaDestino))
            return false;
        if (_vistaMapaGen != genAlIniciar && !MapaRutas.MismoCodigo(mapaActual, mapaDestino))
            return false;
        return true;
    }

    private void AplicarSnapMapa(string mapaDestino, Transform mapa, Vector3 posLocal, bool aplicarPosicion)
    {
        if (string.IsNullOrEmpty(mapaDestino))
            return;
        if (mapa == null)
            mapa = MapasDesdeAdmin.Buscar(mapaDestino);
        if (mapa == null)
            return;

        if (aplicarPosicion)
        {
            float lim = 48.8f;
            posLocal.x = Mathf.Clamp(posLocal.x, -lim, lim);
            posLocal.y = Mathf.Clamp(posLocal.y, -lim, lim);
            posLocal.z = 0f;

            transform.SetParent(mapa, false);
            transform.localPosition = posLocal;

            // If the world position lands beyond 80 on either axis after reparenting, the parent
            // and position are applied once more.
            if (Mathf.Abs(transform.position.x) > 80f || Mathf.Abs(transform.position.y) > 80f)
            {
                transform.SetParent(mapa, false);
                transform.localPosition = posLocal;
            }

            var nt = GetComponent<NetworkTransformBase>();
            if (nt != null)
            {
                if (nt.syncDirection != SyncDirection.ServerToClient)
                    nt.syncDirection = SyncDirection.ServerToClient;
                nt.ResetState();
            }

            GetComponent<ClickHandler>()?.DetenerMovimiento();
        }
        else if (transform.parent != mapa && MapaRutas.MismoCodigo(mapaActual, mapaDestino))
        {
            Vector3 pos = transform.localPosition;
            transform.SetParent(mapa, false);
            transform.localPosition = pos;
        }

        var gestor = GameObject.Find("Mapas")?.GetComponent<GestorMapas>();
        gestor?.ActivarMapa(mapaDestino);

        CameraController cam = Camera.main?.GetComponent<CameraController>();
        cam?.ForzarSeguirJugador();

        VerificarVisibilidadDeJugadores();

        foreach (var v in FindObjectsByType<NPCVisibilidad>(FindObjectsSortMode.None))
            v?.ForzarVerificar();
        foreach (var v in FindObjectsByType<VisibilidadPorVision>(FindObjectsSortMode.None))
            v?.ForzarVerificar();

        var torres = TorreIsla.Todas;
        for (int i = 0; i < torres.Count; i++)
            torres[i]?.RefrescarGlbPorMapaActivo(mapaDestino);
        var islasVisuales = FindObjectsByType<IslaMapaVisual>(FindObjectsSortMode.None);
        for (int i = 0; i < islasVisuales.Length; i++)
            islasVisuales[i]?.RefrescarGlbPorMapaActivo(mapaDestino);
    }

    [Server]
    private IEnumerator CoSoltarAnclaTrasSalidaBono()
    {
        // Waits one frame before re-asserting server authority, then one more before releasing the
        // anchor on clients.
        yield return null;
        var nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
        {
            nt.syncDirection = SyncDirection.ServerToClient;
            nt.ResetState();
        }
        yield return null;
        _anclaMapaHasta = 0f;
        RpcAnclaMapaNetworkTransform(false, transform.localPosition, mapaActual);
    }

    private IEnumerator CoDestruirInstanciaBonoTrasSalida(int idBono)
    {
        yield return null;
        yield return null;
        // The player is still parented under a bonus object while mapaActual names a normal map.
        // Out-of-range or NaN positions go to water; others keep their x and y with z = 0.
        if (transform.parent != null && MapaRutas.EsMapaBono(transform.parent.name) && !MapaRutas.EsMapaBono(mapaActual))
        {
            Transform mapa = MapasDesdeAdmin.Buscar(mapaActual);
            if (mapa != null && transform.parent != mapa)
            {
                transform.SetParent(mapa, false);
                Vector3 p = transform.localPosition;
                float lim = 48.8f;
                if (Mathf.Abs(p.x) > lim || Mathf.Abs(p.y) > lim || float.IsNaN(p.x) || float.IsNaN(p.y)
                    || Mathf.Abs(transform.position.x) > 80f || Mathf.Abs(transform.position.y) > 80f)
                {
                    p = SpawnZonaMapa.PosicionLocalAgua(mapa, mapaActual, transform);
                    transform.localPosition = p;
                }
                else
                {
                    p.z = 0f;
                    transform.localPosition = p;
                }
            }
        }
        RpcDestruirInstanciaBono(idBono);
        MapaBonoInstancia.DestruirParaUsuario(idBono);
    }

    [ClientRpc]
    private void RpcAsegurarInstanciaBono(int idUsuarioBono)
    {
        // If the stored map starts with "MapaBono_" (case-insensitive), it names the bonus to
        // prefabricate. Otherwise the current map is used.
        string mapaBono = _mapaAntesBono != null && _mapaAntesBono.StartsWith("MapaBono_", ignoreCase: true, null)
            ? MapaRutas.CodigoPersistible(_mapaAntesBono)
            : MapaRutas.CodigoPersistible(mapaActual);
        MapaBonoInstancia.Prefabricar(mapaBono, idUsuarioBono);
    }

    [ClientRpc]
    private void RpcDestruirInstanciaBono(int idUsuarioBono)
    {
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
        string codigoCmd = MapaRutas.CodigoPersistible(nuevoMapa);
        if (string.IsNullOrEmpty(codigoCmd))
            return;

        string usuarioBono = GameNetworkManager.UsuarioDeJugador(this);
        // A user with an active bonus entry who requests a bonus map goes to that entry's
        // instance.
        if (BonusMapService.TryGetForUser(usuarioBono, out MapaBonoEntry bono) && bono.IsActive() && MapaRutas.EsMapaBono(codigoCmd))
        {
            ConnectToBonusMap(bono.bonus_map_instance_id, posicionSalida, direccionSalida);
            return;
        }
        // Moving from one bonus map to another reuses the current instance id. Without an id, the
        // player goes to the main map.
        if (MapaRutas.EsMapaBono(mapaActual) && MapaRutas.EsMapaBono(codigoCmd))
        {
            string idInst = MapaRutas.IdInstanciaDeCodigoBono(mapaActual);
            if (!string.IsNullOrEmpty(idInst))
                ConnectToBonusMap(idInst, transform.localPosition, direccionSalida);
            else
                ConnectToMap(MapaRutas.MapaJugadorPrincipal(), posicionSalida, direccionSalida);
            return;
        }
        StartCoroutine(CoCambiarMapaServidor(nuevoMapa, direccionSalida, posicionSalida));
    }

    [Server]
    private void TeleportarPosicionMapa(Vector3 nuevaPos)
    {
        transform.position = nuevaPos;
        var nt = GetComponent<Mirror.NetworkTransformBase>();
        if (nt != null)
            nt.ServerTeleport(nuevaPos, transform.rotation);
        GetComponent<ClickHandler>()?.DetenerMovimiento();
    }

    public static Vector3 CalcularPosicionEntradaBordeLocal(string direccionSalida, Vector3 localOrigen)
    {
        // Null becomes empty, and case and whitespace are ignored.
        string dir = (direccionSalida ?? "").Trim().ToLowerInvariant();
        Vector3 p = localOrigen;
        float borde = 45.3f;
        // With no direction, the dominant axis of the exit point decides, and ties go vertical.
        // For example, (10, -20) gives "abajo" and an entry at y = 45.3.
        if (string.IsNullOrEmpty(dir) || dir == "traslado")
        {
            if (Mathf.Abs(p.y) >= Mathf.Abs(p.x))
                dir = p.y < 0f ? "abajo" : "arriba";
            else
                dir = p.x < 0f ? "izquierda" : "derecha";
        }
        switch (dir)
        {
            // The player enters on the opposite edge: leaving left places them at x = +45.3 on the
            // new map.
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

    public static Vector3 CalcularPosicionEntradaBorde(string direccionSalida, Vector3 posicionSalidaMundo, Transform mapaOrigen, Transform mapaDestino)
    {
        // Without an origin map, the world point is treated as already local. Without a
        // destination map, the local result is returned as is.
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
