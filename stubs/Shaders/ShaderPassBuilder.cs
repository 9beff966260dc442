// Stand-in for the renderer's shader API (no GPU): records every call a pass makes, in order, and
// checks each against the program's reflected layout and the pass kind, as a real pass builder
// would. When the pass callback returns, Finish checks that the pass is complete.
using System.Collections.Immutable;

using Galvolia.Graphics.Backend;

namespace Galvolia.Graphics.Shaders;

public sealed class ShaderPassBuilder
{
    // What ImageParameters writes: the image's bounds, raster and size as three vec4s.
    private const int ImageParametersSize = 48;

    private readonly ShaderGraphBuilder _graph;
    private readonly string _name;
    private readonly ShaderPassKind _kind;
    private readonly ShaderProgram _program;
    private readonly List<ShaderPassCommand> _commands = [];
    private readonly Dictionary<int, ShaderPassCommand> _bindings = [];
    private readonly HashSet<int> _locations = [];
    private readonly HashSet<int> _vertexBuffers = [];
    private readonly List<(ShaderImage Image, bool Writes)> _images = [];
    private ShaderImage? _depth;
    private DepthStencilState? _depthStencil;
    private PrimitiveTopology _topology;
    private bool _pushConstants, _vertexInput, _indexBuffer, _work, _finished;

    internal ShaderPassBuilder(ShaderGraphBuilder graph, string name, ShaderPassKind kind, ShaderProgram program)
    {
        (_graph, _name, _kind, _program) = (graph, name, kind, program);
    }

    // ---- Bindings ----

    public void SampledImage(int binding, ShaderImage image, SamplerState? sampler)
    {
        Descriptor(binding, DescriptorType.CombinedImageSampler, nameof(SampledImage));
        Use(image, nameof(SampledImage), writes: false);
        Bind(binding, new ShaderPassCommand.SampledImage(binding, image, sampler));
    }

    /// <summary>Narrows the sampled image already bound at the binding to a region.</summary>
    public void InputRegion(int binding, ShaderInputRegion region)
    {
        Open();
        ArgumentNullException.ThrowIfNull(region);
        if (!_bindings.TryGetValue(binding, out var bound) || bound is not ShaderPassCommand.SampledImage)
            throw Fail($"InputRegion: binding {binding} has no sampled image bound before it");
        _commands.Add(new ShaderPassCommand.InputRegion(binding, region));
    }

    public void StorageImage(int binding, ShaderImage image, ResourceAccess access)
    {
        var descriptor = Descriptor(binding, DescriptorType.StorageImage, nameof(StorageImage));
        Use(image, nameof(StorageImage), writes: access.HasFlag(ResourceAccess.Write));
        CheckAccess(descriptor, access, nameof(StorageImage));
        if (image.Format.IsDepthFormat())
            throw Fail($"StorageImage: depth image '{image.Name}' cannot be a storage image");
        if (descriptor.ImageFormat is { } format && format != image.Format)
            throw Fail($"StorageImage: binding {binding} ('{descriptor.Name}') declares {format}, but image '{image.Name}' is {image.Format}");
        Bind(binding, new ShaderPassCommand.StorageImage(binding, image, access));
    }

    public void StorageBuffer(int binding, ShaderBuffer buffer, ResourceAccess access)
    {
        var descriptor = Descriptor(binding, DescriptorType.StorageBuffer, nameof(StorageBuffer));
        CheckBuffer(descriptor, buffer, nameof(StorageBuffer));
        CheckAccess(descriptor, access, nameof(StorageBuffer));
        Bind(binding, new ShaderPassCommand.StorageBuffer(binding, buffer, access));
    }

    public void UniformBuffer(int binding, ShaderBuffer buffer)
    {
        var descriptor = Descriptor(binding, DescriptorType.UniformBuffer, nameof(UniformBuffer));
        CheckBuffer(descriptor, buffer, nameof(UniformBuffer));
        Bind(binding, new ShaderPassCommand.UniformBuffer(binding, buffer));
    }

    /// <summary>Fills a uniform block with the image's bounds, raster and size; the image itself is not read.</summary>
    public void ImageParameters(int binding, ShaderImage image)
    {
        var descriptor = Descriptor(binding, DescriptorType.UniformBuffer, nameof(ImageParameters));
        _graph.Own(image);
        if (descriptor.MinimumSize > ImageParametersSize)
            throw Fail($"ImageParameters: binding {binding} ('{descriptor.Name}') needs {descriptor.MinimumSize} bytes; image parameters fill {ImageParametersSize} (bounds, raster and size)");
        Bind(binding, new ShaderPassCommand.ImageParameters(binding, image));
    }

