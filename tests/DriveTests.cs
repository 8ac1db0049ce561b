using CommonAPI;
using LocalOprations;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The drive job (MigrateDrive through Migration_Engine) against stubs/M365: the copy, then the
    /// rules it rests on.
    /// </summary>
    public class DriveTests
    {
        private const string Alice = "alice@source.example", AliceDes = "alice@dest.example";

        /// <summary>
        /// Each sharedWith entry has the form email:role and is split at the colon into a grant
        /// with one role. content is plain text.
        /// </summary>
        private static JObject File(string name, string content, string modified = "2025-03-01T10:00:00Z", params string[] sharedWith)
        {
            JObject file = new JObject { ["name"] = name, ["content"] = content, ["lastModifiedDateTime"] = modified };
            if (sharedWith.Length > 0) file["sharedWith"] = new JArray(sharedWith.Select(s => new JObject { ["email"] = s.Split(':')[0], ["roles"] = new JArray(s.Split(':')[1]) }));
            return file;
        }

        private static JObject Folder(string name, params JObject[] children) => new JObject { ["name"] = name, ["children"] = new JArray(children) };

        private static JObject User(string upn, params JObject[] drive) => new JObject { ["userPrincipalName"] = upn, ["drive"] = new JArray(drive) };

        private static Job DriveJob(Action<Job> change, params string[] sourceUsers)
        {
            // Each source user maps to the same name with source replaced by dest, as a Drive
            // mapping.
            Job job = Engine.NewJob(sourceUsers.Select(s => (s, s.Replace("source", "dest"), TypeEnum.Drive.ToString())).ToArray());
            job.isDriveSelected = true;
            change?.Invoke(job);
            // Saved only after change runs, so tweaks such as permissions or a wrong secret reach
            // the engine.
            Engine.Save(job);
            return job;
        }

        /// <summary>The users mapping for permissions: the job's mappings and other source users, each to its destination namesake.</summary>
        private static void MapForPermissions(Job job, params string[] sourceUsers)
        {
            // Gives the mapping service the job's own pairs plus each named user, so grants naming
            // users outside the job can be mapped to their destination namesakes.
            new EntireUsersMappingService(job.Id).Save(job.UserMappingList.Concat(sourceUsers.Select(s => new UserMapping
            {
                SourceUser = new CommonAPI.User { UserId = s }, DestinationUser = new CommonAPI.User { UserId = s.Replace("source", "dest") }
            })).ToList());
        }

        /// <summary>The drive items of a user in /state, by path ("/folder/file").</summary>
        private static Dictionary<string, JObject> Items(JObject state, string upn)
        {
            JToken user = state.SelectTokens("tenants[*].users[*]").First(u => (string)u["userPrincipalName"] == upn);
            // Descendants reaches every nested object, and only objects with a path are kept, so
            // the dictionary holds each file and folder at any depth. A repeated path would make
            // ToDictionary throw.
            return ((JArray)user["drive"]).Descendants().OfType<JObject>().Where(o => o["path"] != null).ToDictionary(o => (string)o["path"]);
        }

        private static string Text(JObject item) => Encoding.UTF8.GetString(Convert.FromBase64String((string)item["contentBase64"]));

        private static List<FileProgressStatus> History(string jobId, string desUser)
        {
            // Reruns add sessions, and the last one holds the latest run's records.
            string sessionId = new XmlSessionService(jobId).GetAllSessions().Last().SessionId;
            return new MigrationHistoryService(jobId, sessionId, TypeEnum.Drive, desUser).GetAll();
        }

        /// <summary>Changes a source file as its owner would, through Graph with the app's token.</summary>
        private static void PutSourceFile(M365Service service, string path, string content)
        {
            using (HttpClient http = new HttpClient())
            {
                FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "client_credentials", ["client_id"] = "src-app", ["client_secret"] = "src-secret", ["scope"] = "https://graph.microsoft.com/.default"
                });
                // Fetches an app token with client credentials for the source tenant. The PUT
                // below replaces the file at its path, which changes its modification time.
                string token = (string)JObject.Parse(http.PostAsync(service.Url + "/11111111-1111-1111-1111-111111111111/oauth2/v2.0/token", form).Result.Content.ReadAsStringAsync().Result)["access_token"];
                HttpRequestMessage put = new HttpRequestMessage(HttpMethod.Put, service.Url + "/v1.0/users/" + Alice + "/drive/root:/" + path + ":/content") { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(content)) };
                put.Headers.Add("Authorization", "Bearer " + token);
                Assert.True(http.SendAsync(put).Result.IsSuccessStatusCode);
            }
        }

        [Fact]
        public void JobCopiesTreeLargeFileAndPermissionUnderSourceUserFolder()
        {
            // The source user has nested folders, a file shared for write with a second source
            // user, a 12,000,000-byte file given only by size, and a root file. The second user
            // exists on both sides to receive the mapped grant.
            JObject seed = Engine.Seed(
                new JArray(User(Alice,
                    Folder("Projects", Folder("Alpha Team", File("spec.txt", "spec v1"), File("data.csv", "a,b\n1,2\n")), File("notes.txt", "shared notes", sharedWith: "bob@source.example:write")),
                    Folder("Media", new JObject { ["name"] = "big video.bin", ["size"] = 12000000 }),
                    File("readme.txt", "hello")), User("bob@source.example")),
                new JArray(User(AliceDes), User("bob@dest.example")));
            using (M365Service service = new M365Service(seed))
            {
                Job job = DriveJob(j => j.isDrivePermissions = true, Alice);
                MapForPermissions(job, "bob@source.example");
                Engine.Run(job.Id, service.Url);

                JObject state = service.State();
                Dictionary<string, JObject> source = Items(state, Alice), destination = Items(state, AliceDes);
                // The destination has one item more than the source: the folder named after the
                // source user, under which the whole tree is copied.
                Assert.Equal(source.Count + 1, destination.Count);
                foreach (KeyValuePair<string, JObject> item in source)
                {
                    // A source path such as /Projects/notes.txt is found on the destination as
                    // /<source user>/Projects/notes.txt.
                    JObject copy = destination["/" + Alice + item.Key];
                    Assert.Equal((bool?)item.Value["folder"], (bool?)copy["folder"]);
                    Assert.Equal((long)item.Value["size"], (long)copy["size"]);
                    // Files with content compare their base64 content, and size-only files compare
                    // their sha256.
                    Assert.Equal((string)item.Value["contentBase64"] ?? (string)item.Value["sha256"], (string)copy["contentBase64"] ?? (string)copy["sha256"]);
                }
                // The large file's copy carries a sha256 rather than content, and the log below
                // shows it went through an upload session.
                Assert.NotNull(destination["/" + Alice + "/Media/big video.bin"]["sha256"]);
                JToken grant = Assert.Single(destination["/" + Alice + "/Projects/notes.txt"]["permissions"]);
                // The source write grant becomes a single grant to the destination namesake, with
                // sign-in required.
                Assert.Equal(("bob@dest.example", true), ((string)grant["email"], (bool)grant["signInRequired"]));
                Assert.Equal(new[] { "write" }, grant["roles"].Values<string>());

                UserMapping status = Engine.Status(job.Id, Alice, TypeEnum.Drive);
                Assert.Equal((StatusEnum.Completed, "Success"), (status.status, status.Remark));
                List<FileProgressStatus> history = History(job.Id, AliceDes);
                Assert.Equal(new[] { "big video.bin", "data.csv", "notes.txt", "readme.txt", "spec.txt" }, history.Select(h => h.FileName).OrderBy(n => n));
                Assert.All(history, h => Assert.Equal("Completed", h.Status));
                // The history's destination path starts with the destination user and omits the
                // source-user folder the copy actually sits in.
                Assert.Contains(history, h => h.SourcePath == Alice + "/Projects/Alpha Team/spec.txt" && h.DestinationPath == AliceDes + "/Projects/Alpha Team/spec.txt");
                Assert.Equal("Completed", new XmlSessionService(job.Id).GetAllSessions().Single().Status);
                string log = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Config", "Jobs", job.Id, "MigrationLogs"), "*" + Alice + "Drive.txt").Select(System.IO.File.ReadAllText).Single();
                // Exactly one drive log file exists for the source user, and it must record the
                // upload session for the large file.
                Assert.Contains("Upload session created for file: big video.bin", log);
            }
        }

        [Fact]
        public void StopDuringChunkUploadRecordsUnfinishedLargeFileFailed()
        {
            // Three 20,000,000-byte files, so a chunked upload is still running when the stop
            // request arrives.
            JObject[] bigFiles = Enumerable.Range(1, 3).Select(i => new JObject { ["name"] = "big" + i + ".bin", ["size"] = 20000000 }).ToArray();
            using (M365Service service = new M365Service(Engine.Seed(new JArray(User(Alice, bigFiles)), new JArray(User(AliceDes)))))
            {
                Job job = DriveJob(null, Alice);
                string logs = Path.Combine(AppContext.BaseDirectory, "Config", "Jobs", job.Id, "MigrationLogs");
                using (Process engine = Engine.Start(job.Id, service.Url))
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    while (!(Directory.Exists(logs) && Directory.GetFiles(logs).Any(f => System.IO.File.ReadAllText(f).Contains("Upload session created"))) && watch.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(10);
                    new XmlExecutionStatusService().Save(job.Id, new ExecutionStatus { Status = StatusEnum.Stopping });
                    // The engine gets two minutes to wind down and exit.
                    Assert.True(engine.WaitForExit(120000));
                }

                Dictionary<string, JObject> destination = Items(service.State(), AliceDes);
                List<FileProgressStatus> history = History(job.Id, AliceDes);
                Assert.Contains(history, h => h.Status == "Failed");
                // A file is on the destination exactly when its history record is Completed. The
                // file cut off mid-upload is Failed and absent.
                Assert.All(history, h => Assert.Equal(h.Status == "Completed", destination.ContainsKey("/" + Alice + "/" + h.FileName)));
                Assert.Equal(StatusEnum.Stopped, Engine.Status(job.Id, Alice, TypeEnum.Drive).status);
            }
        }

        [Fact]
        public void RerunSkipsCopiedFilesAndUploadsSourceChangedSince()
        {
            JObject seed = Engine.Seed(new JArray(User(Alice, Folder("Docs", File("same.txt", "unchanged"), File("changed.txt", "first")))), new JArray(User(AliceDes)));
            using (M365Service service = new M365Service(seed))
            {
                // With this option the rerun uploads again only files changed since the copy, here
                // changed.txt.
                Job job = DriveJob(j => j.isModifiedFileSelectedD = true, Alice);
                Engine.Run(job.Id, service.Url);
                Thread.Sleep(1100); // timestamps have whole seconds: the change must come later than the copy
                PutSourceFile(service, "Docs/changed.txt", "second");
                Engine.Run(job.Id, service.Url);

                Dictionary<string, JObject> destination = Items(service.State(), AliceDes);
                // Ordinal order puts the user folder first. The rerun must create no second copy
                // of either file.
                Assert.Equal(new[] { "/" + Alice, "/" + Alice + "/Docs", "/" + Alice + "/Docs/changed.txt", "/" + Alice + "/Docs/same.txt" }, destination.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal("second", Text(destination["/" + Alice + "/Docs/changed.txt"]));
                Assert.Equal("unchanged", Text(destination["/" + Alice + "/Docs/same.txt"]));
                List<FileProgressStatus> history = History(job.Id, AliceDes);
                Assert.Equal("Skipped", history.Single(h => h.SourcePath == Alice + "/Docs/same.txt").Status); // a skip record names no file
                FileProgressStatus changed = history.Single(h => h.FileName == "changed.txt");
                Assert.Equal(("Completed", Alice + "/Docs/changed.txt", AliceDes + "/Docs/changed.txt"), (changed.Status, changed.SourcePath, changed.DestinationPath));
                Assert.Equal(StatusEnum.Completed, Engine.Status(job.Id, Alice, TypeEnum.Drive).status);
            }
        }

        [Fact]
        public void DemoRefusesSecondSourceUserAndFileOver20MB()
        {
            // Two source users and a 21,000,000-byte file. The demo accepts only the first user
            // and refuses files over 20 MB.
            JObject seed = Engine.Seed(
                new JArray(User(Alice, File("small.txt", "small"), new JObject { ["name"] = "huge.bin", ["size"] = 21000000 }), User("bob@source.example", File("bob.txt", "bob"))),
                new JArray(User(AliceDes), User("bob@dest.example")));
            using (M365Service service = new M365Service(seed))
            {
                Job job = DriveJob(null, Alice, "bob@source.example");
                Engine.Run(job.Id, service.Url);

                UserMapping bob = Engine.Status(job.Id, "bob@source.example", TypeEnum.Drive);
                Assert.Equal((StatusEnum.Failed, "Demo Limit exceeded."), (bob.status, bob.Remark));
                JObject state = service.State();
                Assert.Empty(Items(state, "bob@dest.example"));
                // Only the small file reaches the destination. The huge one is recorded as Failed,
                // and the second user is refused without copying anything.
                Assert.Equal(new[] { "/" + Alice, "/" + Alice + "/small.txt" }, Items(state, AliceDes).Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal("Failed", History(job.Id, AliceDes).Single(h => h.FileName == "huge.bin").Status);
            }
        }

        [Fact]
        public void DriveKeepsItsOwnDemoUserBesideTheMailboxOne()
        {
            // Both jobs share one working directory, so demo state kept there is seen by both. The
            // mailbox job uses one source user and the drive job another, and both must still
            // complete.
            JObject seed = Engine.Seed(new JArray(User(Alice), User("bob@source.example", File("bob.txt", "bob"))), new JArray(User(AliceDes), User("bob@dest.example")));
            using (M365Service service = new M365Service(seed))
            {
                string workingDirectory = Engine.NewWorkingDirectory();
                Job mailbox = Mbx.NewJob(j => j.isEmailSelected = true, Alice + ">" + AliceDes);
                Engine.Run(mailbox.Id, service.Url, workingDirectory: workingDirectory);
                Mbx.Completed(mailbox, Alice);

                Job drive = DriveJob(null, "bob@source.example");
                Engine.Run(drive.Id, service.Url, workingDirectory: workingDirectory);
                Assert.Equal(StatusEnum.Completed, Engine.Status(drive.Id, "bob@source.example", TypeEnum.Drive).status);
                Assert.Contains("/bob@source.example/bob.txt", Items(service.State(), "bob@dest.example").Keys);
            }
        }

        [Fact]
        public void WrongClientSecretFailsUserWithTokenError()
        {
            using (M365Service service = new M365Service(Engine.Seed(new JArray(User(Alice, File("a.txt", "a"))), new JArray(User(AliceDes)))))
            {
                // Only the destination secret is wrong. The user fails with the service's token
                // error code, and nothing is written to the destination drive.
                Job job = DriveJob(j => j.DestinationCredential.ClientSecret = "wrong-secret", Alice);
                Engine.Run(job.Id, service.Url);

                UserMapping alice = Engine.Status(job.Id, Alice, TypeEnum.Drive);
                Assert.Equal(StatusEnum.Failed, alice.status);
                Assert.Contains("AADSTS7000215", alice.Remark);
                Assert.Empty(Items(service.State(), AliceDes));
            }
        }

        [Fact]
        public void ReuploadedFileGetsSourceGrantsAddedUpdatedAndOthersRemoved()
        {
            // The destination already holds an older shared.txt with bob on read and carol on
            // write. The newer source file has bob on write and dave on read.
            JObject seed = Engine.Seed(
                new JArray(User(Alice, File("shared.txt", "new", "2025-05-01T10:00:00Z", "bob@source.example:write", "dave@source.example:read")), User("bob@source.example"), User("dave@source.example")),
                new JArray(User(AliceDes, Folder(Alice, File("shared.txt", "old", "2020-01-01T10:00:00Z", "bob@dest.example:read", "carol@dest.example:write"))),
                    User("bob@dest.example"), User("carol@dest.example"), User("dave@dest.example")));
            using (M365Service service = new M365Service(seed))
            {
                Job job = DriveJob(j => { j.isDrivePermissions = true; j.isModifiedFileSelectedD = true; }, Alice);
                MapForPermissions(job, "bob@source.example", "dave@source.example");
                Engine.Run(job.Id, service.Url);

                JObject shared = Items(service.State(), AliceDes)["/" + Alice + "/shared.txt"];
                Assert.Equal("new", Text(shared));
                // After the reupload the grants mirror the source's, mapped to destination users:
                // bob is raised to write, dave is added and carol is removed.
                Assert.Equal(new[] { "bob@dest.example:write", "dave@dest.example:read" },
                    shared["permissions"].Select(p => (string)p["email"] + ":" + string.Join(",", p["roles"].Values<string>())).OrderBy(p => p));
            }
        }
    }
}
