using UnityEngine;

/// <summary>
/// Bordes del mapa: cuatro triggers con <see cref="CambioDeMapa"/> (arriba, abajo, izquierda y derecha).
///
/// Qué hace:
/// - Revisa cada mapa que existe bajo la raíz dada
/// - Si un mapa ya tiene un <see cref="CambioDeMapa"/> con esa dirección, lo reubica al borde;
///   si no, crea el trigger del borde (BoxCollider2D) con su <see cref="CambioDeMapa"/>
/// </summary>
public static class BordesDeMapa
{
    /// <summary>Espesor de cada muro del borde (unidades de mapa local).</summary>
    private const float Grosor = 2f;

    /// <summary>
    /// Se llama al iniciar el mundo: revisa todos los mapas bajo la raíz dada.
    /// </summary>
    public static void AsegurarTodos(Transform raizMapas)
    {
        if (raizMapas == null) return;
        foreach (Transform mapa in raizMapas)
        {
            AsegurarEn(mapa);
        }
    }

    /// <summary>
    /// Asegura que en <b>un mapa</b> existan los 4 triggers <see cref="CambioDeMapa"/>:
    /// reubica los que ya existen y crea los que faltan.
    /// </summary>
    public static void AsegurarEn(Transform mapa)
    {
        if (mapa == null) return;
        SpawnZonaMapa.AjustarCapasSuelo(mapa);

        // 49.8 rather than 50 puts each border's centre just inside the 100-unit side, so with
        // Grosor 2 each wall spans 48.8 to 50.8 from the centre.
        float mitadAncho = 49.8f;
        float mitadAlto = 49.8f;
        // Largo de cada borde, para cubrir el lado completo sin huecos.
        float largo = 100f;

        // Top and bottom walls are scaled long in x and thin in y; left and right swap the two, so
        // the four strips close the square.
        AjustarOCrear(mapa, "BordeArriba", "arriba", new Vector3(0f, mitadAlto, 0f), new Vector3(largo, Grosor, 1f));
        AjustarOCrear(mapa, "BordeAbajo", "abajo", new Vector3(0f, -mitadAlto, 0f), new Vector3(largo, Grosor, 1f));
        AjustarOCrear(mapa, "BordeIzquierda", "izquierda", new Vector3(-mitadAncho, 0f, 0f), new Vector3(Grosor, largo, 1f));
        AjustarOCrear(mapa, "BordeDerecha", "derecha", new Vector3(mitadAncho, 0f, 0f), new Vector3(Grosor, largo, 1f));
    }

    /// <summary>
    /// Si ya existe un portal con esa dirección, solo lo reubica al borde y ajusta su collider.
    /// Si no existe, crea uno nuevo bajo "Bordes".
    /// </summary>
    private static void AjustarOCrear(Transform mapa, string nombre, string direccion, Vector3 posLocal, Vector3 escala)
    {
        // The search includes inactive children, so a disabled portal with this direction is
        // reused instead of getting a duplicate.
        CambioDeMapa[] portales = mapa.GetComponentsInChildren<CambioDeMapa>(true);
        for (int i = 0; i < portales.Length; i++)
        {
            // Only the first portal matching the direction is adjusted; any later ones with the
            // same direction are left untouched.
            if (portales[i] == null || portales[i].direccion != direccion) continue;

            Transform t = portales[i].transform;
            t.localPosition = posLocal;
            t.localScale = escala;

            BoxCollider2D col = portales[i].GetComponent<BoxCollider2D>();
            // The size stays 1x1 because localScale already stretches the collider to the full
            // wall size.
            if (col != null) col.size = new Vector2(1f, 1f);
            return;
        }

        // All created borders share one "Bordes" container per map, and it is created once on
        // first need.
        Transform cont = mapa.Find("Bordes");
        if (cont == null)
        {
            GameObject contObj = new GameObject("Bordes");
            contObj.transform.SetParent(mapa, false);
            cont = contObj.transform;
        }

        GameObject go = new GameObject(nombre);
        go.transform.SetParent(cont, false);
        go.transform.localPosition = posLocal;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = escala;
        // The tag is the object name, so every one of the four names must exist as a tag in the
        // project or this assignment throws.
        go.tag = nombre;
        // The wall takes the map's layer so that it collides under the same layer rules as that
        // map.
        go.layer = mapa.gameObject.layer;

        BoxCollider2D trigger = go.AddComponent<BoxCollider2D>();
        trigger.isTrigger = true;
        trigger.size = new Vector2(1f, 1f);

        CambioDeMapa portal = go.AddComponent<CambioDeMapa>();
        portal.direccion = direccion;
    }
}
