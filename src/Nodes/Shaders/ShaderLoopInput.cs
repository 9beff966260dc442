/*
 * Keeps a loop group's input and output boundary nodes paired port-for-port by position.
 * ShaderLoopBoundary creates or removes the partner port on the other side. When ShaderLoopInput
 * accepts a new port, it appends a matching GroupOutputPort to the group's ShaderLoopOutput. When
 * one of its items is removed outside history replay, the partner at the same index is
 * disconnected and removed. The Resource class only narrows the original-node accessors to this
 * type.
 */
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using Galvolia.Collections;
using Galvolia.Composition;
using Galvolia.Editor;
using Galvolia.Engine;
using Galvolia.NodeGraph.Nodes.Group;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Shaders;

// Port partnership is keyed by order.
// Add and remove at the same index unless a remap is added here.
internal static class ShaderLoopBoundary
{
    /// <summary>
    /// Closes openPortType over the source's AssociatedType, so an int source with
    /// GroupOutputPort&lt;&gt; yields GroupOutputPort&lt;int&gt;. Name and display are copied, and
    /// the new port is appended at the end so its index matches the source's.
    /// </summary>
    public static void AddPartner(GraphNode partner, INodeMember source, Type openPortType)
    {
        INodeMember member = (INodeMember)Activator.CreateInstance(openPortType.MakeGenericType(source.AssociatedType))!;
        member.Name.Value = source.Name.Value;
        member.Display.Value = source.Display.Value;
        partner.Items.Add(member);
    }

    public static void RemovePartner(GraphGroup group, GraphNode partner, int remaining, int index)
    {
        // Acts only when the partner has exactly one more item than the side that just shrank. For
        // example, if the input now holds 2 items and the output holds 3, output[index] is
        // removed; any other count, or an index past the end, leaves the partner untouched.
        if (partner.Items.Count != remaining + 1 || index >= partner.Items.Count)
            return;

        INodeMember member = partner.Items[index];
        // The member is disconnected from the group before it is removed from the partner's items.
        group.DisconnectPort(member);
        partner.Items.Remove(member);
    }
}

public class ShaderLoopInput : GroupInput
{
    public ShaderLoopInput()
    {
        Items.CollectionChanged += OnItemsChanged;
    }

    public override bool AddNodePort(INodePort port, [NotNullWhen(true)] out Connection? connection)
    {
        // A partner is created only after the base has accepted the port.
        if (!base.AddNodePort(port, out connection))
            return false;

        // Items[^1] is taken as the port the base call just added; only output ports on this side
        // get a partner.
        if (FindHierarchicalParent<GraphGroup>()?.Output.Value is ShaderLoopOutput output &&
            Items[^1] is IOutputPort outputPort)
        {
            // Add to the end; DisconnectPort handles mid-index removal elsewhere.
            ShaderLoopBoundary.AddPartner(output, outputPort, typeof(GroupOutput.GroupOutputPort<>));
        }

        return true;
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Remove &&
            !HistoryReplay.IsActive &&
            FindHierarchicalParent<GraphGroup>() is { } group &&
            group.Output is { Value: ShaderLoopOutput output })
        {
            // Items.Count already excludes the removed item, which is the count RemovePartner
            // compares against.
            ShaderLoopBoundary.RemovePartner(group, output, Items.Count, e.OldStartingIndex);
        }
    }

    public override Resource ToResource(CompositionContext context)
    {
        Resource resource = new();
        bool versionBumped = true;

        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderLoopInput))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GroupInput.Resource
    {
        public new ShaderLoopInput GetOriginal()
        {
            return (ShaderLoopInput)base.GetOriginal();
        }

        public new ShaderLoopInput RequireOriginal()
        {
            return (ShaderLoopInput)base.RequireOriginal();
        }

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
