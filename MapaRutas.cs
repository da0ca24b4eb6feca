using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cuadrícula 3 columnas (X) × 4 filas (Y) + detección de mapa actual y nivel requerido.
/// Puentes en la columna 1: fila 1 = Tortuga_1, fila 3 = Tortuga_2.
/// Cada celda lista qué mapas hay en ese cuadrante (puede haber varios por zona).
/// </summary>
public static class MapaRutas
{
    /// <summary>
    /// The array is indexed [fila, col], so row first: Cuadricula[1, 0] is the cell at column 0,
    /// row 1. Callers must not swap the order even though the type comment speaks of columns ×
    /// rows.
    /// </summary>
    public static string[,] Cuadricula => _cuadricula;

    /// <summary>
    /// Desde DB: <c>Cuadricula[col,fila]</c> → <c>admin_mapas_grid</c> con <c>Value1=Y (fila BD)</c>, <c>Value2=X (col)</c>.
    /// </summary>
    public static void AplicarDesdeAdmin(List<(string Codigo, int Col, int Fila)> mapas)
    {
        // A null or empty list keeps the current grid, whether that is the default layout or one
        // applied earlier. It never clears it.
        if (mapas == null || mapas.Count == 0)
            return;

        // These start at the default extents (3 columns, 4 rows), so a small list from the
        // database can never shrink the grid below 3×4.
        int maxCol = 2, maxFila = 3;
        for (int i = 0; i < mapas.Count; i++)
        {
            if (mapas[i].Col > maxCol) maxCol = mapas[i].Col;
            if (mapas[i].Fila > maxFila) maxFila = mapas[i].Fila;
        }

        // Size is the highest index plus one. For example, a highest Col of 4 and a highest Fila
        // of 2 give a 5×4 grid.
        int cols = Mathf.Max(3, maxCol + 1);
        int filas = Mathf.Max(4, maxFila + 1);
        // Cells hold "" rather than null, so later IsNullOrEmpty checks treat unfilled cells as
        // empty.
        var grid = new string[filas, cols];
        for (int f = 0; f < filas; f++)
            for (int c = 0; c < cols; c++)
                grid[f, c] = "";

        for (int i = 0; i < mapas.Count; i++)
        {
            var row = mapas[i];
            // Rows with a negative index or an empty code are skipped. When two rows share a cell,
            // the later one wins, except where the guard below protects a tortuga.
            if (row.Fila >= 0 && row.Col >= 0 && row.Fila < filas && row.Col < cols && !string.IsNullOrEmpty(row.Codigo))
            {
                // Nunca sobreescribir Tortuga: evita Mapa_1_1 machacando puente.
                if (!EsTortuga(grid[row.Fila, row.Col]) || EsTortuga(row.Codigo))
                    grid[row.Fila, row.Col] = row.Codigo;
            }
        }

        // The grid, Columnas and Filas are swapped in together. Filas and Columnas must match the
        // array before AsegurarTortugasEnPuentes runs, because it reads and may resize the grid.
        _cuadricula = grid;
        Columnas  = cols;
        Filas     = filas;

        // This runs after every load, so Tortuga_1 always ends at column 1, row 1 and Tortuga_2 at
        // column 1, row 3, whatever the database put there.
        AsegurarTortugasEnPuentes();
    }

    /// <summary>
    /// Si la grilla BD trae Mapa_* donde iría un puente, coloca las tortugas en su celda fija.
    /// </summary>
    private static void AsegurarTortugasEnPuentes()
    {
        // Order matters. Tortuga_1 is placed first, so when Tortuga_2 is placed and displaces an
        // occupant, the occupant is relocated around row 3 only.
        ColocarFijoSiHaceFalta("Tortuga_1", 1, 1);
        ColocarFijoSiHaceFalta("Tortuga_2", 1, 3);
    }

    private static void ColocarFijoSiHaceFalta(string codigo, int colIdeal, int filaIdeal)
    {
        if (string.IsNullOrEmpty(codigo))
            return;

        // If the code already sits somewhere else, that cell is emptied first, so the code appears
        // only once in the grid.
        if (EnCuadricula(codigo, out int col, out int fila))
        {
            if (col == colIdeal && fila == filaIdeal)
                return;
            _cuadricula[fila, col] = "";
        }

        // The grid is grown so the fixed cell exists even when an earlier load produced a smaller
        // grid.
        AsegurarTamanoGrid(Mathf.Max(Columnas, colIdeal + 1), Mathf.Max(Filas, filaIdeal + 1));
        string ocupante = _cuadricula[filaIdeal, colIdeal];
        if (!string.IsNullOrEmpty(ocupante) && !MismoCodigo(ocupante, codigo))
        {
            // If no free neighbour is found, the occupant is overwritten and drops out of the
            // grid, and only a warning is logged.
            if (!ReubicarOcupante(ocupante, colIdeal, filaIdeal))
            {
                Debug.LogWarning($"[MapaRutas] No se pudo reubicar {ocupante} para fijar {codigo}");
            }
        }

        _cuadricula[filaIdeal, colIdeal] = codigo;
    }

