/*
 * Wraps Microsoft Graph drive endpoints for one user's OneDrive. It uploads whole files, or
 * uploads them in chunks through an upload session, creates folders, reads byte ranges, lists
 * folder children page by page, and reads and changes sharing permissions. Each request gets a
 * fresh bearer token from the injected token handler, except chunk uploads, which go to the
 * session URL without one. The upload, session and folder calls run their own three-attempt loop
 * with pauses of 0, 10 and 20 seconds; the read and permission calls go through
 * RetryHelper.ExecuteWithRetry instead. A chunked upload first calls GetUploadSession, then calls
 * UploadFileChunk once per byte range with the URL it returned. Exceptions are caught and logged
 * inside each method, and failure comes back through the ref error string and a null, empty or
 * false result.
 */
using CommonAPI;
using LocalOprations;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Net;


namespace MOCommunicator
{
    /// <summary>
    /// Keeps no state besides the three collaborators set in the constructor, and builds its HTTP
    /// clients and requests inside each method call, so calls share nothing but those
    /// collaborators.
    /// </summary>
    public class OneDriveOperations
    {
        /// <summary>
        /// Asked for a token inside every attempt rather than once per method, so a retry picks up
        /// whatever token the handler returns at that moment.
        /// </summary>
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        /// <summary>
        /// Polled for StatusEnum.Stopping at the top of each attempt in the upload and folder
        /// loops, and handed to ConnectivityGuard and, from GetBytesFromFile and GetItems, to
        /// RetryHelper.
        /// </summary>
        private CExecutionHandlerForBackend m_CExeHandler;


