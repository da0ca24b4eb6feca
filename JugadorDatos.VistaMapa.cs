/*
 * Moves the player's view onto a named map on the client. It waits for the map's Transform to
 * exist, puts the player under it and places them there, then refreshes map activation, the camera
 * and which players are visible. OnMapaActualCambiado is called with the old and new map codes. It
 * tells server interest management about the change, saves world maps locally and to the database,
 * and starts the delayed visibility coroutines. Generation counters (_vistaMapaGen,
 * _mapaPosRpcGen, _mapaPosAplicadaGen) let late coroutines and repeated RPC calls see that they
 * are out of date and stop. Bonus maps are handled apart: entering one remembers the previous
 * world map, and database writes store that map instead.
 */
using Mirror;
using System.Collections;
using UnityEngine;

public partial class JugadorDatos : NetworkBehaviour
{
    /// <summary>
    /// Finds the map in stages: Buscar, then AsegurarMapas, a locally built map for non-bonus
    /// codes, bonus instance creation by user id, and finally polling. gen identifies the RPC that
    /// started this call; 0 turns off every generation check.
    /// </summary>
    private IEnumerator ActivarMapaCuandoExista(
        string nombreMapa,
        bool mover,
        Vector3 nuevaPos,
        int gen = 0)
    {
        Transform mapaActivo = MapasDesdeAdmin.Buscar(nombreMapa);
        if (mapaActivo == null)
        {
            yield return MapasDesdeAdmin.AsegurarMapas();
            mapaActivo = MapasDesdeAdmin.Buscar(nombreMapa);
            if (mapaActivo == null && !MapaBonoInstancia.EsInstancia(nombreMapa))
                mapaActivo = MapasDesdeAdmin.AsegurarMapaLocal(nombreMapa);
        }

        if (mapaActivo == null && MapaBonoInstancia.EsInstancia(nombreMapa))
        {
            int idB = MapaBonoInstancia.IdUsuarioDeCodigo(nombreMapa);
            if (idB > 0)
                yield return MapaBonoInstancia.CoAsegurar(idB);
            mapaActivo = MapasDesdeAdmin.Buscar(nombreMapa);
        }

        // Polling uses unscaled time, up to 8 seconds. Bonus instances are asked for again every
        // 0.35 s, e.g. at t≈0, then at the first frame with t≥0.35.
        float t = 0f;
        float proxAsegurar = 0f;
        while (mapaActivo == null && t < 8f)
        {
            yield return null;
            t += Time.unscaledDeltaTime;
            if (MapaBonoInstancia.EsInstancia(nombreMapa) && t >= proxAsegurar)
            {
                proxAsegurar = t + 0.35f;
                int idB = MapaBonoInstancia.IdUsuarioDeCodigo(nombreMapa);
                if (idB > 0)
                {
                    MapasDesdeAdmin.AsegurarPlantillaBono();
                    MapaBonoInstancia.Asegurar(idB);
                }
            }

            mapaActivo = MapasDesdeAdmin.Buscar(nombreMapa);
            // Fires once per half-second boundary after 1.5 s. At t=1.98 after a 0.03 frame,
            // (int)3.96 and (int)3.90 are both 3, so nothing happens. At t=2.01, 4 vs 3 triggers
            // AsegurarMapas.
            if (mapaActivo == null && t > 1.5f && (int)(t * 2f) != (int)((t - Time.unscaledDeltaTime) * 2f))
                yield return MapasDesdeAdmin.AsegurarMapas();
            // After 2 s, non-bonus codes fall back to a locally built map; bonus instances never
            // do.
            if (mapaActivo == null && t > 2f && !MapaBonoInstancia.EsInstancia(nombreMapa))
                mapaActivo = MapasDesdeAdmin.AsegurarMapaLocal(nombreMapa);
        }

        // May be null; every later use goes through ?. so a missing container only skips map
        // activation.
        GameObject contenedor = GameObject.Find("Mapas");

        if (mapaActivo == null)
        {
            Debug.LogWarning($"❌ No se encontró el mapa '{nombreMapa}' en el cliente");
            yield break;
        }

        if (!mapaActivo.gameObject.activeSelf)
            mapaActivo.gameObject.SetActive(true);

        // RPC obsoleto: no encoger cortina ni mover jugador.
        if (gen != 0 && gen != _mapaPosRpcGen)
        {
            // A stale call still makes sure the shown map matches the local player's current map,
            // but it never moves or reparents the player.
            if (isLocalPlayer && !string.IsNullOrEmpty(mapaActual)
                && MapaRutas.MismoCodigo(mapaActual, nombreMapa))
            {
                if (!mapaActivo.gameObject.activeSelf)
                    mapaActivo.gameObject.SetActive(true);
                contenedor?.GetComponent<GestorMapas>()?.ActivarMapa(nombreMapa);
            }
            yield break;
        }

        // While the local player's mapaActual is a world map, a request to show a bonus map is
        // ignored. The switch only happens once mapaActual itself is a bonus map.
        if (isLocalPlayer && !string.IsNullOrEmpty(mapaActual))
        {
            if (MapaRutas.EsMapaBono(nombreMapa) || MapaBonoInstancia.EsInstancia(nombreMapa))
            {
                if (!MapaRutas.EsMapaBono(mapaActual))
                    yield break;
            }
        }

        bool posicionAplicada = false;

        if (mover)
        {
            // El RPC llega a todos los clientes: sin guard de gen, un echo viejo re-parenta/teleporta.
            if (!(_mapaPosAplicadaGen == gen && gen != 0))
            {
                // Half-size of the area where the player may be placed, in map-local units.
                const float limPosBono = 48.8f;
                Vector3 localRaw = mapaActivo.InverseTransformPoint(nuevaPos);
                bool enRangoLocal = Mathf.Abs(localRaw.x) <= limPosBono + 5f && Mathf.Abs(localRaw.y) <= limPosBono + 5f;
                bool enRangoWorld = Mathf.Abs(nuevaPos.x) <= limPosBono + 2f && Mathf.Abs(nuevaPos.y) <= limPosBono + 2f;
                bool esBonoLocal = MapaBonoInstancia.EsInstancia(nombreMapa) || MapaRutas.EsMapaBono(nombreMapa);

                Vector3 posLocal;
                // If nuevaPos is within ±50.8 it is taken as already local. Otherwise the
                // map-relative point is used if it is within ±53.8, else it is clamped. For an
                // unrotated, unscaled map at world x=100, nuevaPos (120,10) gives localRaw
                // (20,10).
                if (enRangoWorld)
                {
                    posLocal = nuevaPos;
                }
                else if (enRangoLocal)
                {
                    posLocal = localRaw;
                }
                else
                {
                    posLocal = localRaw;
                    posLocal.x = Mathf.Clamp(posLocal.x, -limPosBono, limPosBono);
                    posLocal.y = Mathf.Clamp(posLocal.y, -limPosBono, limPosBono);
                }

                // The final clamp covers every branch, so the local position always stays within
                // ±48.8 and z is flattened to 0.
                posLocal.x = Mathf.Clamp(posLocal.x, -limPosBono, limPosBono);
                posLocal.y = Mathf.Clamp(posLocal.y, -limPosBono, limPosBono);
                posLocal.z = 0f;

                // worldPositionStays false makes posLocal relative to the map, not the world.
                transform.SetParent(mapaActivo, false);
                transform.localPosition = posLocal;

                if (!esBonoLocal && (Mathf.Abs(transform.position.x) > 80f || Mathf.Abs(transform.position.y) > 80f))
                {
                    transform.SetParent(mapaActivo, false);
                    transform.localPosition = posLocal;
                }

                posicionAplicada = true;
                // Forcing ServerToClient and resetting state drops buffered movement, so the
                // teleport is not blended from the old spot.
                var nt = GetComponent<Mirror.NetworkTransformBase>();
                if (nt != null)
                {
                    if (nt.syncDirection != Mirror.SyncDirection.ServerToClient)
                        nt.syncDirection = Mirror.SyncDirection.ServerToClient;
                    nt.ResetState();
                }

                // Recording gen makes a later repeat with the same gen take the branch below
                // instead of teleporting again.
                if (gen != 0)
                    _mapaPosAplicadaGen = gen;
            }
            else if (transform.parent != mapaActivo)
            {
                // Repeat of an already applied position: only reattaches to the map, keeping the
                // current local offset.
                Vector3 lp = transform.localPosition;
                transform.SetParent(mapaActivo, false);
                transform.localPosition = lp;
            }
        }
        else
        {
            // Without a move, the player keeps their world position while changing parent.
            if (transform.parent != mapaActivo)
                transform.SetParent(mapaActivo, true);
        }

        if (isLocalPlayer)
        {
            // Click movement is stopped only after a teleport; the combat target is always
            // cleared.
            if (posicionAplicada)
                GetComponent<ClickHandler>()?.DetenerMovimiento();

            GetComponent<JugadorCombate>()?.EstablecerObjetivo(null);

            contenedor?.GetComponent<GestorMapas>()?.ActivarMapa(nombreMapa);

            JugadorVida miVida = GetComponent<JugadorVida>();
            // A sunk player keeps canvases and colliders as they are and has the nameplate and
            // ring hidden. Otherwise, all child canvases and 2D colliders, inactive ones included,
            // are turned back on.
            if (miVida == null || !miVida.EstaHundido)
            {
                foreach (Canvas cv in GetComponentsInChildren<Canvas>(true))
                {
                    if (cv != null)
                        cv.enabled = true;
                }
                foreach (Collider2D col in GetComponentsInChildren<Collider2D>(true))
                {
                    if (col != null)
                        col.enabled = true;
                }
                GetComponent<JugadorDiseño>()?.ReaplicarSprite();
                GetComponent<MostrarNombreEnPrefab>()?.SetNameplateVisible(true);
            }
            else
            {
                GetComponent<MostrarNombreEnPrefab>()?.SetNameplateVisible(false);
                GetComponent<AnilloMiBarco>()?.SetVisible(false);
            }

            if (mover)
            {
                Camera cam = Camera.main;
                CameraController camCtrl = cam != null ? cam.GetComponent<CameraController>() : null;
                if (camCtrl != null)
                    camCtrl.ForzarSeguirJugador();
            }

            VerificarVisibilidadDeJugadores();
        }
        else if (localJugador != null)
        {
            // A remote player's arrival makes the local player recheck who is visible.
            localJugador.VerificarVisibilidadDeJugadores();
        }
    }

