using UnityEngine;
using Mirror;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.SceneManagement;

/// <summary>
/// Guarda los datos del jugador obtenidos en el login
/// y los sincroniza en red para que todos los clientes lo vean.
/// </summary>
public partial class JugadorDatos : NetworkBehaviour
{
    void OnAusenteCambiado(bool _, bool ausente)
    {
        var n = GetComponent<MostrarNombreEnPrefab>();
        if (n != null) n.RefrescarTextoPublico();
    }
    public bool QuiereVerseEnVision => _wantVisibleFade;

    [Command]
    public void CmdRefrescarIslaMapa(string mapa)
    {
        if (!NetworkServer.active) return;
        var v = NetworkServer.spawned.Values;
        foreach (var nb in v)
        {
            if (nb == null) continue;
            var t = nb.GetComponent("IslaMapaVisual");
            if (t == null) continue;
            var m = t.GetType().GetProperty("MapaCodigo");
            if (m == null || (string)m.GetValue(t) != mapa) continue;
            t.GetType().GetMethod("ForzarActualizarVisual")?.Invoke(t, null);
        }
    }

    [Command]
    public void CmdAplicarEstadoIsla(string mapa, string estadoJson)
    {
        if (!NetworkServer.active) return;
        var v = NetworkServer.spawned.Values;
        foreach (var nb in v)
        {
            if (nb == null) continue;
            var t = nb.GetComponent("IslaMapaVisual");
            if (t == null) continue;
            var m = t.GetType().GetProperty("MapaCodigo");
            if (m == null || (string)m.GetValue(t) != mapa) continue;
            t.GetType().GetMethod("AplicarEstadoJson")?.Invoke(t, new object[] { estadoJson });
        }
    }

    /// <summary>Actualiza el nivel máximo desbloqueado del jugador (solo sube).</summary>
    [Command]
    public void CmdActualizarNivelDesbloqueado(int nivel)
    {
        if (nivel <= 0) return;
        if (nivel > nivelDesbloqueado)
            nivelDesbloqueado = nivel;
    }

    public string NombreTablero()
    {
        // 1) Lo que tenga el nameplate sobre la cabeza
        var mp = GetComponent<MostrarNombreEnPrefab>();
        if (mp != null && !string.IsNullOrEmpty(mp.nombreJugador))
            return mp.nombreJugador;
        // 2) El SyncVar del usuario
        if (idUsuario > 0) return "#" + idUsuario;
        return "?";
    }

    // ===== AFK =====
    [Command]
    public void CmdAfkHeartbeat()
    {
        if (!NetworkServer.active) return;
    }

    [Command]
    public void CmdAfkIniciarDesafio(int codigo)
    {
        if (!NetworkServer.active) return;
        _afkDesafio = true;
    }

    [Server]
    private void ServidorTimeoutAfk()
    {
        if (!_afkDesafio) return;
        _afkDesafio = false;
        if (connectionToClient != null)
        {
            // El cliente no confirmó a tiempo o se fue: lo sacamos.
            connectionToClient.Disconnect();
        }
    }

    [Command]
    public void CmdAfkResponder(int codigo)
    {
        _afkDesafio = false;
        TargetAfkResultado(connectionToClient, true, "OK");
    }

    [Command]
    public void CmdAfkExpulsar()
    {
        if (!NetworkServer.active) return;
        if (connectionToClient != null) connectionToClient.Disconnect();
    }

    [TargetRpc]
    private void TargetAfkResultado(NetworkConnectionToClient target, bool ok, string code)
    {
    }

    [Command]
    public void CmdPosicionarTodos(string nombreMapa)
    => RpcPosicionarJugador(nombreMapa);

    [ClientRpc]
    void RpcPosicionarJugador(string nombreMapa)
    {
        transform.SetParent(GameObject.Find(nombreMapa).transform);
        transform.localPosition = Vector3.zero;
    }

