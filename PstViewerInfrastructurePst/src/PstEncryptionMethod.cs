/*
 * Enumerates encryption method values, each pinned to an explicit numeric code.
 */
namespace PstViewer.Infrastructure.Pst
{
    public enum PstEncryptionMethod
    {
        None = 0,
        Compressible = 1,
        HighCyclic = 2,
        Unknown = 255
    }
}
