/*
 * Obtains OAuth access tokens for the tenant with the client-credentials grant, one for EWS and
 * one for Microsoft Graph, and caches each with its own renewal time. GetExchangeService builds on
 * the EWS token and keeps a single ExchangeService. It hands back that same instance while its
 * token is unchanged and unexpired, so impersonation one caller sets on it carries over to the
 * next. GetToken serves Graph callers separately from the EWS path. Each token is renewed early by
 * subtracting a buffer from the lifetime the server reports.
 */
using CommonAPI;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Text.Json;

namespace MOCommunicator
{
    public class TokkenHandler
    {
        LogGenerator m_objLogger ;
        private string m_StrTenantID = "";
        private string m_StrClientID = "";
        private string m_StrSecretID = "";

        /// <summary>
        /// m_ExchangeServiceToken records which token m_ExchangeService was built with, so a
        /// refreshed token leads to a new service instance.
        /// </summary>
        ExchangeService m_ExchangeService;
        private string m_ExchangeServiceToken = string.Empty;
        /// <summary>
        /// This starts at construction time, but ValidateToken first rejects an empty m_Token, so
        /// the first GetToken call still fetches a token.
        /// </summary>
        private DateTime TokenRenewalDateTime = DateTime.Now;
        private string m_Token = "";
        private string m_EWSToken = string.Empty;
        /// <summary>
        /// MinValue makes any EWS token count as expired until GetEWSToken sets a real renewal
        /// time.
        /// </summary>
        private DateTime m_EWSTokenRenewalDateTime = DateTime.MinValue;

        public TokkenHandler(string TenantId, string ClientID, string Secret, LogGenerator logger = null)
        {
            m_StrTenantID = TenantId;
            m_StrClientID = ClientID;
            m_StrSecretID = Secret;
            m_objLogger = logger;
        }

        // EWS token handling

