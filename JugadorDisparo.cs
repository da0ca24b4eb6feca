using UnityEngine;
using Mirror;
using TMPro;
using System.Collections;
using System.Collections.Generic;

public class JugadorDisparo : NetworkBehaviour
{
    [Header("Componentes")]
    [SerializeField] private MonoBehaviour _combate;
    [SerializeField] private MonoBehaviour _vida;
    private JugadorCombate _combateComponent;
    private JugadorVida _vidaComponent;
    /// <summary>
    /// Looks up JugadorCombate on this object the first time it is read and caches it. A null
    /// result is not cached, so later reads repeat the lookup until the component exists.
    /// </summary>
    private JugadorCombate combateComponent
    {
        get
        {
            if (_combateComponent == null)
            {
                _combateComponent = GetComponent<JugadorCombate>();
            }
            return _combateComponent;
        }
    }
    /// <summary>
    /// This is the lazy lookup that every forwarding method below goes through. When JugadorVida is
    /// missing, each of those methods silently does nothing instead of throwing.
    /// </summary>
    private JugadorVida vidaComponent
    {
        get
        {
            if (_vidaComponent == null)
            {
                _vidaComponent = GetComponent<JugadorVida>();
            }
            return _vidaComponent;
        }
    }

    [Header("HUD Combate")]
    public GameObject combateHUDPrefab; // Prefab del HUD de combate (asigna en Inspector)
    private CombatHUD combateHUDScript; // Script del HUD de combate para jugador (ataque)
    private CombatHUD combateHUDRecibido; // Script del HUD de combate para jugador (recibido)

    [Header("Visual del jugador")]
    public GameObject visual; // Referencia al hijo que debe activarse en la muerte

    [Header("Texto Daño")]
    public GameObject textoDanoGO;             // Texto en 3D para mostrar daño
    private TextMeshProUGUI textoDanoTMP;      // Texto en 2D para mostrar daño

    /// <summary>
    /// The damage text's TextMeshProUGUI is resolved only when textoDanoGO is assigned, and it
    /// starts hidden. Both combat HUDs are built only on the local player's own client, so on
    /// remote copies combateHUDScript and combateHUDRecibido stay null and the HUD branches below
    /// are skipped.
    /// </summary>
    void Start()
    {
        // Buscar y asignar el texto de daño
        if (textoDanoGO != null)
        {
            textoDanoTMP = textoDanoGO.GetComponent<TextMeshProUGUI>();
            textoDanoGO.SetActive(false); // Oculto al inicio
        }
        if (combateHUDPrefab != null && isLocalPlayer)
        {
            ConfigurarHUDCombate();
        }
    }