    public void VerificarVisibilidadDeJugadores()
    {
        if (!isLocalPlayer) return;

        // Los bonos solo ven a quien está dentro.
        string miMapa = MapaEfectivo();
        bool miMapaBono = MapaRutas.EsMapaBono(miMapa);

        foreach (JugadorDatos jugador in todosLosJugadores)
        {
            if (jugador == null || jugador == this) continue; // Saltar a uno mismo explícitamente

            string mapaOtro = jugador.MapaEfectivo();

            // Si estoy en bono: no veo a nadie de afuera. Si el otro está en bono: no lo veo desde afuera.
            if (miMapaBono || MapaRutas.EsMapaBono(mapaOtro))
            {
                jugador.SetVisible(false, true);
                continue;
            }

            // Puede llegar mapaActual antes que idUsuario.
            // En ese estado no mostramos jugadores todavía.
            if (jugador.idUsuario <= 0)
            {
                jugador.SetVisible(false, true);
                continue;
            }
            if (string.IsNullOrEmpty(mapaOtro) || string.IsNullOrEmpty(miMapa))
            {
                jugador.SetVisible(false, true);
                continue;
            }

            // No usar "Contains" entre mapas: dentro_01 no debe opinar sobre
            // dentro_10, ni viceversa.
            if (!MapaRutas.MismoCodigo(mapaOtro, miMapa))
            {
                jugador.SetVisible(false, true);
                continue;
            }

            // Histéresis del anillo de visión: encender en _ON, no apagar salvo _OFF.
            bool inVision = NieblaVision.EstaEnVisionConHisteresis(jugador.transform.position, jugador._wantVisibleFade);
            jugador.SetVisible(inVision, !inVision);
        }
    }

    // Oculta/Muestra a este jugador.
    public void SetVisible(bool visible, bool inmediato = false)
    {
        // Un jugador hundido en combate no se muestra.
        var vida = GetComponent<JugadorVida>();
        if (vida != null && vida.EstaHundido) visible = false;
        _wantVisibleFade = visible;
        if (visible)
            GetComponent<JugadorDiseño>()?.IntentarCargarSiVisible(); // GLB solo si está a la vista
        RefrescarCacheVisibilidad(inmediato || !_visCacheInit);

        if (inmediato && !visible)
        {
            OcultarVisualYa();
            return;
        }
        if (inmediato && visible)
        {
            _fadeVis = 1f;
            var jdImg = GetComponent<JugadorDiseño>();
            bool ocultarCasco = jdImg != null && jdImg.OcultarSpriteCasco;
            if (jdImg != null && !jdImg.UsandoModelo3D) jdImg.IntentarCargarSiVisible();
            jdImg?.RestaurarTrasReaparecer();
            RefrescarCacheVisibilidad(true);
            VisionDifuminado.Aplicar(_rsCache, _csCache, 1f, ocultarCasco || jdImg != null && jdImg.OcultarSpriteCasco, EsSpriteCascoJugador);
            GetComponent<MostrarNombreEnPrefab>()?.SetNameplateVisible(true);
            _ultimoVisible = true;
        }
    }

    /// <summary>
    /// Caché de Renderers y Canvas hijos; se refresca como mucho cada 1.5 s
    /// salvo que se fuerce.
    /// </summary>
    private void RefrescarCacheVisibilidad(bool forzar = false)
    {
        if (!forzar && _visCacheInit && Time.unscaledTime < _proxRefreshVisCache)
            return;
        _proxRefreshVisCache = Time.unscaledTime + 1.5f;
        _rsCache = GetComponentsInChildren<Renderer>(true);
        _csCache = GetComponentsInChildren<Canvas>(true);
        _visCacheInit = true;
    }

    private void ApagarRenderersRapido()
    {
        if (_rsCache != null)
            for (int i = 0; i < _rsCache.Length; i++)
                if (_rsCache[i] != null) _rsCache[i].enabled = false;
        if (_csCache != null)
            for (int i = 0; i < _csCache.Length; i++)
                if (_csCache[i] != null) _csCache[i].enabled = false;
        GetComponent<JugadorDiseño>()?.SetModeloGlbActivo(false);
    }

