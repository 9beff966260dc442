/*
 * Defines the port and monitor types that nodes expose as members. An input port holds one
 * connection reference. Output and list-input ports hold a list of connections, and each Notify
 * method updates that state and then calls RaiseEdited. NodeMonitor keeps a displayed value under
 * a lock and raises ContentChanged after each write to Value or IsBusy.
 */
using Galvolia.Graphics.Shaders;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Nodes.Shaders;

namespace Galvolia.NodeGraph;

public class InputPort<T> : NodeMember<T>, IInputPort
{
    public IProperty<Reference<Connection>> Connection { get; } = Galvolia.Property.CreateValue<Reference<Connection>>(default);

    public virtual Color Color => Colors.White;

    public override IItemValue CreateItemValue()
    {
        var value = new ItemValue<T>();
        // A picture that reaches a shader image input is recorded as an image of the graph.
        (value as ItemValue<ShaderGraphValue<ShaderImage>>)?.AcceptPicture();
        return value;
    }

    public virtual void NotifyConnected(Connection connection)
    {
        // A new connection replaces any held one, and the replaced connection is not notified.
        Connection.Value = connection;
        RaiseEdited();
    }

    public virtual void NotifyDisconnected(Connection connection)
    {
        // The field is cleared only when the disconnected connection is the one held, so
        // disconnecting a replaced connection late leaves the newer one intact; RaiseEdited runs
        // either way.
        if (ReferenceEquals(Connection.Value.Value, connection))
            Connection.Value = default;
        RaiseEdited();
    }
}

public class OutputPort<T> : NodeMember<T>, IOutputPort
{
    public IListProperty<Reference<Connection>> Connections { get; } = new ListProperty<Reference<Connection>>();

    public virtual Color Color => Colors.White;

    public virtual void NotifyConnected(Connection connection)
    {
        // Add appends, so connections stay in the order they were made.
        Connections.Add(connection);
        RaiseEdited();
    }

    public virtual void NotifyDisconnected(Connection connection)
    {
        Connections.Remove(connection);
        RaiseEdited();
    }
}

/// <summary>
/// An input that takes any number of connections; the node reads their values as a list, in order.
/// </summary>
public class ListInputPort<T> : NodeMember<T>, IListPort
{
    public IListProperty<Reference<Connection>> Connections { get; } = new ListProperty<Reference<Connection>>();

    public virtual Color Color => Colors.White;

    public void MoveConnection(int oldIndex, int newIndex)
        => ((ListProperty<Reference<Connection>>)Connections).Move(oldIndex, newIndex);

    public virtual void NotifyConnected(Connection connection)
    {
        Connections.Add(connection);
        RaiseEdited();
    }

    public virtual void NotifyDisconnected(Connection connection)
    {
        Connections.Remove(connection);
        RaiseEdited();
    }
}

/// <summary>
/// Shows a value on the node. Value may be written from other threads; readers are told through
/// ContentChanged.
/// </summary>
public class NodeMonitor<T> : NodeMember<T>, INodeMonitor
{
    private readonly Lock _lock = new();
    private T _value = default!;
    private volatile bool _isBusy;

    public NodeMonitorContentKind ContentKind { get; set; }

    public IProperty<bool> IsEnabled { get; } = Galvolia.Property.CreateValue(true);

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // The field is volatile, so other threads see the new flag without taking the lock.
            _isBusy = value;
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string? BusyText { get; set; }

    public T Value
    {
        get
        {
            lock (_lock) return _value;
        }
        set
        {
            lock (_lock) _value = value;
            // The event is raised outside the lock, so handlers run without holding it and can
            // read Value themselves.
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? ContentChanged;
}
