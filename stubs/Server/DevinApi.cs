// Stand-in for Devin's v3 API (stubs/): one organisation, one session and one key, given on the
// command line. Messages and attachments are kept in <data>/devin; no assistant answers here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using ModMenuManager.Core;

namespace PhantomServer
{
    [DataContract]
    sealed class StoredMessage
    {
        [DataMember(Name = "event_id")] public string EventId { get; set; }
        [DataMember(Name = "source")] public string Source { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
        [DataMember(Name = "created_at")] public long CreatedAt { get; set; }
        [DataMember(Name = "attachment_urls")] public List<string> AttachmentUrls { get; set; }
    }

    [DataContract]
    sealed class MessageStore
    {
        [DataMember] public List<StoredMessage> Items { get; set; } = new List<StoredMessage>();
    }

    [DataContract]
    sealed class MessagePage
    {
        [DataMember(Name = "items")] public List<StoredMessage> Items { get; set; }
        [DataMember(Name = "end_cursor")] public string EndCursor { get; set; }
        [DataMember(Name = "has_next_page")] public bool HasNextPage { get; set; }
    }

    sealed class DevinApi
    {
        const long MaxUpload = 50L * 1024 * 1024;
        // So lange nach einer Nachricht gilt die Sitzung als „arbeitet“.
        static readonly TimeSpan Working = TimeSpan.FromSeconds(20);

        readonly string _dir, _file, _url, _org, _session, _key;
        readonly MessageStore _store;
        DateTime _lastMessage = DateTime.MinValue;

        public DevinApi(string dataDir, string url, string org, string session, string key)
        {
            _dir = Path.Combine(dataDir, "devin");
            _file = Path.Combine(_dir, "nachrichten.json");
            _store = Json.Load<MessageStore>(_file);
            _url = url; _org = org; _session = session; _key = key;
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            var m = Regex.Match(path, "^/attachments/([0-9a-f]+)/([^/]+)$");
            if (m.Success && ctx.Request.HttpMethod == "GET") { ServeFile(ctx, m.Groups[1].Value, Uri.UnescapeDataString(m.Groups[2].Value)); return; }
            if (Reply.Bearer(ctx) != _key) { Reply.Send(ctx, 401, Reply.Error("Ungültiger Schlüssel.")); return; }

            var orgPrefix = "/v3/organizations/" + Uri.EscapeDataString(_org);
            var sessionPath = orgPrefix + "/sessions/" + Uri.EscapeDataString(_session);
            var post = ctx.Request.HttpMethod == "POST";
            if (path == orgPrefix + "/attachments" && post) Upload(ctx);
            else if (path == sessionPath && !post) Session(ctx);
            else if (path == sessionPath + "/messages" && post) Post(ctx);
            else if (path == sessionPath + "/messages") Page(ctx);
            else Reply.Send(ctx, 404, Reply.Error("Nicht gefunden."));
        }

        void Session(HttpListenerContext ctx)
        {
            var detail = DateTime.UtcNow - _lastMessage < Working ? "working" : "waiting_for_user";
            Reply.Send(ctx, 200, Reply.Json(new DevinSessionInfo { Status = "running", StatusDetail = detail, Title = "Sitzung " + _session }));
        }

        void Post(HttpListenerContext ctx)
        {
            var req = Json.Parse<StoredMessage>(Reply.Body(ctx));
            if (req == null || string.IsNullOrEmpty(req.Message)) { Reply.Send(ctx, 400, Reply.Error("Die Nachricht fehlt.")); return; }
            var msg = new StoredMessage
            {
                EventId = "event-" + (_store.Items.Count + 1).ToString("D6"),
                Source = "user",
                Message = req.Message,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                AttachmentUrls = req.AttachmentUrls ?? new List<string>(),
            };
            _store.Items.Add(msg);
            Json.Save(_file, _store);
            _lastMessage = DateTime.UtcNow;
            Reply.Send(ctx, 200, Reply.Json(msg));
        }

