// Stand-in for Microsoft 365, for local runs and tests; not part of the product.
// The in-memory store (tenants, users, drives, mail, contacts, EWS calendar/task trees),
// the seed loader, the /state dump and small JSON/date helpers shared by the handlers.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace M365Stub;

/// <summary>An error answered to the client: Graph shape, EWS shape or token shape chosen by the caller.</summary>
class ApiError : Exception
{
    public int Status; public string Code;
    public ApiError(int status, string code, string message) : base(message) { Status = status; Code = code; }
}

class Tenant
{
    public string Id, DefaultDomain, ClientId, ClientSecret;
    public List<string> Domains = new();
    public List<User> Users = new();
    public List<Group> Groups = new();
}

class Group { public string Id, DisplayName, Mail, Description; }

class User
{
    public string Id, Upn, DisplayName, GivenName, Surname, Mail;
    public bool AccountEnabled = true;
    public JsonObject Extra = new();                     // other directory fields (jobTitle, mobilePhone, ...)
    public DriveItem Root;
    public string MailRootId = Store.NewId(), ContactRootId = Store.NewId();
    public List<MailFolder> MailFolders = new();
    public List<JsonObject> Contacts = new();            // contacts in no folder
    public List<ContactFolder> ContactFolders = new();
    public EwsFolder Calendar, Tasks;
}

class DriveItem
{
    public string Id = Store.NewId(), Name;
    public bool IsFolder;
    public byte[] Data;                                  // stored bytes, or null when GenSize >= 0
    public long GenSize = -1;                            // size of a generated (deterministic) file
    public DateTime Created = DateTime.UtcNow, Modified = DateTime.UtcNow;
    public DriveItem Parent;
    public List<DriveItem> Children = new();
    public List<Permission> Perms = new();
    public long Size => IsFolder ? Children.Sum(c => c.Size) : (Data?.Length ?? Math.Max(GenSize, 0));

    public byte[] Read(long start, long count)
    {
        var b = new byte[count];
        if (Data != null) Array.Copy(Data, start, b, 0, count);
        else for (long i = 0; i < count; i++) b[i] = Store.GenByte(start + i);
        return b;
    }
    public byte[] All() => Read(0, Size);
    public string Path => Parent == null ? "" : Parent.Path + "/" + Name;   // "/Docs/a.txt", root ""
}

class Permission { public string Id = Store.NewId(), Email, DisplayName, UserId; public List<string> Roles = new(); public bool? SignInRequired; }

class MailFolder
{
    public string Id = Store.NewId(), DisplayName, ParentId;
    public List<MailFolder> Children = new();
    public List<JsonObject> Messages = new();
}

class ContactFolder
{
    public string Id = Store.NewId(), DisplayName, ParentId;
    public List<ContactFolder> Children = new();
    public List<JsonObject> Contacts = new();
}

class EwsFolder
{
    public string Id = Store.NewId(), DisplayName, FolderClass, Kind;   // Kind: "Appointment" | "Task"
    public List<EwsFolder> Children = new();
    public List<JsonObject> Items = new();
}

class UploadSession
{
    public string Id = Store.NewId(), Name, Conflict; public User User; public DriveItem Parent;
    public long Total = -1, Next; public byte[] Buf; public DateTime Expires = DateTime.UtcNow.AddHours(1);
}

static class Store
{
    public static readonly object Lock = new();
    public static List<Tenant> Tenants = new();
    public static Dictionary<string, (Tenant Tenant, string Scope, DateTime Expires)> Tokens = new();
    public static Dictionary<string, UploadSession> Uploads = new();

    public static string NewId() => Guid.NewGuid().ToString();
    /// <summary>
    /// Files seeded with only a size hold no bytes; each byte is computed from its offset as (i *
    /// 31 + 7) % 251, so offset 0 reads 7, offset 1 reads 38 and offset 10 reads 66, whereas
    /// OneDrive returns the bytes that were uploaded.
    /// </summary>
    public static byte GenByte(long i) => (byte)((i * 31 + 7) % 251);

    // ---------- JSON helpers ----------
    public static readonly JsonSerializerOptions Out = new() { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Case-insensitive property lookup.</summary>
    public static JsonNode Get(JsonObject o, string name)
    {
        if (o == null) return null;
        if (o.TryGetPropertyValue(name, out var v)) return v;
        foreach (var p in o) if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }
    public static string Str(JsonObject o, string name)
    {
        var v = Get(o, name);
        return v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : v is JsonValue ? v.ToJsonString() : null;
    }
    public static JsonObject Obj(JsonObject o, string name) => Get(o, name) as JsonObject;
    public static JsonArray Arr(JsonObject o, string name) => Get(o, name) as JsonArray;
    public static bool? Bool(JsonObject o, string name) => Get(o, name) is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    public static long? Long(JsonObject o, string name)
    {
        var v = Get(o, name) as JsonValue;
        if (v == null) return null;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return v.TryGetValue<string>(out var s) && long.TryParse(s, out l) ? l : null;
    }
    public static List<string> Strings(JsonObject o, string name) =>
        Arr(o, name)?.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : x?.ToJsonString()).Where(s => s != null).ToList() ?? new();
    public static JsonArray StrArr(IEnumerable<string> items) => new(items.Select(s => (JsonNode)JsonValue.Create(s)).ToArray());
    public static JsonNode Clone(JsonNode n) => n?.DeepClone();

