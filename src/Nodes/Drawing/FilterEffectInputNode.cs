/*
 * Provides a graph node with one RenderNode output and no inputs. Its resource creates a
 * FilterEffectInputRenderNode when constructed, publishes that same object on every Update and
 * disposes it with itself. ToResource builds the resource, reconciles it with the node, and
 * disposes it if reconciling throws. BindNodePortValues has to run before Update: until it finds
 * the output's slot, the Output setter drops the value.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Rendering;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// The picture entering the effect the graph is rendered as: a FilterEffectInputRenderNode, which
/// draws what the current FilterEffectInputBinding holds when the output is rendered.
/// </summary>
public class FilterEffectInputNode : GraphNode
{
    public FilterEffectInputNode()
    {
        Output = AddOutput<RenderNode>("Output", NodePortDisplays.Output);
    }

    public OutputPort<RenderNode> Output { get; }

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

    /// <summary>
    /// Yields nothing when asked about this exact class and otherwise passes the base scan through.
    /// The other nodes do the same at each level.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(FilterEffectInputNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Owns one FilterEffectInputRenderNode for its whole life.
    /// </summary>
    public class Resource : GraphNode.Resource
    {
        private ItemValue<RenderNode?>? _output_ItemValue;
        private readonly FilterEffectInputRenderNode _renderNode = new();

        public override void Update(GraphCompositionContext context)
        {
            // The same render node goes out on every update, so readers see one stable object.
            // What it draws is fixed at render time, not here.
            Output = _renderNode;
        }

        public RenderNode? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value;
            }
        }

        public new FilterEffectInputNode GetOriginal() => (FilterEffectInputNode)base.GetOriginal();

        public new FilterEffectInputNode RequireOriginal() => (FilterEffectInputNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            FilterEffectInputNode original = RequireOriginal();
            // If the output has no slot, the field stays null and Output reads null.
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<RenderNode?>)ItemValues[outputIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            // The render node lives exactly as long as the resource and is released only here,
            // before the base cleanup.
            _renderNode.Dispose();
            base.Dispose(disposing);
        }
    }
}
