/*
 * Checks how TestGraph evaluation moves values along connections. It covers random nodes feeding
 * an output node, and a group mirroring its boundary ports and evaluating its inner nodes. It also
 * covers struct nodes assembling sizes, rects and relative values, and connection status for
 * direct, converted and failed transfers. The last case is an input falling back to its own value
 * after its connection is removed. Each test reads results through graph.Resource after Evaluate.
 */
using Galvolia.Graphics;
using Galvolia.NodeGraph.Nodes;
using Galvolia.NodeGraph.Nodes.Group;
using Galvolia.NodeGraph.Nodes.Utilities;
using Galvolia.NodeGraph.Nodes.Utilities.Struct;

namespace Galvolia.NodeGraph.Tests;

public class GraphEvaluationTests
{
    [Fact]
    public void RandomNumberReachesTheOutputNodeAndChangesAtEachEvaluation()
    {
        using var graph = new TestGraph();
        var random = graph.Add(new RandomSingleNode());
        var output = graph.Add(new OutputNode());
        random.Minimum.Property!.SetValue(2f);
        random.Maximum.Property!.SetValue(6f);
        // The random node is unseeded and draws again on each evaluation, so the two reads differ
        // while both stay within [2, 6].
        graph.Connect(random.Value, output.InputPort);

        graph.Evaluate();
        var first = Assert.IsType<float>(graph.Resource<OutputNode.Resource>(output).InputPort);
        graph.Evaluate();
        var second = Assert.IsType<float>(graph.Resource<OutputNode.Resource>(output).InputPort);

        Assert.InRange(first, 2f, 6f);
        Assert.InRange(second, 2f, 6f);
        Assert.NotEqual(first, second);
    }

    [Fact]
    public void GroupMirrorsItsBoundaryAndEvaluatesItsInnerGraph()
    {
        using var graph = new TestGraph();
        var group = graph.Add(new GroupNode());
        var input = new GroupInput();
        var inner = new SizeNode();
        var output = new GroupOutput();
        foreach (GraphNode node in new GraphNode[] { input, inner, output })
            group.Group.Value.Nodes.Add(node);
        // Each boundary port mirrors an inner port: width and height enter the group and the size
        // leaves it.
        Assert.True(input.AddNodePort(inner.Width, out _));
        Assert.True(input.AddNodePort(inner.Height, out _));
        Assert.True(output.AddNodePort(inner.Value, out _));

        // Outputs first, then inputs, each named after the inner port.
        Assert.Equal(["Size", "Width", "Height"], group.Items.Select(m => m.Name.Value));
        Assert.IsAssignableFrom<IOutputPort>(group.Items[0]);
        // FindInnerSource maps the group's mirrored output back to the inner node and port that
        // produce it.
        Assert.Equal((inner, (INodeMember)inner.Value), group.FindInnerSource(group.Items[0]));

        var rect = graph.Add(new RectNode());
        var outerWidth = graph.Add(new RandomSingleNode());
        outerWidth.Minimum.Property!.SetValue(12f);
        outerWidth.Maximum.Property!.SetValue(12f);
        // Width comes from a connected random node pinned at 12 (minimum equals maximum). Height
        // comes from the group port's own value of 8, giving a 12×8 size at the rect.
        graph.Connect(outerWidth.Value, (INodePort)group.Items[1]);
        ((InputPort<float>)group.Items[2]).Property!.SetValue(8f);
        graph.Connect((IOutputPort)group.Items[0], rect.Size);

        graph.Evaluate();

        Assert.Equal(new Size(12, 8), graph.Resource<RectNode.Resource>(rect).Value.Size);
    }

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
        // RelativeRect's unset inputs keep their defaults: Y stays 0 and the unit stays Relative.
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
        // A float reaching a float input passes as it is, and an int is converted (4 becomes 4f).
        // A Size output into a float input cannot pass at all.
        Connection matching = graph.Connect(random.Value, size.Width);
        Connection converting = graph.Connect(randomInt.Value, size.Height);
        Connection failing = graph.Connect(size.Value, sizeFromSize.Width);
        // Setting the property while the failed connection stays in place does not show through.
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
        // While connected, the rect uses the source's 30×0 (height left at 0) instead of its own
        // 5×6. After Disconnect it returns to 5×6.
        Assert.Equal(new Size(30, 0), graph.Resource<RectNode.Resource>(rect).Value.Size);

        graph.Model.Disconnect(connection);
        graph.Evaluate();

        Assert.Equal(new Size(5, 6), graph.Resource<RectNode.Resource>(rect).Value.Size);
    }
}
