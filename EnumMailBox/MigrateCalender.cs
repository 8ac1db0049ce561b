/*
 * Copies one user's calendar folders and events from a source Exchange mailbox to a destination
 * mailbox through EWS ExchangeService objects. StartCalenderMigration stores the job's settings
 * and credentials in fields and calls MigrateUser. MigrateUser gets a token and a service for each
 * side and hands two CalendarOperations wrappers to MigrateFoldersRecursive. That method walks the
 * source folder tree one level at a time, reuses or creates each folder by name in the
 * destination, and copies its events through MigrateCalendarEventsInFolder and
 * MigrateCalendarItems. Job status is checked before each step so a Stopping or Failed job halts,
 * progress goes to an XML progress service, and ItemsDb records copied event ids so reruns skip
 * them.
 */
using CommonAPI;
using MOCommunicator;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using LocalOprations;
using LicenseApi;
using CalendarEvent = MOCommunicator.CalendarEvent;

namespace EnumMailBox
{
    /// <summary>
    /// Pairs a source mailbox id with the destination mailbox id it migrates into; both ids go to
    /// the calendar calls as user ids and also start the progress path strings.
    /// </summary>
    public class MappedUser
    {
        public string srcUserId { get; set; }
        public string desUserId { get; set; }
    }

    /// <summary>
    /// Each StartCalenderMigration call overwrites the job settings held in the fields, and every
    /// migration method below reads them from there instead of taking them as parameters.
    /// </summary>
    public class MigrateCalender
    {
        /// <summary>
        /// Only ToolVersion.Demo changes behaviour: it caps the events copied per source folder at
        /// MAX_Item_DEMO in MigrateCalendarEventsInFolder.
        /// </summary>
        private LicenseApi.ToolVersion m_licenseVersion;
        private string m_JobId = "";
        private string m_DomainName = "";
        private string m_sessionId = string.Empty;
        /// <summary>
        /// Demo cap; the remaining allowance is this value minus the ItemsDb count, e.g. 50 - 35 =
        /// 15 events.
        /// </summary>
        private int MAX_Item_DEMO = 50;
        /// <summary>
        /// One writer shared by every level of the recursion; each step calls Write with false
        /// before its work and true after it.
        /// </summary>
        private LocalOprations.XmlFileProgressService m_objFileProgressService = new LocalOprations.XmlFileProgressService();
        /// <summary>
        /// Set from the job in StartCalenderMigration; MigrateUser builds token handlers from
        /// these, so they must be set before it runs.
        /// </summary>
        private Credentials SrcCred;
        private Credentials DesCred;

        /// <summary>
        /// Created in StartCalenderMigration, and every method polls GetCurrentJobStatus through
        /// it; if MigrateUser is called before that, it is null and the resulting exception is only
        /// logged.
        /// </summary>
        LocalOprations.CExecutionHandlerForBackend m_objExecutionHandler = null;
        /// <summary>
        /// Entry point for one mapped user. It copies the job's settings and credentials into
        /// fields, then migrates the calendars. Exceptions are logged and never rethrown; their
        /// message, like errors from fetching tokens or services, comes back through
        /// errorForFetchingCalendars.
        /// </summary>
        public void StartCalenderMigration(Job objJob, MappedUser user, ref string errorForFetchingCalendars, LicenseApi.ToolVersion licenseVersion)
        {
            try
            {
                m_licenseVersion = licenseVersion;
                m_DomainName = objJob.DesDomainName;
                // Used only to build the execution handler below.
                LocalOprations.XmlExecutionStatusService executionStatusService = new LocalOprations.XmlExecutionStatusService();
                m_JobId = objJob.Id;
                m_sessionId = objJob.SessionId;
                // Log name is the source user id plus "Calendar", scoped to the job id; this one
                // logger is passed through every method below.
                LogGenerator objLogger = new LogGenerator(user.srcUserId + "Calendar", m_JobId);

                DesCred = new Credentials
                {
                    TenantId = objJob.DestinationCredential.TenantId,
                    ClientId = objJob.DestinationCredential.ClientId,
                    ClientSecret = objJob.DestinationCredential.ClientSecret
                };
                SrcCred = new Credentials
                {
                    TenantId = objJob.SourceCredential.TenantId,
                    ClientId = objJob.SourceCredential.ClientId,
                    ClientSecret = objJob.SourceCredential.ClientSecret
                };
                // Must exist before MigrateUser, which checks job status through it first.
                m_objExecutionHandler = new LocalOprations.CExecutionHandlerForBackend(executionStatusService, m_JobId);
                // This Function Migrate user...
                try
                {
                    // errorForFetchingCalendars goes on by ref, so token and service errors set
                    // inside MigrateUser reach this method's caller.
                    MigrateUser(user, objLogger, ref errorForFetchingCalendars);
                    objLogger.WriteLog("Process end for Calendar for User id :" + user.srcUserId);
                }
                catch (Exception ex)
                {
                    objLogger.WriteLog("[Expection] in Migrate StartMigration forloop of User  of migrateContects   " + ex.Message + " ");
                    errorForFetchingCalendars = ex.Message;
                }
            }
            catch (Exception ex)
            {
                // Covers setup failures, e.g. a null objJob or a null source or destination
                // credential on the job.
                Console.WriteLine("Error in StartCalenderMigration: " + ex.Message);
                errorForFetchingCalendars = ex.Message;
            }
        }

