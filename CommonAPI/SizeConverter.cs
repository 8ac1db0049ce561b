/*
 * Formats a byte count in steps of 1024 up to PB with at most two decimals; 1536 gives "1.5 KB"
 * and 500 gives "500 B".
 */
namespace CommonAPI
{
    public static class SizeConverter
    {
        public static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB", "PB" };
            double len = bytes;
            int order = 0;

            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }

            return $"{len:0.##} {sizes[order]}";
        }
    }
}
