// Stand-in for Microsoft 365, for local runs and tests; not part of the product.
// Outlook contact routes of Graph (v1.0 and beta alike): contactFolders / childFolders (list, create)
// and contacts in no folder or in a folder (list with $top/$skip/$select, get, create).
using System.Text.Json.Nodes;

namespace M365Stub;

static class Contacts
{
    static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    static IEnumerable<ContactFolder> All(IEnumerable<ContactFolder> list) => list.SelectMany(f => new[] { f }.Concat(All(f.Children)));

    static ContactFolder FindFolder(User u, string id) => All(u.ContactFolders).FirstOrDefault(f => f.Id == id)
        ?? throw new ApiError(404, "ErrorItemNotFound", $"The contact folder '{id}' was not found.");

    static JsonObject FolderJson(ContactFolder f) => new()
    {
        ["id"] = f.Id, ["displayName"] = f.DisplayName, ["parentFolderId"] = f.ParentId,
        ["totalItemCount"] = f.Contacts.Count, ["childFolderCount"] = f.Children.Count,
    };

    public static Resp Handle(Req r, User u, string[] s)
    {
        if (Is(s[0], "contacts")) return ContactList(r, u.Contacts, u.ContactRootId, s[1..]);
        if (s.Length == 1) return Folders(r, u.ContactFolders, u.ContactRootId);
        var f = FindFolder(u, s[1]);
        // Only GET answers on a single folder here; Graph also takes PATCH to rename a contact
        // folder and DELETE to remove it, and this stub turns both away as a method not allowed.
        if (s.Length == 2) return r.Method == "GET" ? Resp.Ok(FolderJson(f)) : throw Program.MethodNotAllowed(r);
        if (Is(s[2], "childFolders") && s.Length == 3) return Folders(r, f.Children, f.Id);
        if (Is(s[2], "contacts")) return ContactList(r, f.Contacts, f.Id, s[3..]);
        throw new ApiError(400, "BadRequest", $"Unsupported contacts segment '{string.Join("/", s)}'.");
    }

    static Resp Folders(Req r, List<ContactFolder> list, string parentId)
    {
        if (r.Method == "GET") return Resp.Ok(r.Page(list.Select(f => (JsonNode)FolderJson(f)).ToList(), 10));
        if (r.Method != "POST") throw Program.MethodNotAllowed(r);
        var name = Store.Str(r.Json(), "displayName")?.Trim();
        if (string.IsNullOrEmpty(name)) throw new ApiError(400, "ErrorInvalidRequest", "displayName is required.");
        if (list.Any(c => Is(c.DisplayName, name))) throw new ApiError(409, "ErrorFolderExists", $"A folder named '{name}' is already here.");
        var f = new ContactFolder { DisplayName = name, ParentId = parentId };
        list.Add(f);
        return Resp.Created(FolderJson(f));
    }

    static Resp ContactList(Req r, List<JsonObject> list, string folderId, string[] tail)
    {
        if (tail.Length == 1)
        {
            var c = list.FirstOrDefault(x => Store.Str(x, "id") == tail[0]) ?? throw new ApiError(404, "ErrorItemNotFound", $"The contact '{tail[0]}' was not found.");
            if (r.Method == "GET") return Resp.Ok(Dir.Select(r, (JsonObject)c.DeepClone()));
            if (r.Method == "DELETE") { list.Remove(c); return Resp.NoContent(); }
            // A single contact takes only GET and DELETE here, whereas Graph also updates a
            // contact with PATCH; this stub refuses PATCH as a method not allowed.
            throw Program.MethodNotAllowed(r);
        }
        if (tail.Length > 1) throw new ApiError(400, "BadRequest", "Unsupported contact segment.");
        if (r.Method == "GET") return Resp.Ok(r.Page(list.Select(c => (JsonNode)Dir.Select(r, (JsonObject)c.DeepClone())).ToList(), 10));
        if (r.Method != "POST") throw Program.MethodNotAllowed(r);
        var made = MakeContact(r.Json(), folderId);
        list.Add(made);
        return Resp.Created(made.DeepClone());
    }

