// Stand-in for the XstReader library: own minimal Unicode PST reader written from [MS-PST]; not the original library.
// This file: the compressed-RTF decoder of [MS-OXRTFCP] (PidTagRtfCompressed).
using System;
using System.IO;
using System.Text;

namespace XstReader.Common
{
    internal static class RtfDecompressor
    {
        private const uint Compressed = 0x75465A4C, Uncompressed = 0x414C454D;

        private const string InitialDictionary =
            "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier" +
            "{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx";

        /// <summary>Decompresses an RTF stream (header COMPSIZE, RAWSIZE, COMPTYPE, CRC). The CRC is not checked.</summary>
        internal static MemoryStream Decompress(byte[] data, bool enforceCrc)
        {
            if (data is null || data.Length < 16) throw new InvalidDataException("The compressed RTF is shorter than its header.");
            int compSize = BitConverter.ToInt32(data, 0), rawSize = BitConverter.ToInt32(data, 4);
            uint type = BitConverter.ToUInt32(data, 8);
            int end = Math.Min(data.Length, compSize + 4);
            if (type == Uncompressed) return new MemoryStream(data, 16, Math.Max(0, Math.Min(rawSize, data.Length - 16)));
            if (type != Compressed) throw new InvalidDataException("Unknown compressed RTF type 0x" + type.ToString("X8") + ".");

            var dictionary = new byte[4096];
            int write = Encoding.ASCII.GetBytes(InitialDictionary, 0, InitialDictionary.Length, dictionary, 0);
            var output = new MemoryStream(Math.Max(0, rawSize));
            int pos = 16;
            while (pos < end)
            {
                int control = data[pos++];
                for (int bit = 0; bit < 8 && pos < end; bit++, control >>= 1)
                {
                    if ((control & 1) == 0)
                    {
                        byte literal = data[pos++];
                        output.WriteByte(literal);
                        dictionary[write] = literal;
                        write = (write + 1) & 0xFFF;
                        continue;
                    }
                    if (pos + 1 >= end) return Finish(output);
                    int reference = (data[pos] << 8) | data[pos + 1];
                    pos += 2;
                    int offset = reference >> 4, length = (reference & 0xF) + 2;
                    if (offset == write) return Finish(output);
                    for (int i = 0; i < length; i++)
                    {
                        byte value = dictionary[(offset + i) & 0xFFF];
                        output.WriteByte(value);
                        dictionary[write] = value;
                        write = (write + 1) & 0xFFF;
                    }
                }
            }
            return Finish(output);
        }

        private static MemoryStream Finish(MemoryStream output)
        {
            output.Position = 0;
            return output;
        }
    }
}
