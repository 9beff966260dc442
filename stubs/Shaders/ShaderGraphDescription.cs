// Stand-in for the renderer's shader API (no GPU): what a ShaderGraphBuilder recorded, in order, as
// plain records holding the values the builder received, so a test can read what would run.
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;

using Galvolia.Graphics.Backend;

namespace Galvolia.Graphics.Shaders;

public sealed class ShaderGraphDescription
{
    internal ShaderGraphDescription(ShaderImage source, ImmutableArray<ShaderGraphCommand> commands, ShaderImage output)
    {
        Source = source;
        Commands = commands;
        Output = output;
        // Two recordings that print alike would run alike, so the text's hash identifies the output.
        OutputIdentity = new(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ToString()))));
    }

    public ShaderImage Source { get; }

    /// <summary>Everything the builder was told, in order, ending with the output.</summary>
    public ImmutableArray<ShaderGraphCommand> Commands { get; }

    public ShaderImage Output { get; }

    public ShaderGraphOutputIdentity OutputIdentity { get; }

    /// <summary>Told the outcome each time the graph runs (null on success), possibly from another thread.</summary>
    public Action<Exception?>? ExecutionObserver { get; set; }

    public override string ToString() => string.Join(Environment.NewLine, Commands);
}

public readonly record struct ShaderGraphOutputIdentity(string Hash);

public abstract record ShaderGraphCommand(string Name)
{
    public sealed record ExternalImage(string Name, ShaderImage Image) : ShaderGraphCommand(Name);

    /// <summary>Image2D: either Bounds or Like is set, as the call received.</summary>
    public sealed record Image2D(string Name, ShaderImage Image, Rect? Bounds, ShaderImage? Like, TextureFormat Format, float Padding, float ResolutionScale)
        : ShaderGraphCommand(Name);

    public sealed record FixedImage(string Name, ShaderImage Result, ImageDescription Description) : ShaderGraphCommand(Name);

    public sealed record View(string Name, ShaderImage Result, ShaderImage Image, ImageKind Kind, int BaseMip, int MipLevels, int BaseLayer, int ArrayLayers)
        : ShaderGraphCommand(Name);

    /// <summary>Data is null for a buffer declared by count and stride.</summary>
    public sealed record BufferDeclaration(string Name, ShaderBuffer Result, byte[]? Data, int Count, int Stride) : ShaderGraphCommand(Name)
    {
        public override string ToString()
            => $"BufferDeclaration {{ Name = {Name}, Count = {Count}, Stride = {Stride}, Data = {(Data is null ? "none" : ShaderPassCommand.Hex(Data))} }}";
    }

    public sealed record ClearImage(string Name, ShaderImage Image, ImageClearValue Value) : ShaderGraphCommand(Name);

    public sealed record ClearDepth(string Name, ShaderImage Image, float Depth, uint Stencil) : ShaderGraphCommand(Name);

    public sealed record ClearBuffer(string Name, ShaderBuffer Buffer, uint Value) : ShaderGraphCommand(Name);

    public sealed record CopyImage(string Name, ShaderImage Source, ShaderImage Destination) : ShaderGraphCommand(Name);

    public sealed record CopyBuffer(string Name, ShaderBuffer Source, ShaderBuffer Destination) : ShaderGraphCommand(Name);

    public sealed record GenerateMipmaps(string Name, ShaderImage Image, SamplerFilter Filter) : ShaderGraphCommand(Name);

    public sealed record ConvertColor(string Name, ShaderImage Result, ShaderImage Image, ColorEncoding From, ColorEncoding To)
        : ShaderGraphCommand(Name);

    /// <summary>A pass with every call its callback made, in order.</summary>
    public sealed record Pass(string Name, ShaderPassKind Kind, ShaderProgram Program, ImmutableArray<ShaderPassCommand> Commands)
        : ShaderGraphCommand(Name)
    {
        public override string ToString()
            => $"Pass {{ Name = {Name}, Kind = {Kind}, Program = {Program} }}" + string.Concat(Commands.Select(c => $"{Environment.NewLine}    {c}"));
    }

    public sealed record Output(string Name, ShaderImage Image) : ShaderGraphCommand(Name);
}

/// <summary>One call made on a ShaderPassBuilder.</summary>
public abstract record ShaderPassCommand
{
    public sealed record SampledImage(int Binding, ShaderImage Image, SamplerState? Sampler) : ShaderPassCommand;
    public sealed record InputRegion(int Binding, ShaderInputRegion Region) : ShaderPassCommand;
    public sealed record StorageImage(int Binding, ShaderImage Image, ResourceAccess Access) : ShaderPassCommand;
    public sealed record StorageBuffer(int Binding, ShaderBuffer Buffer, ResourceAccess Access) : ShaderPassCommand;
    public sealed record UniformBuffer(int Binding, ShaderBuffer Buffer) : ShaderPassCommand;
    public sealed record ImageParameters(int Binding, ShaderImage Image) : ShaderPassCommand;

    public sealed record PushConstants(byte[] Data) : ShaderPassCommand
    {
        public override string ToString() => $"PushConstants {{ Data = {Hex(Data)} }}";
    }

    public sealed record ColorAttachment(int Location, ShaderImage Image, AttachmentLoadOp Load) : ShaderPassCommand;
    public sealed record DepthAttachment(ShaderImage Image, AttachmentLoadOp Load, float ClearDepth, uint ClearStencil) : ShaderPassCommand;
    public sealed record Blend(BlendState State) : ShaderPassCommand;
    public sealed record DepthStencil(DepthStencilState State) : ShaderPassCommand;
    public sealed record Topology(PrimitiveTopology Value) : ShaderPassCommand;
    public sealed record Cull(CullMode Mode, FrontFace Front) : ShaderPassCommand;
    public sealed record PatchControlPoints(int Count) : ShaderPassCommand;
    public sealed record VertexInput(VertexInputDescription Description) : ShaderPassCommand;
    public sealed record VertexBuffer(int Binding, ShaderBuffer Buffer, int Offset) : ShaderPassCommand;
    public sealed record IndexBuffer(ShaderBuffer Buffer, IndexFormat Format, int Offset) : ShaderPassCommand;
    public sealed record PartialRendering : ShaderPassCommand;
    public sealed record PartialImages : ShaderPassCommand;
    public sealed record Draw(int VertexCount, int InstanceCount, int FirstVertex, int FirstInstance) : ShaderPassCommand;
    public sealed record DrawIndexed(int IndexCount, int InstanceCount, int FirstIndex, int VertexOffset, int FirstInstance) : ShaderPassCommand;
    public sealed record DrawIndirect(ShaderBuffer Buffer, int Offset, int DrawCount, int Stride) : ShaderPassCommand;
    public sealed record DrawIndexedIndirect(ShaderBuffer Buffer, int Offset, int DrawCount, int Stride) : ShaderPassCommand;
    public sealed record Dispatch(int X, int Y, int Z) : ShaderPassCommand;
    public sealed record DispatchThreads(int X, int Y, int Z) : ShaderPassCommand;
    public sealed record DispatchImage(ShaderImage Image) : ShaderPassCommand;
    public sealed record DispatchIndirect(ShaderBuffer Buffer, int Offset) : ShaderPassCommand;

    // Long data prints its length and hash, short data its bytes; either way equal text means equal bytes.
    internal static string Hex(byte[] data) => data.Length <= 64
        ? $"[{data.Length}] {Convert.ToHexString(data)}"
        : $"[{data.Length}] #{Convert.ToHexString(SHA256.HashData(data))[..16]}";
}
