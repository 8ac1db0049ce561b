// Stand-in for Microsoft 365, for local runs and tests; not part of the product.
// The EWS endpoint POST /EWS/Exchange.asmx, speaking the JSON wire protocol that stubs/Ews sends:
// FindFolder, CreateFolder, FindItem, GetItem, GetAttachment, CreateItem over each user's Calendar
// and Tasks folder trees. An item's Recurrence is stored and returned as it was sent.
using System.Text;
using System.Text.Json.Nodes;

namespace M365Stub;

static class Ews
{
    static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static readonly string[] DateKeys = { "Start", "End", "DueDate", "StartDate", "CompleteDate", "ReminderDueBy" };
    static readonly Dictionary<string, string[]> Enums = new()
    {
        ["Importance"] = new[] { "Low", "Normal", "High" },
        ["Sensitivity"] = new[] { "Normal", "Personal", "Private", "Confidential" },
        ["Status"] = new[] { "NotStarted", "InProgress", "Completed", "WaitingOnOthers", "Deferred" },
    };

    static ApiError Bad(string msg) => new(400, "ErrorInvalidRequest", msg);

    public static Resp Error(int status, string code, string message)
    {
        var e = new JsonObject { ["Code"] = code, ["Message"] = message };
        if (status == 503) e["BackOffMilliseconds"] = 1000;
        return Resp.Json(status, new JsonObject { ["Error"] = e });
    }

    public static EwsFolder NewFolder(EwsFolder parent, string name, string folderClass)
    {
        var kind = folderClass?.StartsWith("IPF.Appointment", StringComparison.OrdinalIgnoreCase) == true ? "Appointment"
                 : folderClass?.StartsWith("IPF.Task", StringComparison.OrdinalIgnoreCase) == true ? "Task" : parent.Kind;
        var f = new EwsFolder { DisplayName = name, FolderClass = folderClass ?? parent.FolderClass, Kind = kind };
        parent.Children.Add(f);
        return f;
    }

    static IEnumerable<EwsFolder> Walk(EwsFolder f) => new[] { f }.Concat(f.Children.SelectMany(Walk));
    static IEnumerable<EwsFolder> Trees(User u) => Walk(u.Calendar).Concat(Walk(u.Tasks));

    /// <summary>A stored item from a sent (or seeded) one: PascalCase names, checked dates and enums, ids for item and attachments.</summary>
    public static JsonObject MakeItem(JsonObject src, EwsFolder f)
    {
        if (src == null) throw Bad("Item is required.");
        var it = (JsonObject)Store.Recase(src, upper: true);
        var type = Store.Str(it, "ItemType") ?? f.Kind;
        if (!Is(type, f.Kind)) throw Bad($"An item of type {type} cannot be created in a folder of {f.Kind} items.");
        foreach (var k in new[] { "Id", "ItemType" }) it.Remove(k);
        foreach (var k in DateKeys)
        {
            var s = Store.Str(it, k);
            if (s == null) continue;
            if (!Store.TryDate(s, out var d)) throw Bad($"{k} is not a valid date-time: '{s}'.");
            it[k] = Store.IsoO(d);
        }
        if (Store.DateOf(it, "Start") is DateTime st && Store.DateOf(it, "End") is DateTime en && en < st) throw Bad("End is earlier than Start.");
        foreach (var (k, allowed) in Enums)
        {
            var v = Store.Str(it, k);
            if (v == null) continue;
            it[k] = allowed.FirstOrDefault(a => Is(a, v)) ?? throw Bad($"Invalid {k} '{v}'.");
        }
        var body = Store.Get(it, "Body");
        if (body is JsonValue bv && bv.TryGetValue<string>(out var text)) it["Body"] = new JsonObject { ["BodyType"] = "Text", ["Text"] = text };
        else if (body is JsonObject bo)
        {
            var bt = Store.Str(bo, "BodyType") ?? "Text";
            bo["BodyType"] = Is(bt, "HTML") ? "HTML" : Is(bt, "Text") ? "Text" : throw Bad($"Invalid BodyType '{bt}'.");
        }
        if (Store.Get(it, "PercentComplete") != null && Store.Long(it, "PercentComplete") is not (>= 0 and <= 100)) throw Bad("PercentComplete must be a number from 0 to 100.");
        foreach (var k in new[] { "RequiredAttendees", "OptionalAttendees" })
            if (Store.Arr(it, k) is JsonArray att)
                it[k] = new JsonArray(att.Select(a => a is JsonValue v && v.TryGetValue<string>(out var s) ? new JsonObject { ["Name"] = s, ["Address"] = s } : a?.DeepClone()).ToArray());
        var atts = new JsonArray();
        foreach (var a in Store.Arr(it, "Attachments") ?? new JsonArray())
        {
            var ao = a as JsonObject ?? throw Bad("An attachment must be an object.");
            var name = Store.Str(ao, "Name");
            if (string.IsNullOrEmpty(name)) throw Bad("An attachment needs a Name.");
            var bytes = Store.Str(ao, "ContentText") is string ct ? Encoding.UTF8.GetBytes(ct) : Store.B64(Store.Str(ao, "Content"), $"Content of attachment '{name}'");
            atts.Add(new JsonObject { ["Id"] = Store.NewId(), ["Name"] = name, ["Content"] = Convert.ToBase64String(bytes) });
        }
        it["Attachments"] = atts;
        var o = new JsonObject { ["ItemType"] = f.Kind, ["Id"] = Store.NewId() };
        foreach (var p in it.ToList()) { it.Remove(p.Key); o[p.Key] = p.Value; }
        return o;
    }

