/*
 * Tests the drawing nodes inside a TestGraph. Each test adds nodes, sets input properties or
 * connects ports, and calls Evaluate. It then reads the node's resource, measures a picture's
 * bounds with a preview RenderNodeRenderer, or samples pixels of a PreviewNode's bitmap. AddShape
 * builds the fixture most tests share: an ellipse geometry filled by a red solid-colour brush
 * through a GeometryShapeNode.
 */
using Galvolia.Graphics;
using Galvolia.Graphics.Effects;
using Galvolia.Graphics.Filter;
using Galvolia.Graphics.Operation;
using Galvolia.Graphics.Rendering;
using Galvolia.Media;
using Galvolia.Media.Source;
using Galvolia.NodeGraph.Nodes;
using Galvolia.NodeGraph.Nodes.Utilities;

namespace Galvolia.NodeGraph.Tests;

public class DrawingNodeTests
{
    /// <summary>
    /// Finds the node member with this name and casts it to an input port of T; First throws if no
    /// member has the name, and the cast throws if the port's type differs.
    /// </summary>
    private static InputPort<T> In<T>(GraphNode node, string name) => (InputPort<T>)node.Items.First(m => m.Name.Value == name);

    /// <summary>
    /// Passes null to Measure and returns only the bounds it queries; the picture must not be null.
    /// </summary>
    private static Rect Measure(RenderNode? picture)
        => new RenderNodeRenderer(picture!, new RenderNodeRenderRequest { Intent = RenderIntent.Preview }).Measure(null).QueryBounds;

    // A 40 x 30 ellipse filled red, drawn by a GeometryShapeNode.
    private static GeometryShapeNode AddShape(TestGraph graph)
    {
        var ellipse = graph.Add(new EllipseGeometryNode());
        var fill = graph.Add(new FactoryNode<SolidColorBrush>());
        var shape = graph.Add(new GeometryShapeNode());
        In<float>(ellipse, "Width").Property!.SetValue(40f);
        In<float>(ellipse, "Height").Property!.SetValue(30f);
        fill.Object.Color.Value = Color.FromRgb(255, 0, 0);
        graph.Connect(ellipse.Geometry, shape.Geometry);
        graph.Connect(fill.Brush, shape.Fill);
        return shape;
    }

    [Fact]
    public void GeometryNodesOutputTheirGeometryFromSetAndConnectedInputs()
    {
        using var graph = new TestGraph();
        var rect = graph.Add(new RectGeometryNode());
        var ellipse = graph.Add(new EllipseGeometryNode());
        var rounded = graph.Add(new RoundedRectGeometryNode());
        var random = graph.Add(new RandomSingleNode());
        random.Minimum.Property!.SetValue(7f);
        random.Maximum.Property!.SetValue(7f);
        // Minimum and maximum are both 7, so the random value is always 7; the rect's width
        // therefore becomes 7 while its height stays at 100.
        graph.Connect(random.Value, In<float>(rect, "Width"));
        In<float>(ellipse, "Height").Property!.SetValue(20f);
        In<float>(rounded, "CornerRadius").Property!.SetValue(5f);

        graph.Evaluate();

        Assert.Equal(new Rect(0, 0, 7, 100), graph.Resource<RectGeometryNode.Resource>(rect).Geometry!.Bounds);
        Assert.Equal(100f, rect.Object.Width.Value); // the connected value stays out of the node's own geometry
        Assert.Equal(new Rect(0, 0, 100, 20), graph.Resource<EllipseGeometryNode.Resource>(ellipse).Geometry!.Bounds);
        Assert.Equal(5f, graph.Resource<RoundedRectGeometryNode.Resource>(rounded).Geometry!.CornerRadius.Value);
    }

    [Fact]
    public void GeometryShapeNodeDrawsTheGeometryAsAPictureOfItsBounds()
    {
        using var graph = new TestGraph();
        var shape = AddShape(graph);
        var measure = graph.Add(new MeasureNode());
        graph.Connect(shape.Output, measure.Input);

        graph.Evaluate();
        RenderNode? first = graph.Resource<GeometryShapeNode.Resource>(shape).Output;
        // This second evaluation changes no inputs, and the assertions below expect the shape to
        // keep the same output object rather than build a new one.
        graph.Evaluate();

        var result = graph.Resource<MeasureNode.Resource>(measure);
        Assert.IsType<GeometryRenderNode>(first);
        Assert.Same(first, graph.Resource<GeometryShapeNode.Resource>(shape).Output);
        // The measured bounds are the ellipse's 40 by 30 at the origin, carried through the
        // connected output.
        Assert.Equal(new Rect(0, 0, 40, 30), new Rect(result.X, result.Y, result.Width, result.Height));
    }