    /// <summary>
    /// Needs a GameObject named "Panel" that carries a Canvas. If it is absent, no HUD is created
    /// and both HUD fields stay null. The same prefab is instantiated twice, once for the target
    /// being attacked and once for whoever is attacking this player, and both are left inactive.
    /// </summary>
    void ConfigurarHUDCombate()
    {
        // Buscar Canvas donde instanciar el HUD (debe existir en el cliente local)
        Canvas canvas = GameObject.Find("Panel")?.GetComponent<Canvas>();
        if (canvas != null)
        {
            // HUD propio: jinete = jugador actual.
            GameObject hudGO = Object.Instantiate(combateHUDPrefab, canvas.transform);
            combateHUDScript = hudGO.GetComponent<CombatHUD>();

            RectTransform hudMyRt = hudGO.GetComponent<RectTransform>();
            // Arriba a la izquierda, con espacio para que nombre/percentiles/barra queden visibles completos.
            hudMyRt.anchorMin = new Vector2(0, 1);
            hudMyRt.anchorMax = new Vector2(0, 1);
            hudMyRt.pivot = new Vector2(0, 1);
            // With a top-left anchor and pivot, this puts the box's top-left corner 12 px right of
            // and 120 px below the canvas's top-left corner. At a height of 64 it covers y -120 to
            // -184.
            hudMyRt.anchoredPosition = new Vector2(12, -120);
            hudMyRt.sizeDelta = new Vector2(340, 64);

            hudGO.SetActive(false);

             // HUD del enemigo recibido: abajo
            GameObject hudGOjugador = Object.Instantiate(combateHUDPrefab, canvas.transform);
            combateHUDRecibido = hudGOjugador.GetComponent<CombatHUD>();

            RectTransform hudOtroRt = hudGOjugador.GetComponent<RectTransform>();
            hudOtroRt.anchorMin = new Vector2(0, 1);
            hudOtroRt.anchorMax = new Vector2(0, 1);
            hudOtroRt.pivot = new Vector2(0, 1);
            // The first box ends at y -184, so starting this one at -190 leaves a 6 px gap between
            // the attack HUD and the received HUD.
            hudOtroRt.anchoredPosition = new Vector2(12, -190);
            hudOtroRt.sizeDelta = new Vector2(340, 64);

            hudGOjugador.SetActive(false);
        }
    }
    /// <summary>
    /// Runs only on the client that owns the target connection. esAtaque picks which HUD to draw,
    /// and only the attack branch records netIdBarco so that ActualizarHudAtaqueVida can filter
    /// later updates. The portrait can be null if the ship's object is not yet spawned on this
    /// client.
    /// </summary>
    [TargetRpc]
    public void TargetMostrarHUD(NetworkConnection target, string nombre, int vidaActual, int vidaMaxima, bool esAtaque, uint netIdBarco)
{
    Sprite sprite = SpriteRetratoDeNetId(netIdBarco);

    if (esAtaque && combateHUDScript != null)
    {
        _hudAtaqueNetId = netIdBarco;
        combateHUDScript.Mostrar(nombre, vidaActual, vidaMaxima, true, sprite);
    }

    if (!esAtaque && combateHUDRecibido != null)
    {
        combateHUDRecibido.Mostrar(nombre, vidaActual, vidaMaxima, false, sprite);
    }

    // A missing portrait for a real object (netId not 0) triggers a background retry on the local
    // player. Meanwhile the HUD has already been drawn with the null sprite.
    if (sprite == null && netIdBarco != 0 && isLocalPlayer)
    {
        StartCoroutine(CoReintentarRetratoHud(netIdBarco, nombre, vidaActual, vidaMaxima, esAtaque));
    }
}

// Sprite del barco/monstruo identificado por su NetworkIdentity.netId (0 = sin barco).
private static Sprite SpriteRetratoDeNetId(uint netId)
{
    if (netId == 0) return null;
    if (!NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity id) || id == null) return null;
    var npc = id.GetComponent<NPCBarco>();
    if (npc != null) return npc.SpriteRetrato();
    var m = id.GetComponent<Monster>();
    if (m != null) return m.SpriteRetrato();
    var diseno = id.GetComponent<JugadorDiseño>();
    if (diseno != null) return diseno.SpriteRetrato();
    return null;
}

/// <summary>
/// Polls up to 20 times, 0.15 s apart in real time, so it waits at most 3 s and is unaffected by
/// Time.timeScale. When a sprite first appears, it redraws once and stops. If the matching HUD has
/// been hidden by then, it skips the redraw but still stops. After 20 misses it ends with no
/// change.
/// </summary>
IEnumerator CoReintentarRetratoHud(uint netId, string nombre, int vidaActual, int vidaMaxima, bool esAtaque)
{
    for (int i = 0; i < 20; i++)
    {
        yield return new WaitForSecondsRealtime(0.15f);

        Sprite again = SpriteRetratoDeNetId(netId);
        if (again == null) continue;

        if (esAtaque && combateHUDScript != null && combateHUDScript.gameObject.activeSelf)
        {
            if (NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity netIdObj) && netIdObj != null)
            {
                // For monsters, hp, hpMax and name are re-read from the spawned object. The values
                // captured with the original call may be up to 3 s old by now.
                var mRefresh = netIdObj.GetComponent<Monster>();
                if (mRefresh != null)
                {
                    vidaActual = mRefresh.hp;
                    vidaMaxima = mRefresh.hpMax;
                    nombre = mRefresh.nombre;
                }
            }
            combateHUDScript.Mostrar(nombre, vidaActual, vidaMaxima, true, again);
        }
        else if (!esAtaque && combateHUDRecibido != null && combateHUDRecibido.gameObject.activeSelf)
        {
            combateHUDRecibido.Mostrar(nombre, vidaActual, vidaMaxima, false, again);
        }

        yield break;
    }
}

