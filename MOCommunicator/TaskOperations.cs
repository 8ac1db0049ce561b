/*
 * Creates and reads Exchange task folders and task items in users' mailboxes over EWS, acting as a
 * given user through SMTP impersonation. Each public method first takes an ExchangeService from
 * TokkenHandler, which may hand back the same cached instance on every call. It then sets that
 * service's ImpersonatedUserId and runs the EWS request through RetryHelper.ExecuteWithRetryEWS
 * with the logger and execution handler. Failures come back as a null result with a message in the
 * ref error string, which each method clears on entry. GetTaskContent returns a bound Task that
 * CreateTaskInTarget can take as its source, and the listing methods return the ids these methods
 * accept.
 */
using CommonAPI;
using LocalOprations;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = Microsoft.Exchange.WebServices.Data.Task;

namespace MOCommunicator
{
    public class TaskOperations
    {
        /// <summary>
        /// Each public method overwrites this with the service from the token handler. The
        /// constructor's value is read only by the null check in CreateTaskInTarget, before that
        /// method replaces it.
        /// </summary>
        ExchangeService _service = null;

        TokkenHandler m_objTokenHandler;
        LogGenerator? m_objLogger = null;
        /// <summary>
        /// Passed as cExecutionStatus to every retry call in this class.
        /// </summary>
        CExecutionHandlerForBackend? m_CExeHandler;
        /// <summary>
        /// The token handler supplies the service that the public methods actually use; the service
        /// passed here only seeds _service.
        /// </summary>
        public TaskOperations(ExchangeService service, LogGenerator objLogger, TokkenHandler objTokenHandler, CExecutionHandlerForBackend cExecutionHandler)
        {
            _service = service;
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = cExecutionHandler;
        }

        /// <summary>
        /// Creates a folder of task class under parentFolderId, or under the impersonated user's
        /// Tasks folder when parentFolderId is null or empty, and returns the new folder's id. A
        /// blank userSmtp or displayName returns null with error set before any service is
        /// requested.
        /// </summary>
        public FolderId? CreateTaskFolder(string parentFolderId, string displayName, string userSmtp, ref string? error)
        {
            error = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(userSmtp))
                {
                    error = "User SMTP is required.";
                    return null;
                }
                if (string.IsNullOrWhiteSpace(displayName) )
                {
                    error = "Display name cannot be empty.";
                    m_objLogger?.WriteLog("CreateTaskFolder: displayName is empty. userSmtp=" + userSmtp);
                    return null;
                }

