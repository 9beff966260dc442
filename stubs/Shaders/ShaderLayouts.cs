// Stand-in for the renderer's shader API (no GPU): shader sources, reflected layouts and the small
// value types the shader nodes pass around.
using System.Collections.Immutable;

using Galvolia.Graphics.Backend;

namespace Galvolia.Graphics.Shaders;

public enum ShaderLanguage
{
    Glsl,
    Slang,
}

public enum ShaderScalarKind
{
    Float,
    SignedInt,
    UnsignedInt,
    Bool,
}

public enum ColorEncoding
{
    SRgb,
    LinearSRgb,
}

public sealed record ShaderSource(string Code, ShaderLanguage Language);

/// <summary>
/// One member of a block. Columns and Rows are 1 and 1 for a scalar, 1 and N for a vector and C
/// and R for a matCxR. Size covers the whole array for arrays (ArrayLength 0 means not an array,
/// and a runtime-sized array has ArrayLength 0, Size 0 and an ArrayStride). Struct members carry
/// their own members, with offsets relative to the struct.
/// </summary>
public sealed record ShaderValueLayout(
    string Name, int Offset, int Size, ShaderScalarKind ScalarKind, int BitWidth, int Columns, int Rows)
{
    public bool RowMajor { get; init; }
    public int MatrixStride { get; init; }
    public int ArrayLength { get; init; }
    public int ArrayStride { get; init; }
    public ImmutableArray<ShaderValueLayout> Members { get; init; } = [];
}

/// <summary>
/// A descriptor a stage declares. Name is the block name for blocks and the variable name for
/// samplers and images. ArrayStride is the stride of a buffer's trailing array when it divides
/// MinimumSize, else 0.
/// </summary>
public sealed record ShaderDescriptorLayout(int Binding, string Name, DescriptorType Type)
{
    public ResourceAccess Access { get; init; } = ResourceAccess.Read;
    public int MinimumSize { get; init; }
    public int ArrayStride { get; init; }
    public bool IsRuntimeSized { get; init; }
    public ImmutableArray<ShaderValueLayout> Members { get; init; } = [];
    public ImageKind ImageKind { get; init; }
    public TextureFormat? ImageFormat { get; init; }
}

public sealed record ShaderColorOutputLayout(int Location, string Name, ShaderScalarKind ScalarKind, int Components);

/// <summary>A declared specialization constant; DefaultBits is the declared value's raw pattern.</summary>
public sealed record ShaderSpecializationLayout(
    uint ConstantId, string Name, ShaderScalarKind ScalarKind, int BitWidth, ulong DefaultBits);

/// <summary>What one stage declares, as ShaderAuthoringInterface.Read reflects it.</summary>
public sealed record ShaderStageLayout(
    ShaderStage Stage,
    ImmutableArray<ShaderDescriptorLayout> Descriptors,
    string? PushConstantName,
    ImmutableArray<ShaderValueLayout> PushConstants,
    int PushConstantSize,
    ImmutableArray<ShaderColorOutputLayout> ColorOutputs,
    ImmutableArray<ShaderSpecializationLayout> SpecializationConstants);

public sealed record SamplerState(
    SamplerFilter MinFilter, SamplerFilter MagFilter, SamplerAddressMode AddressU, SamplerAddressMode AddressV)
{
    public SamplerAddressMode AddressW { get; init; } = SamplerAddressMode.ClampToEdge;
    public SamplerFilter MipmapFilter { get; init; } = SamplerFilter.Linear;
    public float MinLod { get; init; }
    public float MaxLod { get; init; } = 1000f;
    public CompareFunction? Compare { get; init; }
}

/// <summary>The part of a sampled image a pass reads: a transform and a padding around it.</summary>
public sealed record ShaderInputRegion(Matrix Transform, float Padding);

/// <summary>One replay step: its time from the clip start and the time since the step before.</summary>
public readonly record struct ShaderTimeStep(int Index, TimeSpan Time, TimeSpan Delta);
