/*
 * Acts as the inner end of a group's outputs: its dynamic items are input ports, each paired with
 * an output on the group. Whenever Items changes, the GroupNode holding the enclosing GraphGroup
 * mirrors its boundary ports. AddNodePort therefore updates the outer side as soon as it adds an
 * input, and only then connects that input to the inner output it copies. ToResource wraps the
 * node in a Resource.
 */
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Group;

/// <summary>
/// The inside of a group's outputs: what reaches an input here leaves at the group's matching output.
/// </summary>
public class GroupOutput : GraphNode, IDynamicPortNode
{
    public GroupOutput()
    {
        Items.CollectionChanged += OnBoundaryChanged;
    }

    public NodePortLocation PossibleLocation => NodePortLocation.Left;

    /// <summary>
    /// Does nothing when the node sits in no GraphGroup or when the group's parent is not a
    /// GroupNode.
    /// </summary>
    private void OnBoundaryChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => (FindHierarchicalParent<GraphGroup>()?.HierarchicalParent as GroupNode)?.MirrorBoundaryPorts();

    /// <summary>
    /// Adds an input of the type of an inner output and connects the two.
    /// </summary>
    public virtual bool AddNodePort(INodePort port, [NotNullWhen(true)] out Connection? connection)
    {
        connection = null;
        // Anything but an output port, or a node outside any group, is refused: the method returns
        // false and leaves connection null.
        if (port is not IOutputPort output || FindHierarchicalParent<GraphGroup>() is not { } group)
            return false;

        // The input takes the inner port's AssociatedType, so a float output gets a
        // GroupOutputPort<float>.
        var member = (INodePort)Activator.CreateInstance(typeof(GroupOutputPort<>).MakeGenericType(port.AssociatedType))!;
        member.Name.Value = port.Name.Value;
        member.Display.Value = port.Display.Value;
        // Adding the item fires OnBoundaryChanged before the connection exists.
        Items.Add(member);
        connection = group.Connect(output, member);
        return true;
    }

    public override void Deserialize(ICoreSerializationContext context)
    {
        // Restoring the items first puts them in Items before base.Deserialize runs.
        RestoreItems(context);
        base.Deserialize(context);
    }

    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            res.Dispose();
            throw;
        }
    }

    public class GroupOutputPort<T> : InputPort<T>
    {
    }

    public new class Resource : GraphNode.Resource
    {
        public new GroupOutput GetOriginal() => (GroupOutput)base.GetOriginal();

        public new GroupOutput RequireOriginal() => (GroupOutput)base.RequireOriginal();

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
