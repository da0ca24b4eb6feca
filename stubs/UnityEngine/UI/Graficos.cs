// Stand-in for UnityEngine.UI graphics: Graphic, Image, RawImage, masks, effects (data only), CanvasScaler (real scale) and GraphicRaycaster (real hit test).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color tinte = Color.white;
        public virtual Color color { get => tinte; set => tinte = value; }
        public bool raycastTarget { get; set; } = true;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform as RectTransform;

        // Hit test as Unity's: inside the rect, inside every enclosing mask, no enclosing group blocking raycasts.
        internal bool Toca(Vector2 punto, Camera cam)
        {
            if (!RectTransformUtility.RectangleContainsScreenPoint(rectTransform, punto, cam)) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var m = t.GetComponent<Mask>(); var m2 = t.GetComponent<RectMask2D>();
                if (((m != null && m.enabled) || (m2 != null && m2.enabled)) && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, punto, cam)) return false;
            }
            return CanvasGroup.Permite(transform, g => g.blocksRaycasts);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        float relleno = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get => relleno; set => relleno = Mathf.Clamp01(value); }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour { }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // Sets the root canvas' scaleFactor from the screen size; the canvas calls it when it updates.
        internal void Aplicar(Canvas cv)
        {
            float f = scaleFactor;
            // ConstantPhysicalSize has no case here and keeps the stored scaleFactor, whereas
            // Unity derives the factor from the screen's DPI.
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize && referenceResolution.x > 0 && referenceResolution.y > 0)
            {
                float rx = Screen.width / referenceResolution.x, ry = Screen.height / referenceResolution.y;
                f = screenMatchMode == ScreenMatchMode.Expand ? Mathf.Min(rx, ry)
                  : screenMatchMode == ScreenMatchMode.Shrink ? Mathf.Max(rx, ry)
                  : (float)System.Math.Exp(Mathf.Lerp(Mathf.Log(rx), Mathf.Log(ry), matchWidthOrHeight));
            }
            cv.scaleFactor = f;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        /// <summary>
        /// This value is stored only and Raycast never reads it, so graphics facing away from the
        /// camera are still hit. Unity skips them when this is true.
        /// </summary>
        public bool ignoreReversedGraphics { get; set; } = true;
        public override Camera eventCamera
        {
            get
            {
                var cv = GetComponent<Canvas>();
                if (cv == null || cv.renderMode == RenderMode.ScreenSpaceOverlay || (cv.renderMode == RenderMode.ScreenSpaceCamera && cv.worldCamera == null)) return null;
                return cv.worldCamera != null ? cv.worldCamera : Camera.main;
            }
        }

        // Only the graphics whose nearest canvas is this one, as Unity's graphic registry: nested canvases need their own raycaster.
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var cv = GetComponent<Canvas>();
            if (cv == null || !cv.isActiveAndEnabled) return;
            Camera cam = eventCamera;
            int profundidad = 0;
            foreach (var g in GetComponentsInChildren<Graphic>())
            {
                profundidad++;
                if (!g.raycastTarget || !g.IsActive() || g.canvas != cv || !g.Toca(eventData.position, cam)) continue;
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, sortingOrder = cv.OrdenEfectivo, depth = profundidad });
            }
        }
    }
}
