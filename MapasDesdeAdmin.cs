/*
 * Keeps the children of the scene's "Mapas" root in step with the map list returned by
 * obtener_mapas.php, and builds required maps locally when that list can't be had. AsegurarMapas
 * is the entry coroutine: it decides from cached state whether a download is due, runs
 * ClonarDesdeAdmin, and otherwise falls back to AsegurarMapasCriticosFallback, which clones
 * missing maps from a template through AsegurarMapaLocal. Each new map is built by
 * ClonarMapaSinNetworkIdentities, then stripped of entities by map kind, given a MapaInfo and
 * given sea and sand sprites. AsignarPadreCuandoExista waits for a map to appear and reparents an
 * object into it. The static flags are shared by all these calls, reset at play start and cleared
 * when AsegurarMapas sees a different root instance.
 */
using Mirror;
using SimpleJSON;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Sincroniza los mapas fijos (Mapa_1_1, Tortuga_1, Bono, etc.) con la base de datos.
/// Mantiene la posición original de la plantilla en la escena y clona sin NetworkIdentity.
/// </summary>
public static class MapasDesdeAdmin
{
    /// <summary>
    /// Instance ID of the "Mapas" root seen by the last AsegurarMapas call; 0 means none has been
    /// seen yet.
    /// </summary>
    static int _raizId;
    /// <summary>
    /// True once a load, or a fallback that left the needed maps present, has finished for the
    /// current root; it gates the cache checks in AsegurarMapas and the extra load attempts inside
    /// AsignarPadreCuandoExista.
    /// </summary>
    static bool _listo;
    /// <summary>
    /// Busy flag: while it is true, other AsegurarMapas calls wait frame by frame instead of
    /// starting a second download.
    /// </summary>
    static bool _corriendo;
    /// <summary>
    /// True only when the last ClonarDesdeAdmin parsed a non-empty list; it shortens the cache
    /// window from 30 to 15 seconds and enables the no-download shortcut.
    /// </summary>
    static bool _ultimoOk;

    /// <summary>
    /// Runs at the start of each play session, before the scene loads, so statics kept from an
    /// earlier session (as when the editor skips domain reload) don't carry over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetEstaticos()
    {
        _raizId = 0;
        _listo = false;
        _corriendo = false;
        _ultimoOk = false;
        _ultimaCarga = -999f;
        _avisosMapaFaltante.Clear();
    }

    // Mapas que deben existir siempre. Si la red falla, se crean desde Mapa_1_1.
    static readonly string[] MapasCriticosFallback = { "Tortuga_1", "Tortuga_2" };

    /// <summary>
    /// Works out which world map the local player needs: the player's effective map, else the saved
    /// map, else the map stored locally for the saved id. The result goes through
    /// MapaRutas.ElegirMapaEntrada with the stored map, and anything that isn't a world code yields
    /// an empty string, meaning no requirement.
    /// </summary>
    static string MapaNecesarioActual()
    {
        string m = "";
        if (JugadorDatos.localJugador != null)
            m = JugadorDatos.localJugador.MapaEfectivo();
        if (string.IsNullOrEmpty(m))
            m = GuardadoTemporal.mapa;
        if (string.IsNullOrEmpty(m))
            m = GuardadoTemporal.LeerMapaLocal(GuardadoTemporal.Id);
        m = MapaRutas.ElegirMapaEntrada(m, GuardadoTemporal.LeerMapaLocal(GuardadoTemporal.Id));
        if (!MapaRutas.EsCodigoMundo(m)) return "";
        return m;
    }

    /// <summary>
    /// True when any entry of MapasCriticosFallback is absent, or when the needed map is known and
    /// absent; an empty needed map counts as present.
    /// </summary>
    static bool FaltaAlgunCritico()
    {
        for (int i = 0; i < MapasCriticosFallback.Length; i++)
        {
            if (Buscar(MapasCriticosFallback[i]) == null)
                return true;
        }
        string necesario = MapaNecesarioActual();
        return !string.IsNullOrEmpty(necesario) && Buscar(necesario) == null;
    }

    /// <summary>
    /// Picks the transform to clone, in this order: the preferred template found by code, the
    /// preferred name as a direct child, Mapa_1_1, the first direct child whose name starts with
    /// Mapa_ in any case and isn't a bono map, a Tortuga or a bono instance, and finally the first
    /// child of any kind. Returns null only when raiz is null or has no children.
    /// </summary>
    static Transform ElegirPlantillaFuente(Transform raiz, string plantillaPreferida)
    {
        if (raiz == null) return null;
        Transform fuente = null;
        if (!string.IsNullOrEmpty(plantillaPreferida))
        {
            fuente = Buscar(plantillaPreferida);
            if (fuente == null) fuente = raiz.Find(plantillaPreferida);
        }
        if (fuente == null) fuente = Buscar("Mapa_1_1");
        if (fuente == null)
        {
            for (int i = 0; i < raiz.childCount; i++)
            {
                Transform c = raiz.GetChild(i);
                if (c == null || string.IsNullOrEmpty(c.name)) continue;
                if (!c.name.StartsWith("Mapa_", System.StringComparison.OrdinalIgnoreCase)) continue;
                if (MapaRutas.EsMapaBono(c.name) || MapaRutas.EsTortuga(c.name)) continue;
                if (MapaBonoInstancia.EsInstancia(c.name)) continue;
                fuente = c;
                break;
            }
        }
        if (fuente == null && raiz.childCount > 0)
            fuente = raiz.GetChild(0);
        return fuente;
    }

