/*
 * Exposes blend settings as a graph node whose output is a shader pass configuration. The node
 * declares one output and six inputs: colour and alpha each get a source factor, a destination
 * factor and an operation. The nested Resource reaches each port through an item value that
 * BindNodePortValues links. Until a port is linked, its property reads a fallback and ignores
 * writes. Update reads the six inputs through those properties, packs them into one BlendState and
 * publishes a configuration that applies that state to a recorded pass.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderBlendNode : GraphNode
{
    /// <summary>
    /// The four factor ports are seeded with One for sources and InverseSourceAlpha for
    /// destinations, while both operation ports are added without a value.
    /// </summary>
    public ShaderBlendNode()
    {
        Output = AddOutput<ShaderPassConfiguration>("Output", ShaderPortDisplays.Get("Settings"));
        SourceColor = AddBlendFactor("SourceColor", BlendFactor.One);
        DestinationColor = AddBlendFactor("DestinationColor", BlendFactor.InverseSourceAlpha);
        ColorOperation = AddInput<BlendOp>("ColorOperation", ShaderPortDisplays.Get("ColorOperation"));
        SourceAlpha = AddBlendFactor("SourceAlpha", BlendFactor.One);
        DestinationAlpha = AddBlendFactor("DestinationAlpha", BlendFactor.InverseSourceAlpha);
        AlphaOperation = AddInput<BlendOp>("AlphaOperation", ShaderPortDisplays.Get("AlphaOperation"));
    }

    /// <summary>
    /// Adds a factor input displayed under its own name and seeds it with value. When the port has
    /// no Property the seed is skipped silently and the port is still returned.
    /// </summary>
    private InputPort<BlendFactor> AddBlendFactor(string name, BlendFactor value)
    {
        InputPort<BlendFactor> port = AddInput<BlendFactor>(name, ShaderPortDisplays.Get(name));
        port.Property?.SetValue(value);
        return port;
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    public InputPort<BlendFactor> SourceColor { get; }

    public InputPort<BlendFactor> DestinationColor { get; }

    public InputPort<BlendOp> ColorOperation { get; }

    public InputPort<BlendFactor> SourceAlpha { get; }

    public InputPort<BlendFactor> DestinationAlpha { get; }

    public InputPort<BlendOp> AlphaOperation { get; }

    /// <summary>
    /// Creates a fresh Resource and reconciles it against this node with versionBumped starting
    /// true. If reconciling throws, the half-built resource is disposed before the exception is
    /// rethrown, so the caller gets either a reconciled resource or nothing.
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
    /// Lazy iterator: when T is exactly ShaderBlendNode it yields no properties at all, and for any
    /// other T it passes through whatever the base scan yields, unchanged and in order.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) == typeof(ShaderBlendNode))
        {
            yield break;
        }

        foreach (var p in base.ScanPropertiesCore<T>())
        {
            yield return p;
        }
    }

    /// <summary>
    /// Runtime counterpart of the node. Each port is reached through a cached ItemValue field that
    /// stays null until BindNodePortValues finds the port in ItemIndexMap.
    /// </summary>
    public new class Resource : GraphNode.Resource
    {
        private ItemValue<ShaderPassConfiguration>? _output_ItemValue;
        private ItemValue<BlendFactor>? _sourceColor_ItemValue;
        private ItemValue<BlendFactor>? _destinationColor_ItemValue;
        private ItemValue<BlendOp>? _colorOperation_ItemValue;
        private ItemValue<BlendFactor>? _sourceAlpha_ItemValue;
        private ItemValue<BlendFactor>? _destinationAlpha_ItemValue;
        private ItemValue<BlendOp>? _alphaOperation_ItemValue;

        /// <summary>
        /// Reads all six inputs once and captures the resulting BlendState in the closure, so the
        /// published configuration keeps those values until the next Update. The configuration
        /// ignores its first argument and returns a callback that calls Blend with the state on the
        /// recorded pass.
        /// </summary>
        public override void Update(GraphCompositionContext context)
        {
            var state = new BlendState(true, SourceColor, DestinationColor, ColorOperation,
                SourceAlpha, DestinationAlpha, AlphaOperation);
            Output = new ShaderPassConfiguration(_ => recorded => recorded.Pass.Blend(state));
        }

        public ShaderPassConfiguration? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue is not null)
                {
                    _output_ItemValue.Value = value;
                }
            }
        }

        /// <summary>
        /// Unbound reads fall back to Zero, not to the node's seeded default: with no item value
        /// for this port, Update builds the state with a source colour factor of Zero rather than
        /// One. Writes to an unbound port are dropped.
        /// </summary>
        public BlendFactor SourceColor
        {
            get => _sourceColor_ItemValue?.Value ?? BlendFactor.Zero;
            set
            {
                if (_sourceColor_ItemValue is not null)
                {
                    _sourceColor_ItemValue.Value = value;
                }
            }
        }

        public BlendFactor DestinationColor
        {
            get => _destinationColor_ItemValue?.Value ?? BlendFactor.Zero;
            set
            {
                if (_destinationColor_ItemValue is not null)
                {
                    _destinationColor_ItemValue.Value = value;
                }
            }
        }

        /// <summary>
        /// Unbound operation ports read Add, and the setters here likewise do nothing until bound.
        /// </summary>
        public BlendOp ColorOperation
        {
            get => _colorOperation_ItemValue?.Value ?? BlendOp.Add;
            set
            {
                if (_colorOperation_ItemValue is not null)
                {
                    _colorOperation_ItemValue.Value = value;
                }
            }
        }

        public BlendFactor SourceAlpha
        {
            get => _sourceAlpha_ItemValue?.Value ?? BlendFactor.Zero;
            set
            {
                if (_sourceAlpha_ItemValue is not null)
                {
                    _sourceAlpha_ItemValue.Value = value;
                }
            }
        }

        public BlendFactor DestinationAlpha
        {
            get => _destinationAlpha_ItemValue?.Value ?? BlendFactor.Zero;
            set
            {
                if (_destinationAlpha_ItemValue is not null)
                {
                    _destinationAlpha_ItemValue.Value = value;
                }
            }
        }

        public BlendOp AlphaOperation
        {
            get => _alphaOperation_ItemValue?.Value ?? BlendOp.Add;
            set
            {
                if (_alphaOperation_ItemValue is not null)
                {
                    _alphaOperation_ItemValue.Value = value;
                }
            }
        }

        public new ShaderBlendNode GetOriginal() => (ShaderBlendNode)base.GetOriginal();

        public new ShaderBlendNode RequireOriginal() => (ShaderBlendNode)base.RequireOriginal();

        /// <summary>
        /// Runs the base binding first, then looks up each port of the original node in
        /// ItemIndexMap. A port missing from the map leaves its field unchanged. A found entry is
        /// cast to the port's value type, which throws if the slot holds another type.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();

            ShaderBlendNode original = RequireOriginal();

            if (ItemIndexMap.TryGetValue(original.Output, out var outputIndex))
            {
                _output_ItemValue = (ItemValue<ShaderPassConfiguration>)ItemValues[outputIndex];
            }
            if (ItemIndexMap.TryGetValue(original.SourceColor, out var sourceColorIndex))
            {
                _sourceColor_ItemValue = (ItemValue<BlendFactor>)ItemValues[sourceColorIndex];
            }
            if (ItemIndexMap.TryGetValue(original.DestinationColor, out var destinationColorIndex))
            {
                _destinationColor_ItemValue = (ItemValue<BlendFactor>)ItemValues[destinationColorIndex];
            }
            if (ItemIndexMap.TryGetValue(original.ColorOperation, out var colorOperationIndex))
            {
                _colorOperation_ItemValue = (ItemValue<BlendOp>)ItemValues[colorOperationIndex];
            }
            if (ItemIndexMap.TryGetValue(original.SourceAlpha, out var sourceAlphaIndex))
            {
                _sourceAlpha_ItemValue = (ItemValue<BlendFactor>)ItemValues[sourceAlphaIndex];
            }
            if (ItemIndexMap.TryGetValue(original.DestinationAlpha, out var destinationAlphaIndex))
            {
                _destinationAlpha_ItemValue = (ItemValue<BlendFactor>)ItemValues[destinationAlphaIndex];
            }
            if (ItemIndexMap.TryGetValue(original.AlphaOperation, out var alphaOperationIndex))
            {
                _alphaOperation_ItemValue = (ItemValue<BlendOp>)ItemValues[alphaOperationIndex];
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
