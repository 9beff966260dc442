using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Rendering;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// Shows the picture at Input on its Preview monitor: the renderer's image of the whole picture,
/// at most <see cref="PreviewSize"/> pixels on its longer side. It renders inside the evaluation,
/// with the monitor busy meanwhile, and again only when the picture is another one or has changes
/// (which the host accepts once it drew the frame). A picture that cannot bound itself is drawn over
/// the context's target domain, else shows nothing.
/// </summary>
public class PreviewNode : GraphNode
{
    public const int PreviewSize = 256;

    public PreviewNode()
    {
        Input = AddInput<RenderNode>("Input", NodePortDisplays.Input);
        Preview = new NodeMonitor<Bitmap?> { ContentKind = NodeMonitorContentKind.Image };
        Preview.Name.Value = "Preview";
        Preview.Display.Value = DrawingPortDisplays.Preview;
        Items.Add(Preview);
    }

    public InputPort<RenderNode> Input { get; }

    public NodeMonitor<Bitmap?> Preview { get; }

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
        if (typeof(T) != typeof(PreviewNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<RenderNode?>? _input_ItemValue;
        private RenderNode? _shown;

        public override void Update(GraphCompositionContext context)
        {
            NodeMonitor<Bitmap?> monitor = RequireOriginal().Preview;
            if (!monitor.IsEnabled.Value)
                return;

            RenderNode? input = Input;
            if (input is null)
            {
                if (_shown != null)
                    monitor.Value = null;
                _shown = null;
                return;
            }

            if (ReferenceEquals(input, _shown) && !input.HasChanges && monitor.Value != null)
                return;

            monitor.IsBusy = true;
            try
            {
                monitor.Value = TargetDomainFallback.Render(
                    input,
                    new RenderNodeRenderRequest { Intent = RenderIntent.Preview },
                    context.TargetDomain,
                    renderer => renderer.RasterizePreview(PreviewSize, out _));
            }
            catch (RenderTargetDomainRequiredException)
            {
                monitor.Value = null;
            }
            finally
            {
                monitor.IsBusy = false;
            }

            _shown = input;
        }

        public RenderNode? Input => _input_ItemValue?.Value;

        public new PreviewNode GetOriginal() => (PreviewNode)base.GetOriginal();

        public new PreviewNode RequireOriginal() => (PreviewNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            PreviewNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Input, out int inputIndex)) _input_ItemValue = (ItemValue<RenderNode?>)ItemValues[inputIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            _shown = null;
            base.Dispose(disposing);
        }
    }
}
