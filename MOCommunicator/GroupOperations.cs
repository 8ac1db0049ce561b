/*
 * Lists the groups returned by the Graph v1.0 groups endpoint, page by page, keeping only each
 * group's id and display name. The caller supplies the access token, which is sent unchanged on
 * every page and attempt, so it is never renewed here. A failed page or an exception ends the loop
 * and returns the groups collected so far, with the reason in error.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;

namespace MOCommunicator
{
    public class GroupOperations
    {
        private readonly string _baseUrl = CommonAPI.ServiceUrls.Graph + "/v1.0";
        private readonly CommonAPI.LogGenerator m_objLogger;
        private readonly LocalOprations.CExecutionHandlerForBackend m_CExeHandler;
        public GroupOperations(CommonAPI.LogGenerator logger)
        {
            m_objLogger = logger;
        }

        public List<GroupDetail> GetGroups(string accessToken, ref string error)
        {
            var groups = new List<GroupDetail>();
            try
            {
                // One client serves all pages; each page is a new request against it.
                var client = new RestClient(_baseUrl);
                string requestUrl = "/groups";
                while (!string.IsNullOrEmpty(requestUrl))
                {
                    var request = new RestRequest(requestUrl);
                    request.AddHeader("Authorization", $"Bearer {accessToken}");
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        return client.Execute(request);
                    }, ref error, m_objLogger, m_CExeHandler);

                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        return groups;
                    }
                    var json = Newtonsoft.Json.Linq.JObject.Parse(response.Content);
                    var groupArray = json["value"] as Newtonsoft.Json.Linq.JArray;
                    if (groupArray != null)
                    {
                        foreach (var item in groupArray)
                        {
                            // A group that fails to map is logged and skipped; the rest of the
                            // page still loads.
                            try
                            {
                                var group = new GroupDetail()
                                {
                                    Id = item["id"]?.ToString(),
                                    DisplayName = item["displayName"]?.ToString(),
                                };
                                groups.Add(group);
                            }
                            catch (Exception ex)
                            {
                                m_objLogger.WriteLog("Error parsing user data: " + ex.Message, 69, "GetGroups");
                            }
                        }

                    }
                    var nextLink = json["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextLink))
                    {
                        // Example: a nextLink of {Graph}/v1.0/groups?$skiptoken=X becomes
                        // /groups?$skiptoken=X, which resolves against _baseUrl; a link without
                        // that prefix is left unchanged by Replace.
                        requestUrl = nextLink.Replace(CommonAPI.ServiceUrls.Graph + "/v1.0", "");
                    }
                    else
                    {
                        requestUrl = null;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return groups;
        }
    }
}