    private void OcultarVisualYa()
    {
        _fadeVis = 0f;
        _wantVisibleFade = false;
        RefrescarCacheVisibilidad(true);
        var jdImg = GetComponent<JugadorDiseño>();
        bool ocultarCasco = jdImg != null && jdImg.OcultarSpriteCasco;
        VisionDifuminado.Aplicar(_rsCache, _csCache, 0f, ocultarCasco, EsSpriteCascoJugador);
        if (_rsCache != null)
            foreach (var r in _rsCache)
                if (r != null) r.enabled = false;
        if (_csCache != null)
            foreach (var c in _csCache)
                if (c != null) c.enabled = false;
        GetComponent<MostrarNombreEnPrefab>()?.SetNameplateVisible(false);
        GetComponent<AnilloMiBarco>()?.SetVisible(false);
        var ss = GetComponent<JugadorSeleccionable>();
        if (ss != null && ss.marcoSeleccion != null) ss.marcoSeleccion.SetActive(false);
        jdImg?.SetModeloGlbActivo(false);
        _ultimoVisible = false;
    }

    private void TickVisionFade()
    {
        if (!_wantVisibleFade)
        {
            if (Time.unscaledTime >= _proxRefreshVisCache)
            {
                OcultarVisualYa();
                return;
            }
            // Dentro del intervalo: solo se apagan los renderers cacheados.
            ApagarRenderersRapido();
            return;
        }
        float prev = _fadeVis;
        _fadeVis = VisionDifuminado.Avanzar(_fadeVis, _wantVisibleFade, Time.unscaledDeltaTime, 0.42f);
        if (Mathf.Abs(prev - _fadeVis) < 0.0005f && prev >= 0.999f) return;

        RefrescarCacheVisibilidad();

        var jd = GetComponent<JugadorDiseño>();
        bool hideCasco = jd != null && jd.OcultarSpriteCasco;
        bool wasVisible = _ultimoVisible;

        VisionDifuminado.Aplicar(_rsCache, _csCache, _fadeVis, hideCasco, EsSpriteCascoJugador);

        bool verNombre = _fadeVis > 0.2f;
        GetComponent<MostrarNombreEnPrefab>()?.SetNameplateVisible(verNombre);
        if (!verNombre)
            GetComponent<AnilloMiBarco>()?.SetVisible(false);

        bool nowFullyVisible = _fadeVis > 0.5f;
        if (nowFullyVisible && !wasVisible)
        {
            if (jd != null && !jd.UsandoModelo3D)
            {
                jd.IntentarCargarSiVisible();
                if (!jd.UsandoModelo3D) jd.RestaurarTrasReaparecer();
            }
            else jd?.RestaurarTrasReaparecer();
        }
        _ultimoVisible = nowFullyVisible;
    }

    /// <summary>Marca la caché de visibilidad como sucia para que se
    /// refresque en el próximo uso.</summary>
    public void MarcarCacheVisibilidadSucio()
    {
        _visCacheInit = false;
        _proxRefreshVisCache = 0f;
    }

    /// <summary>Indica si un SpriteRenderer es parte del casco del jugador:
    /// falso si él o algún padre es un overlay (barras, marcos, textos, efectos).</summary>
    private static bool EsSpriteCascoJugador(SpriteRenderer sr)
    {
        if (sr == null) return false;
        Transform t = sr.transform;
        while (t != null)
        {
            string n = t.name;
            // Excluir overlays que no son parte del casco.
            if (n.Contains("Canvas") || n.Contains("Barra") || n.Contains("Marco")
                || n.Contains("Circle") || n.Contains("Insignia") || n.Contains("Anillo")
                || n.Contains("Texto") || n.Contains("Rango")
                || n.Contains("BrilloVelocidad") || n.Contains("LootDestello") || n.Contains("LootHumo")
                || n.Contains("DestelloVelocidad") || n.Contains("EstelaVelocidad")
                || n.Contains("FuegoDanio") || n.Contains("DestelloReparacion")
                || n.Contains("CubiertasSlots"))
                return false;
            t = t.parent;
        }
        return true; // no es overlay → es un sprite del casco del jugador
    }

    /// <summary>Id estable del usuario en el servidor (SyncVar). 0 = no disponible aún.</summary>
    public int ObtenerID() => idUsuario;

    // ===== ORO =====

