/*
 * Runs the server side of island conquest: it tracks each map's towers and each clan's damage
 * during a round, posts tower damage to a PHP backend, and settles ownership once a map has no
 * living towers. TorresPorMapa is filled by RegistrarTorre and QuitarTorre, then read by
 * OnTorreDestruida, BuscarTorre and CoResolver. DanioRonda grows through SumarDanioLocal and is
 * read and then cleared by CoResolver. CoSincronizarMapaDesdePhp feeds backend state into
 * AplicarEstadoInmediato, which updates or spawns a tower for each slot and destroys towers whose
 * slot is absent. Coroutines run on whatever host MonoBehaviour HostBehaviour finds at the time of
 * the call, and Resolviendo allows only one resolution per map at a time.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Daño por clan, persistencia HP y resolución de conquista.
/// </summary>
public static class IslaConquistaServicio
{
    /// <summary>
    /// Minimum gap between attack warnings for one map; for example, a warning at t=10 s blocks
    /// another at t=30 s (20 &lt; 25), but one at t=36 s goes out.
    /// </summary>
    const float CooldownAvisoAtaqueSeg = 25f;

    /// <summary>
    /// Keyed by the tower's mapaActual string exactly as given, with no normalisation, so lookups
    /// must use the same spelling.
    /// </summary>
    static readonly Dictionary<string, List<TorreIsla>> TorresPorMapa =
        new Dictionary<string, List<TorreIsla>>();

    /// <summary>
    /// Per map, the total damage each clan id has dealt this round; the long total keeps many int
    /// hits from overflowing.
    /// </summary>
    static readonly Dictionary<string, Dictionary<int, long>> DanioRonda =
        new Dictionary<string, Dictionary<int, long>>();

    /// <summary>
    /// Maps whose CoResolver is running; a map is added in OnTorreDestruida and removed either when
    /// the resolve fails or after the respawn finishes.
    /// </summary>
    static readonly HashSet<string> Resolviendo = new HashSet<string>();
    /// <summary>
    /// Time of the last attack warning, keyed by the normalised map name built in
    /// AvisarIslaBajoAtaque rather than by the raw map string.
    /// </summary>
    static readonly Dictionary<string, float> UltimoAvisoAtaque =
        new Dictionary<string, float>();

    public static void RegistrarTorre(TorreIsla t)
    {
        // Towers with no map are neither stored nor trigger a rebake.
        if (t == null || string.IsNullOrEmpty(t.mapaActual))
        {
            return;
        }

        List<TorreIsla> lista;
        if (!TorresPorMapa.TryGetValue(t.mapaActual, out lista))
        {
            lista = new List<TorreIsla>();
            TorresPorMapa[t.mapaActual] = lista;
        }

        // A tower registered twice is stored only once, but the navmesh rebake below is still
        // requested each time.
        if (!lista.Contains(t))
        {
            lista.Add(t);
        }

        IslaNavMesh.SolicitarRebake(t.mapaActual, 1.2f);
    }

    public static void QuitarTorre(TorreIsla t)
    {
        if (t == null || string.IsNullOrEmpty(t.mapaActual))
        {
            return;
        }

        List<TorreIsla> lista;
        // An emptied list stays in the dictionary, so OnTorreDestruida still finds the map and
        // counts zero living towers.
        if (TorresPorMapa.TryGetValue(t.mapaActual, out lista))
        {
            lista.Remove(t);
        }

        IslaNavMesh.SolicitarRebake(t.mapaActual, 1.2f);
    }

    public static void SumarDanioLocal(string mapa, int clanId, int danio)
    {
        // Damage from players with no clan (id 0 or below) and non-positive hits never count
        // toward conquest.
        if (clanId <= 0 || danio <= 0 || string.IsNullOrEmpty(mapa))
        {
            return;
        }

        Dictionary<int, long> d;
        if (!DanioRonda.TryGetValue(mapa, out d))
        {
            d = new Dictionary<int, long>();
            DanioRonda[mapa] = d;
        }

        if (!d.ContainsKey(clanId))
        {
            d[clanId] = 0;
        }

        // Adds up across calls; hits of 40 and 60 from clan 7 leave 100 for clan 7 on that map.
        d[clanId] += danio;
    }

    public static void PersistirHp(string mapa, int slot, int hp, int clanAtk, int danioAplicado)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        // The request is fire-and-forget: if no host object exists, nothing is sent, and the
        // response is never read.
        var host = HostBehaviour();
        if (host != null)
        {
            host.StartCoroutine(CoPersistirHp(mapa, slot, hp, clanAtk, danioAplicado));
        }
    }

    public static void AvisarIslaBajoAtaque(string mapa, int clanDueño, int clanAtacante)
    {
        if (!NetworkServer.active || clanDueño <= 0 || string.IsNullOrEmpty(mapa))
        {
            return;
        }
        // An attacker id of 0 or below still triggers the warning; only an attacker from the
        // owning clan is ignored.
        if (clanAtacante > 0 && clanAtacante == clanDueño)
        {
            return;
        }

        // Normalises the key so that, for example, " Isla Sur " and "isla sur" share one cooldown
        // as "isla_sur".
        string key = mapa.Trim().Replace(' ', '_').ToLowerInvariant();
        float now = Time.unscaledTime;
        float prev;
        if (UltimoAvisoAtaque.TryGetValue(key, out prev) && now - prev < CooldownAvisoAtaqueSeg)
        {
            return;
        }
        // The timestamp is stored before sending, so the cooldown starts even if no online player
        // gets the warning.
        UltimoAvisoAtaque[key] = now;

        string nombreIsla = MapaRutas.NombreBonito(mapa);

        JugadorDatos.AsegurarListaServidor();
        for (int i = 0; i < JugadorDatos.todosLosJugadores.Count; i++)
        {
            var j = JugadorDatos.todosLosJugadores[i];
            if (j == null)
            {
                continue;
            }
            var m = j.GetComponent<MostrarNombreEnPrefab>();
            // Only players whose shown clan id matches the owner, and who have a client
            // connection, receive the targeted warning.
            if (m == null || m.clanId != clanDueño)
            {
                continue;
            }
            var disp = j.GetComponent<JugadorDisparo>();
            if (disp == null || disp.connectionToClient == null)
            {
                continue;
            }
            disp.TargetAvisoIslaBajoAtaque(disp.connectionToClient, nombreIsla);
        }
    }

    public static void AplicarEstadoInmediato(string mapa, JSONNode estado)
    {
        if (!NetworkServer.active || string.IsNullOrEmpty(mapa) || estado == null)
        {
            return;
        }

        // Tower stats by level are applied first, when present, so the tower updates below already
        // see them.
        if (estado["stats_niveles"] != null)
        {
            IslaTorreStats.AplicarDesdeJson(estado["stats_niveles"]);
        }

        int clanId = estado["clan_id"] != null ? estado["clan_id"].AsInt : 0;
        string clanTag = estado["clan_tag"] != null ? estado["clan_tag"].Value : "";
        // Without a clan, or with an empty tag, the owner label falls back to "[MOD]".
        IslaBeneficios.SetDueño(
            mapa,
            clanId,
            clanId > 0 && !string.IsNullOrEmpty(clanTag) ? "[" + clanTag + "]" : "[MOD]");

        var torresJson = estado["torres"] != null ? estado["torres"].AsArray : null;
        var slotsActivos = new HashSet<int>();
        if (torresJson != null)
        {
            for (int i = 0; i < torresJson.Count; i++)
            {
                JSONNode tr = torresJson[i];
                if (tr == null)
                {
                    continue;
                }
                int slot = tr["slot"] != null ? tr["slot"].AsInt : -1;
                int hp = tr["hp"] != null ? tr["hp"].AsInt : 0;
                // Entries with no slot or with HP at zero or below are skipped and left out of
                // slotsActivos, so a living tower in such a slot is destroyed by the sweep below.
                if (slot < 0 || hp <= 0)
                {
                    continue;
                }

                slotsActivos.Add(slot);
                // A value of -1 marks a field the JSON omits; SpawnTorreUna then keeps the
                // prefab's own value, because it only overrides on positive numbers.
                int nivel = tr["nivel"] != null ? tr["nivel"].AsInt : 1;
                int hpMax = tr["hp_max"] != null ? tr["hp_max"].AsInt : -1;
                int danio = tr["danio"] != null ? tr["danio"].AsInt : -1;
                float rango = tr["rango"] != null ? tr["rango"].AsFloat : -1f;
                float cad = tr["cadencia"] != null ? tr["cadencia"].AsFloat : -1f;
                bool reparando = tr["reparando"] != null && tr["reparando"].AsBool;
                // Without an explicit repair start, the tower's current HP is used as the starting
                // point.
                int repHpIni = tr["reparando_hp_inicio"] != null ? tr["reparando_hp_inicio"].AsInt : hp;
                int repSeg = tr["reparacion_seg_total"] != null ? tr["reparacion_seg_total"].AsInt : 0;
                int repRest = tr["reparacion_seg_restantes"] != null ? tr["reparacion_seg_restantes"].AsInt : 0;

                // A tower already in the scene is updated in place and snapped back to its slot;
                // otherwise a new one is spawned with the same values.
                TorreIsla viva = BuscarTorre(mapa, slot);
                if (viva != null)
                {
                    viva.AplicarProgreso(nivel, hp, hpMax, danio, rango, cad, clanId, clanTag);
                    viva.AplicarEstadoReparacion(reparando, repHpIni, repSeg, repRest);
                    viva.AlinearAlSlotPublico();
                }
                else
                {
                    SpawnTorreUna(
                        mapa, slot, nivel, hp, hpMax, danio, rango, cad, clanId, clanTag,
                        reparando, repHpIni, repSeg, repRest);
                }
            }
        }

        // The sweep scans every tower and matches maps with MismoCodigo, so towers missing from
        // TorresPorMapa, or registered under another spelling, are still removed.
        var vivas = TorreIsla.Todas;
        for (int v = 0; v < vivas.Count; v++)
        {
            var torre = vivas[v];
            if (torre == null)
            {
                continue;
            }
            if (!MapaRutas.MismoCodigo(torre.mapaActual, mapa))
            {
                continue;
            }
            if (slotsActivos.Contains(torre.slot))
            {
                continue;
            }
            NetworkServer.Destroy(torre.gameObject);
        }
    }

    /// <summary>
    /// Searches the exact-key list first, then falls back to all towers compared by MismoCodigo,
    /// and returns the first match or null.
    /// </summary>
    static TorreIsla BuscarTorre(string mapa, int slot)
    {
        List<TorreIsla> lista;
        if (TorresPorMapa.TryGetValue(mapa, out lista))
        {
            for (int i = 0; i < lista.Count; i++)
            {
                var torre = lista[i];
                if (torre != null && torre.slot == slot && MapaRutas.MismoCodigo(torre.mapaActual, mapa))
                {
                    return torre;
                }
            }
        }

        var vivas = TorreIsla.Todas;
        for (int i = 0; i < vivas.Count; i++)
        {
            var torre = vivas[i];
            if (torre != null && torre.slot == slot && MapaRutas.MismoCodigo(torre.mapaActual, mapa))
            {
                return torre;
            }
        }

        return null;
    }

    static void SpawnTorreUna(
        string mapa, int slot, int nivel, int hp, int hpMax, int danio, float rango, float cad,
        int clanId, string tag,
        bool reparando = false, int reparandoHpInicio = 0, int segTotal = 0, int segRestantes = 0)
    {
        // Any missing prefab or parent map object makes the spawn quietly do nothing, so that slot
        // stays empty until the next sync.
        var prefab = Resources.Load<GameObject>("TorreIsla");
        if (prefab == null)
        {
            return;
        }

        // The map object comes from MapasDesdeAdmin first, else from a child with the map's name
        // under the scene object "Mapas".
        Transform padre = MapasDesdeAdmin.Buscar(mapa);
        if (padre == null)
        {
            var cont = GameObject.Find("Mapas");
            if (cont != null)
            {
                padre = cont.transform.Find(mapa);
            }
        }

        if (padre == null)
        {
            return;
        }

        Vector3 pos = IslaLayout.PosSlotLocal(mapa, slot);
        var go = Object.Instantiate(prefab, padre);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.identity;

        var t = go.GetComponent<TorreIsla>();
        if (t == null)
        {
            t = go.AddComponent<TorreIsla>();
        }

        // Configurar sets the base values, and the optional overrides below apply only when
        // positive.
        t.Configurar(mapa, slot, nivel, hp, clanId, tag);
        if (hpMax > 0)
        {
            // The max HP is never below the current HP: with hp 500 and hpMax 300, hpMax becomes
            // 500.
            t.hpMax = Mathf.Max(t.hp, hpMax);
        }
        if (danio > 0)
        {
            t.danio = danio;
        }
        if (rango > 0f)
        {
            t.rango = rango;
        }
        if (cad > 0f)
        {
            t.cadencia = cad;
        }
        t.AplicarEstadoReparacion(reparando, reparandoHpInicio, segTotal, segRestantes);

        // Spawned only after it is fully configured, so clients get the final initial state.
        NetworkServer.Spawn(go);
    }

    public static IEnumerator CoSincronizarMapaDesdePhp(string mapa)
    {
        if (!NetworkServer.active || string.IsNullOrEmpty(mapa))
        {
            yield break;
        }

        JSONNode j = null;
        using (var www = UnityWebRequest.Get(
                   PirateRealmsApi.Url("islas_obtener.php?mapa=" + UnityWebRequest.EscapeURL(mapa))))
        {
            PirateRealmsApi.Preparar(www);
            yield return www.SendWebRequest();

            // Network errors, unparsable text, or a reply without ok=true all leave the scene
            // unchanged.
            if (www.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    j = JSON.Parse(www.downloadHandler.text);
                }
                catch
                {
                    // ignored
                }
            }
        }

        if (j != null && j["ok"] != null && j["ok"].AsBool)
        {
            AplicarEstadoInmediato(mapa, j);
        }
    }

    /// <summary>
    /// Reports the attacking clan, the damage and the tower's remaining HP for one slot.
    /// </summary>
    static IEnumerator CoPersistirHp(string mapa, int slot, int hp, int clanAtk, int danio)
    {
        var form = new WWWForm();
        form.AddField("accion", "sumar_danio");
        form.AddField("mapa", mapa ?? "");
        form.AddField("slot", slot);
        form.AddField("hp", hp);
        form.AddField("clan_id", clanAtk);
        form.AddField("danio", danio);

        using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("islas_accion.php"), form))
        {
            PirateRealmsApi.Preparar(www);
            yield return www.SendWebRequest();
        }
    }

    public static void OnTorreDestruida(string mapa)
    {
        if (!NetworkServer.active || string.IsNullOrEmpty(mapa))
        {
            return;
        }

        List<TorreIsla> lista;
        if (!TorresPorMapa.TryGetValue(mapa, out lista))
        {
            return;
        }

        // Counts towers that are still alive; the map resolves only when the count is zero.
        int vivos = 0;
        for (int i = 0; i < lista.Count; i++)
        {
            if (lista[i] != null && lista[i].EstaViva)
            {
                vivos++;
            }
        }

        if (vivos > 0)
        {
            return;
        }

        // Stops a second resolution from starting while one is in flight for the same map.
        if (Resolviendo.Contains(mapa))
        {
            return;
        }

        Resolviendo.Add(mapa);
        var host = HostBehaviour();
        if (host != null)
        {
            host.StartCoroutine(CoResolver(mapa));
        }
    }

    /// <summary>
    /// Picks the clan with the most round damage, posts the resolve with retries, sets the new
    /// owner, replaces the towers through the spawner, and announces the result to everyone.
    /// </summary>
    static IEnumerator CoResolver(string mapa)
    {
        int ganador = 0;
        long mejor = 0;
        Dictionary<int, long> d;
        if (DanioRonda.TryGetValue(mapa, out d))
        {
            foreach (var kv in d)
            {
                // The comparison is strict, so a tied clan seen later in dictionary order does not
                // replace the current leader; {3:120, 5:200} picks clan 5. With no damage at all,
                // ganador stays 0.
                if (kv.Value > mejor)
                {
                    mejor = kv.Value;
                    ganador = kv.Key;
                }
            }
        }

        yield return new WaitForSecondsRealtime(0.35f);

        JSONNode resp = null;
        bool ok = false;
        // Up to four attempts, waiting 0.4 s after each failure, including the last one.
        for (int intento = 0; intento < 4 && !ok; intento++)
        {
            var form = new WWWForm();
            form.AddField("accion", "resolver");
            form.AddField("mapa", mapa);
            form.AddField("forzar", "1");
            if (ganador > 0)
            {
                // With no local winner, the field is omitted and the clan_id from the backend
                // response is used instead.
                form.AddField("clan_ganador", ganador);
            }

            using (var www = UnityWebRequest.Post(PirateRealmsApi.Url("islas_accion.php"), form))
            {
                PirateRealmsApi.Preparar(www);
                yield return www.SendWebRequest();

                resp = null;
                if (www.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        resp = JSON.Parse(www.downloadHandler.text);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            if (resp != null && resp["ok"] != null && resp["ok"].AsBool)
            {
                ok = true;
            }
            else
            {
                yield return new WaitForSecondsRealtime(0.4f);
            }
        }

        // A locally computed winner takes precedence over the backend's clan_id, while the tag
        // always comes from the response.
        int ganadorClan = ganador;
        string ganadorTag = "";
        if (ok)
        {
            int respClan = resp["clan_id"] != null ? resp["clan_id"].AsInt : 0;
            if (ganadorClan <= 0)
            {
                ganadorClan = respClan;
            }
            ganadorTag = resp["clan_tag"] != null ? resp["clan_tag"].Value : "";
        }

        if (!ok)
        {
            Debug.LogWarning("[Isla] Resolver falló en " + mapa + "; no se respawnea estado viejo del dueño anterior.");
            // On failure, the existing towers and damage totals stay in place and the map is
            // released, so a later tower destruction can try again.
            Resolviendo.Remove(mapa);
            yield break;
        }

        IslaBeneficios.SetDueño(
            mapa,
            ganadorClan,
            ganadorClan > 0 && !string.IsNullOrEmpty(ganadorTag)
                ? "[" + ganadorTag + "]"
                : "[MOD]");

        // Clears the damage totals so the next round starts from zero.
        DanioRonda.Remove(mapa);

        List<TorreIsla> lista;
        if (TorresPorMapa.TryGetValue(mapa, out lista))
        {
            // Destroys the towers from the end of the list backwards, then clears the list so it
            // holds no destroyed entries before the respawn.
            for (int i = lista.Count - 1; i >= 0; i--)
            {
                if (lista[i] != null)
                {
                    NetworkServer.Destroy(lista[i].gameObject);
                }
            }

            lista.Clear();
        }

        // The coroutine waits here until the spawner finishes, and the map stays marked as
        // resolving for that whole time.
        yield return IslaConquistaSpawner.CoSpawnMapa(mapa, true);

        Resolviendo.Remove(mapa);

        string nombreClan = ganadorClan > 0 && !string.IsNullOrEmpty(ganadorTag)
            ? ganadorTag
            : "MOD";
        AvisarConquistaATodos(mapa, nombreClan);

        if (ganadorClan > 0)
        {
            Debug.Log("[Isla] " + mapa + " conquistada por clan " + ganadorClan + " [" + ganadorTag + "] daño=" + mejor);
        }
        else
        {
            Debug.Log("[Isla] " + mapa + " sin ganador de clan; respawn sistema.");
        }
    }

    /// <summary>
    /// Sends a conquest notice to every connected player, whatever their clan; a blank tag is shown
    /// as "MOD".
    /// </summary>
    static void AvisarConquistaATodos(string mapa, string clanTag)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        JugadorDatos.AsegurarListaServidor();
        string nombreIsla = MapaRutas.NombreBonito(mapa);
        string tag = string.IsNullOrWhiteSpace(clanTag) ? "MOD" : clanTag.Trim();

        for (int i = 0; i < JugadorDatos.todosLosJugadores.Count; i++)
        {
            var j = JugadorDatos.todosLosJugadores[i];
            if (j == null)
            {
                continue;
            }

            var disp = j.GetComponent<JugadorDisparo>();
            if (disp == null || disp.connectionToClient == null)
            {
                continue;
            }

            disp.TargetAvisoIslaConquistada(disp.connectionToClient, nombreIsla, tag);
        }
    }

    /// <summary>
    /// Prefers the conquest spawner, else the network manager; coroutines started on it stop if
    /// that object is disabled or destroyed.
    /// </summary>
    static MonoBehaviour HostBehaviour()
    {
        var spawner = Object.FindFirstObjectByType<IslaConquistaSpawner>();
        if (spawner != null)
        {
            return spawner;
        }

        if (NetworkManager.singleton != null)
        {
            return NetworkManager.singleton;
        }

        return null;
    }
}
