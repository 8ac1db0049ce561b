// Stand-in for Microsoft 365, for local runs and tests; not part of the product.
// OneDrive routes of Graph: /users/{u}/drive/... and /drives/{driveId}/... (a user's drive id is the user id):
// items and children, folder create, simple upload by path, Range downloads, upload sessions, permissions.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace M365Stub;

static class Drive
{
    static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static readonly char[] BadChars = "\"*:<>?/\\|".ToCharArray();

    static DriveItem Find(User u, string id) =>
        Store.Walk(u.Root).FirstOrDefault(i => i.Id == id) ?? throw new ApiError(404, "itemNotFound", $"Item '{id}' not found.");

    static DriveItem Child(DriveItem folder, string name) =>
        folder.Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    static void CheckName(string name)
    {
        // Only these characters and a trailing dot or space are refused here; OneDrive also
        // refuses reserved names such as CON, PRN, AUX, NUL and .lock.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(BadChars) >= 0 || name.EndsWith('.') || name.EndsWith(' '))
            throw new ApiError(400, "invalidRequest", $"Invalid name '{name}'.");
    }

    public static JsonObject ItemJson(User u, DriveItem it)
    {
        // Unlike Graph's driveItem, this object never carries eTag, cTag, webUrl, lastModifiedBy
        // or the file facet's hashes, so a caller that reads them gets nothing here.
        var o = new JsonObject
        {
            ["id"] = it.Id, ["name"] = it.Name, ["size"] = it.Size,
            ["createdDateTime"] = Store.Iso(it.Created), ["lastModifiedDateTime"] = Store.Iso(it.Modified),
            ["parentReference"] = it.Parent == null ? new JsonObject { ["driveId"] = u.Id, ["driveType"] = "business" }
                : new JsonObject { ["driveId"] = u.Id, ["driveType"] = "business", ["id"] = it.Parent.Id, ["path"] = "/drive/root:" + it.Parent.Path },
            ["createdBy"] = new JsonObject { ["user"] = new JsonObject { ["email"] = u.Mail, ["displayName"] = u.DisplayName, ["id"] = u.Id } },
        };
        if (it.Parent == null) o["root"] = new JsonObject();
        if (it.IsFolder) o["folder"] = new JsonObject { ["childCount"] = it.Children.Count };
        else o["file"] = new JsonObject { ["mimeType"] = Mime(it.Name) };
        return o;
    }

