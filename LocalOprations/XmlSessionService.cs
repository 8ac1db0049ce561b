/*
 * Keeps a job's session list in an XML file at the path PathHelper gives, and lets callers start,
 * end, list and mark sessions there. Every public method takes a machine-wide named mutex built
 * from the file path, then loads the whole file. The methods that change data rewrite the file in
 * full before releasing the mutex. Session ids are decimal strings, each one more than the highest
 * numeric id. Status is free text such as Running, Completed or Interrupted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

using CommonAPI;


namespace LocalOprations
{
  public class XmlSessionService
    {
        private readonly string _filePath;
        private readonly Mutex _mutex;

        public XmlSessionService(string jobId)
        {
            try
            {
                _filePath = PathHelper.GetSessionsListFilePath(jobId);
                // Backslashes, forward slashes and the colon are stripped so that the full path
                // can be used as a single mutex name.
                var safeMutexName = "Global\\XmlSession_" + _filePath.Replace("\\", "_").Replace("/", "_").Replace(":", "");
                // If anything here throws, the exception is dropped and _mutex stays null; every
                // public method then fails inside its try and takes its fallback return.
                _mutex = new Mutex(false, safeMutexName);
            }
            catch
            {
                // fail silently
            }
        }

        private SessionCollection Load()
        {
            try
            {
                // A missing file gives an empty collection, and so does a file that fails to
                // deserialize.
                if (!File.Exists(_filePath))
                    return new SessionCollection();

                var serializer = new XmlSerializer(typeof(SessionCollection));
                using (var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return (SessionCollection)serializer.Deserialize(fs);
                }
            }
            catch
            {
                return new SessionCollection();
            }
        }

        private void Save(SessionCollection data)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(SessionCollection));
                // FileMode.Create truncates the file, and FileShare.None keeps readers out while
                // it is written.
                using (var fs = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(fs, data);
                }
            }
            catch
            {
                throw;
            }
        }
        private int GetNextSessionId(SessionCollection data)
        {
            try
            {
                // If collection is empty, return default start point.
                if (data.Sessions == null || data.Sessions.Count == 0)
                    return 1; // first session ID always "1"

                // Convert IDs to int safely
                int maxId = data.Sessions
                    .Select(s => int.TryParse(s.SessionId, out int val) ? val : 0)
                    .Max();

                // Example: ids "1", "3" and "x" map to 1, 3 and 0, so the next id is 4.
                return maxId + 1;
            }
            catch
            {
                return 1;
            }
        }
        public string StartSession()
        {
            try
            {
                // WaitOne has no timeout; the call blocks until the holder in any process releases
                // the mutex.
                _mutex.WaitOne();
                var data = Load();

                var nextSessionId = GetNextSessionId(data);

                // StartTime is in UTC, and the new session starts with status Running, the value
                // GetRunningSession looks for.
                var session = new SessionInfo
                {
                    SessionId = nextSessionId.ToString(),
                    StartTime = DateTime.UtcNow,
                    Status = "Running"
                };
                data.Sessions.Add(session);
                Save(data);
                return session.SessionId;
            }
            catch
            {
                return null; // fail silently as null
            }
            finally
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch
                {

                }
            }
        }

        public void EndSession(string sessionId, string status = "Completed")
        {
            try
            {
                _mutex.WaitOne();
                var data = Load();

                // Ids are compared as exact strings, so "01" does not match "1".
                var session = data.Sessions.FirstOrDefault(s => s.SessionId == sessionId);
                if (session != null)
                {
                    session.EndTime = DateTime.UtcNow;
                    session.Status = status;
                }
                // The file is rewritten even when no session matched.
                Save(data);
            }
            catch
            {
                // fail silently
            }
            finally
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch
                {

                }
            }
        }

        public List<SessionInfo> GetAllSessions()
        {
            try
            {
                _mutex.WaitOne();
                var data = Load().Sessions;
                return Load().Sessions;
            }
            catch
            {
                return new List<SessionInfo>(); // fail silently with empty list
            }
            finally
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch
                {

                }
            }
        }

        public SessionInfo GetRunningSession()
        {
            try
            {
                _mutex.WaitOne();
                // Returns the first Running session in file order, or null if there is none.
                return Load().Sessions.FirstOrDefault(s => s.Status == "Running");
            }
            catch
            {
                return null; // fail silently
            }
            finally
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch
                {

                }
            }
        }

        public void HandleInteruptedSession(SessionInfo session)
        {
            try
            {
                _mutex.WaitOne();
                var data = Load();

                // The stored copy is the one changed and saved; the argument only supplies the id.
                var storedSession = data.Sessions.FirstOrDefault(s => s.SessionId == session.SessionId);
                if (session != null)
                {
                    // EndTime is cleared instead of set, and the status becomes Interrupted, so
                    // GetRunningSession no longer returns this session.
                    storedSession.EndTime = null;
                    storedSession.Status = "Interrupted";
                }
                Save(data);
            }
            catch
            {
                // fail silently
            }
            finally
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch
                {

                }
            }
        }
    }
}
