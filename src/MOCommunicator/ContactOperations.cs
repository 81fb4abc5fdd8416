/*
 * Wraps Microsoft Graph contact calls for one mailbox user. It can list contact folders, list
 * contacts page by page, create a contact and create a contact folder. Every network call goes
 * through RetryHelper.ExecuteWithRetry with a delegate that first asks the shared TokkenHandler
 * for a bearer token. A token error becomes a synthetic 401 response, so token failures and HTTP
 * failures reach the same failure branch. The list methods follow the next-page link until it is
 * empty and return what they have gathered even on failure. All methods report problems through a
 * ref error string rather than by throwing.
 */
namespace MOCommunicator
{
    using CommonAPI;
    using LocalOprations;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RestSharp;
    using System.Net;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Holds the token handler, logger and execution handler given at construction and shares them
    /// across every call. It keeps no per-call state, so each method builds its own clients and
    /// requests.
    /// </summary>
    public class ContactOprations
    {
        /// <summary>
        /// Base address for the calls that use relative resource paths, UploadContact and
        /// CreateContactFolder. The listing methods build full absolute URLs themselves and pick
        /// v1.0 or beta independently of this value.
        /// </summary>
        private const string BaseUrl = "https://graph.microsoft.com/beta";
        /// <summary>
        /// Optional logger. Most writes go through ?., so a null logger mostly just silences
        /// logging.
        /// </summary>
        private LogGenerator? m_objLogger = null;
        private CExecutionHandlerForBackend? m_CExeHandler = null;
        /// <summary>
        /// Used without a null check, so it must be supplied. A token is requested inside each
        /// request delegate rather than once per method.
        /// </summary>
        private TokkenHandler m_objTokenHandler;

        /// <summary>
        /// Stores the three collaborators as given, with no validation.
        /// </summary>
        public ContactOprations(TokkenHandler objTokenHandler,LogGenerator objLogger, CExecutionHandlerForBackend CExeHandle)
        {
            m_objLogger = objLogger;
            m_CExeHandler = CExeHandle;
            m_objTokenHandler = objTokenHandler;
        }

        /// <summary>
        /// Returns the top-level contact folders of userId, or the direct child folders of
        /// folderId, across all pages; the list is never null. Unlike the contact methods, error is
        /// not cleared on entry, so a value the caller passed in survives unless a failure
        /// overwrites it.
        /// </summary>
        public List<GraphContactFolder> GetContactFolders(ref string error, string userId, string folderId = null)
        {
            List<GraphContactFolder> folders = new List<GraphContactFolder>();
            try
            {
                m_objLogger?.WriteLog("[INFO] GetContactFolders started. userId=" + userId + ", folderId=" + folderId);

                string url;

                // An empty or null folderId selects the mailbox's top-level folders with a page
                // size of 50. Otherwise the child folders of that folder are listed with a page
                // size of 999. Both use the v1.0 endpoint.
                if (string.IsNullOrEmpty(folderId))
                {
                    url = $"https://graph.microsoft.com/v1.0/users/" + userId + "/contactFolders?$top=50";
                    m_objLogger?.WriteLog("[INFO] Fetching root contact folders.");
                }
                else
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{userId}/contactFolders/{folderId}/childFolders?$top=999";
                    m_objLogger?.WriteLog("[INFO] Fetching child folders for folderId=" + folderId);
                }

                int pageCount = 0;

                // Each pass fetches one page and replaces url with the page's next link. The loop
                // ends when that link is null or empty, or when the body cannot be deserialized
                // into a result.
                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing folder page {pageCount}. URL={url}");

                    string lambdaError = string.Empty;
                    // The token is fetched inside the delegate, so every time the retry helper
                    // runs it, the handler is asked again instead of reusing one captured token.
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var lambdaToken = m_objTokenHandler.GetToken(ref lambdaError);
                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token error. userId=" + userId + ", Error=" + lambdaError);
                            // A token failure is returned as a 401 response carrying the token
                            // error as content. IsSuccessful is then false, and the failure branch
                            // below copies that text into error.
                            return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lambdaError };
                        }

