/*
 * Copies each selected user's drive from a source tenant to a destination tenant. StartMigration
 * reads the job into shared fields, applies license and demo checks to each mapped user, and
 * starts one pool task per user that runs MigrateUser. MigrateUser gets tokens for both tenants,
 * finds or creates a destination folder named after the source user id, and walks the source tree
 * through the mutual recursion of ProcessItem and EnumerateFolder. Each missing file is copied by
 * MigrateFile on its own task, either in one request or, above the chunk size, through
 * DownloadFile feeding MigrateLargeFile over a queue. When permission migration is selected,
 * MigratePermissions maps source grantees through the job's user mapping, diffs them against the
 * destination item and applies the adds, deletes and updates.
 */
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static CommonAPI.CommonModels;
using static MOCommunicator.OneDriveOperations;
namespace EnumDrive
{
    /// <summary>
    /// One instance serves one job. StartMigration must fill the credential, job, session, license
    /// and flag fields before it starts any user task, because every MigrateUser, MigrateFile and
    /// permission task reads those fields at the same time.
    /// </summary>
    public class MigrateDrive
    {
        /// <summary>
        /// Starts empty and is replaced in StartMigration with the job's source tenant id, client
        /// id and client secret. MigrateUser builds the source token handler from it.
        /// </summary>
        Credentials m_SrcCred = new Credentials();
        /// <summary>
        /// Destination counterpart of m_SrcCred. It is filled the same way and read by MigrateUser
        /// for the destination token handler.
        /// </summary>
        Credentials m_DesCred = new Credentials();
        /// <summary>
        /// StartMigration reads the tool name and index from this object before anything else, so
        /// the literal values given to m_ToolIndex and m_ToolName below are replaced before the
        /// license controller is built.
        /// </summary>
        ApplicationConfig.ITool m_objToolConfig = ApplicationConfig.GetObject.GetToolObject();
        int m_ToolIndex = 21;
        string m_ToolName = "Solrevo Office 365 Migration";
        string m_ModuleName = "One Drive To One Drive Migration";
        string m_jobId = "";
        /// <summary>
        /// Created in StartMigration after the drive-selected check. Per-user module checks use it,
        /// and MigrateFile calls its storage check for every file.
        /// </summary>
        LicenseApi.LicenseController m_LicenceService;
        /// <summary>
        /// Set once per job from GetLicenceStatus. Paid runs the per-user module checks, Demo turns
        /// on the demo rules, and MigrateFile skips the storage check's result only when this is
        /// Demo.
        /// </summary>
        LicenseApi.ToolVersion m_licenseVersion;
        /// <summary>
        /// Used only for the first "Fetching Data" progress record that MigrateUser writes. All
        /// later progress writes go through fileProgressStatusService.
        /// </summary>
        LocalOprations.XmlFileProgressService m_objFileProgressService = new XmlFileProgressService();
        int m_ModuleIndex = 20;
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes. A file strictly larger than this takes the chunked
        /// path, and DownloadFile reads it in ranges of this many bytes.
        /// </summary>
        private readonly int m_chunkSize = 10 * 1024 * 1024;
        /// <summary>
        /// Defaults to true but is always replaced by the job's isDrivePermissions in
        /// StartMigration. It gates MigratePermissions for both folders and files.
        /// </summary>
        private bool m_DrivePermissionMigrationSelected = true;
        private string m_SessionId = string.Empty;
        /// <summary>
        /// Becomes true in StartMigration only when the license version is Demo. MigrateFile then
        /// enforces m_demoLimitManager's results.
        /// </summary>
        private bool m_isDemo = false;
        private const int MAX_ITEMS_DEMO = 20;
        private const long MAX_SIZE_DEMO = 20 * 1024 * 1024;

        /// <summary>
        /// Writes each mapped user's Drive status (Waiting, Running, Failed, Stopped, Completed)
        /// together with a message for the job.
        /// </summary>
        XmlUserMappingService objMappingService = new XmlUserMappingService();
        /// <summary>
        /// Shared by all user and file tasks for progress writes. A second argument of true is
        /// passed on the writes made after a folder listing and after a file ends.
        /// </summary>
        LocalOprations.XmlFileProgressService fileProgressStatusService = new XmlFileProgressService();
        /// <summary>
        /// One limit manager shared by every user task. MigrateFile asks CanAddItem before each
        /// file and calls AddItem after each successful upload, so the count covers the whole job
        /// rather than one user.
        /// </summary>
        DemoLimitManager m_demoLimitManager = new DemoLimitManager(20, 20 * 1024 * 1024);
        /// <summary>
        /// Set by any MigrateFile that gets MaxFileLimitReached. Because it is an instance field,
        /// the loops in MigrateUser and EnumerateFolder for every user return once it is true, and
        /// each user's final status then becomes Failed with the demo message.
        /// </summary>
        bool m_DemMaxFileLimitReached = false;
        /// <summary>
        /// Copied from the job's isModifiedFileSelectedD. When true, a file that already exists at
        /// the destination is copied again if its source copy was modified later.
        /// </summary>
        bool m_IsFileModifiedFilter = false;
       /// <summary>
       /// Built in StartMigration for this job id. The loops poll it for Stopping, and
       /// MigrateFile's finally block checks it for Stopped.
       /// </summary>
       LocalOprations.CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// Two user slots for the whole job. MigrateUser waits on it after marking the user Waiting
        /// and releases it in finally, once all of that user's file tasks have ended.
        /// </summary>
        Semaphore m_SemaphoreForUsersControl = new Semaphore(2, 2);



