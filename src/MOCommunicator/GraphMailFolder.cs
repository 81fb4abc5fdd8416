/*
 * Models one page of a mail folder listing: the folders come in the value array, and a link points
 * to the next page.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace MOCommunicator
{
    public class GraphMailFolderResponse
    {
        public List<GraphMailFolder> value { get; set; }

        [Newtonsoft.Json.JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }
    public class GraphMailFolder
    {
        public string id { get; set; }
        public string displayName { get; set; }
        public int totalItemCount { get; set; } // Total emails in folder
        public int unreadItemCount { get; set; } // Unread emails
        public int childFolderCount { get; set; } // Nested subfolders
    }
}
