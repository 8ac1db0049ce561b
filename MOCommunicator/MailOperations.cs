/*
 * Wraps Microsoft Graph mail REST calls for one mailbox user: creating folders and messages,
 * listing folders and message ids, fetching raw MIME, and streaming full messages into a queue.
 * Each request attempt fetches a bearer token from the shared token handler, and loops check the
 * shared execution handler's job status so that a Paused or Stopping job ends them early. Six of
 * the eight methods send through RetryHelper.ExecuteWithRetry with a lambda that turns a token
 * failure into a synthetic 401 response. CreateFolder and UploadMsg instead run their own
 * three-attempt loops with growing sleeps and Retry-After waits. Listing and download methods
 * follow @odata.nextLink page by page, and failures come back through ref error strings, result
 * objects or a final queue marker rather than thrown exceptions.
 */
using LocalOprations;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Threading;
using System.Web;

namespace MOCommunicator
{
    /// <summary>
    /// Holds only the three collaborators passed to the constructor. Every method builds its own
    /// RestClient and request per call or per attempt, so no HTTP state is kept between calls.
    /// </summary>
    public class MailOperations
    {
        /// <summary>
        /// GetToken is called inside every attempt rather than once per method, so each retry uses
        /// whatever token the handler returns at that moment.
        /// </summary>
        private TokkenHandler m_objTokenHandler;

        /// <summary>
        /// Most calls reach the logger through ?., so a null logger is tolerated on those paths.
        /// </summary>
        private CommonAPI.LogGenerator m_objLogger;

        /// <summary>
        /// Supplies GetCurrentJobStatus, which is checked before each page or attempt, and is
        /// handed to RetryHelper and ConnectivityGuard so they can observe the same job.
        /// </summary>
        private CExecutionHandlerForBackend m_CExeHandler;

        public MailOperations(TokkenHandler objTokenHandler, CommonAPI.LogGenerator objLogger, CExecutionHandlerForBackend CExeHandler)
        {
            // No argument is validated here. A null token or execution handler shows up only when
            // a method first uses it, and most uses sit inside that method's catch.
            this.m_objTokenHandler = objTokenHandler;
            this.m_objLogger = objLogger;
            this.m_CExeHandler = CExeHandler;
        }

