/*
 * Turns the image source on its Source input into a picture. ToResource creates and reconciles a
 * Resource. On each evaluation, Resource.Update hands the source's bitmap to one ImageRenderNode
 * that the resource creates once and keeps. That render node is published on Output only while it
 * holds a bitmap. The image source is only read here; the render node is the one thing this
 * resource disposes.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Rendering;
using Galvolia.Media.Source;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// A picture of the image at Source, set by the host, drawn from the origin at one unit per pixel.
/// With no image (or a disposed one) the output is null.
/// </summary>
public class ImageSourceNode : GraphNode
{
    public ImageSourceNode()
    {
        Output = AddOutput<RenderNode>("Output", NodePortDisplays.Output);
        Source = AddInput<ImageSource>("Source", DrawingPortDisplays.Source);
    }

    public OutputPort<RenderNode> Output { get; }

    public InputPort<ImageSource> Source { get; }

    /// <summary>
    /// If reconciling the new resource throws, the resource is disposed and the exception rethrown,
    /// so its render node is released.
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
        if (typeof(T) != typeof(ImageSourceNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Owns one ImageRenderNode, given the source's bitmap on each evaluation.
    /// </summary>
    public class Resource : GraphNode.Resource
    {
        private ItemValue<RenderNode?>? _output_ItemValue;
        private ItemValue<ImageSource?>? _source_ItemValue;
        /// <summary>
        /// Created with the resource and reused on every evaluation, so it lives exactly as long as
        /// the resource.
        /// </summary>
        private readonly ImageRenderNode _renderNode = new();

        public override void Update(GraphCompositionContext context)
        {
            // A null or disposed source clears the bitmap, so the render node does not keep
            // drawing a picture from an earlier evaluation.
            _renderNode.Bitmap = Source is { IsDisposed: false } source ? source.Bitmap : null;
            // Output is null instead of an empty render node. This also covers a live source whose
            // Bitmap is null.
            Output = _renderNode.Bitmap is null ? null : _renderNode;
        }

        public RenderNode? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value;
            }
        }

        public ImageSource? Source => _source_ItemValue?.Value;

        public new ImageSourceNode GetOriginal() => (ImageSourceNode)base.GetOriginal();

        public new ImageSourceNode RequireOriginal() => (ImageSourceNode)base.RequireOriginal();

        /// <summary>
        /// Finds the Output and Source slots through ItemIndexMap. A missing entry leaves the field
        /// null, so Source reads null and Output writes are dropped.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            ImageSourceNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<RenderNode?>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Source, out int sourceIndex)) _source_ItemValue = (ItemValue<ImageSource?>)ItemValues[sourceIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        /// <summary>
        /// Only the render node is disposed. The ImageSource is read, never disposed, by this
        /// resource.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _renderNode.Dispose();
            base.Dispose(disposing);
        }
    }
}
