using System.Collections.Specialized;
using Galvolia.Collections;

namespace Galvolia.NodeGraph;

/// <summary>
/// Nodes and the connections between their ports.
/// </summary>
public class GraphModel : Hierarchical
{
    public GraphModel()
    {
        Nodes.CollectionChanged += OnNodesChanged;
    }

    public CoreList<GraphNode> Nodes { get; } = new();

    public CoreList<Connection> Connections { get; } = new();

    protected virtual void OnNodesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (GraphNode node in e.OldItems?.OfType<GraphNode>() ?? [])
        {
            foreach (INodeMember member in node.Items)
                DisconnectPort(member);
            node.HierarchicalParent = null;
        }

        foreach (GraphNode node in e.NewItems?.OfType<GraphNode>() ?? [])
            node.HierarchicalParent = this;
    }

    /// <summary>
    /// Connects an output to an input; a connection already at a single input is replaced. Whether
    /// the value can pass is found at evaluation and kept in the connection's Status.
    /// </summary>
    public Connection Connect(IOutputPort output, INodePort input)
    {
        if (input is IInputPort { Connection.Value.Value: { } previous })
            Disconnect(previous);

        var connection = new Connection(output, input);
        Connections.Add(connection);
        output.NotifyConnected(connection);
        input.NotifyConnected(connection);
        return connection;
    }

    public bool Disconnect(Connection connection)
    {
        if (!Connections.Remove(connection))
            return false;

        connection.Output.NotifyDisconnected(connection);
        connection.Input.NotifyDisconnected(connection);
        connection.Status = ConnectionStatus.Disconnected;
        return true;
    }

    public void DisconnectPort(INodeMember port)
    {
        foreach (Connection connection in Connections.Where(c => c.Output == port || c.Input == port).ToArray())
            Disconnect(connection);
    }
}
