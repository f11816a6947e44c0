/*
 * Checks PstFormatDetector and MailTextDecoder on hand-made inputs. The detector tests write a
 * 1024-byte header with a chosen magic, version byte and encryption byte into a temp file and
 * compare the detected generation, support flag and encryption method; the decoder tests feed byte
 * arrays and strings that need charset guessing or mojibake repair.
 */
using System.IO;
using System.Text;
using PstViewer.Infrastructure.Pst;
using Xunit;

namespace PstViewer.Tests.Pst
{
    public sealed class PstFormatDetectorTests
    {
        [Theory]
        [InlineData("!BDN", 23, 0x201, 0, PstFormatGeneration.UnicodeOutlook2003To2010, PstEncryptionMethod.None, true)]
        [InlineData("!BDO", 23, 0x201, 2, PstFormatGeneration.UnicodeOutlook2003To2010, PstEncryptionMethod.HighCyclic, true)]
        [InlineData("!BDN", 14, 0x1CD, 1, PstFormatGeneration.AnsiOutlook97To2002, PstEncryptionMethod.Compressible, true)]
        [InlineData("!BDN", 36, 0x201, 9, PstFormatGeneration.Unicode4KOutlook2013To365, (PstEncryptionMethod)255, true)]
        [InlineData("!BDN", 99, 0x201, 0, PstFormatGeneration.Unknown, PstEncryptionMethod.None, false)]
        [InlineData("PK\u0003\u0004", 23, 0x201, 0, PstFormatGeneration.Unknown, PstEncryptionMethod.None, false)]
        public void Classifies_the_header(string magic, int version, int cryptOffset, byte crypt, PstFormatGeneration generation, PstEncryptionMethod encryption, bool supported)
        {
            using var temp = new TempFolder();
            var header = new byte[1024];
            Encoding.ASCII.GetBytes(magic).CopyTo(header, 0);
            // The version goes at offset 0x0A, while the encryption byte's offset comes from the
            // case: 0x1CD for the version-14 case and 0x201 for the rest.
            header[0x0A] = (byte)version;
            header[cryptOffset] = crypt;
            string path = Path.Combine(temp.Path, "x.pst");
            File.WriteAllBytes(path, header);

            var info = PstFormatDetector.Detect(path);

            Assert.Equal(generation, info.Generation);
            Assert.Equal(supported, info.IsSupported);
            // Encryption is compared only for supported files; a byte with no named method, such
            // as 9, is expected back as the value 255.
            if (supported) Assert.Equal(encryption, info.Encryption);
        }

        [Fact]
        public void A_missing_or_tiny_file_is_not_supported()
        {
            using var temp = new TempFolder();
            Assert.Equal("File not found", PstFormatDetector.Detect(Path.Combine(temp.Path, "none.pst")).DisplayName);
            // Four bytes of magic alone are too short a header to classify.
            var tiny = PstFormatDetector.Detect(temp.File("tiny.pst", "!BDN"));
            Assert.False(tiny.IsSupported);
            Assert.StartsWith("File too small", tiny.DisplayName);
        }
    }

    public sealed class MailTextDecoderTests
    {
        /// <summary>
        /// Registers the code-page encodings so Windows-1252 is available on .NET Core.
        /// </summary>
        static MailTextDecoderTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        /// <summary>
        /// For example C3 83 C2 A9 decodes as UTF-8 to "Ã©", which is the UTF-8 for é misread as
        /// Windows-1252, so the decoder folds it back to é.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x43, 0x61, 0x66, 0xC3, 0xA9 }, "Café")]          // valid UTF-8
        [InlineData(new byte[] { 0x43, 0x61, 0x66, 0xE9 }, "Café")]                // not UTF-8: Windows-1252
        [InlineData(new byte[] { 0xFF, 0xFE, 0x43, 0, 0xE9, 0 }, "\uFEFFCé")]      // UTF-16 byte-order mark wins
        [InlineData(new byte[] { 0x43, 0x61, 0x66, 0xC3, 0x83, 0xC2, 0xA9 }, "Café")] // double-encoded UTF-8 is repaired
        public void Decode_picks_the_cleanest_candidate(byte[] bytes, string expected)
        {
            Assert.Equal(expected, MailTextDecoder.Decode(bytes, null, null));
        }

        [Fact]
        public void Repairs_mojibake_and_finds_html_charsets()
        {
            Assert.True(MailTextDecoder.LooksMojibaked("CafÃ©"));
            Assert.Equal("Café", MailTextDecoder.RepairIfSafe("CafÃ©"));
            // A lone Ã with no matching follower is left as it is, not "repaired".
            Assert.Equal("Ã plain", MailTextDecoder.RepairIfSafe("Ã plain"));
            // With no bytes, the text given as third argument is used and repaired too.
            Assert.Equal("Café", MailTextDecoder.Decode(null, null, "CafÃ©"));
            Assert.Equal("iso-8859-2", MailTextDecoder.FindHtmlCharset(Encoding.ASCII.GetBytes("<meta charset=\"iso-8859-2\">"), null));
            Assert.Null(MailTextDecoder.FindHtmlCharset(Encoding.ASCII.GetBytes("<p>no charset</p>"), null));
        }
    }
}
