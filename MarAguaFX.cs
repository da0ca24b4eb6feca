using UnityEngine;

/// <summary>Agua animada: el tinte de las capas "Mar" de un mapa sube y baja despacio alrededor de su color.</summary>
public static class MarAguaFX
{
    public static void AplicarEnMapa(Transform mapa)
    {
        if (mapa == null || DedicatedServerBootstrap.EsServidorDedicado) return;
        foreach (SpriteRenderer sr in mapa.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null || (sr.gameObject.name != "Mar" && !sr.CompareTag("Mar"))) continue;
            if (sr.GetComponent<Oleaje>() == null) sr.gameObject.AddComponent<Oleaje>();
        }
    }

    /// <summary>Brillo del oleaje; si otro código cambia el color (tipo de mar, sprite), ese pasa a ser la base.</summary>
    public class Oleaje : MonoBehaviour
    {
        SpriteRenderer _sr;
        Color _base, _escrito;
        float _fase;

        void Awake()
        {
            _sr = GetComponent<SpriteRenderer>();
            _base = _escrito = _sr.color;
            _fase = Random.value * 6.28f;
        }

        void Update()
        {
            if (_sr == null) return;
            if (_sr.color != _escrito) _base = _sr.color;
            float f = 1f + 0.05f * Mathf.Sin(Time.time * 0.9f + _fase);
            _escrito = new Color(Mathf.Clamp01(_base.r * f), Mathf.Clamp01(_base.g * f), Mathf.Clamp01(_base.b * f), _base.a);
            _sr.color = _escrito;
        }
    }
}