    /// <summary>The mailbox named by Mailbox, else by X-Impersonated-User; null when neither is given.</summary>
    static User Mailbox(Req r, string explicitMailbox)
    {
        var mb = string.IsNullOrWhiteSpace(explicitMailbox) ? r.Header("X-Impersonated-User") : explicitMailbox;
        if (string.IsNullOrWhiteSpace(mb)) return null;
        return Store.FindUser(r.Tenant, mb.Trim()) ?? throw new ApiError(404, "ErrorNonExistentMailbox", $"No mailbox has the address '{mb}'.");
    }

    static IEnumerable<User> Scope(Req r, User mailbox) => mailbox != null ? new[] { mailbox } : r.Tenant.Users;

    static EwsFolder ResolveFolder(Req r, JsonNode node)
    {
        var o = node as JsonObject ?? throw Bad("ParentFolderId is required.");
        var id = Store.Str(o, "Id"); var wk = Store.Str(o, "WellKnownName");
        var user = Mailbox(r, Store.Str(o, "Mailbox"));
        if (!string.IsNullOrEmpty(id))
            return Scope(r, user).SelectMany(Trees).FirstOrDefault(f => f.Id == id)
                   ?? throw new ApiError(404, "ErrorFolderNotFound", $"The folder '{id}' was not found.");
        if (string.IsNullOrEmpty(wk)) throw Bad("A FolderId needs Id or WellKnownName.");
        if (user == null) throw new ApiError(404, "ErrorNonExistentMailbox", "No mailbox: give Mailbox or the X-Impersonated-User header.");
        // Only Calendar and Tasks are known WellKnownNames in this stub, and any other name gives
        // 400; Exchange also resolves many more distinguished folders, such as Inbox and Contacts.
        return Is(wk, "Calendar") ? user.Calendar : Is(wk, "Tasks") ? user.Tasks : throw Bad($"Unsupported WellKnownName '{wk}'.");
    }

    static (int offset, int size) Paging(JsonObject b)
    {
        long offset = Store.Long(b, "Offset") ?? 0, size = Store.Long(b, "PageSize") ?? 100;
        if (offset < 0 || size <= 0 || size > 1000) throw Bad("Offset must be >= 0 and PageSize from 1 to 1000.");
        return ((int)offset, (int)size);
    }

    static JsonObject Paged(string name, IList<JsonNode> all, int offset, int size)
    {
        var page = all.Skip(offset).Take(size).ToArray();
        bool more = offset + page.Length < all.Count;
        return new JsonObject { [name] = new JsonArray(page), ["MoreAvailable"] = more, ["NextPageOffset"] = more ? offset + page.Length : null };
    }

    static string ItemIdOf(JsonObject b, string key)
    {
        var n = Store.Get(b, key);
        var id = n is JsonObject o ? Store.Str(o, "Id") : Store.Str(b, key);
        return string.IsNullOrEmpty(id) ? throw Bad($"{key} is required.") : id;
    }

