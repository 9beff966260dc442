// Stand-in for the renderer's shader API (no GPU): the backend's value types for pipeline state,
// vertex input, image descriptions, clear values and specialization constants.
using System.Collections.Immutable;
using System.Numerics;

using Galvolia.Graphics.Shaders;

namespace Galvolia.Graphics.Backend;

public readonly record struct BlendState(
    bool Enabled,
    BlendFactor SourceColor,
    BlendFactor DestinationColor,
    BlendOp ColorOperation,
    BlendFactor SourceAlpha,
    BlendFactor DestinationAlpha,
    BlendOp AlphaOperation);

public readonly record struct StencilFaceState(
    CompareFunction Compare,
    StencilOperation Fail,
    StencilOperation DepthFail,
    StencilOperation Pass,
    uint CompareMask,
    uint WriteMask,
    uint Reference);

public readonly record struct DepthStencilState(
    bool DepthTest,
    bool DepthWrite,
    CompareFunction Compare,
    bool StencilTest,
    StencilFaceState Front,
    StencilFaceState Back);

// Mutable: the vertex buffer node rewrites Binding on a copy of each attribute it collects.
public record struct VertexAttributeDescription
{
    public uint Location { get; set; }
    public uint Binding { get; set; }
    public VertexFormat Format { get; set; }
    public uint Offset { get; set; }
}

public record struct VertexBindingDescription
{
    public uint Binding { get; set; }
    public uint Stride { get; set; }
    public VertexInputRate InputRate { get; set; }
}

public sealed record VertexInputDescription
{
    public ImmutableArray<VertexBindingDescription> Bindings { get; init; } = [];
    public ImmutableArray<VertexAttributeDescription> Attributes { get; init; } = [];

    // Lists the contents, which the default record text would hide behind the array type.
    public override string ToString()
        => $"VertexInputDescription {{ Bindings = [{string.Join(", ", Bindings)}], Attributes = [{string.Join(", ", Attributes)}] }}";
}

/// <summary>A fixed-size image; the argument order is the one ShaderFixedImageNode passes.</summary>
public readonly record struct ImageDescription(
    ImageKind Kind, int Width, int Height, TextureFormat Format, int Depth = 1, int ArrayLayers = 1, int MipLevels = 1);

/// <summary>A colour clear value; the four channels are kept as raw 32-bit patterns of Type.</summary>
public readonly record struct ImageClearValue(NumericType Type, uint R, uint G, uint B, uint A)
{
    public static ImageClearValue Float(Vector4 value) => new(NumericType.Float,
        BitConverter.SingleToUInt32Bits(value.X), BitConverter.SingleToUInt32Bits(value.Y),
        BitConverter.SingleToUInt32Bits(value.Z), BitConverter.SingleToUInt32Bits(value.W));

    public static ImageClearValue Int(int r, int g, int b, int a) => new(NumericType.SInt, (uint)r, (uint)g, (uint)b, (uint)a);

    public static ImageClearValue UInt(uint r, uint g, uint b, uint a) => new(NumericType.UInt, r, g, b, a);

    public override string ToString() => Type switch
    {
        NumericType.Float => $"Float({BitConverter.UInt32BitsToSingle(R)}, {BitConverter.UInt32BitsToSingle(G)}, {BitConverter.UInt32BitsToSingle(B)}, {BitConverter.UInt32BitsToSingle(A)})",
        NumericType.SInt => $"Int({(int)R}, {(int)G}, {(int)B}, {(int)A})",
        _ => $"UInt({R}, {G}, {B}, {A})",
    };
}

/// <summary>
/// A value fixed into a program at creation. Bits holds the value's raw pattern, zero-extended to
/// 64 bits; Stages names the stages it applies to (None means all).
/// </summary>
public readonly record struct SpecializationConstant(
    uint ConstantId, ShaderScalarKind ScalarKind, int BitWidth, ulong Bits, ShaderStage Stages)
{
    public static SpecializationConstant Create(uint constantId, bool value, ShaderStage stages = ShaderStage.None)
        => new(constantId, ShaderScalarKind.Bool, 32, value ? 1UL : 0UL, stages);

    public static SpecializationConstant Create(uint constantId, int value, ShaderStage stages = ShaderStage.None)
        => new(constantId, ShaderScalarKind.SignedInt, 32, (uint)value, stages);

    public static SpecializationConstant Create(uint constantId, uint value, ShaderStage stages = ShaderStage.None)
        => new(constantId, ShaderScalarKind.UnsignedInt, 32, value, stages);

    public static SpecializationConstant Create(uint constantId, float value, ShaderStage stages = ShaderStage.None)
        => new(constantId, ShaderScalarKind.Float, 32, BitConverter.SingleToUInt32Bits(value), stages);

    public static SpecializationConstant Create(uint constantId, long value, ShaderStage stages = ShaderStage.None)
        => new(constantId, ShaderScalarKind.SignedInt, 64, (ulong)value, stages);

    public static SpecializationConstant Create(uint constantId, ulong value, ShaderStage stages = ShaderStage.None)
        => new(constantId, ShaderScalarKind.UnsignedInt, 64, value, stages);

    public static SpecializationConstant Create(uint constantId, double value, ShaderStage stages = ShaderStage.None)
        => new(constantId, ShaderScalarKind.Float, 64, BitConverter.DoubleToUInt64Bits(value), stages);
}