    /// <summary>Suma pel al jugador local.</summary>
    [TargetRpc]
    public void TargetSumarPel(NetworkConnection target, int pelExtra)
    {
        if (!isLocalPlayer) return;
        PanelOro.ModificarPel(pelExtra);
    }

    [TargetRpc]
    public void TargetSincronizarPelYElite(NetworkConnection target, int pelNuevo, int eliteNivel, int oroTotal, int expTotal, int vidaMaxElite)
    {
        if (!isLocalPlayer) return;
        PanelOro.ModificarPel(pelNuevo, true);
        if (oroTotal < PanelOro.pel) PanelOro.pel = oroTotal;
        PanelOro.ModificarPel(0);
        // Elite y XP también se sincronizan desde el servidor.
        var es = EliteProgreso.Instancia;
        if (es != null)
        {
            es.nivelEliteServidor = eliteNivel;
            es.expTotal = expTotal;
            es.vieneDelServidor = true;
        }
        PanelOro.expRestanteHasta = expTotal;
        PanelExpPublico.ModificarExp(0);
        PanelOroElite.SetEliteLogin(eliteNivel, oroTotal, vidaMaxElite, pelNuevo, enSesion: false);
        GameEconomía.ConectarSesionDesdeServidor(eliteNivel, oroTotal, pelNuevo, vidaMaxElite);
    }

    /// <summary>
    /// La misma cuenta abrió sesión en otro lado: a este jugador le toca irse.
    /// </summary>
    [TargetRpc]
    public void TargetSesionReemplazada(NetworkConnection target, string motivo)
    {
        if (!isLocalPlayer) return;
        var canvas = GameObject.Find("AuthCanvas_GENERATED");
        if (canvas != null) Object.Destroy(canvas);
        StartCoroutine(CerrarSesionLocalPorReemplazo());
    }

    /// <summary>
    /// Aviso al cliente sobre el ataque a una tortuga.
    /// Un solo aviso al cliente, sin spam en zona.
    /// </summary>
    [TargetRpc]
    private void TargetAvisoTortugaAtaque(NetworkConnection target)
    {
        if (!isLocalPlayer) return;
        var damage = DamageTextManager.Instance;
        Transform origen = transform;
        if (damage != null) damage.FloatingYellowText("¡Estabas atacando a esta tortuga!", origen);
    }

    /// <summary>
    /// Intento de viajar a un mapa que todavía no podés abrir.
    /// El servidor es el que manda; el cliente solo pinta el aviso y reembolsa
    /// el viaje.
    /// </summary>
    [TargetRpc]
    private void TargetAvisoNivelMapa(NetworkConnection target, string mensaje)
    {
        if (!isLocalPlayer || string.IsNullOrEmpty(mensaje)) return;
        // El viaje ya se había descontado: el dinero vuelve.
        Moneda.Gastar(-GameEconomía.CostoViaje);
        if (GestorChatGlobal.Instancia != null)
        {
            GestorChatGlobal.Instancia.MostrarMensajeSistemaLocal("<color=#FF4444>⚠</color> " + mensaje);
        }
        else if (DamageTextManager.Instance != null)
        {
            DamageTextManager.Instance.FloatingYellowText(mensaje, transform, 2f);
        }
    }

    /// <summary>Nivel desbloqueado del jugador: el SyncVar si ya llegó; si no,
    /// el nivel local del cliente; 1 por defecto.</summary>
    private int NivelDesdeRecursos()
    {
        if (nivelDesbloqueado > 0) return nivelDesbloqueado;
        if (isLocalPlayer) return MapaRutas.NivelJugadorLocal();
        return 1;
    }

    private IEnumerator CerrarSesionLocalPorReemplazo()
    {
        ConexionAutomatica.SalidaVoluntaria = true;
        RecursoCacheBoot.ReiniciarParaNuevaSesionCliente();
        // Ocultamos la barra de carga para que no quede pegada sobre la
        // pantalla de login.
        CargaMundoUI.Ocultar();
        yield return new WaitForSeconds(0.5f);
        if (NetworkManager.singleton != null && NetworkClient.isConnected)
            NetworkManager.singleton.StopClient();
        if (SceneManager.GetActiveScene().name != "login")
            SceneManager.LoadScene("login");
    }

