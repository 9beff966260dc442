using System.ComponentModel.DataAnnotations;
using Galvolia.Extensibility;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph;

/// <summary>
/// One item of a node: a port, a property or a monitor.
/// </summary>
public abstract class NodeMember : Hierarchical, INodeMember
{
    public IProperty<string> Name { get; } = Property.CreateValue(string.Empty);

    public IProperty<DisplayAttribute> Display { get; } = Property.CreateValue(new DisplayAttribute());

    public abstract Type AssociatedType { get; }

    public event EventHandler? TopologyChanged;

    public event EventHandler? Edited;

    IPropertyAdapter INodeMember.Property => PropertyCore;

    private protected abstract IPropertyAdapter PropertyCore { get; }

    public abstract IItemValue CreateItemValue();

    protected void RaiseTopologyChanged() => TopologyChanged?.Invoke(this, EventArgs.Empty);

    protected void RaiseEdited() => Edited?.Invoke(this, EventArgs.Empty);

    public override string ToString() => $"{GetType().Name}({Name.Value})";
}

/// <summary>
/// A member holding a T. Its property is its own value, or its owner's property when bound to one.
/// </summary>
public class NodeMember<T> : NodeMember
{
    public NodeMember()
    {
        Property = new PropertyAdapter<T>(new ValueOnlyProperty<T>(default!));
    }

    public IPropertyAdapter<T>? Property { get; protected internal set; }

    public override Type AssociatedType => typeof(T);

    private protected override IPropertyAdapter PropertyCore => Property!;

    public override IItemValue CreateItemValue() => new ItemValue<T>();
}
