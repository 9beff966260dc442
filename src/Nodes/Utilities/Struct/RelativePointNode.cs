/*
 * Builds a RelativePoint from float X and Y inputs plus a RelativeUnit member. Unit is declared as
 * a node property rather than an input port, but the Resource binds it just like the ports.
 * BindNodePortValues resolves each member to its entry in ItemValues. Update then reads X, Y and
 * Unit and writes the resulting point to the output. Any member left unbound reads as its default
 * and ignores writes.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;
using Galvolia.ProjectSystem;

namespace Galvolia.NodeGraph.Nodes.Utilities.Struct;

public class RelativePointNode : GraphNode
{
    public RelativePointNode()
    {
        Value = this.AddOutput<RelativePoint>("RelativePoint", NodePortDisplays.RelativePoint);
        // Declared through AddProperty, so it is a NodeMember rather than an InputPort like X and
        // Y.
        Unit = this.AddProperty<RelativeUnit>("Unit", NodePortDisplays.Unit);
        X = this.AddInput<float>("X", NodePortDisplays.X);
        Y = this.AddInput<float>("Y", NodePortDisplays.Y);
    }

    // Outputs
    public OutputPort<RelativePoint> Value { get; }

    // Properties
    public NodeMember<RelativeUnit> Unit { get; }

    // Inputs
    public InputPort<float> X { get; }

    public InputPort<float> Y { get; }

    /// <summary>
    /// Reconciles a fresh resource against this node, disposing it and rethrowing if reconciliation
    /// fails.
    /// </summary>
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
        // The node contributes no properties of its own: a scan for exactly RelativePointNode
        // yields nothing, and other types defer to the base.
        if (typeof(T) != typeof(RelativePointNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<global::Galvolia.Graphics.RelativePoint>? _value_ItemValue;

        private ItemValue<global::Galvolia.Graphics.RelativeUnit>? _unit_ItemValue;

        private ItemValue<float>? _x_ItemValue;

        private ItemValue<float>? _y_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // X 0.5, Y 0.25 and the bound Unit are combined into one RelativePoint. If Unit is
            // unbound, default(RelativeUnit) is used instead.
            Value = new Galvolia.Graphics.RelativePoint(X, Y, Unit);
        }

        public global::Galvolia.Graphics.RelativePoint Value
        {
            get { return _value_ItemValue?.Value ?? default(global::Galvolia.Graphics.RelativePoint); }
            set
            {
                if (_value_ItemValue != null)
                {
                    _value_ItemValue.Value = value;
                }
            }
        }

        public global::Galvolia.Graphics.RelativeUnit Unit
        {
            // Reads default(RelativeUnit) until bound, so Update still runs without a bound unit.
            get { return _unit_ItemValue?.Value ?? default(global::Galvolia.Graphics.RelativeUnit); }
            set
            {
                if (_unit_ItemValue != null)
                {
                    _unit_ItemValue.Value = value;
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

        public new RelativePointNode GetOriginal()
        {
            return (RelativePointNode)base.GetOriginal();
        }

        public new RelativePointNode RequireOriginal()
        {
            return (RelativePointNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            // RequireOriginal supplies the node whose members are the lookup keys. Each member
            // found in ItemIndexMap has its ItemValues entry cast to the matching type, and
            // members not found keep a null field.
            var original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Value, out var valueIdx))
            {
                _value_ItemValue = (ItemValue<global::Galvolia.Graphics.RelativePoint>)ItemValues[valueIdx];
            }
            if (ItemIndexMap.TryGetValue(original.Unit, out var unitIdx))
            {
                _unit_ItemValue = (ItemValue<global::Galvolia.Graphics.RelativeUnit>)ItemValues[unitIdx];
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
