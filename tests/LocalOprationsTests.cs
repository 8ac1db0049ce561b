/*
 * Unit tests for the LocalOprations storage services. Each test uses a fresh GUID-based job id, so
 * per-job files never collide across tests or runs. The job file and the destination credential
 * file are shared by all jobs, so the tests that damage them save the whole text first and restore
 * it in a finally block. A recurring check truncates a file with CutShort and then asserts that
 * later writes either throw or return null, leaving the damaged text exactly as it was.
 */
using CommonAPI;
using LocalOprations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class LocalOprationsTests
    {
        /// <summary>
        /// The prefix and GUID keep every test's per-job files distinct.
        /// </summary>
        private static string NewId() => "lo-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// isDrive and isMail are true only for the exact type strings "Drive" and "Mailbox". The
        /// destination id is the source id prefixed with "d-", which
        /// EntireUsersMappingIsSavedAndLoaded checks.
        /// </summary>
        private static UserMapping Map(string source, string type, StatusEnum status) => new UserMapping
        {
            isSelected = true, MatchStatus = MatchingStatusEnum.Matched, Type = type, status = status,
            SourceUser = new User { UserId = source, isDrive = type == "Drive", isMail = type == "Mailbox" },
            DestinationUser = new User { UserId = "d-" + source }
        };

        // Leaves the first half of a file, as a write cut short does, and returns that text.
        private static string CutShort(string path)
        {
            // Integer division rounds down, so an 11-character text keeps its first 5 characters.
            // For a non-empty XML file this cuts off at least the root's closing tag.
            string half = File.ReadAllText(path);
            half = half.Substring(0, half.Length / 2);
            File.WriteAllText(path, half);
            return half;
        }

        [Fact]
        public void JobStorageSavesListsGetsAndRemovesJobs()
        {
            XmlJobStorageService storage = new XmlJobStorageService();
            Job job = new Job { Id = NewId(), Name = "n-" + Guid.NewGuid(), isDriveSelected = true, isDrivePermissions = true, DesDomainName = "dst.example", ListExeIncMailFolder = new List<string> { "Inbox" } };
            storage.SaveJob(job);

            Job read = storage.GetJob(job.Id);
            // A single tuple comparison checks five fields at once. Single also requires exactly
            // one mail folder to have been stored.
            Assert.Equal((job.Name, true, true, "dst.example", "Inbox"), (read.Name, read.isDriveSelected, read.isDrivePermissions, read.DesDomainName, read.ListExeIncMailFolder.Single()));
            Assert.Contains(storage.GetJobs(), j => j.Id == job.Id);

            storage.Remove(job.Id);
            // GetJob returns null, rather than throwing, for an id that is no longer stored.
            Assert.Null(storage.GetJob(job.Id));
        }

        [Fact]
        public void AJobsFileCutShortIsNotReplacedBySaveOrRemove()
        {
            XmlJobStorageService storage = new XmlJobStorageService();
            storage.SaveJob(new Job { Id = NewId(), Name = "kept" });
            // The job file is shared by every job, including engine runs, so its full text is kept
            // for the restore in the finally block.
            string path = PathHelper.GetJobFilePath(), whole = File.ReadAllText(path);
            try
            {
                string half = CutShort(path);
                // Both SaveJob and Remove must throw on the truncated file rather than rewrite it,
                // and the next assertion confirms that neither changed a character.
                Assert.ThrowsAny<Exception>(() => storage.SaveJob(new Job { Id = NewId(), Name = "new" }));
                Assert.ThrowsAny<Exception>(() => storage.Remove("any"));
                Assert.Equal(half, File.ReadAllText(path));
            }
            finally { File.WriteAllText(path, whole); }
        }

        [Fact]
        public void CredentialsAreProtectedOnDiskAndReadBack()
        {
            string jobId = NewId();
            string secret = "secret-" + Guid.NewGuid();
            new XmlJobCredentialStorageService().SaveCredentials(jobId,
                new Credential { TenantId = "src-tenant", ClientId = "src-app", ClientSecret = secret },
                new Credential { TenantId = "dst-tenant", ClientId = "dst-app", ClientSecret = "dst-secret" });

            // Only checks that the secret is not written as plain text in the job's credential
            // file. How it is protected is not asserted.
            Assert.DoesNotContain(secret, File.ReadAllText(PathHelper.GetCredFilePath(jobId)));

            (Credential source, Credential destination) = new XmlJobCredentialStorageService().GetCredentials(jobId);
            Assert.Equal(("src-tenant", "src-app", secret), (source.TenantId, source.ClientId, source.ClientSecret));
            Assert.Equal(("dst-tenant", "dst-app", "dst-secret"), (destination.TenantId, destination.ClientId, destination.ClientSecret));
        }

        [Fact]
        public void UserMappingsAreWrittenReadUpdatedAndStoppedAfterACrash()
        {
            string jobId = NewId();
            XmlUserMappingService service = new XmlUserMappingService();
            Assert.DoesNotContain("Error", service.Write(jobId, new List<UserMapping>
            {
                Map("a", "Drive", StatusEnum.Ready), Map("a", "Mailbox", StatusEnum.Waiting), Map("b", "Drive", StatusEnum.Completed)
            }));

            // A mapping is addressed by source id and type. User "a" has both a Drive and a
            // Mailbox entry, and only the Drive one changes, which is why read[1] stays Waiting.
            // Entries come back in written order.
            service.UpdateStatus(jobId, "a", TypeEnum.Drive, StatusEnum.Running, "copying");
            List<UserMapping> read = service.Read(jobId);
            Assert.Equal((3, StatusEnum.Running, "copying", StatusEnum.Waiting), (read.Count, read[0].status, read[0].Remark, read[1].status));

            // After a simulated crash, the Running and Waiting entries become Stopped with the
            // remark "Process Terminated", while the Completed entry is left as it was.
            service.HandleInCaseOfAbruptlyStopped(jobId);
            read = service.Read(jobId);
            Assert.Equal(new[] { StatusEnum.Stopped, StatusEnum.Stopped, StatusEnum.Completed }, read.Select(m => m.status));
            Assert.Equal("Process Terminated", read[1].Remark);
        }

        [Fact]
        public void AMappingFileCutShortIsReportedAndNotWipedAfterACrash()
        {
            string jobId = NewId();
            XmlUserMappingService service = new XmlUserMappingService();
            service.Write(jobId, new List<UserMapping> { Map("a", "Drive", StatusEnum.Running) });
            string half = CutShort(PathHelper.GetUserMappingFilePath(jobId));

            // Read reports the damaged file by throwing. HandleInCaseOfAbruptlyStopped is not
            // wrapped in an assertion, so it must return normally and must not rewrite the file.
            Assert.ThrowsAny<Exception>(() => service.Read(jobId));
            service.HandleInCaseOfAbruptlyStopped(jobId);
            Assert.Equal(half, File.ReadAllText(PathHelper.GetUserMappingFilePath(jobId)));
        }

        [Fact]
        public void AMappingWriteThatFailsReturnsAnError()
        {
            string jobId = NewId();
            // A directory placed at the file's path makes the write fail. Write reports this
            // through a returned string starting with "Error: " instead of throwing, unlike
            // EntireUsersMappingService.Save.
            Directory.CreateDirectory(PathHelper.GetUserMappingFilePath(jobId));
            Assert.StartsWith("Error: ", new XmlUserMappingService().Write(jobId, new List<UserMapping> { Map("a", "Drive", StatusEnum.Ready) }));
        }

        [Fact]
        public void MappingsAreReadAfterTheLockHolderDied()
        {
            string jobId = NewId();
            XmlUserMappingService service = new XmlUserMappingService();
            service.Write(jobId, new List<UserMapping> { Map("a", "Drive", StatusEnum.Ready) });
            // The thread takes the named mutex and exits without releasing it, which leaves the
            // mutex abandoned for the next waiter. The name must match the one
            // XmlUserMappingService uses for this job.
            Thread holder = new Thread(() => new Mutex(false, @"Local\UserMapping_" + jobId).WaitOne());
            holder.Start();
            holder.Join();

            Assert.Single(service.Read(jobId));
            // The second read runs on another thread. If the first read had kept the mutex, this
            // one would block, and the 10 s bound turns that into a failure.
            Assert.True(Task.Run(() => service.Read(jobId)).Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void EntireUsersMappingIsSavedAndLoaded()
        {
            EntireUsersMappingService service = new EntireUsersMappingService(NewId());
            // Load on a job with no saved file returns an empty list rather than null or an
            // exception.
            Assert.Empty(service.Load());

            service.Save(new List<UserMapping> { Map("a@src", "Drive", StatusEnum.Ready) });
            UserMapping loaded = Assert.Single(service.Load());
            Assert.Equal(("a@src", "d-a@src", MatchingStatusEnum.Matched), (loaded.SourceUser.UserId, loaded.DestinationUser.UserId, loaded.MatchStatus));
        }

        [Fact]
        public void AnEntireUsersMappingSaveThatFailsThrows()
        {
            string jobId = NewId();
            // A directory at the file's path makes Save fail, and Save throws instead of returning
            // an error string.
            Directory.CreateDirectory(PathHelper.GetEntireUsersMappingPath(jobId));
            Assert.ThrowsAny<Exception>(() => new EntireUsersMappingService(jobId).Save(new List<UserMapping> { Map("a@src", "Drive", StatusEnum.Ready) }));
        }

        [Fact]
        public void MailboxOptionsAreUpdatedAndRead()
        {
            // Mailbox options are keyed by a Guid, not by the string job ids used elsewhere. Read
            // returns null until Update has run once.
            Guid jobId = Guid.NewGuid();
            MailboxOptionsManager manager = new MailboxOptionsManager();
            Assert.Null(manager.Read(jobId));

            manager.Update(jobId, new MailboxOptions { Mail = true, Calendar = true });
            MailboxOptions read = manager.Read(jobId);
            // Flags not set in the update read back as false.
            Assert.Equal((true, false, false, true), (read.Mail, read.Contacts, read.Tasks, read.Calendar));
        }

        [Fact]
        public void SavedTenantCredentialsAreListedOnceAndRemoved()
        {
            // The source credential file is shared and is not restored. The test filters by its
            // own fresh tenant id so that other entries do not matter.
            CredentialXmlRepository repository = new CredentialXmlRepository(EnumDomainRole.Source);
            Credential credential = new Credential { TenantId = Guid.NewGuid().ToString(), ClientId = "app", ClientSecret = "s", Domain = "src.example" };
            repository.Write(credential);
            // The second write of the same tenant must not add a second entry, which Single checks
            // below.
            repository.Write(credential);

            Credential read = Assert.Single(repository.ReadAll(), c => c.TenantId == credential.TenantId);
            Assert.Equal(("app", "s", "src.example"), (read.ClientId, read.ClientSecret, read.Domain));

            // Remove returns true when it deletes the entry and false when nothing matched.
            Assert.True(repository.Remove(credential));
            Assert.DoesNotContain(repository.ReadAll(), c => c.TenantId == credential.TenantId);
            Assert.False(repository.Remove(credential));
        }

        [Fact]
        public void ACredentialFileCutShortIsNotReplacedByTheNextCredential()
        {
            CredentialXmlRepository repository = new CredentialXmlRepository(EnumDomainRole.Destination);
            repository.Write(new Credential { TenantId = Guid.NewGuid().ToString(), ClientId = "app", ClientSecret = "s" });
            // The destination credential file is shared, so its whole text is kept for the restore
            // in the finally block.
            string path = PathHelper.GetO365CredFactoryPath(EnumDomainRole.Destination), whole = File.ReadAllText(path);
            try
            {
                string half = CutShort(path);
                Assert.ThrowsAny<Exception>(() => repository.Write(new Credential { TenantId = Guid.NewGuid().ToString(), ClientId = "app", ClientSecret = "s" }));
                Assert.Equal(half, File.ReadAllText(path));
            }
            finally { File.WriteAllText(path, whole); }
        }

        [Fact]
        public void FileProgressIsInitialisedUpsertedReadAndCleared()
        {
            string jobId = NewId();
            XmlFileProgressService service = new XmlFileProgressService();
            MigrationStats stats = new MigrationStats { Id = "f1", Name = "a.txt", Total = 100, Migrated = 10 };
            // InitProgressStatus fills the file id, name, size and paths from the stats and
            // arguments. The file size reads back as "100" from Total, and Write returns non-null
            // on success.
            FileProgressStatus status = XmlFileProgressService.InitProgressStatus("u1", jobId, stats, "/a.txt", "/u1/a.txt", "Running", new LogGenerator("lo", jobId), "Drive");
            Assert.NotNull(service.Write(status));

            status.UploadedBytes = "100";
            service.Write(status);
            // Writing the same file again updates its entry instead of adding one, so exactly one
            // entry remains.
            FileProgressStatus read = Assert.Single(service.Read(jobId));
            Assert.Equal(("u1", "a.txt", "100", "100", "Drive"), (read.UserId, read.FileName, read.FileSize, read.UploadedBytes, read.Type));

            // Passing true removes the entry, which leaves nothing to read for the job.
            service.Write(status, true);
            Assert.Empty(service.Read(jobId));
        }

        [Fact]
        public void UserProgressIsUpsertedReadAndCleared()
        {
            string jobId = NewId();
            XmlUserProgressService service = new XmlUserProgressService();
            UserProgressStatus status = new UserProgressStatus { JobId = jobId, UserId = "u1", Type = "Mailbox", SourcePath = "Inbox", DestinationPath = "Inbox", Status = "Running", TotalItems = 5 };
            // As with file progress, a second write for the same user and paths updates the entry
            // in place, and passing true removes it.
            Assert.NotNull(service.Write(status, false));

            status.ProcessedItems = 5;
            service.Write(status, false);
            UserProgressStatus read = Assert.Single(service.Read(jobId, "u1"));
            Assert.Equal((5, 5), (read.TotalItems, read.ProcessedItems));

            service.Write(status, true);
            Assert.Empty(service.Read(jobId, "u1"));
        }

        [Fact]
        public void UsersOfOneJobWritingTheSameFolderAtOnceKeepTheirOwnProgress()
        {
            string jobId = NewId();
            XmlUserProgressService service = new XmlUserProgressService();
            // Eight writers for different users of one job run at once against the same file. All
            // eight entries must survive, so one writer must not overwrite another's result.
            Parallel.For(0, 8, i => Assert.NotNull(service.Write(new UserProgressStatus { JobId = jobId, UserId = "u" + i, Type = "Mailbox", SourcePath = "Inbox", DestinationPath = "Inbox", TotalItems = i }, false)));

            // Read with user "u0" returns every user's entries for the job, as the loop finding u1
            // to u7 in this list shows.
            List<UserProgressStatus> all = service.Read(jobId, "u0");
            for (int i = 0; i < 8; i++)
                Assert.Equal(i, Assert.Single(all, s => s.UserId == "u" + i).TotalItems);
        }

        [Fact]
        public void AUserProgressFileCutShortIsNotReplaced()
        {
            string jobId = NewId();
            XmlUserProgressService service = new XmlUserProgressService();
            UserProgressStatus status = new UserProgressStatus { JobId = jobId, UserId = "u1", Type = "Mailbox", SourcePath = "Inbox", DestinationPath = "Inbox" };
            service.Write(status, false);
            string half = CutShort(PathHelper.GetUserProgressFilePath(jobId));

            // On a truncated file, Write returns null instead of throwing and leaves the file
            // untouched.
            Assert.Null(service.Write(new UserProgressStatus { JobId = jobId, UserId = "u1", Type = "Mailbox", SourcePath = "Sent", DestinationPath = "Sent" }, false));
            Assert.Equal(half, File.ReadAllText(PathHelper.GetUserProgressFilePath(jobId)));
        }

        [Fact]
        public void HistoryIsAddedReadByStatusAndRollsToTheNextFile()
        {
            string jobId = NewId();
            MigrationHistoryService history = new MigrationHistoryService(jobId, "1", TypeEnum.Drive, "u1");
            // A remark of 10 * 1024 * 1024 = 10,485,760 characters makes the first history file
            // large enough that the next item goes to a second file. Files are numbered from
            // 0.xml, as the test below shows.
            history.Add(new FileProgressStatus { FileId = "big", Status = "Completed", Remark = new string('x', 10 * 1024 * 1024) });
            history.Add(new FileProgressStatus { FileId = "f2", Status = "Failed" });

            string folder = PathHelper.GetMigrationDetailsDirectoryPath(jobId, "1", TypeEnum.Drive, "u1");
            Assert.True(File.Exists(Path.Combine(folder, "1.xml")));
            // GetAll reads across both files in order, and GetByStatus filters by the status
            // string.
            Assert.Equal(new[] { "big", "f2" }, history.GetAll().Select(i => i.FileId));
            Assert.Equal("f2", Assert.Single(history.GetByStatus("Failed")).FileId);
            // The folder is deleted because the first file is over 10 MB.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AHistoryFileCutShortIsNotReplacedByTheNextItem()
        {
            string jobId = NewId();
            MigrationHistoryService history = new MigrationHistoryService(jobId, "1", TypeEnum.Drive, "u1");
            history.Add(new FileProgressStatus { FileId = "f1", Status = "Completed" });
            string path = Path.Combine(PathHelper.GetMigrationDetailsDirectoryPath(jobId, "1", TypeEnum.Drive, "u1"), "0.xml");
            string half = CutShort(path);

            // Add is not wrapped in an assertion, so it must not throw on a truncated 0.xml, and
            // that file must stay as it was. Where "f2" is stored is not asserted.
            history.Add(new FileProgressStatus { FileId = "f2", Status = "Completed" });
            Assert.Equal(half, File.ReadAllText(path));
        }

        [Fact]
        public void SessionUserStatusesAreLoadedFromTheSessionCopy()
        {
            string jobId = NewId();
            XmlUserMappingService mappings = new XmlUserMappingService();
            mappings.Write(jobId, new List<UserMapping> { Map("a", "Drive", StatusEnum.Completed), Map("b", "Mailbox", StatusEnum.Failed) });
            // The engine copies UM.XML into the session folder when the session ends.
            File.Copy(PathHelper.GetUserMappingFilePath(jobId), PathHelper.GetUserItemDirPathForSession(jobId, "1"));

            // The session copy is read instead of the live UM.XML. A session with no copy yields
            // an empty mapping list.
            List<UserMapping> loaded = new XmlReadItemStatusFromSession(jobId, "1").Load().Mappings;
            Assert.Equal(new[] { StatusEnum.Completed, StatusEnum.Failed }, loaded.Select(m => m.status));
            Assert.Empty(new XmlReadItemStatusFromSession(jobId, "2").Load().Mappings);
        }

        [Fact]
        public void SessionsStartEndListAndAnInterruptedOneIsMarked()
        {
            XmlSessionService sessions = new XmlSessionService(NewId());
            // Session ids are sequential strings starting at "1". While both sessions run,
            // GetRunningSession returns the earlier one.
            Assert.Equal("1", sessions.StartSession());
            Assert.Equal("2", sessions.StartSession());
            Assert.Equal("1", sessions.GetRunningSession().SessionId);

            sessions.EndSession("1", "Completed");
            SessionInfo running = sessions.GetRunningSession();
            Assert.Equal("2", running.SessionId);
            // Marks the still-running session as Interrupted without an end time. Afterwards no
            // session counts as running.
            sessions.HandleInteruptedSession(running);

            List<SessionInfo> all = sessions.GetAllSessions();
            Assert.Equal(new[] { "Completed", "Interrupted" }, all.Select(s => s.Status));
            Assert.Equal((true, false), (all[0].EndTime.HasValue, all[1].EndTime.HasValue));
            Assert.Null(sessions.GetRunningSession());
        }

        [Fact]
        public void ExecutionStatusIsSavedUpdatedAndReadByTheHandler()
        {
            string jobId = NewId();
            XmlExecutionStatusService service = new XmlExecutionStatusService();
            CExecutionHandlerForBackend handler = new CExecutionHandlerForBackend(service, jobId);
            // The handler reports Unknown before any status is saved. It reads through the service
            // on each call, so it reflects the later Save and Update.
            Assert.Equal(StatusEnum.Unknown, handler.GetCurrentJobStatus());

            Assert.NotNull(service.Save(jobId, new ExecutionStatus { Status = StatusEnum.Running }));
            Assert.Equal(StatusEnum.Running, handler.GetCurrentJobStatus());
            service.Update(jobId, new ExecutionStatus { Status = StatusEnum.Stopping });
            // Read fills in the JobId, which the saved ExecutionStatus never set.
            Assert.Equal(jobId, service.Read(jobId).JobId);
            Assert.Equal(StatusEnum.Stopping, handler.GetCurrentJobStatus());
        }
    }
}
