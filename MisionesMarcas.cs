/*
 * Places a pulsing marker on the current map at the point the player must reach next. Placement is
 * refreshed every 0.35 seconds, and the marker's parts are animated every frame. Refrescar uses
 * the level mission only when no coordinate mission is active and the player is on that level's
 * map; otherwise it marks the coordinate mission's current point, or hides everything. Markers are
 * pooled GameObjects built from two generated sprites and parented under the map transform, so
 * mission coordinates are used as local positions. A static instance lets CelebrarLlegada switch
 * the animation to a faster, brighter mode for 1.4 seconds of unscaled time.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marca lo que hay que hacer ahora en el mapa actual:
/// - misión clásica (coordenadas del NPC/misión activa),
/// - misión por niveles (MisionNivelServicio).
/// </summary>
public class MisionesMarcas : MonoBehaviour
{
    /// <summary>
    /// Set on enable and cleared only if it still points to this object, so a second enabled
    /// instance simply takes over the static slot.
    /// </summary>
    static MisionesMarcas _inst;

    /// <summary>
    /// Accumulates scaled deltaTime, so refreshes stop when timeScale is 0, while the animation
    /// below keeps running on unscaled time.
    /// </summary>
    float _t;
    /// <summary>
    /// Starts at 0, so there is no celebration until CelebrarLlegada is called.
    /// </summary>
    float _celebrarHasta;
    /// <summary>
    /// Being a struct, list entries are copies; the fields are references, so edits through them
    /// reach the real objects, but replacing a Marca needs writing it back into the list, as
    /// Obtener does.
    /// </summary>
    struct Marca
    {
        public GameObject go;
        public SpriteRenderer anillo;
        public SpriteRenderer radarA;
        public SpriteRenderer radarB;
        public SpriteRenderer punto;
        public SpriteRenderer brillo;
    }

    /// <summary>
    /// Only slot 0 is ever painted in this class; every other slot is kept hidden.
    /// </summary>
    readonly List<Marca> _pool = new List<Marca>(16);

    static Sprite _anillo;
    static Sprite _punto;

    void OnEnable() => _inst = this;
    void OnDisable()
    {
        if (_inst == this) _inst = null;
    }

    /// <summary>Fuerza el efecto de "llegaste" (misión por niveles).</summary>
    public static void CelebrarLlegada()
    {
        if (_inst == null) return;
        // A repeated call restarts the window from the current time instead of adding to it.
        _inst._celebrarHasta = Time.unscaledTime + 1.4f;
    }

    void Update()
    {
        _t += Time.deltaTime;
        if (_t >= 0.35f)
        {
            _t = 0f;
            Refrescar();
        }

        bool celebrar = Time.unscaledTime < _celebrarHasta;
        float tiempo = Time.unscaledTime;
        float velocidadBase = celebrar ? 1.15f : 0.62f;

        for (int i = 0; i < _pool.Count; i++)
        {
            Marca m = _pool[i];
            if (m.go == null || !m.go.activeSelf) continue;

            // With normal timing the ring scale swings between 0.36 and 0.68; while celebrating,
            // the absolute sine keeps it between 0.58 and 0.80.
            float ciclo = celebrar ? (0.58f + 0.22f * Mathf.Abs(Mathf.Sin(tiempo * 10f))) : (0.52f + 0.16f * Mathf.Sin(tiempo * 4.2f));
            if (m.anillo != null)
                m.anillo.transform.localScale = Vector3.one * ciclo;

            // The two radar waves are half a cycle apart, so one starts growing as the other is
            // halfway through fading.
            AnimarRadar(m.radarA, tiempo * velocidadBase, 0f, celebrar);
            AnimarRadar(m.radarB, tiempo * velocidadBase, 0.5f, celebrar);

            if (m.punto != null)
            {
                float parpadeo = celebrar ? (0.2f + 0.08f * Mathf.Abs(Mathf.Sin(tiempo * 14f))) : (0.16f + 0.04f * Mathf.Sin(tiempo * 6f));
                m.punto.transform.localScale = Vector3.one * parpadeo;
            }

            if (m.brillo != null)
            {
                float glow = celebrar ? (0.62f + 0.18f * Mathf.Abs(Mathf.Sin(tiempo * 9f))) : (0.42f + 0.08f * Mathf.Sin(tiempo * 3.4f));
                m.brillo.transform.localScale = Vector3.one * glow;
                Color c = m.brillo.color;
                // Overrides the 0.3 alpha given by AplicarCapa on every frame.
                c.a = celebrar ? 0.55f : 0.28f;
                m.brillo.color = c;
            }
        }
    }

    static void AnimarRadar(SpriteRenderer sr, float t, float desfase, bool celebrar)
    {
        if (sr == null) return;
        // Phase in [0,1). At base speed 0.62 one wave lasts 1/(0.62·0.55) ≈ 2.9 s, and at 1.15 it
        // lasts ≈ 1.6 s.
        float ciclo = Mathf.Repeat(t * 0.55f + desfase, 1f);
        // Replaces the 0.4 and 0.7 scales set in Crear from the first animated frame onward.
        sr.transform.localScale = Vector3.one * Mathf.Lerp(0.32f, 1.95f, ciclo);
        Color c = sr.color;
        // The wave fades as it grows. At phase 0.5 outside celebration the alpha is 0.5·0.72 =
        // 0.36.
        c.a = (1f - ciclo) * (celebrar ? 0.95f : 0.72f);
        sr.color = c;
        sr.enabled = true;
    }

    void Refrescar()
    {
        MisionDatos dat = MisionesServicio.Instance != null ? MisionesServicio.Instance.MisionCoordenadasActiva() : null;
        MisionNivelServicio nivel = MisionNivelServicio.Instance;
        // If any check in this branch fails, control falls through to the coordinate path, which
        // hides all markers because dat is null.
        if (dat == null && nivel != null && nivel.EstaActiva && nivel.PuntoActual() != null)
        {
            JugadorDatos jn = JugadorDatos.localJugador;
            if (jn != null && !string.IsNullOrEmpty(nivel.mapa) && MapaRutas.MismoCodigo(jn.mapaActual, nivel.mapa))
            {
                Transform mapaNivel = MapasDesdeAdmin.Buscar(nivel.mapa);
                if (mapaNivel != null)
                {
                    MisionPunto p = nivel.PuntoActual();
                    // The marker uses the sorting layer of the first SpriteRenderer in the
                    // player's hierarchy, or layer 0 if none is found.
                    SpriteRenderer capturaNivel = jn.GetComponentInChildren<SpriteRenderer>();
                    int layerNivel = capturaNivel != null ? capturaNivel.sortingLayerID : 0;
                    int ordenNivel = 250;
                    Color cAnilloNivel = new Color(1f, 0.72f, 0.2f, 0.95f);
                    Color cRadarNivel = new Color(1f, 0.78f, 0.22f, 0.8f);
                    PintarMarca(0, mapaNivel, p.x, p.y, layerNivel, ordenNivel, cAnilloNivel, cRadarNivel);
                    // Slot 0 holds the level marker; the rest are hidden before returning.
                    for (int k = 1; k < _pool.Count; k++)
                    {
                        if (_pool[k].go != null) _pool[k].go.SetActive(false);
                    }
                    return;
                }
            }
        }
        JugadorDatos j = JugadorDatos.localJugador;
        if (dat == null || dat.puntos == null || j == null || !MapaRutas.MismoCodigo(j.mapaActual, dat.mapa))
        {
            OcultarTodas();
            return;
        }

        Transform mapa = MapasDesdeAdmin.Buscar(dat.mapa);
        if (mapa == null)
        {
            OcultarTodas();
            return;
        }

        SpriteRenderer captura = j.GetComponentInChildren<SpriteRenderer>();
        int layerId = captura != null ? captura.sortingLayerID : 0;
        int orden = 250;
        MisionPunto paso = dat.PuntoActual();
        int used = 0;

        if (paso != null)
        {
            Color cAnillo = new Color(0.25f, 0.92f, 1f, 0.95f);
            Color cRadar = new Color(0.35f, 0.95f, 1f, 0.8f);
            PintarMarca(0, mapa, paso.x, paso.y, layerId, orden, cAnillo, cRadar);
            // used counts painted slots so the loop below hides the rest. When there is no current
            // point, slot 0 is hidden too.
            used = 1;
        }

        for (int i = used; i < _pool.Count; i++)
        {
            if (_pool[i].go != null) _pool[i].go.SetActive(false);
        }
    }

    void PintarMarca(int index, Transform mapa, float x, float y, int layerId, int orden, Color anillo, Color radar)
    {
        Marca m = Obtener(index);
        // Parenting with worldPositionStays false means x and y are read in the map's local space.
        m.go.transform.SetParent(mapa, false);
        m.go.transform.localPosition = new Vector3(x, y, 0f);
        m.go.transform.localRotation = Quaternion.identity;
        m.go.SetActive(true);

        AplicarCapa(m.anillo, anillo, layerId, orden);
        // The radars draw one order below the ring and the point one above it, so the point stays
        // on top.
        AplicarCapa(m.radarA, radar, layerId, orden - 1);
        AplicarCapa(m.radarB, radar, layerId, orden - 1);
        AplicarCapa(m.brillo, new Color(1f, 0.95f, 0.45f, 0.3f), layerId, orden);
        AplicarCapa(m.punto, new Color(1f, 0.95f, 0.35f, 1f), layerId, orden + 1);
    }

    static void AplicarCapa(SpriteRenderer sr, Color color, int layerId, int orden)
    {
        if (sr == null) return;
        sr.color = color;
        sr.sortingLayerID = layerId;
        sr.sortingOrder = orden;
        sr.enabled = true;
    }

    Marca Obtener(int index)
    {
        // Grows the pool lazily so that index is valid.
        while (_pool.Count <= index)
        {
            _pool.Add(Crear());
        }

        Marca m = _pool[index];
        // Rebuilds an entry whose root was destroyed, or whose radar child is gone, and destroys
        // any leftover root first.
        if (m.go == null || m.radarA == null)
        {
            if (m.go != null) Destroy(m.go);
            m = Crear();
            _pool[index] = m;
        }
        return m;
    }

    static Marca Crear()
    {
        // Sprites are cached in static fields and shared by every marker.
        if (_anillo == null) _anillo = DestinoNavegacionMarcaSprite.Anillo();
        if (_punto == null) _punto = DestinoNavegacionMarcaSprite.Punto();

        GameObject go = new GameObject("_MisionMarca");

        // The drawing order comes from sortingOrder in PintarMarca, not from the order in which
        // the children are created.
        SpriteRenderer radarA = CrearSprite(go.transform, "RadarA", _anillo, 0.4f);
        SpriteRenderer radarB = CrearSprite(go.transform, "RadarB", _anillo, 0.7f);
        SpriteRenderer brillo = CrearSprite(go.transform, "Brillo", _punto, 0.45f);
        SpriteRenderer anillo = CrearSprite(go.transform, "Anillo", _anillo, 0.55f);
        SpriteRenderer punto = CrearSprite(go.transform, "Punto", _punto, 0.16f);

        return new Marca
        {
            go = go,
            anillo = anillo,
            radarA = radarA,
            radarB = radarB,
            punto = punto,
            brillo = brillo
        };
    }

    static SpriteRenderer CrearSprite(Transform padre, string nombre, Sprite spr, float escala)
    {
        GameObject h = new GameObject(nombre, typeof(SpriteRenderer));
        h.transform.SetParent(padre, false);
        h.transform.localScale = Vector3.one * escala;
        SpriteRenderer sr = h.GetComponent<SpriteRenderer>();
        sr.sprite = spr;
        return sr;
    }

    void OcultarTodas()
    {
        for (int i = 0; i < _pool.Count; i++)
        {
            if (_pool[i].go != null) _pool[i].go.SetActive(false);
        }
    }

    void OnDestroy()
    {
        if (_inst == this) _inst = null;
        // Markers are parented under map transforms rather than this object, so they must be
        // destroyed explicitly here.
        for (int i = 0; i < _pool.Count; i++)
        {
            if (_pool[i].go != null) Destroy(_pool[i].go);
        }
        _pool.Clear();
    }
}

/// <summary>Sprites para marca de destino (reutilizable por cualquier sistema).</summary>
internal static class DestinoNavegacionMarcaSprite
{
    static Sprite _anillo;
    static Sprite _punto;

    public static Sprite Anillo()
    {
        // A 64-pixel texture with a ring 7 pixels thick, built only on first use.
        if (_anillo == null) _anillo = CrearAnillo(64, 7);
        return _anillo;
    }

    public static Sprite Punto()
    {
        if (_punto == null) _punto = CrearPunto(16);
        return _punto;
    }

    static Sprite CrearAnillo(int size, int grosor)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        // For size 64 the centre is 31.5, the outer radius 30.5 and the inner radius 23.5. Pixels
        // at distances in that band are fully opaque, and all others are transparent.
        float c = (size - 1) * 0.5f;
        float radioExt = c - 1f;
        float radioInt = radioExt - grosor;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(c, c));
                float a = (d <= radioExt && d >= radioInt) ? 1f : 0f;
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        }
        tex.Apply(false, false);
        // At 96 pixels per unit the 64-pixel ring spans about 0.67 units before scaling.
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 96f);
    }

    static Sprite CrearPunto(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        float c = (size - 1) * 0.5f;
        // For size 16 the centre is 7.5 and the radius is 7, giving a solid white disc that is
        // later tinted by the renderer color.
        float radio = c - 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(c, c));
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, d <= radio ? 1f : 0f));
            }
        }
        tex.Apply(false, false);
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 96f);
    }
}
