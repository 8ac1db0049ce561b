using System;
using System.IO;
using System.Xml.Linq;
using System.Data.SQLite;
using System.Threading;

namespace CommonAPI
{
    /// <summary>
    /// Keeps a running total of jobs in one XML element; the mutex name is also used by
    /// UserOverviewOperations, so the two classes lock each other.
    /// </summary>
    public class JobsOverviewOperations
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
                string filePath = PathHelper.GetAllJobsCountFilePath();
                XDocument doc;

                if (File.Exists(filePath))
                    doc = XDocument.Load(filePath);
                else
                    doc = new XDocument(new XElement("Settings"));

                // The element is named RetryCount but holds the accumulated total; GetIntValue
                // reads the same name.
                var element = doc.Root.Element("RetryCount");
                if (element != null)
                    element.Value = value.ToString();
                else
                    doc.Root.Add(new XElement("RetryCount", value));

                // Example: stored 7, value 3, file now holds 10.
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
                string filePath = PathHelper.GetAllJobsCountFilePath();
                m_objMutex.WaitOne();
                if (!File.Exists(filePath))
                    return 0;

                XDocument doc = XDocument.Load(filePath);
                // A missing element makes the cast throw; the catch then yields 0.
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
