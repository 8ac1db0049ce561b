using System;
using System.IO;
using System.Xml.Linq;
using System.Data.SQLite;
using System.Threading;

namespace CommonAPI
{
    /// <summary>
    /// Keeps a running total of users across jobs in its own file; shares the named mutex with
    /// JobsOverviewOperations.
    /// </summary>
    public class UserOverviewOperations
    {
        private static readonly Mutex m_objMutex = new Mutex(false, "MTXUO");
        public void SaveIntValue(Int32 value)
        {
            try
            {
                // The mutex is taken before the stored total is read, so the read and the write
                // are one locked step; GetIntValue takes it again on the same thread.
                m_objMutex.WaitOne();
                value = value + GetIntValue();
                string filePath = PathHelper.GetTotalUsersInAllJobsFilePath();
                XDocument doc;

                if (File.Exists(filePath))
                    doc = XDocument.Load(filePath);
                else
                    doc = new XDocument(new XElement("Settings"));

                // The element is named RetryCount but holds the user total; GetIntValue reads the
                // same name.
                var element = doc.Root.Element("RetryCount");
                if (element != null)
                    element.Value = value.ToString();
                else
                    doc.Root.Add(new XElement("RetryCount", value));

                // Example: stored 12, value 5, file now holds 17.
                doc.Save(filePath);
            }
            catch (Exception ex)
            {
                // A failed read or save goes to the caller, so an unsaved total is not taken as
                // saved.
                throw;
            }
            finally
            {
                try
                {
                    m_objMutex.ReleaseMutex();
                }
                catch (Exception ex) { }
            }
        }

        public int GetIntValue()
        {
            int nStoredTotal = 0;
            try
            {
                string filePath = PathHelper.GetTotalUsersInAllJobsFilePath();
                m_objMutex.WaitOne();
                if (!File.Exists(filePath))
                    return 0;

                XDocument doc = XDocument.Load(filePath);
                // A missing element or root makes this throw, and the method returns 0.
                nStoredTotal = (int)doc.Root.Element("RetryCount");
                return nStoredTotal;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                try 
                { 
                    m_objMutex.ReleaseMutex(); 
                }
                catch (Exception ex){ }
            }
            return nStoredTotal;
        }
    }
}
