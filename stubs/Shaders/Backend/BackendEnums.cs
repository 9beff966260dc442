// Stand-in for the renderer's shader API (no GPU): the backend's enumerations, written from what
// the node graph calls. Where a port has no default, the zero member is the one a new node gets.
namespace Galvolia.Graphics.Backend;

public enum TextureFormat
{
    // Zero is the 8-bit colour format new image nodes use.
    Rgba8UNorm = 0,
    R8UNorm,
    R16Float,
    R16G16Float,
    R16G16B16A16Float,
    R16G16B16A16UInt,
    R16G16B16A16SInt,
    R32Float,
    R32UInt,
    R32SInt,
    R32G32Float,
    R32G32B32A32Float,
    R32G32B32A32UInt,
    R32G32B32A32SInt,
    D16UNorm,
    D32Float,
    D24UNormS8UInt,
    D32FloatS8UInt,
}

/// <summary>How a format's texels read in a shader: unsigned-normalised formats read as floats.</summary>
public enum NumericType
{
    Float,
    SInt,
    UInt,
}

public static class TextureFormatExtensions
{
    public static bool IsDepthFormat(this TextureFormat format)
        => format is TextureFormat.D16UNorm or TextureFormat.D32Float
            or TextureFormat.D24UNormS8UInt or TextureFormat.D32FloatS8UInt;

    public static NumericType GetNumericType(this TextureFormat format) => format switch
    {
        TextureFormat.R16G16B16A16UInt or TextureFormat.R32UInt or TextureFormat.R32G32B32A32UInt => NumericType.UInt,
        TextureFormat.R16G16B16A16SInt or TextureFormat.R32SInt or TextureFormat.R32G32B32A32SInt => NumericType.SInt,
        _ => NumericType.Float,
    };
}

[Flags]
public enum ShaderStage
{
    None = 0,
    Vertex = 1,
    TessellationControl = 2,
    TessellationEvaluation = 4,
    Geometry = 8,
    Fragment = 16,
    Compute = 32,
}

public enum ImageKind
{
    Texture2D = 0,
    Texture1D,
    Texture3D,
    TextureCube,
    Texture1DArray,
    Texture2DArray,
    TextureCubeArray,
}

public enum DescriptorType
{
    UniformBuffer,
    StorageBuffer,
    CombinedImageSampler,
    StorageImage,
}

[Flags]
public enum ResourceAccess
{
    None = 0,
    Read = 1,
    Write = 2,
    ReadWrite = Read | Write,
}

public enum AttachmentLoadOp
{
    Load,
    Clear,
    DontCare,
}

public enum BlendFactor
{
    Zero,
    One,
    SourceColor,
    InverseSourceColor,
    SourceAlpha,
    InverseSourceAlpha,
    DestinationColor,
    InverseDestinationColor,
    DestinationAlpha,
    InverseDestinationAlpha,
}

public enum BlendOp
{
    Add,
    Subtract,
    ReverseSubtract,
    Min,
    Max,
}

public enum SamplerFilter
{
    Nearest,
    Linear,
}

public enum SamplerAddressMode
{
    Repeat,
    MirroredRepeat,
    ClampToEdge,
    ClampToBorder,
}

public enum CompareFunction
{
    // Zero is the usual depth test, as the depth node sets no default.
    Less = 0,
    LessEqual,
    Greater,
    GreaterEqual,
    Equal,
    NotEqual,
    Always,
    Never,
}

public enum StencilOperation
{
    Keep,
    Zero,
    Replace,
    IncrementClamp,
    DecrementClamp,
    Invert,
    IncrementWrap,
    DecrementWrap,
}

public enum PrimitiveTopology
{
    TriangleList,
    TriangleStrip,
    LineList,
    LineStrip,
    PointList,
    PatchList,
}

public enum CullMode
{
    None,
    Front,
    Back,
}

public enum FrontFace
{
    Clockwise,
    CounterClockwise,
}

public enum IndexFormat
{
    UInt16,
    UInt32,
}

public enum VertexFormat
{
    // Zero is the common four-float attribute, as the attribute node sets no default.
    Float4 = 0,
    Float,
    Float2,
    Float3,
    Int,
    Int2,
    Int3,
    Int4,
    UInt,
    UInt2,
    UInt3,
    UInt4,
    UNorm8x4,
}

public enum VertexInputRate
{
    Vertex,
    Instance,
}
