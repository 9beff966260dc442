/*
 * Measures the bounds of a connected render node and exposes its X, Y, Width and Height as float
 * outputs. ToResource builds a Resource and reconciles it against this node. BindNodePortValues
 * then attaches the port item values, and Update computes the rectangle. Measurement goes through
 * the current filter-effect binding when one exists, and otherwise through a preview render in the
 * context's target domain. A null input, or a missing target domain, produces an empty rectangle.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Graphics.Rendering;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

public class MeasureNode : GraphNode
{
    public MeasureNode()
    {
        X = AddOutput<float>("X", NodePortDisplays.X);
        Y = AddOutput<float>("Y", NodePortDisplays.Y);
        Width = AddOutput<float>("Width", NodePortDisplays.Width);
        Height = AddOutput<float>("Height", NodePortDisplays.Height);
        Input = AddInput<RenderNode>("Output", NodePortDisplays.Output);
    }

    public OutputPort<float> X { get; }

    public OutputPort<float> Y { get; }

    public OutputPort<float> Width { get; }

    public OutputPort<float> Height { get; }

    public InputPort<RenderNode> Input { get; }

    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        bool versionBumped = true;
        try
        {
            // If Reconcile throws, the half-built resource is disposed before the exception is
            // rethrown, so the caller gets only the exception and no resource to dispose.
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
        if (typeof(T) != typeof(MeasureNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<float>? _x_ItemValue;
        private ItemValue<float>? _y_ItemValue;
        private ItemValue<float>? _width_ItemValue;
        private ItemValue<float>? _height_ItemValue;
        private ItemValue<RenderNode?>? _input_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // Starts empty so that a null Input, or a render that fails for lack of a target
            // domain, still writes all four outputs from an empty rectangle.
            var rect = Graphics.Rect.Empty;
            RenderNode? input = Input;
            if (input is not null)
            {
                // When a filter-effect binding is current, it measures the subtree, and no render
                // request is issued here.
                if (FilterEffectInputBinding.TryGetCurrent(out var binding))
                {
                    rect = binding.MeasureSubtree(input);
                }
                else
                {
                    try
                    {
                        // Renders the input with preview intent in the context's target domain and
                        // returns the renderer's measured bounds; the callback passes null to
                        // Measure.
                        rect = TargetDomainFallback.Render(
                            input,
                            new RenderNodeRenderRequest { Intent = RenderIntent.Preview },
                            context.TargetDomain,
                            renderer => renderer.Measure(null).QueryBounds);
                    }
                    catch (RenderTargetDomainRequiredException) when (context.TargetDomain is null)
                    {
                        // The exception is swallowed only when the context has no target domain;
                        // with a domain set, it propagates out of Update.
                        rect = Graphics.Rect.Empty;
                    }
                }
            }

            // All four outputs are written whenever Update completes, so values from a previous
            // Update are replaced even when nothing was measured.
            X = rect.X;
            Y = rect.Y;
            Width = rect.Width;
            Height = rect.Height;
        }

        public float X
        {
            get => _x_ItemValue?.Value ?? default;
            set
            {
                if (_x_ItemValue != null) _x_ItemValue.Value = value;
            }
        }

        public float Y
        {
            get => _y_ItemValue?.Value ?? default;
            set
            {
                if (_y_ItemValue != null) _y_ItemValue.Value = value;
            }
        }

        public float Width
        {
            get => _width_ItemValue?.Value ?? default;
            set
            {
                if (_width_ItemValue != null) _width_ItemValue.Value = value;
            }
        }

        public float Height
        {
            get => _height_ItemValue?.Value ?? default;
            set
            {
                if (_height_ItemValue != null) _height_ItemValue.Value = value;
            }
        }

        public RenderNode? Input
        {
            // Unlike the float ports, an unbound Input reads as null, which Update treats as
            // nothing to measure.
            get => _input_ItemValue?.Value;
            set
            {
                if (_input_ItemValue != null) _input_ItemValue.Value = value;
            }
        }

        public new MeasureNode GetOriginal() => (MeasureNode)base.GetOriginal();

        public new MeasureNode RequireOriginal() => (MeasureNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            MeasureNode original = RequireOriginal();
            // Each port found in ItemIndexMap gets its item value cached. Ports not found keep a
            // null field, so their reads return default and their writes are ignored.
            if (ItemIndexMap.TryGetValue(original.X, out int xIndex)) _x_ItemValue = (ItemValue<float>)ItemValues[xIndex];
            if (ItemIndexMap.TryGetValue(original.Y, out int yIndex)) _y_ItemValue = (ItemValue<float>)ItemValues[yIndex];
            if (ItemIndexMap.TryGetValue(original.Width, out int widthIndex)) _width_ItemValue = (ItemValue<float>)ItemValues[widthIndex];
            if (ItemIndexMap.TryGetValue(original.Height, out int heightIndex)) _height_ItemValue = (ItemValue<float>)ItemValues[heightIndex];
            if (ItemIndexMap.TryGetValue(original.Input, out int inputIndex)) _input_ItemValue = (ItemValue<RenderNode?>)ItemValues[inputIndex];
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
