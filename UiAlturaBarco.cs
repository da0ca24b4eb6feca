using UnityEngine;

/// <summary>
/// Altura de UI sobre barcos/NPC: no usa el bounds del Canvas del HP.
/// </summary>
public static class UiAlturaBarco
{
    /// <summary>Tope en espacio local del padre (NPCRed / visual Barbosa).</summary>
    public static float TopeLocalY(Transform root, float fallback = 2.4f)
    {
        if (root == null) return fallback;

        float max = 0f;
        bool hallado = false;
        Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
        {
            Renderer r = rs[i];
            if (r == null || !r.enabled) continue;
            // Skips HP canvas contents, whose bounds do not reflect the hull height.
            if (r.GetComponentInParent<Canvas>() != null) continue;
            if (r is SpriteRenderer) continue; // partes muy grandes/transparentes engañan el bounds

            // Measured from the root's world Y, so it assumes root has no scale or rotation
            // distorting local Y.
            float topLocal = r.bounds.max.y - root.position.y;
            if (topLocal > max)
            {
                max = topLocal;
                hallado = true;
            }
        }

        // Tops of 0.35 or less count as unreliable, so the 2.4 fallback is used instead.
        return hallado && max > 0.35f ? max : fallback;
    }

    public static float LocalYTextoDano(Transform root)
    {
        // Damage text sits 1.55 above the top, for example 2.4 + 1.55 = 3.95 with the fallback.
        return TopeLocalY(root) + 1.55f;
    }
}
