using System;
using System.IO;

namespace CommonAPI
{
    public class LongPathHandler
    {
        private const string LongPathPrefix = @"\\?\";

        /// <summary>
        /// Adds \\?\ prefix through EnsureLongPath if path length > 260
        /// </summary>
        public void HandleLongFilePath(ref string path)
        {
            try
            {
                // EnsureLongPath leaves relative and already-prefixed paths as they are.
                if (path.Length > 260)
                {
                    path = EnsureLongPath(path);
                }
            }
            catch (Exception ex){}
        }

        /// <summary>
        /// Adds \\?\ prefix through EnsureLongPath if folder path length > 260
        /// </summary>
        public void HandleLongFolderPath(ref string path)
        {
            try
            {
                if (path.Length > 260)
                {
                    path = EnsureLongPath(path);
                }
            }
            catch (Exception ex){}
        }

        /// <summary>
        /// Returns the same path but with \\?\ added if needed.
        /// </summary>
        public static string EnsureLongPath(string path)
        {
            // Null, empty and whitespace input comes back unchanged.
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Only add prefix for absolute path
            if (!Path.IsPathRooted(path))
                return path;

            // Convert to full path before checking its length
            string fullPath = Path.GetFullPath(path);

            // The limit here is 260 or more, whereas the two instance methods require more than
            // 260. Only Windows reads the prefix (elsewhere it would make the path relative), and
            // a network share takes its UNC form, \\?\UNC\server\share.
            if (OperatingSystem.IsWindows() && fullPath.Length >= 260 && !fullPath.StartsWith(LongPathPrefix))
                return fullPath.StartsWith(@"\\") ? LongPathPrefix + @"UNC\" + fullPath.Substring(2) : LongPathPrefix + fullPath;

            // Short rooted paths still come back in their full, normalised form.
            return fullPath;
        }
    }
}