        private bool ValidateEWSToken()
        {
            // Returns false when no token is cached or once the renewal time has passed. That time
            // already includes the early-renewal buffer, so a token that passes here still has
            // lifetime left at the server.
            if (string.IsNullOrEmpty(m_EWSToken))
            {
                m_objLogger?.WriteLog("EWS token is empty, needs refresh.");
                return false;
            }
            if (m_EWSTokenRenewalDateTime < DateTime.Now)
            {
                m_objLogger?.WriteLog("EWS token has expired, needs refresh.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the cached EWS token while it is valid, otherwise requests a new one. On failure
        /// it returns null with error set; after a response without access_token, the cache is left
        /// empty.
        /// </summary>
        private string GetEWSToken(ref string error)
        {
            try
            {
                // Reuse existing EWS token if still valid
                if (ValidateEWSToken())
                {
                    m_objLogger?.WriteLog("EWS token is still valid, reusing cached token.");
                    return m_EWSToken;
                }

                m_objLogger?.WriteLog("Fetching new EWS token...");

                var client = new RestClient($"{ServiceUrls.Login}/{m_StrTenantID}/oauth2/v2.0/token");
                var request = new RestRequest("", Method.Post);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

                request.AddParameter("client_id", m_StrClientID);
                request.AddParameter("client_secret", m_StrSecretID);
                request.AddParameter("scope", "https://outlook.office365.com/.default"); // EWS permission
                request.AddParameter("grant_type", "client_credentials");

                // Sets TLS 1.2 for the whole process through the static ServicePointManager before
                // the request is sent.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var response = client.Execute(request);

                if (!response.IsSuccessful)
                {
                    // The response body is used first as the error text, since an OAuth token
                    // endpoint puts its error details there; ErrorMessage covers failures that
                    // produced no body.
                    error = response.Content ?? response.ErrorMessage;
                    m_objLogger?.WriteLog("Failed to fetch EWS token: " + error);
                    return null;
                }

                var json = JObject.Parse(response.Content);
                m_EWSToken = json["access_token"]?.ToString();

                if (string.IsNullOrEmpty(m_EWSToken))
                {
                    error = "Access token not found in response.";
                    m_objLogger?.WriteLog(error);
                    return null;
                }

                // With expires_in of 3600, the renewal time is set 2400 seconds ahead, 20 minutes
                // early. A lifetime of 1200 seconds or less is used unshortened, and a missing
                // value counts as 3600.
                int expiresIn = json["expires_in"]?.ToObject<int>() ?? 3600;
                int buffer = 20 * 60; // 20 minutes buffer
                int safeExpiry = expiresIn > buffer ? expiresIn - buffer : expiresIn;
                m_EWSTokenRenewalDateTime = DateTime.Now.AddSeconds(safeExpiry);

                m_objLogger?.WriteLog($"EWS token fetched successfully. Valid until: {m_EWSTokenRenewalDateTime}");
                return m_EWSToken;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog("Exception while fetching EWS token: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Returns the cached service or a new one built on the current EWS token. Returns null
        /// with error set when no token can be obtained or an exception occurs.
        /// </summary>
        public ExchangeService GetExchangeService(ref string error)
        {
            try
            {
               
                m_objLogger?.WriteLog("Getting Exchange Service from EWS...");
                error = string.Empty;

                string token = GetEWSToken(ref error);
                if (string.IsNullOrEmpty(token))
                {
                    m_objLogger?.WriteLog("Cannot create ExchangeService, token is empty. Error: " + error);
                    return null;
                }

                // Reuse ExchangeService if valid
                if (m_ExchangeService != null && token == m_ExchangeServiceToken && ValidateEWSToken())
                {
                    m_objLogger?.WriteLog("Reusing existing ExchangeService instance.");
                    return m_ExchangeService;
                }

                // A token that differs from the one the cached service holds means GetEWSToken
                // fetched a new one, so the service is rebuilt with fresh credentials.
                m_objLogger?.WriteLog("Creating new ExchangeService instance...");

                // The request schema version is fixed at Exchange2013_SP1, and the endpoint is the
                // EWS path under ServiceUrls.Outlook.
                m_ExchangeService = new ExchangeService(ExchangeVersion.Exchange2013_SP1);
                m_ExchangeService.Url = new Uri(ServiceUrls.Outlook + "/EWS/Exchange.asmx");
                m_ExchangeService.Credentials = new OAuthCredentials(token);
                m_ExchangeServiceToken = token;

                m_objLogger?.WriteLog("ExchangeService created successfully.");
                return m_ExchangeService;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog("Exception in GetExchangeService: " + ex.Message);
                return null;
            }
        }

        // Graph token methods

        public string GetToken(ref string Error)
        {
            // Returns the cached Graph token while it is valid, otherwise fetches one with the
            // Graph scope. On failure, Error gets the transport message or the response body, and
            // the method still returns m_Token as cached before, which may be expired or empty.
            try
            {
                if (ValidateToken())
                {
                    return m_Token;
                }

                m_objLogger?.WriteLog("Requesting new token from Azure AD...");

                string scope = "https://graph.microsoft.com/.default";
                var client = new RestClient($"{ServiceUrls.Login}/{m_StrTenantID}/oauth2/v2.0/token");
                var request = new RestRequest("", Method.Post);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

                request.AddParameter("grant_type", "client_credentials");
                request.AddParameter("client_id", m_StrClientID);
                request.AddParameter("client_secret", m_StrSecretID);
                request.AddParameter("scope", scope);

                var response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    using var tokenObj = JsonDocument.Parse(response.Content);
                    m_Token = tokenObj.RootElement.GetProperty("access_token").GetString();

                    // With expires_in of 3600, renewal comes at 3000 seconds, 10 minutes early,
                    // and lifetimes of 600 seconds or less are used in full. GetProperty throws
                    // when a field is missing, and the catch reports that through Error.
                    int expiresIn = tokenObj.RootElement.GetProperty("expires_in").GetInt32();
                    int fallbackBufferSeconds = 10 * 60;
                    int safeExpiresIn = expiresIn > fallbackBufferSeconds ? expiresIn - fallbackBufferSeconds : expiresIn;
                    TokenRenewalDateTime = DateTime.Now.AddSeconds(safeExpiresIn);
                }
                else if (response.ErrorMessage != null)
                {
                    Error = response.ErrorMessage;
                }
                else
                {
                    Error = response.Content;
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
            return m_Token;
        }

        /// <summary>
        /// Applies the same empty and expiry checks as ValidateEWSToken, for the Graph token.
        /// </summary>
        private bool ValidateToken()
        {
            bool istrueresult = true;
            try
            {
                if (string.IsNullOrEmpty(m_Token))
                    return false;

                if (TokenRenewalDateTime < DateTime.Now)
                {
                    m_objLogger?.WriteLog(" Token is expire in validation");
                    return false;
                }
            }
            catch (Exception ex)
            {
            }

            return istrueresult;
        }
    }
}
