// Stand-in for the renderer: render nodes that draw (shapes, text, bitmaps, scenes) or place a
// picture (transform). They paint through SoftwareCanvas; no GPU.
using Galvolia.Graphics.Rendering.V2;
using Galvolia.Media;

namespace Galvolia.Graphics.Rendering;

/// <summary>
/// A geometry filled with a brush and optionally stroked with a pen. The resources belong to the
/// caller; this node only reads them.
/// </summary>
public sealed class GeometryRenderNode(Geometry.Resource geometry, Brush.Resource? fill = null, Pen? pen = null) : RenderNode
{
    private int _geometryVersion = geometry.Version, _fillVersion = fill?.Version ?? 0;

    public Geometry.Resource Geometry { get; private set; } = geometry;

    public Brush.Resource? Fill { get; private set; } = fill;

    public Pen? Pen { get; private set; } = pen;

    public bool Update(Geometry.Resource geometry, Brush.Resource? fill, Pen? pen)
    {
        bool changed = !ReferenceEquals(Geometry, geometry) || _geometryVersion != geometry.Version
            || !ReferenceEquals(Fill, fill) || _fillVersion != (fill?.Version ?? 0) || Pen != pen;
        (Geometry, Fill, Pen) = (geometry, fill, pen);
        (_geometryVersion, _fillVersion) = (geometry.Version, fill?.Version ?? 0);
        if (changed)
            MarkChanged();
        return changed;
    }

    public override void Process(RenderNodeContext context)
    {
        GeometryShape shape = Geometry.Shape;
        // A stroke is centred on the outline, so half of it lies outside.
        Rect bounds = Pen is { } p ? shape.Bounds.Inflate(p.Thickness / 2) : shape.Bounds;
        context.Publish(context.PaintedSource(shape, static (canvas, shape, brush, pen) =>
            {
                if (brush is not null)
                    canvas.Fill(shape.Bounds, shape.Contains, brush.Sampler);
                if (pen is not null)
                {
                    GeometryShape outer = shape.Inflate(pen.Thickness / 2), inner = shape.Inflate(-pen.Thickness / 2);
                    canvas.Fill(outer.Bounds, point => outer.Contains(point) && !inner.Contains(point), pen.Brush.Sampler);
                }
            },
            Fill, Pen, bounds, RenderHitTestContract.PaintedPixels, RenderScaleContract.Vector,
            RenderDeviceGridSensitivity.DeviceSpatialUnitless, canBeUsedAsShadowInput: true));
    }
}

/// <summary>
/// A block of text from the origin, one line per '\n'. With no font rasterizer here, the preview
/// shows each glyph as a box in the fill brush.
/// </summary>
public sealed class TextBlockRenderNode : RenderNode
{
    private string _text = string.Empty, _fontFamily = FontManager.Default.DefaultFamily;
    private float _fontSize = 24;
    private Brush.Resource? _fill;

    public string Text { get => _text; set => Set(ref _text, value); }

    public float FontSize { get => _fontSize; set => Set(ref _fontSize, value); }

    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, FontManager.Default.Resolve(value)); }

    public Brush.Resource? Fill { get => _fill; set => Set(ref _fill, value); }

    private void Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        MarkChanged();
    }

    public override void Process(RenderNodeContext context)
    {
        if (_text.Length == 0 || _fontSize <= 0)
            return;

        Size size = FontManager.Default.MeasureText(_text, _fontFamily, _fontSize);
        context.Publish(context.PaintedSource((Text: _text, FontSize: _fontSize), static (canvas, state, brush, _) =>
            {
                if (brush is null)
                    return;
                string[] lines = state.Text.Split('\n');
                float advance = state.FontSize * FontManager.AdvanceRatio, lineHeight = state.FontSize * FontManager.LineHeightRatio;
                for (int line = 0; line < lines.Length; line++)
                {
                    for (int column = 0; column < lines[line].Length; column++)
                    {
                        if (char.IsWhiteSpace(lines[line][column]))
                            continue;
                        var box = new Rect((column + 0.1f) * advance, (line * lineHeight) + (0.3f * state.FontSize), 0.8f * advance, 0.7f * state.FontSize);
                        canvas.Fill(box, _ => true, brush.Sampler);
                    }
                }
            },
            _fill, null, new Rect(0, 0, size.Width, size.Height), RenderHitTestContract.OutputBounds,
            RenderScaleContract.Vector, RenderDeviceGridSensitivity.DeviceSpatialUnitless, canBeUsedAsShadowInput: true));
    }
}