                        var client = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", "Bearer " + lambdaToken);
                        return client.ExecuteGet(request);
                    }, ref error, m_objLogger, m_CExeHandler);

                    // Failing on a later page keeps the earlier pages. For example, if page 3
                    // fails after 100 folders were gathered, the caller receives those 100 folders
                    // plus the error text.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactFolders API failed. Status={response.StatusCode}, Error={response.Content}");
                        return folders;
                    }

                    // An empty body deserializes to null. result?.NextLink then yields null and
                    // the loop stops after this page.
                    var result = JsonConvert.DeserializeObject<GraphContactFolderResponse>(response.Content);

                    if (result?.value != null && result.value.Count > 0)
                    {
                        folders.AddRange(result.value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {result.value.Count} folders. Total={folders.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No folders found in this page.");
                    }

                    if (!string.IsNullOrEmpty(result?.NextLink))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next folder page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more folder pages.");
                    }
                    // Assigning the next link here is what advances the pagination; the log lines
                    // above only report it.
                    url = result?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactFolders completed. Total folders={folders.Count}, userId={userId}");
                return folders;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactFolders failed. userId={userId}, Error={ex}");
                return folders;
            }
        }

        /// <summary>
        /// Lists every contact of userId, from the default contacts collection or from one folder,
        /// using the beta endpoint. The error is cleared first, and partial results are returned on
        /// failure.
        /// </summary>
        public List<Contact> GetContactItemsList(ref string error, string userId, string folderId = null)
        {
            error = string.Empty;
            List<Contact> allContacts = new List<Contact>();

            // Asks for 100 contacts per page with all properties. For example, 230 contacts would
            // take three passes of 100, 100 and 30, with the third response carrying no next link.
            string query = "$top=100&$select=*";

            try
            {
                m_objLogger?.WriteLog("[INFO] GetContactItemsList started. userId=" + userId + ", folderId=" + folderId);

                string url;

                if (string.IsNullOrEmpty(folderId))
                {
                    url = "https://graph.microsoft.com/beta/users/" + userId + "/contacts?" + query;
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from root folder.");
                }
                else
                {
                    url = $"https://graph.microsoft.com/beta/users/{userId}/contactFolders/{folderId}/contacts?{query}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from folderId=" + folderId);
                }

                int pageCount = 0;

                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing contact page {pageCount}. URL={url}");

                    string lambdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var lambdaToken = m_objTokenHandler.GetToken(ref lambdaError);
                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token error. userId=" + userId + ", Error=" + lambdaError);
                            return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lambdaError };
                        }

                        var client = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", "Bearer " + lambdaToken);
                        return client.ExecuteGet(request);
                    },ref error, m_objLogger, m_CExeHandler );


                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactItemsList API failed. Status={response.StatusCode}, Error={response.Content}");
                        return allContacts;
                    }

                    var result = JsonConvert.DeserializeObject<GraphContactsResponse>(response.Content);

                    if (result?.Value != null && result.Value.Count > 0)
                    {
                        for (int i = 0; i < result.Value.Count; i++)
                        {
                            try
                            {
                                allContacts.Add(result.Value[i]);
                            }
                            catch (Exception)
                            {                             
                            }
                        }                           
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No contacts found in this page.");
                    }

                    // A missing next link, or a null result, ends the loop after the current page.
                    url = result?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactItemsList completed. Total contacts={allContacts.Count}, userId={userId}");
                return allContacts;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}");
                return allContacts;
            }
        }

        /// <summary>
        /// Same paging walk and failure handling as GetContactItemsList, but against the v1.0
        /// endpoint, logging the running total per page. Its log lines still carry the
        /// GetContactItemsList name, so both methods look alike in the log.
        /// </summary>
        public List<Contact> GetContactItemsListInResponse(ref string error, string userId, string folderId = null)
        {
            error = string.Empty;
            List<Contact> allContacts = new List<Contact>();

            string query = "$top=100&$select=*";

            try
            {
                m_objLogger?.WriteLog("[INFO] GetContactItemsList started. userId=" + userId + ", folderId=" + folderId);

                string url;

                if (string.IsNullOrEmpty(folderId))
                {
                    // v1.0 paths mirror the beta ones: the default contacts collection when
                    // folderId is empty, otherwise that folder's contacts.
                    url = $"https://graph.microsoft.com/v1.0/users/" + userId + "/contacts?" + query;
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from root folder.");
                }
                else
                {
                     url = $"https://graph.microsoft.com/v1.0/users/{userId}/contactFolders/{folderId}/contacts?{query}";
                    m_objLogger?.WriteLog("[INFO] Fetching contacts from folderId=" + folderId);
                }

                int pageCount = 0;

                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;
                    m_objLogger?.WriteLog($"[DEBUG] Processing contact page {pageCount}. URL={url}");

                    string lambdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        var lambdaToken = m_objTokenHandler.GetToken(ref lambdaError);
                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token error. userId=" + userId + ", Error=" + lambdaError);
                            return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lambdaError };
                        }

                        var client = new RestClient(url);
                        var request = new RestRequest();
                        request.AddHeader("Authorization", "Bearer " + lambdaToken);
                        return client.ExecuteGet(request);
                    }, ref error, m_objLogger, m_CExeHandler);


                    if (!response.IsSuccessful)
                    {
                        error = response.Content;
                        m_objLogger?.WriteLog($"[ERROR] GetContactItemsList API failed. Status={response.StatusCode}, Error={response.Content}");
                        return allContacts;
                    }

                    var result = JsonConvert.DeserializeObject<GraphContactsResponse>(response.Content);

                    if (result?.Value != null && result.Value.Count > 0)
                    {
                        allContacts.AddRange(result.Value);
                        m_objLogger?.WriteLog($"[INFO] Fetched {result.Value.Count} contacts. Total={allContacts.Count}");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[DEBUG] No contacts found in this page.");
                    }

                    if (!string.IsNullOrEmpty(result?.NextLink))
                    {
                        m_objLogger?.WriteLog("[DEBUG] Moving to next contact page.");
                    }
                    else
                    {
                        m_objLogger?.WriteLog("[INFO] No more contact pages.");
                    }

                    url = result?.NextLink;
                }

                m_objLogger?.WriteLog($"[SUCCESS] GetContactItemsList completed. Total contacts={allContacts.Count}, userId={userId}");
                return allContacts;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] GetContactItemsList failed. userId={userId}, Error={ex}");
                return allContacts;
            }
        }

        /// <summary>
        /// Posts one contact to the user's default contacts collection, or to folderId when given.
        /// It changes the caller's Contact object in place before sending, so that object has lost
        /// its Id and several other fields afterwards. Nothing is returned. The created contact's
        /// Id only appears in the log, and failures are reported through error.
        /// </summary>
        public void UploadContact(Contact contact, string userId, string folderId, ref string error)
        {
            try
            {
                m_objLogger?.WriteLog($"[INFO] UploadMapiContact started. userId={userId}, folderId={folderId}");

                // A null contact is rejected before any field is touched or any request is made.
                if (contact == null)
                {
                    error = "MapiContact is null.";
                    m_objLogger?.WriteLog($"[ERROR] UploadMapiContact failed. Reason: {error}, userId={userId}");
                    return;
                }

                // Graph API payload must not include read-only or conflicting fields on create
                contact.Id = null;
                if (contact.createdDateTime != null)
                    contact.createdDateTime = null;

                if (contact.ODataEtag != null)
                    contact.ODataEtag = null;

                if (contact.parentFolderId != null)
                    contact.parentFolderId = null;

                if (contact.lastModifiedDateTime != null)
                    contact.lastModifiedDateTime = null;

                if (contact.changeKey != null)
                    contact.changeKey = null;

                // initials is cleared along with the server-managed fields, so any value the
                // source carried is not sent.
                if (contact.initials != null)
                    contact.initials = null;

                // Clean up empty lists so graph doesn't attempt to create multiple empty ones
                if (contact.children != null && contact.children.Count == 0)
                    contact.children = null;
                // Empty lists become null so the WhenWritingNull option below omits them from the
                // body entirely. Null lists and non-empty lists are sent unchanged.
                if (contact.businessPhones != null && contact.businessPhones.Count == 0)
                    contact.businessPhones = null;
                if (contact.websites != null && contact.websites.Count == 0)
                    contact.websites = null;
                if (contact.categories != null && contact.categories.Count == 0)
                    contact.categories = null;
                if (contact.imAddresses != null && contact.imAddresses.Count == 0)
                    contact.imAddresses = null;
                if (contact.phones != null && contact.phones.Count == 0)
                    contact.phones = null;
                if (contact.postalAddresses != null && contact.postalAddresses.Count == 0)
                    contact.postalAddresses = null;

                // This check runs after the contact has already been stripped, so a missing user
                // ID still leaves the caller's object changed.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    error = "User ID is missing.";
                    m_objLogger?.WriteLog($"[ERROR] UploadMapiContact failed. Reason: {error}");
                    return;
                }

                // Initialize base client (base URL only)
                var client = new RestClient(BaseUrl);

                // Serialize the C# model
                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };

                // The body is written with System.Text.Json, where every null property is dropped;
                // WriteIndented only affects size and logging. The response is read later with
                // Newtonsoft.Json, so the Contact model is handled by both serializers.
                string jsonBody = System.Text.Json.JsonSerializer.Serialize(contact, jsonOptions);
                m_objLogger?.WriteLog($"[DEBUG] Contact mapped to Graph JSON. Size={jsonBody?.Length}");

                // Determine the correct endpoint
                string url = string.IsNullOrWhiteSpace(folderId)
                              ? $"/users/{userId}/contacts"
                              : $"/users/{userId}/contactFolders/{folderId}/contacts";

                string lambdaError = string.Empty;

                // The request is rebuilt inside the delegate on every run with the current token,
                // while the client created above is reused.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    // 1. Get the token
                    string currentToken = m_objTokenHandler.GetToken(ref lambdaError);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={userId}, Error={lambdaError}");
                        return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lambdaError };
                    }

                    // 2. Build the request
                    var request = new RestRequest(url, Method.Post);
                    request.AddHeader("Authorization", $"Bearer {currentToken}");
                    request.AddHeader("Content-Type", "application/json");
                    request.AddStringBody(jsonBody, DataFormat.Json);

                    m_objLogger?.WriteLog($"[INFO] Sending request to Graph API for contact upload.");

                    // 3. Execute using the client defined in the outer scope
                    return client.Execute(request);
                }, ref error, m_objLogger, m_CExeHandler);

                // The error joins status and body, for example "Graph API Error: BadRequest - "
                // followed by the returned JSON.
                if (!response.IsSuccessful)
                {
                    error = $"Graph API Error: {response.StatusCode} - {response.Content}";
                    m_objLogger?.WriteLog($"[ERROR] UploadMapiContact API failed. userId={userId}, Status={response.StatusCode}, Error={response.Content}");
                    return;
                }

                m_objLogger?.WriteLog($"[INFO] Contact uploaded successfully. Parsing response.");

                // A response without an Id is only logged. The error is not set, and the success
                // line is still written with an empty contactId.
                var createdContact = JsonConvert.DeserializeObject<Contact>(response.Content);
                if (createdContact == null || string.IsNullOrEmpty(createdContact.Id))
                {
                    m_objLogger?.WriteLog($"[ERROR] Deserialization failed. Response content: {response.Content}");
                }
                string contactId = createdContact?.Id;
                m_objLogger?.WriteLog($"[SUCCESS] MapiContact uploaded successfully. contactId={contactId}, userId={userId}, folderId={folderId}");
            }
            catch (Exception ex)
            {
                // Exception text is prefixed so callers can tell it apart from API errors, which
                // start with "Graph API Error".
                error = "Exception occurred: " + ex.Message;
                m_objLogger.WriteLog("[Exception]: in Upload Contacts " + error);
             
            }
        }
        /// <summary>
        /// Serializes a contact with Newtonsoft.Json, prunes empty values and returns indented
        /// JSON. It returns an empty string if serialization or pruning throws.
        /// </summary>
        string ConvertToJson(Contact contact)
        {
            string json = "";

            try
            {
                //serializing contact class
                JToken root = JObject.FromObject(contact);

                //removing empty properties from it
                RemoveEmptyProperties(root);

                json = root.ToString(Newtonsoft.Json.Formatting.Indented);

            }
            catch (Exception ex)
            {

            }

            return json;
        }
        /// <summary>
        /// Recursively removes nulls, blank strings and empty containers from a JSON tree, mutating
        /// it in place. Exceptions are swallowed, which can leave the tree partly pruned.
        /// </summary>
        static void RemoveEmptyProperties(JToken token)
        {
            try
            {
                if (token.Type == JTokenType.Object)
                {
                    // ToList takes a snapshot so properties can be removed while iterating;
                    // removing from the live children would invalidate the enumerator.
                    foreach (JProperty prop in token.Children<JProperty>().ToList())
                    {
                        RemoveEmptyProperties(prop.Value);

                        // Children are pruned before this test, so containers emptied by pruning
                        // also go. For example, {"a":{"b":" "}} loses b, then a becomes an empty
                        // object and is removed, leaving {}.
                        if (
                             prop.Value.Type == JTokenType.Null ||
                             (prop.Value.Type == JTokenType.String && string.IsNullOrWhiteSpace(prop.Value.ToString())) ||
                             (prop.Value.Type == JTokenType.Array && !prop.Value.HasValues) ||
                             (prop.Value.Type == JTokenType.Object && !prop.Value.HasValues)
                           )
                        {
                            prop.Remove();
                        }
                    }
                }
                else if (token.Type == JTokenType.Array)
                {
                    // Array items are pruned with nearly the same rules. An empty array nested
                    // inside an array is kept, since arrays are not tested here. Numbers, zero and
                    // false always stay.
                    foreach (JToken item in token.Children().ToList())
                    {
                        RemoveEmptyProperties(item);

                        if (
                             item.Type == JTokenType.Null ||
                             (item.Type == JTokenType.String && string.IsNullOrWhiteSpace(item.ToString())) ||
                             (item.Type == JTokenType.Object && !item.HasValues)
                           )
                        {
                            item.Remove();
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Creates a contact folder, top-level or under parentFolderId, on the beta endpoint. It
        /// returns the new folder's id, or an empty string if the response has no id. It returns
        /// null on validation, API or exception failure.
        /// </summary>
        public string CreateContactFolder(ref string errorMessage, string userId, string displayName, string parentFolderId = null)
        {
            errorMessage = string.Empty;

            try
            {
                m_objLogger?.WriteLog($"[INFO] CreateContactFolder started. userId={userId}, displayName={displayName}, parentFolderId={parentFolderId}");

                // Both inputs are checked before any network call, and whitespace-only values
                // count as missing.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    errorMessage = "User ID is required.";
                    m_objLogger?.WriteLog($"[ERROR] CreateContactFolder failed. Reason: {errorMessage}");
                    return null;
                }

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    errorMessage = "Display name is required.";
                    m_objLogger?.WriteLog($"[ERROR] CreateContactFolder failed. userId={userId}, Reason: {errorMessage}");
                    return null;
                }

                // The relative resource paths below are appended to BaseUrl, so folders are always
                // created through the beta endpoint.
                var client = new RestClient(BaseUrl);

                RestRequest request;
                if (string.IsNullOrEmpty(parentFolderId))
                {
                    request = new RestRequest("users/" + userId + "/contactFolders", Method.Post);
                }
                else
                {
                    request = new RestRequest($"users/{userId}/contactFolders/{parentFolderId}/childFolders", Method.Post);
                }
                
                request.AddHeader("Content-Type", "application/json");

                // The anonymous object serializes to a single displayName property holding the
                // given name.
                var body = new { displayName };
                request.AddJsonBody(body);

                string lambdaError = string.Empty;
                // The request is built once outside the delegate. AddOrUpdateHeader replaces the
                // Authorization header on each run rather than adding a second one.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string lambdaToken = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={userId}, Error={lambdaError}");
                        return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lambdaError };
                    }
                    request.AddOrUpdateHeader("Authorization", $"Bearer {lambdaToken}");
                    m_objLogger?.WriteLog($"[INFO] Sending request to Graph API for folder creation.");
                    return client.Execute(request);
                }, ref errorMessage, m_objLogger, m_CExeHandler);

                if (!response.IsSuccessful)
                {
                    errorMessage = $"Graph API Error: {response.StatusCode} - {response.Content}";
                    m_objLogger?.WriteLog(
                        $"[ERROR] CreateContactFolder API failed. userId={userId}, Status={response.StatusCode}, Error={response.Content}");
                    return null;
                }

                // Only the id of the created folder is read from the response; everything else it
                // returns is ignored.
                var folderId = JObject.Parse(response.Content)["id"]?.ToString() ?? string.Empty;

                m_objLogger?.WriteLog(
                    $"[SUCCESS] Contact folder created successfully. userId={userId}, folderId={folderId}, displayName={displayName}");

                return folderId;
            }
            catch (Exception ex)
            {
                // Exceptions are not logged here; the caller gets the message and a null result.
                errorMessage = ex.Message;              
                return null;
            }
        }
    }
}