        public OneDriveOperations(TokkenHandler objTokenHandler,LogGenerator objLogger,CExecutionHandlerForBackend exutionHandler)
        {

            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = exutionHandler;
        }
        /// <summary>
        /// PUTs the whole byte array to a path-based content URL and returns the new item's id, or
        /// null if every attempt fails, a bad request ends the loop, the job is stopping, or an
        /// exception escapes the loop. For an empty ParentFolderId and FileName "a b.txt" the
        /// target is {Graph}/v1.0/users/{UserId}/drive/root:/a%20b.txt:/content.
        /// </summary>
        public string UploadFileWithoutChunk(string ParentFolderId, string UserId, string FileName, byte[] fileContent,ref string Error)
        {
            // Set only by a successful reply, so null is the caller's sign that nothing was
            // stored.
            string fileId = null;


            try
            {
                string UploadURL = "";
                // The name sits inside the URL path, so characters such as '#', '?' or '/' must be
                // escaped. EscapeDataString also turns '/' into %2F, so "a/b.txt" names a single
                // file and does not create a subfolder.
                var FileNameEscaped = Uri.EscapeDataString(FileName);
                // An empty parent id addresses the drive root; otherwise the items/{id}:/{name}:
                // form resolves the name relative to that folder.
                if (string.IsNullOrEmpty(ParentFolderId)) {

                    UploadURL = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/drive/root:/" + FileNameEscaped + ":/content";
                }
                else
                {
                    UploadURL = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/drive/items/" + ParentFolderId + ":/" + FileNameEscaped + ":/content";

                }
                // Three attempts: i is 0, 1 and 2, and i also drives the pause before each attempt
                // and the attempt number in the log.
                for (int i = 0; i < 3; i++)
                {
                    // Cleared on each pass, so after the loop Error holds only what the last
                    // attempt wrote and not a message left from an earlier one.
                    Error = "";


                    m_objLogger.WriteLog($"Upload attempt {i + 1} for file {FileName}",69, "UploadFileWithoutChunk");


                    try
                    {


                        // Checked before the pause, so a stop request is honoured without first
                        // waiting up to 20 seconds.
                        if (m_CExeHandler.GetCurrentJobStatus()== StatusEnum.Stopping)
                        {
                            m_objLogger.WriteLog("Job stopping requested. Exiting folder enumeration.", 75, "UploadFileWithoutChunk");
                            // Error is set so the caller does not record the file as uploaded.
                            Error = "Stopped by User";
                            return null;
                        }
                        // Linear backoff of i × 10 000 ms: the first attempt goes at once, the
                        // second waits 10 s and the third 20 s.
                        System.Threading.Thread.Sleep(i * 10000);
                        // GetToken reports through the same Error string that was just cleared, so
                        // a token failure shows up in Error for this attempt.
                        string token = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger.WriteLog(" Error not able to get access token",84, "UploadFileWithoutChunk");


                        }
                        using RestClient client = new RestClient();


                        var request = new RestRequest(UploadURL, Method.Put);
                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Content-Type", "application/octet-stream");
                        // A RequestBody parameter whose name is a content type makes RestSharp
                        // send the bytes as the raw body, not as a form field.
                        request.AddParameter("application/octet-stream", fileContent, ParameterType.RequestBody);
                        RestResponse response = client.Execute(request);


                        // Graph answers a successful content PUT with the driveItem JSON, and its
                        // "id" is the value returned to the caller.
                        if (response.IsSuccessful)
                        {
                            m_objLogger.WriteLog("File uploaded successfully: " + FileName,99, "UploadFileWithoutChunk");
                            // Parsed with Newtonsoft as a dynamic JObject, so json.id is read by
                            // name and converted to string on assignment.
                            dynamic json = JsonConvert.DeserializeObject(response.Content);
                            string createdFileId = json.id;
                            m_objLogger.WriteLog("Uploaded File ID: " + createdFileId,107, "UploadFileWithoutChunk");
                            fileId = createdFileId;
                            // Leaves the retry loop at once; the remaining attempts and their
                            // pauses are skipped.
                            break;
                        }

                        // Reached only after an unsuccessful reply, since a success breaks out
                        // above. The guard runs before the error text is read and classified.
                        ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);

                        // A transport-level message, when RestSharp has one, takes precedence;
                        // otherwise the reply body, which for a Graph error is its JSON error
                        // object, becomes Error.
                        if (response.ErrorMessage != null)
                        {
                            Error = response.ErrorMessage;

                        }
                        else
                        {
                            Error = response.Content;
                        }
                        m_objLogger.WriteLog($"request failed at {i} try", 127, "UploadFileWithoutChunk");


                        // Matched case-insensitively against both spellings, so Graph's
                        // "badRequest" code lowercases to "badrequest" and hits. A bad request
                        // ends the loop with no further attempts, because an identical request
                        // would be sent again.
                        if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                        {
                            break;
                        }
                        // On throttling the extra wait comes on top of the next attempt's backoff.
                        // A Retry-After of 5 after the first attempt gives 5 s here plus 10 s
                        // before attempt two, 15 s in all.
                        if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                        {

                            if (response.Headers != null)
                            {
                                // Header names are compared ignoring case, so "retry-after" and
                                // "Retry-After" are both found.
                                var retryAfter = response.Headers.FirstOrDefault(h => h.Name.Equals("Retry-After", System.StringComparison.OrdinalIgnoreCase));
                                if (retryAfter != null)
                                {
                                    // Only a whole number of seconds parses. "120" sleeps 120 000
                                    // ms, while an HTTP-date value fails TryParse and adds no
                                    // wait.
                                    if (int.TryParse(retryAfter.Value?.ToString(), out int SleepTime))
                                    {
                                        System.Threading.Thread.Sleep(SleepTime * 1000);
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {


                        // An exception in one attempt is logged and the loop moves to the next
                        // attempt, keeping whatever Error held at the moment of the throw.
                        m_objLogger.WriteLog($"Upload attampt exception {i} try for {FileName}: {ex.Message}", 150, "UploadFileWithoutChunk");


                    }


                }



            }
            catch (Exception ex)
            {
                // Covers failures outside the loop, such as building the URL; Error is left as it
                // was and the method returns null.
                m_objLogger.WriteLog("Upload exception for " + FileName + ": " + ex.Message,156, "UploadFileWithoutChunk");

            }
            return fileId;
        }


        /// <summary>
        /// Sends one byte range of a file to an upload session URL from GetUploadSession and
        /// returns whether it was accepted, plus the item id once Graph reports one. For a 10 000
        /// 000-byte file, a first chunk of 3 276 800 bytes is sent with Content-Range "bytes
        /// 0-3276799/10000000". The end offset is inclusive, so ContentArray.Length must equal
        /// endOffset − startOffset + 1.
        /// </summary>
        public UploadResult UploadFileChunk(string ParentFolderId, string UploadURL, string UserId, long totalFileSize, long startOffset, long endOffset, byte[] ContentArray, ref string Error)
        {
            // Starts as not uploaded with no id, and is returned unchanged on a stop request, on
            // three failed attempts, on a bad request and on any exception.
            UploadResult objUpload = new UploadResult { IsUploaded = false, FileId = null };

            try
            {
                long nStart = startOffset;
                long nEnd = endOffset;
                // Content-Length is taken from the array itself, while Content-Range comes from
                // the offsets the caller passes in.
                int uploadBytesRead = ContentArray.Length;




                // The session URL is the client's base and the request resource is empty, so each
                // PUT goes straight to that URL. No Authorization header is added.
                using var client = new RestClient(UploadURL);


                var request = new RestRequest("", Method.Put);
                request.AddHeader("Content-Length", uploadBytesRead.ToString());
                // The byte range is written inclusive at both ends, matching the HTTP
                // Content-Range form bytes first-last/total.
                request.AddHeader("Content-Range", $"bytes {nStart}-{nEnd}/{totalFileSize}");




                request.AddParameter("application/octet-stream", ContentArray, ParameterType.RequestBody);

                // The request object is built once and re-executed on each attempt, since its
                // headers and body do not change between tries.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        Error = "";

                        // Returns with IsUploaded false and Error empty, since Error was cleared
                        // just above, so callers must read IsUploaded rather than Error to spot a
                        // stop.
                        if (m_CExeHandler.GetCurrentJobStatus()== StatusEnum.Stopping)
                        {
                            m_objLogger.WriteLog("Job stopping requested. Exiting folder enumeration.", 193, "UploadFileChunk");
                            return objUpload;
                        }

                        // Same 0, 10 and 20 second backoff as the whole-file upload.
                        System.Threading.Thread.Sleep(i * 10000);
                        var response = client.Execute(request);
                        // Any 2xx reply counts as accepted, whether or not it is the last chunk.
                        if (response.IsSuccessful)
                        {
                            var content = response.Content;

                            // Only a reply containing an "id" key fills FileId; a success without
                            // one still sets IsUploaded, so for a non-final chunk FileId stays
                            // null.
                            if (!string.IsNullOrEmpty(content) && content.Contains("\"id\""))
                            {
                                dynamic json = JsonConvert.DeserializeObject(content);

                                objUpload.FileId = json.id;
                                m_objLogger.WriteLog("Final File ID: " + objUpload.FileId,215, "UploadFileChunk");
                            }

                            objUpload.IsUploaded = true;


                            break;


                        }

                        ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);


                        if (response.ErrorMessage != null)
                        {
                            Error = response.ErrorMessage;

                        }
                        else
                        {
                            Error = response.Content;
                        }

                        m_objLogger.WriteLog(Error,232, "UploadFileChunk");

                        // Same case-insensitive bad-request test as the other loops: the chunk is
                        // not retried.
                        if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                        {
                            break;
                        }

                        // Same Retry-After handling as the other loops, added on top of the next
                        // attempt's backoff.
                        if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                        {

                            if (response.Headers != null)
                            {
                                var retryAfter = response.Headers.FirstOrDefault(h => h.Name.Equals("Retry-After", System.StringComparison.OrdinalIgnoreCase));
                                if (retryAfter!= null)
                                {
                                    if (int.TryParse(retryAfter.Value?.ToString(), out int SleepTime))
                                    {
                                        System.Threading.Thread.Sleep(SleepTime * 1000);
                                    }
                                }
                            }

                        }



                    }
                    catch (Exception ex)
                    {


                        // The exception is logged and the next attempt re-executes the same
                        // request object.
                        m_objLogger.WriteLog($"Chunk upload exception attampt {i}: " + ex.Message, 254, "UploadFileChunk");
                    }


                }
            }
            catch (Exception ex)
            {
                m_objLogger.WriteLog("Chunk upload exception: " + ex.Message,261, "UploadFileChunk");
            }

            return objUpload;
        }

