/*
 * Tests that run shader graph nodes end to end through TestGraph. Each test builds nodes in a
 * model and evaluates it, then reads results from a MeasureNode's resource or records a node's
 * output into a ShaderGraphDescription. The lookup helpers find ports by display name and keep
 * inputs apart from outputs, because a carried port can expose both under one name. The tests
 * cover measured bounds, sources and drawings turned into sampled and external images, and errors
 * on a pass's Error monitor that clear on a later good run. They also cover per-step recording in
 * loops and JSON round trips of passes and loops.
 */
using Galvolia.Graphics;
using Galvolia.Graphics.Operation;
using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Rendering.V2;
using Galvolia.Graphics.Shaders;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Nodes;
using Galvolia.NodeGraph.Nodes.Group;
using Galvolia.NodeGraph.Nodes.Shaders;
using Galvolia.NodeGraph.Nodes.Utilities;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Tests;

public class ShaderPictureTests
{
    /// <summary>
    /// Fragment shader with two sampler bindings; the pass is expected to expose them as the ports
    /// In.source and In.overlay.
    /// </summary>
    private const string TwoSamplers =
        """
        #version 450
        layout(location = 0) in vec2 uv;
        layout(location = 0) out vec4 color;
        layout(set = 0, binding = 0) uniform sampler2D source;
        layout(set = 0, binding = 1) uniform sampler2D overlay;
        void main() { color = texture(source, uv) + texture(overlay, uv); }
        """;

    /// <summary>
    /// Shader with one sampler and a uniform block Params holding a float; the member surfaces as
    /// the port In.Params.index, which loop bodies feed with the step index.
    /// </summary>
    private const string StepIndex =
        """
        #version 450
        layout(location = 0) in vec2 uv;
        layout(location = 0) out vec4 color;
        layout(set = 0, binding = 0) uniform sampler2D source;
        layout(set = 0, binding = 1) uniform Params { float index; } p;
        void main() { color = texture(source, uv) * p.index; }
        """;

    /// <summary>
    /// Single throws on zero or several matches, so a renamed port fails the test at once;
    /// excluding outputs matters where an input and an output share a name.
    /// </summary>
    private static INodeMember Port(GraphNode node, string name) => node.Items.Single(m => m.Name.Value == name && m is not IOutputPort);

    private static INodePort In(GraphNode node, string name) => (INodePort)Port(node, name);

    /// <summary>
    /// Output counterpart of Port; exactly one output with the name must exist.
    /// </summary>
    private static IOutputPort Out(GraphNode node, string name) => node.Items.OfType<IOutputPort>().Single(m => m.Name.Value == name);

    /// <summary>
    /// Packs the MeasureNode resource into a Rect so whole bounds compare in one assertion; only
    /// meaningful after Evaluate has filled the snapshot.
    /// </summary>
    private static Rect Measured(TestGraph graph, MeasureNode node)
    {
        var measure = graph.Resource<MeasureNode.Resource>(node);
        return new Rect(measure.X, measure.Y, measure.Width, measure.Height);
    }

    private static ShaderGraphDescription Record(GraphModel model, GraphSnapshot snapshot, GraphNode node, string output)
    {
        // Finds the node's evaluated resource through its slot in the snapshot; the named output's
        // value is then picked through ItemIndexMap.
        var resource = snapshot.GetResource(snapshot.FindSlotIndex(node))!;
        // The cast throws if the named output carries anything other than a shader graph image
        // value.
        var value = (ShaderGraphValue<ShaderImage>)resource.ItemValues[resource.ItemIndexMap[Out(node, output)]].GetBoxed()!;
        return ShaderGraphRecordingContext.Build(value, out _, out _);
    }

