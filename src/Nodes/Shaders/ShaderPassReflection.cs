using System.Collections.Immutable;

using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Compiled reflection of a shader pass as one aggregate: the merged descriptor and push-constant layout,
/// the color outputs, the specialization constants and the per-stage SPIR-V.
/// The SPIR-V compile is cached per stage so rebuilding the layout stays cheap.
/// </summary>
internal sealed record ShaderPassReflection(
    ImmutableArray<ShaderDescriptorLayout> Descriptors,
    string? PushConstantName,
    ImmutableArray<ShaderValueLayout> PushConstants,
    int PushConstantSize,
    ImmutableArray<ShaderColorOutputLayout> ColorOutputs,
    ImmutableArray<(ShaderSpecializationLayout Layout, ShaderStage Stages)> Specializations,
    ImmutableArray<(ShaderStage Stage, byte[] SpirV)> Stages)
{
    /// <summary>
    /// Shared by all passes. On a miss, the stage code is compiled as GLSL into SPIR-V.
    /// </summary>
    private static readonly ShaderStageCache s_spirv = new(
            (code, stage) => ShaderAuthoringInterface.CompileSpirv(new ShaderSource(code, ShaderLanguage.Glsl), stage));

    /// <summary>
    /// Gets the stage's SPIR-V, merges the descriptors, push constants and color outputs, and returns one aggregate.
    /// </summary>
    public static ShaderPassReflection Compile(IReadOnlyList<(ShaderStage Stage, string Code)> stages)
    {
        // Trimmed before this call's reads, so stages compiled below are not evicted mid-call.
        s_spirv.TrimIfFull();

        var spirvBuilder = ImmutableArray.CreateBuilder<(ShaderStage Stage, byte[] SpirV)>(stages.Count);
        foreach (var (stage, code) in stages)
        {
            // Blank stage code throws. Stages earlier in the list may already have been compiled
            // and cached.
            if (string.IsNullOrWhiteSpace(code))
                throw new InvalidOperationException(NodeGraphStrings.ShaderError_EmptyCode);

            byte[] spirv = s_spirv.Read(stage, code, static bytes => bytes);
            spirvBuilder.Add((stage, spirv));
        }

        // MoveToImmutable requires count to equal capacity. That holds because every stage either
        // adds one entry or throws.
        return Merge(spirvBuilder.MoveToImmutable(), default);
    }

    /// <summary>
    /// Applies startup specialization values to the cached stage reflection.
    /// </summary>
    public ShaderPassReflection Specialize(ImmutableArray<SpecializationConstant> constants)
        => Merge(Stages, constants);

    private static ShaderPassReflection Merge(
        ImmutableArray<(ShaderStage Stage, byte[] SpirV)> stages,
        ImmutableArray<SpecializationConstant> constants)
    {
        // Sorted so descriptors come out in binding order.
        var bindings = new SortedDictionary<int, ShaderDescriptorLayout>();
        // A push-constant block is shared by every stage; its members are collected at their shared offset.
        var pushConstants = new Dictionary<int, ShaderValueLayout>();
        // Startup constants are shared by every stage; they must keep one identity and one kind.
        var specializations = new Dictionary<
            (uint ConstantId, string Name, ShaderScalarKind ScalarKind, int BitWidth),
            (ShaderSpecializationLayout Layout, ShaderStage Stages)>();
        string? pushConstantName = null;
        int pushConstantSize = 0;
        var colorOutputs = ImmutableArray<ShaderColorOutputLayout>.Empty;

        foreach (var (stage, spirv) in stages)
        {
            var layout = ShaderAuthoringInterface.Read(spirv, stage, constants);
            foreach (var descriptor in layout.Descriptors)
            {
                // Entries with the same binding merge across stages. Members are deduped by offset
                // with the earlier stage's member kept, and MinimumSize takes the larger value.
                bindings[descriptor.Binding] = bindings.TryGetValue(descriptor.Binding, out var existing)
                    ? existing with
                    {
                        // A descriptor can be read by only some stages (e.g. only the fragment
                        // stage samples the image); the union of the usages is what the pass needs.
                        Access = existing.Access | descriptor.Access,
                        MinimumSize = Math.Max(existing.MinimumSize, descriptor.MinimumSize),
                        Members = [.. existing.Members
                            .Concat(descriptor.Members)
                            .DistinctBy(member => member.Offset)
                            .OrderBy(member => member.Offset)],
                    }
                    : descriptor;
            }

            foreach (var member in layout.PushConstants)
                pushConstants.TryAdd(member.Offset, member);
            // The first non-null block name wins.
            pushConstantName ??= layout.PushConstantName;
            // Size is the largest across stages, e.g. vertex 16 and fragment 64 give 64.
            pushConstantSize = Math.Max(pushConstantSize, layout.PushConstantSize);

            // Only fragment stages supply color outputs. With no fragment stage the list stays
            // empty, and a later fragment stage replaces an earlier one.
            if (stage == ShaderStage.Fragment)
            {
                colorOutputs = [.. layout.ColorOutputs.OrderBy(output => output.Location)];
            }

            foreach (var specialization in layout.SpecializationConstants)
            {
                var key = (
                    specialization.ConstantId,
                    specialization.Name,
                    specialization.ScalarKind,
                    specialization.BitWidth);
                // The same constant seen in several stages ORs the stage flags. A matching id with
                // a different name, kind or width becomes a separate entry.
                specializations[key] = specializations.TryGetValue(key, out var existing)
                    ? (existing.Layout, existing.Stages | stage)
                    : (specialization, stage);
            }
        }

        // Push constants and specializations are sorted, so the result does not depend on
        // dictionary order.
        return new(
            [.. bindings.Values],
            pushConstantName,
            [.. pushConstants.Values.OrderBy(member => member.Offset)],
            pushConstantSize,
            colorOutputs,
            [.. specializations.Values.OrderBy(constant => constant.Layout.ConstantId)],
            stages);
    }
}
