using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ResendFailed
{
    // ─────────────────────────────────────────────────────────────────────────────
    // Enums
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Kind of item that failed to migrate.
    /// </summary>
    public enum MigrationItemType
    {
        Mail,
        Contact,
        Calendar,
        Task
    }

    /// <summary>
    /// Maps to the two migration APIs used by the application.
    /// </summary>
    public enum MigrationApi
    {
        /// <summary>Microsoft Graph API — used for Mail and Contact migrations.</summary>
        Graph,

        /// <summary>Exchange Web Services — used for Calendar and Task migrations.</summary>
        EWS
    }

    /// <summary>
    /// Lifecycle state of a failed item within the resend store.
    /// </summary>
    public enum ResendStatus
    {
        /// <summary>Failure recorded — waiting for a retry.</summary>
        Failed,

        /// <summary>Queued for retry.</summary>
        Pending,

        /// <summary>Currently being retried.</summary>
        Retrying,

        /// <summary>Successfully migrated — removed by ClearResolved.</summary>
        Success,

        /// <summary>
        /// Has reached MaxRetries without succeeding.
        /// </summary>
        GivenUp
    }

    /// <summary>
    /// Normalized failure classification.
    /// </summary>
    public enum FailureErrorCode
    {
        /// <summary>Request timed out.</summary>
        Timeout,

        /// <summary>Network connectivity loss.</summary>
        NetworkError,

        /// <summary>Authentication failure.</summary>
        AuthFailure,

        /// <summary>OAuth token expired.</summary>
        TokenExpired,

        /// <summary>Request quota exceeded.</summary>
        QuotaExceeded,

        /// <summary>Service throttling delay.</summary>
        ThrottlingDelay,

        /// <summary>Source item no longer exists.</summary>
        ItemNotFound,

        /// <summary>Data in an invalid format.</summary>
        InvalidFormat,

        /// <summary>Access denied.</summary>
        PermissionDenied,

        /// <summary>Item already exists in target.</summary>
        DuplicateItem,

        /// <summary>Catch-all — cannot classify.</summary>
        Unknown
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // GraphItemIdentity — identifies a Mail or Contact item
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Identifies a Mail or Contact item using Microsoft Graph primitives.
    /// </summary>
    public class GraphItemIdentity
    {
        /// <summary>
        /// Graph message ID (Mail) or contact ID (Contact).
        /// </summary>
        [XmlElement("GraphId")]
        public string GraphId { get; set; } = string.Empty;

        /// <summary>
        /// Graph folder ID in the source mailbox.
        /// </summary>
        [XmlElement("SourceFolderId")]
        public string SourceFolderId { get; set; } = string.Empty;

        /// <summary>
        /// Graph folder ID in the target mailbox where
        /// the item should be re-created on retry.
        /// </summary>
        [XmlElement("DesFolderId")]
        public string TargetFolderId { get; set; } = string.Empty;
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // EwsItemIdentity — identifies a Calendar or Task item
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Identifies a Calendar or Task item using EWS primitives.
    /// </summary>
    public class EwsItemIdentity
    {
        /// <summary>
        /// EWS ItemId string.
        /// </summary>
        [XmlElement("EwsItemId")]
        public string EwsItemId { get; set; } = string.Empty;

        /// <summary>EWS FolderId in the source Exchange store.</summary>
        [XmlElement("SourceFolderId")]
        public string SourceFolderId { get; set; } = string.Empty;

        /// <summary>EWS FolderId in the target Exchange store (destination of retry).</summary>
        [XmlElement("TargetFolderId")]
        public string TargetFolderId { get; set; } = string.Empty;
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Concrete item types — grouped by migration API so each group has
    // API-native identity fields.
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// A Mail message that failed to migrate via Microsoft Graph.
    /// </summary>
    [XmlType("FailedMailItem")]
    public class FailedMailItem : FailedItemBase
    {
        /// <summary>Full Graph identity — GraphId + source/target folder IDs.</summary>
        [XmlElement("Identity")]
        public GraphItemIdentity Identity { get; set; } = new GraphItemIdentity();

        /// <summary>Email subject.</summary>
        [XmlElement("Subject")]
        public string Subject { get; set; } = string.Empty;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. Loading XML runs it first and
        /// then overwrites ItemType and Api with the stored attribute values.
        /// </summary>
        public FailedMailItem()
        {
            ItemType = MigrationItemType.Mail;
            Api      = MigrationApi.Graph;
        }
    }

    /// <summary>
    /// A Contact that failed to migrate via Microsoft Graph.
    /// Uses the same Graph identity primitives as mail.
    /// </summary>
    [XmlType("FailedContactItem")]
    public class FailedContactItem : FailedItemBase
    {
        /// <summary>Full Graph identity — GraphId + source/target folder IDs.</summary>
        [XmlElement("Identity")]
        public GraphItemIdentity Identity { get; set; } = new GraphItemIdentity();

        /// <summary>Display name of the contact.</summary>
        [XmlElement("DisplayName")]
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// The type and API are fixed here so that every contact record is routed through Graph.
        /// </summary>
        public FailedContactItem()
        {
            ItemType = MigrationItemType.Contact;
            Api      = MigrationApi.Graph;
        }
    }

    /// <summary>
    /// A Calendar event that failed to migrate via EWS.
    /// </summary>
    [XmlType("FailedCalendarItem")]
    public class FailedCalendarItem : FailedItemBase
    {
        /// <summary>Full EWS identity — EwsItemId + source/target folder IDs.</summary>
        [XmlElement("Identity")]
        public EwsItemIdentity Identity { get; set; } = new EwsItemIdentity();

        /// <summary>Event subject.</summary>
        [XmlElement("Subject")]
        public string Subject { get; set; } = string.Empty;

        /// <summary>
        /// Calendar records are fixed to EWS. The identity is an EwsItemIdentity, not a
        /// GraphItemIdentity.
        /// </summary>
        public FailedCalendarItem()
        {
            ItemType = MigrationItemType.Calendar;
            Api      = MigrationApi.EWS;
        }
    }

    /// <summary>
    /// A Task that failed to migrate via EWS.
    /// </summary>
    [XmlType("FailedTaskItem")]
    public class FailedTaskItem : FailedItemBase
    {
        /// <summary>Full EWS identity — EwsItemId + source/target folder IDs.</summary>
        [XmlElement("Identity")]
        public EwsItemIdentity Identity { get; set; } = new EwsItemIdentity();

        /// <summary>Task subject.</summary>
        [XmlElement("Subject")]
        public string Subject { get; set; } = string.Empty;

        /// <summary>
        /// Task records are fixed to EWS, the same as calendar records.
        /// </summary>
        public FailedTaskItem()
        {
            ItemType = MigrationItemType.Task;
            Api      = MigrationApi.EWS;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // FailedItemBase — abstract base
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Base class for all failed migration items.
    /// Concrete subclasses (FailedMailItem, FailedContactItem, FailedCalendarItem,
    /// FailedTaskItem) carry the API-specific identity fields:
    ///   • Graph items   → GraphItemIdentity (GraphId, SourceFolderId, TargetFolderId)
    ///   • EWS items     → EwsItemIdentity   (EwsItemId, SourceFolderId, TargetFolderId)
    /// </summary>
    public abstract class FailedItemBase
    {
        // ── Identity ──────────────────────────────────────────────────────────

        /// <summary>Short random ID for log correlation.</summary>
        [XmlAttribute("id")]
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();

        /// <summary>
        /// Mailbox fields are stored as given, with no format check.
        /// </summary>
        [XmlElement("SourceMailbox")]
        public string SourceMailbox { get; set; } = string.Empty;

        /// <summary>
        /// Stored as given, like SourceMailbox. Nothing compares it with SourceMailbox.
        /// </summary>
        [XmlElement("TargetMailbox")]
        public string TargetMailbox { get; set; } = string.Empty;

        /// <summary>
        /// This is set only by the concrete constructors and by deserialization. It is written as
        /// an XML attribute, so the enum is stored by member name, and renaming a member breaks
        /// existing files.
        /// </summary>
        [XmlAttribute("type")]
        public MigrationItemType ItemType { get; set; }

        /// <summary>
        /// This is stored by enum name, like ItemType. Renaming Graph or EWS makes older files fail
        /// to load.
        /// </summary>
        [XmlAttribute("api")]
        public MigrationApi Api { get; set; }

        // ── Failure tracking ──────────────────────────────────────────────────

        [XmlElement("ErrorCode")]
        public FailureErrorCode ErrorCode { get; set; }

        /// <summary>
        /// This is replaced on every retry failure, so earlier messages are not kept.
        /// </summary>
        [XmlElement("ErrorMessage")]
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// This is kept as a string, so non-numeric codes and an empty value are both allowed.
        /// </summary>
        [XmlElement("RawResponseCode")]
        public string RawResponseCode { get; set; } = string.Empty;

        /// <summary>
        /// This defaults to the time the record was created, in UTC, and is overwritten with each
        /// retry failure. It therefore holds the latest failure, not the first.
        /// </summary>
        [XmlElement("FailedAt")]
        public DateTime FailedAt { get; set; } = DateTime.UtcNow;

        // ── Resend tracking ───────────────────────────────────────────────────

        [XmlAttribute("status")]
        public ResendStatus Status { get; set; } = ResendStatus.Failed;

        /// <summary>
        /// This starts at 0 and counts retry failures only, not the original migration failure.
        /// </summary>
        [XmlElement("RetryCount")]
        public int RetryCount { get; set; }

        /// <summary>Maximum retries before moving to GivenUp. Default: 3.</summary>
        [XmlElement("MaxRetries")]
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// Earliest time this item may be retried again.
        /// Implements exponential backoff: retry N waits 2^N minutes.
        /// Null means the item is immediately eligible.
        /// </summary>
        [XmlElement("NextRetryAfter")]
        public DateTime? NextRetryAfter { get; set; }

        /// <summary>
        /// All three conditions must hold. A Success or GivenUp item stays out even if MaxRetries
        /// is later raised above RetryCount.
        /// </summary>
        [XmlIgnore]
        public bool CanRetry => RetryCount < MaxRetries
                                && Status != ResendStatus.GivenUp
                                && Status != ResendStatus.Success;

        /// <summary>
        /// A null NextRetryAfter means the item is due at once, which is the case for freshly
        /// marked items. The comparison uses UtcNow because every NextRetryAfter is written from
        /// UtcNow.
        /// </summary>
        [XmlIgnore]
        public bool IsReadyForRetry =>
            CanRetry && (NextRetryAfter == null || NextRetryAfter <= DateTime.UtcNow);

        // ── Display helpers ───────────────────────────────────────────────────

        /// <summary>
        /// Short human-readable label: subject for mail/calendar/task, display name for contact.
        /// </summary>
        [XmlElement("DisplayLabel")]
        public string DisplayLabel { get; set; } = string.Empty;

        // ── State transitions ─────────────────────────────────────────────────

        public void MarkPending()
        {
            // This sets the status without checking CanRetry. Callers should go through
            // MarkAllPending, or check CanRetry first, so a GivenUp or Success item is not
            // revived.
            Status = ResendStatus.Pending;
        }

        public void RecordRetryFailure(FailureErrorCode code, string message, string rawCode = "")
        {
            // The count must rise before the limit check and the backoff calculation, because both
            // read the new value.
            RetryCount++;
            ErrorCode       = code;
            ErrorMessage    = message;
            RawResponseCode = rawCode;
            FailedAt        = DateTime.UtcNow;

            // Uses >= rather than ==, so an item still gives up if MaxRetries is lowered below the
            // current count, or is set to 0, after some failures. NextRetryAfter keeps its last
            // value, but CanRetry already excludes GivenUp items.
            if (RetryCount >= MaxRetries)
            {
                Status = ResendStatus.GivenUp;
            }
            else
            {
                // This resets Status from Pending or Retrying back to Failed, so the item waits
                // out its backoff before it is picked up again.
                Status = ResendStatus.Failed;
                // Exponential backoff: 2^(retryCount) minutes, so 2, 4, 8 min …
                NextRetryAfter = DateTime.UtcNow.AddMinutes(Math.Pow(2, RetryCount));
            }
        }

        public void RecordSuccess()
        {
            Status          = ResendStatus.Success;
            // RetryCount is left as it was, so it still shows how many failed attempts came before
            // the success. Clearing NextRetryAfter keeps a resolved item from looking scheduled.
            NextRetryAfter  = null;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Marker helpers — thin factory methods. Each creates the correct concrete
    // type with the correct identity fields, sets display fields, then adds the
    // item to the caller-supplied store.
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Factory helpers for creating and registering typed failed-item records.
    /// </summary>
    public static class MigrationItemMarker
    {
        // ── Mail (Graph) ──────────────────────────────────────────────────────

        /// <summary>
        /// Registers a failed Mail item with full Graph identity.
        /// </summary>
        public static FailedMailItem MarkFailed(
            ResendFailedItemsStore store,
            string graphId,
            string SrcParentFolderId,
            string DesParentFolderId,
            string subject,
            DateTime sentDate,
            string sourceMailbox,
            string targetMailbox,
            FailureErrorCode errorCode,
            string errorMessage,
            string rawResponseCode = "")
        {
            // Id, FailedAt, Status, RetryCount and MaxRetries come from the base initializers. A
            // new record is Failed with zero retries and no NextRetryAfter, so it is ready for
            // retry at once.
            var record = new FailedMailItem
            {
                DisplayLabel    = subject,
                Subject         = subject,
                SourceMailbox   = sourceMailbox,
                TargetMailbox   = targetMailbox,
                ErrorCode       = errorCode,
                ErrorMessage    = errorMessage,
                RawResponseCode = rawResponseCode,
                Identity        = new GraphItemIdentity
                {
                    GraphId        = graphId,
                    SourceFolderId = SrcParentFolderId,
                    TargetFolderId = DesParentFolderId
                }
            };
            // The overload of Add is chosen by the record's static type, so the mail record always
            // lands in MailItems. A null store throws before the record is returned.
            store.Add(record);
            return record;
        }

        // ── Contact (Graph) ───────────────────────────────────────────────────

        /// <summary>
        /// Registers a failed Contact item with full Graph identity.
        /// </summary>
        public static FailedContactItem MarkFailed(
            ResendFailedItemsStore store,
            string graphId,
            string SrcParentFolderId,
            string DesParentFolderId,
            string displayName,
            string emailAddress,
            string sourceMailbox,
            string targetMailbox,
            FailureErrorCode errorCode,
            string errorMessage,
            string rawResponseCode = "")
        {
            // DisplayLabel takes the contact's display name where the other item kinds use their
            // subject.
            var record = new FailedContactItem
            {
                DisplayLabel    = displayName,
                DisplayName     = displayName,
                SourceMailbox   = sourceMailbox,
                TargetMailbox   = targetMailbox,
                ErrorCode       = errorCode,
                ErrorMessage    = errorMessage,
                RawResponseCode = rawResponseCode,
                Identity        = new GraphItemIdentity
                {
                    GraphId        = graphId,
                    SourceFolderId = SrcParentFolderId,
                    TargetFolderId = DesParentFolderId
                }
            };
            store.Add(record);
            return record;
        }

        // ── Calendar (EWS) ────────────────────────────────────────────────────

        /// <summary>
        /// Registers a failed Calendar event with full EWS identity. It has its own name because its
        /// arguments have the same types as the mail overload's, which would otherwise win a call
        /// that passes them by position.
        /// </summary>
        public static FailedCalendarItem MarkCalendarFailed(
            ResendFailedItemsStore store,
            string ewsItemId,
            string sourceFolderId,
            string targetFolderId,
            string subject,
            DateTime startTime,
            string sourceMailbox,
            string targetMailbox,
            FailureErrorCode errorCode,
            string errorMessage,
            string rawResponseCode = "",
            DateTime? occurrenceStartTime = null)
        {
            // EWS identity fields are stored exactly as given. An empty string is kept as-is and
            // is not treated as missing.
            var record = new FailedCalendarItem
            {
                DisplayLabel    = subject,
                Subject         = subject,
                SourceMailbox   = sourceMailbox,
                TargetMailbox   = targetMailbox,
                ErrorCode       = errorCode,
                ErrorMessage    = errorMessage,
                RawResponseCode = rawResponseCode,
                Identity        = new EwsItemIdentity
                {
                    EwsItemId      = ewsItemId,
                    SourceFolderId = sourceFolderId,
                    TargetFolderId = targetFolderId
                }
            };
            store.Add(record);
            return record;
        }

        // ── Task (EWS) ────────────────────────────────────────────────────────

        /// <summary>
        /// Registers a failed Task item with full EWS identity.
        /// </summary>
        public static FailedTaskItem MarkFailed(
            ResendFailedItemsStore store,
            string ewsItemId,
            string sourceFolderId,
            string targetFolderId,
            string subject,
            string sourceMailbox,
            string targetMailbox,
            FailureErrorCode errorCode,
            string errorMessage,
            string rawResponseCode = "")
        {
            // Like the other factory methods, this creates a new record on every call. A second
            // failure for the same EwsItemId adds a duplicate entry rather than updating the
            // first.
            var record = new FailedTaskItem
            {
                DisplayLabel    = subject,
                Subject         = subject,
                SourceMailbox   = sourceMailbox,
                TargetMailbox   = targetMailbox,
                ErrorCode       = errorCode,
                ErrorMessage    = errorMessage,
                RawResponseCode = rawResponseCode,
                Identity        = new EwsItemIdentity
                {
                    EwsItemId      = ewsItemId,
                    SourceFolderId = sourceFolderId,
                    TargetFolderId = targetFolderId
                }
            };
            store.Add(record);
            return record;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // ResendFailedItemsStore — root aggregated list
    //
    // NOTE on serialisation:
    //   XmlArray uses container element name "MailItems" / "ContactItems" etc.
    //   XmlArrayItem specifies the child element name for each concrete type.
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Root container for the resend XML document.
    /// </summary>
    [XmlRoot("resendFailedItems")]
    public class ResendFailedItemsStore
    {
        /// <summary>
        /// This defaults to empty and is filled only by whoever creates or loads the store.
        /// </summary>
        [XmlAttribute("migrationJob")]
        public string MigrationJobId { get; set; } = string.Empty;

        /// <summary>
        /// The initializer sets this when the store is constructed. Loading from XML replaces it
        /// with the saved value.
        /// </summary>
        [XmlAttribute("generatedAt")]
        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The default applies only to new stores. A loaded file keeps whatever version it was
        /// written with.
        /// </summary>
        [XmlAttribute("schemaVersion")]
        public string SchemaVersion { get; set; } = "2.0";

        // ── Typed item collections ────────────────────────────────────────────

        [XmlArray("MailItems")]
        [XmlArrayItem("FailedMailItem")]
        public List<FailedMailItem> MailItems { get; set; } = new List<FailedMailItem>();

        /// <summary>
        /// The container and child element names form the file format. Changing them makes existing
        /// files load as empty lists.
        /// </summary>
        [XmlArray("ContactItems")]
        [XmlArrayItem("FailedContactItem")]
        public List<FailedContactItem> ContactItems { get; set; } = new List<FailedContactItem>();

        /// <summary>
        /// Calendar entries are read back only from this element name.
        /// </summary>
        [XmlArray("CalendarItems")]
        [XmlArrayItem("FailedCalendarItem")]
        public List<FailedCalendarItem> CalendarItems { get; set; } = new List<FailedCalendarItem>();

        /// <summary>
        /// Task entries are read back only from this element name.
        /// </summary>
        [XmlArray("TaskItems")]
        [XmlArrayItem("FailedTaskItem")]
        public List<FailedTaskItem> TaskItems { get; set; } = new List<FailedTaskItem>();

        // ── Convenience accessors (not serialised) ────────────────────────────

        /// <summary>Total count across all four type buckets.</summary>
        [XmlIgnore]
        public int TotalCount
            => MailItems.Count + ContactItems.Count + CalendarItems.Count + TaskItems.Count;

        /// <summary>Enumerates every item as the abstract base, for generic dispatch.</summary>
        public IEnumerable<FailedItemBase> AllItems()
        {
            // The order is fixed: mail, contacts, calendar, then tasks. Because the enumeration is
            // lazy, adding to or removing from a bucket while iterating throws
            // InvalidOperationException.
            foreach (var m in MailItems)    yield return m;
            foreach (var c in ContactItems) yield return c;
            foreach (var cal in CalendarItems) yield return cal;
            foreach (var t in TaskItems)    yield return t;
        }

        /// <summary>Items that are due for a retry attempt right now.</summary>
        [XmlIgnore]
        public IEnumerable<FailedItemBase> ReadyForResend
        {
            // The filter runs lazily, so DateTime.UtcNow is read as each item is enumerated, not
            // when the property is fetched.
            get { foreach (var i in AllItems()) if (i.IsReadyForRetry) yield return i; }
        }

        // ── Controlled mutation methods ───────────────────────────────────────

        public void Add(FailedMailItem       m)   => MailItems.Add(m);
        /// <summary>
        /// No duplicate check is made. Adding the same instance twice puts it in the list twice,
        /// and it will then be counted and retried twice.
        /// </summary>
        public void Add(FailedContactItem    c)   => ContactItems.Add(c);
        public void Add(FailedCalendarItem   ca)  => CalendarItems.Add(ca);
        public void Add(FailedTaskItem       t)   => TaskItems.Add(t);

        /// <summary>
        /// Moves every item that can still be retried back to Pending.
        /// </summary>
        public void MarkAllPending()
        {
            // Items whose backoff has not yet elapsed are also moved to Pending. NextRetryAfter is
            // untouched, so IsReadyForRetry still holds them back until it passes.
            foreach (var item in AllItems())
                if (item.CanRetry)
                    item.MarkPending();
        }

        /// <summary>Removes all successfully retried items from the store.</summary>
        public void ClearResolved()
        {
            // Only Success items are removed. GivenUp and Failed entries stay in the store, so it
            // keeps a record of what was never copied.
            MailItems.RemoveAll(i       => i.Status == ResendStatus.Success);
            ContactItems.RemoveAll(i    => i.Status == ResendStatus.Success);
            CalendarItems.RemoveAll(i   => i.Status == ResendStatus.Success);
            TaskItems.RemoveAll(i       => i.Status == ResendStatus.Success);
        }
    }
}
