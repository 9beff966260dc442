/*
 * Builds and applies 3x3 affine and perspective transforms on float points. The factories give
 * translation, scale, rotation and skew, and operator * composes them by matrix product. Transform
 * divides by w except when w is 0 or 1.
 */
namespace Galvolia.Graphics;

/// <summary>
/// A 3x3 matrix for row vectors: (x, y, 1) * M. M31 and M32 translate; M13 and M23 are the
/// perspective terms.
/// </summary>
public readonly record struct Matrix(
    float M11, float M12, float M13,
    float M21, float M22, float M23,
    float M31, float M32, float M33)
{
    public static readonly Matrix Identity = new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    public static Matrix CreateTranslation(float x, float y) => new(1, 0, 0, 0, 1, 0, x, y, 1);

    public static Matrix CreateScale(float x, float y) => new(x, 0, 0, 0, y, 0, 0, 0, 1);

    public static Matrix CreateRotation(float radians)
    {
        float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
        // Rotating by π/2 maps (1, 0) to (0, 1).
        return new(cos, sin, 0, -sin, cos, 0, 0, 0, 1);
    }

    public static Matrix CreateSkew(float radiansX, float radiansY) => new(1, MathF.Tan(radiansY), 0, MathF.Tan(radiansX), 1, 0, 0, 0, 1);

    public Point Transform(Point point)
    {
        float x = (point.X * M11) + (point.Y * M21) + M31;
        float y = (point.X * M12) + (point.Y * M22) + M32;
        float w = (point.X * M13) + (point.Y * M23) + M33;
        // A w of 0 skips the division to avoid infinities, and a w of 1 does not need it.
        return w is 0 or 1 ? new Point(x, y) : new Point(x / w, y / w);
    }

    /// <summary>
    /// With row vectors p·(a·b) = (p·a)·b, so a applies first: CreateScale(2, 2) *
    /// CreateTranslation(10, 0) maps (1, 0) to (12, 0).
    /// </summary>
    public static Matrix operator *(Matrix a, Matrix b) => new(
        (a.M11 * b.M11) + (a.M12 * b.M21) + (a.M13 * b.M31),
        (a.M11 * b.M12) + (a.M12 * b.M22) + (a.M13 * b.M32),
        (a.M11 * b.M13) + (a.M12 * b.M23) + (a.M13 * b.M33),
        (a.M21 * b.M11) + (a.M22 * b.M21) + (a.M23 * b.M31),
        (a.M21 * b.M12) + (a.M22 * b.M22) + (a.M23 * b.M32),
        (a.M21 * b.M13) + (a.M22 * b.M23) + (a.M23 * b.M33),
        (a.M31 * b.M11) + (a.M32 * b.M21) + (a.M33 * b.M31),
        (a.M31 * b.M12) + (a.M32 * b.M22) + (a.M33 * b.M32),
        (a.M31 * b.M13) + (a.M32 * b.M23) + (a.M33 * b.M33));
}
