using UnityEngine;
using Mirror;
using UnityEngine.SceneManagement;
using TMPro;

public partial class JugadorDatos : NetworkBehaviour
{

    [Command]
    void CmdRefrescarIslaMapa(string mapa)
    {
        BeneficioMapaServicio.NotificarActualizacion(mapa);
    }

    [Command]
    void CmdAplicarEstadoIsla(string mapa, string estadoJson)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa) || string.IsNullOrEmpty(estadoJson))
            return;
        try
        {
            var raiz = SimpleJSON.JSON.Parse(estadoJson);
            if (raiz != null)
                IslaConquistaServicio.AplicarEstadoInmediato(mapa, raiz);
        }
        catch { }
    }

    [Command]
    void CmdActualizarNivelDesbloqueado(int nivel)
    {
        int nuevo = Mathf.Max(1, nivel);
        nivelDesbloqueado = nuevo;
        if (_nivelAnunciadoTablero <= 0)
        {
            _nivelAnunciadoTablero = nuevo;
            return;
        }
        if (nuevo <= _nivelAnunciadoTablero)
            return;
        _nivelAnunciadoTablero = nuevo;
        if (idUsuario > 0)
            TableroEventosRed.PublicarLevelUp(NombreTablero(), nuevo);
    }

    // ==========
    // SECCION  4 --- AFK CAPTCHA
    // ==========

    [Command(channel = Channels.Unreliable)]
    void CmdAfkHeartbeat()
    {
        _afkUltimaActividadServidor = Time.unscaledTime;
    }

    [Command]
    void CmdAfkIniciarDesafio(int codigo)
    {
        _afkCodigo = codigo;
        _afkDesafio = true;
        _afkHasta = Time.unscaledTime + 120f;
        _afkUltimaActividadServidor = Time.unscaledTime;
        CancelInvoke(nameof(ServidorTimeoutAfk));
        Invoke(nameof(ServidorTimeoutAfk), 122f);
    }

    [Command]
    void CmdAfkResponder(int codigo)
    {
        if (!_afkDesafio)
        {
            TargetAfkResultado(connectionToClient, false, "expired");
            return;
        }

        if (codigo != _afkCodigo)
        {
            TargetAfkResultado(connectionToClient, false, "wrong");
            return;
        }

        _afkDesafio = false;
        CancelInvoke(nameof(ServidorTimeoutAfk));
        _afkUltimaActividadServidor = Time.unscaledTime;
        TargetAfkResultado(connectionToClient, true, "");
    }

    [Command]
    void CmdAfkExpulsar()
    {
        _afkDesafio = false;
        CancelInvoke(nameof(ServidorTimeoutAfk));
        if (connectionToClient != null)
            connectionToClient.Disconnect();
    }

    [TargetRpc]
    void TargetAfkResultado(NetworkConnectionToClient target, bool ok, string code)
    {
        AfkCaptchaUI.Instance?.OnResultadoServidor(ok, code);
    }

    [Command]
    void CmdPosicionarTodos(string nombreMapa)
    {
        RpcPosicionarJugador(nombreMapa);
    }

    [ClientRpc]
    void RpcPosicionarJugador(string nombreMapa)
    {
        // Detener si no soy la instancia local
        if (!isLocalPlayer) return;
        StartCoroutine(ActivarMapaCuandoExista(nombreMapa));
    }

    // ==========
    // SECCION  6 --- RECOMENSAS POR RANGO 
    // ==========

    [TargetRpc]
    void TargetSumarPel(NetworkConnection target, int pelExtra)
    {
        if (pelExtra <= 0) return;
        if (SessionManager.instance != null)
            SessionManager.instance.pel += pelExtra;
        GuardadoTemporal.pel += pelExtra;
        SessionManager.NotificarClienteRecursosActualizados();
    }

    [TargetRpc]
    void TargetSincronizarPelYElite(NetworkConnection target, int pelNuevo, int eliteNivel,
        int oroTotal, int expTotal, int vidaMaxElite)
    {
        if (SessionManager.instance != null)
        {
            SessionManager.instance.pel = pelNuevo;
            if (oroTotal >= 0) SessionManager.instance.oro = oroTotal;
            if (expTotal >= 0) SessionManager.instance.exp = expTotal;
            if (vidaMaxElite > 0) SessionManager.instance.vidaMaxElite = vidaMaxElite;
        }

        GuardadoTemporal.pel = pelNuevo;
        GuardadoTemporal.elite = eliteNivel;
        if (vidaMaxElite > 0)
            GuardadoTemporal.vidaMaxElite = vidaMaxElite;
        SessionManager.NotificarClienteRecursosActualizados();
    }

    [TargetRpc]
    void TargetSesionReemplazada(NetworkConnection target, string motivo)
    {
        if (NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage(motivo);
        StartCoroutine(CerrarSesionLocalPorReemplazo());
    }

    [TargetRpc]
    void TargetAvisoTortugaAtaque(NetworkConnection target)
    {
        if (GestorMapas.instancia != null)
        {
            GestorMapas.instancia.AvisarPveBajoAtaque();
            return;
        }

        if (NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage("No puedes entrar a zona PvE bajo ataque.");
    }

    [TargetRpc]
    void TargetAvisoNivelMapa(NetworkConnection target, string mensaje)
    {
        if (NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage(mensaje);
    }

    // ==============
    // SECCION 7 --- MAPAS DE BONO Y HUD DE OLEADAS
    // ==============

    [Command]
    void CmdEntrarMapaBono()
    {
        if (MapaRutas.EsMapaBono(mapaActual)) return;

        JugadorVida vidaSiHundido = GetComponent<JugadorVida>();
        if (vidaSiHundido != null && (vidaSiHundido.EstaHundido || vidaSiHundido.EstaBajoAtaque()))
            return;

        if (idUsuario <= 0) return;

        string codigoBono = MapaBonoInstancia.CodigoPara(idUsuario);
        Transform zonaBono = MapaBonoInstancia.Asegurar(idUsuario);
        if (zonaBono == null) return;

        RpcAsegurarInstanciaBono(idUsuario);
       

        // --- antes de cambiar mapa ---
_mapaAntesBono = mapaActual;
_posAntesBonoLocal = transform.localPosition;   // esta posición es local al mapa PVE (hijo del Mapa Principal)
_posAntesBonoValida = true;

        mapaActual = codigoBono; 

        SpawnZonaMapa.ColocarEnAgua(transform, zonaBono, codigoBono);
        if (transform.parent != zonaBono)
        {
            Vector3 mundo = transform.localPosition;
            transform.SetParent(zonaBono, false);
            transform.localPosition = mundo;
        }
       
        transform.localPosition = SpawnZonaMapa.PosicionLocalAguaBono(zonaBono, codigoBono, transform);

        ServidorForzarLocalDentroMapa(zonaBono, codigoBono);
        _anclaMapaHasta = 0f;
        Vector3 pos = transform.localPosition;
        NetworkTransformBase nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
        {
            if (nt.syncDirection != SyncDirection.ClientToServer)
                nt.syncDirection = SyncDirection.ClientToServer;
            nt.ResetState();
        }
        ServidorIniciarLockPosMapa(zonaBono, pos, 1.2f);
        RpcActivarMapa(codigoBono, pos);
        if (connectionToClient != null)
            TargetSnapMapa(connectionToClient, codigoBono, pos, 1.2f);
        ServidorVerificarPosTrasCambioMapa(codigoBono);
        GameNetworkManager.RecordarMapaUsuario(idUsuario, _mapaAntesBono);

        StartCoroutine(CoOleadasTrasEntrarBono(zonaBono, codigoBono));
    }

    [TargetRpc]
    void TargetRefrescarVistaMapa(NetworkConnection target, string mapaDestino)
    {
        if (string.IsNullOrEmpty(mapaDestino)) return;
        StartCoroutine(CoRefrescarVistaMapaSolo(mapaDestino));
    }

    [ClientRpc]
    void RpcAnclaMapaNetworkTransform(bool anclar, Vector3 localPos, string codigoMapa)
    {
        NetworkTransformBase nt = GetComponent<NetworkTransformBase>();
        Transform zona = null;
        if (!string.IsNullOrEmpty(codigoMapa))
            zona = MapasDesdeAdmin.Buscar(codigoMapa);

        if (anclar && !string.IsNullOrEmpty(codigoMapa) &&
            MapaRutas.EsMapaBono(codigoMapa) && !MapaRutas.EsMapaBono(mapaActual))
            return;
        if (anclar && transform.parent != null &&
            !MapaRutas.EsMapaBono(transform.parent.name) && MapaRutas.EsMapaBono(codigoMapa))
            return;

        if (zona != null && transform.parent != zona)
            transform.SetParent(zona, false);

        if (nt != null)
            nt.syncDirection = SyncDirection.ClientToServer;
    }

    [Command]
    void CmdSalirMapaBonoHundido(string mapaDestino)
    {
        ServidorSalirMapaBono(mapaDestino);
    }

    [Command]
    void CmdSalirMapaBonoVoluntario()
    {
        ServidorSalirMapaBono("");
    }

    [TargetRpc]
    void TargetPedirPosMapa(NetworkConnection target, string codigoServidor, int gen,
                            string padreServidor, Vector3 localServidor, Vector3 mundoServidor)
    {
        Transform padreCli = transform.parent;
        string padreCliente = padreCli != null ? padreCli.name : "";
        Vector3 localCliente = transform.localPosition;
        float d = Vector2.Distance(localCliente, localServidor);
        if (d > 2f || !string.Equals(padreCliente, padreServidor, System.StringComparison.OrdinalIgnoreCase))
        {
            Debug.LogWarning($"[MapaSync] Desync mapa={codigoServidor} padreSrv='{padreServidor}' padreCli='{padreCliente}' " +
                             $"locSrv=({localServidor.x:F1},{localServidor.y:F1}) locCli=({localCliente.x:F1},{localCliente.y:F1}) " +
                             $"mundoSrv=({mundoServidor.x:F1},{mundoServidor.y:F1}) mundoCli=({transform.position.x:F1},{transform.position.y:F1}) d={d:F1}");
        }
        CmdReportarPosMapa(mapaActual, padreCliente, localCliente, gen);
    }

    [Command]
    void CmdReportarPosMapa(string codigoCliente, string padreCliente, Vector3 localCliente, int gen)
    {
        if (gen != _verifPosMapaGen) return;
        if (!MapaRutas.MismoCodigo(codigoCliente, mapaActual)) return;
        if (!string.IsNullOrEmpty(padreCliente) && !MapaRutas.MismoCodigo(padreCliente, mapaActual)) return;
        if (float.IsNaN(localCliente.x) || float.IsNaN(localCliente.y)) return;

        Transform zona = MapasDesdeAdmin.Buscar(mapaActual);
        if (zona == null) return;

        float lim = 49f - 0.2f;
        localCliente.x = Mathf.Clamp(localCliente.x, -lim, lim);
        localCliente.y = Mathf.Clamp(localCliente.y, -lim, lim);
        localCliente.z = 0f;

        bool padreMal = transform.parent != zona;
        float d = Vector2.Distance(transform.localPosition, localCliente);
        if (!padreMal && d <= 2f) return;

        Debug.LogWarning($"[MapaSync] Server corrige {name} mapa={mapaActual} padreMal={padreMal} " +
                         $"locSrv=({transform.localPosition.x:F1},{transform.localPosition.y:F1}) " +
                         $"locCli=({localCliente.x:F1},{localCliente.y:F1}) d={d:F1}");

        ServidorSoltarLockPosMapa();
        if (padreMal)
            transform.SetParent(zona, false);
        transform.localPosition = localCliente;

        NetworkTransformBase nt = GetComponent<NetworkTransformBase>();
        if (nt != null)
            nt.ResetState();

        if (connectionToClient != null)
            TargetMapaSyncCorregido(connectionToClient, d);
    }

    [TargetRpc]
    void TargetMapaSyncCorregido(NetworkConnection target, float d)
    {
        Debug.LogWarning($"[MapaSync] Servidor ajustó tu posición (diferencia {d:F1}u).");
    }

    [TargetRpc]
    void TargetSnapMapa(NetworkConnection target, string mapaDestino, Vector3 posLocal, float segundosSnap)
    {
        StartCoroutine(CoSnapMapa(mapaDestino, posLocal, segundosSnap));
    }

    [TargetRpc]
    void TargetForzarVistaTrasSalirBono(NetworkConnection target, string mapaDestino, Vector3 posLocal)
    {
        StartCoroutine(CoSnapMapa(mapaDestino, posLocal, 2f));
    }

    [ClientRpc]
    void RpcAsegurarInstanciaBono(int idUsuarioBono)
    {
        StartCoroutine(MapaBonoInstancia.CoAsegurar(idUsuarioBono));
    }

    
    [ClientRpc]
    void RpcDestruirInstanciaBono(int idUsuarioBono)
    {
        MapaBonoInstancia.DestruirParaUsuario(idUsuarioBono);
        if (isLocalPlayer)
        {
            if (!string.IsNullOrEmpty(mapaActual) && !MapaRutas.EsMapaBono(mapaActual))
            {
                GameObject mp = GameObject.Find("Mapas");
                mp?.GetComponent<GestorMapas>()?.ActivarMapa(mapaActual);
                Camera.main?.GetComponent<CameraController>()?.ForzarSeguirJugador();
                foreach (NPCVisibilidad npc in Object.FindObjectsByType<NPCVisibilidad>(FindObjectsSortMode.None))
                    npc?.ForzarVerificar();
                foreach (VisibilidadPorVision sign in Object.FindObjectsByType<VisibilidadPorVision>(FindObjectsSortMode.None))
                    sign?.ForzarVerificar();
            }
        }
    }

    [TargetRpc]
    void TargetMapaBonoHud(NetworkConnection target, int oleada, int enemigos, bool completado, string mensaje)
    {
        MapaBonoUI.Instance?.MostrarHudOleada(oleada, enemigos, mensaje);
        if (!string.IsNullOrEmpty(mensaje) && NotificationManager.instance != null)
            NotificationManager.instance.ShowMessage(mensaje);
    }
}
