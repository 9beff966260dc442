/*
 * Defines a node that supplies one GLSL compute stage to a shader graph. The GLSL source lives in
 * the Code property, which GetStages returns as the only compute stage. CreateProgram builds a
 * compute program from that stage, and RecordPass registers it as a compute pass whose default
 * work dispatches over the work image. ToResource produces a Resource that copies the current code
 * through reconciliation. A custom property scan exposes Code with attributes and a validator that
 * are cached in static fields and shared by every instance.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Engine.Expressions;
using Galvolia.Graphics;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Effects;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;
using Galvolia.Validation;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>厳密 Shader ノード ComputePass。compute シェーダ 1 段を
/// <see cref="ShaderGraphBuilder"/> に Compute パスとして登録し、出力イメージの寸法でディスパッチする。</summary>
public class ShaderComputePassNode : ShaderPassNode
{
    /// <summary>
    /// Starter shader: 16x16 work groups sample the source at each pixel centre and store the
    /// result. The early return stops invocations past the image edge. For example, on a 100-wide
    /// image a group starting at column 96 reaches 111, so its last 12 columns do nothing.
    /// </summary>
    internal const string DefaultCode =
        "#version 450\n" +
        "layout(local_size_x = 16, local_size_y = 16) in;\n" +
        "layout(set = 0, binding = 0) uniform sampler2D source;\n" +
        "layout(set = 0, binding = 1, rgba16f) uniform writeonly image2D result;\n" +
        "\n" +
        "void main() {\n" +
        "    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);\n" +
        "    ivec2 size = imageSize(result);\n" +
        "    if (any(greaterThanEqual(pixel, size))) return;\n" +
        "    imageStore(result, pixel, textureLod(source, (vec2(pixel) + 0.5) / vec2(size), 0.0));\n" +
        "}";

    /// <summary>
    /// Static, so the array built on the first scan is reused by every later instance.
    /// </summary>
    private static Attribute[]? s_codeAttributes;

    /// <summary>
    /// Created once from the first scanned instance's Code property, then assigned to every later
    /// instance as well.
    /// </summary>
    private static IValidator? s_codeValidator;

    public ShaderComputePassNode()
    {
        // The Code initializer has already run before the constructor body, so these calls see a
        // property holding DefaultCode. The default port names that follow match that shader's
        // source and result bindings.
        ScanProperties<ShaderComputePassNode>();
        AddCodeInput(Code);
        AddFixedPorts();
        InsertDefaultPorts(["result"], ["source", "result"]);
    }

    [DataType("Code")]
    [Display(Name = nameof(NodeGraphStrings.ShaderPort_Code), ResourceType = typeof(NodeGraphStrings))]
    public IProperty<string> Code { get; } = new ValueOnlyProperty<string>(DefaultCode);

    /// <summary>
    /// Falls back to "Compute" when the name is null, empty or only whitespace.
    /// </summary>
    private protected override string PassLabel => string.IsNullOrWhiteSpace(Name.Value) ? "Compute" : Name.Value;

    private protected override IReadOnlyList<(ShaderStage, string)> GetStages()
    {
        return [(ShaderStage.Compute, Code.Value)];
    }

    private protected override ShaderProgram CreateProgram(IReadOnlyList<(ShaderStage, string)> stages)
    {
        // Reads only the first stage, which depends on GetStages returning a single entry.
        return ShaderProgram.Compute(new ShaderSource(stages[0].Item2, ShaderLanguage.Glsl));
    }

    private protected override void RecordPass(
        ShaderGraphBuilder builder, string name, ShaderProgram program, Action<ShaderPassBuilder> record)
    {
        builder.Compute(name, program, record);
    }

    private protected override void RecordDefaultWork(ShaderPassBuilder pass, ShaderImage workImage)
    {
        pass.DispatchImage(workImage);
    }

    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        // A brand-new resource counts as changed. If Reconcile throws, the partly built resource
        // is disposed before the exception is rethrown.
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            res.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // Only a scan for exactly ShaderComputePassNode yields Code; scans for any other type go
        // to the base class.
        if (typeof(T) == typeof(ShaderComputePassNode))
        {
            s_codeAttributes ??=
            [
                new DataTypeAttribute("Code"),
                new DisplayAttribute { Name = nameof(NodeGraphStrings.ShaderPort_Code), ResourceType = typeof(NodeGraphStrings) }
            ];
            s_codeValidator ??= ((IProperty)Code).CreateValidator(s_codeAttributes);
            ((IProperty)Code).SetValidator(s_codeValidator);
            ((IProperty)Code).SetAttributes("Code", s_codeAttributes);
            ((IProperty)Code).SetOwnerObject(this);
            yield return Code;
        }
        else
        {
            foreach (var item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : ShaderPassNode.Resource
    {
        private string _code = null!;

        public string Code
        {
            get => _code;
            set => _code = value;
        }

        public new ShaderComputePassNode GetOriginal() => (ShaderComputePassNode)base.GetOriginal();

        public new ShaderComputePassNode RequireOriginal() => (ShaderComputePassNode)base.RequireOriginal();

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
            // Runs after the base reconcile and copies the node's Code value into _code, which
            // stays null until this first runs.
            ResourceReconciler.ReconcileValue<string>(
                this, context,
                ((ShaderComputePassNode)obj).Code, ref _code, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
