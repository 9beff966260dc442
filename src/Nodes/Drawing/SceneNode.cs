/*
 * Turns the scene drawable on its Scene input into a picture. ToResource creates and reconciles a
 * Resource. On each evaluation, Resource.Update passes the current scene to one SceneRenderNode
 * that the resource keeps for its whole life. That render node is published on Output while a
 * scene is present, and Output is null otherwise. Disposing the resource disposes the render node
 * and nothing else.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Rendering;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// A picture of the scene at Scene, set by the host: the scene's content clipped to its frame.
/// With no scene the output is null.
/// </summary>
public class SceneNode : GraphNode
{
    public SceneNode()
    {
        Output = AddOutput<RenderNode>("Output", NodePortDisplays.Output);
        Scene = AddInput<SceneDrawable>("Scene", DrawingPortDisplays.Scene);
    }

    public OutputPort<RenderNode> Output { get; }

    public InputPort<SceneDrawable> Scene { get; }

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
        if (typeof(T) != typeof(SceneNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Owns one SceneRenderNode, pointed at the scene on each evaluation; the scene's content stays
    /// the host's.
    /// </summary>
    public class Resource : GraphNode.Resource
    {
        private ItemValue<RenderNode?>? _output_ItemValue;
        private ItemValue<SceneDrawable?>? _scene_ItemValue;
        /// <summary>
        /// Created with the resource and reused across evaluations. Update repoints it instead of
        /// replacing it.
        /// </summary>
        private readonly SceneRenderNode _renderNode = new();

        public override void Update(GraphCompositionContext context)
        {
            // The render node is handed the scene even when it is null. Output is then chosen from
            // Scene alone.
            _renderNode.Update(Scene);
            Output = Scene is null ? null : _renderNode;
        }

        public RenderNode? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value;
            }
        }

        public SceneDrawable? Scene => _scene_ItemValue?.Value;

        public new SceneNode GetOriginal() => (SceneNode)base.GetOriginal();

        public new SceneNode RequireOriginal() => (SceneNode)base.RequireOriginal();

        /// <summary>
        /// Finds the Output and Scene slots through ItemIndexMap. Until then Scene reads null, so
        /// Update publishes null.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            SceneNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<RenderNode?>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Scene, out int sceneIndex)) _scene_ItemValue = (ItemValue<SceneDrawable?>)ItemValues[sceneIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        /// <summary>
        /// Only the render node is disposed here; the scene drawable itself is left alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _renderNode.Dispose();
            base.Dispose(disposing);
        }
    }
}
