/*
 * A networked chest that a player opens by standing inside its trigger. The server times the stay,
 * checks keys, asks for the reward, and destroys the chest when the reward succeeds. On clients it
 * starts hidden, parents itself under its map, and applies the normal or event look, reapplying it
 * when the catalog finishes loading, when esEvento changes, or when the server sends an RPC.
 * Server-side state belongs to this chest: stay time per player identity, users who claimed it,
 * users with an opening in progress, and a per-user throttle for the no-keys message.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;

public class Cofre : NetworkBehaviour
{
    [SyncVar] public string mapa;
    [SyncVar(hook = nameof(OnEsEvento))] public bool esEvento; // cofre amarillo (evento)

    /// <summary>
    /// Seconds of stay, summed from Time.deltaTime in OnTriggerStay2D, needed before an opening
    /// starts.
    /// </summary>
    float tiempoRequerido = 0.2f;

    /// <summary>
    /// Keyed by NetworkIdentity; removed on trigger exit and reset to 0 after a failed opening, so
    /// the player must stay the full time again.
    /// </summary>
    Dictionary<NetworkIdentity, float> tiempos = new Dictionary<NetworkIdentity, float>();
    /// <summary>
    /// User ids that claimed this chest; an id is added before the reward request and removed if
    /// the request fails.
    /// </summary>
    HashSet<int> yaRecogido = new HashSet<int>();
    /// <summary>
    /// User ids with a CoAbrirCofre running but not yet claimed; this keeps OnTriggerStay2D from
    /// starting a second coroutine on each following frame.
    /// </summary>
    HashSet<int> abriendo = new HashSet<int>();

    public override void OnStartServer()
    {
        base.OnStartServer();
        // A chest inside a tortuga map is destroyed as soon as it spawns on the server.
        if (MapaRutas.EstaEnTortuga(mapa, transform))
        {
            NetworkServer.Destroy(gameObject);
            return;
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Renderers start disabled and the visibility component is forced hidden, so the chest
        // stays invisible until VisibilidadPorVision shows it.
        OcultarRenderersInmediatos();
        StartCoroutine(MapasDesdeAdmin.AsignarPadreCuandoExista(transform, mapa, nameof(Cofre)));
        VisibilidadPorVision vp = GetComponent<VisibilidadPorVision>();
        if (vp == null)
            vp = gameObject.AddComponent<VisibilidadPorVision>();
        vp.ForzarOcultarYa();
        LootDestellos.Asegurar(gameObject, esEvento ? LootDestellos.Estilo.CofreEvento : LootDestellos.Estilo.CofreNormal);
        LootVisualCatalogo.Asegurar().AplicarA(gameObject, esEvento ? "cofre_evento" : "cofre");
        StartCoroutine(ReaplicarLootVisualCuandoListo());
        // The visuals were just applied, so the visibility cache is marked dirty and the chest is
        // hidden once more.
        vp.MarcarCacheSucio();
        vp.ForzarOcultarYa();
        AplicarTinteEvento();
    }

    /// <summary>Si el catálogo tardó en cargar, re-aplicamos en cualquier cliente.</summary>
    System.Collections.IEnumerator ReaplicarLootVisualCuandoListo()
    {
        LootVisualCatalogo cat = LootVisualCatalogo.Asegurar();
        float t0 = Time.realtimeSinceStartup;
        // Polls each frame for up to 8 real seconds, ignoring timeScale; after that it applies
        // whatever the catalog has.
        while (!cat.Listo && Time.realtimeSinceStartup - t0 < 8f)
            yield return null;
        // Unity's overloaded == is true here once the chest was destroyed during the wait.
        if (this == null || gameObject == null)
            yield break;
        cat.AplicarA(gameObject, esEvento ? "cofre_evento" : "cofre");
    }

    void OcultarRenderersInmediatos()
    {
        Renderer[] rs = GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] != null)
                rs[i].enabled = false;
        }
    }

    void OnEsEvento(bool _, bool esEventoNuevo)
    {
        LootDestellos.Asegurar(gameObject, esEventoNuevo ? LootDestellos.Estilo.CofreEvento : LootDestellos.Estilo.CofreNormal);
        LootVisualCatalogo.Asegurar().AplicarA(gameObject, esEventoNuevo ? "cofre_evento" : "cofre");
        AplicarTinteEvento();
    }

    /// <summary>Refuerzo desde admin/servidor por si un cliente se quedó sin actualizar el hook del SyncVar.</summary>
    public void ForzarAspectoEventoClientes()
    {
        // Only the server can send the ClientRpc, which pushes the current value to clients whose
        // hook did not run.
        if (!NetworkServer.active)
            return;
        RpcAplicarAspectoEvento(esEvento);
        AplicarTinteEvento();
    }

    [ClientRpc]
    void RpcAplicarAspectoEvento(bool evento)
    {
        LootDestellos.Asegurar(gameObject, evento ? LootDestellos.Estilo.CofreEvento : LootDestellos.Estilo.CofreNormal);
        LootVisualCatalogo.Asegurar().AplicarA(gameObject, evento ? "cofre_evento" : "cofre");
        AplicarTinteEvento(evento);
    }

    void AplicarTinteEvento()
    {
        AplicarTinteEvento(esEvento);
    }

    void AplicarTinteEvento(bool evento)
    {
        // Con textura propia de cofre-evento, Color.white deja que la textura mande;
        // sin ella se tiñe el sprite con un tono dorado.
        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr == null)
            return;
        if (!evento)
        {
            sr.color = Color.white;
            return;
        }

        bool spritePropio = LootVisualCatalogo.Instance != null && LootVisualCatalogo.Instance.TieneTexturaCofreEvento;
        // Gold tint only for an event chest when the catalog has no event texture; white in every
        // other case.
        sr.color = spritePropio ? Color.white : new Color(1f, 0.72f, 0.08f, 1f);
    }

    void OnTriggerStay2D(Collider2D other)
    {
        if (!isServer) return;

        if (!other.CompareTag("Player")) return;

        JugadorRecompensas jugador = other.GetComponent<JugadorRecompensas>();
        if (jugador == null)
        {
            // The collider may belong to a child of the player object.
            jugador = other.GetComponentInParent<JugadorRecompensas>();
            if (jugador == null)
                return;
        }

        // A missing user id is copied from JugadorDatos; players still without a positive id are
        // ignored.
        if (jugador.idUsuario <= 0)
        {
            JugadorDatos d = jugador.GetComponent<JugadorDatos>();
            if (d != null && d.idUsuario > 0)
                jugador.idUsuario = d.idUsuario;
        }

        if (jugador.idUsuario <= 0)
            return;

        JugadorDatos datos = jugador.GetComponent<JugadorDatos>();
        if (datos == null)
            return;

        if (!MapaRutas.MismoCodigo(datos.mapaActual, mapa))
            return;

        // A moving player adds no time, but the counter is not reset, so timing resumes where it
        // stopped.
        if (jugador.moviendose) return;

        if (MapaRutas.EstaEnTortuga(mapa, transform) || MapaRutas.EstaEnTortuga(datos.mapaActual, jugador.transform))
            return;

        int id = jugador.idUsuario;

        // Claimed or opening users return here before timing, so no second coroutine starts.
        if (yaRecogido.Contains(id)) return;
        if (abriendo.Contains(id)) return;

        NetworkIdentity netId = jugador.GetComponent<NetworkIdentity>();

        if (!tiempos.ContainsKey(netId))
            tiempos[netId] = 0f;

        tiempos[netId] += Time.deltaTime;

        // With 0.1 s frames, the second frame reaches 0.2 and starts the opening; abriendo is set
        // first, so later frames stop at the check above.
        if (tiempos[netId] >= tiempoRequerido)
        {
            abriendo.Add(id);
            StartCoroutine(CoAbrirCofre(jugador, id));
        }
    }

    System.Collections.IEnumerator CoAbrirCofre(JugadorRecompensas jugador, int id)
    {
        if (jugador == null)
        {
            abriendo.Remove(id);
            yield break;
        }

        // The key check below uses the counts refreshed by this call.
        yield return jugador.CoRefrescarLlavesDesdePhpServidor();

        if (this == null || gameObject == null || jugador == null)
        {
            abriendo.Remove(id);
            yield break;
        }

        // Another opening for the same user may have claimed the chest during the wait.
        if (yaRecogido.Contains(id))
        {
            abriendo.Remove(id);
            yield break;
        }

        // Without the right key type, the player gets a throttled warning, the flag is cleared and
        // the timer zeroed; staying another 0.2 s retries, key refresh included.
        if (esEvento)
        {
            if (jugador.llavesEvento <= 0)
            {
                AvisoSinLlavesThrottled(jugador, id, true);
                abriendo.Remove(id);
                NetworkIdentity identidad = jugador.GetComponent<NetworkIdentity>();
                if (identidad != null && tiempos.ContainsKey(identidad))
                    tiempos[identidad] = 0f;
                yield break;
            }
        }
        else
        {
            if (jugador.llaves <= 0)
            {
                AvisoSinLlavesThrottled(jugador, id, false);
                abriendo.Remove(id);
                NetworkIdentity identidad = jugador.GetComponent<NetworkIdentity>();
                if (identidad != null && tiempos.ContainsKey(identidad))
                    tiempos[identidad] = 0f;
                yield break;
            }
        }

        // The claim is recorded before the request, so this user cannot start another opening
        // while it is pending.
        yaRecogido.Add(id);
        abriendo.Remove(id);

        bool terminado = false;
        bool ok = false;

        jugador.GanarRecompensaCofreDesdePHP(
            mapa,
            esEvento,
            (bool success) =>
            {
                ok = success;
                terminado = true;
            }
        );

        float tEspera = 0f;
        // Waits up to 20 unscaled seconds; on timeout ok stays false, and the failure branch runs
        // even if the callback comes later.
        while (!terminado && tEspera < 20f)
        {
            if (this == null || gameObject == null)
                yield break;
            tEspera += Time.unscaledDeltaTime;
            yield return null;
        }

        if (this == null || gameObject == null)
            yield break;

        if (ok)
        {
            NetworkServer.Destroy(gameObject);
        }
        else
        {
            // The claim is released and the timer zeroed so the player can try again.
            yaRecogido.Remove(id);
            NetworkIdentity identidad = jugador != null ? jugador.GetComponent<NetworkIdentity>() : null;
            if (identidad != null && tiempos.ContainsKey(identidad))
                tiempos[identidad] = 0f;
        }
    }

    void AvisoSinLlavesThrottled(JugadorRecompensas jugador, int id, bool evento)
    {
        float ahora = Time.unscaledTime;
        float siguiente;
        if (_proxAvisoSinLlaves.TryGetValue(id, out siguiente) && ahora < siguiente)
            return;
        // Sends at most one message per user every 2.5 s: a message at t=10 blocks others until
        // 12.5. The time is stored even when the player has no connection.
        _proxAvisoSinLlaves[id] = ahora + 2.5f;
        if (jugador.connectionToClient == null)
            return;
        if (evento)
            jugador.TargetMostrarMensajeSinLlavesEvento(jugador.connectionToClient);
        else
            jugador.TargetMostrarMensajeSinLlaves(jugador.connectionToClient);
    }

    void OnTriggerExit2D(Collider2D other)
    {
        if (!isServer) return;

        JugadorRecompensas jug = other.GetComponent<JugadorRecompensas>();
        if (jug == null) jug = other.GetComponentInParent<JugadorRecompensas>();
        // Without a JugadorRecompensas, the collider's own NetworkIdentity is used.
        NetworkIdentity net = jug != null ? jug.GetComponent<NetworkIdentity>() : other.GetComponent<NetworkIdentity>();
        if (net != null && tiempos.ContainsKey(net))
        {
            tiempos.Remove(net);
        }

        if (jug != null && jug.idUsuario > 0)
        {
            // Leaving clears the pending-open flag, so returning starts a fresh opening.
            abriendo.Remove(jug.idUsuario);
        }
    }

    /// <summary>
    /// Maps a user id to the unscaled time before which no new no-keys message is sent; entries
    /// stay after the player leaves.
    /// </summary>
    readonly Dictionary<int, float> _proxAvisoSinLlaves = new Dictionary<int, float>();
}
