namespace Galvolia.Media;

/// <summary>
/// A point on a pixel grid, in whole pixels.
/// </summary>
public readonly record struct PixelPoint(int X, int Y)
{
    public static readonly PixelPoint Origin = default;

    public static PixelPoint operator +(PixelPoint point, PixelPoint offset) => new(point.X + offset.X, point.Y + offset.Y);

    public static PixelPoint operator -(PixelPoint point, PixelPoint offset) => new(point.X - offset.X, point.Y - offset.Y);
}
