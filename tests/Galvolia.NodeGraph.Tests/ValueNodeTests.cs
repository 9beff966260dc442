/*
 * Tests value-producing nodes through TestGraph: each test sets input properties or connects
 * nodes, evaluates once or repeatedly, and compares the nodes' resource values. They cover matrix
 * nodes and their multiplication order, 3D rotation with perspective, and random nodes with
 * reversed and extreme bounds. Point and pixel builders, the time node, the switch node, and
 * expression nodes with their compile and run errors are covered too.
 */
using Galvolia.Graphics;
using Galvolia.Media;
using Galvolia.NodeGraph.Nodes.Utilities;
using Galvolia.NodeGraph.Nodes.Utilities.Struct;

namespace Galvolia.NodeGraph.Tests;

public class ValueNodeTests
{
    /// <summary>
    /// Compares to 3 decimal places, since rotated coordinates carry float rounding (cos 90 degrees
    /// is not exactly zero in float).
    /// </summary>
    private static void AssertNear(Point expected, Point actual)
    {
        Assert.Equal(expected.X, actual.X, 3);
        Assert.Equal(expected.Y, actual.Y, 3);
    }

    [Fact]
    public void MatrixNodesMakeTheirMatrixAndMultiplyItWithTheConnectedOne()
    {
        using var graph = new TestGraph();
        var translate = graph.Add(new TranslateMatrixNode());
        var scale = graph.Add(new ScaleMatrixNode());
        var defaultScale = graph.Add(new ScaleMatrixNode());
        var rotation = graph.Add(new RotationMatrixNode());
        var skew = graph.Add(new SkewMatrixNode());
        translate.X.Property!.SetValue(10f);
        translate.Y.Property!.SetValue(20f);
        scale.X.Property!.SetValue(2f);
        scale.Y.Property!.SetValue(3f);
        rotation.Rotation.Property!.SetValue(90f);
        skew.X.Property!.SetValue(45f);
        // Only scale receives a matrix; the other nodes stay unconnected and output their own
        // matrix.
        graph.Connect(translate.Output, scale.Input);

        graph.Evaluate();

        // Unconnected, a node outputs its own matrix; connected, its matrix times the incoming one
        // (scale first, then the translation, for row vectors).
        Assert.Equal(Matrix.CreateTranslation(10, 20), graph.Resource<TranslateMatrixNode.Resource>(translate).Output);
        Matrix product = graph.Resource<ScaleMatrixNode.Resource>(scale).Output;
        Assert.Equal(Matrix.CreateScale(2, 3) * Matrix.CreateTranslation(10, 20), product);
        // Element by element: 2 and 3 on the diagonal, the translation 10 and 20 in the third row.
        Assert.Equal(new Matrix(2, 0, 0, 0, 3, 0, 10, 20, 1), product);
        // Worked: (1, 1) scaled becomes (2, 3), then translated by (10, 20) gives (12, 23).
        Assert.Equal(new Point(12, 23), product.Transform(new Point(1, 1)));
        // A scale node left at its defaults must give the identity.
        Assert.Equal(Matrix.Identity, graph.Resource<ScaleMatrixNode.Resource>(defaultScale).Output);
        // A 90 degree rotation turns (1, 0) into (0, 1), so positive angles turn x toward y.
        AssertNear(new Point(0, 1), graph.Resource<RotationMatrixNode.Resource>(rotation).Output.Transform(new Point(1, 0)));
        // A 45 degree X skew moves (0, 1) to (1, 1): x gains y times tan 45, which is 1.
        AssertNear(new Point(1, 1), graph.Resource<SkewMatrixNode.Resource>(skew).Output.Transform(new Point(0, 1)));
    }

