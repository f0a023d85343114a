using System.Collections.Generic;
using UnityEngine;

namespace FarmHand;

/// The menu's panels are drawn here as textures: a rounded frame with a double rim over a shaded
/// fill, thin lines that fade out at both ends, and the rims of buttons, checkboxes, insets, slider
/// tracks and knobs. Every shape comes from a signed distance to a rounded rectangle, so its edges
/// stay hard at any size. Sizes are given in units and scaled by the pixels per unit.
internal static class PanelArt
{
    private static readonly Color OuterLine = new(0.03f, 0.02f, 0.012f, 0.95f);
    private static readonly Color GoldTop = new(0.98f, 0.82f, 0.50f, 1f);
    private static readonly Color GoldBottom = new(0.50f, 0.34f, 0.17f, 1f);
    private static readonly Color InnerLine = new(0.04f, 0.028f, 0.018f, 0.92f);
    private static readonly Color FillTop = new(0.20f, 0.15f, 0.10f, 0.86f);
    private static readonly Color FillBottom = new(0.065f, 0.045f, 0.03f, 0.90f);
    private static readonly Color Line = new(0.86f, 0.67f, 0.40f, 0.80f);

    /// The border of controls that are off, and of the slider track.
    private static readonly Color BronzeTop = new(0.66f, 0.49f, 0.28f, 1f);
    private static readonly Color BronzeBottom = new(0.42f, 0.30f, 0.17f, 1f);

    private static readonly Dictionary<long, Texture2D> Cache = new();

    public static Texture2D Frame(int w, int h, float unit)
    {
        var t = NewTexture(w, h);
        var pixels = new Color[w * h];

        float radius = 6f * unit;
        float outer = 1.2f * unit;
        float border = 1.6f * unit;
        float inner = 1.0f * unit;

        for (int y = 0; y < h; y++)
        {
            // Unity's SetPixels fills rows from the bottom up, so row 0 is the bottom edge;
            // flipping here lets 'v' and the top glow run from the top down.
            float py = h - 1 - y + 0.5f; // pixel centers, measured down from the top
            float v = py / h; // 0 top - 1 bottom, for shading and the corner gradient
            for (int x = 0; x < w; x++)
            {
                float px = x + 0.5f;
                // The distance is the same on both axes after flipping, so only the shading
                // depends on the flip and the shape does not.
                float sd = RoundedBox(px, py, w, h, radius);

                // Nothing may show through the rounded corners at all, not even a faint square.
                if (sd > 0.5f)
                {
                    pixels[y * w + x] = Color.clear;
                    continue;
                }

                float dist = -sd; // distance in from the edge, whatever the corner shape

                var fill = Color.Lerp(FillTop, FillBottom, v);
                // A warm light over the top half of the face, and a little dimmer toward the sides
                // than in the middle, so the fill isn't one flat slab.
                float glow = 0.07f * Mathf.Clamp01(1f - py / (h * 0.5f));
                fill = new Color(fill.r + glow, fill.g + glow * 0.85f, fill.b + glow * 0.6f, fill.a);
                // 'f' runs from 0 at the side edges to 1 at 18% of the width in (36 px on a 200 px
                // panel). Smoothstepped, it darkens the fill to 72% at the sides.
                float f = Mathf.Clamp01(Mathf.Min(px, w - px) / (w * 0.18f));
                float corner = Mathf.Lerp(0.72f, 1f, f * f * (3f - 2f * f));
                fill = new Color(fill.r * corner, fill.g * corner, fill.b * corner, fill.a);

                // From the edge inward: the dark outer line, the gold bevel, the dark inner line,
                // and then the fill - each change a hard one-pixel step.
                var c = Color.Lerp(OuterLine, Color.Lerp(GoldTop, GoldBottom, v), Band(dist - outer));
                c = Color.Lerp(c, InnerLine, Band(dist - outer - border));
                c = Color.Lerp(c, fill, Band(dist - outer - border - inner));
                // This is edge coverage. The alpha is full at sd -0.5 and zero at +0.5, so the
                // outline fades over one pixel instead of stair-stepping.
                c.a *= Mathf.Clamp01(0.5f - sd);

                pixels[y * w + x] = c;
            }
        }

        t.SetPixels(pixels);
        t.Apply(false);
        return t;
    }

