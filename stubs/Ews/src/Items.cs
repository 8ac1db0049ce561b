// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), for local runs and tests;
// not the real library. Folder, Item, Appointment and Task: Bind is GetItem, Save is CreateFolder or
// CreateItem (served by stubs/M365/Ews.cs); the protocol's Item shape is written and read here.

using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Turns folders, appointments and tasks into the protocol's JSON and reads them back. Save
    /// writes a new folder through CreateFolder, and Create writes an item's fields through
    /// CreateItem. In both, the Id in the answer is kept. WriteFields in Appointment and Task adds
    /// their own fields after the shared ones. Bind runs Get, which is GetItem with a kind check,
    /// and then Bound. Bound takes the answered Id, or the requested one if none came back, before
    /// ReadFields fills the object. Anything that already has an Id is refused by Save, so a bound
    /// item cannot be saved again.
    /// </summary>
    public class Folder
    {
        public Folder(ExchangeService service)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
        }

        internal ExchangeService Service { get; }

        /// <summary>Set by Save, or by FindFolders for the folders it lists.</summary>
        public FolderId Id { get; internal set; }
        public string DisplayName { get; set; }

        /// <summary>IPF.Appointment for a calendar, IPF.Task for a task folder.</summary>
        public string FolderClass { get; set; }

        /// <summary>Creates the folder under parentFolderId and fills Id.</summary>
        public void Save(FolderId parentFolderId)
        {
            if (parentFolderId == null)
                throw new ArgumentNullException(nameof(parentFolderId));
            if (Id != null)
                throw new InvalidOperationException("This folder already has an id: it exists on the server.");

            var folder = new JsonObject();
            EwsWire.Put(folder, "DisplayName", DisplayName);
            EwsWire.Put(folder, "FolderClass", FolderClass);
            JsonElement answer = EwsWire.Send(Service, new JsonObject
            {
                ["Operation"] = "CreateFolder",
                ["ParentFolderId"] = parentFolderId.ToWire(),
                ["Folder"] = folder
            });
            string id = EwsWire.Str(answer, "Id");
            if (string.IsNullOrEmpty(id))
                throw new ServiceResponseException("ErrorInvalidResponse: CreateFolder answered without an Id.");
            Id = new FolderId(id);
        }
    }

    /// <summary>
    /// Fields common to appointments and tasks. On a new item the collections are empty; on a
    /// bound one Attachments holds the attachments' names (Load fetches the content) and
    /// Categories is null when the item has none.
    /// </summary>
    public class Item
    {
        internal Item(ExchangeService service)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
            Attachments = new AttachmentCollection(this);
            Categories = new StringList();
        }

        /// <summary>The service the item was made or bound with; Attachment.Load uses it.</summary>
        internal ExchangeService Service { get; }

        /// <summary>The protocol's ItemType; null for an item of another kind.</summary>
        internal virtual string ItemType => null;

        public ItemId Id { get; internal set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public Importance Importance { get; set; } = Importance.Normal;
        public Sensitivity Sensitivity { get; set; } = Sensitivity.Normal;
        public StringList Categories { get; set; }
        public AttachmentCollection Attachments { get; }

        internal virtual void WriteFields(JsonObject item)
        {
            EwsWire.Put(item, "Subject", Subject);
            if (Body != null)
            {
                var body = new JsonObject { ["BodyType"] = Body.BodyType.ToString() };
                EwsWire.Put(body, "Text", Body.Text);
                item["Body"] = body;
            }
            EwsWire.Put(item, "Categories", EwsWire.Strings(Categories));
            item["Importance"] = Importance.ToString();
            item["Sensitivity"] = Sensitivity.ToString();
            if (Attachments.Count > 0)
            {
                var attachments = new JsonArray();
                foreach (Attachment attachment in Attachments)
                {
                    var wire = new JsonObject();
                    EwsWire.Put(wire, "Name", attachment.Name);
                    if (attachment is FileAttachment file && file.Content != null)
                        wire["Content"] = Convert.ToBase64String(file.Content);
                    attachments.Add(wire);
                }
                item["Attachments"] = attachments;
            }
        }

        internal virtual void ReadFields(JsonElement item)
        {
            Subject = EwsWire.Str(item, "Subject");
            JsonElement body = EwsWire.Object(item, "Body");
            Body = body.ValueKind == JsonValueKind.Object
                ? new MessageBody(EwsWire.Enum(body, "BodyType", BodyType.HTML), EwsWire.Str(body, "Text"))
                : null;
            Categories = EwsWire.Strings(item, "Categories");
            Importance = EwsWire.Enum(item, "Importance", Importance.Normal);
            Sensitivity = EwsWire.Enum(item, "Sensitivity", Sensitivity.Normal);
            foreach (JsonElement attachment in EwsWire.Array(item, "Attachments"))
                Attachments.AddBound(EwsWire.Str(attachment, "Id"), EwsWire.Str(attachment, "Name"));
        }

        /// <summary>GetItem, checked to be of the expected kind.</summary>
        internal static JsonElement Get(ExchangeService service, ItemId id, string expectedType)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            JsonElement answer = EwsWire.Send(service, new JsonObject
            {
                ["Operation"] = "GetItem",
                ["ItemId"] = id.UniqueId
            });
            JsonElement item = EwsWire.Object(answer, "Item");
            if (item.ValueKind != JsonValueKind.Object)
                throw new ServiceResponseException("ErrorInvalidResponse: GetItem answered without an Item.");
            string type = EwsWire.Str(item, "ItemType");
            if (type != null && type != expectedType)
                throw new InvalidOperationException("GetItem answered a " + type + " where a " + expectedType + " was asked for.");
            return item;
        }

        internal void Bound(JsonElement item, ItemId requested)
        {
            string id = EwsWire.Str(item, "Id");
            Id = string.IsNullOrEmpty(id) ? requested : new ItemId(id);
            ReadFields(item);
        }

        /// <summary>CreateItem in parentFolderId; fills Id from the answer.</summary>
        internal void Create(FolderId parentFolderId, SendInvitationsMode? sendInvitationsMode)
        {
            if (parentFolderId == null)
                throw new ArgumentNullException(nameof(parentFolderId));
            if (Id != null)
                throw new InvalidOperationException("This item already has an id: it exists on the server.");

            var item = new JsonObject { ["ItemType"] = ItemType };
            WriteFields(item);
            var request = new JsonObject
            {
                ["Operation"] = "CreateItem",
                ["ParentFolderId"] = parentFolderId.ToWire(),
                ["Item"] = item
            };
            if (sendInvitationsMode.HasValue)
                request["SendInvitationsMode"] = sendInvitationsMode.Value.ToString();

            JsonElement answer = EwsWire.Send(Service, request);
            string id = EwsWire.Str(answer, "Id");
            if (string.IsNullOrEmpty(id))
                throw new ServiceResponseException("ErrorInvalidResponse: CreateItem answered without an Id.");
            Id = new ItemId(id);
        }
    }

    public class Appointment : Item
    {
        internal const string WireType = "Appointment";

        public Appointment(ExchangeService service) : base(service)
        {
            RequiredAttendees = new AttendeeCollection();
            OptionalAttendees = new AttendeeCollection();
        }

        internal override string ItemType => WireType;

        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
        public bool IsAllDayEvent { get; set; }
        public AttendeeCollection RequiredAttendees { get; }
        public AttendeeCollection OptionalAttendees { get; }

        /// <summary>Read on bound items, sent on Save; null when the appointment does not recur.</summary>
        public Recurrence Recurrence { get; set; }

        /// <summary>Not carried by the protocol: Start and End travel as round-trip date-times.</summary>
        public TimeZoneInfo EndTimeZone { get; set; }

        /// <summary>
        /// This stub ignores propertySet, unlike the library, where it chooses which properties the
        /// bind loads. Here GetItem is sent with only the id, and every field in the answer is
        /// read.
        /// </summary>
        public static Appointment Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            JsonElement item = Get(service, id, WireType);
            var appointment = new Appointment(service);
            appointment.Bound(item, id);
            return appointment;
        }

        public void Save(FolderId destinationFolderId, SendInvitationsMode sendInvitationsMode)
        {
            Create(destinationFolderId, sendInvitationsMode);
        }

        internal override void WriteFields(JsonObject item)
        {
            base.WriteFields(item);
            item["Start"] = EwsWire.Date(Start);
            item["End"] = EwsWire.Date(End);
            EwsWire.Put(item, "Location", Location);
            item["IsAllDayEvent"] = IsAllDayEvent;
            EwsWire.Put(item, "RequiredAttendees", RequiredAttendees.ToWire());
            EwsWire.Put(item, "OptionalAttendees", OptionalAttendees.ToWire());
            EwsWire.Put(item, "Recurrence", Recurrence?.ToWire());
        }

        internal override void ReadFields(JsonElement item)
        {
            base.ReadFields(item);
            Start = EwsWire.Date(item, "Start") ?? default(DateTime);
            End = EwsWire.Date(item, "End") ?? default(DateTime);
            Location = EwsWire.Str(item, "Location");
            IsAllDayEvent = EwsWire.Bool(item, "IsAllDayEvent");
            RequiredAttendees.Read(EwsWire.Array(item, "RequiredAttendees"));
            OptionalAttendees.Read(EwsWire.Array(item, "OptionalAttendees"));
            Recurrence = Recurrence.Read(item);
        }
    }

    public class Task : Item
    {
        internal const string WireType = "Task";

        public Task(ExchangeService service) : base(service)
        {
        }

        internal override string ItemType => WireType;

        public DateTime? DueDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? CompleteDate { get; set; }
        public TaskStatus Status { get; set; } = TaskStatus.NotStarted;
        public double PercentComplete { get; set; }
        public bool IsReminderSet { get; set; }

        /// <summary>Sent unless it is default(DateTime).</summary>
        public DateTime ReminderDueBy { get; set; }

        /// <summary>Read on bound items, sent on Save; null when the task does not recur.</summary>
        public Recurrence Recurrence { get; set; }

        public int? ActualWork { get; set; }
        public string Mileage { get; set; }
        public StringList Contacts { get; set; }
        public StringList Companies { get; set; }

        /// <summary>
        /// As in Appointment.Bind, this stub ignores propertySet and reads the whole answered item.
        /// </summary>
        public static Task Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            JsonElement item = Get(service, id, WireType);
            var task = new Task(service);
            task.Bound(item, id);
            return task;
        }

        public void Save(FolderId destinationFolderId)
        {
            Create(destinationFolderId, null);
        }

        internal override void WriteFields(JsonObject item)
        {
            base.WriteFields(item);
            if (DueDate.HasValue)
                item["DueDate"] = EwsWire.Date(DueDate.Value);
            if (StartDate.HasValue)
                item["StartDate"] = EwsWire.Date(StartDate.Value);
            if (CompleteDate.HasValue)
                item["CompleteDate"] = EwsWire.Date(CompleteDate.Value);
            item["Status"] = Status.ToString();
            item["PercentComplete"] = PercentComplete;
            item["IsReminderSet"] = IsReminderSet;
            if (ReminderDueBy != default(DateTime))
                item["ReminderDueBy"] = EwsWire.Date(ReminderDueBy);
            if (ActualWork.HasValue)
                item["ActualWork"] = ActualWork.Value;
            EwsWire.Put(item, "Mileage", Mileage);
            EwsWire.Put(item, "Contacts", EwsWire.Strings(Contacts));
            EwsWire.Put(item, "Companies", EwsWire.Strings(Companies));
            EwsWire.Put(item, "Recurrence", Recurrence?.ToWire());
        }

        internal override void ReadFields(JsonElement item)
        {
            base.ReadFields(item);
            DueDate = EwsWire.Date(item, "DueDate");
            StartDate = EwsWire.Date(item, "StartDate");
            CompleteDate = EwsWire.Date(item, "CompleteDate");
            Status = EwsWire.Enum(item, "Status", TaskStatus.NotStarted);
            PercentComplete = EwsWire.Double(item, "PercentComplete");
            IsReminderSet = EwsWire.Bool(item, "IsReminderSet");
            ReminderDueBy = EwsWire.Date(item, "ReminderDueBy") ?? default(DateTime);
            ActualWork = EwsWire.Int(item, "ActualWork");
            Mileage = EwsWire.Str(item, "Mileage");
            Contacts = EwsWire.Strings(item, "Contacts");
            Companies = EwsWire.Strings(item, "Companies");
            Recurrence = Recurrence.Read(item);
        }
    }
}