/// <summary>
/// A bitmap (an image source, or a video's current frame) drawn from the origin at one unit per
/// pixel.
/// </summary>
public sealed class ImageRenderNode : RenderNode
{
    private Bitmap? _bitmap;

    public Bitmap? Bitmap
    {
        get => _bitmap;
        set
        {
            if (ReferenceEquals(_bitmap, value))
                return;
            _bitmap = value;
            MarkChanged();
        }
    }

    public override void Process(RenderNodeContext context)
    {
        if (_bitmap is not { } bitmap)
            return;

        context.Publish(context.PaintedSource(bitmap, static (canvas, bitmap, _, _) => canvas.DrawBitmap(bitmap, new Rect(0, 0, bitmap.Width, bitmap.Height)),
            null, null, new Rect(0, 0, bitmap.Width, bitmap.Height), RenderHitTestContract.OutputBounds,
            RenderScaleContract.Raster, RenderDeviceGridSensitivity.DevicePixelAligned, canBeUsedAsShadowInput: true));
    }
}

/// <summary>
/// Places a picture owned elsewhere through a matrix (row vectors: a point p maps to p * Transform).
/// </summary>
public sealed class TransformRenderNode(RenderNode child, Matrix transform) : ReferencesChildRenderNode(child)
{
    private Matrix _transform = transform;

    public Matrix Transform
    {
        get => _transform;
        set
        {
            if (_transform == value)
                return;
            _transform = value;
            MarkChanged();
        }
    }

    public override void Process(RenderNodeContext context)
    {
        foreach (RenderFragmentHandle input in context.Inputs)
            context.Publish(context.Transform(input, _transform));
    }
}

/// <summary>
/// Another scene drawn as a picture: the host supplies its content and frame size.
/// </summary>
public sealed class SceneDrawable(string name, Size frameSize)
{
    public string Name { get; } = name;

    public Size FrameSize { get; } = frameSize;

    // The scene's picture at the time it is drawn; owned by the host.
    public RenderNode? Content { get; set; }
}

/// <summary>
/// Draws a scene's content clipped to its frame, (0, 0) to FrameSize.
/// </summary>
public sealed class SceneRenderNode : ContainerRenderNode
{
    public SceneDrawable? Scene { get; private set; }

    public bool Update(SceneDrawable? scene)
    {
        bool changed = !ReferenceEquals(Scene, scene);
        Scene = scene;
        RenderNode? content = scene?.Content;
        if (content is null)
        {
            changed |= Children.Count > 0;
            DisposeChildren();
        }
        else if (Children is [ReferencesChildRenderNode picture])
        {
            changed |= picture.Update(content);
        }
        else
        {
            AddChild(new ReferencesChildRenderNode(content));
            changed = true;
        }

        if (changed)
            MarkChanged();
        return changed;
    }

    private void DisposeChildren()
    {
        RenderNode[] old = Children.ToArray();
        RemoveRange(0, old.Length);
        foreach (RenderNode node in old)
            node.Dispose();
    }

    public override void Process(RenderNodeContext context)
    {
        if (Scene is { } scene)
            context.Publish(context.Layer(context.Inputs, new Rect(0, 0, scene.FrameSize.Width, scene.FrameSize.Height), canBeUsedAsShadowInput: true));
    }
}
