/*
 * Turns a GraphModel into an ordered array of node resources and evaluates them slot by slot.
 * Build keeps a node's resource when it still matches the node, creates one otherwise, and
 * disposes the resources of removed nodes. It then orders the nodes so sources come before readers
 * and maps each input item to the output item feeding it. Evaluate walks the slots, fills each
 * input item from its connection or its own property, calls the resource's Update, and installs
 * itself as the context's snapshot while it runs. Build must run before Evaluate and again after
 * the graph changes.
 */
using Galvolia.Composition;
using Galvolia.Graphics.Rendering;
using Galvolia.NodeGraph.Nodes.Shaders;

namespace Galvolia.NodeGraph.Composition;

/// <summary>
/// The resources of a graph's nodes in evaluation order (one slot each, every source before its
/// readers) and the connections between their items. Build again after the graph changed.
/// </summary>
public sealed class GraphSnapshot : IDisposable
{
    /// <summary>
    /// Keyed by node identity and replaced whole by each Build; leftovers at the end of a Build
    /// belong to nodes that have gone.
    /// </summary>
    private Dictionary<GraphNode, GraphNode.Resource> _resources = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<GraphNode, int> _slotIndices = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by (input slot, input item), so a later connection to the same input item overwrites
    /// an earlier one.
    /// </summary>
    private readonly Dictionary<(int Slot, int Item), ConnectionSnapshot> _inputs = [];
    /// <summary>
    /// One picture per connection, created by TryCarryPicture and kept across evaluations so that
    /// it is updated rather than rebuilt.
    /// </summary>
    private readonly Dictionary<Connection, IWirePicture> _pictures = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Slot i holds the resource of the i-th node in Order's result.
    /// </summary>
    private GraphNode.Resource[] _slots = [];

    public void Build(GraphModel model, CompositionContext context)
    {
        // A node whose members changed gets a new resource, since resources may cache indices.
        var resources = new Dictionary<GraphNode, GraphNode.Resource>(ReferenceEqualityComparer.Instance);
        foreach (GraphNode node in model.Nodes)
        {
            // Remove takes the old resource out of _resources either way; a resource that no
            // longer matches its node is disposed below, and a node seen for the first time leaves
            // resource null.
            if (_resources.Remove(node, out GraphNode.Resource? resource) && resource.Matches(node))
            {
                // The flag starts false; the base Reconcile increments Version only if the flag is
                // true on entry.
                bool versionBumped = false;
                resource.Reconcile(node, context, ref versionBumped);
            }
            else
            {
                resource?.Dispose();
                resource = node.ToResource(context);
            }

            resources[node] = resource;
        }

        // What remains belongs to nodes no longer in the model.
        foreach (GraphNode.Resource stale in _resources.Values)
            stale.Dispose();
        _resources = resources;

        GraphNode[] order = Order(model);
        _slots = new GraphNode.Resource[order.Length];
        _slotIndices.Clear();
        for (int i = 0; i < order.Length; i++)
        {
            _slots[i] = _resources[order[i]];
            _slotIndices[order[i]] = i;
        }

        _inputs.Clear();
        foreach (Connection connection in model.Connections)
        {
            // A connection is skipped when either end has no node in this snapshot or no item
            // index; such a connection is never evaluated, and its Status is left as it was.
            if (Locate(connection.Output) is not var (outputSlot, outputItem)
                || Locate(connection.Input) is not var (inputSlot, inputItem))
                continue;

            _inputs[(inputSlot, inputItem)] = new ConnectionSnapshot
            {
                OutputSlotIndex = outputSlot,
                OutputItemIndex = outputItem,
                InputSlotIndex = inputSlot,
                InputItemIndex = inputItem,
                OriginalConnection = connection,
            };
        }

        // Except is lazy over _pictures.Keys, so ToArray copies the keys first; removing entries
        // while enumerating the dictionary would throw.
        foreach (Connection gone in _pictures.Keys.Except(model.Connections).ToArray())
        {
            _pictures.Remove(gone, out IWirePicture? picture);
            picture!.Dispose();
        }
    }

    // Sources first; nodes on a cycle follow in the model's order.
    private static GraphNode[] Order(GraphModel model)
    {
        // Pending counts incoming connections from other nodes of the model; self-connections and
        // ports of nodes outside the model are ignored.
        var pending = model.Nodes.ToDictionary<GraphNode, GraphNode, int>(n => n, _ => 0, ReferenceEqualityComparer.Instance);
        var readers = model.Nodes.ToDictionary<GraphNode, GraphNode, List<GraphNode>>(n => n, _ => [], ReferenceEqualityComparer.Instance);
        foreach (Connection connection in model.Connections)
        {
            if (connection.Output.HierarchicalParent is GraphNode source && connection.Input.HierarchicalParent is GraphNode reader
                && pending.ContainsKey(source) && pending.ContainsKey(reader) && source != reader)
            {
                readers[source].Add(reader);
                pending[reader]++;
            }
        }

        var order = new List<GraphNode>(model.Nodes.Count);
        // Kahn's algorithm. For size→rect and random→output in model order size, rect, random,
        // output, the queue starts as [size, random], and the result is size, random, rect,
        // output.
        var ready = new Queue<GraphNode>(model.Nodes.Where(n => pending[n] == 0));
        while (ready.Count > 0)
        {
            GraphNode node = ready.Dequeue();
            order.Add(node);
            foreach (GraphNode reader in readers[node])
            {
                if (--pending[reader] == 0)
                    ready.Enqueue(reader);
            }
        }

        // Nodes on a cycle, or downstream of one, never reach zero and are appended in model
        // order, so a reader there can come before its source.
        order.AddRange(model.Nodes.Where(n => pending[n] > 0));
        return [.. order];
    }

