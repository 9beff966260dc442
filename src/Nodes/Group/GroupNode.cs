/*
 * Runs an inner GraphGroup as a single node. MirrorBoundaryPorts keeps this node's leading Items
 * in line with the inner GroupOutput and GroupInput items: outputs first, then inputs, then any
 * fixed ports. The Resource evaluates the inner graph through a GraphSnapshot. It hands the slice
 * of its item values that follows the outputs to the inner GroupInput, then copies the GroupOutput
 * values back into its own outputs by index. Serialize and Deserialize store the inner nodes and
 * their connections as node and item indices.
 */
using System.Text.Json.Nodes;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Group;

/// <summary>
/// A node whose work is an inner graph. Its ports mirror the inner boundary: first an output for
/// each GroupOutput item, then an input for each GroupInput item, then the node's own fixed ports.
/// </summary>
public class GroupNode : GraphNode
{
    public GroupNode()
    {
        // Makes this node the group's hierarchical parent. GroupInput's change handler reaches
        // MirrorBoundaryPorts through that parent.
        Group.Value.HierarchicalParent = this;
    }

    public IProperty<GraphGroup> Group { get; } = Property.CreateValue(new GraphGroup());

    /// <summary>
    /// The node's own ports, kept at the end of Items.
    /// </summary>
    private protected virtual int FixedPortCount => 0;

    /// <summary>
    /// Brings the mirrored ports in line with the boundary. A port whose partner keeps its name
    /// and type stays, with its connections.
    /// </summary>
    protected internal void MirrorBoundaryPorts()
    {
        GraphGroup group = Group.Value;
        // Outputs are listed before inputs. Resource.Update and FindInnerSource rely on that order
        // when they index Items.
        var desired = new List<(string Name, Type Type, bool IsOutput, INodeMember Source)>();
        foreach (INodeMember item in group.Output.Value?.Items ?? [])
            desired.Add((item.Name.Value, item.AssociatedType, true, item));
        foreach (INodeMember item in group.Input.Value?.Items ?? [])
            desired.Add((item.Name.Value, item.AssociatedType, false, item));

        // The count is clamped at 0 so that a node with fewer items than fixed ports mirrors
        // nothing.
        int mirrored = Math.Max(0, Items.Count - FixedPortCount);
        var current = Items.Take(mirrored).ToList();
        var ports = new INodeMember[desired.Count];
        for (int i = 0; i < desired.Count; i++)
        {
            var (name, type, isOutput, source) = desired[i];
            // A port is kept only when its name, type and direction all match. Each kept port is
            // removed from current, so two desired "x" strings with one existing "x" keep it once
            // and create a new port for the second.
            INodeMember? kept = current.FirstOrDefault(m => m.Name.Value == name && m.AssociatedType == type && (m is IOutputPort) == isOutput);
            if (kept != null)
                current.Remove(kept);
            // A newly created port takes its display text from the boundary item it mirrors.
            ports[i] = kept ?? (isOutput ? CreateOutput(name, type, source.Display.Value) : CreateInput(name, type, source.Display.Value));
        }

        // If the result matches the current ports in order, the method returns without touching
        // Items or raising the topology event.
        if (ports.SequenceEqual(Items.Take(mirrored)))
            return;

        // Ports left in current have no partner any more, so they lose their connections before
        // they are dropped. Without a GraphModel parent, no disconnection happens.
        foreach (INodeMember removed in current)
            FindHierarchicalParent<GraphModel>()?.DisconnectPort(removed);
        // All mirrored ports are removed and the new list is inserted at the front, which keeps
        // the fixed ports at the end.
        Items.RemoveRange(0, mirrored);
        for (int i = 0; i < ports.Length; i++)
            Items.Insert(i, ports[i]);
        RaiseTopologyChanged();
    }

    /// <summary>
    /// The inner node and output that feed one of this node's outputs, if any.
    /// </summary>
    public (GraphNode Node, INodeMember Output)? FindInnerSource(INodeMember output)
    {
        // The position of the output in Items doubles as the GroupOutput item index. This works
        // because mirrored outputs come first.
        int index = Items.IndexOf(output);
        GroupOutput? boundary = Group.Value.Output.Value;
        if (output is not IOutputPort || boundary == null || index < 0 || index >= boundary.Items.Count)
            return null;

        // The result is non-null only when the matching boundary item is an input port with a
        // connection whose output belongs to a GraphNode.
        return boundary.Items[index] is IInputPort { Connection.Value.Value: { } connection }
               && connection.Output.HierarchicalParent is GraphNode node
            ? (node, connection.Output)
            : null;
    }

