/*
 * Reads the start of an Outlook data file to work out its header generation and block encoding,
 * and returns the result as a PstFormatInfo. Detect is the only entry point. It checks that the
 * file exists and is large enough, then matches the four-byte signature. Next it reads the version
 * words at fixed offsets and the encoding byte, whose position depends on the version. Finally it
 * maps the version to a generation, display strings and a default code page. Failures end in an
 * info object with IsSupported false, never an exception, and MatchBytes does the signature
 * comparison.
 */
using System;
using System.IO;

namespace PstViewer.Infrastructure.Pst
{
    /// <summary>
    /// Unknown is the first member, so a PstFormatInfo whose Generation was never assigned reads as
    /// Unknown.
    /// </summary>
    public enum PstFormatGeneration
    {
        Unknown,
        AnsiOutlook97To2002,
        UnicodeOutlook2003To2010,
        Unicode4KOutlook2013To365
    }

    /// <summary>
    /// Result object filled by Detect; every property is settable so Detect can fill it in stages
    /// and return early with whatever was gathered so far.
    /// </summary>
    public sealed class PstFormatInfo
    {
        public PstFormatGeneration Generation { get; set; }
        public string DisplayName { get; set; }
        public string VersionDetails { get; set; }
        public ushort VersionNumber { get; set; }    // wVer
        public ushort ClientVersion { get; set; }    // wVerClient
        public PstEncryptionMethod Encryption { get; set; }
        public string EncryptionDisplayName { get; set; }

        // Derived properties
        public bool IsAnsi => Generation == PstFormatGeneration.AnsiOutlook97To2002;
        /// <summary>
        /// Both flags derive only from Generation, so an Unknown file reports false for IsAnsi and
        /// IsUnicode alike.
        /// </summary>
        public bool IsUnicode => Generation == PstFormatGeneration.UnicodeOutlook2003To2010 || Generation == PstFormatGeneration.Unicode4KOutlook2013To365;
        public bool Is4KPages => Generation == PstFormatGeneration.Unicode4KOutlook2013To365;
        /// <summary>
        /// Unknown files also get 512 here, because Is4KPages is false for them.
        /// </summary>
        public int PageBlockSize => Is4KPages ? 4096 : 512;

        /// <summary>
        /// Detect overwrites this only for recognised versions; rejected or failed files keep 1252.
        /// </summary>
        public int DefaultCodePage { get; set; } = 1252; // default for ANSI, 1200 for Unicode

        public string FilePath { get; set; }
        public long FileSizeBytes { get; set; }

        /// <summary>
        /// Starts as true, which is why every rejecting path in Detect sets it to false explicitly.
        /// </summary>
        public bool IsSupported { get; set; } = true;
    }

    public static class PstFormatDetector
    {
        // Microsoft PST signature bytes: 0x21 0x42 0x44 0x4E ('!', 'B', 'D', 'N')
        private static readonly byte[] PstMagic = new byte[] { 0x21, 0x42, 0x44, 0x4E };
        // Microsoft OST signature bytes: 0x21 0x42 0x44 0x4F ('!', 'B', 'D', 'O')
        private static readonly byte[] OstMagic = new byte[] { 0x21, 0x42, 0x44, 0x4F };

        /// <summary>
        /// Examines PST header to classify exactly which generation (Outlook 97-2002 ANSI vs Outlook 2003-365 Unicode).
        /// Header fields read:
        ///   offset 0x00..0x03: dwMagic = "!BDN" for PST or "!BDO" for OST
        ///   offset 0x08..0x09: wMagicClient
        ///   offset 0x0A..0x0B: wVer (ANSI: 14 / 15; Unicode: 23; Unicode 4K: 36 / 37)
        ///   offset 0x0C..0x0D: wVerClient
        ///   offset 0x0E:       bPlatformCreate
        ///   offset 0x0F:       bPlatformAccess
        ///   bCryptMethod:      ANSI at 0x1CD, Unicode at 0x201
        /// </summary>
        public static PstFormatInfo Detect(string filePath)
        {
            // A blank or missing path returns at once without opening anything, so FileSizeBytes
            // stays 0.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return new PstFormatInfo
                {
                    Generation = PstFormatGeneration.Unknown,
                    DisplayName = "File not found",
                    IsSupported = false,
                    FilePath = filePath
                };
            }

            // Path and size are recorded before the stream opens, so they survive into every later
            // early return and the catch block.
            var info = new PstFormatInfo
            {
                FilePath = filePath,
                FileSizeBytes = new FileInfo(filePath).Length
            };

