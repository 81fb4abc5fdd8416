/*
 * Creates and lists directory users through Microsoft Graph v1.0 using RestSharp. The caller
 * supplies the access token; nothing here fetches one. GraphUserModel serves both as the request
 * body for CreateUser and as the result row for GetUsers, and PasswordProfileModel is nested
 * inside it for the create payload. Each HTTP call is wrapped in a lambda and handed to
 * RetryHelper.ExecuteWithRetry together with the ref error, the logger and the execution handler
 * fields.
 */
using CommonAPI;
using LocalOprations;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MOCommunicator
{
    /// <summary>
    /// Property names are PascalCase. CreateUser's camelCase resolver turns them into Graph's
    /// names, e.g. UserPrincipalName becomes userPrincipalName.
    /// </summary>
    public class GraphUserModel
    {
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public string? GivenName { get; set; }
        public string? Surname { get; set; }
        public string MailNickname { get; set; }
        public string? UserPrincipalName { get; set; }
        public string? Mail { get; set; } // Maps to 'email'
        public string? MobilePhone { get; set; }
        public string? JobTitle { get; set; }
        public string? Department { get; set; }
        public string? OfficeLocation { get; set; }
        public bool? AccountEnabled { get; set; }
        /// <summary>
        /// Because CreateUser ignores nulls, the passwordProfile object is sent only when this is
        /// set.
        /// </summary>
        public PasswordProfileModel? PasswordProfile { get; set; }
    }

    public class GroupDetail
    {
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
    }

    public class PasswordProfileModel
    {
        /// <summary>
        /// Being a plain bool, it is always serialized when PasswordProfile is present, as false
        /// unless set.
        /// </summary>
        public bool ForceChangePasswordNextSignIn { get; set; }
        public string? Password { get; set; }
    }

    public class UserOperations
    {



        private LogGenerator m_objLogger;

        private CExecutionHandlerForBackend m_CExeHandler;
        private readonly string _baseUrl = "https://graph.microsoft.com/v1.0";
      




        /// <summary>
        /// Leaves m_objLogger and m_CExeHandler at null; both are passed to
        /// RetryHelper.ExecuteWithRetry as they are.
        /// </summary>
        public UserOperations() { }

      

        /// <summary>
        /// Returns the new user's id from the response, or null if the body has no id. Any failure
        /// is thrown, not returned through error.
        /// </summary>
        public string CreateUser(GraphUserModel model, string accessToken, ref string error)
        {
            try
            {

                RestClient client = new RestClient(_baseUrl);
                RestRequest request = new RestRequest("/users", Method.Post);
                request.AddHeader("Authorization", "Bearer " + accessToken);
                request.AddHeader("Content-Type", "application/json");


                // Null properties are left out of the payload and names are camel-cased, so an
                // unset Department never appears in the body.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new CamelCasePropertyNamesContractResolver()

                };


                string json = JsonConvert.SerializeObject(model, settings);
                request.AddStringBody(json, DataFormat.Json);
               
                RestResponse response = RetryHelper.ExecuteWithRetry(() => { return client.Execute(request); }, ref error, m_objLogger, m_CExeHandler);
                // A non-success response is thrown with its body. The catch below then rewraps it,
                // giving "User creation failed: " followed by the body.
                if (!response.IsSuccessful) throw new Exception(response.Content);

                var jObj = JObject.Parse(response.Content);
                return jObj["id"]?.ToString();
            }
            catch (Exception ex)
            {

                throw new Exception("User creation failed: " + ex.Message);
            }
        }


        public List<GraphUserModel> GetUsers(string accessToken, ref string error)
        {


            var list = new List<GraphUserModel>();

            try
            {
                RestClient client = new RestClient(_baseUrl);

                // Starts as a path relative to _baseUrl; later pages reuse the same client with
                // the stripped nextLink.
                string nextLink = "/users";

                while (!string.IsNullOrEmpty(nextLink))
                {
                    // A new request is built on each pass because each page has a different
                    // resource path.
                    RestRequest request = new RestRequest(nextLink, Method.Get);
                    request.AddHeader("Authorization", "Bearer " + accessToken);

                    RestResponse response = RetryHelper.ExecuteWithRetry(() => { return client.Execute(request); }, ref error, m_objLogger, m_CExeHandler);

                    if (!response.IsSuccessful)
                    {
                        // Items from pages already read are kept in the returned list.
                        error = response.Content;
                        return list;
                    }

                    var jObj = JObject.Parse(response.Content);
                    var valueArray = jObj["value"] as JArray;

                    if (valueArray != null)
                    {
                        foreach (var u in valueArray)
                        {
                            try
                            {
                                // Only these fields are read from each user, so MailNickname and
                                // PasswordProfile stay null in the results.
                                var user = new GraphUserModel
                                {
                                    Id = u["id"]?.ToString(),
                                    DisplayName = u["displayName"]?.ToString(),
                                    GivenName = u["givenName"]?.ToString(),
                                    Surname = u["surname"]?.ToString(),
                                    UserPrincipalName = u["userPrincipalName"]?.ToString(),
                                    Mail = u["mail"]?.ToString(),
                                    MobilePhone = u["mobilePhone"]?.ToString(),
                                    JobTitle = u["jobTitle"]?.ToString(),
                                    Department = u["department"]?.ToString(),
                                    OfficeLocation = u["officeLocation"]?.ToString(),
                                    AccountEnabled = u["accountEnabled"]?.ToObject<bool?>()
                                };

                                list.Add(user);
                            }
                            catch (Exception ex)
                            {
                                // A user that fails to map is logged and skipped, while the rest
                                // of the page continues.
                                m_objLogger.WriteLog("Error parsing user data: " + ex.Message, 157, "GetUsers");
                            }
                        }
                    }

                    var nextLinkToken = jObj["@odata.nextLink"]?.ToString();
                    if (!string.IsNullOrEmpty(nextLinkToken))
                    {
                        nextLink = nextLinkToken.Replace(_baseUrl, "");
                    }
                    else
                    {
                        nextLink = null; // no more pages
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return list;


        }



    }
   
}
