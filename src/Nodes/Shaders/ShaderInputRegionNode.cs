/*
 * Attaches an input region to an image value in a shader graph. The node takes an image, a
 * Transform matrix preset to identity and a Padding float, and registers an error monitor. Each
 * Update builds a ShaderSampledImageValue from the image, or from the recording context's source
 * image when none is present. That value keeps any sampler the upstream value already carries and
 * pairs it with a new ShaderInputRegion made from Transform and Padding. The Resource derives from
 * ShaderImageProducerNode.Resource rather than the plain graph resource.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderInputRegionNode : ShaderImageProducerNode
{
    public ShaderInputRegionNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderImage>>("Output", NodePortDisplays.Output);
        Image = this.AddInput<ShaderGraphValue<ShaderImage>>("Image", ShaderPortDisplays.Get("Image"));
        Transform = this.AddInput<Matrix>("Transform", ShaderPortDisplays.Get("Transform"));
        // The preset applies only when the port has a backing property; otherwise the
        // null-conditional skips it.
        Transform.Property?.SetValue(Matrix.Identity);
        Padding = this.AddInput<float>("Padding", ShaderPortDisplays.Get("Padding"));
        AddErrorMonitor();
    }

    public OutputPort<ShaderGraphValue<ShaderImage>> Output { get; }

    public InputPort<ShaderGraphValue<ShaderImage>> Image { get; }

    public InputPort<Matrix> Transform { get; }

    public InputPort<float> Padding { get; }

    /// <summary>
    /// Reconciles a new Resource with versionBumped true, and disposes it before rethrowing if that
    /// step fails.
    /// </summary>
    public override Resource ToResource(CompositionContext context)
    {
        Resource instance = new();
        bool versionBumped = true;

        try
        {
            instance.Reconcile(this, context, ref versionBumped);
            return instance;
        }
        catch
        {
            instance.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // Asking for this exact node type yields no properties; other types get the base list
        // unchanged.
        if (typeof(T) != typeof(ShaderInputRegionNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : ShaderImageProducerNode.Resource
    {
        private ItemValue<ShaderGraphValue<ShaderImage>>? _output_ItemValue;
        private ItemValue<ShaderGraphValue<ShaderImage>>? _image_ItemValue;
        private ItemValue<Matrix>? _transform_ItemValue;
        private ItemValue<float>? _padding_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // A null Image, whether unbound or empty, falls back to the source image, so Output is
            // never null after Update.
            ShaderGraphValue<ShaderImage> imageValue = Image ?? ShaderGraphRecordingContext.SourceImage;
            // Only a ShaderSampledImageValue input carries its sampler forward; any other image
            // value gets a null sampler. The region is built solely from this node's Transform and
            // Padding.
            Output = new ShaderSampledImageValue(imageValue, (imageValue as ShaderSampledImageValue)?.Sampler, new ShaderInputRegion(Transform, Padding));
        }

        public ShaderGraphValue<ShaderImage>? Output
        {
            get => _output_ItemValue?.Value;
            set { if (_output_ItemValue != null) _output_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderImage>? Image
        {
            get => _image_ItemValue?.Value;
            set { if (_image_ItemValue != null) _image_ItemValue.Value = value; }
        }

        public Matrix Transform
        {
            // Unbound, Transform reads as default(Matrix) and Padding as 0.
            get => _transform_ItemValue?.Value ?? default;
            set { if (_transform_ItemValue != null) _transform_ItemValue.Value = value; }
        }

        public float Padding
        {
            get => _padding_ItemValue?.Value ?? 0;
            set { if (_padding_ItemValue != null) _padding_ItemValue.Value = value; }
        }

        public new ShaderInputRegionNode GetOriginal()
        {
            return (ShaderInputRegionNode)base.GetOriginal();
        }

        public new ShaderInputRegionNode RequireOriginal()
        {
            return (ShaderInputRegionNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            {
                // Each port is looked up on its own, so one absent from ItemIndexMap leaves only
                // its own field unbound.
                if (ItemIndexMap.TryGetValue(original.Output, out int index))
                    _output_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Image, out int index))
                    _image_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Transform, out int index))
                    _transform_ItemValue = (ItemValue<Matrix>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Padding, out int index))
                    _padding_ItemValue = (ItemValue<float>)ItemValues[index];
            }
        }

        /// <summary>
        /// Adds nothing to the base reconcile; the override only forwards.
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
