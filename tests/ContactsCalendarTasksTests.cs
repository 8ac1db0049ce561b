using CommonAPI;
using LocalOprations;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Contacts (Graph), calendar and tasks (EWS) of the mailbox job, each with mail not selected.
    /// </summary>
    public class ContactsCalendarTasksTests
    {
        private const string Src = "alice@source.example", Des = "alice@dest.example";

        /// <summary>
        /// Writes the source user's principal name into the given object, changing it in place,
        /// then seeds that user as the only source user and an empty destination user.
        /// </summary>
        private static JObject Seed(JObject source)
        {
            source["userPrincipalName"] = Src;
            return Engine.Seed(new JArray(source), new JArray(new JObject { ["userPrincipalName"] = Des }));
        }

        /// <summary>
        /// emails sets how many addresses the contact gets, each named and addressed from the given
        /// name and its index. For example, Dana with 2 gets the local parts dana0 and dana1.
        /// </summary>
        private static JObject Contact(string given, string surname, int emails = 1)
        {
            return new JObject
            {
                ["givenName"] = given, ["surname"] = surname, ["displayName"] = given + " " + surname,
                ["emailAddresses"] = new JArray(Enumerable.Range(0, emails).Select(i => new JObject { ["name"] = given + " " + i, ["address"] = given.ToLower() + i + "@mail.example" }))
            };
        }

        /// <summary>
        /// Fills most contact fields: three addresses, phones, company, title, birthday, categories
        /// and two postal addresses. SameFields then proves that each of them survives the copy.
        /// </summary>
        private static JObject Rich(string given, string surname)
        {
            JObject contact = Contact(given, surname, 3);
            contact["businessPhones"] = new JArray("+1 555 0100");
            contact["homePhones"] = new JArray("+1 555 0102");
            contact["mobilePhone"] = "+1 555 0101";
            contact["companyName"] = "Partner Ltd";
            contact["jobTitle"] = "Buyer";
            contact["birthday"] = "1985-04-12T00:00:00Z";
            contact["categories"] = new JArray("Customers", "VIP");
            contact["businessAddress"] = new JObject { ["street"] = "1 Market St", ["city"] = "Springfield", ["state"] = "IL", ["postalCode"] = "62701", ["countryOrRegion"] = "USA" };
            contact["homeAddress"] = new JObject { ["street"] = "22 Elm Rd", ["city"] = "Shelbyville", ["postalCode"] = "62565", ["countryOrRegion"] = "USA" };
            return contact;
        }

        private static JObject ContactFolder(string name, IEnumerable<JObject> contacts, params JObject[] children)
        {
            return new JObject { ["displayName"] = name, ["contacts"] = new JArray(contacts), ["childFolders"] = new JArray(children) };
        }

        /// <summary>
        /// itemsName is the seed key for the folder's items: events for calendars, tasks for task
        /// folders. In the service state both appear under items.
        /// </summary>
        private static JObject EwsFolder(string name, string itemsName, IEnumerable<JObject> items)
        {
            return new JObject { ["displayName"] = name, [itemsName] = new JArray(items) };
        }

        /// <summary>
        /// day is zero-padded into June dates, so the event runs from 09:00 to 10:00 on that day,
        /// in a room numbered after it.
        /// </summary>
        private static JObject Event(string subject, int day)
        {
            return new JObject
            {
                ["Subject"] = subject, ["Body"] = new JObject { ["BodyType"] = "Text", ["Text"] = subject + " notes" },
                ["Start"] = $"2025-06-{day:00}T09:00:00Z", ["End"] = $"2025-06-{day:00}T10:00:00Z", ["Location"] = "Room " + day, ["IsAllDayEvent"] = false
            };
        }

        private static JObject Task(string subject)
        {
            return new JObject { ["Subject"] = subject, ["Body"] = new JObject { ["BodyType"] = "Text", ["Text"] = subject + " notes" }, ["Status"] = "NotStarted", ["PercentComplete"] = 0 };
        }

        /// <summary>Every field the source item carries (ids and server dates aside) is the same on the copy.</summary>
        private static void SameFields(JToken source, JToken copy, params string[] ignored)
        {
            // Only the source item's properties are walked, so extra fields on the copy still
            // pass. The failure message names the item by displayName for contacts or Subject for
            // EWS items.
            foreach (JProperty field in ((JObject)source).Properties().Where(p => !ignored.Contains(p.Name)))
                Assert.True(JToken.DeepEquals(field.Value, copy[field.Name]), (string)(source["displayName"] ?? source["Subject"]) + "." + field.Name + ": " + copy[field.Name]);
        }

        /// <summary>
        /// Ids, etags, server timestamps, change keys and parent folder links are assigned by the
        /// service and differ between source and copy.
        /// </summary>
        private static readonly string[] ContactMeta = { "id", "@odata.etag", "createdDateTime", "lastModifiedDateTime", "changeKey", "parentFolderId" };

        private static void SameContacts(JToken source, JToken copy)
        {
            // Contacts are matched by display name. The sorted name lists must be equal before
            // Single looks up each copy.
            Assert.Equal(source.Select(c => (string)c["displayName"]).OrderBy(n => n), copy.Select(c => (string)c["displayName"]).OrderBy(n => n));
            foreach (JToken contact in source) SameFields(contact, copy.Single(c => (string)c["displayName"] == (string)contact["displayName"]), ContactMeta);
        }

        [Fact]
        public void ContactsJobCopiesFoldersAndFieldsAndRecordsEmptyFolderName()
        {
            // The root holds a rich contact and one with two addresses. An unnamed folder holds
            // one contact, and Friends holds one rich contact plus a School child folder with one
            // contact.
            JObject seed = Seed(new JObject
            {
                ["contacts"] = new JArray(Rich("Carol", "Chen"), Contact("Dana", "Diaz", 2)),
                ["contactFolders"] = new JArray(
                    ContactFolder("", new[] { Contact("Nobody", "Here") }),
                    ContactFolder("Friends", new[] { Rich("Erin", "Evans") }, ContactFolder("School", new[] { Contact("Frank", "Fisher", 2) })))
            });
            using (M365Service service = new M365Service(seed))
            {
                Job job = Mbx.NewJob(j => j.isContactsSelected = true, Src + ">" + Des);
                Engine.Run(job.Id, service.Url);

                JObject state = service.State(), source = Mbx.User(state, Src), copy = Mbx.User(state, Des);
                // Only contacts are selected, so no mail folder may appear at the destination.
                Assert.Empty(copy["mailFolders"]);
                SameContacts(source["contacts"], copy["contacts"]);
                // The unnamed folder is not created, which leaves Friends as the only top contact
                // folder at the destination.
                Assert.Equal(new[] { "Friends" }, Mbx.Names(copy["contactFolders"]));
                JToken friends = Mbx.Folder(source["contactFolders"], "Friends"), friendsCopy = Mbx.Folder(copy["contactFolders"], "Friends");
                SameContacts(friends["contacts"], friendsCopy["contacts"]);
                Assert.Equal(new[] { "School" }, Mbx.Names(friendsCopy["childFolders"]));
                SameContacts(friends["childFolders"][0]["contacts"], friendsCopy["childFolders"][0]["contacts"]);

                Mbx.Completed(job, Src);
                List<FileProgressStatus> history = Mbx.History(job, "1", TypeEnum.Mailbox, Des);
                // One record for the root, then one for the unnamed folder, whose path is the bare
                // user just like the root's, then one for each named folder with its path below
                // the user.
                Assert.Equal(new[] { Src, Src, Src + "/Friends", Src + "/Friends/School" }, history.Select(h => h.SourcePath));
                FileProgressStatus failed = history[1];
                // The unnamed folder's record fails with a display-name message. The other records
                // count the contacts copied, so the root shows 2 and each named folder shows 1.
                Assert.Equal(("Failed", "Display name is required."), (failed.Status, failed.Remark));
                Assert.Equal(new[] { ("Success", "2 Contacts"), ("Success", "1 Contacts"), ("Success", "1 Contacts") }, history.Where(h => h != failed).Select(h => (h.Status, h.UploadedBytes)));
                Assert.True(File.Exists(PathHelper.GetFileProgressFilePath(job.Id)));
            }
        }

        [Fact]
        public void ContactsRerunAddsNothingAndDemoCapsRootAtTwentyFiveAndSharesTheRestWithTopFolders()
        {
            // 30 root contacts, 3 in Small and 60 in Bulk. The test expects the demo copy to hold
            // 25 at the root, all 3 of Small and 25 of Bulk.
            JObject seed = Seed(new JObject
            {
                ["contacts"] = new JArray(Enumerable.Range(0, 30).Select(i => Contact("Root", "No" + i))),
                ["contactFolders"] = new JArray(
                    ContactFolder("Small", Enumerable.Range(0, 3).Select(i => Contact("Small", "No" + i))),
                    ContactFolder("Bulk", Enumerable.Range(0, 60).Select(i => Contact("Bulk", "No" + i))))
            });
            using (M365Service service = new M365Service(seed))
            {
                Job job = Mbx.NewJob(j => j.isContactsSelected = true, Src + ">" + Des);
                // The same job runs twice, and the second run must leave every count unchanged, so
                // contacts already copied are not added again.
                for (int run = 1; run <= 2; run++)
                {
                    Engine.Run(job.Id, service.Url);
                    JObject copy = Mbx.User(service.State(), Des);
                    Assert.Equal(25, copy["contacts"].Count());
                    Assert.Equal(3, Mbx.Folder(copy["contactFolders"], "Small")["contacts"].Count());
                    Assert.Equal(25, Mbx.Folder(copy["contactFolders"], "Bulk")["contacts"].Count());
                    Assert.Equal(2, copy["contactFolders"].Count());
                }
                // In session 2 the first record, the root's, counts all 25 contacts as duplicates
                // and none as processed or failed.
                Assert.Equal("(Total Processed :0, Total Duplicate : 25, Total Failed : 0)", Mbx.History(job, "2", TypeEnum.Mailbox, Des)[0].Status);
                Mbx.Completed(job, Src);
            }
        }

        [Fact]
        public void CalendarJobCopiesCalendarsEventsAndFields()
        {
            JObject planning = Event("Sprint planning", 2);
            // Sprint planning gets an HTML body, attendees, categories, high importance, a
            // fortnightly recurrence and a text attachment. Offsite below is an all-day private
            // event.
            planning["Body"] = new JObject { ["BodyType"] = "HTML", ["Text"] = "<p>Plan sprint 12.</p>" };
            planning["RequiredAttendees"] = new JArray(new JObject { ["Name"] = "Bob Baker", ["Address"] = "bob@source.example" });
            planning["OptionalAttendees"] = new JArray(new JObject { ["Name"] = "Dana Diaz", ["Address"] = "dana@source.example" });
            planning["Categories"] = new JArray("Work", "Planning");
            planning["Importance"] = "High";
            planning["Recurrence"] = new JObject { ["Type"] = "Weekly", ["Interval"] = 2, ["DaysOfWeek"] = new JArray("Monday"), ["StartDate"] = "2025-06-02", ["NumberOfOccurrences"] = 6 };
            planning["Attachments"] = new JArray(new JObject { ["Name"] = "agenda.txt", ["ContentText"] = "1. Review\n2. Plan\n" });
            JObject offsite = Event("Company offsite", 20);
            offsite["Start"] = "2025-06-20T00:00:00Z";
            offsite["End"] = "2025-06-21T00:00:00Z";
            offsite["IsAllDayEvent"] = true;
            offsite["Sensitivity"] = "Private";
            JObject seed = Seed(new JObject
            {
                ["calendars"] = new JArray(EwsFolder("Work", "events", new[] { planning, offsite }), EwsFolder("Family", "events", new[] { Event("Dentist", 5) }))
            });
            using (M365Service service = new M365Service(seed))
            {
                Job job = Mbx.NewJob(j => j.isCalendarSelected = true, Src + ">" + Des);
                Engine.Run(job.Id, service.Url);

                JObject state = service.State();
                // Calendars sit under calendar.children in the service state, with each calendar's
                // events under items.
                JToken source = Mbx.User(state, Src)["calendar"]["children"], copy = Mbx.User(state, Des)["calendar"]["children"];
                // The destination keeps the source order of the calendars, Work then Family.
                Assert.Equal(new[] { "Work", "Family" }, Mbx.Names(copy));
                foreach (JToken calendar in source)
                {
                    JToken items = Mbx.Folder(copy, (string)calendar["displayName"])["items"];
                    Assert.Equal(calendar["items"].Count(), items.Count());
                    foreach (JToken item in calendar["items"])
                        SameFields(item, items.Single(i => (string)i["Subject"] == (string)item["Subject"]), "Id", "Attachments");
                }
                JToken planningCopy = Mbx.Folder(copy, "Work")["items"].Single(i => (string)i["Subject"] == "Sprint planning");
                Assert.True(JToken.DeepEquals(planning["Recurrence"], planningCopy["Recurrence"]), "Recurrence: " + planningCopy["Recurrence"]);
                JToken agenda = planningCopy["Attachments"].Single();
                // The source attachment is given as ContentText, and the copy holds it as base64
                // Content of its UTF-8 bytes.
                Assert.Equal(("agenda.txt", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("1. Review\n2. Plan\n"))), ((string)agenda["Name"], (string)agenda["Content"]));
                // One history record a calendar, kept under the Calendar type.
                Assert.Equal(new[] { (Src + "/Work", "Success", "2 Events"), (Src + "/Family", "Success", "1 Events") },
                             Mbx.History(job, "1", TypeEnum.Calendar, Des).Select(h => (h.SourcePath, h.Status, h.UploadedBytes)));
                Mbx.Completed(job, Src);
            }
        }

        [Fact]
        public void TasksJobCopiesTaskFoldersTasksAndFields()
        {
            JObject plan = Task("Write migration plan");
            plan["StartDate"] = "2025-05-01T00:00:00Z";
            plan["DueDate"] = "2025-05-10T00:00:00Z";
            plan["Status"] = "InProgress";
            plan["PercentComplete"] = 50;
            plan["Categories"] = new JArray("Project");
            plan["Importance"] = "High";
            // A binary attachment: the bytes 1, 2, 3, 254 encode in base64 as AQID/g==, which the
            // copy must carry unchanged.
            plan["Attachments"] = new JArray(new JObject { ["Name"] = "outline.bin", ["Content"] = Convert.ToBase64String(new byte[] { 1, 2, 3, 254 }) });
            JObject booked = Task("Book test tenant");
            booked["StartDate"] = "2025-04-20T00:00:00Z";
            booked["DueDate"] = "2025-04-25T00:00:00Z";
            // A finished task, with a completion date, Completed status and 100 percent, checks
            // that these fields copy as well as the in-progress ones.
            booked["CompleteDate"] = "2025-04-24T00:00:00Z";
            booked["Status"] = "Completed";
            booked["PercentComplete"] = 100;
            JObject seed = Seed(new JObject
            {
                ["taskFolders"] = new JArray(EwsFolder("Project", "tasks", new[] { plan, booked, Task("Review permissions") }), EwsFolder("Home", "tasks", new[] { Task("Paint fence") }))
            });
            using (M365Service service = new M365Service(seed))
            {
                Job job = Mbx.NewJob(j => j.isTasksSelected = true, Src + ">" + Des);
                Engine.Run(job.Id, service.Url);

                JObject state = service.State();
                // Task folders sit under tasks.children in the service state, each folder's tasks
                // under items.
                JToken source = Mbx.User(state, Src)["tasks"]["children"], copy = Mbx.User(state, Des)["tasks"]["children"];
                // Folder order follows the source, Project then Home.
                Assert.Equal(new[] { "Project", "Home" }, Mbx.Names(copy));
                foreach (JToken folder in source)
                {
                    JToken items = Mbx.Folder(copy, (string)folder["displayName"])["items"];
                    Assert.Equal(folder["items"].Count(), items.Count());
                    foreach (JToken item in folder["items"])
                        SameFields(item, items.Single(i => (string)i["Subject"] == (string)item["Subject"]), "Id", "Attachments");
                }
                JToken outline = Mbx.Folder(copy, "Project")["items"].Single(i => (string)i["Subject"] == "Write migration plan")["Attachments"].Single();
                Assert.Equal(("outline.bin", "AQID/g=="), ((string)outline["Name"], (string)outline["Content"]));
                // One history record a task folder, kept under the User type, its path in lower case.
                Assert.Equal(new[] { (Src + "/project", "Success", "3 Tasks"), (Src + "/home", "Success", "1 Tasks") },
                             Mbx.History(job, "1", TypeEnum.User, Des).Select(h => (h.SourcePath, h.Status, h.UploadedBytes)));
                Mbx.Completed(job, Src);
            }
        }

        // GetContactItemsListInResponse has no caller in the engine, and the engine copies tasks
        // through two services: these call MOCommunicator directly.
        [Fact]
        public void ContactItemsListInResponseReturnsTheContactsOfEveryPage()
        {
            // The source user has 101 contacts. All 101 names must come back, so the result has to
            // join the contacts of every page the listing returns.
            using (M365Service service = new M365Service(Seed(new JObject { ["contacts"] = new JArray(Enumerable.Range(0, 101).Select(i => Contact("Given" + i, "Sur"))) })))
            {
                Direct direct = new Direct(service.Url);
                string error = null;
                // error is passed by reference and must still be null afterwards.
                object contacts = direct.New("MOCommunicator.ContactOprations", direct.Tokens, direct.Logger, direct.Handler).GetContactItemsListInResponse(ref error, Src, null);
                Assert.Null(error);
                Assert.Equal(Enumerable.Range(0, 101).Select(i => "Given" + i + " Sur").OrderBy(n => n), JArray.FromObject(contacts).Select(c => (string)c["displayName"]).OrderBy(n => n));
            }
        }

        [Fact]
        public void TaskCopiedThroughOneServiceToAnotherUserKeepsItsAttachment()
        {
            JObject plan = Task("Plan");
            plan["Attachments"] = new JArray(new JObject { ["Name"] = "outline.bin", ["Content"] = "AQID/g==" });
            JObject seed = Seed(new JObject { ["taskFolders"] = new JArray(EwsFolder("Project", "tasks", new[] { plan })) });
            // Adds a third user to the first tenant, after its last seeded user, with an empty
            // Project task folder to receive the copy.
            seed["tenants"][0]["users"].Last.AddAfterSelf(new JObject { ["userPrincipalName"] = "carol@source.example", ["taskFolders"] = new JArray(EwsFolder("Project", "tasks", new JObject[0])) });
            using (M365Service service = new M365Service(seed))
            {
                Direct direct = new Direct(service.Url);
                dynamic tasks = direct.New("MOCommunicator.TaskOperations", null, direct.Logger, direct.Tokens, direct.Handler);
                JObject state = service.State();
                // The source task's Id and the target folder's id are read from the service state
                // before anything is copied.
                string error = null, id = (string)Mbx.User(state, Src)["tasks"]["children"][0]["items"][0]["Id"];
                string folder = (string)Mbx.User(state, "carol@source.example")["tasks"]["children"][0]["id"];
                // GetTaskContent reads the task from the source user, and CreateTaskInTarget
                // writes it into the target folder, named by FolderId. A non-null result means the
                // create went through.
                Assert.NotNull(tasks.CreateTaskInTarget(tasks.GetTaskContent(Src, id, ref error), new Microsoft.Exchange.WebServices.Data.FolderId(folder), "carol@source.example", ref error));

                // The copied task must keep its subject and its binary attachment's name and
                // content.
                JToken copy = Mbx.User(service.State(), "carol@source.example")["tasks"]["children"][0]["items"].Single();
                Assert.Equal(("Plan", "outline.bin", "AQID/g=="), ((string)copy["Subject"], (string)copy["Attachments"].Single()["Name"], (string)copy["Attachments"].Single()["Content"]));
            }
        }

        [Fact]
        public void CalendarAndTasksRerunSkipEmptyNamedFoldersAndCapEventsAtFifty()
        {
            // Calendars: an unnamed one, Bulk with 60 events whose days 1 + i % 28 cycle through 1
            // to 28, and Family. Task folders: one named by a single space, and Project with two
            // tasks.
            JObject seed = Seed(new JObject
            {
                ["calendars"] = new JArray(EwsFolder("", "events", new[] { Event("Lost", 1) }), EwsFolder("Bulk", "events", Enumerable.Range(0, 60).Select(i => Event("Bulk " + i, 1 + i % 28))),
                                           EwsFolder("Family", "events", new[] { Event("Dentist", 5) })),
                ["taskFolders"] = new JArray(EwsFolder(" ", "tasks", new[] { Task("Lost") }), EwsFolder("Project", "tasks", new[] { Task("One"), Task("Two") }))
            });
            using (M365Service service = new M365Service(seed))
            {
                Job job = Mbx.NewJob(j => { j.isCalendarSelected = true; j.isTasksSelected = true; }, Src + ">" + Des);
                for (int run = 1; run <= 2; run++)
                {
                    Engine.Run(job.Id, service.Url);
                    JObject copy = Mbx.User(service.State(), Des);
                    // Both blank-named folders are left out. Bulk is capped at 50 events, and the
                    // second run adds nothing.
                    Assert.Equal(new[] { "Bulk", "Family" }, Mbx.Names(copy["calendar"]["children"]));
                    Assert.Equal(50, Mbx.Folder(copy["calendar"]["children"], "Bulk")["items"].Count());
                    Assert.Single(Mbx.Folder(copy["calendar"]["children"], "Family")["items"]);
                    Assert.Equal(new[] { "Project" }, Mbx.Names(copy["tasks"]["children"]));
                    Assert.Equal(2, Mbx.Folder(copy["tasks"]["children"], "Project")["items"].Count());
                }
                Mbx.Completed(job, Src);
                // Joins the source user's calendar log files from the job's MigrationLogs folder.
                // The failed calendar's empty name shows as '' in the message.
                string logs = string.Join("\n", Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Config", "Jobs", job.Id, "MigrationLogs"), "*" + Src + "Calendar.txt").Select(File.ReadAllText));
                Assert.Contains("Failed to create folder '' in destination. Error: Display name cannot be empty.", logs);
                foreach (string session in new[] { "1", "2" })
                {
                    // Each session holds exactly one Failed task-folder record, for the
                    // blank-named folder. Its path is the user followed by a bare slash.
                    List<FileProgressStatus> history = Mbx.History(job, session, TypeEnum.User, Des);
                    FileProgressStatus failed = history.Single(h => h.Status == "Failed");
                    Assert.Equal((Src + "/", "Display name cannot be empty."), (failed.SourcePath, failed.Remark));
                }
                // In session 2 the only other record counts Project's two tasks as duplicates.
                Assert.Equal("(Total Processed :0, Total Duplicate : 2, Total Failed : 0)", Mbx.History(job, "2", TypeEnum.User, Des).Single(h => h.Status != "Failed").Status);
            }
        }
    }
}
