/*
 * Talks to the Devin v3 HTTP API for one existing session. It reads the session's status, pages
 * through its messages, posts new messages and uploads files as attachments. DevinClient builds
 * every URL from the trimmed token, organization and session IDs. Requests go through a shared
 * helper that adds the bearer token and turns failure codes into German UserMessageException
 * texts. The data-contract classes mirror the JSON replies by their DataMember names. To attach
 * files, call Upload for each one and pass the returned URLs to Send. GetMessages is called again
 * with the cursor it returned to fetch only newer messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace ModMenuManager.Core
{
    /// <summary>One message of a Devin session, in plain language.</summary>
    [DataContract]
    public sealed class DevinMessage
    {
        /// <summary>
        /// Properties map to the API's snake_case JSON keys through the DataMember names, not the
        /// property names.
        /// </summary>
        [DataMember(Name = "created_at")] public long CreatedAt { get; set; }
        [DataMember(Name = "event_id")] public string EventId { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
        /// <summary>"devin" for Devin’s own words.</summary>
        [DataMember(Name = "source")] public string Source { get; set; }
        /// <summary>
        /// The comparison is exact and case-sensitive, so a null or any other source gives false.
        /// </summary>
        public bool FromDevin => Source == "devin";
    }

    [DataContract]
    internal sealed class DevinMessagePage
    {
        /// <summary>
        /// Items may be absent from a reply; GetMessages then adds nothing for that page.
        /// </summary>
        [DataMember(Name = "items")] public List<DevinMessage> Items { get; set; }
        [DataMember(Name = "end_cursor")] public string EndCursor { get; set; }
        /// <summary>
        /// HasNextPage alone does not continue paging; GetMessages also needs a non-empty
        /// EndCursor.
        /// </summary>
        [DataMember(Name = "has_next_page")] public bool HasNextPage { get; set; }
    }

    [DataContract]
    public sealed class DevinSessionInfo
    {
        [DataMember(Name = "status")] public string Status { get; set; }             // e.g. running | exit | error | suspended | resuming
        [DataMember(Name = "status_detail")] public string StatusDetail { get; set; } // e.g. working | waiting_for_user | waiting_for_approval | finished
        [DataMember(Name = "title")] public string Title { get; set; }

        /// <summary>
        /// Maps the two API fields to a short German status line. Status is checked before
        /// StatusDetail, so a suspended or ended session shows that state whatever its detail says.
        /// For example, running with working gives "arbeitet …", running with an unlisted detail
        /// gives "aktiv", and a null Status with no matching detail gives "startet …".
        /// </summary>
        public string GermanStatus
        {
            get
            {
                if (Status == "suspended") return "schläft – wacht beim Senden auf";
                if (Status == "resuming") return "wacht gerade auf …";
                if (Status == "exit" || Status == "error") return "Sitzung beendet";
                if (StatusDetail == "waiting_for_approval") return "wartet auf deine Bestätigung auf devin.ai";
                if (StatusDetail == "working") return "arbeitet …";
                if (StatusDetail == "waiting_for_user" || StatusDetail == "finished") return "wartet auf dich";
                return Status == "running" ? "aktiv" : "startet …";
            }
        }
    }

    /// <summary>Answer of POST /attachments; "url" is the address to give to a session.</summary>
    [DataContract]
    public sealed class DevinUpload
    {
        /// <summary>
        /// Upload reads only Url from this reply.
        /// </summary>
        [DataMember(Name = "attachment_id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "url")] public string Url { get; set; }
    }

    /// <summary>Client for one existing session of Devin's v3 API.</summary>
    public sealed class DevinClient
    {
        /// <summary>
        /// Read on each use, so the environment variable can point the client at another host. A
        /// trailing slash is trimmed before the fixed path is added, so "host" and "host/" give the
        /// same base.
        /// </summary>
        private static string Base { get { return (Environment.GetEnvironmentVariable("PHANTOM_DEVIN_URL") ?? "https://api.devin.ai").TrimEnd('/') + "/v3/organizations/"; } }
        /// <summary>
        /// Shared by all instances, with a 30-second timeout for the small chat requests; uploads
        /// use UploadHttp instead.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string _token;
        private readonly string _org;
        private readonly string _session;

        public DevinClient(string token, string orgId, string sessionId)
        {
            // Null IDs become empty strings and surrounding whitespace is removed, so a pasted
            // value with a trailing newline still forms a usable URL and header.
            _token = (token ?? "").Trim();
            _org = (orgId ?? "").Trim();
            _session = (sessionId ?? "").Trim();
            // Adds TLS 1.2 to the process-wide protocol set without removing the others; any
            // exception is ignored, so this line never makes construction fail.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        /// <summary>
        /// Org and session are escaped as single path segments, while tail is appended as given, so
        /// callers pass it already formed, e.g. "/messages?first=100".
        /// </summary>
        private string Url(string tail) { return Base + Uri.EscapeDataString(_org) + "/sessions/" + Uri.EscapeDataString(_session) + tail; }

        /// <summary>
        /// Returns the raw response text on any 2xx reply. It maps 401, 403 and 404 to specific
        /// German messages and every other code to a generic one carrying the number. Network
        /// errors and timeouts from SendAsync are not caught here.
        /// </summary>
        private async Task<string> Call(HttpMethod method, string url, string body = null)
        {
            using (var req = new HttpRequestMessage(method, url))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (var res = await Http.SendAsync(req).ConfigureAwait(false))
                {
                    string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (res.IsSuccessStatusCode) return text;
                    int code = (int)res.StatusCode;
                    if (code == 401) throw new UserMessageException("Der Zugangsschlüssel ist ungültig oder abgelaufen.");
                    if (code == 403) throw new UserMessageException("Der Zugangsschlüssel hat keine Rechte für diese Sitzung.");
                    if (code == 404) throw new UserMessageException("Die Devin-Sitzung wurde nicht gefunden.");
                    throw new UserMessageException("Devin antwortet mit Fehler " + code + ".");
                }
            }
        }

        public async Task<DevinSessionInfo> GetSession()
        {
            // An empty tail addresses the session resource itself.
            return Json.Parse<DevinSessionInfo>(await Call(HttpMethod.Get, Url("")).ConfigureAwait(false));
        }

        /// <summary>All messages after <paramref name="after"/> (the last one already
        /// seen), oldest first, following the pager until nothing is left.</summary>
        public async Task<(List<DevinMessage> Messages, string Cursor)> GetMessages(string after)
        {
            var all = new List<DevinMessage>();
            string cursor = after;
            string lastCursor = after;
            // Fetches at most 100 pages of up to 100 messages each, so one call returns at most
            // 10,000 messages, appended in page order.
            for (int page = 0; page < 100; page++)
            {
                // A null cursor omits the after parameter, so the list is read from its start.
                string url = Url("/messages?first=100" + (cursor != null ? "&after=" + Uri.EscapeDataString(cursor) : ""));
                var part = Json.Parse<DevinMessagePage>(await Call(HttpMethod.Get, url).ConfigureAwait(false));
                if (part != null && part.Items != null) all.AddRange(part.Items);
                // Every page's end cursor is kept, the last page's too, so the next call starts
                // after the newest message. A page without one leaves the cursor where it was.
                if (part != null && !string.IsNullOrEmpty(part.EndCursor)) lastCursor = part.EndCursor;
                // Stops when a page is missing, when the server reports no further page, or when
                // it gives no cursor to continue from.
                if (part == null || !part.HasNextPage || string.IsNullOrEmpty(part.EndCursor)) break;
                cursor = part.EndCursor;
            }
            // If no page carried a cursor, the returned cursor equals the input, so the caller can
            // pass it back unchanged.
            return (all, lastCursor);
        }

        /// <summary>Send Devin a message in this session.</summary>
        public Task Send(string message) { return Send(message, null); }

        /// <summary>
        /// Builds the JSON body by hand with JsonString. With attachments, each URL is appended to
        /// the text as a quoted ATTACHMENT line and also listed in attachment_urls. For example,
        /// message "hi" with one URL u gives the text "hi\nATTACHMENT:\"u\"". The text is trimmed
        /// only in this branch, so an empty message with attachments starts with the ATTACHMENT
        /// line rather than a newline.
        /// </summary>
        public Task Send(string message, IList<string> attachmentUrls)
        {
            // One ATTACHMENT line per attachment URL, all in the message text.
            string text = message ?? "";
            var sb = new StringBuilder("{\"message\":");
            if (attachmentUrls != null && attachmentUrls.Count > 0) {
                foreach (string url in attachmentUrls) text += "\nATTACHMENT:\"" + url + "\"";
                sb.Append(JsonString(text.Trim())).Append(",\"attachment_urls\":[");
                sb.Append(string.Join(",", attachmentUrls.Select(JsonString))).Append(']');
            } else {
                sb.Append(JsonString(text));
            }
            // The reply text returned by Call is not used.
            return Call(HttpMethod.Post, Url("/messages"), sb.Append('}').ToString());
        }

        /// <summary>Upload one file as multipart form data (part named "file") and return
        /// the URL to name in the ATTACHMENT line.</summary>
        public async Task<string> Upload(string path)
        {
            // Attachments are posted per organization, so this URL has no session segment.
            string url = Base + Uri.EscapeDataString(_org) + "/attachments";
            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            using (var form = new MultipartFormDataContent())
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                // The whole file is read into memory; a missing or unreadable file throws before
                // any request is sent.
                var filePart = new ByteArrayContent(File.ReadAllBytes(path));
                filePart.Headers.ContentType = new MediaTypeHeaderValue(Mime(path));
                form.Add(filePart, "file", Path.GetFileName(path));
                req.Content = form;
                // Uses the five-minute client. Status mapping here is separate from Call and adds
                // 413 for files the server rejects as too large.
                using (var res = await UploadHttp.SendAsync(req).ConfigureAwait(false))
                {
                    string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!res.IsSuccessStatusCode)
                    {
                        int code = (int)res.StatusCode;
                        if (code == 413) throw new UserMessageException(Path.GetFileName(path) + " ist zu groß zum Hochladen.");
                        if (code == 401 || code == 403) throw new UserMessageException("Der Zugangsschlüssel darf keine Dateien hochladen (Fehler " + code + ").");
                        throw new UserMessageException("Hochladen von " + Path.GetFileName(path) + " fehlgeschlagen (Fehler " + code + ").");
                    }
                    var a = Json.Parse<DevinUpload>(text);
                    // A 2xx reply without a url field still counts as failure, because the caller
                    // needs the URL for Send.
                    if (a == null || string.IsNullOrEmpty(a.Url)) throw new UserMessageException("Devin hat keine Anhang-Adresse zurückgegeben.");
                    return a.Url;
                }
            }
        }

        // Separate client for uploads: bigger timeout than the chat client.
        private static readonly HttpClient UploadHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// Picks the content type from the extension, ignoring case, so "Shot.PNG" gives image/png;
        /// unknown or missing extensions fall back to application/octet-stream.
        /// </summary>
        public static string Mime(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".webp": return "image/webp";
                case ".pdf": return "application/pdf";
                case ".txt": case ".log": return "text/plain";
                case ".zip": return "application/zip";
                default: return "application/octet-stream";
            }
        }

        public static string JsonString(string s)
        {
            var b = new StringBuilder("\"");
            foreach (char c in (s ?? ""))
            {
                switch (c) {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default: if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4")); else b.Append(c); break;
                }
            }
            return b.Append('"').ToString();
        }
    }
}
