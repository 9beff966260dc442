/*
 * Builds a Rect from a TopLeft point input and a Size input. The node declares the three ports.
 * Its Resource binds those ports to entries in ItemValues in BindNodePortValues. On each Update it
 * reads both inputs and writes the combined Rect to the output. Before binding succeeds, reads
 * return default values and writes are dropped.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;
using Galvolia.ProjectSystem;

namespace Galvolia.NodeGraph.Nodes.Utilities.Struct;

public class RectNode : GraphNode
{
    public RectNode()
    {
        Value = this.AddOutput<Rect>("Rect", NodePortDisplays.Rect);
        Position = this.AddInput<Point>("TopLeft", NodePortDisplays.TopLeft);
        Size = this.AddInput<Size>("Size", NodePortDisplays.Size);
    }

    // Outputs
    public OutputPort<Rect> Value { get; }

    // Inputs
    public InputPort<Point> Position { get; }

    public InputPort<Size> Size { get; }

    /// <summary>
    /// Reconciles a fresh resource against this node. If that throws, the resource is disposed and
    /// the exception rethrown, so no half-built resource escapes.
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
        // The node adds no properties of its own, so a scan for exactly RectNode yields nothing
        // while scans for other types defer to the base.
        if (typeof(T) != typeof(RectNode))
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
        /// Each of these fields stays null until BindNodePortValues finds its port in ItemIndexMap.
        /// </summary>
        private ItemValue<global::Galvolia.Graphics.Rect>? _value_ItemValue;

        private ItemValue<global::Galvolia.Graphics.Point>? _position_ItemValue;

        private ItemValue<global::Galvolia.Graphics.Size>? _size_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // A Position of (10, 20) with a Size of (30, 40) yields a Rect built from that corner
            // and size. Unbound inputs contribute their default values.
            Value = new Galvolia.Graphics.Rect(Position, Size);
        }

        public global::Galvolia.Graphics.Rect Value
        {
            // Returns the default Rect while unbound, and the setter below ignores writes in that
            // state.
            get { return _value_ItemValue?.Value ?? default(global::Galvolia.Graphics.Rect); }
            set
            {
                if (_value_ItemValue != null)
                {
                    _value_ItemValue.Value = value;
                }
            }
        }

        public global::Galvolia.Graphics.Point Position
        {
            get { return _position_ItemValue?.Value ?? default(global::Galvolia.Graphics.Point); }
            set
            {
                if (_position_ItemValue != null)
                {
                    _position_ItemValue.Value = value;
                }
            }
        }

        public global::Galvolia.Graphics.Size Size
        {
            get { return _size_ItemValue?.Value ?? default(global::Galvolia.Graphics.Size); }
            set
            {
                if (_size_ItemValue != null)
                {
                    _size_ItemValue.Value = value;
                }
            }
        }

        public new RectNode GetOriginal()
        {
            return (RectNode)base.GetOriginal();
        }

        public new RectNode RequireOriginal()
        {
            return (RectNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            // Ports absent from ItemIndexMap leave their field null. A found index whose item has
            // a different value type makes the cast throw.
            var original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Value, out var valueIdx))
            {
                _value_ItemValue = (ItemValue<global::Galvolia.Graphics.Rect>)ItemValues[valueIdx];
            }
            if (ItemIndexMap.TryGetValue(original.Position, out var positionIdx))
            {
                _position_ItemValue = (ItemValue<global::Galvolia.Graphics.Point>)ItemValues[positionIdx];
            }
            if (ItemIndexMap.TryGetValue(original.Size, out var sizeIdx))
            {
                _size_ItemValue = (ItemValue<global::Galvolia.Graphics.Size>)ItemValues[sizeIdx];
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
