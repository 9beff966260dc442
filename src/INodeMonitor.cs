/*
 * Node member that shows text or image content, can be switched on or off, and reports busy state
 * and content changes.
 */
namespace Galvolia.NodeGraph;

public enum NodeMonitorContentKind
{
    Text,
    Image
}

public interface INodeMonitor : INodeMember
{
    NodeMonitorContentKind ContentKind { get; }

    IProperty<bool> IsEnabled { get; }

    bool IsBusy { get; }

    string? BusyText { get; }

    event EventHandler? ContentChanged;
}
