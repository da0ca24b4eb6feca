using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cortina de carga del mundo (barra + texto) y aviso "Reconectando...". Lienzo propio que
/// sobrevive al cambio de escena; mientras se ve bloquea la entrada del mapa.
/// </summary>
public static class CargaMundoUI
{
    // Tiempo mínimo que la cortina queda visible desde que apareció.
    const float MinimoVisibleSeg = 1.5f;

    static GameObject _raiz;
    static GameObject _barra;
    static Image _relleno;
    static TextMeshProUGUI _texto;
    static float _visibleDesde;

    /// <summary>La cortina muestra el aviso de reconexión (no la carga normal).</summary>
    public static bool Reconectando { get; private set; }

    /// <summary>Cortina visible: el mapa no acepta clics, teclas ni cuenta AFK.</summary>
    public static bool Bloqueando => _raiz != null && _raiz.activeSelf;

    public static void Mostrar()
    {
        Reconectando = false;
        Ver();
    }

    public static void MostrarReconectando(string mensaje = null)
    {
        Reconectando = true;
        Ver();
        _texto.text = string.IsNullOrEmpty(mensaje) ? "Reconectando..." : mensaje;
    }

    public static void Ocultar()
    {
        Reconectando = false;
        if (_raiz != null) _raiz.SetActive(false);
    }

    /// <summary>Solo actualiza barra y texto; con la cortina oculta no la vuelve a mostrar.</summary>
    public static void Progreso(float pct, string texto)
    {
        if (_raiz == null) return;
        _relleno.fillAmount = Mathf.Clamp01(pct / 100f);
        if (!string.IsNullOrEmpty(texto)) _texto.text = texto;
    }

    public static IEnumerator EsperarMinimoYOcultar()
    {
        while (Bloqueando && Time.unscaledTime - _visibleDesde < MinimoVisibleSeg)
            yield return null;
        Ocultar();
    }

    static void Ver()
    {
        Construir();
        if (!_raiz.activeSelf)
        {
            _visibleDesde = Time.unscaledTime;
            _raiz.SetActive(true);
        }
        // En reconexión no hay barra, solo el aviso.
        _barra.SetActive(!Reconectando);
    }

    static void Construir()
    {
        if (_raiz != null) return;

        _raiz = new GameObject("CargaMundoCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        _raiz.layer = 5;
        Object.DontDestroyOnLoad(_raiz);
        Canvas canvas = _raiz.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Por encima de todo menos el bloqueo de actualización (32000).
        canvas.sortingOrder = 31000;
        UiResponsive.AplicarScaler(_raiz.GetComponent<CanvasScaler>());

        // Fondo opaco a pantalla completa: recibe los clics para que no lleguen al juego.
        Image fondo = Crear("Fondo", _raiz.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).AddComponent<Image>();
        fondo.color = new Color(0.03f, 0.05f, 0.08f, 1f);
        fondo.raycastTarget = true;

        _barra = Crear("Barra", _raiz.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -20f), new Vector2(720f, 24f));
        Image barraImg = _barra.AddComponent<Image>();
        barraImg.color = new Color(0.15f, 0.17f, 0.2f, 1f);
        barraImg.raycastTarget = false;

        _relleno = Crear("Relleno", _barra.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).AddComponent<Image>();
        Texture2D blanca = Texture2D.whiteTexture;
        _relleno.sprite = Sprite.Create(blanca, new Rect(0, 0, blanca.width, blanca.height), new Vector2(0.5f, 0.5f), 100f);
        _relleno.type = Image.Type.Filled;
        _relleno.fillMethod = Image.FillMethod.Horizontal;
        _relleno.fillOrigin = 0;
        _relleno.fillAmount = 0f;
        _relleno.color = new Color(0.95f, 0.75f, 0.25f, 1f);
        _relleno.raycastTarget = false;

        _texto = Crear("Texto", _raiz.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 30f), new Vector2(1000f, 50f)).AddComponent<TextMeshProUGUI>();
        _texto.fontSize = 30f;
        _texto.color = Color.white;
        _texto.alignment = TextAlignmentOptions.Center;
        _texto.raycastTarget = false;

        _raiz.SetActive(false);
    }

    static GameObject Crear(string nombre, Transform padre, Vector2 anclaMin, Vector2 anclaMax, Vector2 pos, Vector2 tam)
    {
        GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer));
        go.layer = 5;
        go.transform.SetParent(padre, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = anclaMin;
        rt.anchorMax = anclaMax;
        rt.anchoredPosition = pos;
        rt.sizeDelta = tam;
        return go;
    }
}