    /// <summary>
    /// Any extension outside this short list gets application/octet-stream here, where Graph
    /// reports a specific type for many more, for example image/gif for .gif.
    /// </summary>
    static string Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".txt" => "text/plain", ".md" => "text/markdown", ".csv" => "text/csv", ".json" => "application/json", ".pdf" => "application/pdf",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".png" => "image/png", ".jpg" => "image/jpeg",
        _ => "application/octet-stream",
    };

    static readonly Regex ColonRx = new(@"^/(?:v1\.0|beta)/(?:users/([^/]+)/drive|drives/([^/]+))/(root|items/([^/:]+)):/(.+?):/(content|createUploadSession)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The path-addressed forms: root:/{name}:/content, items/{id}:/{name}:/content, and :/createUploadSession.</summary>
    public static Resp TryColonPath(Req r)
    {
        var m = ColonRx.Match(r.RawPath);
        if (!m.Success) return null;
        var userKey = Uri.UnescapeDataString(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        var u = Store.FindUser(r.Tenant, userKey) ?? throw new ApiError(404, "ResourceNotFound", $"User '{userKey}' not found in the tenant.");
        var parent = m.Groups[4].Success ? Find(u, Uri.UnescapeDataString(m.Groups[4].Value)) : u.Root;
        if (!parent.IsFolder) throw new ApiError(400, "invalidRequest", "The parent item is not a folder.");
        var parts = m.Groups[5].Value.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
        if (parts.Count == 0) throw new ApiError(400, "invalidRequest", "Empty item path.");
        var name = parts[^1];
        CheckName(name);
        // Intermediate folders of a deeper path are created, as Graph does.
        foreach (var p in parts.Take(parts.Count - 1))
        {
            CheckName(p);
            var c = Child(parent, p);
            if (c == null) { c = new DriveItem { Name = p, IsFolder = true, Parent = parent }; parent.Children.Add(c); Touch(parent); }
            else if (!c.IsFolder) throw new ApiError(409, "nameAlreadyExists", $"'{p}' is a file, not a folder.");
            parent = c;
        }
        if (Is(m.Groups[6].Value, "content"))
        {
            if (r.Method != "PUT") throw Program.MethodNotAllowed(r);
            var (status, item) = PutFile(u, parent, name, r.Body, r.Q("@microsoft.graph.conflictBehavior") ?? "replace");
            return Resp.Json(status, ItemJson(u, item));
        }
        if (r.Method != "POST") throw Program.MethodNotAllowed(r);
        var body = r.Body.Length > 0 ? r.Json() : new JsonObject();
        var conflict = Store.Str(Store.Obj(body, "item"), "@microsoft.graph.conflictBehavior") ?? Store.Str(body, "@microsoft.graph.conflictBehavior")
                       ?? Store.Str(body, "conflictBehavior") ?? r.Q("@microsoft.graph.conflictBehavior") ?? "replace";
        CheckConflict(conflict);
        // A name in the body, when there is one, is the name the uploaded file gets.
        name = Store.Str(Store.Obj(body, "item"), "name") ?? Store.Str(body, "name") ?? name;
        var existing = Child(parent, name);
        if (existing != null && existing.IsFolder) throw new ApiError(409, "nameAlreadyExists", $"A folder named '{name}' already exists.");
        if (existing != null && Is(conflict, "fail")) throw new ApiError(409, "nameAlreadyExists", $"An item named '{name}' already exists.");
        var s = new UploadSession { User = u, Parent = parent, Name = name, Conflict = conflict };
        Store.Uploads[s.Id] = s;
        return Resp.Ok(new JsonObject
        {
            ["@odata.context"] = $"{r.Base}/{r.Ver}/$metadata#microsoft.graph.uploadSession",
            ["uploadUrl"] = $"{r.Base}/_upload/{s.Id}", ["expirationDateTime"] = Store.Iso(s.Expires), ["nextExpectedRanges"] = Store.StrArr(new[] { "0-" }),
        });
    }

    static void CheckConflict(string c)
    {
        if (!(Is(c, "replace") || Is(c, "fail") || Is(c, "rename"))) throw new ApiError(400, "invalidRequest", $"Invalid conflictBehavior '{c}'.");
    }

    static void Touch(DriveItem folder) { for (var f = folder; f != null; f = f.Parent) f.Modified = DateTime.UtcNow; }

    static string FreeName(DriveItem parent, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name); var ext = Path.GetExtension(name);
        for (int i = 1; ; i++) { var n = $"{stem} {i}{ext}"; if (Child(parent, n) == null) return n; }
    }

    /// <summary>Create a file or replace the content of the file of that name (same id). Returns 201 for new, 200 for replaced.</summary>
    static (int, DriveItem) PutFile(User u, DriveItem parent, string name, byte[] data, string conflict)
    {
        CheckConflict(conflict);
        var existing = Child(parent, name);
        if (existing != null && existing.IsFolder) throw new ApiError(409, "nameAlreadyExists", $"A folder named '{name}' already exists.");
        if (existing != null && Is(conflict, "fail")) throw new ApiError(409, "nameAlreadyExists", $"An item named '{name}' already exists.");
        if (existing != null && Is(conflict, "replace"))
        {
            existing.Data = data; existing.GenSize = -1; existing.Modified = DateTime.UtcNow; Touch(parent);
            return (200, existing);
        }
        var it = new DriveItem { Name = existing == null ? name : FreeName(parent, name), Parent = parent, Data = data };
        parent.Children.Add(it); Touch(parent);
        return (201, it);
    }

    /// <summary>Routes below /users/{u}/drive or /drives/{id}.</summary>
    public static Resp Handle(Req r, User u, string[] s)
    {
        // The quota has a fixed total of 1 TiB (1099511627776 bytes) and only used and total here;
        // Graph reports the assigned quota and also gives remaining, deleted and state.
        if (s.Length == 0)
            return r.Method == "GET" ? Resp.Ok(new JsonObject
            {
                ["id"] = u.Id, ["driveType"] = "business", ["name"] = "OneDrive",
                ["owner"] = new JsonObject { ["user"] = new JsonObject { ["email"] = u.Mail, ["displayName"] = u.DisplayName, ["id"] = u.Id } },
                ["quota"] = new JsonObject { ["used"] = u.Root.Size, ["total"] = 1099511627776L },
            }) : throw Program.MethodNotAllowed(r);
        DriveItem it; string[] tail;
        if (Is(s[0], "root")) { it = u.Root; tail = s[1..]; }
        else if (Is(s[0], "items") && s.Length >= 2) { it = Is(s[1], "root") ? u.Root : Find(u, s[1]); tail = s[2..]; }
        else throw new ApiError(400, "invalidRequest", $"Unsupported drive segment '{s[0]}'.");

        if (tail.Length == 0)
        {
            if (r.Method == "GET") return Resp.Ok(ItemJson(u, it));
            if (r.Method == "DELETE")
            {
                if (it.Parent == null) throw new ApiError(403, "accessDenied", "The root cannot be deleted.");
                // The item and everything under it are dropped at once here; Graph moves a deleted
                // item to the recycle bin, from which it can be restored.
                it.Parent.Children.Remove(it); Touch(it.Parent);
                return Resp.NoContent();
            }
            // An item takes only GET and DELETE here; Graph also renames or moves an item by
            // PATCH, which this stub refuses as a method not allowed.
            throw Program.MethodNotAllowed(r);
        }
        var what = tail[0].ToLowerInvariant();
        if (what == "children" && tail.Length == 1)
        {
            if (!it.IsFolder) throw new ApiError(400, "invalidRequest", "The item is not a folder.");
            if (r.Method == "GET") return Resp.Ok(r.Page(it.Children.Select(c => (JsonNode)ItemJson(u, c)).ToList(), 200));
            if (r.Method == "POST") return CreateFolder(r, u, it);
            throw Program.MethodNotAllowed(r);
        }
        if (what == "content" && tail.Length == 1)
        {
            if (it.IsFolder) throw new ApiError(400, "invalidRequest", "A folder has no content.");
            // The bytes come back directly here, with 200 or 206; Graph answers GET content with a
            // 302 redirect to a pre-authenticated download URL, which then serves the bytes and
            // any Range.
            if (r.Method == "GET") return Content(r, it);
            if (r.Method == "PUT")
            {
                it.Data = r.Body; it.GenSize = -1; it.Modified = DateTime.UtcNow; Touch(it.Parent);
                return Resp.Ok(ItemJson(u, it));
            }
            throw Program.MethodNotAllowed(r);
        }
        if (what == "permissions" && tail.Length == 1)
            return r.Method == "GET" ? Resp.Ok(new JsonObject { ["value"] = new JsonArray(AllPerms(u, it).ToArray()) }) : throw Program.MethodNotAllowed(r);
        if (what == "permissions" && tail.Length == 2) return OnePermission(r, u, it, tail[1]);
        if (what == "invite" && tail.Length == 1) return r.Method == "POST" ? Invite(r, u, it) : throw Program.MethodNotAllowed(r);
        throw new ApiError(400, "invalidRequest", $"Unsupported drive item segment '{string.Join("/", tail)}'.");
    }

    static Resp CreateFolder(Req r, User u, DriveItem parent)
    {
        var body = r.Json();
        var name = Store.Str(body, "name");
        CheckName(name);
        if (Store.Get(body, "folder") == null) throw new ApiError(400, "invalidRequest", "Only folders can be created here: the body needs a \"folder\" facet.");
        var conflict = Store.Str(body, "@microsoft.graph.conflictBehavior") ?? r.Q("@microsoft.graph.conflictBehavior") ?? "fail";
        CheckConflict(conflict);
        var existing = Child(parent, name);
        if (existing != null)
        {
            if (Is(conflict, "fail")) throw new ApiError(409, "nameAlreadyExists", $"An item named '{name}' is already here.");
            if (Is(conflict, "rename")) name = FreeName(parent, name);
            else if (existing.IsFolder) return Resp.Ok(ItemJson(u, existing));   // Graph keeps a folder under "replace", contents and all
            else parent.Children.Remove(existing);
        }
        var f = new DriveItem { Name = name, IsFolder = true, Parent = parent };
        parent.Children.Add(f); Touch(parent);
        return Resp.Created(ItemJson(u, f));
    }

    /// <summary>GET content with an optional inclusive Range; a malformed Range (e.g. "bytes=0--1") is ignored, as HTTP says.</summary>
    static Resp Content(Req r, DriveItem it)
    {
        long size = it.Size;
        var range = r.Header("Range");
        var m = Regex.Match(range ?? "", @"^\s*bytes\s*=\s*(\d*)-(\d*)\s*$");
        if (!m.Success || (m.Groups[1].Value == "" && m.Groups[2].Value == ""))
            return new Resp { Status = 200, ContentType = "application/octet-stream", Body = it.All(), Headers = { ["Accept-Ranges"] = "bytes" } };
        long a, b;
        if (m.Groups[1].Value == "") { long n = long.Parse(m.Groups[2].Value); a = Math.Max(0, size - n); b = size - 1; }
        else { a = long.Parse(m.Groups[1].Value); b = m.Groups[2].Value == "" ? size - 1 : Math.Min(long.Parse(m.Groups[2].Value), size - 1); }
        if (a >= size || b < a)
            return new Resp { Status = 416, ContentType = "application/json", Headers = { ["Content-Range"] = $"bytes */{size}" },
                Body = Resp.GraphError(416, "invalidRange", $"The range {range} cannot be satisfied for a file of {size} bytes.").Body };
        return new Resp
        {
            Status = 206, ContentType = "application/octet-stream", Body = it.Read(a, b - a + 1),
            Headers = { ["Content-Range"] = $"bytes {a}-{b}/{size}", ["Accept-Ranges"] = "bytes" },
        };
    }

    /// <summary>PUT/GET/DELETE on an uploadUrl (no Authorization, like Graph's pre-authenticated URLs).</summary>
    public static Resp UploadSessionRequest(Req r, string id)
    {
        if (!Store.Uploads.TryGetValue(id, out var s) || s.Expires < DateTime.UtcNow)
            throw new ApiError(404, "itemNotFound", "No open upload session has this id.");
        JsonObject Status() => new() { ["expirationDateTime"] = Store.Iso(s.Expires), ["nextExpectedRanges"] = Store.StrArr(new[] { $"{s.Next}-{(s.Total > 0 ? s.Total - 1 : "")}" }) };
        if (r.Method == "GET") return Resp.Ok(Status());
        if (r.Method == "DELETE") { Store.Uploads.Remove(id); return Resp.NoContent(); }
        if (r.Method != "PUT") throw Program.MethodNotAllowed(r);
        var cr = Regex.Match(r.Header("Content-Range") ?? "", @"^\s*bytes\s+(\d+)-(\d+)/(\d+)\s*$");
        if (!cr.Success) throw new ApiError(400, "invalidRequest", "A Content-Range header 'bytes start-end/total' is required.");
        long a = long.Parse(cr.Groups[1].Value), b = long.Parse(cr.Groups[2].Value), total = long.Parse(cr.Groups[3].Value);
        if (b < a || b >= total) throw new ApiError(400, "invalidRequest", $"Invalid Content-Range 'bytes {a}-{b}/{total}'.");
        if (r.Body.LongLength != b - a + 1) throw new ApiError(400, "invalidRequest", $"The body has {r.Body.LongLength} bytes but Content-Range declares {b - a + 1}.");
        if (s.Total < 0) { s.Total = total; s.Buf = new byte[total]; }
        else if (s.Total != total) throw new ApiError(400, "invalidRequest", $"The total size changed from {s.Total} to {total}.");
        if (a > s.Next) throw new ApiError(416, "invalidRange", $"Fragment out of order: expected the range starting at {s.Next}.");
        Array.Copy(r.Body, 0, s.Buf, a, r.Body.LongLength);       // a re-sent earlier fragment just overwrites
        s.Next = Math.Max(s.Next, b + 1);
        if (s.Next < s.Total) return Resp.Json(202, Status());
        Store.Uploads.Remove(id);
        var (status, item) = PutFile(s.User, s.Parent, s.Name, s.Buf, s.Conflict);
        return Resp.Json(status, ItemJson(s.User, item));
    }

    // ---------- permissions ----------
    static JsonObject PermJson(User u, Permission p, DriveItem from)
    {
        var who = new JsonObject { ["email"] = p.Email, ["displayName"] = p.DisplayName ?? p.Email, ["id"] = p.UserId };
        return new JsonObject
        {
            ["id"] = p.Id, ["roles"] = Store.StrArr(p.Roles),
            ["grantedToV2"] = new JsonObject { ["user"] = who },
            ["grantedTo"] = new JsonObject { ["user"] = who.DeepClone() },
            ["inheritedFrom"] = from == null ? null : new JsonObject { ["driveId"] = u.Id, ["driveType"] = "business", ["id"] = from.Id, ["path"] = "/drive/root:" + from.Path },
        };
    }

    /// <summary>The item's own permissions, then those inherited from each ancestor (with inheritedFrom set).</summary>
    static IEnumerable<JsonNode> AllPerms(User u, DriveItem it)
    {
        foreach (var p in it.Perms) yield return PermJson(u, p, null);
        for (var a = it.Parent; a != null; a = a.Parent) foreach (var p in a.Perms) yield return PermJson(u, p, a);
    }

    static List<string> Roles(JsonObject body)
    {
        var roles = Store.Strings(body, "roles").Select(x => x.ToLowerInvariant()).Distinct().ToList();
        if (roles.Count == 0) throw new ApiError(400, "invalidRequest", "At least one role is required.");
        foreach (var x in roles) if (x is not ("read" or "write")) throw new ApiError(400, "invalidRequest", $"Invalid role '{x}': use read or write.");
        return roles;
    }

    static Resp Invite(Req r, User u, DriveItem it)
    {
        var body = r.Json();
        var recipients = Store.Arr(body, "recipients")?.OfType<JsonObject>().Select(o => Store.Str(o, "email")).ToList() ?? new();
        if (recipients.Count == 0 || recipients.Any(string.IsNullOrWhiteSpace)) throw new ApiError(400, "invalidRequest", "recipients with an email are required.");
        var roles = Roles(body);
        var signIn = Store.Bool(body, "requireSignIn") ?? false;
        var result = new JsonArray();
        foreach (var email in recipients)
        {
            var p = it.Perms.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
            if (p == null)
            {
                var who = Store.FindUser(r.Tenant, email);
                p = new Permission { Email = who?.Mail ?? email, DisplayName = who?.DisplayName ?? email, UserId = who?.Id };
                it.Perms.Add(p);
            }
            p.Roles = p.Roles.Union(roles).ToList();
            p.SignInRequired = signIn;
            result.Add(PermJson(u, p, null));
        }
        return Resp.Ok(new JsonObject { ["value"] = result });
    }

    static Resp OnePermission(Req r, User u, DriveItem it, string pid)
    {
        var p = it.Perms.FirstOrDefault(x => x.Id == pid);
        if (p == null)
        {
            for (var a = it.Parent; a != null; a = a.Parent)
                if (a.Perms.Any(x => x.Id == pid))
                    return r.Method == "GET" ? Resp.Ok(PermJson(u, a.Perms.First(x => x.Id == pid), a))
                        : throw new ApiError(403, "accessDenied", "An inherited permission can only be changed on the item it comes from.");
            throw new ApiError(404, "itemNotFound", $"Permission '{pid}' not found.");
        }
        switch (r.Method)
        {
            case "GET": return Resp.Ok(PermJson(u, p, null));
            case "DELETE": it.Perms.Remove(p); return Resp.NoContent();
            case "PATCH": p.Roles = Roles(r.Json()); return Resp.Ok(PermJson(u, p, null));
            default: throw Program.MethodNotAllowed(r);
        }
    }
}
