/*
 * Copies one job's mailboxes between two tenants: StartMigration screens each mapped mail user
 * against the license, starts a task per admitted user and waits for all of them before it
 * returns. Each task takes a semaphore slot and gets a token for each tenant. It then walks the
 * mail folder tree through MigrateFolders, which calls MigrateMessages for each folder and itself
 * for the subfolders, and finally hands contacts, calendar and tasks to their own classes. The job
 * id, session id, license state and execution handler are fields set by StartMigration and read by
 * every task, so the other methods depend on it having run first. User status goes to the user
 * mapping store, and per-folder counts and errors go to the progress store and the migration
 * history.
 */
using ApplicationConfig;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EnumMailBox
{
    /// <summary>
    /// Runs the mailbox part of a job: for every mapped mail user, the mail folders, then contacts,
    /// calendar and tasks, each behind its job flag. At most 2 users run at once.
    /// </summary>
    public class MigrateMailBox
    {
        private ITool m_objToolConfig = GetObject.GetToolObject();
        /// <summary>
        /// Module id looked up in the tool's module list to find moduleName, and passed to every
        /// license call made for this part.
        /// </summary>
        private int m_ModuleIndex = 21;
        /// <summary>
        /// These and the fields down to m_objExecutionHandler are set by StartMigration before any
        /// user task starts, and are then read by every task without locking.
        /// </summary>
        private string m_jobId = "";
        private string m_SessionId = "";
        private LicenseApi.LicenseController m_LicenceService;
        private LicenseApi.ToolVersion m_licenseVersion;
        private CExecutionHandlerForBackend m_objExecutionHandler;
        private XmlUserMappingService m_objMappingService = new XmlUserMappingService();
        private XmlFileProgressService m_objFileProgressService = new XmlFileProgressService();
        /// <summary>
        /// Shared by all user tasks of this instance: MigrateUser marks the user Waiting, takes a
        /// slot, and gives it back in its inner finally, so a third user shows Waiting until one of
        /// the first two ends.
        /// </summary>
        private Semaphore m_SemaphoreForUsersControl = new Semaphore(2, 2);
        /// <summary>
        /// Capacity of the queue that sits between the download task and the create loop in
        /// MigrateMessages.
        /// </summary>
        private const int QUEUE_CAPACITY = 50;

        public void StartMigration(Job objJob, LogGenerator objLogger)
        {
            // Collects every started user task so the outer finally can wait for them, also after
            // a stop break or an exception.
            List<Task> UserEnumerationTasksList = new List<Task>();
            try
            {
                // With the mailbox part off, no task is started and no user status is written.
                if (objJob.isMailBoxSelected == false)
                {
                    objLogger.WriteLog("Mailbox was not selected", 38, "StartMigration");
                    return;
                }

                m_LicenceService = new LicenseApi.LicenseController(m_objToolConfig.GetToolIndex(), m_objToolConfig.GetToolName());
                m_licenseVersion = m_LicenceService.GetLicenceStatus(15);
                // Null when no module carries m_ModuleIndex; the null is passed to the license
                // calls unchanged.
                string moduleName = m_objToolConfig.GetModuleList().Find(m => m.ModuleId == m_ModuleIndex)?.ModuleName;

                m_jobId = objJob.Id;
                m_SessionId = objJob.SessionId;
                // One handler serves the whole job; its GetCurrentJobStatus is polled before each
                // user, each folder and each message to notice a stop.
                m_objExecutionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), m_jobId);

                foreach (UserMapping mapping in objJob.UserMappingList)
                {
                    // Users not marked for mail are passed over without any status being written
                    // for them.
                    if (mapping.SourceUser.isMail == false)
                    {
                        continue;
                    }
                    string errormessage = "";
                    MappedUser user = new MappedUser
                    {
                        srcUserId = mapping.SourceUser.UserId,
                        desUserId = mapping.DestinationUser.UserId
                    };

                    // The same paid and demo rules as the drive part: a refused user is marked
                    // Failed and the next one is tried.
                    if (m_licenseVersion == LicenseApi.ToolVersion.Paid)
                    {
                        // Checked only under a paid license; a license state that is neither Paid
                        // nor Demo passes both blocks, and the user runs without either check.
                        LicenseApi.ModuleStatus eScanStatus = m_LicenceService.GetModuleStatus(m_ModuleIndex, moduleName);
                        if (eScanStatus == LicenseApi.ModuleStatus.IsModuleValid)
                        {
                            if (m_LicenceService.GetItemStatusOnAddItem(m_ModuleIndex, moduleName, user.srcUserId, ref errormessage) == LicenseApi.ItemStatus.LimitExceed)
                            {
                                objLogger.WriteLog("license limit exceeded. Status: " + errormessage, 76, "StartMigration");
                                m_objMappingService.UpdateStatus(m_jobId, user.srcUserId, TypeEnum.Mailbox, StatusEnum.Failed, errormessage);
                                continue;
                            }
                        }
                        else
                        {
                            errormessage = "Please purchase License for migration.";
                            objLogger.WriteLog("Not Subsrcibed for Mail Migration", 84, "StartMigration");
                            m_objMappingService.UpdateStatus(m_jobId, user.srcUserId, TypeEnum.Mailbox, StatusEnum.Failed, errormessage);
                            continue;
                        }
                    }

                    if (m_licenseVersion == LicenseApi.ToolVersion.Demo)
                    {
                        // When this answers "Empty", the current user's id is saved as the demo
                        // user; any other answer admits only the user with that id, and every
                        // other user fails with "Demo limit exceeded.".
                        string existingUser = DemoUserTrack.DemoUserIdMailRetrive();
                        if (existingUser == "Empty")
                        {
                            DemoUserTrack.DemoUserIDMailSave(user.srcUserId);
                        }
                        else if (existingUser != user.srcUserId)
                        {
                            errormessage = "Demo Limit exceeded.";
                            m_objMappingService.UpdateStatus(m_jobId, user.srcUserId, TypeEnum.Mailbox, StatusEnum.Failed, errormessage);
                            objLogger.WriteLog("Demo limit reached. Skipping user " + user.srcUserId + " as demo user is " + existingUser + ".", 101, "StartMigration");
                            continue;
                        }
                    }

                    // Checked after the license checks, so a refused user is still marked Failed;
                    // a stop ends the loop, while users already started keep running and the
                    // finally still waits for them.
                    if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopping)
                    {
                        objLogger.WriteLog("Process Stopped by User", 108, "StartMigration");
                        break;
                    }

                    // Every task starts at once; the two-slot limit is applied inside MigrateUser,
                    // not here.
                    Task task = Task.Run(() =>
                    {
                        MigrateUser(objJob, user, objLogger);
                    });
                    UserEnumerationTasksList.Add(task);
                }
            }
            catch (Exception ex)
            {
                objLogger.WriteLog("expection in MigrateMailBox StartMigration " + ex.Message + " ", 121, "StartMigration");
            }
            finally
            {
                try
                {
                    // Blocks until every started user task ends; MigrateUser catches its own
                    // exceptions, and anything that still reaches this point is dropped.
                    Task.WhenAll(UserEnumerationTasksList).Wait();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// One user's mailbox, in the order mail, contacts, calendar, tasks. The first error any
        /// of them returns fails the user with that error.
        /// </summary>
        private void MigrateUser(Job objJob, MappedUser user, LogGenerator logger)
        {
            string Error = "";
            try
            {
                // Replaces the passed logger with one per user and job; the passed one is used
                // only if this constructor throws.
                logger = new LogGenerator(user.srcUserId + "Mail", m_jobId);
                // Waiting is written before the semaphore wait, and Running only once a slot is
                // held.
                m_objMappingService.UpdateStatus(m_jobId, user.srcUserId, TypeEnum.Mailbox, StatusEnum.Waiting, "");
                m_SemaphoreForUsersControl.WaitOne();
                try
                {
                    m_objMappingService.UpdateStatus(m_jobId, user.srcUserId, TypeEnum.Mailbox, StatusEnum.Running, "");

                    TokkenHandler sourceTokkenHandler = new TokkenHandler(objJob.SourceCredential.TenantId, objJob.SourceCredential.ClientId, objJob.SourceCredential.ClientSecret, logger);
                    // A token failure fills Error through ref and returns; the finally blocks
                    // still release the slot and mark the user Failed with that error.
                    sourceTokkenHandler.GetToken(ref Error);
                    if (!string.IsNullOrEmpty(Error))
                    {
                        logger.WriteLog("[Error]: Failed to get source token " + Error, 152, "MigrateUser");
                        return;
                    }
                    TokkenHandler destinationTokkenHandler = new TokkenHandler(objJob.DestinationCredential.TenantId, objJob.DestinationCredential.ClientId, objJob.DestinationCredential.ClientSecret, logger);
                    destinationTokkenHandler.GetToken(ref Error);
                    if (!string.IsNullOrEmpty(Error))
                    {
                        logger.WriteLog("[Error]: Failed to get destination token " + Error, 159, "MigrateUser");
                        return;
                    }

                    if (objJob.isEmailSelected)
                    {
                        MailOperations srcOps = new MailOperations(sourceTokkenHandler, logger, m_objExecutionHandler);
                        MailOperations desOps = new MailOperations(destinationTokkenHandler, logger, m_objExecutionHandler);
                        // Starts at the root with null parent ids and the two user ids as the
                        // first path segments; a folder-list read error anywhere in the tree ends
                        // up in Error.
                        MigrateFolders(objJob, user, srcOps, desOps, null, null, user.srcUserId, user.desUserId, logger, ref Error);
                    }
                    // kindError is cleared before each kind, so one kind's error is never read as
                    // the next kind's result.
                    string kindError = "";
                    if (objJob.isContactsSelected)
                    {
                        new MigrateContacts().StartContactMigration(objJob, user, ref kindError, m_licenseVersion);
                        Error = string.IsNullOrEmpty(Error) ? kindError : Error;
                    }
                    if (objJob.isCalendarSelected)
                    {
                        kindError = "";
                        new MigrateCalender().StartCalenderMigration(objJob, user, ref kindError, m_licenseVersion);
                        Error = string.IsNullOrEmpty(Error) ? kindError : Error;
                    }
                    if (objJob.isTasksSelected)
                    {
                        kindError = "";
                        new MigrateTask().StartTaskMigration(objJob, user, ref kindError, m_licenseVersion);
                        Error = string.IsNullOrEmpty(Error) ? kindError : Error;
                    }
                }
                finally
                {
                    // Released inside the outer try, so the slot comes back even when a token call
                    // or one of the kinds throws.
                    m_SemaphoreForUsersControl.Release();
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                logger.WriteLog(" exception in migrate user " + ex.Message + "  ", 195, "MigrateUser");
            }
            finally
            {
                try
                {
                    // A stop request comes first: calls cut short by it answer "Stopped by User"
                    // as an error.
                    if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopping)
                    {
                        m_objMappingService.UpdateStatus(m_jobId, user.srcUserId, TypeEnum.Mailbox, StatusEnum.Stopped, "Stopped by User");
                    }
                    else if (!string.IsNullOrEmpty(Error))
                    {
                        m_objMappingService.UpdateStatus(m_jobId, user.srcUserId, TypeEnum.Mailbox, StatusEnum.Failed, JsonConvertor.GetErrorMessage(Error));
                    }
                    else
                    {
                        m_objMappingService.UpdateStatus(m_jobId, user.srcUserId, TypeEnum.Mailbox, StatusEnum.Completed, "Success");
                    }
                }
                catch (Exception ex)
                {
                    logger.WriteLog(" exception in migrate user finally in update status " + ex.Message + "  ", 215, "MigrateUser");
                }
            }
        }

        /// <summary>
        /// Mirrors one level of the source folder tree: each source folder is matched by trimmed
        /// name, without case, to a destination folder under desParentId, or created; its messages
        /// are copied, then its subfolders. The include or exclude list applies to the top level
        /// only, so a kept folder brings its subfolders.
        /// </summary>
        private void MigrateFolders(Job objJob, MappedUser user, MailOperations srcOps, MailOperations desOps, string srcParentId, string desParentId, string srcPath, string desPath, LogGenerator logger, ref string Error)
        {
            string error = "";
            // error is reused for the destination read; it is still empty after a successful
            // source read, so the next check sees only the destination result.
            List<GraphMailFolder> sourceFolders = srcOps.GetMailFolders(ref error, user.srcUserId, srcParentId);
            if (!string.IsNullOrEmpty(error))
            {
                logger.WriteLog("[Error]: Unable to read source folders " + error, 233, "MigrateFolders");
                // Only folder-list read failures reach the caller's Error; creation failures and
                // per-folder exceptions below are logged or recorded in history and do not fail
                // the user.
                Error = error;
                return;
            }
            List<GraphMailFolder> destinationFolders = desOps.GetMailFolders(ref error, user.desUserId, desParentId);
            if (!string.IsNullOrEmpty(error))
            {
                logger.WriteLog("[Error]: Unable to read destination folders " + error, 240, "MigrateFolders");
                Error = error;
                return;
            }

            foreach (GraphMailFolder sourceFolder in sourceFolders)
            {
                try
                {
                    // A stop returns from this level; each caller level sees the same status at
                    // its next folder and returns too.
                    if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopping)
                    {
                        return;
                    }
                    string name = (sourceFolder.displayName ?? "").Trim();
                    // srcParentId is null only on the first call, so the filter applies to root
                    // folders alone.
                    if (srcParentId == null)
                    {
                        // Names match after trimming and without case, so a list entry " Inbox"
                        // matches folder "inbox"; a null list counts as no match, so with
                        // isMailFolInc set every root folder is left out.
                        bool isListed = objJob.ListExeIncMailFolder?.Any(f => string.Equals(f?.Trim(), name, StringComparison.OrdinalIgnoreCase)) == true;
                        // isMailFolInc keeps only listed folders and isMailFolExe drops the listed
                        // ones; with neither flag set, every folder is kept.
                        if ((objJob.isMailFolInc && !isListed) || (objJob.isMailFolExe && isListed))
                        {
                            logger.WriteLog("Folder left out by the folder filter: " + name, 259, "MigrateFolders");
                            continue;
                        }
                    }

                    // Paths use the untrimmed display name and grow from the user ids: srcPath
                    // "u1" with Inbox and then Work gives "u1/Inbox/Work" on a "/" separator.
                    string srcPathNew = Path.Combine(srcPath, sourceFolder.displayName ?? "");
                    string desPathNew = Path.Combine(desPath, sourceFolder.displayName ?? "");
                    // The destination list is read once per level before the loop, so folders
                    // created during it are not in the list; the first folder whose trimmed name
                    // matches wins.
                    string destinationFolderId = destinationFolders.Find(f => string.Equals((f.displayName ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))?.id;
                    if (string.IsNullOrEmpty(destinationFolderId))
                    {
                        string createError = "";
                        destinationFolderId = desOps.CreateFolder(sourceFolder.displayName, desParentId, user.desUserId, ref createError);
                        if (string.IsNullOrEmpty(destinationFolderId))
                        {
                            logger.WriteLog("Failed to create folder " + name + ": " + createError, 275, "MigrateFolders");
                            // A folder that cannot be created gets a Failed history record with
                            // zero counts and is skipped along with all its subfolders.
                            FileProgressStatus failed = XmlFileProgressService.InitProgressStatus(user.srcUserId, m_jobId, new MigrationStats(), srcPathNew, desPathNew, "Failed", logger, "Mail");
                            failed.Remark = createError;
                            new MigrationHistoryService(m_jobId, m_SessionId, TypeEnum.Mailbox, user.desUserId).Add(failed);
                            continue;
                        }
                    }

                    // Messages are copied before the descent, so an exception here skips this
                    // folder's subfolders through the catch below.
                    MigrateMessages(objJob, user, srcOps, desOps, sourceFolder.id, destinationFolderId, srcPathNew, desPathNew, logger);
                    MigrateFolders(objJob, user, srcOps, desOps, sourceFolder.id, destinationFolderId, srcPathNew, desPathNew, logger, ref Error);
                }
                catch (Exception ex)
                {
                    logger.WriteLog("Exception while migrating folder: " + ex.Message, 288, "MigrateFolders");
                }
            }
        }

        /// <summary>
        /// Streams the folder's messages from the source on a task of their own and creates each in
        /// the destination folder; a created message's source id goes into the items store, so a
        /// rerun skips it. One history record is written for the folder.
        /// </summary>
        private void MigrateMessages(Job objJob, MappedUser user, MailOperations srcOps, MailOperations desOps, string srcFolderId, string desFolderId, string srcPath, string desPath, LogGenerator logger)
        {
            MigrationHistoryService objHistoryService = new MigrationHistoryService(m_jobId, m_SessionId, TypeEnum.Mailbox, user.desUserId);
            MigrationStats stats = new MigrationStats();
            HashSet<string> errors = new HashSet<string>();
            // Progress starts at zero counts and is rewritten after every message; the history
            // gets only the final state.
            FileProgressStatus progress = XmlFileProgressService.InitProgressStatus(user.srcUserId, m_jobId, stats, srcPath, desPath, "Migrating Mails", logger, "Mail");
            CancellationTokenSource objCancel = new CancellationTokenSource();
            try
            {
                m_objFileProgressService.Write(progress);
                // Keyed by destination domain, both user ids, kind and source folder id; the
                // download task is given this same instance.
                ItemsDb objItemsDb = new ItemsDb(objJob.DesDomainName, user.srcUserId, user.desUserId, TypeEnum.Mailbox, srcFolderId, logger);
                // The queue hands messages from the download task to the loop below; objCancel's
                // token is how a stop reaches it.
                QueueForGraphContacts objQueue = new QueueForGraphContacts(QUEUE_CAPACITY, objCancel.Token);
                string startDate = objJob.isDateFilter ? objJob.StartDateForM : null;
                string endDate = objJob.isDateFilter ? objJob.EndDateForM : null;
                bool isLimited = m_licenseVersion == LicenseApi.ToolVersion.Demo;

                // Runs on its own task, so reading from the source overlaps with creating messages
                // in the loop; the date range and the demo limit affect only this side.
                Task download = Task.Run(() =>
                {
                    srcOps.DownloadAllMessagesInBatches(user.srcUserId, srcFolderId, objQueue, objItemsDb, 33, startDate, endDate, isLimited);
                });

                // The loop ends only on a message with isLast set or on a stop, so the download
                // side has to enqueue such a last message even when it fails; that message carries
                // the duplicate count and a possible error.
                while (true)
                {
                    GraphMessage message = objQueue.Dequeue();
                    if (message.isLast)
                    {
                        stats.Skipped = message.TotalDuplicateFalg;
                        if (!string.IsNullOrEmpty(message.ErrorForThisMessage))
                        {
                            errors.Add(message.ErrorForThisMessage);
                        }
                        break;
                    }
                    if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.Stopping)
                    {
                        errors.Add("Stopped by User");
                        // Cancels the queue's token before breaking; download.Wait below still
                        // waits for the download task to end.
                        objCancel.Cancel();
                        break;
                    }

                    string sourceId = message.id;
                    string error = "";
                    if (desOps.CreateMail(message, desFolderId, user.desUserId, ref error))
                    {
                        // The id is recorded only after a successful create, so a message that
                        // failed is offered again on a rerun.
                        objItemsDb.InsertItems(sourceId);
                        stats.Migrated++;
                    }
                    else
                    {
                        stats.Failed++;
                        errors.Add(error);
                    }
                    // During the loop Total counts only created and failed messages, and
                    // duplicates are added in the finally: 10 created, 2 failed and 3 duplicates
                    // show 12 here and 15 at the end.
                    stats.Total = stats.Migrated + stats.Failed;
                    progress = XmlFileProgressService.InitProgressStatus(user.srcUserId, m_jobId, stats, srcPath, desPath, "Migrating Mails", logger, "Mail");
                    m_objFileProgressService.Write(progress);
                }
                download.Wait();
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
                logger.WriteLog("Exception while migrating messages: " + ex.Message, 368, "MigrateMessages");
            }
            finally
            {
                try
                {
                    // Runs even after an exception, so partial counts still reach the history.
                    stats.Total = stats.Migrated + stats.Failed + stats.Skipped;
                    m_objFileProgressService.Write(progress, true);
                    progress = XmlFileProgressService.InitProgressStatus(user.srcUserId, m_jobId, stats, srcPath, desPath, "Success", logger, "Mail");
                    // Status stays "Success" only when there are no duplicates and no failures;
                    // otherwise it lists the counts, as in "(Total Processed :10, Total Duplicate
                    // : 3, Total Failed : 2)".
                    if (stats.Skipped != 0 || stats.Failed != 0)
                    {
                        progress.Status = string.Format("(Total Processed :{0}, Total Duplicate : {1}, Total Failed : {2})", stats.Migrated, stats.Skipped, stats.Failed);
                    }
                    // errors is a set, so an error text seen on many messages appears only once in
                    // the comma-joined remark.
                    progress.Remark = string.Join(",", errors);
                }
                catch (Exception ex)
                {
                    logger.WriteLog("Exception in MigrateMessages finally block: " + ex.Message, 385, "MigrateMessages");
                }
                // Outside the inner try, so one record is added for each call even if building the
                // final status failed; an exception from Add itself goes up to the per-folder
                // catch in MigrateFolders.
                objHistoryService.Add(progress);
            }
        }
    }
}
