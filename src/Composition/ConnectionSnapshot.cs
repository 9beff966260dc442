/*
 * Pairs a connection with the slot and item indices at its output and input ends.
 */
namespace Galvolia.NodeGraph.Composition;

public struct ConnectionSnapshot
{
    public int OutputSlotIndex;
    public int OutputItemIndex;
    public int InputSlotIndex;
    public int InputItemIndex;

    public Connection OriginalConnection;
}
