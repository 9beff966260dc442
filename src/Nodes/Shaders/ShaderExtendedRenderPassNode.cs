/*
 * Defines a graphics pass node whose five GLSL stage sources are code properties, each exposed as
 * an input port. GetStages decides which stages go into the program: Vertex and Fragment always,
 * both tessellation stages if either has text, and Geometry if it has text. CreateProgram builds a
 * render program from that list. RecordPass records the program, first switching the pass to
 * patches with three control points when a tessellation control stage is present. With no Draw
 * node, RecordDefaultWork draws three vertices, and the nested Resource keeps a copy of the five
 * code strings that Reconcile refreshes.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// A render pass with all the graphics stages: Vertex, TessellationControl,
/// TessellationEvaluation, Geometry and Fragment. Blank tessellation or geometry code leaves that
/// stage out; a tessellated program draws patches.
/// </summary>
public class ShaderExtendedRenderPassNode : ShaderGraphicsPassNode
{
    // The default stages pass the default vertex code's triangle through as one patch of three
    // control points, tessellated once, and through the geometry stage unchanged.
    internal const string DefaultTessellationControlCode =
        """
        #version 450
        layout(vertices = 3) out;
        layout(location = 0) in vec2 inUv[];
        layout(location = 0) out vec2 outUv[];

        void main() {
            outUv[gl_InvocationID] = inUv[gl_InvocationID];
            gl_out[gl_InvocationID].gl_Position = gl_in[gl_InvocationID].gl_Position;
            if (gl_InvocationID == 0) {
                gl_TessLevelInner[0] = 1.0;
                gl_TessLevelOuter[0] = 1.0;
                gl_TessLevelOuter[1] = 1.0;
                gl_TessLevelOuter[2] = 1.0;
            }
        }
        """;

    /// <summary>
    /// Blends uv and position by the barycentric gl_TessCoord. At tessellation level 1 only the
    /// corners are produced, so a coordinate of (1,0,0) gives back vertex 0 unchanged.
    /// </summary>
    internal const string DefaultTessellationEvaluationCode =
        """
        #version 450
        layout(triangles, equal_spacing, ccw) in;
        layout(location = 0) in vec2 inUv[];
        layout(location = 0) out vec2 outUv;

        void main() {
            vec3 w = gl_TessCoord;
            outUv = w.x * inUv[0] + w.y * inUv[1] + w.z * inUv[2];
            gl_Position = w.x * gl_in[0].gl_Position + w.y * gl_in[1].gl_Position + w.z * gl_in[2].gl_Position;
        }
        """;

    /// <summary>
    /// Emits the three incoming vertices again as one strip of at most three, so its output
    /// triangle is its input triangle.
    /// </summary>
    internal const string DefaultGeometryCode =
        """
        #version 450
        layout(triangles) in;
        layout(triangle_strip, max_vertices = 3) out;
        layout(location = 0) in vec2 inUv[];
        layout(location = 0) out vec2 uv;

        void main() {
            for (int i = 0; i < 3; i++) {
                uv = inUv[i];
                gl_Position = gl_in[i].gl_Position;
                EmitVertex();
            }
            EndPrimitive();
        }
        """;

    // The patch size until a Rasterizer node with the PatchList topology sets its own.
    private const int DefaultPatchControlPoints = 3;

    public ShaderExtendedRenderPassNode()
    {
        // Scanning first gives each code property its name and attributes through ScanCode, and
        // the port AddCodeInput makes is named after that property.
        ScanProperties<ShaderExtendedRenderPassNode>();

        // The code inputs are added in pipeline order, from Vertex to Fragment.
        AddCodeInput(Vertex);
        AddCodeInput(TessellationControl);
        AddCodeInput(TessellationEvaluation);
        AddCodeInput(Geometry);
        AddCodeInput(Fragment);
        AddFixedPorts(Format, Targets);
        // These port names match the output and sampler declared in the default fragment code.
        InsertDefaultPorts(["color"], ["source"]);
    }

    [DataType("Code")]
    [Display(Name = "Vertex")]
    public IProperty<string> Vertex { get; } = new ValueOnlyProperty<string>(ShaderRenderPassNode.DefaultVertexCode);

    [DataType("Code")]
    [Display(Name = "Tessellation control")]
    public IProperty<string> TessellationControl { get; } = new ValueOnlyProperty<string>(DefaultTessellationControlCode);

    [DataType("Code")]
    [Display(Name = "Tessellation evaluation")]
    public IProperty<string> TessellationEvaluation { get; } = new ValueOnlyProperty<string>(DefaultTessellationEvaluationCode);

    [DataType("Code")]
    [Display(Name = "Geometry")]
    public IProperty<string> Geometry { get; } = new ValueOnlyProperty<string>(DefaultGeometryCode);

    [DataType("Code")]
    [Display(Name = "Fragment")]
    public IProperty<string> Fragment { get; } = new ValueOnlyProperty<string>(ShaderFullscreenPassNode.DefaultCode);

    /// <summary>
    /// A blank or whitespace name falls back to "Render".
    /// </summary>
    private protected override string PassLabel => string.IsNullOrWhiteSpace(Name.Value) ? "Render" : Name.Value;

    /// <summary>
    /// Vertex and Fragment are always stages, so blank code there is reported as empty; blank
    /// optional stages are left out, and the two tessellation stages go together.
    /// </summary>
    private protected override IReadOnlyList<(ShaderStage Stage, string Source)> GetStages()
    {
        List<(ShaderStage Stage, string Source)> stages = [(ShaderStage.Vertex, Vertex.Value)];
        // If either tessellation stage has text, both stages are added, so the pair is never
        // split. A blank partner is passed on with its blank text.
        if (!string.IsNullOrWhiteSpace(TessellationControl.Value) || !string.IsNullOrWhiteSpace(TessellationEvaluation.Value))
        {
            stages.Add((ShaderStage.TessellationControl, TessellationControl.Value));
            stages.Add((ShaderStage.TessellationEvaluation, TessellationEvaluation.Value));
        }

        // Geometry is checked on its own, so it can be used with or without tessellation.
        if (!string.IsNullOrWhiteSpace(Geometry.Value))
            stages.Add((ShaderStage.Geometry, Geometry.Value));
        // The list always starts with Vertex and ends with Fragment, so it holds two to five
        // entries in pipeline order.
        stages.Add((ShaderStage.Fragment, Fragment.Value));
        return stages;
    }

    /// <summary>
    /// Each source is wrapped as GLSL, and the order from GetStages is kept.
    /// </summary>
    private protected override ShaderProgram CreateProgram(IReadOnlyList<(ShaderStage Stage, string Source)> stages)
        => ShaderProgram.Render([.. stages.Select(s => (s.Stage, new ShaderSource(s.Source, ShaderLanguage.Glsl)))]);

    /// <summary>
    /// A tessellated program draws patches, so the pass starts with that topology; a Rasterizer
    /// node in Settings, applied later, can change the patch size.
    /// </summary>
    private protected override void RecordPass(
        ShaderGraphBuilder builder, string name, ShaderProgram program, Action<ShaderPassBuilder> record)
    {
        // Tessellation is detected from the built program rather than from the properties, so it
        // matches exactly what GetStages included.
        bool tessellated = program.Stages.Any(s => s.Stage == ShaderStage.TessellationControl);
        builder.Render(name, program, pass =>
        {
            if (tessellated)
            {
                pass.Topology(PrimitiveTopology.PatchList);
                // Three matches layout(vertices = 3) in the default control code and the triangles
                // input of the default evaluation code. A control shader with a different count
                // needs a Rasterizer node to set it.
                pass.PatchControlPoints(DefaultPatchControlPoints);
            }

            // Running the caller's callback after the defaults lets its settings replace them.
            record(pass);
        });
    }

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
            // Disposing here means a partly reconciled resource is not left holding anything, and
            // throw rethrows the original exception with its stack.
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // A scan for exactly this type yields only the five code properties, each named and given
        // attributes by ScanCode. Scans for any other type go to the base.
        if (typeof(T) == typeof(ShaderExtendedRenderPassNode))
        {
            yield return ScanCode(Vertex, nameof(Vertex));
            yield return ScanCode(TessellationControl, nameof(TessellationControl));
            yield return ScanCode(TessellationEvaluation, nameof(TessellationEvaluation));
            yield return ScanCode(Geometry, nameof(Geometry));
            yield return ScanCode(Fragment, nameof(Fragment));
        }
        else
        {
            foreach (var item in base.ScanPropertiesCore<T>())
                yield return item;
        }
    }

    /// <summary>
    /// Hides the base Resource, adding the five code strings as they were at the last Reconcile.
    /// </summary>
    public new class Resource : ShaderGraphicsPassNode.Resource
    {
        /// <summary>
        /// These fields stay null until the first Reconcile fills them.
        /// </summary>
        private string _vertex = null!;
        private string _tessellationControl = null!;
        private string _tessellationEvaluation = null!;
        private string _geometry = null!;
        private string _fragment = null!;

        public string Vertex
        {
            get => _vertex;
            set => _vertex = value;
        }

        public string TessellationControl
        {
            get => _tessellationControl;
            set => _tessellationControl = value;
        }

        public string TessellationEvaluation
        {
            get => _tessellationEvaluation;
            set => _tessellationEvaluation = value;
        }

        public string Geometry
        {
            get => _geometry;
            set => _geometry = value;
        }

        public string Fragment
        {
            get => _fragment;
            set => _fragment = value;
        }

        /// <summary>
        /// The cast throws if the original is some other node type.
        /// </summary>
        public new ShaderExtendedRenderPassNode GetOriginal() => (ShaderExtendedRenderPassNode)base.GetOriginal();

        public new ShaderExtendedRenderPassNode RequireOriginal() => (ShaderExtendedRenderPassNode)base.RequireOriginal();

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            // The base is reconciled first, then each code string. versionBumped is passed by ref
            // to every call, so any of them can change it.
            base.Reconcile(obj, context, ref versionBumped);
            var typed = (ShaderExtendedRenderPassNode)obj;
            ResourceReconciler.ReconcileValue(this, context, typed.Vertex, ref _vertex, ref versionBumped);
            ResourceReconciler.ReconcileValue(this, context, typed.TessellationControl, ref _tessellationControl, ref versionBumped);
            ResourceReconciler.ReconcileValue(this, context, typed.TessellationEvaluation, ref _tessellationEvaluation, ref versionBumped);
            ResourceReconciler.ReconcileValue(this, context, typed.Geometry, ref _geometry, ref versionBumped);
            ResourceReconciler.ReconcileValue(this, context, typed.Fragment, ref _fragment, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
