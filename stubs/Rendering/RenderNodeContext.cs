// Stand-in for the renderer: what a render node sees while it is processed, and the fragments it
// publishes. Fragments only record operations; SoftwareCanvas draws them, no GPU.
using Galvolia.Graphics.Filter;
using Galvolia.Graphics.Operation;
using Galvolia.Graphics.Rendering.V2;
using Galvolia.Graphics.Shaders;
using Galvolia.Media;

namespace Galvolia.Graphics.Rendering;

public delegate void RenderPainter<in TState>(SoftwareCanvas canvas, TState state, Brush.Resource? brush, Pen? pen);

// What hit testing of a painted fragment answers to.
public enum RenderHitTestContract
{
    OutputBounds,
    PaintedPixels,
}

// Whether a painted fragment can be redrawn at any scale or is a fixed raster.
public enum RenderScaleContract
{
    Vector,
    Raster,
}

public enum RenderDeviceGridSensitivity
{
    DeviceSpatialUnitless,
    DevicePixelAligned,
}

/// <summary>
/// One published piece of a picture: the operation that draws it and its bounds in the picture's
/// space. Immutable, so it can be shared between renderers (e.g. through a binding).
/// </summary>
public sealed class RenderFragmentHandle
{
    internal RenderFragmentHandle(RenderOperation operation, Rect bounds, bool canBeUsedAsValueInput, bool canBeUsedAsShadowInput)
    {
        Operation = operation;
        Bounds = bounds;
        CanBeUsedAsValueInput = canBeUsedAsValueInput;
        CanBeUsedAsShadowInput = canBeUsedAsShadowInput;
    }

    public RenderOperation Operation { get; }

    public Rect Bounds { get; }

    // A single finished image (painted, layered or shader output), not a deferred wrapper.
    public bool CanBeUsedAsValueInput { get; }

    public bool CanBeUsedAsShadowInput { get; }

    internal static RenderFragmentHandle Blank(Rect bounds)
        => new(new PaintOperation(static _ => { }, RenderHitTestContract.OutputBounds, RenderScaleContract.Vector,
            RenderDeviceGridSensitivity.DeviceSpatialUnitless), bounds, true, true);
}

public sealed class RenderNodeContext
{
    private readonly List<RenderFragmentHandle> _published = [];

    internal RenderNodeContext(RenderNodeRenderer renderer, RenderNode node, IReadOnlyList<RenderFragmentHandle> inputs)
    {
        Renderer = renderer;
        Node = node;
        Inputs = inputs;
    }

    public RenderNodeRenderer Renderer { get; }

    public RenderNode Node { get; }

    public RenderIntent Intent => Renderer.Request.Intent;

    public Rect? TargetDomain => Renderer.Request.TargetDomain;

    // The picture entering the filter effect this tree is rendered for, if any.
    public FilterEffectInputBinding? Binding => Renderer.Binding;

    // The fragments the node's children published, in child order.
    public IReadOnlyList<RenderFragmentHandle> Inputs { get; }

    internal IReadOnlyList<RenderFragmentHandle> Published => _published;

    public void Publish(RenderFragmentHandle fragment)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        _published.Add(fragment);
    }

    // For nodes that cannot bound themselves; TargetDomainFallback retries with a domain.
    public Rect RequireTargetDomain()
        => TargetDomain ?? throw new RenderTargetDomainRequiredException($"{Node.GetType().Name} needs a target domain to render.");

    /// <summary>
    /// The union of the inputs' bounds; false when there are no inputs or one is unbounded.
    /// </summary>
    public bool TryCalculateFiniteIsolationDomain(ref Rect domain)
    {
        if (Inputs.Count == 0)
            return false;

        Rect union = Rect.Empty;
        foreach (RenderFragmentHandle input in Inputs)
        {
            Rect b = input.Bounds;
            if (!float.IsFinite(b.X) || !float.IsFinite(b.Y) || !float.IsFinite(b.Width) || !float.IsFinite(b.Height))
                return false;
            union = union.Union(b);
        }

        domain = union;
        return true;
    }

    // Flattens the inputs into one image clipped to the bounds.
    public RenderFragmentHandle Layer(IReadOnlyList<RenderFragmentHandle> inputs, Rect bounds, bool canBeUsedAsShadowInput)
        => new(new LayerOperation(inputs.ToArray(), bounds), bounds, true, canBeUsedAsShadowInput);

    public RenderFragmentHandle Transform(RenderFragmentHandle input, Matrix matrix)
        => new(new TransformOperation(input, matrix), input.Bounds.TransformToAABB(matrix), false, input.CanBeUsedAsShadowInput);

    public RenderFragmentHandle Effect(RenderFragmentHandle input, FilterOperation operation)
        => new(new EffectOperation(input, operation), input.Bounds, false, input.CanBeUsedAsShadowInput);

    // The bounds are those of the graph's output image as the description resolves it over the input.
    public RenderFragmentHandle ShaderGraph(RenderFragmentHandle input, ShaderGraphDescription description, IReadOnlyList<RenderFragmentHandle> externals)
        => new(new ShaderGraphOperation(input, description, externals.ToArray()), description.Output.ResolveBounds(input.Bounds), true, false);

    public RenderFragmentHandle PaintedSource<TState>(
        TState state,
        RenderPainter<TState> paint,
        Brush.Resource? brush,
        Pen? pen,
        Rect bounds,
        RenderHitTestContract hitTest,
        RenderScaleContract scale,
        RenderDeviceGridSensitivity grid,
        bool canBeUsedAsShadowInput)
    {
        ArgumentNullException.ThrowIfNull(paint);
        // The state and resources are captured now; the fragment draws them later, on any canvas.
        return new(new PaintOperation(canvas => paint(canvas, state, brush, pen), hitTest, scale, grid), bounds, true, canBeUsedAsShadowInput);
    }
}
