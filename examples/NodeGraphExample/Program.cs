// The host's part: build a graph in code, evaluate it through a snapshot and read the results.
using Galvolia;
using Galvolia.NodeGraph;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Nodes.Utilities.Struct;

var model = new GraphModel();
var size = new SizeNode();
var rect = new RectNode();
model.Nodes.Add(size);
model.Nodes.Add(rect);
size.Width.Property!.SetValue(30f);
size.Height.Property!.SetValue(40f);
rect.Position.Property!.SetValue(new Galvolia.Graphics.Point(10, 20));
Connection connection = model.Connect(size.Value, rect.Size);

using var snapshot = new GraphSnapshot();
var context = new GraphCompositionContext(MediaTime.FromSeconds(1.5));
snapshot.Build(model, context);
snapshot.Evaluate(context);

var rectResource = (RectNode.Resource)snapshot.GetResource(snapshot.FindSlotIndex(rect))!;
Console.WriteLine($"Rect: {rectResource.Value.X}, {rectResource.Value.Y}, {rectResource.Value.Width}, {rectResource.Value.Height} ({connection.Status})");
