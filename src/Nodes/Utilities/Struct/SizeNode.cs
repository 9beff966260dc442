/*
 * Builds a Size from float Width and Height inputs. The node declares the ports. Its Resource
 * binds them to entries in ItemValues during BindNodePortValues. On each Update it writes the new
 * Size to the output. Unbound members read as zero or the default Size, and writes to them are
 * ignored.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;
using Galvolia.ProjectSystem;

namespace Galvolia.NodeGraph.Nodes.Utilities.Struct;

public class SizeNode : GraphNode
{
    public SizeNode()
    {
        Value = this.AddOutput<Size>("Size", NodePortDisplays.Size);
        Width = this.AddInput<float>("Width", NodePortDisplays.Width);
        Height = this.AddInput<float>("Height", NodePortDisplays.Height);
    }

    // Outputs
    public OutputPort<Size> Value { get; }

    // Inputs
    public InputPort<float> Width { get; }

    public InputPort<float> Height { get; }

    /// <summary>
    /// Reconciles a fresh resource against this node, disposing it and rethrowing if reconciliation
    /// throws.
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
        // The node has no properties of its own, so only scans for other types, which go to the
        // base, yield anything.
        if (typeof(T) != typeof(SizeNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<global::Galvolia.Graphics.Size>? _value_ItemValue;

        private ItemValue<float>? _width_ItemValue;

        private ItemValue<float>? _height_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // Width 1920 and Height 1080 become Size(1920, 1080); an unbound input contributes 0.
            Value = new Galvolia.Graphics.Size(Width, Height);
        }

        public global::Galvolia.Graphics.Size Value
        {
            // Returns the default Size until the output is bound, and the setter drops writes
            // until then.
            get { return _value_ItemValue?.Value ?? default(global::Galvolia.Graphics.Size); }
            set
            {
                if (_value_ItemValue != null)
                {
                    _value_ItemValue.Value = value;
                }
            }
        }

        public float Width
        {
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

        public new SizeNode GetOriginal()
        {
            return (SizeNode)base.GetOriginal();
        }

        public new SizeNode RequireOriginal()
        {
            return (SizeNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            // Looks up each port of the original node in ItemIndexMap; ports not found keep a null
            // field, and a found item of another type makes the cast throw.
            var original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Value, out var valueIdx))
            {
                _value_ItemValue = (ItemValue<global::Galvolia.Graphics.Size>)ItemValues[valueIdx];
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
