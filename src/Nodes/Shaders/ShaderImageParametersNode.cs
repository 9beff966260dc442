/*
 * Wraps an image value in a ShaderImageParametersValue and exposes it as a shader buffer value.
 * The node has one image input and one buffer-typed output. On each Update the Resource wraps the
 * connected image, or ShaderGraphRecordingContext.SourceImage when none is present, and stores the
 * wrapper as the output. Port values reach the Resource only after BindNodePortValues has mapped
 * them to item values.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderImageParametersNode : GraphNode
{
    public ShaderImageParametersNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderBuffer>>("Output", NodePortDisplays.Output);
        Image = this.AddInput<ShaderGraphValue<ShaderImage>>("Image", ShaderPortDisplays.Get("Image"));
    }

    public OutputPort<ShaderGraphValue<ShaderBuffer>> Output { get; }

    public InputPort<ShaderGraphValue<ShaderImage>> Image { get; }

    /// <summary>
    /// Builds the Resource and reconciles it at once. A failed reconcile disposes the instance and
    /// rethrows, so no partly set-up Resource escapes.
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
        // Returns base properties for every T except this exact node type, for which the sequence
        // is empty.
        if (typeof(T) != typeof(ShaderImageParametersNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<ShaderGraphValue<ShaderBuffer>>? _output_ItemValue;
        private ItemValue<ShaderGraphValue<ShaderImage>>? _image_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // Image reads null both when the port is unbound and when its item holds no value, and
            // in either case the source image is used. A new wrapper is created on every Update,
            // even when the image has not changed.
            Output = new ShaderImageParametersValue(Image ?? ShaderGraphRecordingContext.SourceImage);
        }

        public ShaderGraphValue<ShaderBuffer>? Output
        {
            // Unbound, the output reads null and writes to it are discarded.
            get => _output_ItemValue?.Value;
            set { if (_output_ItemValue != null) _output_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderImage>? Image
        {
            get => _image_ItemValue?.Value;
            set { if (_image_ItemValue != null) _image_ItemValue.Value = value; }
        }

        public new ShaderImageParametersNode GetOriginal()
        {
            return (ShaderImageParametersNode)base.GetOriginal();
        }

        public new ShaderImageParametersNode RequireOriginal()
        {
            return (ShaderImageParametersNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            {
                // The cast assumes the item at the mapped index holds exactly this port's value
                // type; a mismatch throws InvalidCastException.
                if (ItemIndexMap.TryGetValue(original.Output, out int index))
                    _output_ItemValue = (ItemValue<ShaderGraphValue<ShaderBuffer>>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Image, out int index))
                    _image_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[index];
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