    /// <summary>
    /// Gives the pass a bounded source image, so the pass has bounds to report when measured.
    /// </summary>
    private static ShaderFullscreenPassNode SourcedPass(TestGraph graph, Rect bounds)
    {
        var image = graph.Add(new ShaderImageNode());
        image.Bounds.Property!.SetValue(bounds);
        var pass = graph.Add(new ShaderFullscreenPassNode());
        graph.Connect(image.Output, In(pass, "In.source"));
        return pass;
    }

    [Fact]
    public void AShaderPictureMeasuresAsItsOutputImageAlsoWhenTransformed()
    {
        using var graph = new TestGraph();
        var pass = SourcedPass(graph, new Rect(10, 20, 300, 200));
        var direct = graph.Add(new MeasureNode());
        graph.Connect(Out(pass, "Out.color"), direct.Input);
        var translate = graph.Add(new TranslateMatrixNode());
        translate.X.Property!.SetValue(5f);
        translate.Y.Property!.SetValue(7f);
        var transform = graph.Add(new TransformNode());
        graph.Connect(Out(pass, "Out.color"), transform.Input);
        graph.Connect(translate.Output, transform.Matrix);
        var moved = graph.Add(new MeasureNode());
        graph.Connect(transform.Output, moved.Input);
        // Left with no input, so its measure must come out as Rect.Empty.
        var unconnected = graph.Add(new MeasureNode());
        // A pass with no source cannot bound itself; it is measured over the target domain.
        var unbounded = graph.Add(new MeasureNode());
        graph.Connect(Out(graph.Add(new ShaderFullscreenPassNode()), "Out.color"), unbounded.Input);

        graph.Evaluate();

        Assert.Equal(new Rect(10, 20, 300, 200), Measured(graph, direct));
        // The (5, 7) translation moves the 300 by 200 picture from (10, 20) to (15, 27) without
        // resizing it.
        Assert.Equal(new Rect(15, 27, 300, 200), Measured(graph, moved));
        Assert.Equal(Rect.Empty, Measured(graph, unconnected));
        Assert.Equal(Rect.Empty, Measured(graph, unbounded));

        // Only the sourceless pass is rechecked after the target domain is given.
        graph.Evaluate(targetDomain: new Rect(0, 0, 640, 360));
        Assert.Equal(new Rect(0, 0, 640, 360), Measured(graph, unbounded));
    }

    [Fact]
    public void APassAtAPictureInputDrawsItsDescriptionAndTakesDrawingsAsExternalImages()
    {
        using var graph = new TestGraph();
        var pass = graph.Add(new ShaderFullscreenPassNode());
        // The In.overlay port connected below only exists because this code declares a second
        // sampler.
        pass.Code.Value = TwoSamplers;
        var entering = graph.Add(new FilterEffectInputNode());
        var shape = graph.Add(new GeometryShapeNode());
        var rect = graph.Add(new EllipseGeometryNode());
        graph.Connect(rect.Geometry, shape.Geometry);
        graph.Connect(entering.Output, In(pass, "In.source"));
        graph.Connect(shape.Output, In(pass, "In.overlay"));
        var measure = graph.Add(new MeasureNode());
        graph.Connect(Out(pass, "Out.color"), measure.Input);

        graph.Evaluate();

        // IsType both checks that the measured input is the pass's picture and casts it for the
        // following checks.
        var picture = Assert.IsType<ShaderGraphRenderNode>(graph.Resource<MeasureNode.Resource>(measure).Input);
        var description = Assert.IsType<ShaderGraphDescription>(picture.Description);
        // The picture entering the effect is the graph's source; the drawing is an external image.
        var external = Assert.Single(description.Commands.OfType<ShaderGraphCommand.ExternalImage>());
        // Collects every image sampled by any pass, so the source and the external image must each
        // be sampled somewhere.
        var sampled = description.Commands.OfType<ShaderGraphCommand.Pass>().SelectMany(p => p.Commands.OfType<ShaderPassCommand.SampledImage>()).Select(s => s.Image);
        Assert.Contains(description.Source, sampled);
        Assert.Contains(external.Image, sampled);

        // A run whose drawing fails reaches the pass's Error monitor; a later good run clears it.
        var failing = new FilterEffectInputBinding([new RenderFragmentHandle(new FailingOperation(), new Rect(0, 0, 8, 8), true, false)]);
        using (failing.Enter())
            Assert.Throws<InvalidOperationException>(() => new RenderNodeRenderer(picture, new()).Rasterize(new Rect(0, 0, 8, 8), 8, 8));
        Assert.Equal(FailingOperation.Message, pass.Error.Value);
        // A binding given only bounds carries no failing fragment, so this run succeeds.
        using (new FilterEffectInputBinding(new Rect(0, 0, 8, 8)).Enter())
            new RenderNodeRenderer(picture, new()).Rasterize(new Rect(0, 0, 8, 8), 8, 8);
        Assert.Null(pass.Error.Value);
    }

