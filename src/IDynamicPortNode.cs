/*
 * Node that can add ports on given sides; when adding succeeds, the connection it returns is
 * non-null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Galvolia.NodeGraph;

public interface IDynamicPortNode
{
    NodePortLocation PossibleLocation { get; }

    bool AddNodePort(INodePort port, [NotNullWhen(true)] out Connection? connection);
}
