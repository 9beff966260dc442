// Stand-in for the renderer: the operations a fragment records, which SoftwareCanvas replays.
// No GPU; shader graphs are recorded but not run.
using Galvolia.Graphics.Filter;
using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Rendering.V2;
using Galvolia.Graphics.Shaders;

namespace Galvolia.Graphics.Operation;

public abstract class RenderOperation
{
    public abstract void Render(SoftwareCanvas canvas);
}

public sealed class PaintOperation(
    Action<SoftwareCanvas> paint, RenderHitTestContract hitTest, RenderScaleContract scale, RenderDeviceGridSensitivity grid) : RenderOperation
{
    public RenderHitTestContract HitTest { get; } = hitTest;

    public RenderScaleContract Scale { get; } = scale;

    public RenderDeviceGridSensitivity Grid { get; } = grid;

    public override void Render(SoftwareCanvas canvas) => paint(canvas);
}

public sealed class LayerOperation(IReadOnlyList<RenderFragmentHandle> inputs, Rect bounds) : RenderOperation
{
    public IReadOnlyList<RenderFragmentHandle> Inputs { get; } = inputs;

    public Rect Bounds { get; } = bounds;

    public override void Render(SoftwareCanvas canvas)
    {
        using (canvas.PushClip(Bounds))
        {
            foreach (RenderFragmentHandle input in Inputs)
                input.Operation.Render(canvas);
        }
    }
}

public sealed class TransformOperation(RenderFragmentHandle input, Matrix matrix) : RenderOperation
{
    public RenderFragmentHandle Input { get; } = input;

    public Matrix Matrix { get; } = matrix;

    public override void Render(SoftwareCanvas canvas)
    {
        using (canvas.PushTransform(Matrix))
            Input.Operation.Render(canvas);
    }
}

// Only an effect's colour map shows in software; other effects draw their input unchanged.
public sealed class EffectOperation(RenderFragmentHandle input, FilterOperation filter) : RenderOperation
{
    public RenderFragmentHandle Input { get; } = input;

    public FilterOperation Filter { get; } = filter;

    public override void Render(SoftwareCanvas canvas)
    {
        using (Filter.ColorMap is { } map ? canvas.PushColorMap(map) : null)
            Input.Operation.Render(canvas);
    }
}

// Without a GPU the graph cannot run, so the preview shows its source picture; how that drawing
// ended is told to the description's execution observer.
public sealed class ShaderGraphOperation(RenderFragmentHandle input, ShaderGraphDescription description, IReadOnlyList<RenderFragmentHandle> externals) : RenderOperation
{
    public RenderFragmentHandle Input { get; } = input;

    public ShaderGraphDescription Description { get; } = description;

    public IReadOnlyList<RenderFragmentHandle> Externals { get; } = externals;

    public override void Render(SoftwareCanvas canvas)
    {
        try
        {
            Input.Operation.Render(canvas);
        }
        catch (Exception ex)
        {
            Description.ExecutionObserver?.Invoke(ex);
            throw;
        }

        Description.ExecutionObserver?.Invoke(null);
    }
}
