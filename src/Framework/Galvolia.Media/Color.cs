/*
 * An 8-bit ARGB colour built from ARGB or opaque RGB, with conversion to linear-light floats and a
 * set of named opaque colours.
 */
using System.Numerics;

namespace Galvolia.Media;

/// <summary>
/// An sRGB colour with 8-bit channels.
/// </summary>
public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);

    /// <summary>
    /// Alpha is fixed at 255.
    /// </summary>
    public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);

    // Channels in linear light, alpha kept straight: (R, G, B, A).
    public Vector4 ToLinear() => new(ToLinear(R), ToLinear(G), ToLinear(B), A / 255f);

    private static float ToLinear(byte channel)
    {
        float c = channel / 255f;
        // sRGB decoding: values up to 0.04045 take the linear segment; channel 128 gives c ≈ 0.502
        // and ((0.502 + 0.055) / 1.055)^2.4 ≈ 0.216, while alpha 128 stays at 0.502.
        return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    }
}

public static class Colors
{
    public static Color Crimson { get; } = Color.FromRgb(220, 20, 60);
    public static Color DeepPink { get; } = Color.FromRgb(255, 20, 147);
    public static Color DodgerBlue { get; } = Color.FromRgb(30, 144, 255);
    public static Color ForestGreen { get; } = Color.FromRgb(34, 139, 34);
    public static Color Gold { get; } = Color.FromRgb(255, 215, 0);
    public static Color MediumPurple { get; } = Color.FromRgb(147, 112, 219);
    public static Color Orange { get; } = Color.FromRgb(255, 165, 0);
    public static Color White { get; } = Color.FromRgb(255, 255, 255);
}
