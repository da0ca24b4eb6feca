using UnityEngine;

/// <summary>
/// Pantalla ↔ plano del mapa (z = 0) para la cámara principal, aunque esté inclinada, y aplanado
/// de las capas de suelo para que el mar y la arena queden en ese plano.
/// </summary>
public static class MapaPantalla
{
    /// <summary>Punto del plano del mapa bajo un punto de pantalla; false sin cámara o si el rayo no corta el plano.</summary>
    public static bool PantallaAPlanoMapa(Vector2 pantalla, out Vector2 mundo) => RayoAPlano(Camera.main, pantalla, out mundo);

    /// <summary>Rayo de la cámara por el punto de pantalla cortado con z = 0 (ortográfica o en perspectiva).</summary>
    public static bool RayoAPlano(Camera cam, Vector2 pantalla, out Vector2 mundo)
    {
        mundo = default;
        if (cam == null) return false;
        Vector3 a = cam.ScreenToWorldPoint(new Vector3(pantalla.x, pantalla.y, 0f));
        Vector3 b = cam.ScreenToWorldPoint(new Vector3(pantalla.x, pantalla.y, 1f));
        float dz = b.z - a.z;
        // Rayo paralelo al plano, o plano detrás de la cámara.
        if (Mathf.Abs(dz) < 1e-5f) return false;
        float t = -a.z / dz;
        if (t < 0f) return false;
        Vector3 p = a + (b - a) * t;
        mundo = new Vector2(p.x, p.y);
        return true;
    }

    public static void AplanarTodosLosMapas()
    {
        GameObject raiz = GameObject.Find("Mapas");
        if (raiz == null) return;
        for (int i = 0; i < raiz.transform.childCount; i++)
            AplanarCapasSuelo(raiz.transform.GetChild(i));
    }

    /// <summary>Mar, arena y tierra a z = 0 del mundo y sin giro fuera del plano (solo conservan el giro en Z).</summary>
    public static void AplanarCapasSuelo(Transform mapa)
    {
        if (mapa == null) return;
        foreach (SpriteRenderer sr in mapa.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null) continue;
            string n = sr.gameObject.name;
            if (n != "Mar" && n != "Arena" && n != "Tierra" && !sr.CompareTag("Mar") && !sr.CompareTag("Tierra")) continue;
            Transform t = sr.transform;
            t.rotation = Quaternion.Euler(0f, 0f, t.eulerAngles.z);
            Vector3 p = t.position;
            t.position = new Vector3(p.x, p.y, 0f);
        }
    }

    /// <summary>
    /// Límites del mapa visibles alrededor del punto de mira: media altura = tamaño ortográfico
    /// (alargada por 1/cos de la inclinación), media anchura = media altura sin inclinar × aspecto.
    /// </summary>
    public static void BoundsOrthoLogicos(Camera cam, Vector2 puntoMirada, out float left, out float right, out float bottom, out float top)
    {
        float medioAlto = cam != null ? cam.orthographicSize : 5f;
        float medioAncho = medioAlto * (cam != null ? cam.aspect : 1f);
        float cos = cam != null ? Mathf.Abs(Mathf.Cos(cam.transform.eulerAngles.x * Mathf.Deg2Rad)) : 1f;
        medioAlto /= Mathf.Max(cos, 0.25f);
        left = puntoMirada.x - medioAncho;
        right = puntoMirada.x + medioAncho;
        bottom = puntoMirada.y - medioAlto;
        top = puntoMirada.y + medioAlto;
    }
}
