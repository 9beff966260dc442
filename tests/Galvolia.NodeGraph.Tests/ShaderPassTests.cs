/*
 * Tests how shader nodes become a recorded command description. Each test evaluates a TestGraph
 * and takes the ShaderGraphValue held by a node's output port. It builds a ShaderGraphDescription
 * from that value with ShaderGraphRecordingContext. It then checks the declared images and
 * buffers, the operation commands, and each pass's bindings and draw or dispatch commands. Pass
 * nodes reflect their GLSL into members named "In.*" and "Out.*", and the helpers find ports by
 * those names. The failure tests show how cycles, unconnected blocks and reads of unwritten images
 * are reported.
 */
using System.Numerics;
using Galvolia.Graphics;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.NodeGraph.Nodes.Shaders;

namespace Galvolia.NodeGraph.Tests;

public class ShaderPassTests
{
    private const string Header =
        """
        #version 450
        layout(location = 0) in vec2 uv;
        layout(location = 0) out vec4 color;
        layout(set = 0, binding = 0) uniform sampler2D source;

        """;

    /// <summary>
    /// Appended last, after any blocks a test inserts. It uses only the source sampler, so the
    /// added blocks are never read by the code yet still reflect into ports.
    /// </summary>
    private const string Main = "void main() { color = texture(source, uv); }";

    // ---- Helpers: evaluate the graph, then record a node's output as the host would ----

    private static INodeMember Port(GraphNode node, string name) => node.Items.Single(m => m.Name.Value == name);

    /// <summary>
    /// The cast needs T to match the port's exact type, which is why tests pass an int 4 to
    /// dispatch counts and 0.5f to a float member.
    /// </summary>
    private static void Set<T>(GraphNode node, string name, T value) => ((InputPort<T>)Port(node, name)).Property!.SetValue(value);

    private static INodePort In(GraphNode node, string name) => (INodePort)Port(node, name);

    private static IOutputPort Out(GraphNode node, string name) => (IOutputPort)Port(node, name);

    private static ShaderGraphValue<ShaderImage> Value(TestGraph graph, GraphNode node, string output)
    {
        // Reads the output's evaluated value through the resource's item index map, so it only
        // sees values from the latest Evaluate. The boxed value must be a
        // ShaderGraphValue<ShaderImage>, as the pass outputs are.
        var resource = graph.Resource<GraphNode.Resource>(node);
        return (ShaderGraphValue<ShaderImage>)resource.ItemValues[resource.ItemIndexMap[Port(node, output)]].GetBoxed()!;
    }

    // Every description recorded here also passes the preflight a picture runs before publishing.
    private static ShaderGraphDescription Record(TestGraph graph, GraphNode node, string output = "Out.color")
    {
        // Evaluating first makes the recorded value current. Build throws
        // ShaderPassFailureException for shader errors, and its two out results are not needed
        // here.
        graph.Evaluate();
        var description = ShaderGraphRecordingContext.Build(Value(graph, node, output), out _, out _);
        ShaderGraphPreflight.Validate(description);
        return description;
    }

    /// <summary>
    /// Single fails if two passes share a name, so each test looks up a pass name that occurs once,
    /// such as "Fullscreen" or "Compute".
    /// </summary>
    private static ShaderGraphCommand.Pass Pass(ShaderGraphDescription description, string name)
        => description.Commands.OfType<ShaderGraphCommand.Pass>().Single(p => p.Name == name);

    /// <summary>
    /// Reinterprets the bytes four at a time as floats in the machine's byte order. A 16-byte block
    /// gives four floats, and leftover bytes are dropped.
    /// </summary>
    private static float[] Floats(byte[] data) => [.. Enumerable.Range(0, data.Length / 4).Select(i => BitConverter.ToSingle(data, i * 4))];

    // ---- Passes ----