    private void OnMapaActualCambiado(string oldMapa, string newMapa)
    {
        // Only the server notifies interest management, and only when the codes differ by
        // MismoCodigo.
        if (isServer && !MapaRutas.MismoCodigo(oldMapa, newMapa))
            MapaInterestManagement.NotificarCambioMapa(netIdentity, oldMapa, newMapa);

        if (isLocalPlayer)
        {
            // Empty or placeholder codes return here, so the visibility coroutine at the end is
            // not started either.
            if (string.IsNullOrEmpty(newMapa) || EsMapaPlaceholder(newMapa))
                return;

            // Raising the generation makes coroutines started for earlier changes stop at their
            // next check.
            int gen = ++_vistaMapaGen;

            GetComponent<ClickHandler>()?.DetenerMovimiento();
            GetComponent<JugadorCombate>()?.EstablecerObjetivo(null);

            // Misma cortina que ActualizarMapaActual(..., cambio:true): evita mapa nuevo solo por SyncVar.
            var mapaActivo = MapasDesdeAdmin.Buscar(newMapa);
            if (mapaActivo != null)
            {
                if (!mapaActivo.gameObject.activeSelf)
                    mapaActivo.gameObject.SetActive(true);
                // Only bonus maps are reparented at once; world maps get their parent through
                // ActualizarVisibilidadConDelay.
                if (MapaRutas.EsMapaBono(newMapa))
                {
                    if (transform.parent != mapaActivo)
                        transform.SetParent(mapaActivo, false);
                }
                GameObject.Find("Mapas")?.GetComponent<GestorMapas>()?.ActivarMapa(newMapa);
            }

            if (MapaRutas.EsMapaBono(newMapa))
            {
                // Keeps the last real world map as the return point, and only when the old code is
                // a world map that is not a bonus or placeholder.
                if (MapaRutas.EsCodigoMundo(oldMapa)
                    && !MapaRutas.EsMapaBono(oldMapa)
                    && !EsMapaPlaceholder(oldMapa))
                    _mapaAntesBono = oldMapa;

                // Bonus maps return here, skipping the local save, the database write and the
                // final coroutine start.
                StartCoroutine(ActualizarVisibilidadConDelay(newMapa, gen));
                StartCoroutine(CoRefrescarVistaMapaBono(newMapa, gen));
                return;
            }

            // Entering Mapa_1_1 from an empty, placeholder or bonus map while the cache holds a
            // different world map does not overwrite that cache. For example, old "" with cache on
            // another world code skips the save.
            bool entraMapa1_1ConOtroMapaEnCache =
                MapaRutas.MismoCodigo(newMapa, "Mapa_1_1")
                && MapaRutas.EsCodigoMundo(GuardadoTemporal.mapa)
                && !MapaRutas.MismoCodigo(GuardadoTemporal.mapa, "Mapa_1_1")
                && !MapaRutas.EsMapaBono(GuardadoTemporal.mapa);

            bool oldVacioSeguro = string.IsNullOrEmpty(oldMapa)
                || EsMapaPlaceholder(oldMapa)
                || MapaRutas.EsMapaBono(oldMapa);

            if (!(entraMapa1_1ConOtroMapaEnCache && oldVacioSeguro))
            {
                if (MapaRutas.EsCodigoMundo(newMapa))
                {
                    GuardadoTemporal.mapa = newMapa;
                    GuardadoTemporal.GuardarMapaLocal(GuardadoTemporal.idUsuario, newMapa);
                }
            }

            // The database is written only for a real change from one world map to another.
            if (MapaRutas.EsCodigoMundo(oldMapa)
                && !EsMapaPlaceholder(oldMapa)
                && !MapaRutas.EsMapaBono(oldMapa)
                && MapaRutas.EsCodigoMundo(newMapa)
                && !MapaRutas.MismoCodigo(oldMapa, newMapa))
            {
                ActualizarMapaEnBD(newMapa, "cambio");
            }
        }

        // Remote players pass 0, so their coroutine ignores generations and checks only
        // mapaActual.
        StartCoroutine(ActualizarVisibilidadConDelay(newMapa, isLocalPlayer ? _vistaMapaGen : 0));
    }

