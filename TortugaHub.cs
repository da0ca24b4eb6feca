/*
 * On each map change, the hub sweeps the scene, including inactive objects, for chests, glow
 * remnants, ship NPCs and the per-map Barbosa and Caldero objects, and it switches their renderers
 * and 2D colliders for the player's destination map. AlCambiarMapa is the only public entry point.
 * Loot is handled first, then NPCs in Tortuga containers are cleaned up, then each available
 * Tortuga map keeps or gets one local Barbosa and one Caldero before their visibility is applied.
 * No state is kept between calls, so every pass finds its objects in the scene again.
 */
using UnityEngine;
using TMPro;

/// <summary>
/// Hub de tortugas: visibilidad del loot por mapa y limpieza de NPCs en los mapas Tortuga.
/// Barbosa y Caldero son independientes por mapa.
/// </summary>
public static class TortugaHub
{
    public static void AlCambiarMapa(string nombreMapa)
    {
        // hub is true when the destination is a Tortuga map. It only feeds the loot pass, because
        // Barbosa and Caldero visibility are worked out per map further down.
        bool hub = MapaRutas.EsTortuga(nombreMapa);

        AplicarLoot(nombreMapa, hub);
        LimpiarNpcsDeTortugas();
        AsegurarBarbosasIndependientes();
        AplicarVisibilidadBarbosas(nombreMapa);
        OcultarBarbosaDeRed();
        AsegurarCalderosIndependientes();
        AplicarVisibilidadCalderos(nombreMapa);
    }

    // ================= LOOT GLOBAL/LOCAL =================

    private static void AplicarLoot(string nombreMapa, bool hub)
    {
        // FindObjectsInactive.Include makes inactive chests get reset as well, so a chest hidden
        // on an earlier change is still found here.
        Cofre[] cofres = Object.FindObjectsByType<Cofre>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < cofres.Length; i++)
        {
            if (cofres[i] == null) continue;

            // A chest counts as Tortuga loot when either its own mapa field or its parent
            // container's name is a Tortuga map. It is then hidden and made non-interactive
            // whatever the destination is.
            if (MapaRutas.EsTortuga(cofres[i].mapa) ||
                (cofres[i].transform.parent != null && MapaRutas.EsTortuga(cofres[i].transform.parent.name)))
            {
                SetRenderers(cofres[i].gameObject, false);
                SetColliders(cofres[i].gameObject, false);
                continue;
            }

            // Example: entering non-hub map "X" shows chests whose mapa is "X" and hides the rest,
            // but their colliders stay on because !hub is true. Entering a Tortuga map makes every
            // chest invisible with colliders off.
            bool ver = !hub && cofres[i].mapa == nombreMapa;
            SetRenderers(cofres[i].gameObject, ver);
            SetColliders(cofres[i].gameObject, !hub);
        }