    [Fact]
    public void FullscreenPassReflectsItsCodeToPortsAndPacksBlockMembers()
    {
        using var graph = new TestGraph();
        var pass = graph.Add(new ShaderFullscreenPassNode());
        // The default code reflects to a color output, the Code and Error members and a source
        // input, in that order.
        Assert.Equal(["Out.color", "Code", "Error", "In.source"], pass.Items.Take(4).Select(m => m.Name.Value));

        var description = Record(graph, pass);
        var recorded = Pass(description, "Fullscreen");
        // The first command declares the color target shaped like the source, in Rgba8UNorm. The
        // pass samples the source at binding 0 and clears that target at attachment 0, and the
        // description outputs it.
        var color = Assert.IsType<ShaderGraphCommand.Image2D>(description.Commands[0]);
        Assert.Equal(("Fullscreen.color", description.Source, TextureFormat.Rgba8UNorm), (color.Name, color.Like, color.Format));
        Assert.Equal(
            [new ShaderPassCommand.SampledImage(0, description.Source, null), new ShaderPassCommand.ColorAttachment(0, color.Image, AttachmentLoadOp.Clear)],
            recorded.Commands.ToArray());
        Assert.Same(color.Image, description.Output);

        // Adding a Params block at binding 1 creates a port for each member, here
        // "In.Params.gain".
        pass.Code.Value = Header + "layout(set = 0, binding = 1) uniform Params { float gain; } params;\n" + Main;
        Set(pass, "In.Params.gain", 0.5f);
        description = Record(graph, pass);

        // The block is packed into one buffer declaration named after the pass and the block, with
        // gain as its first float. It is bound as a uniform buffer at binding 1.
        var block = description.Commands.OfType<ShaderGraphCommand.BufferDeclaration>().Single();
        Assert.Equal("Fullscreen.Params", block.Name);
        Assert.Equal(0.5f, Floats(block.Data!)[0]);
        Assert.Contains(new ShaderPassCommand.UniformBuffer(1, block.Result), Pass(description, "Fullscreen").Commands);
    }

    [Fact]
    public void CodeThatDoesNotCompileKeepsThePortsAndShowsWhy()
    {
        using var graph = new TestGraph();
        var pass = graph.Add(new ShaderFullscreenPassNode());
        // Takes a snapshot of the ports before the broken edit.
        var ports = pass.Items.ToArray();

        pass.Code.Value = Header + "uniform float loose;\n" + Main;
        graph.Evaluate();

        // A uniform outside a block fails to compile. The same port instances stay, Error names
        // the line (5, the first appended one), and building the description throws.
        Assert.Equal(ports, pass.Items);
        Assert.Equal("GLSL fragment stage, line 5: 'loose' is a uniform outside a block; Vulkan GLSL needs a uniform block.", pass.Error.Value);
        Assert.Throws<ShaderPassFailureException>(() => ShaderGraphRecordingContext.Build(Value(graph, pass, "Out.color"), out _, out _));
    }

    [Fact]
    public void ComputePassDispatchesOverItsResultUnlessADispatchNodeSaysOtherwise()
    {
        using var graph = new TestGraph();
        var pass = graph.Add(new ShaderComputePassNode());
        Assert.Equal(["Out.result", "Code", "Error", "In.source", "In.result"], pass.Items.Take(5).Select(m => m.Name.Value));

        var description = Record(graph, pass, "Out.result");
        var result = description.Output;
        // The default compute result is an R16G16B16A16Float image. The pass writes it as a
        // storage image at binding 1, samples the source at binding 0, and dispatches over the
        // result's size.
        Assert.Equal(("Compute.result", TextureFormat.R16G16B16A16Float), (result.Name, result.Format));
        Assert.Equal(
            [
                new ShaderPassCommand.StorageImage(1, result, ResourceAccess.Write),
                new ShaderPassCommand.SampledImage(0, description.Source, null),
                new ShaderPassCommand.DispatchImage(result),
            ],
            Pass(description, "Compute").Commands.ToArray());

        // A connected dispatch node in Workgroups mode replaces the image-sized dispatch with
        // explicit groups, 4 by 2, with Z left at 1.
        var dispatch = graph.Add(new ShaderDispatchNode());
        dispatch.Mode.Value = ShaderDispatchMode.Workgroups;
        Set(dispatch, "X", 4);
        Set(dispatch, "Y", 2);
        graph.Connect(dispatch.Output, pass.Settings);

        // Commands[^1] is the pass's last command, which is where the dispatch sits.
        var work = Pass(Record(graph, pass, "Out.result"), "Compute").Commands[^1];
        Assert.Equal(new ShaderPassCommand.Dispatch(4, 2, 1), work);
    }

