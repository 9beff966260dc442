/*
 * Describes how a shader pass is dispatched, picking one of several dispatch forms through the
 * Mode value. The constructor adds a fixed Mode input and a settings output, then rebuilds the
 * remaining input ports from CreatePortSpecs each time Mode changes. ToResource builds a Resource
 * and reconciles it from the node. The resource's Update reads the current port values and
 * produces a ShaderPassConfiguration with two nested callbacks: the outer one resolves the image
 * or buffer the mode needs from the recording, and the inner one issues the dispatch call and sets
 * HasWork.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;
using Galvolia.Validation;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderDispatchNode : ShaderDynamicNode
{
    /// <summary>
    /// Static, so they are shared by every instance; ScanPropertiesCore builds them on the first
    /// scan and reuses them for each later node.
    /// </summary>
    private static Attribute[]? s_modeAttributes;
    private static IValidator? s_modeValidator;

    [Display(Name = nameof(NodeGraphStrings.ShaderPort_Mode), ResourceType = typeof(NodeGraphStrings))]
    public IProperty<ShaderDispatchMode> Mode { get; } = new ValueOnlyProperty<ShaderDispatchMode>(ShaderDispatchMode.Image);

    public ShaderDispatchNode()
    {
        // Sets Mode's validator, attributes and owner (see ScanPropertiesCore) before Mode is
        // bound to an input port below.
        ScanProperties<ShaderDispatchNode>();
        Output = AddOutput<ShaderPassConfiguration>(
            nameof(Output), ShaderPortDisplays.Get("Settings"));

        InputPort<ShaderDispatchMode> modeInput = AddInput(this, Mode);
        SealFixedPorts(modeInput);

        // The handler keeps the ports in step with later Mode changes, and the next line builds
        // the ports for the starting value, Image.
        Mode.ValueChanged += (_, _) => SyncPorts(CreatePortSpecs(Mode.Value));
        SyncPorts(CreatePortSpecs(Mode.Value));
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    /// <summary>
    /// Image gives one image port, and Indirect gives a Commands buffer plus an Offset. Every other
    /// mode (Workgroups and Invocations in Update) falls to the last arm and gets X, Y and Z, each
    /// given 1.
    /// </summary>
    private static IReadOnlyList<ShaderPortSpec> CreatePortSpecs(ShaderDispatchMode mode) => mode switch
    {
        ShaderDispatchMode.Image => [Spec<ShaderGraphValue<ShaderImage>>("Image")],
        ShaderDispatchMode.Indirect =>
        [
            Spec<ShaderGraphValue<ShaderBuffer>>("Commands"),
            Spec<int>("Offset")
        ],
        _ => [Spec<int>("X", 1), Spec<int>("Y", 1), Spec<int>("Z", 1)]
    };

    public override Resource ToResource(Galvolia.Composition.CompositionContext context)
    {
        var resource = new Resource();
        // Starts true because the resource is new, so Reconcile treats it as changed.
        var versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            // A resource whose Reconcile threw is disposed before the exception is rethrown, so no
            // half-built resource escapes.
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // The check is for exactly this type: it yields only Mode and skips the base properties,
        // while any other T goes to the base scan.
        if (typeof(T) == typeof(ShaderDispatchNode))
        {
            s_modeAttributes ??= [new DisplayAttribute { Name = nameof(NodeGraphStrings.ShaderPort_Mode), ResourceType = typeof(NodeGraphStrings) }];
            s_modeValidator ??= ((IProperty)Mode).CreateValidator(s_modeAttributes);
            ((IProperty)Mode).SetValidator(s_modeValidator);
            ((IProperty)Mode).SetAttributes(nameof(Mode), s_modeAttributes);
            ((IProperty)Mode).SetOwnerObject(this);
            yield return Mode; yield break;
        }

        foreach (var property in base.ScanPropertiesCore<T>()) yield return property;
    }

    public new class Resource : ShaderDynamicNode.Resource
    {
        private ShaderDispatchMode _mode;
        private ItemValue<ShaderPassConfiguration>? _output_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // The mode is read from the original node's live property, not from the reconciled
            // _mode. Each port value is copied into a local, so the callbacks below use what this
            // Update saw.
            ShaderDispatchMode mode = RequireOriginal().Mode.Value;
            var x = Get<int>("X"); var y = Get<int>("Y"); var z = Get<int>("Z");
            var image = Get<ShaderGraphValue<ShaderImage>?>("Image");
            var commands = Get<ShaderGraphValue<ShaderBuffer>?>("Commands");
            var offset = Get<int>("Offset");

            Output = new ShaderPassConfiguration(recording =>
            {
                // Only the resource the mode needs is required here, in the outer callback, before
                // the inner one runs; the other stays null.
                ShaderImage? target = mode == ShaderDispatchMode.Image ? recording.Require(image, NodeGraphStrings.ShaderPort_Image) : null;
                ShaderBuffer? buffer = mode == ShaderDispatchMode.Indirect ? recording.Require(commands, NodeGraphStrings.ShaderPort_Commands) : null;
                return recorded =>
                {
                    switch (mode)
                    {
                        // The null-forgiving operators hold because the same mode test above
                        // assigned target or buffer.
                        case ShaderDispatchMode.Image: recorded.Pass.DispatchImage(target!); break;
                        case ShaderDispatchMode.Workgroups: recorded.Pass.Dispatch(x, y, z); break;
                        case ShaderDispatchMode.Invocations: recorded.Pass.DispatchThreads(x, y, z); break;
                        case ShaderDispatchMode.Indirect: recorded.Pass.DispatchIndirect(buffer!, offset); break;
                    }
                    recorded.HasWork = true;
                };
            });
        }

        public ShaderDispatchMode Mode { get => _mode; set => _mode = value; }

        /// <summary>
        /// Until BindNodePortValues finds the output item, reads return null and writes are
        /// dropped.
        /// </summary>
        public ShaderPassConfiguration? Output { get => _output_ItemValue?.Value; set { if (_output_ItemValue is not null) _output_ItemValue.Value = value!; } }

        public new ShaderDispatchNode GetOriginal() => (ShaderDispatchNode)base.GetOriginal();
        public new ShaderDispatchNode RequireOriginal() => (ShaderDispatchNode)base.RequireOriginal();
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var node = RequireOriginal();
            // If the output port has no entry in ItemIndexMap, the field stays null.
            if (ItemIndexMap.TryGetValue(node.Output, out int outputIndex)) _output_ItemValue = (ItemValue<ShaderPassConfiguration>)ItemValues[outputIndex];
        }
        public override void Reconcile(EngineObject obj, Galvolia.Composition.CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
            // The base reconciles first, and then the node's Mode is copied into _mode, which may
            // set versionBumped.
            ResourceReconciler.ReconcileValue(this, context, ((ShaderDispatchNode)obj).Mode, ref _mode, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
