/*
 * Gives a vertex-buffer node a composition resource whose typed properties read and write the item
 * values behind its Output, Buffer, Binding, Offset, Stride and Rate ports. ToResource builds the
 * resource through Reconcile and disposes it if that throws. BindNodePortValues links each port
 * found in ItemIndexMap to its field. Before that, or for a port it does not find, reads give null
 * or the type's default and writes are dropped. Reconcile and Dispose only forward to the base
 * class.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public partial class ShaderVertexBufferNode
{
    /// <summary>
    /// versionBumped starts true because the resource is new. A throwing Reconcile leaves nothing
    /// behind, since the resource is disposed before the exception is rethrown unchanged.
    /// </summary>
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
    /// The node scans no properties of its own, so T equal to ShaderVertexBufferNode yields an
    /// empty sequence, and every other T is answered by the base scan.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderVertexBufferNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
                yield return item;
        }
    }

    // Attributes is a list input, which Update collects itself, so it has no item value here.
    public new partial class Resource : GraphNode.Resource
    {
        /// <summary>
        /// Each field stays null until BindNodePortValues binds it, and stays null for a port it
        /// cannot find.
        /// </summary>
        private ItemValue<ShaderPassConfiguration>? _output_ItemValue;
        private ItemValue<ShaderGraphValue<ShaderBuffer>>? _buffer_ItemValue;
        private ItemValue<int>? _binding_ItemValue;
        private ItemValue<int>? _offset_ItemValue;
        private ItemValue<int>? _stride_ItemValue;
        private ItemValue<VertexInputRate>? _rate_ItemValue;

        /// <summary>
        /// While Output is unbound, the getter returns null even though the type is not nullable;
        /// the ! only quiets the compiler. Buffer below behaves the same way.
        /// </summary>
        public ShaderPassConfiguration Output
        {
            get => _output_ItemValue?.Value!;
            set { if (_output_ItemValue is not null) _output_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderBuffer> Buffer
        {
            get => _buffer_ItemValue?.Value!;
            set { if (_buffer_ItemValue is not null) _buffer_ItemValue.Value = value; }
        }

        /// <summary>
        /// Binding, Offset, Stride and Rate read as zero, or as the enum's zero value, while
        /// unbound.
        /// </summary>
        public int Binding
        {
            get => _binding_ItemValue?.Value ?? default;
            set { if (_binding_ItemValue is not null) _binding_ItemValue.Value = value; }
        }

        public int Offset
        {
            get => _offset_ItemValue?.Value ?? default;
            set { if (_offset_ItemValue is not null) _offset_ItemValue.Value = value; }
        }

        public int Stride
        {
            get => _stride_ItemValue?.Value ?? default;
            set { if (_stride_ItemValue is not null) _stride_ItemValue.Value = value; }
        }

        public VertexInputRate Rate
        {
            get => _rate_ItemValue?.Value ?? default;
            set { if (_rate_ItemValue is not null) _rate_ItemValue.Value = value; }
        }

        public new ShaderVertexBufferNode GetOriginal() => (ShaderVertexBufferNode)base.GetOriginal();

        public new ShaderVertexBufferNode RequireOriginal() => (ShaderVertexBufferNode)base.RequireOriginal();

        /// <summary>
        /// Runs the base binding first, then RequireOriginal supplies the node whose ports are
        /// looked up. A mismatched item-value type at a found index throws InvalidCastException.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex))
                _output_ItemValue = (ItemValue<ShaderPassConfiguration>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Buffer, out int bufferIndex))
                _buffer_ItemValue = (ItemValue<ShaderGraphValue<ShaderBuffer>>)ItemValues[bufferIndex];
            if (ItemIndexMap.TryGetValue(original.Binding, out int bindingIndex))
                _binding_ItemValue = (ItemValue<int>)ItemValues[bindingIndex];
            if (ItemIndexMap.TryGetValue(original.Offset, out int offsetIndex))
                _offset_ItemValue = (ItemValue<int>)ItemValues[offsetIndex];
            if (ItemIndexMap.TryGetValue(original.Stride, out int strideIndex))
                _stride_ItemValue = (ItemValue<int>)ItemValues[strideIndex];
            if (ItemIndexMap.TryGetValue(original.Rate, out int rateIndex))
                _rate_ItemValue = (ItemValue<VertexInputRate>)ItemValues[rateIndex];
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