    [Fact]
    public void RenderPassesReflectEveryStageAndDrawWithTheDrawNodesCounts()
    {
        using var graph = new TestGraph();
        var render = graph.Add(new ShaderRenderPassNode());
        var extended = graph.Add(new ShaderExtendedRenderPassNode { Name = { Value = "Extended" } });
        var draw = graph.Add(new ShaderDrawNode());
        // Both passes take vertex count 6 and instance count 2 from one draw node, recorded as
        // Draw(6, 2, 0, 0).
        Set(draw, "VertexCount", 6);
        Set(draw, "InstanceCount", 2);
        graph.Connect(draw.Output, render.Settings);
        graph.Connect(draw.Output, extended.Settings);
        // Putting a Shape block in the geometry stage shows that reflection reads every stage:
        // In.Shape and In.Shape.size appear on the extended pass.
        extended.Geometry.Value = extended.Geometry.Value.Replace(
            "layout(location = 0) out vec2 uv;",
            "layout(location = 0) out vec2 uv;\nlayout(set = 0, binding = 1) uniform Shape { float size; } shape;");

        Assert.Equal(["Out.color", "Vertex", "Fragment", "Error", "In.source"], render.Items.Take(5).Select(m => m.Name.Value));
        Assert.Equal(
            ["Out.color", "Vertex", "TessellationControl", "TessellationEvaluation", "Geometry", "Fragment", "Error", "In.source", "In.Shape", "In.Shape.size"],
            extended.Items.Take(10).Select(m => m.Name.Value));

        var drawn = Pass(Record(graph, render), "Render");
        Assert.Equal([ShaderStage.Vertex, ShaderStage.Fragment], drawn.Program.Stages.Select(s => s.Stage));
        Assert.Equal(new ShaderPassCommand.Draw(6, 2, 0, 0), drawn.Commands.OfType<ShaderPassCommand.Draw>().Single());

        var patches = Pass(Record(graph, extended), "Extended");
        // With all five stages the pass draws patches, so Topology(PatchList) comes first.
        Assert.Equal(5, patches.Program.Stages.Length);
        Assert.Equal(new ShaderPassCommand.Topology(PrimitiveTopology.PatchList), patches.Commands[0]);
        Assert.Equal(new ShaderPassCommand.Draw(6, 2, 0, 0), patches.Commands.OfType<ShaderPassCommand.Draw>().Single());

        // Blank optional stages are left out; without tessellation nothing draws patches.
        extended.TessellationControl.Value = extended.TessellationEvaluation.Value = extended.Geometry.Value = " ";
        patches = Pass(Record(graph, extended), "Extended");
        Assert.Equal([ShaderStage.Vertex, ShaderStage.Fragment], patches.Program.Stages.Select(s => s.Stage));
        Assert.DoesNotContain(patches.Commands, c => c is ShaderPassCommand.Topology);
    }

    // ---- Resources and operations ----

