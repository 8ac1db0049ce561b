/*
 * Reads the MappingCollection XML stored for a job and session, at the path
 * PathHelper.GetUserItemDirPathForSession returns, under a named mutex built from "IS" and the job
 * id. Load returns an empty collection when the file is missing or cannot be read.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

using CommonAPI;
using Newtonsoft.Json.Linq;
namespace LocalOprations
{
    public class XmlReadItemStatusFromSession
    {
        Mutex m_MutexForItemStatusInSession;
        string m_JobId = "";
        string m_SessionId = "";
        public XmlReadItemStatusFromSession(string JobId, string SessionID)
        {
            // The mutex name holds only the job id, so readers for different sessions of one job
            // still wait on each other.
            m_MutexForItemStatusInSession = new Mutex(false, "IS" + JobId);
            this.m_JobId = JobId;
            this.m_SessionId = SessionID;
        }

        public MappingCollection Load()
        {
            try
            {
                // WaitOne has no timeout, so Load blocks until the mutex is free.
                m_MutexForItemStatusInSession.WaitOne();
                var filePath = GetFilePath();
                if (!File.Exists(filePath))
                    return new MappingCollection();

                var serializer = new XmlSerializer(typeof(MappingCollection));
                using (var reader = new StreamReader(filePath))

                    return (MappingCollection)serializer.Deserialize(reader);
            }
            catch
            {
                return new MappingCollection();
            }
            finally
            {
                try
                {
                    m_MutexForItemStatusInSession.ReleaseMutex();
                }
                catch (Exception ex)
                {
                }
            }
        }
        private string GetFilePath()
        {
            return PathHelper.GetUserItemDirPathForSession(this.m_JobId, this.m_SessionId);

        }

    }
}
