/*
 * Appends timestamped lines to a job's log file, starting a new file once the current one passes
 * 10 MB. A mutex named from the prefix serialises writes across all loggers and processes that
 * share that prefix, and any error while writing is swallowed so logging never throws to the
 * caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CommonAPI
{
    public class LogGenerator
    {
        private Mutex m_objMutex;
        private string m_FilePath = "";
        private string m_FileName = "";
        private string CurrentFilePath = "";
        Int32 m_MaxFileSize = 10 * 1024 * 1024;
        public LogGenerator(String FileNamePrefix,String JobId)
        {
            m_FileName = FileNamePrefix;            
            m_objMutex = new Mutex(false, "MTXF" + FileNamePrefix);
            m_JobId = JobId;
        }
        string m_JobId = "";
        public void WriteLog(String text, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string FunName = "")
        {
            try
            {
                m_objMutex.WaitOne();
                Int32 ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // Each line joins local time, calling member, managed thread id, caller line
                // number and the text with " : ", and is written after a line break.
                String LogMsg = String.Join(" : ",
                                        DateTime.Now.ToString("dd MM yy HH:mm:ss"),
                                        FunName,
                                        ThreadId,
                                        lineNumber.ToString(),
                                        text);
                if (string.IsNullOrEmpty(CurrentFilePath))
                {
                    // String.Join puts the prefix between its two values, so prefix Job gives a
                    // name of the form yyyyMMdd_HHmmss, then Job, then .txt.
                    string CurrentFullFileName = String.Join(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = PathHelper.GetLogFilePath(m_JobId, CurrentFullFileName);
                }                    
                FileInfo info = new FileInfo(CurrentFilePath);
                if (File.Exists(CurrentFilePath) == false)
                {
                    File.Create(CurrentFilePath).Close(); 
                }
                // Once the file exceeds 10 MB, a new name is taken from the current time and this
                // line goes into the new file; the old file is kept.
                if (info.Length > m_MaxFileSize)
                {
                    string CurrentFullFileName = String.Join(m_FileName, DateTime.Now.ToString("yyyyMMdd_HHmmss"), ".txt");
                    CurrentFilePath = PathHelper.GetLogFilePath(m_JobId, CurrentFullFileName);
                }
                File.AppendAllText(CurrentFilePath, Environment.NewLine + LogMsg);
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
                catch (Exception ex) { }
            }
        }
    }
}