    // ===== Entrada al mapa bono =====
    [Command]
    public void CmdEntrarMapaBono()
    {
        if (!NetworkServer.active) return;

        int nivel = NivelDesdeRecursos();
        // Sin el nivel mínimo no se entra al bono
        if (!MapaRutas.PuedeVerMapaBono(nivel))
        {
            string codigoActual = MapaEfectivo();
            bool estaEnBono = MapaRutas.EsMapaBono(codigoActual);
            if (string.IsNullOrEmpty(codigoActual)) codigoActual = MapaRutas.AliasMapaCanonico(MapaRutas.MapaPrimeraIsla);
            if (!estaEnBono) codigoActual = MapaRutas.AliasMapaCanonico(MapaRutas.MapaPrimeraIsla);
            var mensajeNivel = $"Necesitas nivel {MapaRutas.NivelMinimoMapaBono}.";
            ServidorSoltarAnclaMapa();
            if (NetworkServer.activeHost)
                ServidorAbortarAnclaMapaParaSalida();
            ServidorForzarLocalDentroMapa(MapasDesdeAdmin.Buscar(codigoActual), codigoActual);
            TargetRefrescarVistaMapa(connectionToClient, codigoActual);
            TargetAvisoNivelMapa(connectionToClient, mensajeNivel);
            Debug.LogWarning($"[SEGURIDAD] Castigo por escape de nivel {nivelDesbloqueado} intentando entrar a bono.");
            return;
        }

        int nivelImprecisoLocal = Mathf.Max(1, nivel - 1);
        bool coincideNivelLocal = isLocalPlayer && nivel >= MapaRutas.NivelMinimoMapaBono
            && (nivelDesbloqueado == nivel || nivelDesbloqueado == nivelImprecisoLocal);
        if (!coincideNivelLocal && nivel >= MapaRutas.NivelMinimoMapaBono)
            Debug.LogWarning($"[SEGURIDAD] Sin recursos de nivel para correlacionar entrada a bono ({nivel}); se permite por mapa validado.");

        string mapaBonoActual = MapaEfectivo();
        bool yaEstoyEnMapaBono = MapaRutas.EsMapaBono(mapaBonoActual);
        bool transicionPendiente = ConexionAutomatica.TransicionMapaEnCurso || SpawnZonaMapa.PendienteTransicionMapa;
        if (transicionPendiente || wasAddedOnce)
        {
            string destinoServidor = !string.IsNullOrEmpty(mapaActual) ? mapaActual : mapaBonoActual;
            Debug.LogWarning($"[SEGURIDAD] Orden a bono ignorada mientras sigue la transicion de mundo/mapa. " +
                $"origenServidor='{mapaBonoActual}', destinoServidor='{destinoServidor}'.");
            if (isLocalPlayer && !string.IsNullOrEmpty(destinoServidor))
                TargetRefrescarVistaMapa(connectionToClient, destinoServidor);
            return;
        }
        Transform mapaOrigen = transform.parent;
        string origenBono = "tiendaDelComodoro";
        if (mapaOrigen != null && !MapaRutas.EsMapaBono(mapaOrigen.name))
            origenBono = mapaOrigen.name;
        else if (!MapaRutas.EsMapaBono(mapaBonoActual) && !string.IsNullOrEmpty(mapaBonoActual))
            origenBono = mapaBonoActual;

        // Hay que estar en el mar o en el cielo; si no, se vuelve al sitio de partida.
        if (!EntradaBono.EnZonaTransporte(this))
        {
            ServidorSoltarAnclaMapa();
            if (NetworkServer.activeHost)
                ServidorAbortarAnclaMapaParaSalida();
            ServidorForzarLocalDentroMapa(MapasDesdeAdmin.Buscar(origenBono), origenBono);
            Debug.LogWarning("[SEGURIDAD] Intento de bono sin estar en mar ni cielo");
            return; // aborta la entrada
        }

        // Hay que estar cerca del supermercado del mapa de origen.
        if (!EntradaBono.CercaDeSupermercado(this))
        {
            string origenTexto = MapaRutas.TextoMapa(origenBono);
            ServidorSoltarAnclaMapa();
            if (NetworkServer.activeHost)
                ServidorAbortarAnclaMapaParaSalida();
            ServidorForzarLocalDentroMapa(MapasDesdeAdmin.Buscar(origenBono), origenBono);
            TargetRefrescarVistaMapa(connectionToClient, origenBono);
            TargetAvisoNivelMapa(connectionToClient,
                $"¡Arrancas cerca del supermercado de {origenTexto}!");
            Debug.LogWarning($"[SEGURIDAD] Bono a {MapaRutas.MapaSubmarinoDestino} sin estar cerca del supermercado de {origenTexto}");
            return; // se queda donde está
        }

        // No se puede entrar dos veces a la vez.
        if (EntradaBono.PendienteEn(mapaOrigen != null && mapaOrigen.name == "tiendaDelComodoro"
                ? (int?)null : null, MapaEfectivo()))
        {
            TargetAvisoNivelMapa(connectionToClient, "No puedes entrar dos veces a la vez.");
            return;
        }

        // Hay que haber ganado Shutterbug y Barril de ron hace poco.
        if (!CompetenciaFoto.CumplioHaceRato(this) || !CompetenciaBarril.CumplioHaceRato(this))
        {
            Debug.LogWarning("[SEGURIDAD] Entrada a bono sin haber ganado Shutterbug y Barril de ron");
            ServidorSoltarAnclaMapa();
            if (NetworkServer.activeHost)
                ServidorAbortarAnclaMapaParaSalida();
            ServidorForzarLocalDentroMapa(MapasDesdeAdmin.Buscar(origenBono), origenBono);
            TargetRefrescarVistaMapa(connectionToClient, origenBono);
            TargetAvisoNivelMapa(connectionToClient, "¡Tienes que ganar Shutterbug y Barril de ron otra vez antes de bucear!");
            return;
        }

        // El pago del viaje se descuenta AHORA al iniciar el buceo (no al ganar
        // las competencias).
        if (GestorMonedas.Instancia != null)
        {
            int costo = GameEconomía.CostoViaje;
            if (GestorMonedas.Instancia.GastarMonedas(this, costo))
            {
                Debug.Log($"[Server][Moneda] Jugador {gameObject.name} pago {costo} monedas por buceo.");
            }
            else
            {
                Debug.LogWarning($"[SEGURIDAD] Jugador {gameObject.name} intentó entrar a bono sin tener monedas.");
                ServidorSoltarAnclaMapa();
                if (NetworkServer.activeHost)
                    ServidorAbortarAnclaMapaParaSalida();
                ServidorForzarLocalDentroMapa(MapasDesdeAdmin.Buscar(origenBono), origenBono);
                TargetRefrescarVistaMapa(connectionToClient, origenBono);
                TargetAvisoNivelMapa(connectionToClient, "No tienes monedas suficientes para viajar.");
                return; // aborta la entrada
            }
        }

        // El jugador pasa al mapa submarino y se avisa a los clientes.
        mapaActual = MapaRutas.MapaSubmarinoDestino;
        SpawnZonaMapa.RacharTransicionMapa(this, false, false);
        SpawnZonaMapa.AcelerarOleadaParaClientesQueAcabanDeCambiarDeMapa(1.5f);

        Transform mapaGo = MapasDesdeAdmin.Buscar(MapaRutas.MapaSubmarinoDestino);
        ServidorActivarAnclaMapa(mapaGo, 6.5f);
        ServidorSoltarAnclaMapa();
        ServidorForzarLocalDentroMapa(mapaGo, MapaRutas.MapaSubmarinoDestino);

        // Se fija la posición en el mapa un momento mientras carga.
        ServidorIniciarLockPosMapa(mapaGo, Vector3.zero, 1.6f);
        TargetRefrescarBonoLocal(connectionToClient);
        Debug.Log($"[MAPA] Bono: {gameObject.name} entra a {MapaRutas.MapaSubmarinoDestino}");
    }

