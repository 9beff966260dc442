/*
 * Wraps a FilterEffect so that its properties become inputs and its result becomes a RenderNode
 * output. Each Update copies the inputs into the resource's own effect object and reconciles that
 * object into a FilterEffect.Resource. It then creates or updates a FilterEffectRenderNode over
 * it. A picture arriving at Input becomes the render node's only child through a
 * ReferencesChildRenderNode. When Input is null the child is removed and the output becomes null.
 * The effect resource, render node and child are kept between updates and released in Dispose.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Effects;
using Galvolia.Graphics.Rendering;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// Applies a filter effect to the picture at Input. The effect's parameters are inputs, one per
/// property of the effect. With no picture the output is null.
/// </summary>
public class FilterEffectNode<T> : DrawingObjectNode<T>
    where T : FilterEffect, new()
{
    public FilterEffectNode()
    {
        Output = AddOutput<RenderNode>("Output", NodePortDisplays.Output);
        Input = AddInput<RenderNode>("Input", NodePortDisplays.Input);
        // Called last, so the effect's property inputs come after the Output and Input ports.
        AddPropertyInputs();
    }

    public OutputPort<RenderNode> Output { get; }

    public InputPort<RenderNode> Input { get; }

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

    protected override IEnumerable<IProperty> ScanPropertiesCore<TScan>()
    {
        if (typeof(TScan) != typeof(FilterEffectNode<T>))
        {
            foreach (IProperty property in base.ScanPropertiesCore<TScan>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Owns the effect's resource and a FilterEffectRenderNode whose one child refers to the
    /// arriving picture (which stays its producer's); both are kept and updated across evaluations.
    /// </summary>
    public new class Resource : DrawingObjectNode<T>.Resource
    {
        private ItemValue<RenderNode?>? _output_ItemValue;
        private ItemValue<RenderNode?>? _input_ItemValue;
        private FilterEffect.Resource? _effect;
        private FilterEffectRenderNode? _renderNode;
        private ReferencesChildRenderNode? _picture;

        public override void Update(GraphCompositionContext context)
        {
            // Runs first, so Object already holds the current input values when it is reconciled
            // into the effect resource below.
            base.Update(context);
            bool versionBumped = false;
            // Creates _effect on the first call and updates the same resource on later calls.
            ResourceReconciler.ReconcileResource(context, Object, ref _effect, ref versionBumped);
            FilterEffect.Resource effect = _effect!;
            // The render node is built once around the effect resource and afterwards only given
            // the current resource.
            if (_renderNode is null)
                _renderNode = new FilterEffectRenderNode(effect);
            else
                _renderNode.Update(effect);

            // With no picture, the old child is removed so the render node draws nothing stale,
            // and readers get null instead of an empty effect.
            if (Input is not { } input)
            {
                DetachPicture();
                Output = null;
                return;
            }

            // A child is added only while none exists and removed only by DetachPicture, so the
            // render node holds at most one child. Later pictures only retarget it.
            if (_picture is null)
            {
                _picture = new ReferencesChildRenderNode(input);
                _renderNode.AddChild(_picture);
            }
            else
            {
                _picture.Update(input);
            }

            // Output is set only once the child points at the current picture.
            Output = _renderNode;
        }

        private void DetachPicture()
        {
            // Repeated null inputs return here after the first detach.
            if (_picture is null)
                return;

            // Clears every child, which is at most the one picture, before disposing the
            // reference. A non-null _picture implies _renderNode was already created.
            _renderNode?.RemoveRange(0, _renderNode.Children.Count);
            _picture.Dispose();
            _picture = null;
        }

        public RenderNode? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// Read-only: the resource consumes the picture and never writes the input's slot.
        /// </summary>
        public RenderNode? Input => _input_ItemValue?.Value;

        public new FilterEffectNode<T> GetOriginal() => (FilterEffectNode<T>)base.GetOriginal();

        public new FilterEffectNode<T> RequireOriginal() => (FilterEffectNode<T>)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            FilterEffectNode<T> original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<RenderNode?>)ItemValues[outputIndex];
            // A port without a slot leaves its field null. Output writes are then dropped, and
            // Input reads null, which Update treats as no picture.
            if (ItemIndexMap.TryGetValue(original.Input, out int inputIndex)) _input_ItemValue = (ItemValue<RenderNode?>)ItemValues[inputIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the render node disposes the reference child, which leaves the picture alone.
            _renderNode?.Dispose();
            // Disposed after the render node that was built on it.
            _effect?.Dispose();
            (_renderNode, _picture, _effect) = (null, null, null);
            base.Dispose(disposing);
        }
    }
}
