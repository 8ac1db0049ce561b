using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CommonAPI; 

namespace LocalOprations
{
    /// <summary>
    /// Numeric values are fixed explicitly, so the integers stay stable if members are reordered.
    /// </summary>
    public enum DemoLimitResult
    {
        Allowed = 0,
        MaxFileLimitReached = 1,
        FileSizeExceeded = 2,
        
    }

    /// <summary>
    /// Keeps per-user progress records in a job-level file, locked by a mutex named after both job
    /// and user.
    /// </summary>
    public class XmlUserProgressService
    {
        public string Write(UserProgressStatus status, bool isCompleted)
        {
            try
            {
                string jobFolder = PathHelper.GetUserProgressFilePath(status.JobId);
             
                if (string.IsNullOrEmpty(jobFolder)) return null;

                string filePath = jobFolder; 

                // The file belongs to the whole job but the lock is per user, so two users of the
                // same job can write it at once and one write can lose the other's change.
                using (Mutex fileMutex = CreateMutex(status.JobId, status.UserId))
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

                        if (!hasLock) return null;

                        var existingStatuses = Deserialize(filePath) ?? new List<UserProgressStatus>();
                      
                        // A record is keyed by type and the two paths; the user id is not part of
                        // the match.
                        var existingStatus = existingStatuses.Find(x => x.Type == status.Type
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
                                existingStatus.Status = status.Status;
                                existingStatus.ProcessedItems = status.ProcessedItems;
                                existingStatus.FailedItems = status.FailedItems;
                                existingStatus.TotalItems = status.TotalItems;
                                existingStatus.LastUpdated = DateTime.UtcNow;
                            }
                            else
                            {
                                status.LastUpdated = DateTime.UtcNow;
                                existingStatuses.Add(status);
                            }
                        }

                        // Serialize swallows its own errors, so the path is returned even when the
                        // write failed.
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

        public List<UserProgressStatus> Read(string jobId, string userId)
        {
            try
            {
                string filePath = PathHelper.GetUserProgressFilePath(jobId);
                

                // An empty path from PathHelper is treated like a missing file.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return new List<UserProgressStatus>();

                using (Mutex fileMutex = CreateMutex(jobId, userId))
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

                        return Deserialize(filePath);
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



        private Mutex CreateMutex(string jobId, string userId)
        {
            try
            {
                string mutexName = @"Local\Job_" + jobId + "_User_" + userId;

                return new Mutex(false, mutexName);
            }
            catch
            {
                // An unnamed fallback mutex gives no exclusion against other callers.
                return new Mutex(false);
            }
        }



        private void Serialize(List<UserProgressStatus> data, string filePath)
        {
            try
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<UserProgressStatus>));
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(fs, data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Serialize Error: " + ex.Message);
            }
        }

        /// <summary>
        /// A corrupt file reads as an empty list, so the next Write replaces it with only the new
        /// record.
        /// </summary>
        private List<UserProgressStatus> Deserialize(string filePath)
        {
            try
            {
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
                return new List<UserProgressStatus>();
            }
        }
    }
}
