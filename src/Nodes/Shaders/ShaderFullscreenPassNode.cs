/*
 * Defines a shader graph node that runs one GLSL fragment stage over the whole target, with the
 * source taken from the Code property. The constructor scans properties first, then adds the code
 * input, the fixed Format and Targets ports, and the default ports. Each composition copies the
 * node into a Resource, whose Code is reconciled after the inherited pass data.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Editor;
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderFullscreenPassNode : ShaderGraphicsPassNode
{
    // A usable starting point until the user writes their own shader.
    internal const string DefaultCode =
        """
        #version 450
        layout(location = 0) in vec2 uv;
        layout(location = 0) out vec4 color;
        layout(set = 0, binding = 0) uniform sampler2D source;

        void main() {
            color = texture(source, uv);
        }
        """;

    public ShaderFullscreenPassNode()
    {
        ScanProperties<ShaderFullscreenPassNode>();

        AddCodeInput(Code);
        AddFixedPorts(Format, Targets);
        // These names match the default shader's color output and source sampler, so a new node's
        // ports line up with DefaultCode.
        InsertDefaultPorts(["color"], ["source"]);
    }

    [DataType("Code")]
    [Display(Name = nameof(NodeGraphStrings.ShaderPort_Code), ResourceType = typeof(NodeGraphStrings))]
    public IProperty<string> Code { get; } = new ValueOnlyProperty<string>(DefaultCode);

    /// <summary>
    /// A blank or whitespace-only name falls back to the fixed label.
    /// </summary>
    private protected override string PassLabel =>
        string.IsNullOrWhiteSpace(Name.Value) ? "Fullscreen" : Name.Value;

    private protected override IReadOnlyList<(ShaderStage Stage, string Source)> GetStages()
    {
        // Only a fragment stage is supplied; CreateProgram reads stages[0] and relies on this
        // single entry.
        return [(ShaderStage.Fragment, Code.Value)];
    }

    private protected override ShaderProgram CreateProgram(
        IReadOnlyList<(ShaderStage Stage, string Source)> stages)
    {
        return ShaderProgram.Fullscreen(new ShaderSource(stages[0].Source, ShaderLanguage.Glsl));
    }

    private protected override void RecordPass(
        ShaderGraphBuilder builder,
        string name,
        ShaderProgram program,
        Action<ShaderPassBuilder> record)
    {
        builder.Fullscreen(name, program, record);
    }

    private protected override void RecordDefaultWork(
        ShaderPassBuilder pass,
        ShaderImage workImage)
    {
    }

    // This type's own scan names Code before AddCodeInput makes its port.
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
        => typeof(T) == typeof(ShaderFullscreenPassNode) ? [ScanCode(Code, nameof(Code))] : base.ScanPropertiesCore<T>();

    public override Resource ToResource(CompositionContext context)
    {
        var resource = new Resource();
        // The resource is new, so it goes in already counted as bumped.
        bool versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            // A failing reconcile disposes the half-built resource before rethrowing, so the
            // caller never receives it and it is not leaked.
            resource.Dispose();
            throw;
        }
    }

    public new class Resource : ShaderGraphicsPassNode.Resource
    {
        private string _code = null!;

        public string Code
        {
            get => _code;
            set => _code = value;
        }

        public new ShaderFullscreenPassNode GetOriginal()
        {
            return (ShaderFullscreenPassNode)base.GetOriginal();
        }

        public new ShaderFullscreenPassNode RequireOriginal()
        {
            return (ShaderFullscreenPassNode)base.RequireOriginal();
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
            var typed = (ShaderFullscreenPassNode)obj;
            // Runs after the base reconcile, so the code value is copied once the inherited pass
            // state is in place; it may also set versionBumped.
            ResourceReconciler.ReconcileValue(this, context, typed.Code, ref _code, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
