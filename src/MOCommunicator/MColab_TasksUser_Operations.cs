/*
 * Wraps the Microsoft Graph To Do endpoints for one user: creating a task list, reading one task,
 * listing task lists or the tasks inside a list, and listing tasks with their start dates. Each
 * TaskOperations method first asks the shared TokkenHandler for a bearer token. It then opens its
 * own HttpClient, blocks on the request, and deserializes the JSON into the Graph* model classes
 * declared below. From those it copies only the needed fields into FolderInfo or TaskInfo.
 * Collection reads follow @odata.nextLink page by page until it is absent. Failures are not thrown
 * to the caller: they come back as a null or partly filled result, with text in the ref error
 * argument.
 */
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace MOCommunicator
{
    /// <summary>
    /// Holds four nullable strings; nothing in this class fills or checks them.
    /// </summary>
    public  class PageDetail
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? weburl { get; set; }
        public string? name { get; set; } // Mapping description or subtitle
    }




    /// <summary>
    /// Every public method uses the same pattern: reset error, get a token, send one or more
    /// requests with a fresh HttpClient, and map the JSON. On failure it returns null for single
    /// results, or whatever list has been built so far, instead of throwing.
    /// </summary>
    public class TaskOperations
    {

        private TokkenHandler m_objTokenHandler;
        LogGenerator m_objLogger;
    
        CExecutionHandlerForBackend m_CExeHandler;
      
        /// <summary>
        /// The token handler is dereferenced on every call, so it must not be null. The logger may
        /// be null, because each log call goes through ?.
        /// </summary>
        public TaskOperations(LogGenerator objLogger, TokkenHandler objTokenHandler, LocalOprations.CExecutionHandlerForBackend cExecutionHandler)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = cExecutionHandler;

        }
       /// <summary>
       /// Returns the id of the newly created To Do list, or null with error set.
       /// </summary>
       public string CreateTaskFolder(string parentFolderId, string displayName, string userSmtp, ref string error)
        {
            // The reset is required because the check after GetToken treats any non-empty error as
            // a token failure, and GetToken writes its argument only when something goes wrong.
            error = string.Empty; // Initialize to null/empty

            try
            {
                // 1. Validation
                if (string.IsNullOrWhiteSpace(userSmtp))
                {
                    // Validation happens before any token or network work, so bad input costs no
                    // request.
                    error = "User SMTP is required.";
                    return null;
                }
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    error = "Display name cannot be empty.";
                    return null;
                }

                // 2. Get Token
                string accessToken = m_objTokenHandler.GetToken(ref error);

                // Both conditions are checked because GetToken can set an error while still
                // returning an older cached token, and can also return an empty string without
                // setting an error.
                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(accessToken))
                {
                    m_objLogger?.WriteLog($"CreateTaskFolder: Token generation failed. Error={error}", 54, "CreateTaskFolder");
                    return null;
                }

                // The client is disposed when the using block ends, so each call opens its own
                // connection.
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

    
                    // userSmtp is placed into the path unencoded; Graph accepts either a user id
                    // or a user principal name in the /users/{id} segment.
                    string url = $"https://graph.microsoft.com/v1.0/users/{userSmtp}/todo/lists";

                
                    // The anonymous object serializes to a single property, e.g. "Work" becomes
                    // {"displayName":"Work"}.
                    var body = new { displayName = displayName };
                    var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                
                    // .Result blocks the calling thread. A failed send surfaces as an
                    // AggregateException, which the catch below turns into error text.
                    HttpResponseMessage response = client.PostAsync(url, content).Result;
                    string responseContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        // Only id and displayName are mapped; any other properties in the response
                        // are dropped by the deserializer.
                        var folder = JsonConvert.DeserializeObject<GraphTaskFolder>(responseContent);

                        m_objLogger?.WriteLog($"[INFO] CreateTaskFolder: Folder created. Name={displayName}, Id={folder?.id}, user={userSmtp}", 73, "CreateTaskFolder");

                        // folder is null when the body deserializes to nothing, so the method can
                        // succeed at HTTP level yet still return null.
                        return folder?.id;
                    }
                    else
                    {
                        // Format: Error - {Status Code} - {Response Body}
                        error = $"[Graph Error]: {response.StatusCode} - {responseContent}";
                        m_objLogger?.WriteLog($"CreateTaskFolder failed: {error}", 79, "CreateTaskFolder");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message goes back to the caller; the full exception, including its
                // stack, goes to the log.
                error = ex.Message;
                m_objLogger?.WriteLog($"CreateTaskFolder Exception: {ex}", 87, "CreateTaskFolder");
                return null;
            }
        }

        /// <summary>
        /// Returns the whole task, including body, importance, status and the date/time blocks,
        /// deserialized directly from the Graph response.
        /// </summary>
        public GraphTaskItem GetTaskContent(string userSmtp, string listId, string taskId, ref string error)
        {

            error = string.Empty;

            try
            {
                string accessToken = m_objTokenHandler.GetToken(ref error);

                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(accessToken))
                {
                    // On a token failure the method returns without logging; error already holds
                    // the token handler's text.
                    return null;
                }

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    // An empty or null listId substitutes the literal path segment
                    // "defaultTaskList".
                    string effectiveListId = string.IsNullOrEmpty(listId) ? "defaultTaskList" : listId;
                    
                    // Construct URL to get a specific task
                    string url = $"https://graph.microsoft.com/v1.0/users/{userSmtp}/todo/lists/{effectiveListId}/tasks/{taskId}";

                    HttpResponseMessage response = client.GetAsync(url).Result;
                    string responseContent = response.Content.ReadAsStringAsync().Result;

                    if (response.IsSuccessStatusCode)
                    {
                        // Newtonsoft converts each dateTime string into the DateTime property of
                        // DateTimeTimeZone; the timeZone text is kept alongside it but not
                        // applied.
                        return JsonConvert.DeserializeObject<GraphTaskItem>(responseContent);
                    }
                    else
                    {
                        error = $"[Graph Error]: {response.StatusCode} - {responseContent}";
                        m_objLogger?.WriteLog($"GetTaskContent failed: " + error, 206, "GetTaskContent");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskContent Exception: {ex}", 214, "GetTaskContent");
                return null;
            }
        }


        /// <summary>
        /// Has two modes chosen by parentFolderId. Without it, the result is the user's To Do lists
        /// (id, displayName). With it, the result is the tasks in that list (id, title), all
        /// returned as FolderInfo so a caller can treat tasks like child folders.
        /// </summary>
        public List<FolderInfo> GetTaskFolders(string userId, string parentFolderId, ref string error)
        {

            error = string.Empty; // Initialize error as null/empty

            // The list is created before the try, so every exit path returns a non-null list,
            // possibly empty.
            var folderList = new List<FolderInfo>();

            try
            {
                // 1. Get Token
                string accessToken = m_objTokenHandler.GetToken(ref error);

                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(accessToken))
                {
                    return folderList;
                }

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    string url;
                    // This flag decides both the starting URL and which response type each page is
                    // deserialized into.
                    bool isRootLevel = string.IsNullOrEmpty(parentFolderId);

                    if (isRootLevel)
                    {
                        // Get all task lists (Root level)
                        url = "https://graph.microsoft.com/v1.0/users/" + userId + "/todo/lists";
                    }
                    else
                    {
                        // Get tasks within a specific list
                        url = $"https://graph.microsoft.com/v1.0/users/{userId}/todo/lists/{parentFolderId}/tasks";
                    }

                    // Each pass fetches one page. The loop stops once a page has no nextLink,
                    // which leaves it null; for example, three pages of results take three
                    // requests.
                    while (!string.IsNullOrEmpty(url))
                    {
                        HttpResponseMessage response = client.GetAsync(url).Result;
                        string responseContent = response.Content.ReadAsStringAsync().Result;

                        if (response.IsSuccessStatusCode)
                        {
                            if (isRootLevel)
                            {
                                // Todo Lists return a direct "value" array
                                var res = JsonConvert.DeserializeObject<GraphTaskFolderResponse>(responseContent);
                                if (res?.value != null)
                                {
                                    foreach (var item in res.value)
                                        folderList.Add(new FolderInfo { Id = item.id, DisplayName = item.displayName });
                                }
                                // nextLink is an absolute URL, so it is passed straight to
                                // GetAsync on the next pass.
                                url = res?.nextLink;
                            }
                            else
                            {
                                // For task lists, we map the response to our list items
                                var res = JsonConvert.DeserializeObject<GraphTaskItemResponse>(responseContent);
                                if (res?.value != null)
                                {
                                    foreach (var item in res.value)
                                        folderList.Add(new FolderInfo { Id = item.id, DisplayName = item.title });

                                }
                                url = res?.nextLink;
                            }
                        }
                        else
                        {
                            // Format: Error - {Status Code} - {Response Body}
                            error = $"[Graph Error]: {response.StatusCode} - {responseContent}";
                            m_objLogger?.WriteLog($"GetTaskFolders failed: " + error, 297, "GetTaskFolders");
                            // Breaking here keeps items from pages already read, so the caller
                            // receives a partial list together with the error text.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskFolders Exception: {ex}", 304, "GetTaskFolders");
            }

            // Runs after success, after an HTTP failure and after an exception alike, so the count
            // covers only the items gathered before the loop ended.
            m_objLogger?.WriteLog($"[INFO] Data fetched successfully. Count: {folderList.Count}", 307, "GetTaskFolders");
            return folderList;
        }


        /// <summary>
        /// Lists the tasks in one To Do list as TaskInfo rows, following pages, with the task's
        /// start date as the only date kept.
        /// </summary>
        public List<TaskInfo> GetTaskItemsList(string userId, string taskFolderId, ref string error)
        {
            error = string.Empty;
            var taskItems = new List<TaskInfo>();

            try
            {
                // 1. Get Token
                string accessToken = m_objTokenHandler.GetToken(ref error);

                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(accessToken))
                {
                    // A token failure returns the empty list, with error already set by GetToken.
                    return taskItems;
                }

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                    // Use 'defaultTaskList' if no specific list is provided
                    var effectiveListId = string.IsNullOrEmpty(taskFolderId) ? "defaultTaskList" : taskFolderId;

                    // Construct URL to get tasks from a specific list
                    string url = $"https://graph.microsoft.com/v1.0/users/{userId}/todo/lists/{effectiveListId}/tasks";

                    while (!string.IsNullOrEmpty(url))
                    {
                        HttpResponseMessage response = client.GetAsync(url).Result;
                        string responseContent = response.Content.ReadAsStringAsync().Result;

                        if (response.IsSuccessStatusCode)
                        {
                            GraphTaskItemResponse result = JsonConvert.DeserializeObject<GraphTaskItemResponse>(responseContent);
                            if (result != null && result.value != null)
                            {
                                foreach (var item in result.value)
                                {
                                    // Null-safe handling for startDateTime
                                    DateTime? dt = null;
                                    // A task with no startDateTime in its JSON leaves this
                                    // property null, so dt stays null.
                                    if (item.startDateTime != null)
                                    {
                                        // The inner DateTime is non-nullable, so its text is never
                                        // empty. The value is formatted and parsed back using the
                                        // current culture, and TimeZone is not applied.
                                        if (!string.IsNullOrEmpty(item.startDateTime.DateTime.ToString()))
                                        {
                                            if (DateTime.TryParse(item.startDateTime.DateTime.ToString(), out DateTime parsed))
                                                dt = parsed;
                                        }
                                    }
                                    // creaetedtime receives the task's start date/time, or null
                                    // when the task has none.
                                    taskItems.Add(new TaskInfo
                                    {
                                        Id = item.id,
                                        Subject = item.title,
                                        creaetedtime = dt
                                    });
                                }
                            }
                            // A missing nextLink, or a body that deserializes to null, ends the
                            // loop.
                            url = result?.nextLink;
                        }
                        else
                        {
                            // Format: Error - {Status Code} - {Response Body}
                            error = $"[Graph Error]: {response.StatusCode} - {responseContent}";
                            m_objLogger?.WriteLog($"GetTaskItemsList failed: " + error, 369, "GetTaskItemsList");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger?.WriteLog($"GetTaskItemsList Exception: {ex}", 376, "GetTaskItemsList");
            }

            // Written on every exit, including after a failure, with the count of tasks gathered
            // so far.
            m_objLogger?.WriteLog($"[SUCCESS] Total tasks fetched successfully. Count: {taskItems.Count}, user={userId}", 379, "GetTaskItemsList");
            return taskItems;
        }
    }





    // Common list item representation for the extracted items
    public class FolderInfo
    {
        /// <summary>
        /// Filled either from a list's displayName or from a task's title, depending on which
        /// GetTaskFolders mode produced it.
        /// </summary>
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class TaskInfo
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public DateTime? creaetedtime { get; set; }
    }

    // API Data structure models
    public class GraphTaskFolder
    {
        /// <summary>
        /// Lowercase property names match Graph's JSON keys directly.
        /// </summary>
        public string id { get; set; }
        public string displayName { get; set; }
    }

    public class GraphTaskFolderResponse
    {
        public List<GraphTaskFolder> value { get; set; }
        [JsonProperty("@odata.nextLink")]
        public string nextLink { get; set; }
    }


    /// <summary>
    /// Deserialized as-is from Graph; any of the date blocks is null when the task does not carry
    /// it.
    /// </summary>
    public class GraphTaskItem
    {
        public string id { get; set; }                 // Task ID
        public string title { get; set; }              // Task Title
        public string importance { get; set; }         // low / normal / high
        public string status { get; set; }             // notStarted / inProgress / completed
        public ItemBody body { get; set; }             // Task body/description
        public DateTimeTimeZone startDateTime { get; set; }     // Start date/time
        public DateTimeTimeZone dueDateTime { get; set; }       // Due date/time
        public DateTimeTimeZone completedDateTime { get; set; } // Completed date/time
        public bool isReminderOn { get; set; }         // Reminder enabled?
        public DateTimeTimeZone reminderDateTime { get; set; }  // Reminder date/time
    }

    /// <summary>
    /// Mirrors Graph's dateTimeTimeZone shape. If the dateTime key is absent while the object is
    /// present, DateTime stays at DateTime.MinValue.
    /// </summary>
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }        // The actual date and time
        public string TimeZone { get; set; }          // Time zone
    }


    // Wrapper for GET collection response
    public class GraphTaskItemResponse
    {
        public List<GraphTaskItem> value { get; set; }
        /// <summary>
        /// Maps the paging link exactly as in GraphTaskFolderResponse; the task paging loops stop
        /// when it is null.
        /// </summary>
        [JsonProperty("@odata.nextLink")]
        public string nextLink { get; set; }
    }


}
