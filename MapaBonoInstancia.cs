/*
 * Creates, finds and removes a private bonus map for each user by cloning the Mapa_Bono_1 template
 * under the "Mapas" object. Codes take the form "Mapa_Bono_1_{id}", and a code is parsed back to
 * an id for lookups. Asegurar builds the clone at once when a template is available, and
 * CoAsegurar retries it over several frames while the template loads. DestruirParaUsuario removes
 * server-side NPC ships and moves any players inside out before destroying the clone.
 */
using System.Collections;
using Mirror;
using UnityEngine;

/// Mapas bono privados por usuario: Mapa_Bono_1_{id_usuario}.
/// La plantilla es Mapa_Bono_1 (Admin). Cada jugador ve solo su instancia + mapas normales.
/// Slot estable por id_usuario para que las casitas "próximo" del NPC entren a su mapa.
public static class MapaBonoInstancia
{
    public const string Plantilla = "Mapa_Bono_1";
    const float SeparacionMundo = 280f;
    const int Columnas = 10;
    const int MaxSlots = 100;

    static float _proxAvisoSinPlantilla;

    /// <summary>
    /// Example: 42 gives "Mapa_Bono_1_42"; 0 or a negative id gives the template code.
    /// </summary>
    public static string CodigoPara(int idUsuario)
    {
        return idUsuario > 0 ? Plantilla + "_" + idUsuario : Plantilla;
    }