    /// A thin horizontal or vertical line, faded out smoothly over the outer 30% at both ends.
    public static Texture2D FadeLine(bool horizontal)
    {
        const int n = 128;
        var t = horizontal ? NewTexture(n, 1) : NewTexture(1, n);
        // One array of 'n' serves both orientations, because the texture is either n by 1 or 1 by
        // n.
        var pixels = new Color[n];
        for (int i = 0; i < n; i++)
        {
            // With n = 128 the ramp spans 38.4 px at each end. Only the middle 40% is at full
            // alpha.
            var f = Mathf.Clamp01(Mathf.Min(i + 0.5f, n - i - 0.5f) / (n * 0.3f));
            f = f * f * (3f - 2f * f); // smooth, not a straight ramp
            var c = Line;
            c.a *= f;
            pixels[i] = c;
        }

        t.SetPixels(pixels);
        t.Apply(false);
        return t;
    }

    /// The rim of a button: a rounded box with a dark outline, a bronze border (gold when on) and a
    /// dark fill that is a little lighter when on. 'w' and 'h' are in units, 'unit' is pixels per unit.
    public static Texture2D Button(float w, float h, float unit, bool on)
    {
        return Cached(Kind.Button, w, h, unit, on, (pw, ph) => Rounded(pw, ph, 4f * unit, 1f * unit, 1.2f * unit,
            on ? GoldTop : BronzeTop, on ? GoldBottom : BronzeBottom,
            on ? new Color(0.38f, 0.28f, 0.18f, 0.98f) : new Color(0.27f, 0.20f, 0.14f, 0.96f),
            on ? new Color(0.20f, 0.15f, 0.10f, 0.98f) : new Color(0.14f, 0.10f, 0.07f, 0.96f)));
    }

    /// A square checkbox: the border is bronze when off and gold when on; the dark fill is the same
    /// in both states.
    public static Texture2D Box(float size, float unit, bool on)
    {
        return Cached(Kind.Box, size, size, unit, on, (pw, ph) => Rounded(pw, ph, 3f * unit, 0.8f * unit, 1.6f * unit,
            on ? GoldTop : BronzeTop, on ? GoldBottom : BronzeBottom,
            new Color(0.07f, 0.05f, 0.035f, 0.95f), new Color(0.03f, 0.02f, 0.015f, 0.95f)));
    }

    /// A recessed strip: a thin bronze border without an outline around a see-through dark fill.
    public static Texture2D Inset(float w, float h, float unit)
    {
        return Cached(Kind.Inset, w, h, unit, false, (pw, ph) => Rounded(pw, ph, 5f * unit, 0f, 1f * unit,
            new Color(0.45f, 0.33f, 0.19f, 0.90f), new Color(0.30f, 0.22f, 0.13f, 0.90f),
            new Color(0.02f, 0.015f, 0.01f, 0.60f), new Color(0.04f, 0.03f, 0.02f, 0.50f)));
    }

    /// The slider's track: a pill with a dark outline, a bronze border and a dark fill.
    public static Texture2D Track(float w, float h, float unit)
    {
        // A radius of half the pixel height makes both ends fully round at any length.
        return Cached(Kind.Track, w, h, unit, false, (pw, ph) => Rounded(pw, ph, ph / 2f, 0.6f * unit, 1f * unit,
            BronzeTop, BronzeBottom, new Color(0.03f, 0.02f, 0.015f, 0.95f), new Color(0.06f, 0.045f, 0.03f, 0.95f)));
    }

    /// A round knob: a dark outline around a light fill, warm gold when on and pale when off - never
    /// plain white, which would be louder than the rest of the panel.
    public static Texture2D Circle(float size, float unit, bool on)
    {
        // With a zero border, the fill starts right after the outline. A radius of half the size
        // turns the box into a circle.
        return Cached(Kind.Circle, size, size, unit, on, (pw, ph) => Rounded(pw, ph, pw / 2f, 1f * unit, 0f,
            OuterLine, OuterLine,
            on ? new Color(1f, 0.84f, 0.50f, 1f) : new Color(0.95f, 0.90f, 0.80f, 1f),
            on ? new Color(0.85f, 0.60f, 0.30f, 1f) : new Color(0.75f, 0.68f, 0.56f, 1f)));
    }

