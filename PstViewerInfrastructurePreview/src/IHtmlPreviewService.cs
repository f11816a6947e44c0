using System.Windows.Documents;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Preview
{
    /// <summary>Builds the reading-pane document for a message from local case data.</summary>
    public interface IHtmlPreviewService
    {
        /// <summary>Never returns null; for a null message the document is empty.</summary>
        FlowDocument CreateDocument(MessageRecord? message);
    }
}
