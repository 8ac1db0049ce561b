// Stand-in for Microsoft 365, for local runs and tests; not part of the product.
// Directory routes of Graph: users (list with paging, get, create), groups, domains; and $select.
using System.Text.Json.Nodes;

namespace M365Stub;

static class Dir
{
    /// <summary>Keeps only the $select-ed properties (plus id and the names in keep); "$select=*" or none keeps all.</summary>
    public static JsonObject Select(Req r, JsonObject o, params string[] keep)
    {
        var sel = r.Q("$select");
        if (string.IsNullOrWhiteSpace(sel) || sel.Trim() == "*") return o;
        var names = sel.Split(',').Select(x => x.Trim()).Concat(keep).Append("id").Append("@odata.etag").ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var k in o.Select(p => p.Key).ToList()) if (!names.Contains(k)) o.Remove(k);
        return o;
    }

    public static JsonObject UserJson(User u)
    {
        var o = new JsonObject
        {
            ["id"] = u.Id, ["displayName"] = u.DisplayName, ["givenName"] = u.GivenName, ["surname"] = u.Surname,
            ["mail"] = u.Mail, ["userPrincipalName"] = u.Upn, ["accountEnabled"] = u.AccountEnabled,
            ["businessPhones"] = new JsonArray(), ["jobTitle"] = null, ["mobilePhone"] = null, ["officeLocation"] = null, ["department"] = null,
        };
        foreach (var p in u.Extra) o[p.Key] = p.Value?.DeepClone();
        return o;
    }

    public static JsonObject GroupJson(Group g) => new()
    {
        ["id"] = g.Id, ["displayName"] = g.DisplayName, ["mail"] = g.Mail, ["description"] = g.Description,
        ["mailEnabled"] = g.Mail != null, ["securityEnabled"] = g.Mail == null, ["mailNickname"] = g.Mail?.Split('@')[0],
    };

    public static Resp Users(Req r)
    {
        if (r.Method == "GET") return Resp.Ok(r.Page(r.Tenant.Users.Select(u => (JsonNode)Select(r, UserJson(u))).ToList(), 100, 999));
        if (r.Method != "POST") throw Program.MethodNotAllowed(r);
        var b = r.Json();
        var upn = Store.Str(b, "userPrincipalName");
        var name = Store.Str(b, "displayName");
        if (string.IsNullOrWhiteSpace(upn) || string.IsNullOrWhiteSpace(name) || upn.Count(ch => ch == '@') != 1)
            throw new ApiError(400, "Request_BadRequest", "A new user needs a displayName and a userPrincipalName with one '@'.");
        var domain = upn.Split('@')[1];
        if (!r.Tenant.Domains.Contains(domain, StringComparer.OrdinalIgnoreCase))
            throw new ApiError(400, "Request_BadRequest", $"'{domain}' is not one of this tenant's domains.");
        if (r.Tenant.Users.Any(x => string.Equals(x.Upn, upn, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(400, "Request_BadRequest", $"A user '{upn}' is already here.");
        // Only displayName and a one-'@' userPrincipalName in a tenant domain are required here;
        // Graph also requires accountEnabled, mailNickname and passwordProfile, while this stub
        // treats passwordProfile as optional and defaults accountEnabled to true.
        var pw = Store.Obj(b, "passwordProfile");
        if (pw != null && string.IsNullOrEmpty(Store.Str(pw, "password")))
            throw new ApiError(400, "Request_BadRequest", "passwordProfile needs a password.");
        var u = Store.NewUser(r.Tenant, null, upn, name);
        u.GivenName = Store.Str(b, "givenName"); u.Surname = Store.Str(b, "surname");
        u.Mail = Store.Str(b, "mail") ?? upn;
        u.AccountEnabled = Store.Bool(b, "accountEnabled") ?? true;
        foreach (var k in new[] { "mailNickname", "mobilePhone", "jobTitle", "department", "officeLocation" })
            if (Store.Str(b, k) != null) u.Extra[k] = Store.Str(b, k);
        return Resp.Created(UserJson(u));
    }

    /// <summary>
    /// Groups can only be listed in this stub, whereas Graph also creates a group by POST.
    /// </summary>
    public static Resp Groups(Req r) => r.Method == "GET"
        ? Resp.Ok(r.Page(r.Tenant.Groups.Select(g => (JsonNode)Select(r, GroupJson(g))).ToList(), 100, 999))
        : throw Program.MethodNotAllowed(r);

    public static Resp Domains(Req r) => r.Method == "GET"
        ? Resp.Ok(new JsonObject
        {
            ["value"] = new JsonArray(r.Tenant.Domains.Select(d => (JsonNode)new JsonObject
            {
                ["id"] = d, ["authenticationType"] = "Managed", ["isDefault"] = string.Equals(d, r.Tenant.DefaultDomain, StringComparison.OrdinalIgnoreCase),
                ["isInitial"] = d == r.Tenant.Domains[0], ["isRoot"] = true, ["isVerified"] = true,
                ["supportedServices"] = Store.StrArr(new[] { "Email", "OfficeCommunicationsOnline" }),
            }).ToArray())
        })
        : throw Program.MethodNotAllowed(r);
}
