/*
 * Exercises CommonAPI helpers directly: the recent-jobs list, the user and job overview counters
 * (one caller and many in parallel), very long history folder paths, the per-folder item database,
 * password-based encryption and error-message extraction. The stores outlive a test, so each test
 * uses GUID-based names or compares against values read before it changes anything.
 */
using CommonAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class CommonApiTests
    {
        [Fact]
        public void RecentJobsKeepTheNewestThreeAndMoveAnUpdatedJobToTheTop()
        {
            RecentJobsOperations recent = new RecentJobsOperations();
            string[] names = Enumerable.Range(0, 4).Select(i => "rj-" + Guid.NewGuid().ToString("N")).ToArray();
            foreach (string name in names)
                recent.UpdateJobData(new RecentJobData { JobName = name, jobGuid = name, Status = "Active", LastRun = "now" });
            // The third job is saved again with a new status. The list is expected to keep at most
            // three entries, newest first, with the updated one moved to the front.
            recent.UpdateJobData(new RecentJobData { JobName = names[2], jobGuid = names[2], Status = "Inactive", LastRun = "later" });

            List<RecentJobData> jobs = recent.ListJobs();
            Assert.True(jobs.Count <= 3);
            // Other runs may add their own entries meanwhile: only the order of this test's entries is fixed.
            string[] mine = jobs.Where(j => names.Contains(j.JobName)).Select(j => j.JobName).ToArray();
            // After four inserts and the update, newest first is names[2], names[3], names[1], and
            // names[0] drops out. Take shortens the expectation when entries from other runs push
            // some of these off the list.
            Assert.Equal(new[] { names[2], names[3], names[1] }.Take(mine.Length), mine);
            RecentJobData updated = Assert.Single(jobs, j => j.JobName == names[2]);
            Assert.Equal(("Inactive", "later"), (updated.Status, updated.LastRun));
        }

        [Fact]
        public void OverviewTotalsAddTheSavedValues()
        {
            UserOverviewOperations users = new UserOverviewOperations();
            JobsOverviewOperations jobs = new JobsOverviewOperations();
            // Totals persist between tests, so they are read first. SaveIntValue adds to the
            // total, so saving 3 and then 4 raises the user total by 7.
            int usersBefore = users.GetIntValue(), jobsBefore = jobs.GetIntValue();

            users.SaveIntValue(3);
            users.SaveIntValue(4);
            jobs.SaveIntValue(2);
            Assert.Equal(usersBefore + 7, users.GetIntValue());
            Assert.Equal(jobsBefore + 2, jobs.GetIntValue());
        }

        [Fact]
        public void OverviewTotalsKeepEveryAdditionFromParallelCallers()
        {
            int usersBefore = new UserOverviewOperations().GetIntValue(), jobsBefore = new JobsOverviewOperations().GetIntValue();

            // Forty iterations run, up to eight at once, each on new instances. Each total must
            // rise by exactly 40, so no addition may be lost between reading and writing the
            // stored value.
            Parallel.For(0, 40, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
            {
                new UserOverviewOperations().SaveIntValue(1);
                new JobsOverviewOperations().SaveIntValue(1);
            });
            Assert.Equal(usersBefore + 40, new UserOverviewOperations().GetIntValue());
            Assert.Equal(jobsBefore + 40, new JobsOverviewOperations().GetIntValue());
        }

        [Fact]
        public void ALongHistoryFolderPathIsTheFolderThatWasCreated()
        {
            // A user name of over 200 characters pushes the returned directory path to at least
            // 260 characters, and that path must exist as returned.
            string user = "user-" + new string('x', 200) + "@dest.example";
            string dir = PathHelper.GetMigrationDetailsDirectoryPath("lp-" + Guid.NewGuid().ToString("N"), "1", TypeEnum.Drive, user);

            Assert.True(dir.Length >= 260);
            Assert.True(Directory.Exists(dir));
        }

        [Fact]
        public void ItemsDbKeepsEachItemIdOncePerFolder()
        {
            string domain = "db-" + Guid.NewGuid().ToString("N");
            LogGenerator logger = new LogGenerator("db", domain);
            ItemsDb db = new ItemsDb(domain, "src", "dst", TypeEnum.Mailbox, "folder-1", logger);
            // The same id inserted twice counts once. Reopening with the same arguments shows the
            // items persist, and a different folder name starts empty.
            db.InsertItems("m1");
            db.InsertItems("m1");
            db.InsertItems("m2");

            ItemsDb reopened = new ItemsDb(domain, "src", "dst", TypeEnum.Mailbox, "folder-1", logger);
            Assert.True(reopened.ItemExists("m1"));
            Assert.False(reopened.ItemExists("m3"));
            Assert.Equal(2, reopened.GetItemCount());
            Assert.Equal(0, new ItemsDb(domain, "src", "dst", TypeEnum.Mailbox, "folder-2", logger).GetItemCount());
        }

        [Fact]
        public void CryptoRoundTripsAndRejectsAWrongPasswordOrAChangedByte()
        {
            string cipher = CryptoService.Encrypt("tenant secret", "pw");
            Assert.Equal("tenant secret", CryptoService.Decrypt(cipher, "pw"));
            // Encrypting the same text twice must give different ciphertexts.
            Assert.NotEqual(cipher, CryptoService.Encrypt("tenant secret", "pw"));

            Assert.ThrowsAny<CryptographicException>(() => CryptoService.Decrypt(cipher, "other"));
            byte[] bytes = Convert.FromBase64String(cipher);
            // Flipping one bit at byte 40 of the decoded ciphertext must make decryption throw
            // rather than return altered text.
            bytes[40] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => CryptoService.Decrypt(Convert.ToBase64String(bytes), "pw"));
        }

        [Fact]
        public void ErrorMessageIsTakenFromAGraphErrorBody()
        {
            Assert.Equal("Access denied.", JsonConvertor.GetErrorMessage("{\"error\":{\"code\":\"Forbidden\",\"message\":\"Access denied.\"}}"));
            // An empty body yields a fixed message, and a body that is not JSON is returned as it
            // stands.
            Assert.Equal("Empty error response", JsonConvertor.GetErrorMessage(""));
            Assert.Equal("Bad Gateway", JsonConvertor.GetErrorMessage("Bad Gateway"));
        }
    }
}
