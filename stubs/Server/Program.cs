// Stand-in server (stubs/): the account server behind PHANTOM_ACCOUNT_URL and Devin's v3 API behind
// PHANTOM_DEVIN_URL, on 127.0.0.1. It does the work from what the clients send and keeps its state
// in its data folder. As a licence, sign-in and billing stand-in it never activates an account.
using System;
using System.IO;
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
            else _accounts.Handle(ctx, path);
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