    /// <summary>Garantiza un mapa fijo no-bono copiando la plantilla más cercana.</summary>
    public static Transform AsegurarMapaLocal(string codigo, string plantillaPreferida = null)
    {
        // An existing map matching the code is returned as is; bono instances are only looked up
        // and never cloned here.
        if (string.IsNullOrEmpty(codigo)) return null;
        if (MapaBonoInstancia.EsInstancia(codigo))
            return Buscar(codigo);
        Transform yaHay = Buscar(codigo);
        if (yaHay != null) return yaHay;

        GameObject go = GameObject.Find("Mapas");
        if (go == null) return null;
        Transform raiz = go.transform;
        // An empty template name falls back to Mapa_1_1, which ElegirPlantillaFuente tries before
        // its generic search.
        if (string.IsNullOrEmpty(plantillaPreferida))
            plantillaPreferida = "Mapa_1_1";
        Transform fuente = ElegirPlantillaFuente(raiz, plantillaPreferida);
        if (fuente == null)
        {
            Debug.LogWarning("[MapasDesdeAdmin] Sin plantilla local para " + codigo);
            return null;
        }
        GameObject clon = ClonarMapaSinNetworkIdentities(fuente, raiz, codigo);
        Transform m = clon.transform;
        BordesDeMapa.AsegurarEn(m);
        // The clone carries whatever the template had, so entities are stripped by map kind:
        // Tortuga maps lose boat NPCs, chests and glows, bono maps lose chests and glows, and
        // other maps lose their cauldrons.
        if (MapaRutas.EsTortuga(codigo)) LimpiarEntidadesDeTortuga(m);
        else if (MapaRutas.EsMapaBono(codigo)) LimpiarLootDeMapaBono(m);
        else QuitarCalderosDeMapaNormal(m);

        MapaInfo mi = m.GetComponent<MapaInfo>();
        if (mi == null) mi = m.gameObject.AddComponent<MapaInfo>();
        mi.nombreMapa = codigo;
        // With no server row, the level is 0 for Tortuga maps and 1 otherwise, and the sea type is
        // dark for bono maps and normal otherwise.
        mi.nivelRequerido = MapaRutas.EsTortuga(codigo) ? 0 : 1;
        mi.mar = MapaRutas.EsMapaBono(codigo) ? "oscuro" : "normal";
        string codMarLocal = codigo;
        // A bono map without a sea asset of its own borrows Mapa_Bono_1's assets when those exist,
        // and the same code is used for the sand below.
        if (MapaRutas.EsMapaBono(codigo) && !MapaLocalAssets.ExisteMar(codigo)
            && MapaLocalAssets.ExisteMar("Mapa_Bono_1"))
            codMarLocal = "Mapa_Bono_1";
        // An empty URL makes AplicarMar tint the sea by type instead of loading a sprite.
        string urlMarLocal = MapaLocalAssets.ExisteMar(codMarLocal) ? MapaLocalAssets.UrlMar(codMarLocal) : "";
        AplicarMar(m, mi.mar, urlMarLocal);
        AplicarArena(m, codMarLocal);
        // Ground and loot renderers are disabled after the sprites are requested; the sprite
        // callbacks only swap sprites and don't enable the renderers again.
        OcultarRenderersSueloYLoot(m);
        Debug.Log("[MapasDesdeAdmin] Fallback local " + codigo + " desde " + fuente.name);
        return m;
    }

    /// <summary>Crea mapas críticos si faltan y refresca arena/mar (offline o BD vacía).</summary>
    public static void AsegurarMapasCriticosFallback()
    {
        // The bono template goes first, so it exists before the critical and needed maps are
        // checked; each AsegurarMapaLocal call returns at once for maps already present.
        AsegurarPlantillaBono();
        for (int i = 0; i < MapasCriticosFallback.Length; i++)
            AsegurarMapaLocal(MapasCriticosFallback[i], "Mapa_1_1");
        // Asegurar el mapa al que va el jugador.
        string necesario = MapaNecesarioActual();
        if (!string.IsNullOrEmpty(necesario))
            AsegurarMapaLocal(necesario, "Mapa_1_1");
    }

    /// <summary>
    /// Looks up a map among the direct children of the "Mapas" root, first by exact name, then by
    /// MapaRutas.MismoCodigo over each child. GameObject.Find ignores inactive objects, so an
    /// inactive root gives null.
    /// </summary>
    public static Transform Buscar(string codigo)
    {
        if (string.IsNullOrEmpty(codigo)) return null;
        GameObject go = GameObject.Find("Mapas");
        if (go == null) return null;
        Transform raiz = go.transform;
        Transform t = raiz.Find(codigo);
        if (t != null) return t;
        foreach (Transform hijo in raiz)
        {
            if (hijo != null && MapaRutas.MismoCodigo(hijo.name, codigo))
                return hijo;
        }
        return null;
    }

