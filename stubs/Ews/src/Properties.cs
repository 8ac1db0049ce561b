// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), for local runs and tests;
// not the real library. Property types of items: body, string lists, attendees, attachments
// (Load is GetAttachment) and the recurrence, kept as the endpoint holds it.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Holds the property values that items carry. Attendees, recurrences and attachments are
    /// turned to and from the protocol's JSON here, and Attachment.Load fetches an attachment's
    /// content through the owning item's service.
    /// </summary>
    public sealed class MessageBody
    {
        public MessageBody()
        {
        }

        public MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }

        public BodyType BodyType { get; set; } = BodyType.HTML;
        public string Text { get; set; }

        public override string ToString() => Text ?? string.Empty;
    }

    public sealed class StringList : IEnumerable<string>
    {
        private readonly List<string> m_Items = new List<string>();

        public StringList()
        {
        }

        public StringList(IEnumerable<string> strings)
        {
            if (strings != null)
                m_Items.AddRange(strings);
        }

        public int Count => m_Items.Count;

        public void Add(string s)
        {
            m_Items.Add(s);
        }

        public IEnumerator<string> GetEnumerator() => m_Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Attendee
    {
        public Attendee()
        {
        }

        public Attendee(string smtpAddress)
        {
            Address = smtpAddress;
        }

        public Attendee(string name, string smtpAddress)
        {
            Name = name;
            Address = smtpAddress;
        }

        public string Name { get; set; }
        public string Address { get; set; }
    }

    public sealed class AttendeeCollection : IEnumerable<Attendee>
    {
        private readonly List<Attendee> m_Items = new List<Attendee>();

        internal AttendeeCollection()
        {
        }

        public int Count => m_Items.Count;

        public Attendee this[int index]
        {
            get { return m_Items[index]; }
        }

        public void Add(Attendee attendee)
        {
            m_Items.Add(attendee ?? throw new ArgumentNullException(nameof(attendee)));
        }

        public IEnumerator<Attendee> GetEnumerator() => m_Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal JsonArray ToWire()
        {
            if (m_Items.Count == 0)
                return null;
            var array = new JsonArray();
            foreach (Attendee attendee in m_Items)
            {
                var wire = new JsonObject();
                EwsWire.Put(wire, "Name", attendee.Name);
                EwsWire.Put(wire, "Address", attendee.Address);
                array.Add(wire);
            }
            return array;
        }

        internal void Read(JsonElement[] attendees)
        {
            m_Items.Clear();
            foreach (JsonElement attendee in attendees)
                m_Items.Add(new Attendee(EwsWire.Str(attendee, "Name"), EwsWire.Str(attendee, "Address")));
        }
    }

    /// <summary>
    /// An item's recurrence pattern, kept as the EWS endpoint sends it and sent back unchanged on
    /// the item that it is copied onto; null when the item has none.
    /// </summary>
    public sealed class Recurrence
    {
        /// <summary>
        /// Unlike the library's Recurrence, which is abstract with pattern subclasses such as
        /// DailyPattern, this one keeps only the raw pattern and has no public members for reading
        /// or building one. The pattern is cloned so that it outlives the answer's document.
        /// </summary>
        private readonly JsonElement m_Pattern;

        private Recurrence(JsonElement pattern)
        {
            m_Pattern = pattern.Clone();
        }

        internal static Recurrence Read(JsonElement item)
        {
            JsonElement pattern = EwsWire.Object(item, "Recurrence");
            return pattern.ValueKind == JsonValueKind.Object ? new Recurrence(pattern) : null;
        }

        internal JsonNode ToWire() => JsonNode.Parse(m_Pattern.GetRawText());
    }

    public abstract class Attachment
    {
        internal Attachment(Item owner)
        {
            Owner = owner;
        }

        /// <summary>The item whose service Load uses.</summary>
        internal Item Owner { get; }

        /// <summary>The server's id; null for an attachment added to a new item.</summary>
        internal string Id { get; set; }
        public string Name { get; set; }

        /// <summary>Fetches the attachment (GetAttachment) through the owning item's service.</summary>
        public void Load()
        {
            if (string.IsNullOrEmpty(Id))
                throw new InvalidOperationException("This attachment has not been saved: there is nothing to load.");

            JsonElement answer = EwsWire.Send(Owner.Service, new JsonObject
            {
                ["Operation"] = "GetAttachment",
                ["AttachmentId"] = Id
            });
            JsonElement attachment = EwsWire.Object(answer, "Attachment");
            if (attachment.ValueKind != JsonValueKind.Object)
                throw new ServiceResponseException("ErrorInvalidResponse: GetAttachment answered without an Attachment.");
            Name = EwsWire.Str(attachment, "Name") ?? Name;
            ReadContent(attachment);
        }

        internal abstract void ReadContent(JsonElement attachment);
    }

    public sealed class FileAttachment : Attachment
    {
        internal FileAttachment(Item owner) : base(owner)
        {
        }

        /// <summary>The bytes: set on a new attachment, filled by Load on a bound one.</summary>
        public byte[] Content { get; internal set; }

        internal override void ReadContent(JsonElement attachment)
        {
            string content = EwsWire.Str(attachment, "Content");
            Content = content == null ? null : Convert.FromBase64String(content);
        }
    }

    public sealed class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> m_Items = new List<Attachment>();
        private readonly Item m_Owner;

        internal AttachmentCollection(Item owner)
        {
            m_Owner = owner;
        }

        public int Count => m_Items.Count;

        /// <summary>Adds a file attachment to be sent with the item's Save.</summary>
        public FileAttachment AddFileAttachment(string name, byte[] content)
        {
            var attachment = new FileAttachment(m_Owner) { Name = name, Content = content };
            m_Items.Add(attachment);
            return attachment;
        }

        internal void AddBound(string id, string name)
        {
            // Every bound attachment becomes a FileAttachment in this stub, whereas the library
            // also gives an ItemAttachment for an attached item.
            m_Items.Add(new FileAttachment(m_Owner) { Id = id, Name = name });
        }

        public IEnumerator<Attachment> GetEnumerator() => m_Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
