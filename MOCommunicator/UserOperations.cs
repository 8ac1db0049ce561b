/*
 * Creates and lists directory users through the Graph REST API with RestSharp, and every HTTP call
 * goes through RetryHelper.ExecuteWithRetry with up to 3 retries and a 10-second default delay.
 * CreateUser turns a GraphUserModel into camelCase JSON, posts it and returns the new user's id.
 * GetUsers follows the @odata.nextLink pages and maps each entry into a GraphUserModel. The logger
 * and m_CExeHandler fields are handed to the retry helper on each call. CreateUser reports failure
 * by throwing, while GetUsers reports it through the error reference and returns whatever it has
 * collected.
 */
using CommonAPI;
using MOCommunicator;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace MOCommunicator
{
    public class UserOperations
    {
        private readonly string _baseUrl = ServiceUrls.Graph + "/v1.0";
        private LocalOprations.CExecutionHandlerForBackend m_CExeHandler;
        private LogGenerator m_objLogger;

        public UserOperations(LogGenerator logger)
        {
            m_objLogger = logger;
        }

        public string CreateUser(GraphUserModel model, string accessToken, ref string error)
        {
            try
            {
                // The using declaration disposes the client when the method ends, after the
                // retried calls have finished.
                using var client = new RestClient(_baseUrl);
                var request = new RestRequest("/users", Method.Post);

                request.AddHeader("Authorization", $"Bearer {accessToken}");
                request.AddHeader("Content-Type", "application/json");

                // Option: Ignore null fields
                var jsonSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore, // skip nulls
                    ContractResolver = new CamelCasePropertyNamesContractResolver() // ensures camelCase
                };

                // With these settings, unset model properties are left out of the body rather than
                // sent as null, and property names go out in camelCase.
                string json = JsonConvert.SerializeObject(model, jsonSettings);

                request.AddStringBody(json, DataFormat.Json);

                // The lambda sends the same request object on each attempt, and the helper may
                // write into error while it retries.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    return client.Execute(request);
                }, ref error, m_objLogger, m_CExeHandler, maxRetries: 3, defaultDelayMilliseconds: 10000);

                // On a non-success status the response body becomes the exception message, which
                // the catch below prefixes. The caller therefore sees the service's own error
                // text.
                if (!response.IsSuccessful)
                    throw new Exception(response.Content);

                // Returns null if the response body has no "id" property.
                return JObject.Parse(response.Content)["id"]?.ToString();
            }
            catch (Exception ex)
            {
                // Parse errors from the line above are wrapped here too. Only their message
                // carries over.
                throw new Exception("User creation failed: " + ex.Message);
            }
        }


        public List<GraphUserModel> GetUsers(string accessToken, ref string error)
        {
            var userList = new List<GraphUserModel>();

            try
            {
                var client = new RestClient(ServiceUrls.Graph + "/v1.0");
                string url = "/users";

                // The first pass reads "/users", and each later pass reads the relative next-page
                // path set at the bottom of the loop.
                while (!string.IsNullOrEmpty(url))
                {
                    var request = new RestRequest(url, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {accessToken}");

                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        return client.Execute(request);
                    }, ref error, m_objLogger, m_CExeHandler, maxRetries: 3, defaultDelayMilliseconds: 10000);

                    // A failed page ends the read early, so the caller gets the users from earlier
                    // pages together with the error text.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        return userList;
                    }

                    var json = JObject.Parse(response.Content);
                    var users = json["value"] as JArray;

                    if (users != null)
                    {
                        foreach (var user in users)
                        {
                            // A malformed entry, such as an accountEnabled that cannot convert to
                            // bool, is logged and skipped without stopping the rest of the page.
                            try
                            {
                                var userModel = new GraphUserModel
                                {
                                    Id = user["id"]?.ToString(),
                                    DisplayName = user["displayName"]?.ToString(),
                                    GivenName = user["givenName"]?.ToString(),
                                    Surname = user["surname"]?.ToString(),
                                    UserPrincipalName = user["userPrincipalName"]?.ToString(),
                                    Mail = user["mail"]?.ToString(),
                                    MobilePhone = user["mobilePhone"]?.ToString(),
                                    JobTitle = user["jobTitle"]?.ToString(),
                                    Department = user["department"]?.ToString(),
                                    OfficeLocation = user["officeLocation"]?.ToString(),
                                    AccountEnabled = user["accountEnabled"]?.ToObject<bool?>()
                                };

                                userList.Add(userModel);
                            }
                            catch (Exception exUser)
                            {
                                m_objLogger.WriteLog("Error parsing user data: " + exUser.Message, 152, "GetUsers");
                            }
                        }
                    }


                    // Handle pagination
                    var nextLink = json["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextLink))
                    {
                        // The base is removed so the link resolves against the client's base URL.
                        // For example, ServiceUrls.Graph + "/v1.0/users?$skiptoken=abc" becomes
                        // "/users?$skiptoken=abc".
                        url = nextLink.Replace(ServiceUrls.Graph + "/v1.0", ""); // make it relative
                    }
                    else
                    {
                        url = null;
                    }
                }
            }

            catch (Exception ex)
            {
                // Any exception, including a JSON parse failure, is reported through error, and
                // the users gathered before it are still returned.
                error = ex.Message;
            }

            return userList;
        }





    }
}