    /// <summary>
    /// Null when the port's parent is not a GraphNode in this snapshot, or when its resource has no
    /// item for the port.
    /// </summary>
    private (int Slot, int Item)? Locate(INodeMember port)
    {
        if (port.HierarchicalParent is GraphNode node
            && _slotIndices.TryGetValue(node, out int slot)
            && _slots[slot].ItemIndexMap.TryGetValue(port, out int item))
            return (slot, item);
        return null;
    }

    /// <summary>
    /// Carries values along the connections and updates each resource, in order. An input with no
    /// connection takes its own property's value; one whose connection fails keeps its value.
    /// </summary>
    public void Evaluate(GraphCompositionContext context)
    {
        // Restored in finally, so an Evaluate run during another one hands the outer snapshot back
        // on exit, even when it throws.
        GraphSnapshot? outer = context.Snapshot;
        context.Snapshot = this;
        try
        {
            for (int slot = 0; slot < _slots.Length; slot++)
            {
                GraphNode.Resource resource = _slots[slot];
                for (int item = 0; item < resource.Members.Length; item++)
                {
                    INodeMember member = resource.Members[item];
                    // Output ports, list ports and monitors are not filled here; list inputs are
                    // read through CollectListInputValues.
                    if (member is IOutputPort or IListPort or INodeMonitor)
                        continue;

                    if (_inputs.TryGetValue((slot, item), out ConnectionSnapshot connection))
                    {
                        // Normally the source slot is earlier and has already been updated in this
                        // pass.
                        IItemValue source = _slots[connection.OutputSlotIndex].ItemValues[connection.OutputItemIndex];
                        // A picture input fed by an IPictureWire gets its drawn picture
                        // (Converted). A source that is not earlier, as on a cycle, first tries
                        // TryFeedBack (Success). Anything else uses PropagateFrom.
                        PropagateResult result = resource.ItemValues[item] is ItemValue<RenderNode> picture
                                                 && TryCarryPicture(connection, source, picture, context)
                            ? PropagateResult.Converted
                            : connection.OutputSlotIndex >= slot && ShaderPictureWires.TryFeedBack(source, resource.ItemValues[item])
                                ? PropagateResult.Success
                                : resource.ItemValues[item].PropagateFrom(source);
                        // Failed becomes Error, and the input keeps its previous value.
                        connection.OriginalConnection.Status = result switch
                        {
                            PropagateResult.Success => ConnectionStatus.Success,
                            PropagateResult.Converted => ConnectionStatus.Convert,
                            _ => ConnectionStatus.Error,
                        };
                    }
                    else
                    {
                        // The result is ignored, so a property value that cannot be converted
                        // leaves the item's previous value.
                        resource.ItemValues[item].TryCopyFrom(member.Property);
                    }
                }

                // Runs only after all of this resource's inputs are set.
                resource.Update(context);
            }
        }
        finally
        {
            context.Snapshot = outer;
        }
    }

    // A value that can draw itself (a shader image) reaches a picture input as the picture it
    // draws; the picture lives with the connection so that it is updated, not rebuilt.
    private bool TryCarryPicture(ConnectionSnapshot connection, IItemValue source, ItemValue<RenderNode> target, GraphCompositionContext context)
    {
        // Returning false lets Evaluate fall back to the other branches.
        if (source.GetBoxed() is not IPictureWire wire)
            return false;

        Connection key = connection.OriginalConnection;
        // Picture stays null when this connection has none yet.
        _pictures.TryGetValue(key, out IWirePicture? picture);
        IWirePicture? previous = picture;
        bool updated = wire.UpdatePicture(ref picture, _slots[connection.OutputSlotIndex].RequireOriginal(), key.Output, context);
        // UpdatePicture may replace the picture through ref; the old one is disposed only when it
        // was replaced, so a picture kept in place survives.
        if (!ReferenceEquals(previous, picture))
            previous?.Dispose();
        if (picture != null)
            _pictures[key] = picture;
        else
            _pictures.Remove(key);
        // Only an update sets the input; otherwise false is returned and Evaluate propagates the
        // value normally.
        if (updated)
            target.Value = picture!.RenderNode;
        return updated;
    }

    /// <summary>
    /// -1 for null or for a node not in the last Build.
    /// </summary>
    public int FindSlotIndex(GraphNode? node) => node != null && _slotIndices.TryGetValue(node, out int slot) ? slot : -1;

    /// <summary>
    /// The uint cast folds the negative and too-large cases into one check: -1 becomes
    /// uint.MaxValue.
    /// </summary>
    public GraphNode.Resource? GetResource(int slot) => (uint)slot < (uint)_slots.Length ? _slots[slot] : null;

    public bool HasInputConnection(int slot, int item) => _inputs.ContainsKey((slot, item));

    public IItemValue? GetItemValue(int slot, int item)
        => GetResource(slot) is { } resource && (uint)item < (uint)resource.ItemValues.Length ? resource.ItemValues[item] : null;

    /// <summary>
    /// Used by GraphCompositionContext.CollectListInputValues to read a list input's sources.
    /// </summary>
    internal IItemValue? FindOutputValue(IOutputPort port) => Locate(port) is var (slot, item) ? _slots[slot].ItemValues[item] : null;

    /// <summary>
    /// Every collection is emptied, so a later Build starts from nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (GraphNode.Resource resource in _resources.Values)
            resource.Dispose();
        foreach (IWirePicture picture in _pictures.Values)
            picture.Dispose();
        _pictures.Clear();
        _resources.Clear();
        _slots = [];
        _slotIndices.Clear();
        _inputs.Clear();
    }
}
