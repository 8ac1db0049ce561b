/*
 * Copies one mapped user's contacts from a source tenant to a destination tenant: first the
 * contacts at the root, then each contact folder tree, recreating folders by name.
 * StartContactMigration stores the job ids, both credential sets and an execution handler in
 * fields. MigrateUser and the private helpers read those fields, so it must run first. MigrateUser
 * gets a token for each side, wraps each token in a ContactOprations, and passes the pair to
 * MigrateContact for items and to MigrateFoldersRecursive for folders, which calls itself for each
 * subfolder. Every stage polls the job status and returns early on Stopping or Completed, and
 * migrated ids are recorded in ItemsDb so that reruns skip them.
 */
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EnumMailBox
{
    public class MigrateContacts
    {
        /// <summary>
        /// Holds one tenant's app credentials. One instance is kept for the source side and one for
        /// the destination side, copied from the job so token handlers can be built later.
        /// </summary>
        internal class Credentials
        {
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }
        /// <summary>
        /// Set by StartContactMigration and read by MigrateUser to build the source token handler,
        /// so MigrateUser fails if it is called on an instance that never went through
        /// StartContactMigration.
        /// </summary>
        private Credentials SrcCred;
        private Credentials DesCred;
        private string m_JobId = "";
        private string m_DomainName = "";
        private string m_sessionId;
        /// <summary>
        /// Per-user demo cap, counted against the ItemsDb item count; for example, with 30 items
        /// already recorded, a folder may migrate at most 20 more.
        /// </summary>
        private int MAX_Item_DEMO = 50;
        /// <summary>
        /// Shared by all three methods to poll the job status; created in StartContactMigration for
        /// the job id.
        /// </summary>
        private CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// One progress writer shared across the recursion, so every folder level writes through
        /// the same service.
        /// </summary>
        private XmlFileProgressService m_objFileProgressService = new XmlFileProgressService();
        /// <summary>
        /// Decides whether the demo limits in MigrateUser and MigrateFoldersRecursive apply.
        /// </summary>
        private LicenseApi.ToolVersion m_licenseVersion;

        /// <summary>
        /// This sets up credentials, job identifiers and the execution handler, then runs the
        /// migration for one mapped user. Any exception is caught here and its message handed back
        /// through the error string, so callers learn of failures through it or the logs.
        /// </summary>
        public void StartContactMigration(Job objJob, MappedUser user, ref string errorForFetchingContacts, LicenseApi.ToolVersion licenseVersion)
        {
            try
            {
                m_licenseVersion = licenseVersion;
                XmlExecutionStatusService xmlExecutionStatusService = new XmlExecutionStatusService();
                m_JobId = objJob.Id;
                m_DomainName = objJob.DesDomainName;
                m_sessionId = objJob.SessionId;
                // One log per user and job, named from the source user id with a suffix, so
                // contact logs are kept apart from other item types.
                LogGenerator Logger = new LogGenerator(user.srcUserId + "Contacts", m_JobId);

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
                // Built after the job id is set, because the handler is bound to that id for every
                // later status check.
                m_objExecutionHandler = new CExecutionHandlerForBackend(xmlExecutionStatusService, m_JobId);
                try
                {
                    // Errors reach the caller two ways: MigrateUser fills the string on token or
                    // fetch failures, and any exception escaping it overwrites the string with its
                    // message.
                    MigrateUser(user, Logger, ref errorForFetchingContacts);
                    Logger.WriteLog("Process end for Contacts for User Id :" + user.srcUserId, 54);
                }
                catch (Exception ex)
                {
                    errorForFetchingContacts = ex.Message;
                }
            }
            catch (Exception ex)
            {
                errorForFetchingContacts = ex.Message;
            }
        }

        /// <summary>
        /// Fetches both tokens, migrates the root contacts, then walks the folder tree. A token or
        /// root-fetch failure stops the user before anything is written, and each failure leaves
        /// its text in the ref string for the caller.
        /// </summary>
        public void MigrateUser(MappedUser objMappedUsers, LogGenerator logger, ref string ErrorForFetchingContacts)
        {
            try
            {
                // A stopped or finished job leaves the user untouched and the error string
                // unchanged.
                StatusEnum status = m_objExecutionHandler.GetCurrentJobStatus();
                if (status == StatusEnum.Stopping || status == StatusEnum.Completed)
                {
                    return;
                }
                string sourceUserId = objMappedUsers.srcUserId;
                string destUserId = objMappedUsers.desUserId;

                // Create Token Handlers
                TokkenHandler SrcToken = new TokkenHandler(SrcCred.TenantId, SrcCred.ClientId, SrcCred.ClientSecret, logger);
                SrcToken.GetToken(ref ErrorForFetchingContacts);

                // GetToken reports failure only through the ref string, so a non-empty value after
                // the call is the failure signal.
                if (!string.IsNullOrEmpty(ErrorForFetchingContacts))
                {
                    logger.WriteLog("Failed to get source token: " + ErrorForFetchingContacts, 96);
                    return;
                }

                // Reset so the check after the destination call reflects only that call.
                ErrorForFetchingContacts = "";
                TokkenHandler DesToken = new TokkenHandler(DesCred.TenantId, DesCred.ClientId, DesCred.ClientSecret, logger);
                DesToken.GetToken(ref ErrorForFetchingContacts);

                if (!string.IsNullOrEmpty(ErrorForFetchingContacts))
                {
                    logger.WriteLog("Failed to get destination token: " + ErrorForFetchingContacts, 112);
                    return;
                }

                // Create Contact Operations
                ContactOprations SrcContactOp = new ContactOprations(SrcToken, logger, m_objExecutionHandler);
                ContactOprations DesContactOp = new ContactOprations(DesToken, logger, m_objExecutionHandler);
                ErrorForFetchingContacts = "";
                // Root Level Migration
                // Get contacts from root level of source
                List<Contact> RootContacts = SrcContactOp.GetContactItemsList(ref ErrorForFetchingContacts, sourceUserId, null);
                // The demo trim runs before the error check, so it operates on whatever list the
                // fetch returned.
                if (m_licenseVersion == LicenseApi.ToolVersion.Demo)
                {
                    RootContacts = RootContacts.Take(25).ToList();
                    logger.WriteLog("Demo version limitation: Only migrating first 50 mails in folder at ROOT)", 132);
                }
                if (!string.IsNullOrEmpty(ErrorForFetchingContacts))
                {
                    logger.WriteLog("Failed to get root contacts: " + ErrorForFetchingContacts, 136);
                    return;
                }
                // Migrate root level contacts
                string Root = objMappedUsers.srcUserId;
                // The root display paths are just the user ids; folder names are appended to them
                // below, for example "user1" and "Family" become "user1" joined with "Family" by
                // Path.Combine.
                string DestRoot = objMappedUsers.desUserId;
                // Root contacts go to a null destination parent, matching the null source parent
                // used to fetch them.
                MigrateContact(RootContacts, null, null, logger, SrcContactOp, DesContactOp, sourceUserId, destUserId, Root, DestRoot);

                // Folder Level Migration
                MigrateFoldersRecursive(
                    SrcContactOp,
                    DesContactOp,
                    sourceUserId,
                    destUserId,
                    null,
                    null,
                    Root,
                    DestRoot,
                    logger
                );
            }
            catch (Exception e)
            {
                logger.WriteLog("Fatal Exception: " + e.Message, 165);
            }
        }
        /// <summary>
        /// Handles one folder level: lists source and destination subfolders under the given
        /// parents, matches them by name, creates the missing ones, migrates each folder's
        /// contacts, then recurses into it. A failure in one folder is logged and the loop moves on
        /// to the next sibling.
        /// </summary>
        private void MigrateFoldersRecursive(ContactOprations srcService, ContactOprations desService, string srcUserId, string desUserId, string currentSrcParentId, string currentDesParentId, string SrcPath, string DesPath, LogGenerator logger)
        {
            // A placeholder "Fetching Data" record is written before the folder lists are fetched,
            // so progress shows activity while the calls run.
            var progressStatus = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), "Fetching Data", "Fetching Data", "Uploading Folders", logger, "Contacts");
            MigrationHistoryService MigrationHisObj = new MigrationHistoryService(m_JobId, m_sessionId, TypeEnum.Mailbox, desUserId);
            progressStatus.Type = "Contact";
            progressStatus.UploadedBytes = "0 Contacts";
            progressStatus.FileSize = "0 Contacts";
            try
            {
                //Get Src Folder list
                string ErrorForFetchingContacts = "";
                StatusEnum status = m_objExecutionHandler.GetCurrentJobStatus();
                if (status == StatusEnum.Stopping || status == StatusEnum.Completed)
                {
                    return;
                }
                m_objFileProgressService.Write(progressStatus);
                var sourceFolders = srcService.GetContactFolders(ref ErrorForFetchingContacts, srcUserId, currentSrcParentId);
                if (!string.IsNullOrEmpty(ErrorForFetchingContacts))
                {
                    logger.WriteLog("Failed to fetch source folders: " + ErrorForFetchingContacts, 209);
                    return;
                }

                // An empty source level ends the recursion at this branch, but the finally block
                // still writes the closing progress record.
                if (sourceFolders == null || sourceFolders.Count == 0)
                {
                    return;
                }
                ErrorForFetchingContacts = "";
                var destinationFolders = desService.GetContactFolders(ref ErrorForFetchingContacts, desUserId, currentDesParentId);
                if (!string.IsNullOrEmpty(ErrorForFetchingContacts))
                {
                    logger.WriteLog("Failed to fetch destination folders: " + ErrorForFetchingContacts, 224);
                    return;
                }
                // Maps normalized destination names to folder ids. Trim plus ToLower means "Family
                // " and "family" count as the same folder, and the first destination folder with a
                // given name wins.
                var destinationFoldersDict = new Dictionary<string, string>();
                if (destinationFolders != null)
                {
                    foreach (var folder in destinationFolders)
                    {
                        // A folder with a null display name throws here; the per-folder catch
                        // skips only that entry, so the rest of the map is still built.
                        try
                        {
                            string normalizedDisplayName = folder.displayName.Trim().ToLower();
                            if (!destinationFoldersDict.ContainsKey(normalizedDisplayName))
                            {
                                destinationFoldersDict.Add(normalizedDisplayName, folder.id);
                            }
                        }
                        catch (Exception e)
                        {
                            logger.WriteLog("Exception while building destination folder dictionary: " + e.Message, 244);
                        }
                    }
                }
                m_objFileProgressService.Write(progressStatus, true);
                foreach (var sourceFolder in sourceFolders)
                {
                    try
                    {

                        ErrorForFetchingContacts = "";
                        string normalizedDisplayName = sourceFolder.displayName.Trim().ToLower();
                        string destinationFolderId = null;
                        string SrcPathNew = Path.Combine(SrcPath, sourceFolder.displayName);
                        string DesPathNew = Path.Combine(DesPath, sourceFolder.displayName);
                        logger.WriteLog("Migrating: " + SrcPath + " -> " + DesPath, 268);
                        var fileProgress = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPathNew, DesPathNew, "Uploading Folders", logger, "Contacts");
                        fileProgress.Type = "Contact";
                        fileProgress.UploadedBytes = "0 Contacts";
                        fileProgress.FileSize = "0 Contacts";
                        status = m_objExecutionHandler.GetCurrentJobStatus();
                        if (status == StatusEnum.Stopping || status == StatusEnum.Completed)
                        {
                            return;
                        }

                        // Reusing an existing folder merges source contacts into it rather than
                        // creating a second folder. The status is marked Duplicate but the
                        // contacts are still migrated below.
                        if (destinationFoldersDict.ContainsKey(normalizedDisplayName))
                        {
                            fileProgress.Status = "Duplicate";
                            destinationFolderId = destinationFoldersDict[normalizedDisplayName];
                            logger.WriteLog("Folder already exists: " + sourceFolder.displayName, 293);
                        }
                        else
                        {
                            destinationFolderId = desService.CreateContactFolder(ref ErrorForFetchingContacts, desUserId, sourceFolder.displayName, currentDesParentId);
                            if (!string.IsNullOrEmpty(ErrorForFetchingContacts))
                            {
                                fileProgress.Remark = ErrorForFetchingContacts;
                                fileProgress.Status = "Failed";
                                MigrationHisObj.Add(fileProgress);
                                logger.WriteLog("Failed to create folder: " + sourceFolder.displayName + " Error: " + ErrorForFetchingContacts, 311);
                                // A folder that could not be created is recorded in history as
                                // Failed, and its contacts and subfolders are skipped entirely.
                                continue;
                            }
                            else
                            {
                                fileProgress.Status = "Success";
                                // Adding the new folder to the map means a later source sibling
                                // with the same normalized name reuses this folder instead of
                                // creating another.
                                destinationFoldersDict.Add(normalizedDisplayName, destinationFolderId);
                            }
                        }
                        ErrorForFetchingContacts = "";
                        var sourceContacts = srcService.GetContactItemsList(ref ErrorForFetchingContacts, srcUserId, sourceFolder.id);
                        if (!string.IsNullOrEmpty(ErrorForFetchingContacts))
                        {
                            // A failed contact fetch skips only this folder's items; the subfolder
                            // recursion below still runs.
                            logger.WriteLog("Failed to fetch contacts for folder: " + sourceFolder.displayName, 329);
                        }
                        else
                        {
                            if (m_licenseVersion == LicenseApi.ToolVersion.Demo && m_licenseVersion == LicenseApi.ToolVersion.Demo)
                            {
                                // The remaining allowance is read from the ItemsDb opened for the
                                // current parent id. When it is used up, the method returns,
                                // ending this whole level, not just this folder.
                                var CountdeOb = new ItemsDb(m_DomainName, srcUserId, desUserId, TypeEnum.EnumeratedItem, currentSrcParentId, logger);
                                int RemainingCount = CountdeOb.GetItemCount();
                                int count = MAX_Item_DEMO - RemainingCount;
                                if (count <= 0)
                                {
                                    logger.WriteLog("Demo limit reached. No more items can be migrated.", 345);
                                    return;
                                }
                                // For example, with 50 allowed and 42 already recorded, count is 8
                                // and only the first 8 contacts are passed on.
                                sourceContacts = sourceContacts.Take(count).ToList();
                                logger.WriteLog("Demo version limitation: Only migrating first 50 mails in folder (ID: " + currentSrcParentId + ")", 351);
                            }
                            MigrateContact(sourceContacts, sourceFolder.id, destinationFolderId, logger, srcService, desService, srcUserId, desUserId, SrcPathNew, DesPathNew);
                        }

                        // Recursively process subfolders
                        MigrateFoldersRecursive(srcService, desService, srcUserId, desUserId, sourceFolder.id, destinationFolderId, SrcPathNew, DesPathNew, logger);
                    }
                    catch (Exception e)
                    {
                        logger.WriteLog("Exception in loop of source folders: " + e.Message, 378);
                    }

                }


            }
            catch (Exception e)
            {
                logger.WriteLog("Exception in folder migration: " + e.Message, 385);
            }
            finally
            {
                try
                {
                    // On every exit path the level closes with a fresh, zero-count "status" record
                    // for its own paths.
                    progressStatus = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, "status", logger, "Contacts");
                    m_objFileProgressService.Write(progressStatus, true);
                }
                catch (Exception ex)
                {
                    logger.WriteLog("Exception in finally block of folder migration: " + ex.Message, 397);
                }
            }
        }
        /// <summary>
        /// Uploads a list of contacts into one destination parent and counts each contact as
        /// migrated, skipped or failed. Every call, even an empty one, adds exactly one history
        /// record in the finally block.
        /// </summary>
        private void MigrateContact(List<Contact> contacts, string sourceParentId, string destinationParentId, LogGenerator logger, ContactOprations srcService, ContactOprations desService, string srcUserId, string desUserId, string SrcPath, string DesPath)
        {
            var progressStatus = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, "Processing folder", logger, "Contacts");
            MigrationHistoryService MigrationHisObj = new MigrationHistoryService(m_JobId, m_sessionId, TypeEnum.Mailbox, desUserId);
            HashSet<string> errors = new HashSet<string>();
            var TotalStat = new MigrationStats();
            ItemsDb objItemsDb = null;
            try
            {
                // ItemsDb is keyed by domain, both users and the source parent id. It remembers
                // uploaded contact ids so a rerun skips them instead of duplicating them.
                objItemsDb = new ItemsDb(m_DomainName, srcUserId, desUserId, TypeEnum.EnumeratedItem, sourceParentId, logger);
                // Total is set before the empty-list check so an empty folder still reports a
                // total of zero.
                TotalStat.Total = contacts?.Count ?? 0;
                progressStatus = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, TotalStat, SrcPath, DesPath, "status", logger, "Contacts");
                // With no contacts, the finally block sees zero skipped and zero failed and no
                // errors, so the history entry reads Success.
                if (contacts == null || contacts.Count == 0)
                {
                    return;
                }
                progressStatus.FileSize = "0 Contacts";
                progressStatus.UploadedBytes = "0 Contacts";
                int counter = 0;
                m_objFileProgressService.Write(progressStatus, false);
                foreach (var contact in contacts)
                {
                    try
                    {
                        string id = contact.Id;
                        // The counter is tested before it is incremented, so the first refresh
                        // comes before the seventh contact and then before every sixth one after
                        // that, which keeps progress writes infrequent.
                        if (counter > 5)
                        {
                            progressStatus = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, TotalStat, SrcPath, DesPath, "status", logger, "Contacts");
                            m_objFileProgressService.Write(progressStatus, false);
                            counter = 0;
                        }

                        counter++;
                        // The already-migrated check comes before the stop check, so known ids are
                        // counted as skipped even while the job is stopping.
                        if (objItemsDb.ItemExists(id))
                        {
                            TotalStat.Skipped++;
                            continue;
                        }
                        var status = m_objExecutionHandler.GetCurrentJobStatus();
                        if (status == StatusEnum.Stopping || status == StatusEnum.Completed)
                        {
                            // The stop reason goes into the errors set, so the remark is non-empty
                            // and the record is not marked Success.
                            errors.Add("Process stopped");
                            return;
                        }
                        if (string.IsNullOrEmpty(id))
                        {
                            TotalStat.Skipped++;
                            logger.WriteLog("Skipping contact because ID is null.", 472);
                            continue;
                        }
                        string ErrorStr = "";
                        if (!string.IsNullOrEmpty(ErrorStr))
                        {
                            TotalStat.Failed++;
                            logger.WriteLog("Failed to fetch contact: " + ErrorStr, 485);
                            continue;
                        }
                        desService.UploadContact(contact, desUserId, destinationParentId, ref ErrorStr);
                        if (!string.IsNullOrEmpty(ErrorStr))
                        {
                            errors.Add(ErrorStr);
                            TotalStat.Failed++;
                            logger.WriteLog("Failed to upload contact: " + ErrorStr, 500);
                            continue;
                        }
                        else
                        {
                            // The id is recorded only after a successful upload, so failed
                            // contacts are retried on the next run.
                            objItemsDb.InsertItems(id);
                            TotalStat.Migrated = TotalStat.Migrated + 1;
                        }
                    }
                    catch (Exception e)
                    {
                        TotalStat.Failed = TotalStat.Failed + 1;
                        logger.WriteLog("Exception while in loop of contacts migrating contact:  " + e.Message, 514);
                    }
                }
                // Writes the final totals for this folder once the loop finishes normally.
                progressStatus = XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, TotalStat, SrcPath, DesPath, "status", logger, "Contact");
                m_objFileProgressService.Write(progressStatus, true);
            }
            catch (Exception e)
            {
                logger.WriteLog("[Exception] while in loop of contacts migrating contact:  " + e.Message, 532);
            }
            finally
            {
                try
                {
                    progressStatus.UploadedBytes = TotalStat.Migrated + " Contacts";
                    // The errors set holds each distinct upload error once, however many contacts
                    // hit it.
                    string Remarks = string.Join(",", errors);
                    string finalRemark = "";
                    if (TotalStat.Skipped != 0 || TotalStat.Failed != 0)
                    {
                        // For example, 8 migrated, 2 skipped and 1 failed gives "(Total Processed
                        // :8, Total Duplicate : 2, Total Failed : 1)".
                        progressStatus.Status = string.Format("(Total Processed :{0}, Total Duplicate : {1}, Total Failed : {2})", TotalStat.Migrated, TotalStat.Skipped, TotalStat.Failed);
                    }

                    if (!string.IsNullOrEmpty(Remarks))
                    {
                        finalRemark = String.Join(",", finalRemark, Remarks);
                    }

                    // Success needs all three conditions at once: no skips, no failures and no
                    // remark text.
                    if (TotalStat.Skipped == 0 && TotalStat.Failed == 0 && string.IsNullOrEmpty(finalRemark))
                    {
                        progressStatus.Status = "Success";
                    }

                    progressStatus.Remark = finalRemark;
                }
                catch (Exception e)
                {
                    logger.WriteLog("Error: Exception in MigrateCalendarItems finally block: " + e.Message, 562);
                }
                // Placed outside the inner try, so the history entry is added even if the remark
                // step throws.
                MigrationHisObj.Add(progressStatus);
            }
        }
    }
}
