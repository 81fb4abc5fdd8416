using System.Net.Http.Headers;
using System.Xml.Serialization;
using CommonAPI;
using LocalOprations;
using MOCommunicator;

namespace Backend.Tests
{
    // The test tenant of tests/data/tenant.json, served by the Graph stand-in that the README's test command starts.
    internal static class Graph
    {
        /// <summary>
        /// These values must match the tenant in tests/data/tenant.json.
        /// </summary>
        public const string Tenant = "test-tenant";
        public const string ClientId = "test-app";
        public const string Secret = "test-secret";

        public static TokkenHandler Tokens(LogGenerator logger = null)
        {
            return new TokkenHandler(Tenant, ClientId, Secret, logger);
        }

        /// <summary>
        /// A set error fails the test here, so no test goes on with an unusable token.
        /// </summary>
        public static string Token()
        {
            string error = "";
            string token = Tokens().GetToken(ref error);
            Assert.True(string.IsNullOrEmpty(error), error);
            return token;
        }

        public static HttpClient Client()
        {
            var client = new HttpClient();
            // The token is fetched once when the client is made. The client is used for direct
            // seeding calls that the library does not cover.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token());
            return client;
        }

        public static LogGenerator Logger(string jobId)
        {
            return new LogGenerator("tests", jobId);
        }

        // A job's execution status as the front end sets it, in Data/<jobId>/ under the given folder.
        public static CExecutionHandlerForBackend Status(string jobId, StatusEnum status, string folder = null)
        {
            // With no folder given, the file goes under the current directory. The status is
            // stored as a serialized string, in the layout the front end writes.
            WriteXml(Path.Combine(folder ?? Directory.GetCurrentDirectory(), "Data", jobId, "ExecutionStatus.xml"), status.ToString());
            return new CExecutionHandlerForBackend(new XmlExecutionStatusService(), jobId);
        }

        public static void WriteXml<T>(string path, T value)
        {
            // File.Create does not create folders, so Data/<jobId>/ is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Create overwrites, so writing a status again replaces the old one.
            using var stream = File.Create(path);
            new XmlSerializer(typeof(T)).Serialize(stream, value);
        }

        public static T ReadXml<T>(string path)
        {
            using var stream = File.OpenRead(path);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
