using System.Collections;
using System.Collections.Generic;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Dueño (clan) de la isla de cada mapa y sus beneficios: daño a NPC por número de islas del clan,
/// +10 % de oro y reparación rápida en el mapa de su isla. Mapas nivel 5+: 1 isla c/u.
/// </summary>
public static class IslaBeneficios
{
    public const int NivelMinimoIsla = 5;

    /// <summary>Mapa normalizado → clan dueño (0 = sistema, "[MOD]").</summary>
    static readonly Dictionary<string, int> Dueños = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

    static string Clave(string mapa) => mapa.Trim().Replace(' ', '_');

    public static bool MapaTieneIsla(string mapa)
    {
        if (string.IsNullOrEmpty(mapa) || MapaRutas.EsTortuga(mapa) || MapaRutas.EsMapaBono(mapa))
            return false;
        return MapaRutas.NumeroZona(mapa) >= NivelMinimoIsla;
    }

    public static void SetDueño(string mapa, int clanId, string tagEntreCorchetes)
    {
        if (string.IsNullOrEmpty(mapa)) return;
        string k = Clave(mapa);
        clanId = Mathf.Max(0, clanId);
        if (!Dueños.TryGetValue(k, out int antes) || antes != clanId)
            Debug.Log("[Isla] Dueño de " + mapa + ": " + tagEntreCorchetes);
        Dueños[k] = clanId;
    }

    /// <summary>
    /// Servidor: lee dueño y stats de cada mapa con isla. Sin forzar solo pide los mapas cuyo
    /// dueño aún no se conoce.
    /// </summary>
    public static IEnumerator CoRefrescarDuenosYStats(bool forzar)
    {
        if (!NetworkServer.active) yield break;
        var raiz = GameObject.Find("Mapas");
        if (raiz == null) yield break;

        var mapas = new List<string>();
        foreach (Transform hijo in raiz.transform)
        {
            if (hijo != null && MapaTieneIsla(hijo.name) && (forzar || !Dueños.ContainsKey(Clave(hijo.name))))
                mapas.Add(hijo.name);
        }

        foreach (string mapa in mapas)
        {
            JSONNode j = null;
            using (var www = UnityWebRequest.Get(PirateRealmsApi.Url("islas_obtener.php?mapa=" + UnityWebRequest.EscapeURL(mapa))))
            {
                PirateRealmsApi.Preparar(www);
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    try { j = JSON.Parse(www.downloadHandler.text); } catch { }
                }
            }

            // Un fallo deja el dueño y los stats como estaban.
            if (j == null || j["ok"] == null || !j["ok"].AsBool) continue;
            if (j["stats_niveles"] != null)
                IslaTorreStats.AplicarDesdeJson(j["stats_niveles"]);
            int clanId = j["clan_id"] != null ? j["clan_id"].AsInt : 0;
            string tag = j["clan_tag"] != null ? j["clan_tag"].Value : "";
            SetDueño(mapa, clanId, clanId > 0 && !string.IsNullOrEmpty(tag) ? "[" + tag + "]" : "[MOD]");
        }
    }

    /// <summary>Clan del jugador según su placa (fuente del servidor); 0 sin clan.</summary>
    public static int ClanIdDe(GameObject jugador)
    {
        if (jugador == null) return 0;
        var placa = jugador.GetComponent<MostrarNombreEnPrefab>();
        if (placa == null) placa = jugador.GetComponentInParent<MostrarNombreEnPrefab>();
        return placa != null ? Mathf.Max(0, placa.clanId) : 0;
    }

    /// <summary>Bono de daño de bala a NPC (se suma a 1): 1 isla +3 %, 2 islas +6 %, 3+ islas +10 %.</summary>
    public static float BonusDanioNpc(int clanId)
    {
        if (clanId <= 0) return 0f;
        int islas = 0;
        foreach (var dueño in Dueños.Values)
            if (dueño == clanId) islas++;
        return islas >= 3 ? 0.10f : islas == 2 ? 0.06f : islas == 1 ? 0.03f : 0f;
    }

    /// <summary>NPC de mapa/evento/bono/jefe (NPCBarco); no monstruos, torres ni jugadores.</summary>
    public static bool EsObjetivoDanioNpc(GameObject objetivo)
    {
        return objetivo != null
            && (objetivo.GetComponent<NPCBarco>() != null || objetivo.GetComponentInParent<NPCBarco>() != null);
    }

    public static bool JugadorEsDueñoEnMapa(int clanId, string mapa)
    {
        return clanId > 0 && !string.IsNullOrEmpty(mapa)
            && Dueños.TryGetValue(Clave(mapa), out int dueño) && dueño == clanId;
    }
}
