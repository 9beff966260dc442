// Stand-in for the renderer: brushes as colour samplers over a filled shape's space, used by the
// software rasterizer. No GPU.
using System.Numerics;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Rendering.V2;

namespace Galvolia.Media;

/// <summary>
/// The colour (straight sRGB RGBA, 0..1) at a point of a fill whose shape has the given bounds.
/// </summary>
public delegate Vector4 BrushSampler(Point point, Rect bounds);

public sealed record Pen(Brush.Resource Brush, float Thickness);

public readonly record struct GradientStop(Color Color, float Offset);

public abstract class Brush : EngineObject, IDrawingObject
{
    protected Brush() => Properties = DrawingObjectProperties.Attach(this, typeof(Brush));

    public IReadOnlyList<IProperty> Properties { get; }

    // Captures the current values, so the render side never reads the live properties.
    protected internal abstract BrushSampler CreateSampler();

    public override Resource ToResource(CompositionContext context)
    {
        var resource = new Resource();
        bool versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            resource.Dispose();
            throw;
        }
    }

    public new class Resource : PropertySnapshotResource
    {
        public BrushSampler Sampler { get; private set; } = static (_, _) => Vector4.Zero;

        protected override void Capture(EngineObject obj) => Sampler = ((Brush)obj).CreateSampler();
    }

    internal static Vector4 ToVector(Color c) => new Vector4(c.R, c.G, c.B, c.A) / 255f;
}

public sealed class SolidColorBrush : Brush
{
    public IProperty<Color> Color { get; } = Property.CreateValue(Colors.White);

    protected internal override BrushSampler CreateSampler()
    {
        Vector4 color = ToVector(Color.Value);
        return (_, _) => color;
    }
}

/// <summary>
/// Stops along a parameter t in 0..1 that each gradient computes from the point.
/// </summary>
public abstract class GradientBrush : Brush
{
    public IProperty<GradientStop[]> GradientStops { get; } = Property.CreateValue<GradientStop[]>(
        [new(Colors.White, 0), new(Galvolia.Media.Color.FromRgb(0, 0, 0), 1)]);

    protected internal override BrushSampler CreateSampler()
    {
        (float Offset, Vector4 Color)[] stops = GradientStops.Value.OrderBy(s => s.Offset).Select(s => (s.Offset, ToVector(s.Color))).ToArray();
        Func<Point, Rect, float> parameter = CreateParameter();
        return (p, bounds) => Interpolate(stops, parameter(p, bounds));
    }

    protected abstract Func<Point, Rect, float> CreateParameter();

    private static Vector4 Interpolate((float Offset, Vector4 Color)[] stops, float t)
    {
        if (stops.Length == 0)
            return Vector4.Zero;
        if (t <= stops[0].Offset)
            return stops[0].Color;

        for (int i = 1; i < stops.Length; i++)
        {
            if (t <= stops[i].Offset)
            {
                float span = stops[i].Offset - stops[i - 1].Offset;
                return Vector4.Lerp(stops[i - 1].Color, stops[i].Color, span <= 0 ? 1 : (t - stops[i - 1].Offset) / span);
            }
        }

        return stops[^1].Color;
    }

    // Relative points are fractions of the fill's bounds; absolute ones are in its space.
    protected static Point Resolve(RelativePoint point, Rect bounds) => point.Unit == RelativeUnit.Relative
        ? new Point(bounds.X + (point.X * bounds.Width), bounds.Y + (point.Y * bounds.Height))
        : new Point(point.X, point.Y);
}

public sealed class LinearGradientBrush : GradientBrush
{
    public IProperty<RelativePoint> StartPoint { get; } = Property.CreateValue(new RelativePoint(0, 0, RelativeUnit.Relative));

    public IProperty<RelativePoint> EndPoint { get; } = Property.CreateValue(new RelativePoint(1, 1, RelativeUnit.Relative));

    protected override Func<Point, Rect, float> CreateParameter()
    {
        (RelativePoint start, RelativePoint end) = (StartPoint.Value, EndPoint.Value);
        return (p, bounds) =>
        {
            // The point projected onto the start-to-end line.
            Point a = Resolve(start, bounds), b = Resolve(end, bounds);
            float dx = b.X - a.X, dy = b.Y - a.Y, length = (dx * dx) + (dy * dy);
            return length <= 0 ? 0 : (((p.X - a.X) * dx) + ((p.Y - a.Y) * dy)) / length;
        };
    }
}

