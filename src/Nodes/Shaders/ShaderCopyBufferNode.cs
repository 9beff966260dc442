/*
 * Defines a graph node that records a copy from one shader buffer into another and outputs the
 * destination buffer. The node exposes Source and Destination inputs and an Output, all of type
 * ShaderGraphValue of ShaderBuffer. Its nested Resource reads them through item bindings made in
 * BindNodePortValues. Update stores a deferred callback; when a recording runs it, the callback
 * resolves the source and then the destination, records the copy, and returns the destination so
 * later nodes work on the copied-into buffer.
 */
using System.Collections.Generic;
using Galvolia.Engine;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderCopyBufferNode : GraphNode
{
    public ShaderCopyBufferNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderBuffer>>("Output", NodePortDisplays.Output);
        Source = this.AddInput<ShaderGraphValue<ShaderBuffer>>("Source", ShaderPortDisplays.Get("Source"));
        Destination = this.AddInput<ShaderGraphValue<ShaderBuffer>>("Destination", ShaderPortDisplays.Get("Destination"));
    }

    public OutputPort<ShaderGraphValue<ShaderBuffer>> Output { get; }

    public InputPort<ShaderGraphValue<ShaderBuffer>> Source { get; }

    public InputPort<ShaderGraphValue<ShaderBuffer>> Destination { get; }

    /// <summary>
    /// Returns a new Resource reconciled against this node; if Reconcile throws, the resource is
    /// disposed before the exception propagates with its original stack trace.
    /// </summary>
    public override Resource ToResource(Galvolia.Composition.CompositionContext context)
    {
        var resource = new Resource();
        // Handed by reference to Reconcile, which may change it; nothing reads it afterwards.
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
        // An empty sequence for T equal to this node type; every other T gets the base properties.
        if (typeof(T) != typeof(ShaderCopyBufferNode))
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
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderBuffer>>? _source_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderBuffer>>? _destination_ItemValue;

        public override void Update(Galvolia.NodeGraph.Composition.GraphCompositionContext context)
        {
            // The source wire and destination are copied to locals so the callback uses the values
            // from this Update rather than reading the properties when the recording later invokes
            // it.
            var wire = Source;
            var destination = Destination;

            Output = new ShaderGraphValue<ShaderBuffer>(
                recording =>
                {
                    // Source is resolved before destination, each with its own localized port name
                    // for Require to use when that input is missing.
                    ShaderBuffer source = recording.Require(wire, Galvolia.Language.NodeGraphStrings.ShaderPort_Source);
                    ShaderBuffer destinationBuffer = recording.Require(destination, Galvolia.Language.NodeGraphStrings.ShaderPort_Destination);
                    // UniqueName gives each copy pass in a recording a distinct name.
                    recording.Builder.Copy(recording.UniqueName("Copy"), source, destinationBuffer);
                    // Returning the destination, not the source, makes the output carry the buffer
                    // that now holds the copied data.
                    return destinationBuffer;
                });
        }

        public ShaderGraphValue<ShaderBuffer> Output
        {
            // An unbound port reads as null; writes are dropped until a binding exists.
            get => _output_ItemValue?.Value ?? null!;
            set { if (_output_ItemValue != null) _output_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderBuffer> Source
        {
            get => _source_ItemValue?.Value ?? null!;
            set { if (_source_ItemValue != null) _source_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderBuffer> Destination
        {
            get => _destination_ItemValue?.Value ?? null!;
            set { if (_destination_ItemValue != null) _destination_ItemValue.Value = value; }
        }

        public new ShaderCopyBufferNode GetOriginal() => (ShaderCopyBufferNode)base.GetOriginal();

        public new ShaderCopyBufferNode RequireOriginal() => (ShaderCopyBufferNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            // Base runs first; the lookups below read ItemIndexMap and ItemValues.
            base.BindNodePortValues();
            var orig = RequireOriginal();
            // Ports absent from ItemIndexMap keep a null field so their properties use defaults; a
            // found item of another type makes the cast throw InvalidCastException.
            if (ItemIndexMap.TryGetValue(orig.Output, out int outputIndex))
                _output_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderBuffer>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(orig.Source, out int sourceIndex))
                _source_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderBuffer>>)ItemValues[sourceIndex];
            if (ItemIndexMap.TryGetValue(orig.Destination, out int destinationIndex))
                _destination_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderBuffer>>)ItemValues[destinationIndex];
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
