using Galvolia.Graphics;
using Galvolia.NodeGraph.Nodes.Utilities;
using Galvolia.NodeGraph.Nodes.Utilities.Struct;

namespace Galvolia.NodeGraph.Tests;

public class GraphEvaluationTests
{
    [Fact]
    public void StructNodesBuildTheirValuesFromConnectedAndSetInputs()
    {
        using var graph = new TestGraph();
        var size = graph.Add(new SizeNode());
        var rect = graph.Add(new RectNode());
        var point = graph.Add(new RelativePointNode());
        var relativeRect = graph.Add(new RelativeRectNode());
        size.Width.Property!.SetValue(30f);
        size.Height.Property!.SetValue(40f);
        rect.Position.Property!.SetValue(new Point(10, 20));
        point.X.Property!.SetValue(0.25f);
        point.Y.Property!.SetValue(0.5f);
        point.Unit.Property!.SetValue(RelativeUnit.Absolute);
        graph.Connect(size.Value, rect.Size);
        relativeRect.X.Property!.SetValue(1f);
        relativeRect.Width.Property!.SetValue(3f);
        relativeRect.Height.Property!.SetValue(4f);

        graph.Evaluate();

        Assert.Equal(new Rect(10, 20, 30, 40), graph.Resource<RectNode.Resource>(rect).Value);
        Assert.Equal(new RelativePoint(0.25f, 0.5f, RelativeUnit.Absolute), graph.Resource<RelativePointNode.Resource>(point).Value);
        Assert.Equal(new RelativeRect(new Point(1, 0), new Size(3, 4), RelativeUnit.Relative), graph.Resource<RelativeRectNode.Resource>(relativeRect).Value);
    }

    [Fact]
    public void ConnectionStatusTellsWhetherTheValuePassedAsItIsConvertedOrNotAtAll()
    {
        using var graph = new TestGraph();
        var random = graph.Add(new RandomSingleNode());
        var size = graph.Add(new SizeNode());
        var rect = graph.Add(new RectNode());
        var sizeFromSize = graph.Add(new SizeNode());
        var randomInt = graph.Add(new RandomInt32Node());
        rect.Position.Property!.SetValue(new Point(1, 2));
        randomInt.Minimum.Property!.SetValue(4);
        randomInt.Maximum.Property!.SetValue(4);
        Connection matching = graph.Connect(random.Value, size.Width);
        Connection converting = graph.Connect(randomInt.Value, size.Height);
        Connection failing = graph.Connect(size.Value, sizeFromSize.Width);
        sizeFromSize.Width.Property!.SetValue(7f);

        graph.Evaluate();

        Assert.Equal(ConnectionStatus.Success, matching.Status);
        // An int reaching a float input passes converted.
        Assert.Equal(ConnectionStatus.Convert, converting.Status);
        Assert.Equal(4f, graph.Resource<SizeNode.Resource>(size).Height);
        Assert.Equal(ConnectionStatus.Error, failing.Status);
        // The failed input keeps what it held before: here the default it started with.
        Assert.Equal(0f, graph.Resource<SizeNode.Resource>(sizeFromSize).Width);
    }

    [Fact]
    public void InputFallsBackToItsOwnValueWhenItsConnectionIsRemoved()
    {
        using var graph = new TestGraph();
        var source = graph.Add(new SizeNode());
        var rect = graph.Add(new RectNode());
        source.Width.Property!.SetValue(30f);
        rect.Size.Property!.SetValue(new Size(5, 6));
        Connection connection = graph.Connect(source.Value, rect.Size);
        graph.Evaluate();
        Assert.Equal(new Size(30, 0), graph.Resource<RectNode.Resource>(rect).Value.Size);

        graph.Model.Disconnect(connection);
        graph.Evaluate();

        Assert.Equal(new Size(5, 6), graph.Resource<RectNode.Resource>(rect).Value.Size);
    }
}
