// Stand-in for Unity's TextMeshPro part: a text component that only holds its settings.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3
    }

    public class TMP_FontAsset : Object
    {
    }

    public class TextMeshProUGUI : Graphic
    {
        public TMP_FontAsset font { get; set; }

        public Material fontSharedMaterial { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }
}
