/*
 * Holds the result and option types for message security and export. These cover signature checks,
 * decryption, available certificates, raw MAPI properties, per-message security state, PDF
 * options, export requests, progress and summaries. They carry no behavior beyond a few computed
 * display and convenience properties. Many string members start as null despite their non-nullable
 * declarations.
 */
using System;

namespace PstViewer.Domain
{
    public sealed class SignatureVerificationResult
    {
        public SignatureVerificationStatus Status { get; set; }
        public bool IsVerified { get; set; }
        public bool IsValid { get; set; }
        public string StatusMessage { get; set; } = null!;
        public string SignerName { get; set; } = null!;
        public string SignerEmail { get; set; } = null!;
        public string Issuer { get; set; } = null!;
        public DateTime? SigningTimeUtc { get; set; }
        /// <summary>
        /// Converts the stored time to the machine's local zone before formatting with the current
        /// culture's month names, so the text differs from SigningTimeUtc by the local offset; a
        /// missing time shows Not timestamped.
        /// </summary>
        public string SigningTimeDisplay => SigningTimeUtc.HasValue ? SigningTimeUtc.Value.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss") : "Not timestamped";
        public string Algorithm { get; set; } = null!;
        public string CertificateThumbprint { get; set; } = null!;
        public string CertificateSummary { get; set; } = null!;
        public string VerifiedPayload { get; set; } = null!;
        /// <summary>
        /// True when either the name or the email has non-whitespace text; Issuer and the
        /// thumbprint are not considered.
        /// </summary>
        public bool HasSigner => !string.IsNullOrWhiteSpace(SignerName) || !string.IsNullOrWhiteSpace(SignerEmail);
    }

    public sealed class DecryptionResult
    {
        public bool Success { get; set; }
        public string DecryptedText { get; set; } = null!;
        public string DecryptedHtml { get; set; } = null!;
        public string DecryptedSubject { get; set; } = null!;
        public string UsedKeyOrCertInfo { get; set; } = null!;
        public string ErrorMessage { get; set; } = null!;
        public string EncryptionType { get; set; } = null!;
        public SignatureVerificationResult InnerSignature { get; set; } = null!;
        public System.Collections.Generic.List<string> RecipientKeyIds { get; set; } = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Keyed by string with raw byte contents; it starts as an empty dictionary rather than
        /// null.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, byte[]> DecryptedAttachments { get; set; } = new System.Collections.Generic.Dictionary<string, byte[]>();
    }

    public sealed class AvailableCertificateInfo
    {
        public string Subject { get; set; } = null!;
        public string FriendlyName { get; set; } = null!;
        public string Issuer { get; set; } = null!;
        public string Thumbprint { get; set; } = null!;
        public DateTime NotAfter { get; set; }
        public bool HasPrivateKey { get; set; }
        /// <summary>
        /// With a friendly name it shows the name, a dash and the subject, and omits the expiry;
        /// without one it shows the subject followed by NotAfter in year-month-day form in
        /// brackets.
        /// </summary>
        public string DisplayText => !string.IsNullOrWhiteSpace(FriendlyName) ? $"{FriendlyName} - {Subject}" : $"{Subject} (Exp: {NotAfter:yyyy-MM-dd})";
    }

    public sealed class MapiPropertyItem
    {
        public string Tag { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string Type { get; set; } = null!;
        public string Value { get; set; } = null!;
    }

    public sealed class SecurityAnalysisInfo
    {
        public bool IsEncrypted { get; set; }
        public bool IsSigned { get; set; }
        public bool IsSmimeEncrypted { get; set; }
        public bool IsSmimeSigned { get; set; }
        public bool IsOpenPgpEncrypted { get; set; }
        public bool IsOpenPgpSigned { get; set; }
        public bool IsDecrypted { get; set; }
        /// <summary>
        /// These four defaults describe an unencrypted message, so a fresh instance already reads
        /// as standard with the Brush.Text.Muted key until the flags and texts are set.
        /// </summary>
        public string SecurityType { get; set; } = "Standard / None";
        public string BadgeText { get; set; } = "Unencrypted";
        public string BadgeBrushKey { get; set; } = "Brush.Text.Muted";
        public string Details { get; set; } = "Standard unencrypted message.";
        public string DecryptedContent { get; set; } = null!;
        public string DecryptedHtml { get; set; } = null!;
        public string CertificateSubject { get; set; } = null!;
        public string EncryptionAlgorithm { get; set; } = null!;
        public SignatureVerificationResult SignatureResult { get; set; } = null!;
        public DecryptionResult DecryptionResult { get; set; } = null!;
        /// <summary>
        /// Both depend only on the general IsEncrypted and IsSigned flags; setting only the S/MIME
        /// or OpenPGP flags leaves them false.
        /// </summary>
        public bool CanDecrypt => IsEncrypted;
        public bool CanVerify => IsSigned;
    }

    public sealed class ExportPdfOptions
    {
        public string PageSize { get; set; } = "A4";
        public bool IsLandscape { get; set; }
        public bool IncludeHeaders { get; set; } = true;
        public bool IncludeAttachmentsList { get; set; } = true;
        public bool EnableBatesStamping { get; set; }
        public string BatesPrefix { get; set; } = "PST-";
        public long BatesStartNumber { get; set; } = 1;
        public int BatesDigits { get; set; } = 6;
        public bool IncludeCoverPage { get; set; }
    }

    public sealed class ExportRequest
    {
        public ExportFormat Format { get; set; }
        public ExportScope Scope { get; set; }
        public string OutputFolder { get; set; } = null!;
        public string BaseFileName { get; set; } = null!;
        /// <summary>
        /// Left null by default, unlike PdfOptions here and GeneratedFiles in the summary, which
        /// start as new objects.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<long> TargetMessageIds { get; set; } = null!;
        public string TargetFolderKey { get; set; } = null!;
        public string TargetFolderName { get; set; } = null!;
        public ExportPdfOptions PdfOptions { get; set; } = new ExportPdfOptions();
        public string NamingPattern { get; set; } = "[Date]_[From]_[Subject]";
    }

    public sealed class ExportProgressInfo
    {
        public int CurrentIndex { get; set; }
        public int TotalCount { get; set; }
        /// <summary>
        /// Math.Round rounds halves to even: 1 of 8 is 12.5 and shows 12, and 3 of 8 is 37.5 and
        /// shows 38. A zero or negative total gives 0, and an index past the total is capped at
        /// 100.
        /// </summary>
        public int Percent => TotalCount <= 0 ? 0 : (int)Math.Min(100, Math.Round((double)CurrentIndex / TotalCount * 100));
        public string CurrentItemSubject { get; set; } = null!;
        public string StatusMessage { get; set; } = null!;
    }

    public sealed class ExportSummaryResult
    {
        public bool Success { get; set; }
        public ExportFormat Format { get; set; }
        public int TotalExported { get; set; }
        public string OutputFolder { get; set; } = null!;
        public string PrimaryOutputPath { get; set; } = null!;
        public System.Collections.Generic.List<string> GeneratedFiles { get; set; } = new System.Collections.Generic.List<string>();
        public string Sha256 { get; set; } = null!;
        public TimeSpan Duration { get; set; }
        public string ErrorMessage { get; set; } = null!;
    }
}