    public static bool EsInstancia(string codigo)
    {
        // The code must pass MapaRutas.EsMapaBono as well as carry the prefix, compared without
        // regard to case.
        if (string.IsNullOrEmpty(codigo) || !MapaRutas.EsMapaBono(codigo)) return false;
        string t = codigo.Trim();
        if (t.Equals(Plantilla, System.StringComparison.OrdinalIgnoreCase)) return false;
        return t.StartsWith(Plantilla + "_", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "Mapa_Bono_1_42" gives 42; a non-numeric suffix or a non-instance code gives 0.
    /// </summary>
    public static int IdUsuarioDeCodigo(string codigo)
    {
        if (!EsInstancia(codigo)) return 0;
        string sufijo = codigo.Trim().Substring((Plantilla + "_").Length);
        int id;
        return int.TryParse(sufijo, out id) ? id : 0;
    }

    /// Casillero por hash del id: mantiene el mismo slot en cliente y servidor.
    static int SlotParaUsuario(int idUsuario)
    {
        // Mixes the id's bits with shifts, xors and multiplications, then reduces to 0..99, so
        // client and server get the same slot for the same id.
        uint x = unchecked((uint)Mathf.Abs(idUsuario));
        x = unchecked((x ^ (x >> 16)) * 0x7feb352du);
        x = unchecked((x ^ (x >> 15)) * 0x846ca68bu);
        x = x ^ (x >> 16);
        return (int)(x % (uint)MaxSlots);
    }

    /// <summary>
    /// Ignores both arguments and returns the local origin, so every instance sits at the same
    /// local position.
    /// </summary>
    static Vector3 OffsetSlot(int slot, Vector3 basePosIgnorado)
    {
        // Bono en el origen de Mapas (misma posición que Mapa_1_1): orilla del agua en casa.
        return Vector3.zero;
    }

    /// <summary>
    /// Tries a lookup, then MapasDesdeAdmin.AsegurarPlantillaBono, then the first direct child of
    /// raiz that is a bonus map but not a per-user instance.
    /// </summary>
    static Transform ResolverPlantilla(Transform raiz)
    {
        Transform t = MapasDesdeAdmin.Buscar(Plantilla);
        if (t != null) return t;

        t = MapasDesdeAdmin.AsegurarPlantillaBono();
        if (t != null) return t;

        if (raiz == null) return null;
        for (int i = 0; i < raiz.childCount; i++)
        {
            Transform c = raiz.GetChild(i);
            if (c == null) continue;
            if (!MapaRutas.EsMapaBono(c.name)) continue;
            if (EsInstancia(c.name)) continue;
            return c;
        }
        return null;
    }

    /// Devuelve transform del mapa bono del usuario; null si no hay plantilla publicada.
    public static Transform Asegurar(int idUsuario)
    {
        // Without a valid user, returns the template itself rather than a clone.
        if (idUsuario <= 0)
            return MapasDesdeAdmin.AsegurarPlantillaBono() ?? MapasDesdeAdmin.Buscar(Plantilla);

        string codigo = CodigoPara(idUsuario);
        int slot = SlotParaUsuario(idUsuario);
        Vector3 posEsperada = OffsetSlot(slot, Vector3.zero);

        Transform ya = MapasDesdeAdmin.Buscar(codigo);
        if (ya != null)
        {
            // A drift of more than 0.1 units (squared 0.01) snaps an existing instance back to its
            // expected position.
            if ((ya.localPosition - posEsperada).sqrMagnitude > 0.01f)
                ya.localPosition = posEsperada;
            return ya;
        }

        GameObject grupo = GameObject.Find("Mapas");
        if (grupo == null) return null;
        Transform raiz = grupo.transform;

        Transform plantilla = ResolverPlantilla(raiz);
        if (plantilla == null)
        {
            // The warning is throttled to at most once every 3 seconds of unscaled time.
            if (Time.unscaledTime >= _proxAvisoSinPlantilla)
            {
                _proxAvisoSinPlantilla = Time.unscaledTime + 3f;
                Debug.LogWarning("[MapaBonoInstancia] Sin plantilla Mapa_Bono_1 (¿Mapas vacío o PHP sin mapas?)");
            }
            return null;
        }

        GameObject clon = MapasDesdeAdmin.ClonarMapaSinNetworkIdentities(plantilla, raiz, codigo);
        clon.transform.localPosition = posEsperada;
        clon.transform.localRotation = Quaternion.identity;
        clon.transform.localScale = plantilla.localScale;
        // Mantener activo: las casitas NPC fuerzan SetActive(true) al entrar.
        if (!clon.activeSelf) clon.SetActive(true);
        AsegurarVisualMapa(clon.transform);

        // Loot is cleared from the clone, then borders, sea and sand are applied; sea and sand use
        // the template's code so all instances share its assets.
        MapasDesdeAdmin.LimpiarLootDeMapaBono(clon.transform);
        BordesDeMapa.AsegurarEn(clon.transform);
        // The sea URL is left empty unless a local sea asset exists for the template.
        string marUrl = MapaLocalAssets.ExisteMar(Plantilla) ? MapaLocalAssets.UrlMar(Plantilla) : "";
        MapasDesdeAdmin.AplicarMar(clon.transform, "oscuro", marUrl);
        MapasDesdeAdmin.AplicarArena(clon.transform, Plantilla);

        Debug.Log("[MapaBonoInstancia] Creada " + codigo + " slot=" + slot + " pos=" + posEsperada);
        return clon.transform;
    }

    /// Asegura catálogo del nivel 1 y la instancia del jugador (casitas bloqueadas sin esto).
    public static IEnumerator CoAsegurar(int idUsuario)
    {
        // Without a valid user, only the template is loaded.
        if (idUsuario <= 0)
        {
            yield return MapasDesdeAdmin.CoAsegurarPlantillaBono();
            yield break;
        }

        string codigo = CodigoPara(idUsuario);
        if (MapasDesdeAdmin.Buscar(codigo) != null) yield break;

        yield return MapasDesdeAdmin.CoAsegurarPlantillaBono();
        if (MapasDesdeAdmin.Buscar(Plantilla) == null)
        {
            MapasDesdeAdmin.AsegurarPlantillaBono();
        }

        // Retries every frame for up to about 6 seconds of unscaled time and stops as soon as the
        // instance exists.
        float t = 0f;
        while (MapasDesdeAdmin.Buscar(codigo) == null && t < 6f)
        {
            Asegurar(idUsuario);
            if (MapasDesdeAdmin.Buscar(codigo) != null) yield break;

            yield return null;
            t += Time.unscaledDeltaTime;

            // After 0.4 seconds with still no template, the map set is reloaded before the next
            // attempt.
            if (t > 0.4f && MapasDesdeAdmin.Buscar(Plantilla) == null)
            {
                yield return MapasDesdeAdmin.AsegurarMapas();
                MapasDesdeAdmin.AsegurarPlantillaBono();
            }
        }
    }

    /// El almacén del nivel 1 se instancia desactivado; el clon debe verse al entrar.
    static void AsegurarVisualMapa(Transform mapa)
    {
        if (mapa == null) return;
        if (!mapa.gameObject.activeSelf) mapa.gameObject.SetActive(true);

        // Renderers under a Cofre or Brillo are skipped, so their visibility is left to the loot
        // objects themselves.
        foreach (var sr in mapa.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null) continue;
            if (sr.GetComponentInParent<Cofre>() != null || sr.GetComponentInParent<Brillo>() != null)
                continue;
            if (!sr.enabled) sr.enabled = true;
            if (!sr.gameObject.activeSelf) sr.gameObject.SetActive(true);
        }
        foreach (var mr in mapa.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr == null) continue;
            if (!mr.enabled) mr.enabled = true;
            if (!mr.gameObject.activeSelf) mr.gameObject.SetActive(true);
        }
    }