        //Create Mail
        public bool CreateMail(GraphMessage GraphMessage, string ParentFolderId, string UserId, ref string Error)
        {
            bool returnValue = false;

            try
            {
                // UserId and ParentFolderId are inserted as given, without escaping. The client's
                // base is the full endpoint, so the request below is built with an empty resource.
                string endpoint = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{UserId}/mailFolders/{ParentFolderId}/messages";
                var client = new RestClient(endpoint);
                // Clearing the id leaves it out of the body, because the serializer options below
                // skip null members.
                GraphMessage.id = null;
                // Empty collections become null so that they are omitted from the JSON. A
                // non-empty attachment list instead loses entries whose contentBytes is null; for
                // example, 3 attachments with one null payload post as 2, and one log line is
                // written.
                if (GraphMessage.attachments != null && GraphMessage.attachments.Count == 0)
                {
                    GraphMessage.attachments = null;
                }
                else
                {
                    // This inner catch swallows any failure of the removal, so the message is
                    // still posted.
                    try
                    {
                        if (GraphMessage.attachments.RemoveAll(p => p.contentBytes == null) > 0)
                        {
                            m_objLogger.WriteLog("Removed attachment as bytes were null");
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                  
                }
                // The same empty-to-null rule applies to each recipient list, so Graph never
                // receives an empty array for them.
                if (GraphMessage.toRecipients!=null && GraphMessage.toRecipients.Count == 0)
                {
                    GraphMessage.toRecipients = null;
                }
                if (GraphMessage.ccRecipients != null && GraphMessage.ccRecipients.Count == 0)
                {
                    GraphMessage.ccRecipients = null;
                }
                if (GraphMessage.bccRecipients != null && GraphMessage.bccRecipients.Count == 0)
                {
                    GraphMessage.bccRecipients = null;
                }

                if (GraphMessage.flag != null)
                {
                    var val = GraphMessage.flag.flagStatus;
                }

                // Any extended properties already on the message are discarded and replaced with
                // exactly three fixed entries.
                GraphMessage.singleValueExtendedProperties = null;
                GraphMessage.singleValueExtendedProperties = new List<SingleValueExtendedProperty>();

                GraphMessage.singleValueExtendedProperties.Add(new SingleValueExtendedProperty { id = "Integer 0x0E07", value = "4" });
                // sentDateTime and receivedDateTime must have values. Calling .Value on a null one
                // throws, which lands in the outer catch and fails the call with that message.
                // Both times are converted to UTC and written in the round-trip "o" format.
                GraphMessage.singleValueExtendedProperties.Add(new SingleValueExtendedProperty { id = "SystemTime 0x0039", value = (GraphMessage.sentDateTime.Value.ToUniversalTime()).ToString("o")  });
                GraphMessage.singleValueExtendedProperties.Add(new SingleValueExtendedProperty { id = "SystemTime 0x0E06", value = (GraphMessage.receivedDateTime.Value.ToUniversalTime()).ToString("o") });

                // The body is serialized once, outside the lambda, so every retry posts identical
                // JSON.
                var jsonObj=System.Text.Json.JsonSerializer.Serialize(GraphMessage, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });

                // The lambda captures this variable, so after the retry helper returns it holds
                // the text of any token failure.
                string lamdaError = string.Empty;
                var response = RetryHelper.ExecuteWithRetry(
                              () =>
                              {
                                  var request = new RestRequest("", Method.Post);
                                  var lamdaAccessToken = m_objTokenHandler.GetToken(ref lamdaError);
                                  if (!string.IsNullOrEmpty(lamdaError))
                                  {
                                      m_objLogger?.WriteLog($"Failed to get Token for userId={UserId}, Error={lamdaError}");
                                      // A token failure is returned as a synthetic 401 whose
                                      // Content is the token error text. The retry helper and the
                                      // failure branch below then treat it like any other failed
                                      // response.
                                      return new RestResponse
                                      {
                                          StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                          Content = lamdaError
                                      };
                                  }
                                  request.AddHeader("Authorization", "Bearer " + lamdaAccessToken);
                                  request.AddHeader("Accept", "application/json");
                                  request.AddStringBody(jsonObj, ContentType.Json);
                                  return client.Execute(request);
                              }, ref Error, m_objLogger, m_CExeHandler);
                // On a token failure the text copied here is overwritten a few lines below by the
                // failed response's Content, which in that case is the same text.
                if (!string.IsNullOrEmpty(lamdaError))
                {
                    Error = lamdaError;
                    m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lamdaError}");
                }

                // Success requires a non-null response that RestSharp marks successful. A null
                // response falls to the else branch and reports the generic message.
                if (response != null && response.IsSuccessful)
                {
                    returnValue = true;
                }
                else
                {
                    Error = response?.Content ?? "Unknown error while creating mail.";
                    m_objLogger?.WriteLog($"[ERROR] CreateMail failed. userId={UserId}, Status={response?.StatusCode}, Error={Error}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from serialization, the .Value calls or the retry helper end here, so
                // the caller gets false with the message rather than an exception.
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] CreateMail threw exception. userId={UserId}, Error={ex}");
            }

            return returnValue;
        }

        // MIME
        public MimeOperationResult GetMimeContent(string UserId, string MessageId, ref string error)
        {
            // The result object carries either the bytes or the error. The ref error is cleared
            // first so that a stale caller value is not returned on success.
            MimeOperationResult objResult = new MimeOperationResult();
            error = string.Empty;

            try
            {
                m_objLogger?.WriteLog($"[INFO] GetMimeContent started. userId={UserId}, messageId={MessageId}");

                // Graph's $value segment returns the message as raw MIME, and the Accept header
                // below asks for message/rfc822 to match.
                string endpoint = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{UserId}/messages/{MessageId}/$value";
                var client = new RestClient(endpoint);

                string lamdaError = string.Empty;

                // Unlike the other retried calls, this one passes a further argument of 3 to the
                // retry helper.
                var response = RetryHelper.ExecuteWithRetry(
                   () =>
                   {
                       var lamdaAccessToken = m_objTokenHandler.GetToken(ref lamdaError);
                       if (!string.IsNullOrEmpty(lamdaError))
                       {
                           m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lamdaError}");
                           return new RestResponse
                           {
                               StatusCode = System.Net.HttpStatusCode.Unauthorized,
                               Content = lamdaError
                           };
                       }

                       var request = new RestRequest(endpoint, Method.Get);
                       request.AddHeader("Authorization", "Bearer " + lamdaAccessToken);
                       request.AddHeader("Accept", "message/rfc822");

                       m_objLogger?.WriteLog("[INFO] Sending request to fetch MIME content.");
                       return client.Execute(request);

                   }, ref error, m_objLogger, m_CExeHandler, 3
               );
                if (!string.IsNullOrEmpty(lamdaError))
                {
                    error = lamdaError;
                    m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lamdaError}");
                }
                // The response is read without a null check. A null response throws here, and the
                // catch below reports that exception.
                if (!response.IsSuccessful)
                {
                    objResult.IsSuccess = false;
                    // On failure ErrorMessage holds the response body, while the ref error holds
                    // whatever the retry helper or the token branch wrote.
                    objResult.ErrorMessage = response.Content;

                    m_objLogger?.WriteLog($"[ERROR] GetMimeContent API failed. Status={response.StatusCode}, Error={response.Content}");
                    return objResult;
                }

                objResult.IsSuccess = true;
                // RawBytes keeps the body exactly as received, with no text decoding applied to
                // the MIME data.
                objResult.MimeBytes = response.RawBytes;

                m_objLogger?.WriteLog($"[SUCCESS] MIME content fetched successfully. messageId={MessageId}, Size={response.RawBytes?.Length}");
                return objResult;
            }
            catch (Exception ex)
            {
                // An exception fills all three failure fields and the ref error, so callers can
                // inspect either the result or the string.
                objResult.IsSuccess = false;
                objResult.ErrorMessage = ex.Message;
                objResult.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog($"[EXCEPTION] GetMimeContent failed. userId={UserId}, messageId={MessageId}, Error={ex}");
                return objResult;
            }
        }



