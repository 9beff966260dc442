namespace Galvolia.Media;

/// <summary>
/// A size on a pixel grid, in whole pixels.
/// </summary>
public readonly record struct PixelSize(int Width, int Height)
{
    public static readonly PixelSize Empty = default;

    /// <summary>
    /// True when either side is zero or negative: no pixel is covered.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
}
