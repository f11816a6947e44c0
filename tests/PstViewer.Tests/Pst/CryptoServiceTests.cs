/*
 * Builds real S/MIME and OpenPGP material in memory and feeds it to SmimeCryptoService and
 * OpenPgpCryptoService to check each verification status and decryption outcome. The S/MIME tests
 * make a fresh self-signed RSA certificate per test and wrap content with SignedCms or
 * EnvelopedCms. The OpenPGP tests share one lazily generated key ring with a signing primary key
 * and an encryption subkey, and helpers clear-sign, encrypt and armor text with it; a second ring
 * generated under another identity serves as an unrelated key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using PstViewer.Domain;
using PstViewer.Infrastructure.Pst;
using Xunit;

namespace PstViewer.Tests.Pst
{
    public sealed class SmimeCryptoServiceTests
    {
        private static X509Certificate2 SelfSigned(string name)
        {
            using var rsa = RSA.Create(2048);
            // The subject carries both a CN and an email attribute; the CN is what the verifier
            // reports as signer name.
            var request = new CertificateRequest("CN=" + name + ", E=" + name.ToLowerInvariant() + "@example.com", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Starting validity a day back keeps the certificate from being not yet valid when
            // clocks differ slightly.
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        private static byte[] Sign(X509Certificate2 cert, string content)
        {
            // The content is embedded rather than detached, so the encoded blob carries the signed
            // text that the verifier returns as payload.
            var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(content)));
            cms.ComputeSignature(new CmsSigner(cert));
            return cms.Encode();
        }

        [Fact]
        public void Verifies_an_intact_signature_and_names_the_untrusted_signer()
        {
            using var cert = SelfSigned("Alice");
            var result = SmimeCryptoService.VerifySignature(Sign(cert, "Signed body"));

            // The signature checks out; a self-signed signer has no trusted chain, so it is not "valid".
            Assert.True(result.IsVerified);
            Assert.False(result.IsValid);
            Assert.Equal(SignatureVerificationStatus.Invalid, result.Status);
            Assert.Contains("intact, but the signer certificate could not be validated", result.StatusMessage);
            Assert.Equal("Alice", result.SignerName);
            Assert.Equal("Signed body", result.VerifiedPayload);
        }

        [Fact]
        public void Tampered_empty_and_garbage_signatures_get_their_own_statuses()
        {
            using var cert = SelfSigned("Alice");
            byte[] signed = Sign(cert, "Signed body");
            // Finds the embedded content inside the encoded CMS and flips bit 0x20 of its first
            // byte, turning 'S' (0x53) into 's' (0x73), so the structure still parses but the
            // digest no longer matches.
            int at = signed.AsSpan().IndexOf(Encoding.UTF8.GetBytes("Signed body"));
            signed[at] ^= 0x20;

            var tampered = SmimeCryptoService.VerifySignature(signed);
            Assert.Equal(SignatureVerificationStatus.Invalid, tampered.Status);
            Assert.StartsWith("Digital signature verification failed", tampered.StatusMessage);
            // Empty input counts as not signed, while bytes that do not parse as CMS give Error.
            Assert.Equal(SignatureVerificationStatus.NotSigned, SmimeCryptoService.VerifySignature(Array.Empty<byte>()).Status);
            Assert.Equal(SignatureVerificationStatus.Error, SmimeCryptoService.VerifySignature(new byte[] { 1, 2, 3 }).Status);
        }

        [Fact]
        public void Decrypts_an_enveloped_message_with_the_recipient_certificate()
        {
            using var cert = SelfSigned("Bob");
            // The content is a small MIME entity, so after decryption the service can take a
            // Subject header and a text body out of it.
            var envelope = new EnvelopedCms(new ContentInfo(Encoding.UTF8.GetBytes("Content-Type: text/plain\r\nSubject: Secret plan\r\n\r\nMeet at noon.")));
            envelope.Encrypt(new CmsRecipient(cert));

            var result = SmimeCryptoService.DecryptEnveloped(envelope.Encode(), cert);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("Secret plan", result.DecryptedSubject);
            Assert.Equal("Meet at noon.", result.DecryptedText);
            // One recipient was added, so exactly one recipient key identifier is reported.
            Assert.Single(result.RecipientKeyIds);

            // Plain text with no headers: the whole text, blank line included, must come back as
            // the body instead of being split at the blank line.
            var paragraphs = new EnvelopedCms(new ContentInfo(Encoding.UTF8.GetBytes("Hello Bob,\r\n\r\nMeet at noon.")));
            paragraphs.Encrypt(new CmsRecipient(cert));
            Assert.Equal("Hello Bob,\r\n\r\nMeet at noon.", SmimeCryptoService.DecryptEnveloped(paragraphs.Encode(), cert).DecryptedText);

            // Re-exporting as a bare certificate drops the private key, so decryption must be
            // refused with this exact message.
            using var publicOnly = X509CertificateLoader.LoadCertificate(cert.Export(X509ContentType.Cert));
            var refused = SmimeCryptoService.DecryptEnveloped(envelope.Encode(), publicOnly);
            Assert.False(refused.Success);
            Assert.Equal("The selected certificate does not contain a private key.", refused.ErrorMessage);
        }
    }

    public sealed class OpenPgpCryptoServiceTests
    {
        private const string Passphrase = "correct horse";
        /// <summary>
        /// RSA key generation is slow, so one ring is made on first use and shared by every test in
        /// the class.
        /// </summary>
        private static readonly Lazy<PgpSecretKeyRing> Key = new Lazy<PgpSecretKeyRing>(() => NewKey("Alice <alice@example.com>"));

        private static PgpSecretKeyRing NewKey(string identity)
        {
            var generator = new RsaKeyPairGenerator();
            // Public exponent 65537, a 2048-bit modulus and certainty 12 for the prime tests.
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), 2048, 12));
            var signing = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, generator.GenerateKeyPair(), DateTime.UtcNow);
            var encryption = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, generator.GenerateKeyPair(), DateTime.UtcNow);
            // The primary key gets a positive certification for the identity, and the secret parts
            // are locked with AES-256 under the passphrase; true selects SHA-1 protection of the
            // secret key data.
            var rings = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, signing, identity, SymmetricKeyAlgorithmTag.Aes256,
                Passphrase.ToCharArray(), true, null, null, new SecureRandom());
            // The second key pair becomes a subkey, which the Encrypt helper picks as the last
            // secret key in the ring.
            rings.AddSubKey(encryption);
            return rings.GenerateSecretKeyRing();
        }

        private static Stream PublicRing(PgpSecretKeyRing ring) =>
            new MemoryStream(ring.GetSecretKeys().Cast<PgpSecretKey>().SelectMany(k => k.PublicKey.GetEncoded()).ToArray());

        private static string Armor(Action<Stream> write, string header = null)
        {
            var buffer = new MemoryStream();
            using (var armor = new ArmoredOutputStream(buffer))
            {
                // Setting Version to null drops that armor header line.
                armor.SetHeader("Version", null);
                write(armor);
            }
            // The optional header goes before the armor block; ClearSign uses it for the
            // signed-message header and the cleartext.
            return (header ?? "") + Encoding.ASCII.GetString(buffer.ToArray());
        }

        /// <summary>Signs as RFC 4880 section 7 says: trailing whitespace is not hashed, lines that begin with '-' are dash-escaped.</summary>
        private static string ClearSign(string text)
        {
            // Hashing joins CRLF lines after trimming trailing spaces and tabs, while the shown
            // text dash-escapes lines starting with '-'; for example "-- " is hashed as "--" and
            // shown as "- -- ".
            var lines = text.Split('\n');
            var signer = new PgpSignatureGenerator(PublicKeyAlgorithmTag.RsaGeneral, HashAlgorithmTag.Sha256);
            // CanonicalTextDocument makes the verifier hash the text with CRLF line endings,
            // matching the join below.
            signer.InitSign(PgpSignature.CanonicalTextDocument, Key.Value.GetSecretKey().ExtractPrivateKey(Passphrase.ToCharArray()));
            signer.Update(Encoding.UTF8.GetBytes(string.Join("\r\n", lines.Select(l => l.TrimEnd(' ', '\t')))));
            return Armor(s => signer.Generate().Encode(s), "-----BEGIN PGP SIGNED MESSAGE-----\r\nHash: SHA256\r\n\r\n"
                + string.Join("\r\n", lines.Select(l => l.StartsWith('-') ? "- " + l : l)) + "\r\n");
        }

        [Fact]
        public void Verifies_a_clear_signed_text_with_the_public_key()
        {
            // The text has a separator line starting with '-' with a trailing space, so the
            // verifier must undo dash-escaping and trim trailing whitespace to match the hash.
            var result = OpenPgpCryptoService.VerifyInlineSignature(ClearSign("Hello\nWorld\n-- \nAlice"), PublicRing(Key.Value));

            Assert.True(SignatureVerificationStatus.Valid == result.Status, result.StatusMessage);
            Assert.True(result.IsValid);
            Assert.Equal("Alice <alice@example.com>", result.SignerName);
            Assert.Equal("OpenPGP (Hash: SHA256)", result.Algorithm);
        }

        [Fact]
        public void Altered_text_missing_key_and_unsigned_text_get_their_own_statuses()
        {
            string signed = ClearSign("Hello\nWorld");
            Assert.Equal(SignatureVerificationStatus.Invalid,
                OpenPgpCryptoService.VerifyInlineSignature(signed.Replace("World", "Earth"), PublicRing(Key.Value)).Status);
            // No key ring, a ring without the signer's key, and text with no signature block each
            // map to their own status.
            Assert.Equal(SignatureVerificationStatus.PublicKeyMissing, OpenPgpCryptoService.VerifyInlineSignature(signed).Status);
            Assert.Equal(SignatureVerificationStatus.SignerKeyNotFound,
                OpenPgpCryptoService.VerifyInlineSignature(signed, PublicRing(NewKey("Mallory <m@example.com>"))).Status);
            Assert.Equal(SignatureVerificationStatus.NotSigned, OpenPgpCryptoService.VerifyInlineSignature("just text").Status);
        }

        private static string Encrypt(string text, Action<byte[]> alter = null)
        {
            // Last() picks the subkey added after the primary key, the one meant for encryption.
            PgpPublicKey encryptionKey = Key.Value.GetSecretKeys().Cast<PgpSecretKey>().Last().PublicKey;
            var binary = new MemoryStream();
            // true adds an integrity-protection packet, which the tamper check in the decryption
            // test relies on.
            var encrypted = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
            encrypted.AddMethod(encryptionKey);
            byte[] plain = Encoding.UTF8.GetBytes(text);
            // The literal stream is disposed before the cipher stream, which closes the packets in
            // order before the bytes are copied out.
            using (Stream cipher = encrypted.Open(binary, new byte[4096]))
            using (Stream literal = new PgpLiteralDataGenerator().Open(cipher, PgpLiteralData.Binary, "msg.txt", plain.Length, DateTime.UtcNow))
                literal.Write(plain, 0, plain.Length);
            byte[] bytes = binary.ToArray();
            // Lets a caller change the binary packets before armoring, so a test can corrupt the
            // ciphertext.
            alter?.Invoke(bytes);
            return Armor(s => s.Write(bytes, 0, bytes.Length));
        }

        [Fact]
        public void Decrypts_an_armored_message_with_the_secret_key_and_passphrase()
        {
            string armored = Encrypt("Meet at noon.");

            var result = OpenPgpCryptoService.DecryptArmored(armored, new MemoryStream(Key.Value.GetEncoded()), Passphrase);
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("Meet at noon.", result.DecryptedText);

            // A wrong passphrase fails when the secret key is unlocked, before any decryption.
            var wrong = OpenPgpCryptoService.DecryptArmored(armored, new MemoryStream(Key.Value.GetEncoded()), "wrong");
            Assert.False(wrong.Success);
            Assert.StartsWith("Failed to unlock private key", wrong.ErrorMessage);

            // A byte changed inside the literal data, 100 bytes before the end (the last 22 are the MDC).
            var tampered = OpenPgpCryptoService.DecryptArmored(Encrypt(new string('x', 200), b => b[b.Length - 100] ^= 1),
                new MemoryStream(Key.Value.GetEncoded()), Passphrase);
            // The failure must come from the integrity check, not from a parse error.
            Assert.False(tampered.Success);
            Assert.Contains("integrity check failed", tampered.ErrorMessage);
        }
    }
}
