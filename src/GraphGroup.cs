/*
 * Keeps Input and Output pointing at the group's boundary nodes as its node list changes: a
 * removed boundary node is cleared, and an added GroupInput or GroupOutput is adopted only while
 * none is set. Afterwards the enclosing GroupNode mirrors the boundary ports.
 */
using System.Collections.Specialized;
using Galvolia.NodeGraph.Nodes.Group;

namespace Galvolia.NodeGraph;

/// <summary>
/// The graph inside a group node; its GroupInput and GroupOutput are the group's boundary.
/// </summary>
public class GraphGroup : GraphModel
{
    public IProperty<GroupInput?> Input { get; } = Property.CreateValue<GroupInput?>(null);

    public IProperty<GroupOutput?> Output { get; } = Property.CreateValue<GroupOutput?>(null);

    protected override void OnNodesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The base call runs first, so removed nodes are already disconnected and detached before
        // the boundary is updated.
        base.OnNodesChanged(sender, e);
        foreach (GraphNode node in e.OldItems?.OfType<GraphNode>() ?? [])
        {
            if (ReferenceEquals(Input.Value, node)) Input.Value = null;
            if (ReferenceEquals(Output.Value, node)) Output.Value = null;
        }

        foreach (GraphNode node in e.NewItems?.OfType<GraphNode>() ?? [])
        {
            // An extra GroupInput is not adopted while one is set. Removing the set one leaves
            // Input null rather than falling back to another already in Nodes.
            if (node is GroupInput input && Input.Value == null) Input.Value = input;
            if (node is GroupOutput output && Output.Value == null) Output.Value = output;
        }

        (HierarchicalParent as GroupNode)?.MirrorBoundaryPorts();
    }
}
