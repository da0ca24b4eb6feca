/*
 * Turns an already-instantiated model into a square sprite: the model is moved to a spare layer,
 * filmed by a hidden orthographic camera into a RenderTexture, and the pixels are copied into a
 * new Texture2D. Layers and the active state are restored in a finally block, and the caller
 * releases the sprite and its texture with Liberar.
 */
using UnityEngine;

/// <summary>
/// Miniatura rápida de un modelo GLB en runtime: cámara temporal + RenderTexture.
/// </summary>
public static class GlbRetrato
{
    /// <summary>
    /// The camera's culling mask is built from this layer alone.
    /// </summary>
    private const int CapaTemporal = 30;

    public enum Vista
    {
        Superior,
        Isometrica
    }

    /// <summary>
    /// Renderiza el modelo pasado (ya instanciado) a un sprite cuadrado transparente.
    /// El llamador debe liberar el sprite con <see cref="Liberar"/>.
    /// </summary>
    public static Sprite Capturar(GameObject modelo, int size = 128, Vista vista = Vista.Isometrica)
    {
        if (modelo == null)
            return null;

        // An inactive model is switched on so its renderers report bounds, then switched back off
        // on every exit path.
        bool estabaActivo = modelo.activeSelf;
        if (!estabaActivo)
            modelo.SetActive(true);

        Renderer[] renderers = modelo.GetComponentsInChildren<Renderer>(true);
        if (renderers == null || renderers.Length == 0)
        {
            if (!estabaActivo)
                modelo.SetActive(false);
            return null;
        }

        // The first renderer always seeds the bounds; others count only when enabled and active. A
        // box of 0.005 per side gives 0.000075 < 0.0001, so it returns null.
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            if (renderers[i] != null && renderers[i].enabled && renderers[i].gameObject.activeInHierarchy)
                bounds.Encapsulate(renderers[i].bounds);
        }

        if (bounds.size.sqrMagnitude < 0.0001f)
        {
            if (!estabaActivo)
                modelo.SetActive(false);
            return null;
        }

        // Layers are saved by the GetComponentsInChildren order, and RestaurarCapas relies on that
        // same order.
        var capasGuardadas = GuardarCapas(modelo);
        SetCapaRecursiva(modelo, CapaTemporal);

        GameObject camGO = null;
        RenderTexture rt = null;
        try
        {
            camGO = new GameObject("GlbRetratoCam");
            camGO.hideFlags = HideFlags.HideAndDontSave;

            Camera cam = camGO.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Alpha 0 leaves pixels without model transparent.
            cam.backgroundColor = new Color(0.06f, 0.07f, 0.09f, 0f);
            cam.orthographic = true;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = 120f;
            cam.cullingMask = 1 << CapaTemporal;
            cam.allowHDR = false;
            cam.allowMSAA = false;

            // The radius is at least 0.35, so tiny models still get a usable frame.
            float radio = Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z, 0.35f);

            if (vista == Vista.Isometrica)
            {
                // Vista inclinada 40° hacia abajo.
                const float tilt = 40f * Mathf.Deg2Rad;
                // The view direction is (0, -0.643, -0.766); with radius 1 the camera sits 6.5
                // units from the centre with orthographic size 1.45.
                Vector3 dirVista = new Vector3(0f, -Mathf.Sin(tilt), -Mathf.Cos(tilt)).normalized;
                float dist = radio * 4.5f + 2f;
                cam.transform.position = bounds.center + dirVista * dist;
                cam.transform.LookAt(bounds.center, Vector3.up);
                cam.orthographicSize = radio * 1.45f;
            }
            else
            {
                // The camera sits 12 units toward -z facing +z, sized from the x and y extents
                // only.
                cam.transform.position = new Vector3(bounds.center.x, bounds.center.y, bounds.center.z - 12f);
                cam.transform.rotation = Quaternion.identity;
                cam.orthographicSize = Mathf.Max(bounds.extents.x, bounds.extents.y, 0.35f) * 1.25f;
            }

            rt = new RenderTexture(size, size, 16, RenderTextureFormat.ARGB32);
            rt.antiAliasing = 1;
            cam.targetTexture = rt;

            cam.Render();

            // ReadPixels reads the active RenderTexture, so it is swapped in and the previous one
            // restored.
            RenderTexture previo = RenderTexture.active;
            RenderTexture.active = rt;

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            tex.Apply(false, false);

            RenderTexture.active = previo;
            cam.targetTexture = null;

            // Pivot at the centre, 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
        finally
        {
            if (rt != null)
                Object.Destroy(rt);
            if (camGO != null)
                Object.Destroy(camGO);
            RestaurarCapas(modelo, capasGuardadas);
            if (!estabaActivo && modelo != null)
                modelo.SetActive(false);
        }
    }

    /// <summary>
    /// Destroys the texture created by Capturar along with the sprite.
    /// </summary>
    public static void Liberar(Sprite sp)
    {
        if (sp == null)
            return;
        if (sp.texture != null)
            Object.Destroy(sp.texture);
        Object.Destroy(sp);
    }

    private static int[] GuardarCapas(GameObject root)
    {
        Transform[] ts = root.GetComponentsInChildren<Transform>(true);
        int[] capas = new int[ts.Length];
        for (int i = 0; i < ts.Length; i++)
            capas[i] = ts[i].gameObject.layer;
        return capas;
    }

    private static void RestaurarCapas(GameObject root, int[] capas)
    {
        Transform[] ts = root.GetComponentsInChildren<Transform>(true);
        // Only up to the shorter count is restored if the hierarchy changed.
        int n = Mathf.Min(ts.Length, capas != null ? capas.Length : 0);
        for (int i = 0; i < n; i++)
            ts[i].gameObject.layer = capas[i];
    }

    private static void SetCapaRecursiva(GameObject root, int layer)
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = layer;
    }
}