    [Fact]
    public void FilterEffectNodeAppliesItsEffectToThePicture()
    {
        using var graph = new TestGraph();
        var shape = AddShape(graph);
        var blur = graph.Add(new FilterEffectNode<Blur>());
        graph.Connect(shape.Output, blur.Input);
        In<float>(blur, "Radius").Property!.SetValue(4f);

        graph.Evaluate();

        var output = Assert.IsType<FilterEffectRenderNode>(graph.Resource<FilterEffectNode<Blur>.Resource>(blur).Output);
        // The effect does not copy the picture: its single child references the shape's own output
        // (checked with Assert.Same).
        var picture = Assert.IsType<ReferencesChildRenderNode>(Assert.Single(output.Children));
        Assert.Same(graph.Resource<GeometryShapeNode.Resource>(shape).Output, picture.Child);
        // Rendering yields exactly one fragment, and its effect operation carries the Blur filter
        // with the Radius of 4 set above.
        RenderFragmentHandle fragment = Assert.Single(new RenderNodeRenderer(output, new RenderNodeRenderRequest()).Render());
        FilterOperation filter = Assert.IsType<EffectOperation>(fragment.Operation).Filter;
        Assert.Equal("Blur", filter.Name);
        Assert.Equal(4f, filter.Parameters["Radius"]);
    }

    [Fact]
    public void FactoryNodeOutputsItsBrush()
    {
        using var graph = new TestGraph();
        var factory = graph.Add(new FactoryNode<SolidColorBrush>());
        In<Color>(factory, "Color").Property!.SetValue(Colors.Gold);

        graph.Evaluate();

        Assert.Equal(Colors.Gold, graph.Resource<FactoryNode<SolidColorBrush>.Resource>(factory).Brush!.Color.Value);
    }

    [Fact]
    public void ADrawableBrushPaintsItsPictureAgainWhenThePictureChangesInPlace()
    {
        using var graph = new TestGraph();
        var picture = AddShape(graph);
        var brush = graph.Add(new FactoryNode<DrawableBrush>());
        graph.Connect(picture.Output, In<RenderNode?>(brush, "Drawable"));
        var square = graph.Add(new RectGeometryNode());
        In<float>(square, "Width").Property!.SetValue(20f);
        In<float>(square, "Height").Property!.SetValue(20f);
        var shape = graph.Add(new GeometryShapeNode());
        graph.Connect(square.Geometry, shape.Geometry);
        graph.Connect(brush.Brush, shape.Fill);
        var preview = graph.Add(new PreviewNode());
        graph.Connect(shape.Output, preview.Input);
        graph.Evaluate();
        // The 20 by 20 square is filled by a brush that paints the ellipse picture, so this
        // preview pixel shows the ellipse's red.
        Assert.Equal(new Media.Pixel.Rgba8888(255, 0, 0, 255), preview.Preview.Value![128, 128]);

        // The same picture node, filled green and wider.
        graph.Model.Nodes.OfType<FactoryNode<SolidColorBrush>>().Single().Object.Color.Value = Color.FromRgb(0, 255, 0);
        // Both the colour and the width change on the existing nodes, so the brush's picture
        // changes in place; the green at the same pixel shows the brush painted it again.
        In<float>(graph.Model.Nodes.OfType<EllipseGeometryNode>().Single(), "Width").Property!.SetValue(80f);
        graph.Evaluate();

        Assert.Equal(new Media.Pixel.Rgba8888(0, 255, 0, 255), preview.Preview.Value![128, 128]);
    }

    [Fact]
    public void TextImageVideoAndSceneNodesOutputPicturesOfTheirObjects()
    {
        using var graph = new TestGraph();
        var text = graph.Add(new TextNode());
        var image = graph.Add(new ImageSourceNode());
        var video = graph.Add(new VideoSourceNode { Start = MediaTime.FromSeconds(1) });
        var scene = graph.Add(new SceneNode());
        text.Text.Property!.SetValue("Hi");
        text.FontSize.Property!.SetValue(10f);
        image.Source.Property!.SetValue(new ImageSource("a", new Bitmap(8, 6)));
        Bitmap[] frames = [new(4, 4), new(4, 4), new(4, 4)];
        video.Source.Property!.SetValue(new VideoSource("v", frames, 2));
        scene.Scene.Property!.SetValue(new SceneDrawable("s", new Size(64, 48)) { Content = new ImageRenderNode { Bitmap = new Bitmap(1, 1) } });

        graph.Evaluate(2);

        // The expected bounds of "Hi" at font size 10 are 12 by 12 at the origin.
        Assert.Equal(new Rect(0, 0, 12, 12), Measure(graph.Resource<TextNode.Resource>(text).Output));
        Assert.Equal(new Rect(0, 0, 8, 6), Measure(graph.Resource<ImageSourceNode.Resource>(image).Output));
        // At 2 s a video that starts at 1 s shows its frame at 1 s, the third at 2 frames a second.
        Assert.Same(frames[2], Assert.IsType<ImageRenderNode>(graph.Resource<VideoSourceNode.Resource>(video).Output).Bitmap);
        // The scene's picture takes the scene's own 64 by 48 size, not the 1 by 1 bitmap inside
        // it.
        Assert.Equal(new Rect(0, 0, 64, 48), Measure(graph.Resource<SceneNode.Resource>(scene).Output));
    }

