/*
 * Appends FileProgressStatus records to a series of XML files in a directory chosen by job,
 * session, type and user, and reads them back. Each public method runs inside ExecuteWithMutex on
 * a machine-wide named mutex built from that directory, so all instances and processes working on
 * the same directory take turns. Add loads the file PathHelper selects under the 10 MB cap,
 * appends the record and rewrites that file whole. GetAll merges the records of every XML file in
 * the directory, and GetByStatus filters that result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using CommonAPI;


namespace LocalOprations
{
    public class MigrationHistoryService
    {
        private readonly string _baseFilePath;
        private readonly string _directory;
        private readonly Mutex _mutex;
        /// <summary>
        /// Passed to PathHelper.GetNextSequenceFilePath; this class does no size checks of its own.
        /// </summary>
        private const long MaxFileSize = 10 * 1024 * 1024; // 10 MB

        public MigrationHistoryService(string jobId, string sessionId, TypeEnum type, string userId)
        {
            _directory = PathHelper.GetMigrationDetailsDirectoryPath(jobId, sessionId, type, userId);
            // Backslashes and forward slashes are replaced because a named mutex may not contain
            // one after the "Global\\" prefix.
            var safeMutexName = "Global\\MigrationHistory_" + _directory.Replace("\\", "_").Replace("/", "_");
            // false means the mutex is not owned on creation; every construction with the same
            // name opens the same kernel object.
            _mutex = new Mutex(false, safeMutexName);
        }

        /// <summary>
        /// A missing file gives an empty collection; an unreadable one throws, so Add never
        /// saves over entries it could not read.
        /// </summary>
        private MigrationHistoryCollection Load(string path)
        {
            if (!File.Exists(path)) return new MigrationHistoryCollection();

            try
            {
                var serializer = new XmlSerializer(typeof(MigrationHistoryCollection));
                using (var fs = new FileStream(LongPathHandler.EnsureLongPath(path), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return (MigrationHistoryCollection)serializer.Deserialize(fs);
                }
            }
            catch
            {
                throw;
            }
        }

        private void Save(string path, MigrationHistoryCollection data)
        {
            var serializer = new XmlSerializer(typeof(MigrationHistoryCollection));
            // FileMode.Create truncates the old content first, and FileShare.None keeps other
            // readers out while the file is rewritten.
            using (var fs = new FileStream(LongPathHandler.EnsureLongPath(path), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(fs, data);
            }
        }
        public void Add(FileProgressStatus item)
        {
            try
            {
                // ExecuteWithMutex swallows any exception from the action, so Add never reports a
                // failed write.
                ExecuteWithMutex(() =>
                {
                    var filePath = PathHelper.GetNextSequenceFilePath(_directory, MaxFileSize);
                    var data = Load(filePath);

                    data.Items.Add(item);
                    Save(filePath, data);
                });
            }
            catch (Exception ex)
            {
            }
        }
        public List<FileProgressStatus> GetAll()
        {
            try
            {
                return ExecuteWithMutex(() =>
                {
                    var all = new List<FileProgressStatus>();
                    foreach (var file in PathHelper.GetAllXmlFiles(_directory))
                    {
                        // An unreadable file is skipped, so the other files still contribute their
                        // records.
                        try
                        {
                            var data = Load(file);
                            all.AddRange(data.Items);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    return all;
                });
            }
            catch (Exception ex)
            {
                return new List<FileProgressStatus>();
            }
        }

        public List<FileProgressStatus> GetByStatus(string status)
        {
            try
            {
                // GetAll takes the same mutex again on this thread. A mutex counts recursive waits
                // for its owning thread, so this does not block, and each ReleaseMutex undoes one
                // wait.
                return ExecuteWithMutex(() =>
                {
                    // The status comparison is exact and case-sensitive.
                    return GetAll().Where(x => x.Status == status).ToList();
                });
            }
            catch (Exception ex)
            {

            }
            return null;
        }
        /// <summary>
        /// Unlike the generic overload, this one swallows exceptions thrown by the action.
        /// </summary>
        private void ExecuteWithMutex(Action action)
        {
            try
            {
                // A mutex abandoned by a dead holder passes to this thread with the exception.
                try { _mutex.WaitOne(); } catch (AbandonedMutexException) { }
                action();
            }
            catch (Exception ex)
            {

            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        private T ExecuteWithMutex<T>(Func<T> func)
        {
            try
            {
                try { _mutex.WaitOne(); } catch (AbandonedMutexException) { }
                return func();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }

        }
    }

}
