/*
 * Tests the mail part of a mailbox migration from start to finish. Each test seeds source and
 * destination users, starts an M365Service from that seed, saves a job built by Mbx.NewJob and
 * runs the engine against the service URL. It then checks the service state, the per-user mapping
 * status and the per-session migration history. Direct loads the engine assemblies into a separate
 * context so that two MOCommunicator methods can be called on their own against the same service.
 * Message, Folder and Many build the Graph-shaped JSON that Seed hands to Engine.Seed.
 */
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Small helpers shared by the mailbox tests (mail here, contacts, calendar and tasks in
    /// ContactsCalendarTasksTests).
    /// </summary>
    internal static class Mbx
    {
        /// <summary>
        /// Builds a mailbox job from "source&gt;destination" pairs, turns on the mailbox switch,
        /// lets the caller set further flags and saves it. The flags are applied before
        /// Engine.Save, so a later run that is given only the job id sees them.
        /// </summary>
        public static Job NewJob(Action<Job> flags, params string[] pairs)
        {
            Job job = Engine.NewJob(pairs.Select(p => (p.Split('>')[0], p.Split('>')[1], TypeEnum.Mailbox.ToString())).ToArray());
            job.isMailBoxSelected = true;
            flags(job);
            Engine.Save(job);
            return job;
        }

        public static JObject User(JObject state, string upn)
        {
            // Searches the users of every tenant in the state, so the same helper finds both
            // source and destination users; First throws if no user has that principal name.
            return (JObject)state.SelectTokens("tenants[*].users[*]").First(u => (string)u["userPrincipalName"] == upn);
        }

        /// <summary>The child of a folder list with that display name, or null.</summary>
        public static JToken Folder(JToken folders, string name)
        {
            return folders.FirstOrDefault(f => (string)f["displayName"] == name);
        }

        public static string[] Names(JToken folders)
        {
            return folders.Select(f => (string)f["displayName"]).ToArray();
        }

        /// <summary>
        /// Reads the history that one run wrote for one user. In these tests the session id is the
        /// run's number as a string ("1" for a job's first run), and the user is the destination
        /// address.
        /// </summary>
        public static List<FileProgressStatus> History(Job job, string session, TypeEnum type, string user)
        {
            return new MigrationHistoryService(job.Id, session, type, user).GetAll();
        }

        public static void Completed(Job job, string user)
        {
            // Looks the mapping up by source address and requires both the Completed status and
            // the remark "Success".
            UserMapping mapping = Engine.Status(job.Id, user, TypeEnum.Mailbox);
            Assert.Equal(StatusEnum.Completed, mapping.status);
            Assert.Equal("Success", mapping.Remark);
        }
    }

    /// <summary>
    /// CommonAPI, LocalOprations and MOCommunicator loaded afresh, so that a test can call
    /// MOCommunicator against its own stand-in (ServiceUrls reads O365_SERVICE_URL once a load),
    /// with a logger, an execution handler and a token handler for the seed's source tenant.
    /// </summary>
    internal sealed class Direct : AssemblyLoadContext
    {
        /// <summary>
        /// Only these three assemblies are loaded again from the test output folder; every other
        /// assembly is left to the default context.
        /// </summary>
        private static readonly string[] Fresh = { "CommonAPI", "LocalOprations", "MOCommunicator" };
        public readonly dynamic Logger, Handler, Tokens;

        public Direct(string serviceUrl) : base(isCollectible: true)
        {
            // The variable is set only around the first read of ServiceUrls.Graph in this context
            // and is then restored, so the URL is captured here without changing the process
            // environment for other tests. The assertion fails if the fresh load did not pick the
            // value up.
            string before = Environment.GetEnvironmentVariable("O365_SERVICE_URL");
            Environment.SetEnvironmentVariable("O365_SERVICE_URL", serviceUrl);
            Assert.Equal(serviceUrl, Type("CommonAPI.ServiceUrls").GetProperty("Graph").GetValue(null));
            Environment.SetEnvironmentVariable("O365_SERVICE_URL", before);
            string jobId = "direct-" + Guid.NewGuid().ToString("N");
            Logger = New("CommonAPI.LogGenerator", "direct", jobId);
            Handler = New("LocalOprations.CExecutionHandlerForBackend", New("LocalOprations.XmlExecutionStatusService"), jobId);
            Tokens = New("MOCommunicator.TokkenHandler", "11111111-1111-1111-1111-111111111111", "src-app", "src-secret", Logger);
        }

        protected override Assembly Load(AssemblyName name)
        {
            // Returning null for any other name lets the default context resolve it, so shared
            // assemblies such as Newtonsoft.Json keep one identity across both contexts.
            return Fresh.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }

        /// <summary>A type of these assemblies, named with its namespace (the assembly's name).</summary>
        public Type Type(string name)
        {
            // The assembly name is the text before the first dot: "MOCommunicator.TokkenHandler"
            // loads MOCommunicator and then the full type name. GetType with true throws if the
            // type is missing.
            return LoadFromAssemblyName(new AssemblyName(name.Split('.')[0])).GetType(name, true);
        }

        public dynamic New(string type, params object[] args)
        {
            // Instances come from the fresh context, so they are returned as dynamic. The
            // same-named types that the test project references directly would be distinct types.
            return Activator.CreateInstance(Type(type), args);
        }
    }

    /// <summary>
    /// Mail migration of the mailbox job (MigrateMailBox with isEmailSelected).
    /// </summary>
    public class MailboxTests
    {
        /// <summary>
        /// Builds a message whose sentDateTime is one minute before receivedDateTime, in UTC. For
        /// example, "2025-02-14T10:16:00Z" is parsed to local time, converted back to UTC and
        /// shifted, giving "2025-02-14T10:15:00Z" whatever the machine's time zone.
        /// </summary>
        private static JObject Message(string subject, string received, JArray attachments = null)
        {
            JObject message = new JObject
            {
                ["subject"] = subject,
                ["body"] = new JObject { ["contentType"] = "html", ["content"] = "<p>" + subject + "</p>" },
                ["from"] = new JObject { ["emailAddress"] = new JObject { ["name"] = "Bob Baker", ["address"] = "bob@source.example" } },
                ["toRecipients"] = new JArray(new JObject { ["emailAddress"] = new JObject { ["name"] = "Alice", ["address"] = "alice@source.example" } }),
                ["receivedDateTime"] = received,
                ["sentDateTime"] = DateTime.Parse(received).ToUniversalTime().AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ssZ")
            };
            if (attachments != null) message["attachments"] = attachments;
            return message;
        }

        private static JObject Folder(string name, IEnumerable<JObject> messages, params JObject[] children)
        {
            return new JObject { ["displayName"] = name, ["messages"] = new JArray(messages), ["childFolders"] = new JArray(children) };
        }

        /// <summary>
        /// Makes count messages that share one received time, with subjects "prefix 0" to "prefix
        /// count-1"; Many("Bulk", 60) ends at "Bulk 59".
        /// </summary>
        private static IEnumerable<JObject> Many(string prefix, int count)
        {
            return Enumerable.Range(0, count).Select(i => Message(prefix + " " + i, "2025-01-06T09:00:00Z"));
        }

        private static JObject Seed(JArray sourceFolders, params string[] destinations)
        {
            return Engine.Seed(
                new JArray(new JObject { ["userPrincipalName"] = "alice@source.example", ["mailFolders"] = sourceFolders },
                           new JObject { ["userPrincipalName"] = "bob@source.example", ["mailFolders"] = new JArray(Folder("Inbox", Many("Bob", 1))) }),
                new JArray(destinations.Select(d => new JObject { ["userPrincipalName"] = d })));
        }

        private static int Count(JToken folders)
        {
            // Counts the messages of the folders and all their descendants; for Inbox (2) with
            // Projects (1) plus Travel (1), the result is 4.
            return folders.Sum(f => f["messages"].Count() + Count(f["childFolders"]));
        }

        /// <summary>
        /// Runs a full mail job and compares every source folder with its copy by path, field by
        /// field, then checks the status and the history of session 1.
        /// </summary>
        [Fact]
        public void MailJobCopiesFoldersMessagesAndAttachments()
        {
            JObject withAll = Message("Budget", "2025-02-14T10:16:00Z", new JArray(
                new JObject { ["name"] = "budget.txt", ["contentType"] = "text/plain", ["contentText"] = "rent,1200\n" },
                new JObject { ["name"] = "logo.bin", ["contentType"] = "application/octet-stream", ["contentBytes"] = Convert.ToBase64String(new byte[] { 0, 1, 2, 250, 255 }) }));
            withAll["ccRecipients"] = new JArray(new JObject { ["emailAddress"] = new JObject { ["name"] = "Carol", ["address"] = "carol@partner.example" } });
            withAll["bccRecipients"] = new JArray(new JObject { ["emailAddress"] = new JObject { ["name"] = "Records", ["address"] = "records@source.example" } });
            withAll["body"] = new JObject { ["contentType"] = "text", ["content"] = "The budget is attached." };
            JArray folders = new JArray(
                Folder("Inbox", new[] { Message("Welcome", "2025-01-06T09:00:00Z"), withAll, Message("Lunch", "2025-03-20T11:01:00Z") },
                    Folder("Projects", new[] { Message("Kickoff", "2025-05-05T07:46:00Z") })),
                Folder("Archive", new[] { Message("Old invoice", "2023-07-31T09:02:00Z") }));

            using (M365Service service = new M365Service(Seed(folders, "alice@dest.example")))
            {
                Job job = Mbx.NewJob(j => j.isEmailSelected = true, "alice@source.example>alice@dest.example");
                Engine.Run(job.Id, service.Url);

                JObject state = service.State();
                JToken source = Mbx.User(state, "alice@source.example")["mailFolders"], destination = Mbx.User(state, "alice@dest.example")["mailFolders"];
                Assert.Equal(new[] { "Inbox", "Archive" }, Mbx.Names(destination));
                Assert.Equal(new[] { "Projects" }, Mbx.Names(Mbx.Folder(destination, "Inbox")["childFolders"]));
                foreach (string path in new[] { "Inbox", "Inbox/Projects", "Archive" })
                {
                    // Walks both trees by name along the path: the first part is looked up in the
                    // top-level list, and later parts in the previous folder's childFolders.
                    JToken src = source, des = destination;
                    string[] parts = path.Split('/');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        src = Mbx.Folder(i == 0 ? src : src["childFolders"], parts[i]);
                        des = Mbx.Folder(i == 0 ? des : des["childFolders"], parts[i]);
                    }
                    Assert.Equal(src["messages"].Count(), des["messages"].Count());
                    foreach (JToken message in src["messages"])
                    {
                        JToken copy = des["messages"].Single(m => (string)m["subject"] == (string)message["subject"]);
                        // Message never sets sender, and JToken.DeepEquals treats two missing
                        // tokens as equal, so that field passes only while the copy has no sender
                        // either.
                        foreach (string field in new[] { "body", "from", "sender", "toRecipients", "ccRecipients", "bccRecipients", "receivedDateTime", "sentDateTime" })
                            Assert.True(JToken.DeepEquals(message[field], copy[field]), path + " " + message["subject"] + " " + field + ": " + copy[field]);
                        // Attachments are keyed by name and contentBytes. budget.txt is seeded
                        // with contentText, so its key on the source side is "budget.txt|".
                        Assert.Equal(message["attachments"].Select(a => a["name"] + "|" + a["contentBytes"]), copy["attachments"].Select(a => a["name"] + "|" + a["contentBytes"]));
                    }
                }
                Assert.Equal(2, Mbx.Folder(destination, "Inbox")["messages"].Single(m => (string)m["subject"] == "Budget")["attachments"].Count());

                Mbx.Completed(job, "alice@source.example");
                List<FileProgressStatus> history = Mbx.History(job, "1", TypeEnum.Mailbox, "alice@dest.example");
                // History paths start with the source address and a slash. After that prefix is
                // stripped, the order is the parent folder, then its child, then the next
                // top-level folder.
                Assert.Equal(new[] { "Inbox", "Inbox/Projects", "Archive" }, history.Select(h => h.SourcePath.Substring("alice@source.example/".Length)));
                Assert.All(history, h => Assert.Equal("Success", h.Status));
                // Here UploadedBytes holds the number of messages per folder: Inbox 3, Projects 1,
                // Archive 1.
                Assert.Equal(new[] { "3", "1", "1" }, history.Select(h => h.UploadedBytes));
            }
        }

        // UploadMsg and DownloadSingleMail have no caller in the engine: called directly.
        [Fact]
        public void UploadMsgPostsTheMessageAndDownloadSingleMailReadsItOrFails()
        {
            using (M365Service service = new M365Service(Seed(new JArray(Folder("Inbox", Many("Old", 1))))))
            {
                // Direct fixes the service URL for the separately loaded MailOperations and
                // supplies its token handler, logger and execution handler.
                Direct direct = new Direct(service.Url);
                dynamic mail = direct.New("MOCommunicator.MailOperations", direct.Tokens, direct.Logger, direct.Handler);
                string inbox = (string)Mbx.User(service.State(), "alice@source.example")["mailFolders"][0]["id"], error = null;
                // The message JSON is turned into the fresh context's GraphMessage type with
                // System.Text.Json, so UploadMsg receives an argument of its own type.
                dynamic message = System.Text.Json.JsonSerializer.Deserialize(Message("Uploaded", "2025-02-03T10:00:00Z").ToString(), direct.Type("MOCommunicator.GraphMessage"));
                Assert.True((bool)mail.UploadMsg(message, inbox, "alice@source.example", ref error), error);

                JToken uploaded = Mbx.User(service.State(), "alice@source.example")["mailFolders"][0]["messages"].Single(m => (string)m["subject"] == "Uploaded");
                Assert.Equal(("<p>Uploaded</p>", "bob@source.example"), ((string)uploaded["body"]["content"], (string)uploaded["from"]["emailAddress"]["address"]));
                Assert.Equal("Uploaded", (string)mail.DownloadSingleMail("alice@source.example", (string)uploaded["id"], ref error).subject);
                // An unknown id yields null, and the error text is set through the ref argument.
                Assert.Null(mail.DownloadSingleMail("alice@source.example", "no-such-message", ref error));
                Assert.Contains("NotFound", error);
            }
        }

        [Fact]
        public void FolderFilterLeavesOutOrKeepsTopLevelFoldersWithTheirSubfolders()
        {
            JArray folders = new JArray(
                Folder("Inbox", Many("In", 2), Folder("Projects", Many("Project", 1))),
                Folder("Archive", Many("Old", 1)),
                Folder("Travel", Many("Trip", 1)));
            using (M365Service service = new M365Service(Seed(folders, "alice@dest.example", "carol@dest.example")))
            {
                // The folder name is given with surrounding spaces and in lower case, yet Archive
                // is still left out, so the match ignores surrounding spaces and case. Each job
                // writes to its own destination user so that the results stay apart.
                Job exclude = Mbx.NewJob(j => { j.isEmailSelected = true; j.isMailFolExe = true; j.ListExeIncMailFolder = new List<string> { " archive " }; },
                    "alice@source.example>alice@dest.example");
                Engine.Run(exclude.Id, service.Url);
                Job include = Mbx.NewJob(j => { j.isEmailSelected = true; j.isMailFolInc = true; j.ListExeIncMailFolder = new List<string> { "INBOX" }; },
                    "alice@source.example>carol@dest.example");
                Engine.Run(include.Id, service.Url);

                JObject state = service.State();
                JToken excluded = Mbx.User(state, "alice@dest.example")["mailFolders"], included = Mbx.User(state, "carol@dest.example")["mailFolders"];
                Assert.Equal(new[] { "Inbox", "Travel" }, Mbx.Names(excluded));
                Assert.Equal(4, Count(excluded));
                Assert.Equal(new[] { "Inbox" }, Mbx.Names(included));
                Assert.Equal(new[] { "Projects" }, Mbx.Names(Mbx.Folder(included, "Inbox")["childFolders"]));
                // The include filter keeps Inbox together with its Projects child: 2 + 1 = 3
                // messages.
                Assert.Equal(3, Count(included));
                Mbx.Completed(exclude, "alice@source.example");
                Mbx.Completed(include, "alice@source.example");
            }
        }

        [Fact]
        public void DateFilterCopiesOnlyMessagesInRangeAndReruns()
        {
            JArray folders = new JArray(Folder("Inbox", new[] { "2025-01-10", "2025-02-10", "2025-03-10", "2025-04-10" }.Select(d => Message("On " + d, d + "T12:00:00Z"))));
            using (M365Service service = new M365Service(Seed(folders, "alice@dest.example")))
            {
                // Only the messages of 2025-02-10 and 2025-03-10 fall between February 1 and March
                // 31.
                Job job = Mbx.NewJob(j => { j.isEmailSelected = true; j.isDateFilter = true; j.StartDateForM = "2025-02-01T00:00:00Z"; j.EndDateForM = "2025-03-31T00:00:00Z"; },
                    "alice@source.example>alice@dest.example");
                Engine.Run(job.Id, service.Url);
                // Subjects are sorted before comparing, so the order of the copies does not
                // matter.
                Func<string[]> copied = () => Mbx.User(service.State(), "alice@dest.example")["mailFolders"][0]["messages"].Select(m => (string)m["subject"]).OrderBy(s => s).ToArray();
                Assert.Equal(new[] { "On 2025-02-10", "On 2025-03-10" }, copied());

                // Without the filter, the second run adds the two others; the third adds nothing.
                job.isDateFilter = false;
                // The change is saved because Run is given only the job id.
                Engine.Save(job);
                Engine.Run(job.Id, service.Url);
                Engine.Run(job.Id, service.Url);
                Assert.Equal(new[] { "On 2025-01-10", "On 2025-02-10", "On 2025-03-10", "On 2025-04-10" }, copied());
                // The third run is session "3" and has a single history entry: nothing uploaded
                // and all four messages counted as skipped.
                FileProgressStatus last = Mbx.History(job, "3", TypeEnum.Mailbox, "alice@dest.example").Single();
                Assert.Equal(("0", "4"), (last.UploadedBytes, last.Skipped));
                Mbx.Completed(job, "alice@source.example");
            }
        }

        [Fact]
        public void DemoCapsFolderAtFiftyMessagesAndRefusesSecondSourceUser()
        {
            // With 60 Inbox messages the copy stops at 50, while the 2-message Archive is copied
            // whole. The second mapping in the same job gets no folders and is marked Failed.
            JArray folders = new JArray(Folder("Inbox", Many("Bulk", 60)), Folder("Archive", Many("Old", 2)));
            using (M365Service service = new M365Service(Seed(folders, "alice@dest.example", "bob@dest.example")))
            {
                Job job = Mbx.NewJob(j => j.isEmailSelected = true, "alice@source.example>alice@dest.example", "bob@source.example>bob@dest.example");
                Engine.Run(job.Id, service.Url);

                JObject state = service.State();
                JToken alice = Mbx.User(state, "alice@dest.example")["mailFolders"];
                Assert.Equal(50, Mbx.Folder(alice, "Inbox")["messages"].Count());
                Assert.Equal(2, Mbx.Folder(alice, "Archive")["messages"].Count());
                Assert.Empty(Mbx.User(state, "bob@dest.example")["mailFolders"]);
                Mbx.Completed(job, "alice@source.example");
                UserMapping bob = Engine.Status(job.Id, "bob@source.example", TypeEnum.Mailbox);
                Assert.Equal((StatusEnum.Failed, "Demo Limit exceeded."), (bob.status, bob.Remark));
            }
        }
    }
}
