// Stand-in for TextMesh Pro text: TMP_Text, TextMeshProUGUI, TextMeshPro, font asset, settings and enums (no glyphs drawn; preferred size estimated).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Settings : ScriptableObject
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string texto = "";
        public virtual string text { get => texto; set => texto = value ?? ""; }
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Material fontSharedMaterial { get; set; }
        /// <summary>
        /// Empty here; TextMesh Pro rebuilds the text mesh at once on this call.
        /// </summary>
        public void ForceMeshUpdate() { }

        // No font metrics exist here: a glyph is taken as half the font size wide and a line as 1.2 times its height.
        string[] Lineas() => (richText ? Regex.Replace(texto, "<[^>]*>", "") : texto).Replace("\u200B", "").Split('\n');
        public float preferredWidth => Lineas().Max(l => l.Length) * fontSize * 0.5f + margin.x + margin.z;
        public float preferredHeight
        {
            get
            {
                float ancho = rectTransform != null ? rectTransform.rect.width - margin.x - margin.z : 0f, total = 0;
                // Wraps by character count, not at word breaks as TextMesh Pro does: 30 characters
                // at size 36 in a 300-wide box give ceil(540/300) = 2 lines.
                foreach (var l in Lineas())
                    total += textWrappingMode == TextWrappingModes.Normal && ancho > 0 ? Mathf.Max(1, Mathf.CeilToInt(l.Length * fontSize * 0.5f / ancho)) : 1;
                return total * fontSize * 1.2f + margin.y + margin.w;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }
}