    /// <summary>
    /// Parents hijo under the map named codigoMapa once that map exists. Maps of the local player's
    /// own area (bono instances, the player's effective map, or any map when that is empty) trigger
    /// AsegurarMapas and get a long wait; other maps get a brief wait, and hijo stays where it is
    /// if they never appear.
    /// </summary>
    public static IEnumerator AsignarPadreCuandoExista(Transform hijo, string codigoMapa, string etiqueta)
    {
        if (hijo == null || string.IsNullOrEmpty(codigoMapa)) yield break;
        bool mapaDelLocal = false;
        if (MapaBonoInstancia.EsInstancia(codigoMapa))
            mapaDelLocal = true;
        else if (JugadorDatos.localJugador != null)
        {
            string loc = JugadorDatos.localJugador.MapaEfectivo();
            mapaDelLocal = string.IsNullOrEmpty(loc) || MapaRutas.MismoCodigo(loc, codigoMapa);
        }

        Transform mapa = Buscar(codigoMapa);
        if (mapa == null && mapaDelLocal)
            yield return AsegurarMapas();

        float t = 0;
        // The wait uses unscaled time, so a paused or slowed timeScale doesn't stretch the 8 or
        // 0.35 second limit.
        float timeout = mapaDelLocal ? 8f : 0.35f;
        while (mapa == null && t < timeout)
        {
            mapa = Buscar(codigoMapa);
            if (mapa != null) break;
            yield return null;
            t += Time.unscaledDeltaTime;
            // After 0.2 seconds, while no load has completed, the loop runs AsegurarMapas again;
            // that call first waits out any load already in progress.
            if (mapaDelLocal && !_listo && t > 0.2f)
                yield return AsegurarMapas();
        }

        // When the wait runs out, a warning is logged only for the local player's maps, and only
        // once per code because HashSet.Add returns false on repeats.
        if (mapa != null)
        {
            // An inactive map is switched on before anything is parented to it.
            if (!mapa.gameObject.activeSelf) mapa.gameObject.SetActive(true);
            if (MapaBonoInstancia.EsInstancia(codigoMapa) || MapaRutas.EsMapaBono(codigoMapa))
            {
                if (hijo.parent == mapa) yield break;
                // Parenting with worldPositionStays false keeps the local position, which is then
                // clamped to the map: either axis beyond 48.8 or NaN resets it to the map's
                // origin, so local (60, 3) becomes (0, 0, 0) while (10, -5) stays with z set to 0.
                hijo.SetParent(mapa, false);
                Vector3 lp = hijo.localPosition;
                const float maxLocalBono = 48.8f;
                if (Mathf.Abs(lp.x) > maxLocalBono || Mathf.Abs(lp.y) > maxLocalBono ||
                    float.IsNaN(lp.x) || float.IsNaN(lp.y))
                    lp = Vector3.zero;
                lp.z = 0f;
                hijo.localPosition = lp;
                // Non-player objects get their NetworkTransformBase state reset after the move, so
                // network state buffered before it is dropped.
                if (hijo.GetComponent<JugadorDatos>() == null)
                {
                    var nb = hijo.GetComponent<NetworkTransformBase>();
                    if (nb != null) nb.ResetState();
                }
            }
            else
            {
                bool esJugador = hijo.GetComponent<JugadorDatos>() != null;
                // An object coming from a bono map is handled like a player, so its bono-local
                // position gets the same range check in its new map.
                bool esBonoHijo = hijo.parent != null &&
                    (MapaRutas.EsMapaBono(hijo.parent.name) || MapaBonoInstancia.EsInstancia(hijo.parent.name));
                if (hijo.parent == mapa) yield break;
                if (esJugador || esBonoHijo)
                {
                    hijo.SetParent(mapa, false);
                    Vector3 lp = hijo.localPosition;
                    const float maxLocal = 48.8f;
                    bool fueraDeRango = Mathf.Abs(lp.x) > maxLocal || Mathf.Abs(lp.y) > maxLocal ||
                        float.IsNaN(lp.x) || float.IsNaN(lp.y);
                    if (fueraDeRango)
                        lp = Vector3.zero;
                    lp.z = 0f;
                    // Players keep their local position unless it was out of range; other objects
                    // in this branch take the clamped value and a network state reset.
                    if (!esJugador)
                    {
                        hijo.localPosition = lp;
                        var nb = hijo.GetComponent<NetworkTransformBase>();
                        if (nb != null) nb.ResetState();
                    }
                    else if (fueraDeRango)
                        hijo.localPosition = lp;
                }
                else if (hijo.GetComponent<NPCBarco>() != null || hijo.GetComponent<Monster>() != null ||
                         hijo.GetComponent<NPCVisibilidad>() != null)
                {
                    // Boats, monsters and NPCs with NPCVisibilidad keep their local x and y
                    // relative to the new map, with z flattened to 0.
                    hijo.SetParent(mapa, false);
                    Vector3 lp = hijo.localPosition;
                    lp.z = 0f;
                    hijo.localPosition = lp;
                }
                else
                    hijo.SetParent(mapa);
            }
        }
        else if (mapaDelLocal && _avisosMapaFaltante.Add(codigoMapa))
            Debug.LogWarning("[" + etiqueta + "] No se encontró el mapa '" + codigoMapa + "' en el cliente.");
    }

