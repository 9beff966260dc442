// Stand-in for the renderer: evaluates a render tree into fragments, measures them and rasterizes
// them in software for previews. No GPU and no caching: every call walks the tree again.
using System.Diagnostics.CodeAnalysis;
using Galvolia.Graphics.Rendering.V2;
using Galvolia.Media;

namespace Galvolia.Graphics.Rendering;

public enum RenderIntent
{
    Final,
    Preview,
}

public sealed record RenderNodeRenderRequest
{
    public RenderIntent Intent { get; init; }

    // The area the picture is rendered for; null lets the picture bound itself.
    public Rect? TargetDomain { get; init; }
}

public readonly record struct RenderMeasurement(Rect QueryBounds, IReadOnlyList<RenderFragmentHandle> Fragments);

// Thrown by a node that cannot bound itself when the request has no target domain.
public sealed class RenderTargetDomainRequiredException(string message) : InvalidOperationException(message);

public sealed class RenderNodeRenderer
{
    private readonly HashSet<RenderNode> _active = new(ReferenceEqualityComparer.Instance);

    public RenderNodeRenderer(RenderNode root, RenderNodeRenderRequest request)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(request);
        Root = root;
        Request = request;
        // The binding in force when the renderer is made is the one its effect inputs see.
        Binding = FilterEffectInputBinding.TryGetCurrent(out var binding) ? binding : null;
    }

    public RenderNode Root { get; }

    public RenderNodeRenderRequest Request { get; }

    public FilterEffectInputBinding? Binding { get; }

    public IReadOnlyList<RenderFragmentHandle> Render() => Evaluate(Root);

    /// <summary>
    /// The union of the fragments' bounds, cut to <paramref name="clip"/> when one is given.
    /// </summary>
    public RenderMeasurement Measure(Rect? clip)
    {
        IReadOnlyList<RenderFragmentHandle> fragments = Render();
        Rect bounds = Rect.Empty;
        foreach (RenderFragmentHandle fragment in fragments)
            bounds = bounds.Union(fragment.Bounds);

        return new(clip is { } c ? Intersect(bounds, c) : bounds, fragments);
    }

    // Draws the picture's region into a width x height RGBA bitmap.
    public Bitmap Rasterize(Rect region, int width, int height)
    {
        var bitmap = new Bitmap(width, height);
        var canvas = new SoftwareCanvas(bitmap, region);
        foreach (RenderFragmentHandle fragment in Render())
            fragment.Operation.Render(canvas);
        return bitmap;
    }

    /// <summary>
    /// The whole picture (else the target domain) scaled to fit maxSize on its longer side.
    /// </summary>
    public Bitmap RasterizePreview(int maxSize, out Rect region)
    {
        region = Measure(null).QueryBounds;
        if (region.IsEmpty)
            region = Request.TargetDomain ?? Rect.Empty;
        if (region.IsEmpty)
            return new Bitmap(1, 1);

        float scale = maxSize / MathF.Max(region.Width, region.Height);
        return Rasterize(region, Math.Max(1, (int)MathF.Round(region.Width * scale)), Math.Max(1, (int)MathF.Round(region.Height * scale)));
    }

    private IReadOnlyList<RenderFragmentHandle> Evaluate(RenderNode node)
    {
        // A node disposed by its owner while still referenced draws nothing.
        if (node.IsDisposed)
            return [];
        if (!_active.Add(node))
            throw new InvalidOperationException($"{node.GetType().Name} contains itself.");

        try
        {
            RenderFragmentHandle[] inputs = node is ContainerRenderNode container
                ? container.Children.SelectMany(Evaluate).ToArray()
                : [];
            var context = new RenderNodeContext(this, node, inputs);
            node.Process(context);
            return context.Published;
        }
        finally
        {
            _active.Remove(node);
        }
    }

    internal static Rect Intersect(Rect a, Rect b)
    {
        float x = MathF.Max(a.X, b.X), y = MathF.Max(a.Y, b.Y);
        float right = MathF.Min(a.Right, b.Right), bottom = MathF.Min(a.Bottom, b.Bottom);
        return right > x && bottom > y ? new Rect(x, y, right - x, bottom - y) : Rect.Empty;
    }
}

public static class TargetDomainFallback
{
    /// <summary>
    /// Renders without a target domain first, so a picture is measured by what it draws; only one
    /// that cannot bound itself is rendered again over <paramref name="targetDomain"/>. With no
    /// domain to fall back on, the RenderTargetDomainRequiredException reaches the caller.
    /// </summary>
    public static T Render<T>(RenderNode node, RenderNodeRenderRequest request, Rect? targetDomain, Func<RenderNodeRenderer, T> render)
    {
        try
        {
            return render(new RenderNodeRenderer(node, request));
        }
        catch (RenderTargetDomainRequiredException) when (request.TargetDomain is null && targetDomain is not null)
        {
            return render(new RenderNodeRenderer(node, request with { TargetDomain = targetDomain }));
        }
    }
}

/// <summary>
/// The picture entering a filter effect while a graph renders as that effect. Entered on a thread
/// (or async flow), it is what every FilterEffectInputRenderNode publishes there.
/// </summary>
public sealed class FilterEffectInputBinding
{
    private static readonly AsyncLocal<FilterEffectInputBinding?> s_current = new();

    public FilterEffectInputBinding(IReadOnlyList<RenderFragmentHandle> inputs, Rect? targetDomain = null)
    {
        Inputs = inputs;
        TargetDomain = targetDomain;
    }

    // A blank input of the given size, for measuring without the real picture.
    public FilterEffectInputBinding(Rect inputBounds, Rect? targetDomain = null)
        : this([RenderFragmentHandle.Blank(inputBounds)], targetDomain)
    {
    }

    public IReadOnlyList<RenderFragmentHandle> Inputs { get; }

    public Rect? TargetDomain { get; }

    public static bool TryGetCurrent([NotNullWhen(true)] out FilterEffectInputBinding? binding)
    {
        binding = s_current.Value;
        return binding is not null;
    }

    // Makes this the current binding until the result is disposed, then restores the previous one.
    public IDisposable Enter()
    {
        FilterEffectInputBinding? previous = s_current.Value;
        s_current.Value = this;
        return new Scope(() => s_current.Value = previous);
    }

    public Rect MeasureSubtree(RenderNode node)
    {
        using (Enter())
        {
            var request = new RenderNodeRenderRequest { Intent = RenderIntent.Preview, TargetDomain = TargetDomain };
            return new RenderNodeRenderer(node, request).Measure(null).QueryBounds;
        }
    }

    private sealed class Scope(Action exit) : IDisposable
    {
        private Action? _exit = exit;

        public void Dispose() => Interlocked.Exchange(ref _exit, null)?.Invoke();
    }
}
