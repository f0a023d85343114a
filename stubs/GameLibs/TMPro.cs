// Stand-in for TextMeshPro (TMPro), written from FarmHand's calls: a text widget that keeps its text,
// font, material and style, font assets, and the default font.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516 }
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextOverflowModes { Overflow = 0 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        /// The stand-in's own way to make a font: its name and a distance-field material.
        public TMP_FontAsset(string name)
        {
            this.name = name;
            material = new Material(name + " Material", "_FaceDilate", "_OutlineWidth", "_Sharpness",
                "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness");
        }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset("LiberationSans SDF");
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public bool richText = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
