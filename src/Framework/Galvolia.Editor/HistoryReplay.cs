namespace Galvolia.Editor;

/// <summary>
/// Set while undo or redo replays recorded changes, so that reactions to them are not recorded twice.
/// </summary>
public static class HistoryReplay
{
    public static bool IsActive { get; set; }
}
