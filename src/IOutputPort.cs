/*
 * Port that exposes its connections as a list of references.
 */
namespace Galvolia.NodeGraph;

public interface IOutputPort : INodePort
{
    IListProperty<Reference<Connection>> Connections { get; }
}
