using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// "Graph inputs": carries into the graph the values its host sets on it. The host calls
/// <see cref="SetValue{T}"/> with a name and a value (the layer's picture, its time, a source),
/// which adds an output of that type the first time, connects that output where the value is
/// needed, and calls SetValue again whenever the value changes; each evaluation outputs the values
/// set last. <see cref="RemoveValue"/> drops an output with its connections. The outputs are saved
/// with the graph, the values are not: the host sets them again.
/// </summary>
public class LayerInputNode : GraphNode
{
    /// <summary>
    /// Sets the value of the output called <paramref name="name"/>, first adding one of type
    /// <typeparamref name="T"/> when there is none (or replacing, at its place, one of another type,
    /// whose connections are dropped). Returns the output, for the host to connect.
    /// </summary>
    public OutputPort<T> SetValue<T>(string name, T value, DisplayAttribute? display = null)
    {
        int index = IndexOf(name);
        if (index < 0 || Items[index] is not LayerInputPort<T> port)
        {
            port = new LayerInputPort<T>();
            port.Name.Value = name;
            port.Display.Value = display ?? new DisplayAttribute { Name = name };
            if (index < 0)
            {
                Items.Add(port);
            }
            else
            {
                FindHierarchicalParent<GraphModel>()?.DisconnectPort(Items[index]);
                Items[index] = port;
            }

            RaiseTopologyChanged();
        }
        else if (display != null)
        {
            port.Display.Value = display;
        }

        port.Property!.SetValue(value);
        return port;
    }

    public bool RemoveValue(string name)
    {
        int index = IndexOf(name);
        if (index < 0)
            return false;

        FindHierarchicalParent<GraphModel>()?.DisconnectPort(Items[index]);
        Items.RemoveAt(index);
        RaiseTopologyChanged();
        return true;
    }

    private int IndexOf(string name)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Name.Value == name)
                return i;
        }

        return -1;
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

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(LayerInputNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// An output whose value is the one the host set last.
    /// </summary>
    public class LayerInputPort<T> : OutputPort<T>
    {
    }

    public new class Resource : GraphNode.Resource
    {
        /// <summary>
        /// Copies each value the host set into its output.
        /// </summary>
        public override void Update(GraphCompositionContext context)
        {
            for (int i = 0; i < Members.Length; i++)
            {
                if (Members[i] is IOutputPort port)
                    ItemValues[i].TryCopyFrom(port.Property);
            }
        }

        public new LayerInputNode GetOriginal() => (LayerInputNode)base.GetOriginal();

        public new LayerInputNode RequireOriginal() => (LayerInputNode)base.RequireOriginal();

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
