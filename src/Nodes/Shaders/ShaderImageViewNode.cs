/*
 * Provides a graph node that exposes a view onto an existing shader image: a chosen image kind
 * over a range of mip levels and array layers, starting at given base indices. The node class
 * declares the ports and their defaults, ToResource builds the Resource, and BindNodePortValues
 * ties each port to its ItemValue slot. Update takes a snapshot of the inputs and stores a
 * callback in Output. When a recording runs it, the callback passes the source image through
 * recording.Require and asks the builder for a uniquely named view over it. No new image is
 * declared and nothing is cleared.
 */
using System.Runtime.CompilerServices;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Effects;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderImageViewNode : ShaderImageProducerNode
{
    /// <summary>
    /// MipLevels and ArrayLayers start at 1, but only when the port exposes a Property. Kind,
    /// BaseMip and BaseLayer get no starting value here.
    /// </summary>
    public ShaderImageViewNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderImage>>("Output", NodePortDisplays.Output);
        Image = this.AddInput<ShaderGraphValue<ShaderImage>>("Image", ShaderPortDisplays.Get("Image"));
        Kind = this.AddInput<ImageKind>("Kind", ShaderPortDisplays.Get("Kind"));
        BaseMip = this.AddInput<int>("BaseMip", ShaderPortDisplays.Get("BaseMip"));
        MipLevels = this.AddInput<int>("MipLevels", ShaderPortDisplays.Get("MipLevels"));
        MipLevels.Property?.SetValue(1);
        BaseLayer = this.AddInput<int>("BaseLayer", ShaderPortDisplays.Get("BaseLayer"));
        ArrayLayers = this.AddInput<int>("ArrayLayers", ShaderPortDisplays.Get("ArrayLayers"));
        ArrayLayers.Property?.SetValue(1);
        AddErrorMonitor();
    }

    public OutputPort<ShaderGraphValue<ShaderImage>> Output { get; }

    public InputPort<ShaderGraphValue<ShaderImage>> Image { get; }

    public InputPort<ImageKind> Kind { get; }

    public InputPort<int> BaseMip { get; }

    public InputPort<int> MipLevels { get; }

    public InputPort<int> BaseLayer { get; }

    public InputPort<int> ArrayLayers { get; }

    /// <summary>
    /// Reconciles a new Resource with versionBumped starting true. If reconciliation throws, the
    /// resource is disposed and the exception rethrown, so no partly built resource escapes.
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
    /// Yields nothing when T is exactly ShaderImageViewNode. For any other T, it passes the base
    /// properties through lazily.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderImageViewNode))
        {
            foreach (var v in base.ScanPropertiesCore<T>())
            {
                yield return v;
            }
        }
    }

    public class Resource : ShaderImageProducerNode.Resource
    {
        private ItemValue<ShaderGraphValue<ShaderImage>> _output_ItemValue;
        private ItemValue<ShaderGraphValue<ShaderImage>> _image_ItemValue;
        private ItemValue<ImageKind> _kind_ItemValue;
        private ItemValue<int> _baseMip_ItemValue;
        private ItemValue<int> _mipLevels_ItemValue;
        private ItemValue<int> _baseLayer_ItemValue;
        private ItemValue<int> _arrayLayers_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // These values are copied at Update time and the callback uses the copies, so a port
            // edit reaches Output only after another Update.
            var image = Image;
            var kind = Kind;
            var baseMip = BaseMip;
            var mipLevels = MipLevels;
            var baseLayer = BaseLayer;
            var arrayLayers = ArrayLayers;
            // Unlike ShaderImageNode, there is no fallback to the recording's source image; the
            // input goes through recording.Require with the Image port's string. The numbers reach
            // Builder.View exactly as read, in the order kind, base mip, mip count, base layer,
            // layer count. For example, BaseMip 2, MipLevels 3, BaseLayer 0 and ArrayLayers 1
            // arrive as 2, 3, 0, 1, because this class does no range checking of its own.
            Output = new(
                recording =>
                    recording.Builder.View(
                        recording.UniqueName("View"),
                        recording.Require(image, NodeGraphStrings.ShaderPort_Image),
                        kind,
                        baseMip,
                        mipLevels,
                        baseLayer,
                        arrayLayers));
        }

        public ShaderGraphValue<ShaderImage> Output
        {
            // An unbound Output or Image reads as null. A null Image is still handed to
            // recording.Require when the callback runs.
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue is not null)
                    _output_ItemValue.Value = value;
            }
        }

        public ShaderGraphValue<ShaderImage> Image
        {
            get => _image_ItemValue?.Value;
            set
            {
                if (_image_ItemValue is not null)
                    _image_ItemValue.Value = value;
            }
        }

        public ImageKind Kind
        {
            // An unbound integer port reads 0 and drops writes. An unbound MipLevels or
            // ArrayLayers therefore yields 0, not the 1 set on the node's ports.
            get => _kind_ItemValue?.Value ?? default;
            set
            {
                if (_kind_ItemValue is not null)
                    _kind_ItemValue.Value = value;
            }
        }

        public int BaseMip
        {
            get => _baseMip_ItemValue?.Value ?? default;
            set
            {
                if (_baseMip_ItemValue is not null)
                    _baseMip_ItemValue.Value = value;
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

        public int BaseLayer
        {
            get => _baseLayer_ItemValue?.Value ?? default;
            set
            {
                if (_baseLayer_ItemValue is not null)
                    _baseLayer_ItemValue.Value = value;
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

        /// <summary>
        /// Hides the base accessor behind a typed cast. A null original stays null; an original of
        /// another node type throws InvalidCastException.
        /// </summary>
        public new ShaderImageViewNode GetOriginal() => (ShaderImageViewNode)base.GetOriginal();

        public new ShaderImageViewNode RequireOriginal() => (ShaderImageViewNode)base.RequireOriginal();

        /// <summary>
        /// Runs after the base call. Each port of the original node is looked up by identity in
        /// ItemIndexMap. A missing entry leaves its slot null, so the property falls back to
        /// default or null. A slot of the wrong ItemValue type makes its cast throw.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            ShaderImageViewNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out var outputIndex))
                _output_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Image, out var imageIndex))
                _image_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[imageIndex];
            if (ItemIndexMap.TryGetValue(original.Kind, out var kindIndex))
                _kind_ItemValue = (ItemValue<ImageKind>)ItemValues[kindIndex];
            if (ItemIndexMap.TryGetValue(original.BaseMip, out var baseMipIndex))
                _baseMip_ItemValue = (ItemValue<int>)ItemValues[baseMipIndex];
            if (ItemIndexMap.TryGetValue(original.MipLevels, out var mipLevelsIndex))
                _mipLevels_ItemValue = (ItemValue<int>)ItemValues[mipLevelsIndex];
            if (ItemIndexMap.TryGetValue(original.BaseLayer, out var baseLayerIndex))
                _baseLayer_ItemValue = (ItemValue<int>)ItemValues[baseLayerIndex];
            if (ItemIndexMap.TryGetValue(original.ArrayLayers, out var arrayLayersIndex))
                _arrayLayers_ItemValue = (ItemValue<int>)ItemValues[arrayLayersIndex];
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
