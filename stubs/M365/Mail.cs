// Stand-in for Microsoft 365, for local runs and tests; not part of the product.
// Outlook mail routes of Graph: mailFolders / childFolders (list, create), messages (list with
// $top/$skip/$select/$expand=attachments/$filter/$orderby, get, $value MIME, create), attachments.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace M365Stub;

static class Mail
{
    static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static readonly string[] DateFields = { "receivedDateTime", "sentDateTime", "createdDateTime", "lastModifiedDateTime" };
    static readonly Dictionary<string, string> WellKnown = new(StringComparer.OrdinalIgnoreCase)
    {
        ["inbox"] = "Inbox", ["sentitems"] = "Sent Items", ["drafts"] = "Drafts", ["deleteditems"] = "Deleted Items",
        ["archive"] = "Archive", ["junkemail"] = "Junk Email", ["outbox"] = "Outbox",
    };

    static IEnumerable<MailFolder> All(IEnumerable<MailFolder> list) => list.SelectMany(f => new[] { f }.Concat(All(f.Children)));

    static MailFolder Root(User u) => new() { Id = u.MailRootId, DisplayName = "Top of Information Store", Children = u.MailFolders };

    static MailFolder FindFolder(User u, string id)
    {
        if (Is(id, "msgfolderroot") || id == u.MailRootId) return Root(u);
        var f = All(u.MailFolders).FirstOrDefault(x => x.Id == id);
        // Well-known names are resolved here by matching the display name of a top-level folder,
        // and only these seven plus msgfolderroot are known; Graph finds a well-known folder by
        // its role, whatever it is called, and accepts more names.
        if (f == null && WellKnown.TryGetValue(id, out var name)) f = u.MailFolders.FirstOrDefault(x => Is(x.DisplayName, name));
        return f ?? throw new ApiError(404, "ErrorItemNotFound", $"The mail folder '{id}' was not found.");
    }

    static (MailFolder, JsonObject) FindMessage(User u, string id)
    {
        foreach (var f in All(u.MailFolders)) foreach (var m in f.Messages) if (Store.Str(m, "id") == id) return (f, m);
        throw new ApiError(404, "ErrorItemNotFound", $"The message '{id}' was not found.");
    }

    /// <summary>
    /// In this stub, sizeInBytes is the length of the stored JSON text and isHidden is always
    /// false; Graph reports the folder's real storage size and hidden state.
    /// </summary>
    static JsonObject FolderJson(MailFolder f) => new()
    {
        ["id"] = f.Id, ["displayName"] = f.DisplayName, ["parentFolderId"] = f.ParentId,
        ["childFolderCount"] = f.Children.Count,
        ["unreadItemCount"] = f.Messages.Count(m => Store.Bool(m, "isRead") != true),
        ["totalItemCount"] = f.Messages.Count,
        ["sizeInBytes"] = f.Messages.Sum(m => (long)m.ToJsonString().Length),
        ["isHidden"] = false,
    };

    public static Resp Handle(Req r, User u, string[] s)
    {
        if (Is(s[0], "messages"))
        {
            // The mailbox-wide messages collection serves only GET here, so any other method gets
            // 405; in Graph, a POST here creates a draft in Drafts.
            if (s.Length == 1 && r.Method == "GET") return ListMessages(r, All(u.MailFolders).SelectMany(f => f.Messages));
            if (s.Length >= 2) return OneMessage(r, u, FindMessage(u, s[1]).Item2, s[2..]);
            throw Program.MethodNotAllowed(r);
        }
        if (s.Length == 1) return Folders(r, Root(u));
        var f = FindFolder(u, s[1]);
        if (s.Length == 2) return r.Method == "GET" ? Resp.Ok(FolderJson(f)) : throw Program.MethodNotAllowed(r);
        var what = s[2].ToLowerInvariant();
        if (what == "childfolders" && s.Length == 3) return Folders(r, f);
        if (what == "messages" && s.Length == 3)
        {
            if (r.Method == "GET") return ListMessages(r, f.Messages);
            if (r.Method != "POST") throw Program.MethodNotAllowed(r);
            if (f.Id == u.MailRootId) throw new ApiError(400, "ErrorInvalidRequest", "Messages cannot be created in the root folder.");
            var m = MakeMessage(r.Json(), f, seed: false);
            f.Messages.Add(m);
            return Resp.Created(MessageJson(r, m, expand: true, select: false));
        }
        if (what == "messages" && s.Length >= 4)
        {
            var m = f.Messages.FirstOrDefault(x => Store.Str(x, "id") == s[3]) ?? throw new ApiError(404, "ErrorItemNotFound", $"The message '{s[3]}' was not found in this folder.");
            return OneMessage(r, u, m, s[4..]);
        }
        throw new ApiError(400, "BadRequest", $"Unsupported mail segment '{string.Join("/", s)}'.");
    }

