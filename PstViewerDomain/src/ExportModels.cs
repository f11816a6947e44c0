/*
 * Numbered enums for the export formats and for how many messages an export covers.
 */
namespace PstViewer.Domain
{
    public enum ExportFormat
    {
        Pdf = 0,
        Print = 1,
        Pst = 2,
        Mbox = 3,
        Msg = 4,
        Eml = 5,
        Emlx = 6,
        Csv = 7
    }

    public enum ExportScope
    {
        AllMessages = 0,
        CurrentFolder = 1,
        SelectedMessage = 2
    }
}