        /// <summary>
        /// POSTs to createUploadSession and returns the uploadUrl that UploadFileChunk needs, or ""
        /// if no attempt succeeded. With ParentFolderId "ABC" and FileName "report.pdf", the target
        /// is {Graph}/v1.0/users/{UserId}/drive/items/ABC:/report.pdf:/createUploadSession.
        /// </summary>
        public string GetUploadSession(string FileName, string ParentFolderId, string UserId, ref string Error)
        {

            // Stays "" on every failure path, so an empty result is the caller's signal not to
            // start sending chunks.
            string uploadUrl = "";
            try
            {
                var escapseFilename = Uri.EscapeDataString(FileName);
                string url = "";

                // An empty parent id creates the session under the drive root; otherwise the path
                // is resolved relative to that folder.
                if (string.IsNullOrEmpty(ParentFolderId)) {

                    url = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/drive/root:/" + escapseFilename + ":/createUploadSession";
                }
                else
                {
                    url = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/drive/items/" + ParentFolderId + ":/" + escapseFilename + ":/createUploadSession";
                }

                // One client serves all three attempts, while a new request with a fresh token is
                // built inside each attempt.
                var client = new RestClient(url);
                // Only the URL carries the escaped form. The JSON body sends the name as it is.


                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        Error = "";
                        // Same 0, 10 and 20 second backoff. Unlike the upload and folder loops,
                        // this loop does not check the job status.
                        System.Threading.Thread.Sleep(i * 10000);


                        // A token failure is logged, and its text stays in Error unless a later
                        // step in the attempt replaces it.
                        string token = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger.WriteLog(" Error not able to get access token :" + Error,298, "GetUploadSession");


                        }

                        var request = new RestRequest("", Method.Post);
                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Content-Type", "application/json");

                        // Prepare the JSON body
                        var body = new
                        {
                            name = FileName,
                            conflictBehavior = "replace"

                        };

                        // The anonymous object is serialised as the JSON body with the two
                        // property names exactly as written.
                        request.AddJsonBody(body);

                        // Execute the request
                        var response = client.Execute(request);


                        if (response.IsSuccessful)
                        {
                            // If the reply has no "uploadUrl", the indexer yields null and
                            // ToString throws; the inner catch logs it, and the next attempt sends
                            // the POST again.
                            uploadUrl = JObject.Parse(response.Content)["uploadUrl"].ToString();

                            break;


                        }

                        ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);