    /// <summary>A stored contact: the posted JSON with camelCase names, a new id and dates, and both the
    /// v1.0 fields (emailAddresses, businessPhones/homePhones/mobilePhone, home/business/otherAddress) and the
    /// beta ones (primary/secondary/tertiaryEmailAddress, phones, postalAddresses) filled from whichever was given.</summary>
    public static JsonObject MakeContact(JsonObject src, string folderId)
    {
        if (src == null) throw new ApiError(400, "ErrorInvalidRequest", "A contact must be a JSON object.");
        var c = (JsonObject)Store.Recase(src, upper: false);
        foreach (var k in new[] { "id", "@odata.etag", "@odata.context", "changeKey", "parentFolderId", "createdDateTime", "lastModifiedDateTime" }) c.Remove(k);
        var bday = Store.Get(c, "birthday");
        if (bday != null)
        {
            if (!Store.TryDate(Store.Str(c, "birthday"), out var bd)) throw new ApiError(400, "ErrorInvalidRequest", $"Invalid birthday '{bday.ToJsonString()}'.");
            c["birthday"] = Store.Iso(bd);
        }
        if (Store.Get(c, "displayName") == null)
            c["displayName"] = string.Join(" ", new[] { Store.Str(c, "givenName"), Store.Str(c, "surname") }.Where(x => !string.IsNullOrEmpty(x)));

        // e-mail addresses
        string[] slots = { "primaryEmailAddress", "secondaryEmailAddress", "tertiaryEmailAddress" };
        var emails = Store.Arr(c, "emailAddresses");
        if (emails == null)
        {
            var list = slots.Select(k => Store.Obj(c, k)).Where(e => e != null).Select(e => (JsonNode)new JsonObject { ["name"] = Store.Str(e, "name"), ["address"] = Store.Str(e, "address") }).ToArray();
            if (list.Length > 0) c["emailAddresses"] = new JsonArray(list);
        }
        else for (int i = 0; i < Math.Min(3, emails.Count); i++)
            if (Store.Get(c, slots[i]) == null && emails[i] is JsonObject e) c[slots[i]] = new JsonObject { ["name"] = Store.Str(e, "name"), ["address"] = Store.Str(e, "address") };

        // phones
        var phones = Store.Arr(c, "phones");
        if (phones == null)
        {
            var list = new List<JsonNode>();
            foreach (var n in Store.Strings(c, "homePhones")) list.Add(new JsonObject { ["type"] = "home", ["number"] = n });
            foreach (var n in Store.Strings(c, "businessPhones")) list.Add(new JsonObject { ["type"] = "business", ["number"] = n });
            if (Store.Str(c, "mobilePhone") is string mob && mob != "") list.Add(new JsonObject { ["type"] = "mobile", ["number"] = mob });
            if (list.Count > 0) c["phones"] = new JsonArray(list.ToArray());
        }
        else
        {
            List<string> Of(string t) => phones.OfType<JsonObject>().Where(p => Is(Store.Str(p, "type"), t)).Select(p => Store.Str(p, "number")).Where(x => x != null).ToList();
            if (Store.Get(c, "businessPhones") == null && Of("business").Count > 0) c["businessPhones"] = Store.StrArr(Of("business"));
            if (Store.Get(c, "homePhones") == null && Of("home").Count > 0) c["homePhones"] = Store.StrArr(Of("home"));
            if (Store.Get(c, "mobilePhone") == null && Of("mobile").Count > 0) c["mobilePhone"] = Of("mobile")[0];
        }

        // postal addresses
        var kinds = new[] { ("home", "homeAddress"), ("business", "businessAddress"), ("other", "otherAddress") };
        var postal = Store.Arr(c, "postalAddresses");
        if (postal == null)
        {
            var list = kinds.Where(k => Store.Obj(c, k.Item2) != null).Select(k => { var a = (JsonObject)Store.Obj(c, k.Item2).DeepClone(); a["type"] = k.Item1; return (JsonNode)a; }).ToArray();
            if (list.Length > 0) c["postalAddresses"] = new JsonArray(list);
        }
        else foreach (var (type, field) in kinds)
        {
            var a = postal.OfType<JsonObject>().FirstOrDefault(p => Is(Store.Str(p, "type"), type) || (type == "business" && Is(Store.Str(p, "type"), "work")));
            if (a != null && Store.Get(c, field) == null) { var copy = (JsonObject)a.DeepClone(); copy.Remove("type"); c[field] = copy; }
        }

        var now = Store.Iso(DateTime.UtcNow);
        var o = new JsonObject
        {
            ["id"] = Store.NewId(), ["@odata.etag"] = $"W/\"{Guid.NewGuid():N}\"", ["createdDateTime"] = now, ["lastModifiedDateTime"] = now,
            ["changeKey"] = Guid.NewGuid().ToString("N"), ["parentFolderId"] = folderId,
        };
        // Any other posted property is kept and echoed back here, whereas Graph rejects a property
        // that is not defined on the contact type with a 400 error.
        foreach (var p in c.ToList()) { c.Remove(p.Key); o[p.Key] = p.Value; }
        return o;
    }
}
