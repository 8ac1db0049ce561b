// Stand-in for Microsoft 365, for local runs and tests; not part of the product.
// Entry point, request/response plumbing, the token endpoint, the connectivity probe, /state,
// and the dispatcher that sends Graph paths (/v1.0, /beta) and EWS (/EWS/Exchange.asmx) to their handlers.
// Start: dotnet run --project stubs/M365 -- <seed.json> [--urls http://127.0.0.1:5080] [--verbose]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace M365Stub;

/// <summary>One request, read in full before the store is locked.</summary>
class Req
{
    public HttpContext Ctx;
    public string Method, RawPath, Base, Ver = "v1.0";
    public string[] Segs;
    public List<KeyValuePair<string, string>> Query = new();
    public byte[] Body;
    public Tenant Tenant;
    public bool IsEws;

    public static async Task<Req> Read(HttpContext ctx)
    {
        var raw = ctx.Features.Get<IHttpRequestFeature>()?.RawTarget ?? ctx.Request.Path.Value;
        int q = raw.IndexOf('?');
        var r = new Req { Ctx = ctx, Method = ctx.Request.Method.ToUpperInvariant(), RawPath = q < 0 ? raw : raw[..q], Base = $"{ctx.Request.Scheme}://{ctx.Request.Host}" };
        if (r.RawPath.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(r.RawPath, UriKind.Absolute, out var abs)) r.RawPath = abs.AbsolutePath;
        r.Segs = r.RawPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (q >= 0) r.Query = ParsePairs(raw[(q + 1)..], plusIsSpace: false);
        using var ms = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(ms);
        r.Body = ms.ToArray();
        return r;
    }

    public static List<KeyValuePair<string, string>> ParsePairs(string s, bool plusIsSpace) => s.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p =>
    {
        int e = p.IndexOf('=');
        string Dec(string x) => Uri.UnescapeDataString(plusIsSpace ? x.Replace('+', ' ') : x);
        return new KeyValuePair<string, string>(Dec(e < 0 ? p : p[..e]), e < 0 ? "" : Dec(p[(e + 1)..]));
    }).ToList();

    public string Q(string key) => Query.LastOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
    public string Header(string name) => Ctx.Request.Headers[name].ToString();

    public int Int(string key, int def)
    {
        var v = Q(key);
        if (v == null) return def;
        if (!int.TryParse(v, out var n) || n < 0) throw new ApiError(400, "BadRequest", $"Invalid value '{v}' for query option {key}.");
        return n;
    }

    public JsonObject Json()
    {
        try
        {
            if (Body.Length > 0 && JsonNode.Parse(Body) is JsonObject o) return o;
        }
        catch (JsonException) { }
        throw new ApiError(400, IsEws ? "ErrorInvalidRequest" : "BadRequest", "The request body must be a JSON object.");
    }

    /// <summary>Absolute link to this same path and query, with $skip moved on (and $top kept).</summary>
    public string NextLink(int skip, int top)
    {
        static string Esc(string v) => Uri.EscapeDataString(v).Replace("%24", "$").Replace("%2C", ",").Replace("%3A", ":").Replace("%2A", "*").Replace("%40", "@");
        var pairs = Query.Where(p => !new[] { "$skip", "$skiptoken", "$top" }.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToList();
        pairs.Insert(0, new("$top", top.ToString()));
        pairs.Add(new("$skip", skip.ToString()));
        return Base + RawPath + "?" + string.Join("&", pairs.Select(p => Esc(p.Key) + "=" + Esc(p.Value)));
    }

    /// <summary>Graph collection page: value[] and, when more remain, an absolute @odata.nextLink.</summary>
    public JsonObject Page(IList<JsonNode> all, int defTop, int maxTop = 1000)
    {
        int top = Int("$top", defTop);
        if (top == 0) top = defTop;
        top = Math.Min(top, maxTop);
        // $skiptoken is read here as a plain number offset, while Graph's $skiptoken is an opaque
        // value that is passed back unchanged.
        int skip = Q("$skip") != null ? Int("$skip", 0) : Int("$skiptoken", 0);
        var o = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(n => n.DeepClone()).ToArray()) };
        if (skip + top < all.Count) o["@odata.nextLink"] = NextLink(skip + top, top);
        return o;
    }
}

class Resp
{
    public int Status = 200;
    public string ContentType;
    public byte[] Body = Array.Empty<byte>();
    public Dictionary<string, string> Headers = new();

