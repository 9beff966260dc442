namespace Galvolia.NodeGraph;

public interface IInputPort : INodePort
{
    /// <summary>
    /// An input takes at most one connection; IsNull when nothing feeds it.
    /// </summary>
    IProperty<Reference<Connection>> Connection { get; }
}
