using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Partículas de mundo (humo, vapor, estela, llama, chispas) hechas con SpriteRenderers de un pool
/// que mueve y desvanece un único corredor. Solo cliente.
/// </summary>
public static class FxParticulasMundo
{
    public enum Tipo { Humo, VaporDenso, HumoCorto, RastroFino, Llama, Chispa }

    /// <summary>Tope de partículas vivas; pasado el tope, las nuevas se descartan.</summary>
    const int MaxVivas = 300;
    static Corredor _corredor;

    public static int CapaPorNombre(string sortingLayer) =>
        string.IsNullOrEmpty(sortingLayer) ? 0 : SortingLayer.NameToID(sortingLayer);

    /// <summary>
    /// Una partícula en <paramref name="pos"/> que avanza con <paramref name="vel"/> (frenada según
    /// el tipo), crece o encoge desde <paramref name="tamano"/> y se apaga en <paramref name="vida"/> s.
    /// </summary>
    public static void Emitir(Tipo tipo, Vector3 pos, Vector3 vel, float tamano, float vida, Color color,
        int sortingLayerId, int sortingOrder)
    {
        if (DedicatedServerBootstrap.EsServidorDedicado || vida <= 0f || tamano <= 0f) return;
        if (_corredor == null)
        {
            var go = new GameObject("FxParticulasMundo");
            Object.DontDestroyOnLoad(go);
            _corredor = go.AddComponent<Corredor>();
        }
        _corredor.Emitir(tipo, pos, vel, tamano, vida, color, sortingLayerId, sortingOrder);
    }

    static Sprite SpriteDe(Tipo t)
    {
        switch (t)
        {
            case Tipo.RastroFino: return FxSprites.SoftDot();
            case Tipo.Llama: return FxSprites.GlowSuave();
            case Tipo.Chispa: return FxSprites.ChispaEstrella();
            default: return FxSprites.HumoNube();
        }
    }

    /// <summary>Escala final relativa a la inicial: el humo se abre, la llama y la chispa se apagan encogiendo.</summary>
    static float CrecimientoDe(Tipo t)
    {
        switch (t)
        {
            case Tipo.Humo: return 2.2f;
            case Tipo.VaporDenso: return 2.6f;
            case Tipo.HumoCorto: return 1.6f;
            case Tipo.RastroFino: return 0.4f;
            case Tipo.Llama: return 0.35f;
            default: return 0.2f;
        }
    }

    /// <summary>Fracción de la velocidad que queda tras un segundo.</summary>
    static float FrenoDe(Tipo t) => t == Tipo.Chispa ? 0.5f : t == Tipo.Llama || t == Tipo.RastroFino ? 0.3f : 0.45f;

    sealed class Particula
    {
        public SpriteRenderer sr;
        public Tipo tipo;
        public Vector3 vel;
        public Color color;
        public float tam, vida, t, giro;
        public bool humo;
    }

    sealed class Corredor : MonoBehaviour
    {
        readonly List<Particula> _vivas = new List<Particula>();
        readonly Stack<Particula> _libres = new Stack<Particula>();

        public void Emitir(Tipo tipo, Vector3 pos, Vector3 vel, float tamano, float vida, Color color, int capa, int orden)
        {
            if (_vivas.Count >= MaxVivas) return;
            Particula p = _libres.Count > 0 ? _libres.Pop() : null;
            if (p == null || p.sr == null)
            {
                var go = new GameObject("FxParticula");
                go.transform.SetParent(transform, false);
                p = new Particula { sr = go.AddComponent<SpriteRenderer>() };
            }
            p.tipo = tipo; p.vel = vel; p.color = color; p.tam = tamano; p.vida = vida; p.t = 0f;
            bool humo = tipo == Tipo.Humo || tipo == Tipo.VaporDenso || tipo == Tipo.HumoCorto;
            p.humo = humo;
            p.giro = humo ? Random.Range(-40f, 40f) : 0f;
            var tr = p.sr.transform;
            tr.position = pos;
            tr.rotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            tr.localScale = Vector3.one * tamano;
            p.sr.sprite = SpriteDe(tipo);
            p.sr.sortingLayerID = capa;
            p.sr.sortingOrder = orden;
            // El humo entra desde transparente; el resto nace con su alfa.
            p.sr.color = humo ? new Color(color.r, color.g, color.b, 0f) : color;
            p.sr.gameObject.SetActive(true);
            _vivas.Add(p);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            for (int i = _vivas.Count - 1; i >= 0; i--)
            {
                Particula p = _vivas[i];
                p.t += dt;
                if (p.sr == null || p.t >= p.vida)
                {
                    _vivas.RemoveAt(i);
                    if (p.sr != null) { p.sr.gameObject.SetActive(false); _libres.Push(p); }
                    continue;
                }
                float k = p.t / p.vida;
                p.vel *= Mathf.Pow(FrenoDe(p.tipo), dt);
                var tr = p.sr.transform;
                tr.position += p.vel * dt;
                if (p.humo) tr.Rotate(0f, 0f, p.giro * dt);
                tr.localScale = Vector3.one * (p.tam * Mathf.Lerp(1f, CrecimientoDe(p.tipo), k));
                // Humo: sube en el primer 15 % de la vida y se apaga después; lo demás se apaga lineal.
                float a = p.humo ? Mathf.Min(k / 0.15f, (1f - k) / 0.85f) : 1f - k;
                Color c = p.color; c.a *= Mathf.Clamp01(a);
                p.sr.color = c;
            }
        }
    }
}