    /// <summary>
    /// Saves the inner nodes and their connections (by node and item index) with the node's own values.
    /// </summary>
    public override void Serialize(ICoreSerializationContext context)
    {
        base.Serialize(context);
        GraphGroup group = Group.Value;
        var connections = new JsonArray();
        // Each connection is stored as [[node, item], [node, item]]. For example, item 0 of node 2
        // feeding item 1 of node 0 is saved as [[2,0],[0,1]].
        foreach (Connection connection in group.Connections)
            connections.Add(new JsonArray(Locate(group, connection.Output), Locate(group, connection.Input)));

        context.SetValue(nameof(Group), new JsonObject
        {
            ["Nodes"] = new JsonArray([.. group.Nodes.Select(node => CoreSerializer.SerializeToJsonObject(node))]),
            ["Connections"] = connections,
        });
    }

    private static JsonArray Locate(GraphGroup group, INodeMember port)
    {
        // The port's parent is cast to GraphNode. An index not found by IndexOf is written as -1.
        var node = (GraphNode)port.HierarchicalParent!;
        return new JsonArray(group.Nodes.IndexOf(node), node.Items.IndexOf(port));
    }

    public override void Deserialize(ICoreSerializationContext context)
    {
        if (context.GetValue<JsonObject>(nameof(Group)) is { } saved)
        {
            GraphGroup group = Group.Value;
            // Existing inner nodes are cleared before the saved ones are added.
            group.Nodes.RemoveRange(0, group.Nodes.Count);
            foreach (JsonObject json in saved["Nodes"]?.AsArray().OfType<JsonObject>() ?? [])
            {
                // Entries that do not deserialize to a GraphNode are skipped.
                if (CoreSerializer.DeserializeFromJsonObject(json, typeof(GraphNode)) is GraphNode node)
                    group.Nodes.Add(node);
            }

            foreach (JsonArray link in saved["Connections"]?.AsArray().OfType<JsonArray>() ?? [])
            {
                // A link is restored only when both ends resolve and the first end is an output
                // port.
                if (Find(group, link[0]) is IOutputPort output && Find(group, link[1]) is INodePort input)
                    group.Connect(output, input);
            }
        }

        // The base deserialization runs after the inner group is rebuilt.
        base.Deserialize(context);
    }

    private static INodeMember? Find(GraphGroup group, JsonNode? location)
        => location is JsonArray and [{ } node, { } item]
           && group.Nodes.ElementAtOrDefault(node.GetValue<int>()) is { } found
            ? found.Items.ElementAtOrDefault(item.GetValue<int>())
            : null;

    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            res.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Evaluates the inner graph with the group's input values and hands its outputs out.
    /// </summary>
    public new class Resource : GraphNode.Resource
    {
        public GraphSnapshot? InnerSnapshot { get; private set; }

        public override void Update(GraphCompositionContext context)
        {
            GroupNode node = RequireOriginal();
            // InnerSnapshot is created by Reconcile, so Update needs Reconcile to have run first.
            GraphSnapshot snapshot = InnerSnapshot!;
            GraphGroup group = node.Group.Value;
            // The snapshot is rebuilt from the group on every update, before any slot lookups.
            snapshot.Build(group, context);

            int outputCount = group.Output.Value?.Items.Count ?? 0;
            int inputCount = group.Input.Value?.Items.Count ?? 0;
            if (snapshot.GetResource(snapshot.FindSlotIndex(group.Input.Value)) is GroupInput.Resource input)
                input.OuterInputValues = ItemValues[outputCount..(outputCount + inputCount)];

            // The inner graph is evaluated only after the GroupInput has its outer values.
            snapshot.Evaluate(context);

            int outputSlot = snapshot.FindSlotIndex(group.Output.Value);
            for (int i = 0; i < outputCount; i++)
            {
                // Each GroupOutput item value is propagated to the outer output at the same index.
                // A null value leaves that output unchanged.
                if (snapshot.GetItemValue(outputSlot, i) is { } value)
                    ItemValues[i].PropagateFrom(value);
            }
        }

        public new GroupNode GetOriginal() => (GroupNode)base.GetOriginal();

        public new GroupNode RequireOriginal() => (GroupNode)base.RequireOriginal();

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
            // The ??= keeps one snapshot across repeated reconciles.
            InnerSnapshot ??= new GraphSnapshot();
        }

        protected override void Dispose(bool disposing)
        {
            // The inner snapshot is disposed before the base Resource.
            InnerSnapshot?.Dispose();
            base.Dispose(disposing);
        }
    }
}