    [Fact]
    public void Rotation3DTurnsThePlaneAndProjectsItWithItsDepth()
    {
        using var graph = new TestGraph();
        var flat = graph.Add(new Rotation3DMatrixNode());
        var turnedY = graph.Add(new Rotation3DMatrixNode());
        var tilted = graph.Add(new Rotation3DMatrixNode());
        flat.RotationZ.Property!.SetValue(90f);
        turnedY.RotationY.Property!.SetValue(60f);
        tilted.RotationX.Property!.SetValue(60f);
        tilted.Depth.Property!.SetValue(1000f);

        graph.Evaluate();

        // About Z alone it is the 2D rotation; without depth a turn about Y only narrows the plane.
        Matrix aboutZ = graph.Resource<Rotation3DMatrixNode.Resource>(flat).Output;
        AssertNear(new Point(0, 1), aboutZ.Transform(new Point(1, 0)));
        // M13 stays 0 for a pure Z rotation, so no perspective term is added.
        Assert.Equal(0f, aboutZ.M13);
        // Without depth, 60 degrees about Y scales x by cos 60 = 0.5.
        AssertNear(new Point(0.5f, 0), graph.Resource<Rotation3DMatrixNode.Resource>(turnedY).Output.Transform(new Point(1, 0)));

        // Tilted by 60 degrees about X, (x, 100) comes to y' = 50, z' = 86.6 in front of the plane:
        // seen from 1000 away, it is divided by w = 1 - 86.6 / 1000.
        Matrix perspective = graph.Resource<Rotation3DMatrixNode.Resource>(tilted).Output;
        Assert.NotEqual(0f, perspective.M23);
        // Worked: 100 * sin 60 is 86.6, so w is 0.9134 and (100, 100) lands near (109.5, 54.7).
        float w = 1 - (100 * MathF.Sin(MathF.PI / 3) / 1000);
        AssertNear(new Point(100 / w, 50 / w), perspective.Transform(new Point(100, 100)));
        // A point with y = 0 gets z' = 0 and w = 1, so it does not move.
        AssertNear(new Point(100, 0), perspective.Transform(new Point(100, 0)));
    }

    [Fact]
    public void RandomNodesStayWithinTheirBoundsInEitherOrder()
    {
        using var graph = new TestGraph();
        var doubles = graph.Add(new RandomDoubleNode());
        var ints = graph.Add(new RandomInt32Node());
        var longs = graph.Add(new RandomInt64Node());
        var reversedDoubles = graph.Add(new RandomDoubleNode());
        var reversedInts = graph.Add(new RandomInt32Node());
        var reversedLongs = graph.Add(new RandomInt64Node());
        doubles.Minimum.Property!.SetValue(2d);
        doubles.Maximum.Property!.SetValue(6d);
        ints.Minimum.Property!.SetValue(2);
        ints.Maximum.Property!.SetValue(6);
        longs.Minimum.Property!.SetValue(2L);
        longs.Maximum.Property!.SetValue(6L);
        // The reversed nodes get their minimum above their maximum and must still stay within 2 to
        // 6.
        reversedDoubles.Minimum.Property!.SetValue(6d);
        reversedDoubles.Maximum.Property!.SetValue(2d);
        reversedInts.Minimum.Property!.SetValue(6);
        reversedInts.Maximum.Property!.SetValue(2);
        reversedLongs.Minimum.Property!.SetValue(6L);
        reversedLongs.Maximum.Property!.SetValue(2L);

        // Int32 and Int64 draws share one set of longs, so together they must cover 2 through 6.
        var seenInts = new HashSet<long>();
        var seenDoubles = new HashSet<double>();
        // 300 evaluations of four integer nodes give 1200 draws from five values, enough that
        // every value turns up.
        for (int i = 0; i < 300; i++)
        {
            graph.Evaluate();
            foreach (RandomDoubleNode node in new[] { doubles, reversedDoubles })
            {
                double value = graph.Resource<RandomDoubleNode.Resource>(node).Value;
                // InRange includes both ends, so a value of 6 would also pass.
                Assert.InRange(value, 2d, 6d);
                seenDoubles.Add(value);
            }

            foreach (RandomInt32Node node in new[] { ints, reversedInts })
            {
                int value = graph.Resource<RandomInt32Node.Resource>(node).Value;
                Assert.InRange(value, 2, 6);
                seenInts.Add(value);
            }

            foreach (RandomInt64Node node in new[] { longs, reversedLongs })
            {
                long value = graph.Resource<RandomInt64Node.Resource>(node).Value;
                Assert.InRange(value, 2L, 6L);
                seenInts.Add(value);
            }
        }

        // Both bounds of the integers are reached; the values change from one evaluation to the next.
        Assert.Equal([2L, 3L, 4L, 5L, 6L], seenInts.Order());
        Assert.True(seenDoubles.Count > 100);
    }

