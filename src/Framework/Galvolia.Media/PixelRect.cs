namespace Galvolia.Media;

/// <summary>
/// A rectangle on a pixel grid: its top-left pixel and its size, in whole pixels. Right and Bottom
/// are exclusive.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public static readonly PixelRect Empty = default;

    public PixelRect(PixelPoint position, PixelSize size)
        : this(position.X, position.Y, size.Width, size.Height)
    {
    }

    public PixelPoint Position => new(X, Y);

    public PixelSize Size => new(Width, Height);

    public int Right => X + Width;

    public int Bottom => Y + Height;

    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(PixelPoint point) => point.X >= X && point.X < Right && point.Y >= Y && point.Y < Bottom;
}