public sealed class RadialGradientBrush : GradientBrush
{
    public IProperty<RelativePoint> Center { get; } = Property.CreateValue(new RelativePoint(0.5f, 0.5f, RelativeUnit.Relative));

    // A fraction of the larger side of the fill's bounds.
    public IProperty<float> Radius { get; } = Property.CreateValue(0.5f);

    protected override Func<Point, Rect, float> CreateParameter()
    {
        (RelativePoint center, float radius) = (Center.Value, Radius.Value);
        return (p, bounds) =>
        {
            Point c = Resolve(center, bounds);
            float r = radius * MathF.Max(bounds.Width, bounds.Height);
            return r <= 0 ? 1 : MathF.Sqrt(((p.X - c.X) * (p.X - c.X)) + ((p.Y - c.Y) * (p.Y - c.Y))) / r;
        };
    }
}

public sealed class ConicGradientBrush : GradientBrush
{
    public IProperty<RelativePoint> Center { get; } = Property.CreateValue(new RelativePoint(0.5f, 0.5f, RelativeUnit.Relative));

    // Degrees, clockwise from the positive x axis, where t is 0.
    public IProperty<float> Angle { get; } = Property.CreateValue(0f);

    protected override Func<Point, Rect, float> CreateParameter()
    {
        (RelativePoint center, float angle) = (Center.Value, Angle.Value);
        return (p, bounds) =>
        {
            Point c = Resolve(center, bounds);
            float turns = ((MathF.Atan2(p.Y - c.Y, p.X - c.X) * 180 / MathF.PI) - angle) / 360;
            return turns - MathF.Floor(turns);
        };
    }
}

/// <summary>
/// Grey fractal value noise (the stand-in for Perlin noise), in the fill's own units.
/// </summary>
public sealed class PerlinNoiseBrush : Brush
{
    public IProperty<float> BaseFrequency { get; } = Property.CreateValue(0.05f);

    public IProperty<int> Octaves { get; } = Property.CreateValue(3);

    public IProperty<int> Seed { get; } = Property.CreateValue(0);

    protected internal override BrushSampler CreateSampler()
    {
        (float frequency, int octaves, int seed) = (BaseFrequency.Value, Math.Clamp(Octaves.Value, 1, 8), Seed.Value);
        return (p, _) =>
        {
            float sum = 0, total = 0, amplitude = 1, f = frequency;
            for (int o = 0; o < octaves; o++, amplitude /= 2, f *= 2)
            {
                sum += Noise(p.X * f, p.Y * f, seed + o) * amplitude;
                total += amplitude;
            }

            float v = sum / total;
            return new Vector4(v, v, v, 1);
        };
    }

    private static float Noise(float x, float y, int seed)
    {
        int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
        float fx = x - ix, fy = y - iy;
        float u = fx * fx * (3 - (2 * fx)), v = fy * fy * (3 - (2 * fy));
        float top = float.Lerp(Hash(ix, iy, seed), Hash(ix + 1, iy, seed), u);
        float bottom = float.Lerp(Hash(ix, iy + 1, seed), Hash(ix + 1, iy + 1, seed), u);
        return float.Lerp(top, bottom, v);
    }

    private static float Hash(int x, int y, int seed)
    {
        uint h = unchecked((uint)((x * 374761393) + (y * 668265263) + (seed * 144665)));
        h = unchecked((h ^ (h >> 13)) * 1274126177);
        return (h ^ (h >> 16)) / (float)uint.MaxValue;
    }
}

/// <summary>
/// A picture stretched over the fill's bounds; rasterized once, when first sampled.
/// </summary>
public sealed class DrawableBrush : Brush
{
    public IProperty<RenderNode?> Drawable { get; } = Property.CreateValue<RenderNode?>(null);

    protected internal override BrushSampler CreateSampler()
    {
        if (Drawable.Value is not { } drawable)
            return static (_, _) => Vector4.Zero;

        // A Lazy also turns a picture that fills itself with itself into an exception, not a loop.
        var tile = new Lazy<Bitmap>(() => new RenderNodeRenderer(drawable, new RenderNodeRenderRequest { Intent = RenderIntent.Preview })
            .RasterizePreview(256, out _));
        return (p, bounds) => SoftwareCanvas.Sample(tile.Value, (p.X - bounds.X) / bounds.Width, (p.Y - bounds.Y) / bounds.Height);
    }
}