    [Fact]
    public void ResourceNodesDeclareTheImagesAndBuffersTheyDescribe()
    {
        using var graph = new TestGraph();
        var pass = graph.Add(new ShaderFullscreenPassNode());
        pass.Code.Value = Header
            + "layout(set = 0, binding = 1) uniform sampler2D level;\n"
            + "layout(set = 0, binding = 2) uniform Params { vec4 tint; } params;\n" + Main;
        var image = graph.Add(new ShaderImageNode());
        image.Bounds.Property!.SetValue(new Rect(10, 20, 300, 200));
        image.Format.Property!.SetValue(TextureFormat.R16G16B16A16Float);
        var fixedImage = graph.Add(new ShaderFixedImageNode());
        fixedImage.Width.Property!.SetValue(64);
        fixedImage.Height.Property!.SetValue(32);
        fixedImage.MipLevels.Property!.SetValue(3);
        var view = graph.Add(new ShaderImageViewNode());
        view.BaseMip.Property!.SetValue(1);
        var data = graph.Add(new ShaderDataNode());
        data.Text.Property!.SetValue("1, 2");
        var vector = graph.Add(new ShaderVectorNode());
        vector.X.Property!.SetValue(3f);
        vector.Y.Property!.SetValue(4f);
        var pack = graph.Add(new ShaderPackNode());
        var buffer = graph.Add(new ShaderBufferNode());
        graph.Connect(image.Output, In(pass, "In.source"));
        graph.Connect(fixedImage.Output, view.Image);
        graph.Connect(view.Output, In(pass, "In.level"));
        graph.Connect(data.Output, pack.Values);
        graph.Connect(vector.Vector2, pack.Values);
        graph.Connect(pack.Output, buffer.Data);
        graph.Connect(buffer.Output, In(pass, "In.Params"));

        var description = Record(graph, pass);

        var declared = description.Commands.OfType<ShaderGraphCommand.Image2D>().First();
        // The image node's bounds and format feed its Image2D declaration, which is also cleared
        // by its own command.
        Assert.Equal((new Rect(10, 20, 300, 200), TextureFormat.R16G16B16A16Float), (declared.Bounds, declared.Format));
        Assert.Contains(description.Commands, c => c is ShaderGraphCommand.ClearImage clear && clear.Image == declared.Image);
        var fixedDeclared = description.Commands.OfType<ShaderGraphCommand.FixedImage>().Single();
        // Width, height and mip count are set; the format stays at its Rgba8UNorm default.
        Assert.Equal(new ImageDescription(ImageKind.Texture2D, 64, 32, TextureFormat.Rgba8UNorm, MipLevels: 3), fixedDeclared.Description);
        var viewed = description.Commands.OfType<ShaderGraphCommand.View>().Single();
        // A view at base mip 1 of the three-level image is recorded with one mip level.
        Assert.Equal((fixedDeclared.Result, 1, 1), (viewed.Image, viewed.BaseMip, viewed.MipLevels));
        var bytes = description.Commands.OfType<ShaderGraphCommand.BufferDeclaration>().Single();
        // The pack node joins its inputs into one buffer. Here the data text gives 1 and 2, and
        // the vector then gives 3 and 4.
        Assert.Equal([1f, 2f, 3f, 4f], Floats(bytes.Data!));

        // The first three pass commands bind the packed buffer as uniform binding 2, the declared
        // image at sampler 0 and the view at sampler 1.
        Assert.Equal(
            [
                new ShaderPassCommand.UniformBuffer(2, bytes.Result),
                new ShaderPassCommand.SampledImage(0, declared.Image, null),
                new ShaderPassCommand.SampledImage(1, viewed.Result, null),
            ],
            Pass(description, "Fullscreen").Commands.Take(3));
    }

    [Fact]
    public void OperationNodesRecordTheirOperationInOrder()
    {
        using var graph = new TestGraph();
        var pass = graph.Add(new ShaderFullscreenPassNode());
        pass.Code.Value = Header + "layout(set = 0, binding = 1) uniform Params { vec4 tint; } params;\n" + Main;
        var first = graph.Add(new ShaderFixedImageNode());
        var second = graph.Add(new ShaderFixedImageNode());
        var mipmaps = graph.Add(new ShaderGenerateMipmapsNode());
        var convert = graph.Add(new ShaderConvertColorNode());
        var copy = graph.Add(new ShaderCopyImageNode());
        var clear = graph.Add(new ShaderClearImageNode());
        clear.Value.Property!.SetValue(new Vector4(0, 0, 1, 1));
        first.MipLevels.Property!.SetValue(3);
        second.MipLevels.Property!.SetValue(3);
        graph.Connect(first.Output, mipmaps.Image);
        graph.Connect(mipmaps.Output, convert.Image);
        graph.Connect(convert.Output, copy.Source);
        graph.Connect(second.Output, copy.Destination);
        graph.Connect(copy.Output, clear.Image);
        graph.Connect(clear.Output, In(pass, "In.source"));

        var data = graph.Add(new ShaderBufferNode());
        data.Data.Property!.SetValue(new byte[16]);
        var target = graph.Add(new ShaderBufferNode());
        target.Count.Property!.SetValue(4);
        var clearBuffer = graph.Add(new ShaderClearBufferNode());
        clearBuffer.Value.Property!.SetValue(7u);
        var copyBuffer = graph.Add(new ShaderCopyBufferNode());
        graph.Connect(data.Output, clearBuffer.Buffer);
        graph.Connect(clearBuffer.Output, copyBuffer.Source);
        graph.Connect(target.Output, copyBuffer.Destination);
        graph.Connect(copyBuffer.Output, In(pass, "In.Params"));

        var commands = Record(graph, pass).Commands;

        // The image chain is recorded with the sampler (binding 0), the buffer chain with the block.
        Assert.Equal(
            ["Image", "Image.clear", "Mipmaps", "Convert", "Image#1", "Image#1.clear", "Copy", "Clear",
             "Buffer", "Clear#1", "Buffer#1", "Buffer#1.clear", "Copy#1", "Fullscreen.color", "Fullscreen", "Output"],
            commands.Select(c => c.Name));
        var image = Assert.IsType<ShaderGraphCommand.FixedImage>(commands[0]).Result;
        // Mipmaps are generated with a linear filter, and the conversion that follows reads the
        // same image handle, going from SRgb to LinearSRgb.
        Assert.Equal(new ShaderGraphCommand.GenerateMipmaps("Mipmaps", image, SamplerFilter.Linear), commands[2]);
        var converted = Assert.IsType<ShaderGraphCommand.ConvertColor>(commands[3]);
        Assert.Equal((image, ColorEncoding.SRgb, ColorEncoding.LinearSRgb), (converted.Image, converted.From, converted.To));
        var copied = Assert.IsType<ShaderGraphCommand.CopyImage>(commands[6]);
        // The copy goes from the converted result into the second fixed image (command 4). The
        // clear node then clears that destination to (0, 0, 1, 1).
        Assert.Equal((converted.Result, Assert.IsType<ShaderGraphCommand.FixedImage>(commands[4]).Result), (copied.Source, copied.Destination));
        Assert.Equal(new ShaderGraphCommand.ClearImage("Clear", copied.Destination, ImageClearValue.Float(new Vector4(0, 0, 1, 1))), commands[7]);
        var buffers = commands.OfType<ShaderGraphCommand.BufferDeclaration>().Select(b => b.Result).ToArray();
        // The buffer chain clears the data buffer to 7 and copies it into the target buffer that
        // has only a count.
        Assert.Equal(new ShaderGraphCommand.ClearBuffer("Clear#1", buffers[0], 7), commands[9]);
        Assert.Equal(new ShaderGraphCommand.CopyBuffer("Copy#1", buffers[0], buffers[1]), commands[12]);
    }

