/*
 * Obtains and caches OAuth 2.0 client-credentials access tokens for one tenant and app
 * registration from the Microsoft identity platform v2.0 token endpoint. GetToken serves Graph
 * calls. It returns the cached token while ValidateToken finds it non-empty and not yet past its
 * renewal time. Otherwise it posts the client id, secret and Graph .default scope, then stores the
 * new token with a renewal time set somewhat before the reported expiry. GetEWSToken does the same
 * for the Exchange Online scope, with its own cache fields and a larger buffer. The two caches
 * live in separate fields, so refreshing one never touches the other.
 */
using CommonAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Text.Json;

namespace MOCommunicator
{
    public class TokkenHandler
    {
        private LogGenerator m_objLogger;
        private string m_StrTenantID = "";
        private string m_StrClientID = "";
        private string m_StrSecretID = "";
        /// <summary>
        /// Starts at construction time, but m_Token starts empty, so the first ValidateToken call
        /// still fails on the empty check and forces a fetch.
        /// </summary>
        DateTime TokenRenewalDateTime = DateTime.Now;
        private string m_Token = "";

        private string m_EWSToken = string.Empty;
        /// <summary>
        /// MinValue makes any comparison with DateTime.Now treat the token as expired until a real
        /// renewal time is stored.
        /// </summary>
        private DateTime m_EWSTokenRenewalDateTime = DateTime.MinValue;

        /// <summary>
        /// The logger is optional; every use of it goes through ?.
        /// </summary>
        public TokkenHandler(string TenantId, string ClientID, string Secret, LogGenerator logger = null)
        {
            m_StrTenantID = TenantId;
            m_StrClientID = ClientID;
            m_StrSecretID = Secret;
            m_objLogger = logger;
        }
        
        /// <summary>
        /// Returns false when the cached EWS token is empty or its renewal time has passed, which
        /// makes GetEWSToken fetch a new one.
        /// </summary>
        private bool ValidateEWSToken()
        {
            if (string.IsNullOrEmpty(m_EWSToken))
            {
                m_objLogger?.WriteLog("EWS token is empty, needs refresh.", 41, "ValidateEWSToken");
                return false;
            }

            if (m_EWSTokenRenewalDateTime < DateTime.Now)
            {
                m_objLogger?.WriteLog("EWS token has expired, needs refresh.", 47, "ValidateEWSToken");
                return false;
            }

            return true;
        }

        
        private string GetEWSToken(ref string error)
        {
            try
            {
               
                if (ValidateEWSToken())
                {
                    m_objLogger?.WriteLog("EWS token is still valid, reusing cached token.", 60, "GetEWSToken");
                    return m_EWSToken;
                }

                m_objLogger?.WriteLog("Fetching new EWS token...", 64, "GetEWSToken");

               
                // The token request is a form post to the tenant-specific v2.0 endpoint; the
                // request path is empty because the full URL is the client base.
                RestClient client = new RestClient(
                    $"https://login.microsoftonline.com/{m_StrTenantID}/oauth2/v2.0/token"
                );

                RestRequest request = new RestRequest("", Method.Post);

                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("client_id", m_StrClientID, ParameterType.GetOrPost);
                request.AddParameter("client_secret", m_StrSecretID, ParameterType.GetOrPost);
                // The .default scope asks for all application permissions granted to the app on
                // Exchange Online.
                request.AddParameter("scope", "https://outlook.office365.com/.default", ParameterType.GetOrPost);
                request.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);
                // Sets the process-wide ServicePointManager protocol to TLS 1.2 before the call,
                // which also affects other ServicePointManager-based connections in the process.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                RestResponse response = client.Execute(request);

                if (!response.IsSuccessful)
                {
                    // The response body is preferred over the transport message; e.g. a 401 that
                    // carries a JSON error body returns that JSON as error.
                    error = response.Content ?? response.ErrorMessage;
                    m_objLogger?.WriteLog($"Failed to fetch EWS token: {error}", 83, "GetEWSToken");
                    return null;
                }

                JObject json = JObject.Parse(response.Content);

                // The cache field is overwritten before the check. A response without access_token
                // therefore leaves the cache empty, and the next call fetches again.
                m_EWSToken = json["access_token"]?.ToString();

                if (string.IsNullOrEmpty(m_EWSToken))
                {
                    error = "Access token not found in response.";
                    m_objLogger?.WriteLog(error, 93, "GetEWSToken");
                    return null;
                }

                // Expiry timing (with safety buffer)
                int expiresInSeconds = json["expires_in"]?.ToObject<int>() ?? 3600;

                int refreshBufferSeconds = 20 * 60; // 20 minutes safety buffer

                // Subtracts the 20-minute buffer only when the lifetime is longer. For example,
                // 3600 becomes 2400 seconds (40 minutes), while 900 stays 900 because it is not
                // above 1200.
                int actualExpiry = (expiresInSeconds > refreshBufferSeconds)
                    ? expiresInSeconds - refreshBufferSeconds
                    : expiresInSeconds;

                m_EWSTokenRenewalDateTime = DateTime.Now.AddSeconds(actualExpiry);

                m_objLogger?.WriteLog(
                    $"EWS token fetched successfully. Valid until: {m_EWSTokenRenewalDateTime}",
                    105,
                    "GetEWSToken"
                );

                return m_EWSToken;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog("Exception while fetching EWS token: " + ex.Message, 112, "GetEWSToken");
                return null;
            }
        }

