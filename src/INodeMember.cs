/*
 * Core member of a node: display metadata, a property adapter, an associated type, a
 * topology-change event, and a factory that creates item values.
 */
using System.ComponentModel.DataAnnotations;

using Galvolia.Extensibility;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph;

public interface INodeMember : ICoreObject, IHierarchical, INotifyEdited
{
    IProperty<DisplayAttribute> Display { get; }

    IPropertyAdapter Property { get; }

    Type AssociatedType { get; }

    event EventHandler TopologyChanged;

    IItemValue CreateItemValue();
}