    private void LateUpdate()
    {
        if (!isServer) return;
        ServidorTickAnclaMapa();
    }

    [Server]
    void ServidorForzarLocalDentroMapa(Transform mapaGo, string codigoMapa)
    {
        if (!NetworkServer.active || mapaGo == null) return;
        if (transform.parent != mapaGo) transform.SetParent(mapaGo, false);

        Vector3 p = transform.localPosition;
        float lim = MapaRutas.EsMapaBono(codigoMapa) ? 48.8f : 48.8f; // límite del mapa (±48.8)
        bool invalida = float.IsNaN(p.x) || float.IsNaN(p.y);
        bool fueraDelNodo = Mathf.Abs(p.x) > lim + 8f || Mathf.Abs(p.y) > lim + 8f;
        if (invalida || fueraDelNodo)
        {
            p = MapaRutas.EsMapaBono(codigoMapa)
                ? SpawnZonaMapa.PosicionLocalAguaBono(mapaGo, codigoMapa, transform)
                : SpawnZonaMapa.PosicionLocalAgua(mapaGo, codigoMapa, transform);
            transform.localPosition = p;
            return;
        }
        // Arena bono: si quedó fuera del rect pero en coords razonables,
        // mejor volver al spawn del mapa que dejar al jugador en la isla anterior.
        if (MapaRutas.EsMapaBono(codigoMapa))
        {
            if (Mathf.Abs(p.x) > 24f || Mathf.Abs(p.y) > 24f)
            {
                p = SpawnZonaMapa.PosicionLocalAguaBono(mapaGo, codigoMapa, transform);
                transform.localPosition = p;
                return;
            }
        }
        p.x = Mathf.Clamp(p.x, -lim, lim);
        p.y = Mathf.Clamp(p.y, -lim, lim);
        p.z = 0f;
        transform.localPosition = p;
    }

