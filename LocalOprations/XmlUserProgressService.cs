/*
 * Tracks per-user migration progress for a job in one XML file, keyed by user, type and the two
 * paths. Write takes a per-job named mutex, loads the list, updates or drops one record, and
 * writes the whole list back. Read takes the same mutex and returns the full list. Both wait at
 * most ten seconds for the lock and report failure through null or an empty list rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CommonAPI; 

namespace LocalOprations
{
    /// <summary>
    /// Each member has a fixed integer value, so casts to and from int give 0 for Allowed, 1 for
    /// MaxFileLimitReached and 2 for FileSizeExceeded.
    /// </summary>
    public enum DemoLimitResult
    {
        Allowed = 0,
        MaxFileLimitReached = 1,
        FileSizeExceeded = 2,
        
    }

    /// <summary>
    /// Keeps per-user progress records in a job-level file, locked by a mutex named after the job.
    /// </summary>
    public class XmlUserProgressService
    {
        /// <summary>
        /// Returns the file path after a successful write. Null means no path, no lock within ten
        /// seconds, an unreadable file, or an exception. With isCompleted the matching record is
        /// removed; if there is none, nothing changes, though the list is still written.
        /// </summary>
        public string Write(UserProgressStatus status, bool isCompleted)
        {
            try
            {
                string filePath = PathHelper.GetUserProgressFilePath(status.JobId);
             
                if (string.IsNullOrEmpty(filePath)) return null;

                // The file belongs to the whole job, so the lock is per job as well.
                using (Mutex fileMutex = CreateMutex(status.JobId))
                {
                    bool hasLock = false;
                    try
                    {
                        try
                        {
                            // The wait is bounded, so a holder that stalls costs this call ten
                            // seconds and a null result.
                            hasLock = fileMutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            // Ownership of an abandoned mutex passes to this thread, so the update
                            // goes ahead and the finally block releases it.
                            hasLock = true;
                        }

                        if (!hasLock) return null;

                        // An unreadable file is left as it is rather than replaced by this record.
                        var existingStatuses = Deserialize(filePath);
                        if (existingStatuses == null) return null;
                      
                        // A record is keyed by user, type and the two paths.
                        var existingStatus = existingStatuses.Find(x => x.UserId == status.UserId
                                                                   && x.Type == status.Type
                                                                   && x.SourcePath == status.SourcePath
                                                                   && x.DestinationPath == status.DestinationPath);

                        if (isCompleted)
                        {
                            if (existingStatus != null)
                            {
                                existingStatuses.Remove(existingStatus);
                            }
                        }
                        else
                        {
                            if (existingStatus != null)
                            {
                                // Only the status, the three item counts and the time are
                                // refreshed; other fields keep the values from the first write.
                                existingStatus.Status = status.Status;
                                existingStatus.ProcessedItems = status.ProcessedItems;
                                existingStatus.FailedItems = status.FailedItems;
                                existingStatus.TotalItems = status.TotalItems;
                                existingStatus.LastUpdated = DateTime.UtcNow;
                            }
                            else
                            {
                                // The caller's object itself is stored, so its LastUpdated changes
                                // too.
                                status.LastUpdated = DateTime.UtcNow;
                                existingStatuses.Add(status);
                            }
                        }

                        // A failed write throws, so the path is returned only once the file is written.
                        Serialize(existingStatuses, filePath);
                        return filePath;
                    }
                    finally
                    {
                        if (hasLock) { try { fileMutex.ReleaseMutex(); } catch { } }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Upsert Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns every record in the job file; userId takes no part in the result. A missing
        /// file, a lock timeout or an unreadable file all give an empty list.
        /// </summary>
        public List<UserProgressStatus> Read(string jobId, string userId)
        {
            try
            {
                string filePath = PathHelper.GetUserProgressFilePath(jobId);
                

                // The existence check runs before the lock is taken, so it does not wait for a
                // writer that is just creating the file.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return new List<UserProgressStatus>();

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

                        if (!hasLock) return new List<UserProgressStatus>();

                        return Deserialize(filePath) ?? new List<UserProgressStatus>();
                    }
                    finally
                    {
                        if (hasLock) { try { fileMutex.ReleaseMutex(); } catch { } }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Read Error: " + ex.Message);
                return new List<UserProgressStatus>();
            }
        }



        private Mutex CreateMutex(string jobId)
        {
            try
            {
                // This name differs from the one used for file progress, so user progress and file
                // progress for the same job lock separately. The Local prefix keeps the name
                // within the current session.
                string mutexName = @"Local\Job_" + jobId + "_UserProgress";

                return new Mutex(false, mutexName);
            }
            catch
            {
                // An unnamed mutex is private to this call and keeps no other caller out.
                return new Mutex(false);
            }
        }



        private void Serialize(List<UserProgressStatus> data, string filePath)
        {
            try
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<UserProgressStatus>));
                // FileMode.Create truncates the job file in place before the new list is written
                // to it.
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(fs, data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Serialize Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// A missing file reads as an empty list; a corrupt or unreadable one gives null.
        /// </summary>
        private List<UserProgressStatus> Deserialize(string filePath)
        {
            try
            {
                // A missing file gives an empty list rather than null. That lets Write start a new
                // file while still refusing to overwrite one that fails to parse.
                if (!File.Exists(filePath)) return new List<UserProgressStatus>();

                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<UserProgressStatus>));
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return (List<UserProgressStatus>)serializer.Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Deserialize Error: " + ex.Message);
                return null;
            }
        }
    }
}
