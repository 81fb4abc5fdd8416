/*
 * Lists SharePoint sites, subsites, pages, drives and drive items through Microsoft Graph REST
 * calls made with RestSharp, and downloads drive files to local disk in ranged chunks. Most
 * listing methods build a request against the Graph base address and send it through
 * RetryHelper.ExecuteWithRetry. They parse the body with JObject and follow "@odata.nextLink" page
 * by page, turning each absolute next link into a relative path with RequestPath. A site backup
 * runs from GetFilesFromSiteAsync into the recursive TraverseFolder, then into
 * DownloadLargeFileInChunks, which calls GetBytesFromFile once per byte range. The credential
 * fields set by the four-argument constructor are read only by the progress-tracking chunk
 * download, which fetches fresh tokens while it loops; several methods fill the logger field on
 * demand when it is null.
 */
namespace MOCommunicator
{
    using CommonAPI;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;
    using RestSharp;
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.IO;
    using System.Net;
    using System.Threading.Tasks;

    public class SitesOperations
    {
        /// <summary>
        /// Replaced on every chunk of the progress-tracking download with a handler for that job,
        /// so the most recent handler is the one passed to the retry helper.
        /// </summary>
        private LocalOprations.CExecutionHandlerForBackend m_objExecutionHandler;
        /// <summary>
        /// May be null when either constructor is used without a logger; GetBytesFromFile and two
        /// GetSharePointItemsAsync overloads assign a new LogGenerator here before they retry.
        /// </summary>
        private LogGenerator logger;
        /// <summary>
        /// Used to mark a file as Stopped for its job when a user stop is seen during a chunked
        /// download.
        /// </summary>
        LocalOprations.XmlUserMappingService objMappingService = new LocalOprations.XmlUserMappingService();
        /// <summary>
        /// The tenant, client id and secret are read only when the progress-tracking download
        /// builds a TokkenHandler; the parameterless constructor leaves all three null.
        /// </summary>
        private string _TenantId;
        private string _clientId;
        private string _ClientSecret;
        /// <summary>
        /// Receives FileProgressStatus snapshots during the progress-tracking download; the second
        /// Write argument is false while chunks are in flight and true in the final write.
        /// </summary>
        private LocalOprations.XmlFileProgressService fileProgressStatusService = new LocalOprations.XmlFileProgressService();

        /// <summary>
        /// Leaves the credentials and the logger null, so use the four-argument constructor before
        /// calling the progress-tracking DownloadLargeFileInChunks.
        /// </summary>
        public SitesOperations()
        {
        }

        public SitesOperations(string TenantId, string clientId, string ClientSecret, LogGenerator logger = null)
        {
            _clientId = clientId;
            _TenantId = TenantId;
            _ClientSecret = ClientSecret;
            this.logger = logger;
        }

