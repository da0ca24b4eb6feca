/*
 * Server commands and client RPCs of the player component. They pass island refresh and state
 * calls to spawned island visuals found by reflection, raise the unlocked level, keep an AFK
 * challenge flag and can disconnect the sender, and push currency, elite and experience totals to
 * the local client. They also end a replaced session, show notices and gate entry to the bonus
 * map. CmdEntrarMapaBono runs a chain of checks; most failures release the map anchor, force the
 * player back inside a fallback map, refresh the client view and send a notice through
 * TargetAvisoNivelMapa, which also refunds one travel cost on the client. Only when every check
 * and the coin charge pass does mapaActual switch to the underwater destination and the anchor and
 * position lock sequence run.
 */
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
    /// <summary>
    /// The component is looked up by the type name "IslaMapaVisual", and its "MapaCodigo" property
    /// and "ForzarActualizarVisual" method are found by reflection; objects lacking any of these
    /// are skipped.
    /// </summary>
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
            // The map comparison here is an exact, case-sensitive string match, not
            // MapaRutas.MismoCodigo.
            if (m == null || (string)m.GetValue(t) != mapa) continue;
            t.GetType().GetMethod("ForzarActualizarVisual")?.Invoke(t, null);
        }
    }

    [Command]
    public void CmdAplicarEstadoIsla(string mapa, string estadoJson)
    {
        if (!NetworkServer.active) return;
        // Unlike CmdRefrescarIslaMapa, state is applied only when the requested map matches the
        // sender's effective map under MapaRutas.MismoCodigo; the per-object match below is still
        // exact.
        if (string.IsNullOrEmpty(mapa) || !MapaRutas.MismoCodigo(MapaEfectivo(), mapa)) return;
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
        // Zero and negative values are ignored, and the level only rises: sending 4 after 6 leaves
        // 6.
        if (nivel <= 0) return;
        if (nivel > nivelDesbloqueado)
            nivelDesbloqueado = nivel;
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

    [Command]
    public void CmdAfkResponder(int codigo)
    {
        // Clears the flag set by CmdAfkIniciarDesafio and reports OK to the sender's connection.
        _afkDesafio = false;
        TargetAfkResultado(connectionToClient, true, "OK");
    }

    [Command]
    public void CmdAfkExpulsar()
    {
        if (!NetworkServer.active) return;
        // Only the connection that sent this command is dropped.
        if (connectionToClient != null) connectionToClient.Disconnect();
    }

    [TargetRpc]
    private void TargetAfkResultado(NetworkConnectionToClient target, bool ok, string code)
    {
    }

    /// <summary>
    /// Any call makes every client reparent this player under the GameObject named nombreMapa, at
    /// its local origin.
    /// </summary>
    [Command]
    public void CmdPosicionarTodos(string nombreMapa)
    => RpcPosicionarJugador(nombreMapa);

    [ClientRpc]
    void RpcPosicionarJugador(string nombreMapa)
    {
        transform.SetParent(GameObject.Find(nombreMapa).transform);
        transform.localPosition = Vector3.zero;
    }

    /// <summary>Id estable del usuario en el servidor (SyncVar). 0 = no disponible aún.</summary>
    public int ObtenerID() => idUsuario;

    // ===== ORO =====

    /// <summary>Suma pel al jugador local.</summary>
    [TargetRpc]
    public void TargetSumarPel(NetworkConnection target, int pelExtra)
    {
        // The target already routes to the owning client; this check also drops the call on any
        // other instance.
        if (!isLocalPlayer) return;
        PanelOro.ModificarPel(pelExtra);
    }

    [TargetRpc]
    public void TargetSincronizarPelYElite(NetworkConnection target, int pelNuevo, int eliteNivel, int oroTotal, int expTotal, int vidaMaxElite)
    {
        if (!isLocalPlayer) return;
        PanelOro.ModificarPel(pelNuevo, true);
        // Gold shown is capped at the server's total: a pel of 1200 with oroTotal 1000 becomes
        // 1000, and the following call applies a zero change after the cap.
        if (oroTotal < PanelOro.pel) PanelOro.pel = oroTotal;
        PanelOro.ModificarPel(0);
        // Elite y XP también se sincronizan desde el servidor.
        var es = EliteProgreso.Instancia;
        if (es != null)
        {
            // The elite singleton takes the server's level and total experience, and
            // vieneDelServidor marks them as server values.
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
        // The generated authentication canvas is destroyed, if present, before the coroutine
        // closes the local session.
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
        // Without a DamageTextManager instance nothing is shown.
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
        // Global chat is preferred; two-second floating text is the fallback.
        if (GestorChatGlobal.Instancia != null)
        {
            GestorChatGlobal.Instancia.MostrarMensajeSistemaLocal("<color=#FF4444>⚠</color> " + mensaje);
        }
        else if (DamageTextManager.Instance != null)
        {
            DamageTextManager.Instance.FloatingYellowText(mensaje, transform, 2f);
        }
    }

    // ===== Entrada al mapa bono =====
    [Command]
    public void CmdEntrarMapaBono()
    {
        if (!NetworkServer.active) return;

        // NivelDesdeRecursos gives the SyncVar level, else the local client's level when this is
        // the local player, else 1.
        int nivel = NivelDesdeRecursos();
        // Sin el nivel mínimo no se entra al bono
        if (!MapaRutas.PuedeVerMapaBono(nivel))
        {
            // A player already in a bonus map stays there; anyone else, or an empty effective map,
            // is sent to the canonical alias of the first island map.
            string codigoActual = MapaEfectivo();
            bool estaEnBono = MapaRutas.EsMapaBono(codigoActual);
            if (string.IsNullOrEmpty(codigoActual)) codigoActual = MapaRutas.AliasMapaCanonico(MapaRutas.MapaPrimeraIsla);
            if (!estaEnBono) codigoActual = MapaRutas.AliasMapaCanonico(MapaRutas.MapaPrimeraIsla);
            var mensajeNivel = $"Necesitas nivel {MapaRutas.NivelMinimoMapaBono}.";
            // Release the anchor, and on a host also abort the exit anchor, before forcing the
            // position; later rejections repeat this same order.
            ServidorSoltarAnclaMapa();
            if (NetworkServer.activeHost)
                ServidorAbortarAnclaMapaParaSalida();
            ServidorForzarLocalDentroMapa(MapasDesdeAdmin.Buscar(codigoActual), codigoActual);
            TargetRefrescarVistaMapa(connectionToClient, codigoActual);
            TargetAvisoNivelMapa(connectionToClient, mensajeNivel);
            Debug.LogWarning($"[SEGURIDAD] Castigo por escape de nivel {nivelDesbloqueado} intentando entrar a bono.");
            return;
        }

        // One level below also counts as a match, never below 1: nivel 7 matches nivelDesbloqueado
        // 7 or 6. A mismatch only logs and entry continues.
        int nivelImprecisoLocal = Mathf.Max(1, nivel - 1);
        bool coincideNivelLocal = isLocalPlayer && nivel >= MapaRutas.NivelMinimoMapaBono
            && (nivelDesbloqueado == nivel || nivelDesbloqueado == nivelImprecisoLocal);
        if (!coincideNivelLocal && nivel >= MapaRutas.NivelMinimoMapaBono)
            Debug.LogWarning($"[SEGURIDAD] Sin recursos de nivel para correlacionar entrada a bono ({nivel}); se permite por mapa validado.");

        string mapaBonoActual = MapaEfectivo();
        bool yaEstoyEnMapaBono = MapaRutas.EsMapaBono(mapaBonoActual);
        bool transicionPendiente = ConexionAutomatica.TransicionMapaEnCurso || SpawnZonaMapa.PendienteTransicionMapa;
        // During a pending world or map transition, or when wasAddedOnce is set, the order is
        // dropped. The view is refreshed to the server's map only for the local player.
        if (transicionPendiente || wasAddedOnce)
        {
            string destinoServidor = !string.IsNullOrEmpty(mapaActual) ? mapaActual : mapaBonoActual;
            Debug.LogWarning($"[SEGURIDAD] Orden a bono ignorada mientras sigue la transicion de mundo/mapa. " +
                $"origenServidor='{mapaBonoActual}', destinoServidor='{destinoServidor}'.");
            if (isLocalPlayer && !string.IsNullOrEmpty(destinoServidor))
                TargetRefrescarVistaMapa(connectionToClient, destinoServidor);
            return;
        }
        // Origin falls back in order: the parent map if it is not a bonus map, then the effective
        // map if it is non-empty and not a bonus map, then "tiendaDelComodoro".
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
            // Failing proximity sends the player back to the origin map with a notice naming it.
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
            // This rejection only sends the notice; position and anchor stay as they are.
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
            // The charge happens only when a GestorMonedas instance exists; without one, entry
            // continues uncharged.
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
        // mapaActual already holds the submarine map when the transition is marked, so later
        // checks see the new map.
        SpawnZonaMapa.RacharTransicionMapa(this, false, false);
        SpawnZonaMapa.AcelerarOleadaParaClientesQueAcabanDeCambiarDeMapa(1.5f);

        // Activating the anchor reparents the player to the destination first, so the release and
        // the forced local position apply inside the submarine map. The lock then holds the local
        // origin for 1.6 seconds.
        Transform mapaGo = MapasDesdeAdmin.Buscar(MapaRutas.MapaSubmarinoDestino);
        ServidorActivarAnclaMapa(mapaGo, 6.5f);
        ServidorSoltarAnclaMapa();
        ServidorForzarLocalDentroMapa(mapaGo, MapaRutas.MapaSubmarinoDestino);

        // Se fija la posición en el mapa un momento mientras carga.
        ServidorIniciarLockPosMapa(mapaGo, Vector3.zero, 1.6f);
        TargetRefrescarBonoLocal(connectionToClient);
        Debug.Log($"[MAPA] Bono: {gameObject.name} entra a {MapaRutas.MapaSubmarinoDestino}");
    }

    [Server]
    void ServidorActivarAnclaMapa(Transform mapaGo, float segundos = 8f)
    {
        // Reparenting with worldPositionStays false keeps the local coordinates in the new map.
        // _anclaMapaHasta is reset and sync direction returned to client authority.
        if (!NetworkServer.active || mapaGo == null) return;
        if (transform.parent != mapaGo) transform.SetParent(mapaGo, false);
        _anclaMapaHasta = 0f;

        var ntb = GetComponent<NetworkTransformBase>();
        if (ntb != null && ntb.syncDirection != SyncDirection.ClientToServer)
            ntb.syncDirection = SyncDirection.ClientToServer;
    }

    [TargetRpc]
    void TargetRefrescarVistaMapa(NetworkConnection target, string mapaDestino)
    {
        // Empty destinations are ignored; the view refresh runs as a coroutine on the local client
        // only.
        if (!isLocalPlayer || string.IsNullOrEmpty(mapaDestino)) return;
        StartCoroutine(CoRefrescarVistaMapaSolo(mapaDestino));
    }

}
