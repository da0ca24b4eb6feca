using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;

[Serializable]
public class ItemCatalogoInfo
{
    public string clave = "";
    public string nombre = "";
    public string spriteUrl = "";
}

/// <summary>
/// Icono (sprite_url) por columna de recurso (oro, perlas, mojos, llaves…), leído de la lista de la tienda
/// (obtener_tienda_recursos.php): la primera fila de cada columna que trae imagen.
/// </summary>
public class ItemsCatalogo : MonoBehaviour
{
    public static ItemsCatalogo Instance { get; private set; }
    public static event Action OnCatalogoListo;

    readonly Dictionary<string, ItemCatalogoInfo> _items = new Dictionary<string, ItemCatalogoInfo>();

    /// <summary>
    /// Returns the existing instance or creates a persistent one; Awake sets Instance.
    /// </summary>
    public static ItemsCatalogo Asegurar()
    {
        if (Instance != null) return Instance;
        var go = new GameObject("ItemsCatalogo");
        DontDestroyOnLoad(go);
        return go.AddComponent<ItemsCatalogo>();
    }

    void Awake()
    {
        // A second copy destroys itself so only one catalog survives scene loads.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Start()
    {
        StartCoroutine(CoDescargar());
    }

    /// <summary>Null mientras el catálogo no ha llegado o si la columna no tiene icono.</summary>
    public ItemCatalogoInfo Obtener(string clave)
    {
        if (string.IsNullOrWhiteSpace(clave)) return null;
        // Keys are trimmed and lower-cased the same way as in Cargar, so " Oro" finds "oro".
        _items.TryGetValue(clave.Trim().ToLowerInvariant(), out ItemCatalogoInfo info);
        return info;
    }

    IEnumerator CoDescargar()
    {
        // Hasta 4 intentos, 3 s entre uno y otro.
        for (int intento = 0; intento < 4; intento++)
        {
            if (intento > 0) yield return new WaitForSecondsRealtime(3f);
            using (UnityWebRequest www = UnityWebRequest.Get(PirateRealmsApi.Url("obtener_tienda_recursos.php")))
            {
                yield return www.SendWebRequest();
                // A failed request, an unparsable body or a non-array reply uses up an attempt.
                // After four failures the catalog stays empty and OnCatalogoListo never fires.
                if (www.result != UnityWebRequest.Result.Success) continue;
                JSONNode arr = null;
                try { arr = JSON.Parse(www.downloadHandler.text); }
                catch { }
                if (arr == null || !arr.IsArray) continue;
                Cargar(arr);
                yield break;
            }
        }
    }

    void Cargar(JSONNode arr)
    {
        _items.Clear();
        foreach (KeyValuePair<string, JSONNode> kv in arr)
        {
            JSONNode n = kv.Value;
            if (n == null) continue;
            string clave = n["columna_recurso"] != null ? n["columna_recurso"].Value.Trim().ToLowerInvariant() : "";
            string url = n["sprite_url"] != null ? n["sprite_url"].Value.Trim() : "";
            // Rows without a column or an image are skipped, and the first row per column wins;
            // later rows for the same column are ignored.
            if (clave.Length == 0 || url.Length == 0 || _items.ContainsKey(clave)) continue;
            _items[clave] = new ItemCatalogoInfo
            {
                clave = clave,
                nombre = n["nombre"] != null ? n["nombre"].Value : "",
                spriteUrl = url
            };
        }
        // Raised only after a successful load.
        OnCatalogoListo?.Invoke();
    }
}
