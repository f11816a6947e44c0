/*
 * Outcomes of a signature check; NotChecked is 0 and so the default.
 */
namespace PstViewer.Domain
{
    public enum SignatureVerificationStatus
    {
        NotChecked = 0,
        Valid = 1,
        Invalid = 2,
        PublicKeyMissing = 3,
        SignerKeyNotFound = 4,
        Malformed = 5,
        Error = 6,
        NotSigned = 7
    }
}