        /// <summary>
        /// Builds the source and destination connections for one user and starts the folder walk at
        /// the top level. A token or service failure leaves its message in
        /// errorForFetchingCalendars and returns. Other exceptions are logged with their stack
        /// trace and are not reported through that string.
        /// </summary>
        public void MigrateUser(MappedUser objMappedUsers, LogGenerator logger, ref string errorForFetchingCalendars)
        {
            try
            {
                StatusEnum executionStatus = m_objExecutionHandler.GetCurrentJobStatus();
                // A Stopping or Failed job ends this user before any token request; any other
                // status continues.
                if (executionStatus == StatusEnum.Stopping || executionStatus == StatusEnum.Failed)
                {
                    return;
                }

                string srcUserId = objMappedUsers.srcUserId;
                string desUserId = objMappedUsers.desUserId;

                var tokenHandlerSrc = new TokkenHandler(SrcCred.TenantId, SrcCred.ClientId, SrcCred.ClientSecret, logger);
                // The source token is requested on its own first; a non-empty error string after
                // the call counts as failure and stops before any destination work.
                tokenHandlerSrc.GetToken(ref errorForFetchingCalendars);
                if (!string.IsNullOrEmpty(errorForFetchingCalendars))
                {
                    logger.WriteLog($"Failed to get source token: {errorForFetchingCalendars}");
                    return;
                }
                // Clears the shared error string so the next two checks only see errors from their
                // own calls.
                errorForFetchingCalendars = "";

                var tokenHandlerDes = new TokkenHandler(DesCred.TenantId, DesCred.ClientId, DesCred.ClientSecret, logger);
                // The destination service is fetched before the source service; all three steps
                // share errorForFetchingCalendars, so the first failing one decides the message
                // returned.
                var destinationService = tokenHandlerDes.GetExchangeService(ref errorForFetchingCalendars);
                if (!string.IsNullOrEmpty(errorForFetchingCalendars))
                {
                    logger.WriteLog($"Failed to get destination token: {errorForFetchingCalendars}");
                    return;
                }

                ExchangeService sourceService = tokenHandlerSrc.GetExchangeService(ref errorForFetchingCalendars);
                if (!string.IsNullOrEmpty(errorForFetchingCalendars))
                {
                    logger.WriteLog($"Failed to get source exchange service: {errorForFetchingCalendars}");
                    return;
                }

                // Each wrapper pairs a service with the token handler it came from; both get the
                // same logger and execution handler.
                CalendarOperations srcService = new CalendarOperations(sourceService, tokenHandlerSrc, logger, m_objExecutionHandler);
                CalendarOperations desService = new CalendarOperations(destinationService, tokenHandlerDes, logger, m_objExecutionHandler);

                // Paths start as the bare user ids; each recursion level appends "/" and a
                // folder's display name, so "user1" becomes "user1/Work".
                string SrcPath = objMappedUsers.srcUserId;
                string DesPath = objMappedUsers.desUserId;



                // Null parent ids ask for the top level of each mailbox's calendar folders, which
                // the logs show as "Root".
                MigrateFoldersRecursive(srcService, desService, srcUserId, desUserId, null, null, logger, SrcPath: SrcPath, DesPath: DesPath);
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Fatal Exception: {ex.Message} | StackTrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Walks one folder level. It fetches the source children of currentSrcParentId and matches
        /// each by name among the destination children of currentDesParentId, creating any that are
        /// missing. It then copies each folder's events and recurses into the child pair. Recursion
        /// ends when a source level has no folders, a fetch fails or the job stops.
        /// </summary>
        private void MigrateFoldersRecursive(CalendarOperations srcService, CalendarOperations desService,
                                                    string srcUserId, string desUserId,
                                                    string currentSrcParentId, string currentDesParentId,
                                                    LogGenerator logger,
                                                    string SrcPath, string DesPath)
        {
            // Level-wide progress record with "(Fetching Data)" placeholders for both paths; the
            // finally block writes it again however the method exits.
            FileProgressStatus progressStatus = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), "(Fetching Data)", "(Fetching Data)", "Uploading Calendar Folders", logger, "Calendar");

            try
            {
                StatusEnum executionStatus = m_objExecutionHandler.GetCurrentJobStatus();
                if (executionStatus == StatusEnum.Stopping || executionStatus == StatusEnum.Failed)
                {
                    return;
                }
                string errorString = "";
                m_objFileProgressService.Write(progressStatus, false);
                // A fetch error stops only this level; the caller's loop over its own siblings
                // carries on.
                List<FolderInfo> srcSubFolders = srcService.GetCalendarFolders(srcUserId, currentSrcParentId, ref errorString);
                if (!string.IsNullOrEmpty(errorString))
                {
                    logger.WriteLog($"Failed to fetch source folders (Parent ID: {currentSrcParentId ?? "Root"}): {errorString}");
                    return;
                }
                // An empty or null source list is the base case of the recursion.
                if (srcSubFolders == null || srcSubFolders.Count == 0)
                {
                    logger.WriteLog($"No folders found at current level (Parent ID: {currentSrcParentId ?? "Root"})");
                    return;
                }
                logger.WriteLog($"Found {srcSubFolders.Count} folders at this level");

                errorString = "";
                // Fetched under the matching destination parent, so name matching only compares
                // siblings at the same depth.
                List<FolderInfo> destSubFolders = desService.GetCalendarFolders(desUserId, currentDesParentId, ref errorString);
                if (!string.IsNullOrEmpty(errorString))
                {
                    logger.WriteLog($"Failed to fetch destination folders: {errorString}");
                    return;
                }

                // Keys are display names trimmed and lower-cased, values are folder ids; " Work "
                // and "work" both map to key "work".
                Dictionary<string, string> destinationFolderMap = new Dictionary<string, string>();
                if (destSubFolders != null && destSubFolders.Count > 0)
                {
                    foreach (FolderInfo folder in destSubFolders)
                    {
                        try
                        {
                            string normalizedName = folder.DisplayName.Trim().ToLower();
                            // When two destination folders normalise to the same key, the first
                            // one listed keeps the mapping.
                            if (!destinationFolderMap.ContainsKey(normalizedName))
                            {
                                destinationFolderMap.Add(normalizedName, folder.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A folder whose name cannot be normalised, such as one with a null
                            // DisplayName, is left out of the map instead of ending the level.
                            logger.WriteLog($"Error processing destination folder '{folder.DisplayName}': {ex.Message}");
                        }
                    }
                }
                m_objFileProgressService.Write(progressStatus, true);
                foreach (FolderInfo srcFolder in srcSubFolders)
                {
                    try
                    {
                        // Each source folder gets its own progress record built from the parent
                        // paths; it is passed by ref into MigrateCalendarEventsInFolder, which
                        // adds it to migration history.
                        FileProgressStatus fileProgress = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, new MigrationStats(), SrcPath, DesPath, $"Processing folder: {srcFolder.DisplayName}", logger, "Calendar");

                        fileProgress.Type = "Calender";
                        fileProgress.UploadedBytes = "0 Events";
                        fileProgress.FileSize = "0 Events";

                        executionStatus = m_objExecutionHandler.GetCurrentJobStatus();
                        // Returning here skips the remaining sibling folders; the finally block
                        // still writes the level record.
                        if (executionStatus == StatusEnum.Stopping || executionStatus == StatusEnum.Failed)
                        {
                            return;
                        }

                        errorString = "";

                        // Uses the same normalisation as the map keys, so the lookup ignores case
                        // and outer spaces.
                        string folderNameKey = srcFolder.DisplayName.Trim().ToLower();
                        string srcFolderHirerchical = string.Empty;
                        string desFolderHirerchical = string.Empty;

                        try
                        {
                            // The destination path also uses the source display name, because the
                            // folder is either matched or created under that name.
                            srcFolderHirerchical = SrcPath + "/" + srcFolder.DisplayName;
                            desFolderHirerchical = DesPath + "/" + srcFolder.DisplayName;
                        }
                        catch (Exception) { }

                        string destFolderId = null;

                        // An existing folder is reused, not skipped: its events are still copied
                        // and its subfolders still walked, with per-event duplicates left to
                        // ItemsDb.
                        if (destinationFolderMap.ContainsKey(folderNameKey))
                        {
                            fileProgress.Status = "Duplicate";
                            destFolderId = destinationFolderMap[folderNameKey];
                            logger.WriteLog($"Info: Folder already exists in destination: {srcFolder.DisplayName}");
                        }
                        else
                        {
                            // Created under currentDesParentId, which is null at the top level.
                            FolderId folderId = desService.CreateCalendarFolder(currentDesParentId, srcFolder.DisplayName, desUserId, ref errorString);

                            if (!string.IsNullOrEmpty(errorString) || folderId == null)
                            {
                                fileProgress.Status = "Failed";
                                logger.WriteLog($"Error: Failed to create folder '{srcFolder.DisplayName}' in destination. Error: {errorString}");
                                // A creation failure skips this folder's events and its whole
                                // subtree.
                                continue;
                            }

                            destFolderId = folderId.UniqueId;
                            // Recording the new id lets a later source sibling with the same
                            // normalised name reuse this folder instead of creating another.
                            destinationFolderMap.Add(folderNameKey, destFolderId);
                            fileProgress.Status = "Success";
                            logger.WriteLog($"Success: Created folder '{srcFolder.DisplayName}' in destination");
                        }

                        // Events are copied before descending, so a folder's events are finished
                        // before any of its child folders is visited.
                        MigrateCalendarEventsInFolder(
                        srcService, desService,
                        srcUserId, desUserId,
                        srcFolder.Id, destFolderId,
                        logger: logger, SrcPath: srcFolderHirerchical, DesPath: desFolderHirerchical,
                        ref fileProgress);

                        // The child ids become the new parents, and the paths grow by one segment
                        // per level.
                        MigrateFoldersRecursive(
                        srcService, desService,
                        srcUserId, desUserId,
                        srcFolder.Id, destFolderId,
                        logger: logger, SrcPath: srcFolderHirerchical, DesPath: desFolderHirerchical);
                    }
                    catch (Exception ex)
                    {
                        // An exception on one folder is logged and the loop moves on to the next
                        // sibling.
                        logger.WriteLog($"Error: Exception processing folder '{srcFolder.DisplayName}': {ex.Message}");
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateFoldersRecursive: {ex.Message}");
            }
            finally
            {
                try
                {
                    m_objFileProgressService.Write(progressStatus, true);
                }
                catch (Exception ex)
                {
                    logger.WriteLog($"Error: Exception in MigrateFoldersRecursive finally block: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Copies the events of one source folder into one destination folder, applies the demo
        /// cap, and adds the folder's progress record to migration history.
        /// </summary>
        private void MigrateCalendarEventsInFolder(CalendarOperations srcService, CalendarOperations desService,
                                                   string srcUserId, string desUserId,
                                                   string srcFolderId, string desFolderId,
                                                   LogGenerator logger,
                                                   string SrcPath, string DesPath,
                                                   ref FileProgressStatus fileProgressStatus)
        {
            // Created before the try so the finally block can record progress on every exit,
            // including early returns for a stop, a fetch error, no events or the demo limit.
            MigrationHistoryService migrationHistoryService = new MigrationHistoryService(m_JobId, m_sessionId, TypeEnum.Calendar, desUserId);
            try
            {
                fileProgressStatus.Status = "Processing folder";
                string errorString = "";

                StatusEnum executionStatus = m_objExecutionHandler.GetCurrentJobStatus();
                if (executionStatus == StatusEnum.Stopping || executionStatus == StatusEnum.Failed)
                {
                    return;
                }
                m_objFileProgressService.Write(fileProgressStatus, false);

                // This list supplies the event ids; MigrateCalendarItems fetches the full content
                // of each event separately.
                List<CalendarEvent> calendarEvents = srcService.GetCalendarEventsItem(srcUserId, srcFolderId, ref errorString);

                if (!string.IsNullOrEmpty(errorString))
                {
                    logger.WriteLog($"Error: Failed to fetch calendar events from folder (ID: {srcFolderId}). Error: {errorString}");
                    return;
                }

                if (calendarEvents == null || calendarEvents.Count == 0)
                {
                    logger.WriteLog($"Info: No events found in folder (ID: {srcFolderId})");
                    return;
                }

                if (m_licenseVersion == ToolVersion.Demo)
                {
                    if (m_licenseVersion == ToolVersion.Demo)
                    {
                        // This ItemsDb is built for this user pair and source folder, and its
                        // count is what the demo allowance is measured against.
                        ItemsDb objItemDBHandler = new ItemsDb(m_DomainName, srcUserId, desUserId, TypeEnum.Calendar, srcFolderId, logger);

                        int totalMigratedItems = objItemDBHandler.GetItemCount();
                        int itemsLeft = MAX_Item_DEMO - totalMigratedItems;

                        if (itemsLeft <= 0)
                        {
                            logger.WriteLog("Demo limit reached. No more items can be migrated.");
                            return;
                        }
                        // Take returns every item when the list is shorter than itemsLeft.
                        // Truncation happens before MigrateCalendarItems skips events already
                        // recorded, so those events still take up places within itemsLeft.
                        calendarEvents = calendarEvents.Take(itemsLeft).ToList();

                        logger.WriteLog($"Demo version limitation: Only migrating first 50 mails in folder (ID: {srcFolderId})");
                    }
                    logger.WriteLog($"Info: Found {calendarEvents.Count} events in folder. Starting migration...");
                }

                // The desFolderId string is wrapped as an EWS FolderId for creating appointments;
                // fileProgressStatus goes by ref because MigrateCalendarItems replaces it.
                MigrateCalendarItems(calendarEvents, srcFolderId, new FolderId(desFolderId), logger, srcService, desService, srcUserId, desUserId,
                                     SrcPath: SrcPath, DesPath: DesPath,
                                     ref fileProgressStatus);
                m_objFileProgressService.Write(fileProgressStatus, true);
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateCalendarEventsInFolder: {ex.Message}");
            }
            finally
            {
                try
                {
                    // History receives whatever record fileProgressStatus points to now, which
                    // after MigrateCalendarItems is the record that method created.
                    migrationHistoryService.Add(fileProgressStatus);
                    m_objFileProgressService.Write(fileProgressStatus, true);
                }
                catch (Exception ex)
                {
                    logger.WriteLog($"Error: Exception in MigrateCalendarEventsInFolder finally block: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Copies the events one at a time and keeps counts, then in finally turns the counts and
        /// errors into Status, UploadedBytes and Remark.
        /// </summary>
        private void MigrateCalendarItems(List<CalendarEvent> calendarEvents,
                                      string sourceParentFolderId,
                                      FolderId destinationParentId,
                                      LogGenerator logger,
                                      CalendarOperations srcService, CalendarOperations desService,
                                      string srcUserId, string desUserId,
                                      string SrcPath, string DesPath,
                                      ref FileProgressStatus fileProgressStatus)
        {
            // A HashSet, so a repeated error message appears only once in Remark.
            HashSet<string> errList = new HashSet<string>();
            // The counters are declared outside the try so the finally block can read them after
            // an exception or early return.
            long migratedCount = 0;
            long FailedCount = 0;
            long DuplicateCount = 0;

            try
            {
                MigrationStats migState = new MigrationStats();
                // Records migrated event ids for this user pair and source folder; this record is
                // what makes reruns skip events copied earlier.
                ItemsDb itemHandler = new ItemsDb(m_DomainName, srcUserId, desUserId, TypeEnum.Calendar, sourceParentFolderId, logger);

                fileProgressStatus.FileSize = calendarEvents.Count.ToString() + " Events";

                // Replaces the caller's record through ref, so values set earlier on the old
                // record, such as Type and Status, do not carry over.
                fileProgressStatus = LocalOprations.XmlFileProgressService.InitProgressStatus(srcUserId, m_JobId, migState, SrcPath, DesPath, "Migrating events", logger, "Calendar");

                MigrationHistoryService migrationHistoryService = new MigrationHistoryService(m_JobId, m_sessionId, TypeEnum.Calendar, desUserId);

                migState.Migrated = 0;

                fileProgressStatus.FileSize = calendarEvents.Count.ToString() + " Events";
                fileProgressStatus.UploadedBytes = "0 Events";

                m_objFileProgressService.Write(fileProgressStatus, false);

                foreach (CalendarEvent calendarEvent in calendarEvents)
                {
                    try
                    {
                        // The duplicate check runs before the stop check, so recorded events are
                        // still counted as duplicates after a stop request until an unrecorded
                        // event is reached.
                        if (itemHandler.ItemExists(calendarEvent.Id))
                        {
                            migState.Skipped++;
                            DuplicateCount++;
                            continue;
                        }

                        StatusEnum executionStatus = m_objExecutionHandler.GetCurrentJobStatus();
                        if (executionStatus == StatusEnum.Stopping || executionStatus == StatusEnum.Failed)
                        {
                            // "Process Stopped" ends up in Remark, because the return still runs
                            // the finally block.
                            errList.Add("Process Stopped");
                            return;
                        }

                        // An empty id adds to FailedCount but to migState.Skipped, so the two
                        // tallies differ for this case.
                        if (string.IsNullOrEmpty(calendarEvent.Id))
                        {
                            FailedCount++;
                            logger.WriteLog("Warning: Skipping event because ID is null or empty.");
                            migState.Skipped++;
                            continue;
                        }

                        string message = "";
                        // The full source event is read by its id; a non-empty message or a null
                        // result counts as a failure.
                        var sourceEvent = srcService.getEventContent(srcUserId, calendarEvent.Id, ref message);

                        if (!string.IsNullOrEmpty(message) || sourceEvent == null)
                        {
                            FailedCount++;
                            logger.WriteLog($"Error: Failed to fetch event details (ID: {calendarEvent.Id}). Error: {message}");
                            migState.Failed++;
                            continue;
                        }

                        message = "";

                        var resultId = desService.CreateAppointmentInTarget(sourceEvent,
                                                                               destinationParentId,
                                                                               desUserId,
                                                                               ref message);

                        // Creation counts as a success only with an empty message and a non-empty
                        // result id; message goes into errList even when it is empty.
                        if (!string.IsNullOrEmpty(message) || string.IsNullOrEmpty(resultId))
                        {
                            FailedCount++;
                            errList.Add(message);
                            logger.WriteLog($"Error: Failed to create event in destination (Source ID: {calendarEvent.Id}). Error: {message}");
                            migState.Failed++;
                            continue;
                        }

                        // The id is stored only after a successful create, so failed events stay
                        // unrecorded and are tried again on a later run.
                        itemHandler.InsertItems(calendarEvent.Id);
                        migratedCount++;

                        // Written after each success so progress shows live counts, e.g. "3
                        // Events" after the third copied event.
                        fileProgressStatus.UploadedBytes = migratedCount.ToString() + " Events";
                        m_objFileProgressService.Write(fileProgressStatus, false);
                    }
                    catch (Exception ex)
                    {
                        FailedCount++;
                        logger.WriteLog($"Error: Exception while migrating event (ID: {calendarEvent.Id}): {ex.Message}");
                        migState.Failed++;
                        continue;
                    }
                }

                m_objFileProgressService.Write(fileProgressStatus, true);

                StatusEnum exeStatus = m_objExecutionHandler.GetCurrentJobStatus();
            }
            catch (Exception ex)
            {
                logger.WriteLog($"Error: Exception in MigrateCalendarItems: {ex.Message}");
            }
            finally
            {
                try
                {
                    fileProgressStatus.UploadedBytes = migratedCount.ToString() + " Events";

                    string tempError = String.Join(",", errList);

                    string finalError = "";
                    // For example, 8 migrated, 2 duplicates and 1 failure give "(Total Processed
                    // :8, Total Duplicate : 2, Total Failed : 1)".
                    if (DuplicateCount != 0 || FailedCount != 0)
                    {
                        fileProgressStatus.Status = $"(Total Processed :{migratedCount}, Total Duplicate : {DuplicateCount}, Total Failed : {FailedCount})";
                    }
                    if (!string.IsNullOrEmpty(tempError))
                    {
                        // Joining with the empty finalError adds a leading comma: errList
                        // {"Process Stopped"} gives ",Process Stopped".
                        finalError = string.Join(",", finalError, tempError);
                    }
                    // Status is "Success" only with no duplicates, no failures and no error text;
                    // otherwise it keeps the summary or its earlier value.
                    if (DuplicateCount == 0 && FailedCount == 0 && string.IsNullOrEmpty(finalError))
                    {
                        fileProgressStatus.Status = "Success";
                    }

                    fileProgressStatus.Remark = finalError;
                }
                catch (Exception ex)
                {
                    logger.WriteLog($"Error: Exception in MigrateCalendarItems finally block: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Tenant id, client id and client secret for one side, copied from the job and used to
        /// construct a TokkenHandler.
        /// </summary>
        internal class Credentials
        {
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }
    }
}