    // ---- Inputs and pass settings ----

    [Fact]
    public void InputNodesReachTheBindingsAndThePackedValues()
    {
        using var graph = new TestGraph();
        var pass = graph.Add(new ShaderFullscreenPassNode());
        pass.Code.Value = Header
            + "layout(set = 0, binding = 1) uniform Params { vec4 tint; vec2 offset; } params;\n"
            + "layout(set = 0, binding = 2) uniform Frame { vec4 bounds; vec4 raster; vec4 size; } frame;\n" + Main;
        var sampler = graph.Add(new ShaderSamplerNode());
        sampler.MinFilter.Property!.SetValue(SamplerFilter.Nearest);
        var region = graph.Add(new ShaderInputRegionNode());
        region.Padding.Property!.SetValue(2f);
        var image = graph.Add(new ShaderImageNode());
        var parameters = graph.Add(new ShaderImageParametersNode());
        var color = graph.Add(new ShaderColorNode());
        color.Color.Property!.SetValue(Color.FromArgb(255, 255, 0, 0));
        var vector = graph.Add(new ShaderVectorNode());
        vector.X.Property!.SetValue(0.25f);
        vector.Y.Property!.SetValue(0.5f);
        graph.Connect(sampler.Output, region.Image);
        graph.Connect(region.Output, In(pass, "In.source"));
        graph.Connect(image.Output, parameters.Image);
        graph.Connect(parameters.Output, In(pass, "In.Frame"));
        graph.Connect(color.Output, In(pass, "In.Params.tint"));
        graph.Connect(vector.Vector2, In(pass, "In.Params.offset"));

        // A compute pass that reads the same parameters as a buffer gets them copied into one.
        var compute = graph.Add(new ShaderComputePassNode());
        compute.Code.Value = compute.Code.Value.Replace(
            "uniform sampler2D source;", "uniform sampler2D source;\nlayout(set = 0, binding = 2) readonly buffer Frame { vec4 values[3]; } frame;");
        graph.Connect(parameters.Output, In(compute, "In.Frame"));

        var description = Record(graph, pass);
        var declared = description.Commands.OfType<ShaderGraphCommand.Image2D>().First().Image;
        var packed = description.Commands.OfType<ShaderGraphCommand.BufferDeclaration>().Single();
        // tint, from an opaque red color, packs as 1, 0, 0, 1, and offset follows as 0.25, 0.5.
        Assert.Equal([1f, 0f, 0f, 1f, 0.25f, 0.5f], Floats(packed.Data!).Take(6));
        var commands = Pass(description, "Fullscreen").Commands;
        // The Frame block at binding 2 receives the image node's parameters. The sampled source
        // carries the Nearest min filter, and the input region node adds an identity-matrix region
        // with padding 2 at binding 0.
        Assert.Equal(new ShaderPassCommand.ImageParameters(2, declared), commands[1]);
        var sampled = Assert.IsType<ShaderPassCommand.SampledImage>(commands[2]);
        Assert.Equal((description.Source, SamplerFilter.Nearest), (sampled.Image, sampled.Sampler!.MinFilter));
        Assert.Equal(new ShaderPassCommand.InputRegion(0, new ShaderInputRegion(Matrix.Identity, 2)), commands[3]);

        description = Record(graph, compute, "Out.result");
        // The compute pass reads Frame as a readonly storage buffer. A separate
        // "ImageParameters.copy" pass writes the parameters into a buffer, which Compute then
        // reads at binding 2.
        var copy = Pass(description, "ImageParameters.copy");
        var buffer = Assert.IsType<ShaderPassCommand.StorageBuffer>(copy.Commands[1]).Buffer;
        Assert.Equal(new ShaderPassCommand.ImageParameters(0, description.Commands.OfType<ShaderGraphCommand.Image2D>().Single(c => c.Name == "Image").Image), copy.Commands[0]);
        Assert.Contains(new ShaderPassCommand.StorageBuffer(2, buffer, ResourceAccess.Read), Pass(description, "Compute").Commands);
    }

