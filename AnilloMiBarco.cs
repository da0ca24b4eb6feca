/*
 * Draws a cyan ring under the locally controlled ship and keeps it in step with the ship. It waits
 * until the object proves to be the local player, then builds a child sprite from a texture drawn
 * at runtime. Each frame it pins the ring to the ship's position without rotation and hides it
 * while the ship is sunk. It also re-derives the sorting layer and order from the hull and the sea
 * so the ring stays between them.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Anillo local alrededor DE TU BARCO (children del jugador, localPos 0).
/// Sprite circular generado por código — sin depender de textura @2x.png.
/// </summary>
public class AnilloMiBarco : MonoBehaviour
{
    /// <summary>
    /// Created lazily by Construir; null means not built yet, and LateUpdate and SetVisible retry
    /// building while it is null.
    /// </summary>
    private SpriteRenderer _anillo;
    private bool _listo;
    private bool _esLocalCache;
    /// <summary>
    /// Only a positive answer is cached; while the object is not local, every SoyLocal call checks
    /// the components again.
    /// </summary>
    private bool _localResuelto;
    private JugadorVida _vidaCache;
    private Mirror.NetworkIdentity _niCache;
    private ClickHandler _clickCache;

    private void OnEnable()
    {
        // Once Construir has succeeded, re-enabling the object does not start a second wait.
        if (!_listo)
            StartCoroutine(ArrancarCuandoSeaLocal());
    }

    private IEnumerator ArrancarCuandoSeaLocal()
    {
        // Waits at most 15 seconds of unscaled time, so a paused timeScale does not stall the
        // wait; after that only LateUpdate can still build the ring.
        float t = 0f;
        while (!SoyLocal() && t < 15f)
        {
            t += Time.unscaledDeltaTime;
            yield return null;
        }
        if (!SoyLocal())
            yield break;
        Construir();
    }

    private bool SoyLocal()
    {
        if (_localResuelto)
            return _esLocalCache;

        // Two independent signals count as local: Mirror's isLocalPlayer or the ClickHandler flag,
        // tried in that order.
        if (_niCache == null)
            _niCache = GetComponent<Mirror.NetworkIdentity>();
        if (_niCache != null && _niCache.isLocalPlayer)
        {
            _esLocalCache = true;
            _localResuelto = true;
            return true;
        }

        if (_clickCache == null)
            _clickCache = GetComponent<ClickHandler>();
        if (_clickCache != null && _clickCache.esJugadorLocal)
        {
            _esLocalCache = true;
            _localResuelto = true;
            return true;
        }

        return false;
    }

    private void LateUpdate()
    {
        if (!SoyLocal()) return;
        if (_anillo == null)
        {
            Construir();
            if (_anillo == null) return;
        }

        // World position is copied while rotation is forced to identity, so the ring does not spin
        // with the hull.
        _anillo.transform.SetPositionAndRotation(transform.position, Quaternion.identity);
        _anillo.transform.localScale = Vector3.one;

        // The sort order is refreshed only every 60th frame, because AplicarCapa runs a tag search
        // and a child walk.
        if (UnityEngine.Time.frameCount % 60 == 0)
            AplicarCapa();

        if (_vidaCache == null)
            _vidaCache = GetComponent<JugadorVida>();
        if (_vidaCache != null && _vidaCache.EstaHundido)
        {
            _anillo.enabled = false;
            return;
        }

        _anillo.enabled = true;
    }

    private void Construir()
    {
        if (_anillo != null)
        {
            _listo = true;
            return;
        }
        // Guards direct callers; SetVisible calls this only after its own local check.
        if (!SoyLocal()) return;

        // Sprite del anillo
        Sprite spr = CrearSpriteAnillo(96, 7);

        GameObject go = new GameObject("AnilloMiBarcoVisual");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        _anillo = go.AddComponent<SpriteRenderer>();
        _anillo.sprite = spr;
        _anillo.color = new Color(0.15f, 0.95f, 1f, 1f);
        AplicarCapa();
        _listo = true;
    }

    private void AplicarCapa()
    {
        if (_anillo == null) return;

        SpriteRenderer casco = SpriteDelCasco();
        SpriteRenderer mar = null;
        GameObject go = GameObject.FindGameObjectWithTag("Mar");
        if (go != null) mar = go.GetComponent<SpriteRenderer>();

        // The layer comes from the hull, else from the object tagged "Mar", else the default layer
        // 0.
        int layerId = casco != null ? casco.sortingLayerID
                    : mar != null ? mar.sortingLayerID
                    : 0;
        int cascoOrder = casco != null ? casco.sortingOrder : 2;
        int marOrder = mar != null ? mar.sortingOrder : 0;

        _anillo.sortingLayerID = layerId;
        // El casco ~2; anillo 1 → siempre detrás del barco, sobre el mar
        _anillo.sortingOrder = Mathf.Min(cascoOrder - 1, 1);
        if (_anillo.sortingOrder <= marOrder)
            _anillo.sortingOrder = marOrder + 1;
        _anillo.transform.localScale = Vector3.one;
    }

    /// <summary>Renderer del casco (prefab 2026 = "Visual " con hijo sprite).</summary>
    private SpriteRenderer SpriteDelCasco()
    {
        // Lookup order: the JugadorDiseño visual (or its first child renderer), then its
        // spriteRenderer, then a child named "Visual " or "Visual", then the first child sprite
        // that is not under a Canvas and not named Anillo. Renderers without a sprite are always
        // skipped.
        JugadorDiseño d = GetComponent<JugadorDiseño>();
        if (d != null)
        {
            if (d.visual != null)
            {
                SpriteRenderer vis = d.visual.GetComponent<SpriteRenderer>();
                if (vis == null)
                    vis = d.visual.GetComponentInChildren<SpriteRenderer>(true);
                if (vis != null && vis.sprite != null && vis != _anillo)
                    return vis;
            }
            if (d.spriteRenderer != null && d.spriteRenderer.sprite != null)
                return d.spriteRenderer;
        }

        Transform visual = transform.Find("Visual ") ?? transform.Find("Visual");
        if (visual != null)
        {
            SpriteRenderer vis = visual.GetComponent<SpriteRenderer>();
            if (vis != null && vis.sprite != null)
                return vis;
        }

        SpriteRenderer[] hijos = GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < hijos.Length; i++)
        {
            if (hijos[i] == null || hijos[i] == _anillo || hijos[i].sprite == null) continue;
            if (hijos[i].GetComponentInParent<Canvas>() != null) continue;
            if (hijos[i].name.StartsWith("Anillo")) continue;
            return hijos[i];
        }
        return null;
    }

    public void SetVisible(bool visible)
    {
        // Hiding never builds the ring and needs no local check.
        if (!visible)
        {
            if (_anillo != null) _anillo.enabled = false;
            return;
        }

        if (!SoyLocal()) return;

        JugadorVida v = GetComponent<JugadorVida>();
        // A sunk ship keeps the ring hidden even when it is asked to show it.
        if (v != null && v.EstaHundido)
        {
            if (_anillo != null) _anillo.enabled = false;
            return;
        }

        if (_anillo == null) Construir();
        if (_anillo != null)
        {
            _anillo.enabled = true;
            AplicarCapa();
        }
    }

    /// <summary>Anillo hueco blanco; se tiñe al instanciar.</summary>
    private static Sprite CrearSpriteAnillo(int size, int grosor)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        // For size 96: centre 47.5, outer radius 46.5, inner radius 39.5. Pixels whose distance
        // falls in that band get alpha 1, and all others are transparent.
        float cx = (size - 1) * 0.5f;
        float rOut = cx - 1f;
        float rIn = rOut - grosor;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cx));
                float a = dist <= rOut && dist >= rIn ? 1f : 0f;
                // White pixels let SpriteRenderer.color set the final tint.
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        }
        // Uploads to the GPU without mipmaps and keeps the texture readable.
        tex.Apply(false, false);

        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 96f);
    }
}