    /// <summary>Deep copy with every property name's first letter changed (camelCase for Graph, PascalCase for EWS); "@..." names kept.</summary>
    public static JsonNode Recase(JsonNode n, bool upper)
    {
        switch (n)
        {
            case JsonObject o:
                var r = new JsonObject();
                foreach (var p in o)
                {
                    var k = p.Key.Length == 0 || p.Key[0] == '@' ? p.Key
                        : (upper ? char.ToUpperInvariant(p.Key[0]) : char.ToLowerInvariant(p.Key[0])) + p.Key[1..];
                    r[k] = Recase(p.Value, upper);
                }
                return r;
            case JsonArray a: return new JsonArray(a.Select(x => Recase(x, upper)).ToArray());
            default: return n?.DeepClone();
        }
    }

    // ---------- dates ----------
    public static string Iso(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    public static string IsoO(DateTime d) => d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    public static bool TryDate(string s, out DateTime d)
    {
        d = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var o)) return false;
        d = o.UtcDateTime; return true;
    }
    public static DateTime? DateOf(JsonObject o, string name) => TryDate(Str(o, name), out var d) ? d : null;

    public static byte[] B64(string s, string what)
    {
        try { return Convert.FromBase64String(s ?? ""); }
        catch (FormatException) { throw new ApiError(400, "ErrorInvalidRequest", $"{what} is not valid base64."); }
    }
    public static string Sha256(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    // ---------- lookups ----------
    public static Tenant TenantByKey(string key) => Tenants.FirstOrDefault(t =>
        string.Equals(t.Id, key, StringComparison.OrdinalIgnoreCase) || t.Domains.Any(d => string.Equals(d, key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>A user of the tenant by id, userPrincipalName or mail (case-insensitive), else null.</summary>
    public static User FindUser(Tenant t, string key) => t.Users.FirstOrDefault(u =>
        string.Equals(u.Id, key, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Upn, key, StringComparison.OrdinalIgnoreCase)
        || (u.Mail != null && string.Equals(u.Mail, key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A bearer token counts only if it is an unexpired key of Tokens; unlike Microsoft identity
    /// platform tokens, which are signed JWTs checked for signature, issuer and audience, any
    /// string put into Tokens is accepted until its expiry.
    /// </summary>
    public static Tenant TenantFromAuth(string header)
    {
        if (string.IsNullOrEmpty(header)) return null;
        // A retried RestSharp request may carry "Bearer t1, Bearer t2": any valid one counts.
        foreach (var part in header.Split(','))
        {
            var p = part.Trim();
            if (!p.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) continue;
            if (Tokens.TryGetValue(p[7..].Trim(), out var tok) && tok.Expires > DateTime.UtcNow) return tok.Tenant;
        }
        return null;
    }

    public static User NewUser(Tenant t, string id, string upn, string displayName)
    {
        var u = new User { Id = id ?? NewId(), Upn = upn, DisplayName = displayName ?? upn, Mail = upn };
        u.Root = new DriveItem { Name = "root", IsFolder = true };
        u.Calendar = new EwsFolder { DisplayName = "Calendar", FolderClass = "IPF.Appointment", Kind = "Appointment" };
        u.Tasks = new EwsFolder { DisplayName = "Tasks", FolderClass = "IPF.Task", Kind = "Task" };
        t.Users.Add(u);
        return u;
    }

    // ---------- seed ----------
    public static void LoadSeed(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
                   ?? throw new InvalidDataException("seed: top level must be an object");
        foreach (var tn in Arr(root, "tenants") ?? new JsonArray())
        {
            var to = tn as JsonObject;
            var t = new Tenant
            {
                Id = Str(to, "id") ?? NewId(), ClientId = Str(to, "clientId"), ClientSecret = Str(to, "clientSecret"),
                Domains = Strings(to, "domains"),
            };
            t.DefaultDomain = Str(to, "defaultDomain") ?? t.Domains.FirstOrDefault();
            if (t.DefaultDomain != null && !t.Domains.Contains(t.DefaultDomain, StringComparer.OrdinalIgnoreCase)) t.Domains.Insert(0, t.DefaultDomain);
            Tenants.Add(t);
            foreach (var un in Arr(to, "users") ?? new JsonArray())
            {
                var uo = un as JsonObject;
                var u = NewUser(t, Str(uo, "id"), Str(uo, "userPrincipalName"), Str(uo, "displayName"));
                u.Mail = Str(uo, "mail") ?? u.Upn;
                u.GivenName = Str(uo, "givenName"); u.Surname = Str(uo, "surname");
                u.AccountEnabled = Bool(uo, "accountEnabled") ?? true;
                foreach (var k in new[] { "jobTitle", "department", "officeLocation", "mobilePhone", "mailNickname" })
                    if (Str(uo, k) != null) u.Extra[k] = Str(uo, k);
                foreach (var n in Arr(uo, "drive") ?? new JsonArray()) SeedDrive(u.Root, n as JsonObject);
                foreach (var n in Arr(uo, "mailFolders") ?? new JsonArray()) SeedMailFolder(u, u.MailFolders, u.MailRootId, n as JsonObject);
                foreach (var n in Arr(uo, "contacts") ?? new JsonArray()) u.Contacts.Add(Contacts.MakeContact(n as JsonObject, u.ContactRootId));
                foreach (var n in Arr(uo, "contactFolders") ?? new JsonArray()) SeedContactFolder(u.ContactFolders, u.ContactRootId, n as JsonObject);
                foreach (var n in Arr(uo, "calendars") ?? new JsonArray()) SeedEwsFolder(u.Calendar, n as JsonObject, "events");
                foreach (var n in Arr(uo, "taskFolders") ?? new JsonArray()) SeedEwsFolder(u.Tasks, n as JsonObject, "tasks");
                foreach (var n in Arr(uo, "events") ?? new JsonArray()) u.Calendar.Items.Add(Ews.MakeItem(n as JsonObject, u.Calendar));
                foreach (var n in Arr(uo, "tasks") ?? new JsonArray()) u.Tasks.Items.Add(Ews.MakeItem(n as JsonObject, u.Tasks));
            }
            foreach (var gn in Arr(to, "groups") ?? new JsonArray())
            {
                var go = gn as JsonObject;
                t.Groups.Add(new Group { Id = Str(go, "id") ?? NewId(), DisplayName = Str(go, "displayName"), Mail = Str(go, "mail"), Description = Str(go, "description") });
            }
        }
        // Permissions name users by e-mail; resolve them once every user exists.
        foreach (var t in Tenants) foreach (var u in t.Users) foreach (var it in Walk(u.Root)) foreach (var p in it.Perms)
        {
            var who = FindUser(t, p.Email);
            p.UserId ??= who?.Id; p.DisplayName ??= who?.DisplayName ?? p.Email;
        }
    }

    static void SeedDrive(DriveItem parent, JsonObject o)
    {
        var it = new DriveItem { Name = Str(o, "name"), Parent = parent };
        if (string.IsNullOrEmpty(it.Name)) throw new InvalidDataException("seed: drive item without name");
        it.IsFolder = Get(o, "children") != null || Get(o, "folder") != null;
        if (!it.IsFolder)
        {
            if (Str(o, "contentBase64") != null) it.Data = Convert.FromBase64String(Str(o, "contentBase64"));
            else if (Str(o, "content") != null) it.Data = Encoding.UTF8.GetBytes(Str(o, "content"));
            else it.GenSize = Long(o, "size") ?? 0;
        }
        if (DateOf(o, "lastModifiedDateTime") is DateTime m) it.Modified = m;
        it.Created = DateOf(o, "createdDateTime") ?? (it.Modified < it.Created ? it.Modified : it.Created);
        foreach (var s in Arr(o, "sharedWith") ?? new JsonArray())
        {
            var so = s as JsonObject;
            var roles = Strings(so, "roles");
            it.Perms.Add(new Permission { Email = Str(so, "email"), Roles = roles.Count > 0 ? roles : new() { "read" } });
        }
        parent.Children.Add(it);
        foreach (var c in Arr(o, "children") ?? new JsonArray()) SeedDrive(it, c as JsonObject);
        if (it.IsFolder && it.Children.Count > 0 && DateOf(o, "lastModifiedDateTime") == null)
        {   // a seeded folder without its own dates takes them from its contents
            it.Modified = it.Children.Max(c => c.Modified);
            it.Created = DateOf(o, "createdDateTime") ?? it.Children.Min(c => c.Created);
        }
    }

    static void SeedMailFolder(User u, List<MailFolder> list, string parentId, JsonObject o)
    {
        var f = new MailFolder { DisplayName = Str(o, "displayName"), ParentId = parentId };
        list.Add(f);
        foreach (var m in Arr(o, "messages") ?? new JsonArray()) f.Messages.Add(Mail.MakeMessage(m as JsonObject, f, seed: true));
        foreach (var c in Arr(o, "childFolders") ?? new JsonArray()) SeedMailFolder(u, f.Children, f.Id, c as JsonObject);
    }

    static void SeedContactFolder(List<ContactFolder> list, string parentId, JsonObject o)
    {
        var f = new ContactFolder { DisplayName = Str(o, "displayName"), ParentId = parentId };
        list.Add(f);
        foreach (var c in Arr(o, "contacts") ?? new JsonArray()) f.Contacts.Add(Contacts.MakeContact(c as JsonObject, f.Id));
        foreach (var c in Arr(o, "childFolders") ?? new JsonArray()) SeedContactFolder(f.Children, f.Id, c as JsonObject);
    }

    static void SeedEwsFolder(EwsFolder parent, JsonObject o, string itemsName)
    {
        var f = Ews.NewFolder(parent, Str(o, "displayName"), Str(o, "folderClass"));
        foreach (var i in Arr(o, itemsName) ?? Arr(o, "items") ?? new JsonArray()) f.Items.Add(Ews.MakeItem(i as JsonObject, f));
        foreach (var c in Arr(o, "children") ?? Arr(o, "childFolders") ?? new JsonArray()) SeedEwsFolder(f, c as JsonObject, itemsName);
    }

    public static IEnumerable<DriveItem> Walk(DriveItem it) => new[] { it }.Concat(it.Children.SelectMany(Walk));

    // ---------- /state ----------
    public static JsonObject State()
    {
        var tenants = new JsonArray();
        foreach (var t in Tenants)
        {
            var users = new JsonArray();
            foreach (var u in t.Users)
            {
                var uo = Dir.UserJson(u);
                uo["drive"] = new JsonArray(u.Root.Children.Select(StateDrive).ToArray());
                uo["mailFolders"] = new JsonArray(u.MailFolders.Select(StateMail).ToArray());
                uo["contacts"] = new JsonArray(u.Contacts.Select(c => Clone(c)).ToArray());
                uo["contactFolders"] = new JsonArray(u.ContactFolders.Select(StateContacts).ToArray());
                uo["calendar"] = StateEws(u.Calendar);
                uo["tasks"] = StateEws(u.Tasks);
                users.Add(uo);
            }
            tenants.Add(new JsonObject
            {
                ["id"] = t.Id, ["domains"] = StrArr(t.Domains), ["defaultDomain"] = t.DefaultDomain, ["clientId"] = t.ClientId,
                ["users"] = users,
                ["groups"] = new JsonArray(t.Groups.Select(g => (JsonNode)Dir.GroupJson(g)).ToArray()),
            });
        }
        return new JsonObject { ["tenants"] = tenants, ["uploadSessions"] = Uploads.Count };
    }

    static JsonNode StateDrive(DriveItem it)
    {
        var o = new JsonObject { ["id"] = it.Id, ["name"] = it.Name, ["path"] = it.Path, ["size"] = it.Size, ["lastModifiedDateTime"] = Iso(it.Modified) };
        if (it.IsFolder) { o["folder"] = true; o["children"] = new JsonArray(it.Children.Select(StateDrive).ToArray()); }
        else if (it.Size > 1024 * 1024) o["sha256"] = Sha256(it.All());
        else o["contentBase64"] = Convert.ToBase64String(it.All());
        if (it.Perms.Count > 0)
            o["permissions"] = new JsonArray(it.Perms.Select(p => (JsonNode)new JsonObject
            { ["id"] = p.Id, ["email"] = p.Email, ["userId"] = p.UserId, ["roles"] = StrArr(p.Roles), ["signInRequired"] = p.SignInRequired }).ToArray());
        return o;
    }

    static JsonNode StateMail(MailFolder f) => new JsonObject
    {
        ["id"] = f.Id, ["displayName"] = f.DisplayName,
        ["messages"] = new JsonArray(f.Messages.Select(m => Clone(m)).ToArray()),
        ["childFolders"] = new JsonArray(f.Children.Select(StateMail).ToArray()),
    };

    static JsonNode StateContacts(ContactFolder f) => new JsonObject
    {
        ["id"] = f.Id, ["displayName"] = f.DisplayName,
        ["contacts"] = new JsonArray(f.Contacts.Select(c => Clone(c)).ToArray()),
        ["childFolders"] = new JsonArray(f.Children.Select(StateContacts).ToArray()),
    };

    static JsonNode StateEws(EwsFolder f) => new JsonObject
    {
        ["id"] = f.Id, ["displayName"] = f.DisplayName, ["folderClass"] = f.FolderClass,
        ["items"] = new JsonArray(f.Items.Select(i => Clone(i)).ToArray()),
        ["children"] = new JsonArray(f.Children.Select(StateEws).ToArray()),
    };
}
