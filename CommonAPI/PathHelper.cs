/*
 * Builds the file and directory paths the application stores its data in, and creates their
 * folders; most of these paths sit under a Config\Jobs tree beside the running assembly. Each job
 * gets a folder named by its id that holds its status, progress, credential, mapping, session and
 * log files, while shared files such as the job list and recent jobs sit one level up. Most
 * getters catch every exception, print its message and return "" (a few return null), so callers
 * must check for that value; GetDatabaseFilePath and the sequence helpers let exceptions through.
 * GetAllXmlFiles and GetNextSequenceFilePath together split data across numbered files 0.xml,
 * 1.xml and so on, moving to the next number once a file reaches a size limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommonAPI
{
    public static class PathHelper
    {
        /// <summary>
        /// 260 is the classic Windows MAX_PATH length, and \\?\ is the Win32 prefix that marks an
        /// extended-length path.
        /// </summary>
        private const int MaxPath = 260;
        private const string LongPathPrefix = @"\\?\";

        public static string GetExecutionStatusFilePath(string jobGUID)
        {
            string filePath = "";
            try
            {
                // The base is the folder of the assembly running this code, not the working
                // directory, so the paths do not change with where the process was started.
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                string jobFolder = Path.Combine(baseDir, "Config", "Jobs", jobGUID);
                if (!Directory.Exists(jobFolder))
                {
                    // CreateDirectory also builds any missing parent folders, so Config and Jobs
                    // appear on first use.
                    Directory.CreateDirectory(jobFolder);
                }
                // Only the path is returned; the file itself is not created here.
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(jobFolder, "executionStatus.xml"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }
        public static string GetBackendExePath()
        {
            string backendExePath = "";
            
            try
            {
                // No folder is created here; the returned path names Migration_Engine.exe beside
                // this assembly whether or not that file exists.
                backendExePath = LongPathHandler.EnsureLongPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)),
                               @"Migration_Engine.exe"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return backendExePath;
        }
        /// <summary>
        /// Uses the same job folder as GetExecutionStatusFilePath and differs only in the file
        /// name, so the status, progress and file-progress files of one job sit side by side.
        /// </summary>
        public static string GetUserProgressFilePath(string jobGUID)
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                string jobFolder = Path.Combine(baseDir, "Config", "Jobs", jobGUID);
                if (!Directory.Exists(jobFolder))
                {
                    Directory.CreateDirectory(jobFolder);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(jobFolder, "progressStatus.xml"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }
        public static string GetFileProgressFilePath(string jobGUID)
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                string jobFolder = Path.Combine(baseDir, "Config", "Jobs", jobGUID);
                if (!Directory.Exists(jobFolder))
                {
                    Directory.CreateDirectory(jobFolder);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(jobFolder, "fileprogressStatus.xml"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }

        public static string GetLogFilePath(string jobGUID, string FileNameWithExtAndWithoutDir)
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
                // Logs go into a MigrationLogs subfolder of the job folder, and the caller's name
                // is appended as given, so it should be a bare file name with its extension;
                // Path.Combine returns a rooted second argument unchanged.
                string logDir = Path.Combine(baseDir, "Config", "Jobs", jobGUID, "MigrationLogs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(logDir, FileNameWithExtAndWithoutDir));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return filePath;
        }

        public static string GetJobFilePath()
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
                // JD.XML sits directly in Config\Jobs and is shared by all jobs rather than kept
                // per job.
                string path = Path.Combine("Config", "Jobs");
                string folderPath = Path.Combine(baseDir, path);

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                // On any failure the error is printed and "" is returned, as in the job-status
                // getters.
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(folderPath, "JD.XML"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }

        public static string GetO365CredFactoryPath(EnumDomainRole EnumRole)
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
                // The role's name becomes the last folder: EnumDomainRole.Source, for example,
                // gives Config\OC\Source\Cred.xml, so source and destination credentials live in
                // separate files.
                string path = Path.Combine("Config",@"OC\"+EnumRole.ToString());
                string folderPath = Path.Combine(baseDir, path);

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(folderPath, "Cred.xml"));

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }

        public static string GetCredFilePath(string JobGUID)
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
                // The per-job credential file CD.XML sits in the same job folder as the status
                // files.
                string path = Path.Combine("Config", "Jobs", JobGUID);
                string folderPath = Path.Combine(baseDir, path);

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(folderPath, "CD.XML"));

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }

        public static string GetUserMappingFilePath(string JobGUID)
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
                // UM.XML sits in the job folder; GetUserItemDirPathForSession uses the same file
                // name inside a session folder.
                string path = Path.Combine("Config", "Jobs",JobGUID);
                string folderPath = Path.Combine(baseDir, path);

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(folderPath, "UM.XML"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }

        /// <summary>
        /// Returns the SHA-256 hash of the UTF-8 text as 64 lowercase hex digits, so any id,
        /// however long or full of path characters, maps to a fixed-length name, and equal ids
        /// always give the same name.
        /// </summary>
        private static string SafeFileName(string folderId)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(folderId));
                return BitConverter.ToString(bytes).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Keeps the text readable instead of hashing it: null or empty gives "root", each invalid
        /// file-name character or slash becomes '_', and the result is cut to 200 characters; for
        /// example, "a/b\c" becomes "a_b_c".
        /// </summary>
        private static string MakeSafeFileName(string input)
        {
            if (string.IsNullOrEmpty(input))
                return "root";

            // Combine the invalid characters
            var invalid = Path.GetInvalidFileNameChars()
                              .Concat(new[] {
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar,
            '/', '\\'
                              })
                              .ToArray();

            // Replace invalid with '_'
            var safe = new string(
                input.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()
            );

            // Optional: max length safety (e.g., 200)
            if (safe.Length > 200)
                safe = safe.Substring(0, 200);

            return safe;
        }

        /// <summary>
        /// Unlike the other getters, this one has no try/catch, so IO and argument errors reach the
        /// caller. The layout is DB\domain\source user\destination user\type\hash.db beside the
        /// assembly; a null domain or folderId is replaced by "root", while a null user id makes
        /// Path.Combine throw.
        /// </summary>
        public static string GetDatabaseFilePath(string domain, string SrcUserId, string DesUserId, TypeEnum type, string folderId)
        {
            // Get executable directory
            string appDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

            // DB folder path
            string baseDir = Path.Combine("DB", domain ?? "root", SrcUserId, DesUserId, type.ToString());
            string baseFolder = Path.Combine(appDir, baseDir);
            // CreateDirectory returns without error when the folder already exists.
            Directory.CreateDirectory(baseFolder);

            // Create safe file name
            string dbFileName = SafeFileName(folderId ?? "root") + ".db";

            // Full DB path
            string dbFullPath = Path.Combine(baseFolder, dbFileName);

            // Ensure folders exist before DB creation
            Directory.CreateDirectory(Path.GetDirectoryName(dbFullPath));

            return LongPathHandler.EnsureLongPath(dbFullPath);
        }
        public static string GetSessionsListFilePath(string jobId)
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                // sessions.xml lives in the job folder; the lowercase "config" and "jobs" reach
                // the same folders as elsewhere only on a file system that ignores case.
                string path = Path.Combine("config", "jobs", jobId);
                string folderPath = Path.Combine(baseDir, path);

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(folderPath, "sessions.xml"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }
        /// <summary>
        /// Returns a directory, not a file: job J, session S, type Mailbox and user U give
        /// ...\Config\Jobs\J\sessions\S\Mailbox\U. On failure the message is printed and
        /// string.Empty is returned.
        /// </summary>
        public static string GetMigrationDetailsDirectoryPath(string jobId, string sessionId, TypeEnum type, string userId)
        {
            try
            {
                string appDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                // Correct structure: job -> sessions -> session -> type -> user
                string fullDir = Path.Combine(
                    appDir,
                    "Config",
                    "Jobs",
                    jobId,
                    "sessions",
                    sessionId,
                    type.ToString(),
                    userId
                );
                Directory.CreateDirectory(fullDir); // IMPORTANT: create entire tree

                return LongPathHandler.EnsureLongPath(fullDir);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns the path of a file despite its name: UM.XML inside the session's folder, so each
        /// session can hold its own mapping file next to the per-type subfolders from
        /// GetMigrationDetailsDirectoryPath.
        /// </summary>
        public static string GetUserItemDirPathForSession(string jobId, string sessionId)
        {
            try
            {
                string appDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                string sessionFolder = Path.Combine(
                    appDir,
                    "Config",
                    "Jobs",
                    jobId,
                    "sessions",
                    sessionId  // session GUID
                );

                if (!Directory.Exists(sessionFolder))
                    Directory.CreateDirectory(sessionFolder);

                return LongPathHandler.EnsureLongPath(Path.Combine(sessionFolder, "UM.XML"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// Files are sorted by the number in their name, not alphabetically, so "2.xml" comes
        /// before "10.xml"; names that are not whole numbers get int.MaxValue and sort last. The
        /// directory is created first so that GetFiles does not throw on a missing folder.
        /// </summary>
        public static List<string> GetAllXmlFiles(string directory)
        {
            directory = LongPathHandler.EnsureLongPath(directory);
            Directory.CreateDirectory(directory);

            var files = Directory.GetFiles(directory, "*.xml")
                                 .OrderBy(f =>
                                 {
                                     int num;
                                     return int.TryParse(Path.GetFileNameWithoutExtension(f), out num) ? num : int.MaxValue;
                                 })
                                 .ToList();

            if (files.Count == 0)
            {
                // With no file yet, the list still holds the path of the first file
                string defaultFile = Path.Combine(directory, "0.xml");
                files.Add(defaultFile); }

            return files;
        }

        /// <summary>
        /// Picks the file to append to: the last numbered file while it is smaller than
        /// maxFileSize, otherwise the next number. With maxFileSize 1048576, an empty folder gives
        /// 0.xml, which does not exist yet and is returned at once; if 3.xml is last and holds
        /// 1,200,000 bytes, the result is 4.xml.
        /// </summary>
        public static string GetNextSequenceFilePath(string directory, long maxFileSize)
        {
            directory = LongPathHandler.EnsureLongPath(directory);
            string lastFile = GetAllXmlFiles(directory).Last();
            string lastPath = LongPathHandler.EnsureLongPath(lastFile);

            if (!File.Exists(lastPath))
                return lastPath;

            var info = new FileInfo(lastPath);
            if (info.Length >= maxFileSize)
            {
                int num;
                // A last file with a non-numeric name counts as 0, so the next file becomes 1.xml.
                int lastNum = int.TryParse(Path.GetFileNameWithoutExtension(lastFile), out num) ? num : 0;
                return LongPathHandler.EnsureLongPath(Path.Combine(directory, $"{lastNum + 1}.xml"));
            }

            return lastPath;
        }

        /// <summary>
        /// resendFailedItems.xml sits in the job folder and follows the same pattern as the status
        /// getters.
        /// </summary>
        public static string GetResendFailedItemsFilePath(string jobGUID)
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                string jobFolder = Path.Combine(baseDir, "Config", "Jobs", jobGUID);
                if (!Directory.Exists(jobFolder))
                {
                    Directory.CreateDirectory(jobFolder);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(jobFolder, "resendFailedItems.xml"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }
        /// <summary>
        /// RJ.xml is the shared recent-jobs file that RecentJobsOperations reads and rewrites under
        /// its mutex.
        /// </summary>
        public static string GetRecentJobsFilePath()
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                string jobFolder = Path.Combine(baseDir, "Config", "Jobs");
                if (!Directory.Exists(jobFolder))
                {
                    Directory.CreateDirectory(jobFolder);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(jobFolder, "RJ.xml"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }
        /// <summary>
        /// TU.xml here and TJ.xml in the next getter sit beside JD.XML in Config\Jobs and are
        /// shared across jobs.
        /// </summary>
        public static string GetTotalUsersInAllJobsFilePath()
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                string jobFolder = Path.Combine(baseDir, "Config", "Jobs");
                if (!Directory.Exists(jobFolder))
                {
                    Directory.CreateDirectory(jobFolder);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(jobFolder, "TU.xml"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }
        public static string GetAllJobsCountFilePath()
        {
            string filePath = "";
            try
            {
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                string jobFolder = Path.Combine(baseDir, "Config", "Jobs");
                if (!Directory.Exists(jobFolder))
                {
                    Directory.CreateDirectory(jobFolder);
                }
                filePath = LongPathHandler.EnsureLongPath(Path.Combine(jobFolder, "TJ.xml"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return filePath;
        }
        public static string GetSOPath(string folderName, string fileName)
        {
            try
            {
                // The base is Environment.SpecialFolder.System, the Windows system directory, not
                // the application folder; this getter returns null instead of "" on failure, and
                // its path does not pass through EnsureLongPath.
                string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.System);

                string jobFolder = Path.Combine(baseDir, folderName);

                if (!Directory.Exists(jobFolder))
                {
                    Directory.CreateDirectory(jobFolder);
                }

                return Path.Combine(jobFolder, fileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return null;
        }
        public static string GetDemoFileCount()
        {
            try
            {
                // A fixed absolute folder is used, so this ignores where the application is
                // installed; like GetSOPath, it returns null on failure.
                string targetDir = @"C:\Windows\SOMD\D";

                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                return Path.Combine(targetDir, "c.txt");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Uses AppDomain.CurrentDomain.BaseDirectory rather than the assembly location, and a JSON
        /// file rather than XML; it returns null on failure and does not apply EnsureLongPath.
        /// </summary>
        public static string GetEntireUsersMappingPath(string JobId)
        {
            try
            {
                // Base directory (exe location)
                string appDir = AppDomain.CurrentDomain.BaseDirectory;

                // Subfolder: config/Jobs/{JobId}
                string folder = Path.Combine(appDir, "config", "Jobs", JobId);

                // Create folder if not exists
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                // File name
                string fileName = "entireUsersMapping.json";

                // Return full path
                return Path.Combine(folder, fileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return null;
        }
    }
}