    [Server]
    void ServidorActivarAnclaMapa(Transform mapaGo, float segundos = 8f)
    {
        if (!NetworkServer.active || mapaGo == null) return;
        if (transform.parent != mapaGo) transform.SetParent(mapaGo, false);
        _anclaMapaHasta = 0f;

        var ntb = GetComponent<NetworkTransformBase>();
        if (ntb != null && ntb.syncDirection != SyncDirection.ClientToServer)
            ntb.syncDirection = SyncDirection.ClientToServer;
    }

    [Server]
    void ServidorAbortarAnclaMapaParaSalida()
    {
        if (!NetworkServer.active) return;
        _anclaMapaHasta = 0f;
        var ntb = GetComponent<NetworkTransformBase>();
        if (ntb != null)
        {
            ntb.syncDirection = SyncDirection.ClientToServer;
            ntb.ResetState();
        }
    }

    [Server]
    public void ServidorSoltarAnclaMapa()
    {
        if (!NetworkServer.active) return;
        _anclaMapaHasta = 0f;
        // Re-habilitamos ClientToServer (el cliente manda su posicion al server).
        var ntb = GetComponent<NetworkTransformBase>();
        if (ntb != null
            && ntb.syncDirection != SyncDirection.ClientToServer)
        {
            ntb.syncDirection = SyncDirection.ClientToServer;
        }
    }

    [Server]
    void ServidorSoltarLockPosMapa()
    {
        if (!NetworkServer.active) return;
        _posMapaLockHasta = 0f;
        _posMapaLockPadre = null;
    }

    [Server]
    void ServidorIniciarLockPosMapa(Transform mapaGo, Vector3 local, float segundos)
    {
        if (!NetworkServer.active) return;
        _posMapaLockPadre = mapaGo;
        local.z = 0f;
        _posMapaLockLocal = local;
        _posMapaLockHasta = Time.realtimeSinceStartup + Mathf.Clamp(segundos, 0.35f, 3f);
        // NO cambiamos syncDirection aquí: el server re-aserta el lock en LateUpdate.
    }