    private static void AsegurarTamanoGrid(int cols, int filas)
    {
        // The grid never shrinks. A request smaller than the current size does nothing.
        if (cols <= Columnas && filas <= Filas)
            return;

        int nuevasCols  = Mathf.Max(Columnas, cols);
        int nuevasFilas = Mathf.Max(Filas, filas);
        var nueva = new string[nuevasFilas, nuevasCols];
        for (int f = 0; f < nuevasFilas; f++)
        for (int c = 0; c < nuevasCols; c++)
            nueva[f, c] = (f < Filas && c < Columnas) ? (_cuadricula[f, c] ?? "") : "";

        _cuadricula = nueva;
        Columnas    = nuevasCols;
        Filas       = nuevasFilas;
    }

    private static bool ReubicarOcupante(string codigo, int evitarCol, int evitarFila)
    {
        // The candidate offsets are tried in order: up one, right, left, right two, left two, down
        // one, up two. The first empty cell wins, and negative positions are skipped.
        int[] dx = { 0, 1, -1, 2, -2, 0, 0 };
        int[] dy = { 1, 0, 0, 0, 0, -1, 2 };
        for (int i = 0; i < dx.Length; i++)
        {
            int c = evitarCol + dx[i];
            int f = evitarFila + dy[i];
            if (c < 0 || f < 0)
                continue;
            // Probing a cell past the edge grows the grid. A failed search can therefore still
            // leave the grid larger than before.
            AsegurarTamanoGrid(c + 1, f + 1);
            if (!string.IsNullOrEmpty(_cuadricula[f, c]))
                continue;
            _cuadricula[f, c] = codigo;
            return true;
        }
        return false;
    }

