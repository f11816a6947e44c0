/*
 * Verifies OpenPGP clearsigned text and decrypts armored OpenPGP messages with BouncyCastle,
 * returning outcomes as SignatureVerificationResult or DecryptionResult objects instead of
 * throwing. IsOpenPgpArmored is a quick text test a caller can run before choosing either path.
 * VerifyInlineSignature cuts the signed text and signature block out with a regex, reads the first
 * signature packet, looks its key up in an optional public keyring and re-hashes the canonicalised
 * text. DecryptArmored finds the encrypted data list, unlocks the first keyring secret key
 * matching a public-key recipient, unwraps optional compression and reads the literal data.
 * IntegrityHolds then checks integrity once the plaintext has been fully read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PstViewer.Domain;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Utilities.IO;

namespace PstViewer.Infrastructure.Pst
{
    public static class OpenPgpCryptoService
    {
        /// <summary>
        /// A case-insensitive substring test for either armor header anywhere in the text. It does
        /// not parse the block, so true only means a later verify or decrypt is worth trying.
        /// </summary>
        public static Boolean IsOpenPgpArmored(String text)
        {
            if (String.IsNullOrWhiteSpace(text))
                return false;
            return text.IndexOf("-----BEGIN PGP MESSAGE-----", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("-----BEGIN PGP SIGNED MESSAGE-----", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The keyring is optional: without it the result stops at PublicKeyMissing, with the key
        /// ID and signing time already filled in. The stream is read here but never disposed.
        /// </summary>
        public static SignatureVerificationResult VerifyInlineSignature(String armoredText, Stream publicKeyRingStream = null)
        {
            // Both flags start false, so every early return below reports an unverified, invalid
            // result unless it sets them itself.
            var output = new SignatureVerificationResult
            {
                IsVerified = false,
                IsValid = false
            };

            if (String.IsNullOrWhiteSpace(armoredText))
            {
                output.Status = SignatureVerificationStatus.NotSigned;
                output.StatusMessage = "No OpenPGP signed content provided.";
                return output;
            }

            // Any exception from the regex, armor decoding, keyring parsing or verification is
            // caught below and becomes an Error status.
            try
            {
                // Parse RFC 4880 Clearsigned block format:
                // -----BEGIN PGP SIGNED MESSAGE-----
                // Hash: SHA512
                //
                // {text}
                // -----BEGIN PGP SIGNATURE-----
                // {armored signature}
                // -----END PGP SIGNATURE-----
                var match = System.Text.RegularExpressions.Regex.Match(
                    armoredText,
                    @"-----BEGIN PGP SIGNED MESSAGE-----\s*(?:Hash:\s*([^\r\n]+)\s*)?\r?\n\r?\n(.*?)\r?\n-----BEGIN PGP SIGNATURE-----\s*(.*?)\s*-----END PGP SIGNATURE-----",
                    System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (!match.Success)
                {
                    output.Status = SignatureVerificationStatus.NotSigned;
                    output.StatusMessage = "Text does not contain a standard OpenPGP Clearsigned block.";
                    return output;
                }

                // Group 1 is empty when the optional Hash header is absent, so Algorithm falls
                // back to plain "OpenPGP"; with "Hash: SHA256" it becomes "OpenPGP (Hash:
                // SHA256)". The hash name only labels the result and is not used for verification.
                var hashName = match.Groups[1].Value.Trim();
                var signedText = match.Groups[2].Value;
                var signatureAscii = match.Groups[3].Value;

                // The payload is stored before the signature is parsed, so NotSigned,
                // PublicKeyMissing and SignerKeyNotFound results still carry the signed text.
                output.VerifiedPayload = signedText;
                output.Algorithm = String.IsNullOrWhiteSpace(hashName) ? "OpenPGP" : "OpenPGP (Hash: " + hashName + ")";

                // Extract signature packet
                var sigBytes = Encoding.ASCII.GetBytes("-----BEGIN PGP SIGNATURE-----\r\n\r\n" + signatureAscii + "\r\n-----END PGP SIGNATURE-----");
                // The captured body has lost its BEGIN and END lines, so it is re-wrapped in them
                // before ArmoredInputStream decodes it back into packet bytes.
                using (var sigStream = new MemoryStream(sigBytes))
                {
                    using (var armoredStream = new ArmoredInputStream(sigStream))
                    {
                        var factory = new PgpObjectFactory(armoredStream);
                        var obj = factory.NextPgpObject();
                        PgpSignatureList sigList = null;

                        // Only a signature list as the first object is accepted; any other first
                        // packet leaves sigList null and is reported as NotSigned.
                        if (obj is PgpSignatureList list)
                        {
                            sigList = list;
                        }

                        if (sigList == null || sigList.Count == 0)
                        {
                            output.Status = SignatureVerificationStatus.NotSigned;
                            output.StatusMessage = "No valid OpenPGP signature packet found in the signature block.";
                            return output;
                        }

                        // Only the first signature in the list is checked; any further signatures
                        // are ignored.
                        var sig = sigList[0];
                        var keyId = sig.KeyId;
                        // X16 writes the 64-bit key ID as 16 uppercase hex digits, so key ID
                        // 0x1234 becomes "0x0000000000001234". The same format is reused in every
                        // message below.
                        output.CertificateThumbprint = String.Format("0x{0:X16}", keyId);
                        output.SigningTimeUtc = sig.CreationTime.ToUniversalTime();

                        // Try resolving public key
                        if (publicKeyRingStream == null)
                        {
                            output.Status = SignatureVerificationStatus.PublicKeyMissing;
                            output.SignerName = String.Format("OpenPGP Key 0x{0:X16}", keyId);
                            output.StatusMessage = String.Format("Public key required to verify signer key 0x{0:X16}. The signature has not been cryptographically verified.", keyId);
                            return output;
                        }

                        // GetDecoderStream accepts both armored and binary keyring data.
                        // GetPublicKey then searches every ring in the bundle for the signature's
                        // key ID.
                        var keyRingBundle = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(publicKeyRingStream));
                        var publicKey = keyRingBundle.GetPublicKey(keyId);

                        if (publicKey == null)
                        {
                            output.Status = SignatureVerificationStatus.SignerKeyNotFound;
                            output.SignerName = String.Format("OpenPGP Key 0x{0:X16}", keyId);
                            output.StatusMessage = String.Format("The selected public keyring does not contain signer key 0x{0:X16}.", keyId);
                            return output;
                        }

                        // The key's first user ID becomes the signer name; a key with no user IDs
                        // falls back to a label built from its key ID.
                        var userIds = publicKey.GetUserIds().Cast<String>().ToList();
                        output.SignerName = userIds.FirstOrDefault() ?? String.Format("Key 0x{0:X16}", keyId);
                        output.Issuer = String.Format("OpenPGP Key 0x{0:X16}", keyId);

                        // InitVerify has to come before the Update calls. The bytes fed below must
                        // match, byte for byte, what the signer hashed, or Verify returns false.
                        sig.InitVerify(publicKey);
                        
                        // The signed lines are the original text with dash-escaped lines unescaped (RFC 4880 section 7).
                        // Line endings are canonicalised to "\r\n",
                        // with NO trailing line terminator after the last line.
                        var normalized = signedText.Replace("\r\n", "\n").Replace('\r', '\n');
                        // After every line ending is turned into "\n", splitting gives one entry
                        // per line. For example, "a\r\nb" becomes ["a","b"] and is hashed as
                        // "a\r\nb" with no final CRLF.
                        var lines = normalized.Split('\n');
                        for (var i = 0; i < lines.Length; i++)
                        {
                            var line = lines[i];
                            
                            // Unescape dash-escaped lines (RFC 4880 section 7.1): lines starting with "- " are texts that start with "-"
                            if (line.StartsWith("- ", StringComparison.Ordinal))
                            {
                                // Dropping the two-character prefix restores the original line, so
                                // "- -foo" is hashed as "-foo".
                                line = line.Substring(2);
                            }
                            // Trailing spaces and tabs are not part of the signed text (RFC 4880
                            // section 7.1), so they are removed before hashing.
                            line = line.TrimEnd(' ', '\t');

                            // Each line is hashed as UTF-8 bytes, so non-ASCII text only verifies
                            // if the signer also hashed UTF-8.
                            sig.Update(Encoding.UTF8.GetBytes(line));

                            // Hash the CRLF line terminator between lines, but not after the last line.
                            if (i < lines.Length - 1)
                            {
                                sig.Update((Byte)'\r');
                                sig.Update((Byte)'\n');
                            }
                        }

                        // IsVerified marks that a cryptographic check actually ran, while IsValid
                        // holds its outcome. PublicKeyMissing and SignerKeyNotFound leave both
                        // false.
                        output.IsVerified = true;
                        output.IsValid = sig.Verify();
                        output.Status = output.IsValid ? SignatureVerificationStatus.Valid : SignatureVerificationStatus.Invalid;
                        output.StatusMessage = output.IsValid
                            ? "OpenPGP signature is VALID and cryptographically verified. Signer: " + output.SignerName + "."
                            : "OpenPGP signature verification FAILED: the signature does not match the signed content.";
                    }
                }

                return output;
            }
            catch (Exception ex)
            {
                // The flags are reset because the exception can come from Verify itself, after
                // IsVerified was already set to true.
                output.Status = SignatureVerificationStatus.Error;
                output.IsVerified = false;
                output.IsValid = false;
                output.StatusMessage = "OpenPGP signature parse error: " + ex.Message;
                return output;
            }
        }

        /// <summary>
        /// The private keyring is required, and a null passphrase is treated as an empty one when
        /// unlocking the key.
        /// </summary>
        public static DecryptionResult DecryptArmored(String armoredText, Stream privateKeyRingStream, String passphrase)
        {
            var output = new DecryptionResult
            {
                Success = false,
                EncryptionType = "OpenPGP (RFC 4880)"
            };

            if (String.IsNullOrWhiteSpace(armoredText))
            {
                output.ErrorMessage = "No OpenPGP armored ciphertext provided.";
                return output;
            }

            if (privateKeyRingStream == null)
            {
                output.ErrorMessage = "OpenPGP private key stream not provided.";
                return output;
            }

            try
            {
                // Extract armored block
                var match = System.Text.RegularExpressions.Regex.Match(armoredText, 
                    @"-----BEGIN PGP MESSAGE-----\s*(.*?)\s*-----END PGP MESSAGE-----", 
                    System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // When no PGP MESSAGE block is found, the whole input text is handed to the armor
                // decoder instead.
                var cipherAscii = match.Success ? match.Value : armoredText;
                var cipherBytes = Encoding.ASCII.GetBytes(cipherAscii);

                using (var armIn = new MemoryStream(cipherBytes))
                {
                    using (var armoredStream = new ArmoredInputStream(armIn))
                    {
                        var factory = new PgpObjectFactory(armoredStream);
                        // PGP Object factory will traverse and parse packets.
                        // First object is usually the PgpEncryptedDataList
                        PgpEncryptedDataList encryptedDataList = null;
                        PgpObject obj = factory.NextPgpObject();

                        // Packets before the encrypted data list are skipped. If the factory runs
                        // out first, obj becomes null and the loop ends with encryptedDataList
                        // still null.
                        while (obj != null)
                        {
                            if (obj is PgpEncryptedDataList edl)
                            {
                                encryptedDataList = edl;
                                break;
                            }
                            obj = factory.NextPgpObject();
                        }

                        if (encryptedDataList == null)
                        {
                            output.ErrorMessage = "No OpenPGP encrypted data block found in message.";
                            return output;
                        }

                        // Extract key IDs
                        foreach (PgpEncryptedData encryptedData in encryptedDataList.GetEncryptedDataObjects())
                        {
                            // Only public-key entries name a recipient key; passphrase entries are
                            // skipped here and below.
                            if (encryptedData is not PgpPublicKeyEncryptedData recipientData) continue;
                            // Recipient IDs are collected before any key lookup, so the not-found
                            // message below can list them. Passphrase-only entries add nothing,
                            // which can leave the list empty.
                            output.RecipientKeyIds.Add(String.Format("0x{0:X16}", recipientData.KeyId));
                        }

                        // Parse private key ring bundle
                        var secretKeyBundle = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(privateKeyRingStream));

                        // Resolve matching private key
                        PgpPrivateKey privateKey = null;
                        PgpPublicKeyEncryptedData publicKeyEncryptedData = null;

                        // Picks the first public-key entry whose key ID exists in the secret
                        // keyring. Entries without a matching secret key are skipped.
                        foreach (PgpEncryptedData encryptedData in encryptedDataList.GetEncryptedDataObjects())
                        {
                            if (encryptedData is not PgpPublicKeyEncryptedData pubKeyEnc) continue;
                            var secretKey = secretKeyBundle.GetSecretKey(pubKeyEnc.KeyId);
                            
                            if (secretKey != null)
                            {
                                try
                                {
                                    // A wrong passphrase makes ExtractPrivateKey throw. The method
                                    // then returns at once and does not try any later entry that
                                    // also matches.
                                    privateKey = secretKey.ExtractPrivateKey((passphrase ?? "").ToCharArray());
                                    publicKeyEncryptedData = pubKeyEnc;
                                    output.UsedKeyOrCertInfo = String.Format("OpenPGP Secret Key: 0x{0:X16} ({1})", 
                                        secretKey.KeyId, 
                                        secretKey.UserIds.Cast<String>().FirstOrDefault() ?? "No User ID");
                                    break;
                                }
                                catch (Exception unlockEx)
                                {
                                    output.ErrorMessage = "Failed to unlock private key. Check if the passphrase is correct: " + unlockEx.Message;
                                    return output;
                                }
                            }
                        }

                        // Reached when no recipient key is in the keyring, or when the list holds
                        // only passphrase entries, in which case requiredKeys is an empty string.
                        if (privateKey == null)
                        {
                            var requiredKeys = String.Join(", ", output.RecipientKeyIds);
                            output.ErrorMessage = "Matching private key not found in the provided keyring. This message was encrypted for Key ID(s): " + requiredKeys + ".";
                            return output;
                        }

                        // Decrypt data
                        using (var dataStream = publicKeyEncryptedData.GetDataStream(privateKey))
                        {
                            // The decrypted stream is parsed as an optional compression layer,
                            // unwrapped once, followed by either literal data or a signature list
                            // and then literal data.
                            var plainFactory = new PgpObjectFactory(dataStream);
                            var plainObj = plainFactory.NextPgpObject();

                            if (plainObj is PgpCompressedData compressedData)
                            {
                                plainFactory = new PgpObjectFactory(compressedData.GetDataStream());
                                plainObj = plainFactory.NextPgpObject();
                            }

                            if (plainObj is PgpLiteralData literalData)
                            {
                                using (var literalMemory = new MemoryStream())
                                {
                                    using (var plainInput = literalData.GetInputStream())
                                    {
                                        // The plaintext is read to the end before the integrity
                                        // check. A failed check returns with Success still false,
                                        // so no decrypted text is published.
                                        Org.BouncyCastle.Utilities.IO.Streams.PipeAll(plainInput, literalMemory);
                                        if (!IntegrityHolds(publicKeyEncryptedData, output)) return output;
                                        // The literal bytes are always decoded as UTF-8, whatever
                                        // text format the literal packet declares.
                                        var decryptedText = Encoding.UTF8.GetString(literalMemory.ToArray());

                                        // Text counts as HTML if "<html" or "<body" appears
                                        // anywhere. The plain version replaces each tag with a
                                        // space and leaves entities as they are.
                                        if (decryptedText.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0
                                            || decryptedText.IndexOf("<body", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            output.DecryptedHtml = decryptedText;
                                            output.DecryptedText = System.Text.RegularExpressions.Regex.Replace(decryptedText, @"<[^>]+>", " ").Trim();
                                        }
                                        else
                                        {
                                            output.DecryptedText = decryptedText;
                                        }

                                        output.Success = true;
                                        return output;
                                    }
                                }
                            }
                            else if (plainObj is PgpOnePassSignatureList || plainObj is PgpSignatureList)
                            {
                                // Outer Signed Encrypted (Sign-then-Encrypt)
                                var literal = plainFactory.NextPgpObject() as PgpLiteralData;
                                // The signature packets are not verified; only the literal data
                                // that follows them is read. Any other next object falls through
                                // to the unsupported-format error.
                                if (literal != null)
                                {
                                    using (var literalMemory = new MemoryStream())
                                    {
                                        using (var plainInput = literal.GetInputStream())
                                        {
                                            Org.BouncyCastle.Utilities.IO.Streams.PipeAll(plainInput, literalMemory);
                                            if (!IntegrityHolds(publicKeyEncryptedData, output)) return output;
                                            output.DecryptedText = Encoding.UTF8.GetString(literalMemory.ToArray());
                                            output.Success = true;
                                            return output;
                                        }
                                    }
                                }
                            }

                            // Reached for any other first object, or for a signature list that is
                            // not followed by literal data.
                            output.ErrorMessage = "Decryption succeeded but unsupported payload format encountered: " + (plainObj?.GetType().Name ?? "null");
                            return output;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from armor decoding, keyring parsing, GetDataStream or stream reads end
                // up here with the library's message attached.
                output.ErrorMessage = "OpenPGP decryption failed: " + ex.Message;
                return output;
            }
        }

        /// <summary>
        /// Checks the modification detection code of integrity-protected data once its plaintext
        /// has been read; a mismatch means the ciphertext was altered and fails the decryption.
        /// </summary>
        private static Boolean IntegrityHolds(PgpPublicKeyEncryptedData data, DecryptionResult output)
        {
            // Data without integrity protection passes unchecked; otherwise Verify compares the
            // modification detection code with the plaintext just read.
            if (!data.IsIntegrityProtected() || data.Verify())
                return true;
            output.ErrorMessage = "OpenPGP decryption failed: the integrity check failed, the message has been modified.";
            return false;
        }
    }
}
