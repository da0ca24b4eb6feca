// Stand-in for UnityEngine's UI module: Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility (real screen/local math), RectOffset and UI enums.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        float escala = 1f;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Camera worldCamera { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public float scaleFactor { get => escala; set => escala = Mathf.Max(value, 0.0001f); }
        public bool isRootCanvas => Padre() == null;
        public Canvas rootCanvas { get { var c = this; for (var p = Padre(); p != null; p = p.Padre()) c = p; return c; } }

        Canvas Padre() => transform.parent != null ? transform.parent.GetComponentInParent<Canvas>(true) : null;
        // Order used to stack canvases for raycasts: a nested canvas without overrideSorting draws with its root.
        internal int OrdenEfectivo => isRootCanvas || overrideSorting ? sortingOrder : Padre().OrdenEfectivo;

        // A root screen-space canvas covers the screen (its units times scaleFactor are screen pixels); like Unity,
        // that is applied at the canvas update (here: the start of each frame), not when the component is added.
        static Canvas() => Motor.AntesDelCuadro += ForceUpdateCanvases;
        internal void Ajustar()
        {
            if (!isRootCanvas || renderMode == RenderMode.WorldSpace || !(transform is RectTransform rt)) return;
            var escalador = GetComponent<UI.CanvasScaler>();
            if (escalador != null && escalador.enabled) escalador.Aplicar(this);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / escala, Screen.height / escala);
            rt.localScale = new Vector3(escala, escala, escala);
            rt.rotation = Quaternion.identity;
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        /// <summary>
        /// In this stub this only re-fits each root screen-space canvas to the screen, while
        /// Unity's ForceUpdateCanvases also raises the canvas update event that rebuilds layout and
        /// graphics.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var c in FindObjectsByType<Canvas>(FindObjectsSortMode.None)) c.Ajustar();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float alfa = 1f;
        public float alpha { get => alfa; set => alfa = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        // True when every enabled group from t upwards passes the test.
        internal static bool Permite(Transform t, Func<CanvasGroup, bool> prueba)
        {
            // There is no ignoreParentGroups here, so every enabled group up to the root is
            // tested, whereas in Unity a group with ignoreParentGroups set ends the walk upwards.
            for (; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>()) if (g.enabled && !prueba(g)) return false;
            return true;
        }
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's CanvasRenderer, which has members such as SetColor,
    /// SetAlpha and cull.
    /// </summary>
    public sealed class CanvasRenderer : Component { }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        // The screen point as a ray (along +z without camera, as for an overlay canvas) hitting the rect's plane.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 origen = new Vector3(screenPoint.x, screenPoint.y, 0f), dir = Vector3.forward;
            if (cam != null)
            {
                origen = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
                dir = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 1f)) - origen;
            }
            Vector3 normal = rect.rotation * Vector3.forward;
            float den = Vector3.Dot(dir, normal);
            if (Mathf.Abs(den) < 1e-6f) return false;
            worldPoint = origen + dir * (Vector3.Dot(rect.position - origen, normal) / den);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var w)) return false;
            localPoint = rect.InverseTransformPoint(w);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);
    }
}