    /// <summary>
    /// The gen and mapaActual checks run both before and after the wait, since either can change
    /// while the parent is being assigned.
    /// </summary>
    private IEnumerator ActualizarVisibilidadConDelay(string nuevoMapa, int vistaGen = 0)
    {
        if (vistaGen != 0 && vistaGen != _vistaMapaGen)
            yield break;
        if (!string.IsNullOrEmpty(mapaActual)
            && !MapaRutas.MismoCodigo(mapaActual, nuevoMapa))
            yield break;

        yield return MapasDesdeAdmin.AsignarPadreCuandoExista(
            transform, nuevoMapa, "Jugador");

        if (vistaGen != 0 && vistaGen != _vistaMapaGen)
            yield break;
        if (!string.IsNullOrEmpty(mapaActual)
            && !MapaRutas.MismoCodigo(mapaActual, nuevoMapa))
            yield break;

        if (isLocalPlayer)
            VerificarVisibilidadDeJugadores();
        else if (localJugador != null)
        {
            // A remote player is hidden at once if either effective map is missing or the two
            // differ. The same happens if either player is on a bonus map. Otherwise visibility
            // follows the fog-of-war check with hysteresis.
            string miMapa = MapaEfectivo();
            string locMapa = localJugador.MapaEfectivo();
            if (string.IsNullOrEmpty(miMapa) || string.IsNullOrEmpty(locMapa))
            {
                SetVisible(false, inmediato: true);
                yield break;
            }
            if (!MapaRutas.MismoCodigo(miMapa, locMapa))
            {
                SetVisible(false, inmediato: true);
                yield break;
            }
            if (MapaRutas.EsMapaBono(mapaActual) || MapaRutas.EsMapaBono(localJugador.mapaActual))
            {
                SetVisible(false, inmediato: true);
                yield break;
            }
            bool want = NieblaVision.EstaEnVisionConHisteresis(transform.position, _wantVisibleFade);
            SetVisible(want);
        }
    }

