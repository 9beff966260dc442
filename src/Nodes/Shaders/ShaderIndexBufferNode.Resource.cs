/*
 * Gives the index-buffer node its composition resource and typed access to the node's Output,
 * Buffer, Format and Offset port values. ToResource builds a Resource and reconciles it with the
 * node. BindNodePortValues looks each port up in ItemIndexMap and keeps the matching ItemValue,
 * and the Resource's properties read and write through it. A port that is not found leaves its
 * field null, so its getter returns null or the type's default and its setter does nothing.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public partial class ShaderIndexBufferNode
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
            // A failed reconcile disposes the resource before the exception is rethrown, so the
            // half-built resource is not left undisposed.
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // A scan for exactly ShaderIndexBufferNode yields nothing; a scan for any other type goes
        // to the base scan.
        if (typeof(T) != typeof(ShaderIndexBufferNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
                yield return item;
        }
    }

    public new partial class Resource : GraphNode.Resource
    {
        private ItemValue<ShaderPassConfiguration>? _output_ItemValue;
        private ItemValue<ShaderGraphValue<ShaderBuffer>>? _buffer_ItemValue;
        private ItemValue<IndexFormat>? _format_ItemValue;
        private ItemValue<int>? _offset_ItemValue;

        public ShaderPassConfiguration Output
        {
            // While Output is unbound this returns null, even though the property is not declared
            // nullable.
            get => _output_ItemValue?.Value!;
            set { if (_output_ItemValue is not null) _output_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderBuffer> Buffer
        {
            get => _buffer_ItemValue?.Value!;
            set { if (_buffer_ItemValue is not null) _buffer_ItemValue.Value = value; }
        }

        public IndexFormat Format
        {
            // An unbound port reads UInt16, the zero member, not the constructor's UInt32.
            get => _format_ItemValue?.Value ?? default;
            set { if (_format_ItemValue is not null) _format_ItemValue.Value = value; }
        }

        public int Offset
        {
            // An unbound Offset reads 0, and writes to it are dropped.
            get => _offset_ItemValue?.Value ?? default;
            set { if (_offset_ItemValue is not null) _offset_ItemValue.Value = value; }
        }

        public new ShaderIndexBufferNode GetOriginal() => (ShaderIndexBufferNode)base.GetOriginal();

        public new ShaderIndexBufferNode RequireOriginal() => (ShaderIndexBufferNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            // Each cast expects the ItemValue at the found index to hold the port's value type;
            // otherwise it throws InvalidCastException.
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex))
                _output_ItemValue = (ItemValue<ShaderPassConfiguration>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Buffer, out int bufferIndex))
                _buffer_ItemValue = (ItemValue<ShaderGraphValue<ShaderBuffer>>)ItemValues[bufferIndex];
            if (ItemIndexMap.TryGetValue(original.Format, out int formatIndex))
                _format_ItemValue = (ItemValue<IndexFormat>)ItemValues[formatIndex];
            if (ItemIndexMap.TryGetValue(original.Offset, out int offsetIndex))
                _offset_ItemValue = (ItemValue<int>)ItemValues[offsetIndex];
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
