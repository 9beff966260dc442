namespace Galvolia.NodeGraph.Nodes.Shaders;

// Combines a node's own shader error with the one reported by its rendered picture;
// the node's own error takes precedence.
internal sealed class ShaderErrorReports
{
    private readonly NodeMonitor<string?> _monitor;
    private string? _own;
    private string? _picture;
    private object? _pictureSource;

    public ShaderErrorReports(NodeMonitor<string?> monitor)
    {
        _monitor = monitor;
    }

    public void ReportOwn(string? message)
    {
        _own = message;
        Show();
    }

    public void ReportPicture(object source, string? message)
    {
        _picture = message;
        _pictureSource = source;
        Show();
    }

    /// <summary>
    /// Only the source of the current picture report may clear it, so an older picture cannot wipe
    /// a newer one's message.
    /// </summary>
    public void WithdrawPicture(object source)
    {
        if (_pictureSource != source)
        {
            return;
        }

        _picture = null;
        _pictureSource = null;
        Show();
    }

    private void Show()
    {
        string? message = _own ?? _picture;
        // The monitor is set only when the shown message actually changes.
        if (_monitor.Value != message)
        {
            _monitor.Value = message;
        }
    }
}
