/*
 * Turns the video source on its Source input into a picture of one frame. ToResource creates and
 * reconciles a Resource. On each evaluation, Resource.Update offsets the graph time by the node's
 * Start and asks the source for that frame. It gives the frame to one ImageRenderNode kept for the
 * resource's life. Output carries that render node only while it has a bitmap. The video source is
 * only read; the render node is what this resource disposes.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Rendering;
using Galvolia.Media.Source;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// A picture of the video at Source, set by the host: the frame at the graph's time less the node's
/// Start, drawn from the origin at one unit per pixel. With no video (or a disposed one) the output
/// is null.
/// </summary>
public class VideoSourceNode : GraphNode
{
    public VideoSourceNode()
    {
        Output = AddOutput<RenderNode>("Output", NodePortDisplays.Output);
        Source = AddInput<VideoSource>("Source", DrawingPortDisplays.Source);
    }

    public OutputPort<RenderNode> Output { get; }

    public InputPort<VideoSource> Source { get; }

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
        if (typeof(T) != typeof(VideoSourceNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Owns one ImageRenderNode, given the current frame on each evaluation.
    /// </summary>
    public class Resource : GraphNode.Resource
    {
        private ItemValue<RenderNode?>? _output_ItemValue;
        private ItemValue<VideoSource?>? _source_ItemValue;
        private readonly ImageRenderNode _renderNode = new();

        public override void Update(GraphCompositionContext context)
        {
            // The frame time is relative to the node's Start. For example, graph time 5 s with
            // Start 2 s asks for the frame at 3 s. Start is read from the node on every
            // evaluation.
            MediaTime time = context.Time - RequireOriginal().Start;
            // A null or disposed source clears the bitmap, so no frame from an earlier evaluation
            // remains on the render node.
            _renderNode.Bitmap = Source is { IsDisposed: false } source ? source.GetFrame(time) : null;
            // If GetFrame returns null, Output is null as well rather than an empty render node.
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

        public VideoSource? Source => _source_ItemValue?.Value;

        public new VideoSourceNode GetOriginal() => (VideoSourceNode)base.GetOriginal();

        public new VideoSourceNode RequireOriginal() => (VideoSourceNode)base.RequireOriginal();

        /// <summary>
        /// Finds the Output and Source slots through ItemIndexMap. Until then Source reads null and
        /// Update publishes nothing.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            VideoSourceNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<RenderNode?>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Source, out int sourceIndex)) _source_ItemValue = (ItemValue<VideoSource?>)ItemValues[sourceIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        /// <summary>
        /// Only the render node is disposed; the video source is not touched.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _renderNode.Dispose();
            base.Dispose(disposing);
        }
    }
}
