/*
 * Keeps an XML list of per-file transfer records for each job, so progress can be updated and read
 * across calls and processes. InitProgressStatus builds a record from a MigrationStats. Write
 * loads the list, updates, adds or drops one record, and writes the list back. Read returns the
 * whole list. Both take the same named per-job mutex, waiting at most ten seconds for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using CommonAPI;

namespace LocalOprations
{
    public class XmlFileProgressService
    {
        /// <summary>
        /// The counters are copied as strings, so stats with Total 2048 and Migrated 512 give
        /// FileSize "2048" and UploadedBytes "512". LastUpdated is left unset here; Write stamps
        /// it. Any exception, such as from a null stats, is logged and the method returns null
        /// instead of a record.
        /// </summary>
        public static FileProgressStatus InitProgressStatus(string srcUser, string jobId, MigrationStats stats, string srcPath, string desPath, string status, LogGenerator logger, string type)
        {
            try
            {
                FileProgressStatus fileStatus = new FileProgressStatus
                {
                    UserId = srcUser,
                    JobId = jobId,
                    FileId = stats.Id,
                    FileName = stats.Name,
                    FileSize = stats.Total.ToString(),
                    SourcePath = srcPath,
                    DestinationPath = desPath,
                    UploadedBytes = stats.Migrated.ToString(),
                    Failed = stats.Failed.ToString(),
                    Skipped = stats.Skipped.ToString(),
                    Status = status,
                    Type = type,
                };

                return fileStatus;
            }
            catch (Exception ex)
            {
                logger.WriteLog("Unable to initialize progress status model: " + ex.Message, 43, "InitProgressStatus");
                return null;
            }
        }
        /// <summary>
        /// Returns the job file path once the list is saved. It returns null when the lock is not
        /// gained within ten seconds or when any step throws.
        /// </summary>
        public string Write(FileProgressStatus status, bool isCompleted = false)
        {
            try
            {
                string filePath = PathHelper.GetFileProgressFilePath(status.JobId);

                using (Mutex fileMutex = CreateMutex(status.JobId))
                {
                    bool hasLock = false;
                    try
                    {
                        try
                        {
                            // The wait is bounded, so a holder that stalls costs this call at most
                            // ten seconds before it gives up with null.
                            hasLock = fileMutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex still passes ownership to this thread, so the
                            // work goes on and the finally block must release it.
                            hasLock = true;
                        }

                        if (!hasLock) return null;

                        // A missing file starts an empty list. An unreadable one throws to the
                        // outer catch before anything is written, so the file is left as it was.
                        var existingFiles = Deserialize(filePath) ?? new List<FileProgressStatus>();

                        // Find existing record for this specific file and path
                        var existingFile = existingFiles.Find(x => x.FileId == status.FileId
                                                                && x.SourcePath == status.SourcePath
                                                                && x.DestinationPath == status.DestinationPath);

                        // Completion removes the matching record, so finished files drop out of
                        // the list. A completed file with no record leaves the list unchanged, but
                        // the list is still written back.
                        if (isCompleted)
                        {
                            if (existingFile != null)
                            {
                                existingFiles.Remove(existingFile);
                            }
                        }
                        else
                        {
                            if (existingFile != null)
                            {
                                // Update existing progress record
                                existingFile.Status = status.Status;
                                // On an existing record only Status, UploadedBytes, FileSize and
                                // LastUpdated change. Failed and Skipped keep the values from when
                                // the record was first added.
                                existingFile.UploadedBytes = status.UploadedBytes;
                                existingFile.FileSize = status.FileSize;
                                existingFile.LastUpdated = DateTime.UtcNow;
                            }
                            else
                            {
                                // Add new tracking entry
                                status.LastUpdated = DateTime.UtcNow;
                                // The caller's own object goes into the list, so setting its
                                // LastUpdated above also changes the caller's instance.
                                existingFiles.Add(status);
                            }
                        }

                        // The list is written to a side file that then replaces the job file, so a
                        // failure midway through writing leaves the previous file whole.
                        Serialize(existingFiles, filePath);
                       return filePath;
                    }
                    finally
                    {
                        if (hasLock)
                        {
                            try { fileMutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("File Progress Write Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns every record in the job file. It returns an empty list when the file is missing,
        /// the lock times out or reading fails; errors are printed, not thrown.
        /// </summary>
        public List<FileProgressStatus> Read(string jobId)
        {
            try
            {
                string filePath = PathHelper.GetFileProgressFilePath(jobId);
               

                // The existence check runs before the lock, so a file that a writer is just
                // creating reads as empty on this call.
                if (!File.Exists(filePath)) return new List<FileProgressStatus>();

                using (Mutex fileMutex = CreateMutex(jobId))
                {
                    bool hasLock = false;
                    try
                    {
                        try
                        {
                            hasLock = fileMutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            hasLock = true;
                        }

                        if (!hasLock) return new List<FileProgressStatus>();

                        return Deserialize(filePath);
                    }
                    finally
                    {
                        if (hasLock)
                        {
                            try { fileMutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("File Progress Read Error: " + ex.Message);
                return new List<FileProgressStatus>();
            }
        }

        private Mutex CreateMutex(string jobId)
        {
            // The Local prefix puts the name in the current session's namespace, so only processes
            // in that session share this lock. Each call opens its own handle, and disposing it
            // does not affect other holders.
            string mutexName = @"Local\FileJob_" + jobId;

            return new Mutex(false, mutexName);
        }
        private void Serialize(List<FileProgressStatus> data, string filePath)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(List<FileProgressStatus>));
            // FileMode.Create truncates any side file left by an earlier failed attempt.
            // FileShare.None keeps other openers out while it is written.
            using (FileStream fs = new FileStream(filePath + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(fs, data);
            }
            // The overwrite flag lets the move replace an existing job file instead of failing
            // because the target exists.
            File.Move(filePath + ".tmp", filePath, true);
        }

        private List<FileProgressStatus> Deserialize(string filePath)
        {
            if (!File.Exists(filePath)) return new List<FileProgressStatus>();
            XmlSerializer serializer = new XmlSerializer(typeof(List<FileProgressStatus>));
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return (List<FileProgressStatus>)serializer.Deserialize(fs);
            }
        }
    }
}