    /// <summary>
    /// Render always throws with Message, so the text reported on Error can be compared exactly.
    /// </summary>
    private sealed class FailingOperation : RenderOperation
    {
        public const string Message = "The device was lost.";

        public override void Render(SoftwareCanvas canvas) => throw new InvalidOperationException(Message);
    }

    [Fact]
    public void RecordingFailuresReachTheInnerPassThroughAGroupAndClearWhenMended()
    {
        using var graph = new TestGraph();
        var group = graph.Add(new GroupNode());
        // The compute pass lives only inside the group; the top model holds just the group node
        // and the measure.
        var pass = new ShaderComputePassNode();
        var boundary = new GroupOutput();
        group.Group.Value.Nodes.Add(pass);
        group.Group.Value.Nodes.Add(boundary);
        // Exposing the pass's result on the group boundary gives the group node the output item
        // taken below as Items[0].
        boundary.AddNodePort(Out(pass, "Out.result"), out _);
        var measure = graph.Add(new MeasureNode());
        graph.Connect((IOutputPort)group.Items[0], measure.Input);

        string mended = pass.Code.Value;
        // Declares a storage buffer Weights at binding 2 that nothing feeds, so recording must
        // report it as not connected.
        pass.Code.Value = mended.Replace("uniform sampler2D source;", "uniform sampler2D source;\nlayout(set = 0, binding = 2) readonly buffer Weights { float weights[]; } w;");
        graph.Evaluate();
        // The localized NotConnected text, with the block name filled in, must reach the pass
        // although it sits inside a group.
        Assert.Equal(string.Format(Language.NodeGraphStrings.ShaderError_NotConnected, "Weights"), pass.Error.Value);

        pass.Code.Value = mended;
        graph.Evaluate();
        Assert.Null(pass.Error.Value);
    }

    // Loop body: the loop's image into a pass whose Params.index is the step index, back out.
    private static ShaderFullscreenPassNode Body(ShaderLoopNode loop)
    {
        // Body expects the loop's group to already hold the Input and Output boundary nodes and
        // exactly one ShaderLoopInfoNode; it only adds and wires the pass.
        GraphGroup body = loop.Group.Value;
        var pass = new ShaderFullscreenPassNode();
        pass.Code.Value = StepIndex;
        body.Nodes.Add(pass);
        body.Connect((IOutputPort)body.Input.Value!.Items[0], In(pass, "In.source"));
        body.Connect(Out(pass, "Out.color"), (INodePort)body.Output.Value!.Items[0]);
        body.Connect(body.Nodes.OfType<ShaderLoopInfoNode>().Single().Index, In(pass, "In.Params.index"));
        return pass;
    }

    /// <summary>
    /// Reads the first float of each buffer declaration, in command order; the tests expect one
    /// such buffer per step, holding that step's Params.index.
    /// </summary>
    private static float[] StepIndices(ShaderGraphDescription description)
        => [.. description.Commands.OfType<ShaderGraphCommand.BufferDeclaration>().Select(b => BitConverter.ToSingle(b.Data!, 0))];

