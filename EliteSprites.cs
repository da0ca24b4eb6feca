/*
 * Serves elite sprites synchronously from a per-id cache backed by a list of fallback thumbnails.
 * Local checks _cache, then the fallback at index id-1, then the first fallback, and otherwise
 * returns null. Pedir and both Aplicar overloads all resolve through Local.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sprites de élite en cliente, con miniaturas de respaldo registradas.
/// </summary>
public class EliteSprites : MonoBehaviour
{
    public static EliteSprites Instance { get; private set; }
    public static EliteSprites Asegurar()
    {
        if (Instance != null) return Instance;
        var go = new GameObject("EliteSprites");
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go.AddComponent<EliteSprites>();
    }

    private readonly Dictionary<int, Sprite> _cache = new Dictionary<int, Sprite>();
    /// <summary>
    /// Index i holds the thumbnail for id i+1; RegistrarFallbacks replaces the whole list rather
    /// than editing it.
    /// </summary>
    private List<Sprite> _fallback = new List<Sprite>();

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Opcional: miniaturas de respaldo por id.</summary>
    public void RegistrarFallbacks(IList<Sprite> sprites)
    {
        // Null or empty input keeps the previously registered fallbacks.
        if (sprites == null || sprites.Count == 0) return;
        _fallback = new List<Sprite>(sprites.Count);
        // Entries are copied, so later changes to the caller's list do not affect lookups.
        for (int i = 0; i < sprites.Count; i++) _fallback.Add(sprites[i]);
    }

    public void RegistrarUrl(int id, string urlRelativaOAbsoluta)
    {
    }

    public void RegistrarDesdeLista(List<Elite> elites)
    {
    }

    public Sprite Local(int id)
    {
        if (_cache.TryGetValue(id, out var sp) && sp != null)
            return sp;
        // Example: id 3 reads _fallback[2]; id 0, or an id past the end of the list, falls back to
        // _fallback[0].
        int i = id - 1;
        if (i >= 0 && i < _fallback.Count && _fallback[i] != null)
            return _fallback[i];
        if (_fallback.Count > 0 && _fallback[0] != null)
            return _fallback[0];
        return null;
    }

    public void Pedir(int id, Action<Sprite> cb)
    {
        // The callback runs immediately, possibly with null.
        if (cb != null) cb(Local(id));
    }

    public void Aplicar(int id, SpriteRenderer sr)
    {
        if (sr == null) return;
        Sprite sp = Local(id);
        // A null result leaves the renderer's current sprite as it was instead of clearing it.
        if (sp != null) sr.sprite = sp;
    }

    public void Aplicar(int id, Image img)
    {
        if (img == null) return;
        Sprite sp = Local(id);
        if (sp != null) img.sprite = sp;
    }

    public void PrecargarDesdeServidor()
    {
    }

    /// <summary>Vacía la caché de sprites.</summary>
    public void RecargarLista()
    {
        // Only _cache is emptied; registered fallbacks stay.
        _cache.Clear();
    }
}
