/*
 * Carries one file attachment in the JSON shape Graph uses, with the file content held as a
 * string.
 */
using System.Text.Json.Serialization;

namespace MOCommunicator
{
    public class GraphFileAttachment
    {
        [Newtonsoft.Json.JsonProperty("@odata.type")]
        public string ODataType { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        public string ContentBytes { get; set; }
    }
}
