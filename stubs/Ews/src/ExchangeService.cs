// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), for local runs and tests;
// not the real library. ExchangeService, credentials, impersonation, the exceptions, and the one
// transport: every operation is a JSON POST to ExchangeService.Url, served by stubs/M365/Ews.cs.

using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Connection to the EWS endpoint: Url, the OAuth token and the impersonated mailbox are read
    /// afresh by every request, so changing them affects the next call.
    /// </summary>
    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        /// <summary>
        /// The version is only stored, and no request carries it; the real library sends it as the
        /// RequestServerVersion header of every SOAP call.
        /// </summary>
        internal ExchangeVersion RequestedServerVersion { get; }
        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        /// <summary>One page of the direct child folders of parentFolderId (FindFolder).</summary>
        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            JsonElement answer = FindPage("FindFolder", parentFolderId, view);

            var folders = new Collection<Folder>();
            foreach (JsonElement entry in EwsWire.Array(answer, "Folders"))
            {
                string id = EwsWire.Str(entry, "Id");
                // A folder gets only Id, DisplayName and FolderClass, whatever the view asks for;
                // the real library fills in the properties of the view's property set.
                folders.Add(new Folder(this)
                {
                    Id = string.IsNullOrEmpty(id) ? null : new FolderId(id),
                    DisplayName = EwsWire.Str(entry, "DisplayName"),
                    FolderClass = EwsWire.Str(entry, "FolderClass")
                });
            }
            return new FindFoldersResults(folders, EwsWire.Bool(answer, "MoreAvailable"), EwsWire.Int(answer, "NextPageOffset"));
        }

        /// <summary>
        /// One page of the items of parentFolderId (FindItem): Appointment or Task instances
        /// carrying Id and Subject, a plain Item for any other kind.
        /// </summary>
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ViewBase view)
        {
            JsonElement answer = FindPage("FindItem", parentFolderId, view);

            var items = new Collection<Item>();
            foreach (JsonElement entry in EwsWire.Array(answer, "Items"))
            {
                Item item;
                // Only appointments and tasks get their own class, and only Id and Subject are
                // read; the real library returns the matching class, such as EmailMessage or
                // Contact, with the view's properties loaded.
                switch (EwsWire.Str(entry, "ItemType"))
                {
                    case Appointment.WireType: item = new Appointment(this); break;
                    case Task.WireType: item = new Task(this); break;
                    default: item = new Item(this); break;
                }
                string id = EwsWire.Str(entry, "Id");
                item.Id = string.IsNullOrEmpty(id) ? null : new ItemId(id);
                item.Subject = EwsWire.Str(entry, "Subject");
                items.Add(item);
            }
            return new FindItemsResults<Item>(items, EwsWire.Bool(answer, "MoreAvailable"), EwsWire.Int(answer, "NextPageOffset"));
        }

        private JsonElement FindPage(string operation, FolderId parentFolderId, ViewBase view)
        {
            if (parentFolderId == null)
                throw new ArgumentNullException(nameof(parentFolderId));
            if (view == null)
                throw new ArgumentNullException(nameof(view));
            // Only the view's Offset and PageSize are sent, and its property set is ignored,
            // unlike the real library, which sends it.
            return EwsWire.Send(this, new JsonObject
            {
                ["Operation"] = operation,
                ["ParentFolderId"] = parentFolderId.ToWire(),
                ["Offset"] = view.Offset,
                ["PageSize"] = view.PageSize
            });
        }
    }

    /// <summary>Base of the credential kinds; only OAuthCredentials exists here.</summary>
    public abstract class ExchangeCredentials
    {
        internal ExchangeCredentials()
        {
        }
    }

    /// <summary>An access token, sent as "Authorization: Bearer {token}".</summary>
    public sealed class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token)
        {
            Token = token ?? throw new ArgumentNullException(nameof(token));
        }

        internal string Token { get; }
    }

    /// <summary>The mailbox every request acts as, sent as the X-Impersonated-User header.</summary>
    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            // IdType is kept but never sent; only Id goes out, as a plain header, where the real
            // library sends an ExchangeImpersonation SOAP header that names the id by its type.
            IdType = idType;
            Id = id;
        }

        internal ConnectingIdType IdType { get; }
        internal string Id { get; }
    }

    /// <summary>A mailbox named by its SMTP address.</summary>
    public sealed class Mailbox
    {
        public Mailbox(string smtpAddress)
        {
            Address = smtpAddress;
        }

        internal string Address { get; }
    }

    /// <summary>An error reported by the server or met on the way to it.</summary>
    public class ServiceRemoteException : Exception
    {
        public ServiceRemoteException(string message) : base(message)
        {
        }

        public ServiceRemoteException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A non-2xx answer; Message is "{Code}: {Message}" from the error body.</summary>
    public class ServiceResponseException : ServiceRemoteException
    {
        /// <summary>
        /// Built from a message alone, so the error code exists only inside Message; the real class
        /// is built from the server's response and exposes the code as ErrorCode.
        /// </summary>
        public ServiceResponseException(string message) : base(message)
        {
        }
    }

    /// <summary>The server answered 503 / ErrorServerBusy; BackOffMilliseconds is its hint (0 if none).</summary>
    public class ServerBusyException : ServiceResponseException
    {
        public ServerBusyException(string message, int backOffMilliseconds) : base(message)
        {
            BackOffMilliseconds = backOffMilliseconds;
        }

        public int BackOffMilliseconds { get; }
    }

    /// <summary>The request did not get an answer (connection refused, timeout, ...).</summary>
    public class ServiceRequestException : ServiceRemoteException
    {
        public ServiceRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The transport and the JSON reading helpers shared by every operation.</summary>
    internal static class EwsWire
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>POSTs one operation and returns the answer's JSON object, or throws.</summary>
        internal static JsonElement Send(ExchangeService service, JsonObject operation)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            // Unlike the real library, which throws ServiceLocalException for an unset Url, this
            // stub throws InvalidOperationException.
            if (service.Url == null)
                throw new InvalidOperationException("ExchangeService.Url is not set.");

            using (var request = new HttpRequestMessage(HttpMethod.Post, service.Url))
            {
                request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(operation.ToJsonString()));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                if (service.Credentials is OAuthCredentials oauth)
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + oauth.Token);
                string impersonated = service.ImpersonatedUserId?.Id;
                if (!string.IsNullOrEmpty(impersonated))
                    request.Headers.TryAddWithoutValidation("X-Impersonated-User", impersonated);

                int status;
                string text, reason;
                try
                {
                    using (HttpResponseMessage response = Http.Send(request, HttpCompletionOption.ResponseContentRead))
                    using (var reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8))
                    {
                        status = (int)response.StatusCode;
                        reason = response.ReasonPhrase;
                        text = reader.ReadToEnd();
                    }
                }
                catch (HttpRequestException ex)
                {
                    throw new ServiceRequestException("The EWS call did not go through: " + ex.Message, ex);
                }
                catch (OperationCanceledException ex)
                {
                    throw new ServiceRequestException("The EWS call got no answer in time.", ex);
                }

                JsonElement? body = ParseObject(text);
                if (status >= 200 && status <= 299)
                {
                    if (body == null)
                        throw new ServiceResponseException("ErrorInvalidResponse: the answer to " + operation["Operation"] + " is not a JSON object.");
                    return body.Value;
                }

                JsonElement error = body.HasValue ? Object(body.Value, "Error") : default;
                string code = Str(error, "Code") ?? ("HTTP" + status);
                string message = Str(error, "Message") ?? (string.IsNullOrWhiteSpace(text) ? reason : Shorten(text));
                if (status == 503 || code == "ErrorServerBusy")
                    throw new ServerBusyException(code + ": " + message, Int(error, "BackOffMilliseconds") ?? 0);
                throw new ServiceResponseException(code + ": " + message);
            }
        }

        private static JsonElement? ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(text))
                    return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : (JsonElement?)null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string Shorten(string text)
        {
            text = text.Trim();
            return text.Length <= 500 ? text : text.Substring(0, 500);
        }

        // ---- reading: absent, null or mistyped values read as "not set" ----

        internal static bool TryGet(JsonElement obj, string name, JsonValueKind kind, out JsonElement value)
        {
            value = default;
            return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out value) && value.ValueKind == kind;
        }

        internal static string Str(JsonElement obj, string name) => TryGet(obj, name, JsonValueKind.String, out JsonElement v) ? v.GetString() : null;

        internal static bool Bool(JsonElement obj, string name) => TryGet(obj, name, JsonValueKind.True, out _);

        internal static int? Int(JsonElement obj, string name) =>
            TryGet(obj, name, JsonValueKind.Number, out JsonElement v) && v.TryGetInt32(out int i) ? i : (int?)null;

        internal static double Double(JsonElement obj, string name) => TryGet(obj, name, JsonValueKind.Number, out JsonElement v) ? v.GetDouble() : 0;

        internal static DateTime? Date(JsonElement obj, string name)
        {
            string s = Str(obj, name);
            return s != null && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d)
                ? d : (DateTime?)null;
        }

        internal static T Enum<T>(JsonElement obj, string name, T fallback) where T : struct, System.Enum
        {
            string s = Str(obj, name);
            return s != null && System.Enum.TryParse(s, false, out T value) && System.Enum.IsDefined(value) ? value : fallback;
        }

        internal static JsonElement Object(JsonElement obj, string name) => TryGet(obj, name, JsonValueKind.Object, out JsonElement v) ? v : default;

        internal static JsonElement[] Array(JsonElement obj, string name) =>
            TryGet(obj, name, JsonValueKind.Array, out JsonElement v) ? v.EnumerateArray().ToArray() : new JsonElement[0];

        internal static StringList Strings(JsonElement obj, string name)
        {
            if (!TryGet(obj, name, JsonValueKind.Array, out JsonElement v))
                return null;
            var list = new StringList();
            foreach (JsonElement e in v.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String)
                    list.Add(e.GetString());
            return list;
        }

        // ---- writing: null means "not set" and is left out ----

        internal static string Date(DateTime value) => value.ToString("o", CultureInfo.InvariantCulture);

        internal static JsonArray Strings(StringList list)
        {
            if (list == null || list.Count == 0)
                return null;
            var array = new JsonArray();
            foreach (string s in list)
                array.Add(s);
            return array;
        }

        internal static void Put(JsonObject obj, string name, JsonNode value)
        {
            if (value != null)
                obj[name] = value;
        }
    }
}
