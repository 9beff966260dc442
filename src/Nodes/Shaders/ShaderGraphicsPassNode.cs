using System.Runtime.CompilerServices;

using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Composition;
using Galvolia.Language;
using Galvolia.Engine;
using Galvolia.Graphics.Rendering;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Base node of shader passes that draw pixels — the widest scope all render/composite passes share.
/// </summary>
public abstract class ShaderGraphicsPassNode : ShaderPassNode
{
    protected ShaderGraphicsPassNode()
    {
        // The default format is Rgba8UNorm. If the port has no property, no default is set.
        Format = CreateInput<TextureFormat>(nameof(Format), ShaderPortDisplays.Get(nameof(Format)));
        Format.Property?.SetValue(TextureFormat.Rgba8UNorm);
        Targets = new()
        {
            Name = { Value = "Targets" },
            Display = { Value = ShaderPortDisplays.Get("Targets") },
        };
    }

    /// <summary>
    /// Gets the output texture format shared by every color target of the pass.
    /// </summary>
    public InputPort<TextureFormat> Format { get; }

    /// <summary>
    /// Gets the <see cref="ShaderImage"/> list filled by the upstream nodes.
    /// </summary>
    public ListInputPort<ShaderGraphValue<ShaderImage>> Targets { get; }

    public abstract override Resource ToResource(CompositionContext context);

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // A scan for exactly ShaderGraphicsPassNode yields nothing. Scans for any other type defer
        // to the base scan.
        if (typeof(T) != typeof(ShaderGraphicsPassNode))
        {
            foreach (var item in base.ScanPropertiesCore<T>())
                yield return item;
        }
    }

    new public abstract class Resource : ShaderPassNode.Resource
    {
        /// <summary>
        /// A single format applies to every target. The list holds whatever upstream nodes fed into
        /// Targets, possibly none.
        /// </summary>
        private protected override (TextureFormat, IReadOnlyList<ShaderGraphValue<ShaderImage>>) ReadColorTargets(
            GraphCompositionContext context)
        {
            // The output format is shared by every color target.
            return (Format, context.CollectListInputValues(RequireOriginal().Targets));
        }

        private ItemValue<TextureFormat>? _format_ItemValue;

        public TextureFormat Format
        {
            // Before binding finds the Format port, this reads default and writes are dropped.
            get { return _format_ItemValue?.Value ?? default; }
            set { if (_format_ItemValue != null) { _format_ItemValue.Value = value; } }
        }

        public new ShaderGraphicsPassNode GetOriginal() => (ShaderGraphicsPassNode)base.GetOriginal();

        public new ShaderGraphicsPassNode RequireOriginal() => (ShaderGraphicsPassNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            // When the port has no index, the field stays null and Format keeps its unbound
            // behaviour.
            if (ItemIndexMap.TryGetValue(original.Format, out int formatIndex))
            {
                // Assumes the item at that index holds a TextureFormat. Any other item type throws
                // InvalidCastException.
                _format_ItemValue = (ItemValue<TextureFormat>)ItemValues[formatIndex];
            }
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
