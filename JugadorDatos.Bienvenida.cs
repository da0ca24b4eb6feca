/*
 * Runs as a coroutine behind the welcome loading screen and moves the progress bar as it goes. It
 * first makes sure the maps are downloaded, then picks a destination map, stores it in
 * GuardadoTemporal and fills the resource cache. It then activates that map, places the player
 * under it, waits briefly for NPC ships and places the ship at sea. The player's mapaActual can
 * change at any yield, so it is checked again in the ship wait and once more after it, and a newer
 * valid world code replaces the destination. The camera and the loading screen are handled last.
 */
using UnityEngine;
using Mirror;
using System.Collections;

public partial class JugadorDatos : NetworkBehaviour
{
    // ==========================================================
    // Splash con progreso (MapasDesdeAdmin.AsegurarMapas)
    // ==========================================================
    private IEnumerator CorrutinaCargaBienvenida(string mapaPreferido)
    {
        var jugador = this;

        CargaMundoUI.Mostrar();
        CargaMundoUI.Progreso(8f, "Levantando anclas...");
        yield return null;

        CargaMundoUI.Progreso(22f, "Descargando mapas del almirante...");
        // Yielding the enumerator makes this coroutine wait until the map download coroutine has
        // finished.
        yield return MapasDesdeAdmin.AsegurarMapas();

        // The wait uses unscaled time, so it still ends after about 3 seconds even if the game is
        // paused, and it stops early once mapaActual holds a usable world code.
        float espera = 0f;
        while (espera < 3f)
        {
            if (!string.IsNullOrEmpty(mapaActual) && MapaRutas.EsCodigoMundo(mapaActual)
                && !EsMapaPlaceholder(mapaActual) && !MapaRutas.EsMapaBono(mapaActual))
                break;
            yield return null;
            espera += Time.unscaledDeltaTime;
        }

        // Fallback order: mapaActual if it is a non-placeholder, non-bonus world code, then
        // mapaPreferido, then the fixed first map.
        string mapaDestino = mapaActual;
        if (string.IsNullOrEmpty(mapaDestino) || EsMapaPlaceholder(mapaDestino)
            || !MapaRutas.EsCodigoMundo(mapaDestino) || MapaRutas.EsMapaBono(mapaDestino))
            mapaDestino = mapaPreferido;

        if (string.IsNullOrEmpty(mapaDestino) || !MapaRutas.EsCodigoMundo(mapaDestino) || MapaRutas.EsMapaBono(mapaDestino))
            mapaDestino = "Mapa_1_1";

        // If the map is missing after the download, a local copy is created so that the lookup
        // further down can find it.
        if (MapasDesdeAdmin.Buscar(mapaDestino) == null)
            MapasDesdeAdmin.AsegurarMapaLocal(mapaDestino, null);

        GuardadoTemporal.mapa = mapaDestino;
        GuardadoTemporal.GuardarMapaLocal(GuardadoTemporal.idUsuario, mapaDestino);

        // Cache de recursos durante el splash
        CargaMundoUI.Progreso(8f, "Cache de recursos en el dispositivo...");
        yield return RecursoCacheBoot.CoLlenarCortina();

        // ==========================================================
        // Posición del barco
        // ==========================================================
        if (GetComponent<JugadorDiseño>() is JugadorDiseño diseño)
            diseño.ForzarModeloTrasCache();

        CargaMundoUI.Progreso(48f, "Colocando el barco...");

        GameObject mapasPadre = GameObject.Find("Mapas");
        Transform mapaTransform = MapasDesdeAdmin.Buscar(mapaDestino);

        // When the map cannot be found, placement and the ship wait are skipped, but the camera,
        // the model refresh and the hiding of the screen below still run.
        if (mapasPadre == null || mapaTransform == null)
        {
            Debug.LogWarning($"❌ No se encontró el mapa '{mapaDestino}' para colocar al jugador");
            CargaMundoUI.Progreso(70f, "Buscando el mapa...");
        }
        else
        {
            mapasPadre.GetComponent<GestorMapas>()?.ActivarMapa(mapaDestino);
            jugador.transform.SetParent(mapaTransform);
            Debug.Log($"📍 [LOCAL] Mapa activo {mapaDestino}, esperando sitio en el agua");

            CargaMundoUI.Progreso(68f, "Desplegando el mapa...");
            yield return null;

            CargaMundoUI.Progreso(82f, "Esperando flota y botin...");

            // Espera a que aparezcan barcos; en Tortuga no los hay y la espera es más corta
            bool esTortuga = MapaRutas.EsTortuga(mapaDestino);
            // Tortuga has no ships, so hayBarcos stays false there and the loop always runs its
            // full 0.85 seconds.
            float esperaTotal = esTortuga ? 0.85f : 2.2f;
            float esperado = 0f;
            while (esperado < esperaTotal)
            {
                // A different valid world code in mapaActual during the wait means the player was
                // moved, so the destination follows it.
                if (!string.IsNullOrEmpty(jugador.mapaActual) && MapaRutas.EsCodigoMundo(jugador.mapaActual)
                    && !MapaRutas.EsMapaBono(jugador.mapaActual)
                    && !MapaRutas.MismoCodigo(jugador.mapaActual, mapaDestino))
                {
                    mapaDestino = jugador.mapaActual;
                    if (MapasDesdeAdmin.Buscar(mapaDestino) == null)
                        MapasDesdeAdmin.AsegurarMapaLocal(mapaDestino, null);
                    mapaTransform = MapasDesdeAdmin.Buscar(mapaDestino);
                    // If the new map still cannot be found, the destination is saved but the
                    // parent is unchanged, and the null mapaTransform later blocks the sea
                    // placement.
                    if (mapaTransform != null)
                    {
                        mapasPadre.GetComponent<GestorMapas>()?.ActivarMapa(mapaDestino);
                        jugador.transform.SetParent(mapaTransform);
                        esTortuga = MapaRutas.EsTortuga(mapaDestino);
                        Debug.Log($"📍 [LOCAL] SyncVar corrigió mapa → {mapaDestino}");
                    }
                    GuardadoTemporal.mapa = mapaDestino;
                    GuardadoTemporal.GuardarMapaLocal(GuardadoTemporal.idUsuario, mapaDestino);
                }

                bool hayBarcos = !esTortuga &&
                    Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).Length > 0;

                if (hayBarcos)
                    break;

                esperado += Time.unscaledDeltaTime;
                // The bar fills from 82 to 94 as the wait passes, for example 1.1 of 2.2 seconds
                // gives 82 + 0.5 × 12 = 88.
                CargaMundoUI.Progreso(
                    82f + (Mathf.Clamp01(esperado / esperaTotal) * 12f),
                    "Esperando flota y botin...");
                yield return null;
            }

            // Un último chequeo: el server pudo mover al jugador mientras cargaba el mapa.
            if (!string.IsNullOrEmpty(jugador.mapaActual) && MapaRutas.EsCodigoMundo(jugador.mapaActual)
                && !MapaRutas.EsMapaBono(jugador.mapaActual)
                && !MapaRutas.MismoCodigo(jugador.mapaActual, mapaDestino))
            {
                mapaDestino = jugador.mapaActual;
                if (MapasDesdeAdmin.Buscar(mapaDestino) == null)
                    MapasDesdeAdmin.AsegurarMapaLocal(mapaDestino, null);
                mapaTransform = MapasDesdeAdmin.Buscar(mapaDestino);
                if (mapaTransform != null)
                {
                    mapasPadre.GetComponent<GestorMapas>()?.ActivarMapa(mapaDestino);
                    jugador.transform.SetParent(mapaTransform);
                }
                GuardadoTemporal.mapa = mapaDestino;
                GuardadoTemporal.GuardarMapaLocal(GuardadoTemporal.idUsuario, mapaDestino);
            }

            CargaMundoUI.Progreso(92f, "Preparando el HUD...");

            Vector3 posMar;
            // A recent saved sea position for this map takes priority over a fresh water spawn.
            if (mapaTransform != null && GuardadoTemporal.TryPosicionMarReciente(mapaDestino, out posMar))
            {
                jugador.transform.SetParent(mapaTransform);
                jugador.transform.position = posMar;
            }
            else if (mapaTransform != null && !CargaMundoUI.Reconectando &&
                     jugador.transform.localPosition.sqrMagnitude < 36f)
            {
                // A fresh water spawn happens only when not reconnecting and the ship sits within
                // 6 units of the map origin (sqrMagnitude below 36), so a position that was
                // already set is kept.
                SpawnZonaMapa.ColocarEnAgua(jugador.transform, mapaTransform, mapaDestino);
            }

            yield return null;
        }

        // The camera is told to follow the player after the ship has been reparented and possibly
        // moved.
        if (Camera.main != null && Camera.main.TryGetComponent(out CameraController cam))
            cam.ForzarSeguirJugador();

        if (GetComponent<JugadorDiseño>() is JugadorDiseño diseño2)
            diseño2.ForzarModeloTrasCache();

        // The loading screen is hidden only after a minimum display time has passed.
        yield return CargaMundoUI.EsperarMinimoYOcultar();

        // The respawn prompt is checked last, once the loading screen has been hidden.
        GetComponent<JugadorVida>()?.MostrarReaparecerSiHaceFalta();
    }
}