    /// <summary>
    /// Entry coroutine that makes sure maps are loaded. It resets cached state when the root
    /// instance changes, waits for any running load, then either skips the download or runs
    /// ClonarDesdeAdmin under the busy flag.
    /// </summary>
    public static IEnumerator AsegurarMapas()
    {
        GameObject raizGo = GameObject.Find("Mapas");
        if (raizGo == null)
        {
            Debug.LogWarning("[MapasDesdeAdmin] No hay GameObject Mapas.");
            yield break;
        }

        // The instance ID of the "Mapas" root identifies the loaded scene. A new root means the
        // scene was reloaded, so the cached "ready" state, last-load time and busy flag belong to
        // objects that are gone (a load cut short with its host never reaches its finally).
        int id = raizGo.GetInstanceID();
        if (_raizId != id)
        {
            _raizId = id;
            _listo = false;
            _corriendo = false;
            _ultimaCarga = -999f;
        }
        while (_corriendo) yield return null;

        // Cache window: 15 seconds after a good server load, 30 after a fallback. For example,
        // with the last load at t=100 after success and now t=110, 10 < 15, so with nothing
        // missing the download is skipped and only the local fallback pass runs.
        bool faltaCritico = FaltaAlgunCritico();
        float ttl = _ultimoOk ? 15f : 30f;
        if (_listo && Time.unscaledTime - _ultimaCarga < ttl && !faltaCritico)
        {
            AsegurarMapasCriticosFallback();
            yield break;
        }

        // Second shortcut: a root that already has children and whose last load succeeded needs no
        // new download even after the window expires; the load time is refreshed, so the first
        // check passes for the next 15 seconds.
        bool yaHayMapas = raizGo.transform.childCount > 0;
        if (yaHayMapas && _listo && !faltaCritico && _ultimoOk)
        {
            _ultimaCarga = Time.unscaledTime;
            AsegurarMapasCriticosFallback();
            yield break;
        }

        // The flag is cleared in finally so an exception during the load doesn't leave other
        // callers waiting.
        _corriendo = true;
        try
        {
            _ultimoOk = false;
            yield return ClonarDesdeAdmin(raizGo.transform);

            // After a failed load the fallback maps are built, and the state counts as ready when
            // the root already had maps, the needed map exists, or nothing critical is missing;
            // otherwise _listo stays false and the next call tries again.
            if (!_ultimoOk)
            {
                AsegurarMapasCriticosFallback();
                bool listo = yaHayMapas ||
                             Buscar(MapaNecesarioActual()) != null ||
                             !FaltaAlgunCritico();
                if (listo)
                {
                    _listo = true;
                    _ultimaCarga = Time.unscaledTime;
                }
            }
            else
                _listo = true;
        }
        finally
        {
            _corriendo = false;
        }
    }

    /// <summary>
    /// Time of the last load counted for caching; -999 makes the first window check fail, so the
    /// first call downloads.
    /// </summary>
    static float _ultimaCarga = -999f;

    /// <summary>
    /// Builds a copy of a map without networked objects. A new empty root takes the template's
    /// layer, tag, active state and local pose, gets its root components through
    /// CopiarComponentesRaizMapa, and receives an instance of each direct child that has no
    /// NetworkIdentity on itself or below.
    /// </summary>
    public static GameObject ClonarMapaSinNetworkIdentities(Transform plantilla, Transform padre, string nombre)
    {
        GameObject go = new GameObject(nombre);
        go.layer = plantilla.gameObject.layer;
        // Assigning a tag not defined in the project throws; the clone then keeps the default tag.
        try { go.tag = plantilla.gameObject.tag; } catch { }
        // Active state is set before the children are instantiated, so an inactive template gives
        // an inactive clone whose children don't run Awake until it is activated.
        go.SetActive(plantilla.gameObject.activeSelf);
        go.transform.SetParent(padre, false);
        go.transform.localPosition = plantilla.localPosition;
        go.transform.localRotation = plantilla.localRotation;
        go.transform.localScale = plantilla.localScale;

        CopiarComponentesRaizMapa(plantilla.gameObject, go);

        for (int i = 0; i < plantilla.childCount; i++)
        {
            Transform c = plantilla.GetChild(i);
            if (c == null) continue;
            // A child is skipped whole when it or any descendant, inactive ones included, has a
            // NetworkIdentity, so networked entities don't end up in the clone.
            if (c.GetComponentInChildren<NetworkIdentity>(true) != null) continue;
            GameObject hijo = Object.Instantiate(c.gameObject, go.transform);
            // Name and local pose are copied explicitly, so the child matches the template's
            // layout under the new root without the "(Clone)" suffix.
            hijo.name = c.name;
            hijo.transform.localPosition = c.localPosition;
            hijo.transform.localRotation = c.localRotation;
            hijo.transform.localScale = c.localScale;
        }
        return go;
    }

    /// <summary>Asegura plantilla Mapa_Bono_1 en escena (copiada de Mapa_1_1).</summary>
    public static Transform AsegurarPlantillaBono()
    {
        // Creates Mapa_Bono_1 from a normal template if it is absent; unlike the other clones it
        // is placed at the root's origin, is level 1 with a dark sea, and keeps its ground
        // renderers enabled.
        Transform yaHay = Buscar("Mapa_Bono_1");
        if (yaHay != null) return yaHay;

        GameObject mapasGo = GameObject.Find("Mapas");
        if (mapasGo == null) return null;
        Transform raiz = mapasGo.transform;

        Transform normalBase = ElegirPlantillaFuente(raiz, "Mapa_1_1");
        if (normalBase == null) return null;

        GameObject go = ClonarMapaSinNetworkIdentities(normalBase, raiz, "Mapa_Bono_1");
        Transform m = go.transform;
        m.localPosition = Vector3.zero;
        BordesDeMapa.AsegurarEn(m);
        LimpiarLootDeMapaBono(m);

        MapaInfo info = m.GetComponent<MapaInfo>();
        if (info == null) info = m.gameObject.AddComponent<MapaInfo>();
        info.nombreMapa = "Mapa_Bono_1";
        info.nivelRequerido = 1;
        info.mar = "oscuro";
        string urlBono = MapaLocalAssets.ExisteMar("Mapa_Bono_1")
            ? MapaLocalAssets.UrlMar("Mapa_Bono_1") : "";
        AplicarMar(m, "oscuro", urlBono);
        AplicarArena(m, "Mapa_Bono_1");
        Debug.Log($"[MapasDesdeAdmin] Plantilla Mapa_Bono_1 creada desde {normalBase.name}");
        return m;
    }

