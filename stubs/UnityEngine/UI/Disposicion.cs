// Stand-in for UnityEngine.UI layout components: layout groups, LayoutElement, ContentSizeFitter, LayoutRebuilder (values stored;
// a horizontal or vertical group places the children whose size it does not control, each frame as Unity's layout pass does).
using System;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract int Eje { get; }

        // The engine stand-in calls it on active, enabled groups each frame, as Unity's layout pass runs before drawing.
        void LateUpdate() => Disponer();

        // Unity's placement of children that keep their own size (sizeDelta): in a row along the group's axis, spacing
        // apart, the row aligned by childAlignment inside the padding; centred (or aligned) across it. Anchors go top-left.
        // Sizes the group controls need preferred sizes (text measuring), which this stand-in does not compute: left as they are.
        void Disponer()
        {
            if (!(transform is RectTransform rt)) return;
            var hijos = Enumerable.Range(0, rt.childCount).Select(rt.GetChild).OfType<RectTransform>()
                .Where(h => h.gameObject.activeSelf && !(h.GetComponent<LayoutElement>()?.ignoreLayout ?? false)).ToList();
            for (int eje = 0; eje < 2; eje++)
            {
                if (eje == 0 ? childControlWidth : childControlHeight) continue;
                float alineacion = (eje == 0 ? (int)childAlignment % 3 : (int)childAlignment / 3) * 0.5f;
                float inicio = eje == 0 ? padding.left : padding.top, libre = rt.rect.size[eje] - (eje == 0 ? padding.horizontal : padding.vertical);
                float fila = hijos.Sum(h => h.sizeDelta[eje]) + spacing * Math.Max(0, hijos.Count - 1);
                float pos = inicio + Math.Max(0f, libre - fila) * alineacion;
                foreach (var h in hijos)
                {
                    float tam = h.sizeDelta[eje], p = eje == Eje ? pos : inicio + (libre - tam) * alineacion;
                    h.anchorMin = h.anchorMax = Vector2.up;
                    Vector2 a = h.anchoredPosition;
                    a[eje] = eje == 0 ? p + tam * h.pivot.x : -p - tam * (1f - h.pivot.y);
                    h.anchoredPosition = a;
                    if (eje == Eje) pos += tam + spacing;
                }
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Eje => 0; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int Eje => 1; }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
