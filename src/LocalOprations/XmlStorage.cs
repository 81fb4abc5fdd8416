/*
 * Reads and writes a job's files as XmlSerializer documents under Data in the working directory,
 * in one folder per job id. The progress file sits directly under Data because it is written with
 * a null job id. A missing file reads as null, which the mapping reader turns into an empty list
 * and the status reader into Running. All reads and writes take one static lock. UpdateStatus
 * holds that lock across its read, change and write, so two updates in this process don't lose
 * each other's entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CommonAPI;

namespace LocalOprations
{
    /// <summary>
    /// The job's files, as the front end writes them before it starts "Backend &lt;jobId&gt;":
    /// Data/&lt;jobId&gt;/Job.xml, Credentials.xml, UserMapping.xml, ExecutionStatus.xml, and Data/FileProgress.xml,
    /// under the working directory, each a plain XmlSerializer file.
    /// </summary>
    internal static class XmlStore
    {
        /// <summary>
        /// Monitor locks are re-entrant, so UpdateStatus can hold this lock while Read and Write
        /// take it again on the same thread.
        /// </summary>
        internal static readonly object Lock = new object();

        internal static string PathOf(string jobId, string fileName)
        {
            return Path.Combine(Directory.GetCurrentDirectory(), "Data", jobId ?? string.Empty, fileName);
        }

        internal static T Read<T>(string path) where T : class
        {
            lock (Lock)
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                using (var stream = File.OpenRead(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
        }

        internal static void Write<T>(string path, T value)
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = File.Create(path))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, value);
                }
            }
        }
    }

    public class XmlJobStorageService
    {
        public Job GetJob(string jobId)
        {
            return XmlStore.Read<Job>(XmlStore.PathOf(jobId, "Job.xml"));
        }
    }

    public class XmlJobCredentialStorageService
    {
        public Credentials GetCredentials(string jobId)
        {
            return XmlStore.Read<Credentials>(XmlStore.PathOf(jobId, "Credentials.xml"));
        }
    }

    public class XmlUserMappingService
    {
        public List<Items> Read(string jobId)
        {
            return XmlStore.Read<List<Items>>(XmlStore.PathOf(jobId, "UserMapping.xml")) ?? new List<Items>();
        }

        public void UpdateStatus(string jobId, string id, TypeEnum type, StatusEnum status, string remark = null)
        {
            lock (XmlStore.Lock)
            {
                var items = Read(jobId);
                // Id and type together pick the entry, so the same id can appear once per type,
                // for example once as a Mail item and once as a Drive item.
                var item = items.FirstOrDefault(i => i.Id == id && i.Type == type.ToString());
                if (item == null)
                {
                    item = new Items { Id = id, Type = type.ToString() };
                    items.Add(item);
                }
                item.Status = status.ToString();
                // A call without a remark clears the previous one, since null is assigned too.
                item.Remark = remark;
                XmlStore.Write(XmlStore.PathOf(jobId, "UserMapping.xml"), items);
            }
        }
    }

    // The job's execution status as the front end sets it (Running, Stopped, User_Stop, ...).
    public class XmlExecutionStatusService
    {
        public StatusEnum GetStatus(string jobId)
        {
            var status = XmlStore.Read<string>(XmlStore.PathOf(jobId, "ExecutionStatus.xml"));
            // ExecutionStatus.xml holds one serialized string. A missing file or empty text means
            // Running, and text that names no StatusEnum member makes Enum.Parse throw.
            return string.IsNullOrEmpty(status) ? StatusEnum.Running : System.Enum.Parse<StatusEnum>(status);
        }
    }

    public class CExecutionHandlerForBackend
    {
        private XmlExecutionStatusService m_objStatusService;
        private string m_StrJobId;

        public CExecutionHandlerForBackend(XmlExecutionStatusService statusService, string jobId)
        {
            m_objStatusService = statusService;
            m_StrJobId = jobId;
        }

        public StatusEnum GetCurrentJobStatus()
        {
            return m_objStatusService.GetStatus(m_StrJobId);
        }
    }

    public class XmlFileProgressService
    {
        public void Write(FileProgressStatus progress, bool finished)
        {
            // One file for every job, overwritten on each call, so it holds only the latest
            // progress written.
            XmlStore.Write(XmlStore.PathOf(null, "FileProgress.xml"), new FileProgress { Progress = progress, Finished = finished });
        }
    }

    public class FileProgress
    {
        public FileProgressStatus Progress { get; set; }
        public bool Finished { get; set; }
    }
}
