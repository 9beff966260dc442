/*
 * States of a generative node, with Idle as the zero value and so the default.
 */
namespace Galvolia.NodeGraph.Generative;

public enum GenerativeNodeStatus
{
    Idle,
    Queued,
    Running,
    Failed,
    Blocked,
    Canceled
}
