/*
 * Verifies and opens S/MIME CMS data with the .NET Pkcs classes, and keeps no state between calls.
 * VerifySignature decodes a signed container and reads signer details from its first signer. It
 * then checks the signature and passes the certificate to TryValidateChain, which uses the
 * embedded signing time when there is one. DecryptEnveloped decrypts with a certificate the caller
 * supplies or with the user's certificate stores. If the plaintext is itself signed CMS, it reuses
 * VerifySignature for the inner text; otherwise UnpackMimeOrText splits headers from body.
 * FindUserCertificates and LoadCertificateFromPfx supply the certificates a caller can pass to
 * DecryptEnveloped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PstViewer.Domain;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// Cryptographic engine for decryption and verification of S/MIME 
    /// containers (CMS/PKCS #7) and signatures (CMSG) contained in Outlook PST messages.
    /// </summary>
    public static class SmimeCryptoService
    {
        /// <summary>
        /// Verifies a PKCS #7 signature (application/pkcs7-signature or detached signature
        /// of attachments/bodies).
        /// </summary>
        public static SignatureVerificationResult VerifySignature(byte[]? signatureBytes, byte[]? detachedContent = null)
        {
            // Both flags start false and each path below sets Status and StatusMessage; only a
            // passing signature together with a passing chain sets IsValid.
            var result = new SignatureVerificationResult { IsVerified = false, IsValid = false };

            // Null and empty input are reported as NotSigned without attempting a decode.
            if (signatureBytes == null || signatureBytes.Length == 0)
            {
                result.Status = SignatureVerificationStatus.NotSigned;
                result.StatusMessage = "No S/MIME digital signature data provided.";
                return result;
            }

            try
            {
                SignedCms cms;
                // With external content, the signature is decoded as detached and checked against
                // those bytes. An empty array counts as absent, and the content must then be
                // encapsulated in signatureBytes.
                if (detachedContent != null && detachedContent.Length > 0)
                {
                    cms = new SignedCms(new ContentInfo(detachedContent), detached: true);
                }
                else
                {
                    cms = new SignedCms();
                }

                // Malformed input throws here, and the outer catch reports it as Error rather than
                // Invalid.
                cms.Decode(signatureBytes);
                if (cms.SignerInfos.Count == 0)
                {
                    result.Status = SignatureVerificationStatus.NotSigned;
                    result.StatusMessage = "S/MIME PKCS #7 container contains no signer records.";
                    return result;
                }

                // Name, email, issuer, digest algorithm and chain validation all come from the
                // first signer only.
                var signerInfo = cms.SignerInfos[0];
                // Certificate is null when the signer's certificate isn't embedded; the display
                // fields then stay unset and TryValidateChain is skipped.
                var cert = signerInfo.Certificate;
                if (cert != null)
                {
                    result.SignerName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
                    // When the certificate has no email name, the Subject string is searched for
                    // an E, EMAIL or emailAddress attribute instead.
                    result.SignerEmail = cert.GetNameInfo(X509NameType.EmailName, forIssuer: false) is { Length: > 0 } email ? email : ExtractEmailFromSubject(cert.Subject);
                    result.Issuer = cert.IssuerName.Name;
                    result.CertificateThumbprint = cert.Thumbprint;
                    result.CertificateSummary = $"Issued to: {result.SignerName} ({result.SignerEmail ?? "No email"}), Issuer: {cert.Issuer}, " +
                                                 $"Valid: {cert.NotBefore:yyyy-MM-dd} to {cert.NotAfter:yyyy-MM-dd}";
                }

                // FriendlyName is null for digest OIDs the platform doesn't recognise, so the
                // dotted OID value is shown then.
                result.Algorithm = signerInfo.DigestAlgorithm.FriendlyName ?? signerInfo.DigestAlgorithm.Value;

                // Retrieve signing time attribute if present
                DateTime? signingTimeValue = null;
                // Only the first signing-time attribute is read; if its value isn't a
                // Pkcs9SigningTime, the loop still stops and no time is used.
                foreach (CryptographicAttributeObject attrObj in signerInfo.SignedAttributes)
                {
                    // OID for signing-time: 1.2.840.113549.1.9.5
                    if (attrObj.Oid.Value == "1.2.840.113549.1.9.5" && attrObj.Values.Count > 0)
                    {
                        if (attrObj.Values[0] is Pkcs9SigningTime signingTime)
                        {
                            result.SigningTimeUtc = signingTime.SigningTime.ToUniversalTime();
                            // The unconverted value is kept for chain validation, which converts
                            // it to local time itself.
                            signingTimeValue = signingTime.SigningTime;
                        }
                        break;
                    }
                }

                try
                {
                    // verifySignatureOnly checks the signature math and skips certificate
                    // validation. TryValidateChain does that step separately so it can use the
                    // embedded certificates and the signing time. A mismatch throws
                    // CryptographicException.
                    cms.CheckSignature(verifySignatureOnly: true);
                    // This default becomes the reported reason only when cert is null, because the
                    // short-circuit then skips TryValidateChain; otherwise its out value replaces
                    // it.
                    string chainError = "The signer certificate is not included in the signature.";
                    if (cert != null && TryValidateChain(cert, cms.Certificates, signingTimeValue, out chainError))
                    {
                        result.IsValid = true;
                        result.IsVerified = true;
                        result.Status = SignatureVerificationStatus.Valid;
                        result.StatusMessage = $"Digital signature is VALID and cryptographically verified. Signed by: {result.SignerName ?? "Signer"}.";
                    }
                    else
                    {
                        result.IsValid = false;
                        result.IsVerified = true;
                        result.Status = SignatureVerificationStatus.Invalid;
                        result.StatusMessage = $"Digital signature data is intact, but the signer certificate could not be validated: {chainError}";
                    }
                }
                catch (CryptographicException cryptoEx)
                {
                    // A failed signature check still counts as verified: IsVerified means a check
                    // ran, and IsValid means it passed.
                    result.IsValid = false;
                    result.IsVerified = true;
                    result.Status = SignatureVerificationStatus.Invalid;
                    result.StatusMessage = $"Digital signature verification failed: {cryptoEx.Message}";
                }

                // Extract the signed content payload if it was encapsulated
                if (cms.ContentInfo?.Content != null && cms.ContentInfo.Content.Length > 0)
                {
                    // This runs whether or not the signature was valid; for a detached signature
                    // the content is the caller's detachedContent.
                    result.VerifiedPayload = DecodePayload(cms.ContentInfo.Content);
                }
            }
            catch (Exception ex)
            {
                // Fields filled in before the failure, such as the signer name, stay in the
                // result.
                result.Status = SignatureVerificationStatus.Error;
                result.IsVerified = false;
                result.IsValid = false;
                result.StatusMessage = $"Failed to parse S/MIME signature container: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Decrypts an enveloped S/MIME message (PKCS #7 EnvelopedData).
        /// </summary>
        public static DecryptionResult DecryptEnveloped(byte[]? envelopedBytes, X509Certificate2? userCertWithPrivateKey = null)
        {
            // Success stays false on every early return, and each of those returns sets
            // ErrorMessage.
            var result = new DecryptionResult { Success = false, EncryptionType = "S/MIME (PKCS #7 Enveloped)" };

            if (envelopedBytes == null || envelopedBytes.Length == 0)
            {
                result.ErrorMessage = "No encrypted S/MIME payload data provided.";
                return result;
            }

            try
            {
                var envelopedCms = new EnvelopedCms();
                envelopedCms.Decode(envelopedBytes);

                // Extract recipient key identifiers to show in UI
                foreach (RecipientInfo recipient in envelopedCms.RecipientInfos)
                {
                    // Recipient identifiers are recorded before any decryption attempt, so the
                    // result lists them even when no key is found.
                    var value = recipient.RecipientIdentifier?.Value;
                    result.RecipientKeyIds.Add(value != null ? Convert.ToString(value) : "Unknown recipient");
                }

                if (userCertWithPrivateKey != null)
                {
                    // A certificate without a private key is rejected before Decrypt is tried.
                    if (!userCertWithPrivateKey.HasPrivateKey)
                    {
                        result.ErrorMessage = "The selected certificate does not contain a private key.";
                        return result;
                    }

                    var extraStore = new X509Certificate2Collection(userCertWithPrivateKey);
                    envelopedCms.Decrypt(extraStore);
                    result.UsedKeyOrCertInfo = $"Certificate: {userCertWithPrivateKey.GetNameInfo(X509NameType.SimpleName, false)} ({userCertWithPrivateKey.Thumbprint})";
                }
                else
                {
                    // Attempt decrypt using the Windows certificate stores
                    try
                    {
                        // Without a certificate, decryption searches the user's certificate
                        // stores. Only a CryptographicException gets the specific message below;
                        // other failures reach the outer catch.
                        envelopedCms.Decrypt();
                        result.UsedKeyOrCertInfo = "Decrypted using matching certificate in Windows Certificate Store";
                    }
                    catch (CryptographicException)
                    {
                        result.ErrorMessage = "No matching private key found in Windows Certificate Store for this message's recipients. Please specify a .PFX certificate file with private key.";
                        return result;
                    }
                }

                // Decrypted contents
                var decryptedBytes = envelopedCms.ContentInfo.Content;
                // An empty plaintext is treated as failure even though Decrypt succeeded.
                if (decryptedBytes == null || decryptedBytes.Length == 0)
                {
                    result.ErrorMessage = "Decryption succeeded but the payload was empty.";
                    return result;
                }

                // Check if the decrypted bytes are themselves a signed CMS container
                if (IsSignedCms(decryptedBytes))
                {
                    // For signed-then-encrypted content, the inner signature result is attached
                    // whatever its outcome, and its payload becomes the text.
                    var innerSig = VerifySignature(decryptedBytes);
                    result.InnerSignature = innerSig;

                    // When the inner container carried no payload text, DecryptedText stays empty
                    // and the raw plaintext is unpacked below.
                    if (!string.IsNullOrWhiteSpace(innerSig.VerifiedPayload))
                    {
                        result.DecryptedText = innerSig.VerifiedPayload;
                    }
                }

                // If inner payload still needs extracting
                if (string.IsNullOrWhiteSpace(result.DecryptedText))
                {
                    UnpackMimeOrText(decryptedBytes, result);
                }

                // Success is set even when unpacking found only whitespace and left DecryptedText
                // empty.
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"S/MIME decryption failed: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Lists certificates from the current user's personal store that have a private key, for
        /// choosing a decryption certificate. Any store failure ends the scan and returns the
        /// entries gathered so far.
        /// </summary>
        public static List<AvailableCertificateInfo> FindUserCertificates()
        {
            var list = new List<AvailableCertificateInfo>();
            try
            {
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly does not create the store, so a missing store throws into the
                // catch below.
                store.Open(OpenFlags.OpenExistingOnly);

                foreach (var cert in store.Certificates)
                {
                    if (cert.HasPrivateKey) // Only certificates with a private key
                    {
                        list.Add(new AvailableCertificateInfo
                        {
                            Subject = cert.GetNameInfo(X509NameType.SimpleName, false) ?? cert.Subject,
                            FriendlyName = cert.FriendlyName,
                            Issuer = cert.Issuer,
                            Thumbprint = cert.Thumbprint,
                            NotAfter = cert.NotAfter,
                            HasPrivateKey = true
                        });
                    }
                }
            }
            catch
            {
                // Certificate store unavailable; return what was found
            }

            return list;
        }

        /// <summary>
        /// Loads a PFX file and its private key into the user key set, with the key marked
        /// exportable. A blank or missing path throws FileNotFoundException; a wrong password
        /// surfaces from the X509Certificate2 constructor.
        /// </summary>
        public static X509Certificate2 LoadCertificateFromPfx(string pfxPath, string password)
        {
            if (string.IsNullOrWhiteSpace(pfxPath) || !File.Exists(pfxPath))
                throw new FileNotFoundException("Certificate file not found", pfxPath);

            return new X509Certificate2(pfxPath, password, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Builds a chain for the signer certificate, offering the certificates carried in the CMS
        /// as intermediates. On failure, the joined chain status text is returned as error.
        /// </summary>
        private static bool TryValidateChain(X509Certificate2 cert, X509Certificate2Collection extraCerts, DateTime? signingTime, out string error)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.ExtraStore.AddRange(extraCerts);
            // Revocation still follows the default policy, but an unknown revocation status at any
            // level doesn't fail the chain; a certificate reported as revoked still does.
            chain.ChainPolicy.VerificationFlags =
                X509VerificationFlags.IgnoreEndRevocationUnknown |
                X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
                X509VerificationFlags.IgnoreRootRevocationUnknown |
                X509VerificationFlags.IgnoreCtlSignerRevocationUnknown;
            if (signingTime.HasValue)
            {
                // VerificationTime is read as local time, so the signing time is converted first.
                // Validating at the signing time lets a certificate that expired afterwards still
                // pass.
                chain.ChainPolicy.VerificationTime = signingTime.Value.ToLocalTime();
            }

            if (chain.Build(cert))
            {
                error = string.Empty;
                return true;
            }

            // Empty status texts are dropped and the rest are joined with semicolons; if nothing
            // remains, a generic message is used.
            error = string.Join("; ", chain.ChainStatus
                .Select(s => (s.StatusInformation ?? string.Empty).Trim())
                .Where(s => s.Length > 0));
            if (string.IsNullOrEmpty(error))
            {
                error = "The certificate chain could not be built to a trusted root.";
            }
            return false;
        }

        /// <summary>
        /// Fewer than 16 bytes are rejected without decoding; any decode failure, or a container
        /// with no signers, gives false.
        /// </summary>
        private static bool IsSignedCms(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 16) return false;
            try
            {
                var cms = new SignedCms();
                cms.Decode(bytes);
                return cms.SignerInfos.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private static void UnpackMimeOrText(byte[] bytes, DecryptionResult result)
        {
            // The plaintext is decoded as text first; blank text leaves the result untouched.
            var text = DecodePayload(bytes);
            if (string.IsNullOrWhiteSpace(text)) return;

            // If it looks like a MIME document, parse standard S/MIME multi-part mime contents to find 
            // original Subject and actual HTML or Text content.
            if (text.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase) || 
                text.IndexOf("\r\n\r\n", StringComparison.Ordinal) > 0 || 
                text.IndexOf("\n\n", StringComparison.Ordinal) > 0)
            {
                // The CRLF blank line is preferred, and bodyOffset is its length. For example,
                // "Subject: Hi\r\n\r\nBody" gives headerEndIdx 11 and bodyOffset 4, so the body is
                // "Body". Text that starts with Content-Type but has no blank line gets -1 and
                // reaches the fallback.
                int headerEndIdx = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                int bodyOffset = 4;
                if (headerEndIdx < 0)
                {
                    headerEndIdx = text.IndexOf("\n\n", StringComparison.Ordinal);
                    bodyOffset = 2;
                }

                // A blank line at position zero means no headers, so the text falls through to the
                // plain fallback, as does text whose lines before the blank line are not all header
                // fields (or their folded continuations), such as plain paragraphs.
                if (headerEndIdx > 0 && Regex.IsMatch(text.Substring(0, headerEndIdx), @"^[!-9;-~]+:[^\n]*(\n([!-9;-~]+:|[ \t])[^\n]*)*$"))
                {
                    string headers = text.Substring(0, headerEndIdx);
                    string body = text.Substring(headerEndIdx + bodyOffset);

                    // Multiline mode takes the first Subject line; a folded continuation isn't
                    // included, and with CRLF text Trim removes the captured trailing carriage
                    // return.
                    var subjectMatch = Regex.Match(headers, @"(?im)^Subject:\s*(.+)$");
                    if (subjectMatch.Success)
                    {
                        result.DecryptedSubject = subjectMatch.Groups[1].Value.Trim();
                    }

                    // A text/html Content-Type keeps the body as HTML and derives text by
                    // replacing each tag with a space. Any other type, multipart included, stores
                    // the whole body unsplit as text.
                    var typeMatch = Regex.Match(headers, @"(?im)^Content-Type:\s*text/html", RegexOptions.IgnoreCase);
                    if (typeMatch.Success)
                    {
                        result.DecryptedHtml = body;
                        result.DecryptedText = Regex.Replace(body, "<[^>]+>", " ").Trim();
                    }
                    else
                    {
                        result.DecryptedText = body;
                    }
                    // Returning here keeps the fallback below from overwriting the parsed values.
                    return;
                }
            }

            // Default text fallback
            if (text.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0 || 
                text.IndexOf("<body", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result.DecryptedHtml = text;
                result.DecryptedText = Regex.Replace(text, "<[^>]+>", " ").Trim();
            }
            else
            {
                result.DecryptedText = text;
            }
        }

        private static string DecodePayload(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return string.Empty;
            try
            {
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return Encoding.GetEncoding(1252).GetString(bytes);
            }
        }

        /// <summary>
        /// Reads an email from a distinguished-name string: the trimmed value after E=, EMAIL= or
        /// emailAddress=, matched case-insensitively, up to the next comma or semicolon. Returns
        /// null when none is found.
        /// </summary>
        private static string? ExtractEmailFromSubject(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return null;
            var match = Regex.Match(subject, @"(?:E|EMAIL|emailAddress)=([^,;]+)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }
    }
}
