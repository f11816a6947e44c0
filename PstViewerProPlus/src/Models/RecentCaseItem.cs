namespace PstViewer.Models;

/// <summary>
/// Represents a recent case in the MRU list.
/// </summary>
public sealed class RecentCaseItem
{
    /// <summary>
    /// Not initialized, so both are null until set; ToolTip mirrors Path.
    /// </summary>
    public string Path { get; set; }
    public string DisplayName { get; set; }
    public string ToolTip => Path;
}
