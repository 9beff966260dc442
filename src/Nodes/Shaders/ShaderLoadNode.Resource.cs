/*
 * Gives the load node its composition resource and typed access to its Output and Load port
 * values. ToResource builds a Resource and reconciles it with the node, disposing it if that
 * fails. BindNodePortValues finds each port in ItemIndexMap and keeps its ItemValue. A port that
 * is not found leaves its field null, so the getter returns null or the default and the setter
 * does nothing.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public partial class ShaderLoadNode
{
    public override Resource ToResource(CompositionContext context)
    {
        var resource = new Resource();
        bool versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            resource.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only a scan for a type other than ShaderLoadNode reaches the base scan.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderLoadNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
                yield return item;
        }
    }

    public new partial class Resource : GraphNode.Resource
    {
        private ItemValue<ShaderPassConfiguration>? _output_ItemValue;
        private ItemValue<AttachmentLoadOp>? _load_ItemValue;

        public ShaderPassConfiguration Output
        {
            get => _output_ItemValue?.Value!;
            set { if (_output_ItemValue is not null) _output_ItemValue.Value = value; }
        }

        public AttachmentLoadOp Load
        {
            // Unbound, Load reads the AttachmentLoadOp member whose value is 0.
            get => _load_ItemValue?.Value ?? default;
            set { if (_load_ItemValue is not null) _load_ItemValue.Value = value; }
        }

        public new ShaderLoadNode GetOriginal() => (ShaderLoadNode)base.GetOriginal();

        public new ShaderLoadNode RequireOriginal() => (ShaderLoadNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex))
                _output_ItemValue = (ItemValue<ShaderPassConfiguration>)ItemValues[outputIndex];
            // The cast throws InvalidCastException if the found ItemValue does not hold an
            // AttachmentLoadOp.
            if (ItemIndexMap.TryGetValue(original.Load, out int loadIndex))
                _load_ItemValue = (ItemValue<AttachmentLoadOp>)ItemValues[loadIndex];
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
