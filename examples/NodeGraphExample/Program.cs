// The host's part: register the node catalogue, build a graph in code, evaluate it through a
// snapshot and read the results.
using Galvolia;
using Galvolia.Graphics;
using Galvolia.NodeGraph;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Nodes;
using Galvolia.NodeGraph.Nodes.Utilities;
using Galvolia.NodeGraph.Nodes.Utilities.Struct;

// Registration fills GraphNodeRegistry.Groups, which the loop below prints recursively, starting
// from the top-level groups with no indent.
NodesRegistrar.RegisterAll();
foreach (GraphNodeRegistryGroup category in GraphNodeRegistry.Groups)
    Print(category, "");

// A rect from a size, and a random number between 2 and 6 into the graph's output.
var model = new GraphModel();
var size = new SizeNode();
var rect = new RectNode();
var random = new RandomSingleNode();
var output = new OutputNode();
// Build creates resources only for nodes in model.Nodes, and it skips connections whose end nodes
// have no slot, so every node used must be added here.
foreach (GraphNode node in new GraphNode[] { size, rect, random, output })
    model.Nodes.Add(node);
// An input with no connection takes its property's value during Evaluate, so these set the values
// of the unconnected inputs.
size.Width.Property!.SetValue(30f);
size.Height.Property!.SetValue(40f);
rect.Position.Property!.SetValue(new Point(10, 20));
// Evaluate later sets this connection's Status to Success, Convert or Error, depending on how the
// value crossed it.
Connection connection = model.Connect(size.Value, rect.Size);
random.Minimum.Property!.SetValue(2f);
random.Maximum.Property!.SetValue(6f);
model.Connect(random.Value, output.InputPort);

// Build must come before Evaluate, because Evaluate only walks the slots that Build filled;
// disposing the snapshot disposes its resources and pictures.
using var snapshot = new GraphSnapshot();
var context = new GraphCompositionContext(MediaTime.FromSeconds(1.5));
snapshot.Build(model, context);
snapshot.Evaluate(context);

// FindSlotIndex gives -1 for a node outside the snapshot, and GetResource(-1) then gives null.
Rect value = ((RectNode.Resource)snapshot.GetResource(snapshot.FindSlotIndex(rect))!).Value;
Console.WriteLine($"Rect: {value.X}, {value.Y}, {value.Width}, {value.Height} ({connection.Status})");
Console.WriteLine($"Output: {((OutputNode.Resource)snapshot.GetResource(snapshot.FindSlotIndex(output))!).InputPort}");

static void Print(GraphNodeRegistryGroup group, string indent)
{
    // A group's colour prints as #RRGGBB in hex, and is left out when the group has none.
    Console.WriteLine($"{indent}{group.DisplayName} [{group.Id}]{(group.Color is { } c ? $" #{c.R:X2}{c.G:X2}{c.B:X2}" : "")}");
    foreach (GraphNodeRegistryItem item in group.Items)
        Console.WriteLine($"{indent}  {item.DisplayName} ({item.NodeType.Name})");
    foreach (GraphNodeRegistryGroup nested in group.Groups)
        Print(nested, indent + "  ");
}