    /// The panel frame, kept in the cache like the rest.
    public static Texture2D CachedFrame(float w, float h, float unit)
    {
        return Cached(Kind.Frame, w, h, unit, false, (pw, ph) => Frame(pw, ph, unit));
    }

    private enum Kind { Button = 1, Box, Inset, Track, Circle, Frame }

    /// One texture per kind, pixel size, scale and state: made on first use and reused after that.
    private static Texture2D Cached(Kind kind, float w, float h, float unit, bool on, System.Func<int, int, Texture2D> make)
    {
        // Never smaller than 4 px, so tiny or zero sizes still make a valid texture.
        var pw = Mathf.Max(4, Mathf.RoundToInt(w * unit));
        var ph = Mathf.Max(4, Mathf.RoundToInt(h * unit));
        // Key bits: kind from 56 up, state at 55, width in bits 30-49, height in bits 10-29, and
        // unit in hundredths in bits 0-9. Keys stay distinct while each size is below 1,048,576
        // and unit*100 is below 1024. For example, unit 1.5 is stored as 150.
        long key = ((long)kind << 56) | ((on ? 1L : 0L) << 55) | ((long)(pw & 0xFFFFF) << 30) | ((long)(ph & 0xFFFFF) << 10) | ((long)Mathf.RoundToInt(unit * 100f) & 0x3FF);
        // Unity's == treats a destroyed texture as null, so a texture destroyed elsewhere is
        // rebuilt here and its entry is replaced.
        if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
        cached = make(pw, ph);
        Cache[key] = cached;
        return cached;
    }

    /// One rounded shape with a hard-edged border drawn over a fill - every control's rim.
    private static Texture2D Rounded(int w, int h, float radius, float outer, float border, Color borderTop, Color borderBottom, Color fillTop, Color fillBottom)
    {
        var t = NewTexture(w, h);
        var pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            float py = h - 1 - y + 0.5f;
            float v = py / h;
            // Both colors depend only on the row, so they are worked out once per row.
            var b = Color.Lerp(borderTop, borderBottom, v);
            var f = Color.Lerp(fillTop, fillBottom, v);
            for (int x = 0; x < w; x++)
            {
                float sd = RoundedBox(x + 0.5f, py, w, h, radius);
                if (sd > 0.5f)
                {
                    pixels[y * w + x] = Color.clear;
                    continue;
                }
                float dist = -sd;
                // With no outline, the border color runs right to the edge. Blending toward
                // OuterLine at dist 0 would tint the edge pixel half dark.
                var c = outer > 0f ? Color.Lerp(OuterLine, b, Band(dist - outer)) : b;
                c = Color.Lerp(c, f, Band(dist - outer - border));
                c.a *= Mathf.Clamp01(0.5f - sd);
                pixels[y * w + x] = c;
            }
        }

        t.SetPixels(pixels);
        t.Apply(false);
        return t;
    }

    /// A one-pixel smooth step at 't' = 0: 0 before the contour, 1 past it.
    private static float Band(float t)
    {
        // Example: t = -0.5 gives 0, t = 0 gives 0.5, t = 0.5 gives 1.
        return Mathf.Clamp01(t + 0.5f);
    }

    /// Signed distance to a rounded rectangle (negative inside) - the shape's own border comes from it
    /// directly, which is what keeps the edges hard instead of a fade.
    private static float RoundedBox(float x, float y, float w, float h, float r)
    {
        // 'dx' and 'dy' are how far the point lies past the straight part of each side. Example:
        // the center of a 20 by 20 box with r 4 gives -6 and -6, so the result is -10.
        var dx = Mathf.Abs(x - w / 2f) - (w / 2f - r);
        var dy = Mathf.Abs(y - h / 2f) - (h / 2f - r);
        var ox = Mathf.Max(dx, 0f);
        var oy = Mathf.Max(dy, 0f);
        // Outside a corner this is the distance to the arc. Inside, it is the nearer side's
        // distance, which is negative.
        return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
    }

    private static Texture2D NewTexture(int w, int h)
    {
        // Clamp stops bilinear sampling from pulling in pixels from the opposite edge, which would
        // tint the rims.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        // Never saved and never unloaded with unused assets: the cache keeps hold of it.
        t.hideFlags = HideFlags.HideAndDontSave | HideFlags.NotEditable;
        return t;
    }
}
