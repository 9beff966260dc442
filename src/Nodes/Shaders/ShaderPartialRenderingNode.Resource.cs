/*
 * Gives the partial-rendering node its composition resource and typed access to its one Output
 * port value. ToResource creates a Resource and reconciles it against the node. BindNodePortValues
 * stores the Output port's ItemValue only when ItemIndexMap contains that port.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public partial class ShaderPartialRenderingNode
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
            // Disposing before the rethrow means a resource whose reconcile failed is not left
            // undisposed.
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // A scan for ShaderPartialRenderingNode itself returns nothing; other types are handed to
        // the base.
        if (typeof(T) != typeof(ShaderPartialRenderingNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
                yield return item;
        }
    }

    public new partial class Resource : GraphNode.Resource
    {
        private ItemValue<ShaderPassConfiguration>? _output_ItemValue;

        public ShaderPassConfiguration Output
        {
            // With no bound ItemValue this returns null and the setter ignores the value.
            get => _output_ItemValue?.Value!;
            set { if (_output_ItemValue is not null) _output_ItemValue.Value = value; }
        }

        public new ShaderPartialRenderingNode GetOriginal() => (ShaderPartialRenderingNode)base.GetOriginal();

        public new ShaderPartialRenderingNode RequireOriginal() => (ShaderPartialRenderingNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            if (ItemIndexMap.TryGetValue(RequireOriginal().Output, out int outputIndex))
                _output_ItemValue = (ItemValue<ShaderPassConfiguration>)ItemValues[outputIndex];
        }

        /// <summary>
        /// Adds nothing to the base reconciliation; the Output value comes through the bound
        /// ItemValue.
        /// </summary>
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
