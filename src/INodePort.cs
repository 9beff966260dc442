/*
 * Coloured node member that is notified when connections attach or detach.
 */
namespace Galvolia.NodeGraph;

public interface INodePort : INodeMember
{
    Galvolia.Media.Color Color { get; }

    void NotifyConnected(Connection connection);

    void NotifyDisconnected(Connection connection);
}
