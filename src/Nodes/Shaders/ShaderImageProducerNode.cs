using Galvolia.Composition;
using Galvolia.Engine;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Base of the nodes whose output is a shader image. When that image is drawn as a picture and
/// recording or running the shader graph fails, the message is shown on the node's Error monitor.
/// </summary>
public abstract class ShaderImageProducerNode : GraphNode, IShaderPictureOwner
{
    private ShaderErrorReports? _errors;

    public NodeMonitor<string> Error { get; private set; } = null!;

    public abstract override Resource ToResource(CompositionContext context);

    // Each subclass calls this last, so the monitor follows the node's ports.
    private protected void AddErrorMonitor()
    {
        Error = AddTextMonitor("Error", NodePortDisplays.Error);
        _errors = new ShaderErrorReports(Error!);
    }

    // A node that never added its monitor has nowhere to show a failure.
    void IShaderPictureOwner.ReportPictureFailure(object picture, string message)
        => _errors?.ReportPicture(picture, message);

    void IShaderPictureOwner.WithdrawPictureFailure(object picture) => _errors?.WithdrawPicture(picture);

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // No scanned properties of its own, so a scan for exactly this type yields nothing.
        if (typeof(T) != typeof(ShaderImageProducerNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public new abstract class Resource : GraphNode.Resource
    {
        public new ShaderImageProducerNode GetOriginal() => (ShaderImageProducerNode)base.GetOriginal();

        public new ShaderImageProducerNode RequireOriginal() => (ShaderImageProducerNode)base.RequireOriginal();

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
