/*
 * Combines two float inputs into a Point output. The node object declares the ports, and
 * ToResource builds and reconciles a nested Resource. In BindNodePortValues the Resource finds
 * each port's slot in ItemValues through ItemIndexMap. Update then reads X and Y through those
 * slots and writes the resulting Point to the output slot. A port missing from the map leaves its
 * field null, so reads give defaults and writes are discarded.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;
using Galvolia.ProjectSystem;

namespace Galvolia.NodeGraph.Nodes.Utilities.Struct;

/// <summary>
/// Builds a Point from the X and Y inputs. For example, 10 and 20 give Point(10, 20).
/// </summary>
public class PointNode : GraphNode
{
    public PointNode()
    {
        // The port instances returned here are the keys BindNodePortValues looks up in
        // ItemIndexMap, so these get-only properties must keep returning the same objects.
        Value = this.AddOutput<Point>("Point", NodePortDisplays.Point);
        X = this.AddInput<float>("X", NodePortDisplays.X);
        Y = this.AddInput<float>("Y", NodePortDisplays.Y);
    }

    // Outputs
    public OutputPort<Point> Value { get; }

    // Inputs
    public InputPort<float> X { get; }

    public InputPort<float> Y { get; }

    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        // A fresh resource starts with versionBumped true; it is passed by ref so Reconcile can
        // update it, and the result is not read here.
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            // The caller never receives a resource whose Reconcile failed, so disposing it here is
            // the only release it gets.
            res.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // No scanned properties of its own, so a scan for exactly PointNode yields nothing.
        if (typeof(T) != typeof(PointNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        /// <summary>
        /// Each slot stays null until BindNodePortValues finds its port; the properties below treat
        /// null as unbound.
        /// </summary>
        private ItemValue<global::Galvolia.Graphics.Point>? _value_ItemValue;

        private ItemValue<float>? _x_ItemValue;

        private ItemValue<float>? _y_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // An unbound X or Y reads 0, so an unconnected node outputs (0, 0).
            Value = new Galvolia.Graphics.Point(X, Y);
        }

        public global::Galvolia.Graphics.Point Value
        {
            get { return _value_ItemValue?.Value ?? default(global::Galvolia.Graphics.Point); }
            set
            {
                if (_value_ItemValue != null)
                {
                    _value_ItemValue.Value = value;
                }
            }
        }

        public float X
        {
            get { return _x_ItemValue?.Value ?? default(float); }
            set
            {
                if (_x_ItemValue != null)
                {
                    _x_ItemValue.Value = value;
                }
            }
        }

        public float Y
        {
            get { return _y_ItemValue?.Value ?? default(float); }
            set
            {
                if (_y_ItemValue != null)
                {
                    _y_ItemValue.Value = value;
                }
            }
        }

        public new PointNode GetOriginal()
        {
            return (PointNode)base.GetOriginal();
        }

        public new PointNode RequireOriginal()
        {
            return (PointNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            // Each port is looked up on its own, so one missing entry leaves only that field null.
            // A slot created for another type would make the cast throw InvalidCastException.
            if (ItemIndexMap.TryGetValue(original.Value, out var valueIdx))
            {
                _value_ItemValue = (ItemValue<global::Galvolia.Graphics.Point>)ItemValues[valueIdx];
            }
            if (ItemIndexMap.TryGetValue(original.X, out var xIdx))
            {
                _x_ItemValue = (ItemValue<float>)ItemValues[xIdx];
            }
            if (ItemIndexMap.TryGetValue(original.Y, out var yIdx))
            {
                _y_ItemValue = (ItemValue<float>)ItemValues[yIdx];
            }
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