    public static Resp Json(int status, JsonNode node, bool pretty = false) => new()
    { Status = status, ContentType = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(node.ToJsonString(pretty ? Store.Pretty : Store.Out)) };
    public static Resp Ok(JsonNode node) => Json(200, node);
    public static Resp Created(JsonNode node) => Json(201, node);
    public static Resp NoContent() => new() { Status = 204 };
    public static Resp GraphError(int status, string code, string message) => Json(status, new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = code, ["message"] = message,
            ["innerError"] = new JsonObject { ["date"] = Store.Iso(DateTime.UtcNow), ["request-id"] = Guid.NewGuid().ToString() },
        }
    });

    public async Task Write(HttpContext ctx)
    {
        ctx.Response.StatusCode = Status;
        foreach (var h in Headers) ctx.Response.Headers[h.Key] = h.Value;
        if (Status == 204) return;
        if (ContentType != null) ctx.Response.ContentType = ContentType;
        ctx.Response.ContentLength = Body.Length;
        await ctx.Response.Body.WriteAsync(Body);
    }
}

static class Program
{
    static bool verbose;

    public static int Main(string[] args)
    {
        string seed = null, urls = "http://127.0.0.1:5080";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--urls" && i + 1 < args.Length) urls = args[++i];
            else if (args[i].StartsWith("--urls=")) urls = args[i][7..];
            else if (args[i] == "--verbose") verbose = true;
            else if (!args[i].StartsWith("--") && seed == null) seed = args[i];
        }
        if (seed == null) { Console.Error.WriteLine("usage: M365 <seed.json> [--urls http://127.0.0.1:5080] [--verbose]"); return 2; }
        var listen = new List<Uri>();
        foreach (var u in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || uri.Scheme != "http") { Console.Error.WriteLine($"refused url '{u}': only http://127.0.0.1:PORT (loopback) is served"); return 2; }
            bool loop = uri.IsLoopback && (uri.Host == "localhost" || IPAddress.TryParse(uri.Host.Trim('[', ']'), out _));
            if (!loop) { Console.Error.WriteLine($"refused url '{u}': not a loopback address"); return 2; }
            listen.Add(uri);
        }
        if (!File.Exists(seed) && File.Exists(Path.Combine(AppContext.BaseDirectory, seed))) seed = Path.Combine(AppContext.BaseDirectory, seed);
        try { Store.LoadSeed(seed); }
        catch (Exception e) { Console.Error.WriteLine($"cannot load seed '{seed}': {e.Message}"); return 2; }

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = 512L * 1024 * 1024;
            foreach (var uri in listen)
            {
                if (uri.Host == "localhost") k.Listen(IPAddress.Loopback, uri.Port);
                else k.Listen(IPAddress.Parse(uri.Host.Trim('[', ']')), uri.Port);
            }
        });
        var app = builder.Build();
        app.Run(Handle);
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var addrs = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses;
            Console.WriteLine($"M365 stand-in: {Store.Tenants.Count} tenant(s), {Store.Tenants.Sum(t => t.Users.Count)} user(s); listening on {string.Join(", ", addrs ?? new List<string>())}");
        });
        app.Run();
        return 0;
    }

    static async Task Handle(HttpContext ctx)
    {
        var r = await Req.Read(ctx);
        Resp resp;
        try { lock (Store.Lock) resp = Route(r); }
        catch (ApiError e) { resp = r.IsEws ? Ews.Error(e.Status, e.Code, e.Message) : Resp.GraphError(e.Status, e.Code, e.Message); }
        catch (Exception e) { resp = r.IsEws ? Ews.Error(500, "ErrorInternalServerError", e.Message) : Resp.GraphError(500, "generalException", e.Message); }
        if (verbose) Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {r.Method} {r.RawPath}{ctx.Request.QueryString} -> {resp.Status}");
        await resp.Write(ctx);
    }

    static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    static Resp Route(Req r)
    {
        var s = r.Segs;
        if (s.Length == 1 && Is(s[0], "generate_204") && r.Method == "GET") return Resp.NoContent();
        if (s.Length == 1 && Is(s[0], "state") && r.Method == "GET") return Resp.Json(200, Store.State(), pretty: true);
        if (s.Length == 4 && Is(s[1], "oauth2") && Is(s[2], "v2.0") && Is(s[3], "token")) return Token(r, s[0]);
        if (s.Length == 2 && Is(s[0], "_upload")) return Drive.UploadSessionRequest(r, s[1]);
        if (s.Length == 2 && Is(s[0], "EWS") && Is(s[1], "Exchange.asmx")) { r.IsEws = true; return Ews.Handle(r); }
        if (s.Length >= 1 && (Is(s[0], "v1.0") || Is(s[0], "beta")))
        {
            r.Ver = s[0];
            r.Tenant = Store.TenantFromAuth(r.Header("Authorization"))
                ?? throw new ApiError(401, "InvalidAuthenticationToken", string.IsNullOrEmpty(r.Header("Authorization"))
                    ? "No bearer token was sent." : "This bearer token was not handed out here, or it has run out.");
            return Graph(r, s[1..]);
        }
        throw new ApiError(404, "UnknownError", $"No such endpoint: {r.Method} {r.RawPath}");
    }

    static Resp Graph(Req r, string[] s)
    {
        var colon = Drive.TryColonPath(r);
        if (colon != null) return colon;
        if (s.Length == 0) throw new ApiError(404, "BadRequest", "Invalid request: no resource.");
        if (Is(s[0], "users"))
        {
            if (s.Length == 1) return Dir.Users(r);
            var u = Store.FindUser(r.Tenant, s[1]) ?? throw new ApiError(404, "ResourceNotFound", $"User '{s[1]}' not found in the tenant.");
            if (s.Length == 2) return r.Method == "GET" ? Resp.Ok(Dir.Select(r, Dir.UserJson(u))) : throw MethodNotAllowed(r);
            var area = s[2].ToLowerInvariant();
            if (area == "drive") return Drive.Handle(r, u, s[3..]);
            if (area is "mailfolders" or "messages") return Mail.Handle(r, u, s[2..]);
            if (area is "contactfolders" or "contacts") return Contacts.Handle(r, u, s[2..]);
        }
        else if (Is(s[0], "drives") && s.Length >= 2)
        {
            var u = Store.FindUser(r.Tenant, s[1]) ?? throw new ApiError(404, "itemNotFound", $"Drive '{s[1]}' not found.");
            return Drive.Handle(r, u, s[2..]);
        }
        else if (Is(s[0], "groups") && s.Length == 1) return Dir.Groups(r);
        else if (Is(s[0], "domains") && s.Length == 1) return Dir.Domains(r);
        throw new ApiError(400, "BadRequest", $"Nothing is served at '{string.Join("/", s)}'.");
    }

    public static ApiError MethodNotAllowed(Req r) => new(405, "Request_BadRequest", $"The HTTP method '{r.Method}' is not allowed on {r.RawPath}.");

    // ---------- POST /{tenant}/oauth2/v2.0/token ----------
    static Resp Token(Req r, string tenantKey)
    {
        static Resp Fail(int status, string error, string desc, int code) => Resp.Json(status, new JsonObject
        {
            ["error"] = error, ["error_description"] = desc, ["error_codes"] = new JsonArray(code),
            ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ"), ["trace_id"] = Guid.NewGuid().ToString(), ["correlation_id"] = Guid.NewGuid().ToString(),
        });
        if (r.Method != "POST") return Fail(400, "invalid_request", "AADSTS900561: Tokens are only given out for a POST.", 900561);
        var form = Req.ParsePairs(Encoding.UTF8.GetString(r.Body), plusIsSpace: true);
        string F(string k) => form.LastOrDefault(p => p.Key == k).Value;
        var t = Store.TenantByKey(tenantKey);
        if (t == null) return Fail(400, "invalid_request", $"AADSTS90002: No tenant here is called '{tenantKey}'.", 90002);
        // Only the client_credentials grant with a client_secret is accepted; the Microsoft
        // identity platform also handles other grants and certificate credentials sent as
        // client_assertion, which get an error here.
        if (F("grant_type") != "client_credentials") return Fail(400, "unsupported_grant_type", "AADSTS70003: Only client_credentials is handled here.", 70003);
        if (string.IsNullOrEmpty(F("client_id"))) return Fail(400, "invalid_request", "AADSTS900144: client_id is missing from the form.", 900144);
        if (F("client_id") != t.ClientId)
            return Fail(401, "invalid_client", $"AADSTS700016: Tenant '{t.Id}' has no app '{F("client_id")}'.", 700016);
        if (F("client_secret") != t.ClientSecret)
            return Fail(401, "invalid_client", $"AADSTS7000215: Wrong secret for app '{t.ClientId}'.", 7000215);
        var scope = F("scope");
        // Only the /.default ending is checked, and the resource before it is not compared with
        // anything; the identity platform rejects a resource it does not know.
        if (string.IsNullOrEmpty(scope) || !scope.EndsWith("/.default"))
            return Fail(400, "invalid_scope", $"AADSTS1002012: Scope '{scope}' must end in /.default.", 1002012);
        // The token is a random opaque string, not a signed JWT as the identity platform issues,
        // so it carries no claims that a client could read.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        foreach (var old in Store.Tokens.Where(x => x.Value.Expires < DateTime.UtcNow).Select(x => x.Key).ToList()) Store.Tokens.Remove(old);
        Store.Tokens[token] = (t, scope, DateTime.UtcNow.AddSeconds(3599));
        return Resp.Ok(new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = token });
    }
}