    void ServidorTickAnclaMapa()
    {
        if (_anclaMapaHasta > 0f && Time.realtimeSinceStartup > _anclaMapaHasta)
            ServidorSoltarAnclaMapa();

        if (_posMapaLockHasta <= 0f) return;
        if (Time.realtimeSinceStartup > _posMapaLockHasta)
        {
            ServidorSoltarLockPosMapa();
            return;
        }
        if (_posMapaLockPadre == null) return;

        if (transform.parent != _posMapaLockPadre)
            transform.SetParent(_posMapaLockPadre, false);

        Vector3 actual = transform.localPosition;
        actual.z = 0f;
        if (Vector2.Distance(actual, _posMapaLockLocal) > 2.5f
            || float.IsNaN(actual.x) || float.IsNaN(actual.y)
            || Mathf.Abs(transform.position.x) > 80f || Mathf.Abs(transform.position.y) > 80f)
        {
            transform.localPosition = _posMapaLockLocal;
            var ntb = GetComponent<NetworkTransformBase>();
            if (ntb != null) ntb.ResetState();
        }
    }

    [TargetRpc]
    void TargetRefrescarVistaMapa(NetworkConnection target, string mapaDestino)
    {
        if (!isLocalPlayer || string.IsNullOrEmpty(mapaDestino)) return;
        StartCoroutine(CoRefrescarVistaMapaSolo(mapaDestino));
    }

    IEnumerator CoRefrescarVistaMapaSolo(string mapaDestino)
    {
        yield return null;
        yield return null;

        if (!MapaRutas.MismoCodigo(mapaActual, mapaDestino) && !string.IsNullOrEmpty(mapaActual) && !EsMapaPlaceholder(mapaActual))
            yield break;

        var gm = GameObject.Find("Mapas")?.GetComponent<GestorMapas>();
        gm?.ActivarMapa(mapaDestino);

        // Si el server me corrigió la posición, la cámara tiene que seguirme
        // a mí — no decirle que vuelva a la isla anterior.
        Camera.main?.GetComponent<CameraController>()?.ForzarSeguirJugador();

        VerificarVisibilidadDeJugadores();
        foreach (var npc in FindObjectsByType<NPCVisibilidad>(FindObjectsSortMode.None))
            npc?.ForzarVerificar();
        foreach (var nav in FindObjectsByType<VisibilidadPorVision>(FindObjectsSortMode.None))
            nav?.ForzarVerificar();

        var islas = TorreIsla.Todas;
        for (int i = 0; i < islas.Count; i++)
            islas[i]?.RefrescarGlbPorMapaActivo(mapaDestino);

        // Edificios GLB con IslaMapaVisual: se refrescan para el mapa destino.
        foreach (var isla in FindObjectsByType<IslaMapaVisual>(FindObjectsSortMode.None))
            isla?.RefrescarGlbPorMapaActivo(mapaDestino);

        yield return new WaitForSecondsRealtime(0.35f);
        if (!MapaRutas.MismoCodigo(mapaActual, mapaDestino)) yield break;

        gm?.ActivarMapa(mapaDestino);
        foreach (var npc in FindObjectsByType<NPCVisibilidad>(FindObjectsSortMode.None))
            npc?.ForzarVerificar();
        foreach (var nav in FindObjectsByType<VisibilidadPorVision>(FindObjectsSortMode.None))
            nav?.ForzarVerificar();
    }

    [Server]
    public void ServidorPrepararPosicionParaOleadaBono()
    {
        if (!NetworkServer.active) return;
        // Solo si el jugador está en un mapa bono.
        if (!MapaRutas.EsMapaBono(mapaActual)) return;

        Transform mapaGo = transform.parent;
        if (mapaGo == null || !MapaRutas.EsMapaBono(mapaGo.name))
            mapaGo = MapasDesdeAdmin.Buscar(mapaActual);
        if (mapaGo == null) return;

        if (transform.parent != mapaGo)
            transform.SetParent(mapaGo, false);

        Vector3 p = transform.localPosition;
        float lim = 47.8f; // límite del mapa 48.8; 1 u interior
        if (float.IsNaN(p.x) || float.IsNaN(p.y) || Mathf.Abs(p.x) > lim + 1f || Mathf.Abs(p.y) > lim + 1f)
        {
            p.x = Mathf.Clamp(p.x, -lim, lim);
            p.y = Mathf.Clamp(p.y, -lim, lim);
            if (float.IsNaN(p.x) || float.IsNaN(p.y)) p = Vector3.zero;
            p.z = 0f;
            transform.localPosition = p;
        }
        _anclaMapaHasta = 0f;
    }
}