    [Fact]
    public void TransformNodePlacesThePictureThroughItsMatrix()
    {
        using var graph = new TestGraph();
        var shape = AddShape(graph);
        var transform = graph.Add(new TransformNode());
        var scale = graph.Add(new ScaleMatrixNode());
        var translate = graph.Add(new TranslateMatrixNode());
        scale.X.Property!.SetValue(2f);
        scale.Y.Property!.SetValue(2f);
        translate.X.Property!.SetValue(10f);
        translate.Y.Property!.SetValue(20f);
        graph.Connect(translate.Output, scale.Input); // scale, then translate
        graph.Connect(scale.Output, transform.Matrix);
        graph.Connect(shape.Output, transform.Input);

        graph.Evaluate();

        // Worked through: the 40 by 30 shape scaled by 2 becomes 80 by 60 at the origin, and the
        // translation by 10, 20 then moves it to (10, 20, 80, 60); translating first would have
        // moved the origin to (20, 40).
        Assert.Equal(new Rect(10, 20, 80, 60), Measure(graph.Resource<TransformNode.Resource>(transform).Output));
    }

    [Fact]
    public void PreviewNodeShowsTheRenderedPictureOnItsImageMonitor()
    {
        using var graph = new TestGraph();
        var shape = AddShape(graph);
        var preview = graph.Add(new PreviewNode());
        graph.Connect(shape.Output, preview.Input);
        var busy = new List<bool>();
        // Records IsBusy each time the monitor's content changes; the expected [true, true, false]
        // is two changes while busy, then one when done.
        preview.Preview.ContentChanged += (_, _) => busy.Add(preview.Preview.IsBusy);

        graph.Evaluate();

        Bitmap image = preview.Preview.Value!;
        Assert.Equal(NodeMonitorContentKind.Image, preview.Preview.ContentKind);
        // The expected size is PreviewNode.PreviewSize wide and 192 high.
        Assert.Equal((PreviewNode.PreviewSize, 192), (image.Width, image.Height));
        Assert.Equal(new Media.Pixel.Rgba8888(255, 0, 0, 255), image[100, 100]);
        Assert.Equal([true, true, false], busy);
    }

    [Fact]
    public void FilterEffectInputNodeOutputsThePictureEnteringTheEffect()
    {
        using var graph = new TestGraph();
        var input = graph.Add(new FilterEffectInputNode());

        graph.Evaluate();

        var picture = Assert.IsType<FilterEffectInputRenderNode>(graph.Resource<FilterEffectInputNode.Resource>(input).Output);
        // Measuring through a binding returns the binding's rect, so the input node's picture
        // takes the bounds of whatever enters the effect, here 50 by 40 at 5, 5.
        Assert.Equal(new Rect(5, 5, 50, 40), new FilterEffectInputBinding(new Rect(5, 5, 50, 40)).MeasureSubtree(picture));
    }

    [Fact]
    public void LayerInputNodeCarriesTheValuesItsHostSets()
    {
        using var graph = new TestGraph();
        var inputs = graph.Add(new LayerInputNode());
        var ellipse = graph.Add(new EllipseGeometryNode());
        // SetValue returns the port carrying the value, and that port is connected straight to the
        // ellipse's Width.
        graph.Connect(inputs.SetValue("Width", 42f), In<float>(ellipse, "Width"));
        graph.Evaluate();
        Assert.Equal(42f, graph.Resource<EllipseGeometryNode.Resource>(ellipse).Geometry!.Width.Value);

        // Setting the same name again updates the already-connected port, so the next evaluation
        // gives 43 without reconnecting.
        inputs.SetValue("Width", 43f);
        graph.Evaluate();

        Assert.Equal(43f, graph.Resource<EllipseGeometryNode.Resource>(ellipse).Geometry!.Width.Value);
    }
}