                        // Same error selection as the uploads: the transport message when present,
                        // else the reply body.
                        if (response.ErrorMessage != null)
                        {
                            Error = response.ErrorMessage;

                        }
                        else
                        {
                            Error = response.Content;
                        }

                        m_objLogger.WriteLog(Error,335, "GetUploadSession");

                        // A bad request ends the loop, leaving uploadUrl "".
                        if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                        {
                            break;
                        }

                        // Throttling waits for the Retry-After seconds in addition to the next
                        // attempt's backoff.
                        if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                        {

                            if (response.Headers != null)
                            {
                                var retryAfter = response.Headers.FirstOrDefault(h => h.Name.Equals("Retry-After", System.StringComparison.OrdinalIgnoreCase));
                                if (retryAfter != null)
                                {
                                    if (int.TryParse(retryAfter.Value?.ToString(), out int SleepTime))
                                    {
                                        System.Threading.Thread.Sleep(SleepTime * 1000);
                                    }
                                }
                            }

                        }

                    }
                    catch (Exception ex)
                    {


                        // The log line records the attempt number but not ex.Message, so the cause
                        // appears only through Error if it was set before the throw.
                        m_objLogger.WriteLog($"[Exception]: failed to get uploading session url at attampt {i} ",361, "GetUploadSession");
                    }


                }
                

            }
            catch (Exception ex)
            {
                m_objLogger.WriteLog("[Exception]: failed to get uploading session url ",369, "GetUploadSession");

            }
            return uploadUrl;
        }
        /// <summary>
        /// Creates a folder under the given parent, or under the drive root, and returns its id. It
        /// returns "" when a stop request, a bad request or three failures end the loop.
        /// </summary>
        public string CreateFolder(string Name, string ParentFolderId, string UserId, ref string Error)
        {
            // "" marks failure. A successful reply with no "id" makes the result null instead,
            // because of the null-conditional read below.
            string folderId = "";
            try
            {
                string url = "";
                // POSTing to a children collection creates the new item directly inside that
                // parent.
                if (string.IsNullOrEmpty(ParentFolderId)) { url = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/drive/root/children"; }
                else { url = ServiceUrls.Graph + "/v1.0/users/" + UserId + "/drive/items/" + ParentFolderId + "/children"; }

                // The empty "folder" object is what marks the new item as a folder rather than a
                // file; "replace" answers with the folder of that name already there.
                var body = new CreateFolderRequest { Name = Name };

                // The request body object is built once before the loop and reused by every
                // attempt.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        Error = "";



                        // A stop request returns the current folderId, which is still "" at this
                        // point, since success breaks out of the loop.
                        if (m_CExeHandler.GetCurrentJobStatus()== StatusEnum.Stopping)
                        {
                            m_objLogger.WriteLog("Job stopping requested. Exiting folder enumeration.", 406, "CreateFolder");
                            return folderId;
                        }


                        // Same 0, 10 and 20 second backoff as the other loops.
                        System.Threading.Thread.Sleep(i * 10000);

                        var client = new RestClient(url);
                        string token = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger.WriteLog(" Error not able to get access token",416, "CreateFolder");


                        }
                        var req = new RestRequest(url, Method.Post);
                        req.AddHeader("Authorization", "Bearer " + token);
                        req.AddJsonBody(body);
                        var res = client.Execute(req);
                        if (res.IsSuccessful)
                        {

                            // The ?. keeps a reply without "id" from throwing, so the method
                            // returns null rather than retrying.
                            folderId = JObject.Parse(res.Content)["id"]?.ToString();
                            break;




                        }
                        ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);

                        if (res.ErrorMessage != null)
                        {
                            Error = res.ErrorMessage;

                        }
                        else
                        {
                            Error = res.Content;
                        }
                        m_objLogger.WriteLog(Error,441, "CreateFolder");
                        // A bad request ends the loop with folderId still "".
                        if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                        {
                            break;
                        }
                        if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                        {

                            if (res.Headers != null)
                            {
                                var retryAfter = res.Headers.FirstOrDefault(h => h.Name.Equals("Retry-After", System.StringComparison.OrdinalIgnoreCase));
                                if (retryAfter != null)
                                {
                                    if (int.TryParse(retryAfter.Value?.ToString(), out int SleepTime))
                                    {
                                        System.Threading.Thread.Sleep(SleepTime * 1000);
                                    }
                                }
                            }

                        }


                    }
                    catch (Exception ex)
                    {


                        // Logs the current Error text rather than ex.Message, so an exception
                        // thrown before Error is filled leaves an empty message in the log.
                        m_objLogger.WriteLog($"Folder creation failed attampt {i}: {Error}",463, "CreateFolder");
                    }


                }
                

            }
            catch (Exception ex)
            {
                m_objLogger.WriteLog("Folder creation failed: " + Error,469, "CreateFolder");


            }
            return folderId;
        }


        /// <summary>
        /// Downloads one byte range of a file through the content endpoint with an HTTP Range
        /// header and returns those bytes. startOffset 0 and endOffset 1 048 575 send
        /// "bytes=0-1048575", which asks for the first 1 048 576 bytes, since both ends are
        /// inclusive.
        /// </summary>
        public byte[] GetBytesFromFile(string UserId, string fileId, long fileSize, long startOffset, long endOffset, ref string Error)
        {
            // A separate local is needed because a lambda cannot capture a ref parameter such as
            // Error.
            string lamdaError;
            byte[] rawBytes = null;

            try

            {
                lamdaError = "";



                // The lambda builds a new client, token and request each time it runs, so any
                // repeat by ExecuteWithRetry uses a fresh token.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {

                    using var client = new RestClient(ServiceUrls.Graph + "/v1.0");
                    // Fetch token inside the function
                    string token = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger.WriteLog(" Error not able to get access token",489, "GetBytesFromFile");

                        // A token failure skips the network call and returns a made-up 401 reply
                        // whose body is the token error. That body is what ends up in Error if the
                        // helper's final reply is this one.
                        return new RestResponse { StatusCode = System.Net.HttpStatusCode.Unauthorized, Content = lamdaError };

                    }
                    var request = new RestRequest($"users/{UserId}/drive/items/{fileId}/content", Method.Get);


                    request.AddHeader("Authorization", "Bearer " + token);
                    // Both offsets are inclusive in an HTTP Range header, so the chunk length is
                    // endOffset − startOffset + 1.
                    request.AddHeader("Range", $"bytes={startOffset}-{endOffset}");


                    return client.Execute(request);

                }, ref Error, m_objLogger, m_CExeHandler);

                // Taken before the success check, so a failed reply that carried a body can still
                // return non-null bytes; Error is the signal to check.
                rawBytes = response.RawBytes;





                // Either an unsuccessful status or a missing body counts as failure, and the reply
                // body is copied into Error.
                if (!response.IsSuccessful || response.RawBytes == null)
                {
                    m_objLogger.WriteLog("download chunk failed " + response.Content + " ",506, "GetBytesFromFile");
                    Error = response.Content;
                }



            }
            catch (Exception ex)
            {
                m_objLogger.WriteLog("Chunk error: " + ex.Message,516, "GetBytesFromFile");
              
            }

            return rawBytes;
        }

        public List<ItemDetails> GetItems(string folderId, string userId, ref string error)
        {
            var items = new List<ItemDetails>();
            // Null at the start, so a listing that ends with error still null (unless
            // ExecuteWithRetry wrote it) completed without failure.
            error = null;

            try
            {
                string url = "";

                if (string.IsNullOrEmpty(folderId))
                {
                    url = $"{ServiceUrls.Graph}/v1.0/users/{userId}/drive/root/children";
                }
                else
                {
                    url = $"{ServiceUrls.Graph}/v1.0/users/{userId}/drive/items/{folderId}/children";
                }


    // One client serves every page; each request carries a full absolute URL, which is also the
    // form nextLink comes in.
    var client = new RestClient();

                // url is replaced with the next page's link at the end of each pass, and null or
                // empty ends the loop.
                while (!string.IsNullOrEmpty(url))
                {
                    try
                    {

                        // Reset per page and used inside the lambda, because the ref parameter
                        // error cannot be captured there.
                        var lamdaError = "";



                        // The lambda reads url when it runs, which is inside this call, so it
                        // always requests the current page.
                        var response = RetryHelper.ExecuteWithRetry(() =>
                        {
                            // Fetch token inside the function
                            string token = m_objTokenHandler.GetToken(ref lamdaError);
                            if (!string.IsNullOrEmpty(lamdaError))
                            {
                                m_objLogger.WriteLog(" Error not able to get access token",556, "GetItems");

                                return new RestResponse { StatusCode = System.Net.HttpStatusCode.Unauthorized, Content = lamdaError };

                            }
                            var req = new RestRequest(url, Method.Get);

                            req.AddHeader("Authorization", "Bearer " + token);

                            return client.Execute(req);

                        }, ref error, m_objLogger, m_CExeHandler);

                        // Items from earlier pages are kept, and the partial list is returned with
                        // the status code in error.
                        if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                        {
                            m_objLogger.WriteLog($"Graph error: {response.StatusCode}",568, "GetItems");
                            error = $"Graph error: {response.StatusCode}"; break;  // ← Break out, not return
                        }

                        // Disposed at the end of each pass; every value is copied out as a string
                        // or number before that happens.
                        using var json = JsonDocument.Parse(response.Content!);

                        // A page without a "value" array throws here, and the catch below records
                        // the message in error and stops paging.
                        foreach (var el in json.RootElement.GetProperty("value").EnumerateArray())
                        {
                            // An element missing "id", "name" or "lastModifiedDateTime" makes
                            // GetProperty throw. It is logged and skipped, and the rest of the
                            // page is still read.
                            try
                            {
                                // Parse drive ID
                                string driveId = null;
                                // driveId stays null unless the item has both parentReference and
                                // parentReference.driveId.
                                if (el.TryGetProperty("parentReference", out var parentRef) &&
                                    parentRef.TryGetProperty("driveId", out var driveIdProp))
                                {
                                    driveId = driveIdProp.GetString();
                                }

                                // isFile is true for any item without a "folder" facet, and Size
                                // falls back to 0 when "size" is absent.
                                items.Add(new ItemDetails
                                {
                                    Id = el.GetProperty("id").GetString(),
                                    Name = el.GetProperty("name").GetString(),
                                    Size = el.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
                                    isFile = !el.TryGetProperty("folder", out _),
                                    DriveId = driveId,
                                    lastModifiedDateTime = el.GetProperty("lastModifiedDateTime").GetString(),
                                });

                            }
                            catch (Exception ex) { m_objLogger.WriteLog(ex.Message,604, "GetItems"); }
                        }

                        // A missing nextLink, or a JSON null one, sets url to null and ends paging
                        // after this page.
                        url = json.RootElement.TryGetProperty("@odata.nextLink", out var nextLink)
                            ? nextLink.GetString()
                            : null;

                        
                    }

                    catch (Exception ex) { error = ex.Message; m_objLogger.WriteLog("Exception error: in while loop of get items one drive " + ex.Message,619, "GetItems"); break; }
                }


            }
            catch (Exception ex) { error = ex.Message;
                m_objLogger.WriteLog("Exception error: " + ex.Message,635, "GetItems");
            }


            // Returned on every path, possibly empty or partial; callers tell failure apart by
            // error.
            return items;
        }



        // Get file and folder Permissions
        //===============================================================//
        //==============================================================//

        /// <summary>
        /// get all permissions
        /// </summary>
        public List<PermissionModel> GetFilePermissions(string driveId, string fileId, ref string error)
        {

            // Reads an item's permissions through the drive-scoped endpoint, which is why it takes
            // the DriveId that GetItems collects. It returns only permissions granted to a user;
            // on an exception error is filled and an empty list comes back.
            string lamdaError;
            try
            {


                var url = $"{ServiceUrls.Graph}/v1.0/drives/{driveId}/items/{fileId}/permissions";
                var client = new RestClient(url);

                lamdaError = string.Empty;

                // Unlike GetItems, no job handler is passed to ExecuteWithRetry here.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {

                    // Fetch token inside the function
                    string token = m_objTokenHandler.GetToken(ref lamdaError);

                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        lamdaError = "Failed to get access token: " + lamdaError;


                    }


                    var request = new RestRequest("", Method.Get);
                    request.AddHeader("Authorization", $"Bearer {token}");

                    return client.Execute(request);


                }, ref error, m_objLogger);
              
                lamdaError = error;




                // The reply is parsed without a success check. A failed reply's body has no
                // "value" array, so the foreach below throws and the catch returns an empty list
                // with error set.
                var responseContent = response.Content;

                var permissions = new List<PermissionModel>();
                // Newtonsoft parsing of an empty or non-JSON body throws, which likewise lands in
                // the outer catch.
                var json = JObject.Parse(responseContent);

                // Each entry is parsed in its own try, so one malformed permission is logged and
                // skipped without losing the rest.
                foreach (var item in json["value"])
                {
                    try
                    {
                        var roles = item["roles"]?.ToObject<List<string>>();
                        // The user is read from grantedToV2.user; an entry without it, such as a
                        // grant to a group or a link, gives null here.
                        var user = item["grantedToV2"]?["user"];
                        // Inherited only when "inheritedFrom" is present and not JSON null, so
                        // {"inheritedFrom": null} gives false.
                        var isInherited = item["inheritedFrom"] != null && item["inheritedFrom"].Type != JTokenType.Null; // Inherited detection

                        var Id = item["id"]?.ToString();


                        // Entries lacking a user or roles are dropped without a log line.
                        if (user != null && roles != null)
                        {
                            permissions.Add(new PermissionModel
                            {
                                Id = Id,
                                Roles = roles,
                                UserId = user["email"]?.ToString(),
                                IsInherited = isInherited // true if from parent
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        m_objLogger.WriteLog("Permission parsing error: " + ex.Message,697, "GetFilePermissions");
                    }
                }

                return permissions;
            }
            catch (Exception ex)
            {
                error = "Exception in GetFilePermissions: " + ex.Message;

                m_objLogger.WriteLog(error,709, "GetFilePermissions");

                return new List<PermissionModel>();
            }
        }

        // ===============================================================
        // ADD PERMISSION (POST)
        // Uses Graph API: /invite
        // ===============================================================

        /// <summary>
        /// Sends ONE POST request for ALL emails + ALL roles
        /// </summary>
        public void AddPermissionsForGroup(
            string driveId, string itemId,
            List<string> userEmails, List<string> roles,
            ref string error)
        {
            // POSTs one invite to the item naming every email and every role together, with
            // sign-in required and an invitation sent. Two emails and the single role "read"
            // produce a recipients array of two objects, each with one email property, and roles
            // ["read"]. An empty email list still sends the request with an empty recipients
            // array.
            string lambdaError;
            try
            {
                // The invite endpoint is drive-scoped, so driveId must be the drive the item lives
                // on.
                var url = $"{ServiceUrls.Graph}/v1.0/drives/{driveId}/items/{itemId}/invite";

                var client = new RestClient(url);
                lambdaError = string.Empty;

                // The payload is rebuilt inside the lambda on each run from the same lists, so the
                // caller must not change userEmails or roles during the call.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lambdaError);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        lambdaError = $"Failed to get access token: {lambdaError}";

                    }

                    var request = new RestRequest("", Method.Post);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Content-Type", "application/json");                  

                 
                    // Build recipients array with ALL emails at once
                    var payload = new
                    {
                        recipients = userEmails.Select(email => new { email }).ToArray(), // ← ALL users
                        roles = roles,
                        requireSignIn = true,
                        sendInvitation = true,
                    };

                    request.AddJsonBody(payload);
                    return client.Execute(request);

                }, ref error, m_objLogger);

                // A null reply or a non-2xx status overwrites whatever ExecuteWithRetry put in
                // error with the status and body.
                if (response == null || !response.IsSuccessful)
                {
                    error = $"AddPermissionsForGroup failed: {response?.StatusCode} — {response?.Content}";

                    m_objLogger.WriteLog(error,756, "AddPermissionsForGroup");
                }
                else
                {
                    // On success error is not cleared here, so it holds only what ExecuteWithRetry
                    // left in it.
                    m_objLogger.WriteLog($"ADD OK — {userEmails.Count} user(s) granted [{string.Join(", ", roles)}]",760, "AddPermissionsForGroup");
                }
            }
            catch (Exception ex)
            {
                error = "AddPermissionsForGroup exception: " + ex.Message;
                m_objLogger.WriteLog(error,766, "AddPermissionsForGroup");
            }
        }

        // ===============================================================
        // DELETE PERMISSION (DELETE)
        // ===============================================================
        public void DeletePermission(string driveId, string itemId, string permissionId, ref string error)
        {
            // Deletes one permission by its id, the Id that GetFilePermissions stores. Any 2xx
            // reply counts as success, and failures are reported through error with status and
            // body.
            string lambdaError;
            try
            {
                // permissionId is appended to the path without escaping, so it must already be
                // URL-safe.
                var url = $"{ServiceUrls.Graph}/v1.0/drives/{driveId}/items/{itemId}/permissions/{permissionId}";
                var client = new RestClient(url);

                lambdaError = string.Empty;
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    // Fetch token inside the function
                    string token = m_objTokenHandler.GetToken(ref lambdaError);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        lambdaError = $"Failed to get access token: {lambdaError}";

                    }
                    var request = new RestRequest("", Method.Delete);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    return client.Execute(request);
                }, ref error, m_objLogger);


                // Same outcome rule as the other permission calls: a null reply or a non-2xx
                // status fills error, and success leaves it as the helper left it.
                if (response == null || !response.IsSuccessful)
                {
                    error = $"DeletePermission failed: {response?.StatusCode} — {response?.Content}";

                    m_objLogger.WriteLog(error,798, "DeletePermission");
                }
                else
                {
                    m_objLogger.WriteLog($"DELETE OK — permissionId: {permissionId}",802, "DeletePermission");
                }
            }
            catch (Exception ex)
            {
                error = "DeletePermission exception: " + ex.Message;
                m_objLogger.WriteLog(error,808, "DeletePermission");
            }
        }

        // ===============================================================
        // UPDATE PERMISSION (PATCH)
        // Updates the roles of an existing permission
        // ===============================================================
        public void UpdatePermission(string driveId, string itemId, string permissionId, List<string> roles, ref string error)
        {
            // Replaces the roles of an existing permission with a PATCH whose body is {"roles":
            // [...]} built from the list given.
            string lambdaError;
            try
            {
                var url = $"{ServiceUrls.Graph}/v1.0/drives/{driveId}/items/{itemId}/permissions/{permissionId}";
                var client = new RestClient(url);

                lambdaError = string.Empty;

                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    // Fetch token inside the function
                    string token = m_objTokenHandler.GetToken(ref lambdaError);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        lambdaError = $"Failed to get access token: {lambdaError}";

                    }
                    var request = new RestRequest("", Method.Patch);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Content-Type", "application/json");
                    // new { roles } takes its property name from the variable, so the JSON key is
                    // "roles" without any naming policy.
                    request.AddJsonBody(new { roles });
                    return client.Execute(request);




                }, ref error, m_objLogger);

                // A null reply or a non-2xx status sets error to the status and body; otherwise
                // the new roles are logged.
                if (response == null || !response.IsSuccessful)
                {
                    error = $"UpdatePermission failed: {response?.StatusCode} — {response?.Content}";

                    m_objLogger.WriteLog(error,844, "UpdatePermission");
                }
                else
                {
                    m_objLogger.WriteLog($"UPDATE OK — permissionId: {permissionId}, roles: [{string.Join(", ", roles)}]",848, "UpdatePermission");
                }
            }
            catch (Exception ex)
            {
                error = "UpdatePermission exception: " + ex.Message;
                m_objLogger.WriteLog(error,854, "UpdatePermission");
            }
        }


        // ===============================================================
        // MODEL — Request body for creating a OneDrive folder inside a parent folder.
        // ===============================================================
        public class CreateFolderRequest
        {
            public string Name { get; set; }  // Pass just name, not full path

            /// <summary>
            /// These JsonPropertyName attributes come from System.Text.Json, so they set the wire
            /// names only when the body is serialised by System.Text.Json.
            /// </summary>
            [JsonPropertyName("folder")]
            public object FolderProperties { get; set; } = new { };

            /// <summary>
            /// "replace" overwrites an existing file of the same name; a folder of the same name is
            /// kept, with its contents, and returned.
            /// </summary>
            [JsonPropertyName("@microsoft.graph.conflictBehavior")]
            public string ConflictBehavior { get; set; } = "replace";

        }
        /// <summary>
        /// One row from GetItems: Id and DriveId feed the drive-scoped permission calls, and Name,
        /// Size and the timestamp are copied straight from the Graph item.
        /// </summary>
        public class ItemDetails
        {
            public string Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// True for any item lacking a "folder" facet, not only for items that carry a file
            /// facet.
            /// </summary>
            public bool isFile { get; set; }
            /// <summary>
            /// 0 when the Graph item has no "size" property, so 0 does not always mean an empty
            /// file.
            /// </summary>
            public long Size { get; set; }

            public string? DriveId { get; set; }  // Drive ID for shared folder access
            /// <summary>
            /// Kept as the raw string from the JSON; it is not parsed into a date here.
            /// </summary>
            public string lastModifiedDateTime { get; set; }
        }

    }
}
