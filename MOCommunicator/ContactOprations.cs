/*
 * Reads and writes a user's contact folders and contacts through the Graph REST service, using
 * RestSharp for HTTP and Newtonsoft.Json or System.Text.Json for payloads. Every call follows the
 * same path. It builds a URL or request and hands a delegate to RetryHelper.ExecuteWithRetry; that
 * delegate fetches a bearer token from the shared TokkenHandler and sends the request. The caller
 * then checks IsSuccessful and parses the body. The listing methods follow each page's NextLink
 * until it is empty and return whatever they gathered, even after a failure, with the reason in
 * the ref error string. The logger, retry handler and token handler are injected once in the
 * constructor and shared by all methods.
 */
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;

namespace MOCommunicator
{
    /// <summary>
    /// Instance state is only the three collaborators set in the constructor; each method builds
    /// its own RestClient and requests, so nothing from one call carries into the next.
    /// </summary>
    public class ContactOprations
    {
        /// <summary>
        /// Base address for the calls that use relative endpoints (UploadContact and
        /// CreateContactFolder), so those go to the beta version; the listing methods build
        /// absolute URLs and choose v1.0 or beta themselves.
        /// </summary>
        private static readonly string BaseUrl = CommonAPI.ServiceUrls.Graph + "/beta";
        /// <summary>
        /// Optional: every use goes through ?. so a null logger only turns logging off.
        /// </summary>
        private readonly CommonAPI.LogGenerator m_objLogger;
        /// <summary>
        /// Not used directly here; it is only passed through to RetryHelper.ExecuteWithRetry.
        /// </summary>
        private readonly LocalOprations.CExecutionHandlerForBackend m_CExeHandler;

        /// <summary>
        /// Source of bearer tokens; GetToken is called inside each request delegate rather than
        /// once per method, so every attempt sends the token current at that moment.
        /// </summary>
        private readonly TokkenHandler m_objTokenHandler;
        /// <summary>
        /// Stores the collaborators as given without null checks; only the logger is treated as
        /// optional by the methods below.
        /// </summary>
        public ContactOprations(TokkenHandler objTokenHandler, CommonAPI.LogGenerator objLogger, LocalOprations.CExecutionHandlerForBackend CExeHandle)
        {
            m_objLogger = objLogger;
            m_CExeHandler = CExeHandle;
            m_objTokenHandler = objTokenHandler;
        }

