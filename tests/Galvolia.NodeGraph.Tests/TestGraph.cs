/*
 * Harness that owns one GraphModel and one GraphSnapshot: nodes and connections go into the model,
 * and Evaluate rebuilds the snapshot and runs it at a time and an optional target domain. Resource
 * then reads a node's evaluated resource, so it only reflects the model as of the last Evaluate.
 */
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Tests;

/// <summary>
/// Builds and evaluates a graph the way the host does, and reads a node's resource.
/// </summary>
internal sealed class TestGraph : IDisposable
{
    public GraphModel Model { get; } = new();

    public GraphSnapshot Snapshot { get; } = new();

    public T Add<T>(T node)
        where T : GraphNode
    {
        Model.Nodes.Add(node);
        return node;
    }

    public Connection Connect(IOutputPort output, INodePort input) => Model.Connect(output, input);

    public void Evaluate(double seconds = 0, Graphics.Rect? targetDomain = null)
    {
        var context = new GraphCompositionContext(MediaTime.FromSeconds(seconds)) { TargetDomain = targetDomain };
        Snapshot.Build(Model, context);
        Snapshot.Evaluate(context);
    }

    public TResource Resource<TResource>(GraphNode node)
        where TResource : GraphNode.Resource
        => (TResource)Snapshot.GetResource(Snapshot.FindSlotIndex(node))!;

    public void Dispose() => Snapshot.Dispose();
}
