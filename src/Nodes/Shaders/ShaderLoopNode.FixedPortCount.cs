namespace Galvolia.NodeGraph.Nodes.Shaders;

public abstract partial class ShaderLoopNode
{
    /// <summary>
    /// The loop's own ports (its settings and Error), kept after the mirrored boundary ports; each
    /// loop node counts the ones its constructor adds.
    /// </summary>
    private protected abstract override int FixedPortCount { get; }
}