    public void PushConstants(byte[] data)
    {
        Open();
        ArgumentNullException.ThrowIfNull(data);
        if (_program.PushConstantSize == 0)
            throw Fail("PushConstants: the program declares no push constants");
        if (_pushConstants)
            throw Fail("PushConstants: the push constants are already set");
        if (data.Length != _program.PushConstantSize)
            throw Fail($"PushConstants: {data.Length} bytes given, but the program's block is {_program.PushConstantSize}");
        _pushConstants = true;
        _commands.Add(new ShaderPassCommand.PushConstants([.. data]));
    }

    // ---- Attachments and fixed-function state ----

    public void ColorAttachment(int location, ShaderImage image, AttachmentLoadOp load)
    {
        Graphics(nameof(ColorAttachment));
        Use(image, nameof(ColorAttachment), writes: true);
        var output = _program.ColorOutputs.FirstOrDefault(o => o.Location == location)
            ?? throw Fail($"ColorAttachment: the program writes no colour output at location {location}");
        if (!_locations.Add(location))
            throw Fail($"ColorAttachment: location {location} is attached twice");
        var expected = output.ScalarKind switch
        {
            ShaderScalarKind.UnsignedInt => NumericType.UInt,
            ShaderScalarKind.SignedInt => NumericType.SInt,
            _ => NumericType.Float,
        };
        if (image.Format.IsDepthFormat() || image.Format.GetNumericType() != expected)
            throw Fail($"ColorAttachment: output '{output.Name}' is {output.ScalarKind}, which {image.Format} image '{image.Name}' cannot hold");
        _commands.Add(new ShaderPassCommand.ColorAttachment(location, image, load));
    }

    public void DepthAttachment(ShaderImage image, AttachmentLoadOp load, float clearDepth, uint clearStencil)
    {
        Graphics(nameof(DepthAttachment));
        Use(image, nameof(DepthAttachment), writes: true);
        if (!image.Format.IsDepthFormat())
            throw Fail($"DepthAttachment: image '{image.Name}' is {image.Format}, not a depth format");
        if (_depth is not null)
            throw Fail($"DepthAttachment: the pass already has depth image '{_depth.Name}'");
        if (!(clearDepth >= 0 && clearDepth <= 1))
            throw Fail($"DepthAttachment: the clear depth {clearDepth} is not between 0 and 1");
        _depth = image;
        _commands.Add(new ShaderPassCommand.DepthAttachment(image, load, clearDepth, clearStencil));
    }

    public void Blend(BlendState state)
    {
        Graphics(nameof(Blend));
        _commands.Add(new ShaderPassCommand.Blend(state));
    }

    public void DepthStencil(DepthStencilState state)
    {
        Graphics(nameof(DepthStencil));
        _depthStencil = state;
        _commands.Add(new ShaderPassCommand.DepthStencil(state));
    }

    public void Cull(CullMode mode, FrontFace front)
    {
        Graphics(nameof(Cull));
        _commands.Add(new ShaderPassCommand.Cull(mode, front));
    }

    public void Topology(PrimitiveTopology topology)
    {
        RenderOnly(nameof(Topology));
        _topology = topology;
        _commands.Add(new ShaderPassCommand.Topology(topology));
    }

    public void PatchControlPoints(int count)
    {
        RenderOnly(nameof(PatchControlPoints));
        if (_topology != PrimitiveTopology.PatchList)
            throw Fail("PatchControlPoints: the topology is not PatchList");
        if (count is < 1 or > 32)
            throw Fail($"PatchControlPoints: {count} control points; a patch has 1 to 32");
        _commands.Add(new ShaderPassCommand.PatchControlPoints(count));
    }

    public void PartialRendering()
    {
        Open();
        _commands.Add(new ShaderPassCommand.PartialRendering());
    }

    public void PartialImages()
    {
        Open();
        _commands.Add(new ShaderPassCommand.PartialImages());
    }

    // ---- Vertex input ----

    public void VertexInput(VertexInputDescription description)
    {
        RenderOnly(nameof(VertexInput));
        ArgumentNullException.ThrowIfNull(description);
        if (_vertexInput)
            throw Fail("VertexInput: the vertex input is already set");
        foreach (var attribute in description.Attributes)
        {
            if (!description.Bindings.Any(b => b.Binding == attribute.Binding))
                throw Fail($"VertexInput: the attribute at location {attribute.Location} reads binding {attribute.Binding}, which is not described");
        }

        if (description.Attributes.GroupBy(a => a.Location).FirstOrDefault(g => g.Count() > 1) is { } twice)
            throw Fail($"VertexInput: location {twice.Key} has more than one attribute");
        _vertexInput = true;
        _commands.Add(new ShaderPassCommand.VertexInput(description));
    }

