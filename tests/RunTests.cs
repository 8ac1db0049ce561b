/*
 * Runs whole mail migrations for one mapping and checks what a run leaves behind: sessions, the
 * recent-jobs list and logs. It also checks how a run reacts to a stop and a pause. Control
 * requests are written with XmlExecutionStatusService under the job id while an engine process
 * started by Engine.Start is running. CopiedMessages reads the service state to see how far the
 * copy has got.
 */
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The run as a whole: sessions, recent jobs, stop and pause (Migration.StartMigration).
    /// </summary>
    public class RunTests
    {
        private static JObject MailSeed(int folders, int messagesPerFolder)
        {
            JArray mailFolders = new JArray();
            for (int folder = 0; folder < folders; folder++)
            {
                JArray messages = new JArray();
                for (int message = 0; message < messagesPerFolder; message++)
                {
                    messages.Add(new JObject
                    {
                        ["subject"] = "Message " + folder + "-" + message,
                        ["body"] = new JObject { ["contentType"] = "text", ["content"] = "Body " + message },
                        ["from"] = new JObject { ["emailAddress"] = new JObject { ["name"] = "Bob", ["address"] = "bob@source.example" } },
                        ["receivedDateTime"] = "2025-01-06T09:00:00Z",
                        ["sentDateTime"] = "2025-01-06T08:59:00Z"
                    });
                }
                mailFolders.Add(new JObject { ["displayName"] = "Folder " + folder, ["messages"] = messages });
            }
            return Engine.Seed(
                new JArray(new JObject { ["userPrincipalName"] = "alice@source.example", ["mailFolders"] = mailFolders }),
                new JArray(new JObject { ["userPrincipalName"] = "alice@dest.example" }));
        }

        private static Job MailJob()
        {
            Job job = Engine.NewJob(("alice@source.example", "alice@dest.example", TypeEnum.Mailbox.ToString()));
            job.isMailBoxSelected = true;
            job.isEmailSelected = true;
            Engine.Save(job);
            return job;
        }

        private static int CopiedMessages(M365Service service)
        {
            JToken alice = service.State().SelectTokens("tenants[*].users[*]").First(u => (string)u["userPrincipalName"] == "alice@dest.example");
            // Counts only the messages of top-level folders; the seeds in this file have no
            // subfolders.
            return alice.SelectTokens("mailFolders[*].messages[*]").Count();
        }

        private static void WriteStatus(string jobId, StatusEnum status)
        {
            // Overwrites the job's execution status; the tests use this to ask a run to go on,
            // stop or pause.
            new XmlExecutionStatusService().Save(jobId, new ExecutionStatus { Status = status });
        }

        [Fact]
        public void RunRecordsSessionsRecentJobAndMappingCopy()
        {
            using (M365Service service = new M365Service(MailSeed(1, 2)))
            {
                Job job = MailJob();
                Engine.Run(job.Id, service.Url);
                // The second run must add a second session without copying the two messages again.
                Engine.Run(job.Id, service.Url);

                var sessions = new XmlSessionService(job.Id).GetAllSessions();
                Assert.Equal(new[] { "1", "2" }, sessions.Select(s => s.SessionId));
                Assert.All(sessions, s => Assert.Equal("Completed", s.Status));
                Assert.All(sessions, s => Assert.NotNull(s.EndTime));
                Assert.True(File.Exists(PathHelper.GetUserItemDirPathForSession(job.Id, "2")));
                RecentJobData recent = new RecentJobsOperations().ListJobs().Single(j => j.jobGuid == job.Id);
                Assert.Equal("Inactive", recent.Status);
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Config", "Jobs", job.Id, "MigrationLogs"), "*main_TempLog.txt"));
                Assert.Equal(2, CopiedMessages(service));
            }
        }

        [Fact]
        public void StopRequestEndsRunningUserAndSession()
        {
            // 60 folders of 40 messages make 2400, enough that the stop request arrives while
            // copying is still under way.
            using (M365Service service = new M365Service(MailSeed(60, 40)))
            {
                Job job = MailJob();
                WriteStatus(job.Id, StatusEnum.Running);
                using (Process engine = Engine.Start(job.Id, service.Url))
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    while (CopiedMessages(service) < 20 && watch.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(50);
                    WriteStatus(job.Id, StatusEnum.Stopping);
                    Assert.True(engine.WaitForExit(120000));
                }
                // At least 20 copied and fewer than all 2400 shows that the run stopped partway.
                Assert.InRange(CopiedMessages(service), 20, 60 * 40 - 1);
                UserMapping mailbox = Engine.Status(job.Id, "alice@source.example", TypeEnum.Mailbox);
                Assert.Equal(StatusEnum.Stopped, mailbox.status);
                Assert.Equal("Stopped by User", mailbox.Remark);
                Assert.Equal("Process Stopped by User", new XmlSessionService(job.Id).GetAllSessions().Single().Status);
            }
        }

        [Fact]
        public void PausedRunWaitsAndGoesOnWhenRunningAgain()
        {
            using (M365Service service = new M365Service(MailSeed(2, 3)))
            {
                Job job = MailJob();
                // The pause is written before the process starts. The process must still be
                // running after 4 seconds with nothing copied, then finish once the status is
                // Running again.
                WriteStatus(job.Id, StatusEnum.Paused);
                using (Process engine = Engine.Start(job.Id, service.Url))
                {
                    Assert.False(engine.WaitForExit(4000));
                    Assert.Equal(0, CopiedMessages(service));
                    WriteStatus(job.Id, StatusEnum.Running);
                    Assert.True(engine.WaitForExit(60000));
                }
                // All 2 × 3 = 6 messages are copied after the run resumes.
                Assert.Equal(6, CopiedMessages(service));
                Assert.Equal(StatusEnum.Completed, Engine.Status(job.Id, "alice@source.example", TypeEnum.Mailbox).status);
            }
        }
    }
}