    /// <summary>Código genérico "Inicio" en BD: no inferir línea/celda desde la escena.</summary>
    public static bool EsPlaceholder(string codigo)
    {
        // Null or empty counts as a placeholder, so the spawn helpers map it to Mapa_1_1.
        if (string.IsNullOrEmpty(codigo))
            return true;
        // Spaces become underscores before the check, so " Inicio " and "INICIO" match, while
        // "Inicio 1" does not.
        string b = codigo.Trim().Replace(' ', '_');
        return b.Equals("inicio", StringComparison.OrdinalIgnoreCase) ||
               b.Equals("spawn", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Instancia de bono: prefijo Mapa_Bono.</summary>
    public static bool EsMapaBono(string codigo)
    {
        if (string.IsNullOrEmpty(codigo))
            return false;
        string b = codigo.Trim().Replace(' ', '_');
        // This strips the Unity "(Clone)" suffix, so instantiated bonus maps still match by name.
        if (b.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            b = b.Substring(0, b.Length - "(Clone)".Length);
        return b.StartsWith("Mapa_Bono", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Bono propio en MAPA_BONO, o mapa normal cuya instancia es del usuario local.</summary>
    public static bool LocalPuedeVerInstanciaBono(int dueñoUsuarioId)
    {
        JugadorDatos local = JugadorDatos.localJugador;
        // Without a logged-in local player, no bonus instance is visible.
        if (local == null || local.idUsuario <= 0)
            return false;

        int dueño = dueñoUsuarioId;
        // An unknown owner falls back to the owner encoded in the local player's own map code.
        if (dueño <= 0)
            dueño = MapaBonoInstancia.IdUsuarioDeCodigo(local.MapaEfectivo());
        if (dueño <= 0)
            return false;

        return local.idUsuario == dueño;
    }

    /// <summary>
    /// Oculta contenido de bono ajeno: solo aplica si el jugador local o el contenido
    /// están en un MAPA_BONO*.
    /// </summary>
    public static bool DebeOcultarPorPrivacidadBono(string mapaContenido, int dueñoUsuarioId = 0)
    {
        JugadorDatos local = JugadorDatos.localJugador;
        if (local == null)
            return false;

        // Privacy applies only when the local player or the content is in a bonus map. Content in
        // normal maps is never hidden here.
        bool yoEnBono = EsMapaBono(local.MapaEfectivo());
        bool contenidoEnBono = EsMapaBono(mapaContenido);
        if (!yoEnBono && !contenidoEnBono)
            return false;

        if (dueñoUsuarioId <= 0 && !string.IsNullOrEmpty(mapaContenido))
            dueñoUsuarioId = MapaBonoInstancia.IdUsuarioDeCodigo(mapaContenido);

        // Hidden unless the local player is the resolved owner. If no owner can be resolved, the
        // content is hidden.
        return !LocalPuedeVerInstanciaBono(dueñoUsuarioId);
    }

    public static bool EsCodigoMundo(string codigo)
    {
        if (string.IsNullOrEmpty(codigo))
            return false;
        string b = codigo.Trim().Replace(' ', '_');
        if (b.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            b = b.Substring(0, b.Length - "(Clone)".Length);
        return b.StartsWith("Mapa_", StringComparison.OrdinalIgnoreCase) ||
               b.StartsWith("Tortuga_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Código útil para spawn: placeholder → <c>Mapa_1_1</c>.</summary>
    public static string CodigoSpawnDesdeBd(string codigo)
    {
        // Null, empty, "inicio" and "spawn" all become Mapa_1_1, so this never returns null or "".
        if (EsPlaceholder(codigo))
            return "Mapa_1_1";

        string b = codigo.Trim().Replace(' ', '_');
        if (b.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            b = b.Substring(0, b.Length - "(Clone)".Length);
        return b;
    }

    /// <summary>
    /// Elige el mapa de entrada entre el guardado en BD y el caché local.
    /// Si BD está en Tortuga y el local es otro mapa del mundo, o BD está vacío/en Mapa_1_1,
    /// gana el local.
    /// </summary>
    public static string ElegirMapaEntrada(string desdeBd, string desdeLocal)
    {
        string bd = CodigoSpawnDesdeBd(desdeBd);
        // Unlike bd, an empty local value stays "" and does not become Mapa_1_1, so "no cache" is
        // different from "cached Mapa_1_1".
        string local = string.IsNullOrEmpty(desdeLocal) ? "" : CodigoSpawnDesdeBd(desdeLocal);

        // Bonus instances are never entry maps. They are blanked out here before any rule compares
        // them.
        if (EsMapaBono(bd)) bd = "";
        if (EsMapaBono(local)) local = "";

        bool localMapaMundoNoInicial = EsCodigoMundo(local)
                          && !EsTortuga(local)
                          && !string.Equals(local, "Mapa_1_1", StringComparison.OrdinalIgnoreCase);

        // Rule order sets priority. A tortuga in the database loses to any non-start world map in
        // the cache.
        if (EsTortuga(bd) && localMapaMundoNoInicial)
            return local;

        // An empty or start map in the database also yields to a non-start cached world map. bd is
        // never "" here unless it was a bonus map.
        if (EsCodigoMundo(local)
            && !string.Equals(local, "Mapa_1_1", StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(bd) || string.Equals(bd, "Mapa_1_1", StringComparison.OrdinalIgnoreCase)))
            return local;

        // Otherwise the database wins when it holds a world code. The bonus check is redundant
        // after the bonus blanking above but harmless.
        if (EsCodigoMundo(bd) && !EsMapaBono(bd))
            return bd;

        if (EsCodigoMundo(local) && !EsMapaBono(local))
            return local;

        // This is the final fallback when neither value is a Mapa_ or Tortuga_ code.
        return "Mapa_1_1";
    }

    /// <summary>Código normal del mundo a guardar en save; bono o placeholder → vacío (no pisar BD).</summary>
    public static string CodigoPersistible(string codigo)
    {
        // An empty result means "do not save", so callers keep the stored value.
        if (string.IsNullOrEmpty(codigo) || EsPlaceholder(codigo) || EsMapaBono(codigo))
            return "";

        string b = CodigoSpawnDesdeBd(codigo);
        if (!EsCodigoMundo(b) || EsMapaBono(b))
            return "";
        return b;
    }

    /// <summary>
    /// Spawn inicial: exige prefab cargado en escena; si no está, cae a Mapa_1_1 o al primer mapa de la escena.
    /// </summary>
    public static string CodigoSpawnSeguro(string codigo)
    {
        codigo = CodigoSpawnDesdeBd(codigo);

        // A code is accepted only when MapasDesdeAdmin can find its map object. Otherwise Mapa_1_1
        // is tried before scanning the scene.
        if (!string.IsNullOrEmpty(codigo) && MapasDesdeAdmin.Buscar(codigo) != null)
            return codigo;

        if (MapasDesdeAdmin.Buscar("Mapa_1_1") != null)
            return "Mapa_1_1";

        var raiz = GameObject.Find("Mapas")?.transform;
        if (raiz != null)
        {
            foreach (Transform hijo in raiz)
            {
                // The first child named Mapa_ under the scene root "Mapas" is preferred. If there
                // is none, any first child is used, and Mapa_1_1 is the last resort.
                if (hijo != null && hijo.name.StartsWith("Mapa_", StringComparison.OrdinalIgnoreCase))
                    return hijo.name;
            }
            if (raiz.childCount > 0)
                return raiz.GetChild(0).name;
        }

        return "Mapa_1_1";
    }

    /// <summary>
    /// Vecino de un mapa en una dirección (arriba, abajo, izquierda, derecha).
    /// </summary>
    public static string Destino(string actual, string direccion)
    {
        if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(direccion))
            return null;
        // Maps not in the grid, such as bonus maps, have no neighbours.
        if (!EnCuadricula(actual, out var col, out var fila))
            return null;

        int nc = col, nf = fila;
        switch (direccion)
        {
            // Rows grow upward, so "arriba" is row+1. Only these four lowercase Spanish words are
            // accepted, and any other value returns null.
            case "arriba":    nf++; break;
            case "abajo":     nf--; break;
            case "izquierda": nc--; break;
            case "derecha":   nc++; break;
            default: return null;
        }

        // Stepping off the grid or onto an empty cell gives null, not "".
        if (nf < 0 || nf >= Filas || nc < 0 || nc >= Columnas) return null;
        string dest = Cuadricula[nf, nc];
        return string.IsNullOrEmpty(dest) ? null : dest;
    }

    public static bool EsVecinoOrtogonal(string a, string b)
    {
        if (!EnCuadricula(a, out var ca, out var fa))
            return false;
        if (!EnCuadricula(b, out var cb, out var fb))
            return false;
        // Manhattan distance 1 means exactly one step in row or column. Diagonals and the same
        // cell do not count.
        return Mathf.Abs(ca - cb) + Mathf.Abs(fa - fb) == 1;
    }

    /// <summary>True si <paramref name="origen"/> no es tortuga y <paramref name="destino"/> sí lo es.</summary>
    public static bool EsIngresoATortuga(string origen, string destino)
    {
        return EsTortuga(destino) && !EsTortuga(origen);
    }

    /// <summary>Spawn aleatorio dentro del radio de tortuga al ingresar.</summary>
    public static Vector3 PosicionLocalAleatoriaTortuga()
    {
        // Each axis is drawn independently, so the spawn covers a 52×52 square, not a circle. The
        // corners are about 36.8 units from the centre.
        return new Vector3(
            UnityEngine.Random.Range(-26f, 26f),
            UnityEngine.Random.Range(-26f, 26f),
            0f);
    }

    public static string NombreBonito(string id)
    {
        if (string.IsNullOrEmpty(id))
            return "—";
        // Example: "Mapa_3_Posta" becomes "3 / Posta". The prefix check is case-sensitive, unlike
        // the other helpers.
        if (id.StartsWith("Mapa_"))
            return id.Substring(5).Replace("_", " / ");
        return id.Replace("_", " ");
    }

    public static bool EsTortuga(string id)
    {
        if (string.IsNullOrEmpty(id))
            return false;
        // This is a prefix test only, so "Tortuga" and "Tortuga_9(Clone)" both count.
        return id.Trim().Replace(' ', '_').StartsWith("Tortuga", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Número de zona del código: <c>Mapa_3_Posta</c> → 3; <c>Mapa_1_1</c> → zona 1.
    /// Tortugas → 0 (no cuentan como numeradas).
    /// </summary>
    public static int NumeroZona(string codigo)
    {
        if (string.IsNullOrEmpty(codigo) || EsTortuga(codigo))
            return 0;

        string b = codigo.Trim().Replace(' ', '_');
        // The zone is the number in the second segment. "Mapa_3_Posta" splits into Mapa, 3, Posta
        // and gives 3.
        string[] partes = b.Split('_', StringSplitOptions.None);
        if (partes.Length >= 2 && int.TryParse(partes[1], out int zona) && zona > 0)
            return zona;

        // Codes without a numeric second segment fall back to NivelRequerido, which may read
        // MapaInfo from the scene or return 1.
        return NivelRequerido(codigo);
    }

    /// <summary>
    /// Zona PvE (sin combate entre jugadores): código vacío, tortugas, bono y zonas 1 y 2.
    /// Mapas 3+: los jugadores pueden pegarse.
    /// </summary>
    public static bool EsZonaPve(string codigo)
    {
        if (string.IsNullOrEmpty(codigo) || EsTortuga(codigo) || EsMapaBono(codigo))
            return true;
        // Example: Mapa_2_2 gives zone 2, which is PvE. Mapa_3_1 gives 3, which allows PvP.
        return NumeroZona(codigo) < 3;
    }

    /// <summary>
    /// True si el ataque entre dos jugadores está bloqueado porque alguno de ellos está en zona PvE.
    /// </summary>
    public static bool AtaqueEntreJugadoresBloqueado(GameObject atacante, GameObject objetivo)
    {
        if (atacante == null || objetivo == null)
            return false;

        var jAtk = atacante.GetComponentInParent<JugadorDatos>();
        var jObj = objetivo.GetComponentInParent<JugadorDatos>();
        // Non-players and self-hits are not blocked here. Those cases are left to other checks.
        if (jAtk == null || jObj == null || jAtk == jObj)
            return false;

        string mapaAtk = jAtk.MapaEfectivo();
        string mapaObj = jObj.MapaEfectivo();
        // An unknown map on either side does not block the attack.
        if (string.IsNullOrEmpty(mapaAtk) || string.IsNullOrEmpty(mapaObj))
            return false;

        // One side in a PvE zone is enough to block, so a player in zone 3 cannot hit someone
        // standing in zone 1.
        return EsZonaPve(mapaAtk) || EsZonaPve(mapaObj);
    }

    /// <summary>True si atacante y objetivo están en la misma instancia real de mapa.</summary>
    public static bool MismoMapaCombate(GameObject atacante, GameObject objetivo)
    {
        if (atacante == null || objetivo == null)
            return false;

        var jAtk = atacante.GetComponentInParent<JugadorDatos>();
        var jObj = objetivo.GetComponentInParent<JugadorDatos>();
        string mapaAtk = jAtk != null ? jAtk.MapaEfectivo() : CodigoMapaDe(atacante.transform);
        string mapaObj = jObj != null ? jObj.MapaEfectivo() : CodigoMapaDe(objetivo.transform);
        // This is the cheapest test: same map codes after normalisation. The root comparison
        // follows for entities whose codes differ or are missing.
        if (!string.IsNullOrEmpty(mapaAtk)
            && !string.IsNullOrEmpty(mapaObj)
            && MismoCodigo(mapaAtk, mapaObj))
            return true;

        var raizAtk = SpawnZonaMapa.RaizMapaDe(atacante.transform);
        var raizObj = SpawnZonaMapa.RaizMapaDe(objetivo.transform);
        if (raizAtk != null && raizAtk == raizObj)
            return true;

        // Instancias Mapa_Bono_* del mismo dueño con raíces distintas.
        if (EsCombateMapaBonoMismoDueño(atacante, objetivo, mapaAtk, mapaObj))
            return true;

        return false;
    }

    /// <summary>
    /// Combate válido entre dos entidades si están en instancia de bono del mismo dueño
    /// (raíz distinta o variantes desincronizadas del mismo bono).
    /// </summary>
    public static bool EsCombateMapaBonoMismoDueño(
        GameObject atacante,
        GameObject objetivo,
        string mapaAtk = null,
        string mapaObj = null)
    {
        if (atacante == null || objetivo == null)
            return false;

        var jAtk = atacante.GetComponentInParent<JugadorDatos>();
        if (jAtk == null || jAtk.idUsuario <= 0)
            return false;

        if (string.IsNullOrEmpty(mapaAtk))
            mapaAtk = jAtk.MapaEfectivo();
        if (string.IsNullOrEmpty(mapaAtk))
            mapaAtk = CodigoMapaDe(atacante.transform);

        var npc = objetivo.GetComponentInParent<NPCBarco>();
        if (npc != null)
        {
            // Role 50 is one of the markers that treats the NPC as bonus content. Any one marker
            // is enough.
            bool npcBono = npc.rolEventoNpc == 50
                           || npc.bonoDueñoUsuarioId > 0
                           || EsMapaBono(npc.mapaActual)
                           || EsMapaBono(mapaObj)
                           || (npc.transform.parent != null && EsMapaBono(npc.transform.parent.name));
            if (!npcBono)
                return false;

            // The owner is resolved from, in order: the NPC field, the NPC's or target map code,
            // the attacker's map code, and finally the attacker's own id when the attacker is in a
            // bonus map.
            int dueñoNpc = npc.bonoDueñoUsuarioId;
            if (dueñoNpc <= 0)
                dueñoNpc = MapaBonoInstancia.IdUsuarioDeCodigo(
                    !string.IsNullOrEmpty(npc.mapaActual) ? npc.mapaActual : mapaObj);
            if (dueñoNpc <= 0)
                dueñoNpc = MapaBonoInstancia.IdUsuarioDeCodigo(mapaAtk);
            if (dueñoNpc <= 0 && EsMapaBono(mapaAtk))
                dueñoNpc = jAtk.idUsuario;

            // For bonus NPCs, only the resolved owner may fight them. Any other attacker is
            // rejected and logged.
            if (dueñoNpc > 0 && dueñoNpc == jAtk.idUsuario)
                return true;

            // Log para diagnóstico del bug "invulnerable"
            DiagnosticoMapaBono.Log(
                $"Combate RECHAZADO dueño: jugador={jAtk.idUsuario} dueñoNpc={npc.bonoDueñoUsuarioId} " +
                $"mapaJ={mapaAtk} mapaNpc={npc.mapaActual} rol={npc.rolEventoNpc}");
            return false;
        }

        if (string.IsNullOrEmpty(mapaObj))
        {
            var jObj = objetivo.GetComponentInParent<JugadorDatos>();
            mapaObj = jObj != null ? jObj.MapaEfectivo() : CodigoMapaDe(objetivo.transform);
        }

        // For non-NPC targets, both sides must resolve to the same positive owner. A zero owner on
        // either side never matches.
        int dueñoAtk = IdDueñoMapaBonoDesdeAtacante(atacante, mapaAtk);
        int dueñoObj = IdDueñoMapaBonoDesdeObjetivo(objetivo, mapaObj);

        if (dueñoAtk > 0 && dueñoObj > 0 && dueñoAtk == dueñoObj)
            return true;

        return false;
    }

    private static int IdDueñoMapaBonoDesdeAtacante(GameObject atacante, string mapa)
    {
        var j = atacante != null ? atacante.GetComponentInParent<JugadorDatos>() : null;
        if (j == null || j.idUsuario <= 0)
            return 0;

        string code = !string.IsNullOrEmpty(mapa) ? mapa : j.MapaEfectivo();
        if (string.IsNullOrEmpty(code))
            code = CodigoMapaDe(j.transform);

        int dueño = MapaBonoInstancia.IdUsuarioDeCodigo(code);
        if (dueño > 0)
            return dueño;
        // An attacker in a bonus map without an owner in its code is taken as the owner.
        if (EsMapaBono(code))
            return j.idUsuario;
        return 0;
    }

    private static int IdDueñoMapaBonoDesdeObjetivo(GameObject objetivo, string mapa)
    {
        var npc = objetivo != null ? objetivo.GetComponentInParent<NPCBarco>() : null;
        if (npc != null)
        {
            if (npc.bonoDueñoUsuarioId > 0)
                return npc.bonoDueñoUsuarioId;

            int dueño = MapaBonoInstancia.IdUsuarioDeCodigo(
                !string.IsNullOrEmpty(npc.mapaActual) ? npc.mapaActual : mapa);
            if (dueño > 0)
                return dueño;

            // Parent-name lookup is used only for role-50 NPCs whose own fields carry no owner.
            if (npc.rolEventoNpc == 50 && npc.transform.parent != null)
            {
                dueño = MapaBonoInstancia.IdUsuarioDeCodigo(npc.transform.parent.name);
                if (dueño > 0)
                    return dueño;
            }
            return 0;
        }

        var j = objetivo != null ? objetivo.GetComponentInParent<JugadorDatos>() : null;
        if (j != null && j.idUsuario > 0)
        {
            int dueño = MapaBonoInstancia.IdUsuarioDeCodigo(
                !string.IsNullOrEmpty(mapa) ? mapa : j.MapaEfectivo());
            if (dueño > 0)
                return dueño;
            // Un jugador cuenta como miembro del bono solo con mapa de bono explícito.
            if (!EsMapaBono(mapa))
                return 0;
            return j.idUsuario;
        }

        return MapaBonoInstancia.IdUsuarioDeCodigo(mapa);
    }

    /// <summary>
    /// Código de mapa del contenedor de la entidad (lo pone el server como <c>mapaActual</c>).
    /// </summary>
    public static string CodigoMapaDe(Transform t)
    {
        if (t == null)
            return "";

        var j = t.GetComponentInParent<JugadorDatos>();
        // Priority: player mapaActual, NPC mapaActual, NPCVisibilidad.mapaAsignado, tower
        // mapaActual, then the container under "Mapas".
        if (j != null && !string.IsNullOrEmpty(j.mapaActual))
            return j.mapaActual;

        var npc = t.GetComponentInParent<NPCBarco>();
        if (npc != null)
        {
            if (!string.IsNullOrEmpty(npc.mapaActual))
                return npc.mapaActual;
            var vis = t.GetComponentInParent<NPCVisibilidad>();
            if (vis != null && !string.IsNullOrEmpty(vis.mapaAsignado))
                return vis.mapaAsignado;
        }

        var torre = t.GetComponentInParent<TorreIsla>();
        if (torre != null && !string.IsNullOrEmpty(torre.mapaActual))
            return torre.mapaActual;

        return CodigoDeEntidad(t);
    }

    /// <summary>
    /// Nivel mínimo para entrar a un submapa (zona numerada).
    /// Manual en prefab <see cref="MapaInfo.nivelRequerido"/> tiene prioridad sobre el código.
    /// </summary>
    public static int NivelRequerido(string codigo)
    {
        if (string.IsNullOrEmpty(codigo) || EsTortuga(codigo))
            return 0;

        var raiz = GameObject.Find("Mapas")?.transform;
        if (raiz != null)
        {
            // A positive nivelRequerido on a matching MapaInfo overrides the number in the code.
            // Zero or unset falls through to the code.
            foreach (Transform hijo in raiz)
            {
                if (hijo == null || !MismoCodigo(hijo.name, codigo))
                    continue;
                var info = hijo.GetComponent<MapaInfo>();
                if (info != null && info.nivelRequerido > 0)
                    return info.nivelRequerido;
            }
        }

        string b = codigo.Trim().Replace(' ', '_');
        string[] partes = b.Split('_', StringSplitOptions.None);
        if (partes.Length >= 2 && int.TryParse(partes[1], out int zona) && zona > 0)
            return zona;

        // Codes without a zone number require level 1, not 0.
        return 1;
    }

    public static int NivelJugadorLocal()
    {
        // SessionManager wins when present, even if its Nivel is 0. The later sources are used
        // only when it is absent.
        if (SessionManager.instance != null)
            return SessionManager.instance.Nivel;

        if (MisionesServicio.Instance != null && MisionesServicio.Instance.nivel > 0)
            return MisionesServicio.Instance.nivel;

        if (GuardadoTemporal.nivelDesbloqueado > 0)
            return GuardadoTemporal.nivelDesbloqueado;

        return 1;
    }

    /// <summary>Tortugas y bono: sin requisito. Resto: según <see cref="NivelRequerido"/>.</summary>
    public static bool PuedeEntrar(string codigo, int nivelJugador)
    {
        if (string.IsNullOrEmpty(codigo) || EsTortuga(codigo) || EsMapaBono(codigo))
            return true;

        int req = NivelRequerido(codigo);
        if (req <= 0)
            return true;

        // Levels below 1 count as 1, so level 0 can still enter level-1 maps.
        return Mathf.Max(1, nivelJugador) >= req;
    }

    public static bool PuedeEntrarLocal(string codigo) =>
        PuedeEntrar(codigo, NivelJugadorLocal());

    public static string MensajeNivelInsuficiente(string codigo)
    {
        int req = NivelRequerido(codigo);
        return Loc.Tf("aviso.need_level", req, NombreBonito(codigo));
    }

    /// <summary>Compara nombres ignorando espacios/underscores y may/minúsculas.</summary>
    public static bool MismoCodigo(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return false;
        return string.Equals(a.Trim().Replace(' ', '_'),
                             b.Trim().Replace(' ', '_'),
                             StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Espacio local de un Transform respecto al mapa dado (root o hijo).</summary>
    private static Vector2 LocalEnMapa(Transform mapa, Transform t)
    {
        if (t == null)
            return Vector2.zero;
        // With no map root, world position is used. The mix of spaces is the caller's concern.
        if (mapa == null)
            return t.position;
        if (t.parent == mapa)
            return t.localPosition;
        // This drops z after the conversion into the map's local space.
        return (Vector2)mapa.InverseTransformPoint(t.position);
    }

    /// <summary>
    /// Distancia para combate entre entidades.
    /// En mapas normales usa posición mundo (o local si comparten raíz).
    /// En instancias de bono (raíces distintas) convierte a local del bono del atacante.
    /// </summary>
    public static float DistanciaCombate(Transform a, Transform b)
    {
        // Missing transforms give MaxValue, so range checks fail.
        if (a == null || b == null)
            return float.MaxValue;

        var raizA = SpawnZonaMapa.RaizMapaDe(a);
        var raizB = SpawnZonaMapa.RaizMapaDe(b);
        string mapaA = raizA != null ? raizA.name : CodigoMapaDe(a);
        string mapaB = raizB != null ? raizB.name : CodigoMapaDe(b);

        float distMundo = Vector2.Distance(a.position, b.position);
        bool bonoA = EsMapaBono(mapaA);
        bool bonoB = EsMapaBono(mapaB);

        if (!bonoA && !bonoB)
        {
            Transform raizUnica = raizA != null ? raizA : raizB;
            // Inside one shared root, local and world distance agree unless the root is scaled or
            // rotated.
            if (raizA != null && raizB != null && raizA == raizB)
                return Vector2.Distance(LocalEnMapa(raizA, a), LocalEnMapa(raizB, b));

            if (raizUnica != null && MismoCodigo(mapaA, mapaB))
            {
                float distRaiz = Vector2.Distance(LocalEnMapa(raizUnica, a), LocalEnMapa(raizUnica, b));
                // When only one side has a root but the codes match, the smaller of world and
                // root-local distance is used.
                return Mathf.Min(distMundo, distRaiz);
            }
            return distMundo;
        }

        if (raizA != null && raizB != null && raizA == raizB)
            return Vector2.Distance(LocalEnMapa(raizA, a), LocalEnMapa(raizB, b));

        // Different roots of the same bonus room are measured in one reference space, preferably
        // the player's map. This lets instances placed at different world offsets still fight.
        if (raizA != null && raizB != null && bonoA && bonoB && MismaSalaMapaBono(mapaA, mapaB))
        {
            // Base: el mapa del jugador involucrado.
            Transform baseRef = raizA;
            var jAtk = a.GetComponentInParent<JugadorDatos>();
            if (jAtk == null)
                jAtk = b.GetComponentInParent<JugadorDatos>();
            if (jAtk != null)
            {
                Transform raizJugador = MapasDesdeAdmin.Buscar(jAtk.mapaActual);
                if (raizJugador == null && jAtk.transform.parent != null && EsMapaBono(jAtk.transform.parent.name))
                    raizJugador = jAtk.transform.parent;
                if (raizJugador != null)
                    baseRef = raizJugador;
            }
            else if (MapaBonoInstancia.EsInstancia(mapaA))
                baseRef = raizA;
            else if (MapaBonoInstancia.EsInstancia(mapaB))
                baseRef = raizB;

            return Vector2.Distance(LocalEnMapa(baseRef, a), LocalEnMapa(baseRef, b));
        }

        Transform mapaBonoRef = null;
        if (raizA != null && EsMapaBono(mapaA))
            mapaBonoRef = raizA;
        else if (raizB != null && EsMapaBono(mapaB))
            mapaBonoRef = raizB;
        else
            mapaBonoRef = raizA != null ? raizA : raizB;

        // This branch is reached only when the roots differ or are missing. A root-local distance
        // is used only when both roots are equal, which here means both are null, so mapaBonoRef
        // is null and the world distance is returned.
        if (mapaBonoRef != null && raizA == raizB)
            return Vector2.Distance(LocalEnMapa(mapaBonoRef, a), LocalEnMapa(mapaBonoRef, b));

        return Vector2.Distance(a.position, b.position);
    }

    /// <summary>
    /// Dos nombres de mapa pertenecen al mismo bono del usuario. Instancias Mapa_Bono_* pueden
    /// discrepar en BD/cliente: código base vs sufijo de instancia.
    /// </summary>
    public static bool MismaSalaMapaBono(string codigoA, string codigoB)
    {
        if (string.IsNullOrEmpty(codigoA) || string.IsNullOrEmpty(codigoB))
            return false;
        // Identical codes match, even when they are not bonus maps.
        if (MismoCodigo(codigoA, codigoB))
            return true;
        if (!EsMapaBono(codigoA) || !EsMapaBono(codigoB))
            return false;

        int dueñoA = MapaBonoInstancia.IdUsuarioDeCodigo(codigoA);
        int dueñoB = MapaBonoInstancia.IdUsuarioDeCodigo(codigoB);
        if (dueñoA > 0 && dueñoA == dueñoB)
            return true;

        bool aBase = !MapaBonoInstancia.EsInstancia(codigoA);
        bool bBase = !MapaBonoInstancia.EsInstancia(codigoB);

        // Instancia con dueño vs base explícita.
        if (aBase && dueñoB > 0)
            return true;
        if (bBase && dueñoA > 0)
            return true;

        // Ambos sin sufijo de instancia pero ambos "Mapa_Bono_*" (prefijo ya validado arriba).
        if (aBase && bBase)
            return true;

        return false;
    }

    /// <summary>Archipiélago central: tortuga directa, hijo de tortuga o mapa padre.</summary>
    public static bool EstaEnTortuga(string mapa, Transform t)
    {
        if (EsTortuga(mapa))
            return true;

        var cur = t;
        int depth = 0;
        // The climb is capped at 12 levels, which guards against very deep hierarchies.
        while (cur != null && depth++ < 12)
        {
            if (EsTortuga(cur.name))
                return true;
            cur = cur.parent;
        }

        return false;
    }

    /// <summary>Número del identificador: "Tortuga_1" → 1, "Tortuga_2" → 2.</summary>
    public static int NumeroTortuga(string id)
    {
        if (!EsTortuga(id))
            return 0;

        string b = id.Trim().Replace(' ', '_');
        if (b.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            b = b.Substring(0, b.Length - "(Clone)".Length);

        int sub = b.LastIndexOf('_');
        // A name without a trailing number, such as "Tortuga", gives 0 and is skipped by
        // TortugasDisponibles.
        if (sub < 0 || !int.TryParse(b.Substring(sub + 1), out int n))
            return 0;

        return n;
    }

    /// <summary>Todas las tortugas que existen (las dos fijas 1.2, más las extras de la escena).</summary>
    public static List<string> TortugasDisponibles()
    {
        var lista = new List<string> { "Tortuga_1", "Tortuga_2" };

        var raiz = GameObject.Find("Mapas")?.transform;
        if (raiz != null)
        {
            foreach (Transform hijo in raiz)
            {
                if (hijo == null || !EsTortuga(hijo.name))
                    continue;
                int n = NumeroTortuga(hijo.name);
                if (n <= 0)
                    continue;
                string id = "Tortuga_" + n;
                if (!lista.Contains(id))
                    lista.Add(id);
            }
        }

        // The list is sorted by number, so extras such as Tortuga_3 follow the two fixed ones.
        lista.Sort((a, b) => NumeroTortuga(a).CompareTo(NumeroTortuga(b)));
        return lista;
    }

    /// <summary>De qué tortuga venís: 1 → 2, o 2 → 1.</summary>
    public static string OtraTortuga(string id)
    {
        // Exact case-sensitive match only. Other tortugas return null.
        if (id == "Tortuga_1")
            return "Tortuga_2";
        if (id == "Tortuga_2")
            return "Tortuga_1";
        return null;
    }

    /// <summary>Busca un id en la cuadrícula. Devuelve false si no está.</summary>
    public static bool EnCuadricula(string id, out int col, out int fila)
    {
        col = fila = -1;
        if (string.IsNullOrEmpty(id))
            return false;
        // The scan goes row by row and the first match wins, so duplicate codes resolve to the
        // lowest row, then the lowest column.
        for (int f = 0; f < Filas; f++)
        for (int c = 0; c < Columnas; c++)
        {
            if (MismoCodigo(Cuadricula[f, c], id))
            {
                col = c;
                fila = f;
                return true;
            }
        }

        return false;
    }

    /// <summary>Sube por los padres buscando el código de mapa del contenedor ("Mapas/X").</summary>
    public static string CodigoDeEntidad(Transform t)
    {
        var cur = t;
        int depth = 0;
        while (cur != null && depth++ < 12)
        {
            // The match is on the exact name "Mapas", and the direct child of that root is the map
            // code.
            if (cur.parent != null && cur.parent.name == "Mapas")
                return cur.name;
            cur = cur.parent;
        }

        return "";
    }

    // Mientras el grid no termina de cargar, tamaño por defecto.
    public static int Columnas { get; private set; } = 3;
    /// <summary>
    /// These must always match the dimensions of _cuadricula. They are updated together in
    /// AplicarDesdeAdmin and AsegurarTamanoGrid.
    /// </summary>
    public static int Filas { get; private set; } = 4;

    /// <summary>
    /// Default si aún no llegó el grid desde la API: columnas=X (izq→der), filas=Y.
    /// Tortugas puentes en col 1: fila 1 = Tortuga_1, fila 3 = Tortuga_2.
    /// </summary>
    private static string[,] _cuadricula = new string[,]
    {
        { "Mapa_1_1", "Mapa_1_2", "Mapa_2_1" },
        { "Mapa_3_1", "Tortuga_1", "Mapa_2_2" },
        { "Mapa_3_2", "Mapa_4_1", "Mapa_4_2" },
        { "Mapa_5_1", "Tortuga_2", "Mapa_5_2" },
    };
}
