/*
 * A networked pickup that the server deletes at start if MapaRutas.EstaEnTortuga matches its map
 * and position, and that clients hide, attach under its map and dress with loot visuals. On the
 * server, a "Player" collider whose JugadorRecompensas has a positive idUsuario and whose
 * JugadorDatos.mapaActual matches this map builds up contact time per NetworkIdentity. Once that
 * time reaches tiempoRequerido, one reward request is made. Success destroys the object for
 * everyone, while failure resets the state so the player can try again. Leaving the trigger
 * discards the time built up so far.
 */
using Mirror;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Brillo : NetworkBehaviour
{
    /// <summary>
    /// SyncVar so clients get the map name for parenting, and the server compares it with the
    /// player's current map.
    /// </summary>
    [SyncVar] public string mapa;
    /// <summary>
    /// Contact time is the sum of Time.deltaTime over stay callbacks; with a 0.02 s physics step
    /// that is 10 callbacks.
    /// </summary>
    private float tiempoRequerido = 0.2f;
    private Dictionary<NetworkIdentity, float> tiempos = new Dictionary<NetworkIdentity, float>();
    /// <summary>
    /// Ids that already have a request in flight, so the same user cannot send two.
    /// </summary>
    private HashSet<int> yaRecogido = new HashSet<int>();
    /// <summary>
    /// Shared by all players: while one request is pending, any other player who reaches the time
    /// just returns without being recorded.
    /// </summary>
    private bool _recogiendo;

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (MapaRutas.EstaEnTortuga(mapa, transform))
        {
            NetworkServer.Destroy(gameObject);
            return;
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Renderers start off so nothing flashes before the visibility component takes over.
        OcultarRenderersInmediatos();
        StartCoroutine(MapasDesdeAdmin.AsignarPadreCuandoExista(transform, mapa, "Brillo"));
        VisibilidadPorVision vis = GetComponent<VisibilidadPorVision>();
        if (vis == null) vis = gameObject.AddComponent<VisibilidadPorVision>();
        vis.ForzarOcultarYa();
        LootDestellos.Asegurar(gameObject, LootDestellos.Estilo.Amarillo);
        LootVisualCatalogo.Asegurar().AplicarA(gameObject, "brillo");
        StartCoroutine(ReaplicarLootVisualCuandoListo());
        // The cache is marked dirty and hiding is forced again after the visual setup, so
        // visibility is rebuilt against the renderers as they now stand.
        vis.MarcarCacheSucio();
        vis.ForzarOcultarYa();
    }

    private IEnumerator ReaplicarLootVisualCuandoListo()
    {
        LootVisualCatalogo cat = LootVisualCatalogo.Asegurar();
        float t0 = Time.realtimeSinceStartup;
        while (!cat.Listo && Time.realtimeSinceStartup - t0 < 8f) yield return null;
        // The object may have been destroyed during the wait.
        if (this == null || gameObject == null) yield break;
        cat.AplicarA(gameObject, "brillo");
    }

    private void OcultarRenderersInmediatos()
    {
        Renderer[] rs = GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
            if (rs[i] != null) rs[i].enabled = false;
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        if (!isServer) return;

        if (!other.CompareTag("Player")) return;

        JugadorRecompensas recompensas = other.GetComponent<JugadorRecompensas>();
        if (recompensas == null)
        {
            // buscar en padres
            recompensas = other.GetComponentInParent<JugadorRecompensas>();

            if (recompensas == null)
            {
                Debug.Log("⚠️ No se encontró JugadorRecompensas en el objeto o su padre");
                return;
            }
        }

        // Falls back to the id held by JugadorDatos and copies it into recompensas.
        if (recompensas.idUsuario <= 0)
        {
            JugadorDatos dat = recompensas.GetComponent<JugadorDatos>();
            if (dat != null && dat.idUsuario > 0)
                recompensas.idUsuario = dat.idUsuario;
        }

        if (recompensas.idUsuario <= 0) return;

        JugadorDatos datos = recompensas.GetComponent<JugadorDatos>();
        if (datos == null || !MapaRutas.MismoCodigo(datos.mapaActual, mapa)) return;

        // No time builds up while moving, but the time already gathered is kept.
        if (recompensas.moviendose) return;

        // En tortuga no hay estos recursos: si el jugador sigue "dentro" del collider justo al viajar.
        if (MapaRutas.EstaEnTortuga(mapa, transform) || MapaRutas.EstaEnTortuga(datos.mapaActual, recompensas.transform)) return;

        int id = recompensas.idUsuario;
        if (yaRecogido.Contains(id)) return;

        NetworkIdentity netId = recompensas.GetComponent<NetworkIdentity>();
        if (!tiempos.ContainsKey(netId)) tiempos[netId] = 0f;

        tiempos[netId] += Time.deltaTime;

        if (tiempos[netId] >= tiempoRequerido)
        {
            if (_recogiendo) return;
            yaRecogido.Add(id);
            _recogiendo = true;
            Debug.Log($"🎁 Brillo recogido por jugador ID: {id}");
            // Callback result: true removes the pickup on every client; false clears the id, the
            // flag and the timer, so gathering restarts from zero.
            recompensas.GanarRecompensaBrilloDesdePHP(ok =>
            {
                // The pickup may already be gone when the reply arrives.
                if (this == null || gameObject == null) return;
                if (ok)
                {
                    NetworkServer.Destroy(gameObject);
                }
                else
                {
                    _recogiendo = false;
                    yaRecogido.Remove(id);
                    if (tiempos.ContainsKey(netId)) tiempos.Remove(netId);
                }
            });
        }
    }




    private void OnTriggerExit2D(Collider2D other)
    {
        if (!isServer) return;

        JugadorRecompensas recompensas = other.GetComponent<JugadorRecompensas>()
                                         ?? other.GetComponentInParent<JugadorRecompensas>();
        // Without JugadorRecompensas, the collider's own NetworkIdentity is used as the key.
        NetworkIdentity netId = recompensas != null ? recompensas.GetComponent<NetworkIdentity>() : other.GetComponent<NetworkIdentity>();
        if (netId != null && tiempos.ContainsKey(netId))
        {
            tiempos.Remove(netId);
        }
    }


}