    [Fact]
    public void PassSettingNodesReachTheRecordedPass()
    {
        using var graph = new TestGraph();
        var pass = graph.Add(new ShaderRenderPassNode());
        var target = graph.Add(new ShaderImageNode());
        var depthImage = graph.Add(new ShaderImageNode());
        depthImage.Format.Property!.SetValue(TextureFormat.D32Float);
        var vertices = graph.Add(new ShaderBufferNode());
        vertices.Count.Property!.SetValue(3);
        vertices.Stride.Property!.SetValue(16);
        var indexData = graph.Add(new ShaderDataNode());
        indexData.Text.Property!.SetValue("0 1 2");
        indexData.DataType.Property!.SetValue(ShaderDataType.UInt32);
        var indices = graph.Add(new ShaderBufferNode());
        var attribute = graph.Add(new ShaderVertexAttributeNode());
        attribute.Location.Property!.SetValue(1);
        var vertexBuffer = graph.Add(new ShaderVertexBufferNode());
        vertexBuffer.Stride.Property!.SetValue(16);
        var indexBuffer = graph.Add(new ShaderIndexBufferNode());
        var stencil = graph.Add(new ShaderStencilNode());
        var depth = graph.Add(new ShaderDepthNode());
        var rasterizer = graph.Add(new ShaderRasterizerNode());
        rasterizer.Cull.Property!.SetValue(CullMode.Back);
        var draw = graph.Add(new ShaderDrawNode());
        draw.Mode.Value = ShaderDrawMode.Indexed;
        // The connected target becomes color attachment 0, loaded rather than cleared, as checked
        // at the end of the expected list.
        graph.Connect(target.Output, pass.Targets);
        graph.Connect(depthImage.Output, depth.Image);
        graph.Connect(stencil.Output, depth.StencilFront);
        graph.Connect(vertices.Output, vertexBuffer.Buffer);
        graph.Connect(attribute.Output, vertexBuffer.Attributes);
        graph.Connect(indexData.Output, indices.Data);
        graph.Connect(indices.Output, indexBuffer.Buffer);
        GraphNode[] settings =
        [
            graph.Add(new ShaderBlendNode()), rasterizer, depth, vertexBuffer, indexBuffer,
            graph.Add(new ShaderLoadNode()), graph.Add(new ShaderPartialRenderingNode()), graph.Add(new ShaderPartialImagesNode()), draw,
        ];
        foreach (var setting in settings)
            graph.Connect(Out(setting, "Output"), pass.Settings);

        var description = Record(graph, pass);
        var images = description.Commands.OfType<ShaderGraphCommand.Image2D>().Select(c => c.Image).ToArray();
        var buffers = description.Commands.OfType<ShaderGraphCommand.BufferDeclaration>().Select(c => c.Result).ToArray();
        // This is the stencil face as the stencil node leaves it by default: an Always compare
        // with full masks.
        var stencilFace = new StencilFaceState(CompareFunction.Always, default, default, default, uint.MaxValue, uint.MaxValue, 0);

        Assert.Equal(
            [
                new ShaderPassCommand.SampledImage(0, description.Source, null),
                new ShaderPassCommand.Blend(new BlendState(true, BlendFactor.One, BlendFactor.InverseSourceAlpha, BlendOp.Add, BlendFactor.One, BlendFactor.InverseSourceAlpha, BlendOp.Add)),
                new ShaderPassCommand.Topology(PrimitiveTopology.TriangleList),
                new ShaderPassCommand.Cull(CullMode.Back, FrontFace.CounterClockwise),
                new ShaderPassCommand.DepthAttachment(images[1], AttachmentLoadOp.Clear, 1, 0),
                new ShaderPassCommand.DepthStencil(new DepthStencilState(true, true, CompareFunction.Less, true, stencilFace, stencilFace)),
                new ShaderPassCommand.VertexBuffer(0, buffers[0], 0),
                new ShaderPassCommand.IndexBuffer(buffers[1], IndexFormat.UInt32, 0),
                new ShaderPassCommand.PartialRendering(),
                new ShaderPassCommand.PartialImages(),
                new ShaderPassCommand.DrawIndexed(3, 1, 0, 0, 0),
                new ShaderPassCommand.ColorAttachment(0, images[0], AttachmentLoadOp.Load),
            ],
            Pass(description, "Render").Commands.Where(c => c is not ShaderPassCommand.VertexInput));
        // Vertex input is checked separately: binding 0 with stride 16 from the vertex buffer
        // node, and the attribute at location 1 with the default Float4 format.
        var input = Pass(description, "Render").Commands.OfType<ShaderPassCommand.VertexInput>().Single().Description;
        Assert.Equal(new VertexBindingDescription { Binding = 0, Stride = 16 }, input.Bindings.Single());
        Assert.Equal(new VertexAttributeDescription { Location = 1, Binding = 0, Format = VertexFormat.Float4 }, input.Attributes.Single());
    }

