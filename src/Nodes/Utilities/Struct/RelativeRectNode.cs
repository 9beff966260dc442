/*
 * Builds a RelativeRect from four float inputs (X, Y, Width and Height) and a RelativeUnit
 * property. The constructor declares the ports and starts Width and Height at 1. The nested
 * Resource binds every member to its entry in ItemValues during BindNodePortValues. On Update it
 * groups X and Y into a Point, groups Width and Height into a Size, and writes the rect with the
 * unit to the output. Members that are not bound read as zero or the default unit, and writes to
 * them are dropped.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;
using Galvolia.ProjectSystem;

namespace Galvolia.NodeGraph.Nodes.Utilities.Struct;

public class RelativeRectNode : GraphNode
{
    public RelativeRectNode()
    {
        Value = this.AddOutput<RelativeRect>("RelativeRect", NodePortDisplays.RelativeRect);
        Unit = this.AddProperty<RelativeUnit>("Unit", NodePortDisplays.Unit);
        X = this.AddInput<float>("X", NodePortDisplays.X);
        Y = this.AddInput<float>("Y", NodePortDisplays.Y);
        Width = this.AddInput<float>("Width", NodePortDisplays.Width);
        Height = this.AddInput<float>("Height", NodePortDisplays.Height);

        // Width and Height start at 1 on the node, while X and Y keep their defaults. The
        // null-conditional skips the call when a port has no Property.
        Width.Property?.SetValue(1f);
        Height.Property?.SetValue(1f);
    }

    // Outputs
    public OutputPort<RelativeRect> Value { get; }

    // Properties
    public NodeMember<RelativeUnit> Unit { get; }

    // Inputs
    public InputPort<float> X { get; }

    public InputPort<float> Y { get; }

    public InputPort<float> Width { get; }

    public InputPort<float> Height { get; }

    /// <summary>
    /// Reconciles a fresh resource against this node; if that fails, the resource is disposed
    /// before the exception is rethrown.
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
        // The node exposes no properties of its own, so a scan for exactly RelativeRectNode yields
        // nothing and other types defer to the base.
        if (typeof(T) != typeof(RelativeRectNode))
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
        /// All six fields stay null until BindNodePortValues finds their members in ItemIndexMap.
        /// </summary>
        private ItemValue<global::Galvolia.Graphics.RelativeRect>? _value_ItemValue;

        private ItemValue<global::Galvolia.Graphics.RelativeUnit>? _unit_ItemValue;

        private ItemValue<float>? _x_ItemValue;

        private ItemValue<float>? _y_ItemValue;

        private ItemValue<float>? _width_ItemValue;

        private ItemValue<float>? _height_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // X 0.25, Y 0.5, Width 1 and Height 1 give a RelativeRect at point (0.25, 0.5) with
            // size (1, 1) in the bound unit. The floats are grouped into a Point and a Size first.
            Value = new Galvolia.Graphics.RelativeRect(new Point(X, Y), new Size(Width, Height), Unit);
        }

        public global::Galvolia.Graphics.RelativeRect Value
        {
            get { return _value_ItemValue?.Value ?? default(global::Galvolia.Graphics.RelativeRect); }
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

        public float Width
        {
            // An unbound Width reads 0 here, not the node's starting value of 1; Height behaves
            // the same way.
            get { return _width_ItemValue?.Value ?? default(float); }
            set
            {
                if (_width_ItemValue != null)
                {
                    _width_ItemValue.Value = value;
                }
            }
        }

        public float Height
        {
            get { return _height_ItemValue?.Value ?? default(float); }
            set
            {
                if (_height_ItemValue != null)
                {
                    _height_ItemValue.Value = value;
                }
            }
        }

        public new RelativeRectNode GetOriginal()
        {
            return (RelativeRectNode)base.GetOriginal();
        }

        public new RelativeRectNode RequireOriginal()
        {
            return (RelativeRectNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            // Each member of the original node is looked up in ItemIndexMap, and its ItemValues
            // entry is cast to the member's type. Members not found leave their field null, and a
            // mismatched item type makes the cast throw.
            var original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Value, out var valueIdx))
            {
                _value_ItemValue = (ItemValue<global::Galvolia.Graphics.RelativeRect>)ItemValues[valueIdx];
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
            if (ItemIndexMap.TryGetValue(original.Width, out var widthIdx))
            {
                _width_ItemValue = (ItemValue<float>)ItemValues[widthIdx];
            }
            if (ItemIndexMap.TryGetValue(original.Height, out var heightIdx))
            {
                _height_ItemValue = (ItemValue<float>)ItemValues[heightIdx];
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
