namespace Galvolia.Media;

/// <summary>
/// A rectangle on a pixel grid: its top-left pixel and its size, in whole pixels.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public PixelRect(PixelPoint position, PixelSize size)
        : this(position.X, position.Y, size.Width, size.Height)
    {
    }
}
