/*
 * Drives the local player's ship from pointer input. Each frame, LateUpdate turns a click or touch
 * into a world point and checks what it hit. The result is a special NPC, a selectable target
 * (also handed to JugadorCombate) or a sea point that starts navigation through
 * IniciarNavegacionA. Update then moves the ship toward targetPosition in steps sized by speed and
 * the hull-health multiplier, goes around island land through IslaLayout, and stops on arrival or
 * after too many frames without progress. A one-tap speed boost spends a session resource, raises
 * speed for a while, starts a 10-second cooldown, spawns spark effects and saves the new count to
 * the server.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine.Networking;

/// <summary>
/// Lives on the ship object and looks up sibling components on it (JugadorDatos, JugadorVida,
/// JugadorCombate, JugadorDiseño, JugadorHabilidades, NetworkIdentity); most of these lookups are
/// null-checked before use.
/// </summary>
public class ClickHandler : MonoBehaviour
{
    /// <summary>
    /// Current navigation speed in world units per second; Start overwrites it from speedBase
    /// through AplicarVelocidadDesdeElite, and the boost logic switches it between speedBase and
    /// the boosted value.
    /// </summary>
    public float speed = 5f;
    /// <summary>
    /// Factor applied to speedBase while the boost is active, e.g. a base of 5 × 1.5 gives 7.5
    /// units per second.
    /// </summary>
    public float multiplicadorVelocidad = 1.5f;
    /// <summary>
    /// Becomes true on the owning client once NetworkIdentity reports isLocalPlayer; Update,
    /// LateUpdate and the boost button all return early while it is false.
    /// </summary>
    public bool esJugadorLocal = false;

    /// <summary>
    /// World point the ship is heading to, reset to the current position by DetenerMovimiento.
    /// LateUpdate declares a local with the same name, so clicks change this field only through
    /// IniciarNavegacionA.
    /// </summary>
    private Vector2 targetPosition;
    private bool moving = false;

    /// <summary>
    /// Detour direction passed by ref into IslaLayout.ResolverPasoMundo on every step; a nonzero
    /// value is treated as going around land and raises the stuck tolerance. It is reset to 0
    /// whenever a trip starts or ends.
    /// </summary>
    private int _islaSentidoRodear = 0;
    /// <summary>
    /// Counts frames without meaningful progress toward targetPosition; navigation is abandoned
    /// once it exceeds 70, or 320 near the island's lagoon or mouth.
    /// </summary>
    private int _islaFramesSinAvance = 0;
    /// <summary>
    /// Closest distance to the destination reached on this trip; a frame counts as progress only
    /// when it improves this by more than 0.05.
    /// </summary>
    private float _mejorDistDest = float.MaxValue;
    /// <summary>
    /// Currently selected target, kept in step with JugadorCombate.EstablecerObjetivo and with its
    /// selection frame through AlSeleccionar/AlDeseleccionar.
    /// </summary>
    private Transform objetivoActual;

    /// <summary>
    /// Visual rotation component cached in Start; when it is null, rotation updates are skipped
    /// through the null-conditional calls.
    /// </summary>
    private JugadorDiseño diseño;

    // --- Velocidad (boost + cooldown) ---
    private float speedBase = 5f;
    /// <summary>
    /// True from IntentarUsarBoostVelocidad until the frame in which boostRestante runs out in
    /// TickBoostVelocidad.
    /// </summary>
    private bool boostVelocidadActivo = false;
    /// <summary>
    /// Seconds of boost left, counted down with scaled deltaTime.
    /// </summary>
    private float boostRestante = 0f;
    /// <summary>
    /// Seconds of cooldown left; the boost button refuses while this is above 0.05.
    /// </summary>
    private float cdVelocidadRestante = 0f;
    /// <summary>
    /// Maximum unscaled seconds between two taps on the same ship for QuierePosicionarseSobre to
    /// treat them as a double tap.
    /// </summary>
    private const float VentanaDobleTap = 0.4f;
    /// <summary>
    /// Last whole-second cooldown value sent to the battle overlay, so the UI is notified once per
    /// displayed second instead of every frame.
    /// </summary>
    private int ultimoCdMostrado = -1;
    /// <summary>
    /// Unscaled time until which LateUpdate ignores map clicks; it is set 0.35 s ahead by the boost
    /// button and by ConsumirClickMapaPorUI.
    /// </summary>
    private float _ignorarClickMapaHasta = 0f;
    /// <summary>
    /// Last heading, used to smooth turns and as the spark direction when the ship is still; it
    /// starts pointing down.
    /// </summary>
    private Vector2 _ultimaDirMovimiento = Vector2.down;
    /// <summary>
    /// True while the target's selection frame is hidden because the target left fog vision, so
    /// Update hides it once and restores it once.
    /// </summary>
    private bool _marcoOcultoPorVision = false;

    public bool BoostVelocidadActivo => boostVelocidadActivo;
    /// <summary>
    /// Rounds the remaining cooldown up to whole seconds for display, e.g. 3.2 s shows 4; anything
    /// at or below 0.05 shows 0.
    /// </summary>
    public int CdVelocidadSegundos => cdVelocidadRestante > 0.05f ? Mathf.CeilToInt(cdVelocidadRestante) : 0;

    /// <summary>
    /// Read from JugadorHabilidades on each use rather than cached, so skill changes apply to the
    /// next boost.
    /// </summary>
    private float DuracionBoostActual =>
        JugadorHabilidades.DuracionBoostDe(GetComponent<JugadorHabilidades>());
    /// <summary>
    /// Countdown until the next burst of boost sparks; activation sets it to 0 so the first burst
    /// appears at once.
    /// </summary>
    private float destelloCd = 0f;
    /// <summary>
    /// The cooldown starts at activation, so it runs alongside the boost rather than after it.
    /// </summary>
    private const float CooldownBoostVelocidad = 10f;

    /// <summary>
    /// Static caches of UI panels found by name in ClickSobreBotonUIEn; they are shared by every
    /// instance, filled lazily and searched again while still null.
    /// </summary>
    private static GameObject _cachePanelReaparecer;
    private static GameObject _cachePanelComercio;
    private static GameObject _cachePanelAstillero;
    private static GameObject _cachePanelPerfil;
    private static GameObject _cachePanelMisiones;
    private static GameObject _cachePanelCuaderno;
    private static GameObject _cachePanelEspiar;
    private static GameObject _cachePanelHab;
    private static GameObject _cachePanelMapas;
    private static GameObject _cachePanelBarbosa;
    private static GameObject _cachePanelCaldero;

    private float MultVelocidadFuegoLocal()
    {
        // Scales the step by the ship's health through BarcoFuegoDanio; without JugadorVida the
        // factor is 1, so speed is unchanged.
        var vida = GetComponent<JugadorVida>();
        if (vida == null) return 1f;
        return BarcoFuegoDanio.MultVelocidadPorVida(vida.hp, vida.HpMax);
    }

    /// <summary>
    /// Collider-based pick: each overlapping collider is climbed to its ISeleccionable. The own
    /// ship, hidden targets, targets on another map and towers not hit strictly are dropped. Of the
    /// rest, the one whose root transform is nearest the point wins. Returns the collider, not the
    /// selectable, or null.
    /// </summary>
    private static Collider2D ColliderSeleccionableEn(Vector2 punto, GameObject yo)
    {
        // Includes trigger colliders in the overlap; this sets the global Physics2D flag, which
        // stays set for every later query.
        Physics2D.queriesHitTriggers = true;
        var cols = Physics2D.OverlapPointAll(punto);
        Collider2D best = null;
        float best2 = float.MaxValue;
        // Own map code, or empty when yo is null; an empty code makes MismoMapaVisible reject
        // every candidate.
        string mapC = yo != null ? MapaRutas.CodigoMapaDe(yo.transform) : "";
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] == null) continue;
            var it = cols[i].GetComponentInParent<ISeleccionable>();
            if (it == null) continue;
            var root = it.ObtenerTransform();
            if (root == null || EsYoMismo(root, yo)) continue;
            if (!EstaVisibleParaClick(root)) continue;
            if (!MismoMapaVisible(mapC, root)) continue;
            var torreRoot = root.GetComponentInParent<TorreIsla>();
            // Towers need the stricter hit test, so a click that only grazes a tower's wider
            // collider region does not select it.
            if (torreRoot != null && !PuntoSobreTorreEstricto(torreRoot, punto)) continue;
            // Squared distances are compared, which orders the candidates the same as real
            // distances.
            float d2 = ((Vector2)root.position - punto).sqrMagnitude;
            if (d2 < best2)
            {
                best2 = d2;
                best = cols[i];
            }
        }
        return best;
    }

    /// <summary>
    /// A candidate is the player's own ship if it is that transform, a descendant of it, or its
    /// nearest NetworkIdentity upward is the same one on yo. Null on either side returns false.
    /// </summary>
    private static bool EsYoMismo(Transform candidato, GameObject yo)
    {
        if (candidato == null || yo == null) return false;
        if (candidato == yo.transform || candidato.IsChildOf(yo.transform)) return true;
        var nid = yo.GetComponent<NetworkIdentity>();
        var nidC = candidato.GetComponentInParent<NetworkIdentity>();
        return nid != null && nidC != null && nid == nidC;
    }

    /// <summary>
    /// Bounds-based pick for objects that may lack colliders. It scans NPC ships, live monsters,
    /// towers and other players in that order and applies the same visibility and same-map filters.
    /// It returns the candidate nearest the click across all four groups, or null.
    /// </summary>
    private ISeleccionable SeleccionablePorSprite(Vector2 punto)
    {
        string mapC = MapaRutas.CodigoMapaDe(transform);
        ISeleccionable best = null;
        float best2 = float.MaxValue;

        // FindObjectsByType searches the whole scene on every click and considers only active
        // objects.
        var npcs = FindObjectsByType<NPCBarco>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < npcs.Length; i++)
        {
            // Transport NPCs and any NPC named Barbosa, in any letter case, are not selectable
            // through this path.
            if (npcs[i] == null || npcs[i].esTrasladador || string.Equals(npcs[i].nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (!EstaVisibleParaClick(npcs[i].transform)) continue;
            if (!MismoMapaVisible(mapC, npcs[i].transform)) continue;
            if (!PuntoSobreBarco(npcs[i].transform, punto)) continue;
            float d2 = ((Vector2)npcs[i].transform.position - punto).sqrMagnitude;
            if (d2 < best2)
            {
                best2 = d2;
                best = npcs[i];
            }
        }

        var monsters = FindObjectsByType<Monster>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < monsters.Length; i++)
        {
            // Dead monsters (hp at or below 0) are skipped, and only their root collider is used
            // as the hit area.
            if (monsters[i] == null || monsters[i].hp <= 0) continue;
            if (!EstaVisibleParaClick(monsters[i].transform)) continue;
            if (!MismoMapaVisible(mapC, monsters[i].transform)) continue;
            if (!PuntoSobreColliderRaiz(monsters[i].transform, punto)) continue;
            float d2 = ((Vector2)monsters[i].transform.position - punto).sqrMagnitude;
            if (d2 < best2)
            {
                best2 = d2;
                best = monsters[i];
            }
        }

        // Towers come from the static TorreIsla.Todas list instead of a scene search.
        var torres = TorreIsla.Todas;
        for (int i = 0; i < torres.Count; i++)
        {
            var torre = torres[i];
            if (torre == null || torre.hp <= 0) continue;
            if (!EstaVisibleParaClick(torre.transform)) continue;
            if (!MismoMapaVisible(mapC, torre.transform)) continue;
            if (!PuntoSobreTorreEstricto(torre, punto)) continue;
            float d2 = ((Vector2)torre.transform.position - punto).sqrMagnitude;
            if (d2 < best2)
            {
                best2 = d2;
                best = torre;
            }
        }

        // Other players use the same enlarged-bounds test as NPC ships; the local ship is
        // excluded.
        var jugadores = FindObjectsByType<JugadorSeleccionable>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < jugadores.Length; i++)
        {
            if (jugadores[i] == null || EsYoMismo(jugadores[i].transform, gameObject)) continue;
            if (!EstaVisibleParaClick(jugadores[i].transform)) continue;
            if (!MismoMapaVisible(mapC, jugadores[i].transform)) continue;
            if (!PuntoSobreBarco(jugadores[i].transform, punto)) continue;
            float d2 = ((Vector2)jugadores[i].transform.position - punto).sqrMagnitude;
            if (d2 < best2)
            {
                best2 = d2;
                best = jugadores[i];
            }
        }

        // On equal distances the earlier group keeps the pick, because only a strictly smaller
        // distance replaces it.
        return best;
    }

    /// <summary>Visible en cliente: jugadores/NPC enemigos requieren estar en el mapa visible y en niebla de visión.</summary>
    private static bool EstaVisibleParaClick(Transform t)
    {
        // Tests every matching component found upward from t, so a transform that matches several
        // blocks must pass all of them. Objects with none of these components, and the local
        // player, count as visible. With no local player the local map is empty, and every NPC,
        // monster, tower and remote player is rejected.
        if (t == null) return false;

        var npc = t.GetComponentInParent<NPCBarco>();
        if (npc != null)
        {
            // NPC ships must be alive, on the local player's map and inside fog vision.
            if (npc.hp <= 0) return false;
            string mapNpc = MapaRutas.CodigoMapaDe(npc.transform);
            string mapLocal = JugadorDatos.localJugador != null ? JugadorDatos.localJugador.mapaActual : "";
            if (string.IsNullOrEmpty(mapNpc) || string.IsNullOrEmpty(mapLocal)
                || !MapaRutas.MismoCodigo(mapNpc, mapLocal))
                return false;
            if (!NieblaVision.EstaEnVision(npc.transform.position)) return false;
        }

        var mon = t.GetComponentInParent<Monster>();
        if (mon != null)
        {
            if (mon.hp <= 0) return false;
            // The monster's own mapaActual is preferred; the map derived from its hierarchy is the
            // fallback.
            string mapMon = !string.IsNullOrEmpty(mon.mapaActual)
                ? mon.mapaActual
                : MapaRutas.CodigoMapaDe(mon.transform);
            string mapLocal = JugadorDatos.localJugador != null ? JugadorDatos.localJugador.mapaActual : "";
            if (string.IsNullOrEmpty(mapMon) || string.IsNullOrEmpty(mapLocal)
                || !MapaRutas.MismoCodigo(mapMon, mapLocal))
                return false;
            if (!NieblaVision.EstaEnVision(mon.transform.position)) return false;
        }

        var torre = t.GetComponentInParent<TorreIsla>();
        if (torre != null)
        {
            if (torre.hp <= 0) return false;
            string mapTorre = !string.IsNullOrEmpty(torre.mapaActual)
                ? torre.mapaActual
                : MapaRutas.CodigoMapaDe(torre.transform);
            string mapLocal = JugadorDatos.localJugador != null ? JugadorDatos.localJugador.mapaActual : "";
            if (string.IsNullOrEmpty(mapTorre) || string.IsNullOrEmpty(mapLocal)
                || !MapaRutas.MismoCodigo(mapTorre, mapLocal))
                return false;
            // Unlike ships and monsters, towers skip the vision test when fog is not active on the
            // current map.
            if (NieblaVision.ActivaEnMapaActual() && !NieblaVision.EstaEnVision(torre.transform.position))
                return false;
        }

        var jugador = t.GetComponentInParent<JugadorDatos>();
        if (jugador != null && !jugador.isLocalPlayer)
        {
            // Remote players without a positive user id are not clickable.
            if (jugador.idUsuario <= 0) return false;

            string mapJug = JugadorDatos.localJugador != null ? JugadorDatos.localJugador.mapaActual : "";
            if (string.IsNullOrEmpty(jugador.mapaActual) || string.IsNullOrEmpty(mapJug)
                || !MapaRutas.MismoCodigo(jugador.mapaActual, mapJug))
                return false;
            if (!NieblaVision.EstaEnVision(jugador.transform.position)) return false;
        }

        return true;
    }

    /// <summary>El objetivo está en el mismo mapa que el jugador local.</summary>
    private static bool MismoMapaVisible(string mapaLocal, Transform objetivo)
    {
        // Both codes must be non-empty; an empty local code rejects every target.
        if (objetivo == null) return false;
        string mapObjetivo = MapaRutas.CodigoMapaDe(objetivo);
        if (string.IsNullOrEmpty(mapaLocal) || string.IsNullOrEmpty(mapObjetivo)) return false;
        return MapaRutas.MismoCodigo(mapaLocal, mapObjetivo);
    }

    /// <summary>Barco NPC/jugador: colliders de la raíz y sprites (el barco NPC puede no tener Collider2D).</summary>
    private static bool PuntoSobreBarco(Transform barco, Vector2 punto)
    {
        // Tests enabled colliders, then non-sprite renderers, then sprites, in active children
        // only. Each set of bounds is grown by 0.85 in size (0.425 per side), so the clickable
        // area is wider than the drawn ship.
        if (barco == null) return false;
        Vector3 worldPt = new Vector3(punto.x, punto.y, 0f);

        var cols = barco.GetComponentsInChildren<Collider2D>(false);
        for (int i = 0; i < cols.Length; i++)
        {
            var c = cols[i];
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
            Bounds b = c.bounds;
            // Margen en XY; Z del collider.
            b.Expand(0.85f);
            // Bounds.Contains also checks Z, so the point takes the bounds' Z before the test.
            worldPt.z = b.center.z;
            if (b.Contains(worldPt)) return true;
        }

        var renderers = barco.GetComponentsInChildren<Renderer>(false);
        for (int i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            if (r == null || !r.enabled) continue;
            // Sprites are tested in the next loop, and particle renderers are not used as a hit
            // area.
            if (r is SpriteRenderer || r is ParticleSystemRenderer) continue;
            Bounds rb = r.bounds;
            // Zero-size bounds are skipped before expansion, so an empty renderer cannot turn into
            // a 0.85-wide hit box.
            if (rb.size.sqrMagnitude < 0.0001f) continue;
            rb.Expand(0.85f);
            worldPt.z = rb.center.z;
            if (rb.Contains(worldPt)) return true;
        }

        var sprites = barco.GetComponentsInChildren<SpriteRenderer>(false);
        for (int i = 0; i < sprites.Length; i++)
        {
            var sr = sprites[i];
            if (sr == null || !sr.enabled || sr.sprite == null) continue;
            Bounds sb = sr.bounds;
            sb.Expand(0.85f);
            worldPt.z = sb.center.z;
            if (sb.Contains(worldPt)) return true;
        }

        return false;
    }

    /// <summary>Monster: solo el collider de la raíz.</summary>
    private static bool PuntoSobreColliderRaiz(Transform t, Vector2 punto)
    {
        // Only the root's own collider counts; child colliders are ignored, and a missing or
        // disabled collider means no hit.
        if (t == null) return false;
        Collider2D col = t.GetComponent<Collider2D>();
        if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) return false;
        return col.OverlapPoint(punto);
    }

    /// <summary>Torre solo si el puntero está sobre el collider de la raíz o muy cerca del centro.</summary>
    private static bool PuntoSobreTorreEstricto(TorreIsla torre, Vector2 punto)
    {
        // Hit when the root collider overlaps the point, otherwise when the point lies within 0.95
        // of the tower's position. A click 0.9 away counts (0.81 ≤ 0.9025); one 1.0 away does not.
        if (torre == null) return false;
        var tr = torre.transform;
        // Primero el collider 2D de la raíz.
        var col = tr.GetComponent<Collider2D>();
        if (col != null && col.enabled && col.OverlapPoint(punto))
            return true;

        // Fallback: cerca del centro.
        float r = 0.95f;
        var p = (Vector2)tr.position;
        return (p - punto).sqrMagnitude <= r * r;
    }

    /// <summary>
    /// Time and target of the last tap on a ship, used for double-tap detection on mobile.
    /// </summary>
    private float _ultimoTapSel;
    private Transform _ultimoTapObjetivo;

    /// <summary>Botón de velocidad: un toque = acelerón; ignorado mientras haya cooldown.</summary>
    public void IntentarUsarBoostVelocidad()
    {
        // Checks run in order: cooldown first, then the impulse stock in SessionManager (a missing
        // SessionManager counts as zero). Then one impulse is spent, boost and cooldown start
        // together, old visuals are cleared, the overlay is notified and the new stock is saved.
        if (!esJugadorLocal) return;
        if (cdVelocidadRestante > 0.05f)
        {
            NotificationManager.instance?.ShowMessage($"Velocidad en cooldown ({CdVelocidadSegundos}s).");
            return;
        }

        int imp = SessionManager.instance != null ? SessionManager.instance.velocidad : 0;
        if (imp <= 0)
        {
            NotificationManager.instance?.ShowMessage("No tienes impulso de velocidad.");
            return;
        }

        // The stock is decremented locally before PersistirVelocidad sends it; the server response
        // is not read.
        SessionManager.instance.velocidad = imp - 1;
        SessionManager.NotificarClienteRecursosActualizados();

        boostVelocidadActivo = true;
        // With the defaults, speed becomes 5 × 1.5 = 7.5 for the skill-based duration.
        boostRestante = DuracionBoostActual;
        cdVelocidadRestante = CooldownBoostVelocidad;
        speed = speedBase * multiplicadorVelocidad;
        // Seeding the displayed value stops TickBoostVelocidad from sending a second notification
        // for the same second.
        ultimoCdMostrado = CdVelocidadSegundos;
        // Map clicks are ignored for 0.35 unscaled seconds, so the press on the boost button does
        // not also send the ship somewhere.
        _ignorarClickMapaHasta = Time.unscaledTime + 0.35f;
        QuitarEstelasAzules();
        QuitarBrilloVelocidad();
        destelloCd = 0f;
        LocalBattleOverlayUI.NotificarMunicionCambiada();
        StartCoroutine(PersistirVelocidad());
    }

    /// <summary>Quita la estela azul de velocidad.</summary>
    private void QuitarEstelasAzules()
    {
        // TrailRenderer en hijos (estela azul).
        var trails = GetComponentsInChildren<TrailRenderer>(true);
        // Scans all child trails, inactive ones included, and destroys only those whose object is
        // named EstelaVelocidad.
        for (int i = 0; i < trails.Length; i++)
        {
            var tr = trails[i];
            if (tr == null) continue;
            string n = tr.gameObject.name;
            if (n != "EstelaVelocidad") continue;
            // Clearing the trail and stopping emission hides it at once, because Destroy takes
            // effect only at the end of the frame.
            tr.Clear();
            tr.emitting = false;
            Destroy(tr.gameObject);
        }
        // transform.Find searches direct children only, which also catches a child of that name
        // that has no trail.
        var estela = transform.Find("EstelaVelocidad");
        if (estela != null) Destroy(estela.gameObject);
    }

    private void QuitarBrilloVelocidad()
    {
        // The glow is removed from LootDestellos before its object is destroyed.
        var glow = transform.Find("BrilloVelocidad");
        if (glow != null)
        {
            LootDestellos.Quitar(glow.gameObject);
            Destroy(glow.gameObject);
        }
    }

    /// <summary>Compatibilidad con llamadas antiguas: un toque = uso del impulso.</summary>
    public void AlternarBoostVelocidad() => IntentarUsarBoostVelocidad();

    /// <summary>
    /// Runs from Update for the local player. Boost and cooldown count down independently in scaled
    /// time. The overlay is notified at most once per frame: when the boost ends or the displayed
    /// second changes. With a 3-second boost, speed returns to speedBase while the cooldown still
    /// shows 7.
    /// </summary>
    private void TickBoostVelocidad()
    {
        bool uiBat = false;
        if (boostRestante > 0f)
        {
            boostRestante -= Time.deltaTime;
            if (boostRestante <= 0f)
            {
                boostRestante = 0f;
                boostVelocidadActivo = false;
                // Restores speedBase, which AplicarVelocidadDesdeElite may have changed during the
                // boost.
                speed = speedBase;
                uiBat = true;
                QuitarBrilloVelocidad();
            }
        }
        if (cdVelocidadRestante > 0f)
        {
            cdVelocidadRestante -= Time.deltaTime;
            if (cdVelocidadRestante < 0f) cdVelocidadRestante = 0f;
            int s = CdVelocidadSegundos;
            if (s != ultimoCdMostrado)
            {
                ultimoCdMostrado = s;
                uiBat = true;
            }
        }
        if (uiBat) LocalBattleOverlayUI.NotificarMunicionCambiada();
        // Sparks are spawned only while the boost is active.
        if (boostVelocidadActivo) TickDestellosVelocidad();
    }

    /// <summary>Destellos de viento detrás de la popa mientras dura el boost.</summary>
    private void TickDestellosVelocidad()
    {
        // Fires a burst every 0.045 s of scaled time. Each spark sits 0.35–1.35 behind the stern,
        // up to 0.55 to either side, plus up to 0.12 of random jitter.
        destelloCd -= Time.deltaTime;
        if (destelloCd > 0f) return;
        destelloCd = 0.045f;

        Vector2 dir = Vector2.zero;
        if (moving)
        {
            // While moving, the heading is the direction to targetPosition, and it is also stored
            // for frames when the ship is still.
            dir = targetPosition - (Vector2)transform.position;
            if (dir.sqrMagnitude > 0.0001f)
                _ultimaDirMovimiento = dir.normalized;
        }
        if (dir.sqrMagnitude < 0.0001f)
            dir = _ultimaDirMovimiento;

        // The stern is the reverse of the heading; with no usable heading it points down.
        Vector2 popa = dir.sqrMagnitude > 0.0001f ? -dir.normalized : Vector2.down;
        Vector2 lateral = new Vector2(-popa.y, popa.x);

        // Integer Random.Range excludes its upper bound, giving 2 to 4 sparks per burst.
        int n = Random.Range(2, 5);
        for (int i = 0; i < n; i++)
        {
            float atrás = Random.Range(0.35f, 1.35f);
            float ladoOffset = Random.Range(-0.55f, 0.55f);
            Vector3 o = transform.position
                      + (Vector3)(popa * atrás + lateral * ladoOffset)
                      + (Vector3)(Random.insideUnitCircle * 0.12f);
            // Keeps the ship's Z so the sparks render in the ship's plane.
            o.z = transform.position.z;

            var d = new GameObject("DestelloVelocidad");
            // Sparks hang from the ship's parent rather than the ship, keeping their world
            // position, so they stay behind while the ship sails on.
            if (transform.parent != null) d.transform.SetParent(transform.parent, true);
            d.transform.position = o;
            d.transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            d.transform.localScale = Vector3.one * Random.Range(0.38f, 0.72f);

            var sr = d.AddComponent<SpriteRenderer>();
            sr.sprite = FxSprites.ChispaEstrella();
            // Each spark takes a random tint between the two light blues.
            float t = Random.Range(0f, 1f);
            sr.color = Color.Lerp(
                new Color(0.25f, 0.85f, 1f, 1f),
                new Color(0.55f, 0.95f, 1f, 1f),
                t);
            sr.sortingOrder = 80;
            // Any exception from setting the sorting layer name is swallowed, so the spark is
            // still shown.
            try { sr.sortingLayerName = "Objects"; } catch { }

            // Each spark fades in its own coroutine run by this component.
            StartCoroutine(FadeDestelloVelocidad(sr, d));
        }
    }

    private IEnumerator FadeDestelloVelocidad(SpriteRenderer sr, GameObject go)
    {
        // Over a random 0.35–0.55 s, alpha falls linearly from the spark's alpha to zero while the
        // spark shrinks by 1.5% and drifts slightly each frame. The loop also ends if the renderer
        // or object is gone.
        float t = 0f;
        Color c = sr != null ? sr.color : Color.white;
        float dur = Random.Range(0.35f, 0.55f);
        var drift = (Vector3)(Random.insideUnitCircle * 0.004f);
        while (t < dur && sr != null && go != null)
        {
            t += Time.deltaTime;
            float a = 1f - t / dur;
            sr.color = new Color(c.r, c.g, c.b, c.a * a);
            go.transform.localScale *= 0.985f;
            go.transform.position += drift;
            yield return null;
        }
        // The spark is destroyed when the fade ends or its renderer disappeared first.
        if (go != null) Destroy(go);
    }

    private IEnumerator PersistirVelocidad()
    {
        // Uses the session id, or GuardadoTemporal.idUsuario when there is no SessionManager; an
        // id at or below 0 skips the save.
        int idPers = SessionManager.instance != null ? SessionManager.instance.id : GuardadoTemporal.idUsuario;
        if (idPers <= 0) yield break;
        WWWForm form = new WWWForm();
        form.AddField("id_usuario", idPers);
        form.AddField("velocidad", SessionManager.instance != null ? SessionManager.instance.velocidad : 0);
        // Posts the current impulse count as form fields; the using block disposes the request
        // once it has completed.
        using (UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("actualizar_velocidad.php"), form))
        {
            yield return www.SendWebRequest();
        }
    }

    void Start()
    {
        // The target starts at the current position, so the ship stays put until the first
        // accepted click.
        targetPosition = transform.position;
        diseño = GetComponent<JugadorDiseño>();
        AplicarVelocidadDesdeElite();
        // Sets the global Physics2D flag so overlap and raycast queries also hit trigger
        // colliders.
        Physics2D.queriesHitTriggers = true;
        QuitarEstelasAzules();
        AsegurarRbKinematicLocal();
    }

    /// <summary>Barco local: Rigidbody2D kinematic, sin gravedad ni velocidad.</summary>
    private void AsegurarRbKinematicLocal()
    {
        // Movement writes transform.position directly, and a kinematic body with no gravity or
        // velocity is not moved by physics. Nothing happens without a Rigidbody2D.
        var rb = GetComponent<Rigidbody2D>();
        if (rb == null) return;
        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.gravityScale = 0f;
        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;
    }

    /// <summary>Recalcula velocidad de navegación desde la sesión (0.5 … 20).</summary>
    public void AplicarVelocidadDesdeElite()
    {
        // Uses 5 unless the session value exceeds 0.1, then clamps to 0.5–20, so 25 becomes 20.
        // During a boost only speedBase changes, and TickBoostVelocidad applies it when the boost
        // ends.
        float v = 5f;
        if (SessionManager.instance != null && SessionManager.instance.velocidadJugadorElite > 0.1f)
            v = SessionManager.instance.velocidadJugadorElite;
        speedBase = Mathf.Clamp(v, 0.5f, 20f);
        if (!boostVelocidadActivo)
            speed = speedBase;
    }

    public void IniciarNavegacionA(Vector2 destino)
    {
        // No new destination is accepted while SnapMapaActivo is set; Update also halts the ship
        // then.
        var datos = GetComponent<JugadorDatos>();
        if (datos != null && datos.SnapMapaActivo)
            return;

        // Island checks use coordinates local to the map root, because IslaLayout works on
        // map-local points keyed by the root's name.
        var root = SpawnZonaMapa.RaizMapaDe(transform);
        bool conIsla = root != null && IslaBeneficios.MapaTieneIsla(root.name);

        if (conIsla)
        {
            var ld = (Vector2)root.InverseTransformPoint(destino);
            if (IslaLayout.EsClickTierraIsla(root.name, ld))
            {
                NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
                return;
            }
            // Besides the land-click test, land tiles and painted land art also reject the point.
            if (IslaLayout.EsTierraLocal(root.name, ld) || IslaLayout.PuntoEnArteTierra(root.name, ld))
            {
                NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
                return;
            }
            if (IslaLayout.EnZonaNavMeshIsla(root.name, ld)
                && IslaNavMesh.ProyectarDestinoWalkable(root, destino, out Vector2 proyectado))
            {
                // When projecting onto the walkable water moves the point by more than 0.85, the
                // click is rejected. A 0.9 shift is rejected (0.81 > 0.7225); a 0.8 shift is
                // accepted and the projected point is used.
                if ((proyectado - destino).sqrMagnitude > 0.85f * 0.85f)
                {
                    NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
                    return;
                }
                destino = proyectado;
            }
        }
        else
        {
            // Maps without an island reject sand or land that has no sea collider at the point.
            if (PuntoSobreArenaFueraDelMar(destino))
            {
                NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
                return;
            }
        }

        // Clamps to the map's navigable area. A clamp shift over 0.5 is rejected only when the
        // point is not over this map's sea and the map has no island. Otherwise the clamped point
        // is used, so a click slightly past the edge sails to the edge.
        Vector2 ok = SpawnZonaMapa.ClampMundoNavegacion(transform, destino);
        if ((ok - destino).sqrMagnitude > 0.5f * 0.5f && !PuntoSobreMarDelMapa(destino) && !conIsla)
        {
            NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
            return;
        }
        // The clamped point, not the raw click, becomes the destination.
        targetPosition = ok;
        moving = true;
        // Fresh trip state: no detour, no stuck frames, and the best distance equals the starting
        // distance.
        _islaSentidoRodear = 0;
        _islaFramesSinAvance = 0;
        _mejorDistDest = Vector2.Distance(transform.position, ok);
        // Drops any island path stored for this transform before the new trip.
        IslaNavMesh.InvalidarPath(transform);
        DestinoNavegacionMarca.Mostrar(targetPosition, transform.parent);
        Vector2 dir = ok - (Vector2)transform.position;
        // Turns the hull toward the destination right away unless it is within 0.1 (squared 0.01);
        // it passes false, the same value Update passes for slow, unboosted steps.
        if (dir.sqrMagnitude > 0.01f)
            diseño?.ActualizarRotacionVisual(dir, false);
    }

    void Update()
    {
        // Promotes this component to local control on the first frame Mirror's NetworkIdentity
        // reports isLocalPlayer, making the body kinematic at that moment; the flag is not cleared
        // afterwards.
        var netId = GetComponent<NetworkIdentity>();
        if (netId != null && netId.isLocalPlayer)
        {
            if (!esJugadorLocal)
            {
                AsegurarRbKinematicLocal();
            }
            esJugadorLocal = true;
        }

        // Remote copies stop here. The boost tick runs before the blocking checks, so boost and
        // cooldown keep counting during loading or while sunk.
        if (!esJugadorLocal) return;
        TickBoostVelocidad();

        // While the world-loading UI blocks, any move is cancelled every frame.
        if (CargaMundoUI.Bloqueando)
        {
            DetenerMovimiento();
            return;
        }

        // Recolocando tras cambiar de server: no navegar hasta terminar el snap.
        var datosSnap = GetComponent<JugadorDatos>();
        // Movement stops but the frame continues, so the clamps and target checks below still run.
        if (datosSnap != null && datosSnap.SnapMapaActivo)
            DetenerMovimiento();

        var vidaLocal = GetComponent<JugadorVida>();
        // A sunk ship is stopped and the map-change window is hidden.
        if (vidaLocal != null && vidaLocal.EstaHundido)
        {
            DetenerMovimiento();
            GestorMapas.instancia?.OcultarVentanaCambio();
            return;
        }

        // While the battle overlay blocks map input, the rest of the frame is skipped, including a
        // move in progress.
        if (LocalBattleOverlayUI.BloqueandoInputMapa)
            return;

        // Objetivo destruido: soltar la referencia.
        if (objetivoActual != null && objetivoActual.gameObject == null)
        {
            objetivoActual = null;
            _marcoOcultoPorVision = false;
        }

        if (moving)
        {
            // Per step: ask IslaLayout for the next point (which may go around land), clamp it,
            // rotate the visual and move. Then push out of blocked island areas, update progress
            // tracking, and decide between arriving and giving up.
            Vector2 antes = transform.position;
            // With speed 5 and multiplier 1 at 60 fps, a step is about 0.083 units; boosted to 7.5
            // it is 0.125.
            float stepWorld = speed * MultVelocidadFuegoLocal() * Time.deltaTime;
            Vector2 objetivoPaso = IslaLayout.ResolverPasoMundo(
                transform, targetPosition, stepWorld, out _, false, ref _islaSentidoRodear);

            // The step result is clamped to the map limits, detours included.
            objetivoPaso = SpawnZonaMapa.ClampMundoLimites(transform, objetivoPaso);
            float avance = Vector2.Distance(antes, objetivoPaso);
            Vector2 dirPaso = objetivoPaso - antes;

            // Steps under 0.0015 do not rotate the hull, so a ship pressed against land does not
            // spin.
            if (avance > 0.0015f)
            {
                Vector2 dirVisual = dirPaso.normalized;
                if (_ultimaDirMovimiento.sqrMagnitude > 0.01f)
                {
                    float dot = Vector2.Dot(_ultimaDirMovimiento, dirVisual);
                    // For fast steps (boost, or over 0.22 per frame), a sharp turn (dot below
                    // 0.35, about 70°) is blended to 82% of the new direction. Slower steps damp
                    // only near-reversals (dot below −0.35) with a 40% blend.
                    if (boostVelocidadActivo || stepWorld > 0.22f)
                    {
                        float gira = dot < 0.35f ? 0.82f : 1f;
                        if (gira < 1f)
                            dirVisual = Vector2.Lerp(_ultimaDirMovimiento, dirVisual, gira).normalized;
                    }
                    else if (dot < -0.35f)
                        dirVisual = Vector2.Lerp(_ultimaDirMovimiento, dirVisual, 0.4f).normalized;
                }
                diseño?.ActualizarRotacionVisual(dirVisual, boostVelocidadActivo || stepWorld > 0.22f);
                _ultimaDirMovimiento = dirVisual;
            }

            // Position is written directly, without physics.
            transform.position = objetivoPaso;

            // If the new spot is a player-blocking area of the island, the ship is pushed out of
            // land in the same frame.
            var rootBloq = SpawnZonaMapa.RaizMapaDe(transform);
            if (rootBloq != null && IslaBeneficios.MapaTieneIsla(rootBloq.name))
            {
                var postPaso = (Vector2)rootBloq.InverseTransformPoint(transform.position);
                if (IslaLayout.EsBloqueoJugador(rootBloq.name, postPaso))
                {
                    var limpio = IslaLayout.EmpujarFueraDeTierra(rootBloq.name, postPaso);
                    transform.position = rootBloq.TransformPoint(new Vector3(limpio.x, limpio.y, 0f));
                }
            }

            // Distance is measured after the land push, so a push away from the target counts
            // against progress.
            float distAhora = Vector2.Distance(transform.position, targetPosition);
            // Progress means a gain of more than 0.05 on the best distance. Otherwise: almost no
            // movement (under 0.002) adds a stuck frame. Movement while detouring takes one frame
            // off the counter, and movement without a detour resets it to 0.
            if (distAhora < _mejorDistDest - 0.05f)
            {
                _mejorDistDest = distAhora;
                _islaFramesSinAvance = 0;
            }
            else if (avance < 0.002f)
                _islaFramesSinAvance++;
            else if (_islaSentidoRodear != 0)
                _islaFramesSinAvance = Mathf.Max(0, _islaFramesSinAvance - 1);
            else
                _islaFramesSinAvance = 0;

            var rootLeyes = SpawnZonaMapa.RaizMapaDe(transform);
            // Near the island means detouring, or, on island maps, being in or aiming for the
            // lagoon, aiming to enter the island, or being in the mouth corridor. These cases
            // allow 320 stuck frames instead of 70 (about 5.3 s versus 1.2 s at 60 fps).
            bool cerca = _islaSentidoRodear != 0;
            if (!cerca && rootLeyes != null && IslaBeneficios.MapaTieneIsla(rootLeyes.name))
            {
                var mio = (Vector2)rootLeyes.InverseTransformPoint(transform.position);
                var dest = (Vector2)rootLeyes.InverseTransformPoint(targetPosition);
                cerca = IslaLayout.EstaEnLaguna(rootLeyes.name, mio)
                     || IslaLayout.EstaEnLaguna(rootLeyes.name, dest)
                     || IslaLayout.DestinoEsEntrarIsla(rootLeyes.name, dest)
                     || IslaLayout.EnCorredorBoca(IslaLayout.CentroLocalDeMapa(rootLeyes.name), mio);
            }
            int framesPerdido = cerca ? 320 : 70;

            // Within 0.35 of the target the trip ends, the best distance goes back to MaxValue and
            // the marker is hidden.
            if (distAhora < 0.35f)
            {
                moving = false;
                _islaSentidoRodear = 0;
                _islaFramesSinAvance = 0;
                _mejorDistDest = float.MaxValue;
                DestinoNavegacionMarca.Ocultar();
            }
            else if (_islaFramesSinAvance > framesPerdido)
            {
                // On giving up, a ship sitting on island land is nudged toward water by 1.2× a
                // normal step; then the trip ends as on arrival.
                var rootFail = SpawnZonaMapa.RaizMapaDe(transform);
                if (rootFail != null && IslaBeneficios.MapaTieneIsla(rootFail.name))
                {
                    var pos = (Vector2)rootFail.InverseTransformPoint(transform.position);
                    if (IslaLayout.EsTierraLocal(rootFail.name, pos))
                    {
                        var limpio = IslaLayout.EmpujarFueraDeTierra(rootFail.name, pos);
                        Vector3 destino = rootFail.TransformPoint(new Vector3(limpio.x, limpio.y, 0f));
                        transform.position = Vector2.MoveTowards(transform.position, destino,
                            speed * Time.deltaTime * 1.2f);
                    }
                }
                moving = false;
                _islaSentidoRodear = 0;
                _islaFramesSinAvance = 0;
                _mejorDistDest = float.MaxValue;
                DestinoNavegacionMarca.Ocultar();
            }
        }
        else
        {
            // When idle, the marker hides itself once the ship has reached it.
            DestinoNavegacionMarca.OcultarSiLlego(transform.position);
        }

        // Parche final: clamp del mundo y salir de la tierra de la isla.
        var pPos = (Vector2)transform.position;
        // The clamp runs every frame, moving or not. An idle ship on island land drifts out at
        // 0.8× speed capped at 0.14 per frame, e.g. about 0.067 per frame at speed 5 and 60 fps.
        Vector2 iPos = SpawnZonaMapa.ClampMundoLimites(transform, pPos);

        var miRoot = SpawnZonaMapa.RaizMapaDe(transform);
        if (miRoot != null && IslaBeneficios.MapaTieneIsla(miRoot.name) && !moving)
        {
            var local = (Vector2)miRoot.InverseTransformPoint(iPos);
            if (IslaLayout.EsTierraLocal(miRoot.name, local))
            {
                var limpio = IslaLayout.EmpujarFueraDeTierra(miRoot.name, local);
                Vector2 destinoCorregido = miRoot.TransformPoint(new Vector3(limpio.x, limpio.y, 0f));
                iPos = Vector2.MoveTowards(
                    iPos,
                    destinoCorregido,
                    Mathf.Min(speed * Time.deltaTime * 0.8f, 0.14f)
                );
            }
        }

        // Position is written back every frame, even when unchanged.
        transform.position = iPos;

        // Marcador del objetivo: se oculta en niebla.
        if (objetivoActual != null)
        {
            // Soltar el objetivo si está en otro mapa.
            var jdObj = GetComponent<JugadorDatos>();
            // Own map prefers JugadorDatos.MapaEfectivo, falling back to
            // MapaRutas.CodigoDeEntidad; the target's map uses its hierarchy code, then its entity
            // code. When either is empty, the target is kept.
            string mObj = jdObj != null ? jdObj.MapaEfectivo() : MapaRutas.CodigoDeEntidad(transform);
            string mOtro = MapaRutas.CodigoMapaDe(objetivoActual);
            if (string.IsNullOrEmpty(mOtro)) mOtro = MapaRutas.CodigoDeEntidad(objetivoActual);
            if (!string.IsNullOrEmpty(mObj) && !string.IsNullOrEmpty(mOtro)
                && !MapaRutas.MismoCodigo(mObj, mOtro))
            {
                // A target on another map is deselected, dropped and cleared from combat.
                objetivoActual.GetComponent<ISeleccionable>()?.AlDeseleccionar();
                objetivoActual = null;
                _marcoOcultoPorVision = false;
                GetComponent<JugadorCombate>()?.EstablecerObjetivo(null);
            }
            else if (NieblaVision.ActivaEnMapaActual()
                     && !NieblaVision.EstaEnVision(objetivoActual.position))
            {
                // Fog hides only the frame: the target stays in objetivoActual and in combat. The
                // flag makes the hide happen once, and the next branch restores the frame when the
                // target is back in vision or fog is off.
                if (!_marcoOcultoPorVision)
                {
                    objetivoActual.GetComponent<ISeleccionable>()?.AlDeseleccionar();
                    _marcoOcultoPorVision = true;
                }
            }
            else if (_marcoOcultoPorVision)
            {
                objetivoActual.GetComponent<ISeleccionable>()?.AlSeleccionar();
                _marcoOcultoPorVision = false;
            }
        }
    }

    void LateUpdate()
    {
        // Runs after Update has moved the ship. It uses the same early exits as Update; a right
        // click is handled before the left-click path.
        if (!esJugadorLocal) return;

        if (CargaMundoUI.Bloqueando) return;

        var vida = GetComponent<JugadorVida>();
        if (vida != null && vida.EstaHundido) return;

        if (LocalBattleOverlayUI.BloqueandoInputMapa)
            return;

        // A right click deselects unless it is over blocking UI, and it never navigates.
        if (Input.GetMouseButtonDown(1))
        {
            if (!ClickSobreBotonUI()) DeseleccionarTodo();
            return;
        }

        // Needs a left click or a new touch that is not on UI, and must be past the ignore window.
        if (!TryObtenerPunteroMapa(out Vector2 pantalla)) return;
        if (Time.unscaledTime < _ignorarClickMapaHasta)
            return;

        // Pantalla → mundo: plano del mapa o, si no, la cámara principal.
        Vector2 targetPosition;
        if (!MapaPantalla.PantallaAPlanoMapa(pantalla, out targetPosition))
        {
            // Without a main camera, the point becomes the world origin.
            Vector3 mundo = Camera.main != null ? Camera.main.ScreenToWorldPoint(pantalla) : Vector3.zero;
            targetPosition = new Vector2(mundo.x, mundo.y);
        }

        // Three hit sources are gathered: the nearest selectable by collider, the nearest by
        // sprite bounds, and the collider from a zero-length raycast, which works as a point test.
        // The selectable collider is preferred over the raycast.
        Collider2D hitCollider = ColliderSeleccionableEn(targetPosition, gameObject);
        ISeleccionable itemEncontradoSprite = SeleccionablePorSprite(targetPosition);
        var rayTerreno = Physics2D.Raycast(targetPosition, Vector2.zero);
        Collider2D colisionParaNav = hitCollider != null ? hitCollider : rayTerreno.collider;

        // The Barbosa and cauldron handlers run first; when either one handles the click, nothing
        // else happens.
        if (ClickEnBarbosa(targetPosition, colisionParaNav))
            return;

        if (ClickEnCaldero(targetPosition, colisionParaNav))
            return;

        // When this map's loot, sea, border or land lies under the point, it replaces the collider
        // found so far; the sprite-based pick is unaffected.
        colisionParaNav = ResolverColliderNavegacion(targetPosition, colisionParaNav);

        // The sprite-based pick comes first and the collider is only a fallback. Either way, the
        // candidate is filtered again: not the own ship, visible, same map, strict hit for towers.
        ISeleccionable itemEncontrado = itemEncontradoSprite;
        if (itemEncontrado == null && colisionParaNav != null)
            itemEncontrado = colisionParaNav.GetComponentInParent<ISeleccionable>();
        if (itemEncontrado != null && EsYoMismo(itemEncontrado.ObtenerTransform(), gameObject))
            itemEncontrado = null;
        if (itemEncontrado != null && !EstaVisibleParaClick(itemEncontrado.ObtenerTransform()))
            itemEncontrado = null;
        if (itemEncontrado != null && !MismoMapaVisible(
                MapaRutas.CodigoMapaDe(transform), itemEncontrado.ObtenerTransform()))
            itemEncontrado = null;
        if (itemEncontrado != null
            && itemEncontrado.ObtenerTransform() != null
            && itemEncontrado.ObtenerTransform().GetComponentInParent<TorreIsla>() != null
            && !PuntoSobreTorreEstricto(
                itemEncontrado.ObtenerTransform().GetComponentInParent<TorreIsla>(), targetPosition))
            itemEncontrado = null;

        if (itemEncontrado != null)
        {
            var xf = itemEncontrado.ObtenerTransform();
            // Ctrl+click on a rival player also posts its name to chat, before the selection logic
            // runs.
            AnunciarJugadorEnChatSiControl(xf);

            // Ctrl, or a double tap on mobile, on another player's ship sails onto it instead of
            // selecting it.
            if (EsBarcoJugadorRival(xf) && QuierePosicionarseSobre(xf))
            {
                IniciarNavegacionA(xf.position);
                return;
            }

            // For a new target, the old one's frame is cleared first; then the new one is selected
            // and handed to combat.
            if (objetivoActual == null || objetivoActual != xf)
            {
                if (objetivoActual != null && objetivoActual.gameObject != null)
                    objetivoActual.GetComponent<ISeleccionable>()?.AlDeseleccionar();
                objetivoActual = xf;
                _marcoOcultoPorVision = false;

                itemEncontrado.AlSeleccionar();
                GetComponent<JugadorCombate>()?.EstablecerObjetivo(objetivoActual);
            }
            else
            {
                // Clicking the same target again re-selects it and sends it to combat again, which
                // also restores a frame hidden by fog.
                _marcoOcultoPorVision = false;
                itemEncontrado.AlSeleccionar();
                GetComponent<JugadorCombate>()?.EstablecerObjetivo(objetivoActual);
            }
        }
        else
        {
            // Clic sobre el propio barco: navegar al punto.
            if (colisionParaNav != null)
            {
                // A click on the own hull sails to that point instead of being treated as terrain.
                var propio = colisionParaNav.GetComponentInParent<ISeleccionable>();
                if (propio != null && EsYoMismo(propio.ObtenerTransform(), gameObject))
                {
                    IniciarNavegacionA(targetPosition);
                    return;
                }
            }

            // Mar, borde y loot antes que la arena de la isla.
            if (colisionParaNav != null)
            {
                // Sea, any Borde* tag and loot navigate unless the point is island land; loot
                // sails to the loot object's position rather than to the click.
                string tagCol = colisionParaNav.gameObject.tag;
                if (tagCol == "Mar" || tagCol.StartsWith("Borde") || tagCol == "Brillo" || tagCol == "Cofre")
                {
                    if (ClicEnArenaDeIsla(targetPosition))
                    {
                        NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
                        return;
                    }
                    // Brillo/cofre: navegar al objeto.
                    if (tagCol == "Brillo" || tagCol == "Cofre")
                    {
                        IniciarNavegacionA(colisionParaNav.transform.position);
                        return;
                    }
                    IniciarNavegacionA(targetPosition);
                    return;
                }
                // Any other tag goes through the checks in order: island land rejects, island
                // water navigates, this map's sea navigates, and everything else shows the
                // message.
                if (ClicEnArenaDeIsla(targetPosition))
                {
                    NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
                    return;
                }
                if (ClicEnAguaDeIsla(targetPosition))
                {
                    IniciarNavegacionA(targetPosition);
                    return;
                }
                if (PuntoSobreMarDelMapa(targetPosition))
                {
                    IniciarNavegacionA(targetPosition);
                    return;
                }
                bool esTerrenoNoNavegable = tagCol == "Tierra"
                                            || EsColliderArenaOTierra(colisionParaNav)
                                            || PuntoSobreArenaFueraDelMar(targetPosition);
                if (esTerrenoNoNavegable)
                {
                    NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
                    return;
                }
                NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
                return;
            }

            // With no collider at all, the same order applies: island land, island water, map sea,
            // then the message.
            if (ClicEnArenaDeIsla(targetPosition))
            {
                NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
                return;
            }
            if (ClicEnAguaDeIsla(targetPosition))
            {
                IniciarNavegacionA(targetPosition);
                return;
            }
            if (PuntoSobreMarDelMapa(targetPosition))
            {
                IniciarNavegacionA(targetPosition);
                return;
            }
            if (PuntoSobreArenaFueraDelMar(targetPosition))
            {
                NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
            }
            else
            {
                NotificationManager.instance?.ShowMessage("Debes darle click en el mar");
            }
        }
    }

    /// <summary>El otro barco es jugador (no NPC).</summary>
    private bool EsBarcoJugadorRival(Transform t)
    {
        // A rival is another object with JugadorDatos above it and no NPCBarco; null and the own
        // ship return false.
        if (t == null || EsYoMismo(t, gameObject)) return false;
        if (t.GetComponentInParent<NPCBarco>() != null) return false;
        return t.GetComponentInParent<JugadorDatos>() != null;
    }

    /// <summary>Ctrl + clic: escribe en el chat global nombre e ID del jugador.</summary>
    private void AnunciarJugadorEnChatSiControl(Transform t)
    {
        // Requires either Control key. The name falls back to "Pirata", and the ID comes from the
        // name label, then from JugadorDatos; with no label and idUsuario 42, the line reads
        // "Pirata  ·  ID 42".
        if (t == null || !EsBarcoJugadorRival(t)) return;
        if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) return;

        var nombreCom = t.GetComponent<MostrarNombreEnPrefab>()
                        ?? t.GetComponentInParent<MostrarNombreEnPrefab>();
        var jd = t.GetComponent<JugadorDatos>();
        if (jd == null) jd = t.GetComponentInParent<JugadorDatos>();

        string nombre = nombreCom != null && !string.IsNullOrEmpty(nombreCom.nombreJugador)
            ? nombreCom.nombreJugador
            : "Pirata";
        int pid = 0;
        if (nombreCom != null && nombreCom.idJugador > 0) pid = nombreCom.idJugador;
        else if (jd != null) pid = jd.idUsuario;

        string linea = pid > 0 ? $"{nombre}  ·  ID {pid}" : nombre;
        // Added to the local global-chat UI as a Sistema message.
        ChatUI.Instance?.AgregarMensaje("global", "Sistema", linea, false);
    }

    /// <summary>Ctrl o doble toque (móvil) sobre barco = mover encima.</summary>
    private bool QuierePosicionarseSobre(Transform objetivo)
    {
        // Control wins on any platform. On desktop without Control the result is false and no tap
        // is recorded.
        if (objetivo == null) return false;
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            return true;
        if (!OrientacionMovil.EsDispositivoMovil()) return false;

        // On mobile, it is a double tap when the same target was tapped within 0.4 unscaled
        // seconds before.
        bool dobleTap = _ultimoTapObjetivo == objetivo
                     && Time.unscaledTime - _ultimoTapSel <= VentanaDobleTap;
        // The tap is recorded on every mobile call, including the one that completes a double tap.
        _ultimoTapObjetivo = objetivo;
        _ultimoTapSel = Time.unscaledTime;
        return dobleTap;
    }

    private static bool EsColliderArenaOTierra(Collider2D col)
    {
        // Land is the Tierra tag, or an object named Tierra or Arena in any letter case.
        if (col == null) return false;
        if (col.CompareTag("Tierra")) return true;
        string name = col.gameObject.name;
        return name == "Tierra" || name == "Arena"
            || string.Equals(name, "Tierra", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Arena", System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool EsColliderDeMarOTierra(Collider2D col)
    {
        // Map terrain is land, or the tags Mar, Borde*, Brillo or Cofre.
        if (col == null) return false;
        if (EsColliderArenaOTierra(col)) return true;
        string tag = col.gameObject.tag;
        return tag == "Mar" || tag.StartsWith("Borde") || tag == "Brillo" || tag == "Cofre";
    }

    private static bool PerteneceAlMapa(Collider2D col, Transform mapa)
    {
        // A null map accepts any collider, so maps without a root do not filter.
        if (col == null) return false;
        if (mapa == null) return true;
        return col.transform == mapa || col.transform.IsChildOf(mapa);
    }

    /// <summary>
    /// Clic sobre tierra/arena de la isla del mapa.
    /// </summary>
    private bool ClicEnArenaDeIsla(Vector2 mundo)
    {
        // Only island maps qualify; any of the three IslaLayout land tests in map-local space
        // counts.
        var mapaObj = SpawnZonaMapa.RaizMapaDe(transform);
        if (mapaObj == null || !IslaBeneficios.MapaTieneIsla(mapaObj.name))
            return false;

        Vector2 local = mapaObj.InverseTransformPoint(mundo);
        return IslaLayout.EsClickTierraIsla(mapaObj.name, local)
            || IslaLayout.EsTierraLocal(mapaObj.name, local)
            || IslaLayout.PuntoEnArteTierra(mapaObj.name, local);
    }

    /// <summary>Laguna local de la isla (misma lógica que navegación).</summary>
    private bool ClicEnAguaDeIsla(Vector2 mundo)
    {
        // A non-land point within 8.95 of the island's local centre counts as island water, so a
        // point 9 away does not. Distances are in map-local units, so the root's scale affects
        // them.
        var mapaObj = SpawnZonaMapa.RaizMapaDe(transform);
        if (mapaObj == null || !IslaBeneficios.MapaTieneIsla(mapaObj.name))
            return false;

        Vector2 local = mapaObj.InverseTransformPoint(mundo);
        if (IslaLayout.EsTierraLocal(mapaObj.name, local))
            return false;

        Vector2 centro = IslaLayout.CentroLocalDeMapa(mapaObj.name);
        const float radioZonaIsla = 8.95f;
        return (local - centro).magnitude <= radioZonaIsla;
    }

    /// <summary>Collider de mar (tag Mar o Borde*) bajo el cursor en este mapa.</summary>
    private bool PuntoSobreMarDelMapa(Vector2 mundo)
    {
        // The point must be inside the navigation area; then any Mar or Borde* collider belonging
        // to this map counts.
        if (!SpawnZonaMapa.MundoDentroNavegacion(transform, mundo))
            return false;

        var mapaObj = SpawnZonaMapa.RaizMapaDe(transform);
        var cols = Physics2D.OverlapPointAll(mundo);
        for (int i = 0; i < cols.Length; i++)
        {
            if (!PerteneceAlMapa(cols[i], mapaObj)) continue;
            string tag = cols[i].gameObject.tag;
            if (tag == "Mar" || tag.StartsWith("Borde"))
                return true;
        }
        return false;
    }

    /// <summary>Arena/Tierra donde no hay mar.</summary>
    private bool PuntoSobreArenaFueraDelMar(Vector2 mundo)
    {
        // On island maps, layout land returns true at once; otherwise the point needs land with no
        // sea or border, so sand overlapping sea stays navigable.
        var mapaObj = SpawnZonaMapa.RaizMapaDe(transform);
        if (mapaObj != null && IslaBeneficios.MapaTieneIsla(mapaObj.name))
        {
            Vector2 local = mapaObj.InverseTransformPoint(mundo);
            if (IslaLayout.EsTierraLocal(mapaObj.name, local))
                return true;
        }

        var cols = Physics2D.OverlapPointAll(mundo);
        bool tocaTierra = false;
        bool tocaMar = false;
        for (int i = 0; i < cols.Length; i++)
        {
            var col = cols[i];
            if (!PerteneceAlMapa(col, mapaObj)) continue;
            if (EsColliderArenaOTierra(col))
                tocaTierra = true;
            var tag = col.gameObject.tag;
            if (tag == "Mar" || tag.StartsWith("Borde"))
                tocaMar = true;
        }

        return tocaTierra && !tocaMar;
    }

    /// <summary>Si el raycast dio arena pero hay mar en el mismo punto, priorizar mar.</summary>
    private Collider2D ResolverColliderNavegacion(Vector2 punto, Collider2D colision)
    {
        // Sorts this map's colliders under the point into land, loot, sea and border, keeping the
        // last of each kind. Land wins when there is no sea and no loot, even with a border.
        // Otherwise the order is loot, sea, border, then land. With nothing of this map there, the
        // given collider is returned unchanged, including null.
        var mapaObj = SpawnZonaMapa.RaizMapaDe(transform);
        var cols = Physics2D.OverlapPointAll(punto);
        Collider2D tierra = null;
        Collider2D mar = null;
        Collider2D bordeMar = null;
        Collider2D loot = null;
        for (int i = 0; i < cols.Length; i++)
        {
            if (!PerteneceAlMapa(cols[i], mapaObj)) continue;
            if (EsColliderArenaOTierra(cols[i]))
            {
                tierra = cols[i];
                continue;
            }
            string tag = cols[i].gameObject.tag;
            if (tag == "Brillo" || tag == "Cofre")
                loot = cols[i];
            else if (tag == "Mar")
                mar = cols[i];
            else if (tag.StartsWith("Borde"))
                bordeMar = cols[i];
        }

        if (tierra != null && mar == null && loot == null)
            return tierra;
        if (loot != null) return loot;
        if (mar != null) return mar;
        if (bordeMar != null) return bordeMar;
        if (tierra != null) return tierra;

        if (PerteneceAlMapa(colision, mapaObj))
        {
            EsColliderDeMarOTierra(colision);
            return colision;
        }

        return colision;
    }

    /// <summary>Descartar click ya manejado (UI de habilidades) para que no navegue.</summary>
    public void ConsumirClickMapaPorUI()
    {
        // Call this from a UI handler in the frame of the press; LateUpdate then drops map clicks
        // for 0.35 unscaled seconds.
        _ignorarClickMapaHasta = Time.unscaledTime + 0.35f;
    }

    /// <summary>Detiene navegación y oculta el marcador (usado al abrir teletransporte, etc.).</summary>
    public void DetenerMovimiento()
    {
        // Also resets the target to the current position; _mejorDistDest is left as is until the
        // next IniciarNavegacionA.
        moving = false;
        _islaSentidoRodear = 0;
        _islaFramesSinAvance = 0;
        targetPosition = transform.position;
        DestinoNavegacionMarca.Ocultar();
    }

    public void DeseleccionarTodo()
    {
        // Does nothing when no target is selected.
        if (objetivoActual != null)
        {
            objetivoActual.GetComponent<ISeleccionable>()?.AlDeseleccionar();
            objetivoActual = null;
            _marcoOcultoPorVision = false;
            GetComponent<JugadorCombate>()?.EstablecerObjetivo(null);
        }
    }

    private bool TryObtenerPunteroMapa(out Vector2 screenPos)
    {
        // When any touch exists, the mouse is ignored and the first touch that began this frame
        // off UI is used. Touches on UI are skipped, so another finger can still click the map.
        screenPos = default;
        if (Input.touchCount > 0)
        {
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch touch = Input.GetTouch(i);
                // Only touches in their Began phase count, so a held finger does not click again
                // every frame.
                if (touch.phase != TouchPhase.Began) continue;
                if (ClickSobreBotonUIEn(touch.position)) continue;
                screenPos = touch.position;
                return true;
            }
            return false;
        }

        if (!Input.GetMouseButtonDown(0)) return false;
        screenPos = Input.mousePosition;
        // For the mouse, only the frame the left button went down counts, and only off UI.
        return !ClickSobreBotonUIEn(screenPos);
    }

    private bool ClickSobreBotonUI()
    {
        // Uses the first touch if there is one, otherwise the mouse position.
        Vector2 pos = Input.mousePosition;
        if (Input.touchCount > 0) pos = Input.GetTouch(0).position;
        return ClickSobreBotonUIEn(pos);
    }

    private bool ClickSobreBotonUIEn(Vector2 pos)
    {
        // True means the map must ignore the pointer. Checks run in order: known HUD names on the
        // hit object or its ancestors, large panels open anywhere, the travel and cauldron panels,
        // then generic UI controls. Without an EventSystem nothing blocks.
        if (UnityEngine.EventSystems.EventSystem.current == null) return false;

        var pointerData = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
        { position = pos };

        var resultados = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
        UnityEngine.EventSystems.EventSystem.current.RaycastAll(pointerData, resultados);

        for (int i = 0; i < resultados.Count; i++)
        {
            var go = resultados[i].gameObject;
            if (go == null) continue;

            Transform t = go.transform;
            while (t != null)
            {
                var n = t.name;
                // Names are checked on the hit object and each of its ancestors, so any child of
                // these HUD roots blocks too.
                if (n == "BattleBalasPopup" || n == "BattleItemsPopup"
                    || n == "HPOverlayPanel"
                    || n.StartsWith("BtnVelocidad") || n.StartsWith("BtnItem")
                    || n.StartsWith("BtnDisparar") || n.StartsWith("BtnCancelar") || n.StartsWith("BtnReparar")
                    || n == "BtnReportarError" || n.StartsWith("BtnMun") || n.StartsWith("BtnToggle")
                    || n.StartsWith("BtnBalas") || n.StartsWith("BtnArpones")
                    || n.StartsWith("BtnItems") || n.StartsWith("BtnHotbarUp") || n == "BtnSalir"
                    || n == "HudLockButton"
                    || n.StartsWith("AutoInd") || n == "AutoHit" || n == "AutoBadge" || n == "PanelSuperior"
                    || n == "BarraMenuFila" || n == "BarraMenuDrop"
                    || n == "ChatHud" || n == "ClanRoot"
                    || n == "CamJoystick" || n == "HudHpExpRow" || n == "BtnCentrarCamaraMovil" || n == "ZoomSlider")
                    return true;
                t = t.parent;
            }
        }

        // These panels block map clicks anywhere on screen while open; most are tested with
        // activeSelf, the spy and skills panels with activeInHierarchy.
        var cReaparecer = PanelCache(ref _cachePanelReaparecer, "panelReaparecer");
        if (cReaparecer != null && cReaparecer.activeSelf) return true;

        var cComercio = PanelCache(ref _cachePanelComercio, "ComercioPanel");
        if (cComercio != null && cComercio.activeSelf) return true;

        var cAstillero = PanelCache(ref _cachePanelAstillero, "AstilleroPanel");
        if (cAstillero != null && cAstillero.activeSelf) return true;

        var cPerfil = PanelCache(ref _cachePanelPerfil, "PerfilPanel");
        if (cPerfil != null && cPerfil.activeSelf) return true;

        var cMisiones = PanelCache(ref _cachePanelMisiones, "MisionesPanel");
        if (cMisiones != null && cMisiones.activeSelf) return true;

        var cCuaderno = PanelCache(ref _cachePanelCuaderno, "CuadernoPanel");
        if (cCuaderno != null && cCuaderno.activeSelf) return true;

        var cEspiar = PanelCache(ref _cachePanelEspiar, "EspiarPanel");
        if (cEspiar != null && cEspiar.activeInHierarchy) return true;

        var cHab = PanelCache(ref _cachePanelHab, "HabilidadesPanel");
        if (cHab != null && cHab.activeInHierarchy) return true;

        var cMapas = PanelCache(ref _cachePanelMapas, "MapaMundoPanel");
        if (cMapas != null && cMapas.activeSelf) return true;

        var pointerData2 = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
        { position = pos };
        var resultados2 = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
        UnityEngine.EventSystems.EventSystem.current.RaycastAll(pointerData2, resultados2);

        var panelBarbosa = PanelCache(ref _cachePanelBarbosa, "BarbosaViajePanel");
        // While the travel panel is shown, this check also handles its input: the close button
        // closes it, a Celda_ cell requests travel, other hits inside are kept, and a click
        // outside closes it. The map ignores the click in every case.
        if (panelBarbosa != null && panelBarbosa.activeInHierarchy)
        {
            for (int i = 0; i < resultados2.Count; i++)
            {
                var go = resultados2[i].gameObject;
                if (go == null) continue;

                Transform t = go.transform;
                while (t != null)
                {
                    if (t.name == "BtnCerrarPanel")
                    {
                        BarbosaViajeUI.CerrarSiAbierto();
                        return true;
                    }
                    if (t.name.StartsWith("Celda_"))
                    {
                        // The cell name after the Celda_ prefix is passed to IntentarViajar, e.g.
                        // Celda_X passes X.
                        BarbosaViajeUI.IntentarViajar(t.name.Substring("Celda_".Length));
                        return true;
                    }
                    // The walk stops at the panel or its canvas, so higher ancestors are not
                    // checked.
                    if (t.name == "BarbosaViajePanel" || t.name == "BarbosaViajeCanvas")
                        break;
                    t = t.parent;
                }
            }

            if (RaycastTocaPanelBarbosa(resultados2, panelBarbosa))
                return true;

            // A click anywhere else while the panel is open closes it and is still consumed.
            BarbosaViajeUI.CerrarSiAbierto();
            return true;
        }

        var panelCaldero = PanelCache(ref _cachePanelCaldero, "CalderoMojoPanel");
        // Cauldron panel: clicks inside are kept and clicks outside close it; the map ignores
        // both.
        if (panelCaldero != null && panelCaldero.activeInHierarchy)
        {
            if (RaycastTocaPanelBarbosa(resultados2, panelCaldero))
                return true;
            CalderoUI.CerrarSiAbierto();
            return true;
        }

        // Finally, hits under travel, cauldron, minimap or battle-overlay components, names
        // containing BotonCambiar, a few HUD names, or any standard or TMP control block the map.
        for (int i = 0; i < resultados2.Count; i++)
        {
            var go = resultados2[i].gameObject;
            if (go == null) continue;

            if (go.GetComponentInParent<BarbosaViajeUI>() != null) return true;
            if (go.GetComponentInParent<CalderoUI>() != null) return true;
            if (go.GetComponentInParent<MiniMapa>() != null) return true;
            if (go.name.Contains("BotonCambiar")) return true;
            if (go.GetComponentInParent<LocalBattleOverlayUI>() != null) return true;

            for (Transform t = go.transform; t != null; t = t.parent)
            {
                var n = t.name;
                if (n == "BattleBalasPopup" || n == "BattleItemsPopup" || n == "CamJoystick" || n == "HudHpExpRow"
                    || n == "BtnCentrarCamaraMovil" || n == "ZoomSlider")
                    return true;
            }

            if (go.GetComponentInParent<UnityEngine.UI.Button>() != null
                || go.GetComponentInParent<UnityEngine.UI.Slider>() != null
                || go.GetComponentInParent<UnityEngine.UI.Toggle>() != null
                || go.GetComponentInParent<UnityEngine.UI.Scrollbar>() != null
                || go.GetComponentInParent<TMPro.TMP_InputField>() != null
                || go.GetComponentInParent<TMPro.TMP_Dropdown>() != null)
                return true;
        }

        // Hits on plain UI without any of these controls do not block.
        return false;
    }

    /// <summary>Panel de Barbosa/Caldero: basta raycast del panel o sus hijos para retener el click.</summary>
    private static bool RaycastTocaPanelBarbosa(
        System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> resultados,
        GameObject panel)
    {
        // True when any hit is the panel or one of its descendants; used for both the travel and
        // the cauldron panel.
        if (panel == null) return false;
        for (int i = 0; i < resultados.Count; i++)
        {
            var go = resultados[i].gameObject;
            if (go == null) continue;
            if (go.transform == panel.transform || go.transform.IsChildOf(panel.transform))
                return true;
        }
        return false;
    }

    private static GameObject PanelCache(ref GameObject cache, string nombre)
    {
        // GameObject.Find only returns active objects, so a panel that is inactive during a lookup
        // stays uncached. Once found, the reference is reused; a destroyed panel compares equal to
        // null and is searched for again.
        if (cache == null) cache = GameObject.Find(nombre);
        return cache;
    }

    private static bool EsObjetoBarbosa(Component c)
    {
        // Anything with BarbosaLocal above it counts as part of Barbosa.
        return c != null && c.GetComponentInParent<BarbosaLocal>() != null;
    }

    /// <summary>Clic en Barbosa: navega si está lejos, si no abre el panel de viaje.</summary>
    private bool ClickEnBarbosa(Vector2 clickPosition, Collider2D hitCollider)
    {
        // Uses the hit collider if it belongs to Barbosa, otherwise the first overlapping collider
        // that does; the click must also land on a visible sprite. It returns true whenever
        // Barbosa was clicked, so LateUpdate stops there.
        Transform barbosa = null;
        if (EsObjetoBarbosa(hitCollider))
        {
            var local = hitCollider.GetComponentInParent<BarbosaLocal>();
            barbosa = local != null ? local.transform : hitCollider.transform;
        }
        else
        {
            var overlaps = Physics2D.OverlapPointAll(clickPosition);
            for (int i = 0; i < overlaps.Length; i++)
            {
                if (!EsObjetoBarbosa(overlaps[i])) continue;
                var local = overlaps[i].GetComponentInParent<BarbosaLocal>();
                barbosa = local != null ? local.transform : overlaps[i].transform;
                break;
            }
        }

        if (barbosa == null) return false;

        // Solo si el clic cae sobre el sprite de Barbosa.
        if (!PuntoSobreSpriteBarbosa(barbosa, clickPosition)) return false;

        // When the player is far, the ship sails to Barbosa; when near, the travel panel opens.
        if (!BarbosaLocal.JugadorLocalCerca(barbosa))
        {
            IniciarNavegacionA(barbosa.position);
            return true;
        }

        BarbosaViajeUI.Mostrar();
        return true;
    }

    /// <summary>Caldero Mojo: misma lógica que Barbosa — navega primero si estás lejos.</summary>
    private bool ClickEnCaldero(Vector2 clickPosition, Collider2D hitCollider)
    {
        // Works only with a local player on the map that MapaRutas.EsTortuga accepts.
        if (JugadorDatos.localJugador == null || !MapaRutas.EsTortuga(JugadorDatos.localJugador.mapaActual))
            return false;

        // Sets the same global trigger-hit flag as ColliderSeleccionableEn.
        Physics2D.queriesHitTriggers = true;

        // Caldero más cercano bajo el clic.
        Transform best = null;
        float best2 = float.MaxValue;
        var calderos = FindObjectsByType<CalderoLocal>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < calderos.Length; i++)
        {
            var c = calderos[i];
            // Cauldrons not meant to show on their assigned map are skipped; the nearest one whose
            // sprite contains the click wins.
            if (c == null || !CalderoLocal.DebeMostrarseEn(c.mapaAsignado)) continue;
            if (!PuntoSobreSpriteCaldero(c.transform, clickPosition)) continue;
            float d2 = ((Vector2)c.transform.position - clickPosition).sqrMagnitude;
            if (d2 < best2)
            {
                best2 = d2;
                best = c.transform;
            }
        }

        // Used only when no sprite matched, e.g. a click on the cauldron's collider outside its
        // enlarged sprite bounds.
        if (best == null && EsObjetoCaldero(hitCollider))
        {
            var local = hitCollider.GetComponentInParent<CalderoLocal>();
            if (local != null && CalderoLocal.DebeMostrarseEn(local.mapaAsignado))
                best = local.transform;
        }

        if (best == null) return false;

        if (!CalderoLocal.JugadorLocalCerca(best))
        {
            IniciarNavegacionA(best.position);
            // When far, the ship sails toward the cauldron and a localized hint is shown; when
            // near, the panel opens.
            NotificationManager.instance?.ShowMessage(Loc.T("aviso.acercate_al_caldero"));
            return true;
        }

        CalderoUI.Mostrar();
        return true;
    }

    private static bool PuntoSobreSpriteCaldero(Transform caldero, Vector2 click)
    {
        if (caldero == null) return false;
        // Inactive children are included, but disabled renderers and renderers without a sprite
        // are skipped; bounds grow by 0.6 in size (0.3 per side).
        foreach (var sr in caldero.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null || !sr.enabled || sr.sprite == null) continue;
            var b = sr.bounds;
            b.Expand(0.6f);
            var p = new Vector3(click.x, click.y, b.center.z);
            if (b.Contains(p)) return true;
        }
        return false;
    }

    private static bool EsObjetoCaldero(Component c)
    {
        // Anything with CalderoLocal above it counts as the cauldron.
        return c != null && c.GetComponentInParent<CalderoLocal>() != null;
    }

    private static bool PuntoSobreSpriteBarbosa(Transform barbosa, Vector2 click)
    {
        // Solo los SpriteRenderer visibles de Barbosa.
        var renderers = barbosa.GetComponentsInChildren<SpriteRenderer>(false);
        // Uses exact sprite bounds with no margin; conSprite counts usable sprites, so an object
        // with none accepts any click that got this far.
        int conSprite = 0;
        for (int i = 0; i < renderers.Length; i++)
        {
            var sr = renderers[i];
            if (sr == null || !sr.enabled || sr.sprite == null) continue;
            conSprite++;
            Vector3 world = new Vector3(click.x, click.y, sr.bounds.center.z);
            if (!sr.bounds.Contains(world)) continue;
            return true;
        }
        // Sin SpriteRenderer visible: aceptar el clic.
        return conSprite == 0;
    }
}
