// Stand-in for TextMeshPro: texts that keep their text and style; nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // A font; only its name matters here.
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Center,
        MidlineLeft,
        Midline,
        MidlineRight
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public class TMP_Text : Graphic
    {
        private string _text = string.Empty;

        public string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        /// <summary>
        /// Auto-sizing is only stored here and changes nothing. TextMeshPro itself picks a font
        /// size between fontSizeMin and fontSizeMax so the text fits its rect.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool richText { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
