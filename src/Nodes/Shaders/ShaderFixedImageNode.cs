/*
 * Defines a graph node that produces a new, cleared shader image whose size, layout and pixel
 * format come from its own input ports, not from another image. The node class declares the ports
 * and their starting values. ToResource builds the nested Resource, and BindNodePortValues
 * connects that Resource to one ItemValue slot for each port of the original node. Update reads
 * those slots once, packs the values into an ImageDescription and stores a callback in Output.
 * When a recording runs that callback, it declares a uniquely named image and clears it.
 */
using System.Runtime.CompilerServices;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Effects;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderFixedImageNode : ShaderImageProducerNode
{
    /// <summary>
    /// Each starting value is applied only when the port exposes a Property; otherwise the port
    /// keeps whatever it began with. Kind gets no starting value here. If the other ports are left
    /// untouched, the image is 256 by 256, depth 1, with one array layer, one mip level and the
    /// Rgba8UNorm format.
    /// </summary>
    public ShaderFixedImageNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderImage>>("Output", NodePortDisplays.Output);
        Kind = this.AddInput<ImageKind>("Kind", ShaderPortDisplays.Get("Kind"));
        Width = this.AddInput<int>("Width", NodePortDisplays.Width);
        Width.Property?.SetValue(256);
        Height = this.AddInput<int>("Height", NodePortDisplays.Height);
        Height.Property?.SetValue(256);
        Depth = this.AddInput<int>("Depth", NodePortDisplays.Depth);
        Depth.Property?.SetValue(1);
        ArrayLayers = this.AddInput<int>("ArrayLayers", ShaderPortDisplays.Get("ArrayLayers"));
        ArrayLayers.Property?.SetValue(1);
        MipLevels = this.AddInput<int>("MipLevels", ShaderPortDisplays.Get("MipLevels"));
        MipLevels.Property?.SetValue(1);
        Format = this.AddInput<TextureFormat>("Format", ShaderPortDisplays.Get("Format"));
        Format.Property?.SetValue(TextureFormat.Rgba8UNorm);
        AddErrorMonitor();
    }

    public OutputPort<ShaderGraphValue<ShaderImage>> Output { get; }

    public InputPort<ImageKind> Kind { get; }

    public InputPort<int> Width { get; }

    public InputPort<int> Height { get; }

    public InputPort<int> Depth { get; }

    public InputPort<int> ArrayLayers { get; }

    public InputPort<int> MipLevels { get; }

    public InputPort<TextureFormat> Format { get; }

    /// <summary>
    /// versionBumped starts true and is passed by reference, so Reconcile can read and change it.
    /// If Reconcile throws, the half-built resource is disposed before the exception is rethrown.
    /// The caller therefore gets either a reconciled resource or nothing to clean up.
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
    /// Yields nothing when T is exactly ShaderFixedImageNode. For any other T, it passes through
    /// whatever the base yields. Because this is an iterator, nothing runs until the result is
    /// enumerated.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderFixedImageNode))
        {
            foreach (var v in base.ScanPropertiesCore<T>())
            {
                yield return v;
            }
        }
    }

    public class Resource : ShaderImageProducerNode.Resource
    {
        /// <summary>
        /// Each slot stays null until BindNodePortValues finds its port in ItemIndexMap, which is
        /// why every property below checks for null.
        /// </summary>
        private ItemValue<ShaderGraphValue<ShaderImage>> _output_ItemValue;
        private ItemValue<ImageKind> _kind_ItemValue;
        private ItemValue<int> _width_ItemValue;
        private ItemValue<int> _height_ItemValue;
        private ItemValue<int> _depth_ItemValue;
        private ItemValue<int> _arrayLayers_ItemValue;
        private ItemValue<int> _mipLevels_ItemValue;
        private ItemValue<TextureFormat> _format_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // The argument order is Kind, Width, Height, Format, then Depth, ArrayLayers and
            // MipLevels, which differs from the port order; keep it when editing. The values are
            // fixed now, during Update, not when the recording runs, so a later port edit reaches
            // Output only after the next Update.
            var description = new ImageDescription(
                Kind, Width, Height, Format, Depth, ArrayLayers, MipLevels);
            // The callback runs each time a recording evaluates Output. UniqueName gives every
            // declared image its own name, and Clear's result becomes the output value.
            Output = new(
                recording =>
                    ShaderImageContents.Clear(
                        recording, recording.Builder.Image(recording.UniqueName("Image"), description)));
        }

        public ShaderGraphValue<ShaderImage> Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                // Writes are dropped silently when no slot is bound, so Update on an unbound
                // resource leaves Output reading null.
                if (_output_ItemValue is not null)
                    _output_ItemValue.Value = value;
            }
        }

        public ImageKind Kind
        {
            // An unbound getter returns default. An unbound Width, Height, Depth, ArrayLayers or
            // MipLevels therefore reads 0, not the 256 or 1 set on the node's ports.
            get => _kind_ItemValue?.Value ?? default;
            set
            {
                if (_kind_ItemValue is not null)
                    _kind_ItemValue.Value = value;
            }
        }

        public int Width
        {
            get => _width_ItemValue?.Value ?? default;
            set
            {
                if (_width_ItemValue is not null)
                    _width_ItemValue.Value = value;
            }
        }

        public int Height
        {
            get => _height_ItemValue?.Value ?? default;
            set
            {
                if (_height_ItemValue is not null)
                    _height_ItemValue.Value = value;
            }
        }

        public int Depth
        {
            get => _depth_ItemValue?.Value ?? default;
            set
            {
                if (_depth_ItemValue is not null)
                    _depth_ItemValue.Value = value;
            }
        }

        public int ArrayLayers
        {
            get => _arrayLayers_ItemValue?.Value ?? default;
            set
            {
                if (_arrayLayers_ItemValue is not null)
                    _arrayLayers_ItemValue.Value = value;
            }
        }

        public int MipLevels
        {
            get => _mipLevels_ItemValue?.Value ?? default;
            set
            {
                if (_mipLevels_ItemValue is not null)
                    _mipLevels_ItemValue.Value = value;
            }
        }

        public TextureFormat Format
        {
            get => _format_ItemValue?.Value ?? default;
            set
            {
                if (_format_ItemValue is not null)
                    _format_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// Hides the base accessor behind a typed cast. A null original stays null; an original of
        /// another node type throws InvalidCastException.
        /// </summary>
        public new ShaderFixedImageNode GetOriginal() => (ShaderFixedImageNode)base.GetOriginal();

        public new ShaderFixedImageNode RequireOriginal() => (ShaderFixedImageNode)base.RequireOriginal();

        /// <summary>
        /// The base call runs before any lookup. Each port of the original node is looked up by
        /// identity. A port with no entry in ItemIndexMap leaves its slot null, and a slot holding
        /// a differently typed ItemValue makes its cast throw.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            ShaderFixedImageNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out var outputIndex))
                _output_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Kind, out var kindIndex))
                _kind_ItemValue = (ItemValue<ImageKind>)ItemValues[kindIndex];
            if (ItemIndexMap.TryGetValue(original.Width, out var widthIndex))
                _width_ItemValue = (ItemValue<int>)ItemValues[widthIndex];
            if (ItemIndexMap.TryGetValue(original.Height, out var heightIndex))
                _height_ItemValue = (ItemValue<int>)ItemValues[heightIndex];
            if (ItemIndexMap.TryGetValue(original.Depth, out var depthIndex))
                _depth_ItemValue = (ItemValue<int>)ItemValues[depthIndex];
            if (ItemIndexMap.TryGetValue(original.ArrayLayers, out var arrayLayersIndex))
                _arrayLayers_ItemValue = (ItemValue<int>)ItemValues[arrayLayersIndex];
            if (ItemIndexMap.TryGetValue(original.MipLevels, out var mipLevelsIndex))
                _mipLevels_ItemValue = (ItemValue<int>)ItemValues[mipLevelsIndex];
            if (ItemIndexMap.TryGetValue(original.Format, out var formatIndex))
                _format_ItemValue = (ItemValue<TextureFormat>)ItemValues[formatIndex];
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
