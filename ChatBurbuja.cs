/*
 * Shows a short-lived text bubble above a player's ship. A static entry point finds the ship for a
 * user id, or falls back to the local ship, then adds or reuses a ChatBurbuja component on it.
 * Each message finds or creates a world-space canvas child holding one TextMeshPro label, shows
 * it, and sets an expiry three seconds of unscaled time ahead. LateUpdate hides the canvas once
 * that time passes, and until then keeps its offset, rotation and scale fixed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Globo de texto sobre el barco al usar el chat.
/// </summary>
public class ChatBurbuja : MonoBehaviour
{
    private TextMeshProUGUI _tmp;
    private GameObject _canvasGo;
    private float _hasta;

    public static void MostrarDeUsuario(int idUsuario, string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return;
        var barco = BarcoDeUsuario(idUsuario);
        if (barco != null)
            MostrarEn(barco, texto);
    }

    /// <summary>
    /// Tries three sources in order: Mirror's local player, JugadorDatos.localJugador, then the
    /// first listed player flagged isLocalPlayer. Returns null if none match.
    /// </summary>
    public static GameObject BarcoLocal()
    {
        if (Mirror.NetworkClient.localPlayer != null)
            return Mirror.NetworkClient.localPlayer.gameObject;
        if (JugadorDatos.localJugador != null)
            return JugadorDatos.localJugador.gameObject;
        if (JugadorDatos.todosLosJugadores != null)
        {
            for (int i = 0; i < JugadorDatos.todosLosJugadores.Count; i++)
            {
                JugadorDatos j = JugadorDatos.todosLosJugadores[i];
                if (j != null && j.isLocalPlayer)
                    return j.gameObject;
            }
        }
        return null;
    }

    /// <summary>
    /// For a positive id, the first listed player with that idUsuario wins. Otherwise the local
    /// ship is returned when the id is zero or negative, or when the local ship's own id matches.
    /// For example, id 0 gives the local ship, while id 7 missing from the list with a local id of
    /// 3 gives null.
    /// </summary>
    private static GameObject BarcoDeUsuario(int idUsuario)
    {
        if (idUsuario > 0 && JugadorDatos.todosLosJugadores != null)
        {
            for (int i = 0; i < JugadorDatos.todosLosJugadores.Count; i++)
            {
                var j = JugadorDatos.todosLosJugadores[i];
                if (j != null && j.idUsuario == idUsuario)
                    return j.gameObject;
            }
        }
        var local = BarcoLocal();
        if (local == null) return null;
        var datos = local.GetComponent<JugadorDatos>();
        if (idUsuario <= 0 || (datos != null && datos.idUsuario == idUsuario))
            return local;
        return null;
    }

    public static void MostrarEn(GameObject barco, string texto)
    {
        if (barco == null || string.IsNullOrWhiteSpace(texto)) return;
        // Each ship has one bubble component, so a new message replaces the text and restarts the
        // timer.
        var burbuja = barco.GetComponent<ChatBurbuja>();
        if (burbuja == null)
            burbuja = barco.AddComponent<ChatBurbuja>();
        burbuja.Pintar(texto);
    }

    /// <summary>
    /// Children named ChatBurbujaWorld and Txt are reused if they exist, so calling this on every
    /// message never stacks canvases, but every canvas and text setting is applied again each time.
    /// </summary>
    private void AsegurarCanvas()
    {
        Transform ex = transform.Find("ChatBurbujaWorld");
        _canvasGo = ex != null ? ex.gameObject : null;
        if (_canvasGo == null)
        {
            _canvasGo = new GameObject("ChatBurbujaWorld", typeof(RectTransform),
                typeof(Canvas), typeof(CanvasScaler));
            _canvasGo.transform.SetParent(transform, false);
        }
        _canvasGo.transform.localPosition = new Vector3(0f, 2.6f, 0f);
        _canvasGo.transform.localRotation = Quaternion.identity;
        // At 0.02 scale, the 360 by 72 rect covers about 7.2 by 1.44 world units, placed 2.6 units
        // above the ship.
        _canvasGo.transform.localScale = Vector3.one * 0.02f;

        var cv = _canvasGo.GetComponent<Canvas>();
        cv.renderMode = RenderMode.WorldSpace;
        cv.worldCamera = Camera.main;
        cv.overrideSorting = true;
        cv.sortingOrder = 220;
        cv.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1
            | AdditionalCanvasShaderChannels.Normal
            | AdditionalCanvasShaderChannels.Tangent;
        // When the ship has a sprite, the canvas moves to that sprite's sorting layer, 40 orders
        // above it, in place of the fixed 220.
        var spBarco = GetComponentInChildren<SpriteRenderer>();
        if (spBarco != null)
        {
            cv.sortingLayerID = spBarco.sortingLayerID;
            cv.sortingOrder = spBarco.sortingOrder + 40;
        }

        var rt = _canvasGo.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(360f, 72f);

        Transform tx = _canvasGo.transform.Find("Txt");
        var txGo = tx != null ? tx.gameObject : null;
        if (txGo == null)
        {
            txGo = new GameObject("Txt", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            txGo.transform.SetParent(_canvasGo.transform, false);
        }
        _tmp = txGo.GetComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null)
            _tmp.font = TMP_Settings.defaultFontAsset;
        _tmp.alignment = TextAlignmentOptions.Center;
        _tmp.fontSize = 22f;
        _tmp.fontStyle = FontStyles.Bold;
        _tmp.color = new Color(1f, 0.92f, 0.28f, 1f);
        _tmp.faceColor = _tmp.color;
        _tmp.outlineWidth = 0.22f;
        _tmp.outlineColor = new Color(0.05f, 0.04f, 0.02f, 1f);
        _tmp.textWrappingMode = TextWrappingModes.Normal;
        _tmp.overflowMode = TextOverflowModes.Overflow;
        _tmp.raycastTarget = false;
        var r = _tmp.rectTransform;
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = Vector2.zero;
        r.offsetMax = Vector2.zero;
    }

    private void Pintar(string texto)
    {
        AsegurarCanvas();
        _tmp.fontSize = 22f;
        _tmp.text = texto ?? "";
        _tmp.ForceMeshUpdate();
        _canvasGo.SetActive(true);
        // Unscaled time keeps the three-second lifetime running even when Time.timeScale is
        // changed or zero.
        _hasta = Time.unscaledTime + 3f;
    }

    private void LateUpdate()
    {
        if (_canvasGo == null || !_canvasGo.activeSelf)
            return;
        if (Time.unscaledTime > _hasta)
        {
            _canvasGo.SetActive(false);
            return;
        }
        var cv = _canvasGo.GetComponent<Canvas>();
        // Camera.main can be null when the canvas is built, so the camera is assigned here once
        // one exists.
        if (cv != null && cv.worldCamera == null && Camera.main != null)
            cv.worldCamera = Camera.main;
        _canvasGo.transform.localPosition = new Vector3(0f, 2.6f, 0f);
        _canvasGo.transform.localRotation = Quaternion.identity;
        _canvasGo.transform.localScale = Vector3.one * 0.02f;
    }
}
