/*
 * Defines a graph node that records a copy from a source shader image into a destination image and
 * outputs the destination. The node derives from ShaderImageProducerNode and registers an error
 * monitor once its three ports exist. Its nested Resource reads them through item bindings made in
 * BindNodePortValues. Update captures the two inputs and stores a deferred ShaderGraphValue. When
 * a recording invokes it, the callback resolves source then destination, records the copy and
 * returns the destination image.
 */
using System.Collections.Generic;
using Galvolia.Engine;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderCopyImageNode : ShaderImageProducerNode
{
    public ShaderCopyImageNode()
    {
        Output = this.AddOutput<ShaderGraphValue<ShaderImage>>("Output", NodePortDisplays.Output);
        Source = this.AddInput<ShaderGraphValue<ShaderImage>>("Source", ShaderPortDisplays.Get("Source"));
        Destination = this.AddInput<ShaderGraphValue<ShaderImage>>("Destination", ShaderPortDisplays.Get("Destination"));
        AddErrorMonitor();
    }

    public OutputPort<ShaderGraphValue<ShaderImage>> Output { get; }

    public InputPort<ShaderGraphValue<ShaderImage>> Source { get; }

    public InputPort<ShaderGraphValue<ShaderImage>> Destination { get; }

    /// <summary>
    /// Produces a new Resource reconciled against this node; a throwing Reconcile disposes that
    /// resource, and the bare throw rethrows with the original stack trace.
    /// </summary>
    public override Resource ToResource(Galvolia.Composition.CompositionContext context)
    {
        var resource = new Resource();
        // Reconcile receives this by reference and may change it; the value is unused afterwards.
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
        // For T equal to this node type the scan yields nothing; other types pass through the base
        // scan.
        if (typeof(T) != typeof(ShaderCopyImageNode))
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
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>? _source_ItemValue;
        private Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>? _destination_ItemValue;

        public override void Update(Galvolia.NodeGraph.Composition.GraphCompositionContext context)
        {
            // Locals fix the source and destination values from this Update, so the later callback
            // does not re-read the properties when the recording runs.
            var wire = Source;
            var destination = Destination;

            Output = new ShaderGraphValue<ShaderImage>(
                recording =>
                {
                    // Resolving source first and destination second gives each Require its own
                    // localized port name for reporting a missing image.
                    ShaderImage source = recording.Require(wire, Galvolia.Language.NodeGraphStrings.ShaderPort_Source);
                    ShaderImage destinationImage = recording.Require(destination, Galvolia.Language.NodeGraphStrings.ShaderPort_Destination);
                    // UniqueName keeps several copy passes in one recording distinct.
                    recording.Builder.Copy(recording.UniqueName("Copy"), source, destinationImage);
                    // The destination image is returned so downstream nodes act on the image that
                    // received the copy.
                    return destinationImage;
                });
        }

        public ShaderGraphValue<ShaderImage> Output
        {
            // Reads null while unbound, and the setter does nothing until BindNodePortValues finds
            // this port.
            get => _output_ItemValue?.Value ?? null!;
            set { if (_output_ItemValue != null) _output_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderImage> Source
        {
            get => _source_ItemValue?.Value ?? null!;
            set { if (_source_ItemValue != null) _source_ItemValue.Value = value; }
        }

        public ShaderGraphValue<ShaderImage> Destination
        {
            get => _destination_ItemValue?.Value ?? null!;
            set { if (_destination_ItemValue != null) _destination_ItemValue.Value = value; }
        }

        public new ShaderCopyImageNode GetOriginal() => (ShaderCopyImageNode)base.GetOriginal();

        public new ShaderCopyImageNode RequireOriginal() => (ShaderCopyImageNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            // Base is called before the lookups below, which read ItemIndexMap and ItemValues.
            base.BindNodePortValues();
            var orig = RequireOriginal();
            // A port missing from ItemIndexMap leaves its field null and its property at default;
            // an item of the wrong type makes the cast throw InvalidCastException.
            if (ItemIndexMap.TryGetValue(orig.Output, out int outputIndex))
                _output_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(orig.Source, out int sourceIndex))
                _source_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[sourceIndex];
            if (ItemIndexMap.TryGetValue(orig.Destination, out int destinationIndex))
                _destination_ItemValue = (Galvolia.NodeGraph.Composition.ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[destinationIndex];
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
