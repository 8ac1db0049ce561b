/*
 * Stores one ExecutionStatus per job as an XML file whose path PathHelper derives from the job id.
 * Each access is guarded by a session-local named mutex built from that job id. Save writes a
 * whole record and Read returns it. Update changes only the Status of an existing record, falling
 * back to Save when no record can be read. The mutex serializes threads and processes in the same
 * Windows session that work on the same job, and the mutex objects are created and disposed per
 * call.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using CommonAPI;

namespace LocalOprations
{
    public class XmlExecutionStatusService
    {
        /// <summary>
        /// Returns the file path on success; null when no path is configured or the lock is not
        /// obtained within 10 seconds; and an error message string on any exception. A non-null
        /// result is therefore either a path or a message.
        /// </summary>
        public string Save(string jobId, ExecutionStatus status)
        {
            try
            {
                string filePath = PathHelper.GetExecutionStatusFilePath(jobId);
                if (string.IsNullOrEmpty(filePath))
                    return null;

                using (var mutex = CreateMutex(jobId))
                {
                    bool acquired = false;
                    try
                    {
                        try
                        {
                            // If the previous holder exited without releasing, WaitOne throws
                            // AbandonedMutexException, but this thread already owns the mutex at
                            // that point.
                            acquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            acquired = true; // take ownership
                        }

                        if (!acquired)
                            return null; // lock unavailable, fail silently

                        // JobId and LastUpdated are set on the caller's object, so the caller sees
                        // these changes.
                        status.JobId = jobId;
                        status.LastUpdated = DateTime.UtcNow;
                        Serialize(status, filePath);
                        return filePath;
                    }
                    finally
                    {
                        if (acquired)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return $"Error saving execution status for job {jobId}: {ex.Message}";
            }
        }

        public ExecutionStatus Read(string jobId)
        {
            try
            {
                string filePath = PathHelper.GetExecutionStatusFilePath(jobId);
                // A missing file returns null before any lock is taken.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return null;

                using (var mutex = CreateMutex(jobId))
                {
                    bool acquired = false;
                    try
                    {
                        try
                        {
                            acquired = mutex.WaitOne(); // don’t fail-silently on read
                        }
                        catch (AbandonedMutexException)
                        {
                            acquired = true; // take ownership
                        }

                        // Deserialize returns null for an unreadable file, so null from Read
                        // covers no path, no file, unreadable content or an exception.
                        return Deserialize(filePath);
                    }
                    finally
                    {
                        if (acquired)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public void Update(string jobId, ExecutionStatus status)
        {
            try
            {
                string filePath = PathHelper.GetExecutionStatusFilePath(jobId);
                if (string.IsNullOrEmpty(filePath))
                    return;

                using (var mutex = CreateMutex(jobId))
                {
                    bool acquired = false;
                    try
                    {
                        try
                        {
                            acquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            acquired = true; // take ownership
                        }

                        if (!acquired)
                            return; // fail silently if couldn’t get lock

                        // Read, and Save in the null case, open the same named mutex on this
                        // thread while it is already held. Ownership is recursive for each thread,
                        // so these nested waits succeed at once.
                        var existing = Read(jobId);
                        if (existing == null)
                        {
                            Save(jobId, status);
                        }
                        else
                        {
                            // Only Status is copied from the argument, and every other stored
                            // field is kept. Example: Update with Status Paused changes just
                            // Status and LastUpdated in the stored record.
                            existing.Status = status.Status;
                            existing.LastUpdated = DateTime.UtcNow;
                            Serialize(existing, filePath);
                        }
                    }
                    finally
                    {
                        if (acquired)
                        {
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch
            {
                // Fail silently
            }
        }

        private Mutex CreateMutex(string jobId)
        {
            try
            {
                // Example: job "42" gives Local\Job_42_ExecutionStatus, and every instance using
                // that name shares one kernel mutex.
                string mutexName = $"Local\\Job_{jobId}_ExecutionStatus";
                return new Mutex(false, mutexName);
            }
            catch
            {
                // If the name is rejected, an unnamed mutex is returned, which only this call
                // holds.
                return new Mutex(false);
            }
        }

        private void Serialize(ExecutionStatus status, string filePath)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ExecutionStatus));
                // StreamWriter with only a path overwrites the file instead of appending.
                using (var writer = new StreamWriter(filePath))
                {
                    serializer.Serialize(writer, status);
                }
            }
            catch
            {
                throw;
            }
        }

        private ExecutionStatus Deserialize(string filePath)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ExecutionStatus));
                using (var reader = new StreamReader(filePath))
                {
                    return (ExecutionStatus)serializer.Deserialize(reader);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
