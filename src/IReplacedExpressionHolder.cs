/*
 * Converts replaced expression state to and from System.Text.Json nodes; the conversion to a node
 * may return null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvolia.NodeGraph;

internal interface IReplacedExpressionHolder
{
    JsonNode? ReplacedToNode();

    void ReplacedFromNode(JsonNode node);
}