// Refresca solo la barra de ataque sin tocar la imagen.
public void ActualizarHudAtaqueVida(uint netIdBarco, int vidaActual, int vidaMaxima)
{
    if (!isLocalPlayer) return;
    if (combateHUDScript == null || !combateHUDScript.gameObject.activeSelf) return;
    // Solo refresca si el evento corresponde al enemigo que el jugador ATACA actualmente
    // (ignora repartos de dano a naves cercanas que no son el objetivo del jugador)
    if (netIdBarco == 0u || (_hudAtaqueNetId != 0u && _hudAtaqueNetId != netIdBarco)) return;
    // Adopts the incoming id when none was recorded, so later events for other ships are filtered
    // out.
    _hudAtaqueNetId = netIdBarco;

    string nombre = combateHUDScript.nombreTexto != null
        ? combateHUDScript.nombreTexto.text
        : "—";
    Sprite sprite = SpriteRetratoDeNetId(netIdBarco);
    combateHUDScript.Mostrar(nombre, vidaActual, vidaMaxima, true, sprite);
}

/// <summary>
/// 0 means no attack target is recorded. It is written by TargetMostrarHUD's attack branch and by
/// ActualizarHudAtaqueVida.
/// </summary>
uint _hudAtaqueNetId = 0;

// NetId del barco/monstruo raíz para TargetMostrarHUD
public static uint NetIdDe(GameObject go)
{
    if (go == null) return 0;
    NetworkIdentity id = go.GetComponentInParent<NetworkIdentity>();
    return id != null ? id.netId : 0u;
}




    /// <summary>
    /// Input is read only on the owning client. The guards run in this order: world loading, death
    /// (either the flag or hp at or below 0), then chat typing. Either R or H asks JugadorVida for
    /// a repair.
    /// </summary>
    void Update()
    {
        if (!isLocalPlayer) return;
        // Sin entrada mientras la carga del mundo bloquea.
        if (CargaMundoUI.Bloqueando) return;
        // No reparar mientras el jugador está muerto.
        if (vidaComponent != null && (vidaComponent.estaMuerto || vidaComponent.hp <= 0)) return;
        if (!ChatUI.EstaEscribiendo())
        {
            if (Input.GetKeyDown(KeyCode.R) || Input.GetKeyDown(KeyCode.H))
            {
                if (vidaComponent != null) vidaComponent.IntentarRepararDesdeLocal();
            }
        }
    }

    /// <summary>
    /// The comparison is inclusive, and the 3D position is converted to a Vector2, which drops z.
    /// For example, standing at (0,0) with target (3,4) and range 5 gives a distance of exactly 5,
    /// so the result is true.
    /// </summary>
    bool DentroDelRango(Vector2 objetivo, float rango)
    {
        return Vector2.Distance(transform.position, objetivo) <= rango;
    }

    /// <summary>
    /// The body runs on the server and forwards directly to JugadorVida's method of the same name.
    /// </summary>
    [Command]
    void CmdReaparecer()
    {
        if (vidaComponent != null)
        {
            vidaComponent.CmdReaparecer();
        }
    }

    /// <summary>
    /// These ClientRpc methods execute on every client's copy of this player and forward to
    /// JugadorVida.
    /// </summary>
    [ClientRpc]
    void RpcReaparecer(int nuevaHP, Vector2 nuevaPos, string mapa)
    {
        if (vidaComponent != null)
        {
            vidaComponent.RpcReaparecer(nuevaHP, nuevaPos, mapa);
        }
    }

    [ClientRpc]
    void RpcActivarVisual()
    {
        if (visual != null)
        {
            visual.SetActive(true);
        }
    }

    /// <summary>
    /// Mirror's Server attribute keeps this from running on clients. On the server, damage and
    /// attacker handling are delegated entirely to JugadorVida.
    /// </summary>
    [Server]
    public void RecibirDanio(int danio, GameObject atacante = null, bool golpeConPolvoraAtacante = false)
    {
        if (vidaComponent != null)
        {
            vidaComponent.RecibirDanio(danio, atacante, golpeConPolvoraAtacante);
        }
    }

    /// <summary>
    /// JugadorVida's own damage display is called with all three flags false. Then this class's
    /// floating text is placed above the player at the height UiAlturaBarco gives for this
    /// transform.
    /// </summary>
    [ClientRpc]
    void RpcMostrarDano(int danio)
    {
        if (vidaComponent != null)
        {
            vidaComponent.RpcMostrarDano(danio, false, false, false);
            if (textoDanoGO != null && textoDanoTMP != null)
            {
                Debug.Log($"Mostrando texto de daño: {danio}");

                // Posicionar el texto por encima del jugador
                textoDanoGO.transform.position = transform.position + Vector3.up * UiAlturaBarco.LocalYTextoDano(transform);

                // ✅ Solo mostrar el número, sin el signo menos
                textoDanoTMP.text = Mathf.Abs(danio).ToString();

                // Forzar encendido visual
                textoDanoTMP.color = Color.red;
                textoDanoTMP.faceColor = Color.red;

                // Mostrar el objeto
                textoDanoGO.SetActive(true);

                // Ocultar tras 1,5 segundos
                Invoke("OcultarTextoDano", 1.5f);
            }
            else
            {
                Debug.LogWarning("Texto de daño no configurado correctamente");
            }
        }
    }

    void OcultarTextoDano()
    {
        if (textoDanoGO != null)
            textoDanoGO.SetActive(false);
    }

    [ClientRpc]
    void RpcMorir()
    {
        Debug.Log("🛑 RpcMorir llamado en el cliente");
        if (vidaComponent != null)
        {
            vidaComponent.RpcMorir();
        }
    }

    /// <summary>
    /// The previous value in parameter a is discarded, and 0 is passed to JugadorVida as the old
    /// value.
    /// </summary>
    void OnVidaActualizada(int a,int nuevaVida)
    {
        if (vidaComponent != null)
        {
            vidaComponent.OnVidaActualizada(0, nuevaVida);
        }
    }

    // ✅ Llamar desde el servidor (por ejemplo, al matar un monstruo o NPC)
    [Server]
    public void GanarRecompensa(int oro, int exp, int perlas = 0, string origen = "", int pel = 0, bool npcEvento = false,
        bool almirante = false)
    {
        Debug.Log($"💰 Ganó recompensa: {oro} oro, {exp} exp, {perlas} perlas, {pel} PEL");

        JugadorDatos datos = GetComponent<JugadorDatos>();
        if (datos == null)
        {
            Debug.LogError("❌ JugadorDatos no encontrado en el jugador.");
            return;
        }

        // A missing JugadorDatos aborts before anything is sent. A missing JugadorRecompensas only
        // leaves the original id in place.
        int idUsuario = datos.idUsuario;
        if (idUsuario <= 0)
        {
            JugadorRecompensas r0 = GetComponent<JugadorRecompensas>();
            if (r0 != null)
                idUsuario = r0.idUsuario;
        }

        GuardarRecompensa.Asegurar().EnviarRecompensa(idUsuario, oro, exp, datos, this, perlas, origen, pel, npcEvento, almirante);
    }

    /// <summary>
    /// Runs on the owning client. Only positive amounts are added to the session, so zero or
    /// negative values never subtract. PEL is added to GuardadoTemporal as well, and the
    /// notification and rank label are refreshed afterwards.
    /// </summary>
    [TargetRpc]
    public void TargetConfirmarRecompensa(NetworkConnection target, int oro, int exp, int perlas, string origen, int pel,
        bool npcEvento)
    {
        Debug.Log($"✅ Cliente recibe recompensa: {oro} oro, {exp} exp, {perlas} perlas, {pel} PEL");

        // ✅ Actualizar en memoria inmediatamente
        if (SessionManager.instance != null)
        {
            if (oro > 0)
                SessionManager.instance.oro += oro;
            if (exp > 0)
                SessionManager.instance.exp += exp;
            if (perlas > 0)
                SessionManager.instance.perlas += perlas;
            if (pel > 0)
                SessionManager.instance.pel += pel;

            SessionManager.NotificarClienteRecursosActualizados();

        }

        // ✅ Actualizar también GuardadoTemporal por compatibilidad
        if (pel > 0)
            GuardadoTemporal.pel += pel;

        // ✅ Refrescar HUD
        if (RecursosHUD.instance != null)
        {
            RecursosHUD.instance.ActualizarRecursos();
        }

        // Aviso: origen arriba, desglose debajo y, en línea aparte, el contador del jefe del evento.
        string cuerpoRecompensa = TextoAnuncioRecompensa(oro, exp, perlas, pel);
        if (!string.IsNullOrEmpty(origen))
        {
            string o = origen.Trim();
            cuerpoRecompensa = string.IsNullOrEmpty(cuerpoRecompensa) ? o : o + "\n" + cuerpoRecompensa;
        }

        if (npcEvento)
        {
            // For event NPC kills, a non-empty boss counter is added on its own line in
            // parentheses. When the result is entirely empty, no notification is shown.
            string extraAlm = EventoJefeServidor.ClienteTextoContadorJefe();
            if (!string.IsNullOrEmpty(extraAlm))
            {
                string lineAlmirante = "(" + extraAlm + ")";
                cuerpoRecompensa = string.IsNullOrEmpty(cuerpoRecompensa) ? lineAlmirante
                    : cuerpoRecompensa + "\n" + lineAlmirante;
            }
        }

        if (!string.IsNullOrEmpty(cuerpoRecompensa))
            NotificationManager.instance?.Mostrar(cuerpoRecompensa);

        MostrarNombreEnPrefab nombre = GetComponent<MostrarNombreEnPrefab>();
        if (nombre != null)
        {
            nombre.RefrescarRangoInmediato();
        }
    }

    // Marco de evento (remoto): ya está guardado en servidor; el cliente solo actualiza variables locales.
    [TargetRpc]
    public void TargetMensajeEvento(NetworkConnection target, string mensaje, int diseñoVisualId)
    {
        // The design id is stored before ActualizarRecursos so that the HUD refresh reads the new
        // value.
        GuardadoTemporal.diseño = diseñoVisualId;
        RecursosHUD.instance?.ActualizarRecursos();

        if (NotificationManager.instance != null)
            NotificationManager.instance.Mostrar(mensaje);
    }

    [TargetRpc]
    public void TargetAvisoIslaConquistada(NetworkConnection target, string mapaBonito, string clanTag)
    {
        NotificationManager.instance?.MostrarIslaConquistada(mapaBonito, clanTag);
    }

    [TargetRpc]
    public void TargetAvisoIslaBajoAtaque(NetworkConnection target, string mapaBonito)
    {
        NotificationManager.instance?.MostrarIslaBajoAtaque(mapaBonito);
    }

    [TargetRpc]
    public void TargetAvisoHundimientoPvp(NetworkConnection target, string nombreVictima, int idVictima, int pb)
    {
        // An empty victim name falls back to "ID n". The other notices below use the same
        // fallback.
        string desc = string.IsNullOrEmpty(nombreVictima)
            ? "ID " + idVictima
            : nombreVictima;
        NotificationManager.instance?.Mostrar($"Hundiste a {desc} (ID {idVictima}). +{pb} PB");
        MostrarNombreEnPrefab nombre = GetComponent<MostrarNombreEnPrefab>();
        nombre?.RefrescarRangoInmediato();
    }

    [TargetRpc]
    public void TargetAvisoHundimientoClan(NetworkConnection target, string nombreVictima, int idVictima, int pbCastigo)
    {
        string desc = string.IsNullOrEmpty(nombreVictima)
            ? "ID " + idVictima
            : nombreVictima;
        // The shown penalty is clamped to at least 1, so a 0 or negative pbCastigo still displays
        // "−1 PB".
        int desc2 = Mathf.Max(1, pbCastigo);
        NotificationManager.instance?.Mostrar($"Hundiste a {desc} (clan/alianza). Castigo: −{desc2} PB");
        MostrarNombreEnPrefab nombre = GetComponent<MostrarNombreEnPrefab>();
        nombre?.RefrescarRangoInmediato();
    }

    [TargetRpc]
    public void TargetAvisoHundidoPvp(NetworkConnection target, string nombreAtacante, int idAtacante, int pbPerdidos)
    {
        string desc = string.IsNullOrEmpty(nombreAtacante)
            ? "ID " + idAtacante
            : nombreAtacante;
        // Clamping at 0 stops a negative pbPerdidos from printing a double minus sign.
        int pb2 = Mathf.Max(0, pbPerdidos);
        NotificationManager.instance?.Mostrar($"Fuiste hundido por {desc} (ID {idAtacante}). -{pb2} PB");
        MostrarNombreEnPrefab nombre = GetComponent<MostrarNombreEnPrefab>();
        nombre?.RefrescarRangoInmediato();
    }

    [TargetRpc]
    public void TargetAvisoHundidoClan(NetworkConnection target, string nombreAtacante, int idAtacante)
    {
        string desc = string.IsNullOrEmpty(nombreAtacante)
            ? "ID " + idAtacante
            : nombreAtacante;
        NotificationManager.instance?.Mostrar($"Fuiste hundido por " + desc + " (clan/alianza). Sin pérdida de PB.");
        MostrarNombreEnPrefab nombre = GetComponent<MostrarNombreEnPrefab>();
        nombre?.RefrescarRangoInmediato();
    }

    [TargetRpc]
    public void TargetAvisoHundimientoPvpLimitado(NetworkConnection target, string nombreVictima, int idVictima, int maxDia)
    {
        string desc = string.IsNullOrEmpty(nombreVictima)
            ? "ID " + idVictima
            : nombreVictima;
        // Clamped to at least 1 so the daily count never reads 0 or a negative number.
        int m = Mathf.Max(1, maxDia);
        NotificationManager.instance?.Mostrar(
            $"Hundiste a {desc}, pero sin PB: ya te pagó {m} veces hoy."
        );
    }

    [TargetRpc]
    public void TargetAvisoHundidoPvpLimitado(NetworkConnection target, string nombreAtacante, int idAtacante, int maxDia)
    {
        string desc = string.IsNullOrEmpty(nombreAtacante)
            ? "ID " + idAtacante
            : nombreAtacante;
        int m = Mathf.Max(1, maxDia);
        NotificationManager.instance?.Mostrar(
            $"Fuiste hundido por {desc}. Sin -PB: ya le pagaste {m} veces hoy."
        );
    }

    [TargetRpc]
    public void TargetAvisoHundidoNpc(NetworkConnection target, string nombreNpc)
    {
        string desc = string.IsNullOrEmpty(nombreNpc) ? "un NPC" : nombreNpc;
        NotificationManager.instance?.Mostrar("Fuiste hundido por el NPC " + desc + ".");
    }

    [TargetRpc]
    public void TargetAvisoAlmirante(NetworkConnection target, string mensaje)
    {
        // An empty message is dropped rather than shown as a blank notification.
        if (string.IsNullOrEmpty(mensaje)) return;
        NotificationManager.instance?.Mostrar(mensaje);
    }

    /// <summary>
    /// Builds a Spanish list from the positive amounts only, in the order oro, exp, perlas, PEL.
    /// The result is "" when none is positive. With all four present, for example 10, 5, 2 and 1,
    /// it produces "¡Ganaste 10 oro, 5 exp, 2 perlas y 1 PEL!".
    /// </summary>
    private static string TextoAnuncioRecompensa(int oro, int exp, int perlas, int pel)
    {
        List<string> p = new List<string>(4);
        if (oro > 0)
            p.Add($"{oro:N0} oro");
        if (exp > 0)
            p.Add($"{exp:N0} exp");
        if (perlas > 0)
            p.Add($"{perlas:N0} perlas");
        if (pel > 0)
            p.Add($"{pel:N0} PEL");

        if (p.Count == 0)
            return "";
        if (p.Count == 1)
            return "¡Ganaste " + p[0] + "!";
        if (p.Count == 2)
            return "¡Ganaste " + p[0] + " y " + p[1] + "!";

        // The last item is removed from the local list, so the Join places commas only between the
        // earlier items and "y" goes before the last one.
        string last = p[p.Count - 1];
        p.RemoveAt(p.Count - 1);
        return "¡Ganaste " + string.Join(", ", p) + " y " + last + "!";
    }
}
