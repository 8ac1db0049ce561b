/*
 * Runs one migration session for a job. It marks the job Active in the recent-jobs record, opens a
 * session whose id is stored on the job, and checks the license. It then runs the drive and
 * mailbox parts on two parallel tasks and blocks until both end. A finally block reads the job's
 * execution status to end the session as stopped by the user, Failed or Completed. It then marks
 * the job Inactive and copies the user mapping file into a per-session path. m_isFailed is shared
 * by both tasks and the catch around them.
 */
using ApplicationConfig;
using CommonAPI;
using EnumDrive;
using EnumMailBox;
using LicenseApi;
using LocalOprations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Backend
{
    public class Migration
    {
        private Job m_JobObj;
        private ToolVersion m_toolVersion;
        // Set when the run or the drive or mailbox part throws, so the session does not end as
        // Completed.
        private bool m_isFailed;
        /// <summary>
        /// Holds the drive and mailbox tasks so one Task.WhenAll call can wait on both.
        /// </summary>
        private List<Task> m_TasksList = new List<Task>();
        /// <summary>
        /// Read once per instance when the object is built; its tool index and name feed the
        /// license check.
        /// </summary>
        private ITool m_objToolConfig = ApplicationConfig.GetObject.GetToolObject();

        public Migration(Job objJob)
        {
            m_JobObj = objJob;
        }
        /// <summary>
        /// The outer catch only logs. Errors from recording the job as Active or from starting the
        /// session land there, and no session end status is written for them.
        /// </summary>
        public void StartMigration(LogGenerator objLogger)
        {
            
            RecentJobsOperations recentJobsOperations = new RecentJobsOperations();
            RecentJobData recentJobData = new RecentJobData();

            try
            {
                recentJobData.Status = "Active";
                recentJobData.JobName = m_JobObj.Name;
                recentJobData.jobGuid = m_JobObj.Id;
                // Uses the default DateTime.ToString, so the text follows the current culture's
                // date format.
                recentJobData.LastRun = DateTime.Now.ToString();
                recentJobsOperations.UpdateJobData(recentJobData);

                CExecutionHandlerForBackend objHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_JobObj.Id);

                XmlSessionService objSessionService = new XmlSessionService(m_JobObj.Id);
                string sessionID = objSessionService.StartSession();

                // Stored on the job so the session id travels with the object handed to both
                // migration parts.
                m_JobObj.SessionId = sessionID;

                try
                {
                    LicenseController controller = new LicenseController(m_objToolConfig.GetToolIndex(), m_objToolConfig.GetToolName());
                    m_toolVersion = controller.GetLicenceStatus(15);

                    // A progress file left for this job is removed before the parts start, so the
                    // run begins without it.
                    if (File.Exists(PathHelper.GetFileProgressFilePath(m_JobObj.Id)))
                    {
                        File.Delete(PathHelper.GetFileProgressFilePath(m_JobObj.Id));
                    }

                    // With demo_Expire neither task is started; EndSession is called with that
                    // reason and the method returns.
                    if (m_toolVersion == ToolVersion.demo_Expire)
                    {
                        objLogger.WriteLog("Demo period has expired. Please contact support to purchase the full version.", 61, "StartMigration");
                        objSessionService.EndSession(sessionID, "Demo period expired");
                        return;
                    }

                    Task driveTask = Task.Run(() =>
                    {
                        MigrateDrive(objLogger);
                    });


                    Task mailBoxTask = Task.Run(() =>
                    {
                        MigrateMailBox(objLogger);
                    });

                    m_TasksList.Add(driveTask);
                    m_TasksList.Add(mailBoxTask);
                    // Wait blocks this thread until both tasks finish. Each part catches its own
                    // exceptions, so it normally returns without throwing.
                    Task.WhenAll(m_TasksList).Wait();
                }
                catch (Exception ex)
                {
                    objLogger.WriteLog(" Migration failed " + ex.ToString(), 90, "StartMigration");
                    m_isFailed = true;
                }
                finally
                {
                    try
                    {
                        // Read after both tasks finish. Stopping wins over m_isFailed, so a
                        // stopped run reports the stop even if a part failed.
                        StatusEnum currentStatus = objHandler.GetCurrentJobStatus();

                        recentJobData.Status = "Inactive";

                        if (currentStatus == StatusEnum.Stopping)
                        {
                            objLogger.WriteLog("Process Stopped by User", 87, "StartMigration");
                            objSessionService.EndSession(sessionID, "Process Stopped by User");
                        }
                        else
                        {
                            objSessionService.EndSession(sessionID, m_isFailed ? "Failed" : "Completed");
                        }

                        string sourcePath = PathHelper.GetUserMappingFilePath(m_JobObj.Id);
                        string persistentPath = PathHelper.GetUserItemDirPathForSession(m_JobObj.Id, sessionID);

                        // Written before the copy, so the job is recorded Inactive even if the
                        // copy below fails.
                        recentJobsOperations.UpdateJobData(recentJobData);

                        // File.Copy without the overwrite flag throws if the destination already
                        // exists; that lands in the catch below.
                        File.Copy(sourcePath, persistentPath);
                    }
                    catch (Exception)
                    { }                  
                }
            }
            catch (Exception ex)
            {
                objLogger.WriteLog(" Something went wrong in session" + ex?.ToString(), 109, "StartMigration");
            }
        }

        /// <summary>
        /// Exceptions are logged and kept here so a drive failure never stops the mailbox task; the
        /// session then ends Failed.
        /// </summary>
        private void MigrateDrive(LogGenerator objLogger)
        {
            try
            {
                MigrateDrive objMigrateDrive = new MigrateDrive();
                objMigrateDrive.StartMigration(m_JobObj, objLogger);
            }
            catch (Exception ex)
            {
                objLogger.WriteLog(" Drive migration failed " + ex.ToString(), 149, "MigrateDrive");
                m_isFailed = true;
            }
        }

        /// <summary>
        /// Exceptions are logged and kept here so a mailbox failure never stops the drive task; the
        /// session then ends Failed.
        /// </summary>
        private void MigrateMailBox(LogGenerator objLogger)
        {
            try
            {
                MigrateMailBox objMigrateMailBox = new MigrateMailBox();
                objMigrateMailBox.StartMigration(m_JobObj, objLogger);
            }
            catch (Exception ex)
            {
                objLogger.WriteLog(" Mailbox migration failed " + ex.ToString(), 165, "MigrateMailBox");
                m_isFailed = true;
            }
        }
    }
}
