/*
 * Port holding an ordered list of connection references that can be reordered by index.
 */
namespace Galvolia.NodeGraph;

public interface IListPort : INodePort
{
    IListProperty<Reference<Connection>> Connections { get; }

    void MoveConnection(int oldIndex, int newIndex);
}
