/*
 * Combines a PixelPoint input and a PixelSize input into one PixelRect output. The node declares
 * the three ports, and ToResource returns a nested Resource already reconciled against the node.
 * In that Resource, BindNodePortValues pairs each port with its ItemValue through ItemIndexMap,
 * and Update reads Position and Size through those pairs and writes the rectangle. An unbound port
 * reads as its type's default and drops writes, so with nothing bound the rectangle is built from
 * a default point and a default size.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;
using Galvolia.ProjectSystem;

namespace Galvolia.NodeGraph.Nodes.Utilities.Struct;

/// <summary>
/// Builds a PixelRect from a top-left pixel point and a pixel size. The output is recomputed every time the
/// resource's Update runs.
/// </summary>
public class PixelRectNode : GraphNode
{
    public PixelRectNode()
    {
        Value = this.AddOutput<PixelRect>("Rect", NodePortDisplays.Rect);
        // The input property is called Position but its port is registered under the literal
        // "TopLeft", and the output under "Rect"; renaming either property leaves these strings as
        // they are.
        Position = this.AddInput<PixelPoint>("TopLeft", NodePortDisplays.TopLeft);
        Size = this.AddInput<PixelSize>("Size", NodePortDisplays.Size);
    }

    // Outputs
    public OutputPort<PixelRect> Value { get; }

    // Inputs
    public InputPort<PixelPoint> Position { get; }

    public InputPort<PixelSize> Size { get; }

    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        // versionBumped is handed to Reconcile by reference; its value afterwards is not used
        // here.
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            // If Reconcile fails, the half-built resource is disposed before the exception goes
            // on, so the caller never receives it.
            res.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // PixelRectNode declares no scanned properties of its own, so a scan for exactly PixelRectNode
        // yields nothing. Other types fall through to the base.
        if (typeof(T) != typeof(PixelRectNode))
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
        /// These fields are null until BindNodePortValues binds them; every property below falls
        /// back to a default or drops the write while its field is null.
        /// </summary>
        private ItemValue<global::Galvolia.Media.PixelRect>? _value_ItemValue;

        private ItemValue<global::Galvolia.Media.PixelPoint>? _position_ItemValue;

        private ItemValue<global::Galvolia.Media.PixelSize>? _size_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // Both inputs go unchanged to the constructor, point first. For example, Position (10,
            // 20) and Size (100, 50) become new PixelRect((10, 20), (100, 50)). An unbound input
            // contributes its default struct instead.
            Value = new Galvolia.Media.PixelRect(Position, Size);
        }

        public global::Galvolia.Media.PixelRect Value
        {
            // With no bound output item this reads the default PixelRect, whatever Update last
            // computed, because the setter below stored nothing.
            get { return _value_ItemValue?.Value ?? default(global::Galvolia.Media.PixelRect); }
            set
            {
                if (_value_ItemValue != null)
                {
                    _value_ItemValue.Value = value;
                }
            }
        }

        public global::Galvolia.Media.PixelPoint Position
        {
            // Reads the bound item's current value on each access; nothing is cached in this
            // resource.
            get { return _position_ItemValue?.Value ?? default(global::Galvolia.Media.PixelPoint); }
            set
            {
                if (_position_ItemValue != null)
                {
                    _position_ItemValue.Value = value;
                }
            }
        }

        public global::Galvolia.Media.PixelSize Size
        {
            get { return _size_ItemValue?.Value ?? default(global::Galvolia.Media.PixelSize); }
            set
            {
                if (_size_ItemValue != null)
                {
                    _size_ItemValue.Value = value;
                }
            }
        }

        public new PixelRectNode GetOriginal()
        {
            // The cast passes null through and throws InvalidCastException for an original of
            // another type.
            return (PixelRectNode)base.GetOriginal();
        }

        public new PixelRectNode RequireOriginal()
        {
            return (PixelRectNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            // The base call comes first; the lookups below then read ItemIndexMap and ItemValues
            // for this node's ports.
            base.BindNodePortValues();
            var original = RequireOriginal();
            // Each lookup is independent: a port not found in ItemIndexMap keeps its previous
            // field value, and the other two are still bound.
            if (ItemIndexMap.TryGetValue(original.Value, out var valueIdx))
            {
                _value_ItemValue = (ItemValue<global::Galvolia.Media.PixelRect>)ItemValues[valueIdx];
            }
            if (ItemIndexMap.TryGetValue(original.Position, out var positionIdx))
            {
                // The item at that index must be an ItemValue of PixelPoint, or the cast throws
                // InvalidCastException.
                _position_ItemValue = (ItemValue<global::Galvolia.Media.PixelPoint>)ItemValues[positionIdx];
            }
            if (ItemIndexMap.TryGetValue(original.Size, out var sizeIdx))
            {
                _size_ItemValue = (ItemValue<global::Galvolia.Media.PixelSize>)ItemValues[sizeIdx];
            }
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            // Adds no steps beyond the base Reconcile.
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            // Only forwards to the base; the ItemValue fields are left as they are.
            base.Dispose(disposing);
        }
    }
}
