using CommonAPI;
using LocalOprations;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace CreateJob
{
    /// <summary>
    /// The front end's part of a run: saves a job, its credentials, its user mappings and the
    /// users mapping for permissions through LocalOprations, from a job description file (a Job as
    /// JSON, with an optional EntireUsersMapping list).
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: CreateJob <job description .json>");
                return 1;
            }
            JObject description = JObject.Parse(File.ReadAllText(args[0]));
            Job job = description.ToObject<Job>();
            List<UserMapping> entireUsersMapping = description["EntireUsersMapping"]?.ToObject<List<UserMapping>>() ?? job.UserMappingList;

            // SaveJob appends, so an earlier job with this id is removed first.
            XmlJobStorageService jobStorage = new XmlJobStorageService();
            jobStorage.Remove(job.Id);
            jobStorage.SaveJob(job);
            new XmlJobCredentialStorageService().SaveCredentials(job.Id, job.SourceCredential, job.DestinationCredential);
            new XmlUserMappingService().Write(job.Id, job.UserMappingList);
            new EntireUsersMappingService(job.Id).Save(entireUsersMapping);

            Console.WriteLine("Job saved: " + job.Id);
            return 0;
        }
    }
}
