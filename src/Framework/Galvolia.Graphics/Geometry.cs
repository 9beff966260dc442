/*
 * Float geometry value types: points, sizes and rectangles, with rectangle union, inflation and
 * transformed bounds; RelativePoint and RelativeRect add a unit flag.
 */
namespace Galvolia.Graphics;

public readonly record struct Point(float X, float Y)
{
    public static Point operator +(Point point, Point offset) => new(point.X + offset.X, point.Y + offset.Y);
}

public readonly record struct Size(float Width, float Height);

public readonly record struct Rect(float X, float Y, float Width, float Height)
{
    public static readonly Rect Empty = default;

    public Rect(Point position, Size size)
        : this(position.X, position.Y, size.Width, size.Height)
    {
    }

    public Point Position => new(X, Y);

    public Size Size => new(Width, Height);

    public float Right => X + Width;

    public float Bottom => Y + Height;

    /// <summary>
    /// A zero or negative width or height counts as empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// (10, 20, 30, 40).Inflate(5) gives (5, 15, 40, 50).
    /// </summary>
    public Rect Inflate(float thickness) => new(X - thickness, Y - thickness, Width + (thickness * 2), Height + (thickness * 2));

    public Rect Union(Rect other)
    {
        // An empty rectangle adds nothing: (0, 0, 10, 10) united with (5, 5, 10, 10) gives (0, 0,
        // 15, 15).
        if (IsEmpty) return other;
        if (other.IsEmpty) return this;
        float x = MathF.Min(X, other.X), y = MathF.Min(Y, other.Y);
        return new Rect(x, y, MathF.Max(Right, other.Right) - x, MathF.Max(Bottom, other.Bottom) - y);
    }

    // The bounds of the four transformed corners.
    public Rect TransformToAABB(Matrix matrix)
    {
        // All four corners are needed, since a rotation or skew can move any of them to an edge of
        // the bounds.
        Point[] corners = [matrix.Transform(new(X, Y)), matrix.Transform(new(Right, Y)), matrix.Transform(new(X, Bottom)), matrix.Transform(new(Right, Bottom))];
        float left = corners.Min(p => p.X), top = corners.Min(p => p.Y);
        return new Rect(left, top, corners.Max(p => p.X) - left, corners.Max(p => p.Y) - top);
    }
}

public enum RelativeUnit
{
    Relative,
    Absolute,
}

public readonly record struct RelativePoint(float X, float Y, RelativeUnit Unit);

public readonly record struct RelativeRect(Point Position, Size Size, RelativeUnit Unit);
