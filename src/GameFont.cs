/*
 * Finds one TMP font for the plugin's text and makes a tuned copy of its material, caching both in
 * static fields for Apply. TryFind searches the HUD's text components first, then every loaded
 * font asset, for a name containing Averia, and falls back to TMP's default font. Once a font is
 * cached, later calls return at once. Before that, Apply would assign a null font.
 */
using TMPro;
using UnityEngine;

namespace FarmHand
{
    // Picks up Valheim's own in-game TMP serif (Averia) so FarmHand
    // renders in the game's font, falling back to the TMP default font.
    internal static class GameFont
    {
        private static TMP_FontAsset _font;
        private static Material _material;

        public static bool Ready => _font != null;

        public static bool TryFind()
        {
            if (_font != null) return true;

            if (Hud.instance != null)
            {
                TMP_Text best = null;
                // Inactive children are included. The first text that has a font is kept as a
                // fallback until an Averia font is found, which ends the search.
                foreach (TMP_Text t in Hud.instance.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (t == null || t.font == null) continue;
                    if (best == null) best = t;
                    if (IsValheimSerif(t.font.name)) { best = t; break; }
                }
                if (best != null) _font = best.font;
            }

            if (_font == null)
            {
                // Resources.FindObjectsOfTypeAll also returns loaded assets that no scene object
                // is using.
                foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (asset == null) continue;
                    if (IsValheimSerif(asset.name)) { _font = asset; break; }
                }
            }

            if (_font == null)
                _font = TMP_Settings.defaultFontAsset;

            // Returns false only when TMP has no default font either, so the caller can try again
            // later.
            if (_font == null) return false;

            _material = MakeCrispMaterial(_font);
            int fallbacks = _font.fallbackFontAssetTable != null ? _font.fallbackFontAssetTable.Count : 0;
            Plugin.Log.LogInfo($"HUD font: {_font.name} (fallback fonts: {fallbacks}, material: {(_material != null ? _material.name : "default")})");
            return true;
        }

        // Same atlas as native Hud text, with SDF settings tuned for small pixel sizes.
        private static Material MakeCrispMaterial(TMP_FontAsset font)
        {
            if (font == null || font.material == null) return null;

            // A copy, so the font's shared material used by other text stays unchanged.
            var m = new Material(font.material) { name = "FarmHand Crisp" };

            SetIf(m, "_Sharpness", 0.35f);
            SetIf(m, "_FaceDilate", 0.05f);
            SetIf(m, "_OutlineWidth", 0f);

            // The drop shadow is added only on shaders that have underlay properties.
            if (m.HasProperty("_UnderlayColor"))
            {
                m.EnableKeyword("UNDERLAY_ON");
                m.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.85f));
                SetIf(m, "_UnderlayOffsetX", 0.55f);
                SetIf(m, "_UnderlayOffsetY", -0.55f);
                SetIf(m, "_UnderlayDilate", 0.1f);
                SetIf(m, "_UnderlaySoftness", 0.05f);
            }

            return m;
        }

        private static void SetIf(Material m, string prop, float value)
        {
            // Properties the shader lacks are skipped instead of set.
            if (m.HasProperty(prop)) m.SetFloat(prop, value);
        }

        /// <summary>Font asset and material only — colors and size stay per widget.</summary>
        public static void Apply(TMP_Text text)
        {
            text.font = _font;
            // When no material copy could be made, only the font is assigned.
            if (_material != null)
                text.fontSharedMaterial = _material;
        }

        private static bool IsValheimSerif(string name) =>
            name != null && name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
