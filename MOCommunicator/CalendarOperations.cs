/*
 * Wraps Exchange Web Services calls that list calendar folders and their appointments, create
 * calendar folders, read one appointment and copy an appointment into another mailbox. Each public
 * method first gets a new ExchangeService from the token handler, stores it in the shared _service
 * field and impersonates the given SMTP address before its server requests. Calls on one instance
 * are therefore not independent, since _service keeps the last impersonated user. Server calls run
 * through RetryHelper.ExecuteWithRetryEWS, and a null or false result from it is treated as
 * failure. The appointment returned by getEventContent has the type CreateAppointmentInTarget
 * takes as its source, and most failures come back as null with a message in the ref error string.
 */
using CommonAPI;
using LocalOprations;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using File = System.IO.File;

namespace MOCommunicator
{
    // Class for individual calendar folder
    public class FolderInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Subject { get; set; }
    }
    public class CalendarOperations
    {
        /// <summary>
        /// Source of the ExchangeService that every public method fetches before it makes any
        /// server request.
        /// </summary>
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        /// <summary>
        /// Shared by all methods. Each call replaces it with the token handler's service and then
        /// sets ImpersonatedUserId, so the constructor's value is used only until the first call
        /// and by getEventContent's null check.
        /// </summary>
        private ExchangeService _service;
        /// <summary>
        /// Passed to the retry helper with every EWS call made here.
        /// </summary>
        private CExecutionHandlerForBackend m_CExeHandler;

        /// <summary>
        /// Only stores its collaborators; nothing reaches the server until a method runs.
        /// </summary>
        public CalendarOperations(ExchangeService service,TokkenHandler objTokenHandler, LogGenerator objLogger, CExecutionHandlerForBackend cExecutionHandler)
        {
            _service = service;
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = cExecutionHandler;
        }


        /// <summary>
        /// Lists the direct child folders of parentFolderId, or of the user's Calendar when it is
        /// null or empty, paging 100 at a time. Returns null when the service cannot be obtained or
        /// a page cannot be fetched; after any later exception it returns the folders gathered so
        /// far, with error set.
        /// </summary>
        public List<FolderInfo> GetCalendarFolders(string userId, string parentFolderId, ref string error)
        {
            // Cleared first, so a non-empty error after GetExchangeService means that call
            // reported a problem, even if it returned a service.
            error = string.Empty;
            var result = new List<FolderInfo>();
            try
            {
                _service = m_objTokenHandler.GetExchangeService(ref error);

                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateCalendarFolder: Service init failed. userSmtp=" + userId+", Error=" + error);
                    return null;
                }

                // From here on, requests run as userId, so the Calendar default below and every
                // FindFolders page address that user's mailbox.
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userId);

                FolderId baseFolderId;
                // The default names the Mailbox explicitly. A supplied parentFolderId must be an
                // EWS folder UniqueId, such as the Ids this method returns, so a returned Id can
                // be passed back to list one level deeper.
                if (string.IsNullOrEmpty(parentFolderId))
                    baseFolderId = new FolderId(WellKnownFolderName.Calendar, new Mailbox(userId));
                else
                    baseFolderId = new FolderId(parentFolderId);

                int pageSize = 100;
                int offset = 0;
                bool moreAvailable = true;

                while (moreAvailable)
                {
                    // Shallow traversal returns direct children only, so grandchildren need
                    // another call that uses a child Id as the parent.
                    var view = new FolderView(pageSize, offset)
                    {
                        Traversal = FolderTraversal.Shallow
                    };


                    var folders = RetryHelper.ExecuteWithRetryEWS(() =>
                    {
                        return _service.FindFolders(baseFolderId, view); 
                    }, ref error, m_objLogger, m_CExeHandler);

                    // A null result means the retry helper gave up; error keeps its failure.
                    if (folders == null)
                        return null;

                    foreach (var folder in folders.Folders)
                    {
                        // A folder whose Id or name throws while it is read is dropped without a
                        // log entry, and the loop goes on.
                        try
                        {
                            result.Add(new FolderInfo
                            {
                                Id = folder.Id.UniqueId,
                                DisplayName = folder.DisplayName
                            });
                        }
                        catch (Exception)
                        {
                           
                        }
                    }

                    // Example: 250 folders, with the server reporting next offsets 100 and then
                    // 200, give three pages of 100, 100 and 50. The last page has MoreAvailable
                    // false, which ends the loop with 250 entries.
                    moreAvailable = folders.MoreAvailable;
                    if (moreAvailable)
                        offset = folders.NextPageOffset.GetValueOrDefault();
                }
            }
            catch (Exception ex)
            {
                // The log line gets the whole exception, including its stack trace, while error
                // keeps only the message. The completion log below still runs.
                error = ex.Message;
                m_objLogger?.WriteLog($"GetCalendarFolders: Exception. userId={userId}, parentFolderId={parentFolderId}, Error={ex}");
            }

            m_objLogger?.WriteLog($"GetCalendarFolders: Completed. userId={userId}, totalFolders={result.Count}");
            return result;
        }



        /// <summary>
        /// Creates a folder named displayName under parentFolderId, or under the impersonated
        /// user's Calendar when that is null or empty, and returns the new FolderId. Each failure
        /// path returns null and writes its reason into error.
        /// </summary>
        public FolderId CreateCalendarFolder(string parentFolderId, string displayName, string userSmtp, ref string error)
        {
            try
            {
                // Inputs are checked before any service is requested, so these failures cost no
                // server call.
                if (string.IsNullOrWhiteSpace(userSmtp))
                {
                    error = "User SMTP is required.";
                    return null;
                }
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    error = "Display name cannot be empty.";
                    m_objLogger?.WriteLog("CreateCalendarFolder: displayName is empty. userSmtp=" + userSmtp);
                    return null;
                }
                _service = m_objTokenHandler.GetExchangeService(ref error);

                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateCalendarFolder: Service init failed. userSmtp=" + userSmtp + ", Error=" + error);
                    return null;
                }

                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userSmtp);
                m_objLogger?.WriteLog("CreateCalendarFolder: Impersonation set for " + userSmtp);

                // The default parent carries no Mailbox, so Exchange resolves it to the Calendar
                // of the user impersonated just above.
                FolderId parentId = string.IsNullOrEmpty(parentFolderId) ? new FolderId(WellKnownFolderName.Calendar) : new FolderId(parentFolderId);

                // IPF.Appointment is the Exchange folder class for calendars, so the new folder
                // holds appointments.
                var newFolder = new Folder(_service)
                {
                    DisplayName = displayName,
                    FolderClass = "IPF.Appointment"
                };


                // Save sends the create request. A false result is treated as failure, and the
                // error filled by the helper is what gets logged.
                bool success = RetryHelper.ExecuteWithRetryEWS(
                 () =>
                 {
                     newFolder.Save(parentId);
                 }, ref error, m_objLogger, m_CExeHandler);

                if (!success)
                {
                    m_objLogger?.WriteLog("CreateCalendarFolder: Save failed. userSmtp=" + userSmtp + ", parentFolderId=" + parentFolderId + ", Error=" + error);
                    return null;
                }

                m_objLogger?.WriteLog("CreateCalendarFolder: Folder created. Name=" + displayName + ", Id=" + newFolder.Id?.UniqueId + ", user=" + userSmtp);
                // Save assigned the server Id to newFolder. That FolderId can be passed as
                // targetFolderId to CreateAppointmentInTarget.
                return newFolder.Id;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateCalendarFolder: Exception. userSmtp={userSmtp}, Error={ex}");
                return null;
            }
        }

        /// <summary>
        /// Binds one appointment by its EWS item Id in UserSmtp's mailbox. It returns null and
        /// leaves error empty when _service is still null or when eventId or UserSmtp is blank, so
        /// an empty error does not by itself mean success. After an exception it returns
        /// calendarEvent as it stands, which is null unless the exception came after the bind.
        /// </summary>
        public Appointment getEventContent(string UserSmtp,string eventId, ref string error)
        {
            error = string.Empty;
            Appointment calendarEvent = null;
            try
            {
                // _service must already have been set, by the constructor or an earlier call, or
                // nothing is fetched. It is then replaced below with a new service.
                if (_service == null)
                {
                    m_objLogger?.WriteLog("getEventContent: ExchangeService is null. UserSmtp="+UserSmtp+", eventId=" + eventId);
                    return calendarEvent;
                }
                if (string.IsNullOrWhiteSpace(eventId))
                {
                    m_objLogger?.WriteLog("getEventContent: eventId is empty for user " + UserSmtp);
                    return calendarEvent;
                }
                if (string.IsNullOrWhiteSpace(UserSmtp))
                {
                    m_objLogger?.WriteLog("getEventContent: UserSmtp is empty for eventId " + eventId);
                    return calendarEvent;
                }
                _service = m_objTokenHandler.GetExchangeService(ref error);
                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateCalendarFolder: Service init failed. userSmtp=" + UserSmtp + ", Error=" + error);
                    return null;
                }
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, UserSmtp);

                // Asks for the appointment's first-class properties in one Bind call, with the
                // body as HTML rather than plain text, so formatting survives when the body is
                // copied.
                var propertySet = new PropertySet(BasePropertySet.FirstClassProperties)
                {
                    RequestedBodyType = BodyType.HTML
                };

                // A bind that still fails inside the retry helper yields null here, and error
                // holds the reason.
                calendarEvent = RetryHelper.ExecuteWithRetryEWS(() =>
                {
                    return Appointment.Bind(_service, new ItemId(eventId), propertySet);
                },
                ref error, m_objLogger, m_CExeHandler );

                if (calendarEvent == null)
                {
                    m_objLogger?.WriteLog("[ERROR] getEventContent: Appointment bind failed for EventId: " + eventId + ". Error: " + error);
                    return null;
                }


                m_objLogger?.WriteLog("getEventContent: Appointment bound successfully. EventId=" + eventId + ", Subject=" + calendarEvent.Subject);
                return calendarEvent;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return calendarEvent;
            }
        }

        /// <summary>
        /// Builds a new appointment in targetUserSmtp's mailbox from the source's subject, body,
        /// times, location, flags, file attachments, attendees, categories, recurrence and end time
        /// zone. It saves the appointment in targetFolderId, or in the target's Calendar when that
        /// is null, and returns the new UniqueId. Failures return null with a message in error.
        /// </summary>
        public string CreateAppointmentInTarget(Appointment sourceAppointment, FolderId targetFolderId, string targetUserSmtp, ref string error)
        {
            error = string.Empty;
            try
            {
                if (sourceAppointment == null)
                {
                    error = "Source appointment is null.";
                    m_objLogger?.WriteLog("CreateAppointmentInTarget: sourceAppointment null. user=" + targetUserSmtp);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(targetUserSmtp))
                {
                    error = "Target user is required.";
                    return null;
                }
                _service = m_objTokenHandler.GetExchangeService(ref error);

                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateCalendarFolder: Service init failed. userSmtp=" + targetUserSmtp + ", Error=" + error);
                    return null;
                }

                // determine folder
                FolderId targetFolderIdResolved = targetFolderId ?? new FolderId(WellKnownFolderName.Calendar); // default calendar

                // Create an Appointment in target
                var newAppointment = new Appointment(_service)
                {
                    Subject = sourceAppointment.Subject,
                    Body = sourceAppointment.Body,
                    Start = sourceAppointment.Start,
                    End = sourceAppointment.End,
                    Location = sourceAppointment.Location,
                    IsAllDayEvent = sourceAppointment.IsAllDayEvent,
                    Importance = sourceAppointment.Importance,
                    Sensitivity = sourceAppointment.Sensitivity
                };

                // Copy attachments (bytes) from source before saving
                foreach (var att in sourceAppointment.Attachments)
                {
                    try
                    {
                        // Load fetches the attachment from the server, because a file attachment's
                        // Content is not available until it is loaded.
                        att.Load();
                        if (att is FileAttachment fa)
                        {
                            // Only file attachments are copied; a failing attachment ends the copy
                            // with its error before anything is saved.
                            newAppointment.Attachments.AddFileAttachment(fa.Name, fa.Content);
                        }
                        // skip embedded/item attachments to keep simple
                    }
                    catch(Exception ex)
                    {
                        error = "Failed to copy attachment: " + ex.Message;
                        m_objLogger?.WriteLog("CreateAppointmentInTarget: " + error + " user=" + targetUserSmtp);
                        return null;
                    }
                }

                // Copy recipients last (they can resolve)
                for (int i = 0; i < sourceAppointment.RequiredAttendees.Count; i++)
                {
                    // An attendee whose add throws is dropped without a log entry, unlike a
                    // failing category below, which is logged.
                    try { newAppointment.RequiredAttendees.Add(sourceAppointment.RequiredAttendees[i]); } catch (Exception) { }
                }
                for (int i = 0; i < sourceAppointment.OptionalAttendees.Count; i++)
                {
                    try { newAppointment.OptionalAttendees.Add(sourceAppointment.OptionalAttendees[i]); } catch (Exception) { }
                }

                // Copy categories
                if (sourceAppointment.Categories != null)
                {
                    foreach (var category in sourceAppointment.Categories)
                    {
                        try
                        {
                            newAppointment.Categories.Add(category);
                        }
                        catch (Exception ex)
                        {
                            m_objLogger?.WriteLog("CreateAppointmentInTarget: Failed to add category '" + category + "'. Error=" + ex.Message);
                        }
                    }
                }

                // Assigns the source's Recurrence object, so the copy repeats on the same pattern,
                // together with its end time zone.
                newAppointment.Recurrence = sourceAppointment.Recurrence;
                newAppointment.EndTimeZone = sourceAppointment.EndTimeZone;
                newAppointment.Importance = sourceAppointment.Importance;
                newAppointment.Location = sourceAppointment.Location;


                // set impersonation to target user, only now that the source attachments are
                // loaded: the source appointment may have been bound through this same service.
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, targetUserSmtp);

                // SendToNone saves into the target folder without sending meeting requests to the
                // copied attendees.
                bool Eventsucess = RetryHelper.ExecuteWithRetryEWS(
                () =>
                {
                    newAppointment.Save(targetFolderIdResolved, SendInvitationsMode.SendToNone);
                },ref error, m_objLogger, m_CExeHandler);

                if (!Eventsucess)
                {
                    m_objLogger?.WriteLog("[ERROR] CreateAppointmentInTarget: Save failed. user=" + targetUserSmtp + ", Error=" + error);
                    return null;
                }

                // Save has assigned the Id. The returned string is the new item's EWS UniqueId, or
                // null if no Id was set.
                var newId = newAppointment.Id?.UniqueId;
                m_objLogger?.WriteLog("CreateAppointmentInTarget: Success. NewId=" + newId + ", user=" + targetUserSmtp);
                return newId;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateAppointmentInTarget: Exception. user={targetUserSmtp}, Error={ex}");
                return null;
            }
        }

        /// <summary>
        /// Lists the appointments in calendarId, or in userId's Calendar when that is null or
        /// empty, as Id and Subject pairs, paging 100 at a time. Returns null when the service
        /// cannot be obtained or a page fetch fails. After any other exception it returns the items
        /// gathered so far, with error set.
        /// </summary>
        public List<CalendarEvent> GetCalendarEventsItem(string userId, string calendarId, ref string error)
        {
            error = string.Empty;
            var result = new List<CalendarEvent>();

            try
            {
                _service = m_objTokenHandler.GetExchangeService(ref error);

                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateCalendarFolder: Service init failed. userSmtp=" + userId + ", Error=" + error);
                    return null;
                }

                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userId);

                FolderId targetFolderId;

                if (string.IsNullOrEmpty(calendarId))
                {
                    targetFolderId = new FolderId(WellKnownFolderName.Calendar, new Mailbox(userId));
                }
                else
                {
                    targetFolderId = new FolderId(calendarId);
                }

                int pageSize = 100;
                int offset = 0;
                bool moreAvailable = true;

                while (moreAvailable)
                {
                    // Each page asks only for Id and Subject, so no other property of the listed
                    // items may be read here.
                    var view = new ItemView(pageSize, offset);
                    // Minimal props
                    view.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject);

                    var findResults = RetryHelper.ExecuteWithRetryEWS(() =>
                    {
                        return _service.FindItems(targetFolderId, view);
                    },
                    ref error, m_objLogger, m_CExeHandler);

                    if (findResults == null)
                    {
                        m_objLogger?.WriteLog($"[ERROR] GetCalendarEventsItem: FindItems failed. FolderId={targetFolderId}, userId={userId}, Error={error}");
                        return null;
                    }

                    foreach (var item in findResults.Items)
                    {
                        try
                        {
                            // Items that are not appointments are skipped without a log entry.
                            if (item is Appointment apptFromListing)
                            {
                                result.Add(new CalendarEvent
                                {
                                    Id = apptFromListing.Id.UniqueId,
                                    Subject = apptFromListing.Subject
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            m_objLogger?.WriteLog($"GetCalendarEventsItem: Error processing item with Id={item.Id?.UniqueId}. Error: {ex}");
                        }
                    }

                    // The logged count covers every item on the page, including skipped
                    // non-appointments, so it can be larger than the growth of result.
                    m_objLogger?.WriteLog($"GetCalendarEventsItem: Processed page, added {findResults.Items.Count} items, total so far {result.Count}");

                    // NextPageOffset is the start of the next page as the server reports it, for
                    // example 100 after a first full page of 100.
                    moreAvailable = findResults.MoreAvailable;
                    if (moreAvailable)
                        offset = findResults.NextPageOffset.GetValueOrDefault();
                }
            }
            catch (Exception ex)
            {
                // Paging stops here, but the completion log still runs and the partial list is
                // returned, so callers must check error as well as the count.
                error = ex.Message;
                m_objLogger?.WriteLog($"GetCalendarEventsItem: Exception. userId={userId}, calendarId={calendarId}, Error={ex}");
            }

            m_objLogger?.WriteLog($"GetCalendarEventsItem: Completed. userId={userId}, calendarId={calendarId}, totalItems={result.Count}");
            return result;
        }

    }
}
