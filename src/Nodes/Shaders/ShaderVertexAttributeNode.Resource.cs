/*
 * Gives a vertex-attribute node a composition resource whose typed properties read and write the
 * item values behind the node's Output, Location, Format and Offset ports. ToResource creates the
 * resource and runs Reconcile on it. BindNodePortValues must then find each port in ItemIndexMap
 * before the matching property does anything, since an unbound property reads as its type's
 * default and drops writes. Reconcile and Dispose add nothing to the base behaviour.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public partial class ShaderVertexAttributeNode
{
    /// <summary>
    /// versionBumped starts at true for the fresh resource. If Reconcile throws, the half-built
    /// resource is disposed and the same exception is rethrown, so callers never hold a partly
    /// reconciled one.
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
    /// Yields no properties when T is exactly ShaderVertexAttributeNode, since this node scans none
    /// of its own; any other T passes through to the base scan.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderVertexAttributeNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
                yield return item;
        }
    }

    public new partial class Resource : GraphNode.Resource
    {
        /// <summary>
        /// Each field stays null until BindNodePortValues finds the matching port, and every
        /// property below guards on that.
        /// </summary>
        private ItemValue<VertexAttributeDescription>? _output_ItemValue;
        private ItemValue<int>? _location_ItemValue;
        private ItemValue<VertexFormat>? _format_ItemValue;
        private ItemValue<int>? _offset_ItemValue;

        public VertexAttributeDescription Output
        {
            get => _output_ItemValue?.Value ?? default;
            set { if (_output_ItemValue is not null) _output_ItemValue.Value = value; }
        }

        public int Location
        {
            get => _location_ItemValue?.Value ?? default;
            set { if (_location_ItemValue is not null) _location_ItemValue.Value = value; }
        }

        public VertexFormat Format
        {
            get => _format_ItemValue?.Value ?? default;
            set { if (_format_ItemValue is not null) _format_ItemValue.Value = value; }
        }

        public int Offset
        {
            get => _offset_ItemValue?.Value ?? default;
            set { if (_offset_ItemValue is not null) _offset_ItemValue.Value = value; }
        }

        public new ShaderVertexAttributeNode GetOriginal() => (ShaderVertexAttributeNode)base.GetOriginal();

        public new ShaderVertexAttributeNode RequireOriginal() => (ShaderVertexAttributeNode)base.RequireOriginal();

        /// <summary>
        /// A port missing from ItemIndexMap leaves its field null rather than throwing. An entry of
        /// another item-value type at a found index would throw InvalidCastException at the cast.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex))
                _output_ItemValue = (ItemValue<VertexAttributeDescription>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Location, out int locationIndex))
                _location_ItemValue = (ItemValue<int>)ItemValues[locationIndex];
            if (ItemIndexMap.TryGetValue(original.Format, out int formatIndex))
                _format_ItemValue = (ItemValue<VertexFormat>)ItemValues[formatIndex];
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