    /// <summary>GET children of a folder (paged) or POST {"displayName"} to create one.</summary>
    static Resp Folders(Req r, MailFolder parent)
    {
        if (r.Method == "GET") return Resp.Ok(r.Page(parent.Children.Select(c => (JsonNode)FolderJson(c)).ToList(), 10));
        if (r.Method != "POST") throw Program.MethodNotAllowed(r);
        var name = Store.Str(r.Json(), "displayName")?.Trim();
        if (string.IsNullOrEmpty(name)) throw new ApiError(400, "ErrorInvalidRequest", "displayName is required.");
        if (parent.Children.Any(c => Is(c.DisplayName, name))) throw new ApiError(409, "ErrorFolderExists", $"A folder named '{name}' is already here.");
        var f = new MailFolder { DisplayName = name, ParentId = parent.Id };
        parent.Children.Add(f);
        return Resp.Created(FolderJson(f));
    }

    static Resp OneMessage(Req r, User u, JsonObject m, string[] tail)
    {
        // Only reads are served, so PATCH and DELETE on a message, and POST actions such as send
        // or move, all give 405 here; Graph supports them.
        if (r.Method != "GET") throw Program.MethodNotAllowed(r);
        if (tail.Length == 0) return Resp.Ok(MessageJson(r, m, Expands(r), select: true));
        if (tail.Length == 1 && Is(tail[0], "$value"))
            return new Resp { Status = 200, ContentType = "message/rfc822", Body = Encoding.UTF8.GetBytes(Mime(m)) };
        if (tail.Length == 1 && Is(tail[0], "attachments"))
            return Resp.Ok(new JsonObject { ["value"] = Store.Clone(Store.Arr(m, "attachments") ?? new JsonArray()) });
        throw new ApiError(400, "BadRequest", $"Unsupported message segment '{string.Join("/", tail)}'.");
    }

    static bool Expands(Req r) => (r.Q("$expand") ?? "").Split(',').Any(x => Is(x.Trim(), "attachments"));

    /// <summary>The message as Graph answers it: attachments only with $expand=attachments, fields cut to $select when select is true.</summary>
    static JsonObject MessageJson(Req r, JsonObject m, bool expand, bool select)
    {
        var o = (JsonObject)m.DeepClone();
        var atts = Store.Arr(o, "attachments");
        o["hasAttachments"] = atts != null && atts.Count > 0;
        if (!expand) o.Remove("attachments");
        else o["attachments"] ??= new JsonArray();
        return select ? Dir.Select(r, o, "attachments") : o;
    }