        /// <summary>
        /// Pages through a wildcard site search and makes one extra group request per site to fill
        /// Visibility, collecting into one list. Exceptions are caught and their message goes into
        /// Error. Any failure stops paging and returns the sites gathered so far, so callers must
        /// check Error to tell a complete list from a partial one.
        /// </summary>
        public List<SiteInfo> GetSites(string token, ref string Error, LogGenerator logger, LocalOprations.CExecutionHandlerForBackend cExecutionStatus = null)
        {
            List<SiteInfo> siteDetails = new List<SiteInfo>();
            try
            {
                var client = new RestClient("https://graph.microsoft.com");

                // The first page asks for up to 300 sites; later pages come from the next link,
                // and the loop ends when that link is empty.
                string siteSearch = "/v1.0/sites?search=*&$top=300";
                while (!string.IsNullOrEmpty(siteSearch) )
                {
                    // Later iterations hold an absolute next link, which RequestPath cuts down to
                    // its path and query because the client already has the Graph base address.
                    var request = new RestRequest(RequestPath(siteSearch), Method.Get);
                    request.AddHeader("Authorization", $"Bearer {token}");
                    request.AddHeader("Accept", "application/json");

                    // Passes cExecutionStatus and the settings 3 and 10000 through to RetryHelper;
                    // whatever message the helper reports arrives in Error.
                    RestResponse response = RetryHelper.ExecuteWithRetry(() => client.Execute(request), ref Error, logger, cExecutionStatus, 3, 10000);
                    if (response == null || !response.IsSuccessful)
                    {
                        // A message already written by the retry helper is kept rather than
                        // replaced by the response details below.
                        if (!string.IsNullOrEmpty(Error))
                        {
                            break; // incomplete — do not fall through to return a partial list silently
                        }
                        // Falls back from the transport exception, to RestSharp's error message,
                        // to the raw body, so a plain HTTP error status still leaves some text in
                        // Error.
                        Error = response?.ErrorException?.Message ?? response?.ErrorMessage ?? response?.Content;
                        break;
                    }

                    // An empty body ends paging quietly: the sites gathered so far are returned
                    // and Error is left as it was.
                    if (string.IsNullOrEmpty(response.Content))
                    {
                        break;
                    }

                    var json = JObject.Parse(response.Content);
                    var items = json["value"];
                    if (items is not null)
                    {
                        foreach (var siteDetail in items)
                        {
                            try
                            {
                                // Missing properties become null instead of throwing, so a site
                                // with no id or name is still listed.
                                string? id = siteDetail["id"]?.ToString();
                                string? displayName = siteDetail["name"]?.ToString();

                                // webUrl is the actual SharePoint URL; .name is the display name only
                                string? webUrl = siteDetail["webUrl"]?.ToString();

                                // Determine visibility by checking whether this site has an associated M365 group.
                                // visibility comes from the group itself: "Private" or "Public".
                                // 400 Bad Request = personal/non-group site → "No Group Site".
                                string visibility = "Unknown";
                                // Without a webUrl the group lookup is skipped and Visibility
                                // stays "Unknown".
                                if (!string.IsNullOrEmpty(webUrl))
                                {
                                    try
                                    {
                                        // A webUrl with host H and path "/sites/Team/" becomes
                                        // host H and path "/sites/Team", giving the request
                                        // "/v1.0/sites/H:/sites/Team:/group".
                                        var siteUri = new Uri(webUrl);
                                        string siteHost = siteUri.Host;
                                        // Trimming the trailing slash keeps the path from ending
                                        // in "/" right before the closing colon of the address.
                                        string sitePath = siteUri.AbsolutePath.TrimEnd('/');
                                        var groupRequest = new RestRequest($"/v1.0/sites/{siteHost}:{sitePath}:/group", Method.Get);
                                        groupRequest.AddHeader("Authorization", $"Bearer {token}");
                                        groupRequest.AddHeader("Accept", "application/json");

                                        string groupError = "";
                                        // The group lookup is sent once through the shared client,
                                        // outside the retry helper, so any failed lookup leaves
                                        // that site's visibility at a fallback value.
                                        RestResponse groupRes = client.Execute(groupRequest);
                                        // A successful body supplies the group's "visibility"
                                        // value as it is; if the property is absent the site stays
                                        // "Unknown".
                                        if (groupRes != null && groupRes.IsSuccessful && !string.IsNullOrEmpty(groupRes.Content))
                                        {
                                            var groupJson = JObject.Parse(groupRes.Content);
                                            visibility = groupJson["visibility"]?.ToString() ?? "Unknown";
                                        }
                                        else if (groupRes != null && groupRes.StatusCode == HttpStatusCode.BadRequest)
                                        {
                                            // Personal / non-group site — no group exists for this site
                                            visibility = "No Group Site";
                                        }
                                        else
                                        {
                                            // Unexpected API response (throttling, permission error, etc.)
                                            visibility = "Unknown";
                                            // Logs only when a logger was passed; the site is
                                            // still added with "Unknown".
                                            if (logger != null)
                                            {
                                                logger.WriteLog(
                                                    $"Group lookup failed for site '{displayName}'. " +
                                                    $"Status: {groupRes?.StatusCode}, Error: {groupError}",
                                                    140, "GetSites");
                                            }
                                        }
                                    }
                                    catch (Exception groupEx)
                                    {
                                        // Network/throttle exception during group check — do not let it propagate
                                        visibility = "Unknown";
                                        // The catch keeps a bad webUrl (for example one the Uri
                                        // constructor rejects) or a network error from dropping
                                        // the site; it is still added below.
                                        logger?.WriteLog(
                                            $"Group lookup exception for site '{displayName}': {groupEx.Message}",
                                            146, "GetSites");
                                    }
                                }

                                // Each site reached here is added whatever the outcome of its
                                // group lookup; only an exception while reading its fields skips
                                // it.
                                siteDetails.Add(new SiteInfo
                                {
                                    Id = id,
                                    Name = displayName,
                                    WebUrl = webUrl,
                                    Visibility = visibility
                                });
                            }
                            catch (Exception ex)
                            {
                                // Do not stop entire function due to one site error
                                logger?.WriteLog($"Error processing site: {ex.Message}", 160, "GetSites");
                            }
                        }
                    }

                    // Read after the items are processed; when the last page has no next link this
                    // is null and the while loop ends.
                    siteSearch = json["@odata.nextLink"]?.ToString();
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-site handler, such as a body that is not valid
                // JSON, and keeps the sites already collected.
                Error = ex.Message;
                logger?.WriteLog($"GetSites failed: {ex.Message}", 172, "GetSites");
            }
            return siteDetails;
        }

        /// <summary>
        /// Sends a single request for the direct child sites of siteid, with no paging and no
        /// retry, so only the first page of the response is read. error is cleared on entry; each
        /// subsite's Visibility is fixed at "Unknown" because no group lookup is made.
        /// </summary>
        public List<MOCommunicator.SiteInfo> GetSubSites(string token, string siteid, ref string error, LogGenerator logger)
        {
            List<MOCommunicator.SiteInfo> Subsites = new List<MOCommunicator.SiteInfo>();
            error = string.Empty;
            try
            {
                var client = new RestClient("https://graph.microsoft.com");

                // Get subsites via Graph API
                var request = new RestRequest($"/v1.0/sites/{siteid}/sites", Method.Get);
                request.AddHeader("Authorization", $"Bearer {token}");

                var response = client.Execute(request);

                // A failed status or an empty body leaves the list empty and puts the status code
                // and RestSharp message into error.
                if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                {
                    error = $"Graph API error: {response.StatusCode} - {response.ErrorMessage}";
                    return Subsites;
                }

                var sub = JObject.Parse(response.Content);

                // A body without "value" returns an empty list with error still empty.
                if (sub["value"] != null)
                {
                    foreach (var subsite in sub["value"])
                    {
                        string? id = subsite["id"]?.ToString();
                        string? displayName = subsite["name"]?.ToString();
                        string? webUrl = subsite["webUrl"]?.ToString();

                        Subsites.Add(new MOCommunicator.SiteInfo
                        {
                            Id = id,
                            Name = displayName,
                            WebUrl = webUrl,
                            Visibility = "Unknown" // set default
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return Subsites;
        }
        /// <summary>
        /// Lists the direct children of one drive's root, following next links until none is left.
        /// Size is read from "size" for every item, folders included, and is 0 when absent.
        /// Exceptions go to the console and the items gathered before the failure are returned.
        /// </summary>
        public async Task<List<ItemDetails>> GetDriveRootFolderAsync(string token, string siteId, string driveId)
        {
            List<ItemDetails> result = new List<ItemDetails>();

            try
            {
                var client = new RestClient("https://graph.microsoft.com");

                string url = $"/v1.0/sites/{siteId}/drives/{driveId}/root/children";
                while (!string.IsNullOrEmpty(url))
                {
                    var request = new RestRequest(
                        RequestPath(url),
                        Method.Get);

                    request.AddHeader("Authorization", "Bearer " + token);

                    var response = await client.ExecuteAsync(request);

                    // The response status is not checked; a body that fails to parse throws into
                    // the catch below and ends paging.
                    var root = JObject.Parse(response.Content);

                    if (root["value"] != null)
                    {
                        foreach (var item in root["value"])
                        {
                            result.Add(new ItemDetails
                            {
                                Id = item["id"]?.ToString(),
                                Name = item["name"]?.ToString(),
                                IsFolder = item["folder"] != null,
                                Size = item["size"] != null ? (long)item["size"] : 0
                            });
                        }
                    }
                    url = root["@odata.nextLink"]?.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return result;
        }
     

        /// <summary>
        /// Backs up the site's document library into a local folder and returns a text log of what
        /// it did. With siteName "HR" the folder is "C:\new\HR_backup_" followed by today's date as
        /// yyyyMMdd. The lines are one "SiteId", one "Drive" per drive, then a marker, then the
        /// Folder, File and error lines added by TraverseFolder.
        /// </summary>
        public async Task<List<string>> GetFilesFromSiteAsync(string token, string siteid,string siteName)
        {
            List<string> resultList = new List<string>();

            var client = new RestClient("https://graph.microsoft.com");
            resultList.Add("SiteId: " + siteid);
            string sitename = siteName + "_backup";
            // DateTime.Now gives the local date, so two runs on the same local day share one
            // folder and overwrite its files.
            string date = DateTime.Now.ToString("yyyyMMdd");
            string folderName = sitename + "_" + date ;

            string path = "C:\\new\\" + folderName;
            // get Drive ID
            var driveRequest = new RestRequest(
                $"/v1.0/sites/{siteid}/drives",
                Method.Get);

            driveRequest.AddHeader("Authorization", "Bearer " + token);

            var driveResponse = await client.ExecuteAsync(driveRequest);

            // The drive response status is not checked before parsing, so a failed call surfaces
            // as a parse exception or as the "No drives found" result.
            var obj = JObject.Parse(driveResponse.Content);

            string driveId = "";

            if (obj["value"] == null)
            {
                resultList.Add("No drives found");
                return resultList;
            }

            // The loop has no break, so every drive name is logged and, if several names contain
            // "Documents", the last one wins.
            foreach (var drive in obj["value"])
            {
                string? name = drive["name"].ToString();

                resultList.Add("Drive: " + name);

                if (name.Contains("Documents"))
                {
                    driveId = drive["id"].ToString();
                }
            }

            // Returns the drive log without downloading anything when no drive name contains
            // "Documents".
            if (string.IsNullOrEmpty(driveId))
            {
                resultList.Add("Documents drive not found");
                return resultList;
            }

            resultList.Add("------ FILES & FOLDERS ------");

            // start recursive fetch
            await TraverseFolder(token, driveId, "root", path, resultList, client);

            return resultList;
        }

        /// <summary>
        /// Mirrors one drive folder on disk: it creates localPath, pages through the folder's
        /// children, recurses into each subfolder and downloads each file in 10 MB ranges.
        /// Subfolders are handled depth-first, each one finished before the next sibling. Errors
        /// become lines in resultList, so one failed folder or file does not stop its parent.
        /// </summary>
        private async Task TraverseFolder(
           string token,
           string driveId,
           string folderId,
           string localPath,
           List<string> resultList,
           RestClient client)
        {

            // create folder locally
            if (!Directory.Exists(localPath))
            {
                // CreateDirectory also creates any missing parent folders, so the top-level backup
                // path needs no separate setup.
                Directory.CreateDirectory(localPath);
            }

            string nextLink = $"/v1.0/drives/{driveId}/items/{folderId}/children";
            while (!string.IsNullOrEmpty(nextLink))
            {
                var request = new RestRequest(
                    RequestPath(nextLink),
                    Method.Get);

                request.AddHeader("Authorization", "Bearer " + token);

                string error = "";
                // Uses the logger field and the helper's default retry settings; the helper's
                // message comes back in error.
                var response = RetryHelper.ExecuteWithRetry(() => client.Execute(request), ref error, logger);

                if (response == null || !response.IsSuccessful || string.IsNullOrEmpty(response.Content))
                {
                    // A failed page ends this folder only; any remaining pages are skipped, and
                    // control goes back to the parent, which continues with its next item.
                    resultList.Add("Folder Error: " + localPath + " " + (error ?? response?.Content));
                    return;
                }

                var result = JObject.Parse(response.Content);

                // A page without "value" ends this folder's traversal, including any later pages.
                if (result["value"] == null)
                    return;

                // Read before the items are processed, so after the recursive calls for this page
                // the while loop goes on to the next page.
                nextLink = result["@odata.nextLink"]?.ToString();
                foreach (var item in result["value"])
                {
                    string? name = item["name"]?.ToString();
                    string id = item["id"]?.ToString();

                    // FOLDER
                    if (item["folder"] != null)
                    {
                        // The Graph item name is sanitised before it becomes part of a local path;
                        // the recursive call then creates that folder.
                        string folderPath = Path.Combine(localPath, ToLocalName(name));

                        resultList.Add("Folder: " + folderPath);

                        await TraverseFolder(
                            token,
                            driveId,
                            id,
                            folderPath,
                            resultList,
                            client);
                    }

                    // FILE
                    else
                    {
                        string safeFile = ToLocalName(name);
                        string localFile = Path.Combine(localPath, safeFile);
                        resultList.Add("File: " + localFile);
                        try
                        {
                            // Fetches the item's metadata to get the size used for chunking; it
                            // throws when the download URL is missing or the size is negative,
                            // which the catch records before going on to the next item.
                            var (size, url, fileName) = await GetFileDetailsAsync(token, driveId, id);
                            // This overload writes no progress records and makes no stop checks,
                            // and keeps the token passed into the traversal.
                            await DownloadLargeFileInChunks(token, driveId, id, localFile,size);
                        }
                        catch (Exception ex)
                        {
                            // Only the message is recorded; a file created before the failure
                            // stays on disk in its partial state.
                            resultList.Add("Download Error: " + ex.Message);
                        }
                    }
                }
            }
        }

        // nextLink is an absolute URL; the client already holds the base address
        private static string RequestPath(string url)
        {
            return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).PathAndQuery : url;
        }

        /// <summary>
        /// Replaces each character that is invalid in a Windows file name with "_" by splitting on
        /// those characters and joining with "_"; "a:b?c" becomes "a_b_c" and "a::b" becomes
        /// "a__b".
        /// </summary>
        private static string ToLocalName(string name)
        {
            // A null name throws a NullReferenceException here; an empty name stays empty, and
            // combining it with a folder path gives back that folder path.
            string local = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            // Names made only of dots, such as "..", become "__", so Path.Combine can never
            // resolve them to the current or parent folder.
            if (local.Trim('.').Length == 0)
            {
                local = local.Replace('.', '_');
            }
            return local;
        }

        /// <summary>
        /// Reads a single page of the site's pages, with no paging and no retry, and maps id, name,
        /// webUrl and title into PageDetail. Unlike most listings here it throws when the request
        /// fails.
        /// </summary>
        public async Task<List<PageDetail>> GetPageDetail(string token, string siteid)
        {
            List<PageDetail> pagelist = new List<PageDetail>();

            var client = new RestClient("https://graph.microsoft.com");

            var request = new RestRequest(
                           $"/v1.0/sites/" + siteid + "/pages",
                           Method.Get);

            request.AddHeader("Authorization", "Bearer " + token);

             var response = await client.ExecuteAsync(request);
            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                Console.WriteLine("erorr is scomr ");
                // The thrown message prefers RestSharp's error message and falls back to the
                // response body.
                throw new Exception("Failed to get pages: " + (response.ErrorMessage ?? response.Content));

            }

            var list = JObject.Parse(response.Content);

            // A success without "value" returns an empty list instead of throwing.
            if (list["value"] == null)
                return pagelist;

            foreach (var page in list["value"])
            {
               
                pagelist.Add(new PageDetail
                {

                    Id = page["id"]?.ToString(),

                    name = page["name"]?.ToString(),

                    weburl = page["webUrl"]?.ToString(),
                    Title  =page["title"]?.ToString()
                    
                });
            }

            return pagelist;
        }

        /// <summary>
        /// Reads one drive item's metadata and returns its size, pre-authenticated download URL and
        /// name. It throws when the request fails, when the body holds a Graph "error" object, when
        /// the size is negative or when no download URL is present. A missing size becomes 0, and a
        /// missing name becomes "unknown_file".
        /// </summary>
        public async Task<(long Size, string DownloadUrl, string FileName)> GetFileDetailsAsync(
            string token,
            string driveId,
            string fileId)
        {
            var client = new RestClient("https://graph.microsoft.com");

            var request = new RestRequest(
                $"/v1.0/drives/{driveId}/items/{fileId}", Method.Get);

            request.AddHeader("Authorization", "Bearer " + token);

            var response = await client.ExecuteAsync(request);

            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                throw new Exception("Failed to get file details: " + response.Content);
            }

            var file = JObject.Parse(response.Content);

            // Check for Graph API error
            if (file["error"] != null)
            {
                // Covers a successful status whose body still carries an error object; the message
                // text is taken from error.message.
                throw new Exception("Graph API Error: " + file["error"]["message"]?.ToString());
            }

            long size = file["size"] != null ? file["size"].ToObject<long>() : 0;
            string downloadUrl = file["@microsoft.graph.downloadUrl"]?.ToString();
            string fileName = file["name"]?.ToString();

            // Validations
            if (size < 0)
                throw new Exception("Invalid file size");

            // Folder items have no download URL, so calling this on a folder id throws here.
            if (string.IsNullOrEmpty(downloadUrl))
                throw new Exception("Download URL missing");

            if (string.IsNullOrEmpty(fileName))
                fileName = "unknown_file";

            return (size, downloadUrl, fileName);
        }
        /// <summary>
        /// Downloads a whole file in one request, holding it in memory before it is written. It
        /// sends no Authorization header, so it depends on the URL carrying its own access, as
        /// Graph download URLs do. An existing file at the target path is overwritten.
        /// </summary>
        public async Task DownloadFileAsync(string downloadUrl, string fileName, string folderPath)
        {
            string fullpath = Path.Combine(folderPath, fileName);

            var client = new RestClient(downloadUrl);

            var request = new RestRequest();

            request.Method = Method.Get;

            var response = await client.ExecuteAsync(request);

            if (!response.IsSuccessful || response.RawBytes == null)
            {
                // The exception carries the response body, which may be empty when the failure
                // happened at transport level.
                throw new Exception("Download failed: " + response.Content);
            }

            File.WriteAllBytes(fullpath, response.RawBytes);
        }

        /// <summary>
        /// Downloads a file in 10 MB ranges while keeping a FileProgressStatus record up to date
        /// and checking before each chunk whether the user stopped jobId. The token argument is
        /// replaced at once by a fresh token from the stored credentials, and a new one is
        /// requested before every chunk. Exceptions set fi.Remark and are rethrown. The finally
        /// block writes fi with the flag true on every exit, including a stop.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string driveId, string fileId, string savePath, long fileSize, FileProgressStatus fi, string jobId, LogGenerator logger)
        {
            try
            {
                // 10 MB is 10485760 bytes; a 25,000,000-byte file is fetched as ranges 0-10485759,
                // 10485760-20971519 and 20971520-24999999.
                const long chunkSize = 10 * 1024 * 1024; // 10MB
                long start = 0;
                string error = "";

                // Progress values are stored as strings; the size is recorded before any network
                // call so a failed first chunk still shows the target size.
                fi.FileSize = fileSize.ToString();
                fi.Remark = "";

                TokkenHandler srcToken = new TokkenHandler(_TenantId, _clientId, _ClientSecret,null);
                // The token argument is discarded and replaced by one from the stored credentials;
                // any failure message lands in error.
                token = srcToken.GetToken(ref error);

                string folder = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                // FileMode.Create truncates an existing file, so a repeated call starts again from
                // byte 0 rather than resuming.
                using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
                {
                    while (start < fileSize)
                    {
                        try
                        {
                            // A new status service and handler are built on each chunk so the
                            // status check reads the job's current state.
                            var statusService = new LocalOprations.XmlExecutionStatusService();
                            m_objExecutionHandler = new LocalOprations.CExecutionHandlerForBackend(statusService, jobId);
                            // On a user stop the file is marked Stopped and the method returns
                            // with a partial file on disk; the finally block still writes
                            // progress.
                            if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.User_Stop)
                            {
                                objMappingService.UpdateStatus(jobId, fileId, TypeEnum.Files, StatusEnum.Stopped, "stopped by user");
                                return;
                            }
                            token = srcToken.GetToken(ref error);
                        }
                        catch (Exception)
                        {
                        }

                        // Written before the fetch, so UploadedBytes equals the bytes already
                        // written: 0, 10485760, 20971520 in the example above.
                        fi.UploadedBytes = start.ToString();
                        fileProgressStatusService.Write(fi,false);

                        // HTTP ranges are inclusive, hence the -1; for the final chunk fileSize-1
                        // caps the end at the last byte.
                        long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                        byte[] data = GetBytesFromFile(token, driveId, fileId, start, end, ref error);

                        // A first failure triggers one more stop check and token refresh, then a
                        // retried fetch of the same range.
                        if (data == null || data.Length == 0)
                        {
                            try
                            {
                                var statusService = new LocalOprations.XmlExecutionStatusService();
                                m_objExecutionHandler = new LocalOprations.CExecutionHandlerForBackend(statusService, jobId);
                                if (m_objExecutionHandler.GetCurrentJobStatus() == StatusEnum.User_Stop)
                                {
                                    objMappingService.UpdateStatus(jobId, fileId, TypeEnum.Files, StatusEnum.Stopped, "stopped by user");
                                    return;
                                }
                               
                                token = srcToken.GetToken(ref error);
                            }
                            catch (Exception)
                            {
                            }

                            // Each attempt assigns the captured data variable, so after the helper
                            // returns it holds the bytes from the last attempt.
                            RetryHelper.ExecuteWithRetry(() =>
                            {
                                data = GetBytesFromFile(token, driveId, fileId, start, end, ref error);
                                RestResponse response = new RestResponse();
                                // The helper sees a synthetic 200 Completed response when bytes
                                // arrived and a 500 Error response otherwise, which lets it decide
                                // whether to try again.
                                if (data != null && data.Length > 0)
                                { response.StatusCode = HttpStatusCode.OK; response.ResponseStatus = ResponseStatus.Completed; }
                                else { response.StatusCode = HttpStatusCode.InternalServerError; response.ResponseStatus = ResponseStatus.Error; response.ErrorMessage = error != null ? error : "Bytes are null or empty"; }
                                return response;
                            }, ref error, logger, m_objExecutionHandler);
                        }

                        // Still empty after the retries: the reason goes into the progress record
                        // before the exception, which the outer catch then rewrites into Remark.
                        if (data == null || data.Length == 0)
                        {
                            fi.Remark = error;
                            fileProgressStatusService.Write(fi, false);
                            throw new Exception("Download failed: " + error);
                        }

                        await fs.WriteAsync(data, 0, data.Length);

                        // Moving start past the inclusive end means no byte is fetched twice.
                        start = end + 1;
                    }
                    // UploadedBytes is set to the full size before the length check; if the check
                    // throws, the outer catch records the mismatch in Remark.
                    fi.UploadedBytes = fileSize.ToString();
                    fileProgressStatusService.Write(fi, false);
                    // fs.Length counts the bytes actually written, so ranges that returned more or
                    // fewer bytes than asked are caught only here.
                    if (fs.Length != fileSize)
                    {
                        throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
                    }
                }
            }
            catch (Exception ex)
            {
                fi.Remark = ex.Message;
                throw;
            }
            finally
            {
                // The final write uses true, separating the end-of-download record from the
                // in-flight writes made with false.
                fileProgressStatusService.Write(fi, true);
            }
        }

        /// <summary>
        /// Downloads in the same 10 MB inclusive ranges as the progress-tracking overload but uses
        /// the caller's token throughout, with no progress records, stop checks or extra retry
        /// round. The first empty chunk throws, leaving a partial file, and all exceptions go to
        /// the caller.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string driveId, string fileId, string savePath, long fileSize)
        {
            const long chunkSize = 10 * 1024 * 1024; // 10MB
            long start = 0;
            string error = "";

            string folder = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
            {
                while (start < fileSize)
                {
                    long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                    // GetBytesFromFile already retries inside, so a null here means those attempts
                    // failed or the status was neither 200 nor 206.
                    byte[] data = GetBytesFromFile(token, driveId, fileId, start, end, ref error);

                    if (data == null || data.Length == 0)
                        throw new Exception("Download failed: " + error);

                    await fs.WriteAsync(data, 0, data.Length);
                    start = end + 1;
                }

                // With fileSize 0 the loop never runs and an empty file is created; this check
                // then passes.
                if (fs.Length != fileSize)
                    throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
            }
        }     
        /// <summary>
        /// Fetches one inclusive byte range of a drive item's current content. It returns the bytes
        /// on a 200 or 206 status; otherwise it puts a reason into error and returns null.
        /// Exceptions are caught and turned into an error message, so callers only need to test for
        /// null.
        /// </summary>
        private byte[] GetBytesFromFile(
                                string acctoken, string driveId, string fileId,
                                long startOffset, long endOffset, ref string error)
        {
            try
            {
                string error1 = "";
                // The retry helper is given a logger, so a null field is filled once and stays set
                // for later calls on this instance.
                logger ??= new LogGenerator("SitesOperations", string.Empty);
                var response = RetryHelper.ExecuteWithRetry(() =>
                {
                    // A new client and request are created inside the lambda, so each retry
                    // attempt sends a fresh request.
                    var client = new RestClient("https://graph.microsoft.com/v1.0");
                    var request = new RestRequest($"drives/{driveId}/items/{fileId}/content", Method.Get);
                    request.AddHeader("Authorization", "Bearer " + acctoken);
                    // For the first 10 MB chunk this sends "bytes=0-10485759".
                    request.AddHeader("Range", $"bytes={startOffset}-{endOffset}");

                    return client.Execute(request);
                }, ref error1, logger, null);

                // Both 206 and a plain 200 are accepted; the calling loops check the total written
                // length only at the end.
                if (response.StatusCode != HttpStatusCode.PartialContent &&
                    response.StatusCode != HttpStatusCode.OK)
                {
                    error = $"Status: {response.StatusCode}, Content: {response.Content}";
                    return null;
                }

                if (response.RawBytes == null || response.RawBytes.Length == 0)
                {
                    error = "Empty response bytes";
                    return null;
                }
                return response.RawBytes;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Same chunked download as the five-argument overload, but reads a stored version of the
        /// item when versionId is not empty. The caller's token is used throughout, with no
        /// progress records or stop checks, and any failure throws with a partial file left on
        /// disk.
        /// </summary>
        public async Task DownloadLargeFileInChunks(string token, string driveId, string fileId, string versionId, string savePath, long fileSize)
        {
            const long chunkSize = 10 * 1024 * 1024; // 10MB
            long start = 0;
            string error = "";

            string folder = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write))
            {
                while (start < fileSize)
                {
                    long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                    // Passing an empty or null versionId makes this read the item's current
                    // content.
                    byte[] data = GetBytesFromFile(token, driveId, fileId, versionId, start, end, ref error);
                    if (data == null || data.Length == 0)
                    {
                        throw new Exception("Download failed: " + error);
                    }

                    await fs.WriteAsync(data, 0, data.Length);

                    start = end + 1;
                }

                if (fs.Length != fileSize)
                {
                    throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
                }
            }
        }

        /// <summary>
        /// Fetches one inclusive byte range of either a specific version or the current content of
        /// a drive item. Any failure returns null with a reason in error; a message from the retry
        /// helper counts as a failure even when a response came back.
        /// </summary>
        private byte[] GetBytesFromFile(
                                string acctoken, string driveId, string fileId, string versionId,
                                long startOffset, long endOffset, ref string error)
        {
            try
            {
                var client = new RestClient("https://graph.microsoft.com/v1.0");

                string url;

                // With versionId "3" the path is
                // drives/{driveId}/items/{fileId}/versions/3/content; otherwise it is the plain
                // content path.
                if (!string.IsNullOrEmpty(versionId))
                {
                    url = $"drives/{driveId}/items/{fileId}/versions/{versionId}/content";
                }
                else
                {
                    url = $"drives/{driveId}/items/{fileId}/content";
                }

                var request = new RestRequest(url, Method.Get);
                request.AddHeader("Authorization", "Bearer " + acctoken);
                request.AddHeader("Range", $"bytes={startOffset}-{endOffset}");


                var response = client.Execute(request);
                string error1 = "";
                // The helper's result replaces the response above, and only this result is checked
                // below.
                response = RetryHelper.ExecuteWithRetry(() =>
                {
                    return client.Execute(request);
                }, ref error1, logger);

                // A message from the retry helper is copied into error and the method returns null
                // before any status is checked.
                if (!string.IsNullOrEmpty(error1))
                {
                    error = error1;
                    return null;
                }

                if (response == null)
                {
                    error = "Response was null after retries.";
                    return null;
                }

                // Both 206 and 200 are accepted as a success, the same as in the other overload.
                if (response.StatusCode != HttpStatusCode.PartialContent &&
                    response.StatusCode != HttpStatusCode.OK)
                {
                    error = $"Status: {response.StatusCode}, Content: {response.Content}";
                    return null;
                }

                if (response.RawBytes == null || response.RawBytes.Length == 0)
                {
                    error = "Empty response bytes";
                    return null;
                }

                return response.RawBytes;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Finds the site's first drive whose name contains "Documents", then lists one of three
        /// things from it, following next links. With fileId set it returns that single item. With
        /// folderId "root" it lists the root's children, and otherwise it lists the children of
        /// folderId. A failed request returns the items collected so far with no message, and
        /// exceptions are written to the console.
        /// </summary>
        public async Task<List<ItemDetails>> GetSharePointItemsAsync(string token, string siteId, string driverId, string folderId, string? fileId = null)
        {
            List<ItemDetails> itemDetails = new List<ItemDetails>();
            var client = new RestClient("https://graph.microsoft.com");
            try
            {
                 // Fills the logger field on demand so the retry helper always gets a logger.
                 logger ??= new LogGenerator("SitesOperations", string.Empty);
               string error1 = "";
                // get Drive ID
                var driveRequest = new RestRequest(
                    $"/v1.0/sites/{siteId}/drives",
                    Method.Get);

                driveRequest.AddHeader("Authorization", "Bearer " + token);

                var driveResponse = RetryHelper.ExecuteWithRetry(() => { return client.Execute(driveRequest); }, ref error1,logger);

                // A failed drive lookup returns an empty list with nothing logged.
                if(driveResponse == null || !driveResponse.IsSuccessful)    
                {
                    return itemDetails;
                }

                var obj = JObject.Parse(driveResponse.Content);

                string driveId = "";

                if (obj["value"] == null)
                {
                    return itemDetails;
                }

                foreach (var drive in obj["value"])
                {
                    // The loop breaks on the first name containing "Documents", unlike
                    // GetFilesFromSiteAsync, which keeps the last match.
                    if (drive["name"]?.ToString().Contains("Documents") == true)
                    {
                        driveId = drive["id"]?.ToString();
                        break;
                    }
                }

                if (string.IsNullOrEmpty(driveId))
                    return itemDetails; // Documents drive not found

                // Determine the correct URL based on whether we're root level or inside a folder
                string url;
                // fileId takes priority over folderId; only when it is empty is folderId compared
                // with the "root" alias.
                if (!string.IsNullOrEmpty(fileId))
                {
                    url = $"/v1.0/sites/{siteId}/drives/{driveId}/items/{fileId}";
                }
                else if (folderId == "root")
                {
                    url = $"/v1.0/sites/{siteId}/drives/{driveId}/root/children";
                }
                else
                {
                    url = $"/v1.0/sites/{siteId}/drives/{driveId}/items/{folderId}/children";
                }

                while (!string.IsNullOrEmpty(url))
                {
                    var request = new RestRequest(RequestPath(url), Method.Get);
                    request.AddHeader("Authorization", "Bearer " + token);

                    string error = "";
                    var response = RetryHelper.ExecuteWithRetry(() => { return client.Execute(request); }, ref error,logger);         
                
                    // A failure on a later page returns the earlier pages' items as though the
                    // listing were complete.
                    if(response == null || !response.IsSuccessful)
                    {
                   
                        return itemDetails;
                    }

                    var root = JObject.Parse(response.Content);
                    // A single-item response has no next link, so the fileId branch makes exactly
                    // one pass.
                    url = root["@odata.nextLink"]?.ToString();

                    if (!string.IsNullOrEmpty(fileId))
                    {
                        // Single item response
                        if (root != null)
                        {
                            itemDetails.Add(new ItemDetails
                            {
                                Id = root["id"]?.ToString(),
                                Name = root["name"]?.ToString(),
                                IsFolder = root["folder"] != null,
                                Size = root["file"] != null ? (long)(root["size"] ?? 0) : 0,
                                LastdateTime = root["lastModifiedDateTime"] != null ? (DateTime)root["lastModifiedDateTime"] : null
                            });
                        }
                    }
                    else
                    {
                        // Folder children response
                        if (root["value"] == null)
                            return itemDetails;

                        foreach (var item in root["value"])
                        {
                            itemDetails.Add(new ItemDetails
                            {
                                Id = item["id"]?.ToString(),
                                Name = item["name"]?.ToString(),
                                IsFolder = item["folder"] != null,
                                Size = item["file"] != null ? (long)(item["size"] ?? 0) : 0,
                                LastdateTime = item["lastModifiedDateTime"] != null ? (DateTime)item["lastModifiedDateTime"] : null
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching SharePoint items: {ex.Message}");
            }

            return itemDetails;
        }
        /// <summary>
        /// Requests "/v1.0/sites/" followed by whatever path the caller passes, and maps every
        /// entry of the response's "value" array into an ItemDetails, whatever kind of entry it is.
        /// Only the first page is read. Failures are written to the console and return an empty or
        /// partial list.
        /// </summary>
        public async Task<List<ItemDetails>> GetSharePointItemsAsync(string token, string paths)
        {
            List<ItemDetails> itemDetails = new List<ItemDetails>();
            var client = new RestClient("https://graph.microsoft.com");
            logger ??= new LogGenerator("SitesOperations", string.Empty);
            try
            {
                string error1 = "";
                // get Drive ID
                var driveRequest = new RestRequest(
                    $"/v1.0/sites/" + paths,
                    Method.Get);

                driveRequest.AddHeader("Authorization", "Bearer " + token);

                var driveResponse = RetryHelper.ExecuteWithRetry(() => { return client.Execute(driveRequest); }, ref error1,logger);

                // The retry helper's message is printed, since this overload reports failures only
                // on the console.
                if (driveResponse == null || !driveResponse.IsSuccessful)
                {
                    Console.WriteLine($"Error fetching SharePoint items: {error1}");
                    return itemDetails;
                }

                var obj = JObject.Parse(driveResponse.Content);

                string driveId = "";

                if (obj["value"] == null)
                {
                    return itemDetails;
                }

                foreach (var drive in obj["value"])
                {
                    if (drive["name"]?.ToString().Contains("Documents") == true)
                    {
                        driveId = drive["id"]?.ToString();
                        break;
                    }
                }
                // Every entry is mapped, so IsFolder is true only for entries carrying a "folder"
                // facet, and Size is set only for entries with a "file" facet.
                foreach (var item in obj["value"])
                {
                    itemDetails.Add(new ItemDetails
                    {
                        Id = item["id"]?.ToString(),
                        Name = item["name"]?.ToString(),
                        IsFolder = item["folder"] != null,
                        Size = item["file"] != null ? (long)(item["size"] ?? 0) : 0,
                        LastdateTime = item["lastModifiedDateTime"] != null ? (DateTime)item["lastModifiedDateTime"] : null
                    });
                }
                if (string.IsNullOrEmpty(driveId))
                    return itemDetails; // Documents drive not found

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching SharePoint items: {ex.Message}");
            }

            return itemDetails;
        }


        /// <summary>
        /// One drive entry as returned by the listing methods; Size is 0 for folders in the
        /// GetSharePointItemsAsync overloads, while GetDriveRootFolderAsync copies "size" for any
        /// item.
        /// </summary>
        public class ItemDetails
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool IsFolder { get; set; }
            public long Size { get; set; }
            /// <summary>
            /// Null when Graph gave no lastModifiedDateTime or when the listing method does not
            /// read it.
            /// </summary>
            public DateTime? LastdateTime { get; set; }
            public string Verision { get; set; }

        }
        /// <summary>
        /// One site as returned by GetSites or GetSubSites; Visibility holds the group's own value,
        /// "No Group Site" or "Unknown".
        /// </summary>
        public class SiteInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string WebUrl { get; set; }
            /// <summary>
            /// GetSites sets "No Group Site" only when the group lookup returns 400; throttling,
            /// permission errors and exceptions all give "Unknown".
            /// </summary>
            public string Visibility { get; set; }
        }

        /// <summary>
        /// Lists the children of one folder, or of the root when folderId is "root", after checking
        /// that the site has a drive whose name contains "Documents". It follows next links and
        /// writes a log line for every failure, with extra lines for 401, 429 and 404. It returns
        /// the items gathered before a failure, and exceptions are logged rather than rethrown.
        /// </summary>
        public async Task<List<ItemDetails>> GetSharePointItemsAsync(string token, string siteId, string driverId, string folderId, LogGenerator logger = null)
        {
            List<ItemDetails> itemDetails = new List<ItemDetails>();
            var client = new RestClient("https://graph.microsoft.com");
            try
            {
                // Only the local parameter is replaced here; the logger field is left as it was.
                logger ??= new LogGenerator("SitesOperations", string.Empty);
                string error1 = "";
                // get Drive ID
                var driveRequest = new RestRequest(
                    $"/v1.0/sites/{siteId}/drives",
                    Method.Get);

                driveRequest.AddHeader("Authorization", "Bearer " + token);
                var driveResponse = RetryHelper.ExecuteWithRetry(() => { return client.Execute(driveRequest); }, ref error1, logger, null);

                if (driveResponse == null || !driveResponse.IsSuccessful)
                {
                    logger?.WriteLog($"[API Error] Failed to fetch drives after retry. StatusCode: {driveResponse?.StatusCode}, Error: {error1}", 1216, "GetSharePointItemsAsync");
                    // 401 gets its own line after the generic one so token expiry stands out in
                    // the log.
                    if (driveResponse?.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        logger?.WriteLog("[API Error] Unauthorized (401): Token expired while fetching drives.", 1219, "GetSharePointItemsAsync");
                    }
                    return itemDetails;
                }

                var obj = JObject.Parse(driveResponse.Content);

                string driveId = "";

                if (obj["value"] == null)
                {
                    logger?.WriteLog($"[API Warning] Drive JSON 'value' is null for site: {siteId}", 1229, "GetSharePointItemsAsync");
                    return itemDetails;
                }

                foreach (var drive in obj["value"])
                {
                    if (drive["name"]?.ToString().Contains("Documents") == true)
                    {
                        driveId = drive["id"]?.ToString();
                        break;
                    }
                }

                // The Documents drive serves only as a gate here; when none exists nothing is
                // listed.
                if (string.IsNullOrEmpty(driveId))
                {
                    logger?.WriteLog($"[API Warning] 'Documents' drive not found for site: {siteId}", 1244, "GetSharePointItemsAsync");
                    return itemDetails; // Documents drive not found
                }

                // Determine the correct URL based on whether we're root level or inside a folder
                string url;
                // The child listing is requested from the drive passed as driverId, using the root
                // alias or the folder's item id.
                if (folderId == "root")
                {
                    url = $"/v1.0/sites/{siteId}/drives/{driverId}/root/children";
                }
                else
                {
                    url = $"/v1.0/sites/{siteId}/drives/{driverId}/items/{folderId}/children";
                }

                while (!string.IsNullOrEmpty(url))
                {
                    var request = new RestRequest(RequestPath(url), Method.Get);
                    request.AddHeader("Authorization", "Bearer " + token);

                    string error = "";
                    var response = RetryHelper.ExecuteWithRetry(() => { return client.Execute(request); }, ref error, logger, null);

                    // Logs a generic line first, then one more specific line for 401, 429 or 404,
                    // and returns the items from earlier pages.
                    if (response == null || !response.IsSuccessful)
                    {
                        logger?.WriteLog($"[API Error] Failed to fetch items for folder {folderId} after retry. StatusCode: {response?.StatusCode}, Error: {error}", 1265, "GetSharePointItemsAsync");
                        if (response?.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            logger?.WriteLog($"[API Error] Unauthorized (401): Token expired while fetching folder items.", 1269, "GetSharePointItemsAsync");
                        }
                        else if (response?.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                        {
                            logger?.WriteLog($"[API Error] Throttled (429 Too Many Requests) from Microsoft Graph API.", 1273, "GetSharePointItemsAsync");
                        }
                        else if (response?.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            logger?.WriteLog($"[API Error] Folder ID not found (404): {folderId}", 1277, "GetSharePointItemsAsync");
                        }
                        return itemDetails;
                    }

                    var root = JObject.Parse(response.Content);
                    // Read before the items are mapped; an empty value ends the loop after this
                    // page.
                    url = root["@odata.nextLink"]?.ToString();

                    // Folder children response
                    if (root["value"] == null)
                    {
                        logger?.WriteLog($"[API Warning] Items JSON 'value' is null for folder ID: {folderId}", 1285, "GetSharePointItemsAsync");
                        return itemDetails;
                    }

                    foreach (var item in root["value"])
                    {
                        itemDetails.Add(new ItemDetails
                        {
                            Id = item["id"]?.ToString(),
                            Name = item["name"]?.ToString(),
                            IsFolder = item["folder"] != null,
                            Size = item["file"] != null ? (long)(item["size"] ?? 0) : 0,
                            LastdateTime = item["lastModifiedDateTime"] != null ? (DateTime)item["lastModifiedDateTime"] : null
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog("Error fetching SharePoint items exception: " + ex.Message, 1305, "GetSharePointItemsAsync");
            }

            return itemDetails;
        }

        /// <summary>
        /// Turns a site address into its Graph id, then lists that site's drives as (id, name)
        /// pairs, skipping entries without an id. siteUrl is inserted unchanged after
        /// "/v1.0/sites/", so it can be any site identifier Graph accepts there. Unlike the other
        /// listings, every failure is logged and then rethrown, so callers never get a partial
        /// list.
        /// </summary>
        public async Task<List<(string, string)>> GetDrivesAsync(string token, string siteUrl, LogGenerator logger, LocalOprations.CExecutionHandlerForBackend cExecutionStatus = null)
        {
            List<(string, string)> driveList = new List<(string, string)>();
            try
            {
                var client = new RestClient("https://graph.microsoft.com");

                // Get site ID
                var request = new RestRequest($"/v1.0/sites/{siteUrl}", Method.Get);
                request.AddHeader("Authorization", $"Bearer {token}");
                request.AddHeader("Accept", "application/json");

                // Starts as null and is filled by the retry helper, so the exception text reads
                // "Error: " with nothing after it when the helper reported no message.
                string retryError = null;
                RestResponse siteResponse = RetryHelper.ExecuteWithRetry(() => client.Execute(request), ref retryError, logger, cExecutionStatus, 3, 10000);
                if (siteResponse == null || !siteResponse.IsSuccessful)
                {
                    throw new Exception($"Failed to get site information. " + $"Error: {retryError}, " + $"Status: {siteResponse?.StatusCode}");
                }
                if (string.IsNullOrEmpty(siteResponse.Content))
                {
                    throw new Exception("Site response content is empty.");
                }

                // Get drives
                JObject siteObj = JObject.Parse(siteResponse.Content);
                // Drives are listed under the resolved id instead of the caller's siteUrl, so a
                // host-and-path form still produces a valid drives path.
                string? resolvedSiteId = siteObj["id"]?.ToString();
                if (string.IsNullOrEmpty(resolvedSiteId))
                {
                    throw new Exception("Site ID was not found in Graph response.");
                }
                string error = null;
                // The drive request is built inside the lambda, so each retry attempt sends a
                // fresh request.
                RestResponse response2 = RetryHelper.ExecuteWithRetry(() =>
                {
                    var url = $"/v1.0/sites/{resolvedSiteId}/drives";
                    var request2 = new RestRequest(url, Method.Get);
                    request2.AddHeader("Authorization", $"Bearer {token}");
                    request2.AddHeader("Accept", "application/json");
                    return client.Execute(request2);
                }, ref error, logger, cExecutionStatus, 3, 10000);

                if (response2 == null || !response2.IsSuccessful)
                {
                    throw new Exception($"Failed to get drives. " + $"Error: {error}, " + $"Status: {response2?.StatusCode}");
                }
                if (string.IsNullOrEmpty(response2.Content))
                {
                    throw new Exception("Drive response content is empty.");
                }

                // A missing "value" array returns an empty list without an error.
                JToken valueToken = JObject.Parse(response2.Content)["value"];
                if (valueToken != null)
                {
                    foreach (var item in valueToken)
                    {
                        string id = item["id"]?.ToString();
                        string name = item["name"]?.ToString();
                        // Drives with a missing id are dropped; a missing name is kept as null.
                        if (!string.IsNullOrEmpty(id))
                            driveList.Add((id, name));
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"GetDrivesAsync failed for site '{siteUrl}': {ex.Message}", 1616, "GetDrivesAsync");
                // A bare throw keeps the original stack trace after the log line is written.
                throw;
            }
            return driveList;
        }
    }
}
