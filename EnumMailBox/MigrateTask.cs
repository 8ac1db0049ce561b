/*
 * Copies one mapped user's Exchange tasks from a source mailbox to a destination mailbox through
 * EWS, walking the task folder tree depth-first. StartTaskMigration stores the job ids, both
 * credential sets and an execution handler in instance fields, then calls MigrateUser. MigrateUser
 * builds a token handler, ExchangeService and TaskOperations for each side and starts the
 * recursion at the root, using null parent ids. MigrateTaskFoldersRecursive reuses or creates each
 * destination folder by normalized name, MigrateTasksInFolder applies the trial cap, and
 * MigrateTasks copies items and records them in ItemsDb. Each level polls the job status, returns
 * early when paused or stopping, and writes progress and history records along the way.
 */
using LocalOprations;
using LicenseApi;
using ApplicationConfig;
using CommonAPI;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.Linq;
using TaskInfo = MOCommunicator.TaskInfo;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace EnumMailBox
{
    /// <summary>
    /// Task migration implementation using Exchange Web Services.
    /// Uses TaskOperations from MOCommunicator.
    /// </summary>
    public class MigrateTask
    {
        // Credentials class
        internal class Credentials
        {
            /// <summary>
            /// Filled from the job's credential objects in StartTaskMigration; MigrateUser passes
            /// these three values to each TokkenHandler in this order.
            /// </summary>
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }
        /// <summary>
        /// Null until StartTaskMigration assigns them, so MigrateUser fails on dereference, and
        /// ends in its own catch, if called before that.
        /// </summary>
        private Credentials SrcCred;
        private Credentials DesCred;

        /// <summary>
        /// Copied from the Job at the start; they key the progress, history and ItemsDb records
        /// created further down.
        /// </summary>
        private string m_JobId = "";
        private string m_DomainName = "";
        private string m_SessionId = string.Empty;
        /// <summary>
        /// Every method here polls GetCurrentJobStatus through this handler to honour pause and
        /// stop requests.
        /// </summary>
        private CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// Trial cap: MigrateTasksInFolder subtracts the count ItemsDb already holds from this
        /// value to get how many tasks a folder may still take.
        /// </summary>
        private int MAX_Item_DEMO = 50;

        /// <summary>
        /// One writer reused for every progress status this instance writes.
        /// </summary>
        private XmlFileProgressService m_objFileProgressService = new XmlFileProgressService();
        /// <summary>
        /// Only ToolVersion.Trial changes behaviour, by enabling the item cap in
        /// MigrateTasksInFolder.
        /// </summary>
        private ToolVersion m_licenseVersion;

        /// <summary>
        /// Entry point to start task migration for a user.
        /// </summary>
        public void StartTaskMigration(Job objJob, MappedUser user, ref string errorForFetchingTasks, ToolVersion licenseVersion)
        {
            try
            {
                // These fields must be set before MigrateUser runs, because it and every method
                // below read them instead of taking them as parameters.
                m_licenseVersion = licenseVersion;
                XmlExecutionStatusService statusService = new XmlExecutionStatusService();
                m_JobId = objJob.Id;
                m_DomainName = objJob.DesDomainName;
                m_SessionId = objJob.SessionId;

                // Build credential objects for source and destination.
                DesCred = new Credentials()
                {
                    TenantId = objJob.DestinationCredential.TenantId,
                    ClientId = objJob.DestinationCredential.ClientId,
                    ClientSecret = objJob.DestinationCredential.ClientSecret
                };

                SrcCred = new Credentials()
                {
                    TenantId = objJob.SourceCredential.TenantId,
                    ClientId = objJob.SourceCredential.ClientId,
                    ClientSecret = objJob.SourceCredential.ClientSecret
                };

                // Bound to this job id, so status polls reflect the current job rather than any
                // single user.
                m_objExecutionHandler = new CExecutionHandlerForBackend(statusService, m_JobId);

                // The log name joins the source user id with "Tasks", giving each user's task run
                // its own log within the job.
                LogGenerator objLogger = new LogGenerator(user.srcUserId + "Tasks", m_JobId);
                try
                {
                    // MigrateUser traps its own exceptions and puts the message in
                    // errorForFetchingTasks, so the end line below is logged whether or not
                    // migration succeeded.
                    MigrateUser(user, ref errorForFetchingTasks, objLogger);
                    objLogger.WriteLog($"Process end for Tasks for User Id :{user.srcUserId}");
                    
                }
                catch (Exception ex)
                {

                    objLogger.WriteLog($"[Expection] in Migrate StartMigration forloop of User  of migrateContects   {ex.Message} ");
                }
            }
            catch (Exception ex)
            {
                // Reached by failures before a logger exists, such as a job with a null
                // credential, so the only output is the console.
                Console.WriteLine("Error in StartCalenderMigration: " + ex.Message);
            }
        }

        /// <summary>
        /// Migrate tasks between accounts using Exchange Web Services.
        /// </summary>

        public void MigrateUser(MappedUser objMappedUsers, ref string errorForFetchingTasks, LogGenerator logger)
        {
            try
            {
                // Check Job Status
                CommonAPI.StatusEnum statusofProcess = m_objExecutionHandler.GetCurrentJobStatus();
                // Checked before any token request, so a paused or stopping job makes no network
                // calls.
                if (statusofProcess == StatusEnum.Paused || statusofProcess == StatusEnum.Stopping)
                {
                    return;
                }

                string srcId = objMappedUsers.srcUserId;
                string desId = objMappedUsers.desUserId;

                // Initialize Tokens and Exchange Services (Locally instantiate handlers)
                TokkenHandler srcTokenHandler = new TokkenHandler(SrcCred.TenantId, SrcCred.ClientId, SrcCred.ClientSecret, logger);
                // A non-empty errorForFetchingTasks after the call is treated as failure and left
                // in place for the caller.
                srcTokenHandler.GetToken(ref errorForFetchingTasks);
                if (!string.IsNullOrEmpty(errorForFetchingTasks))
                {
                    logger.WriteLog($"Failed to get source token: {errorForFetchingTasks}");
                    return;
                }
                // Cleared so the next check reacts only to a message set by the destination call.
                errorForFetchingTasks = "";

                TokkenHandler desTokenHandler = new TokkenHandler(DesCred.TenantId, DesCred.ClientId, DesCred.ClientSecret, logger);
                
                
                // The destination service is built before the source service; a failure at either
                // step ends the user's migration with its message in errorForFetchingTasks.
                ExchangeService desExchangeService = desTokenHandler.GetExchangeService(ref errorForFetchingTasks);
                if (!string.IsNullOrEmpty(errorForFetchingTasks))
                {
                    logger.WriteLog($"Failed to get destination token: {errorForFetchingTasks}");
                    return;
                }

                ExchangeService srcExchangeService = srcTokenHandler.GetExchangeService(ref errorForFetchingTasks);
                if (!string.IsNullOrEmpty(errorForFetchingTasks))
                {
                    logger.WriteLog($"Failed to get source exchange service: {errorForFetchingTasks}");
                    return;
                }

                // Initialize Task Operations
                TaskOperations srcTaskOps = new TaskOperations(srcExchangeService, logger, srcTokenHandler, m_objExecutionHandler);
                // Both sides share the logger and the execution handler, so log lines from either
                // side go to one file and a stop request affects both.
                TaskOperations desTaskOps = new TaskOperations(desExchangeService, logger, desTokenHandler, m_objExecutionHandler);

                // Paths start as the bare user ids and grow by "/" plus each lowercased folder
                // name, for example "u1" becomes "u1/projects/q1" two levels down.
                string srcPath = objMappedUsers.srcUserId;
                string desPath = objMappedUsers.desUserId;

                // Start recursive migration from root task folders
                MigrateTaskFoldersRecursive(srcTaskOps, desTaskOps, srcId, desId, null, null, logger, srcPath, desPath);
            }
            catch (Exception ex)
            {
                // The message reaches the caller through the ref parameter in addition to the log.
                errorForFetchingTasks = ex.Message;
                logger.WriteLog($"Fatal Exception: {ex.Message} | StackTrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Recursively process task folders via TaskOperations.
        /// </summary>
        private void MigrateTaskFoldersRecursive(TaskOperations srcService, TaskOperations desService, string srcUserId, string desUserId, string currentSrcParentId, string currentDesParentId, LogGenerator logger, string SrcPath, string DesPath)
        {
            try
            {
                string errfetch = "";
                // The status is built before the pause check but is written only after it passes.
                FileProgressStatus status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), "Fetching Data", "Fetching Data", "Uploading Folders", logger, "Tasks");
                CommonAPI.StatusEnum statusofProcess = m_objExecutionHandler.GetCurrentJobStatus();
                if (statusofProcess == StatusEnum.Paused || statusofProcess == StatusEnum.Stopping)
                    return;

                m_objFileProgressService.Write(status, false);
                // A null parent id asks for the root level; errfetch reports failure instead of an
                // exception.
                List<FolderInfo> sourceFolders = srcService.GetTaskFolders(srcUserId, currentSrcParentId, ref errfetch);
                if (!string.IsNullOrEmpty(errfetch))
                {
                    logger.WriteLog($"Failed to fetch source task folders (Parent ID: {currentSrcParentId ?? "Root"}): {errfetch}");
                    return;
                }

                // An empty level ends this branch of the recursion; the finally still writes the
                // closing status.
                if (sourceFolders == null || sourceFolders.Count == 0)
                {
                    logger.WriteLog($"No task folders found at this level (Parent ID: {currentSrcParentId ?? "Root"})");
                    return;
                }

                logger.WriteLog($"Found {sourceFolders.Count} task folders at this level");

                // Get destination folders for the current level
                errfetch = "";
                List<FolderInfo> desFolders = desService.GetTaskFolders(desUserId, currentDesParentId, ref errfetch);
                if (!string.IsNullOrEmpty(errfetch))
                {
                    logger.WriteLog($"Failed to fetch destination task folders: {errfetch}");
                    return;
                }

                // Maps a trimmed, lowercased display name to a destination folder id. For example,
                // " Projects " and "projects" share the key "projects", and when names collide the
                // first folder's id is kept.
                Dictionary<string, string> desFolderMap = new Dictionary<string, string>();
                if (desFolders != null && desFolders.Count > 0)
                {
                    foreach (var f in desFolders)
                    {
                        // A destination folder whose name cannot be trimmed is logged and left out
                        // of the map, so a matching source folder would be created again.
                        try
                        {
                            string key = f.DisplayName.Trim().ToLower();
                            if (!desFolderMap.ContainsKey(key))
                                desFolderMap.Add(key, f.Id);
                        }
                        catch (Exception ex)
                        {
                            logger.WriteLog($"Error processing destination folder for dictionary: {ex.Message}");
                        }
                    }
                }

                // The true flag marks the fetch stage done, as the trailing comment notes.
                m_objFileProgressService.Write(status, true); // Completed fetching folders
                // Folder-level history entries are keyed by job, session and destination user.
                MigrationHistoryService history = new MigrationHistoryService(m_JobId, m_SessionId, TypeEnum.User, desUserId);
                foreach (var srcFolder in sourceFolders)
                {
                    try
                    {
                        FileProgressStatus folderStatus = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Processing folder: {srcFolder.DisplayName}", logger, "Tasks");

                        // Polled once per folder, so a stop takes effect between folders and
                        // subtrees.
                        statusofProcess = m_objExecutionHandler.GetCurrentJobStatus();
                        if (statusofProcess == StatusEnum.Paused || statusofProcess == StatusEnum.Stopping)
                            return;


                        errfetch = "";

                        string folderNameLower = srcFolder.DisplayName.Trim().ToLower();
                        // Child paths use the lowercased name, so progress paths can differ in
                        // case from the real folder names.
                        string newSrcPath = SrcPath + "/" + folderNameLower;
                        string newDesPath = DesPath + "/" + folderNameLower;

                        folderStatus.Type = "Tasks";
                        folderStatus.SourcePath = newSrcPath;
                        folderStatus.DestinationPath = newDesPath;
                        folderStatus.FileSize = "0 Tasks";
                        folderStatus.UploadedBytes = "0 Tasks";
                        string destinationFolderId = null;
                        // An existing folder with the same normalized name is reused and marked
                        // "Duplicate"; its tasks and subfolders are still processed into it.
                        if (desFolderMap.ContainsKey(folderNameLower))
                        {
                            folderStatus.Status = "Duplicate";
                            destinationFolderId = desFolderMap[folderNameLower];
                            logger.WriteLog($"Info: Task folder already exists in destination: {srcFolder.DisplayName}");
                        }
                        else
                        {
                            // Created under currentDesParentId, which is null at the root level.
                            FolderId newFolder = desService.CreateTaskFolder(currentDesParentId, srcFolder.DisplayName, desUserId, ref errfetch);
                            if (!string.IsNullOrEmpty(errfetch) || newFolder == null)
                            {
                                logger.WriteLog($"Error: Failed to create task folder '{srcFolder.DisplayName}'. Error: {errfetch}");
                                folderStatus.Status = "Failed";
                                folderStatus.Remark = errfetch;
                                // Only this failure path adds the folder status to history. The
                                // continue also skips this folder's tasks and its whole subtree.
                                history.Add(folderStatus);
                                continue;
                            }

                            destinationFolderId = newFolder.UniqueId;
                            // Recording the new id means a later source sibling with the same
                            // normalized name is merged into this folder rather than creating
                            // another.
                            desFolderMap.Add(folderNameLower, destinationFolderId);
                            logger.WriteLog($"Success: Created task folder '{srcFolder.DisplayName}'");
                        }

                        // Migrate tasks inside this folder
                        MigrateTasksInFolder(srcService, desService, srcUserId, desUserId, srcFolder.Id, destinationFolderId, logger, newSrcPath, newDesPath);

                        // Recursive call for subfolders
                        MigrateTaskFoldersRecursive(srcService, desService, srcUserId, desUserId, srcFolder.Id, destinationFolderId, logger, newSrcPath, newDesPath);
                    }
                    catch (Exception ex)
                    {
                        // An exception anywhere in one folder or its subtree is logged, and the
                        // loop moves on to the next sibling.
                        logger.WriteLog($"Error: Exception processing task folder '{srcFolder.DisplayName}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateTaskFoldersRecursive: {ex.Message}");
            }
            finally
            {
                try
                {
                    // Runs on every exit, including the early returns, writing a closing
                    // "Uploading Folders" status for this level's paths; errors while writing it
                    // are ignored.
                    m_objFileProgressService.Write(XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, "Uploading Folders", logger, "Tasks"), true);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Migrate tasks within a specific folder using TaskOperations, with the demo item limit checked via ItemsDb.
        /// </summary>
        private void MigrateTasksInFolder(TaskOperations srcService, TaskOperations desService, string srcUserId, string desUserId, string srcFolderId, string desFolderId, LogGenerator logger, string SrcPath, string DesPath)
        {
            try
            {
                string errFetch = "";
                // Built from the folder's paths with empty stats; the same status is written as
                // started now and as done before MigrateTasks runs.
                FileProgressStatus status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, "Uploading Folders", logger, "Tasks");

                CommonAPI.StatusEnum statusofProcess = m_objExecutionHandler.GetCurrentJobStatus();
                if (statusofProcess == StatusEnum.Paused || statusofProcess == StatusEnum.Stopping)
                    return;


                m_objFileProgressService.Write(status, false);
                // The list entries only supply Id and Subject to MigrateTasks, which fetches each
                // task's full content separately.
                List<TaskInfo> tasks = srcService.GetTaskItemsList(srcUserId, srcFolderId, ref errFetch);

                if (!string.IsNullOrEmpty(errFetch))
                {
                    logger.WriteLog($"Error: Failed to fetch tasks from folder (ID: {srcFolderId}). Error: {errFetch}");
                    return;
                }

                if (tasks == null || tasks.Count == 0)
                {
                    logger.WriteLog($"Info: No tasks found in folder (ID: {srcFolderId})");
                    return;
                }

                logger.WriteLog($"Info: Found {tasks.Count} tasks in folder. Starting migration...");
                // The cap applies only to trial licences; other versions pass the whole list on.
                if (m_licenseVersion == ToolVersion.Trial)
                {
                    // Keyed by domain, both users, the Tasks type and the source folder id, the
                    // same key MigrateTasks uses, so the count covers items recorded for this
                    // folder.
                    ItemsDb itemDB1 = new ItemsDb(m_DomainName, srcUserId, desUserId, TypeEnum.Tasks, srcFolderId, logger);

                    int existingItems = itemDB1.GetItemCount();
                    // Worked example: 42 recorded items leave a budget of 8, so a folder with 30
                    // tasks passes only its first 8; 50 or more returns without copying anything.
                    int remainingBudget = MAX_Item_DEMO - existingItems;

                    if (remainingBudget <= 0)
                    {
                        logger.WriteLog("Demo limit reached. No more items can be migrated.");
                        return;
                    }
                    // Take keeps the order returned by the source, so the cap applies to the
                    // leading items of the list.
                    tasks = tasks.Take(remainingBudget).ToList();
                    logger.WriteLog($"Demo version limitation: Only migrating first 50 mails in folder (ID: {srcFolderId})");
                }
                m_objFileProgressService.Write(status, true);
                // The destination id string is wrapped in an EWS FolderId for CreateTaskInTarget.
                MigrateTasks(tasks, srcFolderId, new Microsoft.Exchange.WebServices.Data.FolderId(desFolderId), logger, srcService, desService, srcUserId, desUserId, SrcPath, DesPath);
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateTasksInFolder: {ex.Message}");
            }
            finally
            {
                try
                {
                    // Same closing write as in the folder recursion: it runs on every exit and
                    // ignores its own errors.
                    m_objFileProgressService.Write(XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, "Uploading Folders", logger, "Tasks"), true);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Core logic to iterate through tasks and create them in the destination folder.
        /// </summary>
        private void MigrateTasks(List<TaskInfo> tasks, string sourceParentFolderId, FolderId destinationParentId, LogGenerator logger, TaskOperations srcService, TaskOperations desService, string srcUserId, string desUserId, string SrcPath, string DesPath)
        {
            // Created before the try so the finally can always update it and add it to history.
            FileProgressStatus status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, "Processing Tasks", logger, "Tasks");
            status.Type = "Tasks";
            MigrationStats stats = new MigrationStats();
            // A set, so repeated remarks appear only once in the final remark.
            HashSet<string> progressRemarks = new HashSet<string>();
            // Per-folder task results are recorded here, separately from the folder entries
            // written by the recursion.
            MigrationHistoryService history = new MigrationHistoryService(m_JobId, m_SessionId, TypeEnum.User, desUserId);
            try
            {
                status.FileSize = "0 Tasks";
                status.UploadedBytes = "0 Tasks";

                // Keyed the same way as the trial count in MigrateTasksInFolder, so items inserted
                // here count toward that cap.
                ItemsDb itemDB = new ItemsDb(m_DomainName, srcUserId, desUserId, TypeEnum.Tasks, sourceParentFolderId, logger);

                // Returning here still passes through the finally. With all counts at zero and no
                // remark, the recorded Status becomes "Success".
                if (tasks == null || tasks.Count == 0) return;
                stats.Total = tasks.Count;
                status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, "Processing folder", logger, "Tasks");
                // Total is set before the first write, so readers see how many items the folder
                // holds before any are copied.
                stats.Migrated = 0;
                m_objFileProgressService.Write(status, false);
                int progress = 0;
                foreach (var t in tasks)
                {
                    try
                    {
                        // A progress write happens before items 7, 13, 19 and so on: the counter
                        // reaches 6 after six items, triggers a write, resets to 0 and is then
                        // incremented to 1.
                        if (progress > 5)
                        {
                            status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, "Processing folder", logger, "Tasks");
                            m_objFileProgressService.Write(status, false);
                            progress = 0;
                        }
                        progress = progress + 1;
                        // Skip tasks already migrated
                        if (itemDB.ItemExists(t.Id))
                        {
                            // Items already in ItemsDb count as Skipped, which the final status
                            // reports as "Duplicate". This check runs before the stop check and
                            // before the empty-id check.
                            stats.Skipped++;
                            continue;
                        }
                        CommonAPI.StatusEnum statusofProcess = m_objExecutionHandler.GetCurrentJobStatus();
                        // Returning here skips the final progress write below, but the finally
                        // still records the partial counts with the remark "Process stopped".
                        if (statusofProcess == StatusEnum.Paused || statusofProcess == StatusEnum.Stopping)
                        {
                            progressRemarks.Add("Process stopped");
                            return;
                        }


                        // An item with no id is counted as Skipped, so it also shows up among the
                        // reported duplicates.
                        if (string.IsNullOrEmpty(t.Id))
                        {
                            logger.WriteLog("Warning: Skipping task because ID is null or empty.");
                            stats.Skipped++;
                            continue;
                        }

                        // Fetch the latest task details from source to ensure we have the full object (similar to re-fetching message by ID)
                        string errFetch = "";
                        // Fetches the full task by id, because the list entries only carry the
                        // fields used for logging and lookup.
                        var srcTask = srcService.GetTaskContent(srcUserId, t.Id, ref errFetch);

                        if (!string.IsNullOrEmpty(errFetch) || srcTask == null)
                        {
                            logger.WriteLog($"Error: Failed to fetch task details (ID: {t.Id}). Error: {errFetch}");
                            stats.Failed++;
                            continue;
                        }

                        errFetch = "";
                        // Creation needs both an empty error and a returned id to count as
                        // success.
                        string newTaskId = desService.CreateTaskInTarget(srcTask, destinationParentId, desUserId, ref errFetch);

                        if (!string.IsNullOrEmpty(errFetch) || string.IsNullOrEmpty(newTaskId))
                        {
                            logger.WriteLog($"Error: Failed to create task in destination (Source ID: {t.Id}). Error: {errFetch}");
                            stats.Failed++;
                            continue;
                        }

                        // The item is recorded in ItemsDb only after creation succeeds, so a
                        // failed item is tried again on a later run while a migrated one is
                        // skipped.
                        stats.Migrated++;
                        logger.WriteLog($"Success: Task migrated. Source ID: {t.Id} | Subject: {t.Subject} | Destination ID: {newTaskId}");
                        itemDB.InsertItems(t.Id);
                    }
                    catch (Exception exTask)
                    {
                        logger.WriteLog($"Error: Exception while migrating task (ID: {t.Id}): {exTask.Message}");
                        stats.Failed++;
                    }
                }
                // This completed write is reached only when the loop finishes; a stop or exception
                // bypasses it.
                status = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, stats, SrcPath, DesPath, "Processing folder", logger, "Tasks");
                m_objFileProgressService.Write(status, true);
            }
            catch (Exception ex)
            {
                // The exception message itself is not logged, only the folder path and user.
                logger.WriteLog($"Exception: Exception while migrating tasks of Folder:{SrcPath} of User {srcUserId} ");
            }
            finally
            {
                try
                {
                    // Shows the migrated count, for example "12 Tasks", regardless of how many
                    // items were skipped or failed.
                    status.UploadedBytes = stats.Migrated.ToString() + " Tasks";
                    string progressRemark = string.Join(",", progressRemarks);
                    string finalRemark = "";
                    // For example, 10 migrated, 2 skipped and 1 failed gives "(Total Processed
                    // :10, Total Duplicate : 2, Total Failed : 1)".
                    if (stats.Skipped != 0 || stats.Failed != 0)
                    {
                        status.Status = $"(Total Processed :{stats.Migrated}, Total Duplicate : {stats.Skipped}, Total Failed : {stats.Failed})";
                    }
                    if ((!string.IsNullOrEmpty(progressRemark)) )
                    {
                        // Joining onto the empty finalRemark gives a leading comma, for example
                        // ",Process stopped".
                        finalRemark = string.Join(",", finalRemark, progressRemark);
                    }
                    // "Success" requires no skips, no failures and no remark; a stop with zero
                    // counts keeps the status text set by InitProgressStatus.
                    if (stats.Skipped == 0 && stats.Failed == 0 && string.IsNullOrEmpty(finalRemark))
                    {
                        status.Status = "Success";
                    }
                    status.Remark = finalRemark;
                }
                catch (Exception ex)
                {
                    logger.WriteLog($"Error: Exception in tasks finally block: {ex.Message}");
                }
                finally
                {
                    // Placed in the inner finally so a history entry is written even if building
                    // the remark throws.
                    history.Add(status);
                }
            }
        }
    }
}
