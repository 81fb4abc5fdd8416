using CommonAPI;
using LocalOprations;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using File = System.IO.File;
using Path = System.IO.Path;
using ThreadTask = System.Threading.Tasks.Task;
using static MOCommunicator.SitesOperations;
namespace MOCommunicator
{
    /// <summary>
    /// Every wait here blocks the calling thread synchronously, including the HTTP probe.
    /// </summary>
    public static class ConnectivityGuard
    {
    public static LocalOprations.XmlUserMappingService objMappingService = new LocalOprations.XmlUserMappingService();
    private static bool m_wasOffline {get; set;}
        /// <summary>
        /// One client is shared by every probe. The 5 second timeout caps how long a single check
        /// can block before it counts as offline.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        /// <summary>
        /// Polls every 5 seconds until the probe succeeds. It returns early only when a handler is
        /// given and its job status is already InternetLost. The loss message is logged once per
        /// wait, and the restore message only if a loss was logged.
        /// </summary>
        public static void WaitUntilInternetAvailable(LogGenerator logger, LocalOprations.CExecutionHandlerForBackend cExecutionHandler = null)
        {
            bool retryLogged = false;

            while (true)
            {
                try
                {

                    if (IsInternetAvailable(logger))
                    {
                        if (retryLogged)
                        {
                            logger?.WriteLog("Internet restored. Resuming migration.", "WaitUntilInternetAvailable");
                        }
                        break;
                    }
                        if (cExecutionHandler != null && cExecutionHandler.GetCurrentJobStatus() == StatusEnum.InternetLost)
                        {
                            break;
                        }

                    if (!retryLogged)
                    {
                        retryLogged = true;
                        logger?.WriteLog("Internet connection lost. Pausing migration...", "WaitUntilInternetAvailable");
                    }

                    Thread.Sleep(5000);

                }
                catch (Exception ex)
                {
                    logger?.WriteLog(" [Exception]: in  connectivity Guard " + ex.ToString(), "WaitUntilInternetAvailable");
                }
            }
        }

        /// <summary>
        /// Runs the cheap OS check first, then a real HTTP probe. Both failure paths log through
        /// logger without a null check, so a logger is required.
        /// </summary>
        private static bool IsInternetAvailable(LogGenerator logger)
        {
            // Fast OS check
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                logger.WriteLog("network Interface not availble ", "IsInternetAvailable");
                return false;
            }

            // Real internet check (preferred for cloud backend)
            try
            {
                var response = _httpClient
                    .GetAsync("https://clients3.google.com/generate_204")
                    .GetAwaiter()
                    .GetResult();

                // Only 204 counts as online. Any other status, such as a page served by a network
                // portal, is treated as offline.
                return response.StatusCode == System.Net.HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {
                logger.WriteLog("[Expetion] :  in IsInternetAvailable " + ex.Message + " ", "IsInternetAvailable");
                return false;
            }
        }

        /// <summary>
        ///  this method is responsible for Internet Connectivity checking and Updating 
        ///  the Users status if internet is disconnected.The process will be paused
        ///  untill the Internet connection is avaiable.
        ///  
        /// </summary>
        /// <param name="jobId">The Job Id of the Current job</param>
        /// <param name="sourceUserId">The Source User Id of the migrating user
        /// or the User of the migrating folder's Id</param>
        /// <param name="type">The Type of Module that is been exicuted</param>
        /// <param name="newStatus">The Current satsus of the Job</param>
        /// <param name="Remark">The Remarks of the current exicution</param>
        /// <param name="logger">Objects to manage log generation and logging</param>
        public static void IsInternetUpdate(string jobId,string sourceUserId,TypeEnum type,
                                            StatusEnum newStatus,string Remark, LogGenerator logger , LocalOprations.CExecutionHandlerForBackend cExecutionHandler = null)
        {
            // The incoming newStatus is always overwritten: InternetLost then Running when
            // offline, otherwise Running.
            if (!IsInternetAvailable(logger))
            {
                newStatus = StatusEnum.InternetLost;
                objMappingService.UpdateStatus(jobId, sourceUserId, type, newStatus,Remark);
                // A null handler means this wait never exits early on job status. It returns only
                // once the probe succeeds.
                WaitUntilInternetAvailable(logger, null);
                newStatus = StatusEnum.Running;
                // Records the recovery with its own remark instead of the caller's Remark.
                objMappingService.UpdateStatus(jobId, sourceUserId, type, newStatus, "Restore Internet");
            }
            else
            {
                newStatus = StatusEnum.Running;
                objMappingService.UpdateStatus(jobId, sourceUserId, type, newStatus, Remark);
            }
        }



    }

   

    // Represents a single Contact folder
    public class GraphContactFolder
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public int totalItemCount { get; set; }
        public int childFolderCount { get; set; }
    }

    // Represents the OData response containing a list of Contact folders
    public class GraphContactFolderResponse
    {
        public List<GraphContactFolder> value { get; set; }
        /// <summary>
        /// This name mapping applies only when the response is read with Newtonsoft.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }
    /// <summary>
    /// ODataContext and Value carry System.Text.Json names while NextLink carries a Newtonsoft
    /// name. Each mapping holds only for its own serializer.
    /// </summary>
    public class GraphContactsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("@odata.context")]
        public string? ODataContext { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("value")]
        public List<Contact> Value { get; set; }

        [Newtonsoft.Json.JsonProperty("@odata.nextLink")]
        public string? NextLink { get; set; }
    }
}
