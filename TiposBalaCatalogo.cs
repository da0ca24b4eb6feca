/*
 * Holds the ammunition-type catalogue as a persistent singleton and answers lookups by id, such as
 * whether a type heals and by how much. The list is filled either from the login response or by
 * download. CargarLista replaces the list from a JSON array, keeps only entries with a positive
 * id, marks the catalogue ready and raises OnCatalogoListo. When a download fails and nothing is
 * loaded yet, it retries up to eight times, 1.2 real-time seconds apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;

/// <summary>
/// Field defaults match the fallbacks CargarLista uses when a JSON key is missing.
/// </summary>
[Serializable]
public class TipoBalaInfo
{
    public int id;
    public string nombre = "";
    public float multDanio = 1f;
    public string spriteUrl = "";
    public string fxModo = "ninguno";
    public float fxTamano = 1.35f;
    public float fxIntensidad = 1f;
    public string fxColor = "#FFE27A";
    public string fxTono = "claro";
    public bool esCura;
    public int curaHp = 1500;
}

public class TiposBalaCatalogo : MonoBehaviour
{
    public static TiposBalaCatalogo Instance { get; private set; }
    /// <summary>Clases de munición fijas (hueca ∞, fuego, luminosa, cohete); el resto son ids del catálogo.</summary>
    public const int ClaseMunicionHueca = 0, ClaseMunicionFuego = 1, ClaseMunicionLuminosa = 2, ClaseMunicionCohete = 4;
    /// <summary>
    /// Raised whenever a load leaves at least one type in the list, including when a failed or
    /// empty load keeps the previous list.
    /// </summary>
    public static event Action OnCatalogoListo;

    public readonly List<TipoBalaInfo> Tipos = new List<TipoBalaInfo>();
    public bool Listo { get; private set; }

    int _reintentos;

    /// <summary>
    /// Returns the existing instance or creates a persistent GameObject; AddComponent runs Awake
    /// immediately, which sets Instance, so static helpers can call this at any time.
    /// </summary>
    public static TiposBalaCatalogo Asegurar()
    {
        if (Instance != null) return Instance;
        GameObject go = new GameObject("TiposBalaCatalogo");
        DontDestroyOnLoad(go);
        return go.AddComponent<TiposBalaCatalogo>();
    }

    void Awake()
    {
        // A second copy destroys itself, so only one catalogue survives scene loads.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public TipoBalaInfo Obtener(int id)
    {
        for (int i = 0; i < Tipos.Count; i++)
            if (Tipos[i] != null && Tipos[i].id == id) return Tipos[i];
        return null;
    }

    public static bool EsCura(int tipoId)
    {
        // Ids of 0 or below never heal, so this returns false for ClaseMunicionHueca.
        if (tipoId <= 0) return false;
        return EsCuraInfo(Asegurar().Obtener(tipoId));
    }

    static bool EsCuraInfo(TipoBalaInfo t)
    {
        if (t == null) return false;
        string n = t.nombre ?? "";
        // Types whose names contain calabaza, pumpkin or halloween never heal, even with esCura
        // set; otherwise either the flag or a name containing repar marks a heal.
        if (NombreEventoCalabaza(n)) return false;
        if (t.esCura) return true;
        return NombreReparadora(n);
    }

    static bool NombreReparadora(string n)
    {
        return !string.IsNullOrEmpty(n) && n.IndexOf("repar", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static bool NombreEventoCalabaza(string n)
    {
        if (string.IsNullOrEmpty(n)) return false;
        return n.IndexOf("calabaza", StringComparison.OrdinalIgnoreCase) >= 0 ||
               n.IndexOf("pumpkin", StringComparison.OrdinalIgnoreCase) >= 0 ||
               n.IndexOf("halloween", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static int IdCuraPrincipal()
    {
        TiposBalaCatalogo c = Asegurar();
        int primeraCura = 0;
        // Scans in list order and returns at once the first healing type whose name contains
        // repar; failing that, the first healing type found, or 0 if there is none.
        for (int i = 0; i < c.Tipos.Count; i++)
        {
            TipoBalaInfo t = c.Tipos[i];
            if (t == null || t.id <= 0) continue;
            if (!EsCuraInfo(t)) continue;
            if (NombreReparadora(t.nombre)) return t.id;
            if (primeraCura == 0) primeraCura = t.id;
        }
        return primeraCura;
    }

    public static int CuraHpDe(int tipoId)
    {
        TipoBalaInfo t = Asegurar().Obtener(tipoId);
        // Unknown ids and values under 1 fall back to 1500 HP.
        if (t == null || t.curaHp < 1) return 1500;
        return t.curaHp;
    }

    public static void AplicarDesdeLogin(JSONNode data)
    {
        TiposBalaCatalogo c = Asegurar();
        // Uses the array embedded in the login data when present; otherwise the catalogue is
        // downloaded.
        if (data != null && data["tipos_bala"] != null && data["tipos_bala"].IsArray)
            c.CargarLista(data["tipos_bala"]);
        else
            c.PedirAlServidor();
    }

    public void CargarLista(JSONNode arr)
    {
        if (arr == null || !arr.IsArray || arr.Count == 0)
        {
            // An empty or invalid array never clears an existing list; it only reports the current
            // list as ready.
            if (Tipos.Count > 0)
            {
                Listo = true;
                OnCatalogoListo?.Invoke();
            }
            return;
        }

        // The list is cleared before parsing, so if no entry has a positive id the list stays
        // empty, Listo keeps its old value and no event fires.
        Tipos.Clear();
        foreach (KeyValuePair<string, JSONNode> kv in arr)
        {
            JSONNode n = kv;
            if (n == null) continue;
            // Missing keys take the class defaults, fx size is clamped to 0.2–12 and intensity to
            // 0.1–3, and a type heals if es_cura is 1 or efecto equals cura in any case.
            TipoBalaInfo info = new TipoBalaInfo
            {
                id = n["id"] != null ? n["id"].AsInt : 0,
                nombre = n["nombre"] != null ? n["nombre"].Value : "",
                multDanio = n["mult_danio"] != null ? n["mult_danio"].AsFloat : 1f,
                spriteUrl = n["sprite_url"] != null ? n["sprite_url"].Value : "",
                fxModo = n["fx_modo"] != null ? n["fx_modo"].Value : "ninguno",
                fxTamano = n["fx_tamano"] != null ? Mathf.Clamp(n["fx_tamano"].AsFloat, 0.2f, 12f) : 1.35f,
                fxIntensidad = n["fx_intensidad"] != null ? Mathf.Clamp(n["fx_intensidad"].AsFloat, 0.1f, 3f) : 1f,
                fxColor = n["fx_color"] != null ? n["fx_color"].Value : "#FFE27A",
                fxTono = n["fx_tono"] != null ? n["fx_tono"].Value : "claro",
                esCura = (n["es_cura"] != null && n["es_cura"].AsInt == 1) ||
                         (n["efecto"] != null && n["efecto"].Value.Equals(
                             "cura", StringComparison.OrdinalIgnoreCase)),
                curaHp = n["cura_hp"] != null ? Mathf.Max(1, n["cura_hp"].AsInt) : 1500,
            };
            if (info.id > 0) Tipos.Add(info);
        }

        if (Tipos.Count == 0) return;
        Listo = true;
        // A successful load resets the retry counter, so a later failure gets a fresh set of
        // retries.
        _reintentos = 0;
        OnCatalogoListo?.Invoke();
    }

    public void Recargar() => PedirAlServidor();

    public void PedirAlServidor(int idUsuario = 0)
    {
        // A coroutine cannot start on an inactive or disabled component, so the request is dropped
        // in that case.
        if (!isActiveAndEnabled) return;
        StartCoroutine(CoDescargar(idUsuario));
    }

    IEnumerator CoDescargar(int idUsuario)
    {
        string u = PirateRealmsApi.Url("obtener_tipos_bala.php");
        // A positive user id is added as a query parameter.
        if (idUsuario > 0) u += "?id_usuario=" + idUsuario;

        using (UnityWebRequest www = UnityWebRequest.Get(u))
        {
            yield return www.SendWebRequest();
            bool ok = www.result == UnityWebRequest.Result.Success;
            JSONNode arr = null;
            if (ok)
            {
                try
                {
                    JSONNode root = JSON.Parse(www.downloadHandler.text);
                    if (root != null)
                        arr = root["tipos"] != null ? root["tipos"] : root["tipos_bala"];
                }
                catch { }
            }
            if (arr != null && arr.IsArray && arr.Count > 0)
            {
                CargarLista(arr);
                yield break;
            }
        }

        // A failure while a list is already loaded keeps that list and still reports it as ready.
        if (Tipos.Count > 0)
        {
            Listo = true;
            OnCatalogoListo?.Invoke();
            yield break;
        }

        Listo = false;
        // At most 8 retries; WaitForSecondsRealtime keeps the delay independent of time scale, and
        // each retry starts a new coroutine.
        if (_reintentos < 8)
        {
            _reintentos++;
            yield return new WaitForSecondsRealtime(1.2f);
            PedirAlServidor(idUsuario);
        }
    }
}
