/*
 * Keeps the user mapping list for each job in its own XML file and records per-user status there.
 * Write replaces the whole list, Read returns it, and UpdateStatus changes one entry in a load,
 * edit, save cycle. These three take a named per-job mutex and wait for it with no time limit.
 * HandleInCaseOfAbruptlyStopped does the same load, edit, save without the mutex. Load and Save
 * let every exception rise to their caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Xml.Serialization;
using CommonAPI;

namespace LocalOprations
{
    public class XmlUserMappingService
    {
        private string GetFilePath(string jobId)
        {
            return PathHelper.GetUserMappingFilePath(jobId);
        }

        private Mutex CreateMutex(string jobId)
        {
            // If the named mutex cannot be created, an unnamed one is returned instead. It belongs
            // only to this call, so it keeps no other caller out.
            try
            {
                // Local prefix scopes the mutex to the current session
                string mutexName = @"Local\UserMapping_" + jobId;
                return new Mutex(false, mutexName);
            }
            catch
            {
                // Fallback if naming fails
                return new Mutex(false);
            }
        }

        /// <summary>
        /// Returns the mapping file path on success. On failure it returns a string starting with
        /// "Error: " followed by the message, so callers must tell the two apart by content.
        /// </summary>
        public string Write(string jobId, List<UserMapping> mapping)
        {
            try
            {
                using (Mutex fileMutex = CreateMutex(jobId))
                {
                    bool hasLock = false;
                    try
                    {
                        // Waits with no timeout, so a holder that never releases blocks this call
                        // forever. A mutex abandoned by a dead holder passes to this thread.
                        try { hasLock = fileMutex.WaitOne(); } catch (AbandonedMutexException) { hasLock = true; }
                        if (!hasLock) return null;
                       
                            // The given list replaces whatever the file held; nothing from the old
                            // file is kept or merged.
                            MappingCollection collection = new MappingCollection { Mappings = mapping };
                            Save(jobId, collection);
                            return GetFilePath(jobId);
                      
                    }
                    finally
                    {
                        // The release is not wrapped in its own catch, so a failure here replaces
                        // the path with an error string from the outer catch.
                        if (hasLock) fileMutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// A missing file gives no mappings; an unreadable one, like any other exception, reaches
        /// the caller here, unlike Write and UpdateStatus.
        /// </summary>
        public List<UserMapping> Read(string jobId)
        {
            using (Mutex fileMutex = CreateMutex(jobId))
            {
                bool hasLock = false;
                try
                {
                    try { hasLock = fileMutex.WaitOne(); } catch (AbandonedMutexException) { hasLock = true; }
                    if (!hasLock) return new List<UserMapping>();

                    return Load(jobId).Mappings;
                }
                finally
                {
                    if (hasLock) fileMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Every failure is swallowed with no log, including an entry whose SourceUser is null
        /// during the search, so the caller cannot learn that nothing changed.
        /// </summary>
        public void UpdateStatus(string jobId, string sourceUserId, TypeEnum type, StatusEnum newStatus, string Remark)
        {
            try
            {
                using (Mutex fileMutex = CreateMutex(jobId))
                {
                    bool hasLock = false;
                    try
                    {
                        try { hasLock = fileMutex.WaitOne(); } catch (AbandonedMutexException) { hasLock = true; }
                        if (!hasLock) return;

                        var collection = Load(jobId);
                        // An entry matches on source user id and on a Type string equal to the
                        // enum member's name, so TypeEnum.Drive matches only entries whose Type is
                        // "Drive".
                        var entry = collection.Mappings.FirstOrDefault(x => x.SourceUser.UserId == sourceUserId && x.Type == type.ToString());

                        if (entry != null)
                        {
                            // The status changes only when the entry's user is flagged for that
                            // kind of work: Drive needs isDrive and Mailbox needs isMail. Any
                            // other type, or a matching entry without the flag, stays as it was,
                            // yet the file is still rewritten.
                            if (type == TypeEnum.Drive && entry.SourceUser.isDrive)
                            {
                                entry.status = newStatus;
                                entry.Remark = Remark;

                            }
                            if (type == TypeEnum.Mailbox && entry.SourceUser.isMail)
                            {
                                entry.status = newStatus;
                                entry.Remark = Remark;
                            }
                            Save(jobId, collection);
                        }
                    }
                    finally
                    {
                        if (hasLock) fileMutex.ReleaseMutex();
                    }
                }
            }
            catch { }
        }

        private MappingCollection Load(string jobId)
        {
            try
            {
                string path = GetFilePath(jobId);
                // A missing file loads as a new empty collection, so readers get no mappings
                // rather than an error.
                if (!File.Exists(path)) return new MappingCollection();

                XmlSerializer serializer = new XmlSerializer(typeof(MappingCollection));
                using (StreamReader reader = new StreamReader(path))
                {
                    return (MappingCollection)serializer.Deserialize(reader);
                }
            }
            catch { throw; }
        }

        private void Save(string jobId, MappingCollection collection)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MappingCollection));
                using (StreamWriter writer = new StreamWriter(GetFilePath(jobId)))
                {
                    serializer.Serialize(writer, collection);
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Marks every unfinished mapping (Running, Waiting) as Stopped
        /// after a run ended abruptly; it takes no mutex, so it must not run alongside other
        /// writers for the job.
        /// </summary>
        public void HandleInCaseOfAbruptlyStopped(string jobId)
        {
            try
            {
                MappingCollection data = Load(jobId);
                // FindAll returns the same entry objects held in data, so changing them here
                // changes what Save writes.
                List<UserMapping> mappings = data.Mappings.FindAll(x => x.status == StatusEnum.Running || x.status == StatusEnum.Waiting);
                for(int i = 0; i < mappings.Count();i++)
                {
                    mappings.ElementAt(i).status=StatusEnum.Stopped;
                    mappings.ElementAt(i).Remark = "Process Terminated";

                }
                // The file is written back even when no entry was unfinished. Any failure,
                // including a failed load, is dropped silently.
                Save(jobId, data );
            }
            catch (Exception) {
            }
        }
    }
}
