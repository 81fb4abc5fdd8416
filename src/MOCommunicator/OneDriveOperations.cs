/*
 * Wraps Microsoft Graph OneDrive REST calls for a user's drive: whole-file and chunked uploads,
 * folder creation, ranged downloads, paged child listings, and reading and changing item
 * permissions. Small files go up in one PUT through UploadFileWithoutChunk; larger ones need
 * GetUploadSession first, then repeated UploadFileChunk calls against the URL it returns, and the
 * chunk response that carries an id yields the item id. Most methods fetch a bearer token from the
 * shared token handler on each attempt, log through the shared logger, and report failures through
 * a ref error string instead of throwing. The hand-written retry loops call ConnectivityGuard
 * after each failed response, and all but GetUploadSession's also stop early when the shared
 * execution handler reports Pausing. The remaining calls hand their request-building lambda to
 * RetryHelper.
 */
using System;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonAPI;
using System.Net;
using System.Threading;
using LocalOprations;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MOCommunicator
{
    /// <summary>
    /// Keeps no per-call state beyond its three collaborators. Each method builds its own
    /// RestClient and requests, so calls do not share HTTP objects.
    /// </summary>
    public class OneDriveOperations
    {
        /// <summary>
        /// Queried inside each attempt or lambda call, so a retry after a long wait uses whatever
        /// token the handler returns at that moment rather than one fetched at method entry.
        /// </summary>
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger;
        /// <summary>
        /// Polled for StatusEnum.Pausing at the top of most hand-written retry loops, and passed on
        /// to ConnectivityGuard and to RetryHelper.
        /// </summary>
        private CExecutionHandlerForBackend m_CExeHandler;
       
        /// <summary>
        /// Stores the three collaborators as given, without null checks.
        /// </summary>
        public OneDriveOperations(TokkenHandler objTokenHandler, LogGenerator objLogger,CExecutionHandlerForBackend executionHandler)
        {
            m_objTokenHandler = objTokenHandler;
            m_objLogger = objLogger;
            m_CExeHandler = executionHandler;
        }

        /// <summary>
        /// Sends the whole byte array in one PUT to the item's content path, under the parent
        /// folder or under the drive root when ParentFolderId is null or empty. Returns the new
        /// item's id, or null after a pause, three failed attempts or a bad-request response. Error
        /// holds the last failure text; after a success it keeps whatever was set during that
        /// attempt, normally the empty string.
        /// </summary>
        public string UploadFileWithoutChunk(string ParentFolderId, string UserId, string FileName, byte[] fileContent, ref string Error)
        {
            string FileId = null;
            try
            {
                string url = "";
                // Escaping keeps spaces, '#', '?' and similar characters from breaking the
                // path-based address; for example 'Q1 report.pdf' becomes 'Q1%20report.pdf' inside
                // the root:/…:/content segment.
                string EncodedFilename = System.Uri.EscapeDataString(FileName);
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{UserId}/drive/root:/{EncodedFilename}:/content";
                }
                else
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{UserId}/drive/items/{ParentFolderId}:/{EncodedFilename}:/content";
                }
                // At most three attempts. The sleep below grows by ten seconds per attempt, so the
                // attempts start after 0, 10 and 20 seconds of waiting, plus any Retry-After wait
                // taken after a throttled response.
                for (int i = 0; i < 3; i++)
                {
                    
                        // Cleared per attempt so Error describes only the latest attempt; the
                        // token call below may write into it again.
                        Error = "";
                        m_objLogger.WriteLog($"Upload attempt {i + 1} for file {FileName}");
                    try
                    {
                        // Checked before the sleep, so a pause requested during the sleep still
                        // lets this attempt's request go out; the next check happens on the
                        // following pass.
                        if (m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Pausing)
                        {
                            m_objLogger.WriteLog("Job stopping requested. Exiting folder enumeration.");
                            return null;
                        }
                        Thread.Sleep(i * 10000);
                        // Error doubles as the token handler's ref output. A token failure is only
                        // logged here, and the attempt continues with the returned string.
                        string token = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger.WriteLog(" Error not able to get access token");
                        }
                        // A new client on every attempt; the absolute URL is given to the request
                        // rather than to the client.
                        var client = new RestClient();
                        var request = new RestRequest(url, Method.Put);
                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddHeader("Content-Type", "application/octet-stream");
                        // The byte array becomes the raw request body under the octet-stream type,
                        // so the file content is sent as-is with no multipart wrapping.
                        request.AddParameter("application/octet-stream", fileContent, ParameterType.RequestBody);

                        var response = client.Execute(request);
                         
                        // In RestSharp, IsSuccessful requires a 2xx status and a completed
                        // transport; anything else goes to the failure branch.
                        if (response.IsSuccessful)
                        {
                            m_objLogger.WriteLog("File uploaded successfully: " + FileName);
                            // The id is read through a dynamic Newtonsoft object. If the JSON has
                            // no id member, FileId becomes null, yet the loop still ends as a
                            // success.
                            var jsonObj = JsonConvert.DeserializeObject<dynamic>(response.Content);
                            FileId = jsonObj.id;
                            m_objLogger.WriteLog("Uploaded File ID: " + FileId);
                            break;
                        }
                        else
                        {
                            // Called on every failed response, before the failure text is examined
                            // and before the next attempt's sleep.
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            // A client-side error message takes precedence when present; otherwise
                            // the raw response body, holding Graph's JSON error, becomes the text
                            // that the checks below search.
                            if (response.ErrorMessage != null)
                            {
                                Error = response.ErrorMessage;
                            }
                            else
                            {
                                Error = response.Content;
                            }
                            // The lowercased checks below match either the camel-case code or a
                            // spaced phrase. Failures that match neither, such as a 401 or a 500
                            // body, fall through to the next attempt with only the linear delay.
                            m_objLogger.WriteLog($"request failed at {i} try");
                            // If the response is a bad request, we don't want to retry periodically, so we break out of the loop.
                            if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                            {
                                // Leaving here keeps FileId null, so the method returns null with
                                // Error still holding the bad-request text.
                                break;
                            }
                            else if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                            {
                                //https://learn.microsoft.com/en-us/graph/throttling-limits
                                if (response.Headers != null)
                                {
                                    // Search for the specific Retry-After string header
                                    var retryHeader = response.Headers.FirstOrDefault(h =>
                                        h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                    if (retryHeader != null)
                                    {
                                        // Retry-After can be seconds (integer) or a date.
                                        // Usually for Graph, it's a simple number of seconds.
                                        if (int.TryParse(retryHeader.Value?.ToString(), out int retryAfter))
                                        {
                                            // A Retry-After of 5 gives a 5000 ms sleep here; the
                                            // next pass then adds its own i * 10000 sleep. So a
                                            // throttle on the first attempt delays the second by
                                            // 15 seconds, while a date-valued header fails
                                            // TryParse and adds nothing.
                                            Thread.Sleep(retryAfter * 1000);
                                        }
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // An exception, such as a JSON parse failure on a success body, records
                        // its message and lets the loop try again. Unlike the bad-request branch,
                        // it does not stop the retries.
                        Error = ex.Message;
                        m_objLogger.WriteLog($"Upload attampt exception {i} try for {FileName}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when building the URL throws, for example when a null FileName makes
                // EscapeDataString throw. Error is not set on this path, and the method returns
                // null.
                m_objLogger.WriteLog("Upload exception for " + FileName + ": " + ex.Message);
            }
            return FileId;
        }
      

        /// <summary>
        /// Sends one byte range of a file to an upload-session URL obtained from GetUploadSession
        /// and reports whether the server accepted it. The range is inclusive, so endOffset is the
        /// last byte index and ContentArray.Length must equal endOffset - startOffset + 1. For a
        /// 1,000,000-byte file, a first chunk of 327,680 bytes is sent as 'bytes 0-327679/1000000'.
        /// </summary>
        public UploadResult UploadFileChunk(string ParentFolderId, string UploadURL, string UserId, long totalFileSize, long startOffset, long endOffset, byte[] ContentArray, ref string Error)
        {
            // Starts as not uploaded, and is returned unchanged after a pause, three failures or a
            // bad request.
            UploadResult objResult = new UploadResult()
            {
                IsUploaded = false,
                FileId = null
            };
            try
            {
                long iOffset = startOffset;
                long iEnd = endOffset;
                int iContentLength = ContentArray.Length;
              
                // The session URL serves as the client's base address, with an empty resource on
                // the request. No Authorization header is added, because Graph upload-session URLs
                // carry their own authorization.
                var client = new RestClient(UploadURL);
                // Built once outside the loop and re-sent on each attempt with the same headers
                // and body.
                var request = new RestRequest("", Method.Put);
                request.AddHeader("Content-Length", iContentLength.ToString());
                request.AddHeader("Content-Range", $"bytes {iOffset}-{iEnd}/{totalFileSize}");                
                request.AddParameter("application/octet-stream", ContentArray, ParameterType.RequestBody);
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        // Cleared per attempt. The catch below only logs, so when an attempt
                        // throws, Error stays empty for that pass.
                        Error = "";
                        if (m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Pausing)
                        {
                            m_objLogger.WriteLog("Job stopping requested. Exiting folder enumeration.");
                            return objResult;
                        }
                        Thread.Sleep(i * 10000);
                        var response = client.Execute(request);
                        if (response.IsSuccessful)
                        {
                            var strResponse = response.Content;
                           
                            // A successful body that is empty or lacks an "id" key skips the parse
                            // but still counts as uploaded. Only a body that names an id fills
                            // FileId, which is how the caller recognizes the finished item.
                            if (!string.IsNullOrEmpty(strResponse))
                            {
                                if (strResponse != null)
                                {
                                    if (strResponse.Contains("\"id\""))
                                    {
                                        var jsonObj = JsonConvert.DeserializeObject<dynamic>(strResponse);
                                        objResult.FileId = jsonObj.id;
                                      
                                        m_objLogger.WriteLog("Final File ID: " + objResult.FileId);
                                    }

                                }
                            }
                            // Set for any successful status, whether or not an id was found.
                            objResult.IsUploaded=true;
                            break;
                        }
                        else
                        {
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            if (response.ErrorMessage != null)
                            {
                                Error = response.ErrorMessage;
                            }
                            else
                            {
                                Error = response.Content;
                            }
                            m_objLogger.WriteLog(Error);
                            // If the response is a bad request, we don't want to retry periodically, so we break out of the loop.
                            if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                            {
                                // Stops retrying; the result keeps IsUploaded = false and FileId =
                                // null.
                                break;
                            }
                            else if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                            {
                                //https://learn.microsoft.com/en-us/graph/throttling-limits
                                if (response.Headers != null)
                                {
                                    // Search for the specific Retry-After string header
                                    var retryHeader = response.Headers.FirstOrDefault(h =>
                                        h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                    if (retryHeader != null)
                                    {
                                        // Retry-After can be seconds (integer) or a date.
                                        // Usually for Graph, it's a simple number of seconds.
                                        if (int.TryParse(retryHeader.Value?.ToString(), out int retryAfter))
                                        {
                                            // Same Retry-After handling as the whole-file upload:
                                            // seconds times 1000, with the next pass's own linear
                                            // sleep added on top.
                                            Thread.Sleep(retryAfter * 1000);
                                        }
                                    }
                                }
                            }
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        m_objLogger.WriteLog($"Chunk upload exception attampt {i}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only if setup before the loop throws, for instance on a null
                // ContentArray or an unusable UploadURL. The result then reports the chunk as not
                // uploaded.
                m_objLogger.WriteLog("Chunk upload exception: " + ex.Message);
            }
            return objResult;
        }

        /// <summary>
        /// Posts createUploadSession for the file's path under the parent folder, or under the
        /// drive root when ParentFolderId is null or empty. Returns the session's uploadUrl for
        /// UploadFileChunk, or an empty string when every attempt fails or a bad request ends the
        /// loop. Unlike the other hand-written loops, this one does not check for a pause.
        /// </summary>
        public string GetUploadSession(string FileName, string ParentFolderId, string UserId, ref string Error)
        {
            string uploadUrl = "";
            try
            {

                string url = "";
                string EncodedFilename = System.Uri.EscapeDataString(FileName);
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{UserId}/drive/root:/{EncodedFilename}:/createUploadSession";
                }
                else
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{UserId}/drive/items/{ParentFolderId}:/{EncodedFilename}:/createUploadSession";
                }
                // One client bound to the session-creation URL, reused by each attempt's freshly
                // built request.
                var client = new RestClient(url);
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        Error = "";
                        
                            Thread.Sleep(i * 10000);
                            string token = m_objTokenHandler.GetToken(ref Error);
                            if (!string.IsNullOrEmpty(Error))
                            {
                                m_objLogger.WriteLog(" Error not able to get access token :" + Error);
                            }
                            var request = new RestRequest("", Method.Post);
                            request.AddHeader("Authorization", "Bearer " + token);
                            request.AddHeader("Content-Type", "application/json");
                            // The dictionary serializes as an item object whose
                            // '@microsoft.graph.conflictBehavior' key, a name an anonymous type
                            // member could not have, is set to 'replace'. As a result, an existing
                            // file of the same name is replaced rather than renamed or rejected.
                            var body = new
                            {
                                item = new Dictionary<string, string>
                                {
                                    ["@microsoft.graph.conflictBehavior"] = "replace",
                                    ["name"] = FileName
                                }
                            };

                            request.AddJsonBody(body);
                            var response = client.Execute(request);

                            if (response.IsSuccessful)
                            {

                                // If the success body has no uploadUrl, the indexer returns null
                                // and ToString throws. The catch records that message and the loop
                                // tries again.
                                uploadUrl = JObject.Parse(response.Content)["uploadUrl"].ToString();
                                break;
                            }
                            else
                            {
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            if (response.ErrorMessage != null)
                            {
                                    Error = response.ErrorMessage;
                                }
                                else
                                {
                                    Error = response.Content;
                                }
                                m_objLogger.WriteLog(Error);
                                // If the response is a bad request, we don't want to retry periodically, so we break out of the loop.
                                if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                                {
                                    // A bad request ends the loop with uploadUrl still empty.
                                    break;
                                }
                                else if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                                {
                                    //https://learn.microsoft.com/en-us/graph/throttling-limits
                                    if (response.Headers != null)
                                    {
                                        // Search for the specific Retry-After string header
                                        var retryHeader = response.Headers.FirstOrDefault(h =>
                                            h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                        if (retryHeader != null)
                                        {
                                            // Retry-After can be seconds (integer) or a date.
                                            // Usually for Graph, it's a simple number of seconds.
                                            if (int.TryParse(retryHeader.Value?.ToString(), out int retryAfter))
                                            {
                                                // Converts the Retry-After seconds to milliseconds;
                                                // the next pass still adds its own linear sleep.
                                                Thread.Sleep(retryAfter * 1000);
                                            }
                                        }
                                    }
                                }
                                
                            }
                        
                    }
                    catch (Exception ex)
                    {
                        // Records the exception text so that, if this was the last attempt, the
                        // caller sees why no URL came back.
                        Error = ex.Message;
                        m_objLogger.WriteLog($"[Exception]: failed to get uploading session url at attampt {i}: {ex.Message}");
                    }
                }
            }
            catch
            {
                // Reached when building the URL throws, such as for a null FileName; Error is left
                // as it was and the empty string is returned.
                m_objLogger.WriteLog("[Exception]: failed to get uploading session url ");
            }

            return uploadUrl;
        }

        /// <summary>
        /// Creates a child folder under the given parent, or under the drive root when
        /// ParentFolderId is null or empty, and returns its id. Returns an empty string after a
        /// pause, a bad request or three failed attempts. The body carries no conflict behavior.
        /// </summary>
        public string CreateFolder(string Name, string ParentFolderId, string UserId, ref string Error)
        {
            string outputFolderId = "";
            try
            {
               
                string url = "";
                if (string.IsNullOrEmpty(ParentFolderId))
                {
                    url = "https://graph.microsoft.com/v1.0/users/" + UserId + "/drive/root/children";
                }
                else
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{UserId}/drive/items/{ParentFolderId}/children";
                }
                // Built once and serialized on every attempt. The empty 'folder' object is what
                // marks the new item as a folder instead of a file.
                var body = new
                {
                    name = Name,
                    folder = new { } // Empty object for folder creation
                };
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        Error = "";
                        if (m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Pausing)
                        {
                            m_objLogger.WriteLog("Job stopping requested. Exiting folder enumeration.");
                            return outputFolderId;
                        }
                        Thread.Sleep(i * 10000);
                        // Both the client and the request receive the absolute URL, and both are
                        // rebuilt each attempt around a freshly fetched token.
                        var client = new RestClient(url);
                        string token = m_objTokenHandler.GetToken(ref Error);
                        if (!string.IsNullOrEmpty(Error))
                        {
                            m_objLogger.WriteLog(" Error not able to get access token");
                        }

                        var request = new RestRequest(url, Method.Post);
                        request.AddHeader("Authorization", "Bearer " + token);
                        request.AddJsonBody(body);

                        var response = client.Execute(request);
                        if (response.IsSuccessful)
                        {
                            // The null-conditional keeps a body without an id from throwing;
                            // outputFolderId then becomes null rather than empty, and the loop
                            // still ends.
                            outputFolderId = JObject.Parse(response.Content)["id"]?.ToString();
                            break;
                        }
                        else
                        {
                            ConnectivityGuard.WaitUntilInternetAvailable(m_objLogger, m_CExeHandler);
                            if (response.ErrorMessage != null)
                            {
                                Error = response.ErrorMessage;
                            }
                            else
                            {
                                Error = response.Content;
                            }
                            m_objLogger.WriteLog(Error);
                            // If the response is a bad request, we don't want to retry periodically, so we break out of the loop.
                            if (Error.ToLower().Contains("bad request") || Error.ToLower().Contains("badrequest"))
                            {
                                break;
                            }
                            else if (Error.ToLower().Contains("applicationthrottled") || Error.ToLower().Contains("application throttled"))
                            {
                                //https://learn.microsoft.com/en-us/graph/throttling-limits
                                if (response.Headers != null)
                                {
                                    // Search for the specific Retry-After string header
                                    var retryHeader = response.Headers.FirstOrDefault(h =>
                                        h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));

                                    if (retryHeader != null)
                                    {
                                        // Retry-After can be seconds (integer) or a date.
                                        // Usually for Graph, it's a simple number of seconds.
                                        if (int.TryParse(retryHeader.Value?.ToString(), out int retryAfter))
                                        {
                                            Thread.Sleep(retryAfter * 1000);
                                        }
                                    }
                                }
                            }

                        }
                       
                    }
                    catch (Exception ex)
                    {
                        Error = ex.Message;
                        // Error holds this exception's message, so the final attempt's failure is
                        // what the caller sees.
                        m_objLogger.WriteLog($"Folder creation failed attampt {i}: {Error}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the current Error text rather than the exception message, so this line
                // shows the last failure recorded before the throw.
                m_objLogger.WriteLog("Folder creation failed: " + Error);
            }
            return outputFolderId;
        }

        /// <summary>
        /// Downloads the inclusive byte range startOffset..endOffset of a drive item through an
        /// HTTP Range header, and returns the bytes, or null on failure. For 4,096 bytes at offset
        /// 8,192, the header is 'bytes=8192-12287'. Retries are handed to RetryHelper with the
        /// logger, the job handler and the arguments 3 and 10000.
        /// </summary>
        public byte[] GetBytesFromFile(string UserId, string fileId, long fileSize, long startOffset, long endOffset, ref string Error)
        {
            string lambdaError;
            byte[] contentArray = null;
            try
            {
                 // A separate local is needed because C# lambdas cannot capture a ref parameter
                 // such as Error. The lambda writes token failures here, while RetryHelper
                 // receives Error itself.
                 lambdaError = "";
                var response = RetryHelper.ExecuteWithRetry(() =>
                 {
                     var localClient = new RestClient("https://graph.microsoft.com/v1.0");
                     string token = m_objTokenHandler.GetToken(ref lambdaError);
                     if (!string.IsNullOrEmpty(lambdaError))
                     {
                         m_objLogger.WriteLog(" Error not able to get access token");
                         // A synthetic response that is not successful and has no raw bytes. If
                         // RetryHelper hands it back, the check below returns null and copies its
                         // content, the token error text, into Error.
                         return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lambdaError };
                     }
                     var request = new RestRequest($"users/{UserId}/drive/items/{fileId}/content", Method.Get);
                     request.AddHeader("Authorization", "Bearer " + token);
                     request.AddHeader("Range", $"bytes={startOffset}-{endOffset}");

                     return localClient.Execute(request);
                 }, ref Error, m_objLogger, m_CExeHandler, 3, 10000);
                // The bytes are taken first and cleared again below when the status failed, so an
                // error body is never returned as file content.
                contentArray = response.RawBytes;
                if (!response.IsSuccessful || response.RawBytes == null)
                {
                    m_objLogger.WriteLog("download chunk failed " +response.Content +" ");
                    // Overwrites whatever RetryHelper wrote with the response body; for a failed
                    // download this is normally Graph's JSON error.
                    Error = response.Content;
                    contentArray = null;
                }
               
            }
            catch (Exception ex)
            {
                // An exception returns null but leaves Error as RetryHelper or an earlier step set
                // it.
                m_objLogger.WriteLog("Chunk error: " + ex.Message);
            }
            return contentArray;
        }

        public List<ItemDetails> GetItems(string folderId, string userId, ref string error)
        {
            // 1. Setup Base URL and Client
            string url;

            var client = new RestClient(); // This client is used for all requests
            // Initialize the Items list at the start - PREVENTS NULL
            var items = new List<ItemDetails>();
            // Starts null, not empty, so a run with no failures leaves it null unless RetryHelper
            // writes to it.
            error = null;
            try
            {
              
                if (string.IsNullOrEmpty(folderId))
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{userId}/drive/root/children";
                }
                else
                {
                    url = $"https://graph.microsoft.com/v1.0/users/{userId}/drive/items/{folderId}/children";
                }

                // Each pass fetches one page. url is then replaced by the next page's link, or set
                // to null to end the loop.
                while (!string.IsNullOrEmpty(url))
                {
                    try
                    {
                       
                            // Local copy for the lambda, since the ref parameter error cannot be
                            // captured; token failures land here and in the synthetic Unauthorized
                            // response.
                            var lambdaError = "";
                            var response = RetryHelper.ExecuteWithRetry(() =>
                            {
                                string token = m_objTokenHandler.GetToken(ref lambdaError);
                                if (!string.IsNullOrEmpty(lambdaError))
                                {
                                    m_objLogger.WriteLog(" Error not able to get access token");
                                    return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lambdaError };
                                }
                                var request = new RestRequest(url, Method.Get);
                                request.AddHeader("Authorization", "Bearer " + token);
                              
                                // Every page reuses the one client created above, while the
                                // request carries the full page URL.
                                return client.Execute(request);
                            }, ref error, m_objLogger, m_CExeHandler, 3, 10000);

                            // An empty body counts as a failure too. Only the status code is kept
                            // in error, and earlier pages' items are still returned.
                            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                            {
                                m_objLogger.WriteLog($"Graph error: {response.StatusCode}");
                                error = $"Graph error: {response.StatusCode}";
                                return items;
                            }

                            // The using declaration disposes the document at the end of this try
                            // block on every pass, after nextLink has been read from it.
                            using var doc = JsonDocument.Parse(response.Content);


                            // Parse the response content
                           
                                foreach (var element in doc.RootElement.GetProperty("value").EnumerateArray())
                                {
                                    // A missing id or name, or a non-integer size, throws inside
                                    // this try. Only that child is then logged and skipped, and
                                    // the rest of the page is still read.
                                    try
                                    {
                                        // Stays null when the child has no
                                        // parentReference.driveId.
                                        string currentDriveId = null;

                                        // Extract Drive ID from parentReference if available
                                        if (element.TryGetProperty("parentReference", out var parentRef))
                                        {
                                            if (parentRef.TryGetProperty("driveId", out var dId))
                                            {
                                                currentDriveId = dId.GetString();
                                            }
                                        }
                                      
                                        // isFile is true whenever the child lacks a 'folder'
                                        // facet, so anything that is not a folder counts as a
                                        // file. Size falls back to 0 and Lastupdatetime to null
                                        // when Graph omits them.
                                        var details = new ItemDetails
                                        {
                                            Id = element.GetProperty("id").GetString(),
                                            Name = element.GetProperty("name").GetString(),
                                        
                                            Size = element.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
                                            isFile = !element.TryGetProperty("folder", out _),
                                            DriveId = currentDriveId,
                                            Lastupdatetime = element.TryGetProperty("lastModifiedDateTime", out var dt)
                                            ? dt.GetDateTime()
                                            : (DateTime?)null
                                        
                                        };
                                        items.Add(details);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Log individual item error but continue the loop
                                        m_objLogger.WriteLog(ex.Message);
                                    }
                                }

                                // Check for nextLink to handle pagination
                                if (doc.RootElement.TryGetProperty("@odata.nextLink", out var nextLink))
                                {
                                    // nextLink holds a complete URL, so it replaces url as-is for
                                    // the next pass.
                                    url = nextLink.GetString();
                                }
                                else
                                {
                                    url = null;
                                }
                           
                       
                    }
                    catch (Exception ex)
                    {
                        // A parse or network exception ends the listing early, returning whatever
                        // items earlier pages yielded.
                        error = ex.Message;
                        m_objLogger.WriteLog("Exception error: in while loop of get items one drive " + ex.Message);
                        return items;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only if setup outside the page loop throws; items is still the
                // initialized list, possibly empty.
                error = ex.Message;
                m_objLogger.WriteLog("Exception error: " + ex.Message);
            }
            return items;
        }

        /// <summary>
        /// Works like the folder overload, but the URL is the Graph users base address followed by
        /// paths verbatim, with no escaping. paths must therefore begin with the user segment and
        /// carry the rest of the path. Both a collection response with a value array and a
        /// single-item response are handled, and items from this overload never carry
        /// Lastupdatetime.
        /// </summary>
        public List<ItemDetails> GetItems(string paths, ref string error)
        {
            string url;
            var client = new RestClient();

            var items = new List<ItemDetails>();
            error = null;

            try
            {
                // An empty path returns an empty list with error still null, so error alone does
                // not tell this apart from an empty folder.
                if (string.IsNullOrEmpty(paths))
                {
                    m_objLogger.WriteLog("GetItems called with an empty path.");
                    return items;
                }
                url = $"https://graph.microsoft.com/v1.0/users/" + paths;
                while (!string.IsNullOrEmpty(url))
                {
                    try
                    {
                        var lambdaError = "";
                        var response = RetryHelper.ExecuteWithRetry(() =>
                        {
                            string token = m_objTokenHandler.GetToken(ref lambdaError);
                            if (!string.IsNullOrEmpty(lambdaError))
                            {
                                m_objLogger.WriteLog("Error: Not able to get access token");
                                return new RestResponse { StatusCode = HttpStatusCode.Unauthorized, Content = lambdaError };
                            }
                            var request = new RestRequest(url, Method.Get);
                            request.AddHeader("Authorization", "Bearer " + token);
                           
                            return client.Execute(request);
                        }, ref error, m_objLogger, m_CExeHandler, 3, 10000);

                        // A null response is guarded here as well, with 'Unknown' used as the
                        // status text.
                        if (response == null || !response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                        {
                            string statusInfo = response != null ? response.StatusCode.ToString() : "Unknown";
                            m_objLogger.WriteLog("Graph error: " + statusInfo);
                            error = "Graph error: " + statusInfo;
                            return items;
                        }
                        // When the root has a 'value' array, each element is mapped; any other
                        // root, such as a single item's JSON, is mapped as one item.
                        using (var doc = JsonDocument.Parse(response.Content))
                        {
                            // Handle potential single item or collection
                            if (doc.RootElement.TryGetProperty("value", out var valueArray) && valueArray.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var element in valueArray.EnumerateArray())
                                {
                                    ProcessSingleJsonElement(element,items);
                                }
                            }
                            else
                            {
                                // Fallback if the response is a single item (like GetDriveItem)
                                ProcessSingleJsonElement(doc.RootElement, items);
                            }

                            // Pagination handling
                            if (doc.RootElement.TryGetProperty("@odata.nextLink", out var nextLink))
                            {
                                // Same pagination as the folder overload: the complete nextLink
                                // URL drives the next pass, and its absence ends the loop.
                                url = nextLink.GetString();
                            }
                            else
                            {
                                url = null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        m_objLogger.WriteLog("Exception error in while loop of GetItems: " + ex.Message);
                        // Items from pages already read are returned alongside the exception
                        // message.
                        return items;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                m_objLogger.WriteLog("Exception error in GetItems: " + ex.Message);
            }
            return items;
        }

        /// <summary>
        /// Maps one Graph item object into ItemDetails and appends it to objList. Elements without
        /// a usable id are skipped silently, a missing name becomes 'Unknown_Item', and any other
        /// parse error is logged and swallowed. Lastupdatetime is not set here, so it stays null.
        /// </summary>
        private void ProcessSingleJsonElement(JsonElement element, List<ItemDetails> objList)
        {
            try
            {
                string currentDriveId = null;

                // Extract Drive ID from parentReference if available
                if (element.TryGetProperty("parentReference", out var parentRef) &&
                    parentRef.TryGetProperty("driveId", out var dId))
                {
                    currentDriveId = dId.GetString();
                }

                // Handle strictly nullable string logic for the Id property
                string elementId = element.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;

                // Provide a fallback if the name is missing to prevent null warning
                string elementName = element.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : "Unknown_Item";

                // Only proceed if the mandatory ID string exists
                if (string.IsNullOrEmpty(elementId))
                {
                    // Without an id, nothing is added and nothing is logged.
                    return;
                }

                var details = new ItemDetails
                {
                    Id = elementId,
                    Name = elementName,
                    Size = element.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
                    isFile = !element.TryGetProperty("folder", out _),
                    DriveId = currentDriveId
                };
                objList.Add(details);
            }
            catch (Exception ex)
            {
                m_objLogger.WriteLog("Exception error parsing single item element: " + ex.Message);
            }
        }



        /// <summary>
        /// Reads an item's permission list from its drive and keeps only entries that carry roles
        /// and name a user under grantedToV2. Each kept entry is mapped to its id, roles, the
        /// user's email and an inherited flag. A response with a non-JSON body or no value array
        /// throws during parsing and returns an empty list with error set, so an empty list alone
        /// does not mean the item has no permissions.
        /// </summary>
        public List<PermissionModel> GetFilePermissions(string driveId, string fileId, ref string error)
        {
            string lambdaError;
            try
            {
                string url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{fileId}/permissions";
                var client = new RestClient(url);
                 lambdaError = string.Empty;
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        lambdaError = "Failed to get access token: " + lambdaError;
                    }
                    var request = new RestRequest("", Method.Get);
                    request.AddHeader("Authorization", "Bearer " + token);

                    return client.Execute(request);
                }, ref error, m_objLogger, null, 3, 10000);
                lambdaError = error;


                var DataContent = response.Content;
                List<PermissionModel> PermissionsList = new List<PermissionModel>();
                // A null or non-JSON body throws here, and a JSON error body without "value" makes
                // the foreach throw; both go to the catch below.
                var json = JObject.Parse(DataContent); //convert in to json obj so that we can access required details 
                                                       // The Graph API always returns a "value" array for polymorphic property permissions
                foreach (var item in json["value"])
                {
                    try
                    {
                        // ToObject throws if roles is not an array of strings; that entry is then
                        // logged and skipped.
                        var roles = item["roles"]?.ToObject<List<string>>();

                        var user = item["grantedToV2"]?["user"];
                       

                        // For example, an entry with "inheritedFrom":{…} gives true, while
                        // "inheritedFrom":null or no such key gives false.
                        bool isInherited = item["inheritedFrom"] != null && item["inheritedFrom"].Type != JTokenType.Null;
                        var id = item["id"]?.ToString();


                        // Entries lacking a grantedToV2 user or roles are dropped without logging.
                        if (user != null && roles != null)
                        {
                            // UserId holds the user's email rather than a directory id, and is
                            // null when the user entry has no email.
                            PermissionsList.Add(new PermissionModel
                            {
                                Id = id,
                                Roles = roles,
                                UserId = user["email"]?.ToString(),
                                IsInherited = isInherited
                            });

                        }


                    }
                    catch (Exception ex)
                    {
                        m_objLogger.WriteLog("Permission parsing error: " + ex.Message);
                    }

                }

                return PermissionsList;
            }
            catch (Exception ex)
            {
                error = "Exception in GetFilePermissions: " + ex.Message;
                m_objLogger.WriteLog(error);
                return new List<PermissionModel>();
            }
        }

        /// <summary>
        /// Invites every address in userEmails to the item with the given roles through the invite
        /// action, sending all recipients in a single request with sign-in required and an
        /// invitation sent. Nothing is returned. On failure, error receives the status code and
        /// body.
        /// </summary>
        public void AddPermissionsForGroup(string driveId, string itemId, List<string> userEmails, List<string> roles, ref string error)
        {

            string lambdaError;
            try
            {
                var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{itemId}/invite";

                var client = new RestClient(url);
                lambdaError = string.Empty;
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        lambdaError = "Failed to get access token: " + lambdaError;
                    }

                    var request = new RestRequest("", Method.Post);
                    request.AddHeader("Authorization", "Bearer " + token);
                    request.AddHeader("Content-Type", "application/json");

                    // For two addresses the payload is
                    // {"recipients":[{"email":…},{"email":…}],"roles":[…],"requireSignIn":true,"sendInvitation":true};
                    // the anonymous member name email becomes the JSON key.
                    var invitePayload = new
                    {
                        recipients = userEmails.Select(email => new { email }).ToArray(),
                        roles = roles, // ["read"] or ["write"]
                        requireSignIn = true,
                        sendInvitation = true
                    };

                    request.AddJsonBody(invitePayload);

                    return client.Execute(request);
                }, ref error, m_objLogger, null, 3, 10000);
                // Both the status and the body go into error, and the null-conditionals keep a
                // null response from throwing while the message is built.
                if (response == null || !response.IsSuccessful)
                {
                    error = $"AddPermissionsForGroup failed: {response?.StatusCode} — {response?.Content}";
                    m_objLogger.WriteLog(error);
                }
                else
                {
                    // The count is simply userEmails.Count; the response body is not checked per
                    // recipient.
                    m_objLogger.WriteLog($"ADD OK — {userEmails.Count} user(s) granted [{string.Join(", ", roles)}]");
                }
            }
            catch (Exception ex)
            {
                error = "AddPermissionsForGroup exception: " + ex.Message;
                m_objLogger.WriteLog(error);
            }
        }

        /// <summary>
        /// Removes one permission from an item by its id with a DELETE request. Success is only
        /// logged; on failure, error receives the status code and body.
        /// </summary>
        public void DeletePermission(string driveId, string itemId, string permissionId, ref string error)
        {

            string lambdaError;
            try
            {
                var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{itemId}/permissions/{permissionId}";

                var client = new RestClient(url);
                lambdaError = string.Empty;

                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        lambdaError = "Failed to get access token: " + lambdaError;
                    }

                    var request = new RestRequest("", Method.Delete);
                    request.AddHeader("Authorization", "Bearer " + token);

                    return client.Execute(request);
                }, ref error, m_objLogger, null, 3, 10000);

                // Graph answers a successful delete with 204 and an empty body, which IsSuccessful
                // accepts.
                if (response == null || !response.IsSuccessful)
                {
                    error = $"DeletePermission failed: {response?.StatusCode} — {response?.Content}";
                    m_objLogger.WriteLog(error);
                }
                else
                {
                    m_objLogger.WriteLog("DELETE OK — permissionId: " + permissionId);
                }
            }
            catch (Exception ex)
            {
                error = "DeletePermission exception: " + ex.Message;
                m_objLogger.WriteLog(error);
            }
        }

        /// <summary>
        /// PATCHes one existing permission with a body such as {"roles":["write"]}, sending roles
        /// as its new role list. Success is logged together with the roles; on failure, error
        /// receives the status code and body.
        /// </summary>
        public void UpdatePermission(string driveId, string itemId, string permissionId, List<string> roles, ref string error)
        {
            string lambdaError;
            try
            {
                var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{itemId}/permissions/{permissionId}";

                var client = new RestClient(url);
                lambdaError = string.Empty;

                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    string token = m_objTokenHandler.GetToken(ref lambdaError);
                    if (!string.IsNullOrEmpty(lambdaError))
                    {
                        lambdaError = "Failed to get access token: " + lambdaError;
                    }
                    var request = new RestRequest("", Method.Patch);
                    request.AddHeader("Authorization", "Bearer " + token);
                    request.AddHeader("Content-Type", "application/json");

                    // The anonymous member name roles becomes the JSON key.
                    var payload = new { roles = roles };
                    request.AddJsonBody(payload);

                    return client.Execute(request);
                }, ref error, m_objLogger, null, 3, 10000);
                if (response == null || !response.IsSuccessful)
                {
                    error = $"UpdatePermission failed: {response?.StatusCode} — {response?.Content}";
                    m_objLogger.WriteLog(error);
                }
                else
                {
                   
                    m_objLogger.WriteLog($"UPDATE OK — permissionId: {permissionId}, roles: [{string.Join(", ", roles)}]");
                   
                }
            }
            catch (Exception ex)
            {
                error = "UpdatePermission exception: " + ex.Message;
                m_objLogger.WriteLog(error);
            }
        }

        /// <summary>
        /// A typed folder-creation body for System.Text.Json. FolderProperties serializes as an
        /// empty 'folder' object, and ConflictBehavior goes under the Graph annotation key with
        /// 'replace' as the default. Name carries no name attribute, so default options serialize
        /// it as 'Name'.
        /// </summary>
        public class CreateFolderRequest
        {
            public string Name { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("folder")]
            public object FolderProperties { get; set; } = new { };

            [System.Text.Json.Serialization.JsonPropertyName("@microsoft.graph.conflictBehavior")]
            public string ConflictBehavior { get; set; } = "replace";
        }
        /// <summary>
        /// One drive child as read from Graph JSON by the listing methods. isFile is true for any
        /// item without a folder facet, Size is 0 when Graph gives none, and DriveId and
        /// Lastupdatetime may be null.
        /// </summary>
        public class ItemDetails
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool isFile { get; set; }
            public long Size { get; set; }
            public string DriveId {  get; set; }
            public System.DateTime? Lastupdatetime {  get; set; }
        }
   
    }


}