        /// <summary>
        /// Returns m_Token on every path. After a failed fetch, Error is set and the returned value
        /// is whatever was cached before, which may be empty or expired, so callers must check
        /// Error as well as the token.
        /// </summary>
        public string GetToken(ref string Error)//For graph operations
        {
            try
            {
                if (ValidateToken() == true)
                    return m_Token;

                m_objLogger?.WriteLog("Requesting new token from Azure AD...", 180, "GetToken");
                

                var client = new RestClient($"https://login.microsoftonline.com/{m_StrTenantID}/oauth2/v2.0/token");
                var request = new RestRequest("", Method.Post);

                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);
                request.AddParameter("client_id", m_StrClientID, ParameterType.GetOrPost);
                request.AddParameter("client_secret", m_StrSecretID, ParameterType.GetOrPost);
                request.AddParameter("scope", "https://graph.microsoft.com/.default", ParameterType.GetOrPost);

                RestResponse response = client.Execute(request);

                if (response.IsSuccessful == true)
                {
                    // Uses System.Text.Json here. GetProperty throws when access_token or
                    // expires_in is missing, and the catch below turns that into Error.
                    JsonDocument jsonResponse = JsonDocument.Parse(response.Content);
                    m_Token = jsonResponse.RootElement.GetProperty("access_token").GetString();
                    int expiresInSeconds = jsonResponse.RootElement.GetProperty("expires_in").GetInt32();
                    // Buffer: 10 mins
                    int refreshBufferSeconds = 10 * 60;
                    // With a 10-minute buffer, 3600 seconds becomes 3000. A lifetime of exactly
                    // 600 is kept whole, because it is not greater than the buffer.
                    int actualExpiry = expiresInSeconds > refreshBufferSeconds ? expiresInSeconds - refreshBufferSeconds : expiresInSeconds;
                    TokenRenewalDateTime = DateTime.Now.AddSeconds(actualExpiry);
                }
                else if (response.ErrorMessage != null)
                {
                    // Here the transport error message takes precedence, and the response body is
                    // used only when no message exists.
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
        /// Returns false when the Graph token is empty or past its renewal time, and true
        /// otherwise. Only the expiry case is logged.
        /// </summary>
        private bool ValidateToken()
        {
            bool bResult = true;
            try
            {
              
                if (string.IsNullOrEmpty(m_Token) == true)
                {
                    return false;
                }
                if (TokenRenewalDateTime < DateTime.Now)
                {

                    m_objLogger?.WriteLog(" Token is expire in validation", 232, "ValidateToken");
                    return false;
                }

            }
            catch (Exception ex)
            {

            }

            return bResult;
        }
    }
}