    public static IEnumerator CoAsegurarPlantillaBono()
    {
        // Gives the server load a chance to provide Mapa_Bono_1 before building it locally.
        if (Buscar("Mapa_Bono_1") != null) yield break;
        yield return AsegurarMapas();
        if (Buscar("Mapa_Bono_1") == null)
            AsegurarPlantillaBono();
    }

    /// <summary>
    /// Copies the root's 2D colliders, Rigidbody2D, SpriteRenderer and MapaInfo onto the clone.
    /// Colliders are added by their runtime type with shared settings, plus shape data for box,
    /// circle, capsule and polygon; other collider types get only the shared settings. The other
    /// three components are copied only when the target lacks them.
    /// </summary>
    static void CopiarComponentesRaizMapa(GameObject desde, GameObject hasta)
    {
        if (desde == null || hasta == null) return;
        var cols = desde.GetComponents<Collider2D>();
        for (int i = 0; i < cols.Length; i++)
        {
            Collider2D c = cols[i];
            if (c == null) continue;
            System.Type t = c.GetType();
            Collider2D nueva = hasta.AddComponent(t) as Collider2D;
            // AddComponent returns null when the type can't be added, and that collider is
            // skipped.
            if (nueva == null) continue;
            nueva.isTrigger = c.isTrigger;
            nueva.offset = c.offset;
            nueva.sharedMaterial = c.sharedMaterial;
            nueva.usedByEffector = c.usedByEffector;
            nueva.compositeOperation = c.compositeOperation;
            if (c is BoxCollider2D box && nueva is BoxCollider2D nb)
            {
                nb.size = box.size;
                nb.edgeRadius = box.edgeRadius;
            }
            else if (c is CircleCollider2D circ && nueva is CircleCollider2D nc)
                nc.radius = circ.radius;
            else if (c is CapsuleCollider2D caps && nueva is CapsuleCollider2D ncap)
            {
                ncap.size = caps.size;
                ncap.direction = caps.direction;
            }
            else if (c is PolygonCollider2D pol && nueva is PolygonCollider2D npol)
            {
                // pathCount is set first so each SetPath index exists; a polygon with 2 paths
                // copies paths 0 and 1.
                npol.pathCount = pol.pathCount;
                for (int p = 0; p < pol.pathCount; p++)
                    npol.SetPath(p, pol.GetPath(p));
            }
        }

        var rb = desde.GetComponent<Rigidbody2D>();
        if (rb != null && hasta.GetComponent<Rigidbody2D>() == null)
        {
            var nrb = hasta.AddComponent<Rigidbody2D>();
            nrb.bodyType = rb.bodyType;
            nrb.simulated = rb.simulated;
            nrb.gravityScale = rb.gravityScale;
            nrb.constraints = rb.constraints;
        }

        var sr = desde.GetComponent<SpriteRenderer>();
        if (sr != null && hasta.GetComponent<SpriteRenderer>() == null)
        {
            var nsr = hasta.AddComponent<SpriteRenderer>();
            nsr.sprite = sr.sprite;
            nsr.color = sr.color;
            nsr.sortingLayerID = sr.sortingLayerID;
            nsr.sortingOrder = sr.sortingOrder;
            nsr.flipX = sr.flipX;
            nsr.flipY = sr.flipY;
            nsr.sharedMaterial = sr.sharedMaterial;
        }

        var info = desde.GetComponent<MapaInfo>();
        if (info != null && hasta.GetComponent<MapaInfo>() == null)
        {
            var ni = hasta.AddComponent<MapaInfo>();
            ni.nombreMapa = info.nombreMapa;
            ni.nivelRequerido = info.nivelRequerido;
            ni.mar = info.mar;
        }
    }