    [Fact]
    public void RandomIntegersKeepTheirExtremeBoundsIncluded()
    {
        using var graph = new TestGraph();
        var single = graph.Add(new RandomInt32Node());
        var top = graph.Add(new RandomInt32Node());
        // Equal bounds leave one possible value, which must be returned.
        single.Minimum.Property!.SetValue(3);
        single.Maximum.Property!.SetValue(3);
        // int.MaxValue as both bounds checks that the top of the range is still returned.
        top.Minimum.Property!.SetValue(int.MaxValue);
        top.Maximum.Property!.SetValue(int.MaxValue);

        graph.Evaluate();

        Assert.Equal(3, graph.Resource<RandomInt32Node.Resource>(single).Value);
        Assert.Equal(int.MaxValue, graph.Resource<RandomInt32Node.Resource>(top).Value);
        // NextInclusive is called directly; with equal long bounds at either extreme it must
        // return that bound.
        Assert.Equal(long.MaxValue, RandomInt64Node.Resource.NextInclusive(Random.Shared, long.MaxValue, long.MaxValue));
        Assert.Equal(long.MinValue, RandomInt64Node.Resource.NextInclusive(Random.Shared, long.MinValue, long.MinValue));
        // A two-value range at the very top must stay inside it.
        Assert.InRange(RandomInt64Node.Resource.NextInclusive(Random.Shared, long.MaxValue - 1, long.MaxValue), long.MaxValue - 1, long.MaxValue);
        // The full long range has no assertion; the call only has to return without throwing.
        RandomInt64Node.Resource.NextInclusive(Random.Shared, long.MinValue, long.MaxValue);
    }

    [Fact]
    public void PointAndPixelNodesBuildTheirValuesFromTheirInputs()
    {
        using var graph = new TestGraph();
        var point = graph.Add(new PointNode());
        var pixelPoint = graph.Add(new PixelPointNode());
        var pixelSize = graph.Add(new PixelSizeNode());
        var pixelRect = graph.Add(new PixelRectNode());
        var unconnectedRect = graph.Add(new PixelRectNode());
        point.X.Property!.SetValue(10.5f);
        point.Y.Property!.SetValue(20f);
        pixelPoint.X.Property!.SetValue(1);
        pixelPoint.Y.Property!.SetValue(2);
        pixelSize.Width.Property!.SetValue(30);
        pixelSize.Height.Property!.SetValue(40);
        // The unconnected rect builds its value from its own Position and Size properties.
        unconnectedRect.Position.Property!.SetValue(new PixelPoint(5, 6));
        unconnectedRect.Size.Property!.SetValue(new PixelSize(7, 8));
        // Connected inputs override the properties, giving the rect (1, 2, 30, 40).
        graph.Connect(pixelPoint.Value, pixelRect.Position);
        graph.Connect(pixelSize.Value, pixelRect.Size);

        graph.Evaluate();

        Assert.Equal(new Point(10.5f, 20), graph.Resource<PointNode.Resource>(point).Value);
        Assert.Equal(new PixelPoint(1, 2), graph.Resource<PixelPointNode.Resource>(pixelPoint).Value);
        Assert.Equal(new PixelSize(30, 40), graph.Resource<PixelSizeNode.Resource>(pixelSize).Value);
        Assert.Equal(new PixelRect(1, 2, 30, 40), graph.Resource<PixelRectNode.Resource>(pixelRect).Value);
        Assert.Equal(new PixelRect(5, 6, 7, 8), graph.Resource<PixelRectNode.Resource>(unconnectedRect).Value);
    }

    [Fact]
    public void TimeNodeOutputsTheGraphTimeInSeconds()
    {
        using var graph = new TestGraph();
        var time = graph.Add(new TimeNode());

        // The seconds passed to Evaluate become the graph time the node reports.
        graph.Evaluate(1.5);

        Assert.Equal(1.5, graph.Resource<TimeNode.Resource>(time).Time);
    }

