/*
 * Publishes the evaluation time as a double output and has no inputs. ToResource builds and
 * reconciles a Resource. BindNodePortValues attaches the Time slot, and each Update converts
 * context.Time to seconds and writes it there.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// Outputs the time the graph is evaluated at, in seconds: the context's time, e.g. 1.5 at 1.5 s.
/// </summary>
public class TimeNode : GraphNode
{
    public TimeNode()
    {
        // Using nameof ties the port name to the property name.
        Time = AddOutput<double>(nameof(Time), NodePortDisplays.Time);
    }

    public OutputPort<double> Time { get; }

    /// <summary>
    /// If Reconcile throws, the resource is disposed before rethrowing.
    /// </summary>
    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        // The resource is new, so versionBumped starts true; Reconcile receives it by ref.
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
        // A scan for exactly TimeNode yields nothing, because the node adds no scanned properties;
        // any other T goes to the base scan.
        if (typeof(T) != typeof(TimeNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<double>? _time_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // The value is recomputed from the context on every Update rather than cached; for
            // example, a context at 2.25 s writes 2.25.
            Time = context.Time.ToSeconds();
        }

        /// <summary>
        /// While unbound, reads return 0 and writes are dropped.
        /// </summary>
        public double Time
        {
            get => _time_ItemValue?.Value ?? default;
            set
            {
                if (_time_ItemValue != null) _time_ItemValue.Value = value;
            }
        }

        public new TimeNode GetOriginal() => (TimeNode)base.GetOriginal();

        public new TimeNode RequireOriginal() => (TimeNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            TimeNode original = RequireOriginal();
            // If the Time port has no entry in ItemIndexMap, the field stays null and Update's
            // writes are dropped.
            if (ItemIndexMap.TryGetValue(original.Time, out int timeIndex)) _time_ItemValue = (ItemValue<double>)ItemValues[timeIndex];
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