    public void VertexBuffer(int binding, ShaderBuffer buffer, int offset)
    {
        RenderOnly(nameof(VertexBuffer));
        _graph.Own(buffer);
        if (binding < 0 || !_vertexBuffers.Add(binding))
            throw Fail($"VertexBuffer: binding {binding} is negative or already has a buffer");
        if (offset < 0 || offset >= buffer.Size)
            throw Fail($"VertexBuffer: offset {offset} is outside buffer '{buffer.Name}' ({buffer.Size} bytes)");
        _commands.Add(new ShaderPassCommand.VertexBuffer(binding, buffer, offset));
    }

    public void IndexBuffer(ShaderBuffer buffer, IndexFormat format, int offset)
    {
        RenderOnly(nameof(IndexBuffer));
        _graph.Own(buffer);
        int size = format == IndexFormat.UInt16 ? 2 : 4;
        if (offset < 0 || offset % size != 0 || offset >= buffer.Size)
            throw Fail($"IndexBuffer: offset {offset} is outside buffer '{buffer.Name}' or not a multiple of {size}");
        _indexBuffer = true;
        _commands.Add(new ShaderPassCommand.IndexBuffer(buffer, format, offset));
    }

    // ---- Work ----

    public void Draw(int vertexCount, int instanceCount, int firstVertex, int firstInstance)
    {
        RenderOnly(nameof(Draw));
        NotNegative(nameof(Draw), vertexCount, instanceCount, firstVertex, firstInstance);
        Work(new ShaderPassCommand.Draw(vertexCount, instanceCount, firstVertex, firstInstance));
    }

    public void DrawIndexed(int indexCount, int instanceCount, int firstIndex, int vertexOffset, int firstInstance)
    {
        RenderOnly(nameof(DrawIndexed));
        NeedIndexBuffer(nameof(DrawIndexed));
        NotNegative(nameof(DrawIndexed), indexCount, instanceCount, firstIndex, firstInstance);
        Work(new ShaderPassCommand.DrawIndexed(indexCount, instanceCount, firstIndex, vertexOffset, firstInstance));
    }

    public void DrawIndirect(ShaderBuffer buffer, int offset, int drawCount, int stride)
    {
        RenderOnly(nameof(DrawIndirect));
        Indirect(nameof(DrawIndirect), buffer, offset, drawCount, stride, 16);
        Work(new ShaderPassCommand.DrawIndirect(buffer, offset, drawCount, stride));
    }

    public void DrawIndexedIndirect(ShaderBuffer buffer, int offset, int drawCount, int stride)
    {
        RenderOnly(nameof(DrawIndexedIndirect));
        NeedIndexBuffer(nameof(DrawIndexedIndirect));
        Indirect(nameof(DrawIndexedIndirect), buffer, offset, drawCount, stride, 20);
        Work(new ShaderPassCommand.DrawIndexedIndirect(buffer, offset, drawCount, stride));
    }

    public void Dispatch(int x, int y, int z)
    {
        ComputeOnly(nameof(Dispatch));
        NotNegative(nameof(Dispatch), x, y, z);
        Work(new ShaderPassCommand.Dispatch(x, y, z));
    }

    /// <summary>Dispatches enough workgroups to cover x by y by z invocations.</summary>
    public void DispatchThreads(int x, int y, int z)
    {
        ComputeOnly(nameof(DispatchThreads));
        NotNegative(nameof(DispatchThreads), x, y, z);
        Work(new ShaderPassCommand.DispatchThreads(x, y, z));
    }

    /// <summary>Dispatches one invocation per pixel of the image, as sized when the graph runs.</summary>
    public void DispatchImage(ShaderImage image)
    {
        ComputeOnly(nameof(DispatchImage));
        _graph.Own(image);
        Work(new ShaderPassCommand.DispatchImage(image));
    }

    public void DispatchIndirect(ShaderBuffer buffer, int offset)
    {
        ComputeOnly(nameof(DispatchIndirect));
        Indirect(nameof(DispatchIndirect), buffer, offset, 1, 12, 12);
        Work(new ShaderPassCommand.DispatchIndirect(buffer, offset));
    }

    // ---- Checks ----

