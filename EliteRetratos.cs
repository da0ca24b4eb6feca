/*
 * Produces portrait sprites for elite ids. It instances the elite's 3D model under a stage placed
 * far from the origin, captures it with GlbRetrato, and caches the sprite per id. While a Capturar
 * coroutine runs for an id, _cargando marks it as in flight and further requests only join that
 * id's queue in _esperando. When the capture ends, every queued callback receives the sprite, or
 * null if loading or capture failed. The component is a scene-surviving singleton created on
 * demand by Asegurar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Retratos de élite: captura del GLB (icono RPG).
/// </summary>
public class EliteRetratos : MonoBehaviour
{
    public static EliteRetratos Instance { get; private set; }

    /// <summary>
    /// Returns the live instance or builds a persistent GameObject for it; AddComponent runs Awake,
    /// which registers Instance.
    /// </summary>
    public static EliteRetratos Asegurar()
    {
        if (Instance != null) return Instance;
        var go = new GameObject("EliteRetratos");
        DontDestroyOnLoad(go);
        return go.AddComponent<EliteRetratos>();
    }

    private readonly Dictionary<int, Sprite> _cache = new Dictionary<int, Sprite>();
    private readonly HashSet<int> _cargando = new HashSet<int>();
    /// <summary>
    /// Callbacks waiting per id; Capturar removes the list before invoking it, so a callback that
    /// requests the same id again goes to a fresh entry.
    /// </summary>
    private readonly Dictionary<int, List<Action<Sprite>>> _esperando = new Dictionary<int, List<Action<Sprite>>>();

    private void Awake()
    {
        // A second copy destroys itself so only the first instance stays registered.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        // Cached sprites are handed to GlbRetrato.Liberar before the component goes away.
        foreach (var kv in _cache)
            GlbRetrato.Liberar(kv.Value);
        _cache.Clear();
        if (Instance == this) Instance = null;
    }

    public void InvalidarCache()
    {
        foreach (var kv in _cache)
            GlbRetrato.Liberar(kv.Value);
        _cache.Clear();
        _cargando.Clear();
        _esperando.Clear();
    }

    public bool TieneGlb(int id)
    {
        // Ids below 1 never have a model; otherwise either EliteModels or ShipLocalAssets may
        // supply it.
        if (id < 1) return false;
        return EliteModels.Asegurar().TieneModelo(id) || ShipLocalAssets.ExisteGlb(id);
    }

    public void Pedir(int id, Action<Sprite> cb)
    {
        if (cb == null) return;
        // Ids without a model get null at once, so callers must handle a null sprite.
        if (id < 1 || !TieneGlb(id))
        {
            cb(null);
            return;
        }
        if (_cache.TryGetValue(id, out var sp) && sp != null)
        {
            cb(sp);
            return;
        }
        if (!_esperando.TryGetValue(id, out var cola))
        {
            cola = new List<Action<Sprite>>();
            _esperando[id] = cola;
        }
        cola.Add(cb);
        // The callback was queued before this check, so a capture already in flight will serve it.
        if (_cargando.Contains(id)) return;
        _cargando.Add(id);
        StartCoroutine(Capturar(id));
    }

    public void AplicarAImage(int id, Image img)
    {
        if (img == null) return;
        Pedir(id, sp =>
        {
            // A destroyed Image compares equal to null in Unity, so late results for removed UI
            // are skipped.
            if (img == null || sp == null) return;
            img.sprite = sp;
            img.color = Color.white;
            img.preserveAspect = true;
        });
    }

    public void AplicarASpriteRenderer(int id, SpriteRenderer sr)
    {
        if (sr == null) return;
        Pedir(id, sp =>
        {
            // Same guard as AplicarAImage: destroyed renderers and failed captures are ignored.
            if (sr == null || sp == null) return;
            sr.sprite = sp;
            sr.color = Color.white;
            sr.enabled = true;
        });
    }

    private IEnumerator Capturar(int id)
    {
        var stage = new GameObject("EliteRetratoStage_" + id);
        stage.hideFlags = HideFlags.HideAndDontSave;
        stage.transform.position = new Vector3(0f,0f,-8000f);

        GameObject modelo = null;
        var listo = false;
        var models = EliteModels.Asegurar();
        models.PedirInstancia(id, stage.transform, go =>
        {
            modelo = go;
            listo = true;
        });

        float t = 0f;
        // If the instance callback never fires, the loop exits after about 20 seconds with modelo
        // still null, and every waiter gets null.
        while (!listo && t < 20f)
        {
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        yield return null;
        yield return null;
        Sprite sp = null;
        if (modelo != null)
        {
            modelo.transform.localRotation = EliteModels.RotacionWrapperTopDown(modelo, new Vector3(-90f,0f,0f));
            yield return null;
            sp = GlbRetrato.Capturar(modelo, 160, GlbRetrato.Vista.Isometrica);
        }
        if (stage != null)
            Destroy(stage);

        _cargando.Remove(id);
        if (sp != null)
        {
            // An older sprite for the id is released before being replaced; a failed capture
            // leaves any previous cache entry in place.
            if (_cache.TryGetValue(id, out var antigua) && antigua != null) GlbRetrato.Liberar(antigua);
            _cache[id] = sp;
        }
        if (_esperando.TryGetValue(id, out var cola))
        {
            _esperando.Remove(id);
            // Null callbacks are skipped; all waiters share the same sprite instance, possibly
            // null.
            for (int i = 0; i < cola.Count; i++) cola[i]?.Invoke(sp);
        }
    }
}
