/*
 * Host that exposes the graph model as an expression-capable property.
 */
namespace Galvolia.NodeGraph;

internal interface INodeGraphHost
{
    IExpressionProperty<GraphModel> Model { get; }
}
