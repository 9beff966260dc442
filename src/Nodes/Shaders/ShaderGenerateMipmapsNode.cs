/*
 * Defines a shader graph node that records mipmap generation for an image, plus its composition
 * resource. ToResource builds and reconciles a Resource, and BindNodePortValues links its Output,
 * Image and Filter properties to item value slots. Update then stores on Output a callback that,
 * at recording time, requires the input image, emits a GenerateMipmaps step on it and returns that
 * same image.
 */
using Galvolia.Graphics;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderGenerateMipmapsNode : ShaderImageProducerNode
{
    public ShaderGenerateMipmapsNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderImage>>("Output", NodePortDisplays.Output);
        Image = this.AddInput<ShaderGraphValue<ShaderImage>>("Image", ShaderPortDisplays.Get("Image"));
        Filter = this.AddInput<SamplerFilter>("Filter", ShaderPortDisplays.Get("Filter"));
        // Filter starts as Linear, but only when the port has a property to hold it.
        Filter.Property?.SetValue(SamplerFilter.Linear);
        AddErrorMonitor();
    }

    public OutputPort<ShaderGraphValue<ShaderImage>> Output { get; }
    public InputPort<ShaderGraphValue<ShaderImage>> Image { get; }
    public InputPort<SamplerFilter> Filter { get; }

    public override Resource ToResource(Galvolia.Composition.CompositionContext context)
    {
        var r = new Resource();
        bool versionBumped = true;
        try
        {
            r.Reconcile(this, context, ref versionBumped);
            return r;
        }
        catch
        {
            // Disposes the unfinished resource before rethrowing, so a failed reconcile does not
            // leave it undisposed.
            r.Dispose();
            throw;
        }
    }

    protected override System.Collections.Generic.IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // Yields no properties when T is exactly this node type; otherwise the base scan passes
        // through.
        if (typeof(T) != typeof(ShaderGenerateMipmapsNode))
        {
            foreach (var p in base.ScanPropertiesCore<T>()) yield return p;
        }
    }

    public class Resource : ShaderImageProducerNode.Resource
    {
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>? _output_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>? _image_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<SamplerFilter>? _filter_ItemValue;

        public override void Update(Galvolia.NodeGraph.Composition.GraphCompositionContext context)
        {
            // The locals capture the inputs at Update time; the callback runs later during
            // recording and does not read the slots again.
            var wire = Image;
            var filter = Filter;
            Output = new ShaderGraphValue<ShaderImage>(recording =>
            {
                // Unlike the color conversion node, there is no fallback to the source image: the
                // wire goes through recording.Require, with the Image port name as its label.
                var image = recording.Require(wire, NodeGraphStrings.ShaderPort_Image);
                recording.Builder.GenerateMipmaps(recording.UniqueName("Mipmaps"), image, filter);
                // The callback returns the input image itself, so downstream nodes receive the
                // same image with the mipmap step recorded on it.
                return image;
            });
        }
        public ShaderGraphValue<ShaderImage> Output
        {
            get => _output_ItemValue?.Value!;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value;
            }
        }
        public ShaderGraphValue<ShaderImage> Image
        {
            get => _image_ItemValue?.Value!;
            set
            {
                if (_image_ItemValue != null) _image_ItemValue.Value = value;
            }
        }
        public SamplerFilter Filter
        {
            // While unbound this reads default(SamplerFilter), not the Linear value set on the
            // node's port.
            get => _filter_ItemValue?.Value ?? default;
            set
            {
                if (_filter_ItemValue != null) _filter_ItemValue.Value = value;
            }
        }
        public new ShaderGenerateMipmapsNode GetOriginal()
        {
            return (ShaderGenerateMipmapsNode)base.GetOriginal();
        }

        public new ShaderGenerateMipmapsNode RequireOriginal()
        {
            return (ShaderGenerateMipmapsNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();

            // A port with no entry in ItemIndexMap keeps its field null; a slot holding another
            // value type makes the cast throw.
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex))
                _output_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Image, out int imageIndex))
                _image_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[imageIndex];
            if (ItemIndexMap.TryGetValue(original.Filter, out int filterIndex))
                _filter_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<SamplerFilter>)ItemValues[filterIndex];
        }

        public override void Reconcile(Galvolia.Engine.EngineObject obj, Galvolia.Composition.CompositionContext context, ref bool versionBumped)
        {
            // Only forwards to the base; the resource holds nothing beyond the three slot
            // references.
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
