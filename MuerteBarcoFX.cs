using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// FX de muerte del barco y números flotantes de daño/cura:
/// - La explosión es un sprite en el mundo, en la capa "Objects" con order 120.
/// - Los números de daño/cura salen sobre la cabeza de quien los recibe,
///   en un Canvas Overlay screen-space, siguiendo la posición del mundo
///   mientras suben y se desvanecen.
/// </summary>
public static class MuerteBarcoFX
{
    private const string RutaExplosion = "Vfx/explosion";
    private const string CapaUiBarcos = "Objects";
    private static Sprite _explosion;
    private static bool _buscado;

    /// <summary>Estallido al destruir el barco: crece un poco y se desvanece
    /// en la posición indicada.</summary>
    public static void SpawnExplosion(Vector3 mundo, string mapa = null)
    {
        if (!AplicacionClienteActiva()) return;
        if (!MismoMapaQueLocal(mapa)) return;
        var spr = ExplosionSprite();
        var go = new GameObject("ExplosionHundimiento");
        // Only x and y come from the world point; z is fixed at -1.
        go.transform.position = new Vector3(mundo.x, mundo.y, -1f);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = spr;
        AplicarCapaUi(sr, 120);
        sr.color = Color.white;
        go.transform.localScale = Vector3.one * 0.14f;
        var anim = go.AddComponent<ExplosionHundimientoAnim>();
        anim.Iniciar(0.14f);
        // The 0.7 s lifetime outlasts the 0.5 s animation.
        Object.Destroy(go, 0.7f);
    }

    /// <summary>
    /// Número flotante de daño/cura anclado a una posición del mundo (cabeza del
    /// target). Se renderiza en un Canvas Overlay screen-space con sortingOrder
    /// alto. Cada número sube ~48 px y se desvanece en ~1.3s.
    /// </summary>
    public static void SpawnTextoDanio(
        Vector3 mundoBase,
        int cantidad,
        Color color,
        float fontSize = 22f,
        bool esCura = false,
        string mapa = null,
        int bonoDueñoUsuarioId = 0)
    {
        if (!AplicacionClienteActiva()) return;
        // Zero or negative amounts produce nothing, so a heal is signalled only through esCura.
        if (cantidad <= 0) return;
        if (!MismoMapaQueLocal(mapa)) return;
        if (MapaRutas.DebeOcultarPorPrivacidadBono(mapa, bonoDueñoUsuarioId)) return;
        // The number is placed 1.2 world units above the given base point.
        var mundo = mundoBase + Vector3.up * 1.2f; // sobre la cabeza del target

        // Canvas Overlay screen-space a pantalla completa, sin raycast.
        var rootGo = new GameObject("TextoDanioFlotante", typeof(RectTransform));
        var rootRt = rootGo.GetComponent<RectTransform>();
        rootRt.anchorMin = Vector2.zero;
        rootRt.anchorMax = Vector2.one;
        rootRt.offsetMin = Vector2.zero;
        rootRt.offsetMax = Vector2.zero;
        var canvas = rootGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high order keeps these numbers above other overlay canvases with a lower order.
        canvas.sortingOrder = 320;
        var scaler = rootGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A value of 0.5 weighs width and height equally when scaling from 1920x1080.
        scaler.matchWidthOrHeight = 0.5f;
        var ray = rootGo.AddComponent<GraphicRaycaster>();
        ray.enabled = false; // sin raycast: clicks pasan a la escena
        // Arranca en alpha 0: se hace visible cuando la animación ya lo posicionó.
        var rootCg = rootGo.AddComponent<CanvasGroup>();
        rootCg.alpha = 0f;
        rootCg.blocksRaycasts = false;
        rootCg.interactable = false;

        // TextMeshProUGUI hijo del canvas (UI nativa).
        var txtHolder = new GameObject(
            "T",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(TextMeshProUGUI));
        txtHolder.transform.SetParent(rootGo.transform, false);
        var rtT = txtHolder.GetComponent<RectTransform>();
        rtT.sizeDelta = new Vector2(300f, 64f);
        rtT.anchorMin = rtT.anchorMax = new Vector2(0.5f, 0.5f);
        rtT.pivot = new Vector2(0.5f, 0.5f);
        var tmp = txtHolder.GetComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null)
            tmp.font = TMP_Settings.defaultFontAsset;
        // N0 uses the current culture's grouping, so 12345 shows as "12,345" under en-US.
        string num = cantidad.ToString("N0");
        tmp.text = esCura ? "+" + num : num;
        tmp.color = color;
        tmp.faceColor = color;
        // Tamaño acotado para que no estorbe (cap 34).
        float face = Mathf.Clamp(fontSize, 20f, 34f);
        // Explicit inputs above 36 cap at 32 and those above 30 at 28, so 40 gives 32, 32 gives
        // 28, 25 stays 25 and 10 is raised to 20.
        if (fontSize > 36f) face = 32f;
        else if (fontSize > 30f) face = 28f;
        tmp.fontSize = face;
        tmp.fontStyle = FontStyles.Bold;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.raycastTarget = false;
        // Borde oscuro para que el número se lea sobre cualquier fondo.
        tmp.outlineWidth = 0.22f;
        tmp.outlineColor = new Color(0.04f, 0.02f, 0.02f, 0.95f);

