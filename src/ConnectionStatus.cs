/*
 * Flags in which Success, Convert and Error each also carry the Connected bit.
 */
namespace Galvolia.NodeGraph;

[Flags]
public enum ConnectionStatus
{
    Disconnected = 1,
    Connected = 2,

    Success = Connected | 4,
    Convert = Connected | 8,
    Error = Connected | 16,
}
