/*
 * Shows one world map at a time among this object's children and drives the banner that confirms
 * moving to another map. At startup a coroutine waits for map data, prepares borders and flat
 * layers, then activates the entry map chosen from the local player or the temporary save. A
 * border or Barbosa request stores a pending destination and shows the banner. CambiarMapaAhora
 * checks sinking, cooldown, attack and level, marks a change in progress and asks the server
 * through CmdCambiarMapa. Update re-activates the map whenever the local player's effective map
 * changes, clears the in-progress mark on arrival, and reloads map data every 20 seconds.
 */
using Mirror;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GestorMapas : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake; any later instance destroys its own GameObject.
    /// </summary>
    public static GestorMapas instancia;

    [Header("Ventana de Cambio")]
    public GameObject ventanaCambio;
    public TextMeshProUGUI textoCambio;
    /// <summary>
    /// Destination awaiting confirmation, filled by MostrarVentanaCambio or MostrarViajeTortuga and
    /// cleared by OcultarVentanaCambio, which makes CambiarMapaAhora return early.
    /// </summary>
    public string mapaDestinoPendiente;
    public string ultimaDireccionSalida;
    /// <summary>
    /// Sent with the destination to CmdCambiarMapa; it holds "traslado" for Barbosa trips.
    /// </summary>
    public string direccionUltima;
    /// <summary>
    /// Time.time of the last requested change; starting at -10 lets the first change pass the
    /// tiempoEspera check at once.
    /// </summary>
    private float tiempoUltimoCambio = -10f;
    private float tiempoEspera = 2.75f;
    /// <summary>
    /// Evita viajes de ida y vuelta y repeticiones mientras el servidor procesa.
    /// </summary>
    private float _bloqueadoBordesHasta = -10f;
    /// <summary>
    /// Destination already sent to the server; while set and different from the local player's
    /// mapaActual, CambioBloqueado stays true even after the timed window ends.
    /// </summary>
    private string _destinoCambioEnCurso;
    /// <summary>
    /// Unscaled time of the last PvE warning, used to show at most one every 2.5 seconds.
    /// </summary>
    private float _avisoTortugaAtaque = -10f;

    public bool VentanaVisible =>
        ventanaCambio != null && ventanaCambio.activeSelf;

    /// <summary>
    /// True inside the timed window or while a requested destination has not been reached; with no
    /// local player only the timed window counts.
    /// </summary>
    public bool CambioBloqueado =>
        Time.unscaledTime < _bloqueadoBordesHasta ||
        (!string.IsNullOrEmpty(_destinoCambioEnCurso) && JugadorDatos.localJugador != null &&
         !MapaRutas.MismoCodigo(JugadorDatos.localJugador.mapaActual, _destinoCambioEnCurso));

    /// <summary>
    /// The block lasts at least 0.5 s (asking for 0.2 gives 0.5) and uses unscaled time, while the
    /// cooldown clock uses Time.time, so time scale affects only the cooldown.
    /// </summary>
    public void MarcarCambioEnCurso(string destino, float segundosBloqueo = 2.75f)
    {
        _destinoCambioEnCurso = destino;
        _bloqueadoBordesHasta = Time.unscaledTime + Mathf.Max(0.5f, segundosBloqueo);
        tiempoUltimoCambio = Time.time;
    }

    private void Awake()
    {
        // Asegurar singleton
        if (instancia == null)
        {
            instancia = this;
        }
        else
        {
            // Destroy takes effect at the end of the frame, so the loading UI below still runs for
            // a duplicate.
            Destroy(gameObject);
        }

        if (!DedicatedServerBootstrap.EsServidorDedicado)
        {
            CargaMundoUI.Mostrar();
            CargaMundoUI.Progreso(8f, "Cargando cartas nauticas...");
        }
    }

    private void Start()
    {
        StartCoroutine(ArrancarMapas());
    }

    private IEnumerator ArrancarMapas()
    {
        if (!DedicatedServerBootstrap.EsServidorDedicado)
        {
            CargaMundoUI.Mostrar();
            CargaMundoUI.Progreso(12f, "Cargando cartas nauticas...");
        }

        // Map data is awaited first, so borders, flattening and the entry-map choice run only
        // after it completes.
        yield return MapasDesdeAdmin.AsegurarMapas();
        BordesDeMapa.AsegurarTodos(transform);
        MapaPantalla.AplanarTodosLosMapas();

        string codigo = JugadorDatos.localJugador != null
            ? JugadorDatos.localJugador.mapaActual
            : GuardadoTemporal.mapa;
        // The chosen code is activated only if it is a world code; otherwise nothing is shown
        // until Update sees a map.
        codigo = MapaRutas.ElegirMapaEntrada(codigo, GuardadoTemporal.LeerMapaLocal(GuardadoTemporal.Id));
        if (MapaRutas.EsCodigoMundo(codigo))
        {
            ActivarMapa(codigo);
        }
    }

    public void OcultarVentanaCambio()
    {
        if (ventanaCambio != null)
        {
            ventanaCambio.SetActive(false);
        }

        mapaDestinoPendiente = null;
        direccionUltima = null;

    }

    /// <summary>
    /// Last map passed to ActivarMapa; Update compares the player's effective map against it.
    /// </summary>
    private string _mapaVisto;
    /// <summary>
    /// Accumulated unscaled seconds toward the next 20-second map data reload.
    /// </summary>
    private float _tRecargaMapas;

    /// <summary>
    /// Children stay active and only their renderers, canvases and colliders are switched, on for
    /// the child matching nombreMapa and off for the rest; FondoMasAlla is never touched. Anything
    /// under VisibilidadPorVision, NPCVisibilidad, BarbosaLocal, JugadorDatos or Monster is left as
    /// it is.
    /// </summary>
    public void ActivarMapa(string nombreMapa)
    {
        if (string.IsNullOrEmpty(nombreMapa))
            return;

        OcultarVentanaCambio();
        _mapaVisto = nombreMapa;

        foreach (Transform hijo in transform)
        {
            if (hijo == null || hijo.name == "FondoMasAlla") continue;

            bool activarActual = MapaRutas.MismoCodigo(hijo.name, nombreMapa);

            // A child inactive in the scene is activated here, so its contents are hidden by
            // component, not by the GameObject.
            if (!hijo.gameObject.activeSelf)
                hijo.gameObject.SetActive(true);

            foreach (var r in hijo.GetComponentsInChildren<Renderer>(true))
            {
                if (r.GetComponentInParent<VisibilidadPorVision>() != null) continue;
                if (r.GetComponentInParent<NPCVisibilidad>() != null) continue;
                if (r.GetComponentInParent<BarbosaLocal>() != null) continue;
                if (r.GetComponentInParent<JugadorDatos>() != null) continue;
                if (r.GetComponentInParent<Monster>() != null) continue;
                r.enabled = activarActual;
            }

            foreach (var c in hijo.GetComponentsInChildren<Canvas>(true))
            {
                if (c.GetComponentInParent<VisibilidadPorVision>() != null) continue;
                if (c.GetComponentInParent<NPCVisibilidad>() != null) continue;
                if (c.GetComponentInParent<BarbosaLocal>() != null) continue;
                if (c.GetComponentInParent<JugadorDatos>() != null) continue;
                if (c.GetComponentInParent<Monster>() != null) continue;
                c.enabled = activarActual;
            }

            // Map-changer colliders follow the active map on every side; all other colliders are
            // switched only when no server is active. VisibilidadPorVision is not in this skip
            // list, so its colliders are switched.
            foreach (var col in hijo.GetComponentsInChildren<Collider2D>(true))
            {
                // Los cambiadores de mapa siguen al mapa activo, también en el servidor.
                if (col.GetComponent<CambioDeMapa>() != null)
                {
                    col.enabled = activarActual;
                    continue;
                }

                if (NetworkServer.active)
                    continue;

                if (col.GetComponentInParent<NPCVisibilidad>() != null) continue;
                if (col.GetComponentInParent<BarbosaLocal>() != null) continue;
                if (col.GetComponentInParent<JugadorDatos>() != null) continue;
                if (col.GetComponentInParent<Monster>() != null) continue;

                col.enabled = activarActual;
            }

            // Forces ground sprites on even when they sit under one of the skipped components.
            if (activarActual)
                RestaurarRenderersSuelo(hijo);
        }

        // Exact name lookup first, then the same MismoCodigo match the loop used, so codes that
        // compare equal but differ in spelling still resolve.
        Transform mapa = transform.Find(nombreMapa);
        if (mapa == null)
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform hijo = transform.GetChild(i);
                if (hijo != null && MapaRutas.MismoCodigo(hijo.name, nombreMapa))
                {
                    mapa = hijo;
                    break;
                }
            }
        }

        if (mapa != null)
        {
            MapaPantalla.AplanarCapasSuelo(mapa);
            MarAguaFX.AplicarEnMapa(mapa);
        }

        // Avisar al hub de Tortuga del cambio de mapa.
        TortugaHub.AlCambiarMapa(nombreMapa);

        // Solo el cliente ajusta apariencia/visibilidad local.
        if (!DedicatedServerBootstrap.EsServidorDedicado)
        {
            // Visibility and model loading are refreshed only on clients, after the components
            // above have been switched.
            foreach (var npc in UnityEngine.Object.FindObjectsByType<NPCVisibilidad>(FindObjectsSortMode.None))
                npc?.ForzarVerificar();
            foreach (var obs in UnityEngine.Object.FindObjectsByType<VisibilidadPorVision>(FindObjectsSortMode.None))
                obs?.ForzarVerificar();
            foreach (var torre in TorreIsla.Todas)
                torre?.RefrescarGlbPorMapaActivo(nombreMapa);
            foreach (var isla in UnityEngine.Object.FindObjectsByType<IslaMapaVisual>(FindObjectsSortMode.None))
                isla?.RefrescarGlbPorMapaActivo(nombreMapa);
            foreach (var mob in UnityEngine.Object.FindObjectsByType<Monster>(FindObjectsSortMode.None))
                mob?.ForzarCargaGlbCliente();
            if (JugadorDatos.localJugador != null)
                JugadorDatos.localJugador.VerificarVisibilidadDeJugadores();
        }
    }

    /// <summary>
    /// Enciende solo los renderers de suelo del mapa activo.
    /// </summary>
    private static void RestaurarRenderersSuelo(Transform mapa)
    {
        // Only enables; a ground sprite on an inactive map was already disabled by the renderer
        // loop.
        if (mapa == null) return;

        foreach (var sr in mapa.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null) continue;

            string n = sr.gameObject.name;
            // Ground is a sprite named Mar, Arena or Tierra, or tagged Mar or Tierra.
            bool esSuelo = n == "Mar" || n == "Arena" || n == "Tierra"
                || sr.CompareTag("Mar") || sr.CompareTag("Tierra");

            if (esSuelo)
                sr.enabled = true;
        }
    }

    /// <summary>
    /// Returns silently if the player is sunk, a change is blocked or the direction has no
    /// destination; a level shortfall shows a message, and an attack toward a PvE zone hides the
    /// banner and warns. The pending state is stored only after every check, and stays set even if
    /// ventanaCambio is null.
    /// </summary>
    public void MostrarVentanaCambio(string direccion, string mapaActual)
    {
        if (JugadorVida.LocalHundido()) return;
        if (CambioBloqueado)
            return;

        // Calcular el destino basado en la dirección
        string mapaDestino = CalcularMapaDestino(mapaActual, direccion);

        if (string.IsNullOrEmpty(mapaDestino))
            return;

        // Nivel mínimo: si no alcanzás, no entrás y te lo explican.
        if (!MapaRutas.PuedeEntrarLocal(mapaDestino))
        {
            NotificationManager.instance?.ShowMessage(MapaRutas.MensajeNivelInsuficiente(mapaDestino));
            return;
        }

        if (BloqueadoPorAtaque(mapaActual, mapaDestino))
            return;

        direccionUltima = direccion;
        mapaDestinoPendiente = mapaDestino;

        // Actualizar texto
        if (textoCambio != null)
        {
            textoCambio.text = "Cambiar a " + MapaRutas.NombreBonito(mapaDestino);
        }

        if (ventanaCambio == null)
        {
            return;
        }

        ventanaCambio.SetActive(true);
        AcomodarVentanaCambio();
    }

    /// <summary>
    /// Muestra el cartel de viaje con Barbosa hacia el destino indicado.
    /// </summary>
    public void MostrarViajeTortuga(string destino)
    {
        // Unlike the border path, no block, level or attack check runs here; CambiarMapaAhora
        // applies them when confirming.
        if (JugadorVida.LocalHundido()) return;
        if (string.IsNullOrEmpty(destino))
            return;

        direccionUltima = "traslado";
        mapaDestinoPendiente = destino;

        if (textoCambio != null)
        {
            textoCambio.text = "Viajar con Barbosa a " + MapaRutas.NombreBonito(destino);
        }

        if (ventanaCambio == null)
        {
            return;
        }

        ventanaCambio.SetActive(true);
        AcomodarVentanaCambio();
    }

    /// <summary>
    /// Places the banner and its button below the top panel. With a PanelSuperior 80 high the
    /// offset is 80 + 28 = 108; without it, 130 on mobile or 96 elsewhere.
    /// </summary>
    private void AcomodarVentanaCambio()
    {
        if (ventanaCambio == null)
        {
            return;
        }

        // La banda no captura clics.
        var bandaImg = ventanaCambio.GetComponent<Image>();
        if (bandaImg != null)
            bandaImg.raycastTarget = false;

        float altoSuperior = OrientacionMovil.EsDispositivoMovil() ? 130f : 96f;
        var panelSuperior = GameObject.Find("PanelSuperior")?.GetComponent<RectTransform>();
        if (panelSuperior != null)
            altoSuperior = Mathf.Abs(panelSuperior.rect.height) + 28f;

        RectTransform bandaRt = ventanaCambio.GetComponent<RectTransform>();
        // The banner moves only when its vertical anchors are collapsed and sit near the top
        // (above 0.9), so other layouts are left alone.
        if (bandaRt != null && Mathf.Abs(bandaRt.anchorMin.y - bandaRt.anchorMax.y) < 0.01f &&
            bandaRt.anchorMax.y > 0.9f)
            bandaRt.anchoredPosition = new Vector2(bandaRt.anchoredPosition.x, -altoSuperior);

        // Anclar el botón hijo arriba, bajo el panel superior.
        var botonRt = ventanaCambio.transform.Find("BotonCambiar Mapa") as RectTransform;
        // The button is anchored top-centre, 500 by 56, its top edge at the same offset.
        if (botonRt != null)
        {
            botonRt.anchorMin = new Vector2(0.5f, 1f);
            botonRt.anchorMax = new Vector2(0.5f, 1f);
            botonRt.pivot = new Vector2(0.5f, 1f);
            botonRt.anchoredPosition = new Vector2(0f, -altoSuperior);
            botonRt.sizeDelta = new Vector2(500f, 56f);
        }
    }

    public void CambiarMapaAhora()
    {
        if (JugadorVida.LocalHundido())
        {
            OcultarVentanaCambio();
            return;
        }
        if (string.IsNullOrEmpty(mapaDestinoPendiente) || JugadorDatos.localJugador == null)
        {
            return;
        }

        // With a last change at t = 10 and a press at t = 12, 2 < 2.75 rejects it.
        if (Time.time - tiempoUltimoCambio < tiempoEspera || CambioBloqueado)
            return;

        if (BloqueadoPorAtaque(JugadorDatos.localJugador.mapaActual, mapaDestinoPendiente))
            return;

        if (!MapaRutas.PuedeEntrarLocal(mapaDestinoPendiente))
        {
            NotificationManager.instance?.ShowMessage(MapaRutas.MensajeNivelInsuficiente(mapaDestinoPendiente));
            OcultarVentanaCambio();
            return;
        }

        // Asegurarse de detener el movimiento antes de cambiar
        ClickHandler clickHandler = JugadorDatos.localJugador.GetComponent<ClickHandler>();
        if (clickHandler != null)
        {
            clickHandler.DetenerMovimiento();
        }

        // Captured first because OcultarVentanaCambio clears both fields.
        string destinoCapturado = mapaDestinoPendiente;
        string dirCapturada = direccionUltima;
        Vector3 posActual = JugadorDatos.localJugador.transform.position;

        // Marked before the command, so border triggers and repeat presses are blocked until
        // arrival or the 2.75 s window ends.
        MarcarCambioEnCurso(destinoCapturado);
        OcultarVentanaCambio();
        JugadorDatos.localJugador.CmdCambiarMapa(destinoCapturado, dirCapturada, posActual);
    }

    /// <summary>
    /// Blocks only moves into PvE zones while under attack; with no local player or no JugadorVida
    /// it never blocks.
    /// </summary>
    private bool BloqueadoPorAtaque(string origen, string destino)
    {
        var vida = JugadorDatos.localJugador != null
            ? JugadorDatos.localJugador.GetComponent<JugadorVida>() : null;
        if (vida == null || !vida.EstaBajoAtaque())
            return false;

        if (!MapaRutas.EsZonaPve(destino))
            return false;

        OcultarVentanaCambio();
        AvisarPveBajoAtaque();
        return true;
    }

    /// <summary>Compat: alias del aviso de zona PvE bajo ataque.</summary>
    public void AvisarTortugaBajoAtaque() => AvisarPveBajoAtaque();

    public void AvisarPveBajoAtaque()
    {
        // A call 1 second after the last warning is dropped; one at 3 seconds shows again.
        if (Time.unscaledTime - _avisoTortugaAtaque < 2.5f)
            return;
        _avisoTortugaAtaque = Time.unscaledTime;
        NotificationManager.instance?.ShowMessage("No puedes entrar a zona PvE bajo ataque.");
    }

    private string CalcularMapaDestino(string actual, string direccion)
    {
        return MapaRutas.Destino(actual, direccion);
    }

    private void Update()
    {
        // Recarga periódica de mapas y seguimiento del mapa efectivo del jugador local.
        _tRecargaMapas += Time.unscaledDeltaTime;
        if (_tRecargaMapas >= 20f)
        {
            _tRecargaMapas = 0f;
            StartCoroutine(MapasDesdeAdmin.AsegurarMapas());
        }

        if (JugadorDatos.localJugador != null)
        {
            // The effective map wins; mapaActual is the fallback when it is empty.
            string visto = JugadorDatos.localJugador.MapaEfectivo();
            if (string.IsNullOrEmpty(visto))
                visto = JugadorDatos.localJugador.mapaActual;

            // Llegaste al mapa que ya pedía el borde: liberamos el bloqueo anti-rebote.
            if (!string.IsNullOrEmpty(_destinoCambioEnCurso) &&
                MapaRutas.MismoCodigo(visto, _destinoCambioEnCurso))
            {
                _destinoCambioEnCurso = null;
            }

            // MismoCodigo avoids re-activating for equivalent codes; ActivarMapa also stores
            // _mapaVisto.
            if (!string.IsNullOrEmpty(visto) && !MapaRutas.MismoCodigo(_mapaVisto, visto))
            {
                _mapaVisto = visto;
                ActivarMapa(visto);
            }
        }

        // A sunk player loses the banner and the key check below is skipped this frame.
        if (VentanaVisible && JugadorVida.LocalHundido())
        {
            OcultarVentanaCambio();
            return;
        }

        // If an attack starts while the banner offers a PvE destination, the banner closes with
        // the throttled warning.
        if (VentanaVisible && JugadorDatos.localJugador != null
            && MapaRutas.EsZonaPve(mapaDestinoPendiente))
        {
            var jugadorVida = JugadorDatos.localJugador.GetComponent<JugadorVida>();
            if (jugadorVida != null && jugadorVida.EstaBajoAtaque())
            {
                OcultarVentanaCambio();
                AvisarPveBajoAtaque();
            }
        }

        // Con la ventana visible, la tecla de mapa confirma el cambio.
        if (!VentanaVisible || !KeybindPrefs.Down("map"))
            return;

        // The map key confirms through the same checks as the button.
        CambiarMapaAhora();
    }
}