    /// Destruye la instancia (cierre de sesión); en servidor también elimina los barcos NPC.
    public static void DestruirParaUsuario(int idUsuario)
    {
        if (idUsuario <= 0) return;
        string codigo = CodigoPara(idUsuario);
        Transform mapa = MapasDesdeAdmin.Buscar(codigo);
        if (mapa == null) return;

        // Only the server destroys the NPC ships, through NetworkServer.Destroy.
        if (NetworkServer.active)
        {
            var tripulantes = mapa.GetComponentsInChildren<NPCBarco>(true);
            for (int i = 0; i < tripulantes.Length; i++)
            {
                if (tripulantes[i] != null)
                    NetworkServer.Destroy(tripulantes[i].gameObject);
            }
        }

        // Players inside are moved out first, so destroying the map does not destroy them with it.
        var jugadores = mapa.GetComponentsInChildren<JugadorDatos>(true);
        for (int j = 0; j < jugadores.Length; j++)
        {
            var jd = jugadores[j];
            if (jd == null) continue;
            Transform destino = null;
            // Players go back to their mapaActual unless it is a bonus map; otherwise to Mapa_1_1,
            // and with neither map they are detached to the scene root.
            if (!string.IsNullOrEmpty(jd.mapaActual) && !MapaRutas.EsMapaBono(jd.mapaActual))
                destino = MapasDesdeAdmin.Buscar(jd.mapaActual);
            if (destino == null)
                destino = MapasDesdeAdmin.Buscar("Mapa_1_1");
            if (destino != null)
            {
                // With worldPositionStays false the local coordinates are kept, so the world
                // position changes with the new parent.
                jd.transform.SetParent(destino, false);
                Vector3 lp = jd.transform.localPosition;
                const float K = 48.8f;
                // A local position beyond 48.8, a world position beyond 80, or NaN is replaced by
                // a water spawn point in the destination; otherwise only z is flattened to 0.
                if (Mathf.Abs(lp.x) > K || Mathf.Abs(lp.y) > K
                    || float.IsNaN(lp.x) || float.IsNaN(lp.y)
                    || Mathf.Abs(jd.transform.position.x) > 80f
                    || Mathf.Abs(jd.transform.position.y) > 80f)
                {
                    lp = SpawnZonaMapa.PosicionLocalAgua(destino, jd.mapaActual, jd.transform);
                }
                else
                {
                    lp.z = 0f;
                }
                jd.transform.localPosition = lp;
            }
            else
            {
                jd.transform.SetParent(null, false);
            }
        }

        UnityEngine.Object.Destroy(mapa.gameObject);
        Debug.Log("[MapaBonoInstancia] Destruida " + codigo);
    }

}
