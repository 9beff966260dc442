/*
 * Defines a graph node that records a clear of a shader image with a Vector4 value plus depth and
 * stencil values, and outputs the image that the clear helper returns. Its ports feed a nested
 * Resource through item bindings made in BindNodePortValues. Update captures the current inputs
 * and stores a deferred ShaderGraphValue. A recording later invokes that callback: it resolves the
 * input image and delegates the clear to ShaderImageContents.Clear. The node derives from
 * ShaderImageProducerNode and registers an error monitor after its ports.
 */
using System.Collections.Generic;
using System.Numerics;
using Galvolia.Engine;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderClearImageNode : ShaderImageProducerNode
{
    public ShaderClearImageNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderImage>>("Output", NodePortDisplays.Output);
        Image = this.AddInput<ShaderGraphValue<ShaderImage>>("Image", ShaderPortDisplays.Get("Image"));
        Value = this.AddInput<Vector4>("Value", ShaderPortDisplays.Get("Value"));
        Depth = this.AddInput<float>("Depth", NodePortDisplays.Depth);
        // Sets the Depth port's default to 1; if the port has no Property, no default is set.
        Depth.Property?.SetValue(1f);
        Stencil = this.AddInput<uint>("Stencil", ShaderPortDisplays.Get("Stencil"));
        AddErrorMonitor();
    }

    public OutputPort<ShaderGraphValue<ShaderImage>> Output { get; }

    public InputPort<ShaderGraphValue<ShaderImage>> Image { get; }

    public InputPort<Vector4> Value { get; }

    public InputPort<float> Depth { get; }

    public InputPort<uint> Stencil { get; }

    /// <summary>
    /// Creates a Resource and reconciles it with this node; on failure the resource is disposed and
    /// the exception rethrown unchanged.
    /// </summary>
    public override Resource ToResource(Galvolia.Composition.CompositionContext context)
    {
        var resource = new Resource();
        // Passed by reference to Reconcile, which may change it; the value is not read after the
        // call.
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

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // Yields nothing when T is exactly this node type, otherwise forwards every property from
        // the base scan.
        if (typeof(T) != typeof(ShaderClearImageNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public new class Resource : ShaderImageProducerNode.Resource
    {
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>? _output_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>? _image_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<Vector4>? _value_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<float>? _depth_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<uint>? _stencil_ItemValue;

        public override void Update(Galvolia.NodeGraph.Composition.GraphCompositionContext context)
        {
            // Locals freeze the inputs at Update time; reading the properties inside the callback
            // would instead pick up their values at recording time.
            var wire = Image;
            var value = Value;
            var depth = Depth;
            var stencil = Stencil;

            Output = new ShaderGraphValue<ShaderImage>(
                recording =>
                {
                    // Require gets the localized Image port name so the recording can name the
                    // port when no image is supplied.
                    ShaderImage image = recording.Require(wire, Galvolia.Language.NodeGraphStrings.ShaderPort_Image);
                    // The output is whatever Clear returns, so downstream nodes receive that image
                    // rather than necessarily the one passed in; UniqueName keeps repeated clear
                    // passes distinct.
                    return ShaderImageContents.Clear(recording, image, recording.UniqueName("Clear"), value, depth, stencil);
                });
        }

        public ShaderGraphValue<ShaderImage> Output
        {
            get => _output_ItemValue?.Value ?? null!;
            set { if (_output_ItemValue != null) _output_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderImage> Image
        {
            get => _image_ItemValue?.Value ?? null!;
            set { if (_image_ItemValue != null) _image_ItemValue.Value = value; }
        }

        public Vector4 Value
        {
            // Unbound Value reads as the zero vector (0, 0, 0, 0).
            get => _value_ItemValue?.Value ?? default;
            set { if (_value_ItemValue != null) _value_ItemValue.Value = value; }
        }

        public float Depth
        {
            // When unbound this reads 0, not the port default of 1 set in the constructor.
            get => _depth_ItemValue?.Value ?? 0f;
            set { if (_depth_ItemValue != null) _depth_ItemValue.Value = value; }
        }

        public uint Stencil
        {
            // Unbound Stencil reads 0; as with every property here, setting it while unbound has
            // no effect.
            get => _stencil_ItemValue?.Value ?? 0u;
            set { if (_stencil_ItemValue != null) _stencil_ItemValue.Value = value; }
        }

        public new ShaderClearImageNode GetOriginal() => (ShaderClearImageNode)base.GetOriginal();

        public new ShaderClearImageNode RequireOriginal() => (ShaderClearImageNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            // The base call comes before the lookups, which read ItemIndexMap and ItemValues.
            base.BindNodePortValues();
            var orig = RequireOriginal();
            // Each port found in ItemIndexMap gets its item cast to the port's value type; ports
            // not found leave their field null, and an item of another type throws
            // InvalidCastException.
            if (ItemIndexMap.TryGetValue(orig.Output, out int outputIndex))
                _output_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(orig.Image, out int imageIndex))
                _image_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[imageIndex];
            if (ItemIndexMap.TryGetValue(orig.Value, out int valueIndex))
                _value_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<Vector4>)ItemValues[valueIndex];
            if (ItemIndexMap.TryGetValue(orig.Depth, out int depthIndex))
                _depth_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<float>)ItemValues[depthIndex];
            if (ItemIndexMap.TryGetValue(orig.Stencil, out int stencilIndex))
                _stencil_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<uint>)ItemValues[stencilIndex];
        }

        public override void Reconcile(EngineObject obj, Galvolia.Composition.CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