    // ---- Failures ----

    [Fact]
    public void ACycleBetweenPassesReportsTheCycleError()
    {
        using var graph = new TestGraph();
        var first = graph.Add(new ShaderFullscreenPassNode());
        var second = graph.Add(new ShaderFullscreenPassNode());
        graph.Connect(Out(first, "Out.color"), In(second, "In.source"));
        graph.Connect(Out(second, "Out.color"), In(first, "In.source"));
        graph.Evaluate(); // the first evaluation already meets the cycle.

        // Building from either pass meets the cycle. The exception reports the error, and the
        // first pass's Error member holds it too.
        var failure = Assert.Throws<ShaderPassFailureException>(() => ShaderGraphRecordingContext.Build(Value(graph, second, "Out.color"), out _, out _));

        Assert.Equal(NodeGraphStrings.ShaderError_Cycle, failure.Message);
        Assert.Equal(NodeGraphStrings.ShaderError_Cycle, first.Error.Value);
    }

    [Fact]
    public void AMissingInputIsNamedAndLoadingAnUnwrittenImageFailsPreflight()
    {
        using var graph = new TestGraph();
        var pass = graph.Add(new ShaderComputePassNode());
        pass.Code.Value = pass.Code.Value.Replace(
            "uniform sampler2D source;", "uniform sampler2D source;\nlayout(set = 0, binding = 2) readonly buffer Weights { float weights[]; } w;");
        graph.Evaluate();

        // The unconnected readonly Weights buffer is named in the error, and the pass shows the
        // same message.
        var failure = Assert.Throws<ShaderPassFailureException>(() => ShaderGraphRecordingContext.Build(Value(graph, pass, "Out.result"), out _, out _));
        Assert.Equal(string.Format(NodeGraphStrings.ShaderError_NotConnected, "Weights"), failure.Message);
        Assert.Equal(failure.Message, pass.Error.Value);

        // Loading, rather than clearing, an image the pass allocated reads contents nothing wrote.
        var fullscreen = graph.Add(new ShaderFullscreenPassNode());
        var load = graph.Add(new ShaderLoadNode());
        graph.Connect(load.Output, fullscreen.Settings);
        // ShaderLoadNode makes the color attachment load instead of clear. Recording that pass
        // throws InvalidOperationException naming the pass and the image read before anything
        // wrote it.
        var invalid = Assert.Throws<InvalidOperationException>(() => Record(graph, fullscreen));
        Assert.Equal("Pass 'Fullscreen' reads image 'Fullscreen.color' before anything has written it.", invalid.Message);
    }
}
