/*
 * Mirror of ShaderLoopInput for the output side of a loop group. Adding an input port here appends
 * a matching GroupInputPort to the group's ShaderLoopInput. Removing an item outside history
 * replay removes the input-side partner at the same index through ShaderLoopBoundary. The Resource
 * class only narrows the original-node accessors to this type.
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

public class ShaderLoopOutput : GroupOutput
{
    public ShaderLoopOutput()
    {
        Items.CollectionChanged += OnItemsChanged;
    }

    public override bool AddNodePort(INodePort port, [NotNullWhen(true)] out Connection? connection)
    {
        if (!base.AddNodePort(port, out connection))
            return false;

        // Items[^1] is taken as the port the base call just added, and only input ports here get a
        // partner on the input boundary.
        if (FindHierarchicalParent<GraphGroup>()?.Input.Value is ShaderLoopInput input &&
            Items[^1] is IInputPort inputPort)
        {
            ShaderLoopBoundary.AddPartner(input, inputPort, typeof(GroupInput.GroupInputPort<>));
        }

        return true;
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Remove &&
            !HistoryReplay.IsActive &&
            FindHierarchicalParent<GraphGroup>() is { } group &&
            group.Input is { Value: ShaderLoopInput input })
        {
            // Passes the already-reduced item count and the removed item's old index, so the same
            // position is removed on the input side.
            ShaderLoopBoundary.RemovePartner(group, input, Items.Count, e.OldStartingIndex);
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
        if (typeof(T) != typeof(ShaderLoopOutput))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GroupOutput.Resource
    {
        public new ShaderLoopOutput GetOriginal()
        {
            return (ShaderLoopOutput)base.GetOriginal();
        }

        public new ShaderLoopOutput RequireOriginal()
        {
            return (ShaderLoopOutput)base.RequireOriginal();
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
