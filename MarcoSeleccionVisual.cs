using UnityEngine;

/// <summary>
/// Marco de selección ("MarcoSeleccionado"): anillo hijo del objetivo que mantiene el mismo tamaño
/// en el mundo aunque el objetivo esté escalado.
/// </summary>
public static class MarcoSeleccionVisual
{
    const string Nombre = "MarcoSeleccionado";
    /// <summary>Diámetro en mundo con escala 1 (un barco de jugador).</summary>
    const float DiametroBase = 1.8f;

    /// <summary>Escala 0 o negativa: el diámetro sale del tamaño visible del objetivo.</summary>
    public static GameObject Crear(Transform objetivo, float escala = -1f)
    {
        if (objetivo == null) return null;
        var go = new GameObject(Nombre);
        go.transform.SetParent(objetivo, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = DestinoNavegacionMarcaSprite.Anillo();
        sr.color = new Color(1f, 0.2f, 0.15f, 0.95f);
        sr.sortingLayerName = "Objects";
        sr.sortingOrder = 80;
        AjustarEscalaMundo(go, objetivo, escala);
        return go;
    }

    public static void AjustarEscalaMundo(GameObject marco, Transform objetivo, float escala = -1f)
    {
        if (marco == null || objetivo == null) return;
        var sr = marco.GetComponent<SpriteRenderer>();
        float ancho = sr != null && sr.sprite != null ? sr.sprite.bounds.size.x : 1f;
        float k = (escala > 0f ? DiametroBase * escala : DiametroAuto(objetivo, marco.transform)) / Mathf.Max(0.01f, ancho);
        Transform t = marco.transform;
        t.localPosition = Vector3.zero;
        t.rotation = Quaternion.identity;
        Vector3 padre = t.parent != null ? t.parent.lossyScale : Vector3.one;
        t.localScale = new Vector3(k / NoCero(padre.x), k / NoCero(padre.y), 1f);
    }

    static float NoCero(float v) => Mathf.Abs(v) > 0.0001f ? Mathf.Abs(v) : 1f;

    /// <summary>Lado mayor de lo que se ve del objetivo (sin UI ni el propio marco) más un 15 %, entre 1.2 y 6.</summary>
    static float DiametroAuto(Transform objetivo, Transform marco)
    {
        float lado = 0f;
        foreach (var r in objetivo.GetComponentsInChildren<Renderer>(false))
        {
            if (!r.enabled || r.transform.IsChildOf(marco) || r.GetComponentInParent<Canvas>() != null) continue;
            lado = Mathf.Max(lado, r.bounds.size.x, r.bounds.size.y);
        }
        return lado > 0f ? Mathf.Clamp(lado * 1.15f, 1.2f, 6f) : DiametroBase;
    }
}
