/*
 * Runs end-to-end engine tests against a local stub service. M365Service writes a seed JSON file,
 * starts the stub web app on a free loopback port, polls it until it answers, and exposes its
 * state. Engine builds a job whose credentials match the seed's tenants and stores it through the
 * LocalOprations services. It then starts Migration_Engine as a child process, passing the stub's
 * URL in an environment variable. The usual order is Seed, M365Service, NewJob, Save, Run, and
 * then Status or State to inspect the result.
 */
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Engine runs share the job-file folder and RJ.xml, which keeps only the newest three jobs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts stubs/M365 on a free loopback port with a seed, reads its state, and stops it.
    /// </summary>
    public sealed class M365Service : IDisposable
    {
        /// <summary>
        /// One client is shared by every instance, both for the start-up polling and for State.
        /// </summary>
        private static readonly HttpClient s_Http = new HttpClient();
        private readonly Process m_Process;
        private readonly string m_SeedPath;

        public string Url { get; }

        public M365Service(JObject seed)
        {
            // Each instance gets its own seed file so that concurrent or leftover stubs never read
            // another test's data, and Dispose deletes it.
            m_SeedPath = Path.Combine(Path.GetTempPath(), "seed-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(m_SeedPath, seed.ToString());
            // Binding port 0 makes the operating system pick a free port. The probe is stopped so
            // that the stub can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;

            // Finds the build configuration from the test output path, so the stub is taken from
            // the same configuration. For example, ".../bin/Debug/net10.0/" is trimmed to
            // ".../bin/Debug/net10.0", its directory is ".../bin/Debug", and its file name is
            // "Debug".
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            string dll = Path.Combine(Engine.RepositoryRoot, "stubs", "M365", "bin", configuration, "net10.0", "M365.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(dll);
            start.ArgumentList.Add(m_SeedPath);
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add(Url);
            m_Process = Process.Start(start);
            // The handlers discard the lines, but the asynchronous reads keep the redirected pipes
            // drained so the stub cannot block on a full output buffer.
            m_Process.OutputDataReceived += (s, e) => { };
            m_Process.ErrorDataReceived += (s, e) => { };
            m_Process.BeginOutputReadLine();
            m_Process.BeginErrorReadLine();

            // Makes up to 150 attempts with 100 ms sleeps, about 15 s plus request time.
            // Connection errors while the stub is still starting are swallowed, and only a 204
            // reply ends the wait.
            for (int attempt = 0; attempt < 150; attempt++)
            {
                try
                {
                    if (s_Http.GetAsync(Url + "/generate_204").Result.StatusCode == HttpStatusCode.NoContent) return;
                }
                catch (Exception) { }
                Thread.Sleep(100);
            }
            // A constructor that throws hands the caller no object to dispose, so the process and
            // the seed file are cleaned up here before the exception is thrown.
            Dispose();
            throw new InvalidOperationException("stubs/M365 did not start at " + Url);
        }

        public JObject State()
        {
            // Blocks until the stub returns its current state, then parses it as one JSON object.
            return JObject.Parse(s_Http.GetStringAsync(Url + "/state").Result);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. Exceptions, such as those for a process that
            // has already exited, are ignored so that the seed file is still deleted.
            try { m_Process.Kill(true); m_Process.WaitForExit(); } catch (Exception) { }
            File.Delete(m_SeedPath);
        }
    }

    /// <summary>
    /// Saves jobs as the front end does and runs Migration_Engine from the test's output folder,
    /// which holds the engine and its job files, in a fresh working directory each time.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Walks up from the test output folder to the first ancestor holding Migration.slnx. If no
        /// ancestor holds it, the walk passes the root and the property throws.
        /// </summary>
        public static string RepositoryRoot
        {
            get
            {
                DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "Migration.slnx"))) folder = folder.Parent;
                return folder.FullName;
            }
        }

        /// <summary>
        /// A seed with the source and destination tenants that NewJob's credentials name.
        /// </summary>
        public static JObject Seed(JArray sourceUsers, JArray destinationUsers)
        {
            // The tenant ids, client ids and secrets here must stay equal to the credentials
            // NewJob sets, so change both together.
            return new JObject
            {
                ["tenants"] = new JArray
                {
                    new JObject { ["id"] = "11111111-1111-1111-1111-111111111111", ["domains"] = new JArray("source.example"), ["clientId"] = "src-app", ["clientSecret"] = "src-secret", ["users"] = sourceUsers },
                    new JObject { ["id"] = "22222222-2222-2222-2222-222222222222", ["domains"] = new JArray("dest.example"), ["clientId"] = "dst-app", ["clientSecret"] = "dst-secret", ["users"] = destinationUsers }
                }
            };
        }

        /// <summary>
        /// Each tuple becomes one selected, matched mapping. A type equal to TypeEnum.Drive's name
        /// sets isDrive, and any other string sets isMail, so ("a", "b", "Drive") yields isDrive
        /// true and isMail false. The id, name and domain are GUID-based so that jobs never collide
        /// in the shared job file.
        /// </summary>
        public static Job NewJob(params (string source, string destination, string type)[] mappings)
        {
            Job job = new Job
            {
                Id = "job-" + Guid.NewGuid().ToString("N"),
                Name = "Test job " + Guid.NewGuid().ToString("N"),
                DesDomainName = "domain-" + Guid.NewGuid().ToString("N"),
                SourceCredential = new Credential { TenantId = "11111111-1111-1111-1111-111111111111", ClientId = "src-app", ClientSecret = "src-secret" },
                DestinationCredential = new Credential { TenantId = "22222222-2222-2222-2222-222222222222", ClientId = "dst-app", ClientSecret = "dst-secret" },
                UserMappingList = new List<UserMapping>()
            };
            foreach ((string source, string destination, string type) in mappings)
            {
                bool isDrive = type == TypeEnum.Drive.ToString();
                job.UserMappingList.Add(new UserMapping
                {
                    isSelected = true,
                    MatchStatus = MatchingStatusEnum.Matched,
                    Type = type,
                    SourceUser = new User { UserId = source, isDrive = isDrive, isMail = !isDrive },
                    DestinationUser = new User { UserId = destination, isDrive = isDrive, isMail = !isDrive }
                });
            }
            return job;
        }

        /// <summary>
        /// Writes JD.XML, CD.XML, UM.XML and entireUsersMapping.json through LocalOprations, as
        /// the example program does.
        /// </summary>
        public static void Save(Job job)
        {
            XmlJobStorageService storage = new XmlJobStorageService();
            // Every file written below is keyed by job.Id, so a saved job must have a non-null id.
            storage.Remove(job.Id);
            storage.SaveJob(job);
            new XmlJobCredentialStorageService().SaveCredentials(job.Id, job.SourceCredential, job.DestinationCredential);
            new XmlUserMappingService().Write(job.Id, job.UserMappingList);
            new EntireUsersMappingService(job.Id).Save(job.UserMappingList);
        }

        /// <summary>A new empty folder to start the engine in (its demo state is relative to it).</summary>
        public static string NewWorkingDirectory()
        {
            // The folder is unique per call and is not deleted here.
            string workingDirectory = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingDirectory);
            return workingDirectory;
        }

        /// <summary>
        /// A null jobId omits the argument entirely, which is the case EngineStartTests covers. A
        /// null serviceUrl leaves O365_SERVICE_URL as inherited from the test process.
        /// </summary>
        public static Process Start(string jobId, string serviceUrl, string workingDirectory = null)
        {
            workingDirectory ??= NewWorkingDirectory();
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Migration_Engine.dll"));
            if (jobId != null) start.ArgumentList.Add(jobId);
            if (serviceUrl != null) start.Environment["O365_SERVICE_URL"] = serviceUrl;
            return Process.Start(start);
        }

        /// <summary>
        /// Runs the engine to its end, in a fresh working directory unless one is given, and
        /// returns what it printed.
        /// </summary>
        public static string Run(string jobId, string serviceUrl, int timeoutSeconds = 240, string workingDirectory = null)
        {
            using (Process process = Start(jobId, serviceUrl, workingDirectory))
            {
                // Standard output is read asynchronously before waiting, so a full pipe cannot
                // stall the engine while the test waits for it to exit.
                System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();
                // The timeout is converted to milliseconds, so the default of 240 becomes 240000.
                // On expiry the whole process tree is killed before the exception is thrown.
                if (!process.WaitForExit(timeoutSeconds * 1000))
                {
                    process.Kill(true);
                    throw new TimeoutException("Migration_Engine did not end in " + timeoutSeconds + " s");
                }
                // Any non-zero exit code fails the calling test before its output is returned.
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }

        public static UserMapping Status(string jobId, string sourceUser, TypeEnum type)
        {
            // Reads UM.XML for the job and returns the first mapping whose source user id and type
            // name match, or null if none match.
            return new XmlUserMappingService().Read(jobId).Find(m => m.SourceUser.UserId == sourceUser && m.Type == type.ToString());
        }
    }
}
