/*
 * Keeps a short, most-recent-first list of jobs in the shared RJ.xml file, guarded by a named
 * system mutex so that separate instances and processes do not read and write it at the same time.
 * UpdateJobData inserts or refreshes one job and trims the list, and ListJobs reads it back in
 * stored order. Both methods swallow every error, so a failed update is silently lost and a failed
 * read yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace CommonAPI
{
    public class RecentJobData
    {
        public string JobName { get; set; }
        public string jobGuid { get; set; }
        public string Status { get; set; }
        public string LastRun { get; set; }
    }
    public class RecentJobsOperations
    {
        /// <summary>
        /// Because the mutex is named, every instance in any process that opens MTXRJ waits on the
        /// same lock. It is created unowned, so each method calls WaitOne before touching the file.
        /// </summary>
        Mutex m_objMutex = new Mutex(false, "MTXRJ");

        public void UpdateJobData(RecentJobData job)
        {
            try
            {
                m_objMutex.WaitOne();
                
                string filePath = PathHelper.GetRecentJobsFilePath();
                XDocument xdoc;

                if (File.Exists(filePath))
                {
                    xdoc = XDocument.Load(filePath);

                }
                else
                {
                    xdoc = new XDocument(
                        new XElement("Jobs")
                    );
                }

                // Find existing job
                var existing = xdoc.Root.Elements("Job")
                                  .FirstOrDefault(x => (string)x.Element("JobName") == job.JobName);

                if (existing != null)
                {
                    // SetElementValue removes the child element when the value is null, so a null
                    // Status or LastRun drops that element instead of writing it empty.
                    existing.SetElementValue("JobName", job.JobName);
                    existing.SetElementValue("jobGuid", job.jobGuid);
                    existing.SetElementValue("Status", job.Status);
                    existing.SetElementValue("LastRun", job.LastRun);
                    // Moving the entry to the front keeps the list ordered by last update: with A,
                    // B and C stored, updating B gives B, A, C.
                    existing.Remove();
                    xdoc.Root.AddFirst(existing);
                }
                else
                {
                    var newJob = new XElement("Job",
                                    new XElement("JobName", job.JobName),
                                    new XElement("jobGuid", job.jobGuid),
                                    new XElement("Status", job.Status),
                                    new XElement("LastRun", job.LastRun)
                                 );

                    xdoc.Root.AddFirst(newJob);
                }
                // Keep only last 3 jobs
                foreach (var extra in xdoc.Root.Elements("Job").Skip(3).ToList())
                    extra.Remove();

                xdoc.Save(filePath);
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    // ReleaseMutex throws when this thread does not own the mutex, and that
                    // exception is ignored here.
                    m_objMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }
        }

        public List<RecentJobData> ListJobs()
        {
            var jobs = new List<RecentJobData>();

            try
            {
                m_objMutex.WaitOne();
                
                string filePath = PathHelper.GetRecentJobsFilePath();

                // The early return still passes through finally, so the mutex is released.
                if (!File.Exists(filePath))
                    return jobs;

                var xdoc = XDocument.Load(filePath);

                jobs = xdoc.Root.Elements("Job")
                          .Select(x => new RecentJobData
                          {
                              JobName = (string)x.Element("JobName"),
                              jobGuid = (string)x.Element("jobGuid"),
                              Status = (string)x.Element("Status"),
                              LastRun = (string)x.Element("LastRun")
                          })
                          .ToList();

                return jobs;
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    m_objMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }
            return jobs;
        }
    }
}
