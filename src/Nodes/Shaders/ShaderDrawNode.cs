/*
 * Describes a shader draw call, picking direct, indexed, indirect or indexed-indirect drawing
 * through the Mode value. The constructor adds a fixed Mode input and a settings output, then
 * rebuilds the remaining int and buffer ports from CreatePortSpecs whenever Mode changes.
 * ToResource builds a Resource and reconciles it. Its Update reads every port value once and
 * returns a ShaderPassConfiguration. The outer callback of that configuration resolves the command
 * buffer for the indirect modes, and the inner callback issues the matching draw call and sets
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

public class ShaderDrawNode : ShaderDynamicNode
{
    /// <summary>
    /// Shared by all instances and filled lazily by ScanPropertiesCore on its first run for this
    /// type.
    /// </summary>
    private static Attribute[]? s_modeAttributes;
    private static IValidator? s_modeValidator;

    [Display(Name = nameof(NodeGraphStrings.ShaderPort_Mode), ResourceType = typeof(NodeGraphStrings))]
    public IProperty<ShaderDrawMode> Mode { get; } = new ValueOnlyProperty<ShaderDrawMode>(ShaderDrawMode.Vertices);

    public ShaderDrawNode()
    {
        // Gives Mode its validator, attributes and owner before Mode is bound to an input port
        // below.
        ScanProperties<ShaderDrawNode>();
        Output = AddOutput<ShaderPassConfiguration>(
            nameof(Output), ShaderPortDisplays.Get("Settings"));

        InputPort<ShaderDrawMode> modeInput = AddInput(this, Mode);
        SealFixedPorts(modeInput);

        // The handler follows later Mode changes, and the next line builds the ports for the
        // starting value, Vertices.
        Mode.ValueChanged += (_, _) => SyncPorts(CreatePortSpecs(Mode.Value));
        SyncPorts(CreatePortSpecs(Mode.Value));
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    /// <summary>
    /// Vertices yields four ports and Indexed yields five, with the counts given 3 and the instance
    /// counts given 1. The last arm serves both Indirect and IndexedIndirect: Commands, Offset,
    /// DrawCount (given 1) and Stride.
    /// </summary>
    private static IReadOnlyList<ShaderPortSpec> CreatePortSpecs(ShaderDrawMode mode) => mode switch
    {
        ShaderDrawMode.Vertices =>
        [
            Spec<int>("VertexCount", 3),
            Spec<int>("InstanceCount", 1),
            Spec<int>("FirstVertex"),
            Spec<int>("FirstInstance")
        ],
        ShaderDrawMode.Indexed =>
        [
            Spec<int>("IndexCount", 3),
            Spec<int>("InstanceCount", 1),
            Spec<int>("FirstIndex"),
            Spec<int>("VertexOffset"),
            Spec<int>("FirstInstance")
        ],
        _ =>
        [
            Spec<ShaderGraphValue<ShaderBuffer>>("Commands"),
            Spec<int>("Offset"),
            Spec<int>("DrawCount", 1),
            Spec<int>("Stride")
        ]
    };

    public override Resource ToResource(Galvolia.Composition.CompositionContext context)
    {
        var resource = new Resource();
        // True because the resource is new.
        var versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            // Disposes the partly reconciled resource before rethrowing.
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // Exactly this type yields Mode alone without the base properties; subclasses fall through
        // to the base scan.
        if (typeof(T) == typeof(ShaderDrawNode))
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
        private ShaderDrawMode _mode;
        private ItemValue<ShaderPassConfiguration>? _output_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            ShaderDrawMode mode = RequireOriginal().Mode.Value;
            // The port name follows the mode. Indexed reads IndexCount and FirstIndex, and every
            // other mode reads VertexCount and FirstVertex; for example, Indexed with IndexCount
            // 36 gives count 36. Ports the current mode lacks are read too, but only the ones its
            // case uses reach the draw call.
            var count = Get<int>(mode == ShaderDrawMode.Indexed ? "IndexCount" : "VertexCount");
            var instances = Get<int>("InstanceCount");
            var first = Get<int>(mode == ShaderDrawMode.Indexed ? "FirstIndex" : "FirstVertex");
            var vertexOffset = Get<int>("VertexOffset");
            var firstInstance = Get<int>("FirstInstance");
            var commands = Get<ShaderGraphValue<ShaderBuffer>?>("Commands");
            var offset = Get<int>("Offset");
            var draws = Get<int>("DrawCount");
            var stride = Get<int>("Stride");

            Output = new ShaderPassConfiguration(recording =>
            {
                // Both indirect modes need the Commands buffer, and it is required in the outer
                // callback; for direct modes it stays null.
                ShaderBuffer? buffer = mode is ShaderDrawMode.Indirect or ShaderDrawMode.IndexedIndirect
                    ? recording.Require(commands, NodeGraphStrings.ShaderPort_Commands) : null;
                return recorded =>
                {
                    switch (mode)
                    {
                        case ShaderDrawMode.Vertices:
                            recorded.Pass.Draw(count, instances, first, firstInstance);
                            break;
                        case ShaderDrawMode.Indexed:
                            recorded.Pass.DrawIndexed(count, instances, first, vertexOffset, firstInstance);
                            break;
                        case ShaderDrawMode.Indirect:
                            // A Stride of 0 or less falls back to 16, so a Stride left at 0 passes
                            // 16 while a Stride of 32 passes 32. IndexedIndirect below falls back
                            // to 20 instead.
                            recorded.Pass.DrawIndirect(buffer!, offset, draws, stride > 0 ? stride : 16);
                            break;
                        case ShaderDrawMode.IndexedIndirect:
                            recorded.Pass.DrawIndexedIndirect(buffer!, offset, draws, stride > 0 ? stride : 20);
                            break;
                    }

                    // Set after the switch, once the draw call is recorded.
                    recorded.HasWork = true;
                };
            });
        }

        public ShaderDrawMode Mode { get => _mode; set => _mode = value; }

        /// <summary>
        /// Reads give null and writes are dropped until BindNodePortValues binds the output item.
        /// </summary>
        public ShaderPassConfiguration? Output { get => _output_ItemValue?.Value; set { if (_output_ItemValue is not null) _output_ItemValue.Value = value!; } }

        public new ShaderDrawNode GetOriginal() => (ShaderDrawNode)base.GetOriginal();
        public new ShaderDrawNode RequireOriginal() => (ShaderDrawNode)base.RequireOriginal();
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var node = RequireOriginal();
            // An output port missing from ItemIndexMap leaves the field null.
            if (ItemIndexMap.TryGetValue(node.Output, out int outputIndex)) _output_ItemValue = (ItemValue<ShaderPassConfiguration>)ItemValues[outputIndex];
        }
        public override void Reconcile(EngineObject obj, Galvolia.Composition.CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
            // Runs after the base reconcile and copies the node's Mode into _mode, possibly
            // setting versionBumped.
            ResourceReconciler.ReconcileValue(this, context, ((ShaderDrawNode)obj).Mode, ref _mode, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
