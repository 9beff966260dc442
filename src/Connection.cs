namespace Galvolia.NodeGraph;

/// <summary>
/// A link from an output to an input; its status tells how the last evaluation carried the value.
/// </summary>
public sealed class Connection(IOutputPort output, INodePort input)
{
    public IOutputPort Output { get; } = output;

    public INodePort Input { get; } = input;

    public ConnectionStatus Status { get; set; } = ConnectionStatus.Connected;

    public override string ToString() => $"{Output} -> {Input} ({Status})";
}
