/*
 * Picks random spawn, mission and bonus positions in map-local coordinates, and keeps moving
 * entities inside the navigable square. The random pickers sample the rectangle XMin–XMax ×
 * YMin–YMax. They reject candidates that IslaLayout marks as forbidden, and candidates closer than
 * a minimum distance to points already in use. After a fixed number of attempts they fall back to
 * a point pushed a set radius out from the island centre. Water placement adds a land test that
 * combines IslaLayout's land check with the tags of the 2D colliders under the point. The clamp
 * helpers find an entity's map root, convert world coordinates into its local space, limit them to
 * ±LimiteNavegacion and convert them back.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Cuadrícula del mapa (visual): zona de spawn XMin–XMax × YMin–YMax.</summary>
public static class SpawnZonaMapa
{
    // Mapa visual: 100 × 100 unidades centrado en local (0,0).
    public const float CuadMin = -50f;
    public const float CuadMax = 50f;
    /// <summary>
    /// IxMin and IxMax are column indices that CodigoCuadricula.MundoDesdeIndiceX turns into local
    /// X positions within the CuadMin–CuadMax span.
    /// </summary>
    public const int IxMin = 3;
    public const int IxMax = 47;
    public const string YMaxCodigo = "AD"; // arriba
    public const string YMinCodigo = "BV"; // abajo

    /// <summary>
    /// These bounds are recomputed from the grid constants on every access rather than stored.
    /// </summary>
    public static float XMin => CodigoCuadricula.MundoDesdeIndiceX(IxMin, CuadMin, CuadMax);
    public static float XMax => CodigoCuadricula.MundoDesdeIndiceX(IxMax, CuadMin, CuadMax);
    public static float YMin => CodigoCuadricula.MundoDesdeCodigoY(YMinCodigo, CuadMin, CuadMax);
    public static float YMax => CodigoCuadricula.MundoDesdeCodigoY(YMaxCodigo, CuadMin, CuadMax);
    /// <summary>
    /// Spacing values for loot and NPC placement; SepJugador is the distance the water-placement
    /// methods keep from other players.
    /// </summary>
    public const float SepLoot = 4.2f;
    public const float SepNpc  = 5f;
    public const float SepJugador = 14f;

    // Navegación en mar local: ±49.8.
    public const float LimiteNavegacion = 49.8f;
    /// <summary>
    /// Half of the 125-unit side that AjustarCapasSuelo gives the arena layer, while
    /// LimiteNavegacion sits just inside half of the 100-unit sea.
    /// </summary>
    public const float LimiteArenaVisual = 62.5f;

    /// <summary>
    /// Uniform point over the spawn rectangle; it ignores islands and other points.
    /// </summary>
    public static Vector2 PuntoAleatorio() =>
        new Vector2(Random.Range(XMin, XMax), Random.Range(YMin, YMax));

    /// <summary>Punto aleatorio separado de los puntos usados.</summary>
    public static Vector2 PuntoAleatorioLejosDe(List<Vector2> usados, float sepMin, int intentos = 48) =>
        PuntoAleatorioLejosDe(null, usados, sepMin, intentos);

    public static Vector2 PuntoAleatorioLejosDe(
        string codigoMapa, List<Vector2> usados, float sepMin, int intentos = 48)
    {
        // Distances are compared squared so no square root is needed; e.g. sepMin 5 gives sep2 25,
        // so a candidate 4 units from a used point (16 < 25) is rejected.
        float sep2 = sepMin * sepMin;
        Vector2 best = PuntoAleatorio();
        for (int t = 0; t < intentos; t++)
        {
            // Each attempt draws a fresh point, so best always holds the last candidate drawn, and
            // the fallback below works from that candidate when every attempt fails.
            best = PuntoAleatorio();
            // A null or empty map code skips the forbidden-zone test, which is how the overload
            // without a code behaves.
            if (!string.IsNullOrEmpty(codigoMapa) && IslaLayout.EsZonaProhibidaSpawn(codigoMapa, best))
                continue;
            bool bien = true;
            if (usados != null)
                for (int i = 0; i < usados.Count; i++)
                {
                    float dx = best.x - usados[i].x, dy = best.y - usados[i].y;
                    if (dx * dx + dy * dy < sep2) { bien = false; break; }
                }
            // The first candidate clear of every used point is returned; with a null usados list,
            // any candidate outside the forbidden zone is accepted at once.
            if (bien) return best;
        }
        // The fallback only moves the point when the last candidate lies in a forbidden zone; a
        // candidate that was merely too close to a used point is returned as it is.
        if (!string.IsNullOrEmpty(codigoMapa) && IslaLayout.EsZonaProhibidaSpawn(codigoMapa, best))
        {
            Vector2 c = IslaLayout.CentroLocalDeMapa(codigoMapa);
            // A point within 0.1 units of the centre (squared distance under 0.01) has no usable
            // direction, so +X is used.
            Vector2 dir = (best - c).sqrMagnitude > 0.01f ? (best - c).normalized : Vector2.right;
            // E.g. centre (0,0) and best (3,4) give direction (0.6,0.8) and result (6.6,8.8); the
            // clamp to ±48.8 keeps far-off centres from pushing the point out of the map square.
            best = c + dir * 11f;
            best.x = Mathf.Clamp(best.x, -48.8f, 48.8f);
            best.y = Mathf.Clamp(best.y, -48.8f, 48.8f);
        }
        return best;
    }

    /// <summary>Ubicación de misión: en agua, fuera de la zona cercana a la isla.</summary>
    public static Vector2 PuntoMisionUbicacion(
        string codigoMapa, List<Vector2> usados, float sepMin = 10f, int intentos = 96)
    {
        float sep2 = sepMin * sepMin;
        Vector2 best = PuntoAleatorio();
        for (int t = 0; t < intentos; t++)
        {
            best = PuntoAleatorio();
            // Mission points skip two zones, the area near the island and the forbidden spawn
            // zone, and both tests run only when a map code is given.
            if (!string.IsNullOrEmpty(codigoMapa) &&
                IslaLayout.EsZonaCercanaIslaMision(codigoMapa, best)) continue;
            if (!string.IsNullOrEmpty(codigoMapa) &&
                IslaLayout.EsZonaProhibidaSpawn(codigoMapa, best)) continue;
            bool bien = true;
            if (usados != null)
                for (int i = 0; i < usados.Count; i++)
                {
                    float dx = best.x - usados[i].x, dy = best.y - usados[i].y;
                    if (dx * dx + dy * dy < sep2) { bien = false; break; }
                }
            if (bien) return best;
        }
        // Unlike the spawn picker, this fallback runs whenever the map has an island, wherever the
        // last candidate fell, and uses a radius of 25.35.
        if (!string.IsNullOrEmpty(codigoMapa) && IslaBeneficios.MapaTieneIsla(codigoMapa))
        {
            Vector2 c = IslaLayout.CentroLocalDeMapa(codigoMapa);
            Vector2 dir = (best - c).sqrMagnitude > 0.01f ? (best - c).normalized : Vector2.right;
            best = c + dir * 25.35f;
            // The clamp here uses the spawn rectangle shrunk by one unit on each side, not the
            // ±48.8 square.
            best.x = Mathf.Clamp(best.x, XMin + 1f, XMax - 1f);
            best.y = Mathf.Clamp(best.y, YMin + 1f, YMax - 1f);
        }
        return best;
    }

    /// <summary>Spawn/bonos en agua (no sobre physics de tierra), coordenadas locales al mapa.</summary>
    public static Vector3 PosicionLocalAgua(Transform mapaRoot, string codigoMapa, Transform ignorarJugador = null)
    {
        // Positions of other players on the same map are the points to stay SepJugador away from;
        // the player being placed is excluded so it does not avoid itself.
        List<Vector2> evitar = RecolectarJugadoresLocal(codigoMapa, ignorarJugador);
        Vector2 pt = PuntoAleatorioMar(mapaRoot, evitar, SepJugador);
        return new Vector3(pt.x, pt.y, 0f);
    }

    /// <summary>Bonos recompensa: punto en agua dentro de ±20 alrededor de (0,0).</summary>
    public static Vector3 PosicionLocalAguaBono(Transform mapaRoot, string codigoMapa, Transform ignorarJugador = null)
    {
        List<Vector2> evitar = RecolectarJugadoresLocal(codigoMapa, ignorarJugador);
        Vector2 pt = PuntoAleatorioMar(mapaRoot, evitar, SepJugador);
        // Up to 40 tries to find a water point inside the ±20 box; the first sample keeps the full
        // player spacing and later ones relax it to 7.
        for (int t = 0; t < 40; t++)
        {
            if (Mathf.Abs(pt.x) <= 20f && Mathf.Abs(pt.y) <= 20f)
            {
                if (mapaRoot == null || !EsSoloTierra(mapaRoot, pt))
                    return new Vector3(pt.x, pt.y, 0f);
            }
            pt = PuntoAleatorioMar(mapaRoot, evitar, 7f);
            // Clamping can move a sea point onto land, so the land check at the top of the next
            // iteration runs again on the clamped point.
            pt.x = Mathf.Clamp(pt.x, -20f, 20f);
            pt.y = Mathf.Clamp(pt.y, -20f, 20f);
        }
        // Last resort: a random point within ±12 with no spacing; if it is land, it is replaced by
        // (0, 14).
        pt = new Vector2(Random.Range(-12f, 12f), Random.Range(-12f, 12f));
        if (mapaRoot != null && EsSoloTierra(mapaRoot, pt))
            pt = new Vector2(0f, SepJugador);
        return new Vector3(pt.x, pt.y, 0f);
    }

    /// <summary>
    /// worldPositionStays false keeps the current local values, which are then overwritten with the
    /// returned local position in the map root's space.
    /// </summary>
    public static void ColocarEnAgua(Transform jugador, Transform mapaRoot, string codigoMapa)
    {
        if (jugador == null || mapaRoot == null) return;
        jugador.SetParent(mapaRoot, false);
        jugador.localPosition = PosicionLocalAgua(mapaRoot, codigoMapa, jugador);
    }

    static Vector2 PuntoAleatorioMar(Transform mapaRoot, List<Vector2> evitar, float sepMin)
    {
        // The map code is the root's name; with no root the code is empty and both island checks
        // are skipped.
        string codigo = mapaRoot != null ? mapaRoot.name : "";
        Vector2 pt = PuntoAleatorio();
        for (int t = 0; t < 60; t++)
        {
            // Each outer try runs the spacing picker with 20 inner attempts and then rejects land;
            // the forbidden-zone check applies to whatever the picker returns, including its
            // fallback point.
            pt = PuntoAleatorioLejosDe(codigo, evitar, sepMin, 20);
            if (mapaRoot != null && EsSoloTierra(mapaRoot, pt)) continue;
            if (!string.IsNullOrEmpty(codigo) && IslaLayout.EsZonaProhibidaSpawn(codigo, pt)) continue;
            return pt;
        }
        // After 60 failed tries the last point is pushed 15 units from the island centre and
        // clamped to ±48.8; with no island it is returned unchanged, even if it is on land.
        if (!string.IsNullOrEmpty(codigo) && IslaBeneficios.MapaTieneIsla(codigo))
        {
            Vector2 c = IslaLayout.CentroLocalDeMapa(codigo);
            Vector2 dir = (pt - c).sqrMagnitude > 0.01f ? (pt - c).normalized : Vector2.right;
            pt = c + dir * 15f;
            pt.x = Mathf.Clamp(pt.x, -48.8f, 48.8f);
            pt.y = Mathf.Clamp(pt.y, -48.8f, 48.8f);
        }
        return pt;
    }

    /// <summary>True si el punto es tierra de isla o solo tiene física de tierra (sin Mar/Borde).</summary>
    public static bool EsSoloTierra(Transform mapaRoot, Vector2 local)
    {
        string codigo = mapaRoot != null ? mapaRoot.name : "";
        // IslaLayout's land layout is checked first; physics colliders are checked only when it
        // does not report land.
        if (!string.IsNullOrEmpty(codigo) && IslaLayout.EsTierraLocal(codigo, local))
            return true;

        Vector3 w = mapaRoot.TransformPoint(new Vector3(local.x, local.y, 0f));
        // All colliders under the world point are gathered, but only those under this map root
        // count, so colliders from other maps at the same world position are ignored.
        Collider2D[] hits = Physics2D.OverlapPointAll(w);
        bool tieneMar = false;
        bool tieneTierra = false;
        foreach (Collider2D col in hits)
        {
            if (col == null) continue;
            Transform t = col.transform;
            if (t != mapaRoot && !t.IsChildOf(mapaRoot)) continue;
            string tag = col.gameObject.tag;
            if (tag == "Tierra") tieneTierra = true;
            else if (tag == "Mar" || tag.StartsWith("Borde")) tieneMar = true;
        }
        // The point is land only if a Tierra collider is present and no sea or border collider is;
        // a point with no tagged collider returns false.
        return tieneTierra && !tieneMar;
    }

    public static List<Vector2> RecolectarJugadoresLocal(string mapa, Transform ignorar)
    {
        List<Vector2> lista = new List<Vector2>(16);
        // An empty code or an unknown map gives an empty list, so callers then apply no player
        // spacing.
        if (string.IsNullOrEmpty(mapa)) return lista;
        Transform root = MapasDesdeAdmin.Buscar(mapa);
        if (root == null) return lista;
        // Only active JugadorDatos components are found, and each is kept when its mapaActual
        // matches this map's code.
        JugadorDatos[] todos = Object.FindObjectsByType<JugadorDatos>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < todos.Length; i++)
        {
            if (todos[i] == null || todos[i].transform == ignorar) continue;
            if (!MapaRutas.MismoCodigo(todos[i].mapaActual, mapa)) continue;
            // World positions are converted to the map root's local space so they compare directly
            // with the local points the pickers produce.
            Vector3 lp = root.InverseTransformPoint(todos[i].transform.position);
            lista.Add(new Vector2(lp.x, lp.y));
        }
        return lista;
    }

    /// <summary>
    /// Inclusive test against the spawn rectangle.
    /// </summary>
    public static bool Dentro(Vector2 local) =>
        local.x >= XMin && local.x <= XMax && local.y >= YMin && local.y <= YMax;

    // Coordenada de spawn absurda del servidor (hay que forzar respawn aleatorio).
    public static bool LocalAbsurdo(float x, float y)
    {
        // Anything beyond ±58 on either axis counts as absurd; e.g. (10, 60) is absurd and (57,
        // -57) is not.
        const float lim = 58f;
        return Mathf.Abs(x) > lim || Mathf.Abs(y) > lim;
    }

    /// <summary>
    /// Escala las capas Mar y Arena/Tierra del mapa para que cubran un lado fijo en unidades locales.
    /// </summary>
    public static void AjustarCapasSuelo(Transform mapa)
    {
        if (mapa == null) return;
        // Lado en unidades locales: mar 100, arena 125.
        const float ladoMapaMar = 100f;
        const float ladoMapaArena = 125f;
        // Inactive children are included, so hidden layers are resized too.
        foreach (SpriteRenderer sr in mapa.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null || sr.sprite == null) continue;
            string n = sr.gameObject.name;

            // Sea layers are recognised by the name Mar (any case) or the Mar tag, and land layers
            // by the names Arena or Tierra (any case) or the Tierra tag; a renderer matching both
            // gets the sea size.
            bool esMar = n == "Mar" || sr.CompareTag("Mar") ||
                         string.Equals(n, "Mar", System.StringComparison.OrdinalIgnoreCase);
            bool esArena = n == "Arena" || n == "Tierra" ||
                           sr.CompareTag("Tierra") ||
                           string.Equals(n, "Arena", System.StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(n, "Tierra", System.StringComparison.OrdinalIgnoreCase);
            if (!esMar && !esArena) continue;

            Vector2 sz = sr.sprite.bounds.size;
            // The larger sprite side sets the uniform factor; e.g. a 10×8-unit sea sprite gets f =
            // 100/10 = 10 and ends up 100×80.
            float base2d = Mathf.Max(sz.x, sz.y);
            if (base2d < 0.01f) continue;
            float lado = esMar ? ladoMapaMar : ladoMapaArena;
            float f = lado / base2d;
            Vector3 ls = sr.transform.localScale;
            // Each axis keeps its sign so existing mirroring survives, a zero axis is treated as
            // positive, and Z is left untouched.
            sr.transform.localScale = new Vector3(
                Mathf.Sign(ls.x == 0 ? 1f : ls.x) * f,
                Mathf.Sign(ls.y == 0 ? 1f : ls.y) * f,
                ls.z);
        }
    }

    public static Transform RaizMapaDe(Transform entidad)
    {
        if (entidad == null) return null;
        // The root is the entity itself or the ancestor whose parent is named Mapas.
        for (Transform t = entidad; t != null; t = t.parent)
            if (t.parent != null && t.parent.name == "Mapas") return t;
        // Otherwise the map is looked up by the code MapaRutas derives for the entity, and as a
        // last resort the direct parent is returned.
        string codigo = MapaRutas.CodigoMapaDe(entidad);
        if (!string.IsNullOrEmpty(codigo))
        {
            Transform m = MapasDesdeAdmin.Buscar(codigo);
            if (m != null) return m;
        }
        return entidad.parent;
    }

    /// <summary>Limita a ±49.8 locales y, en mapas con isla, empuja fuera de tierra.</summary>
    public static Vector2 ClampMundoNavegacion(Transform entidad, Vector2 mundo)
    {
        // The square limit is applied first; on island maps the point is then moved out of land in
        // local space and converted back to world.
        Vector2 limitados = ClampMundoLimites(entidad, mundo);
        Transform mapa = RaizMapaDe(entidad);
        if (mapa == null || !IslaBeneficios.MapaTieneIsla(mapa.name)) return limitados;
        Vector3 local = mapa.InverseTransformPoint(new Vector3(limitados.x, limitados.y, 0f));
        Vector2 empujado = IslaLayout.EmpujarFueraDeTierra(mapa.name, new Vector2(local.x, local.y));
        Vector3 w = mapa.TransformPoint(new Vector3(empujado.x, empujado.y, 0f));
        return new Vector2(w.x, w.y);
    }

    /// <summary>Solo límites del cuadrado de mar (NPC / obstáculos sin otra lógica).</summary>
    public static Vector2 ClampMundoLimites(Transform entidad, Vector2 mundo)
    {
        Transform mapa = RaizMapaDe(entidad);
        // With no map root, the world coordinates themselves are clamped to ±49.8.
        if (mapa == null)
            return new Vector2(
                Mathf.Clamp(mundo.x, -LimiteNavegacion, LimiteNavegacion),
                Mathf.Clamp(mundo.y, -LimiteNavegacion, LimiteNavegacion));

        // Clamping in local space follows the map's position, rotation and scale; e.g. a map root
        // at world x = 200 with unit scale limits x to 150.2–249.8.
        Vector3 local = mapa.InverseTransformPoint(new Vector3(mundo.x, mundo.y, 0f));
        local.x = Mathf.Clamp(local.x, -LimiteNavegacion, LimiteNavegacion);
        local.y = Mathf.Clamp(local.y, -LimiteNavegacion, LimiteNavegacion);
        Vector3 w = mapa.TransformPoint(local);
        return new Vector2(w.x, w.y);
    }

    /// <summary>Mar/global: ±49.8 en local.</summary>
    public static bool MundoDentroNavegacion(Transform entidad, Vector2 mundo)
    {
        Transform mapa = RaizMapaDe(entidad);
        Vector3 local = mapa != null
            ? mapa.InverseTransformPoint(new Vector3(mundo.x, mundo.y, 0f))
            : new Vector3(mundo.x, mundo.y, 0f);
        // The 0.01 tolerance accepts points left exactly on the edge by the clamp after the round
        // trip through the transforms.
        return Mathf.Abs(local.x) <= LimiteNavegacion + 0.01f &&
               Mathf.Abs(local.y) <= LimiteNavegacion + 0.01f;
    }

    public static List<Vector2> RecolectarLootLocal(string mapa)
    {
        List<Vector2> lista = new List<Vector2>(64);
        GameObject mapasRoot = GameObject.Find("Mapas");
        // Unlike RecolectarJugadoresLocal, the root is found by name as a direct child of the
        // Mapas object, and inactive chests and glints are included.
        Transform root = mapasRoot?.transform.Find(mapa);
        if (root == null) return lista;

        Cofre[] cofres = Object.FindObjectsByType<Cofre>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (Cofre c in cofres)
        {
            if (c == null || !MapaRutas.MismoCodigo(c.mapa, mapa)) continue;
            Vector3 lp = root.InverseTransformPoint(c.transform.position);
            lista.Add(new Vector2(lp.x, lp.y));
        }
        Brillo[] brillos = Object.FindObjectsByType<Brillo>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (Brillo b in brillos)
        {
            if (b == null || !MapaRutas.MismoCodigo(b.mapa, mapa)) continue;
            Vector3 lp = root.InverseTransformPoint(b.transform.position);
            lista.Add(new Vector2(lp.x, lp.y));
        }
        return lista;
    }

    public static List<Vector2> RecolectarNpcLocal(string mapa)
    {
        List<Vector2> lista = new List<Vector2>(64);
        GameObject mapasRoot = GameObject.Find("Mapas");
        Transform root = mapasRoot?.transform.Find(mapa);
        if (root == null) return lista;

        NPCBarco[] npcs = Object.FindObjectsByType<NPCBarco>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (NPCBarco n in npcs)
        {
            // NPCs with a nonzero rolEventoNpc, and those marked esTrasladador, are left out of
            // the spacing list.
            if (n == null || n.rolEventoNpc != 0 || n.esTrasladador) continue;
            if (!MapaRutas.MismoCodigo(n.mapaActual, mapa)) continue;
            Vector3 lp = root.InverseTransformPoint(n.transform.position);
            lista.Add(new Vector2(lp.x, lp.y));
        }
        return lista;
    }

    /// <summary>Límites compartidos para el Capitán Jack en todos los mapas.</summary>
    public static class CapitanJack
    {
        /// <summary>
        /// A fixed ±19 local square, independent of the grid spawn rectangle.
        /// </summary>
        public const float XMin = -19f;
        public const float XMax = 19f;
        public const float YMin = -19f;
        public const float YMax = 19f;

        public static Vector2 ClampLocal(Vector2 lp) =>
            new Vector2(Mathf.Clamp(lp.x, XMin, XMax), Mathf.Clamp(lp.y, YMin, YMax));

        public static Vector3 ClampLocal(Vector3 lp)
        {
            // The Vector3 overload drops the input Z and always returns Z = 0.
            Vector2 c = ClampLocal((Vector2)lp);
            return new Vector3(c.x, c.y, 0f);
        }

        public static Vector2 PuntoAleatorio() =>
            new Vector2(Random.Range(XMin, XMax), Random.Range(YMin, YMax));

        public static bool EstaDentro(Vector2 lp) =>
            lp.x >= XMin && lp.x <= XMax && lp.y >= YMin && lp.y <= YMax;
    }
}