        /// <summary>
        /// This method reads the contact folders of the provided user, page by page
        /// </summary>
        /// <param name="error"></param>
        /// <param name="userId"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public List<GraphContactFolder> GetContactFolders(ref string error, string userId, string folderId = null)
        {
            // Created before the try so every exit, including the catch, returns the folders
            // collected up to that point rather than null.
            var folders = new List<GraphContactFolder>();
            try
            {
                // Unlike the contact listing methods, error is not cleared on entry, so a value
                // passed in survives a fully successful run.
                m_objLogger?.WriteLog($"[INFO] GetContactFolders started. userId={userId}, folderId={folderId}", 261, "GetContactFolders");

                // Decide which Graph API endpoint to call
                string url;
                // With no folderId the top-level folders of the user are listed; with one, only
                // that folder's direct children, so walking a whole folder tree means calling
                // again for each returned folder id.
                if (string.IsNullOrEmpty(folderId))
                {
                    // Pages of 50 are requested here; for example, 120 top-level folders would
                    // take three requests (50, 50, 20) if the service fills each page.
                    url = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{userId}/contactFolders?$top=50";
                    m_objLogger?.WriteLog("[INFO] Fetching root contact folders.", 268, "GetContactFolders");
                }
                else
                {
                    // Child folders ask for 999 per page, so most sets arrive in one request;
                    // NextLink still carries any remainder.
                    url = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{userId}/contactFolders/{folderId}/childFolders?$top=999";
                    m_objLogger?.WriteLog($"[INFO] Fetching child folders for folderId={folderId}", 273, "GetContactFolders");
                }
                // Counts requests only for the debug log; it does not cap the loop, which ends
                // solely when NextLink is empty.
                var pageCount = 0;
                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing folder page {pageCount}. URL={url}", 281, "GetContactFolders");
                    // Receives token errors from inside the delegate; it is reset for each page,
                    // and its text reaches the caller through the synthetic response content below
                    // rather than directly.
                    var lamdaError = string.Empty;
                    // The delegate reads url when it runs, so it always targets the current page;
                    // a new RestClient is created per attempt and disposed when the delegate
                    // returns.
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        // A fresh token per attempt means a token that expired between pages or
                        // between attempts is replaced before the request is sent.
                        var token = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token error. userId={userId}, Error={lamdaError}", 291, "GetContactFolders");
                            // A token failure becomes a synthetic 401 response whose body is the
                            // token error, so the ordinary failure branch below handles it and
                            // copies that text into error.
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }
                        using var restClient = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", $"Bearer {token}");
                        return restClient.ExecuteGet(request);
                    }, ref error, m_objLogger, m_CExeHandler);
                    // The first failing page stops the method and returns folders from earlier
                    // pages, so callers must look at error to tell a partial list from a complete
                    // one.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactFolders API failed. Status={response.StatusCode}, Error={response.Content}", 310, "GetContactFolders");
                        return folders;
                    }

                    // Deserialize response into wrapper
                    var folderResponse = JsonConvert.DeserializeObject<GraphContactFolderResponse>(response.Content);
                    // A null wrapper or empty value array adds nothing but is not treated as an
                    // error.
                    if (folderResponse?.value != null && folderResponse.value.Count > 0)
                    {
                        folders.AddRange(folderResponse.value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {folderResponse.value.Count} folders. Total={folders.Count}", 319, "GetContactFolders");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No folders found in this page.", 323, "GetContactFolders");
                    }

                    // Use NextLink for pagination (loop until all pages fetched)
                    if (!string.IsNullOrEmpty(folderResponse?.NextLink))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next folder page.", 328, "GetContactFolders");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more folder pages.", 332, "GetContactFolders");
                    }
                    // NextLink is used as the full request URL for the next page, which is why the
                    // client is built from url each time; a null wrapper also yields null here and
                    // ends the loop.
                    url = folderResponse?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactFolders completed. Total folders={folders.Count}, userId={userId}", 338, "GetContactFolders");
                return folders;
            }
            catch (Exception ex)
            {
                // Any exception, including a JSON parse failure, is reported through error while
                // the partial list is still returned.
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactFolders failed. userId={userId}, Error={ex}", 345, "GetContactFolders");
                return folders;
            }
        }
        /// <summary>
        ///  this method pages through and provides the list of Contacts of the folder of the user.
        /// </summary>
        /// <param name="error"></param>
        /// <param name="userId"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public List<Contact> GetContactItemsList(ref string error, string userId, string folderId = null)
        {
            // Cleared on entry, so a value left from an earlier call does not carry into this one.
            error = string.Empty;
            var contacts = new List<Contact>();

            // Always request all properties
            var query = $"$top=100&$select=*";

            try
            {
                m_objLogger?.WriteLog($"[INFO] GetContactItemsList started. userId={userId}, folderId={folderId}", 358, "GetContactItemsList");

                // Build base URL
                string url;
                if (string.IsNullOrEmpty(folderId))
                {
                    // Uses the beta version, whereas GetContactItemsListInResponse sends the same
                    // query to v1.0.
                    url = $"{CommonAPI.ServiceUrls.Graph}/beta/users/{userId}/contacts?{query}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from root folder.", 366, "GetContactItemsList");
                }
                else
                {
                    // Lists the contacts of this one folder; its child folders are not walked
                    // here.
                    url = $"{CommonAPI.ServiceUrls.Graph}/beta/users/{userId}/contactFolders/{folderId}/contacts?{query}";
                    m_objLogger?.WriteLog($"[INFO] Fetching contacts from folderId={folderId}", 372, "GetContactItemsList");
                }

                // Loop pages while NextLink exists
                var pageCount = 0;
                // Pages hold up to 100 contacts, so for example 250 contacts take three requests
                // (100, 100, 50); the loop ends when a page has no NextLink.
                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing contact page {pageCount}. URL={url}", 380, "GetContactItemsList");
                    //this is for token generation in case of expired token
                    var lamdaError = string.Empty;
                    // Same delegate as in GetContactFolders: fresh token and RestClient per
                    // attempt, with a token failure turned into a 401 response carrying the token
                    // error.
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var token = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token error. userId={userId}, Error={lamdaError}", 390, "GetContactItemsList");
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }
                        using var restClient = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", $"Bearer {token}");
                        return restClient.ExecuteGet(request);
                    }, ref error, m_objLogger, m_CExeHandler);

                    // Failure returns the contacts gathered from earlier pages, with the response
                    // body in error.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactItemsList API failed. Status={response.StatusCode}, Error={response.Content}", 409, "GetContactItemsList");
                        return contacts;
                    }

                    // Deserialize
                    var contactResponse = JsonConvert.DeserializeObject<GraphContactsResponse>(response.Content);
                    // Per-page counts are not logged here; only the final total is.
                    if (contactResponse?.Value != null && contactResponse.Value.Count > 0)
                    {
                        for (int i = 0; i < contactResponse.Value.Count; i++)
                        {
                            try
                            {
                                contacts.Add(contactResponse.Value[i]);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No contacts found in this page.", 435, "GetContactItemsList");
                    }

                    // Next page handling
                    url = contactResponse?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactItemsList completed. Total contacts={contacts.Count}, userId={userId}", 441, "GetContactItemsList");
                return contacts;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}", 448, "GetContactItemsList");
                return contacts;
            }
        }
        /// <summary>
        /// This method pages through the contacts of the folder of the user, logs the count of each page and returns them all
        /// </summary>
        /// <param name="error"></param>
        /// <param name="userId"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public List<Contact> GetContactItemsListInResponse(ref string error, string userId, string folderId = null)
        {
            // Same contract as GetContactItemsList: error is reset on entry, and a failure or
            // exception returns the partial list with the reason in error.
            error = string.Empty;
            var contacts = new List<Contact>();

            // Always request all properties
            var query = $"$top=100&$select=*";

            try
            {
                m_objLogger?.WriteLog($"[INFO] GetContactItemsList started. userId={userId}, folderId={folderId}", 463, "GetContactItemsListInResponse");

                // Build base URL
                string url;
                if (string.IsNullOrEmpty(folderId))
                {
                    // The v1.0 endpoint is the only difference in the request compared with
                    // GetContactItemsList; the rest of the difference is logging.
                    url = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{userId}/contacts?{query}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from root folder.", 470, "GetContactItemsListInResponse");
                }
                else
                {
                    url = $"{CommonAPI.ServiceUrls.Graph}/v1.0/users/{userId}/contactFolders/{folderId}/contacts?{query}";
                    m_objLogger?.WriteLog($"[INFO] Fetching contacts from folderId={folderId}", 475, "GetContactItemsListInResponse");
                }

                // Loop pages while NextLink exists
                var pageCount = 0;
                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing contact page {pageCount}. URL={url}", 483, "GetContactItemsListInResponse");

                    //this is for token generation in case of expired token
                    var lamdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var token = m_objTokenHandler.GetToken(ref lamdaError);
                        if (!string.IsNullOrEmpty(lamdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token error. userId={userId}, Error={lamdaError}", 493, "GetContactItemsListInResponse");
                            return new RestResponse
                            {
                                StatusCode = HttpStatusCode.Unauthorized,
                                Content = lamdaError
                            };
                        }
                        using var restClient = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", $"Bearer {token}");
                        return restClient.ExecuteGet(request);
                    }, ref error, m_objLogger, m_CExeHandler);

                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactItemsList API failed. Status={response.StatusCode}, Error={response.Content}", 512, "GetContactItemsListInResponse");
                        return contacts;
                    }

                    // Deserialize
                    var contactResponse = JsonConvert.DeserializeObject<GraphContactsResponse>(response.Content);
                    if (contactResponse?.Value != null && contactResponse.Value.Count > 0)
                    {
                        // The whole page is added at once and the running total logged, e.g. pages
                        // of 100 and 37 log totals of 100 and then 137.
                        contacts.AddRange(contactResponse.Value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {contactResponse.Value.Count} contacts. Total={contacts.Count}", 521, "GetContactItemsListInResponse");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No contacts found in this page.", 525, "GetContactItemsListInResponse");
                    }

                    // Next page handling
                    if (!string.IsNullOrEmpty(contactResponse?.NextLink))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next contact page.", 530, "GetContactItemsListInResponse");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more contact pages.", 534, "GetContactItemsListInResponse");
                    }
                    // A missing NextLink, or a null wrapper, ends the loop.
                    url = contactResponse?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactItemsList completed. Total contacts={contacts.Count}, userId={userId}", 540, "GetContactItemsListInResponse");
                return contacts;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}", 547, "GetContactItemsListInResponse");
                return contacts;
            }
        }
        /// <summary>
        /// This method uploads a contact to the specified user and folder
        /// </summary>
        /// <param name="contact"></param>
        /// <param name="userId"></param>
        /// <param name="folderId"></param>
        /// <param name="error"></param>
        public void UploadContact(Contact contact, string userId, string folderId, ref string error)
        {
            // error is not cleared on entry and the created contact is not returned; failures are
            // reported only by writing error.
            try
            {
                m_objLogger?.WriteLog($"[INFO] UploadMapiContact started. userId={userId}, folderId={folderId}", 909, "UploadContact");

                // Validate input
                if (contact == null)
                {
                    error = "MapiContact is null.";
                    m_objLogger?.WriteLog($"[ERROR] UploadMapiContact failed. Reason: {error}, userId={userId}", 913, "UploadContact");
                    return;
                }

                // Ensure draft/sendable contact
                if (contact.Id != null)
                {
                    // The caller's contact is changed in place: server-assigned id, timestamps,
                    // etag, parent folder and change key are cleared so the object is posted as a
                    // new item wherever it was read from.
                    contact.Id = null;
                }

                if (contact.createdDateTime != null)
                {
                    contact.createdDateTime = null;
                }
                if (contact.ODataEtag != null)
                {
                    contact.ODataEtag = null;
                }
                if (contact.parentFolderId != null)
                {
                    contact.parentFolderId = null;
                }
                if (contact.lastModifiedDateTime != null)
                {
                    contact.lastModifiedDateTime = null;
                }
                if (contact.changeKey != null)
                {
                    contact.changeKey = null;
                }
                if (contact.initials != null)
                {
                    // initials is cleared as well, so it is never sent with an upload.
                    contact.initials = null;
                }
                // Empty collections become null so the WhenWritingNull setting below leaves them
                // out of the JSON; a list with items is kept. For example, websites = [] is
                // omitted, while websites with one entry is sent.
                if (contact.children != null && contact.children?.Count == 0)
                {
                    contact.children = null;
                }
                if (contact.businessPhones != null && contact.businessPhones?.Count == 0)
                {
                    contact.businessPhones = null;
                }
                if (contact.websites != null && contact.websites?.Count == 0)
                {
                    contact.websites = null;
                }
                if (contact.categories != null && contact.categories?.Count == 0)
                {
                    contact.categories = null;
                }
                if (contact.imAddresses != null && contact.imAddresses?.Count == 0)
                {
                    contact.imAddresses = null;
                }
                if (contact.phones != null && contact.phones?.Count == 0)
                {
                    contact.phones = null;
                }
                if (contact.postalAddresses != null && contact.postalAddresses?.Count == 0)
                {
                    contact.postalAddresses = null;
                }

                // This check runs after the contact has been stripped, so a missing userId still
                // leaves the caller's object modified.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    error = "User ID is missing.";
                    m_objLogger?.WriteLog($"[ERROR] UploadMapiContact failed. Reason: {error}", 998, "UploadContact");
                    return;
                }
                // Built on BaseUrl, so the relative endpoint below resolves under the beta
                // version.
                using var client = new RestClient(BaseUrl);
                // Serialized once, outside the retry delegate, so every attempt posts the same
                // body; System.Text.Json is used here, so its attributes and naming, not
                // Newtonsoft's, decide the property names.
                var jsonBody = System.Text.Json.JsonSerializer.Serialize(contact, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                });
                m_objLogger?.WriteLog($"[DEBUG] Contact mapped to Graph JSON. Size={jsonBody?.Length}", 1017, "UploadContact");

                // Build endpoint (create contact in specific folder if provided)
                string endpoint;
                // A whitespace-only folderId counts as missing and sends the contact to the user's
                // default contacts collection.
                if (string.IsNullOrWhiteSpace(folderId))
                {
                    endpoint = $"/users/{userId}/contacts";
                    m_objLogger?.WriteLog("[INFO] Uploading contact to default contacts folder.", 1024, "UploadContact");
                }
                else
                {
                    endpoint = $"/users/{userId}/contactFolders/{folderId}/contacts";
                    m_objLogger?.WriteLog($"[INFO] Uploading contact to folderId={folderId}", 1029, "UploadContact");
                }

                //this is for token generation in case of expired token
                var lamdaError = string.Empty;
                // The request is rebuilt inside the delegate, so each attempt gets a new token and
                // a clean header set, while the one client is shared by all attempts.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    var token = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={userId}, Error={lamdaError}", 1040, "UploadContact");
                        return new RestResponse
                        {
                            StatusCode = HttpStatusCode.Unauthorized,
                            Content = lamdaError
                        };
                    }
                    var request = new RestRequest(endpoint, Method.Post);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Content-Type", "application/json");
                    // AddStringBody sends the prepared JSON as-is instead of serializing the
                    // contact again.
                    request.AddStringBody(jsonBody, DataFormat.Json);
                    m_objLogger?.WriteLog("[INFO] Sending request to Graph API for contact upload.", 1053, "UploadContact");
                    return client.Execute(request);
                }, ref error, m_objLogger, m_CExeHandler);

                // Handle response
                if (!response.IsSuccessful)
                {
                    // The message joins status and body, e.g. "Graph API Error: BadRequest -
                    // {...}"; a token failure shows as Unauthorized with the token error as the
                    // body.
                    error = $"Graph API Error: {response.StatusCode} - {response.Content}";
                    m_objLogger?.WriteLog($"[ERROR] UploadMapiContact API failed. userId={userId}, Status={response.StatusCode}, Error={response.Content}", 1063, "UploadContact");
                    return;
                }

                m_objLogger?.WriteLog($"[INFO] Contact uploaded successfully. Parsing response.", 1067, "UploadContact");

                // The created contact is parsed only to confirm the response was readable; a null
                // result is logged but error is not set.
                var created = JsonConvert.DeserializeObject<Contact>(response.Content);
                if (created == null)
                {
                    m_objLogger?.WriteLog($"[ERROR] Deserialization failed. Response content: {response.Content}", 1074, "UploadContact");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from serialization, is reported with an "Exception
                // occurred:" prefix.
                error = $"Exception occurred: {ex.Message}";
                m_objLogger?.WriteLog($"[Exception]: in Upload Contacts {error}", 1087, "UploadContact");
            }
        }


        /// <summary>
        /// this method converts the contact to indented json without empty values
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        private string ConvertToJson(Contact contact)
        {
            // An empty string comes back only when conversion throws; an object with every
            // property pruned still yields "{}".
            string jsonbody = "";
            try
            {
                // Newtonsoft builds the tree here, so its contract settings decide the property
                // names, unlike the System.Text.Json path in UploadContact.
                var jsonForGraph = Newtonsoft.Json.Linq.JObject.FromObject(contact);

                // Remove empty values
                RemoveEmptyProperties(jsonForGraph);
                return jsonForGraph.ToString(Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception)
            {
            }
            return jsonbody;
        }
        /// <summary>
        /// Prunes the token tree in place, cleaning children before their parent is tested, so a
        /// container emptied by pruning is removed too. Example: {"a":{"b":" "},"c":[],"d":0}
        /// becomes {"d":0}: b is blank, a is then empty, c is an empty array, and 0 stays because
        /// only nulls, blank strings and empty containers are removed.
        /// </summary>
        private static void RemoveEmptyProperties(Newtonsoft.Json.Linq.JToken token)
        {
            try
            {
                // Exceptions are swallowed, so a failure partway leaves the tree partly pruned
                // with no signal to the caller.
                if (token.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                {
                    // ToList takes a snapshot because removing a property while enumerating the
                    // live children would break the enumeration.
                    foreach (var prop in token.Children<Newtonsoft.Json.Linq.JProperty>().ToList())
                    {
                        RemoveEmptyProperties(prop.Value);

                        if (prop.Value.Type == Newtonsoft.Json.Linq.JTokenType.Null ||
                            (prop.Value.Type == Newtonsoft.Json.Linq.JTokenType.String && string.IsNullOrWhiteSpace(prop.Value.ToString())) ||
                            (prop.Value.Type == Newtonsoft.Json.Linq.JTokenType.Array && !prop.Value.HasValues) ||
                            (prop.Value.Type == Newtonsoft.Json.Linq.JTokenType.Object && !prop.Value.HasValues))
                        {
                            prop.Remove();
                        }
                    }
                }
                else if (token.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                {
                    // Inside arrays, nulls, blank strings and empty objects are dropped, but an
                    // empty nested array is kept because this test has no array case.
                    foreach (var child in token.Children().ToList())
                    {
                        RemoveEmptyProperties(child);

                        if (child.Type == Newtonsoft.Json.Linq.JTokenType.Null ||
                            (child.Type == Newtonsoft.Json.Linq.JTokenType.String && string.IsNullOrWhiteSpace(child.ToString())) ||
                            (child.Type == Newtonsoft.Json.Linq.JTokenType.Object && !child.HasValues))
                        {
                            child.Remove();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// This method creates a new contact folder for the specified user.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <param name="userId"></param>
        /// <param name="displayName"></param>
        /// <param name="parentFolderId"></param>
        /// <returns></returns>
        public string CreateContactFolder(ref string errorMessage, string userId, string displayName, string parentFolderId = null)
        {
            // Returns the new folder id on success and null on every failure path, with the reason
            // in errorMessage.
            errorMessage = string.Empty;
            try
            {
                m_objLogger?.WriteLog($"[INFO] CreateContactFolder started. userId={userId}, displayName={displayName}, parentFolderId={parentFolderId}", 1180, "CreateContactFolder");

                // Validate inputs
                if (string.IsNullOrWhiteSpace(userId))
                {
                    errorMessage = "User ID is required.";
                    m_objLogger?.WriteLog($"[ERROR] CreateContactFolder failed. Reason: {errorMessage}", 1185, "CreateContactFolder");
                    return null;
                }
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    errorMessage = "Display name is required.";
                    m_objLogger?.WriteLog($"[ERROR] CreateContactFolder failed. userId={userId}, Reason: {errorMessage}", 1192, "CreateContactFolder");
                    return null;
                }

                // Build API client

                using var client = new RestClient(BaseUrl);

                // Build endpoint (root or child folder)
                RestRequest request;
                // Without parentFolderId the folder is created at the top level; with one, as a
                // child of that folder. The paths have no leading slash and resolve under BaseUrl,
                // the beta version.
                if (string.IsNullOrEmpty(parentFolderId))
                {
                    request = new RestRequest($"users/{userId}/contactFolders", Method.Post);
                }
                else
                {
                    request = new RestRequest($"users/{userId}/contactFolders/{parentFolderId}/childFolders", Method.Post);
                }

                // Headers and body
                request.AddHeader("Content-Type", "application/json");
                // The anonymous type produces a body of the form {"displayName":"..."}; it is set
                // once because the same request object is sent on every attempt.
                request.AddJsonBody(new { displayName });

                var lamdaError = string.Empty;
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    var token = m_objTokenHandler.GetToken(ref lamdaError);
                    if (!string.IsNullOrEmpty(lamdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={userId}, Error={lamdaError}", 1228, "CreateContactFolder");
                        return new RestResponse
                        {
                            StatusCode = HttpStatusCode.Unauthorized,
                            Content = lamdaError
                        };
                    }
                    // The request object is reused on each retry, so the Authorization header is
                    // replaced, not added again, with the current token.
                    request.AddOrUpdateHeader("Authorization", $"Bearer {token}");
                    m_objLogger?.WriteLog("[INFO] Sending request to Graph API for folder creation.", 1238, "CreateContactFolder");
                    return client.Execute(request);
                }, ref errorMessage, m_objLogger, m_CExeHandler);

                // Handle failure
                if (!response.IsSuccessful)
                {
                    errorMessage = $"Graph API Error: {response.StatusCode} - {response.Content}";
                    m_objLogger?.WriteLog($"[ERROR] CreateContactFolder API failed. userId={userId}, Status={response.StatusCode}, Error={response.Content}", 1248, "CreateContactFolder");
                    return null;
                }

                // Extract new folder ID
                var json = Newtonsoft.Json.Linq.JObject.Parse(response.Content);
                // A success body without an id yields an empty string, not null, so null still
                // means only failure.
                string FolderId = json["id"]?.ToString() ?? string.Empty;

                m_objLogger?.WriteLog($"[SUCCESS] Contact folder created successfully. userId={userId}, folderId={FolderId}, displayName={displayName}", 1256, "CreateContactFolder");
                return FolderId;
            }
            catch (Exception ex)
            {

                // Exceptions, including a success body that JObject.Parse rejects, return null
                // with the message; this path writes no log entry.
                errorMessage = ex.Message;
                return null;
            }
        }
    }
}
