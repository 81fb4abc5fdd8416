using CommonAPI;
using LocalOprations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    /**
     * @brief       This is the main class and entry point of the Backend application.This will handel all
     *              the necessary clean ups , initialsisation and Entry point required for the exicution of
     *              the main mirgiration process
     */
    class Program
    {
        // ! Main entry point for the backend migration process
         /*!
          * This method is responsible for:
          * - Reading job identifier from command-line arguments
          * - Resetting users  which were not properly
          *  executed
          */
        public static void Main(string[] args)
        {
            // Without a job id no credentials, mapping or job can be looked up, so the process
            // exits before touching any storage.
            if (args.Length == 0)
            {
                Console.WriteLine("JobId argument is missing.");
                return;
            }

            // Temporary log identifier
            string moduleName = "main_TempLog";

            // Job identifier provided by caller process
            string jobId = args[0];
            var credentialstorage = new XmlJobCredentialStorageService();
            var objCred = credentialstorage.GetCredentials(jobId);
            XmlUserMappingService mappingService = new XmlUserMappingService();
            var userMapping = mappingService.Read(jobId);
            // The user restarted , system shutdown or Internal error
            List<Items> sites = new List<Items>();
            List<Items> onedrive = new List<Items>();
            List<Items> mail = new List<Items>();

            // Items whose Type matches none of the three enum names go into no list, so they are
            // neither marked Running nor handed to the backup.
            for (int i = 0; i < userMapping.Count; i++)
             {
                try
                {
                    if (userMapping[i].Type == TypeEnum.Mail.ToString())
                    {
                        mail.Add(userMapping[i]);
                        continue; 
                    }
                    else if (userMapping[i].Type == TypeEnum.Drive.ToString())
                    {
                        onedrive.Add(userMapping[i]);
                        continue;
                    }
                    else if (userMapping[i].Type == TypeEnum.Sites.ToString())
                    {
                        sites.Add(userMapping[i]);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    continue;
                }
            }
            // Every collected item is marked Running for this job before the backup starts, so the
            // stored status reflects the whole resumed set up front.
            foreach (var item in sites)
            {
                string UserId = item.Id;
                mappingService.UpdateStatus( jobId, UserId, TypeEnum.Sites,StatusEnum.Running);
            }
            foreach (var item in onedrive)
            {
                string UserId = item.Id;
                mappingService.UpdateStatus(jobId, UserId, TypeEnum.Drive, StatusEnum.Running);
            }
            foreach (var item in mail)
            {
                string UserId = item.Id;
                mappingService.UpdateStatus(jobId, UserId, TypeEnum.Mail, StatusEnum.Running);
            }
         
            Console.WriteLine("JobId received: " + jobId);
            var jobStorageService = new XmlJobStorageService();
            var job = jobStorageService.GetJob(jobId);
            // The job passed on combines stored settings with the lists built above, so the items
            // to process come from the mapping store rather than from the stored job record.
            var tempJob = new CommonAPI.Job
            {
                Id= jobId,
                Name = job.Name,
                SourceCredential = objCred,
                SitesList = sites,
                MailBoxUsersList = mail,
                OneDriveUsersList = onedrive,
                DestinationPath = job.DestinationPath,
                isDriveSelected = job.isDriveSelected,
                isSitesSelected = job.isSitesSelected,
                isMailBoxSelected = job.isMailBoxSelected,
                isEmailSelected = job.isEmailSelected,
                isContactsSelected = job.isContactsSelected,
                isCalendarSelected = job.isCalendarSelected,
                isTasksSelected = job.isTasksSelected
            };
            LogGenerator logger = new LogGenerator(moduleName, jobId);
            var executionHandler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), jobId);
            // Only the OneDrive backup is started here, with no token handler; each user gets its
            // own handler inside UserDrive. Wait blocks Main until all users are done, so the
            // process does not exit while work is still running.
            new OneDriveEnurum(null, logger, executionHandler).startBackup(tempJob, logger).Wait();
        }
    }
}
