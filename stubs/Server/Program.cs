// Stand-in server (stubs/): the account server behind PHANTOM_ACCOUNT_URL (with the catalog's menu
// downloads under /menus) and Devin's v3 API behind PHANTOM_DEVIN_URL, on 127.0.0.1. It does the work from what the clients send and keeps its state
// in its data folder. As a licence, sign-in and billing stand-in it never activates an account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ModMenuManager.Core;

namespace PhantomServer
{
    public sealed class Server
    {
        readonly HttpListener _listener = new HttpListener();
        readonly AccountApi _accounts;
        readonly DevinApi _devin;
        readonly string _data;
        public string Url { get; }

        /// <summary>Aufruf: PhantomServer.exe &lt;Port&gt; &lt;Datenordner&gt; &lt;Devin-Org&gt; &lt;Devin-Sitzung&gt; &lt;Devin-Schlüssel&gt;</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("Aufruf: PhantomServer.exe <Port> <Datenordner> <Devin-Org> <Devin-Sitzung> <Devin-Schlüssel>");
                Environment.Exit(2);
            }
            var s = new Server(int.Parse(args[0]), args[1], args[2], args[3], args[4]);
            Console.WriteLine("Stand-in läuft auf " + s.Url);
            s.Run();
        }

        public Server(int port, string dataDir, string org, string session, string key)
        {
            Url = "http://127.0.0.1:" + port;
            Directory.CreateDirectory(dataDir);
            _data = dataDir;
            _accounts = new AccountApi(dataDir);
            _devin = new DevinApi(dataDir, Url, org, session, key);
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
        }

        /// <summary>Im Hintergrund starten (für Tests).</summary>
        public Server Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
            return this;
        }

        public void Run()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch (HttpListenerException) { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Reply.Send(ctx, 500, Reply.Error(ex.Message)); }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            if (path.StartsWith("/v3/") || path.StartsWith("/attachments/")) _devin.Handle(ctx, path);
            else if (path.StartsWith("/menus/") && ctx.Request.HttpMethod == "GET") Menus(ctx, path.Substring(7).Split('/'));
            else _accounts.Handle(ctx, path);
        }

        // GET /menus/{id} (Version, Notizen, Prüfsummen) und /menus/{id}/{Datei}: aus dem neuesten
        // Versionsordner unter <Daten>/menus/{id}/{Version}.
        void Menus(HttpListenerContext ctx, string[] parts)
        {
            var root = Path.Combine(_data, "menus", Path.GetFileName(parts[0]));
            var newest = Directory.Exists(root) ? Directory.GetDirectories(root)
                .OrderByDescending(Path.GetFileName, Comparer<string>.Create(Catalog.CompareVersions)).FirstOrDefault() : null;
            var file = newest == null || parts.Length < 2 ? null : Path.Combine(newest, Path.GetFileName(parts[1]));
            if (newest == null || parts.Length > 2 || (file != null && !File.Exists(file))) { Reply.Send(ctx, 404, Reply.Error("Nicht gefunden.")); return; }
            if (file != null) { Reply.Send(ctx, 200, File.ReadAllBytes(file), "application/octet-stream"); return; }
            var files = Directory.GetFiles(newest);
            var dll = files.FirstOrDefault(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
            var core = files.FirstOrDefault(f => f.EndsWith(".Core.bin", StringComparison.OrdinalIgnoreCase));
            var notes = Path.Combine(newest, "notes.txt");
            Reply.Send(ctx, 200, Reply.Json(new RemoteVersion
            {
                Version = Path.GetFileName(newest),
                Notes = File.Exists(notes) ? File.ReadAllText(notes) : null,
                Sha256 = dll == null ? null : Catalog.Sha256(dll),
                CoreSha256 = core == null ? null : Catalog.Sha256(core),
            }));
        }
    }

    /// <summary>Antworten als JSON; Fehler als {"error": "…"}.</summary>
    static class Reply
    {
        public static string Error(string msg) { return "{\"error\":" + DevinClient.JsonString(msg) + "}"; }

        public static void Send(HttpListenerContext ctx, int status, string json)
        {
            Send(ctx, status, Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");
        }

        public static void Send(HttpListenerContext ctx, int status, byte[] body, string type)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        /// <summary>Objekt mit DataContract als JSON.</summary>
        public static string Json<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static string Body(HttpListenerContext ctx)
        {
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>Bearer-Token der Anfrage; null ohne.</summary>
        public static string Bearer(HttpListenerContext ctx)
        {
            var h = ctx.Request.Headers["Authorization"];
            return h != null && h.StartsWith("Bearer ") ? h.Substring(7).Trim() : null;
        }
    }
}
