/*
 * Console entry point that takes a job id as its first argument. It loads that job's stored
 * credentials, user mapping and saved settings, builds a Job from them and runs its Migration on
 * the calling thread. With no argument it prints a message and exits before reading anything.
 */
using CommonAPI;
using LocalOprations;

namespace Backend
{
    class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                System.Console.WriteLine("JobId argument is missing.");
                return;
            }

            string logFileNamePrefix = "main_TempLog";

            string jobId = args[0];

            var jobCredentialStorageService = new XmlJobCredentialStorageService();
            var userMappingService = new XmlUserMappingService();

            // Item1 is the source credential and Item2 the destination, as assigned below.
            var jobCredentials = jobCredentialStorageService.GetCredentials(jobId);
            var userMappingData = userMappingService.Read(jobId);

            var destinationCredential = jobCredentials.Item2;
            var sourceCredential = jobCredentials.Item1;

            System.Console.WriteLine("JobId received: " + jobId);

            var jobData = new XmlJobStorageService().GetJob(jobId);

            // Credentials and mapping come from their own stores. Every other setting is copied
            // field by field from the stored job, so a new setting needs a line here.
            var job = new Job
            {
                Id = jobId,
                Name = jobData.Name,
                SourceCredential = sourceCredential,
                DestinationCredential = destinationCredential,
                UserMappingList = userMappingData,

                isDriveSelected = jobData.isDriveSelected,
                isMailBoxSelected = jobData.isMailBoxSelected,
                isEmailSelected = jobData.isEmailSelected,
                isContactsSelected = jobData.isContactsSelected,
                isCalendarSelected = jobData.isCalendarSelected,
                isTasksSelected = jobData.isTasksSelected,
                DesDomainName = jobData.DesDomainName,
                isMailFolExe = jobData.isMailFolExe,
                isMailFolInc = jobData.isMailFolInc,
                isDateFilter = jobData.isDateFilter,
                ListExeIncMailFolder = jobData.ListExeIncMailFolder,
                StartDateForM = jobData.StartDateForM,
                EndDateForM = jobData.EndDateForM,
                isModifiedFileSelectedD = jobData.isModifiedFileSelectedD,
                isDrivePermissions = jobData.isDrivePermissions
            };

            // Logs go to files named with the fixed prefix, under the job id.
            LogGenerator objLogger = new LogGenerator(logFileNamePrefix, jobId);

            Migration objMigration = new Migration(job);

            // Returns only after the session has ended, since StartMigration waits for both parts.
            objMigration.StartMigration(objLogger);
        }
    }
}
