/*
 * Shows one reusable navigation-destination marker, a pulsing ring over a dot, at a map point.
 * Mostrar builds the marker on first use and later only reparents, moves and reactivates it.
 * OcultarSiLlego hides it once a passed position comes within 0.6 units of it.
 */
using UnityEngine;

/// <summary>Marca del destino de la navegación por clic: anillo que late y punto; se oculta al llegar el barco.</summary>
public static class DestinoNavegacionMarca
{
    const float RadioLlegada = 0.6f;
    const int Orden = 240;
    static GameObject _marca;

    public static void Mostrar(Vector2 pos, Transform padreMapa)
    {
        if (_marca == null)
        {
            _marca = new GameObject("DestinoNavegacionMarca");
            // The ring sorts at 240 and the dot at 241, so the dot is drawn on top.
            Capa("Anillo", DestinoNavegacionMarcaSprite.Anillo(), new Color(1f, 0.92f, 0.45f, 0.9f), Orden).AddComponent<Latido>();
            Capa("Punto", DestinoNavegacionMarcaSprite.Punto(), new Color(1f, 0.95f, 0.35f, 1f), Orden + 1);
        }
        // Hija del mapa: se apaga con él al cambiar de mapa.
        _marca.transform.SetParent(padreMapa, true);
        _marca.transform.position = new Vector3(pos.x, pos.y, 0f);
        _marca.SetActive(true);
    }

    public static void Ocultar()
    {
        if (_marca != null) _marca.SetActive(false);
    }

    public static void OcultarSiLlego(Vector3 posBarco)
    {
        if (_marca == null || !_marca.activeSelf) return;
        // Comparing squared distances avoids a square root: 0.36 or less counts as arrival, and z
        // is ignored.
        if (((Vector2)posBarco - (Vector2)_marca.transform.position).sqrMagnitude <= RadioLlegada * RadioLlegada)
            _marca.SetActive(false);
    }

    static GameObject Capa(string nombre, Sprite sprite, Color color, int orden)
    {
        var go = new GameObject(nombre, typeof(SpriteRenderer));
        go.transform.SetParent(_marca.transform, false);
        var sr = go.GetComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.color = color;
        sr.sortingOrder = orden;
        return go;
    }

    class Latido : MonoBehaviour
    {
        /// <summary>
        /// Scale swings between 0.82 and 1.18, about 0.8 pulses per second, and keeps pulsing while
        /// time is paused.
        /// </summary>
        void Update() => transform.localScale = Vector3.one * (1f + 0.18f * Mathf.Sin(Time.unscaledTime * 5f));
    }
}
