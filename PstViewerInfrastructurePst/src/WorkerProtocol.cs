/*
 * Frames traffic with the PST worker. The request travels as base64 of DataContract JSON so it
 * fits on one line, and each reply is a line of FramePrefix followed by JSON. Lines without the
 * prefix, or whose JSON fails to parse, make TryDeserializeMessage return false rather than throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using PstViewer.Contracts;

namespace PstViewer.Infrastructure.Pst
{
    public static class WorkerProtocol
    {
        /// <summary>
        /// Matched ordinally and case-sensitively at the very start of a line.
        /// </summary>
        public const string FramePrefix = "PSTVIEWER/1 ";

        public static string SerializeMessage(WorkerMessage message) => FramePrefix + Serialize(message);
        public static string SerializeRequest(IndexStoreRequest request) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Serialize(request)));
        public static IndexStoreRequest DeserializeRequest(string value)
        {
            // The input is trimmed and leading U+FEFF characters are removed; repeated leading
            // copies of each marker string are then stripped too.
            var base64 = (value ?? string.Empty).Trim().TrimStart('\uFEFF');
            foreach (var marker in new[] { "Ã¯Â»Â¿", "ï»¿" })
            {
                while (base64.StartsWith(marker, StringComparison.Ordinal))
                {
                    base64 = base64.Substring(marker.Length);
                }
            }

            // Every character outside the base64 alphabet is dropped, so stray whitespace or line
            // breaks can't reach FromBase64String; a truncated payload still throws
            // FormatException.
            base64 = new string(base64.Where(IsBase64Character).ToArray());
            return Deserialize<IndexStoreRequest>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        }

        private static bool IsBase64Character(char value) =>
            value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/' or '=';

        public static bool TryDeserializeMessage(string? line, out WorkerMessage? message)
        {
            message = null;
            if (string.IsNullOrEmpty(line) || !line.StartsWith(FramePrefix, StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                message = Deserialize<WorkerMessage>(line.Substring(FramePrefix.Length));
                return true;
            }
            catch
            {
                message = null;
                return false;
            }
        }

        /// <summary>
        /// A new serializer is built for each call, and its UTF-8 output is returned as a string.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using var stream = new MemoryStream();
            serializer.WriteObject(stream, value);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T Deserialize<T>(string json)
        {
            // Blank JSON throws InvalidDataException; malformed JSON throws from ReadObject.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidDataException("The PST worker returned an empty message.");
            }

            var serializer = new DataContractJsonSerializer(typeof(T));
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return (T)serializer.ReadObject(stream);
        }
    }
}