        // ?first=N&after=C: die Nachrichten nach dem Cursor (der event_id der letzten gesehenen), älteste zuerst.
        void Page(HttpListenerContext ctx)
        {
            int first;
            if (!int.TryParse(ctx.Request.QueryString["first"], out first) || first <= 0) first = 100;
            var after = ctx.Request.QueryString["after"];
            int start = after == null ? 0 : _store.Items.FindIndex(x => x.EventId == after) + 1;
            var items = _store.Items.Skip(start).Take(first).ToList();
            Reply.Send(ctx, 200, Reply.Json(new MessagePage
            {
                Items = items,
                EndCursor = items.Count > 0 ? items[items.Count - 1].EventId : after,
                HasNextPage = start + items.Count < _store.Items.Count,
            }));
        }

        void Upload(HttpListenerContext ctx)
        {
            byte[] body;
            using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
            var type = ctx.Request.ContentType ?? "";
            var b = Regex.Match(type, "boundary=\"?([^\";]+)\"?");
            var part = b.Success ? FilePart(body, b.Groups[1].Value) : null;
            if (part == null) { Reply.Send(ctx, 400, Reply.Error("Der Teil „file“ fehlt.")); return; }
            if (part.Item2.Length > MaxUpload) { Reply.Send(ctx, 413, Reply.Error("Die Datei ist größer als 50 MB.")); return; }
            var id = Guid.NewGuid().ToString("N");
            var name = Path.GetFileName(part.Item1);
            Directory.CreateDirectory(Path.Combine(_dir, id));
            File.WriteAllBytes(Path.Combine(_dir, id, name), part.Item2);
            Reply.Send(ctx, 200, Reply.Json(new DevinUpload { Id = id, Name = name, Url = _url + "/attachments/" + id + "/" + Uri.EscapeDataString(name) }));
        }

        void ServeFile(HttpListenerContext ctx, string id, string name)
        {
            var f = Path.Combine(_dir, id, Path.GetFileName(name));
            if (!File.Exists(f)) { Reply.Send(ctx, 404, Reply.Error("Nicht gefunden.")); return; }
            Reply.Send(ctx, 200, File.ReadAllBytes(f), DevinClient.Mime(f));
        }

        /// <summary>Dateiname und Inhalt des Teils „file“ aus multipart/form-data; null ohne.</summary>
        static Tuple<string, byte[]> FilePart(byte[] body, string boundary)
        {
            var latin = Encoding.GetEncoding("ISO-8859-1");   // 1 Byte = 1 Zeichen: Positionen bleiben gleich
            var text = latin.GetString(body);
            var sep = "--" + boundary;
            for (int pos = text.IndexOf(sep, StringComparison.Ordinal); pos >= 0;)
            {
                int next = text.IndexOf("\r\n" + sep, pos + sep.Length, StringComparison.Ordinal);
                if (next < 0) break;
                int headEnd = text.IndexOf("\r\n\r\n", pos, StringComparison.Ordinal);
                if (headEnd > 0 && headEnd < next)
                {
                    var head = Encoding.UTF8.GetString(body, pos, headEnd - pos);
                    if (Regex.IsMatch(head, "name=\"?file\"?(;|\\s|$)", RegexOptions.Multiline))
                    {
                        var star = Regex.Match(head, "filename\\*=utf-8''([^;\\r\\n]+)", RegexOptions.IgnoreCase);
                        var plain = Regex.Match(head, "filename=\"?([^\";\\r\\n]+)\"?");
                        var name = star.Success ? Uri.UnescapeDataString(star.Groups[1].Value) : plain.Success ? plain.Groups[1].Value : "datei";
                        var data = new byte[next - headEnd - 4];
                        Array.Copy(body, headEnd + 4, data, 0, data.Length);
                        return Tuple.Create(name, data);
                    }
                }
                pos = next + 2;
            }
            return null;
        }
    }
}
