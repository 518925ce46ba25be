/*
 * Derives a stable background brush from tag text. The text is hashed case-insensitively, the hash
 * bits are mixed, and the result is mapped to a hue on the colour wheel. It is then converted from
 * HSL with fixed saturation and lightness into a frozen SolidColorBrush. Because the hash does not
 * use string.GetHashCode, the same text gives the same colour on every run.
 */
using System;
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.TagBox;

internal static class TagSuggestionColorProvider
{
    private static readonly Color[] TagColors =
    [
        // Blue
        Color.FromRgb(37, 99, 235),

        // Indigo / Violet
        Color.FromRgb(124, 58, 237),

        // Purple
        Color.FromRgb(147, 51, 234),

        // Pink
        Color.FromRgb(219, 39, 119),

        // Red
        Color.FromRgb(220, 38, 38),

        // Orange
        Color.FromRgb(234, 88, 12),

        // Amber
        Color.FromRgb(202, 138, 4),

        // Green
        Color.FromRgb(22, 163, 74),

        // Teal
        Color.FromRgb(13, 148, 136),

        // Cyan
        Color.FromRgb(8, 145, 178)
    ];

    public static Brush CreateBackground(string text)
    {
        var hash = GetStableHash(text);

        // Increase useful variation before selecting a hue. This avoids neighboring
        // tag names producing neighboring hues from a simple FNV-1a hash.
        hash = MixHash(hash);

        // Scales the hash to the range 0 to 1; uint.MaxValue maps to exactly 1.0.
        var normalized = hash / (double)uint.MaxValue;

        // Add a golden-ratio offset so similar hashes spread across the wheel.
        var hue = ((normalized + 0.618033988749895) % 1.0) * 360.0;

        // Keep enough saturation for distinct colours, while staying dark enough
        // for light foreground text.
        var saturation = 0.62;
        var lightness = 0.38;

        var color = HslToRgb(hue, saturation, lightness);

        var brush = new SolidColorBrush(color);
        brush.Freeze();

        return brush;
    }

    /// <summary>
    /// 32-bit FNV-1a over the upper-cased text, so "date" and "DATE" get the same colour. unchecked
    /// keeps the multiply wrapping instead of throwing.
    /// </summary>
    private static uint GetStableHash(string text)
    {
        unchecked
        {
            var hash = 2166136261;
            var normalized = text.ToUpperInvariant();

            foreach (var c in normalized)
            {
                hash ^= c;
                hash *= 16777619;
            }

            return hash;
        }
    }

    /// <summary>
    /// Standard HSL to RGB. With saturation 0.62 and lightness 0.38, q is 0.6156 and p is 0.1444,
    /// so every channel lands between bytes 37 and 157.
    /// </summary>
    private static Color HslToRgb(double hue, double saturation, double lightness)
    {
        hue /= 360.0;

        double r;
        double g;
        double b;

        if (saturation == 0)
        {
            r = lightness;
            g = lightness;
            b = lightness;
        }
        else
        {
            var q = lightness < 0.5
                ? lightness * (1 + saturation)
                : lightness + saturation - lightness * saturation;

            var p = 2 * lightness - q;

            r = HueToRgb(p, q, hue + 1.0 / 3.0);
            g = HueToRgb(p, q, hue);
            b = HueToRgb(p, q, hue - 1.0 / 3.0);
        }

        return Color.FromRgb(
            (byte)Math.Round(r * 255),
            (byte)Math.Round(g * 255),
            (byte)Math.Round(b * 255));
    }

    /// <summary>
    /// t is first wrapped into 0 to 1, then picks the rising, flat-high, falling or flat-low part
    /// of the channel curve.
    /// </summary>
    private static double HueToRgb(double p, double q, double t)
    {
        if (t < 0) t += 1;
        if (t > 1) t -= 1;

        return t switch
        {
            < 1.0 / 6.0 => p + (q - p) * 6 * t,
            < 1.0 / 2.0 => q,
            < 2.0 / 3.0 => p + (q - p) * (2.0 / 3.0 - t) * 6,
            _ => p
        };
    }

    /// <summary>
    /// Each xor-shift folds high bits into low bits, and each odd multiply spreads them back up.
    /// After these rounds, every input bit affects the top bits that decide the hue.
    /// </summary>
    private static uint MixHash(uint hash)
    {
        unchecked
        {
            hash ^= hash >> 16;
            hash *= 0x7FEB352Du;

            hash ^= hash >> 15;
            hash *= 0x846CA68Bu;

            hash ^= hash >> 16;

            return hash;
        }
    }
}
