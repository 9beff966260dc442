/*
 * Defines a graph node that records a clear of a shader buffer to a single uint value and passes
 * the same buffer on through its output. The node owns three ports; its nested Resource reads the
 * current port values through item bindings set up in BindNodePortValues. Update then stores a
 * deferred ShaderGraphValue whose callback runs later against a recording. The callback resolves
 * the input buffer, records the clear and returns that buffer.
 */
using System.Collections.Generic;
using Galvolia.Engine;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderClearBufferNode : GraphNode
{
    public ShaderClearBufferNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderBuffer>>("Output", NodePortDisplays.Output);
        Buffer = this.AddInput<ShaderGraphValue<ShaderBuffer>>("Buffer", ShaderPortDisplays.Get("Buffer"));
        Value = this.AddInput<uint>("Value", ShaderPortDisplays.Get("Value"));
    }

    public OutputPort<ShaderGraphValue<ShaderBuffer>> Output { get; }

    public InputPort<ShaderGraphValue<ShaderBuffer>> Buffer { get; }

    public InputPort<uint> Value { get; }

    /// <summary>
    /// Builds a fresh Resource and reconciles it against this node before handing it out.
    /// </summary>
    public override Resource ToResource(Galvolia.Composition.CompositionContext context)
    {
        var resource = new Resource();
        // Starts true and is passed by reference so Reconcile may change it; the final value is
        // not read here.
        bool versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            // A Reconcile failure would otherwise leave a half-built resource undisposed; the bare
            // throw keeps the original exception and stack trace.
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // When T is exactly this node type the sequence is empty; any other T gets the base scan
        // unchanged.
        if (typeof(T) != typeof(ShaderClearBufferNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public new class Resource : GraphNode.Resource
    {
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderBuffer>>? _output_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderBuffer>>? _buffer_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<uint>? _value_ItemValue;

        public override void Update(Galvolia.NodeGraph.Composition.GraphCompositionContext context)
        {
            // Copies the port values into locals so the callback sees the values from this Update,
            // not whatever the properties hold when the recording later runs it.
            var wire = Buffer;
            var value = Value;

            Output = new ShaderGraphValue<ShaderBuffer>(
                recording =>
                {
                    // The localized port name is handed to Require so the recording can name the
                    // Buffer port when no buffer is supplied.
                    ShaderBuffer buffer = recording.Require(wire, Galvolia.Language.NodeGraphStrings.ShaderPort_Buffer);
                    // The unique name keeps two clear passes in one recording from colliding.
                    recording.Builder.Clear(recording.UniqueName("Clear"), buffer, value);
                    // Returning the input buffer lets downstream nodes chain further work on the
                    // cleared buffer.
                    return buffer;
                });
        }

        public ShaderGraphValue<ShaderBuffer> Output
        {
            // An unbound port yields null here, and the setter silently drops writes until
            // BindNodePortValues finds a binding.
            get => _output_ItemValue?.Value ?? null!;
            set { if (_output_ItemValue != null) _output_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderBuffer> Buffer
        {
            get => _buffer_ItemValue?.Value ?? null!;
            set { if (_buffer_ItemValue != null) _buffer_ItemValue.Value = value; }
        }

        public uint Value
        {
            // Unbound reads give 0.
            get => _value_ItemValue?.Value ?? 0u;
            set { if (_value_ItemValue != null) _value_ItemValue.Value = value; }
        }

        public new ShaderClearBufferNode GetOriginal() => (ShaderClearBufferNode)base.GetOriginal();

        public new ShaderClearBufferNode RequireOriginal() => (ShaderClearBufferNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            // Base runs first; the lookups below then read ItemIndexMap and ItemValues.
            base.BindNodePortValues();
            var orig = RequireOriginal();
            // A port missing from ItemIndexMap leaves its field null, so the matching property
            // falls back to its default; a found entry of another item type makes the cast throw
            // InvalidCastException.
            if (ItemIndexMap.TryGetValue(orig.Output, out int outputIndex))
                _output_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderBuffer>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(orig.Buffer, out int bufferIndex))
                _buffer_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderBuffer>>)ItemValues[bufferIndex];
            if (ItemIndexMap.TryGetValue(orig.Value, out int valueIndex))
                _value_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<uint>)ItemValues[valueIndex];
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
