// Stand-in for the renderer: the render tree's node types. No GPU; see RenderNodeRenderer for how
// a tree is evaluated into fragments.
namespace Galvolia.Graphics.Rendering;

/// <summary>
/// A node of the render tree. The renderer hands each node the fragments its children published and
/// the node publishes its own through <see cref="Process"/>.
/// </summary>
public abstract class RenderNode : IDisposable
{
    private static long s_lastStamp;
    private bool _changed = true;
    private long _stamp = Interlocked.Increment(ref s_lastStamp);

    public bool IsDisposed { get; private set; }

    // New nodes start changed, so a consumer that checks this draws them at least once.
    public virtual bool HasChanges => _changed;

    // Grows with every change marked in the tree, so a reader that keeps the node can see it was
    // changed in place whoever accepted the changes.
    public virtual long Version => _stamp;

    public void MarkChanged()
    {
        _changed = true;
        _stamp = Interlocked.Increment(ref s_lastStamp);
    }

    // Called by whoever consumed the tree (e.g. a preview that re-rasterizes only on change).
    public virtual void AcceptChanges() => _changed = false;

    public abstract void Process(RenderNodeContext context);

    public void Dispose()
    {
        if (IsDisposed)
            return;

        IsDisposed = true;
        OnDispose();
        GC.SuppressFinalize(this);
    }

    protected virtual void OnDispose()
    {
    }
}

/// <summary>
/// A node with child nodes it owns: disposing the container disposes them.
/// </summary>
public class ContainerRenderNode : RenderNode
{
    private readonly List<RenderNode> _children = [];

    public IReadOnlyList<RenderNode> Children => _children;

    public override bool HasChanges => base.HasChanges || _children.Any(c => c.HasChanges);

    public override long Version => _children.Select(c => c.Version).Append(base.Version).Max();

    public void AddChild(RenderNode child)
    {
        ArgumentNullException.ThrowIfNull(child);
        _children.Add(child);
        MarkChanged();
    }

    // Detaches without disposing; the caller decides what happens to the removed nodes.
    public void RemoveRange(int index, int count)
    {
        _children.RemoveRange(index, count);
        MarkChanged();
    }

    public override void AcceptChanges()
    {
        base.AcceptChanges();
        foreach (RenderNode child in _children)
            child.AcceptChanges();
    }

    // By default the children's fragments pass through unchanged.
    public override void Process(RenderNodeContext context)
    {
        foreach (RenderFragmentHandle input in context.Inputs)
            context.Publish(input);
    }

    protected override void OnDispose()
    {
        foreach (RenderNode child in _children)
            child.Dispose();
        _children.Clear();
    }
}

/// <summary>
/// Shows a picture owned elsewhere (another node's output) as its single child. Disposing this node
/// leaves the picture alone.
/// </summary>
public class ReferencesChildRenderNode : ContainerRenderNode
{
    public ReferencesChildRenderNode(RenderNode child) => AddChild(child);

    public RenderNode Child => Children[0];

    /// <summary>
    /// Points at <paramref name="child"/>; true when it is a different picture or the same one has
    /// changed inside, so callers can pass the current child to pick up inner changes.
    /// </summary>
    public bool Update(RenderNode child)
    {
        ArgumentNullException.ThrowIfNull(child);
        bool changed = !ReferenceEquals(Child, child) || child.HasChanges;
        if (!ReferenceEquals(Child, child))
        {
            RemoveRange(0, 1);
            AddChild(child);
        }

        if (changed)
            MarkChanged();
        return changed;
    }

    protected override void OnDispose()
    {
        // Not ours to dispose.
        RemoveRange(0, Children.Count);
    }
}