            // Any exception while opening or reading lands in the catch below instead of escaping
            // to the caller.
            try
            {
                // FileShare.ReadWrite allows the file to be opened while another process holds it
                // open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(fs))
                {
                    if (fs.Length < 512)
                    {
                        info.Generation = PstFormatGeneration.Unknown;
                        info.DisplayName = "File too small (< 512 bytes) to be a valid Outlook PST";
                        info.IsSupported = false;
                        return info;
                    }

                    // 1. Check container magic
                    byte[] magic = reader.ReadBytes(4);
                    // With at least 512 bytes present, ReadBytes(4) returns exactly four bytes, so
                    // MatchBytes never sees a short array here.
                    bool isPst = MatchBytes(magic, PstMagic);
                    bool isOst = MatchBytes(magic, OstMagic);

                    // PST and OST are only used to reject other files; both continue along the
                    // same path and the distinction is not stored.
                    if (!isPst && !isOst)
                    {
                        info.Generation = PstFormatGeneration.Unknown;
                        info.DisplayName = "Unknown file header (not a standard PST/OST container)";
                        info.IsSupported = false;
                        return info;
                    }

                    // 2. Read wVer and wVerClient
                    fs.Seek(8, SeekOrigin.Begin);
                    // The wMagicClient value is discarded; the read only advances the position to
                    // 0x0A.
                    reader.ReadUInt16(); // wMagicClient at 0x08
                    // BinaryReader decodes little-endian, matching the on-disk word order.
                    ushort wVer = reader.ReadUInt16();       // offset 0x0A
                    info.VersionNumber = wVer;
                    ushort wVerClient = reader.ReadUInt16(); // offset 0x0C
                    info.ClientVersion = wVerClient;

                    // 3. Read bCryptMethod (ANSI at 0x1CD, Unicode at 0x201)
                    reader.ReadByte(); // bPlatformCreate at 0x0E
                    reader.ReadByte(); // bPlatformAccess at 0x0F

                    PstEncryptionMethod enc = PstEncryptionMethod.None;
                    // Only wVer 14 or 15 uses 0x1CD; every other value, including unrecognised
                    // versions, uses 0x201 (513). For example, wVer 23 reads offset 513.
                    long cryptOffset = (wVer == 14 || wVer == 15) ? 0x1CD : 0x201;
                    // A file that passed the 512-byte check can still be too short: a 512-byte
                    // file with wVer 23 fails 512 > 513, so enc stays None without any read.
                    if (fs.Length > cryptOffset)
                    {
                        fs.Seek(cryptOffset, SeekOrigin.Begin);
                        byte cryptByte = reader.ReadByte();
                        // Byte 2 gives HighCyclic, 1 gives Compressible, 0 gives None, and any
                        // other value gives Unknown.
                        enc = cryptByte == 2 ? PstEncryptionMethod.HighCyclic :
                              cryptByte == 1 ? PstEncryptionMethod.Compressible :
                              cryptByte == 0 ? PstEncryptionMethod.None : PstEncryptionMethod.Unknown;
                    }
                    info.Encryption = enc;
                    // The label follows enc, so a skipped read above is shown as "None
                    // (Unencrypted)".
                    info.EncryptionDisplayName = enc == PstEncryptionMethod.HighCyclic ? "High Encryption (Cyclic Caesar)" :
                                                 enc == PstEncryptionMethod.Compressible ? "Compressible (Byte Permutation)" :
                                                 enc == PstEncryptionMethod.None ? "None (Unencrypted)" : "Custom / Unknown";

                    // 4. Classify generation based on wVer
                    switch (wVer)
                    {
                        // Versions 14 and 15 share one classification; the wVer value itself is
                        // still kept in VersionNumber and VersionDetails.
                        case 14:
                        case 15:
                            info.Generation = PstFormatGeneration.AnsiOutlook97To2002;
                            info.DisplayName = "Outlook 97-2002 ANSI PST (32-bit B-tree)";
                            info.VersionDetails = $"ANSI Generation (wVer {wVer}, Client {wVerClient}, 512B pages, max 2GB)";
                            info.DefaultCodePage = 1252; // Windows-1252 default
                            info.IsSupported = true;
                            break;

                        case 23:
                            info.Generation = PstFormatGeneration.UnicodeOutlook2003To2010;
                            info.DisplayName = "Outlook 2003-2010 Unicode PST (64-bit B-tree)";
                            info.VersionDetails = $"Unicode Standard (wVer {wVer}, Client {wVerClient}, 512B pages, UTF-16LE)";
                            info.DefaultCodePage = 1200; // UTF-16LE default
                            info.IsSupported = true;
                            break;

                        // Versions 36 and 37 are the only ones that make Is4KPages true and
                        // PageBlockSize 4096.
                        case 36:
                        case 37:
                            info.Generation = PstFormatGeneration.Unicode4KOutlook2013To365;
                            info.DisplayName = "Outlook 2013-365 Unicode 4K PST (64-bit 4KB pages)";
                            info.VersionDetails = $"Unicode 4K Generation (wVer {wVer}, Client {wVerClient}, 4096B pages, UTF-16LE)";
                            info.DefaultCodePage = 1200;
                            info.IsSupported = true;
                            break;

                        // Encryption fields are already filled for an unrecognised version, while
                        // DefaultCodePage keeps its 1252 default.
                        default:
                            info.Generation = PstFormatGeneration.Unknown;
                            info.DisplayName = $"Unsupported or unknown Outlook PST version {wVer}";
                            info.VersionDetails = $"The PST header is valid, but version {wVer} is not in the verified compatibility list.";
                            info.IsSupported = false;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Fields set before the failure, such as version numbers or encryption, are left
                // as they were.
                info.Generation = PstFormatGeneration.Unknown;
                info.DisplayName = "Header inspection error: " + ex.Message;
                info.IsSupported = false;
            }

            return info;
        }

        /// <summary>
        /// Returns true when bytes begins with prefix; extra trailing bytes are ignored, and a null
        /// or shorter array gives false.
        /// </summary>
        private static bool MatchBytes(byte[] bytes, byte[] prefix)
        {
            if (bytes == null || prefix == null || bytes.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (bytes[i] != prefix[i]) return false;
            }
            return true;
        }
    }
}