    static Resp ListMessages(Req r, IEnumerable<JsonObject> source)
    {
        var filter = Filter(r.Q("$filter"));
        var list = source.Where(filter).ToList();
        // Only the first $orderby key is used and any further keys are ignored, and only the four
        // date fields and subject are accepted; Graph takes several comma-separated keys and more
        // properties.
        var ob = (r.Q("$orderby") ?? "receivedDateTime desc").Trim().Split(',')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var field = DateFields.FirstOrDefault(d => Is(d, ob[0])) ?? (Is(ob[0], "subject") ? "subject" : throw new ApiError(400, "ErrorInvalidProperty", $"Cannot order by '{ob[0]}'."));
        bool desc = ob.Length > 1 && Is(ob[1], "desc");
        if (ob.Length > 1 && !desc && !Is(ob[1], "asc")) throw new ApiError(400, "BadRequest", $"Invalid $orderby direction '{ob[1]}'.");
        list = (field == "subject" ? list.OrderBy(m => Store.Str(m, "subject") ?? "", StringComparer.OrdinalIgnoreCase) : list.OrderBy(m => Store.DateOf(m, field) ?? DateTime.MinValue)).ToList();
        if (desc) list.Reverse();
        bool expand = Expands(r);
        return Resp.Ok(r.Page(list.Select(m => (JsonNode)MessageJson(r, m, expand, select: true)).ToList(), 10));
    }