        // Brillo remnants follow the same rules as chests, checked field first, then parent name.
        Brillo[] restos = Object.FindObjectsByType<Brillo>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int b = 0; b < restos.Length; b++)
        {
            if (restos[b] == null) continue;

            if (MapaRutas.EsTortuga(restos[b].mapa) ||
                (restos[b].transform.parent != null && MapaRutas.EsTortuga(restos[b].transform.parent.name)))
            {
                SetRenderers(restos[b].gameObject, false);
                SetColliders(restos[b].gameObject, false);
                continue;
            }

            bool ver = !hub && restos[b].mapa == nombreMapa;
            SetRenderers(restos[b].gameObject, ver);
            SetColliders(restos[b].gameObject, !hub);
        }
    }

    private static void LimpiarNpcsDeTortugas()
    {
        // GameObject.Find only returns active objects. If the "Mapas" root is missing or inactive,
        // the container cleanup is skipped and only the NPC sweep below runs.
        GameObject mapasRoot = GameObject.Find("Mapas");
        Transform mapas = mapasRoot != null ? mapasRoot.transform : null;
        if (mapas != null)
        {
            foreach (Transform child in mapas)
            {
                if (MapaRutas.EsTortuga(child.name))
                    MapasDesdeAdmin.LimpiarEntidadesDeTortuga(child);
            }
        }

        NPCBarco[] npcs = Object.FindObjectsByType<NPCBarco>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < npcs.Length; i++)
        {
            if (npcs[i] == null) continue;
            // NPCs under a BarbosaLocal are the local Barbosa's own parts and are never hidden or
            // destroyed by this sweep.
            if (npcs[i].GetComponentInParent<BarbosaLocal>() != null) continue;

            // The name check ignores case. Barbosa-named and transporter NPCs are fully hidden on
            // any map, never destroyed, and skip the Tortuga check below.
            if (string.Equals(npcs[i].nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase) ||
                npcs[i].esTrasladador)
            {
                OcultarNpcRedCompleto(npcs[i]);
                continue;
            }

            if (MapaRutas.EsTortuga(npcs[i].mapaActual) ||
                (npcs[i].transform.parent != null && MapaRutas.EsTortuga(npcs[i].transform.parent.name)))
            {
                Mirror.NetworkIdentity ni = npcs[i].GetComponent<Mirror.NetworkIdentity>();
                // A non-zero netId means Mirror has spawned this NPC over the network. Such NPCs
                // are only hidden locally: renderers, 2D colliders and the name label go off, and
                // the object stays alive.
                if (ni != null && ni.netId != 0)
                {
                    SetRenderers(npcs[i].gameObject, false);
                    foreach (Collider2D col in npcs[i].GetComponentsInChildren<Collider2D>(true))
                    {
                        if (col != null) col.enabled = false;
                    }
                    if (npcs[i].nombreTexto != null)
                        npcs[i].nombreTexto.gameObject.SetActive(false);
                    continue;
                }

                // Only Tortuga NPCs with no NetworkIdentity, or with netId 0, reach this line and
                // are destroyed.
                Object.Destroy(npcs[i].gameObject);
            }
        }
    }

    /// <summary>
    /// Passing true includes inactive children. Only Collider2D components change, and the
    /// GameObjects stay active, so their scripts keep running.
    /// </summary>
    private static void SetColliders(GameObject go, bool ver)
    {
        Collider2D[] cols = go.GetComponentsInChildren<Collider2D>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i] != null) cols[i].enabled = ver;
        }
    }

    /// <summary>
    /// Any Renderer type in the hierarchy, inactive children included, gets the same enabled flag.
    /// Objects stay active.
    /// </summary>
    private static void SetRenderers(GameObject go, bool ver)
    {
        Renderer[] rens = go.GetComponentsInChildren<Renderer>(true);
        for (int j = 0; j < rens.Length; j++)
        {
            if (rens[j] != null) rens[j].enabled = ver;
        }
    }

    // ================= BARBOSA (INDEPENDIENTE) =================

    private static void AsegurarBarbosasIndependientes()
    {
        string[] mapas = MapaRutas.TortugasDisponibles().ToArray();
        for (int i = 0; i < mapas.Length; i++)
            AsegurarBarbosaEn(mapas[i]);
    }

    private static void AsegurarBarbosaEn(string mapa)
    {
        // When no container is found for the map, nothing is kept, moved or created for it.
        Transform contenedor = MapasDesdeAdmin.Buscar(mapa);
        if (contenedor == null) return;

        BarbosaLocal[] existentes = Object.FindObjectsByType<BarbosaLocal>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

        BarbosaLocal conservada = null;

        for (int i = 0; i < existentes.Length; i++)
        {
            BarbosaLocal b = existentes[i];
            if (b == null) continue;

            // The scan covers the whole scene. A Barbosa matches this map by mapaAsignado or by
            // its parent's name, compared with MismoCodigo. The first match is kept and every
            // later one is destroyed.
            if (!MapaRutas.MismoCodigo(b.mapaAsignado, mapa) &&
                (b.transform.parent == null ||
                 !MapaRutas.MismoCodigo(b.transform.parent.name, mapa)))
                continue;

            if (conservada == null)
                conservada = b;
            else
                Object.Destroy(b.gameObject);
        }

        if (conservada != null)
        {
            // With worldPositionStays false, a Barbosa moved into the container keeps its local
            // position numbers, now relative to the container.
            if (conservada.transform.parent != contenedor)
                conservada.transform.SetParent(contenedor, false);

            // mapaAsignado is rewritten to the exact map string, so a Barbosa matched only by its
            // parent's name is assigned directly from then on.
            conservada.mapaAsignado = mapa;
            conservada.AsegurarVisualYClick();
            return;
        }

        // When no Barbosa matched, a new one is made inside the container at a random local
        // position from MapaRutas, at unit scale.
        GameObject go = new GameObject("Barbosa_" + mapa);
        go.transform.SetParent(contenedor, false);
        go.transform.localPosition = MapaRutas.PosicionLocalAleatoriaTortuga();
        go.transform.localScale = Vector3.one;

        BarbosaLocal nuevo = go.AddComponent<BarbosaLocal>();
        nuevo.mapaAsignado = mapa;
        nuevo.AsegurarVisualYClick();
    }

    private static void AplicarVisibilidadBarbosas(string mapaJugador)
    {
        BarbosaLocal[] todas = Object.FindObjectsByType<BarbosaLocal>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < todas.Length; i++)
        {
            BarbosaLocal b = todas[i];
            if (b == null) continue;

            // A Barbosa is visible and clickable only when its assigned map has the same code as
            // the player's map. All others are turned off.
            bool ver = MapaRutas.MismoCodigo(b.mapaAsignado, mapaJugador);
            b.AplicarVisibleYClick(ver);
        }
    }

    // ================= CALDERO (INDEPENDIENTE) =================

    private static void AsegurarCalderosIndependientes()
    {
        string[] mapas = MapaRutas.TortugasDisponibles().ToArray();
        for (int i = 0; i < mapas.Length; i++)
            AsegurarCalderoEn(mapas[i]);
    }

    private static void AsegurarCalderoEn(string mapa)
    {
        Transform contenedor = MapasDesdeAdmin.Buscar(mapa);
        if (contenedor == null) return;

        CalderoLocal[] existentes = Object.FindObjectsByType<CalderoLocal>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

        CalderoLocal conservado = null;

        for (int i = 0; i < existentes.Length; i++)
        {
            CalderoLocal c = existentes[i];
            if (c == null) continue;

            // Matching and de-duplication work as for Barbosa: the first Caldero found for the map
            // is kept and later ones are destroyed.
            if (!MapaRutas.MismoCodigo(c.mapaAsignado, mapa) &&
                (c.transform.parent == null ||
                 !MapaRutas.MismoCodigo(c.transform.parent.name, mapa)))
                continue;

            if (conservado == null)
                conservado = c;
            else
                Object.Destroy(c.gameObject);
        }

        // Caldero visibility comes from CalderoLocal.DebeMostrarseEn for that map, not from the
        // player's map. It is applied both to kept and new Calderos right away.
        bool ver = CalderoLocal.DebeMostrarseEn(mapa);

        if (conservado != null)
        {
            if (conservado.transform.parent != contenedor)
                conservado.transform.SetParent(contenedor, false);

            conservado.mapaAsignado = mapa;
            conservado.AsegurarVisualYClick();
            conservado.AplicarVisibleYClick(ver);
            return;
        }

        GameObject go = new GameObject("Caldero_" + mapa);
        go.transform.SetParent(contenedor, false);
        // New Calderos take a fixed default position per map from CalderoLocal instead of a random
        // one.
        go.transform.localPosition = CalderoLocal.PosicionPorDefecto(mapa);
        go.transform.localScale = Vector3.one;

        CalderoLocal nuevo = go.AddComponent<CalderoLocal>();
        nuevo.mapaAsignado = mapa;
        nuevo.AsegurarVisualYClick();
        nuevo.AplicarVisibleYClick(ver);
    }

    private static void AplicarVisibilidadCalderos(string mapaJugador)
    {
        CalderoLocal[] todos = Object.FindObjectsByType<CalderoLocal>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < todos.Length; i++)
        {
            CalderoLocal c = todos[i];
            if (c == null) continue;

            // Each Caldero's visibility is recomputed from its own mapaAsignado through
            // DebeMostrarseEn.
            bool ver = CalderoLocal.DebeMostrarseEn(c.mapaAsignado);
            c.AplicarVisibleYClick(ver);
        }
    }

    // ================= BARBOSA DE RED OCULTO =================

    /// <summary>
    /// Barbosa de red (fuera de BarbosaLocal) nunca es clickeable ni visible.
    /// </summary>
    private static void OcultarBarbosaDeRed()
    {
        // It is the same filter as in LimpiarNpcsDeTortugas: skip local Barbosa children, then
        // hide Barbosa-named or transporter NPCs, on any map.
        NPCBarco[] npcs = Object.FindObjectsByType<NPCBarco>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

        for (int i = 0; i < npcs.Length; i++)
        {
            NPCBarco n = npcs[i];
            if (n == null) continue;
            if (n.GetComponentInParent<BarbosaLocal>() != null) continue;
            if (!string.Equals(n.nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase) &&
                !n.esTrasladador)
                continue;

            OcultarNpcRedCompleto(n);
        }
    }

    /// <summary>
    /// It checks one NPC with the same rules as the scene sweep. Null NPCs, NPCs inside a
    /// BarbosaLocal, and NPCs that are neither Barbosa nor transporters are left unchanged.
    /// </summary>
    public static void OcultarSiBarbosaDeRed(NPCBarco n)
    {
        if (n == null) return;
        if (n.GetComponentInParent<BarbosaLocal>() != null) return;
        if (!string.Equals(n.nombre, "Barbosa", System.StringComparison.OrdinalIgnoreCase) &&
            !n.esTrasladador)
            return;

        OcultarNpcRedCompleto(n);
    }

    private static void OcultarNpcRedCompleto(NPCBarco n)
    {
        if (n == null) return;

        SetRenderers(n.gameObject, false);
        SetColliders(n.gameObject, false);

        // Canvases are disabled and not deactivated, while text objects below are deactivated, so
        // world and UI labels both disappear.
        Canvas[] canvas = n.GetComponentsInChildren<Canvas>(true);
        for (int c = 0; c < canvas.Length; c++)
        {
            if (canvas[c] != null) canvas[c].enabled = false;
        }

        TextMeshProUGUI[] ugui = n.GetComponentsInChildren<TextMeshProUGUI>(true);
        for (int c = 0; c < ugui.Length; c++)
        {
            if (ugui[c] != null) ugui[c].gameObject.SetActive(false);
        }

        TextMeshPro[] tmp = n.GetComponentsInChildren<TextMeshPro>(true);
        for (int c = 0; c < tmp.Length; c++)
        {
            if (tmp[c] != null) tmp[c].gameObject.SetActive(false);
        }

        // nombreTexto is deactivated as well, since it may lie outside this NPC's child hierarchy.
        if (n.nombreTexto != null)
            n.nombreTexto.gameObject.SetActive(false);

        MostrarNombreEnPrefab[] prefabs = n.GetComponentsInChildren<MostrarNombreEnPrefab>(true);
        for (int p = 0; p < prefabs.Length; p++)
        {
            if (prefabs[p] == null) continue;
            // The nameplate is hidden first, then the component is disabled, so its Update methods
            // stop running.
            prefabs[p].SetNameplateVisible(false);
            prefabs[p].enabled = false;
        }
    }
}
