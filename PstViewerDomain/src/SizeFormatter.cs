/*
 * Formats a byte count as a short readable size using 1024-based units up to TB.
 */
namespace PstViewer.Domain
{
    public static class SizeFormatter
    {
        public static string Format(long bytes)
        {
            if (bytes <= 0) return "0 B";
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double size = bytes;
            // Divides by 1024 until the value is below 1024 or TB is reached: 1536 gives 1.5 KB,
            // and values above 1024 TB stay in TB.
            while (size >= 1024 && i < suffix.Length - 1)
            {
                size /= 1024;
                i++;
            }
            return $"{size:0.##} {suffix[i]}";
        }
        public static string FormatBytes(long bytes) => Format(bytes);
    }
}