    /// Cliente: tras SyncVar de mapa, el rig bono puede activarse 1–3 frames tarde.
    private IEnumerator CoRefrescarVistaMapaBono(string nombreMapa, int vistaGen)
    {
        if (!isLocalPlayer)
            yield break;

        if (MapaBonoInstancia.EsInstancia(nombreMapa))
        {
            int idB = MapaBonoInstancia.IdUsuarioDeCodigo(nombreMapa);
            if (idB > 0)
                yield return MapaBonoInstancia.CoAsegurar(idB);
        }

        if (vistaGen != _vistaMapaGen)
            yield break;
        if (!MapaRutas.MismoCodigo(mapaActual, nombreMapa))
            yield break;

        float t = 0f;
        float prox = 0f;
        Transform mapa = MapasDesdeAdmin.Buscar(nombreMapa);
        // Polls for up to 5 s, asking again for the bonus instance every 0.35 s. It quits on the
        // first frame where the generation or mapaActual no longer match.
        while (mapa == null && t < 5f)
        {
            yield return null;
            if (vistaGen != _vistaMapaGen
                || !MapaRutas.MismoCodigo(mapaActual, nombreMapa))
                yield break;
            t += Time.unscaledDeltaTime;
            if (MapaBonoInstancia.EsInstancia(nombreMapa) && t >= prox)
            {
                prox = t + 0.35f;
                int idB = MapaBonoInstancia.IdUsuarioDeCodigo(nombreMapa);
                if (idB > 0)
                {
                    MapasDesdeAdmin.AsegurarPlantillaBono();
                    MapaBonoInstancia.Asegurar(idB);
                }
            }
            mapa = MapasDesdeAdmin.Buscar(nombreMapa);
        }

        if (vistaGen != _vistaMapaGen
            || !MapaRutas.MismoCodigo(mapaActual, nombreMapa))
            yield break;

        GameObject.Find("Mapas")?.GetComponent<GestorMapas>()?.ActivarMapa(nombreMapa);

        // One frame passes between activating the map and telling the camera to follow the player.
        yield return null;

        if (vistaGen != _vistaMapaGen
            || !MapaRutas.MismoCodigo(mapaActual, nombreMapa))
            yield break;

        Camera.main?.GetComponent<CameraController>()?.ForzarSeguirJugador();
    }

