// Stand-in for the account server (stubs/): users and tokens in <data>/konten.json, passwords kept
// as salted PBKDF2 hashes. It is a licence, sign-in and billing stand-in: no account is ever active,
// every code is refused, there is no subscription and there are no admins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using ModMenuManager.Core;

namespace PhantomServer
{
    [DataContract]
    sealed class StoredUser
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Salt { get; set; }
        [DataMember] public string Hash { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public long Created { get; set; }
        [DataMember] public long LastLogin { get; set; }
        [DataMember] public List<string> Tokens { get; set; } = new List<string>();
    }

    [DataContract]
    sealed class AccountStore
    {
        [DataMember] public List<StoredUser> Users { get; set; } = new List<StoredUser>();
    }

    [DataContract]
    sealed class AccountRequest
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
    }

    [DataContract]
    sealed class AccountAnswer
    {
        [DataMember(Name = "token", EmitDefaultValue = false)] public string Token { get; set; }
        [DataMember(Name = "active")] public bool Active { get; set; }
        [DataMember(Name = "user")] public AccountUser User { get; set; }
    }

    sealed class AccountApi
    {
        readonly string _file;
        readonly AccountStore _store;

        public AccountApi(string dataDir)
        {
            _file = Path.Combine(dataDir, "konten.json");
            _store = Json.Load<AccountStore>(_file);
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            if (ctx.Request.HttpMethod != "POST") { Reply.Send(ctx, 404, Reply.Error("Unbekannte Adresse.")); return; }
            var req = Parse(Reply.Body(ctx));
            if (path == "/register" || path == "/login") { Credentials(ctx, req, path == "/register"); return; }

            var token = Reply.Bearer(ctx);
            var user = token == null ? null : _store.Users.FirstOrDefault(u => u.Tokens.Contains(token));
            if (user == null) { Reply.Send(ctx, 401, Reply.Error("Bitte neu anmelden.")); return; }
            switch (path)
            {
                case "/me":
                    Reply.Send(ctx, 200, Answer(user, null));
                    break;
                case "/password":
                    if (string.IsNullOrEmpty(req.Password)) { Reply.Send(ctx, 400, Reply.Error("Bitte ein Passwort angeben.")); return; }
                    SetPassword(user, req.Password);
                    Save();
                    Reply.Send(ctx, 200, Answer(user, null));
                    break;
                case "/redeem":
                    Reply.Send(ctx, 400, Reply.Error("Dieser Code ist ungültig."));
                    break;
                case "/checkout":
                case "/portal":
                    Reply.Send(ctx, 403, Reply.Error("Für dieses Konto gibt es kein Abo."));
                    break;
                case "/admin/list":
                case "/admin/set":
                case "/admin/delete":
                    Reply.Send(ctx, 403, Reply.Error("Nur für Admins."));
                    break;
                default:
                    Reply.Send(ctx, 404, Reply.Error("Unbekannte Adresse."));
                    break;
            }
        }

        void Credentials(HttpListenerContext ctx, AccountRequest req, bool register)
        {
            var name = (req.Name ?? "").Trim();
            if (name.Length == 0 || string.IsNullOrEmpty(req.Password)) { Reply.Send(ctx, 400, Reply.Error("Bitte Benutzername und Passwort angeben.")); return; }
            var user = _store.Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
            if (register)
            {
                if (user != null) { Reply.Send(ctx, 409, Reply.Error("Der Benutzername „" + name + "“ ist schon vergeben.")); return; }
                user = new StoredUser { Name = name, Status = "pending", Created = Now() };
                SetPassword(user, req.Password);
                _store.Users.Add(user);
            }
            else if (user == null || Hash(req.Password, user.Salt) != user.Hash)
            {
                Reply.Send(ctx, 403, Reply.Error("Benutzername oder Passwort ist falsch."));
                return;
            }
            var token = Random(32);
            user.Tokens.Add(token);
            user.LastLogin = Now();
            Save();
            Reply.Send(ctx, 200, Answer(user, token));
        }

        static AccountRequest Parse(string body)
        {
            try { return Json.Parse<AccountRequest>(body) ?? new AccountRequest(); }
            catch { return new AccountRequest(); }
        }

        static string Answer(StoredUser u, string token)
        {
            return Reply.Json(new AccountAnswer
            {
                Token = token,
                Active = false,
                User = new AccountUser { Name = u.Name, Status = u.Status, Created = u.Created, LastLogin = u.LastLogin },
            });
        }

        static void SetPassword(StoredUser u, string pw) { u.Salt = Random(16); u.Hash = Hash(pw, u.Salt); }

        static string Hash(string pw, string salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(pw, Convert.FromBase64String(salt), 10000))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }

        static string Random(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b);
        }

        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        void Save() { Json.Save(_file, _store); }
    }
}
