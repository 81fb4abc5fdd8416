/*
 * Reads a user's calendars, child folders and calendar events from Microsoft Graph v1.0 through
 * RestSharp, using a bearer token taken from the shared token handler on every call. Each method
 * gets a token, builds a new RestClient and GET request, and turns the JSON response into
 * FolderInfo or GraphEvent objects. The two folder methods report failures through the ref error
 * string and an optional logger and return whatever list they have built so far. The event method
 * follows paging links, logs to the instance logger and rethrows on failure. GraphEvent and its
 * nested types are plain shapes for case-insensitive System.Text.Json deserialization of Graph
 * event payloads.
 */
using CommonAPI;
using LocalOprations;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MOCommunicator
{
    public class calendraOpTruGraphAPI
    {
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        private LocalOprations.CExecutionHandlerForBackend m_CExeHandler;


        /// <summary>
        /// Stores the token handler, logger and execution handler; GetEventsByCalendarId logs
        /// through the stored logger, while the folder methods take their logger as a parameter.
        /// </summary>
        public calendraOpTruGraphAPI(TokkenHandler objTokenHandler, LogGenerator objLogger, CExecutionHandlerForBackend cExecutionHandler)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = cExecutionHandler;
        }
        public List<FolderInfo> getCalenderFolder(string userId, LogGenerator? logger, ref string error)
        {
            var folders = new List<FolderInfo>();

            try
            {
                // 1. Get Token
                var token = m_objTokenHandler.GetToken(ref error);
                // GetToken fills error through ref, so an empty token returns an empty list with
                // error holding the token handler's message.
                if (string.IsNullOrEmpty(token))
                {
                    logger?.WriteLog("getCalenderFolder: Access token is null. Error: " + error, "getCalenderFolder");
                    return folders;
                }

                // 2. Prepare Request
                var options = new RestClientOptions("https://graph.microsoft.com/v1.0");
                var client = new RestClient(options);
                var request = new RestRequest($"/users/{userId}/calendars", Method.Get);

                request.AddHeader("Authorization", "Bearer " + token);
                request.AddHeader("Accept", "application/json");

                // 3. Execute Request
                var response = client.Execute(request);
                // IsSuccessful is false for non-2xx statuses and transport failures; error gets
                // the status so the caller can tell an empty list from a failed call.
                if (!response.IsSuccessful)
                {
                    logger?.WriteLog($"getCalenderFolder failed: {response.StatusCode} {response.Content}", "getCalenderFolder");
                    error = $"Graph API call failed: {response.StatusCode}";
                    return folders;
                }

                using var doc = JsonDocument.Parse(response.Content);
                // A body with no "value" array yields an empty list without setting error.
                if (doc.RootElement.TryGetProperty("value", out var valueElement))
                {
                    foreach (var item in valueElement.EnumerateArray())
                    {
                        // GetProperty throws if an entry lacks id, name or isDefaultCalendar, and
                        // GetBoolean throws if the value is not a JSON boolean; the catch then
                        // returns the folders added before that entry, with error set to the
                        // exception message.
                        var folder = new FolderInfo
                        {
                            Id = item.GetProperty("id").GetString(),
                            DisplayName = item.GetProperty("name").GetString(),
                            isDefaultCalendar = item.GetProperty("isDefaultCalendar").GetBoolean()


                        };
                        folders.Add(folder);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger?.WriteLog($"getCalenderFolder Exception: {ex}", "getCalenderFolder");
                return folders;
            }

            return folders;
        }


        /// <summary>
        /// Lists the child folders of folderId from
        /// /users/{userId}/mailFolders/{folderId}/childFolders, reading displayName where the
        /// calendar listing reads name. It uses the same error contract as getCalenderFolder.
        /// </summary>
        public List<FolderInfo> getSubFolders(string userId, string folderId, LogGenerator? logger, ref string error)
        {
            var folders = new List<FolderInfo>();

            try
            {
                // 1. Get Token
                var token = m_objTokenHandler.GetToken(ref error);
                if (string.IsNullOrEmpty(token))
                {
                    logger?.WriteLog("getSubFolders: Access token is null. Error: " + error, "getSubFolders");
                    return folders;
                }

                // 2. Prepare Request
                var options = new RestClientOptions("https://graph.microsoft.com/v1.0");
                var client = new RestClient(options);
                var request = new RestRequest($"/users/{userId}/mailFolders/{folderId}/childFolders", Method.Get);

                request.AddHeader("Authorization", "Bearer " + token);
                request.AddHeader("Accept", "application/json");

                // 3. Execute Request
                var response = client.Execute(request);
                if (!response.IsSuccessful)
                {
                    logger?.WriteLog($"getSubFolders failed: {response.StatusCode} {response.Content}", "getSubFolders");
                    error = $"Graph API call failed: {response.StatusCode}";
                    return folders;
                }

                using var doc = JsonDocument.Parse(response.Content);
                if (doc.RootElement.TryGetProperty("value", out var valueElement))
                {
                    foreach (var item in valueElement.EnumerateArray())
                    {
                        // isDefaultCalendar is true only when the entry has an isDefaultFolder
                        // property that is true; when the property is missing it is false rather
                        // than an exception.
                        var folder = new FolderInfo
                        {
                            Id = item.GetProperty("id").GetString(),
                            DisplayName = item.GetProperty("displayName").GetString(),
                            isDefaultCalendar = item.TryGetProperty("isDefaultFolder", out var defaultProp) && defaultProp.GetBoolean()
                        };
                        folders.Add(folder);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger?.WriteLog($"getSubFolders Exception: {ex}", "getSubFolders");
                return folders;
            }

            return folders;
        }




        /// <summary>
        /// Collects every event of one calendar, expanding attachments inline and asking for up to
        /// 200 events per page. Unlike the folder methods, a failed request throws after logging,
        /// and the catch logs again and rethrows, so callers never get a partial list; only a
        /// missing token returns an empty list quietly.
        /// </summary>
        public List<GraphEvent> GetEventsByCalendarId(string userId, string calendarId)
        {
            var events = new List<GraphEvent>();
            string error = "";
            try
            {
                // The token is fetched once and reused for every page request in the loop.
                var token = m_objTokenHandler.GetToken(ref error);
                if (string.IsNullOrEmpty(token))
                {
                    m_objLogger?.WriteLog($"GetEventsByCalendarId: Token not found for user {userId}", "GetEventsByCalendarId");
                    return events;
                }

                var client = new RestClient("https://graph.microsoft.com/v1.0");
                var url = $"/users/{userId}/calendars/{calendarId}/events?$top=200&$expand=attachments";
                bool hasMore = true;
                // Case-insensitive matching lets Graph's camelCase names such as subject or
                // isAllDay fill the PascalCase properties of GraphEvent.
                var serializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                while (hasMore)
                {
                    var request = new RestRequest(url, Method.Get);
                    request.AddHeader("Authorization", "Bearer " + token);
                    request.AddHeader("Accept", "application/json");
                    var response = client.Execute(request);

                    if (!response.IsSuccessful)
                    {
                        m_objLogger?.WriteLog($"GetEventsByCalendarId failed: {response.StatusCode} {response.Content}", "GetEventsByCalendarId");
                        throw new Exception($"GetEventsByCalendarId failed: {response.StatusCode} {response.Content}");
                    }

                    using var doc = JsonDocument.Parse(response.Content);
                    if (doc.RootElement.TryGetProperty("value", out var valueElement))
                    {
                        foreach (var eventElement in valueElement.EnumerateArray())
                        {
                            // Each element is deserialized on its own from its raw text; JSON
                            // properties with no matching member are ignored, and members typed
                            // object receive JsonElement values.
                            GraphEvent ev = JsonSerializer.Deserialize<GraphEvent>(eventElement.GetRawText(), serializerOptions);
                            events.Add(ev);
                        }
                    }

                    // A nextLink replaces url with the absolute link for the next page; its
                    // absence ends the loop, so a calendar whose response has no nextLink costs
                    // exactly one request.
                    if (doc.RootElement.TryGetProperty("@odata.nextLink", out var nextLink))
                    {
                        // Use the full URL for the next page
                        url = nextLink.GetString();
                    }
                    else
                    {
                        hasMore = false;
                    }
                }
            }
            catch (Exception ex)
            {
                m_objLogger?.WriteLog($"GetEventsByCalendarId Exception: {ex}", "GetEventsByCalendarId");
                throw;
            }
            return events;
        }

        /// <summary>
        /// Result shape shared by both folder listings; isDefaultCalendar carries isDefaultCalendar
        /// for calendars and isDefaultFolder for child folders.
        /// </summary>
        public class FolderInfo
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public bool isDefaultCalendar { get; set; }
        }

    }


    /// <summary>
    /// Mirrors a Graph event for deserialization; members typed object or object[] such as
    /// Attendees, Organizer and Attachments keep the raw JSON without typed access.
    /// </summary>
    public class GraphEvent
        {
            public string Id { get; set; }
            public string Subject { get; set; }
            public ItemBody Body { get; set; }
            public string BodyPreview { get; set; }
            /// <summary>
            /// Start and End keep the dateTime text and the time-zone name separately; nothing here
            /// parses them into a DateTime.
            /// </summary>
            public DateTimeZone Start { get; set; }
            public DateTimeZone End { get; set; }
            public EventLocation Location { get; set; }
            public object[] Locations { get; set; }
            public object[] Attendees { get; set; }
            public object Organizer { get; set; }
            public bool IsAllDay { get; set; }
            public bool IsCancelled { get; set; }
            public string ShowAs { get; set; }
            public string Sensitivity { get; set; }
            public string Importance { get; set; }
            public string[] Categories { get; set; }
            public string WebLink { get; set; }
            public object OnlineMeeting { get; set; }
            public string OnlineMeetingUrl { get; set; }
            public string OnlineMeetingProvider { get; set; }
            /// <summary>
            /// Stays null for events whose payload has no recurrence or a null one.
            /// </summary>
            public PatternedRecurrence Recurrence { get; set; }
            /// <summary>
            /// Nullable so that an absent or null value stays null instead of becoming 0 or false.
            /// </summary>
            public int? ReminderMinutesBeforeStart { get; set; }
            public bool? ResponseRequested { get; set; }
            public object ResponseStatus { get; set; }
            public string SeriesMasterId { get; set; }
            public string Type { get; set; }
            public string TransactionId { get; set; }
            public DateTimeOffset? CreatedDateTime { get; set; }
            public DateTimeOffset? LastModifiedDateTime { get; set; }
            public bool HasAttachments { get; set; }
            public object[] Attachments { get; set; }
            public object[] Extensions { get; set; }
        }

        public class ItemBody
        {
            public string Content { get; set; }
            public string ContentType { get; set; }
        }

        public class DateTimeZone
        {
            public string DateTime { get; set; }
            public string TimeZone { get; set; }
        }

        public class EventLocation
        {
            public string DisplayName { get; set; }
        }

        public class PatternedRecurrence
        {
            public RecurrencePattern Pattern { get; set; }
            public RecurrenceRange Range { get; set; }
        }

        public class RecurrencePattern
        {
            public string Type { get; set; }
            public int Interval { get; set; }
        }

        public class RecurrenceRange
        {
            public string Type { get; set; }
            /// <summary>
            /// Dates stay as the strings Graph sends; EndDate and NumberOfOccurrences are filled
            /// only when the payload carries them.
            /// </summary>
            public string StartDate { get; set; }
            public string EndDate { get; set; }
            public int? NumberOfOccurrences { get; set; }
        }





}
