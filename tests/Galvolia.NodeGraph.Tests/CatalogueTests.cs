/*
 * Checks the node catalogue. After registering every node, the registry's top-level categories
 * must appear in a fixed order, with the expected colours and nested groups. Every registered
 * item, collected by walking the group tree recursively, must have its own node type, and each
 * item's node must evaluate in a fresh graph.
 */
using Galvolia.Graphics.Effects;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.NodeGraph.Nodes;
using Galvolia.NodeGraph.Nodes.Utilities;

namespace Galvolia.NodeGraph.Tests;

public class CatalogueTests
{
    [Fact]
    public void RegisterAllListsEveryCategoryAndEveryNodeEvaluates()
    {
        // Registration runs first because every assertion below reads the groups it fills.
        NodesRegistrar.RegisterAll();
        IReadOnlyList<GraphNodeRegistryGroup> categories = GraphNodeRegistry.Groups;

        Assert.Equal(
            ["Galvolia.Nodes.InputAndOutput", "Galvolia.Nodes.Drawing", "Galvolia.Nodes.Shapes", "Galvolia.Nodes.AiGeneration",
             "Galvolia.Nodes.Groups", "Galvolia.Nodes.FilterEffect", "Galvolia.Nodes.Shaders", "Galvolia.Nodes.Brush",
             "Galvolia.Nodes.ToolsAndValues"],
            categories.Select(c => c.Id));
        Assert.Equal(Colors.Crimson, categories[0].Color);
        Assert.Null(categories[^1].Color);
        Assert.Equal(
            ["Galvolia.Nodes.ToolsAndValues.Math", "Galvolia.Nodes.ToolsAndValues.TransformMatrices", "Galvolia.Nodes.ToolsAndValues.Values",
             "Galvolia.Nodes.ToolsAndValues.Debugging"],
            categories[^1].Groups.Select(g => g.Id));
        // Groups[2] is the Values group, so RandomNumbers sits one level below it.
        Assert.Equal("Galvolia.Nodes.ToolsAndValues.RandomNumbers", categories[^1].Groups[2].Groups[0].Id);
        Assert.Equal("Galvolia.Nodes.FilterEffect.Script", Assert.Single(categories[5].Groups).Id);

        GraphNodeRegistryItem[] items = [.. categories.SelectMany(Items)];
        Assert.Contains(items, i => i.NodeType == typeof(FilterEffectNode<Blur>) && i.DisplayName == GraphicsStrings.Blur);
        Assert.Contains(items, i => i.NodeType == typeof(TransformNode) && i.Color == Colors.MediumPurple);
        // The distinct count equals the item count only if no node type is listed twice anywhere
        // in the tree.
        Assert.Equal(items.Length, items.Select(i => i.NodeType).Distinct().Count());

        // Each node gets its own graph, disposed at the end of its iteration, so nodes cannot
        // affect one another; it is evaluated twice and must still leave a resource.
        foreach (GraphNodeRegistryItem item in items)
        {
            using var graph = new TestGraph();
            GraphNode node = graph.Add(item.CreateNode());
            graph.Evaluate();
            graph.Evaluate(1);
            Assert.NotNull(graph.Resource<GraphNode.Resource>(node));
        }
    }

    /// <summary>
    /// Depth-first: a group's own items come before those of its subgroups, and those before the
    /// subgroups' own subgroups.
    /// </summary>
    private static IEnumerable<GraphNodeRegistryItem> Items(GraphNodeRegistryGroup group)
        => group.Items.Concat(group.Groups.SelectMany(Items));
}