    /// <summary>
    /// A bonus code is replaced by the return map and dropped if none resolves. The user id is
    /// taken from idUsuario, then GuardadoTemporal, then SessionManager. The map is saved locally
    /// before it is persisted.
    /// </summary>
    private void ActualizarMapaEnBD(string mapa, string origen = "")
    {
        if (string.IsNullOrEmpty(mapa) || EsMapaPlaceholder(mapa))
            return;

        if (MapaRutas.EsMapaBono(mapa))
        {
            mapa = MapaRetornoDesdeBono();
            if (MapaRutas.EsMapaBono(mapa) || string.IsNullOrEmpty(mapa))
                return;
        }

        int id = idUsuario;
        if (id <= 0)
            id = GuardadoTemporal.idUsuario;
        if (id <= 0 && SessionManager.instance != null)
            id = SessionManager.instance.id;

        if (id <= 0)
        {
            Debug.LogWarning("actualizar_mapa: sin id de usuario");
            return;
        }

        GuardadoTemporal.GuardarMapaLocal(id, mapa);
        GuardarRecompensa.PersistirMapa(id, mapa, origen);
    }

    /// <summary>
    /// SyncVar fields, replicated from server to clients, with their starting values.
    /// </summary>
    [SyncVar] public int danioTotal = 40;
    [SyncVar] public int nivelDesbloqueado = 1;
}
