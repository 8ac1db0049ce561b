/*
 * Persists one job's list of UserMapping objects as indented JSON, in a file whose path PathHelper
 * derives from the job id. Save overwrites the file. Load reads it back, and when the file is
 * absent it creates one holding an empty list.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using CommonAPI;
using System;
using System.IO;
namespace LocalOprations
{
    public class EntireUsersMappingService
    {
        private string m_JobId = "";
        public EntireUsersMappingService(string JobId)
        {
            this.m_JobId = JobId;
            _path = PathHelper.GetEntireUsersMappingPath(this.m_JobId);
        }
        private readonly string _path;

        public void Save(List<UserMapping> data)
        {
            try
            {
                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(_path, json);
            }
            catch (Exception ex)
            {
                // Logs to the console, then rethrows; when Save is called from Load, Load's catch
                // turns this into an empty list.
                Console.WriteLine("Error writing file: " + ex.Message);
                throw;
            }
        }

        public List<UserMapping> Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    var empty = new List<UserMapping>();
                    Save(empty);
                    return empty;
                }

                var json = File.ReadAllText(_path);
                // A whitespace-only file returns an empty list without rewriting the file.
                if (string.IsNullOrWhiteSpace(json))
                    return new List<UserMapping>();

                return JsonConvert.DeserializeObject<List<UserMapping>>(json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading file: " + ex.Message);
                return new List<UserMapping>();
            }
        }


    }
}
