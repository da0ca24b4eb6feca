using UnityEngine;

/// <summary>
/// Humo y fuego en barcos dañados según la fracción de vida, y la velocidad que pierden por ello
/// (jugadores y NPC). Nivel 0 sano, 1 humo, 2 fuego, 3 incendio.
/// </summary>
[DisallowMultipleComponent]
public class BarcoFuegoDanio : MonoBehaviour
{
    /// <summary>Fracción de vida por debajo de la cual empieza cada nivel (humo, fuego, incendio).</summary>
    static readonly float[] Umbrales = { 0.6f, 0.35f, 0.15f };
    static readonly float[] MultPorNivel = { 1f, 0.92f, 0.8f, 0.65f };
    static readonly float[] IntervaloPorNivel = { 0f, 0.22f, 0.12f, 0.07f };

    int _nivel;
    float _proxEmision;
    SpriteRenderer _brillo;
    SpriteRenderer _casco;

    public static BarcoFuegoDanio Asegurar(Transform barco)
    {
        if (barco == null || DedicatedServerBootstrap.EsServidorDedicado) return null;
        var f = barco.GetComponent<BarcoFuegoDanio>();
        return f != null ? f : barco.gameObject.AddComponent<BarcoFuegoDanio>();
    }

    static int NivelPorVida(int hp, int hpMax)
    {
        if (hpMax <= 0) return 0;
        float f = Mathf.Clamp01((float)hp / hpMax);
        int n = 0;
        while (n < Umbrales.Length && f < Umbrales[n]) n++;
        return n;
    }

    /// <summary>Multiplicador de velocidad: 1 con más del 60 % de vida, baja por tramos hasta 0.65.</summary>
    public static float MultVelocidadPorVida(int hp, int hpMax) => MultPorNivel[NivelPorVida(hp, hpMax)];

    public void ActualizarPorVida(int hp, int hpMax)
    {
        int n = hp > 0 ? NivelPorVida(hp, hpMax) : 0;
        // Al empezar a arder, la primera bocanada sale en el siguiente cuadro.
        if (_nivel == 0 && n > 0) _proxEmision = 0f;
        _nivel = n;
        AplicarBrillo();
    }

    public void Apagar()
    {
        _nivel = 0;
        AplicarBrillo();
    }

    SpriteRenderer Casco()
    {
        if (_casco != null) return _casco;
        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr.name.StartsWith("Fx") || sr.GetComponentInParent<Canvas>() != null) continue;
            return _casco = sr;
        }
        return null;
    }

    /// <summary>
    /// Barco a la vista (no oculto por niebla ni hundido): algún renderer suyo encendido, sin contar
    /// la UI ni los efectos "Fx…" que cuelgan de él.
    /// </summary>
    internal static bool BarcoVisible(Transform barco)
    {
        foreach (var r in barco.GetComponentsInChildren<Renderer>(false))
        {
            if (!r.enabled || r.name.StartsWith("Fx") || r.GetComponentInParent<Canvas>() != null) continue;
            return true;
        }
        return false;
    }

    void AplicarBrillo()
    {
        if (_nivel < 2)
        {
            if (_brillo != null) _brillo.enabled = false;
            return;
        }
        if (_brillo == null)
        {
            var casco = Casco();
            var go = new GameObject("FxFuegoDanio");
            go.transform.SetParent(transform, false);
            _brillo = go.AddComponent<SpriteRenderer>();
            _brillo.sprite = FxSprites.GlowSuave();
            FxSprites.CopiarCapaDesde(casco, _brillo, 2);
        }
        _brillo.color = new Color(1f, 0.45f, 0.1f, _nivel == 3 ? 0.8f : 0.55f);
        _brillo.transform.localScale = Vector3.one * (_nivel == 3 ? 1.1f : 0.7f);
        _brillo.enabled = BarcoVisible(transform);
    }

    void Update()
    {
        if (_nivel == 0 || Time.time < _proxEmision) return;
        _proxEmision = Time.time + IntervaloPorNivel[_nivel];
        bool visible = BarcoVisible(transform);
        if (_brillo != null) _brillo.enabled = _nivel >= 2 && visible;
        if (!visible) return;

        var casco = Casco();
        int capa = casco != null ? casco.sortingLayerID : 0;
        int orden = (casco != null ? casco.sortingOrder : 0) + 3;
        Vector3 p = transform.position + (Vector3)(Random.insideUnitCircle * 0.35f);
        float g = Random.Range(0.12f, 0.28f);
        FxParticulasMundo.Emitir(FxParticulasMundo.Tipo.Humo, p,
            (Vector3)(Random.insideUnitCircle * 0.1f) + Vector3.up * 0.35f,
            0.3f + 0.08f * _nivel, Random.Range(1.2f, 1.8f), new Color(g, g, g, 0.5f + 0.1f * _nivel), capa, orden);
        if (_nivel < 2) return;
        FxParticulasMundo.Emitir(FxParticulasMundo.Tipo.Llama, p, Vector3.up * 0.25f,
            Random.Range(0.25f, 0.4f) * (_nivel == 3 ? 1.3f : 1f), Random.Range(0.25f, 0.4f),
            Color.Lerp(new Color(1f, 0.9f, 0.4f, 0.9f), new Color(1f, 0.3f, 0.05f, 0.9f), Random.value), capa, orden + 1);
        if (_nivel == 3 && Random.value < 0.4f)
            FxParticulasMundo.Emitir(FxParticulasMundo.Tipo.Chispa, p,
                (Vector3)(Random.insideUnitCircle * 0.6f) + Vector3.up * 0.4f,
                Random.Range(0.08f, 0.14f), Random.Range(0.2f, 0.35f), new Color(1f, 0.75f, 0.2f, 1f), capa, orden + 2);
    }
}
