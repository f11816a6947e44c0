/*
 * Review labels for a message; Unreviewed is 0 and so the default.
 */
namespace PstViewer.Domain
{
    public enum ReviewState
    {
        Unreviewed = 0,
        Relevant = 1,
        NotRelevant = 2,
        NeedsAttention = 3,
        Privileged = 4,
        Exported = 5
    }
}