    /// <summary>$filter: clauses "field op value" joined by "and"; date fields with ge/gt/le/lt/eq/ne, isRead/hasAttachments eq true|false.</summary>
    static Func<JsonObject, bool> Filter(string f)
    {
        if (string.IsNullOrWhiteSpace(f)) return _ => true;
        var tests = new List<Func<JsonObject, bool>>();
        // Only date comparisons and isRead or hasAttachments equality, joined by and, are
        // understood; or, functions and other properties, which Graph supports, give 400 here.
        foreach (var clause in Regex.Split(f.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase))
        {
            var m = Regex.Match(clause.Trim(), @"^(\w+)\s+(ge|gt|le|lt|eq|ne)\s+'?([^']+?)'?$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ApiError(400, "BadRequest", $"Invalid filter clause '{clause}'.");
            string field = m.Groups[1].Value, op = m.Groups[2].Value.ToLowerInvariant(), val = m.Groups[3].Value;
            var df = DateFields.FirstOrDefault(d => Is(d, field));
            if (df != null)
            {
                if (!Store.TryDate(val, out var when)) throw new ApiError(400, "BadRequest", $"Invalid date '{val}' in filter.");
                tests.Add(msg =>
                {
                    var d = Store.DateOf(msg, df);
                    if (d == null) return false;
                    int c = d.Value.CompareTo(when);
                    return op switch { "ge" => c >= 0, "gt" => c > 0, "le" => c <= 0, "lt" => c < 0, "eq" => c == 0, _ => c != 0 };
                });
            }
            else if ((Is(field, "isRead") || Is(field, "hasAttachments")) && (op is "eq" or "ne") && bool.TryParse(val, out var want))
            {
                tests.Add(msg =>
                {
                    bool v = Is(field, "isRead") ? Store.Bool(msg, "isRead") == true : (Store.Arr(msg, "attachments")?.Count ?? 0) > 0;
                    return (v == want) == (op == "eq");
                });
            }
            else throw new ApiError(400, "BadRequest", $"Filtering on '{field}' with '{op}' is not supported.");
        }
        return msg => tests.All(t => t(msg));
    }

    static JsonNode Recipient(JsonNode n)
    {
        if (n is JsonValue v && v.TryGetValue<string>(out var s)) return new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = s, ["address"] = s } };
        return n?.DeepClone();
    }

    /// <summary>A stored message from a posted (or seeded) one: new id, dates set, attachments given ids and sizes.</summary>
    public static JsonObject MakeMessage(JsonObject src, MailFolder f, bool seed)
    {
        if (src == null) throw new ApiError(400, "ErrorInvalidRequest", "A message must be a JSON object.");
        var now = DateTime.UtcNow;
        var m = (JsonObject)Store.Recase(src, upper: false);
        var props = Store.Arr(m, "singleValueExtendedProperties");
        if (props != null && props.Any(p => p is not JsonObject po || Store.Str(po, "id") == null))
            throw new ApiError(400, "ErrorInvalidRequest", "Each singleValueExtendedProperty needs an id and a value.");
        string Prop(string id) => props?.OfType<JsonObject>().Where(p => Is(Store.Str(p, "id"), id)).Select(p => Store.Str(p, "value")).FirstOrDefault();
        DateTime? D(string v, string what)
        {
            if (v == null) return null;
            return Store.TryDate(v, out var d) ? d : throw new ApiError(400, "ErrorInvalidRequest", $"Invalid date '{v}' for {what}.");
        }
        var received = D(Store.Str(m, "receivedDateTime"), "receivedDateTime") ?? D(Prop("SystemTime 0x0E06"), "SystemTime 0x0E06") ?? now;
        var sent = D(Store.Str(m, "sentDateTime"), "sentDateTime") ?? D(Prop("SystemTime 0x0039"), "SystemTime 0x0039") ?? received;
        var created = seed ? D(Store.Str(m, "createdDateTime"), "createdDateTime") ?? received : now;

        var o = new JsonObject { ["id"] = Store.NewId() };
        foreach (var k in new[] { "id", "@odata.etag", "@odata.context", "parentFolderId", "changeKey", "hasAttachments", "createdDateTime", "lastModifiedDateTime", "receivedDateTime", "sentDateTime" })
            m.Remove(k);
        o["createdDateTime"] = Store.Iso(created); o["lastModifiedDateTime"] = Store.Iso(created);
        o["receivedDateTime"] = Store.Iso(received); o["sentDateTime"] = Store.Iso(sent);
        foreach (var p in m.ToList()) { m.Remove(p.Key); o[p.Key] = p.Value; }

        var body = Store.Get(o, "body");
        if (body is JsonValue bv && bv.TryGetValue<string>(out var text)) o["body"] = new JsonObject { ["contentType"] = "text", ["content"] = text };
        else if (body is not JsonObject) o["body"] = new JsonObject { ["contentType"] = "text", ["content"] = "" };
        o["from"] = Recipient(Store.Get(o, "from") ?? Store.Get(o, "sender"));
        o["sender"] = Recipient(Store.Get(o, "sender") ?? Store.Get(o, "from"));
        foreach (var k in new[] { "toRecipients", "ccRecipients", "bccRecipients", "replyTo" })
            o[k] = new JsonArray((Store.Arr(o, k) ?? new JsonArray()).Select(Recipient).ToArray());
        o["subject"] ??= "";
        o["bodyPreview"] = Preview(Store.Str(Store.Obj(o, "body"), "content"));
        o["importance"] ??= "normal";
        o["isRead"] ??= false;
        var flags = Prop("Integer 0x0E07");
        o["isDraft"] = !seed && !(flags != null && int.TryParse(flags, out var fl) && (fl & 8) == 0);
        o["flag"] ??= new JsonObject { ["flagStatus"] = "notFlagged" };
        o["internetMessageId"] ??= $"<{Guid.NewGuid():N}@m365.stand-in>";
        o["parentFolderId"] = f.Id;

        var atts = new JsonArray();
        foreach (var a in Store.Arr(o, "attachments") ?? new JsonArray())
        {
            if (a is not JsonObject ao) throw new ApiError(400, "ErrorInvalidRequest", "An attachment must be an object.");
            var name = Store.Str(ao, "name");
            if (string.IsNullOrEmpty(name)) throw new ApiError(400, "ErrorInvalidRequest", "An attachment needs a name.");
            byte[] bytes = Store.Str(ao, "contentText") is string ct && Store.Str(ao, "contentBytes") == null ? Encoding.UTF8.GetBytes(ct)
                : Store.B64(Store.Str(ao, "contentBytes") ?? throw new ApiError(400, "ErrorInvalidRequest", $"Attachment '{name}' has no contentBytes."), $"contentBytes of '{name}'");
            atts.Add(new JsonObject
            {
                ["@odata.type"] = Store.Str(ao, "@odata.type") ?? "#microsoft.graph.fileAttachment",
                ["id"] = Store.NewId(), ["name"] = name,
                ["contentType"] = Store.Str(ao, "contentType") ?? (name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? "text/plain" : "application/octet-stream"),
                ["size"] = bytes.Length, ["isInline"] = Store.Bool(ao, "isInline") ?? false,
                ["lastModifiedDateTime"] = Store.Iso(created), ["contentBytes"] = Convert.ToBase64String(bytes),
            });
        }
        o["attachments"] = atts;
        if (props != null) o["singleValueExtendedProperties"] = new JsonArray(props.OfType<JsonObject>()
            .Select(p => (JsonNode)new JsonObject { ["id"] = Store.Str(p, "id"), ["value"] = Store.Str(p, "value") }).ToArray());
        return o;
    }

    static string Preview(string content)
    {
        var t = Regex.Replace(content ?? "", "<[^>]*>", " ");
        t = Regex.Replace(System.Net.WebUtility.HtmlDecode(t), @"\s+", " ").Trim();
        return t.Length > 255 ? t[..255] : t;
    }

    // ---------- $value ----------
    static string Addr(JsonNode r)
    {
        var e = Store.Obj(r as JsonObject, "emailAddress");
        var name = Store.Str(e, "name"); var addr = Store.Str(e, "address");
        return string.IsNullOrEmpty(name) || name == addr ? $"<{addr}>" : $"{Header(name)} <{addr}>";
    }

    static string Header(string s) => s.All(c => c >= 32 && c < 127) ? (s.IndexOfAny("\",;<>@()".ToCharArray()) >= 0 ? $"\"{s.Replace("\"", "'")}\"" : s)
        : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";

    static string Wrap(string b64) => string.Join("\r\n", Enumerable.Range(0, (b64.Length + 75) / 76).Select(i => b64.Substring(i * 76, Math.Min(76, b64.Length - i * 76))));

    /// <summary>An RFC 822 rendering of the stored message.</summary>
    static string Mime(JsonObject m)
    {
        var sb = new StringBuilder();
        void H(string k, string v) { if (!string.IsNullOrEmpty(v)) sb.Append(k).Append(": ").Append(v).Append("\r\n"); }
        string List(string k) => string.Join(", ", (Store.Arr(m, k) ?? new JsonArray()).Select(Addr));
        H("From", Store.Get(m, "from") is JsonObject f ? Addr(f) : null);
        H("To", List("toRecipients")); H("Cc", List("ccRecipients")); H("Bcc", List("bccRecipients"));
        H("Subject", Header(Store.Str(m, "subject") ?? ""));
        H("Date", (Store.DateOf(m, "sentDateTime") ?? DateTime.UtcNow).ToString("r"));
        H("Message-ID", Store.Str(m, "internetMessageId"));
        H("MIME-Version", "1.0");
        var body = Store.Obj(m, "body");
        var type = Is(Store.Str(body, "contentType"), "html") ? "text/html" : "text/plain";
        var text = Convert.ToBase64String(Encoding.UTF8.GetBytes(Store.Str(body, "content") ?? ""));
        var atts = Store.Arr(m, "attachments")?.OfType<JsonObject>().ToList() ?? new();
        var boundary = "----=_Part_" + Store.Str(m, "id");
        if (atts.Count > 0) { H("Content-Type", $"multipart/mixed; boundary=\"{boundary}\""); sb.Append("\r\n--").Append(boundary).Append("\r\n"); }
        H("Content-Type", $"{type}; charset=utf-8"); H("Content-Transfer-Encoding", "base64");
        sb.Append("\r\n").Append(Wrap(text)).Append("\r\n");
        foreach (var a in atts)
        {
            sb.Append("\r\n--").Append(boundary).Append("\r\n");
            var n = Header(Store.Str(a, "name"));
            H("Content-Type", $"{Store.Str(a, "contentType")}; name=\"{n.Trim('"')}\"");
            H("Content-Disposition", $"attachment; filename=\"{n.Trim('"')}\"");
            H("Content-Transfer-Encoding", "base64");
            sb.Append("\r\n").Append(Wrap(Store.Str(a, "contentBytes") ?? "")).Append("\r\n");
        }
        if (atts.Count > 0) sb.Append("\r\n--").Append(boundary).Append("--\r\n");
        return sb.ToString();
    }
}