    /// <summary>
    /// Downloads the map list and makes the scene match it. Rows without a code are skipped,
    /// missing maps are cloned from the row's template, existing ones are cleaned again, and each
    /// gets MapaInfo, sea and sand from the row. A failed, invalid or empty response runs the local
    /// fallback and leaves _ultimoOk false.
    /// </summary>
    static IEnumerator ClonarDesdeAdmin(Transform raiz)
    {
        // With one attempt, intento < 1 is false in each failure branch, so the log ends in the
        // fallback wording and the fallback runs right away.
        for (int intento = 1; intento <= 1; intento++)
        {
            var www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_mapas.php"));
            PirateRealmsApi.Preparar(www);
            // Request timeout, in seconds.
            www.timeout = 12;
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("[MapasDesdeAdmin] " + www.error + (intento < 1 ? " - reintento" : " - fallback local"));
                if (intento < 1) yield return new WaitForSecondsRealtime(0.7f);
                else { AsegurarMapasCriticosFallback(); yield break; }
            }
            else
            {
                JSONNode lista = JSON.Parse(www.downloadHandler.text);
                if (lista == null || !lista.IsArray)
                {
                    Debug.LogWarning("[MapasDesdeAdmin] respuesta mapas invalida" + (intento < 1 ? " - reintento" : " - fallback local"));
                    if (intento < 1) yield return new WaitForSecondsRealtime(0.7f);
                    else { AsegurarMapasCriticosFallback(); yield break; }
                }
                else if (lista.Count <= 0)
                {
                    Debug.LogWarning("[MapasDesdeAdmin] obtener_mapas.php devolvio [] (DB busy/vacio)" + (intento < 1 ? " - reintento" : " - fallback Tortuga/local"));
                    if (intento < 1) yield return new WaitForSecondsRealtime(0.85f);
                    else { AsegurarMapasCriticosFallback(); yield break; }
                }
                else
                {
                    var gridRows = new List<(string, int, int)>();
                    foreach (var kv in lista)
                    {
                        JSONNode row = kv;
                        if (row == null || !row.HasKey("codigo")) continue;
                        string codigo = row["codigo"];
                        if (string.IsNullOrEmpty(codigo)) continue;
                        // Grid placement is collected only when both grid_col and grid_fila are
                        // present and non-negative; a missing key gives -1 and drops the row from
                        // the grid update but not from the map update.
                        int gc = row["grid_col"] != null ? row["grid_col"].AsInt : -1;
                        int gf = row["grid_fila"] != null ? row["grid_fila"].AsInt : -1;
                        if (gc >= 0 && gf >= 0)
                            gridRows.Add((codigo, gc, gf));

                        // Lookup by code first, then by exact child name.
                        Transform m = Buscar(codigo);
                        if (m == null)
                            m = raiz.Find(codigo);
                        bool esNuevo = m == null;
                        if (m == null)
                        {
                            // A row without plantilla clones from Mapa_1_1.
                            string plantilla = row["plantilla"] != null ? row["plantilla"].Value : "Mapa_1_1";
                            Transform fuente = ElegirPlantillaFuente(raiz, plantilla);
                            if (fuente == null)
                            {
                                Debug.LogWarning("[MapasDesdeAdmin] Sin plantilla para clonar " + codigo);
                                continue;
                            }
                            m = ClonarMapaSinNetworkIdentities(fuente, raiz, codigo).transform;
                            BordesDeMapa.AsegurarEn(m);
                            if (MapaRutas.EsTortuga(codigo))
                                LimpiarEntidadesDeTortuga(m);
                            else if (MapaRutas.EsMapaBono(codigo))
                                LimpiarLootDeMapaBono(m);
                            else
                                QuitarCalderosDeMapaNormal(m);
                            Debug.Log($"[MapasDesdeAdmin] Clonado {codigo} desde {fuente.name} (sin NetworkIdentity)");
                        }
                        else if (MapaRutas.EsTortuga(codigo))
                            LimpiarEntidadesDeTortuga(m);
                        else if (MapaRutas.EsMapaBono(codigo))
                            LimpiarLootDeMapaBono(m);
                        else
                            QuitarCalderosDeMapaNormal(m);
                        // Server values override the MapaInfo copied into the clone; a missing
                        // nivel_requerido gives 1 and a missing mar gives normal.
                        MapaInfo mi = m.GetComponent<MapaInfo>();
                        if (mi == null) mi = m.gameObject.AddComponent<MapaInfo>();
                        mi.nombreMapa = codigo;
                        mi.nivelRequerido = row["nivel_requerido"] != null ? row["nivel_requerido"].AsInt : 1;
                        mi.mar = row["mar"] != null ? row["mar"].Value : "normal";
                        string urlMar = row["mar_sprite_url"] != null ? row["mar_sprite_url"].Value : "";
                        string codMar = codigo;
                        if (MapaRutas.EsMapaBono(codigo) && !MapaLocalAssets.ExisteMar(codigo)
                            && MapaLocalAssets.ExisteMar("Mapa_Bono_1"))
                            codMar = "Mapa_Bono_1";
                        // Sea sprite priority: a bundled local asset for the code (or
                        // Mapa_Bono_1's for a bono map lacking one), then the row's
                        // mar_sprite_url, then a path built from uploads/mares/, the file code and
                        // .png.
                        if (MapaLocalAssets.ExisteMar(codMar))
                            urlMar = MapaLocalAssets.UrlMar(codMar);
                        else if (string.IsNullOrEmpty(urlMar))
                            urlMar = "uploads/mares/" + MapaLocalAssets.CodigoArchivo(codMar) + ".png";
                        string tipoMar = mi.mar;
                        // Bono maps are painted with the dark tint when the row gives no sea type
                        // or normal, while MapaInfo.mar keeps the row's value.
                        if (MapaRutas.EsMapaBono(codigo) && (string.IsNullOrEmpty(tipoMar) || tipoMar == "normal"))
                            tipoMar = "oscuro";
                        AplicarMar(m, tipoMar, urlMar);
                        AplicarArena(m, codMar);
                        // Only freshly cloned maps get their ground and loot renderers hidden;
                        // existing maps keep their renderer state.
                        if (esNuevo)
                            OcultarRenderersSueloYLoot(m);
                    }

                    // Grid positions go to MapaRutas only when at least one row had both
                    // coordinates.
                    if (gridRows.Count > 0)
                        MapaRutas.AplicarDesdeAdmin(gridRows);

                    // After the rows: borders on all maps, the bono template if the list didn't
                    // include it, then the critical and needed maps.
                    BordesDeMapa.AsegurarTodos(raiz);
                    if (Buscar("Mapa_Bono_1") == null)
                        AsegurarPlantillaBono();
                    AsegurarMapasCriticosFallback();

                    // Marking success here also restarts the cache window checked by
                    // AsegurarMapas.
                    _ultimoOk = true;
                    _ultimaCarga = Time.unscaledTime;

                    // Unlike MapaNecesarioActual this reads the player's mapaActual field, and the
                    // GestorMapas on the root activates that map only when it is a world code.
                    string actual = JugadorDatos.localJugador != null ? JugadorDatos.localJugador.mapaActual : GuardadoTemporal.mapa;
                    actual = MapaRutas.ElegirMapaEntrada(actual, GuardadoTemporal.LeerMapaLocal(GuardadoTemporal.Id));
                    GestorMapas gm = raiz.GetComponent<GestorMapas>();
                    if (gm != null && MapaRutas.EsCodigoMundo(actual))
                        gm.ActivarMapa(actual);
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// Codes already warned about in AsignarPadreCuandoExista, so each missing map logs once per
    /// session.
    /// </summary>
    static readonly HashSet<string> _avisosMapaFaltante = new HashSet<string>();

    /// <summary>
    /// Disables sprite renderers that are ground (named Mar, Arena or Tierra, or tagged Mar or
    /// Tierra) or loot (a VisibilidadPorVision, Brillo or Cofre on the renderer itself or an
    /// ancestor). Inactive children are included.
    /// </summary>
    static void OcultarRenderersSueloYLoot(Transform mapa)
    {
        if (mapa == null) return;
        foreach (SpriteRenderer sr in mapa.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null) continue;
            string n = sr.gameObject.name;
            bool suelo = n == "Mar" || n == "Arena" || n == "Tierra"
                || sr.CompareTag("Mar") || sr.CompareTag("Tierra");
            bool loot = sr.GetComponentInParent<VisibilidadPorVision>() != null
                || sr.GetComponentInParent<Brillo>() != null
                || sr.GetComponentInParent<Cofre>() != null;
            if (suelo || loot)
                sr.enabled = false;
        }
    }

    /// <summary>
    /// Sets the sea layer: with no URL, renderers named or tagged Mar are tinted by type; with a
    /// URL they are set to white and the sprite is loaded asynchronously. MarAguaFX runs on the map
    /// in both cases.
    /// </summary>
    public static void AplicarMar(Transform mapa, string tipo, string spriteUrl)
    {
        if (mapa == null) return;
        Color color = Color.white;
        if (string.IsNullOrEmpty(spriteUrl))
        {
            // Type matching ignores case and surrounding spaces, so " Oscuro " is dark; null
            // counts as normal, and normal or an unknown type leaves white.
            switch ((tipo ?? "normal").Trim().ToLowerInvariant())
            {
                case "calma": color = new Color(0.55f, 0.9f, 1f); break;
                case "tormenta": color = new Color(0.42f, 0.5f, 0.6f); break;
                case "oscuro": color = new Color(0.32f, 0.24f, 0.46f); break;
            }
        }
        foreach (SpriteRenderer sr in mapa.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null) continue;
            if (sr.gameObject.name == "Mar" || sr.CompareTag("Mar"))
            {
                sr.color = color;
                if (!string.IsNullOrEmpty(spriteUrl))
                    AplicarSpriteCapa(sr, spriteUrl);
            }
        }
        MarAguaFX.AplicarEnMapa(mapa);
    }

    /// <summary>
    /// Only bundled sand assets are used; a code without one leaves the ground sprites as they are.
    /// Matching renderers are named Arena or Tierra in any case, or tagged Tierra.
    /// </summary>
    public static void AplicarArena(Transform mapa, string codigo)
    {
        if (mapa == null || string.IsNullOrEmpty(codigo)) return;
        if (!MapaLocalAssets.ExisteArena(codigo)) return;
        string url = MapaLocalAssets.UrlArena(codigo);
        foreach (SpriteRenderer sr in mapa.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null) continue;
            string obj = sr.gameObject.name;
            if (obj == "Arena" || obj == "Tierra" || sr.CompareTag("Tierra") ||
                string.Equals(obj, "Arena", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(obj, "Tierra", System.StringComparison.OrdinalIgnoreCase))
                AplicarSpriteCapa(sr, url);
        }
    }

    /// <summary>
    /// Requests the sprite by URL and, when it arrives, swaps it in at full white. If the renderer
    /// sits under a map root, SpawnZonaMapa resizes the ground layers; otherwise the scale is
    /// adjusted to keep the old world size.
    /// </summary>
    static void AplicarSpriteCapa(SpriteRenderer sr, string spriteUrl)
    {
        if (sr == null || string.IsNullOrEmpty(spriteUrl)) return;
        Vector3 escala = sr.transform.localScale;
        // Capturar antes de pedir el sprite: llega más tarde en el callback
        Vector2 tamAntes = sr.sprite != null ? (Vector2)sr.sprite.bounds.size : new Vector2(19.2f, 19.2f);
        UrlSprites.Asegurar().Pedir(spriteUrl, sp =>
        {
            // The renderer may have been destroyed before the download finished; Unity's
            // overloaded null check catches that.
            if (sp == null || sr == null) return;
            sr.sprite = sp;
            sr.color  = Color.white;
            Transform raizMapa = SpawnZonaMapa.RaizMapaDe(sr.transform);
            if (raizMapa != null)
                SpawnZonaMapa.AjustarCapasSuelo(raizMapa);
            else
            {
                // Rescale example: old width 19.2, new sprite 38.4 wide and scale 1 give 1 × 19.2
                // / 38.4 = 0.5, keeping the same world width. Near-zero sizes are skipped so there
                // is no division by them.
                Vector2 tamDespues = sp.bounds.size;
                if (tamDespues.x > 0.01f && tamDespues.y > 0.01f)
                    sr.transform.localScale = new Vector3(
                        escala.x * tamAntes.x / tamDespues.x,
                        escala.y * tamAntes.y / tamDespues.y,
                        escala.z);
            }
        });
    }

    /// <summary>
    /// Removes CalderoLocal objects from non-Tortuga maps; Destroy takes effect at the end of the
    /// frame, so the objects still exist for the rest of this one.
    /// </summary>
    static void QuitarCalderosDeMapaNormal(Transform mapa)
    {
        if (mapa == null || MapaRutas.EsTortuga(mapa.name)) return;
        var calderos = mapa.GetComponentsInChildren<CalderoLocal>(true);
        for (int i = 0; i < calderos.Length; i++)
        {
            if (calderos[i] != null)
                Object.Destroy(calderos[i].gameObject);
        }
    }

    /// <summary>
    /// Removes chests and glows from bono maps only. Objects spawned over the network (nonzero
    /// netId while the server runs) go through NetworkServer.Destroy so clients drop them too; the
    /// rest are destroyed locally.
    /// </summary>
    public static void LimpiarLootDeMapaBono(Transform mapa)
    {
        if (mapa == null || !MapaRutas.EsMapaBono(mapa.name)) return;
        var cofres = mapa.GetComponentsInChildren<Cofre>(true);
        for (int i = 0; i < cofres.Length; i++)
        {
            if (cofres[i] == null) continue;
            NetworkIdentity nid = cofres[i].GetComponent<NetworkIdentity>();
            if (NetworkServer.active && nid != null && nid.netId != 0)
                NetworkServer.Destroy(cofres[i].gameObject);
            else
                Object.Destroy(cofres[i].gameObject);
        }
        var brillos = mapa.GetComponentsInChildren<Brillo>(true);
        for (int i = 0; i < brillos.Length; i++)
        {
            if (brillos[i] == null) continue;
            NetworkIdentity nid = brillos[i].GetComponent<NetworkIdentity>();
            if (NetworkServer.active && nid != null && nid.netId != 0)
                NetworkServer.Destroy(brillos[i].gameObject);
            else
                Object.Destroy(brillos[i].gameObject);
        }
    }

    /// <summary>
    /// Strips a Tortuga map of its boat NPCs, chests and glows, using the same server-or-local
    /// destruction rule as LimpiarLootDeMapaBono.
    /// </summary>
    public static void LimpiarEntidadesDeTortuga(Transform mapa)
    {
        if (mapa == null || !MapaRutas.EsTortuga(mapa.name)) return;

        var npcs = mapa.GetComponentsInChildren<NPCBarco>(true);
        for (int i = 0; i < npcs.Length; i++)
        {
            NPCBarco npc = npcs[i];
            if (npc == null) continue;
            // NPCs under a BarbosaLocal are the only ones kept; each other NPCBarco is destroyed
            // by one of the two branches below.
            if (npc.GetComponentInParent<BarbosaLocal>() != null) continue;
            if (string.Equals(npc.nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase)
                || npc.esTrasladador)
            {
                NetworkIdentity nid = npc.GetComponent<NetworkIdentity>();
                if (NetworkServer.active && nid != null && nid.netId != 0)
                    NetworkServer.Destroy(npc.gameObject);
                else
                    Object.Destroy(npc.gameObject);
                continue;
            }
            NetworkIdentity idNpc = npc.GetComponent<NetworkIdentity>();
            if (NetworkServer.active && idNpc != null && idNpc.netId != 0)
                NetworkServer.Destroy(npc.gameObject);
            else
                Object.Destroy(npc.gameObject);
        }

        var cofres = mapa.GetComponentsInChildren<Cofre>(true);
        for (int i = 0; i < cofres.Length; i++)
        {
            if (cofres[i] == null) continue;
            NetworkIdentity nid = cofres[i].GetComponent<NetworkIdentity>();
            if (NetworkServer.active && nid != null && nid.netId != 0)
                NetworkServer.Destroy(cofres[i].gameObject);
            else
                Object.Destroy(cofres[i].gameObject);
        }

        var brillos = mapa.GetComponentsInChildren<Brillo>(true);
        for (int i = 0; i < brillos.Length; i++)
        {
            if (brillos[i] == null) continue;
            NetworkIdentity nid = brillos[i].GetComponent<NetworkIdentity>();
            if (NetworkServer.active && nid != null && nid.netId != 0)
                NetworkServer.Destroy(brillos[i].gameObject);
            else
                Object.Destroy(brillos[i].gameObject);
        }
    }
}
