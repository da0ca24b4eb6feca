/*
 * Server-side Mirror commands for one player object. The join command records identity and stats,
 * picks a map, sets up health, and starts loading ammo, abilities and decks. It then starts
 * placing the player and saves the map. Most other commands ignore the values the client sends and
 * reload the player's state from the PHP backend. Logout marks the exit as clean before
 * disconnecting, and the island command starts a map sync.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

public partial class JugadorDatos : NetworkBehaviour
{
    [Command]
    public void CmdAsignarDatos(int id, int elite, int danio, string mapa, int vidaActualCliente, int vidaMaxEliteCliente, int nivelDesbloq)
    {
        // Reconnection data is read first because the temporary position is discarded near the end
        // of this method.
        bool teniaPosTemporal = GameNetworkManager.TryPosicionReconexion(id, out string mapaReconexion, out Vector3 posEsperada, out bool mismaPosicion);
        string mapaHuerfano = GameNetworkManager.MapaHuerfanoDe(id);

        (Mirror.NetworkManager.singleton as GameNetworkManager)?.RegistrarSesionUnica(id, connectionToClient);

        idUsuario = id;
        this.elite = elite;
        danioTotal = danio;

        GetComponent<MostrarNombreEnPrefab>()?.ServidorSetId(id);
        ChatRed.Asegurar()?.LimpiarKickAlEntrar(id);

        string mapaDestino = null;
        // Map priority is reconnection map, then orphan map, then the client's map. Each must be a
        // world code that is neither a placeholder nor a bonus map, otherwise "Mapa_1_1" is used.
        // Example: a bonus reconnection map, a null orphan map and a client map "Mapa_2_3" that
        // passes all three checks give "Mapa_2_3".
        if (MapaRutas.EsCodigoMundo(mapaReconexion)
            && !EsMapaPlaceholder(mapaReconexion)
            && !MapaRutas.EsMapaBono(mapaReconexion))
            mapaDestino = mapaReconexion;
        else if (MapaRutas.EsCodigoMundo(mapaHuerfano)
            && !EsMapaPlaceholder(mapaHuerfano)
            && !MapaRutas.EsMapaBono(mapaHuerfano))
            mapaDestino = mapaHuerfano;
        else if (MapaRutas.EsCodigoMundo(mapa)
            && !EsMapaPlaceholder(mapa)
            && !MapaRutas.EsMapaBono(mapa))
            mapaDestino = mapa;
        else
            mapaDestino = "Mapa_1_1";

        if (MapaRutas.EsMapaBono(mapaDestino))
            mapaDestino = "Mapa_1_1";

        mapaActual = mapaDestino;
        GameNetworkManager.RecordarMapaUsuario(id, mapaDestino);
        // Levels below 1 are raised: 0 or -3 become 1.
        nivelDesbloqueado = Mathf.Max(1, nivelDesbloq);
        _nivelAnunciadoTablero = nivelDesbloqueado;

        // A new join clears the logout and disconnection flags left from an earlier session.
        LogoutLimpioAutorizado = false;
        ausentePorDesconexion = false;

        // A max of 0 or less means 100, and the client's current health is then ignored. A max of
        // 250 with current -5 gives 250/250, while current 80 gives 80/250. Current health is not
        // capped at the max here.
        int vidaMaxElite = vidaMaxEliteCliente > 0 ? vidaMaxEliteCliente : 100;
        int vidaInicial = vidaMaxEliteCliente > 0 && vidaActualCliente >= 0
            ? Mathf.Max(0, vidaActualCliente)
            : vidaMaxElite;

        JugadorVida vida = GetComponent<JugadorVida>();
        if (vida != null)
            vida.ServidorInicializarVida(vidaInicial, vidaMaxElite);

        GetComponent<JugadorCombate>()?.ServidorRellenarMunicionDesdeBdSiVacia(id);

        GetComponent<JugadorHabilidades>()?.IniciarCargaDesdeServidor(id);
        GetComponent<JugadorCubiertas>()?.IniciarCargaDesdeServidor(id);
        ServidorRecargarCubiertaCalderoDesdePhp();

        // The expected position is used only when a temporary position existed and mismaPosicion
        // was set.
        StartCoroutine(ServidorColocarAlEntrarAlAgua(mapaActual, teniaPosTemporal && mismaPosicion, posEsperada));

        // The position was already passed to the coroutine, so removing it here leaves placement
        // intact.
        if (teniaPosTemporal)
            GameNetworkManager.OlvidarPosicionUsuario(id);

        // The "entrar" event is sent only when the player lands on Mapa_1_1; any other map sends
        // "latido".
        ActualizarMapaEnBD(
            mapaActual,
            MapaRutas.MismoCodigo(mapaActual, "Mapa_1_1") ? "entrar" : "latido");

        Debug.Log($"✅ Datos recibidos por el servidor: ID={id}, Elite={elite}, Daño={danio}, Vida={vidaInicial}/{vidaMaxElite}, Nivel={nivelDesbloqueado}");
    }



    /// <summary>
    /// All parameters are ignored. The component is added if missing, then reloaded from PHP; the
    /// next two commands follow the same pattern.
    /// </summary>
    [Command]
    public void CmdAplicarHabilidades(int vel, int coh, int rep, int cri, int vig, float dur, int dCohete, int dRep, int dCri, float rango)
    {
        JugadorHabilidades habilidades = GetComponent<JugadorHabilidades>();
        if (habilidades == null)
            habilidades = gameObject.AddComponent<JugadorHabilidades>();

        habilidades.ServidorForzarRecargaDesdePhp();
    }

    [Command]
    public void CmdAplicarCuraBalaReparar(int nivel, int cura)
    {
        JugadorHabilidades habilidades = GetComponent<JugadorHabilidades>();
        if (habilidades == null)
            habilidades = gameObject.AddComponent<JugadorHabilidades>();

        habilidades.ServidorForzarRecargaDesdePhp();
    }

    [Command]
    public void CmdAplicarCubiertas(int pack, float vida, float danio, float danioNpc, float def, float pel, float oro, float exp)
    {
        JugadorCubiertas cubiertas = GetComponent<JugadorCubiertas>();
        if (cubiertas == null)
            cubiertas = gameObject.AddComponent<JugadorCubiertas>();

        cubiertas.ServidorForzarRecargaDesdePhp();
    }
    [Command]
    public void CmdSetVip(bool activo, int hpMaxNuevo)
    {
        // The VIP flag is stored even when health is left unchanged by a missing component or a
        // max of zero or less.
        vipActivo = activo;
        JugadorVida vida = GetComponent<JugadorVida>();
        if (vida == null || hpMaxNuevo <= 0)
            return;
        vida.ServidorAplicarHpMaxVip(hpMaxNuevo);
    }

    [Command]
    public void CmdSetCubiertaCaldero(bool activo)
    {
        // The activo value is not used; state comes from PHP.
        ServidorRecargarCubiertaCalderoDesdePhp();
    }

    [Command]
    public void CmdSetCubiertaHuesos(bool activo)
    {
        ServidorRecargarCubiertaHuesosDesdePhp();
    }

    [Command]
    public void CmdSolicitarLogoutLimpio()
    {
        // The flags and the "salir" map write are set before the connection is dropped.
        LogoutLimpioAutorizado = true;
        ausentePorDesconexion = false;
        ActualizarMapaEnBD(mapaActual, "salir");

        if (connectionToClient != null)
        {
            connectionToClient.Disconnect();
        }
    }

    [Command]
    public void CmdRefrescarIslaMapa(string mapa)
    {
        // Maps without an island are ignored.
        if (!IslaBeneficios.MapaTieneIsla(mapa))
            return;

        StartCoroutine(IslaConquistaServicio.CoSincronizarMapaDesdePhp(mapa));
    }
}
