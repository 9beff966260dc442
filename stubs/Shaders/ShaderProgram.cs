// Stand-in for the renderer's shader API (no GPU): a program is its stages' sources and its fixed
// specialization constants. Creating one compiles (reads) every stage, so bad code fails here, and
// keeps the merged layout that ShaderPassBuilder checks bindings against.
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;

using Galvolia.Graphics.Backend;

namespace Galvolia.Graphics.Shaders;

public enum ShaderPassKind
{
    Fullscreen,
    Render,
    Compute,
}

public sealed class ShaderProgram
{
    private static readonly ShaderStageCache s_compiled = new(
        (code, stage) => ShaderAuthoringInterface.CompileSpirv(new ShaderSource(code, ShaderLanguage.Glsl), stage));

    private ShaderProgram(
        ShaderPassKind kind,
        ImmutableArray<(ShaderStage Stage, ShaderSource Source)> stages,
        ImmutableArray<SpecializationConstant> constants)
    {
        Kind = kind;
        Stages = stages;
        Constants = constants;

        var descriptors = new SortedDictionary<int, ShaderDescriptorLayout>();
        foreach (var (stage, source) in stages)
        {
            if (source.Language != ShaderLanguage.Glsl)
                throw new NotSupportedException($"The shader stand-in compiles GLSL only, not {source.Language}.");
            s_compiled.TrimIfFull();
            var layout = ShaderAuthoringInterface.Read(s_compiled.Read(stage, source.Code, static bytes => bytes), stage, constants);
            foreach (var descriptor in layout.Descriptors)
            {
                if (descriptors.TryGetValue(descriptor.Binding, out var other) && other.Type != descriptor.Type)
                {
                    throw new InvalidOperationException(
                        $"Binding {descriptor.Binding} is a {other.Type} ('{other.Name}') in one stage and a {descriptor.Type} ('{descriptor.Name}') in the {stage} stage.");
                }

                descriptors[descriptor.Binding] = other is null ? descriptor : other with
                {
                    Access = other.Access | descriptor.Access,
                    MinimumSize = Math.Max(other.MinimumSize, descriptor.MinimumSize),
                };
            }

            PushConstantSize = Math.Max(PushConstantSize, layout.PushConstantSize);
            if (stage == ShaderStage.Fragment)
                ColorOutputs = layout.ColorOutputs;
        }

        Descriptors = descriptors;
    }

    public ShaderPassKind Kind { get; }

    public ImmutableArray<(ShaderStage Stage, ShaderSource Source)> Stages { get; }

    public ImmutableArray<SpecializationConstant> Constants { get; }

    internal IReadOnlyDictionary<int, ShaderDescriptorLayout> Descriptors { get; }

    internal int PushConstantSize { get; }

    internal ImmutableArray<ShaderColorOutputLayout> ColorOutputs { get; } = [];

    /// <summary>A fragment stage drawn over the whole target; the renderer supplies the vertices and `uv`.</summary>
    public static ShaderProgram Fullscreen(ShaderSource fragment)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        return new(ShaderPassKind.Fullscreen, [(ShaderStage.Fragment, fragment)], []);
    }

    public static ShaderProgram Compute(ShaderSource compute)
    {
        ArgumentNullException.ThrowIfNull(compute);
        return new(ShaderPassKind.Compute, [(ShaderStage.Compute, compute)], []);
    }

    /// <summary>
    /// A program with its own vertex stage: vertex and fragment, optionally tessellation (both
    /// stages together) and geometry, each at most once.
    /// </summary>
    public static ShaderProgram Render(IReadOnlyList<(ShaderStage Stage, ShaderSource Source)> stages)
    {
        ArgumentNullException.ThrowIfNull(stages);
        var seen = ShaderStage.None;
        foreach (var (stage, source) in stages)
        {
            ArgumentNullException.ThrowIfNull(source);
            ShaderAuthoringInterface.RequireSingleStage(stage);
            if (stage == ShaderStage.Compute || (seen & stage) != 0)
                throw new ArgumentException($"A render program cannot take a {stage} stage {(stage == ShaderStage.Compute ? "at all" : "twice")}.", nameof(stages));
            seen |= stage;
        }

        if ((seen & (ShaderStage.Vertex | ShaderStage.Fragment)) != (ShaderStage.Vertex | ShaderStage.Fragment))
            throw new ArgumentException("A render program needs a vertex and a fragment stage.", nameof(stages));
        if ((seen & ShaderStage.TessellationControl) != 0 != ((seen & ShaderStage.TessellationEvaluation) != 0))
            throw new ArgumentException("Tessellation needs both a control and an evaluation stage.", nameof(stages));
        return new(ShaderPassKind.Render, [.. stages.OrderBy(s => s.Stage)], []);
    }

    /// <summary>A copy of this program with the constants fixed in; each stage is read again with them.</summary>
    public ShaderProgram Specialize(ReadOnlySpan<SpecializationConstant> constants)
        => new(Kind, Stages, [.. constants]);

    internal bool HasStage(ShaderStage stage) => Stages.Any(s => s.Stage == stage);

    // Names each stage by a hash of its code, so two programs print alike only if they are alike.
    public override string ToString()
    {
        var stages = Stages.Select(s => $"{s.Stage} #{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s.Source.Code)))[..12]}");
        var constants = Constants.Select(c => $"{c.ConstantId}={c.ScalarKind}{c.BitWidth}:0x{c.Bits:X}");
        return $"{Kind} program [{string.Join(", ", stages)}]" + (Constants.IsEmpty ? "" : $" constants [{string.Join(", ", constants)}]");
    }
}
