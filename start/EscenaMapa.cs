// The mapa scene's content (what the Unity scene holds), built by code: the objects the game's code finds by name or
// type, their components and wired fields. What the code builds itself (HUD rows, panels' insides, the monster and
// island spawners, boss-event poll, clan and settings screens, catalogues) is left to it.
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ArmadoEscena;

public static class EscenaMapa
{
    public static void Construir()
    {
        Prefabs.Registrar();
        var raices = new List<GameObject>();

        // Red: the manager (the dedicated server starts it; ConexionAutomatica connects the client through it).
        var red = Raiz("GameNetworkManager", typeof(TelepathyTransport), typeof(GameNetworkManager));
        var nm = red.GetComponent<GameNetworkManager>();
        nm.dontDestroyOnLoad = false;
        nm.transport = red.GetComponent<TelepathyTransport>();
        nm.playerPrefab = Prefabs.Jugador;
        nm.spawnPrefabs.AddRange(new[] { Prefabs.BarcoNpc, Prefabs.CofrePrefab, Prefabs.BrilloPrefab });
        raices.Add(red);
        raices.Add(Raiz("ConexionAutomatica", typeof(ConexionAutomatica)));

        // Server loops: scene NetworkBehaviours spawned when the server starts; the restart poll sits with the NPC spawner (its host).
        var npcs = Raiz("NPCSpawner", typeof(NetworkIdentity), typeof(NPCSpawner), typeof(ReinicioServidorPoll));
        npcs.GetComponent<NPCSpawner>().npcPrefab = Prefabs.BarcoNpc;
        var cofres = Raiz("CofreSpawner", typeof(NetworkIdentity), typeof(CofreSpawner));
        cofres.GetComponent<CofreSpawner>().prefabCofre = Prefabs.CofrePrefab;
        var brillos = Raiz("BrilloSpawner", typeof(NetworkIdentity), typeof(BrilloSpawner));
        brillos.GetComponent<BrilloSpawner>().brilloPrefab = Prefabs.BrilloPrefab;
        raices.AddRange(new[] { npcs, cofres, brillos });

        var camara = Raiz("Main Camera", typeof(Camera));
        camara.tag = "MainCamera";
        camara.transform.position = new Vector3(0f, 0f, -10f);
        camara.GetComponent<Camera>().orthographic = true;
        camara.AddComponent<CameraController>();
        camara.AddComponent<CuadriculaBordesCamara>();
        raices.Add(camara);
        raices.Add(Raiz("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)));

        var hud = Hud(out GameObject ventana, out TextMeshProUGUI textoCambio, out Button botonCambiar,
            out GameObject notificacion, out TextMeshProUGUI textoNotificacion);
        var mapas = Mapas();
        var gestor = mapas.GetComponent<GestorMapas>();
        gestor.ventanaCambio = ventana;
        gestor.textoCambio = textoCambio;
        botonCambiar.onClick.AddListener(gestor.CambiarMapaAhora);
        raices.Add(mapas);
        raices.Add(hud);

        var avisos = Raiz("NotificationManager", typeof(NotificationManager));
        avisos.GetComponent<NotificationManager>().panelNotificacion = notificacion;
        avisos.GetComponent<NotificationManager>().textoNotificacion = textoNotificacion;
        raices.Add(avisos);

        foreach (var r in raices) r.SetActive(true);
    }

    /// <summary>"Mapas": GestorMapas and the fixed maps MapasDesdeAdmin reuses or clones (all at the origin, one shown at a time).</summary>
    static GameObject Mapas()
    {
        var raiz = Raiz("Mapas", typeof(GestorMapas));
        Mapa(raiz.transform, "Mapa_1_1", 1, "normal");
        Mapa(raiz.transform, "Tortuga_1", 0, "calma");
        // A map of level 5+ has an island: its art, land mask and navmesh hang from IslaMapaVisual on the map root.
        Mapa(raiz.transform, "Mapa_5_1", 5, "tormenta").AddComponent<IslaMapaVisual>();
        return raiz;
    }

    /// <summary>A map root: MapaInfo, the sea ("Mar", tagged Mar) and the sand around it; borders and sea art come from the code.</summary>
    static GameObject Mapa(Transform padre, string codigo, int nivel, string mar)
    {
        var m = Objeto(codigo, padre, typeof(MapaInfo));
        var info = m.GetComponent<MapaInfo>();
        info.nombreMapa = codigo;
        info.nivelRequerido = nivel;
        info.mar = mar;
        var agua = Objeto("Mar", m.transform);
        agua.tag = "Mar";
        ConSprite(agua, -100);
        agua.AddComponent<BoxCollider2D>().isTrigger = true;   // the sea's click surface (scaled with the sprite to 100×100)
        ConSprite(Objeto("Arena", m.transform), -110);
        return m;
    }

    /// <summary>"Panel": the HUD canvas (LocalBattleOverlayUI builds its rows) with the top bar, the panels its buttons open,
    /// the respawn panel, the notice banner, the map-change band, the "Bala Evento" toggle and the minimap.</summary>
    static GameObject Hud(out GameObject ventana, out TextMeshProUGUI textoCambio, out Button botonCambiar,
        out GameObject notificacion, out TextMeshProUGUI textoNotificacion)
    {
        var panel = Raiz("Panel", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        panel.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var p = panel.transform;

        // Panels, closed until their buttons open them.
        var comercio = Ui("ComercioPanel", p, 0.1f, 0.1f, 0.9f, 0.88f, typeof(Image));
        var lista = Ui("ListaRecursos", Ui("ZonaTienda", comercio.transform, 0.02f, 0.08f, 0.98f, 0.88f).transform, 0f, 0f, 1f, 1f, typeof(VerticalLayoutGroup));
        var tienda = comercio.AddComponent<TiendaUI>();
        tienda.itemPrefab = Prefabs.FilaTienda;
        tienda.contenidoRecursos = lista.transform;
        Ui("MensajeCompra", comercio.transform, 0f, 0f, 1f, 1f).AddComponent<MensajeCompraUI>();
        comercio.SetActive(false);

        var astillero = Ui("AstilleroPanel", p, 0.25f, 0.15f, 0.75f, 0.85f, typeof(Image), typeof(AstilleroUI));
        astillero.SetActive(false);
        var selector = Ui("AstilleroSelector", p, 0f, 0f, 0f, 0f).AddComponent<AstilleroSelector>();

        var cuaderno = Ui("CuadernoPanel", p, 0.2f, 0.1f, 0.8f, 0.88f, typeof(Image));
        var cuadernoUI = cuaderno.AddComponent<CuadernoUI>();
        cuadernoUI.contenidoCuaderno = Ui("Lista", cuaderno.transform, 0.03f, 0.1f, 0.97f, 0.88f).transform;
        // Page bar: CuadernoUI finds "Botones" and its BtnAnterior/BtnSiguiente and wires them.
        var pie = Ui("Botones", cuaderno.transform, 0f, 0f, 1f, 0.08f, typeof(HorizontalLayoutGroup)).transform;
        Boton(pie, "BtnAnterior", "<", 0f, 0f, 0.2f, 1f);
        cuadernoUI.paginaTexto = Texto(pie, "PaginaTexto", "");
        Boton(pie, "BtnSiguiente", ">", 0.8f, 0f, 1f, 1f);
        var cuadernoSel = cuaderno.AddComponent<CuadernoSelector>();
        cuadernoSel.cuadernoUI = cuadernoUI;
        cuaderno.SetActive(false);

        // Missions panel: a row per captain-mission type the code sends to mision_accion.php (MisionFilaVista, its
        // progress label), the level mission's row, a row per season-mission type the code reports; each button's click
        // is the scene's persistent call to the running service (Asegurar finds the one kept across scenes).
        var misiones = Ui("MisionesPanel", p, 0.25f, 0.15f, 0.75f, 0.85f, typeof(Image));
        string[] capitan = { "dano", "capitan_jack", "dano_monstruo", "npc_nivel", "brillos_oro", "cofres", "coordenadas" };
        string[] temporada = { "monstruos", "danio_jack", "danio_almirante", "danio_dragon", "reparar", "cohete" };
        int filas = capitan.Length + 1 + temporada.Length + 1, fila = 0;   // and the message line at the bottom
        Transform Fila(string nombre, string titulo)
        {
            float y1 = 1f - (float)fila++ / filas;
            var f = Ui(nombre, misiones.transform, 0f, y1 - 1f / filas, 1f, y1).transform;
            ((RectTransform)Texto(f, "Titulo", titulo).transform).anchorMax = new Vector2(0.4f, 1f);
            return f;
        }
        foreach (var tipo in capitan)
        {
            var f = Fila("Mision_" + tipo, tipo);
            var vista = f.gameObject.AddComponent<MisionFilaVista>();
            vista.tipo = tipo;
            vista.txtProg = Texto(f, "Progreso", "");
            ((RectTransform)vista.txtProg.transform).anchorMin = new Vector2(0.4f, 0f);
            ((RectTransform)vista.txtProg.transform).anchorMax = new Vector2(0.55f, 1f);
            Boton(f, "Aceptar", "Aceptar", 0.55f, 0f, 0.7f, 1f, () => MisionesServicio.Asegurar().Aceptar(tipo));
            Boton(f, "Cancelar", "Cancelar", 0.7f, 0f, 0.85f, 1f, () => MisionesServicio.Asegurar().Cancelar(tipo));
            Boton(f, "Reclamar", "Reclamar", 0.85f, 0f, 1f, 1f, () => MisionesServicio.Asegurar().Reclamar(tipo));
        }
        var nivel = Fila("MisionNivel", "nivel");
        Boton(nivel, "Aceptar", "Aceptar", 0.55f, 0f, 0.7f, 1f, () => MisionNivelServicio.Asegurar().Aceptar());
        Boton(nivel, "Cancelar", "Cancelar", 0.7f, 0f, 0.85f, 1f, () => MisionNivelServicio.Asegurar().Cancelar());
        foreach (var tipo in temporada)
            Boton(Fila("Temporada_" + tipo, tipo), "Reclamar", "Reclamar", 0.85f, 0f, 1f, 1f, () => TemporadaServicio.Asegurar().Reclamar(tipo));
        var vistaPanel = misiones.AddComponent<MisionesPanelVista>();
        vistaPanel.mensaje = Texto(misiones.transform, "MensajeMisiones", "");
        ((RectTransform)vistaPanel.mensaje.transform).anchorMax = new Vector2(1f, 1f / filas);
        misiones.SetActive(false);

        // Top bar: resources and the buttons with their toggles (each button's click is the scene's persistent call).
        var barra = Ui("PanelSuperior", p, 0f, 0.93f, 1f, 1f, typeof(Image)).transform;
        var grupo = Ui("GrupoRecursos", barra, 0f, 0f, 0.2f, 1f).transform;
        Ui("IconoOro", grupo, 0f, 0f, 0.1f, 1f, typeof(Image));
        var oro = Texto(grupo, "TextoOro", "0");
        Ui("IconoPerlas", grupo, 0.5f, 0f, 0.6f, 1f, typeof(Image));
        var perlas = Texto(grupo, "TextoPerlas", "0");
        var recursos = grupo.gameObject.AddComponent<RecursosHUD>();
        recursos.textoOro = oro;
        recursos.textoPerlas = perlas;

        var tTienda = BotonBarra(barra, "Tienda", "Tienda").gameObject.AddComponent<TiendaToggle>();
        tTienda.panelTienda = comercio;
        tTienda.GetComponent<Button>().onClick.AddListener(tTienda.ToggleTienda);
        var tAstillero = BotonBarra(barra, "BtnAbrirAstillero", "Astillero").gameObject.AddComponent<AstilleroToggle>();
        tAstillero.panelAstillero = astillero;
        tAstillero.astilleroSelector = selector;
        tAstillero.GetComponent<Button>().onClick.AddListener(tAstillero.ToggleAstillero);
        var tCuaderno = BotonBarra(barra, "BtnCuaderno", "Cuaderno").gameObject.AddComponent<CuadernoToggle>();
        tCuaderno.cuadernoPanel = cuaderno;
        tCuaderno.cuadernoSelector = cuadernoSel;
        tCuaderno.GetComponent<Button>().onClick.AddListener(tCuaderno.ToggleCuaderno);
        var tMisiones = BotonBarra(barra, "BtnMisiones", "Misiones").gameObject.AddComponent<MisionesToggle>();
        tMisiones.panelMisiones = misiones;
        tMisiones.GetComponent<Button>().onClick.AddListener(tMisiones.ToggleMisiones);
        var tPerfil = BotonBarra(barra, "BtnPerfil", "Perfil").gameObject.AddComponent<PerfilToggle>();
        tPerfil.GetComponent<Button>().onClick.AddListener(tPerfil.TogglePerfil);
        p.gameObject.AddComponent<PerfilPanelUI>();

        // Respawn panel (JugadorVida finds "Panel/panelReaparecer" and its two children).
        var reaparecer = Ui("panelReaparecer", p, 0.3f, 0.3f, 0.7f, 0.7f, typeof(Image));
        Texto(reaparecer.transform, "textoCuentaRegresiva", "");
        Boton(reaparecer.transform, "botonAparecer", "Reaparecer", 0.3f, 0.1f, 0.7f, 0.3f);
        reaparecer.SetActive(false);

        notificacion = Ui("PanelNotificacion", p, 0.3f, 0.8f, 0.7f, 0.9f, typeof(Image));
        textoNotificacion = Texto(notificacion.transform, "TextoNotificacion", "");
        notificacion.SetActive(false);

        // Map-change band: a one-line band at the top with the "BotonCambiar Mapa" button (GestorMapas places it).
        ventana = Ui("VentanaCambioMapa", p, 0.2f, 1f, 0.8f, 1f, typeof(Image));
        ((RectTransform)ventana.transform).sizeDelta = new Vector2(0f, 60f);
        botonCambiar = Boton(ventana.transform, "BotonCambiar Mapa", "", 0f, 0f, 1f, 1f);
        textoCambio = botonCambiar.GetComponentInChildren<TextMeshProUGUI>(true);
        ventana.SetActive(false);

        // "Bala Evento" right of the bottom hotbar row, where LocalBattleOverlayUI puts the ammunition buttons (BtnBalas, BtnArpones).
        var balaEvento = Ui("Bala Evento", p, 0.5f, 0f, 0.5f, 0f, typeof(Toggle));
        ((RectTransform)balaEvento.transform).sizeDelta = new Vector2(120f, 52f);
        ((RectTransform)balaEvento.transform).anchoredPosition = new Vector2(346f, 54f);
        Texto(balaEvento.transform, "Label", "Bala Evento");
        balaEvento.AddComponent<EventoBalaModoUI>().toggleBalaEvento = balaEvento.GetComponent<Toggle>();

        Ui("MiniMapa", p, 0.82f, 0.03f, 0.98f, 0.31f, typeof(RawImage), typeof(MiniMapa));
        panel.AddComponent<LocalBattleOverlayUI>();
        return panel;
    }

    static Button BotonBarra(Transform barra, string nombre, string texto)
    {
        var b = Boton(barra, nombre, texto, 1f, 0.5f, 1f, 0.5f);
        ((RectTransform)b.transform).sizeDelta = new Vector2(110f, 40f);
        return b;
    }
}

/// <summary>The missions panel built above: on each MisionesServicio update, every row's progress label (as the HUD box
/// by the minimap shows it) and the service's last message (a refused action's text).</summary>
public class MisionesPanelVista : MonoBehaviour
{
    public TextMeshProUGUI mensaje;

    void Awake() => MisionesServicio.OnMisionesActualizadas += Pintar;

    // The static event would otherwise keep calling into a destroyed panel (as TableroMisionesUI).
    void OnDestroy() => MisionesServicio.OnMisionesActualizadas -= Pintar;

    void Pintar()
    {
        MisionesServicio srv = MisionesServicio.Instance;   // the one that fired the event
        mensaje.text = srv.mensaje;
        foreach (MisionFilaVista fila in GetComponentsInChildren<MisionFilaVista>(true))
        {
            MisionDatos m = srv.Obtener(fila.tipo);
            fila.txtProg.text = m == null ? "" : m.EstaLista ? "[OK]" : m.EstaActiva ? m.progreso + "/" + m.objetivo : "";
        }
    }
}
