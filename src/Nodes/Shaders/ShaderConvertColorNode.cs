/*
 * Defines a shader graph node that converts an image from one color encoding to another, plus the
 * resource that runs it during composition. ToResource builds a Resource and reconciles it against
 * the node. BindNodePortValues then links the resource's four properties to item value slots.
 * Update reads the current inputs and stores on Output a callback that records a ConvertColor step
 * once the shader graph is recorded.
 */
using Galvolia.Graphics;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderConvertColorNode : ShaderImageProducerNode
{
    public ShaderConvertColorNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderImage>>("Output", NodePortDisplays.Output);
        Image = this.AddInput<ShaderGraphValue<ShaderImage>>("Image", ShaderPortDisplays.Get("Image"));
        From = this.AddInput<ColorEncoding>("From", ShaderPortDisplays.Get("From"));
        To = this.AddInput<ColorEncoding>("To", ShaderPortDisplays.Get("To"));
        // Only To gets an initial value here; From keeps whatever its port property starts with,
        // and ?. skips the assignment when the port has no property.
        To.Property?.SetValue(ColorEncoding.LinearSRgb);
        AddErrorMonitor();
    }

    public OutputPort<ShaderGraphValue<ShaderImage>> Output { get; }
    public InputPort<ShaderGraphValue<ShaderImage>> Image { get; }
    public InputPort<ColorEncoding> From { get; }
    public InputPort<ColorEncoding> To { get; }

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
            // If reconciliation throws, the partly built resource is disposed before rethrowing,
            // so it is neither returned nor left undisposed.
            r.Dispose();
            throw;
        }
    }

    protected override System.Collections.Generic.IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // When T is exactly this node type the scan yields nothing; any other T gets the base scan
        // unchanged.
        if (typeof(T) != typeof(ShaderConvertColorNode))
        {
            foreach (var p in base.ScanPropertiesCore<T>()) yield return p;
        }
    }

    public class Resource : ShaderImageProducerNode.Resource
    {
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>? _output_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>? _image_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<ColorEncoding>? _from_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<ColorEncoding>? _to_ItemValue;

        public override void Update(Galvolia.NodeGraph.Composition.GraphCompositionContext context)
        {
            // Copying the inputs to locals makes the callback use their values from this Update,
            // not whatever the bound slots hold when recording later runs it.
            var wire = Image;
            var from = From;
            var to = To;
            // An unconnected Image (null) falls back to ShaderGraphRecordingContext.SourceImage,
            // so the conversion then applies to the recording's source image.
            Output = new ShaderGraphValue<ShaderImage>(recording => recording.Builder.ConvertColor(
                recording.UniqueName("Convert"),
                recording.Evaluate(wire ?? ShaderGraphRecordingContext.SourceImage),
                from,
                to));
        }
        public ShaderGraphValue<ShaderImage> Output
        {
            // The null-forgiving operator hides that this returns null while the slot is unbound,
            // and the setter drops writes in that case.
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
        public ColorEncoding From
        {
            get => _from_ItemValue?.Value ?? default;
            set
            {
                if (_from_ItemValue != null) _from_ItemValue.Value = value;
            }
        }
        public ColorEncoding To
        {
            get => _to_ItemValue?.Value ?? default;
            set
            {
                if (_to_ItemValue != null) _to_ItemValue.Value = value;
            }
        }
        public new ShaderConvertColorNode GetOriginal()
        {
            // The cast throws if the base returns another node type; a null result passes through
            // as null.
            return (ShaderConvertColorNode)base.GetOriginal();
        }

        public new ShaderConvertColorNode RequireOriginal()
        {
            return (ShaderConvertColorNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();

            // A port missing from ItemIndexMap leaves its field null, so that property reads null
            // or default; a slot of another value type makes the cast throw.
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex))
                _output_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Image, out int imageIndex))
                _image_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[imageIndex];
            if (ItemIndexMap.TryGetValue(original.From, out int fromIndex))
                _from_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ColorEncoding>)ItemValues[fromIndex];
            if (ItemIndexMap.TryGetValue(original.To, out int toIndex))
                _to_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ColorEncoding>)ItemValues[toIndex];
        }

        public override void Reconcile(Galvolia.Engine.EngineObject obj, Galvolia.Composition.CompositionContext context, ref bool versionBumped)
        {
            // Adds nothing to the base reconciliation; ToResource calls it with the node itself as
            // obj.
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
