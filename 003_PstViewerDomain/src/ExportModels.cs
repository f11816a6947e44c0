namespace PstViewer.Domain
{
    /// <summary>
    /// Output kind for a message export.
    /// </summary>
    public enum ExportFormat
    {
        Pdf = 0,
        Print = 1
    }

    /// <summary>
    /// How many messages an export covers.
    /// </summary>
    public enum ExportScope
    {
        AllMessages = 0,
        CurrentFolder = 1,
        SelectedMessage = 2
    }
}