    [Fact]
    public void RepeatAndReplayRecordTheirBodyOncePerStep()
    {
        using var graph = new TestGraph();
        var repeat = graph.Add(new ShaderRepeatNode());
        Body(repeat);
        // A count of 3 must record the body three times, with indices 0, 1 and 2.
        repeat.Count.Property!.SetValue(3);
        var replay = graph.Add(new ShaderReplayNode());
        Body(replay);
        replay.StepsPerSecond.Property!.SetValue(4.0);
        var image = graph.Add(new ShaderImageNode());
        image.Bounds.Property!.SetValue(new Rect(0, 0, 64, 64));
        graph.Connect(image.Output, In(repeat, "Image"));
        graph.Connect(image.Output, In(replay, "Image"));

        graph.Evaluate(1);

        Assert.Equal([0f, 1f, 2f], StepIndices(Record(graph.Model, graph.Snapshot, repeat, "Image")));
        // The expected replay count comes from the builder itself: 1 s elapsed, a 0.25 s step
        // (four per second) and a zero third argument; the replay must record exactly that many
        // steps, indexed from 0.
        long steps = ShaderGraphBuilder.CountReplaySteps(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(0.25), TimeSpan.Zero, out _);
        Assert.Equal(Enumerable.Range(0, (int)steps).Select(i => (float)i), StepIndices(Record(graph.Model, graph.Snapshot, replay, "Image")));
    }

    [Fact]
    public void SavedPassesAndLoopsComeBackWithTheirPortsValuesAndInnerGraph()
    {
        var pass = new ShaderFullscreenPassNode();
        pass.Code.Value = StepIndex;
        ((InputPort<float>)Port(pass, "In.Params.index")).Property!.SetValue(2.5f);
        // The cast checks that deserializing as a GraphNode restores the concrete pass type.
        var restored = (ShaderFullscreenPassNode)CoreSerializer.DeserializeFromJsonObject(CoreSerializer.SerializeToJsonObject(pass), typeof(GraphNode))!;

        // Ports rebuilt from the saved code must match in name, associated type and order.
        Assert.Equal(pass.Items.Select(m => (m.Name.Value, m.AssociatedType)), restored.Items.Select(m => (m.Name.Value, m.AssociatedType)));
        Assert.Equal(2.5f, ((InputPort<float>)Port(restored, "In.Params.index")).Property!.GetValue());

        var repeat = new ShaderRepeatNode();
        Body(repeat);
        repeat.Count.Property!.SetValue(3);
        // A carried port has an input and an output of one name; the saved value belongs to the input.
        repeat.Group.Value.Output.Value!.AddNodePort(repeat.Group.Value.Nodes.OfType<ShaderLoopInfoNode>().Single().Index, out _);
        // Port excludes outputs, so this finds the input named Index and not the output just added
        // to the boundary.
        Port(repeat, "Index").Property.SetValue(-7);
        var loop = (ShaderRepeatNode)CoreSerializer.DeserializeFromJsonObject(CoreSerializer.SerializeToJsonObject(repeat), typeof(GraphNode))!;

        Assert.Equal(repeat.Items.Select(m => m.Name.Value), loop.Items.Select(m => m.Name.Value));
        Assert.Equal(3, loop.Count.Property!.GetValue());
        Assert.Equal(-7, Port(loop, "Index").Property.GetValue());
        Assert.Equal(repeat.Group.Value.Nodes.Select(n => n.GetType()), loop.Group.Value.Nodes.Select(n => n.GetType()));
        // Four connections: the three Body makes plus the Index carried out to the output
        // boundary.
        Assert.Equal(4, loop.Group.Value.Connections.Count);
        Assert.Equal(StepIndex, loop.Group.Value.Nodes.OfType<ShaderFullscreenPassNode>().Single().Code.Value);
    }
}
