/*
 * Packs two integer inputs, Width and Height, into one PixelSize output. The node declares the
 * ports, and ToResource hands back a nested Resource already reconciled against it.
 * BindNodePortValues then links each port to its ItemValue through ItemIndexMap, and Update reads
 * Width and Height through those links and writes the size. Unbound ports read as 0 and drop
 * writes, so with both inputs unbound Update builds PixelSize(0, 0).
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;
using Galvolia.ProjectSystem;

namespace Galvolia.NodeGraph.Nodes.Utilities.Struct;

/// <summary>
/// Builds a PixelSize, in whole pixels, from the Width and Height inputs. For example, 1920 and
/// 1080 give PixelSize(1920, 1080). A fractional number arriving on a connection is rounded to a
/// whole one (halves to even).
/// </summary>
public class PixelSizeNode : GraphNode
{
    public PixelSizeNode()
    {
        // The output is registered under the literal "Size" while its property is Value; the input
        // literals happen to match their property names.
        Value = this.AddOutput<PixelSize>("Size", NodePortDisplays.Size);
        Width = this.AddInput<int>("Width", NodePortDisplays.Width);
        // No starting values are set here, unlike the SetValue calls in ScaleMatrixNode's
        // constructor.
        Height = this.AddInput<int>("Height", NodePortDisplays.Height);
    }

    // Outputs
    public OutputPort<PixelSize> Value { get; }

    // Inputs
    public InputPort<int> Width { get; }

    public InputPort<int> Height { get; }

    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        // versionBumped starts true and goes to Reconcile by reference; ToResource does not look
        // at it afterwards.
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            // A failed Reconcile leaves nothing behind: the new resource is disposed, and the same
            // exception is rethrown to the caller.
            res.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // No scanned properties of its own, so a scan for exactly PixelSizeNode yields nothing.
        if (typeof(T) != typeof(PixelSizeNode))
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
        /// All three fields start null and are set only by BindNodePortValues when ItemIndexMap
        /// holds the matching port.
        /// </summary>
        private ItemValue<global::Galvolia.Media.PixelSize>? _value_ItemValue;

        private ItemValue<int>? _width_ItemValue;

        private ItemValue<int>? _height_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // Width goes first and Height second, with no check on sign or size, so a zero or
            // negative value reaches the PixelSize constructor exactly as read.
            Value = new Galvolia.Media.PixelSize(Width, Height);
        }

        public global::Galvolia.Media.PixelSize Value
        {
            // Unbound, the output reads as the default PixelSize, and the setter below silently
            // drops what Update writes.
            get { return _value_ItemValue?.Value ?? default(global::Galvolia.Media.PixelSize); }
            set
            {
                if (_value_ItemValue != null)
                {
                    _value_ItemValue.Value = value;
                }
            }
        }

        public int Width
        {
            // An unbound Width reads 0 rather than failing, which is how the all-zero size arises.
            get { return _width_ItemValue?.Value ?? default(int); }
            set
            {
                if (_width_ItemValue != null)
                {
                    _width_ItemValue.Value = value;
                }
            }
        }

        public int Height
        {
            get { return _height_ItemValue?.Value ?? default(int); }
            set
            {
                if (_height_ItemValue != null)
                {
                    _height_ItemValue.Value = value;
                }
            }
        }

        public new PixelSizeNode GetOriginal()
        {
            // Null from the base passes through the cast; an original of another type throws
            // InvalidCastException.
            return (PixelSizeNode)base.GetOriginal();
        }

        public new PixelSizeNode RequireOriginal()
        {
            return (PixelSizeNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            // The base runs before this node's own three lookups.
            base.BindNodePortValues();
            var original = RequireOriginal();
            // A port absent from ItemIndexMap leaves its field unchanged, and binding carries on
            // with the remaining ports.
            if (ItemIndexMap.TryGetValue(original.Value, out var valueIdx))
            {
                _value_ItemValue = (ItemValue<global::Galvolia.Media.PixelSize>)ItemValues[valueIdx];
            }
            if (ItemIndexMap.TryGetValue(original.Width, out var widthIdx))
            {
                // The item stored at that index must be an ItemValue of int; any other type makes
                // this cast throw InvalidCastException.
                _width_ItemValue = (ItemValue<int>)ItemValues[widthIdx];
            }
            if (ItemIndexMap.TryGetValue(original.Height, out var heightIdx))
            {
                _height_ItemValue = (ItemValue<int>)ItemValues[heightIdx];
            }
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            // Forwards to the base without adding any steps.
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposal adds nothing here, and the bound fields are not reset.
            base.Dispose(disposing);
        }
    }
}
