/*
 * Plain data of a back-end job, kept in XmlSerializer files: the job with its source credentials
 * and per-item lists, the status and type enumerations, and one file's upload progress. Items
 * holds Type and Status as text, which XmlUserMappingService fills with TypeEnum and StatusEnum
 * member names.
 */
using System.Collections.Generic;

namespace CommonAPI
{
    /// <summary>
    /// Member names are the stored text. GetStatus reads ExecutionStatus.xml with a case-sensitive
    /// Enum.Parse, so renaming a member makes files that hold the old name throw.
    /// </summary>
    public enum StatusEnum
    {
        Running,
        Stopped,
        STOPPING,
        Pausing,
        User_Stop,
        InternetLost
    }

    public enum TypeEnum
    {
        Mail,
        Drive,
        Sites,
        Files
    }

    // One mapped item of a job: a user or a site, with the status and remark that the back end records.
    public class Items
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Remark { get; set; }
    }

    public class Job
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Credentials SourceCredential { get; set; }
        public List<Items> SitesList { get; set; }
        public List<Items> MailBoxUsersList { get; set; }
        public List<Items> OneDriveUsersList { get; set; }
        public string DestinationPath { get; set; }
        public bool isDriveSelected { get; set; }
        public bool isSitesSelected { get; set; }
        public bool isMailBoxSelected { get; set; }
        public bool isEmailSelected { get; set; }
        public bool isContactsSelected { get; set; }
        public bool isCalendarSelected { get; set; }
        public bool isTasksSelected { get; set; }
    }

    public class FileProgressStatus
    {
        public string FileSize { get; set; }
        public string UploadedBytes { get; set; }
        public string Remark { get; set; }
    }
}
