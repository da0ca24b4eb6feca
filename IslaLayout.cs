/*
 * Static geometry for one island per map. The island centre is picked from the map name, twelve
 * tower slots sit on a ring that leaves a 72° gap to the south (the mouth), and a set of
 * predicates decides whether a local point is land, lagoon, mouth, tower or NPC-blocked. Land
 * comes from a baked sprite alpha mask when one is registered and readable, and otherwise from an
 * annulus built from RadioAnillo and the runtime nav offsets. Movement is produced one step per
 * call: on island maps ResolverPasoMundo converts to map-local coordinates and tries, in order, a
 * direct step, the local ring navigation, a NavMesh step and then local navigation again, passing
 * each result through SanearPasoLocal. Players enter and leave the lagoon through the south mouth,
 * while NPCs only slide around a blocked disc. State is shared statically: nav tuning set by
 * AplicarAjustesNav, per-map art registrations and baked masks, and one tower-centre list that is
 * rebuilt at most every 30 frames per map.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Geometria de la isla: anillo de slots, laguna central, boca sur y navegacion local alrededor de tierra y torres.</summary>
public static class IslaLayout
{
    /// <summary>
    /// Number of tower slots on the ring. It is also reused as the maximum number of relaxation
    /// passes in EmpujarFueraDeTorres and as the sample count across the mouth in
    /// AnguloMetaConVisionLibre.
    /// </summary>
    public const int MaxSlots = 12;
    /// <summary>
    /// Degrees added to the nav mouth angle only in EnCuñaBocaNavegable, so the navigable wedge is
    /// wider than the mouth used by EsTierraLocal (86° against 72° at default settings).
    /// </summary>
    public const float TamanoEspacios = 14f;
    /// <summary>
    /// Used for the NavMesh obstacle radius (7.5) and as the last-resort distance in the mask
    /// branch of EmpujarFueraDeTierra (7.4 from the centre).
    /// </summary>
    public const float RadioArenaExt = 7f;
    public const float RadioArenaInt = 4.55f;
    /// <summary>
    /// Radius of the tower slot ring. RadioZonaNavMesh, RadioArenaNavExt and RadioArenaNavInt are
    /// all offsets from it, and the mouth corner points are placed on it.
    /// </summary>
    public const float RadioAnillo = 6.35f;
    /// <summary>
    /// Width of the south gap in the slot ring. The other 288° are split evenly, so each of the
    /// twelve slots gets a 24° sector.
    /// </summary>
    public const float AnguloEntradaGrados = 72f;
    /// <summary>
    /// NPCs treat the whole disc of this radius around the island centre as blocked, with no land
    /// or tower test.
    /// </summary>
    public const float RadioBloqueoNpc = 8f;
    /// <summary>
    /// Only used to set how far south the mouth corridor reaches in EnCorredorBoca (7.45 + 3.2
    /// below the centre).
    /// </summary>
    public const float RadioDesliz = 7.45f;
    /// <summary>
    /// Collision radius of a tower centre for the point, segment and push tests. Pushes use this
    /// plus 0.12 so a pushed point passes the strict less-than test.
    /// </summary>
    public const float RadioTorreNav = 1.55f;

    // Margenes de manipulacion manual (runtime). Mantener siempre > 0.
    public static float DiametroArteIsla => 15.367001f;
    /// <summary>
    /// NavMesh obstacle radius, half a unit outside RadioArenaExt.
    /// </summary>
    public static float RadioObstaculoNavMesh => RadioArenaExt + 0.5f;
    /// <summary>true = cualquier punto del mapa es navegable (sin radios ni mascara). Debe ser coherente con el nav.</summary>
    public static bool ZonaNavTodoElMapa => _zonaTodoElMapa;
    /// <summary>
    /// Nav radii are computed on every read from the current tuning fields, so AplicarAjustesNav
    /// takes effect at once. With the default fields this gives 8.1 for the nav zone, 7.85 for the
    /// outer sand edge, 4.85 for the inner (lagoon) edge and a 72° nav mouth.
    /// </summary>
    public static float RadioZonaNavMesh => RadioAnillo + _zonaNavExtra;
    public static float RadioArenaNavExt => RadioAnillo + _arenaExtExtra;
    public static float RadioArenaNavInt => RadioAnillo - _arenaIntMenos;
    public static float AnguloEntradaNavGrados => AnguloEntradaGrados + _bocaNavExtraGrados;

    /// <summary>
    /// Stores the runtime nav tuning, clamping each value into a fixed range. Every lower bound
    /// except the mouth angle is above zero, so the outer edge always stays outside the ring and
    /// the inner edge inside it. For example, arenaIntMenos 10 is stored as 4, which gives an inner
    /// radius of 2.35. Nothing cached depends on these values, so no cache is cleared.
    /// </summary>
    public static void AplicarAjustesNav(bool zonaTodoElMapa, float zonaNavExtra, float arenaExtExtra, float arenaIntMenos, float bocaNavExtraGrados)
    {
        _zonaTodoElMapa = zonaTodoElMapa;
        _zonaNavExtra = Mathf.Clamp(zonaNavExtra, 0.05f, 80f);
        _arenaExtExtra = Mathf.Clamp(arenaExtExtra, 0.02f, 3f);
        _arenaIntMenos = Mathf.Clamp(arenaIntMenos, 0.2f, 4f);
        _bocaNavExtraGrados = Mathf.Clamp(bocaNavExtraGrados, 0f, 90f);
    }

    /// <summary>
    /// Returns the stored values after clamping, which can differ from what was passed to
    /// AplicarAjustesNav.
    /// </summary>
    public static void LeerAjustesNav(out bool zonaTodoElMapa, out float zonaNavExtra, out float arenaExtExtra, out float arenaIntMenos, out float bocaNavExtraGrados)
    {
        zonaTodoElMapa = _zonaTodoElMapa;
        zonaNavExtra = _zonaNavExtra;
        arenaExtExtra = _arenaExtExtra;
        arenaIntMenos = _arenaIntMenos;
        bocaNavExtraGrados = _bocaNavExtraGrados;
    }

    /// <summary>
    /// Normalises the angle to (-π, π] with Atan2(sin, cos), then compares its shortest angular
    /// distance from straight south (-90°) with half the nav mouth width. At the default 72°,
    /// angles from -126° to -54° count as mouth, and -130° does not.
    /// </summary>
    public static bool EstaEnEntradaNav(float angRad)
    {
        float tol = AnguloEntradaNavGrados * Mathf.Deg2Rad;
        float a = Mathf.Atan2(Mathf.Sin(angRad), Mathf.Cos(angRad));
        const float inf = -Mathf.PI * 0.5f;
        return Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, inf * Mathf.Rad2Deg)) * Mathf.Deg2Rad <= tol * 0.5f;
    }

    /// <summary>
    /// Returns false on maps without an island. With the whole-map flag set, which is the default,
    /// every point on an island map is inside the zone; otherwise the zone is a disc of
    /// RadioZonaNavMesh around the centre.
    /// </summary>
    public static bool EnZonaNavMeshIsla(string mapa, Vector2 localMapa)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa)) return false;
        if (_zonaTodoElMapa) return true;
        Vector2 c = CentroLocalDeMapa(mapa);
        float r = RadioZonaNavMesh;
        return (localMapa - c).sqrMagnitude <= r * r;
    }

    /// <summary>
    /// Records, per map, the art used for land tests: a sprite mask, a collider, or a plain disc of
    /// the given diameter when soloGlbDisco is set. Passing no mask and no collider without the
    /// disc flag removes the registration instead. The diameter is floored at 0.5.
    /// </summary>
    public static void RegistrarObstaculoArte(
        string mapa, Collider2D col, Sprite mask, Transform tf, float diametro, bool soloGlbDisco = false)
    {
        if (string.IsNullOrEmpty(mapa)) return;
        if (mask == null && col == null && !soloGlbDisco)
        {
            LimpiarObstaculoArte(mapa);
            return;
        }

        // The old bake is kept only when the same non-null sprite is registered again. A changed
        // diameter with the same sprite is still caught later, because AsegurarMascaraBake
        // compares the cached diameter.
        bool mismaMascara = _obstaculoArte.TryGetValue(mapa, out ObstaculoArte prev)
            && prev.Mask == mask && mask != null;

        _obstaculoArte[mapa] = new ObstaculoArte
        {
            Col = col,
            Mask = mask,
            Tf = tf,
            Diametro = Mathf.Max(0.5f, diametro),
            SoloGlbDisco = soloGlbDisco
        };

        // A different mask, or none at all, invalidates the baked grid so no stale land data
        // survives the change.
        if (!mismaMascara)
            _mascaraBake.Remove(mapa);

        // Bakes eagerly so the first land query does not pay the texture read. The result is
        // discarded; a failed bake simply leaves nothing cached and is retried on later calls.
        if (mask != null && mask.texture != null)
            _ = AsegurarMascaraBake(mapa, _obstaculoArte[mapa], out _);
    }

    /// <summary>
    /// Drops both the registration and its baked grid. Land tests for this map then fall back to
    /// the ring geometry.
    /// </summary>
    public static void LimpiarObstaculoArte(string mapa)
    {
        if (string.IsNullOrEmpty(mapa)) return;
        _obstaculoArte.Remove(mapa);
        _mascaraBake.Remove(mapa);
    }

    /// <summary>
    /// Only checks that a registration exists; TryObstaculo additionally requires a collider or
    /// mask that still passes Unity's null comparison, or the disc flag.
    /// </summary>
    public static bool TieneObstaculoArte(string mapa) =>
        !string.IsNullOrEmpty(mapa) && _obstaculoArte.ContainsKey(mapa);

    /// <summary>
    /// Gate used by every art query. A registration whose collider and mask have both become null
    /// counts as absent unless it is a pure disc.
    /// </summary>
    private static bool TryObstaculo(string mapa, out ObstaculoArte o)
    {
        return _obstaculoArte.TryGetValue(mapa, out o)
            && (o.Col != null || o.Mask != null || o.SoloGlbDisco);
    }

    /// <summary>
    /// Returns the cached 160×160 land grid for the map, building it if needed. The cache is reused
    /// only when it was baked from the same texture instance and a diameter within 0.01 of the
    /// current one. A bake fails, and nothing is cached, when the texture is not readable, has
    /// fewer pixels than width × height, or any exception is thrown while reading it.
    /// </summary>
    private static bool AsegurarMascaraBake(string mapa, ObstaculoArte o, out MascaraBake bake)
    {
        bake = default;
        if (o.Mask == null || o.Mask.texture == null)
            return false;

        Texture2D tex = o.Mask.texture;
        int id = tex.GetInstanceID();
        float dia = o.Diametro;

        if (_mascaraBake.TryGetValue(mapa, out bake) && bake.Tierra != null
            && bake.TexInstanceId == id && Mathf.Abs(bake.Diametro - dia) < 0.01f)
            return true;

        // Fixed grid resolution: 160 × 160 = 25,600 cells, regardless of the texture size.
        int res = MascaraBakeRes;
        bool[] tierra = new bool[res * res];
        try
        {
            if (!tex.isReadable)
                return false;

            Color32[] px = tex.GetPixels32();
            int texW = tex.width;
            int texH = tex.height;
            if (px == null || px.Length < texW * texH || texW < 1 || texH < 1)
                return false;

            // The sprite may occupy a sub-rectangle of an atlas, so its pixel rect is converted
            // into UV offsets and sizes. For example, a rect starting at x = 256 in a 1024-wide
            // texture gives u0 = 0.25.
            Rect tr = o.Mask.textureRect;
            float u0 = tr.x / texW;
            float v0 = tr.y / texH;
            float uw = tr.width / texW;
            float vh = tr.height / texH;
            // The alpha threshold is 0.18 × 255 = 45.9, rounded to 46. A cell is land when its
            // sampled pixel has alpha of 46 or more.
            byte aMin = (byte)Mathf.Clamp(Mathf.RoundToInt(MascaraAlphaTierra * 255f), 0, 255);

            for (int cy = 0; cy < res; cy++)
            {
                float fv = (cy + 0.5f) / res;
                // Row-major offset into the pixel array. GetPixels32 starts at the bottom row, so
                // cy = 0 is the bottom of the sprite, which matches v growing with local y in
                // SampleMascaraBake.
                int row = Mathf.Clamp(Mathf.FloorToInt((v0 + fv * vh) * texH), 0, texH - 1) * texW;
                for (int cx = 0; cx < res; cx++)
                {
                    float fu = (cx + 0.5f) / res;
                    // Nearest-pixel sampling at the centre of each grid cell; clamping keeps
                    // rounding at the rect edges inside the texture.
                    int col = Mathf.Clamp(Mathf.FloorToInt((u0 + fu * uw) * texW), 0, texW - 1);
                    tierra[cy * res + cx] = px[row + col].a >= aMin;
                }
            }
        }
        catch
        {
            return false;
        }

        bake = new MascaraBake
        {
            Tierra = tierra,
            Res = res,
            Diametro = dia,
            TexInstanceId = id
        };
        _mascaraBake[mapa] = bake;
        return true;
    }

    /// <summary>
    /// Maps an offset from the island centre onto a square of side Diametro centred on the island,
    /// then reads the nearest grid cell. Points outside the square are never land. For example,
    /// with a diameter of 15.37 and rel (3.84, 0): u = 0.75, so cx = 120 on the 160-cell grid.
    /// </summary>
    private static bool SampleMascaraBake(in MascaraBake bake, Vector2 rel)
    {
        float dia = bake.Diametro;
        float u = rel.x / dia + 0.5f;
        float v = rel.y / dia + 0.5f;
        if (u < 0f || u > 1f || v < 0f || v > 1f)
            return false;
        int n = bake.Res;
        int cx = Mathf.Clamp(Mathf.FloorToInt(u * n), 0, n - 1);
        int cy = Mathf.Clamp(Mathf.FloorToInt(v * n), 0, n - 1);
        return bake.Tierra[cy * n + cx];
    }

    /// <summary>true = el punto cae sobre el arte (tierra verde). En mar abierto el sprite es cielo/transparente → false.</summary>
    public static bool PuntoEnArteTierra(string mapa, Vector2 localMapa)
    {
        // Sources are tried in a fixed order: pure disc, then mask, then collider. A registered
        // mask that fails to bake returns false without falling back to the collider.
        if (!TryObstaculo(mapa, out ObstaculoArte o)) return false;

        Vector2 centro = CentroLocalDeMapa(mapa);
        Vector2 rel = localMapa - centro;

        // A pure disc is land when the squared distance from the centre is within the squared
        // radius (half the diameter).
        if (o.SoloGlbDisco && o.Mask == null && o.Col == null)
            return rel.sqrMagnitude <= (o.Diametro * 0.5f) * (o.Diametro * 0.5f);

        if (o.Mask != null && o.Mask.texture != null)
        {
            if (!AsegurarMascaraBake(mapa, o, out MascaraBake bake))
                return false;
            return SampleMascaraBake(bake, rel);
        }

        if (o.Col != null)
        {
            // The collider lives in world space, so the local point is converted through the map
            // root of the registered transform. When no root is found, the local coordinates are
            // used as world coordinates.
            Transform zona = o.Tf != null ? SpawnZonaMapa.RaizMapaDe(o.Tf) : null;
            Vector2 world = zona != null
                ? (Vector2)zona.TransformPoint(new Vector3(localMapa.x, localMapa.y, 0f))
                : localMapa;
            if (o.Col.OverlapPoint(world))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Fills the shared list _centrosTorreTmp with map-local centres of live towers (hp above 0) on
    /// the given map. An empty map name clears the list. Every tower query calls this first,
    /// because a call for another map overwrites the list. Within one map the list is rebuilt at
    /// most once every 30 frames, so towers added or destroyed in between are seen late; switching
    /// to another map rebuilds it immediately.
    /// </summary>
    private static void RecogerCentrosTorre(string mapa)
    {
        if (string.IsNullOrEmpty(mapa))
        { _centrosTorreTmp.Clear(); return; }
        // Same map in the same frame: the list is already current.
        if (_torresCacheFrame == Time.frameCount && _torresCacheMapa == mapa) return;

        // Recorre la lista solo una vez cada cambio de mapa o cada 30 frames
        if (_torresCacheMapa == mapa && Time.frameCount - _torresCacheFrame < 30) return;

        // The frame and map are stamped before the rebuild, so further calls in the same window
        // return early.
        _torresCacheFrame = Time.frameCount;
        _torresCacheMapa = mapa;
        _centrosTorreTmp.Clear();

        var lista = TorreIsla.Todas;
        for (int i = 0; i < lista.Count; i++)
        {
            TorreIsla t = lista[i];
            if (t == null || t.hp <= 0) continue;
            if (!MapaRutas.MismoCodigo(t.mapaActual, mapa)) continue;

            Transform zona = SpawnZonaMapa.RaizMapaDe(t.transform);
            if (zona != null)
            {
                // The preferred source is the tower's real position, expressed in the local space
                // of its map root.
                Vector3 local = zona.InverseTransformPoint(t.transform.position);
                _centrosTorreTmp.Add(new Vector2(local.x, local.y));
                continue;
            }

            // Without a map root, the tower's slot index is used; indices outside 0..11 are
            // skipped because they have no ring position.
            int slot = t.slot;
            if (slot < 0 || slot >= MaxSlots)
                continue;

            // Fallback: posicion del slot en el anillo de la isla.
            _centrosTorreTmp.Add(PosSlotLocal(mapa, slot));
        }
    }

    /// <summary>
    /// Radius of the outer orbit used to reach the south mouth. It lies 0.45 outside the NPC
    /// blocked disc.
    /// </summary>
    public static float RadioOrbitaExteriorIsla => 8.45f;

    /// <summary>
    /// Final check applied to every candidate step on the world path. The candidate is kept when
    /// both the point and the segment from desde miss land and towers. Otherwise a tower detour
    /// plus push is tried, accepted when the point and the tower segment are clear (the land
    /// segment is not rechecked there). Next comes an orbit step toward the mouth, and finally a
    /// push out of land and towers from desde, pulled out to the orbit radius.
    /// </summary>
    private static Vector2 SanearPasoLocal(string mapa, Vector2 desde, Vector2 siguiente, float stepMax, ref int sentido)
    {
        if (!PuntoChocaTorre(mapa, siguiente) && !EsTierraLocal(mapa, siguiente)
            && !SegmentoChocaTorre(mapa, desde, siguiente) && !SegmentoChocaTierra(mapa, desde, siguiente))
            return siguiente;

        Vector2 safe = PasoRutaAlrededorTorres(mapa, desde, siguiente, stepMax, ref sentido);
        safe = EmpujarFueraDeTorres(mapa, safe);
        if (!PuntoChocaTorre(mapa, safe) && !EsTierraLocal(mapa, safe)
            && !SegmentoChocaTorre(mapa, desde, safe))
            return safe;

        // Forzar la orbita exterior en lugar de entrar al agua o atravesar torres
        Vector2 c = CentroLocalDeMapa(mapa);
        // Outer mouth target: straight south of the centre at 8.45 + 0.8 = 9.25.
        Vector2 bocaExt = c + new Vector2(0f, -(RadioOrbitaExteriorIsla + 0.8f));
        Vector2 rodea = PasoPerimetroHaciaBoca(mapa, c, desde, bocaExt, RadioOrbitaExteriorIsla, stepMax, ref sentido);
        if (!PuntoChocaTorre(mapa, rodea) && !EsTierraLocal(mapa, rodea))
            return rodea;

        Vector2 exterior = EmpujarFueraDeTorres(mapa, EmpujarFueraDeTierra(mapa, desde));
        Vector2 rel = exterior - c;
        // Still inside the orbit after pushing: move radially toward the orbit by at least 0.05,
        // so a zero stepMax still makes progress.
        if (rel.magnitude < RadioOrbitaExteriorIsla - 0.05f)
        {
            Vector2 dirRel = rel.sqrMagnitude > 0.01f ? rel.normalized : Vector2.left;
            Vector2 forzado = c + dirRel * RadioOrbitaExteriorIsla;
            exterior = Vector2.MoveTowards(desde, forzado, Mathf.Max(stepMax, 0.05f));
        }
        return EmpujarFueraDeTorres(mapa, exterior);
    }

    /// <summary>
    /// Moves one step around a circle of radioOrbita toward bocaExt, working in three radial bands.
    /// Beyond the orbit by more than 0.75 it heads straight for the mouth, or radially back to the
    /// orbit when that straight step is blocked. Inside the orbit by more than 0.08 it moves
    /// radially out. On the orbit it steps along the arc in the direction of the shorter angle to
    /// the mouth, which also overwrites sentido.
    /// </summary>
    private static Vector2 PasoPerimetroHaciaBoca(string mapa, Vector2 c, Vector2 desde, Vector2 bocaExt, float radioOrbita, float stepMax, ref int sentido)
    {
        Vector2 rel = desde - c;
        float dist = rel.magnitude;

        if (dist > radioOrbita + 0.75f)
        {
            Vector2 directo = Vector2.MoveTowards(desde, bocaExt, stepMax);
            if (!EsTierraLocal(mapa, directo) && !PuntoChocaTorre(mapa, directo)
                && !SegmentoChocaTierra(mapa, desde, directo) && !SegmentoChocaTorre(mapa, desde, directo))
                return directo;
            // Bajada recta: mantener distancia orbital (evita tangente / salto abajo)
            Vector2 outward = rel.sqrMagnitude > 0.01f ? rel.normalized : Vector2.down;
            Vector2 orbRecta = c + outward * radioOrbita;
            return Vector2.MoveTowards(desde, orbRecta, stepMax);
        }

        // Inside the orbit: leave along the current radius (west if standing on the centre) rather
        // than turning along the ring.
        if (dist < radioOrbita - 0.08f)
        {
            Vector2 dirRel = rel.sqrMagnitude > 0.01f ? rel.normalized : Vector2.left;
            Vector2 enOrbita = c + dirRel * radioOrbita;
            return EmpujarFueraDeTorres(mapa, Vector2.MoveTowards(desde, enOrbita, stepMax));
        }

        float angA = dist > 0.01f ? Mathf.Atan2(rel.y, rel.x) : Mathf.PI;
        float angB = Mathf.Atan2((bocaExt - c).y, (bocaExt - c).x);
        float deltaDeg = Mathf.DeltaAngle(angA * Mathf.Rad2Deg, angB * Mathf.Rad2Deg);
        sentido = deltaDeg >= 0f ? 1 : -1;

        // Within 16° of the mouth, a clear straight step to it is taken instead of continuing
        // along the arc.
        if (Mathf.Abs(deltaDeg) < 16f)
        {
            Vector2 cerca = Vector2.MoveTowards(desde, bocaExt, stepMax);
            if (!EsTierraLocal(mapa, cerca) && !PuntoChocaTorre(mapa, cerca)
                && !SegmentoChocaTorre(mapa, desde, cerca) && !SegmentoChocaTierra(mapa, desde, cerca))
                return cerca;
        }

        // The arc length is converted to an angle using a radius of at least 3.2, and capped by
        // the angle still left to the mouth. For example, r = 8.45 and stepMax 0.5 give 0.059 rad,
        // about 3.4° per step.
        float stepRad = stepMax / Mathf.Max(3.2f, radioOrbita);
        float deltaAng = Mathf.Clamp(sentido * stepRad, -stepRad, stepRad);
        if (Mathf.Abs(deltaAng * Mathf.Rad2Deg) > Mathf.Abs(deltaDeg))
            deltaAng = deltaDeg * Mathf.Deg2Rad;

        float angNext = angA + deltaAng;
        Vector2 next = c + new Vector2(Mathf.Cos(angNext), Mathf.Sin(angNext)) * radioOrbita;
        return EmpujarFueraDeTorres(mapa, Vector2.MoveTowards(desde, next, stepMax));
    }

    /// <summary>Centro de la isla en coordenadas locales del mapa (celda elegida por hash del nombre).</summary>
    public static Vector2 CentroLocalDeMapa(string mapa)
    {
        // An empty name gives the local origin.
        if (string.IsNullOrEmpty(mapa))
            return Vector2.zero;

        // The island centre sits on a 4×4 grid of cells spaced 62 / 3 ≈ 20.67 apart, so each
        // coordinate is one of -31, -10.33, 10.33 or 31.
        float half = Mathf.Max(8f, 31f);
        float stride = (half * 2f) / 3f;
        // HashEstable never returns int.MinValue, so Mathf.Abs gives a non-negative value and the
        // modulo stays in 0..3. Dividing by 17 decorrelates the row from the column.
        int h = HashEstable(mapa);
        int ix = Mathf.Abs(h) % 4;
        int iy = Mathf.Abs(h / 17) % 4;
        int depth = 0;
        // A numeric third '_' part, or else a numeric second part, shifts the cell: two columns
        // and one row per unit. For example, for "a_1_3", depth = 3 adds 6 ≡ 2 to the column and 3
        // to the row, each modulo 4.
        string[] p = mapa.Split('_');
        if (p.Length >= 3 && int.TryParse(p[2], out int tercero))
            depth = Mathf.Abs(tercero);
        else if (p.Length >= 2 && int.TryParse(p[1], out int segundo))
            depth = Mathf.Abs(segundo);
        ix = (ix + depth * 2) % 4;
        iy = (iy + depth) % 4;
        float wx = -half + ix * stride;
        float wy = -half + iy * stride;
        return new Vector2(wx, wy);
    }

    public static Vector3 PosCentroLocal(string mapa)
    {
        Vector2 c = CentroLocalDeMapa(mapa);
        return new Vector3(c.x, c.y, 0f);
    }

    /// <summary>
    /// Spreads the slots over the ring outside the south gap. The usable arc starts 36° past south
    /// (at -54°) and covers 288°, and each slot sits in the middle of its 24° sector. Slot 0 lands
    /// at -42° and slot 11 at 222°. Out-of-range slots are clamped to 0 or 11.
    /// </summary>
    public static float AnguloSlotRad(int slot)
    {
        float gap = AnguloEntradaGrados * Mathf.Deg2Rad;
        float arcoUtil = Mathf.PI * 2f - gap;
        float inicioAng = -Mathf.PI * 0.5f + gap * 0.5f;
        float t = (Mathf.Clamp(slot, 0, MaxSlots - 1) + 0.5f) / MaxSlots;
        return inicioAng + t * arcoUtil;
    }

    /// <summary>
    /// Offset from the island centre at ring radius 6.35 for the slot's angle.
    /// </summary>
    public static Vector3 PosSlotRelativo(int slot)
    {
        float ang = AnguloSlotRad(slot);
        return new Vector3(Mathf.Cos(ang) * RadioAnillo, Mathf.Sin(ang) * RadioAnillo, 0f);
    }

    /// <summary>
    /// The overload with a map adds that map's island centre; the one without a map returns the
    /// offset around the origin.
    /// </summary>
    public static Vector3 PosSlotLocal(string mapa, int slot) => PosCentroLocal(mapa) + PosSlotRelativo(slot);
    public static Vector3 PosSlotLocal(int slot) => PosSlotRelativo(slot);

    /// <summary>
    /// Same test as EstaEnEntradaNav, but with the fixed 72° gap, ignoring the runtime mouth
    /// extension.
    /// </summary>
    public static bool EstaEnEntrada(float angRad)
    {
        float tol = AnguloEntradaGrados * Mathf.Deg2Rad;
        float a = Mathf.Atan2(Mathf.Sin(angRad), Mathf.Cos(angRad));
        const float inf = -Mathf.PI * 0.5f;
        return Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, inf * Mathf.Rad2Deg)) * Mathf.Deg2Rad <= tol * 0.5f;
    }

    /// <summary>Entrada extra ancha para NPCs.</summary>
    public static bool EstaEnEntradaAncha(float angRad)
    {
        float tol = (AnguloEntradaGrados + 28f) * Mathf.Deg2Rad;
        float a = Mathf.Atan2(Mathf.Sin(angRad), Mathf.Cos(angRad));
        const float inf = -Mathf.PI * 0.5f;
        return Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, inf * Mathf.Rad2Deg)) * Mathf.Deg2Rad <= tol * 0.5f;
    }

    /// <summary>
    /// Fixed disc of radius 8.8 around the centre, independent of the nav tuning; false on maps
    /// without an island.
    /// </summary>
    public static bool EstaDentroZonaIsla(string mapa, Vector2 localMapa)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa)) return false;
        Vector2 c = CentroLocalDeMapa(mapa);
        return (localMapa - c).sqrMagnitude <= 8.8f * 8.8f;
    }

    private static float RadioLaguna()
    {
        // Mismo radio que usa 'EsTierraLocal' para el borde interior (RadioArenaNavInt).
        return RadioArenaNavInt;
    }

    /// <summary>Franja de mar entre la laguna y la isla (abajo = sur).</summary>
    public static bool EnCuñaBocaNavegable(Vector2 centro, Vector2 localMapa)
    {
        Vector2 rel = localMapa - centro;
        float r = rel.magnitude;
        if (r < 0.08f) return true;
        if (r > RadioAnillo + 3.8f) return false;
        if (Mathf.Abs(rel.x) > 2.15f) return false;

        float ang = Mathf.Atan2(rel.y, rel.x);
        float tol = (AnguloEntradaNavGrados + TamanoEspacios) * Mathf.Deg2Rad;
        float inf = -Mathf.PI * 0.5f;
        return Mathf.Abs(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, inf * Mathf.Rad2Deg)) * Mathf.Deg2Rad <= tol * 0.5f;
    }

    /// <summary>Corredor angosto dentro de la boca.</summary>
    public static bool EnCorredorBoca(Vector2 centro, Vector2 localMapa)
    {
        float halfW = 2.2f;
        if (Mathf.Abs(localMapa.x - centro.x) > halfW) return false;
        float yInt = centro.y - RadioDesliz - 3.2f;
        float yExt = centro.y + RadioLaguna() * 0.98f;
        return localMapa.y >= yInt && localMapa.y <= yExt;
    }

    /// <summary>Base del jugador o waypoint cerca de las puntas sur (obliga al nav a pasar por la boca).</summary>
    public static bool CercaPuntaSurIsla(Vector2 centro, Vector2 localMapa)
    {
        float gap = AnguloEntradaNavGrados * Mathf.Deg2Rad;
        float inf = -Mathf.PI * 0.5f;
        float r = RadioAnillo;
        for (int s = -1; s <= 1; s += 2)
        {
            float ang = inf + s * (gap * 0.5f);
            Vector2 esq = centro + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
            if ((localMapa - esq).sqrMagnitude <= 2.4f * 2.4f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True only when a mask is registered and bakes successfully. It can trigger the bake, so the
    /// first call on a map may read the texture.
    /// </summary>
    public static bool TieneMascaraPng(string mapa)
    {
        return TryObstaculo(mapa, out ObstaculoArte o)
            && o.Mask != null
            && o.Mask.texture != null
            && AsegurarMascaraBake(mapa, o, out _);
    }

    /// <summary>Laguna = fuera del sprite pero dentro del aro central. Las pixeles transparentes del anillo exterior no cuentan.</summary>
    public static bool EstaEnLaguna(string mapa, Vector2 localMapa)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa)) return false;
        Vector2 c = CentroLocalDeMapa(mapa);
        if ((localMapa - c).magnitude > RadioArenaNavInt + 0.05f) return false;
        return !EsTierraLocal(mapa, localMapa);
    }

    /// <summary>Click/toque del jugador: solo cuenta como tierra de la isla lo que pisa el arte o el aro navegable.</summary>
    public static bool EsClickTierraIsla(string mapa, Vector2 localMapa)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa)) return false;
        if (EstaEnLaguna(mapa, localMapa) && !PuntoEnArteTierra(mapa, localMapa))
            return false;

        Vector2 c = CentroLocalDeMapa(mapa);
        if (EnCuñaBocaNavegable(c, localMapa) && !CercaPuntaEntrada(c, localMapa))
            return false;

        // Sprite PNG = huella de tierra verde. Agua↔tierra alrededor de esa silueta, no el rombo de colliders.
        if (PuntoEnArteTierra(mapa, localMapa))
            return true;

        return EsTierraLocal(mapa, localMapa);
    }

    /// <summary>
    /// The mouth wedge is water even where the art or ring would be land. With a baked mask, land
    /// is exactly the mask. Without one, land is the annulus from the inner nav radius to 0.02 past
    /// the outer one, minus the mouth angles, plus the corner tips. A registered collider or disc
    /// alone is not consulted here. For example, at default settings, r = 6 due east is land, and r
    /// = 6 due south falls in the wedge and is water.
    /// </summary>
    public static bool EsTierraLocal(string mapa, Vector2 localMapa)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa)) return false;
        Vector2 c = CentroLocalDeMapa(mapa);
        if (EnCuñaBocaNavegable(c, localMapa)) return false;

        if (TieneMascaraPng(mapa))
            return PuntoEnArteTierra(mapa, localMapa);

        Vector2 rel = localMapa - c;
        float r = rel.magnitude;
        float rExt = RadioArenaNavExt;
        float rInt = RadioArenaNavInt;
        if (r > rExt + 0.02f || r < rInt) return false;

        // The corner tips are tested before the mouth angle so that the ends of the ring next to
        // the gap stay solid.
        if (CercaPuntaEntrada(c, localMapa)) return true;

        float ang = Mathf.Atan2(rel.y, rel.x);
        if (EstaEnEntradaNav(ang)) return false;
        return true;
    }

    /// <summary>La base del jugador puede pisar las puntas de la boca sur.</summary>
    public static bool CercaPuntaEntrada(Vector2 centro, Vector2 localMapa)
    {
        float gap = AnguloEntradaNavGrados * Mathf.Deg2Rad;
        float inf = -Mathf.PI * 0.5f;
        float r = RadioAnillo;
        for (int s = -1; s <= 1; s += 2)
        {
            float ang = inf + s * (gap * 0.5f);
            Vector2 esq = centro + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
            if ((localMapa - esq).sqrMagnitude <= 0.25f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Strict test inside the NPC disc of radius 8; false on maps without an island.
    /// </summary>
    public static bool EsZonaProhibidaSpawn(string mapa, Vector2 localMapa)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa)) return false;
        Vector2 c = CentroLocalDeMapa(mapa);
        float r = RadioBloqueoNpc;
        return (localMapa - c).sqrMagnitude < r * r;
    }

    /// <summary>Circulo alrededor del centro de la isla con radio <see cref="RadioExclusionMisionIsla"/>.</summary>
    public static bool EsZonaCercanaIslaMision(string mapa, Vector2 localMapa)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa)) return false;
        Vector2 c = CentroLocalDeMapa(mapa);
        float r = RadioExclusionMisionIsla;
        return (localMapa - c).sqrMagnitude < r * r;
    }

    /// <summary>
    /// NPCs are blocked by the whole disc, not by land or towers.
    /// </summary>
    public static bool EsBloqueoNpc(string mapa, Vector2 localMapa)
    {
        return EsZonaProhibidaSpawn(mapa, localMapa);
    }

    /// <summary>
    /// Players are blocked by land as EsTierraLocal defines it, and by towers.
    /// </summary>
    public static bool EsBloqueoJugador(string mapa, Vector2 localMapa)
    {
        return EsTierraLocal(mapa, localMapa) || PuntoChocaTorre(mapa, localMapa);
    }

    /// <summary>
    /// Moves a point that is on land to nearby water, then pushes it out of towers. Points not on
    /// land only get the tower push.
    /// </summary>
    public static Vector2 EmpujarFueraDeTierra(string mapa, Vector2 localMapa)
    {
        if (EsTierraLocal(mapa, localMapa))
        {
            Vector2 c = CentroLocalDeMapa(mapa);
            Vector2 rel = localMapa - c;
            float r = rel.magnitude;
            // A point on the centre itself is pushed north.
            Vector2 dir = r > 0.05f ? rel / r : Vector2.up;

            // Mask path: march outward along the same radius in steps of 0.12, starting 0.08 past
            // max(r, 0.2) and stopping before 12 further units (100 probes). The first point off
            // the art is taken. If none is found, the point is placed 7.4 from the centre.
            if (TieneMascaraPng(mapa))
            {
                float t0 = Mathf.Max(r, 0.2f);
                for (float t = 0.08f; t < 12f; t += 0.12f)
                {
                    Vector2 candidato = c + dir * (t0 + t);
                    if (!PuntoEnArteTierra(mapa, candidato))
                    {
                        localMapa = candidato;
                        return EmpujarFueraDeTorres(mapa, localMapa);
                    }
                }

                localMapa = c + dir * (RadioArenaExt + 0.4f);
            }
            else
            {
                float rExt = RadioArenaNavExt;
                float dLag = Mathf.Abs(r - RadioArenaNavInt);
                float dExt = Mathf.Abs(r - (rExt + 0.08f));
                // Near a mouth corner tip: pull x 65% of the way toward the centre, and, if y is
                // above 0.2 lagoon radii below the centre (0.97 at default settings), drop it to
                // 0.35 lagoon radii below (1.70), which is inside the mouth.
                if (CercaPuntaEntrada(c, localMapa))
                {
                    localMapa = new Vector2(Mathf.Lerp(localMapa.x, c.x, 0.65f), localMapa.y);
                    if (localMapa.y > c.y - RadioLaguna() * 0.2f)
                        localMapa.y = c.y - RadioLaguna() * 0.35f;
                }
                else if (dLag <= dExt)
                    localMapa = c + dir * (RadioArenaNavInt - 0.08f);
                else
                    localMapa = c + dir * (rExt + 0.08f);
            }
        }

        return EmpujarFueraDeTorres(mapa, localMapa);
    }

    /// <summary>
    /// Strict distance test against each cached tower centre after refreshing the list for this
    /// map.
    /// </summary>
    private static bool PuntoChocaTorre(string mapa, Vector2 p)
    {
        RecogerCentrosTorre(mapa);
        const float rTorre = RadioTorreNav;
        float rT2 = rTorre * rTorre;
        for (int i = 0; i < _centrosTorreTmp.Count; i++)
        {
            if ((p - _centrosTorreTmp[i]).sqrMagnitude < rT2)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A segment collides when any tower centre is within the tower radius of its closest point.
    /// </summary>
    private static bool SegmentoChocaTorre(string mapa, Vector2 a, Vector2 b)
    {
        RecogerCentrosTorre(mapa);
        const float rTorre = RadioTorreNav;
        float rT2 = rTorre * rTorre;
        for (int i = 0; i < _centrosTorreTmp.Count; i++)
        {
            if (DistSqrPuntoASegmento(_centrosTorreTmp[i], a, b) < rT2)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Squared distance from p to segment ab. The projection is clamped to the segment ends, and
    /// segments shorter than 0.01 are treated as the single point a.
    /// </summary>
    private static float DistSqrPuntoASegmento(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float len2 = ab.sqrMagnitude;
        if (len2 < 1e-4f)
            return (p - a).sqrMagnitude;
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
        Vector2 proj = a + ab * t;
        return (p - proj).sqrMagnitude;
    }

    /// <summary>
    /// Relaxes the point out of every tower disc of radius 1.67 (0.12 beyond the collision radius).
    /// Each pass moves the point to the edge of any tower it overlaps, stopping at the first pass
    /// with no move or after 12 passes. A point on a tower's centre is pushed away from the island
    /// centre, or south.
    /// </summary>
    public static Vector2 EmpujarFueraDeTorres(string mapa, Vector2 localMapa)
    {
        RecogerCentrosTorre(mapa);
        if (_centrosTorreTmp.Count == 0) return localMapa;

        Vector2 c = CentroLocalDeMapa(mapa);
        Vector2 p = localMapa;
        const float min = RadioTorreNav + 0.12f;

        for (int pass = 0; pass < MaxSlots; pass++)
        {
            bool huboEmpuje = false;
            for (int i = 0; i < _centrosTorreTmp.Count; i++)
            {
                Vector2 t = _centrosTorreTmp[i];
                Vector2 rel = p - t;
                float d = rel.magnitude;
                if (d < min)
                {
                    Vector2 dir = d > 0.02f ? rel / d : p - c;
                    if (dir.sqrMagnitude < 0.01f) dir = Vector2.down;
                    dir.Normalize();
                    p = t + dir * min;
                    huboEmpuje = true;
                }
            }
            if (!huboEmpuje) break;
        }

        // Si quedo dentro de una torre, forzar hacia la orbita exterior (hacia el sur cerca de la boca)
        if (PuntoChocaTorre(mapa, p))
        {
            Vector2 dirFuerte = p - c;
            if (dirFuerte.sqrMagnitude < 0.01f) dirFuerte = Vector2.down;
            dirFuerte.Normalize();
            // Near the mouth tips, or when the original point was in the southern half but the
            // push direction is not clearly downward, the jump is bent to head mostly south (x
            // limited to ±0.35 before normalising).
            if (CercaPuntaSurIsla(c, localMapa) || (dirFuerte.y > -0.15f && localMapa.y < c.y))
                dirFuerte = new Vector2(Mathf.Clamp(dirFuerte.x, -0.35f, 0.35f), -1f).normalized;
            p = c + dirFuerte * 8.25f;
            for (int i = 0; i < _centrosTorreTmp.Count; i++)
            {
                Vector2 t = _centrosTorreTmp[i];
                Vector2 rel = p - t;
                float d = rel.magnitude;
                if (d < min)
                    p = t + (d > 0.02f ? rel / d : dirFuerte) * min;
            }
        }

        return p;
    }

    /// <summary>
    /// Moves one step around the tower nearest to the path, on a circle of radius 1.65. When the
    /// straight step and the whole segment miss every tower, it steps straight and resets sentido.
    /// Otherwise it picks the tower closest to either the segment or desde, enters the circle on a
    /// tangent when far, pops out when inside, and otherwise walks the arc toward the destination's
    /// bearing from that tower.
    /// </summary>
    private static Vector2 PasoRutaAlrededorTorres(string mapa, Vector2 desde, Vector2 destino, float stepMax, ref int sentido)
    {
        Vector2 directo = Vector2.MoveTowards(desde, destino, stepMax);
        if (!PuntoChocaTorre(mapa, directo) && !SegmentoChocaTorre(mapa, desde, destino))
        { sentido = 0; return directo; }

        RecogerCentrosTorre(mapa);

        // Busca la torre más cercana al SEGMENTO o el radio
        Vector2 centroTorre = Vector2.zero;
        float minDistTorre = float.MaxValue;
        bool hayTorre = false;
        const float torreDist = RadioTorreNav;
        float tor2 = torreDist * torreDist;

        for (int i = 0; i < _centrosTorreTmp.Count; i++)
        {
            Vector2 t = _centrosTorreTmp[i];
            float dSeg = DistSqrPuntoASegmento(t, desde, destino);
            float dP1 = (desde - t).sqrMagnitude;
            // Both the segment distance and the distance from desde are considered, so a walker
            // standing in a tower's range still picks that tower even when the path leads away.
            if (dSeg < tor2 || dP1 < tor2)
            {
                float a = Mathf.Min(dSeg, dP1);
                if (a < minDistTorre)
                {
                    minDistTorre = a;
                    centroTorre = t;
                    hayTorre = true;
                }
            }
        }

        if (!hayTorre)
            return EmpujarFueraDeTorres(mapa, directo);

        Vector2 relDesde = desde - centroTorre;
        float distEnTorre = relDesde.magnitude;
        float angDesde = distEnTorre > 0.01f ? Mathf.Atan2(relDesde.y, relDesde.x) : 0f;
        Vector2 relHacia = destino - centroTorre;
        float angTorre = relHacia.sqrMagnitude > 0.01f ? Mathf.Atan2(relHacia.y, relHacia.x) : angDesde;
        float deltaTorre = Mathf.DeltaAngle(angDesde * Mathf.Rad2Deg, angTorre * Mathf.Rad2Deg);

        const float radioAlrededor = RadioTorreNav + 0.1f;
        const float histeresis = 0.35f;

        // Once a side is chosen and the destination is more than 90° around the tower, the
        // previous side is kept so the walker does not flip. A near-zero angle keeps the current
        // side, or defaults to +1 (counterclockwise). Any other angle picks its own sign.
        if (sentido != 0 && Mathf.Abs(deltaTorre) > 90f)
            sentido = sentido;
        else if (Mathf.Abs(deltaTorre) < 0.01f)
            sentido = sentido != 0 ? sentido : 1;
        else
            sentido = deltaTorre >= 0f ? 1 : -1;

        if (distEnTorre < radioAlrededor - 0.02f)
            return EmpujarFueraDeTorres(mapa, centroTorre + (relDesde.sqrMagnitude > 0.01f ? relDesde.normalized : Vector2.up) * radioAlrededor);

        // Farther than 2.0 from the tower (1.65 plus 0.35): head for the tangent point. Its angle
        // is offset from desde by acos(1.65 / d); for example, d = 3.3 gives acos(0.5) = 60°.
        if (distEnTorre > radioAlrededor + histeresis)
        {
            float ar = Mathf.Acos(Mathf.Clamp(radioAlrededor / distEnTorre, -1f, 1f));
            float entrar = angDesde + sentido * ar;
            Vector2 ent = centroTorre + new Vector2(Mathf.Cos(entrar), Mathf.Sin(entrar)) * radioAlrededor;
            return EmpujarFueraDeTorres(mapa, Vector2.MoveTowards(desde, ent, stepMax));
        }

        // Arc step around the tower, capped at ±0.55 rad and at the angle still left. For example,
        // stepMax 0.5 gives 0.5 / 1.65 ≈ 0.30 rad, about 17°.
        float stepRadTorre = stepMax / Mathf.Max(0.35f, radioAlrededor) * sentido;
        stepRadTorre = Mathf.Clamp(stepRadTorre, -0.55f, 0.55f);
        if (Mathf.Abs(stepRadTorre * Mathf.Rad2Deg) > Mathf.Abs(deltaTorre))
            stepRadTorre = deltaTorre * Mathf.Deg2Rad;

        float angPaso = angDesde + stepRadTorre;
        Vector2 paso = centroTorre + new Vector2(Mathf.Cos(angPaso), Mathf.Sin(angPaso)) * radioAlrededor;
        return EmpujarFueraDeTorres(mapa, paso);
    }

    /// <summary>
    /// Lleva al personaje hacia angDesde hasta angMeta por el arco más corto, alrededor del centro (isla o laguna).
    /// </summary>
    private static Vector2 PasoRutaAlrededorCirculo(
        string mapa, Vector2 c, Vector2 desde, Vector2 destino, float radioOrbita, float stepMax, ref int sentido, bool orbitaInterior)
    {
        // A clear straight step along a clear full segment is taken directly and clears sentido,
        // so the next detour picks its side afresh.
        Vector2 directo = Vector2.MoveTowards(desde, destino, stepMax);
        if (!EsTierraLocal(mapa, directo) && !SegmentoChocaTierra(mapa, desde, destino))
        { sentido = 0; return directo; }

        Vector2 relDesde = desde - c;
        float distEnOrbita = relDesde.magnitude;
        float angDesde = distEnOrbita > 0.01f ? Mathf.Atan2(relDesde.y, relDesde.x) : -Mathf.PI * 0.5f;

        // The goal angle on the orbit is the nearest sampled angle with water and a clear line to
        // the destination, not simply the destination's bearing.
        float angMeta = AnguloMetaConVisionLibre(mapa, c, angDesde, destino, radioOrbita, false);
        float deltaHacia = Mathf.DeltaAngle(angDesde * Mathf.Rad2Deg, angMeta * Mathf.Rad2Deg);

        // The side is chosen once, and is reversed only when the goal swings more than 150° the
        // other way. This hysteresis stops the walker from oscillating across the far side.
        if (sentido == 0)
            sentido = deltaHacia >= 0f ? 1 : -1;
        else if (Mathf.Abs(deltaHacia) > 150f && Mathf.Sign(deltaHacia) != sentido)
            sentido = deltaHacia >= 0f ? 1 : -1;

        // ResolverPasoLocal calls this with radius 7.7 in outer mode. Far outside, the walker
        // approaches the orbit on a tangent. If that step hits land, it moves radially to the
        // orbit instead.
        if (!orbitaInterior && distEnOrbita > radioOrbita + 0.4f)
        {
            float ar = Mathf.Acos(Mathf.Clamp(radioOrbita / Mathf.Max(0.01f, distEnOrbita), -1f, 1f));
            float entrar = angDesde + sentido * ar;
            Vector2 aro = c + new Vector2(Mathf.Cos(entrar), Mathf.Sin(entrar)) * radioOrbita;
            Vector2 tang = Vector2.MoveTowards(desde, aro, stepMax);
            if (!EsTierraLocal(mapa, tang)) return tang;
            Vector2 aroZ = c + (relDesde.sqrMagnitude > 0.01f ? relDesde.normalized : Vector2.down) * radioOrbita;
            return Vector2.MoveTowards(desde, aroZ, stepMax);
        }

        if (!orbitaInterior && distEnOrbita < radioOrbita - 0.05f)
        {
            Vector2 dirCentro = distEnOrbita > 0.01f ? relDesde / distEnOrbita : Vector2.down;
            return Vector2.MoveTowards(desde, c + dirCentro * radioOrbita, stepMax);
        }

        if (orbitaInterior && distEnOrbita < radioOrbita - 0.35f)
        {
            Vector2 aroAtajo = c + new Vector2(Mathf.Cos(angMeta), Mathf.Sin(angMeta)) * radioOrbita;
            Vector2 atajo = Vector2.MoveTowards(desde, aroAtajo, stepMax);
            if (!EsTierraLocal(mapa, atajo)) return atajo;
        }

        // Arc step with the radius floored at 2.8, capped by the angle left. For example, r = 7.7
        // and stepMax 0.5 give 0.065 rad, about 3.7°.
        float maxRad = stepMax / Mathf.Max(2.8f, radioOrbita);
        float stepRad = Mathf.Clamp(sentido * maxRad, -maxRad, maxRad);
        if (Mathf.Abs(stepRad * Mathf.Rad2Deg) > Mathf.Abs(deltaHacia))
            stepRad = deltaHacia * Mathf.Deg2Rad;

        float angPaso = angDesde + stepRad;
        Vector2 paso = c + new Vector2(Mathf.Cos(angPaso), Mathf.Sin(angPaso)) * radioOrbita;

        // A point on the orbit that is on land moves 0.2 outward (or 0.15 inward in interior
        // mode). With ring land at default settings, the 7.7 orbit lies inside the 7.87 outer
        // edge, so on the ring angles it moves out to 7.9.
        if (EsTierraLocal(mapa, paso))
        {
            float rFix = orbitaInterior ? Mathf.Max(0.4f, radioOrbita - 0.15f) : radioOrbita + 0.2f;
            paso = c + new Vector2(Mathf.Cos(angPaso), Mathf.Sin(angPaso)) * rFix;
        }

        Vector2 verificado = Vector2.MoveTowards(desde, paso, stepMax);
        // Within 18° of the goal with a clear straight line, the orbit is abandoned and the walker
        // steps straight at the destination.
        if (!EsTierraLocal(mapa, verificado) && !SegmentoChocaTierra(mapa, desde, destino) && Mathf.Abs(deltaHacia) < 18f)
        {
            sentido = 0;
            return Vector2.MoveTowards(desde, destino, stepMax);
        }
        if (!EsTierraLocal(mapa, verificado)) return verificado;
        if (!EsTierraLocal(mapa, paso)) return Vector2.MoveTowards(desde, paso, stepMax);
        // When both the clamped and the unclamped arc points are land, it falls back to pushing
        // desde itself out of land.
        return EmpujarFueraDeTierra(mapa, desde);
    }

    /// <summary>Ángulo hacia el destino; si hay tierra, rodea por alternativas con visión libre.</summary>
    private static float AnguloMetaConVisionLibre(
        string mapa, Vector2 c, float angDesde, Vector2 destino, float radio, bool priorizarBocaSur)
    {
        float angDest = Mathf.Atan2((destino - c).y, (destino - c).x);
        // 999 marks that nothing has been accepted yet; any real cost is at most 180, so a value
        // of 900 or more means no candidate was found.
        float mejor = 999f;
        float angMejor = angDest;

        void Probar(float a)
        {
            Vector2 q = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radio;
            if (EsTierraLocal(mapa, q)) return;
            if (SegmentoChocaTierraCentro(mapa, q, destino)) return;
            float cost = Mathf.Abs(Mathf.DeltaAngle(angDesde * Mathf.Rad2Deg, a * Mathf.Rad2Deg));
            if (priorizarBocaSur && EstaEnEntrada(a))
                cost *= 0.15f;
            if (cost < mejor)
            {
                mejor = cost;
                angMejor = a;
            }
        }

        if (priorizarBocaSur)
        {
            float bocaCentro = -Mathf.PI * 0.5f;
            float halfAng = AnguloEntradaGrados * Mathf.Deg2Rad * 0.5f;
            for (int s = 0; s <= MaxSlots; s++)
                Probar(bocaCentro - halfAng + (s / (float)MaxSlots) * (halfAng * 2f));
        }

        const int muestras = 36;
        for (int k = 0; k < muestras; k++)
            Probar((k / (float)muestras) * Mathf.PI * 2f);

        // With no candidate, the mouth priority falls back to due south; otherwise the
        // destination's own bearing is used.
        if (mejor >= 900f && priorizarBocaSur)
            return -Mathf.PI * 0.5f;

        return mejor < 900f ? angMejor : angDest;
    }

    /// <summary>NPC dentro del disco bloqueado: lo saca radialmente hacia mar abierto.</summary>
    public static Vector2 ExpulsarFueraDiscoNpc(string mapa, Vector2 localMapa)
    {
        // Places the NPC 8.5 from the centre along its current radius, 0.5 outside the blocked
        // disc; from the centre it goes north. Points outside the disc are returned unchanged.
        if (!EsBloqueoNpc(mapa, localMapa)) return localMapa;
        Vector2 c = CentroLocalDeMapa(mapa);
        Vector2 fuera = localMapa - c;
        Vector2 dirFuera = fuera.sqrMagnitude > 0.01f ? fuera.normalized : Vector2.up;
        const float radioAlrededor = 8.5f;
        return c + dirFuera * radioAlrededor;
    }

    /// <summary>
    /// Fija un destino navegable (laguna vs tierra) sin flechas ni lerps.
    /// </summary>
    public static Vector2 ProyectarDestinoNavegable(string mapa, Vector2 desde, Vector2 destino)
    {
        // Lagoon destinations and water destinations are kept as they are; only land destinations
        // are moved.
        if (!IslaBeneficios.MapaTieneIsla(mapa)) return destino;
        Vector2 c = CentroLocalDeMapa(mapa);

        if (EstaEnLaguna(mapa, destino))
            return destino;

        if (EsTierraLocal(mapa, destino))
        {
            // Coming from the lagoon, a land target is pulled onto the lagoon edge (4.79 from the
            // centre at default settings) along the centre-to-target direction, so the walker
            // stays inside.
            if (EstaEnLaguna(mapa, desde))
            {
                Vector2 hacia = destino - c;
                Vector2 dir = hacia.sqrMagnitude > 0.01f ? hacia.normalized : Vector2.up;
                return c + dir * (RadioLaguna() - 0.06f);
            }

            // Otherwise it is pushed outside the sand to the outer nav radius plus 0.6, which is
            // 8.45 at default settings, the same as the outer orbit.
            Vector2 fuera = destino - c;
            Vector2 dirT = fuera.sqrMagnitude > 0.01f ? fuera.normalized : Vector2.down;
            return c + dirT * (RadioArenaNavExt + 0.6f);
        }

        return destino;
    }

    /// <summary>
    /// Counts as entering the island when the destination is in the lagoon, or anywhere within the
    /// lagoon radius plus 1.2 (6.05 at default settings), even if that point is sand.
    /// </summary>
    public static bool DestinoEsEntrarIsla(string mapa, Vector2 destino)
    {
        if (!IslaBeneficios.MapaTieneIsla(mapa)) return false;
        if (EstaEnLaguna(mapa, destino)) return true;
        Vector2 c = CentroLocalDeMapa(mapa);
        return (destino - c).magnitude < RadioLaguna() + 1.2f;
    }

    private static Vector2 DeslizarExterior(string mapa, Vector2 desde, Vector2 destino, float stepMax, float radioMin, ref int sentido)
    {
        Vector2 c = CentroLocalDeMapa(mapa);
        Vector2 relDesde = desde - c;
        if (relDesde.sqrMagnitude < 0.01f)
            relDesde = Vector2.down * radioMin;

        float distEnOrbita = relDesde.magnitude;
        float angDesde = Mathf.Atan2(relDesde.y, relDesde.x);
        Vector2 relHacia = destino - c;
        float angTarget = relHacia.sqrMagnitude > 0.01f
            ? Mathf.Atan2(relHacia.y, relHacia.x)
            : angDesde;
        float deltaHacia = Mathf.DeltaAngle(angDesde * Mathf.Rad2Deg, angTarget * Mathf.Rad2Deg);
        float distTarget = relHacia.magnitude;

        Vector2 directo = Vector2.MoveTowards(desde, destino, stepMax);
        if (!EsTierraLocal(mapa, directo) && !SegmentoChocaTierra(mapa, desde, destino))
        {
            sentido = 0;
            return directo;
        }

        if (!EsTierraLocal(mapa, directo) && !SegmentoChocaTierra(mapa, desde, directo))
        {
            sentido = 0;
            return directo;
        }

        float radioTangente = radioMin + 0.55f;
        if (distTarget > radioMin + 0.6f && distEnOrbita <= radioMin + 0.55f
            && Mathf.Abs(deltaHacia) < 28f)
        {
            sentido = 0;
            if (!EsTierraLocal(mapa, directo) && (directo - c).magnitude >= radioMin - 0.05f)
                return directo;
            Vector2 tangenteExterna = c + relDesde.normalized * radioTangente;
            return Vector2.MoveTowards(desde, tangenteExterna, stepMax);
        }

        if (sentido == 0)
            sentido = deltaHacia >= 0f ? 1 : -1;
        else if (Mathf.Abs(deltaHacia) > 150f && Mathf.Sign(deltaHacia) != sentido)
            sentido = deltaHacia >= 0f ? 1 : -1;

        int s = sentido;

        if (distEnOrbita < radioMin - 0.02f)
        {
            Vector2 dirRadial = relDesde / Mathf.Max(0.01f, distEnOrbita);
            return Vector2.MoveTowards(desde, c + dirRadial * radioMin, stepMax);
        }

        if (distEnOrbita > radioMin + 0.4f)
        {
            float ar = Mathf.Acos(Mathf.Clamp(radioMin / distEnOrbita, -1f, 1f));
            float entrar = angDesde + s * ar;
            Vector2 tangenteEntrada = c + new Vector2(Mathf.Cos(entrar), Mathf.Sin(entrar)) * radioMin;
            return Vector2.MoveTowards(desde, tangenteEntrada, stepMax);
        }

        float rSeg = radioMin;
        if (Mathf.Abs(deltaHacia) < 12f && !EsTierraLocal(mapa, directo)
            && !SegmentoChocaTierra(mapa, desde, destino))
        {
            if ((directo - c).magnitude >= radioMin - 0.25f)
            {
                sentido = 0;
                return directo;
            }
        }

        float stepRad = Mathf.Clamp(stepMax / Mathf.Max(3f, rSeg) * s, -0.4f, 0.4f);
        if (Mathf.Abs(stepRad * Mathf.Rad2Deg) > Mathf.Abs(deltaHacia))
            stepRad = deltaHacia * Mathf.Deg2Rad;

        float angNext = angDesde + stepRad;
        Vector2 deslizar = c + new Vector2(Mathf.Cos(angNext), Mathf.Sin(angNext)) * rSeg;
        if (EsTierraLocal(mapa, deslizar))
        {
            Vector2 relD = deslizar - c;
            deslizar = c + relD.normalized * (radioMin + 0.15f);
        }

        return deslizar;
    }

    /// <summary>
    /// NPC version of the orbit slide around the blocked disc, called with the 8.45 orbit. A clear
    /// straight step returns at once and clears sentido. Inside the orbit, the NPC moves radially
    /// out at a speed of at least 0.35. Beyond it by more than 0.45, it takes a tangent in. On the
    /// orbit, it steps along the arc.
    /// </summary>
    private static Vector2 DeslizarExteriorDisco(string mapa, Vector2 desde, Vector2 destino, float stepMax, float radioMin, ref int sentido)
    {
        Vector2 c = CentroLocalDeMapa(mapa);
        const float rBlock = RadioBloqueoNpc;

        Vector2 relDesde = desde - c;
        if (relDesde.sqrMagnitude < 0.01f)
            relDesde = Vector2.down * radioMin;

        float distEnOrbita = relDesde.magnitude;
        float angDesde = Mathf.Atan2(relDesde.y, relDesde.x);
        Vector2 relHacia = destino - c;
        float angTarget = relHacia.sqrMagnitude > 0.01f
            ? Mathf.Atan2(relHacia.y, relHacia.x)
            : angDesde;
        float deltaHacia = Mathf.DeltaAngle(angDesde * Mathf.Rad2Deg, angTarget * Mathf.Rad2Deg);

        Vector2 directo = Vector2.MoveTowards(desde, destino, stepMax);
        if (!EsBloqueoNpc(mapa, directo) && !SegmentoChocaNpc(mapa, desde, directo)
            && !SegmentoCruzaDisco(mapa, desde, directo, rBlock))
        {
            sentido = 0;
            return directo;
        }

        if (sentido == 0)
            sentido = deltaHacia >= 0f ? 1 : -1;
        else if (Mathf.Abs(deltaHacia) > 150f && Mathf.Sign(deltaHacia) != sentido)
            sentido = deltaHacia >= 0f ? 1 : -1;

        int s = sentido;

        if (distEnOrbita < radioMin - 0.02f)
        {
            Vector2 dirRadial = relDesde / Mathf.Max(0.01f, distEnOrbita);
            Vector2 afuera = c + dirRadial * radioMin;
            return Vector2.MoveTowards(desde, afuera, Mathf.Max(stepMax, 0.35f));
        }

        if (distEnOrbita > radioMin + 0.45f)
        {
            float ar = Mathf.Acos(Mathf.Clamp(radioMin / distEnOrbita, -1f, 1f));
            float entrar = angDesde + s * ar;
            Vector2 tangenteEntrada = c + new Vector2(Mathf.Cos(entrar), Mathf.Sin(entrar)) * radioMin;
            return Vector2.MoveTowards(desde, tangenteEntrada, stepMax);
        }

        float rSeg = radioMin;
        // The arc step is at least 0.08 rad and at most 0.55, so it never stalls. It is limited to
        // the angle left only when more than 1° remains. For example, stepMax 0.2 on 8.45 gives
        // 0.024, raised to 0.08 rad, so the returned point can be about 0.68 from desde.
        float stepRad = Mathf.Clamp(Mathf.Max(stepMax / Mathf.Max(3f, rSeg), 0.08f) * s, -0.55f, 0.55f);
        if (Mathf.Abs(stepRad * Mathf.Rad2Deg) > Mathf.Abs(deltaHacia) && Mathf.Abs(deltaHacia) > 1f)
            stepRad = deltaHacia * Mathf.Deg2Rad;

        float angNext = angDesde + stepRad;
        Vector2 deslizar = c + new Vector2(Mathf.Cos(angNext), Mathf.Sin(angNext)) * rSeg;
        // If the slide point lies within the blocked disc, it is placed 0.4 outside that disc.
        if ((deslizar - c).sqrMagnitude < rBlock * rBlock)
        {
            Vector2 radial = deslizar - c;
            deslizar = c + radial.normalized * (rBlock + 0.4f);
        }

        return deslizar;
    }

    /// <summary>
    /// Tests a corridor 1 unit wide: 17 evenly spaced samples including both ends, each also tested
    /// 0.5 to either side, perpendicular to the segment. A zero-length segment uses a horizontal
    /// offset.
    /// </summary>
    private static bool SegmentoChocaTierra(string mapa, Vector2 a, Vector2 b)
    {
        Vector2 seg = b - a;
        Vector2 perp = seg.sqrMagnitude > 1e-4f
            ? new Vector2(-seg.y, seg.x).normalized * 0.5f
            : Vector2.right * 0.5f;

        const int pasos = 16;
        for (int s = 0; s <= pasos; s++)
        {
            Vector2 p = Vector2.Lerp(a, b, s / (float)pasos);
            if (EsTierraLocal(mapa, p)) return true;
            if (EsTierraLocal(mapa, p + perp)) return true;
            if (EsTierraLocal(mapa, p - perp)) return true;
        }
        return false;
    }

    /// <summary>
    /// Only the 16 interior samples on the centre-line are tested, so a destination that is itself
    /// on land does not make the line count as blocked.
    /// </summary>
    private static bool SegmentoChocaTierraCentro(string mapa, Vector2 a, Vector2 b)
    {
        const int pasos = 16;
        for (int s = 1; s <= pasos; s++)
        {
            Vector2 p = Vector2.Lerp(a, b, s / (float)(pasos + 1));
            if (EsTierraLocal(mapa, p)) return true;
        }
        return false;
    }

    /// <summary>
    /// Eight interior samples against the NPC disc, with both ends excluded.
    /// </summary>
    private static bool SegmentoChocaNpc(string mapa, Vector2 a, Vector2 b)
    {
        const int pasos = 8;
        for (int s = 1; s <= pasos; s++)
        {
            Vector2 p = Vector2.Lerp(a, b, s / (float)(pasos + 1));
            if (EsBloqueoNpc(mapa, p)) return true;
        }
        return false;
    }

    /// <summary>
    /// Exact test: true when either end is inside the disc or the closest point of the segment to
    /// the centre is. A degenerate segment with both ends outside returns false.
    /// </summary>
    public static bool SegmentoCruzaDisco(string mapa, Vector2 a, Vector2 b, float radio)
    {
        Vector2 centro = CentroLocalDeMapa(mapa);
        float r2 = radio * radio;

        if ((a - centro).sqrMagnitude < r2 || (b - centro).sqrMagnitude < r2)
            return true;

        Vector2 seg = b - a;
        float len2 = seg.sqrMagnitude;
        if (len2 < 1e-8f) return false;

        float t = Mathf.Clamp01(Vector2.Dot(centro - a, seg) / len2);
        Vector2 cercano = a + seg * t;
        return (cercano - centro).sqrMagnitude < r2;
    }

    /// <summary>
    /// Starts with sentido 0 on every call, so no detour side is remembered between steps.
    /// </summary>
    public static Vector2 ResolverPasoLocal(
        string mapa, Vector2 desde, Vector2 destino, float stepMax, bool esNpc)
    {
        int sentido = 0;
        return ResolverPasoLocal(mapa, desde, destino, stepMax, esNpc, ref sentido);
    }

    /// <summary>
    /// Computes the next local position one step of at most stepMax long. NPCs only avoid the
    /// blocked disc. For players, the checks run in order: starting on land or in a tower, leaving
    /// the lagoon, heading into the island, a clear straight step, then the land detour and finally
    /// the tower detour. sentidoDesliz carries the chosen detour side between calls.
    /// </summary>
    public static Vector2 ResolverPasoLocal(
        string mapa, Vector2 desde, Vector2 destino, float stepMax, bool esNpc, ref int sentidoDesliz)
    {
        // A step of 0.0001 or less stays in place; on maps without an island the walker moves
        // straight.
        if (stepMax <= 0.0001f)
            return desde;

        if (!IslaBeneficios.MapaTieneIsla(mapa))
            return Vector2.MoveTowards(desde, destino, stepMax);

        Vector2 c = CentroLocalDeMapa(mapa);

        if (esNpc)
        {
            const float rBlock = RadioBloqueoNpc;
            float rOrbitaNpc = RadioOrbitaExteriorIsla;

            // An NPC already in the disc escapes at 1.6 times its speed, at least 0.4 per step,
            // toward the point just outside it.
            if (EsBloqueoNpc(mapa, desde))
            {
                Vector2 afuera = ExpulsarFueraDiscoNpc(mapa, desde);
                return Vector2.MoveTowards(desde, afuera, Mathf.Max(stepMax * 1.6f, 0.4f));
            }

            Vector2 directo = Vector2.MoveTowards(desde, destino, stepMax);
            // The full segment to the destination is tested against the disc, so an NPC starts
            // sliding before its straight path reaches it.
            if (EsBloqueoNpc(mapa, directo) || SegmentoChocaNpc(mapa, desde, directo)
                || SegmentoCruzaDisco(mapa, desde, destino, rBlock))
                return DeslizarExteriorDisco(mapa, desde, destino, stepMax, rOrbitaNpc, ref sentidoDesliz);

            return directo;
        }

        // Orbit radius for the player land detour below.
        const float rTanNpc = 7.7f;

        // Destinations outside the island are pushed out of tower discs so the walker does not aim
        // at a tower centre.
        if (!EstaEnLaguna(mapa, destino) && !DestinoEsEntrarIsla(mapa, destino))
            destino = EmpujarFueraDeTorres(mapa, destino);

        // Partiendo de la TIERRA o DENTRO DE TORRE: salir por la boca sur PNG si el destino es la isla
        if (EsTierraLocal(mapa, desde) || PuntoChocaTorre(mapa, desde))
        {
            // From land or a tower toward the lagoon, the island, the mouth corridor or a corner
            // tip, the way out is routed through the mouth. For any other target, the player is
            // pushed off the land.
            if (EstaEnLaguna(mapa, destino) || DestinoEsEntrarIsla(mapa, destino)
                || EnCorredorBoca(c, desde) || CercaPuntaSurIsla(c, desde))
                return PasoBocaSur(mapa, c, desde, destino, stepMax, false, ref sentidoDesliz);

            // En torre / en tierra con destino al exterior: NO mandar a PasoBocaSur (arrastra a las torres).
            Vector2 exterior = EmpujarFueraDeTierra(mapa, desde);
            // Moves at least 0.22 per step here, so slow walkers still clear the land quickly.
            return Vector2.MoveTowards(desde, exterior, Mathf.Max(stepMax, 0.22f));
        }

        bool desdeLaguna = EstaEnLaguna(mapa, desde);
        bool destinoLaguna = EstaEnLaguna(mapa, destino);

        // Saliendo de la laguna: SIEMPRE por la entrada del PNG (nunca de un lado de la isla)
        if (desdeLaguna && !destinoLaguna)
            return PasoBocaSur(mapa, c, desde, destino, stepMax, true, ref sentidoDesliz);

        if (!desdeLaguna)
        {
            if (destinoLaguna || DestinoEsEntrarIsla(mapa, destino))
                return PasoBocaSur(mapa, c, desde, destino, stepMax, false, ref sentidoDesliz);
        }

        Vector2 directoTierra = Vector2.MoveTowards(desde, destino, stepMax);
        if (!EsTierraLocal(mapa, directoTierra) && !SegmentoChocaTierra(mapa, desde, destino)
            && !PuntoChocaTorre(mapa, directoTierra) && !SegmentoChocaTorre(mapa, desde, destino))
        {
            sentidoDesliz = 0;
            return directoTierra;
        }

        // Hay tierra en el tramo: rodear por el aro de la isla
        if (EsTierraLocal(mapa, directoTierra) || SegmentoChocaTierra(mapa, desde, destino))
        {
            Vector2 rodea = PasoRutaAlrededorCirculo(mapa, c, desde, destino, rTanNpc, stepMax, ref sentidoDesliz, false);
            return EmpujarFueraDeTierra(mapa, rodea);
        }

        // Reached only when land is clear but a tower blocks the way.
        return PasoRutaAlrededorTorres(mapa, desde, destino, stepMax, ref sentidoDesliz);
    }

    /// <summary>
    /// Routes through the south mouth. bocaExt is 9.3 south of the centre, and bocaInt is 0.45
    /// lagoon radii south (2.18 at default settings). When leaving (saliendo), it goes straight
    /// once past the sand and clear, heads for bocaExt from the southern side or the mouth, and
    /// otherwise moves toward bocaInt or slides inside the lagoon. When entering, it goes straight
    /// if clear, aims at bocaInt from the mouth or near bocaExt, and otherwise orbits to the mouth.
    /// </summary>
    private static Vector2 PasoBocaSur(
        string mapa, Vector2 c, Vector2 desde, Vector2 destino, float stepMax, bool saliendo, ref int sentido)
    {
        float inf = -Mathf.PI * 0.5f;
        // Unit vector pointing south: the cosine is near zero and the sine is -1.
        Vector2 bocaSur = new Vector2(Mathf.Cos(inf), Mathf.Sin(inf));

        float rOrbita = RadioOrbitaExteriorIsla;
        const float airePunta = 0.85f;

        Vector2 bocaExt = c + bocaSur * (rOrbita + airePunta);
        Vector2 bocaInt = c + bocaSur * (RadioLaguna() * 0.45f);

        if (saliendo)
        {
            Vector2 relSal = desde - c;
            // Already outside the sand by 0.35 (8.2 from the centre at default settings) with both
            // segments clear: the walker is out and walks straight.
            if (relSal.magnitude >= RadioArenaNavExt + 0.35f && !EsTierraLocal(mapa, desde)
                && !SegmentoChocaTierra(mapa, desde, destino) && !SegmentoChocaTorre(mapa, desde, destino))
            {
                sentido = 0;
                return Vector2.MoveTowards(desde, destino, stepMax);
            }

            // In the mouth, or clearly on the southern side (more than 0.15 along south), the
            // walker heads straight out to bocaExt.
            if (EnCorredorBoca(c, desde) || EnCuñaBocaNavegable(c, desde)
                || Vector2.Dot((desde - c).normalized, bocaSur) > 0.15f)
            {
                Vector2 fuera = Vector2.MoveTowards(desde, bocaExt, stepMax);
                if (!EsTierraLocal(mapa, fuera) && !PuntoChocaTorre(mapa, fuera)) return fuera;
                return EmpujarFueraDeTierra(mapa, fuera);
            }

            Vector2 juntoLaguna = Vector2.MoveTowards(desde, bocaInt, stepMax);
            if (!EsTierraLocal(mapa, juntoLaguna) && !PuntoChocaTorre(mapa, juntoLaguna))
                return juntoLaguna;

            // Elsewhere in the lagoon, it slides around an inner circle of 0.85 lagoon radii (4.12
            // at default settings) toward the mouth.
            return DeslizarHaciaBocaSur(mapa, c, desde, bocaExt, RadioLaguna() * 0.85f, stepMax, ref sentido, true);
        }

        Vector2 dir = Vector2.MoveTowards(desde, destino, stepMax);
        if (!EsTierraLocal(mapa, dir) && !PuntoChocaTorre(mapa, dir)
            && !SegmentoChocaTierra(mapa, desde, destino) && !SegmentoChocaTorre(mapa, desde, destino))
        {
            sentido = 0;
            return dir;
        }

        // Already in the mouth or the lagoon: it aims at the destination, or at bocaInt when the
        // line to the destination is blocked, and lets SanearPasoLocal handle any collision.
        if (EnCuñaBocaNavegable(c, desde) || EnCorredorBoca(c, desde) || EstaEnLaguna(mapa, desde))
        {
            sentido = 0;
            Vector2 hacia = destino;
            if (SegmentoChocaTierra(mapa, desde, destino) || SegmentoChocaTorre(mapa, desde, destino))
                hacia = bocaInt;
            return SanearPasoLocal(mapa, desde, Vector2.MoveTowards(desde, hacia, stepMax), stepMax, ref sentido);
        }

        Vector2 relExt = desde - bocaExt;
        // Within 0.55 of bocaExt, the walker has reached the mouth entrance and turns inward
        // toward bocaInt.
        if (relExt.sqrMagnitude < 0.55f * 0.55f)
            return SanearPasoLocal(mapa, desde, Vector2.MoveTowards(desde, bocaInt, stepMax), stepMax, ref sentido);

        Vector2 rodea = PasoPerimetroHaciaBoca(mapa, c, desde, bocaExt, rOrbita, stepMax, ref sentido);
        return SanearPasoLocal(mapa, desde, rodea, stepMax, ref sentido);
    }

    /// <summary>
    /// Arc step toward the mouth on a circle of radioOrbita. Unlike PasoRutaAlrededorCirculo,
    /// sentido is always recomputed from the shorter angle to the mouth. In outer mode, a step that
    /// would climb while the walker is no more than 1.2 above the centre is replaced by a straight
    /// step to bocaExt.
    /// </summary>
    private static Vector2 DeslizarHaciaBocaSur(
        string mapa, Vector2 c, Vector2 desde, Vector2 bocaExt, float radioOrbita, float stepMax, ref int sentido, bool interior)
    {
        Vector2 relDesde = desde - c;
        float distEnOrbita = relDesde.magnitude;
        float angDesde = distEnOrbita > 0.01f ? Mathf.Atan2(relDesde.y, relDesde.x) : -Mathf.PI * 0.5f;

        float angBoca = Mathf.Atan2((bocaExt - c).y, (bocaExt - c).x);
        float deltaDeg = Mathf.DeltaAngle(angDesde * Mathf.Rad2Deg, angBoca * Mathf.Rad2Deg);
        sentido = deltaDeg >= 0f ? 1 : -1;

        if (!interior && distEnOrbita > radioOrbita + 0.4f)
        {
            float ar = Mathf.Acos(Mathf.Clamp(radioOrbita / Mathf.Max(0.01f, distEnOrbita), -1f, 1f));
            float entrar = angDesde + sentido * ar;
            Vector2 aro = c + new Vector2(Mathf.Cos(entrar), Mathf.Sin(entrar)) * radioOrbita;
            Vector2 paso = Vector2.MoveTowards(desde, aro, stepMax);
            if (paso.y > desde.y + 0.02f && desde.y <= c.y + 1.2f)
                paso = Vector2.MoveTowards(desde, bocaExt, stepMax);
            if (!EsTierraLocal(mapa, paso)) return paso;
            return Vector2.MoveTowards(desde, bocaExt, stepMax);
        }

        if (!interior && distEnOrbita < radioOrbita - 0.05f)
        {
            Vector2 dentroAOrbita = relDesde.sqrMagnitude > 0.01f ? relDesde.normalized : Vector2.down;
            return Vector2.MoveTowards(desde, c + dentroAOrbita * radioOrbita, stepMax);
        }

        // In interior mode, well inside the circle, it first tries a direct move to the circle
        // point at the mouth angle.
        if (interior && distEnOrbita < radioOrbita - 0.35f)
        {
            Vector2 enOrbita = c + new Vector2(Mathf.Cos(angBoca), Mathf.Sin(angBoca)) * radioOrbita;
            Vector2 paso = Vector2.MoveTowards(desde, enOrbita, stepMax);
            if (!EsTierraLocal(mapa, paso)) return paso;
        }

        // Arc step with the radius floored at 2.8, capped by the angle left. For example, r = 4.12
        // and stepMax 0.5 give 0.12 rad, about 7°.
        float stepRad = stepMax / Mathf.Max(2.8f, radioOrbita);
        float deltaAng = Mathf.Clamp(sentido * stepRad, -stepRad, stepRad);
        if (Mathf.Abs(deltaAng * Mathf.Rad2Deg) > Mathf.Abs(deltaDeg))
            deltaAng = deltaDeg * Mathf.Deg2Rad;

        float angNext = angDesde + deltaAng;
        Vector2 next = c + new Vector2(Mathf.Cos(angNext), Mathf.Sin(angNext)) * radioOrbita;

        if (EsTierraLocal(mapa, next))
        {
            float rFix2 = interior ? Mathf.Max(0.4f, radioOrbita - 0.15f) : radioOrbita + 0.2f;
            next = c + new Vector2(Mathf.Cos(angNext), Mathf.Sin(angNext)) * rFix2;
        }

        if (!interior && next.y > desde.y + 0.02f && desde.y <= c.y + 1.2f)
        {
            Vector2 bajarSur = Vector2.MoveTowards(desde, bocaExt, stepMax);
            if (!EsTierraLocal(mapa, bajarSur)) return bajarSur;
        }

        // Within 22° of the mouth, a straight step toward bocaExt is preferred when it is clear of
        // land and towers.
        if (Mathf.Abs(deltaDeg) < 22f)
        {
            Vector2 junta = Vector2.MoveTowards(desde, bocaExt, stepMax);
            if (!EsTierraLocal(mapa, junta) && !PuntoChocaTorre(mapa, junta)) return junta;
        }

        return next;
    }

    /// <summary>
    /// Player overload with a fresh detour side on every call.
    /// </summary>
    public static Vector2 ResolverPasoLocal(string mapa, Vector2 desde, Vector2 destino, float stepMax)
        => ResolverPasoLocal(mapa, desde, destino, stepMax, false);

    /// <summary>
    /// Forwards with sentido starting at 0 on every call.
    /// </summary>
    public static Vector2 ResolverPasoMundo(
        Transform entidad, Vector2 destinoMundo, float stepMax, out Vector2 dirVisual, bool esNpc = false)
    {
        int sentido = 0;
        return ResolverPasoMundo(entidad, destinoMundo, stepMax, out dirVisual, esNpc, ref sentido);
    }

    /// <summary>
    /// World-space entry. It returns the next world position and the world displacement in
    /// dirVisual. A null entity returns the destination itself with a zero direction. Without a map
    /// root or an island, the entity moves straight.
    /// </summary>
    public static Vector2 ResolverPasoMundo(
        Transform entidad, Vector2 destinoMundo, float stepMax, out Vector2 dirVisual, bool esNpc, ref int sentidoDesliz)
    {
        dirVisual = Vector2.zero;
        if (entidad == null) return destinoMundo;

        Transform mapa = SpawnZonaMapa.RaizMapaDe(entidad);
        Vector2 curMundo = entidad.position;

        if (mapa == null || !IslaBeneficios.MapaTieneIsla(mapa.name))
        {
            Vector2 nextFallback = Vector2.MoveTowards(curMundo, destinoMundo, stepMax);
            dirVisual = nextFallback - curMundo;
            return nextFallback;
        }

        string nombre = mapa.name;
        // All island tests run in the local space of the map root, which is also the space
        // CentroLocalDeMapa uses.
        Vector2 curLocal = mapa.InverseTransformPoint(curMundo);
        Vector2 dstLocal = mapa.InverseTransformPoint(destinoMundo);
        Vector2 pasoDirecto = Vector2.MoveTowards(curMundo, destinoMundo, stepMax);
        Vector2 pasoLocalDirecto = mapa.InverseTransformPoint(pasoDirecto);

        bool curInLagoon = EstaEnLaguna(nombre, curLocal);
        bool dstInLagoon = EstaEnLaguna(nombre, dstLocal);
        // A player heading into the island from outside the lagoon always takes the local ring
        // navigation, because the NavMesh is not used to enter the mouth.
        bool jugadorEntrandoIsla = !curInLagoon && (dstInLagoon || DestinoEsEntrarIsla(nombre, dstLocal));
        bool forzarLocal = jugadorEntrandoIsla;
        // Straight-line land or tower hits, leaving the lagoon, or entering the island all rule
        // out the direct fast path.
        bool hayBlockerCompartido =
            SegmentoChocaTierra(nombre, curLocal, dstLocal)
            || SegmentoChocaTorre(nombre, curLocal, dstLocal)
            || (curInLagoon && !dstInLagoon)
            || forzarLocal;
        bool curEnTorre = PuntoChocaTorre(nombre, curLocal);
        bool pasoEnTorre = PuntoChocaTorre(nombre, pasoLocalDirecto);
        // Si el personaje esta a salvo y el paso directo no toca tierra ni torres, camina DIRECTO
        // (sin nav local ni NavMesh) para evitar que el sentido acumulado lo haga rebotar.
        bool pasoDirectoSeguro = !curEnTorre && !pasoEnTorre
            && !EsTierraLocal(nombre, curLocal) && !EsTierraLocal(nombre, pasoLocalDirecto)
            && !SegmentoChocaTierra(nombre, curLocal, pasoLocalDirecto)
            && !SegmentoChocaTorre(nombre, curLocal, pasoLocalDirecto);

        // Players only: NPCs never take this fast path and always go through the NavMesh check or
        // the disc logic.
        if (!esNpc && !hayBlockerCompartido && pasoDirectoSeguro)
        {
            sentidoDesliz = 0;
            // Se descarta la ruta cacheada del NavMesh mientras se camina directo.
            IslaNavMesh.InvalidarPath(entidad);
            return DevolverPasoMundo(mapa, curMundo, curLocal, pasoLocalDirecto, stepMax, ref sentidoDesliz, out dirVisual);
        }

        // Entering or leaving the lagoon always uses ResolverPasoLocal rather than the NavMesh.
        bool necesitaResolverLocal = forzarLocal || (curInLagoon && !dstInLagoon);

        if (!esNpc && necesitaResolverLocal)
        {
            // Entrada/salida de la laguna: se resuelve con el nav circular local
            // (por la boca sur del aro) en lugar del NavMesh de triangulos.
            IslaNavMesh.InvalidarPath(entidad);
            Vector2 next = ResolverPasoLocal(nombre, curLocal, dstLocal, stepMax, false, ref sentidoDesliz);
            // Garantiza un sentido de desliz para forzar la orbita.
            if (sentidoDesliz == 0) sentidoDesliz = 1;
            return DevolverPasoMundo(mapa, curMundo, curLocal, next, stepMax, ref sentidoDesliz, out dirVisual);
        }

        // Sin bloqueo circular/torre: dejamos que el NavMesh TRIANGULE la ruta puntual
        // hacia el destino. Asi los personajes rodean las torres SOBRE LA TIERRA en vez
        // de cortar la esquina por el agua (que se veia raro junto a la playa).
        if (!esNpc && IslaNavMesh.TryPasoMundo(entidad, destinoMundo, stepMax, out var meshNext, out var _))
        {
            Vector2 meshLocal = mapa.InverseTransformPoint(meshNext);
            if (!PuntoChocaTorre(nombre, meshLocal) && !EsTierraLocal(nombre, meshLocal)
                && !SegmentoChocaTorre(nombre, curLocal, meshLocal)
                && !SegmentoChocaTierra(nombre, curLocal, meshLocal))
            {
                // When the mesh step turns more than 35° away from a destination more than 1 unit
                // away, the detour side is seeded from that turn, so a later local fallback
                // continues on the same side.
                Vector2 dirHaciaDst = destinoMundo - curMundo;
                Vector2 dirHaciaMesh = meshNext - curMundo;
                if (dirHaciaDst.sqrMagnitude > 1f && dirHaciaMesh.sqrMagnitude > 0.0001f
                    && Vector2.Angle(dirHaciaMesh, dirHaciaDst) > 35f && sentidoDesliz == 0)
                    sentidoDesliz = Vector2.SignedAngle(dirHaciaDst, dirHaciaMesh) >= 0f ? 1 : -1;
                return DevolverPasoMundo(mapa, curMundo, curLocal, meshLocal, stepMax, ref sentidoDesliz, out dirVisual);
            }
            // Si el mesh dejo al personaje tocando tierra o torre, re-sincronizamos
            // y caemos al resolver local para corregir el tramo.
            IslaNavMesh.InvalidarPath(entidad);
        }

        // The cached path is discarded before the local fallback, so the next NavMesh query starts
        // fresh.
        IslaNavMesh.InvalidarPath(entidad);

        Vector2 nextLocal = ResolverPasoLocal(nombre, curLocal, dstLocal, stepMax, esNpc, ref sentidoDesliz);
        return DevolverPasoMundo(mapa, curMundo, curLocal, nextLocal, stepMax, ref sentidoDesliz, out dirVisual);
    }

    /// <summary>
    /// Runs the local candidate through SanearPasoLocal, converts it back to world space, and
    /// reports the world displacement from the current position.
    /// </summary>
    private static Vector2 DevolverPasoMundo(
        Transform mapa, Vector2 curMundo, Vector2 curLocal, Vector2 nextLocal, float stepMax, ref int sentido, out Vector2 dirVisual)
    {
        nextLocal = SanearPasoLocal(mapa.name, curLocal, nextLocal, stepMax, ref sentido);
        Vector2 nextMundo = mapa.TransformPoint(new Vector3(nextLocal.x, nextLocal.y, 0f));
        dirVisual = nextMundo - curMundo;
        return nextMundo;
    }

    /// <summary>Si quedó sobre tierra o en una torre, lo empuja fuera al agua navegable.</summary>
    public static void CorregirEntidadSiSobreTierra(Transform entidad)
    {
        if (entidad == null) return;
        Transform mapa = SpawnZonaMapa.RaizMapaDe(entidad);
        if (mapa == null || !IslaBeneficios.MapaTieneIsla(mapa.name)) return;
        Vector2 loc = mapa.InverseTransformPoint(entidad.position);
        if (!EsTierraLocal(mapa.name, loc) && !PuntoChocaTorre(mapa.name, loc)) return;
        Vector2 fix = EmpujarFueraDeTierra(mapa.name, loc);
        entidad.position = mapa.TransformPoint(new Vector3(fix.x, fix.y, 0f));
    }

    /// <summary>
    /// For NPCs: first moves the entity out of the blocked disc if it is inside. It then looks 1.5
    /// units ahead along dirActual (1 unit north if dirActual is near zero). If that point is free,
    /// dirActual is returned unchanged. Otherwise the unit tangent around the centre closest to
    /// dirActual is returned. For example, east of the centre with dirActual (-1, 0.2), the
    /// counterclockwise tangent (0, 1) scores 0.2 against -0.2, so it wins.
    /// </summary>
    public static Vector2 CorregirYDireccionTangente(Transform entidad, Vector2 dirActual)
    {
        Transform mapa = SpawnZonaMapa.RaizMapaDe(entidad);
        if (mapa == null || !IslaBeneficios.MapaTieneIsla(mapa.name)) return dirActual;

        string nombre = mapa.name;
        Vector2 local = mapa.InverseTransformPoint(entidad.position);
        Vector2 c = CentroLocalDeMapa(nombre);

        if (EsBloqueoNpc(nombre, local))
        {
            Vector2 fix = ExpulsarFueraDiscoNpc(nombre, local);
            entidad.position = mapa.TransformPoint(new Vector3(fix.x, fix.y, 0f));
            local = fix;
        }

        Vector2 localListo = local + (dirActual.sqrMagnitude > 0.01f ? dirActual.normalized * 1.5f : Vector2.up);
        if (!EsBloqueoNpc(nombre, localListo)) return dirActual;

        Vector2 rel = local - c;
        if (rel.sqrMagnitude < 0.01f) rel = Vector2.up;
        Vector2 outward = rel.normalized;
        Vector2 tanCcw = new Vector2(-outward.y, outward.x);
        Vector2 tanCw = -tanCcw;
        return Vector2.Dot(dirActual, tanCcw) >= Vector2.Dot(dirActual, tanCw) ? tanCcw : tanCw;
    }

    /// <summary>
    /// Case-insensitive polynomial hash (seed 23, multiplier 31) that depends only on the
    /// characters, so a map keeps the same centre across runs. int.MinValue is replaced by 1
    /// because Mathf.Abs cannot make it positive.
    /// </summary>
    private static int HashEstable(string s)
    {
        int h = 23;
        for (int i = 0; i < s.Length; i++)
            h = h * 31 + char.ToUpperInvariant(s[i]);
        return h == int.MinValue ? 1 : h;
    }

    /// <summary>
    /// Baked land grid for one map. Tierra holds Res × Res cells indexed cy * Res + cx. Diametro
    /// and TexInstanceId are the cache key checked by AsegurarMascaraBake.
    /// </summary>
    private struct MascaraBake
    {
        public bool[] Tierra;
        public int Res;
        public float Diametro;
        public int TexInstanceId;
    }

    /// <summary>
    /// Art registration for one map. Diametro scales the mask, or is the disc size when
    /// SoloGlbDisco is set. Tf is used to find the map root for collider tests.
    /// </summary>
    private struct ObstaculoArte
    {
        public Collider2D Col;
        public Sprite Mask;
        public Transform Tf;
        public float Diametro;
        public bool SoloGlbDisco;
    }

    /// <summary>
    /// Default tuning: the whole map counts as nav zone, the outer sand edge is 1.5 past the ring,
    /// the inner edge is 1.5 inside it, and the mouth has no extra angle.
    /// </summary>
    private static bool _zonaTodoElMapa = true;
    private static float _zonaNavExtra = 1.75f;
    private static float _arenaExtExtra = 1.5f;
    private static float _arenaIntMenos = 1.5f;
    private static float _bocaNavExtraGrados = 0f;

    /// <summary>
    /// Single tower list shared by all maps, rebuilt by RecogerCentrosTorre; the capacity of 16
    /// covers the twelve slots with some margin.
    /// </summary>
    private static readonly List<Vector2> _centrosTorreTmp = new List<Vector2>(MaxSlots + 4);
    /// <summary>
    /// -1 means the list has never been built, so the first call rebuilds it.
    /// </summary>
    private static int _torresCacheFrame = -1;
    private static readonly Dictionary<string, ObstaculoArte> _obstaculoArte = new Dictionary<string, ObstaculoArte>();
    private static readonly Dictionary<string, MascaraBake> _mascaraBake = new Dictionary<string, MascaraBake>();

    private static string _torresCacheMapa;
    /// <summary>
    /// Grid size for mask baking.
    /// </summary>
    private const int MascaraBakeRes = 160;
    /// <summary>
    /// Minimum alpha fraction for a mask pixel to count as land.
    /// </summary>
    private const float MascaraAlphaTierra = 0.18f;
    /// <summary>
    /// Radius used by EsZonaCercanaIslaMision.
    /// </summary>
    public const float RadioExclusionMisionIsla = 23.35f;
}
