/*
 * Stands inside a group's inner graph and exposes the group's outer inputs as outputs. AddNodePort
 * creates an output whose type matches an inner input port and connects the two. Any change to
 * Items makes the enclosing GroupNode re-mirror its ports, so the outer node gains or loses a
 * matching input. At evaluation, the GroupNode's Resource fills OuterInputValues, and Update
 * copies those values into this node's outputs by index.
 */
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Serialization;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Group;

/// <summary>
/// The inside of a group's inputs: each output here carries the value at the group's matching input.
/// </summary>
public class GroupInput : GraphNode, IDynamicPortNode
{
    public GroupInput()
    {
        // Every change to Items triggers a re-mirror, including items restored during Deserialize.
        Items.CollectionChanged += OnBoundaryChanged;
    }

    public NodePortLocation PossibleLocation => NodePortLocation.Right;

    /// <summary>
    /// If the node is not inside a GraphGroup, or the group's parent is not a GroupNode, the chain
    /// yields null and nothing happens.
    /// </summary>
    private void OnBoundaryChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => (FindHierarchicalParent<GraphGroup>()?.HierarchicalParent as GroupNode)?.MirrorBoundaryPorts();

    /// <summary>
    /// Adds an output of the type of an inner input and connects the two.
    /// </summary>
    public virtual bool AddNodePort(INodePort port, [NotNullWhen(true)] out Connection? connection)
    {
        connection = null;
        // Output ports are refused because only inner inputs can be fed from here. A node outside
        // any GraphGroup is refused too. In both cases the method returns false with a null
        // connection.
        if (port is IOutputPort || FindHierarchicalParent<GraphGroup>() is not { } group)
            return false;

        // The port type is built by reflection from the target's AssociatedType. For example, a
        // string input yields GroupInputPort<string>, which carries the same name and display.
        var member = (IOutputPort)Activator.CreateInstance(typeof(GroupInputPort<>).MakeGenericType(port.AssociatedType))!;
        member.Name.Value = port.Name.Value;
        member.Display.Value = port.Display.Value;
        // Adding the port to Items raises CollectionChanged before Connect runs. The outer
        // GroupNode's mirrored input therefore already exists when the connection is made.
        Items.Add(member);
        connection = group.Connect(member, port);
        return true;
    }

    public override void Deserialize(ICoreSerializationContext context)
    {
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

    public class GroupInputPort<T> : OutputPort<T>
    {
    }

    public new class Resource : GraphNode.Resource
    {
        /// <summary>
        /// The group's input values, by index; set by the group before each evaluation.
        /// </summary>
        public IItemValue[]? OuterInputValues { get; set; }

        public override void Update(GraphCompositionContext context)
        {
            // A null OuterInputValues is treated as empty. The loop stops at the shorter array, so
            // with 3 outer values and 2 items only indices 0 and 1 are propagated.
            IItemValue[] outer = OuterInputValues ?? [];
            for (int i = 0; i < Math.Min(outer.Length, ItemValues.Length); i++)
                ItemValues[i].PropagateFrom(outer[i]);
        }

        public new GroupInput GetOriginal() => (GroupInput)base.GetOriginal();

        public new GroupInput RequireOriginal() => (GroupInput)base.RequireOriginal();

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
