// Stand-in for the renderer: geometries as plain shapes (rect, rounded rect, ellipse) that the
// software rasterizer tests point by point. No GPU, no paths.
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;

namespace Galvolia.Media;

public enum GeometryKind
{
    Rect,
    RoundedRect,
    Ellipse,
}

/// <summary>
/// An immutable shape in its own space; Radius is the corner radius of a rounded rect.
/// </summary>
public readonly record struct GeometryShape(GeometryKind Kind, Rect Bounds, float Radius = 0)
{
    // Grows (or, negative, shrinks) the outline by d on every side, as a stroke's edges do.
    public GeometryShape Inflate(float d) => this with { Bounds = Bounds.Inflate(d), Radius = Kind == GeometryKind.Rect ? 0 : MathF.Max(0, Radius + d) };

    public bool Contains(Point p)
    {
        Rect b = Bounds;
        if (b.IsEmpty || p.X < b.X || p.X > b.Right || p.Y < b.Y || p.Y > b.Bottom)
            return false;

        switch (Kind)
        {
            case GeometryKind.Ellipse:
                float dx = (p.X - b.X - (b.Width / 2)) / (b.Width / 2), dy = (p.Y - b.Y - (b.Height / 2)) / (b.Height / 2);
                return (dx * dx) + (dy * dy) <= 1;
            case GeometryKind.RoundedRect:
                // Inside when within r of the rect shrunk by r (the corner circles' centres).
                float r = MathF.Min(Radius, MathF.Min(b.Width, b.Height) / 2);
                float cx = Math.Clamp(p.X, b.X + r, b.Right - r), cy = Math.Clamp(p.Y, b.Y + r, b.Bottom - r);
                return ((p.X - cx) * (p.X - cx)) + ((p.Y - cy) * (p.Y - cy)) <= r * r;
            default:
                return true;
        }
    }
}

/// <summary>
/// A shape whose top-left corner is the origin of its space.
/// </summary>
public abstract class Geometry : EngineObject, IDrawingObject
{
    protected Geometry() => Properties = DrawingObjectProperties.Attach(this, typeof(Geometry));

    public IReadOnlyList<IProperty> Properties { get; }

    public Rect Bounds => CreateShape().Bounds;

    protected internal abstract GeometryShape CreateShape();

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
        public GeometryShape Shape { get; private set; }

        public Rect Bounds => Shape.Bounds;

        protected override void Capture(EngineObject obj) => Shape = ((Geometry)obj).CreateShape();
    }
}

public sealed class RectGeometry : Geometry
{
    public IProperty<float> Width { get; } = Property.CreateValue(100f);

    public IProperty<float> Height { get; } = Property.CreateValue(100f);

    protected internal override GeometryShape CreateShape() => new(GeometryKind.Rect, new Rect(0, 0, Width.Value, Height.Value));
}

public sealed class RoundedRectGeometry : Geometry
{
    public IProperty<float> Width { get; } = Property.CreateValue(100f);

    public IProperty<float> Height { get; } = Property.CreateValue(100f);

    public IProperty<float> CornerRadius { get; } = Property.CreateValue(16f);

    protected internal override GeometryShape CreateShape()
        => new(GeometryKind.RoundedRect, new Rect(0, 0, Width.Value, Height.Value), MathF.Max(0, CornerRadius.Value));
}

public sealed class EllipseGeometry : Geometry
{
    public IProperty<float> Width { get; } = Property.CreateValue(100f);

    public IProperty<float> Height { get; } = Property.CreateValue(100f);

    protected internal override GeometryShape CreateShape() => new(GeometryKind.Ellipse, new Rect(0, 0, Width.Value, Height.Value));
}