    // Called by the graph builder once the pass callback has returned.
    internal ImmutableArray<ShaderPassCommand> Finish()
    {
        Open();
        _finished = true;
        foreach (var descriptor in _program.Descriptors.Values)
        {
            if (!_bindings.ContainsKey(descriptor.Binding))
                throw Fail($"binding {descriptor.Binding} ('{descriptor.Name}') is not bound");
        }

        bool tessellated = _program.HasStage(ShaderStage.TessellationControl);
        string? problem = true switch
        {
            _ when _program.PushConstantSize > 0 && !_pushConstants => "the program's push constants are not set",
            _ when _kind != ShaderPassKind.Compute && _locations.Count == 0 && _depth is null => "it has no colour or depth attachment to draw into",
            _ when !_work && _kind != ShaderPassKind.Fullscreen => $"it records no {(_kind == ShaderPassKind.Compute ? "dispatch" : "draw")}",
            _ when tessellated != (_topology == PrimitiveTopology.PatchList) => "the PatchList topology and tessellation stages go together",
            _ when _depthStencil is { } s && (s.DepthTest || s.DepthWrite || s.StencilTest) && _depth is null => "depth and stencil tests need a depth attachment",
            _ => null,
        };
        if (problem is not null)
            throw Fail(problem);
        if (_images.FirstOrDefault(use => use.Writes && _images.Any(other => !other.Writes && other.Image == use.Image)) is { Image: { } both })
            throw Fail($"image '{both.Name}' is both read and written");
        return [.. _commands];
    }

    private InvalidOperationException Fail(string message) => new($"Pass '{_name}': {message}.");

    private void Open()
    {
        if (_finished)
            throw Fail("the pass is already recorded");
    }

    private void Graphics(string call) => RequireKind(_kind != ShaderPassKind.Compute, call, "a fullscreen or render pass");

    private void RenderOnly(string call) => RequireKind(_kind == ShaderPassKind.Render, call, "a render pass");

    private void ComputeOnly(string call) => RequireKind(_kind == ShaderPassKind.Compute, call, "a compute pass");

    private void RequireKind(bool allowed, string call, string needs)
    {
        Open();
        if (!allowed)
            throw Fail($"{call} needs {needs}, not a {_kind} pass");
    }

    private ShaderDescriptorLayout Descriptor(int binding, DescriptorType type, string call)
    {
        Open();
        if (!_program.Descriptors.TryGetValue(binding, out var descriptor))
            throw Fail($"{call}: the program declares nothing at binding {binding}");
        if (descriptor.Type != type)
            throw Fail($"{call}: binding {binding} ('{descriptor.Name}') is a {descriptor.Type}, not a {type}");
        if (_bindings.ContainsKey(binding))
            throw Fail($"{call}: binding {binding} ('{descriptor.Name}') is bound twice");
        return descriptor;
    }

    private void Bind(int binding, ShaderPassCommand command)
    {
        _bindings.Add(binding, command);
        _commands.Add(command);
    }

    private void CheckAccess(ShaderDescriptorLayout descriptor, ResourceAccess access, string call)
    {
        if (access == ResourceAccess.None || (access & ~descriptor.Access) != 0)
            throw Fail($"{call}: binding {descriptor.Binding} ('{descriptor.Name}') is declared {descriptor.Access} and cannot be bound for {access}");
    }

    private void CheckBuffer(ShaderDescriptorLayout descriptor, ShaderBuffer buffer, string call)
    {
        _graph.Own(buffer);
        if (buffer.Size < descriptor.MinimumSize)
            throw Fail($"{call}: buffer '{buffer.Name}' is {buffer.Size} bytes, but binding {descriptor.Binding} ('{descriptor.Name}') needs {descriptor.MinimumSize}");
    }

    private void Use(ShaderImage image, string call, bool writes)
    {
        _graph.Own(image);
        if (writes && image.IsInput)
            throw Fail($"{call}: image '{image.Name}' is an input picture and cannot be written");
        _images.Add((image, writes));
    }

    private void NeedIndexBuffer(string call)
    {
        if (!_indexBuffer)
            throw Fail($"{call}: no index buffer is bound");
    }

    private void NotNegative(string call, params ReadOnlySpan<int> values)
    {
        foreach (int value in values)
        {
            if (value < 0)
                throw Fail($"{call}: counts and offsets cannot be negative ({value})");
        }
    }

    // Indirect arguments are 32-bit words read from the buffer at offset, one record per stride.
    private void Indirect(string call, ShaderBuffer buffer, int offset, int count, int stride, int recordSize)
    {
        _graph.Own(buffer);
        if (offset < 0 || offset % 4 != 0 || count < 0 || stride < recordSize || stride % 4 != 0)
            throw Fail($"{call}: offset {offset} and stride {stride} must be whole words, with a stride of at least {recordSize}");
        if (count > 0 && offset + ((long)count - 1) * stride + recordSize > buffer.Size)
            throw Fail($"{call}: {count} records from offset {offset} run past buffer '{buffer.Name}' ({buffer.Size} bytes)");
    }

    private void Work(ShaderPassCommand command)
    {
        _work = true;
        _commands.Add(command);
    }
}