    public static Resp Handle(Req r)
    {
        r.Tenant = Store.TenantFromAuth(r.Header("Authorization"));
        if (r.Tenant == null) return Error(401, "Unauthorized", "No bearer token, or one that was not handed out here.");
        if (r.Method != "POST") throw Bad("Only POST is served here.");
        var b = r.Json();
        var op = Store.Str(b, "Operation");
        switch (op?.ToLowerInvariant())
        {
            case "findfolder":
            {
                var parent = ResolveFolder(r, Store.Get(b, "ParentFolderId"));
                var (off, size) = Paging(b);
                return Resp.Ok(Paged("Folders", parent.Children.Select(f => (JsonNode)new JsonObject
                    { ["Id"] = f.Id, ["DisplayName"] = f.DisplayName, ["FolderClass"] = f.FolderClass }).ToList(), off, size));
            }
            case "createfolder":
            {
                var parent = ResolveFolder(r, Store.Get(b, "ParentFolderId"));
                var fo = Store.Obj(b, "Folder") ?? throw Bad("Folder is required.");
                var name = Store.Str(fo, "DisplayName")?.Trim();
                if (string.IsNullOrEmpty(name)) throw Bad("Folder.DisplayName is required.");
                if (parent.Children.Any(c => Is(c.DisplayName, name))) throw Bad($"ErrorFolderExists: a folder named '{name}' already exists here.");
                return Resp.Ok(new JsonObject { ["Id"] = NewFolder(parent, name, Store.Str(fo, "FolderClass")).Id });
            }
            case "finditem":
            {
                var f = ResolveFolder(r, Store.Get(b, "ParentFolderId"));
                var (off, size) = Paging(b);
                return Resp.Ok(Paged("Items", f.Items.Select(i => (JsonNode)new JsonObject
                    { ["ItemType"] = Store.Str(i, "ItemType"), ["Id"] = Store.Str(i, "Id"), ["Subject"] = Store.Str(i, "Subject") }).ToList(), off, size));
            }
            case "getitem":
            {
                var id = ItemIdOf(b, "ItemId");
                var item = Scope(r, Mailbox(r, null)).SelectMany(Trees).SelectMany(f => f.Items).FirstOrDefault(i => Store.Str(i, "Id") == id)
                           ?? throw new ApiError(404, "ErrorItemNotFound", $"The item '{id}' was not found.");
                var copy = (JsonObject)item.DeepClone();
                copy["Attachments"] = new JsonArray((Store.Arr(item, "Attachments") ?? new JsonArray()).OfType<JsonObject>()
                    .Select(a => (JsonNode)new JsonObject { ["Id"] = Store.Str(a, "Id"), ["Name"] = Store.Str(a, "Name") }).ToArray());
                return Resp.Ok(new JsonObject { ["Item"] = copy });
            }
            case "getattachment":
            {
                var id = ItemIdOf(b, "AttachmentId");
                var att = Scope(r, Mailbox(r, null)).SelectMany(Trees).SelectMany(f => f.Items).SelectMany(i => (Store.Arr(i, "Attachments") ?? new JsonArray()).OfType<JsonObject>())
                              .FirstOrDefault(a => Store.Str(a, "Id") == id) ?? throw new ApiError(404, "ErrorItemNotFound", $"The attachment '{id}' was not found.");
                return Resp.Ok(new JsonObject { ["Attachment"] = att.DeepClone() });
            }
            case "createitem":
            {
                var f = ResolveFolder(r, Store.Get(b, "ParentFolderId"));
                var mode = Store.Str(b, "SendInvitationsMode");
                // The mode is only checked and then ignored, and the item is simply stored; in
                // Exchange, SendOnlyToAll and SendToAllAndSaveCopy send meeting invitations to the
                // attendees.
                if (mode != null && !new[] { "SendToNone", "SendOnlyToAll", "SendToAllAndSaveCopy" }.Contains(mode, StringComparer.OrdinalIgnoreCase))
                    throw Bad($"Invalid SendInvitationsMode '{mode}'.");
                var item = MakeItem(Store.Obj(b, "Item"), f);
                f.Items.Add(item);
                return Resp.Ok(new JsonObject { ["Id"] = Store.Str(item, "Id") });
            }
            default: throw Bad($"Unknown Operation '{op}'.");
        }
    }
}
