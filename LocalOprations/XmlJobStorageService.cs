/*
 * Stores all saved jobs in one XML file whose path comes from PathHelper, as a Jobs root holding
 * one Job element per entry. Each change loads the whole collection, edits it in memory and writes
 * it all back over the file. Reads return the loaded list. If the path cannot be obtained at
 * construction, every method does nothing or returns an empty result.
 */
using CommonAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace LocalOprations
{
    // Root class to hold the list for XmlSerializer
    [XmlRoot("Jobs")]
    public class JobCollection
    {
        /// <summary>
        /// With XmlElement and no array wrapper, each job is written directly under the root as a
        /// repeated Job element.
        /// </summary>
        [XmlElement("Job")]
        public List<Job> Jobs { get; set; } = new List<Job>();
    }

    public class XmlJobStorageService
    {
        private readonly string _filePath;

        public XmlJobStorageService()
        {
            try
            {
                _filePath = PathHelper.GetJobFilePath();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Constructor Error: " + ex.Message);
                // A null path is the signal that every public method checks before doing any file
                // work.
                _filePath = null;
            }
        }

        /// <summary>
        /// Only the fields copied below are persisted. The job is appended without checking its Id,
        /// so saving the same Id twice leaves two entries, and GetJob returns the first of them.
        /// Errors are printed and then rethrown.
        /// </summary>
        public void SaveJob(Job jobObj)
        {
            try
            {
                if (_filePath == null || jobObj == null) return;

                // Loading first means a file that cannot be read stops the save before anything is
                // written over it.
                JobCollection collection = LoadCollection();
                Job jobToStore = new Job
                {
                    Id = jobObj.Id,
                    Name = jobObj.Name,
                    isDriveSelected = jobObj.isDriveSelected,
                    isMailBoxSelected = jobObj.isMailBoxSelected,
                    isCalendarSelected = jobObj.isCalendarSelected,
                    isEmailSelected = jobObj.isEmailSelected,
                    isTasksSelected = jobObj.isTasksSelected,
                    isContactsSelected = jobObj.isContactsSelected,
                    DesDomainName = jobObj.DesDomainName,
                    isDateFilter = jobObj.isDateFilter,
                    StartDateForM = jobObj.StartDateForM,
                    EndDateForM = jobObj.EndDateForM,
                    isMailFolExe = jobObj.isMailFolExe,
                    isMailFolInc = jobObj.isMailFolInc,
                    ListExeIncMailFolder = jobObj.ListExeIncMailFolder,
                    isModifiedFileSelectedD=jobObj.isModifiedFileSelectedD,
                    isDrivePermissions = jobObj.isDrivePermissions
                   

                };
                collection.Jobs.Add(jobToStore);
                SaveCollection(collection);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving job: " + ex.Message);
                throw;
            }
        }

        public List<Job> GetJobs()
        {
            try
            {
                if (_filePath == null) return new List<Job>();
                var collection = LoadCollection();
                // Returns the job list as read from disk. A failed read gives an empty list
                // instead of throwing.
                return collection?.Jobs ?? new List<Job>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving jobs: " + ex.Message);
                return new List<Job>();
            }
        }

        /// <summary>
        /// A missing file becomes an empty collection; an unreadable one throws, so no save
        /// replaces content it could not read.
        /// </summary>
        private JobCollection LoadCollection()
        {
            try
            {

                if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath))
                    return new JobCollection();

                XmlSerializer serializer = new XmlSerializer(typeof(JobCollection));
                using (StreamReader reader = new StreamReader(_filePath))
                {
                    return (JobCollection)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("LoadCollection Error: " + ex.Message);
                throw;
            }
        }

        public void Remove(string JobId)
        {
            try
            {
                if (_filePath == null || JobId == null) { return; }
                JobCollection collection = LoadCollection();
                // When no job has this Id, Find gives null and Remove changes nothing. The
                // unchanged collection is still written back.
                Job job = collection.Jobs.Find(x => x.Id == JobId);
                collection.Jobs.Remove(job);
                SaveCollection(collection);
                    
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving job: " + ex.Message);
                throw;
            }
        }

        private void SaveCollection(JobCollection collection)
        {
            try
            {
                if (string.IsNullOrEmpty(_filePath))
                {
                    
                    return;
                }

                // Write Operation
                XmlSerializer serializer = new XmlSerializer(typeof(JobCollection));
                
                // The StreamWriter replaces the file content directly, with no side file and no
                // lock, so the collection passed in becomes the whole new content.
                using (StreamWriter writer = new StreamWriter(_filePath))
                {
                    serializer.Serialize(writer, collection);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SaveCollection Error: " + ex.Message);
                throw;
            }
        }

        public Job GetJob(string JobId)
        {
            Job job = null;
            try
            {
                if(_filePath == null)
                {
                    return job;
                }
                
                JobCollection collection = LoadCollection();
                if(collection != null)
                {
                    // When nothing matches, ElementAt(0) throws, the empty catch swallows it and
                    // the method returns null. So null means either no such job or a file that
                    // could not be read.
                    job = collection.Jobs.Where(p => p.Id == JobId).ElementAt(0); 
                }
               
             }
            catch (Exception)
            {
            }
            return job;
        }
    }
}