        var anim = rootGo.AddComponent<TextoDanioFlotanteAnim>();
        anim.Iniciar(mundo, rtT, rootRt, rootCg);
        // The lifetime of 1.6 s leaves a margin after the 1.3 s fade.
        Object.Destroy(rootGo, 1.6f);
    }

    private static bool AplicacionClienteActiva()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return false;
        return true;
    }

    private static bool MismoMapaQueLocal(string mapaFx)
    {
        var local = JugadorDatos.localJugador;
        // With no local player yet, or no map resolved, every effect is shown.
        if (local == null) return true;
        string lo = local.MapaEfectivo();
        if (string.IsNullOrEmpty(lo)) return true;
        // With a known local map, an effect with no map is hidden rather than shown everywhere.
        if (string.IsNullOrEmpty(mapaFx)) return false;
        return MapaRutas.MismoCodigo(lo, mapaFx);
    }

    /// <summary>Fuerza el sortingLayer de barcos y un order alto en el
    /// SpriteRenderer del efecto (ignora el error si la capa no existe).</summary>
    private static void AplicarCapaUi(SpriteRenderer sr, int order)
    {
        if (sr == null) return;
        // If the layer is missing, the exception is swallowed and the sorting order is still
        // applied.
        try { sr.sortingLayerName = CapaUiBarcos; } catch { }
        sr.sortingOrder = order;
    }

    private static Sprite ExplosionSprite()
    {
        // The resource lookup runs only once; later calls reuse the cached sprite or fall back to
        // the glow without loading again.
        if (_buscado) return _explosion != null ? _explosion : FxSprites.GlowSuave();
        _buscado = true;
        var all = Resources.LoadAll<Sprite>(RutaExplosion);
        // LoadAll comes first so a sliced sheet at this path yields its first sub-sprite; a single
        // Sprite asset is tried next.
        if (all != null && all.Length > 0) _explosion = all[0];
        if (_explosion == null) _explosion = Resources.Load<Sprite>(RutaExplosion);
        return _explosion != null ? _explosion : FxSprites.GlowSuave();
    }
}

/// <summary>Explosión que crece un poco mientras se desvanece.</summary>
[DisallowMultipleComponent]
public class ExplosionHundimientoAnim : MonoBehaviour
{
    private float _t;
    private float _escalaFin = 0.14f;
    private SpriteRenderer _sr;

    public void Iniciar(float escalaFin)
    {
        // The lower bound keeps the sprite from collapsing to zero or a negative scale.
        _escalaFin = Mathf.Max(0.005f, escalaFin);
        _sr = GetComponent<SpriteRenderer>();
    }

    private void Update()
    {
        _t += Time.deltaTime;
        float k = Mathf.Clamp01(_t / 0.50f);
        // Ease-out: at k = 0.5 the ease is already 0.75, so most of the growth happens early.
        float ease = 1f - (1f - k) * (1f - k);
        // The scale grows 12%, from 0.14 to about 0.157 with the value used by SpawnExplosion.
        transform.localScale = Vector3.one * Mathf.Lerp(_escalaFin, _escalaFin * 1.12f, ease);
        if (_sr != null)
        {
            var c = _sr.color;
            // Alpha holds at 1 until k is 0.15 (0.075 s) and reaches 0 at 0.5 s, before the object
            // is destroyed at 0.7 s.
            c.a = Mathf.Lerp(1f, 0f, Mathf.SmoothStep(0.15f, 1f, k));
            _sr.color = c;
        }
    }
}

/// <summary>Número flotante anclado a una posición del mundo: sube y se
/// desvanece. LateUpdate convierte el mundo en pantalla y fija el rect.</summary>
[DisallowMultipleComponent]
public class TextoDanioFlotanteAnim : MonoBehaviour
{
    private float _t;
    private Vector3 _mundo;
    private RectTransform _rt;
    private RectTransform _canvasRt;
    private CanvasGroup _cg;
    private bool _anclado;

    public void Iniciar(Vector3 mundo, RectTransform rt, RectTransform canvasRt, CanvasGroup cg)
    {
        _mundo = mundo;
        _rt = rt;
        _canvasRt = canvasRt;
        _cg = cg;
        _anclado = false;
        // Arrancamos transparentes y pasamos a 1 en el primer LateUpdate
        // que posiciona el número.
        if (_cg != null) _cg.alpha = 0f;
    }

    private void LateUpdate()
    {
        var cam = Camera.main;
        if (cam == null || _rt == null) return;
        // En Overlay screen-space, RectTransform.position es directo en píxeles.
        // z negativo = detrás de la cámara: no actualizar.
        Vector3 sp = cam.WorldToScreenPoint(_mundo);
        // While the point is behind the camera, the timer does not advance, but the Destroy at 1.6
        // s still runs.
        if (sp.z < 0f) return;
        // The clock starts on the first frame that can place the number, not at spawn.
        _t += Time.deltaTime;
        float k = Mathf.Clamp01(_t / 1.30f);
        float ease = 1f - (1f - k) * (1f - k);
        // The rise is added in screen pixels after projection, so it stays 48 px whatever the
        // camera zoom.
        sp.y += Mathf.Lerp(0f, 48f, ease);
        _rt.position = sp;
        // Primera posición: alpha 1. Fade-out a partir de 0.55.
        if (!_anclado)
        {
            _anclado = true;
            if (_cg != null) _cg.alpha = 1f;
        }
        var tmp = _rt.GetComponent<TMPro.TextMeshProUGUI>();
        if (tmp != null)
        {
            var c = tmp.color;
            // Opaque until k is 0.55 (about 0.72 s), then linear to 0 at 1.3 s; for example, k =
            // 0.775 gives alpha 0.5.
            c.a = k < 0.55f ? 1f : Mathf.Lerp(1f, 0f, (k - 0.55f) / 0.45f);
            if (_cg != null && _anclado) _cg.alpha = c.a; // CanvasGroup manda
            else
            {
                tmp.color = c;
                tmp.faceColor = c;
            }
        }
    }
}
