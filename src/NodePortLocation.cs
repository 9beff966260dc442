/*
 * Flags for port sides, where Both equals Left combined with Right.
 */
namespace Galvolia.NodeGraph;

[Flags]
public enum NodePortLocation
{
    Left = 1,
    Right = 2,
    Both = 3
}