                // GetExchangeService clears error on entry, so the check below treats either a
                // null service or any error text as a failed setup.
                _service = m_objTokenHandler.GetExchangeService(ref error);
                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateTaskFolder: Service init failed. userSmtp=" + userSmtp + ", Error=" + error);
                    return null;
                }
                // Impersonation is set on the service object the token handler may share, so it
                // stays in effect for later calls on that instance until another method sets it
                // again.
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userSmtp);

                // An empty parentFolderId selects the well-known Tasks folder of the impersonated
                // mailbox; any other value is taken as an EWS folder id string.
                FolderId parentId = string.IsNullOrEmpty(parentFolderId)
                    ? new FolderId(WellKnownFolderName.Tasks)
                    : new FolderId(parentFolderId);

                // The IPF.Task folder class marks the new folder as holding task items.
                var newFolder = new Folder(_service)
                {
                    DisplayName = displayName,
                    FolderClass = "IPF.Task"
                };

                // The retry helper reports success as a bool and writes its failure message into
                // error. After a successful Save, newFolder.Id holds the server-assigned id that
                // is returned below.
                bool saveSuccess = RetryHelper.ExecuteWithRetryEWS(
                    action: () =>
                    {
                        newFolder.Save(parentId);
                        return;

                    },
                    error: ref error,
                    logger: m_objLogger,
                    cExecutionStatus: m_CExeHandler
                );

                if (!saveSuccess)
                {
                    m_objLogger?.WriteLog(
                        "[ERROR] CreateTaskFolder: Save failed. user=" + userSmtp + ", parentFolderId=" + parentFolderId + ", Error=" + error);
                    return null;
                }
                m_objLogger?.WriteLog("[INFO] CreateTaskFolder: Folder created. Name=" + displayName + ", Id=" + newFolder.Id?.UniqueId + ", user=" + userSmtp);
                return newFolder.Id;
            }
            catch (Exception ex)
            {
                // Any exception not handled by the retry helper ends here with a null result and
                // the exception message in error.
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateTaskFolder: Exception. user={userSmtp}, Error={ex}");
                return null;
            }
        }


        /// <summary>
        /// Builds a new task by copying the source task's fields, its file attachments, its
        /// reminder time when a reminder is set, and its categories. The task is saved as
        /// targetUserSmtp into targetFolderId, or into that user's Tasks folder when the id is
        /// null, and the new item's unique id is returned. Every copied property must already be
        /// loaded on the source task; the outer catch turns any exception into null with its
        /// message in error.
        /// </summary>
        public string? CreateTaskInTarget(
          Microsoft.Exchange.WebServices.Data.Task sourceTask,
          Microsoft.Exchange.WebServices.Data.FolderId targetFolderId, string targetUserSmtp,
          ref string? error)
        {
            error = string.Empty;
            try
            {
                // This reads _service as left by the constructor or an earlier call; the service
                // actually used is fetched again below.
                if (_service is null)
                {
                    error = "ExchangeService is null.";
                    m_objLogger?.WriteLog("CreateTaskInTarget: Service null. user=" + targetUserSmtp);
                    return null;
                }
                if (sourceTask is null)
                {
                    error = "Source task is null.";
                    m_objLogger?.WriteLog("CreateTaskInTarget: sourceTask null. user=" + targetUserSmtp);
                    return null;
                }
                if (string.IsNullOrWhiteSpace(targetUserSmtp))
                {
                    error = "Target user is required.";
                    return null;
                }

                // Get EWS
                _service = m_objTokenHandler.GetExchangeService(ref error);
                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateTaskFolder: Service init failed. userSmtp=" + targetUserSmtp + ", Error=" + error);
                    return null;
                }

                // Resolve target folder
                var targetFolderIdResolved = targetFolderId ?? new Microsoft.Exchange.WebServices.Data.FolderId(WellKnownFolderName.Tasks);

                // Create new Task item
                var newTask = new Microsoft.Exchange.WebServices.Data.Task(_service)
                {
                    Subject = sourceTask.Subject,
                    Body = sourceTask.Body,
                    Importance = sourceTask.Importance,
                    Sensitivity = sourceTask.Sensitivity,
                    DueDate = sourceTask.DueDate,
                    StartDate = sourceTask.StartDate,
                    Status = sourceTask.Status,
                    PercentComplete = sourceTask.PercentComplete,
                    IsReminderSet = sourceTask.IsReminderSet,
                    Recurrence = sourceTask.Recurrence,
                    ActualWork = sourceTask.ActualWork,
                    Mileage = sourceTask.Mileage,
                    Contacts = sourceTask.Contacts,
                    CompleteDate = sourceTask.CompleteDate,
                    Companies = sourceTask.Companies
                };

                // Each attachment is loaded and copied on its own. A failure ends the copy with
                // its error before anything is saved, so no task is made without an attachment.
                // Only file attachments are copied; item attachments are left out.
                foreach (var attachment in sourceTask.Attachments)
                {
                    try
                    {
                        // Load fetches the attachment from the server, which fills
                        // FileAttachment.Content for the copy below.
                        attachment.Load();
                        if (attachment is Microsoft.Exchange.WebServices.Data.FileAttachment fileAttachment)
                        {
                            newTask.Attachments.AddFileAttachment(fileAttachment.Name, fileAttachment.Content);
                        }
                    }
                    catch (Exception ex)
                    {
                        error = "Failed to copy attachment: " + ex.Message;
                        m_objLogger?.WriteLog("CreateTaskInTarget: " + error + " targetUserSmtp=" + targetUserSmtp);
                        return null;
                    }
                }
                // Copy reminder only if set
                if (sourceTask.IsReminderSet)
                {
                    newTask.ReminderDueBy = sourceTask.ReminderDueBy;
                }

                // Categories are added one by one, and a failing category is only logged and
                // skipped. Unlike an attachment failure, it does not stop the task from being
                // saved.
                if (sourceTask.Categories != null)
                {
                    foreach (var category in sourceTask.Categories)
                    {
                        try
                        {
                            newTask.Categories.Add(category);
                        }
                        catch (Exception ex)
                        {
                            m_objLogger?.WriteLog(
                                $"CreateTaskInTarget: Exception while adding category. targetUserSmtp={targetUserSmtp}, targetFolderId={targetFolderId}, category={category}, Error={ex}");
                        }
                    }
                }

                // Impersonation moves to the target only now, after the source attachments are
                // loaded: the source task may have been bound through this same service.
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, targetUserSmtp);

                // Because the folder id has no mailbox when it defaults to Tasks, the save lands
                // in whichever mailbox is impersonated at this point, the target user's.
                bool saveSuccess = RetryHelper.ExecuteWithRetryEWS(
                      action: () =>
                      {
                          newTask.Save(targetFolderIdResolved);
                          return;

                      },
                      error: ref error,
                      logger: m_objLogger,
                      cExecutionStatus: m_CExeHandler
                  );

                if (!saveSuccess)
                {
                    m_objLogger?.WriteLog(
                        $"[ERROR] Task save failed. Method=CreateTaskInTarget, TargetFolderId={targetFolderId}, targetUserSmtp={targetUserSmtp}, Error={error}");
                    return null;
                }

                m_objLogger?.WriteLog(
                    $"[SUCCESS] Task created successfully. Method=CreateTaskInTarget, NewTaskId={newTask.Id?.UniqueId}, targetUserSmtp={targetUserSmtp}, targetFolderId={targetFolderId}");
                // The unique id string is returned rather than the ItemId, so a caller can pass it
                // to GetTaskContent as taskId.
                return newTask.Id.UniqueId;
            }
            catch (Exception ex)
            {
                // Unlike the other exits, this catch writes no log entry, so the failure reaches
                // the caller only through error.
                error = ex.Message;
                return null;
            }
        }


        /// <summary>
        /// Binds one task by its EWS unique id in the userSmtp mailbox. Returns null with error set
        /// when no service can be made; otherwise it returns the retry helper's result, with any
        /// failure message in error.
        /// </summary>
        public Microsoft.Exchange.WebServices.Data.Task? GetTaskContent(string userSmtp, string taskId, ref string? error)
        {
            error = string.Empty;
            Microsoft.Exchange.WebServices.Data.Task task = null;

            try
            {
                _service = m_objTokenHandler.GetExchangeService(ref error);
                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateTaskFolder: Service init failed. userSmtp=" + userSmtp + ", Error=" + error);
                    return null;
                }
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userSmtp);
                // FirstClassProperties loads the task fields that CreateTaskInTarget reads when
                // copying, and RequestedBodyType asks for the body as HTML rather than plain text.
                var prop = new PropertySet(BasePropertySet.FirstClassProperties)
                {
                    RequestedBodyType = BodyType.HTML
                };
                task = RetryHelper.ExecuteWithRetryEWS(
                   action: () =>
                   {
                       return Microsoft.Exchange.WebServices.Data.Task.Bind(_service, new Microsoft.Exchange.WebServices.Data.ItemId(taskId), prop);
                   },
                   error: ref error,
                   logger: m_objLogger,
                   cExecutionStatus: m_CExeHandler
               );

                return task;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskContent: Exception. userSmtp={userSmtp}, taskId={taskId}, Error={ex}");
                // task still holds whatever value it had when the exception was thrown.
                return task;
            }
        }

        /// <summary>
        /// Lists the direct child folders of the parent, or of the user's Tasks folder, 100 per
        /// request. Returns null when a page cannot be fetched; after an exception it returns the
        /// folders collected so far, with error set.
        /// </summary>
        public List<FolderInfo>? GetTaskFolders(string userId, string parentFolderId, ref string? error)
        {
            error = string.Empty;
            List<FolderInfo>? taskFolders = new List<FolderInfo>();
            try
            {
                _service = m_objTokenHandler.GetExchangeService(ref error);
                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateTaskFolder: Service init failed. userSmtp=" + userId + ", Error=" + error);
                    return null;
                }
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userId);

                FolderId baseFolderId;
                if (string.IsNullOrEmpty(parentFolderId))
                {
                    // With no parent id, the Tasks folder is named with an explicit Mailbox for
                    // userId rather than relying only on impersonation.
                    baseFolderId = new FolderId(WellKnownFolderName.Tasks, new Mailbox(userId));
                }
                else
                {
                    baseFolderId = new FolderId(parentFolderId);
                }
                // Each request asks for up to 100 folders starting at offset. With 250 child
                // folders, the requests start at 0, 100 and 200, and the third page reports
                // MoreAvailable as false, which ends the loop.
                int pageSize = 100;
                int offset = 0;
                bool moreAvailable = true;

                while (moreAvailable)
                {
                    var view = new FolderView(pageSize, offset);
                    // Shallow traversal returns only direct children; nested folders need another
                    // call with a child's id as parentFolderId.
                    view.Traversal = FolderTraversal.Shallow;

                    view.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties);

                    var findFoldersResults = RetryHelper.ExecuteWithRetryEWS(
                        action: () =>
                        {
                            return _service.FindFolders(baseFolderId, view);
                        },
                        error: ref error,
                        logger: m_objLogger,
                        cExecutionStatus: m_CExeHandler
                    );

                    // A null result means the retries ran out; error keeps their failure.
                    if (findFoldersResults == null)
                        return null;

                    // A folder whose fields cannot be read is skipped without logging, so one bad
                    // entry does not stop the rest of the page.
                    foreach (var folder in findFoldersResults.Folders)
                    {
                        try
                        {
                            taskFolders.Add(new FolderInfo
                            {
                                Id = folder.Id.UniqueId,
                                DisplayName = folder.DisplayName
                            });
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                    // The next request starts at the offset the server reports for the following
                    // page.
                    moreAvailable = findFoldersResults.MoreAvailable;
                    if (moreAvailable)
                        offset = findFoldersResults.NextPageOffset.GetValueOrDefault();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskFolders: Exception. userId={userId}, parentFolderId={parentFolderId}, Error={ex}");
            }
            m_objLogger?.WriteLog("[INFO]  Getting Tasks Folder successfully. Method=GetTaskFolders");
            return taskFolders;
        }

        /// <summary>
        /// Lists the tasks in taskFolderId, or in userId's Tasks folder when the id is null or
        /// empty, as id and subject pairs, requesting 100 items per page. Returns null when no
        /// service can be made or a page fails after its retries. After any other exception it
        /// returns the tasks gathered so far, with error set.
        /// </summary>
        public List<TaskInfo> GetTaskItemsList(string userId, string taskFolderId, ref string? error)
        {
            error = string.Empty;
            List<TaskInfo>? tasks = new List<TaskInfo>();
            try
            {
                _service = m_objTokenHandler.GetExchangeService(ref error);
                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateTaskFolder: Service init failed. userSmtp=" + userId + ", Error=" + error);
                    return null;
                }

                _service = m_objTokenHandler.GetExchangeService(ref error);
                if (_service == null || !string.IsNullOrEmpty(error))
                {
                    error = "Failed to get ExchangeService: " + error;
                    m_objLogger?.WriteLog("CreateTaskFolder: Service init failed. userSmtp=" + userId + ", Error=" + error);
                    return null;
                }
                _service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, userId);

                FolderId targetFolderId;
                // Folder choice matches GetTaskFolders: an empty id means the Tasks folder of
                // userId's mailbox, named with an explicit Mailbox.
                if (string.IsNullOrEmpty(taskFolderId))
                {
                    targetFolderId = new FolderId(WellKnownFolderName.Tasks, new Mailbox(userId));
                }
                else
                {
                    targetFolderId = new FolderId(taskFolderId);
                }

                // Paging works as in GetTaskFolders, 100 items per request. For example, 230 tasks
                // take requests at offsets 0, 100 and 200.
                int pageSize = 100;
                int offset = 0;
                bool moreAvailable = true;

                while (moreAvailable)
                {
                    var view = new ItemView(pageSize, offset);
                    // For better performance we can select only Id & Subject if we want
                    view.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject);

                    var findResults = RetryHelper.ExecuteWithRetryEWS(
                        action: () =>
                        {
                            return _service.FindItems(targetFolderId, view);
                        },
                        error: ref error,
                        logger: m_objLogger,
                        cExecutionStatus: m_CExeHandler
                    );


                    if (findResults == null)
                    {
                        m_objLogger.WriteLog($"[ERROR] FindItems failed. FolderId: {targetFolderId}, Error: {error}");
                        return null;
                    }

                    foreach (var item in findResults.Items)
                    {
                        try
                        {
                            // Only items returned as Task objects are listed; other item types in
                            // the folder are skipped. Subject can be read here because it is in
                            // the requested property set.
                            if (item is Microsoft.Exchange.WebServices.Data.Task task)
                            {
                                tasks.Add(new TaskInfo()
                                {
                                    Id = task.Id.UniqueId,
                                    Subject = task.Subject
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            m_objLogger?.WriteLog($"GetTaskItemsList: Exception while processing item. userId={userId}, taskFolderId={taskFolderId}, Error={ex}");
                        }
                    }

                    // The loop ends when the server reports no more items after this page.
                    moreAvailable = findResults.MoreAvailable;
                    if (moreAvailable)
                        offset = findResults.NextPageOffset.GetValueOrDefault();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskItemsList: Exception. userId={userId}, taskFolderId={taskFolderId}, Error={ex}");
            }
            // This line is also reached after the catch, and the count then covers only the pages
            // read before the exception.
            m_objLogger?.WriteLog($"[SUCCESS] Total tasks fetched successfully. Count: {tasks.Count}, userId={userId}, taskFolderId={taskFolderId}");
            return tasks;
        }
    }
}