    [Fact]
    public void SwitchNodePassesTheValueItsConditionPicks()
    {
        using var graph = new TestGraph();
        var point = graph.Add(new PointNode());
        var switcher = graph.Add(new SwitchNode());
        var reader = graph.Add(new RectNode());
        point.X.Property!.SetValue(3f);
        switcher.True.Property!.SetValue("yes");
        // True holds a string and False a connected Point, so the switch output must carry either
        // type.
        graph.Connect(point.Value, switcher.False);
        graph.Connect(switcher.Output, reader.Position);

        switcher.Condition.Property!.SetValue(true);
        graph.Evaluate();
        Assert.Equal("yes", graph.Resource<SwitchNode.Resource>(switcher).Output);

        switcher.Condition.Property!.SetValue(false);
        graph.Evaluate();
        // Y was never set on the point, so it is 0.
        Assert.Equal(new Point(3, 0), graph.Resource<SwitchNode.Resource>(switcher).Output);
        // The picked value reaches an input of its own type through the object output.
        Assert.Equal(new Point(3, 0), graph.Resource<RectNode.Resource>(reader).Position);
    }

    [Fact]
    public void ExpressionNodeEvaluatesItsTextWithTheConnectedArgumentsAndTheTime()
    {
        using var graph = new TestGraph();
        // Equal bounds make this random node a constant 3 to feed in as an argument.
        var three = graph.Add(new RandomInt32Node());
        var expression = graph.Add(new ExpressionNode());
        var remap = graph.Add(new ExpressionNode());
        var math = graph.Add(new ExpressionNode());
        var size = graph.Add(new SizeNode());
        three.Minimum.Property!.SetValue(3);
        three.Maximum.Property!.SetValue(3);
        // Worked: 3 * 2 + 1.5 (the evaluation time) = 7.5.
        expression.Expression.Value = "Convert.ToDouble(args[0]) * 2 + Time";
        // 5 lies halfway from 0 to 10, so remapped onto 0 to 100 it gives 50.
        remap.Expression.Value = "Remap(5.0, 0.0, 10.0, 0.0, 100.0)";
        // Worked: 4 + 2 + 0.25 + 3 = 9.25, which the test only gets if Random(7) - Random(7) comes
        // to 0 within one evaluation.
        math.Expression.Value = "Sqrt(16.0) + Max(1, 2) + InverseLerp(0.0, 4.0, 1.0) + Random(7) - Random(7) + Round(PI)";
        graph.Connect(three.Value, expression.Arguments);
        // A double output into a float input; the connection's Convert status marks the
        // conversion, and the width arrives as 7.5f.
        Connection toWidth = graph.Connect(expression.Output, size.Width);

        graph.Evaluate(1.5);

        Assert.Equal(7.5, graph.Resource<ExpressionNode.Resource>(expression).Output);
        Assert.Null(expression.Error.Value);
        Assert.Equal(50.0, graph.Resource<ExpressionNode.Resource>(remap).Output);
        Assert.Equal(9.25, graph.Resource<ExpressionNode.Resource>(math).Output);
        Assert.Equal(ConnectionStatus.Convert, toWidth.Status);
        Assert.Equal(7.5f, graph.Resource<SizeNode.Resource>(size).Width);
    }

    [Fact]
    public void ExpressionNodeShowsCompileAndRunErrorsAndTheGraphGoesOn()
    {
        using var graph = new TestGraph();
        var expression = graph.Add(new ExpressionNode());
        var time = graph.Add(new TimeNode());
        // Incomplete text, so compilation fails.
        expression.Expression.Value = "1 + ";

        graph.Evaluate(2);

        // The compiler's diagnostic is shown on Error; the output is null while the time node
        // still evaluates.
        Assert.Contains("error CS", expression.Error.Value);
        Assert.Null(graph.Resource<ExpressionNode.Resource>(expression).Output);
        Assert.Equal(2.0, graph.Resource<TimeNode.Resource>(time).Time);

        // Nothing is connected to Arguments, so args[0] throws when it runs.
        expression.Expression.Value = "args[0]";
        graph.Evaluate(2);
        Assert.Contains("ArgumentOutOfRangeException", expression.Error.Value);

        // Valid text clears Error, and 2 seconds times 2 gives 4.
        expression.Expression.Value = "Time * 2";
        graph.Evaluate(2);
        Assert.Null(expression.Error.Value);
        Assert.Equal(4.0, graph.Resource<ExpressionNode.Resource>(expression).Output);
    }
}