        // Create Folder
        public string CreateFolder(string Name, string ParentFolderId, string UserId, ref string Error)
        {
            // The empty string is the failure result. Callers can tell success only by a non-empty
            // folder id, since Error may also be set on the way to a later success.
            string folderId = "";

            try
            {
                // Both validations return before any token or network work is done.
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    Error = "UserId cannot be null or empty.";
                    m_objLogger?.WriteLog("[ERROR] CreateFolder called with invalid UserId.");
                    return folderId;
                }
               
                if (string.IsNullOrWhiteSpace(Name))
                {
                    Error = "Folder name was Empty";
                    m_objLogger?.WriteLog("Error Folder name was null");
                    return folderId;
                }

                string url;
                // With no parent, the folder is created in the user's top-level mailfolders
                // collection; otherwise it becomes a child of ParentFolderId. The path is relative
                // because the client below uses ServiceUrls.Graph as its base.
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    url = $"/v1.0/users/{UserId}/mailfolders";
                    m_objLogger?.WriteLog("[INFO] Creating root mail folder.");
                }
                else
                {
                    url = $"/v1.0/users/{UserId}/mailfolders/{ParentFolderId}/childFolders";
                    m_objLogger?.WriteLog("[INFO] Creating child folder under parentFolderId=" + ParentFolderId);
                   
                }
                // The anonymous object serializes to a body with a single displayName property.
                var requestBody = new { displayName = Name };
                int retryLimit = 3;
                // At most three attempts are made. Every exit from the loop falls through to the
                // empty-id check below.
                for (int attempt = 0; attempt < retryLimit; attempt++)
                {
                    try
                    {
                        // The job status is checked before each attempt. Paused or Stopping ends
                        // the loop with "Stopped by User" and an empty id.
                        CommonAPI.StatusEnum status = m_CExeHandler.GetCurrentJobStatus();
                        if (status == CommonAPI.StatusEnum.Paused || status == CommonAPI.StatusEnum.Stopping)
                        {
                            Error = "Stopped by User";
                            break;
                        }
                        // This is linear back-off: attempt 1 waits 10 s and attempt 2 waits 20 s,
                        // while the first attempt runs at once.
                        if (attempt > 0)
                        {
                            System.Threading.Thread.Sleep(attempt * 10000);
                        }

                        // A token error skips the send and moves on to the next attempt, including
                        // that attempt's back-off sleep.
                        var Accesstoken = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger?.WriteLog($"Failed to get tokken for userId={UserId}, Error={Error}");
                            continue;
                        }
                        var client = new RestClient(CommonAPI.ServiceUrls.Graph);
                        var request = new RestRequest(url, Method.Post);
                        request.AddHeader("Authorization", "Bearer " + Accesstoken);
                        request.AddHeader("Content-Type", "application/json");
                        request.AddJsonBody(requestBody);
                        m_objLogger?.WriteLog("[DEBUG] Sending request to: " + CommonAPI.ServiceUrls.Graph + url + ", Name=" + Name);
                        var response = client.Execute(request);

                        if (response.IsSuccessful)
                        {
                            // The id is read dynamically from the JSON body. If the body has no
                            // id, folderId stays null, and the check after the loop logs a
                            // failure.
                            dynamic folder = JsonConvert.DeserializeObject<dynamic>(response.Content);
                            folderId = folder?.id;
                            m_objLogger?.WriteLog($"[SUCCESS] Folder created. folderId={folderId}, attempt={attempt + 1}");
                            break;
                        }
                        else
                        {
                            // The code waits for connectivity before classifying the failure, so
                            // an outage does not use up the remaining attempts instantly.
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            // Error prefers the response body and falls back to RestSharp's own
                            // error message when there is no body.
                            Error = response.Content ?? response.ErrorMessage;
                            m_objLogger?.WriteLog($"[ERROR] CreateFolder failed. Attempt={attempt + 1}, Status={response.StatusCode}, Response={Error}");

                            // These four statuses are treated as final and end the loop at once,
                            // leaving Error set to the response text.
                            if (response.StatusCode == HttpStatusCode.BadRequest ||
                                response.StatusCode == HttpStatusCode.NotFound ||
                                response.StatusCode == HttpStatusCode.Unauthorized ||
                                response.StatusCode == HttpStatusCode.Forbidden)
                            {
                                m_objLogger?.WriteLog($"[ERROR] Non-retryable status {response.StatusCode}. Stopping retries.");
                                break;
                            }
                            // A 429 waits for the Retry-After seconds, or 30 s if the header is
                            // missing or not an integer. This wait comes on top of the next
                            // attempt's back-off; for example, Retry-After 5 on the first attempt
                            // means 5 s now plus 10 s before attempt 2.
                            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                            {
                                var retryAfter = response.Headers?.FirstOrDefault(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));
                                int retrySeconds = 30;
                                if (retryAfter != null)
                                {
                                    int parsedSeconds;
                                    if (int.TryParse(retryAfter.Value?.ToString(), out parsedSeconds))
                                    {
                                        retrySeconds = parsedSeconds;
                                    }
                                }
                                m_objLogger?.WriteLog($"[WARN] Throttled. Retrying after {retrySeconds} seconds.");
                                System.Threading.Thread.Sleep(retrySeconds * 1000);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A per-attempt exception is only logged. The loop goes on, and Error
                        // keeps its previous value.
                        m_objLogger?.WriteLog($"[EXCEPTION] CreateFolder attempt {attempt + 1} failed. Error={ex}");
                    }
                }
                if (string.IsNullOrEmpty(folderId))
                {
                    m_objLogger?.WriteLog($"[ERROR] CreateFolder failed after all retries. userId={UserId}, name={Name}");
                }
                return folderId;
            }
            catch (Exception ex)
            {
                // The outer catch covers work outside the attempt loop and returns whatever
                // folderId holds at that point.
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] CreateFolder outer catch. userId={UserId}, Error={ex}");
                return folderId;
            }
        }

        public List<GraphMailFolder> GetMailFolders(ref string error, string userId, string folderId)
        {

            // error is cleared first, so on success it is empty unless the token or retry path set
            // it.
            error = string.Empty;
            var objResult = new List<GraphMailFolder>();

            try
            {
                // Endpoint: User's mailfolders
                string url;
                // $top=900 asks for large pages. Without folderId the top-level folders are
                // listed; with it, only that folder's direct children are returned, so deeper
                // levels need further calls.
                if (string.IsNullOrEmpty(folderId))
                {
                    url = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{userId}/mailFolders?$top=900";
                }
                else
                {
                    url = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{userId}/mailFolders/{folderId}/childFolders?$top=900";
                }
                 int pageCount = 0;
                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    // Paused or Stopping ends paging and returns the folders gathered so far, with
                    // error set to "Stopped by User".
                    CommonAPI.StatusEnum status = m_CExeHandler.GetCurrentJobStatus();
                    if (status == CommonAPI.StatusEnum.Paused || status == CommonAPI.StatusEnum.Stopping)
                    {
                        error = "Stopped by User";
                        break;
                    }

                    string lamdaError = string.Empty;
                    // The lambda reads url when it runs, so each retry targets the current page.
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var Accesstoken = m_objTokenHandler.GetToken(ref lamdaError);

                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token error. userId={userId}, Error={lamdaError}");
                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }
                        // The full page URL becomes the client base and the request has no
                        // resource. This works both for the first URL built above and for the
                        // absolute next links taken from each page.
                        var client = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", $"Bearer {Accesstoken}");
                        return client.ExecuteGet(request);
                    }, ref error, m_objLogger, m_CExeHandler);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        error = lamdaError;
                        m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={userId}, Error={lamdaError}");
                    }
                    // A failed page abandons the remaining pages but still returns the folders
                    // collected from earlier pages, with error set to the response body.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetMailFolders API failed. Status={response.StatusCode}, Error={response.Content}");
                        return objResult;
                    }
                    // A page with no value list is accepted and simply adds nothing. Only a
                    // missing NextLink ends the loop.
                    var pageResult = JsonConvert.DeserializeObject<GraphMailFolderResponse>(response.Content);

                    if (pageResult?.value != null && pageResult.value.Count > 0)
                    {
                        objResult.AddRange(pageResult.value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {pageResult.value.Count} folders. Total={objResult.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No folders found in this page.");
                    }
                    if (!string.IsNullOrEmpty(pageResult?.NextLink))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next folder page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more folder pages.");
                    }
                    // Move to next page if exists
                    url = pageResult?.NextLink;
                    
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetMailFolders completed. Total folders={objResult.Count}, userId={userId}");
                return objResult;
            }
            catch (Exception ex)
            {
                
                // An exception also returns the partial list rather than an empty one, with error
                // set to the exception message.
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetMailFolders failed. userId={userId}, Error={ex}");
                return objResult;
            }
        }

        // Messages
        public List<MailMessageInfo> GetMailItemList(string userId, string folderId, ref string error,string startDate=null, string endDate= null,bool isLimited=false)
        {
            MessageOperationResult objResult = new MessageOperationResult();
            List<MailMessageInfo> mails=new List<MailMessageInfo>();
            error = string.Empty;

            try
            {
                string url = "";
                // The date filter is applied only when both bounds are given; otherwise the whole
                // folder is listed. In either case only id and createdDateTime are requested.
                if (string.IsNullOrEmpty(startDate) || string.IsNullOrEmpty(endDate))
                {

                    url = $"/users/{userId}/mailFolders/{folderId}/messages?$top=900&$select=id,createdDateTime";
                }
                else
                {
                    // DateTime.Parse follows the current culture, and an unparsable date throws to
                    // the outer catch, which returns an empty list. Both bounds are converted to
                    // UTC and written with a trailing Z, and ge/le make the range include both
                    // ends, newest first.
                    startDate = DateTime.Parse(startDate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    endDate = DateTime.Parse(endDate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    url = $"/users/{userId}/mailFolders/{folderId}/messages?$top=900&$select=id,createdDateTime&$filter=receivedDateTime ge {startDate} and receivedDateTime le {endDate}&$orderby=receivedDateTime desc";

                }
                 // This path is relative. Each request resolves it against the Graph base plus
                 // /v1.0.
                 string nextUrl = url;

                int pageCount = 0;
                while (!string.IsNullOrEmpty(nextUrl))
                {
                    // Paused or Stopping ends paging and returns the ids gathered so far, with
                    // error set to "Stopped by User".
                    CommonAPI.StatusEnum status = m_CExeHandler.GetCurrentJobStatus();
                    if (status == CommonAPI.StatusEnum.Paused || status == CommonAPI.StatusEnum.Stopping)
                    {
                        error = "Stopped by User";
                        break;
                    }
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing mail page {pageCount}. URL={nextUrl}");
                
                    string lamdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var Accesstoken = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={userId}, Error={lamdaError}");
                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }
                        var client = new RestClient(CommonAPI.ServiceUrls.Graph + "/v1.0");
                        var request = new RestRequest(nextUrl, Method.Get);
                        request.AddHeader("Authorization", $"Bearer {Accesstoken}");
                        request.AddHeader("Accept", "application/json");
                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for mail fetch.");
                        return client.Execute(request);
                    
                    }, ref error, m_objLogger, m_CExeHandler);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        error = lamdaError;
                        m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={userId}, Error={lamdaError}");
                    }
                    // A failed page returns the messages collected from earlier pages. The reason
                    // is only logged and stored in the local result, not in error.
                    if (!response.IsSuccessful)
                    {
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = response.Content;

                        m_objLogger?.WriteLog($"[ERROR] GetMailItemList API failed. Status={response.StatusCode}, Error={response.Content}");
                        return mails;
                    }

                    JObject json = JObject.Parse(response.Content);
                    int countThisPage = 0;

                    try
                    {
                        foreach (var item in json["value"])
                        {
                            // An item whose createdDateTime is missing or cannot be parsed is
                            // skipped silently and not counted for this page.
                            try
                            {
                                mails.Add(new MailMessageInfo
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });
                                countThisPage++;
                            }
                            catch
                            {
                               
                            }
                        }

                        m_objLogger?.WriteLog($"[INFO] Fetched {countThisPage} messages in page {pageCount}. Total={mails.Count}");
                    }
                    catch (Exception ex)
                    {
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = ex.Message;
                        objResult.Exception = ex;
                        error = ex.Message;

                        m_objLogger?.WriteLog($"[ERROR] Parsing failed. userId={userId}, folderId={folderId}, Error={ex}");
                        return mails;
                    }

                    // Graph returns nextLink as an absolute URL. Stripping the Graph base plus
                    // /v1.0 turns it back into a relative path for the same client base; for
                    // example, "{Graph}/v1.0/users/x/…" becomes "/users/x/…".
                    nextUrl = json["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog($"[DEBUG] Moving to next mail page.");
                        nextUrl = nextUrl.Replace(CommonAPI.ServiceUrls.Graph + "/v1.0", "");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more mail pages.");
                    }
                }

                // Reaching this point means paging ended normally or was stopped, so a stopped run
                // still returns its partial list, with error set.
                objResult.IsSuccess = true;
                objResult.Data = mails;

                m_objLogger?.WriteLog($"[SUCCESS] GetMailItemList completed. Total messages={mails.Count}, userId={userId}, folderId={folderId}");
                return objResult.Data;
            }
            catch (Exception ex)
            {
                objResult.IsSuccess = false;
                objResult.ErrorMessage = ex.Message;
                objResult.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog($"[EXCEPTION] GetMailItemList failed. userId={userId}, folderId={folderId}, Error={ex}");
                return mails;
            }
        }


        /// <summary>
        /// Acts as a producer. It pages through the folder, enqueues each message whose id the item
        /// database does not already hold, and in finally enqueues one marker message that flags
        /// the end, the duplicate count and any collected errors. batchSize becomes the $top page
        /// size, with a default of 33 messages per page.
        /// </summary>
        public void DownloadAllMessagesInBatches(string UserId,
                                  string FolderId,
                                  QueueForGraphContacts objQueueWrapper,
                                  CommonAPI.ItemsDb objItemDb, 
                                  int batchSize = 33,
                                  string startDate=null,
            string endDate=null, bool isLimited=false)
        {
            MessageOperationResult objResult = new MessageOperationResult();
            List<MailMessageInfo> mails = new List<MailMessageInfo>();
            // Using a set means a repeated error text appears only once in the joined string on
            // the marker.
            HashSet<string> hsErrors = new HashSet<string>();
            long TotalDuplicates = 0;
            // When isLimited is set, this counts every item examined across all pages, duplicates
            // included.
            long limitMeter = 0;
            try
            {
                string url = "";
                if (string.IsNullOrEmpty(startDate) || string.IsNullOrEmpty(endDate))
                {
                    // The selected fields match DownloadSingleMail, and attachments are expanded
                    // so each queued message carries its attachment content.
                    url=$"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{UserId}/mailFolders/{FolderId}/messages?$top={batchSize}&$select=id,isRead,flag,sender,sentDateTime,receivedDateTime,subject,from,body,toRecipients,ccRecipients,bccRecipients&$expand=attachments";
                }
                else
                {
                    // The dates are handled the same way as in GetMailItemList: both must be
                    // given, they are converted to UTC with a trailing Z, and the newest messages
                    // come first.
                    startDate = DateTime.Parse(startDate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    endDate = DateTime.Parse(endDate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                    url = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{UserId}/mailFolders/{FolderId}/messages?$top={batchSize}&$select=id,isRead,flag,sender,sentDateTime,receivedDateTime,subject,from,body,toRecipients,ccRecipients,bccRecipients&$expand=attachments&$filter=receivedDateTime ge {startDate} and receivedDateTime le {endDate}&$orderby=receivedDateTime desc";

                }
                string nextUrl = url;
                
                int pageCount = 0;
                while (!string.IsNullOrEmpty(nextUrl))
                {
                     
                    // A stop adds "Stopped by User" to the error set and ends paging. The finally
                    // block still queues the marker carrying that text.
                    CommonAPI.StatusEnum status = m_CExeHandler.GetCurrentJobStatus();
                    if (status == CommonAPI.StatusEnum.Paused || status == CommonAPI.StatusEnum.Stopping)
                    {
                        hsErrors.Add("Stopped by User");
                        break;
                    }
                    string retryError = "";
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing message page {pageCount}. URL={nextUrl}");
                    string lamdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var client = new RestClient(CommonAPI.ServiceUrls.Graph + "/v1.0");
                        var Accesstoken = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lamdaError}");
                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }
                        // nextUrl is always absolute here, both the first URL and later next
                        // links, so the Graph base plus /v1.0 is stripped to make it relative to
                        // this client.
                        var request = new RestRequest(nextUrl.Replace(CommonAPI.ServiceUrls.Graph + "/v1.0", ""), Method.Get);
                        request.AddHeader("Authorization", $"Bearer {Accesstoken}");
                        request.AddHeader("Accept", "application/json");
                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for messages.");
                        return client.Execute(request);
                    
                    }, ref retryError, m_objLogger, m_CExeHandler);
                    // Token errors are only logged here. The synthetic 401 then fails the success
                    // check below, which ends the download.
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lamdaError}");
                    }
                    // A failed page ends the whole download. Messages from earlier pages stay
                    // queued, and the response body reaches the consumer through the marker.
                    if (!response.IsSuccessful)
                    {
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = response.Content;
                        hsErrors.Add(objResult.ErrorMessage);
                        m_objLogger?.WriteLog($"[ERROR] GetMessages API failed. Status={response.StatusCode}, Error={response.Content}");
                        return;
                    }

                    // The page is parsed twice: the JObject supplies nextLink, and the typed
                    // deserialization below supplies the messages.
                    JObject json = JObject.Parse(response.Content);
                    int countThisPage = 0;
                   
                    
                    try
                    {
                        var res = System.Text.Json.JsonSerializer.Deserialize<GraphMessageResponse>(response.Content);
                       
                        for (int index=0;index< res.value.Count;index++)
                        {
                            try
                            {
                                
                                // The limit stops the whole download once 50 items have been
                                // examined: the 51st item returns, and the marker is still queued.
                                // For example, with batchSize 33, page 1 examines 33 items, and
                                // page 2 examines 17 more before returning at its 18th.
                                if (isLimited)
                                {
                                    if (limitMeter > 49)
                                    {

                                        return;
                                    }
                                    limitMeter++;
                                }
                                // Known ids are not queued. They are counted in TotalDuplicates
                                // and reported on the marker.
                                if ( objItemDb.ItemExists(res.value[index].id))
                                {
                                    TotalDuplicates++;
                                    m_objLogger.WriteLog("Duplicate Mail Found");
                                    continue;
                                }
                                if (res.value[index] != null)
                                {
                                    // Messages are queued exactly as deserialized, with no further
                                    // filtering in this method.
                                    objQueueWrapper.Enqueue( res.value[index]);
                                }

                            }
                            catch (Exception ex)
                            {
                                // A per-item exception is logged and the loop moves on to the next
                                // item of the page.
                                m_objLogger.WriteLog(ex.ToString());
                            }
                                // Duplicates skip this increment through continue, while items
                                // that threw are still counted.
                                countThisPage++;
                        }
                        // Forces a full garbage collection after each page, which blocks this
                        // thread until the collection finishes.
                        GC.Collect();
                        m_objLogger?.WriteLog($"[INFO] Fetched {countThisPage} messages in page {pageCount}. Total={mails.Count}");
                    }
                    catch (Exception ex)
                    {
                        // A parsing failure ends the download after logging. The finally block
                        // still queues the marker.
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = ex.Message;
                        objResult.Exception = ex;
                        retryError = ex.Message;

                        m_objLogger?.WriteLog($"[ERROR] Parsing failed. userId={UserId}, folderId={FolderId}, Error={ex}");
                        return;
                    }

                    // A missing nextLink ends the loop normally, after which the method logs
                    // completion and the marker follows.
                    nextUrl = json["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog($"[DEBUG] Moving to next message page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more message pages.");
                    }
                }

                objResult.IsSuccess = true;
                objResult.Data = mails;

                m_objLogger?.WriteLog($"[SUCCESS] GetMessages completed. Total messages={mails.Count}, userId={UserId}");
                return;
            }
            catch (Exception ex)
            {
                // Exceptions outside the page parsing end up here and are only logged, while the
                // marker is still queued by finally.
                objResult.IsSuccess = false;
                objResult.ErrorMessage = ex.Message;
                objResult.Exception = ex;

                m_objLogger?.WriteLog($"[EXCEPTION] GetMessages failed. userId={UserId}, folderId={FolderId}, Error={ex}");
                return;
            }
            finally
            {
                // finally runs on every exit, including the early returns for failures and for the
                // limit. Each call therefore queues one marker, unless queuing the marker itself
                // throws, which is swallowed.
                try
                {
                    GraphMessage objGraphMessage = new GraphMessage();
                    // The marker is an otherwise empty GraphMessage. isLast tells the consumer
                    // that this folder's stream has ended, and TotalDuplicateFalg carries the
                    // skipped count.
                    objGraphMessage.isLast = true;
                    objGraphMessage.TotalDuplicateFalg = TotalDuplicates;
                    if (hsErrors.Count > 0)
                    {
                        // Errors are comma-joined only when there are some, so a clean run leaves
                        // ErrorForThisMessage unset.
                        objGraphMessage.ErrorForThisMessage = string.Join(",", hsErrors);
                    }
                    objQueueWrapper.Enqueue(objGraphMessage);
                }
                catch (Exception ex)
                {
                }
            }
            
            
        }

        /// <summary>
        /// The message is posted as given. Unlike CreateMail, this does not clear the id, drop
        /// empty lists or add extended properties.
        /// </summary>
        public bool UploadMsg(GraphMessage objMessageToBeUploaded, string ParentFolderId, string UserId, ref string Error)
        {
            bool returnValue = false;

            try
            {
                // Only the ids are escaped; the scheme, host and path separators stay as they are.
                string endpoint = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/" + Uri.EscapeDataString(UserId) + "/mailfolders/" + Uri.EscapeDataString(ParentFolderId) + "/messages";


                // The body is serialized once, omitting null members, and reused unchanged for
                // every attempt.
                var jsonBody = System.Text.Json.JsonSerializer.Serialize(objMessageToBeUploaded, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
               
                int retryLimit = 3;
                // At most three attempts are made, and each is preceded by a job-status check.
                for (int attempt = 0; attempt < retryLimit; attempt++)
                {
                    try
                    {
                        CommonAPI.StatusEnum status = m_CExeHandler.GetCurrentJobStatus();
                        if (status == CommonAPI.StatusEnum.Paused || status == CommonAPI.StatusEnum.Stopping)
                        {
                            Error = "Stopped by User";
                            break;
                        }
                        m_objLogger?.WriteLog($"[DEBUG] Upload attempt {attempt + 1} for userId={UserId}");
                        // The sleep is attempt times 10 s: 0 s before the first attempt, 10 s
                        // before the second and 20 s before the third.
                        System.Threading.Thread.Sleep(attempt * 10000);
                        var client = new RestClient(endpoint);
                        // A token error skips the send and moves on to the next attempt, leaving
                        // Error set to the token text.
                        string accessToken = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={Error}");
                            continue;
                        }
                        // The absolute endpoint is used both as the client base and as the request
                        // resource.
                        var request = new RestRequest(endpoint, Method.Post);
                        request.AddHeader("Authorization", $"Bearer {accessToken}");
                        request.AddStringBody(jsonBody, ContentType.Json);

                        m_objLogger?.WriteLog("[INFO] Sending mail upload request.");
                        var response = client.Execute(request);

                        if (response.IsSuccessful)
                        {
                            // Success clears Error, so text left by an earlier failed attempt is
                            // not returned with true.
                            Error = "";
                            returnValue = true;
                            m_objLogger?.WriteLog($"[SUCCESS] UploadMsg successful. userId={UserId}, attempt={attempt + 1}");
                            break;
                        }
                        else
                        {
                            // Check connection first
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            // This prefers RestSharp's ErrorMessage over the body, the opposite of
                            // the order used in CreateFolder.
                            Error = response.ErrorMessage ?? response.Content;
                            m_objLogger?.WriteLog($"[ERROR] UploadMsg failed. Attempt={attempt + 1}, Status={response.StatusCode}, Error={Error}");

                            // Errors are classified by lower-cased text, not by status code: text
                            // containing "bad request" or "badrequest" ends the retries.
                            if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                            {
                                m_objLogger?.WriteLog("[ERROR] Bad request detected. Stopping retries.");
                                break;
                            }

                            // Throttling is also detected by text. The code waits the Retry-After
                            // seconds only when that header is present and parses as an integer;
                            // otherwise only the next attempt's back-off applies.
                            if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                            {
                                m_objLogger?.WriteLog("[WARN] Throttling detected. Checking Retry-After header.");
                                if (response.Headers != null)
                                {
                                    var retryAfter = response.Headers.FirstOrDefault(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));
                                    if (retryAfter != null)
                                    {
                                        int retrySeconds;
                                        if (int.TryParse(retryAfter.Value?.ToString(), out retrySeconds))
                                        {
                                            m_objLogger?.WriteLog($"[INFO] Retrying after {retrySeconds} seconds due to throttling.");
                                            System.Threading.Thread.Sleep(retrySeconds * 1000);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A per-attempt exception is logged, and Error keeps whatever the attempt
                        // had last written.
                        m_objLogger?.WriteLog($"[EXCEPTION] Upload attempt failed. Attempt={attempt + 1}, Error={ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch logs the exception but leaves Error unchanged.
                m_objLogger?.WriteLog($"[EXCEPTION] UploadMsg failed. userId={UserId}, Error={ex}");
            }
          
            // This also logs after a stop, when Error holds "Stopped by User".
            if (!returnValue)
            {
                m_objLogger?.WriteLog($"[ERROR] UploadMsg failed after retries. userId={UserId}, folderId={ParentFolderId}");
            }
            
            return returnValue;
        }
        /// <summary>
        /// Returns null if the request fails or if the request or deserialization throws. The ref
        /// error holds the retry helper's error, while token errors are only logged.
        /// </summary>
        public GraphMessage DownloadSingleMail(string UserId, string MessageId,ref string error)
        {
            string endpoint;
            string lamdaError = "";
            GraphMessage objGraphMessage = null;
            try
            {
                 // The selected fields and the attachment expansion match the batch download, so
                 // single and batch results have the same shape. MessageId is appended without
                 // escaping.
                 endpoint = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{UserId}/messages/" + MessageId + "?$select=id,isRead,flag,sender,sentDateTime,receivedDateTime,subject,from,body,toRecipients,ccRecipients,bccRecipients&$expand=attachments";
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    var client = new RestClient(endpoint);
                    var Accesstoken = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={lamdaError}");
                        return new RestResponse
                        {
                            StatusCode = System.Net.HttpStatusCode.Unauthorized,
                            Content = lamdaError
                        };
                    }
                    // The full endpoint serves as both the client base and the request resource,
                    // as in UploadMsg.
                    var request = new RestRequest(endpoint, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {Accesstoken}");
                    request.AddHeader("Accept", "application/json");
                    m_objLogger?.WriteLog("[INFO] Sending request to Graph API for messages.");
                    return client.Execute(request);
                
                }, ref error, m_objLogger, m_CExeHandler);
                if (!string.IsNullOrEmpty(lamdaError))
                {
                    m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={UserId}, Error={lamdaError}");
                }
                // Any unsuccessful response, including the synthetic 401 for a token failure,
                // returns null before deserialization.
                if (!response.IsSuccessful)
                {
                    m_objLogger?.WriteLog($"Error. Failed to Download Message.Status={response.StatusCode}, Error={response.Content}");
                    return null;
                }
                // System.Text.Json is used here, as in the batch path, so the same GraphMessage
                // property mapping applies.
                objGraphMessage = System.Text.Json.JsonSerializer.Deserialize<GraphMessage>(response.Content);
              
               
            }
            catch (Exception ex)
            {

            }

            return objGraphMessage;
        }
    }
}
