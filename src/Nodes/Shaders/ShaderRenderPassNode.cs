using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// A graphics pass with its own vertex stage: Vertex and Fragment code, drawn with the counts of a
/// Draw node in Settings, or else as the one triangle of the default vertex code.
/// </summary>
public class ShaderRenderPassNode : ShaderGraphicsPassNode
{
    // Makes a triangle that covers the target from the vertex index alone, so the default pass
    // needs no vertex buffer; uv runs from 0 to 1 across the target, as in a fullscreen pass.
    internal const string DefaultVertexCode =
        """
        #version 450
        layout(location = 0) out vec2 uv;

        void main() {
            uv = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
            gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
        }
        """;

    public ShaderRenderPassNode()
    {
        ScanProperties<ShaderRenderPassNode>();

        AddCodeInput(Vertex);
        AddCodeInput(Fragment);
        AddFixedPorts(Format, Targets);
        // These port names match the output and sampler declared in the default fragment code.
        InsertDefaultPorts(["color"], ["source"]);
    }

    [DataType("Code")]
    [Display(Name = "Vertex")]
    public IProperty<string> Vertex { get; } = new ValueOnlyProperty<string>(DefaultVertexCode);

    // The fullscreen pass's default fragment code reads the uv the default vertex code writes.
    [DataType("Code")]
    [Display(Name = "Fragment")]
    public IProperty<string> Fragment { get; } = new ValueOnlyProperty<string>(ShaderFullscreenPassNode.DefaultCode);

    /// <summary>
    /// A blank or whitespace name falls back to "Render".
    /// </summary>
    private protected override string PassLabel => string.IsNullOrWhiteSpace(Name.Value) ? "Render" : Name.Value;

    private protected override IReadOnlyList<(ShaderStage Stage, string Source)> GetStages()
        => [(ShaderStage.Vertex, Vertex.Value), (ShaderStage.Fragment, Fragment.Value)];

    private protected override ShaderProgram CreateProgram(IReadOnlyList<(ShaderStage Stage, string Source)> stages)
        => ShaderProgram.Render([.. stages.Select(s => (s.Stage, new ShaderSource(s.Source, ShaderLanguage.Glsl)))]);

    private protected override void RecordPass(
        ShaderGraphBuilder builder, string name, ShaderProgram program, Action<ShaderPassBuilder> record)
        => builder.Render(name, program, record);

    /// <summary>
    /// Without a Draw node the pass draws the three vertices of the default vertex code's triangle.
    /// </summary>
    private protected override void RecordDefaultWork(ShaderPassBuilder pass, ShaderImage workImage)
        => pass.Draw(3, 1, 0, 0);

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

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) == typeof(ShaderRenderPassNode))
        {
            yield return ScanCode(Vertex, nameof(Vertex));
            yield return ScanCode(Fragment, nameof(Fragment));
        }
        else
        {
            foreach (var item in base.ScanPropertiesCore<T>())
                yield return item;
        }
    }

    public new class Resource : ShaderGraphicsPassNode.Resource
    {
        private string _vertex = null!;
        private string _fragment = null!;

        public string Vertex
        {
            get => _vertex;
            set => _vertex = value;
        }

        public string Fragment
        {
            get => _fragment;
            set => _fragment = value;
        }

        public new ShaderRenderPassNode GetOriginal() => (ShaderRenderPassNode)base.GetOriginal();

        public new ShaderRenderPassNode RequireOriginal() => (ShaderRenderPassNode)base.RequireOriginal();

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
            var typed = (ShaderRenderPassNode)obj;
            ResourceReconciler.ReconcileValue(this, context, typed.Vertex, ref _vertex, ref versionBumped);
            ResourceReconciler.ReconcileValue(this, context, typed.Fragment, ref _fragment, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
