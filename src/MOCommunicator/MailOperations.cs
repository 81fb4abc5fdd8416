/*
 * Moves mail between MIME bytes, Aspose MAPI messages and Microsoft Graph. Inbound data is loaded
 * from MIME into a MapiMessage, turned into a Graph message JSON body and posted into a user's
 * mail folder. In the other direction the class reads a message's raw MIME, a folder list or a
 * list of message ids and creation times from Graph. Every Graph attempt asks the shared token
 * handler for a bearer token just before it sends. Requests either run through
 * RetryHelper.ExecuteWithRetry with a lambda that rebuilds the request, or through a local
 * three-attempt loop with growing sleeps and throttling waits. List reads follow the next-page
 * link until Graph stops returning one, and failures come back as null, empty, false or a failed
 * result object, usually with text in a ref error string and the log, rather than as exceptions.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;

using System.Text.Encodings.Web;
using System.Text.Json;          
using System.Threading;
using System.Web;

using System.Collections.Concurrent;
using System.Text;
using LocalOprations;
using CommonAPI;

using RestSharp;
using Newtonsoft.Json;
namespace MOCommunicator
{
    /// <summary>
    /// Holds the three collaborators given at construction and uses them only in the Graph methods.
    /// The conversion helpers need none of them.
    /// </summary>
    public  class MailOperations
    {
         /// <summary>
         /// Asked for a token inside every attempt of every Graph request. A non-empty token error
         /// turns that attempt into a synthetic 401 response (RetryHelper paths) or a skipped
         /// attempt (local loops).
         /// </summary>
         TokkenHandler m_objTokenHandler;
         /// <summary>
         /// May be null: every use goes through ?., so logging is optional and a missing logger
         /// never stops a call.
         /// </summary>
         LogGenerator m_objLogger;
         /// <summary>
         /// Only passed on to RetryHelper and ConnectivityGuard; this class calls nothing on it
         /// directly.
         /// </summary>
         CExecutionHandlerForBackend m_CExeHandler;
        /// <summary>
        /// Stores the collaborators as given, with no null checks.
        /// </summary>
        public MailOperations(TokkenHandler objTokenHandler, LogGenerator objLogger, CExecutionHandlerForBackend CExeHandler)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = CExeHandler;

        }




        // ---------- MIME / MAPI CONVERSION ----------
        public MapiMessage ConvertMimeToMapi(byte[] mimeBytes, ref String error)
        {
            // Any load or conversion failure is caught here, including a null mimeBytes that
            // MemoryStream rejects. The method then returns null and puts the full exception text,
            // stack trace included, in error. On success error is left untouched.
            try
            {
                using (var ms = new MemoryStream(mimeBytes))
                {
                    // MailMessage.Load parses the whole MIME message from the stream, and
                    // FromMailMessage builds the MAPI form from it. The stream is disposed only
                    // after the return value is built.
                    MailMessage msg = MailMessage.Load(ms);
                    return MapiMessage.FromMailMessage(msg);
                }
            }
            catch (Exception ex)
            {
               
                error = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Builds the JSON body of a Graph message resource from a MapiMessage as nested
        /// dictionaries, then serializes it. Returns null with a short error on any exception, a
        /// null mapi included.
        /// </summary>
        public string ConvertMapiMsgToJson(MapiMessage mapi, ref String error)
        {
            try
            {
                // The conversion moment in UTC, formatted to whole seconds with a literal trailing
                // Z.
                string nowUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                // Uses DeliveryTime converted to UTC, or the current UTC time when DeliveryTime
                // equals DateTime.MinValue. ToUniversalTime treats an Unspecified kind as local
                // time. The same string feeds sentDateTime and the 0x0E06 extended property.
                string sentDate = (mapi.DeliveryTime != DateTime.MinValue
               ? mapi.DeliveryTime.ToUniversalTime()
               : DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ssZ");
                // The body type decides both contentType and the text sent. An HTML message sends
                // BodyHtml, falling back to the plain Body when BodyHtml is empty. A text message
                // sends Body, and a null body becomes an empty string.
                bool isHtml = mapi.BodyType == BodyContentType.Html;
                // Keys follow Graph message property names. from and sender both carry the MAPI
                // sender. Each recipient list comes from GetRecipients, so it is an empty array
                // rather than a missing key when there is no recipient of that type.
                var data = new Dictionary<string, object>
                {
                    ["subject"] = mapi.Subject ?? string.Empty,

                    ["body"] = new Dictionary<string, object>
                    {
                        ["contentType"] = isHtml ? "HTML" : "Text",
                        ["content"] = isHtml
                            ? (string.IsNullOrEmpty(mapi.BodyHtml)
                                ? mapi.Body ?? string.Empty
                                : mapi.BodyHtml)
                            : mapi.Body ?? string.Empty
                    },

                    ["from"] = CreateEmailAddress(mapi.SenderName, mapi.SenderEmailAddress),
                    ["sender"] = CreateEmailAddress(mapi.SenderName, mapi.SenderEmailAddress),

                    ["toRecipients"] = GetRecipients(mapi, MapiRecipientType.MAPI_TO),
                    ["ccRecipients"] = GetRecipients(mapi, MapiRecipientType.MAPI_CC),
                    ["bccRecipients"] = GetRecipients(mapi, MapiRecipientType.MAPI_BCC),

                    ["sentDateTime"] = sentDate,

                    ["singleValueExtendedProperties"] = new List<Dictionary<string, object>>()
                    {
                        new()
                        {
                            // Three extended properties are written by id, with every value as a
                            // string. The integer property gets the fixed value 4, 0x0039 gets the
                            // conversion time and 0x0E06 gets the sent time.
                            ["id"] = "Integer 0x0E07",
                            ["value"] = "4"
                        },
                        new()
                        {
                            ["id"] = "SystemTime 0x0039",
                            ["value"] = nowUtc
                        },
                        new()
                        {
                            ["id"] = "SystemTime 0x0E06",
                            ["value"] = sentDate
                        }
                    }
                };

                //  CATEGORIES
                if (mapi.Categories != null && mapi.Categories.Any())
                {
                    // categories is added only when there is at least one, so a message without
                    // categories omits the key instead of sending an empty array.
                    data["categories"] = mapi.Categories.ToList();
                }

               
                // Only attachments with BinaryData become Graph fileAttachment entries, with the
                // bytes base64-encoded. One without binary data is dropped silently. A missing
                // name defaults to attachment and a missing MIME tag to application/octet-stream.
                // A null Attachments collection makes the whole list null.
                var attachments = mapi.Attachments?
               .Where(a => a.BinaryData != null)
               .Select(a => new Dictionary<string, object>
               {
                   ["@odata.type"] = "#microsoft.graph.fileAttachment",
                   ["name"] = a.DisplayName ?? "attachment",
                   ["contentType"] = a.MimeTag ?? "application/octet-stream",
                   ["contentBytes"] = Convert.ToBase64String(a.BinaryData)
               })
               .ToList();

                // The attachments key is left out when nothing qualifies, whether the collection
                // was null, empty or held no binary data.
                if (attachments != null && attachments.Count > 0)
                {
                    data["attachments"] = attachments;
                }

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,                             
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                return System.Text.Json.JsonSerializer.Serialize(data, options);
            }
            catch (Exception ex)
            {
                // Unlike ConvertMimeToMapi, only the exception message is kept, prefixed with the
                // method name.
                error = "Exception in ConvertMapiMsgToJson: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Wraps a name and address in Graph's emailAddress shape. Nulls become empty strings, so
        /// both keys are always present.
        /// </summary>
        private Dictionary<string, object> CreateEmailAddress(string name, string email)
        {
            return new Dictionary<string, object>
            {
                ["emailAddress"] = new Dictionary<string, object>
                {
                    ["name"] = name ?? string.Empty,
                    ["address"] = email ?? string.Empty
                }
            };
        }

        /// <summary>
        /// Keeps recipients of one MAPI type (To, Cc or Bcc) in their original order and maps each
        /// to the same emailAddress shape CreateEmailAddress builds.
        /// </summary>
        private List<Dictionary<string, object>> GetRecipients(MapiMessage mapi, MapiRecipientType type)
        {
            var recipients = mapi.Recipients?
                .Where(r => r.RecipientType == type)
                .Select(r => new Dictionary<string, object>
                {
                    ["emailAddress"] = new Dictionary<string, object>
                    {
                        ["name"] = r.DisplayName ?? string.Empty,
                        ["address"] = r.EmailAddress ?? string.Empty
                    }
                })
                .ToList();

            // A null Recipients collection yields an empty list, so the dictionary above never
            // holds null for a recipient key.
            return recipients ?? new List<Dictionary<string, object>>();
        }
        /// <summary>
        /// Posts an already built message JSON, such as ConvertMapiMsgToJson output, into a user's
        /// mail folder. Returns the new message id, or null with Error set on failure.
        /// </summary>
        public string CreateMail(string jsonObj, string ParentFolderId, string UserId, ref string Error)
        {
            try
            {
                    // UserId and ParentFolderId are inserted as given, without URL encoding.
                    string url = $"https://graph.microsoft.com/v1.0/users/{UserId}/mailFolders/{ParentFolderId}/messages";

                    // One client serves every run of the lambda; only the request and token are
                    // rebuilt each time.
                    var client = new RestClient(url);
                // Collects token failures from inside the lambda, kept apart from Error, which
                // RetryHelper receives by ref.
                string lambdaError = string.Empty;
                // RetryHelper decides how often the lambda runs. Each run fetches a token first,
                // so every attempt uses whatever token the handler returns at that moment.
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    

                    // The empty resource keeps the request at the client's full URL.
                    var request = new RestRequest("", Method.Post);

                    string token = m_objTokenHandler.GetToken(ref lambdaError);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        m_objLogger?.WriteLog(
                            $"[ERROR] Token generation failed. userId={UserId}, Error={lambdaError}",
                            191,
                            "CreateMail");

                        // On a token failure no HTTP call is made. Instead a synthetic 401
                        // response carrying the token error as its content is returned, so the
                        // retry helper and the code below handle it like any failed response.
                        return new RestResponse
                        {
                            StatusCode = System.Net.HttpStatusCode.Unauthorized,
                            Content = lambdaError
                        };
                    }

                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Accept", "application/json");
                    // The string is sent as is, so it must already be a valid Graph message body.
                    request.AddStringBody(jsonObj, RestSharp.ContentType.Json);

                    m_objLogger?.WriteLog(
                        $"[DEBUG] Sending mail create request. userId={UserId}, PayloadSize={jsonObj?.Length}",
                        205,
                        "CreateMail");

                    return client.Execute(request);

                }, ref Error, m_objLogger, m_CExeHandler);

                    // A token error still in lambdaError after the retries is copied to Error. The
                    // response check below can overwrite it with the response content.
                    if (!string.IsNullOrEmpty(lambdaError))
                {
                    Error = lambdaError;
                    m_objLogger?.WriteLog(
                        $"[ERROR] Token error after retry. userId={UserId}, Error={lambdaError}",
                        214,
                        "CreateMail");

                }
                    // On a successful response the id property of the returned message JSON is the
                    // result. It is null if the body has no id.
                    if (response != null && response.IsSuccessful)
                    {
                        dynamic result = JsonConvert.DeserializeObject(response.Content);
                        string msgId = result?.id;
                        m_objLogger?.WriteLog($"[SUCCESS] Mail created. userId={UserId}, messageId={msgId}", 222, "CreateMail");
                        return msgId;
                    }

                    // On failure Error becomes the response body: Graph's error JSON, or the token
                    // error text from the synthetic 401. When there is no response at all, a fixed
                    // message is used instead.
                    Error = response?.Content ?? "Unknown error while creating mail.";
                    m_objLogger?.WriteLog($"[ERROR] CreateMail failed. userId={UserId}, Status={response?.StatusCode}, Error={Error}", 229, "CreateMail");
                    return null;
                
            }
            catch (Exception ex)
            {
                // Exceptions end here, for example invalid JSON in a successful response. Only the
                // exception message goes into Error; the log gets the full exception.
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] CreateMail threw exception. userId={UserId}, Error={ex}", 236, "CreateMail");
                return null;
            }
        }

        /// <summary>
        /// Converts the MAPI message to JSON once and posts it into the folder. Uses its own loop
        /// of up to three attempts rather than RetryHelper, and returns true only when a post
        /// succeeds.
        /// </summary>
        public bool UploadMsg(MapiMessage mapi, string ParentFolderId, string UserId, ref string Error)
        {
            // Stays false on every path except a successful response, including token failures and
            // exceptions.
            bool isSuccess = false;

            try
            {
                string url = $"https://graph.microsoft.com/v1.0/users/{UserId}/mailfolders/{ParentFolderId}/messages";
                // Built once and reused by every attempt. A conversion failure leaves json null
                // and its message in Error.
                string json = ConvertMapiMsgToJson(mapi, ref Error);

                // At most three attempts. A success or a bad-request error breaks out early.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        m_objLogger?.WriteLog($"[DEBUG] Upload attempt {attempt + 1} for userId={UserId}", 255, "UploadMsg");
                        // Back-off before each attempt: 0 s on the first, 10 s on the second, 20 s
                        // on the third. A run that fails every time therefore waits at least 30 s,
                        // plus any throttling waits.
                        Thread.Sleep(attempt * 10000);

                        var client = new RestClient(url);

                        // The token error comes back in Error itself. A non-empty Error skips the
                        // rest of this attempt and moves to the next one, after its back-off.
                        string token = m_objTokenHandler.GetToken(ref Error);

                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={UserId}, Error={Error}", 265, "UploadMsg");
                            continue;
                        }

                        // The absolute URL is passed as the resource, and it matches the client's
                        // base URL.
                        var request = new RestRequest(url, Method.Post);
                        request.AddHeader("Authorization", $"Bearer {token}");
                        request.AddStringBody(json, RestSharp.ContentType.Json);

                        m_objLogger?.WriteLog("[INFO] Sending mail upload request.", 272, "UploadMsg");

                        var response = client.Execute(request);

                        // Success clears Error, so the caller sees an empty string alongside true.
                        if (response.IsSuccessful)
                        {
                            Error = "";
                            isSuccess = true;

                            m_objLogger?.WriteLog($"[SUCCESS] UploadMsg successful. userId={UserId}, attempt={attempt + 1}", 281, "UploadMsg");
                            break;
                        }
                        // Calls ConnectivityGuard.WaitUntilInternetAvailable before the failure is
                        // classified or another attempt starts.
                        ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                        // The transport error message is preferred over the response body.
                        Error = response.ErrorMessage ?? response.Content;

                        m_objLogger?.WriteLog(
                            $"[ERROR] UploadMsg failed. Attempt={attempt + 1}, Status={response.StatusCode}, Error={Error}",
                            290,
                            "UploadMsg");

                        // Failures are classified by text, case-insensitively. Any mention of bad
                        // request stops retrying, because resending the same JSON would fail the
                        // same way.
                        if (Error.ToLower().Contains("bad request") ||
                            Error.ToLower().Contains("badrequest"))
                        {
                            m_objLogger?.WriteLog("[ERROR] Bad request detected. Stopping retries.", 294, "UploadMsg");
                            break;
                        }

                        // Throttling is also recognised by text rather than status code. A numeric
                        // Retry-After makes the thread sleep that many seconds on top of the next
                        // attempt's own back-off: Retry-After 5 before the second attempt gives 5
                        // s, then 10 s. A missing or non-numeric header adds no wait.
                        if (Error.ToLower().Contains("applicationthrottled") ||
                            Error.ToLower().Contains("application throttled"))
                        {
                            m_objLogger?.WriteLog("[WARN] Throttling detected. Checking Retry-After header.", 301, "UploadMsg");

                            if (response.Headers != null)
                            {
                                var retryHeader = response.Headers
                                    .FirstOrDefault(h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                if (retryHeader != null)
                                {
                                    if (int.TryParse(retryHeader.Value?.ToString(), out int waitSeconds))
                                    {
                                        m_objLogger?.WriteLog($"[INFO] Retrying after {waitSeconds} seconds due to throttling.", 311, "UploadMsg");

                                        Thread.Sleep(waitSeconds * 1000);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception attemptEx)
                    {
                        // An exception in one attempt is logged and the loop goes on to the next
                        // attempt. Error is not updated here.
                        m_objLogger?.WriteLog($"[EXCEPTION] Upload attempt failed. Attempt={attempt + 1}, Error={attemptEx}", 320, "UploadMsg");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logs; Error is not set in this catch.
                m_objLogger?.WriteLog($"[EXCEPTION] UploadMsg failed. userId={UserId}, Error={ex}", 326, "UploadMsg");
            }

            // One summary line marks total failure, whatever the cause.
            if (!isSuccess)
            {
                m_objLogger?.WriteLog(
                    $"[ERROR] UploadMsg failed after retries. userId={UserId}, folderId={ParentFolderId}",
                    331,
                    "UploadMsg");
            }

            return isSuccess;
        }
        /// <summary>
        /// Downloads a message's raw MIME from Graph's $value endpoint through RetryHelper and
        /// returns it in a MimeOperationResult. The bytes suit ConvertMimeToMapi.
        /// </summary>
        public MimeOperationResult GetMimeContent(
    string UserId,
    string MessageId,
    ref String error)
        {
            MimeOperationResult result = new MimeOperationResult();
            // Cleared at the start, so a non-empty value afterwards comes from this call.
            error = string.Empty;

            try
            {
                m_objLogger?.WriteLog(
                    $"[INFO] GetMimeContent started. userId={UserId}, messageId={MessageId}",
                    344,
                    "GetMimeContent");

                // UserId and MessageId are inserted unencoded.
                string endpoint =
                    $"https://graph.microsoft.com/v1.0/users/{UserId}/messages/{MessageId}/$value";

                var client = new RestClient(endpoint);
                // Token failures inside the lambda land here, as in CreateMail.
                string lambdaError = string.Empty;
                var response = RetryHelper.ExecuteWithRetry(() =>
                {

                    string token = m_objTokenHandler.GetToken(ref lambdaError);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        m_objLogger?.WriteLog(
                            $"[ERROR] Token generation failed. userId={UserId}, Error={lambdaError}",
                            357,
                            "GetMimeContent");


                        // Synthetic 401 carrying the token error text. It reaches the response
                        // check below as an ordinary failure.
                        return new RestResponse
                        {
                            StatusCode = System.Net.HttpStatusCode.Unauthorized,
                            Content = lambdaError
                        };
                    }

                    var request = new RestRequest(endpoint, Method.Get);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    // message/rfc822 asks for the MIME form of the message.
                    request.AddHeader("Accept", "message/rfc822");

                    m_objLogger?.WriteLog(
                        "[INFO] Sending request to fetch MIME content.",
                        369,
                        "GetMimeContent");

                    return client.Execute(request);

                }, ref error, m_objLogger, m_CExeHandler);

                // A token error left after the retries is copied into the ref error.
                if (!string.IsNullOrEmpty(lambdaError))
                {
                    error = lambdaError;
                    m_objLogger?.WriteLog(
                        $"[ERROR] Token error after retry. userId={UserId}, Error={lambdaError}",
                        378,
                        "GetMimeContent");

                }


                // A failed response, the synthetic 401 included, gives IsSuccess false with the
                // body as ErrorMessage. The ref error is not assigned the response body here.
                if (!response.IsSuccessful)
                {
                    result.IsSuccess = false;
                    result.ErrorMessage = response.Content;

                    m_objLogger?.WriteLog(
                        $"[ERROR] GetMimeContent API failed. Status={response.StatusCode}, Error={response.Content}",
                        386,
                        "GetMimeContent");

                    return result;
                }

                result.IsSuccess = true;
                // RawBytes holds the body exactly as received, with no string decoding. MimeBytes
                // is set only on this success path.
                result.MimeBytes = response.RawBytes;

                m_objLogger?.WriteLog(
                    $"[SUCCESS] MIME content fetched successfully. messageId={MessageId}, Size={response.RawBytes?.Length}",
                    394,
                    "GetMimeContent");

                return result;
            }
            catch (Exception ex)
            {
                // An exception fills the result and the ref error, and keeps the exception object
                // for the caller.
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog(
                    $"[EXCEPTION] GetMimeContent failed. userId={UserId}, messageId={MessageId}, Error={ex}",
                    405,
                    "GetMimeContent");

                return result;
            }
        }
        /// <summary>
        /// Creates a mail folder named Name and returns its id. It is created at the top level when
        /// ParentFolderId is empty, otherwise as a child of ParentFolderId. An empty string means
        /// no folder was created.
        /// </summary>
        public string CreateFolder(string Name, string ParentFolderId, string UserId, ref String Error)
        {
            string folderId = "";

            try
            {
                // Input checks return before any network work, with a readable reason in Error.
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    Error = "UserId cannot be null or empty.";
                    m_objLogger?.WriteLog("[ERROR] CreateFolder called with invalid UserId.", 420, "CreateFolder");
                    return folderId;
                }

                if (string.IsNullOrWhiteSpace(Name))
                {
                    Error = "Folder name cannot be null or empty.";
                    m_objLogger?.WriteLog("[ERROR] CreateFolder called with empty Name.", 427, "CreateFolder");
                    return folderId;
                }

                string resourceUrl;

                // The path is relative to the client base set below. ParentFolderId abc gives
                // /v1.0/users/{UserId}/mailfolders/abc/childFolders.
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    resourceUrl = "/v1.0/users/" + UserId + "/mailfolders";
                    m_objLogger?.WriteLog("[INFO] Creating root mail folder.", 438, "CreateFolder");
                }
                else
                {
                    resourceUrl = $"/v1.0/users/{UserId}/mailfolders/{ParentFolderId}/childFolders";
                    m_objLogger?.WriteLog("[INFO] Creating child folder under parentFolderId=" + ParentFolderId, 443, "CreateFolder");
                }

                // AddJsonBody serializes this into a body with a single displayName property.
                var objFolder = new { displayName = Name };

                // Up to three attempts, with 0 s, 10 s and 20 s waits before them. A success or a
                // non-retryable status ends the loop early.
                for (int retry = 0; retry < 3; retry++)
                {
                    try
                    {
                        m_objLogger?.WriteLog($"[DEBUG] CreateFolder attempt {retry + 1}", 452, "CreateFolder");

                        if (retry > 0)
                        {
                            Thread.Sleep(retry * 10000);
                        }

                        // The token error arrives in Error. A non-empty value skips this attempt
                        // and moves to the next.
                        string token = m_objTokenHandler.GetToken(ref Error);

                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger?.WriteLog("[ERROR] Token generation failed. userId=" + UserId + ", Error=" + Error, 461, "CreateFolder");
                            continue;
                        }

                        var client = new RestClient("https://graph.microsoft.com");

                        var request = new RestRequest(resourceUrl, Method.Post);
                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Content-Type", "application/json");
                        request.AddJsonBody(objFolder);

                        m_objLogger?.WriteLog("[DEBUG] Sending request to: https://graph.microsoft.com" + resourceUrl + ", Name=" + Name, 473, "CreateFolder");

                        var response = client.Execute(request);

                        // The id comes from the JSON reply. A reply without id leaves folderId
                        // null, which the final check treats as failure.
                        if (response.IsSuccessful)
                        {
                            var ReturnVal = JsonConvert.DeserializeObject<dynamic>(response.Content);
                            folderId = ReturnVal?.id;

                            m_objLogger?.WriteLog($"[SUCCESS] Folder created. folderId={folderId}, attempt={retry + 1}", 482, "CreateFolder");
                            break;
                        }
                        ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                        // Here the response body is preferred over the transport message, the
                        // reverse of UploadMsg.
                        Error = response.Content ?? response.ErrorMessage;

                        m_objLogger?.WriteLog(
                            $"[ERROR] CreateFolder failed. Attempt={retry + 1}, Status={response.StatusCode}, Response={Error}",
                            490,
                            "CreateFolder");

                        // 400, 404, 401 and 403 stop retrying at once, because resending the same
                        // name, parent and token would get the same answer. Any other failure goes
                        // on to the next attempt.
                        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest ||
                            response.StatusCode == System.Net.HttpStatusCode.NotFound ||
                            response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                            response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        {
                            m_objLogger?.WriteLog(
                                $"[ERROR] Non-retryable status {response.StatusCode}. Stopping retries.",
                                498,
                                "CreateFolder");

                            break;
                        }

                        // On 429 the wait is the numeric Retry-After, or 30 s when the header is
                        // missing or unreadable. It adds to the next attempt's back-off:
                        // Retry-After 12 before the third attempt means 12 s, then 20 s.
                        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                        {
                            var retryHeader = response.Headers?
                                .FirstOrDefault(h =>
                                    h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                            int waitSeconds = 30;

                            if (retryHeader != null)
                            {
                                if (int.TryParse(retryHeader.Value?.ToString(), out int parsed))
                                {
                                    waitSeconds = parsed;
                                }
                            }

                            m_objLogger?.WriteLog(
                                $"[WARN] Throttled. Retrying after {waitSeconds} seconds.",
                                516,
                                "CreateFolder");

                            Thread.Sleep(waitSeconds * 1000);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception in one attempt is only logged. Error keeps whatever it held
                        // before.
                        m_objLogger?.WriteLog($"[EXCEPTION] CreateFolder attempt {retry + 1} failed. Error={ex}", 523, "CreateFolder");
                    }
                }

                // An empty folderId after the loop logs one summary line. Error holds the last
                // reason recorded.
                if (string.IsNullOrEmpty(folderId))
                {
                    m_objLogger?.WriteLog(
                        "[ERROR] CreateFolder failed after all retries. userId=" + UserId + ", name=" + Name,
                        529,
                        "CreateFolder");
                }

                return folderId;
            }
            catch (Exception ex)
            {
                // Covers failures outside the attempt loop. folderId is still the empty initial
                // value here.
                Error = ex.Message;
                m_objLogger?.WriteLog($"[EXCEPTION] CreateFolder outer catch. userId={UserId}, Error={ex}", 537, "CreateFolder");
                return folderId;
            }
        }
        /// <summary>
        /// Lists the direct child folders of the user's root, or of folderId when given, following
        /// every page. Subfolders of the returned folders are not fetched. A failed page returns
        /// the folders gathered so far, with error set.
        /// </summary>
        public List<GraphMailFolder> GetMailFolders(ref string error, string userId, string folderId = null)
        {
            error = string.Empty;
            List<GraphMailFolder> allFolders = new List<GraphMailFolder>();

            try
            {
                string url;

                // $top=50 asks for up to 50 folders per page; the rest arrive through NextLink.
                if (string.IsNullOrEmpty(folderId))
                {
                    url = "https://graph.microsoft.com/v1.0/users/" + userId + "/mailFolders?$top=50";
                    m_objLogger?.WriteLog(
                        "[INFO] Fetching root mail folders.",
                        555,
                        "GetMailFolders");
                }
                else
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{userId}/mailFolders/{folderId}/childFolders?$top=50";
                    m_objLogger?.WriteLog(
                        "[INFO] Fetching child folders for folderId=" + folderId,
                        560,
                        "GetMailFolders");
                }

                // Used only in log lines.
                int pageCount = 0;

                // Runs until a page has no next link. Each next link is a full URL used unchanged,
                // because the client is built from url inside the lambda.
                while (!string.IsNullOrEmpty(url))
                {
                    pageCount++;

                    m_objLogger?.WriteLog(
                        $"[DEBUG] Processing mail folder page {pageCount}. URL={url}",
                        568,
                        "GetMailFolders");
                    string lambdaError = string.Empty;
                    // RetryHelper runs the lambda for the current page only; each page gets its
                    // own retries and token.
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        string token = m_objTokenHandler.GetToken(ref lambdaError);

                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog(
                                $"[ERROR] Token error. userId={userId}, Error={lambdaError}",
                                578,
                                "GetMailFolders");

                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lambdaError
                            };
                        }

                        // Built inside the lambda so it always targets the url of the page being
                        // fetched.
                        var client = new RestClient(url);
                        var request = new RestRequest();

                        request.AddHeader("Authorization", "Bearer " + token);

                        return client.ExecuteGet(request);

                    }, ref error, m_objLogger, m_CExeHandler);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        error = lambdaError;
                        m_objLogger?.WriteLog($"[ERROR] Token error after retry. userId={userId}, Error={lambdaError}", 597, "GetMailFolders");

                    }

                    // A failed page ends the method with the partial list. error becomes the
                    // response body, replacing any token error copied above.
                    if (!response.IsSuccessful)
                    {
                        error = response.Content;

                        m_objLogger?.WriteLog(
                            $"[ERROR] GetMailFolders API failed. Status={response.StatusCode}, Error={response.Content}",
                            603,
                            "GetMailFolders");

                        return allFolders;
                    }

                    //  Deserialize flat JSON to typed object
                    var result = JsonConvert.DeserializeObject<GraphMailFolderResponse>(response.Content);

                    // A page whose value is missing or empty adds nothing, but paging still
                    // continues when NextLink is set.
                    if (result?.value != null && result.value.Count > 0)
                    {
                        allFolders.AddRange(result.value);

                        m_objLogger?.WriteLog(
                            $"[INFO] Fetched {result.value.Count} folders. Total={allFolders.Count}",
                            612,
                            "GetMailFolders");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] No folders found in this page.",
                            616,
                            "GetMailFolders");
                    }

                    if (!string.IsNullOrEmpty(result?.NextLink))
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next folder page.",
                            621,
                            "GetMailFolders");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[INFO] No more folder pages.",
                            625,
                            "GetMailFolders");
                    }

                    // A null result or a missing NextLink ends the loop.
                    url = result?.NextLink;
                }

                m_objLogger?.WriteLog(
                    $"[SUCCESS] GetMailFolders completed. Total folders={allFolders.Count}, userId={userId}",
                    631,
                    "GetMailFolders");

                return allFolders;
            }
            catch (Exception ex)
            {
                error = ex.Message;

                m_objLogger?.WriteLog(
                    $"[EXCEPTION] GetMailFolders failed. userId={userId}, Error={ex}",
                    638,
                    "GetMailFolders");

                return allFolders;
            }
        }

        public MessageOperationResult GetMessages(
    string UserId,
    string FolderId,
    ref String error)
        {
            MessageOperationResult objResult = new MessageOperationResult();
            List<MailMessageInfo> allMessages = new List<MailMessageInfo>();
            error = string.Empty;

            try
            {
                string nextUrl =
                    $"https://graph.microsoft.com/v1.0/users/{UserId}/mailFolders/{FolderId}/messages?$select=id,createdDateTime";

                int pageCount = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageCount++;

                    m_objLogger?.WriteLog(
                        $"[DEBUG] Processing message page {pageCount}. URL={nextUrl}",
                        660,
                        "GetMessages");
                    // The client base is the v1.0 root. Inside the lambda, the v1.0 prefix is
                    // removed from each page URL, leaving only the /users/... path and its query
                    // string.
                    var client = new RestClient("https://graph.microsoft.com/v1.0");
                    string lambdaError = string.Empty;
                    // Each page gets its own RetryHelper run and its own token.
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                         string token = m_objTokenHandler.GetToken(ref lambdaError);

                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog(
                                $"[ERROR] Token generation failed. userId={UserId}, Error={lambdaError}",
                                671,
                                "GetMessages");

                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lambdaError
                            };
                        }

                        var request = new RestRequest(
                            nextUrl.Replace("https://graph.microsoft.com/v1.0", ""),
                            Method.Get
                        );

                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Accept", "application/json");

                        m_objLogger?.WriteLog(
                            "[INFO] Sending request to Graph API for messages.",
                            683,
                            "GetMessages");

                        return client.Execute(request);
                    }, ref error, m_objLogger, m_CExeHandler);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        error = lambdaError;
                        m_objLogger?.WriteLog(
                            $"[ERROR] Token error after retry. userId={UserId}, Error={lambdaError}",
                            692,
                            "GetMessages");

                    }

                    // On a failed page the messages gathered so far are not returned. The result
                    // carries IsSuccess false and the response body, and Data is not set.
                    if (!response.IsSuccessful)
                    {
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = response.Content;

                        m_objLogger?.WriteLog(
                            $"[ERROR] GetMessages API failed. Status={response.StatusCode}, Error={response.Content}",
                            700,
                            "GetMessages");

                        return objResult;
                    }

                    // A body that is not JSON throws here and ends in the outer catch.
                    var result = Newtonsoft.Json.Linq.JObject.Parse(response.Content);

                    int messageCount = 0;

                    try
                    {
                        // A page without a value array makes this loop throw, and the catch below
                        // turns that into a failed result.
                        foreach (var item in result["value"])
                        {
                            // An item whose createdDateTime is missing or unparsable is skipped
                            // silently. A trailing Z in the timestamp makes DateTime.Parse return
                            // local time.
                            try
                            {
                                allMessages.Add(new MailMessageInfo
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });
                            }
                            catch
                            {
                            }
                            // Counts every item on the page, skipped ones included, so the logged
                            // count can exceed the number added.
                            messageCount++;
                        }

                        m_objLogger?.WriteLog(
                            $"[INFO] Fetched {messageCount} messages in page {pageCount}. Total={allMessages.Count}",
                            726,
                            "GetMessages");
                    }
                    catch (Exception ex)
                    {
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = ex.Message;
                        objResult.Exception = ex;
                        error = ex.Message;

                        m_objLogger?.WriteLog(
                            $"[ERROR] Parsing failed. userId={UserId}, folderId={FolderId}, Error={ex}",
                            735,
                            "GetMessages");

                        return objResult;
                    }

                    // A missing @odata.nextLink ends the loop after this page.
                    nextUrl = result["@odata.nextLink"]?.ToString();

                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next message page.",
                            744,
                            "GetMessages");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[INFO] No more message pages.",
                            748,
                            "GetMessages");
                    }
                }

                // Success is set only after the last page, with the full list as Data.
                objResult.IsSuccess = true;
                objResult.Data = allMessages;

                m_objLogger?.WriteLog(
                    $"[SUCCESS] GetMessages completed. Total messages={allMessages.Count}, userId={UserId}",
                    755,
                    "GetMessages");

                return objResult;
            }
            catch (Exception ex)
            {
                objResult.IsSuccess = false;
                objResult.ErrorMessage = ex.Message;
                objResult.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog(
                    $"[EXCEPTION] GetMessages failed. userId={UserId}, folderId={FolderId}, Error={ex}",
                    766,
                    "GetMessages");

                return objResult;
            }
        }

        /// <summary>
        /// Pages exactly like the folder overload, but the URL is /users/ followed by Path and then
        /// /messages, so Path must hold the user segment and any folder part. UserId appears only
        /// in log lines.
        /// </summary>
        public MessageOperationResult GetMessages(
    string UserId,
    ref String error,
    string Path)
        {
            MessageOperationResult objResult = new MessageOperationResult();
            List<MailMessageInfo> allMessages = new List<MailMessageInfo>();
            error = string.Empty;

            try
            {
                // Path u/mailFolders/f gives /users/u/mailFolders/f/messages with the same
                // $select.
                string nextUrl =
                    "https://graph.microsoft.com/v1.0/users/" +
                    Path +
                    "/messages?$select=id,createdDateTime";

                int pageCount = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageCount++;

                    m_objLogger?.WriteLog(
                        $"[DEBUG] Processing message page {pageCount}. URL={nextUrl}",
                        790,
                        "GetMessages");

                    // Same v1.0 base; the prefix is removed from each page URL inside the lambda.
                    var client = new RestClient("https://graph.microsoft.com/v1.0");
                    string lambdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {
                        string token = m_objTokenHandler.GetToken(ref lambdaError);

                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog(
                                $"[ERROR] Token generation failed. userId={UserId}, Error={lambdaError}",
                                801,
                                "GetMessages");

                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lambdaError
                            };
                        }

                        var request = new RestRequest(
                            nextUrl.Replace("https://graph.microsoft.com/v1.0", ""),
                            Method.Get
                        );

                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Accept", "application/json");

                        m_objLogger?.WriteLog(
                            "[INFO] Sending request to Graph API for messages.",
                            813,
                            "GetMessages");

                        return client.Execute(request);

                    }, ref error, m_objLogger, m_CExeHandler);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        error = lambdaError;
                        m_objLogger?.WriteLog(
                            $"[ERROR] Token error after retry. userId={UserId}, Error={lambdaError}",
                            822,
                            "GetMessages");


                    }

                    // As in the other overload, a failed page drops the messages gathered so far
                    // and leaves Data unset.
                    if (!response.IsSuccessful)
                    {
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = response.Content;

                        m_objLogger?.WriteLog(
                            $"[ERROR] GetMessages API failed. Status={response.StatusCode}, Error={response.Content}",
                            830,
                            "GetMessages");

                        return objResult;
                    }

                    var result = Newtonsoft.Json.Linq.JObject.Parse(response.Content);

                    int messageCount = 0;

                    try
                    {
                        // A missing value array throws into the catch below; a bad single item is
                        // skipped.
                        foreach (var item in result["value"])
                        {
                            try
                            {
                                allMessages.Add(new MailMessageInfo
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });
                            }
                            catch
                            {
                            }

                            // Counts skipped items too, as in the other overload.
                            messageCount++;
                        }

                        m_objLogger?.WriteLog(
                            $"[INFO] Fetched {messageCount} messages in page {pageCount}. Total={allMessages.Count}",
                            857,
                            "GetMessages");
                    }
                    catch (Exception ex)
                    {
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = ex.Message;
                        objResult.Exception = ex;
                        error = ex.Message;

                        m_objLogger?.WriteLog(
                            $"[ERROR] Parsing failed. userId={UserId}, folderId={Path}, Error={ex}",
                            866,
                            "GetMessages");

                        return objResult;
                    }

                    // A missing next link ends the loop.
                    nextUrl = result["@odata.nextLink"]?.ToString();

                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next message page.",
                            875,
                            "GetMessages");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[INFO] No more message pages.",
                            879,
                            "GetMessages");
                    }
                }

                // Data gets the full list only after the last page.
                objResult.IsSuccess = true;
                objResult.Data = allMessages;

                m_objLogger?.WriteLog(
                    $"[SUCCESS] GetMessages completed. Total messages={allMessages.Count}, userId={UserId}",
                    886,
                    "GetMessages");

                return objResult;
            }
            catch (Exception ex)
            {
                objResult.IsSuccess = false;
                objResult.ErrorMessage = ex.Message;
                objResult.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog(
                    $"[EXCEPTION] GetMessages failed. userId={UserId}, folderId={Path}, Error={ex}",
                    897,
                    "GetMessages");

                return objResult;
            }
        }
        /// <summary>
        /// Lists message ids and creation times for one folder like GetMessages, but returns the
        /// list itself rather than a result object. Failures show only through error and the log.
        /// </summary>
        public  List<MailMessageInfo> GetMailItemList(string userId,string folderId, ref String error)
        {
            // Only a holder here; its Data property is what every path returns.
            MessageOperationResult objResult = new MessageOperationResult();
            List<MailMessageInfo> allMessages = new List<MailMessageInfo>();

            error = string.Empty;

            try
            {
                // Already relative to the client's v1.0 base, so the first request needs no prefix
                // removal.
                string nextUrl = $"/users/{userId}/mailFolders/{folderId}/messages?$select=id,createdDateTime";

                int pageCount = 0;

                while (!string.IsNullOrEmpty(nextUrl))
                {
                    pageCount++;

                    m_objLogger?.WriteLog(
                        $"[DEBUG] Processing mail page {pageCount}. URL={nextUrl}",
                        922,
                        "GetMailItemList");
                    string lambdaError = string.Empty;
                    var response = RetryHelper.ExecuteWithRetry(() =>
                    {

                        string token = m_objTokenHandler.GetToken(ref lambdaError);

                        if (!string.IsNullOrEmpty(lambdaError))
                        {
                            m_objLogger?.WriteLog($"[ERROR] Token generation failed. userId={userId}, Error={lambdaError}", 932, "GetMailItemList");

                            return new RestResponse
                            {
                                StatusCode = System.Net.HttpStatusCode.Unauthorized,
                                Content = lambdaError
                            };
                        }

                        // A new client per run, pointed at the v1.0 root.
                        var client = new RestClient("https://graph.microsoft.com/v1.0");
                        var request = new RestRequest(nextUrl, Method.Get);

                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Accept", "application/json");

                        m_objLogger?.WriteLog("[INFO] Sending request to Graph API for mail fetch.", 945, "GetMailItemList");

                        return client.Execute(request);

                    }, ref error, m_objLogger, m_CExeHandler);

                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        error = lambdaError;
                        m_objLogger?.WriteLog(
                            $"[ERROR] Token error after retry. userId={userId}, Error={lambdaError}",
                            954,
                            "GetMailItemList");


                    }

                    // A failed page returns objResult.Data, which this method has not set on this
                    // path, rather than the messages gathered so far. error is not assigned the
                    // response body here.
                    if (!response.IsSuccessful)
                    {
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = response.Content;
                        

                        m_objLogger?.WriteLog($"[ERROR] GetMailItemList API failed. Status={response.StatusCode}, Error={response.Content}", 962, "GetMailItemList");

                        return objResult.Data;
                    }

                    var result = Newtonsoft.Json.Linq.JObject.Parse(response.Content);

                    int messageCount = 0;

                    try
                    {
                        foreach (var item in result["value"])
                        {
                            try
                            {
                                allMessages.Add(new MailMessageInfo
                                {
                                    MessageId = item["id"]?.ToString(),
                                    CreatedDateTime = DateTime.Parse(item["createdDateTime"]?.ToString())
                                });

                                // Unlike GetMessages, only items that were actually added are
                                // counted.
                                messageCount++;
                            }
                            catch
                            {
                                // ignore single item parse failure
                            }
                        }

                        m_objLogger?.WriteLog(
                            $"[INFO] Fetched {messageCount} messages in page {pageCount}. Total={allMessages.Count}",
                            988,
                            "GetMailItemList");
                    }
                    catch (Exception ex)
                    {
                        objResult.IsSuccess = false;
                        objResult.ErrorMessage = ex.Message;
                        objResult.Exception = ex;
                        error = ex.Message;

                        m_objLogger?.WriteLog(
                            $"[ERROR] Parsing failed. userId={userId}, folderId={folderId}, Error={ex}",
                            997,
                            "GetMailItemList");

                        // Parsing failure returns Data the same way, with error set to the
                        // exception message.
                        return objResult.Data;
                    }

                    nextUrl = result["@odata.nextLink"]?.ToString();

                    if (!string.IsNullOrEmpty(nextUrl))
                    {
                        m_objLogger?.WriteLog(
                            "[DEBUG] Moving to next mail page.",
                            1006,
                            "GetMailItemList");
                        // Next links are full URLs. The v1.0 prefix is removed here, before the
                        // next request, because the client base already includes it.
                        nextUrl = nextUrl.Replace("https://graph.microsoft.com/v1.0", "");
                    }
                    else
                    {
                        m_objLogger?.WriteLog(
                            "[INFO] No more mail pages.",
                            1012,
                            "GetMailItemList");
                    }
                }

                objResult.IsSuccess = true;
                objResult.Data = allMessages;

                m_objLogger?.WriteLog(
                    $"[SUCCESS] GetMailItemList completed. Total messages={allMessages.Count}, userId={userId}, folderId={folderId}",
                    1019,
                    "GetMailItemList");

                // Data was set to the full list just above, so a complete run returns every
                // message gathered.
                return objResult.Data;
            }
            catch (Exception ex)
            {
                objResult.IsSuccess = false;
                objResult.ErrorMessage = ex.Message;
                objResult.Exception = ex;
                error = ex.Message;

                m_objLogger?.WriteLog(
                    $"[EXCEPTION] GetMailItemList failed. userId={userId}, folderId={folderId}, Error={ex}",
                    1030,
                    "GetMailItemList");

                // An exception returns Data without the gathered list, with error set to the
                // exception message.
                return objResult.Data;
            }
        }

    }



}
