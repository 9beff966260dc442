/*
 * A single call that updates an expression using an enabled flag.
 */
namespace Galvolia.NodeGraph;

internal interface IConnectionExpressionController
{
    public void UpdateExpression(bool enabled);
}