        /// <summary>
        /// Entry point for one job. It checks drive selection, loads the license, copies the job
        /// settings into fields, then starts one MigrateUser task per eligible user in list order.
        /// It returns only after every started task has ended.
        /// </summary>
        public void StartMigration(CommonAPI.Job objJob, CommonAPI.LogGenerator objLogger)
        {
            // Declared outside the try so that the finally block can still wait on tasks started
            // before an exception or a break.
            List<Task> UserEnumerationTasksList = new List<Task>();
            try
            {
                m_ToolName = m_objToolConfig.GetToolName();
                m_ToolIndex = m_objToolConfig.GetToolIndex();

                // Returning here happens before the license and credentials are set. No task has
                // started, so the finally block waits on an empty list.
                if (objJob.isDriveSelected == false)
                {
                    objLogger.WriteLog("Drive was not selected", 63, "StartMigration");
                    return;
                }

                m_LicenceService = new LicenseApi.LicenseController(nToolIndex: m_ToolIndex, strToolName: m_ToolName);
                // The resulting version decides which branch below applies to each user: Paid runs
                // module and item checks, Demo runs the single-user rule, and any other value
                // skips both.
                m_licenseVersion = m_LicenceService.GetLicenceStatus(nremove: 15);




                LocalOprations.XmlExecutionStatusService execution = new LocalOprations.XmlExecutionStatusService();

                // These settings are copied into fields before any task starts, because
                // MigrateUser and MigrateFile read the fields and never the job object.
                m_IsFileModifiedFilter = objJob.isModifiedFileSelectedD;
                m_SessionId = objJob.SessionId;
                m_jobId = objJob.Id;
                this.m_DrivePermissionMigrationSelected = objJob.isDrivePermissions;

                // Only tenant id, client id and client secret are taken from each job credential.
                // MigrateUser passes them to the token handlers.
                m_DesCred = new Credentials
                {
                    TenantId = objJob.DestinationCredential.TenantId,
                    ClientId = objJob.DestinationCredential.ClientId,
                    ClientSecret = objJob.DestinationCredential.ClientSecret,
                };
                m_SrcCred = new Credentials
                {
                    TenantId = objJob.SourceCredential.TenantId,
                    ClientId = objJob.SourceCredential.ClientId,
                    ClientSecret = objJob.SourceCredential.ClientSecret,
                };

                // Bound to this job's id. GetCurrentJobStatus on it is how the user, folder and
                // file loops learn that a stop was requested.
                m_objExecutionHandler = new LocalOprations.CExecutionHandlerForBackend(execution, m_jobId);
                try
                {
                    // Users are handled in list order. Only mappings whose source user has isDrive
                    // set are considered, and the others are passed over without any status
                    // update.
                    for (int nSourceUsersIndex = 0; nSourceUsersIndex < objJob.UserMappingList.Count; nSourceUsersIndex++)
                    {
                        MappedUser user;
                        string errormessage = "";
                        if (objJob.UserMappingList[nSourceUsersIndex].SourceUser.isDrive == true)
                        {
                            // A new MappedUser is built on each iteration, so the lambda passed to
                            // Task.Run below captures this iteration's user and not a later one.
                            user = new MappedUser
                            {
                                srcUserId = objJob.UserMappingList[nSourceUsersIndex].SourceUser.UserId,
                                desUserId = objJob.UserMappingList[nSourceUsersIndex].DestinationUser.UserId
                            };
                            // The module status is fetched again for each user, so a change in
                            // license state between users is seen by the users that follow.
                            LicenseApi.ModuleStatus eScanStatus = m_LicenceService.GetModuleStatus(m_ModuleIndex, m_ModuleName);
                            if (m_licenseVersion == LicenseApi.ToolVersion.Paid)
                            {
                                if (eScanStatus == LicenseApi.ModuleStatus.IsModuleValid)
                                {
                                    // A valid module still has a per-item check for this source
                                    // user. GetItemStatusOnAddItem fills errormessage by ref, and
                                    // that text becomes the user's Failed message when the limit
                                    // is exceeded.
                                    if (m_LicenceService.GetItemStatusOnAddItem(m_ModuleIndex, m_ModuleName, user.srcUserId, ref errormessage) == LicenseApi.ItemStatus.LimitExceed)
                                    {
                                        objLogger.WriteLog("license limit exceeded. Status: " + errormessage, 151, "StartMigration");
                                        objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Failed, errormessage);
                                        continue;
                                    }
                                }
                                else if (eScanStatus == LicenseApi.ModuleStatus.NotSubscribed)
                                {
                                    // A module that is not subscribed marks this user Failed with
                                    // the purchase message and moves on to the next user. No task
                                    // is started for it.
                                    errormessage = "Please purchase License for migration.";
                                    objLogger.WriteLog("Not Subsrcibed for Drive Migration", 159, "StartMigration");
                                    objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Failed, errormessage);
                                    continue;
                                }
                                else
                                {
                                    // Any module status other than valid or not subscribed is
                                    // logged as expired and fails the user with the same purchase
                                    // message.
                                    errormessage = "Please purchase License for migration.";
                                    objLogger.WriteLog("License Expired", 166, "StartMigration");
                                    objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Failed, errormessage);
                                    continue;
                                }
                            }

                            // Demo allows one drive user, remembered through DemoUserTrack. When
                            // nothing is stored yet ("Empty"), this user is saved. The same user
                            // then passes on later runs, and any other user is marked Failed. For
                            // example, with userA stored, userA passes and userB fails with "Demo
                            // Limit exceeded.".
                            if (m_licenseVersion == LicenseApi.ToolVersion.Demo)
                            {
                                m_isDemo = true;
                                string existingUser = LocalOprations.DemoUserTrack.DemoUserIdDriveRetrive();
                                if (existingUser == "Empty")
                                {
                                    LocalOprations.DemoUserTrack.DemoUserIdDriveSave(user.srcUserId);
                                }
                                else if (existingUser != user.srcUserId)
                                {
                                    errormessage = "Demo Limit exceeded.";
                                    objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Failed, errormessage);
                                    objLogger.WriteLog("Demo limit reached. Skipping user " + (user.srcUserId) + " as demo user is " + existingUser + ".", 191, "StartMigration");
                                    continue;
                                }
                            }

                            // The stop check happens before each user's task starts. break leaves
                            // tasks that already started running, and the finally block below
                            // still waits for them.
                            if (m_objExecutionHandler.GetCurrentJobStatus() == CommonAPI.StatusEnum.Stopping)
                            {
                                objLogger.WriteLog("Process Stopped by User", 201, "StartMigration");
                                break;
                            }

                            // The task is not awaited here, so users queue up on the pool.
                            // MigrateUser itself blocks on m_SemaphoreForUsersControl to keep two
                            // running.
                            Task task = Task.Run(() =>
                            {
                                MigrateUser(user, objLogger);
                            });
                            UserEnumerationTasksList.Add(task);
                        }

                    }

                }
                catch (Exception ex)
                {
                    // An exception inside the loop ends the remaining iterations. Users already
                    // started continue and are waited for in finally.
                    objLogger.WriteLog("expection in MigrateDrive2 StartMigration forloop " + ex.Message + " ", 213, "StartMigration");

                }
            }
            catch (Exception ex)
            {
                objLogger.WriteLog("expection in MigrateDrive2 StartMigration " + ex.Message + " ", 218, "StartMigration");
            }
            finally
            {
                try
                {
                    // Blocks the caller until every user task ends. Exceptions from the tasks are
                    // swallowed here, since MigrateUser already logs its own.
                    Task.WhenAll(UserEnumerationTasksList).Wait();
                }
                catch (Exception) { }

            }

        }

        /// <summary>
        /// Runs one user's migration on a pool task. At most 2 users run at once because of
        /// m_SemaphoreForUsersControl. The user is shown as Waiting before waiting for that slot and
        /// as Running once it is granted.
        /// </summary>
        private void MigrateUser(MappedUser user, CommonAPI.LogGenerator logger)
        {
            // Holds errors from the token, listing and root-folder steps only. The finally block
            // marks the user Failed when it is non-empty. File and permission errors use their own
            // variables and do not reach it.
            string Error = "";
            // Collects every MigrateFile task started anywhere in this user's tree through
            // ProcessItem. The finally block waits on all of them before giving up the user slot.
            List<Task> listFilesParallelTasks = new List<Task>();
            try
            {
                // This progress record is written before waiting for a user slot, so a queued user
                // already shows "Fetching Data" at Root.
                CommonAPI.FileProgressStatus fileProgressStatus = LocalOprations.XmlFileProgressService.InitProgressStatus(user.srcUserId, m_jobId, new CommonAPI.MigrationStats(), "Root", "Root", "Fetching Data", logger, "Drive");
                m_objFileProgressService.Write(fileProgressStatus);
                // From here on the user has a logger of its own, keyed by the source user id plus
                // "Drive" and the job id. The job logger that was passed in is used only in the
                // call above.
                logger = new CommonAPI.LogGenerator(user.srcUserId + "Drive", m_jobId);

                objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Waiting, "");
                // Blocks this pool thread until one of the two job-wide user slots is free.
                m_SemaphoreForUsersControl.WaitOne();
                objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Running, "");



                // A token failure returns at once. The finally block still waits on the empty task
                // list, releases the slot, and marks the user Failed because Error is set.
                MOCommunicator.TokkenHandler sourceTokkenHandler = new MOCommunicator.TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger);
                sourceTokkenHandler.GetToken(ref Error);
                if (string.IsNullOrEmpty(Error) == false)
                {
                    logger.WriteLog("[Error]: Failed to get source token " + Error, 259, "MigrateUser");
                    return;
                }

                MOCommunicator.TokkenHandler destinationTokkenHandler = new MOCommunicator.TokkenHandler(m_DesCred.TenantId, m_DesCred.ClientId, m_DesCred.ClientSecret, logger);
                destinationTokkenHandler.GetToken(ref Error);
                if (string.IsNullOrEmpty(Error) == false)
                {
                    logger.WriteLog("[Error]:Failed to get destination token " + Error, 268, "MigrateUser");
                    return;
                }

                // Both operation objects share the job's execution handler, so a stop request is
                // visible inside their calls as well.
                MOCommunicator.OneDriveOperations srcOps = new MOCommunicator.OneDriveOperations(objTokenHandler: sourceTokkenHandler, objLogger: logger, exutionHandler: m_objExecutionHandler);
                MOCommunicator.OneDriveOperations desOps = new MOCommunicator.OneDriveOperations(objTokenHandler: destinationTokkenHandler, objLogger: logger, exutionHandler: m_objExecutionHandler);

                string sourceRootId = "";
                string destinationRootId = "";

                // Top-level source items. Each one is passed to ProcessItem below and recursed
                // into when it is a folder.
                List<ItemDetails> sourceItems = srcOps.GetItems(folderId: sourceRootId, user.srcUserId, ref Error);
                if (string.IsNullOrEmpty(Error) == false)
                {
                    logger.WriteLog("[Error]:Unable to read source root " + Error, 282, "MigrateUser");
                    return;
                }

                // This first destination listing is used only to look for an existing folder named
                // after the source user.
                List<ItemDetails> destinationItem = desOps.GetItems(destinationRootId, user.desUserId, ref Error);
                if (string.IsNullOrEmpty(Error) == false)
                {
                    logger.WriteLog("[Error] Fetching items :" + Error, 289, "MigrateUser");
                    return;
                }

                // Names are lowercased into the key, so the lookup is case-insensitive. When two
                // items differ only in case (Report.docx and report.docx), the first one listed
                // wins. An item whose Name cannot be lowercased is skipped by the empty catch.
                Dictionary<string, ItemDetails> destinationMap = new Dictionary<string, ItemDetails>();
                foreach (MOCommunicator.OneDriveOperations.ItemDetails item in destinationItem)
                {
                    try
                    {
                        if (!destinationMap.ContainsKey(item.Name.ToLower()))
                        {
                            destinationMap.Add(item.Name.ToLower(), item);
                        }
                    }
                    catch (Exception) { }
                }

                string destinationRootFolderId = "";
                // Everything copied for this user goes under a destination folder named after the
                // source user id. An existing folder with that name, in any case, is reused.
                // Otherwise a new one is created at the top level.
                if (destinationMap.ContainsKey(user.srcUserId.ToLower()))
                {
                    destinationRootFolderId = destinationMap[user.srcUserId.ToLower()].Id;
                }
                else
                {
                    // An empty id from CreateFolder is only logged here. The listing below then
                    // runs with that id, and its error check decides whether the user stops.
                    destinationRootFolderId = desOps.CreateFolder(Name: user.srcUserId, ParentFolderId: "", UserId: user.desUserId, ref Error);
                    if (string.IsNullOrEmpty(destinationRootFolderId))
                    {
                        logger.WriteLog("Failed to create root folder due to Error :" + Error, 318, "MigrateUser");
                    }
                }
                // The listing and map are rebuilt for the contents of the container folder,
                // because top-level source items are compared with what is inside it, not with the
                // destination root.
                destinationItem = desOps.GetItems(folderId: destinationRootFolderId, user.desUserId, ref Error);
                if (string.IsNullOrEmpty(Error) == false)
                {
                    logger.WriteLog("[Error] Fetching items :" + Error, 326, "MigrateUser");
                    return;
                }
                destinationMap = new Dictionary<string, ItemDetails>();
                foreach (MOCommunicator.OneDriveOperations.ItemDetails item in destinationItem)
                {
                    try
                    {
                        if (!destinationMap.ContainsKey(item.Name.ToLower()))
                        {
                            destinationMap.Add(item.Name.ToLower(), item);
                        }
                    }
                    catch (Exception) { }
                }

                // Three file slots for this user. ProcessItem takes one before starting a
                // MigrateFile task and MigrateFile releases it, so with two users the job has up
                // to six files in flight.
                Semaphore objSemaphoreForFilesControlling = new Semaphore(3, 3);


                foreach (ItemDetails item in sourceItems)
                {
                    try
                    {
                        // Checked before each top-level item. Returning here ends this user's
                        // walk, but the finally block still waits for file tasks that already
                        // started.
                        if (m_DemMaxFileLimitReached == true)
                        {
                            logger.WriteLog("Demo max file limit reached. Skipping remaining files.", 352, "MigrateUser");
                            return;
                        }

                        // A stop request ends the walk here. The finally block then marks the user
                        // Stopped, unless Error is already set.
                        if (m_objExecutionHandler.GetCurrentJobStatus() == CommonAPI.StatusEnum.Stopping)
                        {
                            logger.WriteLog(" execution is stopped  ", 359, "MigrateUser");
                            return;
                        }

                        // The display paths start at the user ids. ProcessItem appends each item
                        // name with Path.Combine, so a top-level folder Docs becomes userA plus
                        // Docs joined by the platform separator.
                        string srcPath = user.srcUserId;
                        string desPath = user.desUserId;

                        // Top-level items are created inside the container folder and matched
                        // against the container's map, not the drive root.
                        ProcessItem(item, srcOps, desOps, user.srcUserId, user.desUserId, destinationRootFolderId, destinationMap, logger, srcPath, desPath, objSemaphoreForFilesControlling, listFilesParallelTasks);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog(" exception in migrate user " + ex.Message + "  ", 371, "MigrateUser");
                    }
                }

            }
            catch (Exception ex)
            {
                logger.WriteLog(" exception in migrate user " + ex.Message + "  ", 378, "MigrateUser");
            }
            finally
            {
                try
                {
                    try
                    {
                        // All file tasks of this user must end before the slot is released, so a
                        // new user cannot start while this user's uploads are still running.
                        Task.WhenAll(listFilesParallelTasks).Wait();
                        m_SemaphoreForUsersControl.Release();
                    }
                    catch (Exception) { }
                    // Final status, in priority order: a non-empty Error gives Failed with the
                    // converted message, a Stopping job gives Stopped, the demo flag gives Failed,
                    // and anything else gives Completed. Failures of single files are written to
                    // the history and do not change this status.
                    CommonAPI.StatusEnum eTheStatus = m_objExecutionHandler.GetCurrentJobStatus();
                    if (!string.IsNullOrEmpty(Error))
                    {
                        objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Failed, CommonAPI.JsonConvertor.GetErrorMessage(Error));
                    }
                    else if (eTheStatus == CommonAPI.StatusEnum.Stopping)
                    {
                        objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Stopped, "Stopped by User");
                    }
                    else if (m_DemMaxFileLimitReached)
                    {
                        objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Failed, "Demo max file limit reached.");
                    }
                    else
                    {
                        objMappingService.UpdateStatus(m_jobId, user.srcUserId, CommonAPI.TypeEnum.Drive, CommonAPI.StatusEnum.Completed, "Success");
                    }
                }
                catch (Exception ex)
                {
                    logger.WriteLog(" exception in migrate user finally in update status " + ex.Message + "  ", 415, "MigrateUser");
                }
            }
        }

        /// <summary>
        /// Handles one source item against its parent's destination map. A file may get a
        /// MigrateFile task. A folder is found or created, its permissions may be copied, and
        /// EnumerateFolder then descends into it, so the walk is depth-first on the calling thread.
        /// </summary>
        private void ProcessItem(ItemDetails item, OneDriveOperations srcOps, OneDriveOperations desOps, string srcUser, string desUser, string destParent, Dictionary<string, ItemDetails> destMap, CommonAPI.LogGenerator logger, string srcPath, string desPath, Semaphore objSemaphoreForFilesControlling, List<Task> listFilesParallelTasks)
        {
            try
            {
                // One history writer per item, keyed by job, session, Drive and destination user.
                // Here it records only skipped files, since MigrateFile builds its own writer.
                LocalOprations.MigrationHistoryService objHistoryService = new LocalOprations.MigrationHistoryService(m_jobId, m_SessionId, CommonAPI.TypeEnum.Drive, desUser);
                // srcPath and desPath arrive as the parent's paths and are extended with this
                // item's name. Folder children receive the extended paths.
                srcPath = Path.Combine(srcPath, item.Name);
                desPath = Path.Combine(desPath, item.Name);

                // Built for every item but stored only when a file is skipped, as the history
                // record of that skip.
                CommonAPI.FileProgressStatus fileProgressStatus = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUser, m_jobId, new CommonAPI.MigrationStats(), srcPath, desPath, null, logger, "Drive");
                string Error = "";

                // The lookup key is trimmed and lowercased. Destination map keys are lowercased
                // but not trimmed, so surrounding spaces count on the destination side.
                string fileOrfolderNameTrimmed = item.Name.Trim();
                string itemName = fileOrfolderNameTrimmed.ToLower();

                if (item.isFile)
                {
                    logger.WriteLog("Item is a file: " + fileOrfolderNameTrimmed, 451, "ProcessItem");
                    if (!destMap.ContainsKey(itemName))
                    {
                        // The slot is taken on the enumerating thread before the task starts. The
                        // walk therefore pauses while three files of this user are in flight, and
                        // MigrateFile releases the slot when it ends.
                        objSemaphoreForFilesControlling.WaitOne();
                        Task task = Task.Run(() =>
                        {
                            MigrateFile(item, srcOps, desOps, srcUser, desUser, destParent, srcPath, desPath, logger, objSemaphoreForFilesControlling);
                        });
                        listFilesParallelTasks.Add(task);
                    }
                    else
                    {
                        // With the filter on, an existing destination file is copied again only
                        // when it is older than the source. For example, destination 10:00 and
                        // source 11:30 copies, while equal times skip. A timestamp that fails to
                        // parse reaches the empty catch, and the file is neither copied nor
                        // recorded.
                        if (this.m_IsFileModifiedFilter)
                        {
                            try
                            {
                                if (DateTime.Parse(destMap[itemName].lastModifiedDateTime) < DateTime.Parse(item.lastModifiedDateTime))
                                {
                                    objSemaphoreForFilesControlling.WaitOne();
                                    Task task = Task.Run(() =>
                                    {
                                        MigrateFile(item, srcOps, desOps, srcUser, desUser, destParent, srcPath, desPath, logger, objSemaphoreForFilesControlling);
                                    });
                                    listFilesParallelTasks.Add(task);
                                }
                                else
                                {
                                    // The skipped file is written to the history with status
                                    // Skipped, and no file slot is taken.
                                    fileProgressStatus.Remark = "File already exists in destination. Skipping migration for this file.";
                                    fileProgressStatus.Status = "Skipped";
                                    objHistoryService.Add(fileProgressStatus);
                                    logger.WriteLog("File already exists in destination. Skipping: " + fileOrfolderNameTrimmed, 483, "ProcessItem");
                                }
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            // With the filter off, any name match counts as already migrated,
                            // whatever the sizes or dates.
                            fileProgressStatus.Remark = "File already exists in destination. Skipping migration for this file.";
                            fileProgressStatus.Status = "Skipped";
                            objHistoryService.Add(fileProgressStatus);
                            logger.WriteLog("File already exists in destination. Skipping: " + fileOrfolderNameTrimmed, 497, "ProcessItem");
                        }

                    }
                }
                else
                {
                    logger.WriteLog("Item is a folder: " + fileOrfolderNameTrimmed, 505, "ProcessItem");
                    string folderId;
                    // An existing destination folder of the same name, in any case, is reused by
                    // id, and its contents are later compared item by item.
                    if (destMap.ContainsKey(itemName))
                    {
                        logger.WriteLog("Folder already exists in destination: " + fileOrfolderNameTrimmed, 511, "ProcessItem");
                        folderId = destMap[itemName].Id;
                    }
                    else
                    {
                        logger.WriteLog("Creating folder in destination: " + fileOrfolderNameTrimmed, 516, "ProcessItem");
                        // The folder is created under destParent with the trimmed name. On error
                        // the return skips this folder's whole subtree, and later siblings
                        // continue.
                        folderId = desOps.CreateFolder(fileOrfolderNameTrimmed, destParent, desUser, ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            logger.WriteLog($"[Error] creating folder '{fileOrfolderNameTrimmed}': {Error}", 521, "ProcessItem");
                            return;
                        }
                    }

                    // Folder permissions are copied before its contents. An error from it is left
                    // in Error and does not stop the descent below.
                    if (this.m_DrivePermissionMigrationSelected)
                    {
                        MigratePermissions(srcOps, desOps, srcUser, desUser, item.Id, folderId, logger, ref Error);
                    }

                    // folderId becomes the destination parent for this folder's children, which
                    // continues the ProcessItem and EnumerateFolder recursion one level down.
                    EnumerateFolder(item, srcOps, desOps, srcUser, desUser, folderId, srcPath, desPath, logger, objSemaphoreForFilesControlling, listFilesParallelTasks);
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($" exception in  processItem {ex.Message}", 537, "ProcessItem");
            }
        }

        /// <summary>
        /// Lists a source folder's children and the children of its matching destination folder
        /// (destParent), builds a name map from the destination side, and hands each source child
        /// to ProcessItem together with that map.
        /// </summary>
        private void EnumerateFolder(ItemDetails folder, OneDriveOperations srcOps, OneDriveOperations desOps, string srcUser, string desUser, string destParent, string SrcPath, string DesPath, CommonAPI.LogGenerator logger, Semaphore objSemaphoreForFilesControlling, List<Task> listFilesParallelTasks)
        {
            try
            {
                string error = "";

                // Counters start at zero for this folder. The record is written with "Fetching
                // data" before the listings and written again after them.
                CommonAPI.MigrationStats migrationStats = new CommonAPI.MigrationStats()
                {
                    Id = folder.Id,
                    Name = folder.Name,
                    Migrated = 0L,
                    Failed = 0L,
                    Skipped = 0L
                };
                CommonAPI.FileProgressStatus fileProgressStatus = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUser, m_jobId, migrationStats, SrcPath, DesPath, "Fetching data", logger, "Drive");
                this.fileProgressStatusService.Write(fileProgressStatus);

                // The source children are found by the source folder's id, while the destination
                // side below uses destParent, which is the id that ProcessItem found or created.
                List<ItemDetails> sourceItems = srcOps.GetItems(folderId: folder.Id, srcUser, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"[Error] getting source items for folder '{folder.Name}': {error}", 578, "EnumerateFolder");
                    return;
                }
                logger.WriteLog(string.Format("Source items found: {0}", sourceItems.Count), 581, "EnumerateFolder");

                // A failure here returns without processing any of this folder's children, and
                // sibling folders at higher levels go on.
                List<ItemDetails> destinationItems = desOps.GetItems(folderId: destParent, desUser, ref error);
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"[Error] getting destination items for folder '{folder.Name}': {error}", 589, "EnumerateFolder");
                    return;
                }
                logger.WriteLog(string.Format("Destination items found: {0}", destinationItems.Count), 593, "EnumerateFolder");

                // Same rule as in MigrateUser: keys are lowercased names, the first item listed
                // wins on a case-only clash, and items that throw are skipped.
                Dictionary<string, ItemDetails> destinationMap = new Dictionary<string, ItemDetails>();
                foreach (MOCommunicator.OneDriveOperations.ItemDetails item in destinationItems)
                {
                    try
                    {
                        if (!destinationMap.ContainsKey(item.Name.ToLower()))
                        {
                            destinationMap.Add(item.Name.ToLower(), item);
                        }
                    }
                    catch (Exception) { }
                }

                this.fileProgressStatusService.Write(fileProgressStatus, true);

                foreach (ItemDetails item in sourceItems)
                {
                    try
                    {
                        // Returning ends only this folder. Each caller up the recursion reads the
                        // same shared flag before its next item, so the whole user walk ends level
                        // by level.
                        if (this.m_DemMaxFileLimitReached == true)
                        {
                            logger.WriteLog("Demo max file limit reached. Skipping remaining files.", 618, "EnumerateFolder");
                            return;
                        }

                        if (this.m_objExecutionHandler.GetCurrentJobStatus() == CommonAPI.StatusEnum.Stopping)
                        {
                            logger.WriteLog("Job stopping requested. Exiting folder enumeration.", 624, "EnumerateFolder");
                            return;
                        }

                        logger.WriteLog($"Processing source item: {item.Name} Source Path: {SrcPath} Destination Path: {DesPath}", 628, "EnumerateFolder");

                        // Children are matched against this folder's destination map and created
                        // under destParent, which is this folder's destination id.
                        ProcessItem(item, srcOps, desOps, srcUser, desUser, destParent, destinationMap, logger, SrcPath, DesPath, objSemaphoreForFilesControlling, listFilesParallelTasks);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Error in EnumerateFolder for folder '{folder?.Name}': {ex.Message}", 635, "EnumerateFolder");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error in EnumerateFolder for folder '{folder?.Name}': {ex.Message}", 641, "EnumerateFolder");
            }
        }

        /// <summary>
        /// Runs on a pool task while holding one of the user's three file slots, and releases it in
        /// finally. It applies the demo and storage checks, uploads in one request or in chunks,
        /// optionally copies permissions, and records the outcome in the history and progress
        /// services.
        /// </summary>
        private void MigrateFile(ItemDetails file, OneDriveOperations srcOps, OneDriveOperations desOps, string srcUser, string desUser, string destParent, string srcPath, string desPath, CommonAPI.LogGenerator logger, Semaphore objSemaphoreForFilesControlling)
        {
            string error = string.Empty;
            CommonAPI.MigrationStats migrationStatsModel = new CommonAPI.MigrationStats()
            {
                Id = file.Id,
                Name = file.Name,
                Migrated = 0L,
                Failed = 0L,
                Skipped = 0L,
                Total = (int)file.Size
            };
            CommonAPI.FileProgressStatus fileProgressStatusModel = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUser, m_jobId, migrationStatsModel, srcPath, desPath, "Migrating One Drive", logger, "Drive");
            // Asked for every file, even outside demo mode, but the result only changes behaviour
            // when m_isDemo is set. It is read again in the finally block.
            LocalOprations.DemoLimitResult demoLimitResult = this.m_demoLimitManager.CanAddItem(file.Size);
            fileProgressStatusModel.FileSize = CommonAPI.SizeConverter.FormatBytes(file.Size);
            // Both size fields start as the formatted full size. The chunked path then overwrites
            // UploadedBytes after each chunk.
            fileProgressStatusModel.UploadedBytes = CommonAPI.SizeConverter.FormatBytes(file.Size);

            LocalOprations.MigrationHistoryService objHistoryService = new LocalOprations.MigrationHistoryService(m_jobId, m_SessionId, CommonAPI.TypeEnum.Drive, desUser);

            try
            {
                // In demo mode, the count limit sets the shared flag and returns, so this file is
                // not copied and every enumeration loop stops. The size limit fails only this
                // file, and the walk goes on.
                if (m_isDemo)
                {
                    if (demoLimitResult == LocalOprations.DemoLimitResult.MaxFileLimitReached)
                    {
                        logger.WriteLog("File Count limit reached for : " + file.Name, 682, "MigrateFile");
                        this.m_DemMaxFileLimitReached = true;
                        return;
                    }
                    else if (demoLimitResult == LocalOprations.DemoLimitResult.FileSizeExceeded)
                    {
                        fileProgressStatusModel.Remark = "Size limit exceeded";
                        fileProgressStatusModel.Status = "Failed";
                        logger.WriteLog("File size Limit excedded for : " + file.Name, 691, "MigrateFile");
                        return;
                    }
                }

                logger.WriteLog("Starting migration for file: " + file.Name, 696, "MigrateFile");
                // Progress shows the file as migrating before the storage check, so a file
                // rejected by that check still had a progress entry.
                this.fileProgressStatusService.Write(fileProgressStatusModel);
                // Called for Demo too, but only a non-Demo license is stopped by a false result.
                // The check's text in error becomes the Remark.
                bool VarStorageCheck = this.m_LicenceService.isStorageAvailable(this.m_ModuleIndex, this.m_ModuleName, userMailAddress: srcUser, file.Size, ref error);
                if (this.m_licenseVersion != LicenseApi.ToolVersion.Demo && !VarStorageCheck)
                {
                    fileProgressStatusModel.Remark = error;
                    fileProgressStatusModel.Status = "Failed";
                    return;
                }
                // Strictly greater than: a file of exactly 10,485,760 bytes still goes through the
                // single-request path below.
                if (file.Size > m_chunkSize)
                {
                    logger.WriteLog("Large file detected. Using chunk upload for: " + file.Name, 715, "MigrateFile");
                    // The session is opened in the destination parent under the source file's
                    // name. Its URL is where MigrateLargeFile sends every chunk.
                    string uploadUrl = desOps.GetUploadSession(file.Name, destParent, UserId: desUser, ref error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        logger.WriteLog($"[Error] getting upload session for file '{file.Name}': {error}", 720, "MigrateFile");
                        fileProgressStatusModel.Status = "Failed";
                        return;
                    }
                    logger.WriteLog("Upload session created for file: " + file.Name, 726, "MigrateFile");
                    // The returned result holds the destination item id from the last chunk. error
                    // is non-empty if any chunk failed or the upload stopped early.
                    MOCommunicator.UploadResult uploadResult = MigrateLargeFile(file, srcUser, desUser, destParent, uploadUrl, srcOps, desOps, fileProgressStatusModel, logger, ref error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        logger.WriteLog($"[Error] large uploading file '{file.Name}': {error}", 734, "MigrateFile");
                        fileProgressStatusModel.Status = "Failed";
                        fileProgressStatusModel.Remark = error;
                        return;
                    }
                    logger.WriteLog("File uploaded successfully: " + file.Name, 739, "MigrateFile");
                    // The item is counted toward the demo limit after the upload and before
                    // permissions, so a file whose permissions fail still counts.
                    this.m_demoLimitManager.AddItem();


                    logger.WriteLog("Setting permissions for file: " + file.Name, 742, "MigrateFile");
                    if (this.m_DrivePermissionMigrationSelected == true)
                    {
                        // The destination item id comes from the last chunk's upload result.
                        MigratePermissions(srcOps, desOps, srcUser, desUser, file.Id, uploadResult.FileId, logger, ref error);
                    }
                    // Any text left in error after this point marks the file
                    // "failed-Permission-migration" instead of Completed.
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        logger.WriteLog("[Error]:Failed To Migrate Permissions" + error, 757, "MigrateFile");
                        fileProgressStatusModel.Status = "failed-Permission-migration";
                        return;
                    }
                    else
                    {
                        fileProgressStatusModel.Status = "Completed";
                    }

                }
                else
                {
                    logger.WriteLog("Small file detected. Uploading directly: " + file.Name, 768, "MigrateFile");
                    // Reads the whole file as one range, 0 to Size-1, into memory. This path is
                    // only taken for files of at most 10,485,760 bytes.
                    byte[] content = srcOps.GetBytesFromFile(UserId: srcUser, file.Id, file.Size, 0L, file.Size - 1L, ref error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        fileProgressStatusModel.Status = "Failed";
                        logger.WriteLog($"[Error] reading source file '{file.Name}': {error}", 775, "MigrateFile");
                        return;
                    }
                    // Returns the id of the new destination item, which the permission copy below
                    // targets.
                    string fileId = desOps.UploadFileWithoutChunk(ParentFolderId: destParent, UserId: desUser, FileName: file.Name, content, ref error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        fileProgressStatusModel.Status = "Failed";
                        logger.WriteLog($"[Error] uploading file '{file.Name}': {error}", 785, "MigrateFile");
                        return;
                    }
                    // The progress model is rebuilt with a null status after the upload, so the
                    // size fields are set again on the lines that follow.
                    fileProgressStatusModel = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUser: srcUser, m_jobId, migrationStatsModel, srcPath, desPath, status: null, logger, "Drive");
                    fileProgressStatusModel.Status = "Completed";
                    fileProgressStatusModel.FileSize = CommonAPI.SizeConverter.FormatBytes(file.Size);
                    fileProgressStatusModel.UploadedBytes = CommonAPI.SizeConverter.FormatBytes(file.Size);
                    this.m_demoLimitManager.AddItem();



                    logger.WriteLog("File uploaded successfully: " + file.Name, 794, "MigrateFile");

                    logger.WriteLog("Setting permissions for file: " + file.Name, 795, "MigrateFile");
                    if (this.m_DrivePermissionMigrationSelected == true)
                    {
                        MigratePermissions(srcOps, desOps, srcUser, desUser, file.Id, fileId, logger, ref error);
                    }
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        logger.WriteLog("[Error]:Failed To Migrate Permissions" + error, 807, "MigrateFile");
                        fileProgressStatusModel.Status = "failed-Permission-migration";
                        return;
                    }
                    else
                    {
                        fileProgressStatusModel.Status = "Completed";
                    }
                }
            }
            catch (Exception ex)
            {

                // Any exception marks the file Failed. The finally block still writes the history
                // and progress records and releases the slot.
                fileProgressStatusModel.Status = "Failed";
                fileProgressStatusModel.Remark = ex.Message;
                logger.WriteLog($"Exception while migrating file '{file?.Name}': {ex.Message}", 824, "MigrateFile");
            }
            finally
            {
                try
                {
                    // Remark is set from error on every path, replacing any remark that was set
                    // earlier in this method.
                    fileProgressStatusModel.Remark = error;
                    if (this.m_objExecutionHandler.GetCurrentJobStatus() == CommonAPI.StatusEnum.Stopped)
                    {
                        fileProgressStatusModel.Status = "Stopped by user";
                        objHistoryService.Add(fileProgressStatusModel);
                    }
                    // In demo mode, a count-limit result relabels the record as "Demo limit
                    // Reached" before it is added. Every other outcome is added as it stands.
                    if (m_isDemo)
                    {
                        if (demoLimitResult == LocalOprations.DemoLimitResult.MaxFileLimitReached)
                        {
                            fileProgressStatusModel.Status = "Demo limit Reached";
                            fileProgressStatusModel.Remark = "File Size exceed the size limit in Demo ";
                            objHistoryService.Add(fileProgressStatusModel);
                        }
                        else
                        {
                            objHistoryService.Add(fileProgressStatusModel);
                        }
                    }
                    else
                    {
                        objHistoryService.Add(fileProgressStatusModel);
                    }

                    logger.WriteLog("Finalizing progress status for file: " + file?.Name, 858, "MigrateFile");
                    // The final progress write uses the true flag, like the write after a folder
                    // listing.
                    this.fileProgressStatusService.Write(fileProgressStatusModel, true);
                    // Gives back the slot that ProcessItem took before starting this task, which
                    // lets the enumeration start the next file.
                    objSemaphoreForFilesControlling.Release();
                }
                catch (Exception ex)
                {
                    logger.WriteLog($"[Error] writing final progress status for file '{file?.Name}': {ex.Message}", 864, "MigrateFile");
                }
            }
        }

        /// <summary>
        /// Consumer side of the chunked copy. DownloadFile runs on its own task and fills the queue
        /// with source ranges, while this loop dequeues each chunk and uploads it to uploadUrl. It
        /// returns the last upload result and sets error on failure.
        /// </summary>
        private MOCommunicator.UploadResult MigrateLargeFile(ItemDetails file, string srcUser, string desUser, string parentFolderId, string uploadUrl, OneDriveOperations srcOps, OneDriveOperations desOps, CommonAPI.FileProgressStatus fileProgressStatusModel, CommonAPI.LogGenerator logger, ref string error)
        {
            LocalOprations.QueueWrapper objQueueWrapperForThisMigration;
            string DownloadingError;
            try
            {
                DownloadingError = "";
                string resBodyError = "";
                var cancellationTokenSource = new CancellationTokenSource();
                // The same token is given to the queue, so cancelling it here releases the
                // producer when the consumer stops early.
                objQueueWrapperForThisMigration = new LocalOprations.QueueWrapper(10, cancellationTokenSource.Token);
                int nGcCollectCounter = 0;
                // DownloadingError is captured by the lambda and passed by ref, so an error that
                // the producer writes is visible here once the loop has ended.
                Task task = Task.Run(() => { DownloadFile(file, srcUser, parentFolderId, srcOps, logger, objQueueWrapperForThisMigration, ref DownloadingError); });
                long fileSize = file.Size;
                long fileUploadedSize = 0;
                MOCommunicator.UploadResult res = null;

                while (true)
                {
                    try
                    {
                        // The counter goes up on every pass and a full collection runs when it
                        // exceeds 10. Collections therefore run on passes 11, 22, 33 and so on,
                        // which frees finished chunk buffers.
                        nGcCollectCounter++;
                        // Blocks until the producer enqueues something. A null chunk is the
                        // producer's end marker.
                        LocalOprations.Chunk objChunk = objQueueWrapperForThisMigration.Dequeue();
                        if (objChunk == null) break;
                        // A chunk without content is how a download failure is signalled. The loop
                        // stops without uploading it.
                        if (objChunk.Content == null) break;
                        if (nGcCollectCounter > 10)
                        {
                            try
                            {
                                nGcCollectCounter = 0;
                                System.GC.Collect();
                                System.GC.WaitForPendingFinalizers();
                                System.GC.Collect();
                            }
                            catch { }
                        }

                        long startOffSet = objChunk.startOffset;
                        long endOffset = objChunk.endOffset;

                        // Each call sends the range startOffSet to endOffset together with the
                        // total size. resBodyError is filled by ref when the request fails.
                        res = desOps.UploadFileChunk(parentFolderId, uploadUrl, desUser, fileSize, startOffSet, endOffset, ContentArray: objChunk.Content, ref resBodyError);


                        // A failed chunk ends the loop. The error is composed after the loop from
                        // resBodyError, or from the missing item id if resBodyError is empty.
                        if (!res.IsUploaded)
                        {
                            logger.WriteLog($"[Error]Chunk upload failed for file {file.Name} at offset {startOffSet} with error : {resBodyError}", 944, "MigrateLargeFile");
                            break;
                        }


                        if (!string.IsNullOrEmpty(resBodyError))
                        {
                            logger.WriteLog("Error uploading chunk for file " + (file.Name) + ": " + resBodyError, 950, "MigrateLargeFile");
                            Console.WriteLine("Error: " + resBodyError);
                            break;
                        }
                        // On a stop before the last chunk, the cancellation token is fired and the
                        // last upload result is returned with error set, as the file is incomplete.
                        if (!objChunk.isLast && this.m_objExecutionHandler.GetCurrentJobStatus() == CommonAPI.StatusEnum.Stopping)
                        {
                            try { cancellationTokenSource.Cancel(); } catch { }
                            error = "Stopped by User";
                            return res;
                        }
                        // The progress count adds the bytes actually received and is capped at the
                        // file size. For a 26,214,400-byte file it reads 10,485,760, then
                        // 20,971,520, then 26,214,400.
                        fileUploadedSize += objChunk.Content.Length;
                        long UploadedBytes = Math.Min(fileUploadedSize, fileSize);
                        fileProgressStatusModel.UploadedBytes = CommonAPI.SizeConverter.FormatBytes(UploadedBytes);
                        fileProgressStatusService.Write(fileProgressStatusModel);

                        // The item id is only in the last chunk's response, so the loop ends here
                        // and res keeps that result.
                        if (objChunk.isLast)
                            break;
                    }
                    catch (Exception ex)
                    {
                        // Any exception during dequeue or upload ends the loop, and its message
                        // joins the composed error.
                        resBodyError = ex.Message;
                        break;
                    }
                }

                // The producer may still be waiting on the full queue: cancelling releases it.
                try { cancellationTokenSource.Cancel(); } catch { }
                // Both error texts are joined when either is set. For example, a download error X
                // with no upload error gives error X.
                if (!string.IsNullOrEmpty(DownloadingError) || !string.IsNullOrEmpty(resBodyError))
                    error = DownloadingError + resBodyError;
                // Only the last chunk's response carries the item id, so without it the file is
                // incomplete, e.g. after a stop inside UploadFileChunk or an empty chunk.
                else if (res?.FileId == null)
                    error = "The upload ended before the last chunk of " + file.Name + ".";
                return res;
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Exception in MigrateLargeFile for file '{file?.Name}': {ex.Message}", 997, "MigrateLargeFile");
                return null;
            }
        }

        /// <summary>
        /// Producer side of the chunked copy. It reads the source file in m_chunkSize ranges from
        /// offset 0 upward and enqueues each range as a Chunk with its offsets, marking the final
        /// range isLast. On any read failure it enqueues a content-less chunk marked last and
        /// stops.
        /// </summary>
        private void DownloadFile(ItemDetails file, string srcUser, string parentFolderId, OneDriveOperations srcOps, CommonAPI.LogGenerator logger, LocalOprations.QueueWrapper objQueueWrapper, ref string downloadingError)
        {
            try
            {

                long fileSize = file.Size;
                long fileDownloadedSize = 0;
                bool isQueueOpen = true;
                // The loop ends when the whole file has been read or when Enqueue throws, which
                // means the queue was cancelled by the consumer.
                while (isQueueOpen && fileDownloadedSize < fileSize)
                {
                    LocalOprations.Chunk objChunk = new LocalOprations.Chunk();
                    try
                    {
                        string ErrorMessage = "";
                        // The range end is capped at the last byte. For a 26,214,400-byte file the
                        // ranges are 0–10,485,759, then 10,485,760–20,971,519, then
                        // 20,971,520–26,214,399.
                        long endOffset = Math.Min(fileDownloadedSize + m_chunkSize - 1, fileSize - 1);
                        byte[] chunk = srcOps.GetBytesFromFile(srcUser, file.Id, fileSize, fileDownloadedSize, endOffset, ref ErrorMessage);
                        // Offsets are set before the error check, so a failure marker still
                        // carries the range that failed.
                        objChunk.endOffset = endOffset;
                        objChunk.startOffset = fileDownloadedSize;
                        if (!string.IsNullOrEmpty(ErrorMessage))
                        {
                            downloadingError = ErrorMessage;
                            logger.WriteLog($"Chunk read failed for file {file.Name} at offset {fileDownloadedSize} with error :{ErrorMessage}", 1040, "DownloadFile");
                            objChunk.Content = null;
                            objChunk.isLast = true;
                            break;
                        }
                        objChunk.Content = chunk;

                        // Only the range that reaches the final byte is marked last, which is the
                        // chunk whose upload response the consumer keeps.
                        if (endOffset == fileSize - 1)
                            objChunk.isLast = true;
                        // The next range starts right after this one, so ranges never overlap and
                        // leave no gaps.
                        fileDownloadedSize = endOffset + 1;
                    }
                    catch (Exception ex)
                    {
                        downloadingError = ex.Message;
                        objChunk.Content = null;
                        objChunk.isLast = true;
                        break;
                    }
                    finally
                    {
                        // The chunk is enqueued even when the read failed, so the consumer
                        // receives the failure marker instead of waiting. A cancelled queue means
                        // the consumer has stopped, so the download ends too.
                        try
                        {
                            objQueueWrapper.Enqueue(objChunk);
                        }
                        catch (Exception) { isQueueOpen = false; }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                // An exception outside the chunk loop is reported the same way, through
                // downloadingError, which the consumer reads after its loop.
                downloadingError = ex.Message;
                return;
            }
            finally
            {
                // The null sentinel and CompleteAddingInQueue run unless the uploader has already
                // cancelled the queue, so the uploader's blocking Dequeue can end on every path.
                objQueueWrapper.Enqueue(null);
                objQueueWrapper.CompleteAddingInQueue();
            }
        }

        /// <summary>
        /// Copies the explicit (non-inherited) permissions of one source item to a destination
        /// item. It reads both sides and then lets ApplyPermissions reconcile them. error is set
        /// only on failure and is left unchanged when there is nothing to migrate.
        /// </summary>
        private void MigratePermissions(OneDriveOperations srcOps, OneDriveOperations desOps, string srcUser, string desUser, string srcItemId, string desItemId, CommonAPI.LogGenerator logger, ref string error)
        {
            try
            {
                // Fetch source permissions
                string fetchError = string.Empty;
                List<CommonAPI.PermissionModel> sourcePermissions = srcOps.GetFilePermissions(srcUser, srcItemId, ref fetchError);
                if (!string.IsNullOrEmpty(fetchError))
                {
                    error = $"MigratePermissions — failed to fetch source permissions: {fetchError}";
                    logger.WriteLog(error, 1096, "MigratePermissions");
                    return;
                }

                // An item with no permissions at all returns without touching error or the
                // destination item.
                if (sourcePermissions == null || !sourcePermissions.Any())
                {
                    // No permissions assigned directly to this item — nothing to migrate
                    logger.WriteLog($"MigratePermissions — no source permissions found for item: {srcItemId}, skipping.", 1102, "MigratePermissions");
                    return;
                }

                logger.WriteLog($"MigratePermissions — fetched {sourcePermissions.Count} source permission(s).", 1106, "MigratePermissions");

                // Strip inherited permissions
                sourcePermissions = sourcePermissions
                    .Where(p => !p.IsInherited)
                    .ToList();

                // When every permission is inherited, nothing is sent, and any explicit grants
                // already on the destination item stay as they are.
                if (!sourcePermissions.Any())
                {
                    // All fetched permissions were inherited — nothing to migrate
                    logger.WriteLog($"MigratePermissions — all {sourcePermissions.Count} permission(s) are inherited, nothing to migrate for item: {srcItemId}.", 1113, "MigratePermissions");
                    return;
                }

                // Fetch destination existing permissions
                string fetchDesError = string.Empty;
                // The current grants on the destination item are what the diff compares against,
                // so a grant that is already correct is not sent again.
                List<CommonAPI.PermissionModel> destinationPermissions = desOps.GetFilePermissions(desUser, desItemId, ref fetchDesError);
                if (!string.IsNullOrEmpty(fetchDesError))
                {
                    error = $"MigratePermissions — failed to fetch destination permissions: {fetchDesError}";
                    logger.WriteLog(error, 1124, "MigratePermissions");
                    return;
                }

                logger.WriteLog($"MigratePermissions — fetched {destinationPermissions?.Count ?? 0} existing destination permission(s).", 1128, "MigratePermissions");

                // Diff and apply only what has changed
                string applyError = string.Empty;
                // A null destination list becomes empty, so every mapped source grant turns into
                // an Add.
                ApplyPermissions(desUser, desItemId, sourcePermissions, destinationPermissions ?? new List<CommonAPI.PermissionModel>(), m_jobId, logger, desOps, ref applyError);

                if (!string.IsNullOrEmpty(applyError))
                {
                    error = $"MigratePermissions — apply error: {applyError}";
                    logger.WriteLog(error, 1136, "MigratePermissions");
                    return;
                }

                logger.WriteLog($"MigratePermissions completed — srcItem: {srcItemId}, desItem: {desItemId}", 1140, "MigratePermissions");
            }
            catch (Exception ex)
            {
                error = $"MigratePermissions exception: {ex.Message}";
                logger.WriteLog(error, 1145, "MigratePermissions");
            }
        }

        /// <summary>
        /// driveId receives the destination user from MigratePermissions. It maps source grantees
        /// to destination users, diffs against the existing grants, and then sends grouped adds,
        /// then deletes, then updates. A failed single call is only logged. error is set only by a
        /// mapping failure or an outer exception.
        /// </summary>
        public void ApplyPermissions(string driveId, string itemId, List<CommonAPI.PermissionModel> sourcePermissions, List<CommonAPI.PermissionModel> destinationPermissions, string jobId, CommonAPI.LogGenerator logger, MOCommunicator.OneDriveOperations DesOps, ref string error)
        {
            try
            {
                List<CommonAPI.PermissionModel> mappedSource = MappingPermissions(sourcePermissions, jobId, logger, ref error);
                // MappingPermissions sets error only when the user mapping itself cannot be loaded
                // or built. In that case nothing is added, deleted or updated.
                if (!string.IsNullOrEmpty(error))
                {
                    logger.WriteLog($"ApplyPermissions aborted — mapping error: {error}", 1167, "ApplyPermissions");
                    return;
                }

                // Diff desired vs existing
                List<PermissionDiff> diffs = DiffPermissions(mappedSource, destinationPermissions, logger);

                List<PermissionDiff> adds = diffs.Where(d => d.Action == PermissionAction.Add).ToList();
                List<PermissionDiff> deletes = diffs.Where(d => d.Action == PermissionAction.Remove).ToList();
                List<PermissionDiff> updates = diffs.Where(d => d.Action == PermissionAction.Update).ToList();

                logger.WriteLog(
                    $"Permission diff — ADD: {adds.Count}, DELETE: {deletes.Count}, UPDATE: {updates.Count}",
                    1179, "ApplyPermissions");

                // Apply ADD — grouped by roles
                List<RoleGroup> addGroups = GroupUsersByRoles(adds, logger);
                foreach (RoleGroup group in addGroups)
                {
                    try
                    {
                        string addError = string.Empty;

                        DesOps.AddPermissionsForGroup(driveId, itemId, group.UserIds, group.Roles, ref addError);

                        if (!string.IsNullOrEmpty(addError))
                        {
                            logger.WriteLog($"ADD group error ({string.Join(",", group.Roles)}): {addError}", 1191, "ApplyPermissions");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog("Unexpected error in ADD loop before API call: " + ex.Message, 1196, "ApplyPermissions");
                    }
                }

                // Every existing grantee with a user id that does not appear among the mapped
                // source grantees is deleted. Grantees whose source user had no mapping are
                // therefore removed from the destination item.
                foreach (PermissionDiff deleteItem in deletes)
                {
                    try
                    {
                        string deleteError = string.Empty;

                        DesOps.DeletePermission(driveId, itemId, deleteItem.Id, ref deleteError);

                        if (!string.IsNullOrEmpty(deleteError))
                        {
                            logger.WriteLog($"DELETE error (permId={deleteItem.Id}): {deleteError}", 1209, "ApplyPermissions");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog("Unexpected error in DELETE loop before API call: " + ex.Message, 1214, "ApplyPermissions");
                    }
                }

                foreach (PermissionDiff updateItem in updates)
                {
                    try
                    {
                        string updateError = string.Empty;

                        // The update replaces the permission's roles with the desired list, taken
                        // from the source after mapping.
                        DesOps.UpdatePermission(driveId, itemId, updateItem.Id, updateItem.Roles, ref updateError);

                        if (!string.IsNullOrEmpty(updateError))
                        {
                            logger.WriteLog($"UPDATE error (permId={updateItem.Id}): {updateError}", 1227, "ApplyPermissions");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog("Unexpected error in UPDATE loop before API call: " + ex.Message, 1232, "ApplyPermissions");
                    }
                }
            }
            catch (Exception ex)
            {
                error = "ApplyPermissions error: " + ex.Message;
                logger.WriteLog(error, 1240, "ApplyPermissions");
            }
        }

        /// <summary>
        /// Compares the mapped source grants with the destination grants per user, keyed by
        /// trimmed, lowercased user id. It returns Add for users missing on the destination, Update
        /// for users whose role sets differ, and Remove for destination users absent from the
        /// source.
        /// </summary>
        private List<PermissionDiff> DiffPermissions(List<CommonAPI.PermissionModel> desired, List<CommonAPI.PermissionModel> existing, CommonAPI.LogGenerator logger)
        {
            try
            {
                List<PermissionDiff> diffs = new List<PermissionDiff>();

                // Entries without a user id are dropped. Entries for the same user are merged,
                // with their roles trimmed, lowercased and deduplicated, while UserId and
                // IsInherited come from the first entry. For example, UserA with [Read] and userA
                // with [read, write] become one entry with roles [read, write].
                Dictionary<string, CommonAPI.PermissionModel> desiredMap = (desired?.Where(p => !string.IsNullOrWhiteSpace(p.UserId)).GroupBy(p => p.UserId.Trim().ToLower()))?.ToDictionary(g => g.Key, g => new CommonAPI.PermissionModel()
                {
                    UserId = g.First().UserId,
                    IsInherited = g.First().IsInherited,
                    Roles = g.SelectMany(p => p.Roles ?? new List<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim().ToLower()).Distinct().ToList()
                })
        ?? new Dictionary<string, CommonAPI.PermissionModel>();

                // One existing grant per user. OrderByDescending on the boolean puts entries with
                // an Id first, so the kept grant is one that can be updated or deleted by id.
                Dictionary<string, CommonAPI.PermissionModel> existingMap = (existing?.Where(p => !string.IsNullOrWhiteSpace(p.UserId)).GroupBy(p => p.UserId.Trim().ToLower()))?
                        .ToDictionary(g => g.Key, g => g.OrderByDescending(p => !string.IsNullOrEmpty(p.Id)).First())
                            ?? new Dictionary<string, CommonAPI.PermissionModel>();

                foreach (KeyValuePair<string, CommonAPI.PermissionModel> kvp in desiredMap)
                {
                    try
                    {
                        if (!existingMap.ContainsKey(kvp.Key))
                        {
                            diffs.Add(new PermissionDiff
                            {
                                Action = PermissionAction.Add,
                                UserId = kvp.Value.UserId,
                                Roles = kvp.Value.Roles
                            });
                        }
                        else
                        {
                            // Both role lists are lowercased and sorted before comparing, so
                            // [Write, read] and [read, write] are equal. Existing roles are not
                            // trimmed, unlike desired ones.
                            List<string> exRoles = existingMap[kvp.Key].Roles?.Select(r => r.ToLower()).OrderBy(r => r).ToList() ?? new List<string>();
                            List<string> desiredRoles = kvp.Value.Roles?.Select(r => r.ToLower()).OrderBy(r => r).ToList() ?? new List<string>();

                            // A differing role set produces an Update aimed at the existing
                            // permission's Id, carrying the desired roles.
                            if (!exRoles.SequenceEqual(desiredRoles))
                            {
                                diffs.Add(new PermissionDiff
                                {
                                    Action = PermissionAction.Update,
                                    UserId = kvp.Value.UserId,
                                    Id = existingMap[kvp.Key].Id,
                                    Roles = kvp.Value.Roles
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog("Unexpected error in diff loop before logic: " + ex.Message, 1315, "DiffPermissions");
                    }
                }

                // Remove carries the existing permission's Id, which is what ApplyPermissions
                // passes to DeletePermission.
                foreach (KeyValuePair<string, CommonAPI.PermissionModel> kvp in existingMap)
                {
                    if (!desiredMap.ContainsKey(kvp.Key))
                    {
                        diffs.Add(new PermissionDiff
                        {
                            Action = PermissionAction.Remove,
                            UserId = kvp.Value.UserId,
                            Id = kvp.Value.Id
                        });
                    }
                }

                return diffs;
            }
            catch (Exception ex)
            {
                logger.WriteLog("DiffPermissions unexpected error: " + ex.Message, 1339, "DiffPermissions");
                // An unexpected error yields no diffs at all, so ApplyPermissions then changes
                // nothing on the item.
                return new List<PermissionDiff>();
            }
        }

        /// <summary>
        /// Groups Add diffs by role set so that each set needs one API call. The key is the sorted,
        /// lowercased roles joined with "|".
        /// </summary>
        private List<RoleGroup> GroupUsersByRoles(List<PermissionDiff> adds, CommonAPI.LogGenerator logger)
        {
            try
            {
                return adds.GroupBy(d =>
                {
                    // [write, read] and [Read, Write] both give the key read|write and land in one
                    // group. That group sends the roles of its first member.
                    var sorted = (d.Roles ?? new List<string>()).Select(r => r.ToLower()).OrderBy(r => r);
                    return string.Join("|", sorted);
                }).Select(g => new RoleGroup
                {
                    Roles = g.First().Roles,
                    UserIds = g.Select(d => d.UserId).ToList()
                }).ToList();
            }
            catch (Exception ex)
            {
                logger.WriteLog("GroupUsersByRoles unexpected error: " + ex.Message, 1366, "GroupUsersByRoles");
                return new List<RoleGroup>();
            }
        }

        /// <summary>
        /// Turns source grants into destination grants. It replaces each source user id with the
        /// destination user from the job's full user mapping and normalises the roles. Grants with
        /// no user id, no roles or no mapping are dropped.
        /// </summary>
        private List<CommonAPI.PermissionModel> MappingPermissions(List<CommonAPI.PermissionModel> sourcePermissions, string jobId, CommonAPI.LogGenerator logger, ref string error)
        {
            List<CommonAPI.PermissionModel> mappedPermissions = new List<CommonAPI.PermissionModel>();
            try
            {
                // Load mappings and build dictionary only with non-null UserId entries
                Dictionary<string, CommonAPI.User> userMap = new LocalOprations.EntireUsersMappingService(jobId).Load()
                    .Where(m => m.SourceUser?.UserId != null && m.DestinationUser?.UserId != null)
                    .ToDictionary(m => m.SourceUser.UserId.ToLower(), m => m.DestinationUser);

                foreach (var permission in sourcePermissions)
                {
                    try
                    {
                        // Grants without a user id, such as link grants, are skipped here, before
                        // any mapping.
                        if (string.IsNullOrEmpty(permission.UserId)) continue;

                        // Normalize roles
                        var roles = (permission.Roles ?? new List<string>())
                                        .Select(r => r?.ToLower())
                                        .Where(r => !string.IsNullOrEmpty(r))
                                        .Select(r => r == "owner" ? "write" : r)
                                        .Distinct()
                                        .ToList();

                        // A grant whose roles all drop out is not migrated.
                        if (!roles.Any()) continue;

                        CommonAPI.User migratedUser;
                        // The lookup is case-insensitive through the lowercased key. The new grant
                        // takes the destination user's id and has a null Id, since it does not
                        // exist on the destination yet.
                        if (userMap.TryGetValue(permission.UserId.ToLower(), out migratedUser))
                        {
                            mappedPermissions.Add(new CommonAPI.PermissionModel
                            {
                                Id = null,
                                Roles = roles,
                                IsInherited = permission.IsInherited,
                                UserId = migratedUser.UserId
                            });
                        }
                        else
                        {
                            // An unmapped grantee is only logged. It is never added, and
                            // DiffPermissions removes any matching destination grant.
                            logger.WriteLog("Mapping not found for: " + permission.UserId, 1429, "MappingPermissions");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog("Map error: " + ex.Message, 1434, "MappingPermissions");
                    }
                }

                // The list may be empty when nothing maps. ApplyPermissions then produces only
                // Remove diffs for the destination's existing grants.
                return mappedPermissions;
            }
            catch (Exception ex)
            {
                error = "MappingPermissions error: " + ex.Message;
                logger.WriteLog(error, 1443, "MappingPermissions");
                return new List<CommonAPI.PermissionModel>();
            }
        }
    }
}
