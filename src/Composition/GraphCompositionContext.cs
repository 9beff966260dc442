using Galvolia.Composition;
using Galvolia.Graphics;
using Galvolia.NodeGraph.Nodes.Shaders;

namespace Galvolia.NodeGraph.Composition;

/// <summary>
/// The context of one evaluation of a graph: its time and the snapshot being evaluated.
/// </summary>
public class GraphCompositionContext(MediaTime time) : CompositionContext
{
    public MediaTime Time { get; set; } = time;

    /// <summary>
    /// Set where resources must not be shared with another evaluation, e.g. an export.
    /// </summary>
    public bool DisableResourceShare { get; set; }

    /// <summary>
    /// Named switches of the host that a node may read (e.g. preview or final render).
    /// </summary>
    public IReadOnlySet<string>? Conditions { get; set; }

    /// <summary>
    /// The region the result is drawn into, where the host knows it.
    /// </summary>
    public Rect? TargetDomain { get; set; }

    internal ShaderLoopStep? LoopStep { get; set; }

    internal GraphSnapshot? Snapshot { get; set; }

    public bool HasConnection(IInputPort port) => !port.Connection.Value.IsNull;

    /// <summary>
    /// The values at a list input, in the order of its connections; a value that cannot become a T
    /// gives default.
    /// </summary>
    public List<T> CollectListInputValues<T>(ListInputPort<T> port)
    {
        var values = new List<T>(port.Connections.Count);
        foreach (Reference<Connection> connection in port.Connections)
        {
            using var value = new ItemValue<T>();
            IItemValue? source = connection.Value is { } c ? Snapshot?.FindOutputValue(c.Output) : null;
            values.Add(source != null && value.PropagateFrom(source) != PropagateResult.Failed ? value.Value : default!);
        }

        return values;
    }
}
