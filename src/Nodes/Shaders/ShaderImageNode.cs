/*
 * Provides a graph node that declares a new, cleared shader image, sized either from an explicit
 * rectangle or from another image. The node class declares the ports and their defaults, and
 * ToResource builds the Resource, whose ports BindNodePortValues ties to ItemValue slots. Update
 * takes a snapshot of the inputs and stores a recording callback in Output. That callback uses
 * Image2D over the padded bounds when no Like image is connected and the bounds are non-empty.
 * Otherwise it declares the image against Like, or against the recording's source image, and in
 * either case it clears the result.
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

public class ShaderImageNode : ShaderImageProducerNode
{
    /// <summary>
    /// Format starts at Rgba8UNorm and ResolutionScale at 1, but only when the port exposes a
    /// Property. Bounds and Padding get no starting value.
    /// </summary>
    public ShaderImageNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderImage>>("Output", NodePortDisplays.Output);
        Like = this.AddInput<ShaderGraphValue<ShaderImage>>("Like", ShaderPortDisplays.Get("Like"));
        Bounds = this.AddInput<Rect>("Bounds", ShaderPortDisplays.Get("Bounds"));
        Format = this.AddInput<TextureFormat>("Format", ShaderPortDisplays.Get("Format"));
        Format.Property?.SetValue(TextureFormat.Rgba8UNorm);
        Padding = this.AddInput<float>("Padding", ShaderPortDisplays.Get("Padding"));
        ResolutionScale = this.AddInput<float>("ResolutionScale", ShaderPortDisplays.Get("ResolutionScale"));
        ResolutionScale.Property?.SetValue(1f);
        AddErrorMonitor();
    }

    public OutputPort<ShaderGraphValue<ShaderImage>> Output { get; }

    public InputPort<ShaderGraphValue<ShaderImage>> Like { get; }

    public InputPort<Rect> Bounds { get; }

    public InputPort<TextureFormat> Format { get; }

    public InputPort<float> Padding { get; }

    public InputPort<float> ResolutionScale { get; }

    /// <summary>
    /// Reconciles a new Resource with versionBumped starting true. If reconciliation fails, the
    /// resource is disposed and the exception rethrown.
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
    /// Yields nothing when T is exactly ShaderImageNode; otherwise it passes the base properties
    /// through, lazily on enumeration.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderImageNode))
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
        private ItemValue<ShaderGraphValue<ShaderImage>> _like_ItemValue;
        private ItemValue<Rect> _bounds_ItemValue;
        private ItemValue<TextureFormat> _format_ItemValue;
        private ItemValue<float> _padding_ItemValue;
        private ItemValue<float> _resolutionScale_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // The inputs are copied into locals, so the callback uses their values as of this
            // Update rather than re-reading the slots when a recording runs.
            var like = Like;
            var bounds = Bounds;
            var format = Format;
            var padding = Padding;
            var scale = ResolutionScale;
            Output = new(
                recording =>
                {
                    // With Like unconnected and Bounds 100 by 50, the Image2D branch runs over the
                    // padded rectangle. With Like unconnected and a Bounds width of 0 or below,
                    // the code falls to Declare against SourceImage. With Like connected, Declare
                    // always runs, whatever Bounds holds.
                    ShaderImage image = like is null && bounds.Width > 0 && bounds.Height > 0
                        ? recording.Builder.Image2D(
                            recording.UniqueName("Image"), Padded(bounds, padding), format, scale)
                        : ShaderImageContents.Declare(
                            recording, "Image", recording.Evaluate(like ?? ShaderGraphRecordingContext.SourceImage),
                            format, padding, scale);
                    // Both branches end in the same clear, so Output is always a freshly cleared
                    // image.
                    return ShaderImageContents.Clear(recording, image);
                });
        }

        /// <summary>
        /// Runs only on the Image2D branch and only when a recording runs, so a bad padding value
        /// throws there, not in Update. The Declare branch receives padding as given.
        /// </summary>
        private static Rect Padded(Rect bounds, float padding)
        {
            // Written as !(padding >= 0) so that NaN is rejected along with negative values. For
            // example, 0 and 2.5 pass, while -1 and NaN throw ArgumentOutOfRangeException.
            if (!(padding >= 0))
                throw new ArgumentOutOfRangeException(nameof(padding));
            return bounds.Inflate(padding);
        }

        public ShaderGraphValue<ShaderImage> Output
        {
            // An unbound Output or Like reads as null. A null Like, together with non-empty
            // bounds, is what selects the Image2D branch in Update.
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue is not null)
                    _output_ItemValue.Value = value;
            }
        }

        public ShaderGraphValue<ShaderImage> Like
        {
            get => _like_ItemValue?.Value;
            set
            {
                if (_like_ItemValue is not null)
                    _like_ItemValue.Value = value;
            }
        }

        public Rect Bounds
        {
            // An unbound value port reads as default and drops writes. An unbound ResolutionScale
            // therefore reads 0 rather than the 1 set on the node's port, and an unbound Padding
            // reads 0.
            get => _bounds_ItemValue?.Value ?? default;
            set
            {
                if (_bounds_ItemValue is not null)
                    _bounds_ItemValue.Value = value;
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

        public float Padding
        {
            get => _padding_ItemValue?.Value ?? default;
            set
            {
                if (_padding_ItemValue is not null)
                    _padding_ItemValue.Value = value;
            }
        }

        public float ResolutionScale
        {
            get => _resolutionScale_ItemValue?.Value ?? default;
            set
            {
                if (_resolutionScale_ItemValue is not null)
                    _resolutionScale_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// Typed cast over the base accessor. A null original passes through; an original of
        /// another type throws InvalidCastException.
        /// </summary>
        public new ShaderImageNode GetOriginal() => (ShaderImageNode)base.GetOriginal();

        public new ShaderImageNode RequireOriginal() => (ShaderImageNode)base.RequireOriginal();

        /// <summary>
        /// Runs after the base call. A port missing from ItemIndexMap leaves its slot null, and a
        /// mistyped slot makes its cast throw.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            ShaderImageNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out var outputIndex))
                _output_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Like, out var likeIndex))
                _like_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[likeIndex];
            if (ItemIndexMap.TryGetValue(original.Bounds, out var boundsIndex))
                _bounds_ItemValue = (ItemValue<Rect>)ItemValues[boundsIndex];
            if (ItemIndexMap.TryGetValue(original.Format, out var formatIndex))
                _format_ItemValue = (ItemValue<TextureFormat>)ItemValues[formatIndex];
            if (ItemIndexMap.TryGetValue(original.Padding, out var paddingIndex))
                _padding_ItemValue = (ItemValue<float>)ItemValues[paddingIndex];
            if (ItemIndexMap.TryGetValue(original.ResolutionScale, out var resolutionScaleIndex))
                _resolutionScale_ItemValue = (ItemValue<float>)ItemValues[resolutionScaleIndex];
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
