/*
 * Turns a string, a font size, a font family and a fill brush into a picture of text. ToResource
 * creates and reconciles a Resource. On each evaluation, Resource.Update reconciles the fill brush
 * into a resource it owns. It then copies the text settings onto one TextBlockRenderNode kept for
 * the resource's life, and publishes that node on Output. Unlike the other drawing nodes, Output
 * is set on every evaluation, even for empty text. The render node and the fill resource are
 * disposed with the resource.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Rendering;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// A picture of a block of text from the origin, painted with the Fill brush (none: the text takes
/// its place but paints nothing). An unknown font family falls back to the default one.
/// </summary>
public class TextNode : GraphNode
{
    public TextNode()
    {
        Output = AddOutput<RenderNode>("Output", NodePortDisplays.Output);
        Text = AddInput<string>("Text", DrawingPortDisplays.Text);
        // The inputs start at empty text, size 24 and the default family. If a port has no
        // property, that value stays at the type's default: null for the strings, 0 for the size.
        Text.Property?.SetValue(string.Empty);
        FontSize = AddInput<float>("FontSize", DrawingPortDisplays.FontSize);
        FontSize.Property?.SetValue(24f);
        FontFamily = AddInput<string>("FontFamily", DrawingPortDisplays.FontFamily);
        // The default family is read from FontManager.Default when the node is constructed, not at
        // each evaluation.
        FontFamily.Property?.SetValue(FontManager.Default.DefaultFamily);
        Fill = AddInput<Brush>("Fill", DrawingPortDisplays.Fill);
        // Marks the Text input for editing as several lines.
        UseMultilineEditor(Text);
    }

    public OutputPort<RenderNode> Output { get; }

    public InputPort<string> Text { get; }

    public InputPort<float> FontSize { get; }

    public InputPort<string> FontFamily { get; }

    public InputPort<Brush> Fill { get; }

    /// <summary>
    /// If reconciling the new resource throws, the resource is disposed and the exception rethrown,
    /// so its render node and fill resource are released.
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
        if (typeof(T) != typeof(TextNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Owns the fill's resource and one TextBlockRenderNode, updated on each evaluation.
    /// </summary>
    public class Resource : GraphNode.Resource
    {
        private ItemValue<RenderNode?>? _output_ItemValue;
        private ItemValue<string?>? _text_ItemValue;
        private ItemValue<float>? _fontSize_ItemValue;
        private ItemValue<string?>? _fontFamily_ItemValue;
        private ItemValue<Brush?>? _fill_ItemValue;
        private Brush.Resource? _fill;
        /// <summary>
        /// Reused on every evaluation; only its properties are reassigned.
        /// </summary>
        private readonly TextBlockRenderNode _renderNode = new();

        public override void Update(GraphCompositionContext context)
        {
            bool fillBumped = false;
            // Brings _fill up to date with the incoming brush. fillBumped is set through the ref
            // parameter and read below.
            ResourceReconciler.ReconcileResource(context, Fill, ref _fill, ref fillBumped);
            // Null text and null family both become empty strings, so the render node never
            // receives null for either.
            _renderNode.Text = Text ?? string.Empty;
            // FontSize reads 0 when the port is unbound, and that 0 is passed on as it is.
            _renderNode.FontSize = FontSize;
            _renderNode.FontFamily = FontFamily ?? string.Empty;
            _renderNode.Fill = _fill;
            // The render node notices another brush resource, not new values in the same one.
            if (fillBumped)
                _renderNode.MarkChanged();
            // The same render node is published on every evaluation, whatever the text.
            Output = _renderNode;
        }

        public RenderNode? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value;
            }
        }

        public string? Text => _text_ItemValue?.Value;

        public float FontSize => _fontSize_ItemValue?.Value ?? default;

        public string? FontFamily => _fontFamily_ItemValue?.Value;

        public Brush? Fill => _fill_ItemValue?.Value;

        public new TextNode GetOriginal() => (TextNode)base.GetOriginal();

        public new TextNode RequireOriginal() => (TextNode)base.RequireOriginal();

        /// <summary>
        /// Finds each port's slot through ItemIndexMap. A missing entry leaves the matching
        /// property reading null or 0.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            TextNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<RenderNode?>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Text, out int textIndex)) _text_ItemValue = (ItemValue<string?>)ItemValues[textIndex];
            if (ItemIndexMap.TryGetValue(original.FontSize, out int fontSizeIndex)) _fontSize_ItemValue = (ItemValue<float>)ItemValues[fontSizeIndex];
            if (ItemIndexMap.TryGetValue(original.FontFamily, out int fontFamilyIndex)) _fontFamily_ItemValue = (ItemValue<string?>)ItemValues[fontFamilyIndex];
            if (ItemIndexMap.TryGetValue(original.Fill, out int fillIndex)) _fill_ItemValue = (ItemValue<Brush?>)ItemValues[fillIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        /// <summary>
        /// The render node is disposed before the fill resource it reads. The field is then cleared
        /// so a repeated Dispose does not release it again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _renderNode.Dispose();
            _fill?.Dispose();
            _fill = null;
            base.Dispose(disposing);
        }
    }
}
