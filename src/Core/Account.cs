/*
 * Talks to an account server through JSON POST requests and caches what it learns in AppSettings
 * and in a local license file. Every server call goes through Post, which attaches the bearer
 * token, parses the reply into AccountReply and records the user's SubAllowed flag. Post throws
 * AccountException for a non-success status, a body that cannot be parsed or an error field. Login
 * and Check pass successful replies to Remember, which saves the active and admin flags with a UTC
 * check time and rewrites or deletes the license file. When the server cannot be reached, Check
 * falls back to that cached state for a limited grace window. A 401 reply clears the session
 * through Logout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace ModMenuManager.Core
{
    /// <summary>Status eines Angemeldeten, zugleich ein Eintrag der Nutzerübersicht.
    /// Zeitstempel in Millisekunden nach Unix.</summary>
    [DataContract]
    public sealed class AccountUser
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        /// <summary>
        /// Until is a Unix time in milliseconds; StatusText treats zero or a negative value as
        /// having no end date.
        /// </summary>
        [DataMember(Name = "until")] public long Until { get; set; }
        [DataMember(Name = "admin")] public bool Admin { get; set; }
        [DataMember(Name = "created")] public long Created { get; set; }
        [DataMember(Name = "lastLogin")] public long LastLogin { get; set; }
        [DataMember(Name = "note")] public string Note { get; set; }
        [DataMember(Name = "subAllowed")] public bool SubAllowed { get; set; }
        [DataMember(Name = "sub")] public string Sub { get; set; }

        public string SubText
        {
            get
            {
                // The dash appears only when subscriptions are not allowed and no subscription
                // state is known; an allowed user without a state reaches the default branch
                // instead.
                if (!SubAllowed && string.IsNullOrEmpty(Sub)) return "—";
                switch (Sub)
                {
                    case "active": return "Abo aktiv";
                    case "canceling": return "gekündigt (läuft aus)";
                    case "canceled": return "Abo beendet";
                    // Any other non-empty value is shown as the raw server string.
                    default: return string.IsNullOrEmpty(Sub) ? "erlaubt, kein Abo" : Sub;
                }
            }
        }

        public static System.DateTime FromMs(long ms)
        {
            // Converts to the machine's local time zone, so the date StatusText shows depends on
            // where the program runs.
            return System.DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        }

        public string StatusText
        {
            get
            {
                // Admin takes precedence over every status value.
                if (Admin) return "Admin";
                switch (Status)
                {
                    case "active":
                        // A positive Until is formatted as day.month.year in local time, and zero
                        // reads as unlimited.
                        return Until > 0 ? "Frei bis " + FromMs(Until).ToString("dd.MM.yyyy") : "Frei (unbegrenzt)";
                    case "expired": return "Abgelaufen";
                    case "blocked": return "Gesperrt";
                    // Null or any unrecognised status, including the "pending" that Check's
                    // offline fallback sets, reads as waiting for activation.
                    default: return "Wartet auf Freischaltung";
                }
            }
        }
    }

    /// <summary>Antwortobjekt des Server-Anmeldeendpunkts.</summary>
    [DataContract]
    sealed class AccountReply
    {
        /// <summary>
        /// A non-null Error makes Post throw even when the HTTP status is a success.
        /// </summary>
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "token")] public string Token { get; set; }
        [DataMember(Name = "active")] public bool Active { get; set; }
        [DataMember(Name = "user")] public AccountUser User { get; set; }
        /// <summary>
        /// Only List reads Users, and only CheckoutUrl and PortalUrl read Url.
        /// </summary>
        [DataMember(Name = "users")] public List<AccountUser> Users { get; set; }
        [DataMember(Name = "url")] public string Url { get; set; }
    }

    /// <summary>Ergebnis der Anmeldung.</summary>
    public sealed class AccountResult
    {
        /// <summary>
        /// Active mirrors the server flag, or after an offline fallback whether the cached state is
        /// still inside the grace window.
        /// </summary>
        public bool Active;
        public AccountUser User;
    }

    /// <summary>Client zu den Accounts.</summary>
    public static class Account
    {
        public const string ServerUrl = "https://api.example";

        /// <summary>Abo freigeschaltet — zuletzt vom Server gemeldet.</summary>
        public static bool SubAllowed { get; private set; }
        public const string Price = "9,99 € / Monat";

        /// <summary>
        /// Bounds how long Check trusts a cached active state without the server, and sets the
        /// expiry written into the license file.
        /// </summary>
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(3);

        public static string BaseUrl
        {
            // Evaluated on each access, so every Post uses the variable's current value and falls
            // back to ServerUrl only when it is unset.
            get { return Environment.GetEnvironmentVariable("PHANTOM_ACCOUNT_URL") ?? ServerUrl; }
        }

        static async Task<AccountReply> Post(string path, string json, string token = null)
        {
            // TrimEnd avoids a double slash, because every path passed in starts with '/'.
            using (var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl.TrimEnd('/') + path))
            {
                // A null body is sent as an empty JSON object.
                req.Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json");
                if (token != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // Sends through the shared Downloader.Client; with ConfigureAwait(false) the code
                // after these awaits may run on a thread-pool thread.
                using (var resp = await Downloader.Client.SendAsync(req).ConfigureAwait(false))
                {
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    AccountReply r = null;
                    // A body that is not valid JSON leaves r null instead of throwing, so the
                    // status code still decides the message.
                    try { r = Json.Parse<AccountReply>(body); } catch { }
                    // The message is the server's error when one was parsed, otherwise for example
                    // "Server-Fehler (500)". NeedsLogin is set only for status 401, which Check
                    // treats as a logout.
                    if (!resp.IsSuccessStatusCode || r == null || r.Error != null)
                        throw new AccountException(r?.Error ?? ("Server-Fehler (" + (int)resp.StatusCode + ")"),
                            (int)resp.StatusCode == 401);
                    // Every successful reply that carries a user updates this static flag, so it
                    // reflects the most recent call.
                    if (r.User != null) SubAllowed = r.User.SubAllowed;
                    return r;
                }
            }
        }

        /// <summary>
        /// Builds a JSON string literal by hand, escaping backslashes and double quotes; null
        /// becomes an empty string. Example: a"b gives "a\"b".
        /// </summary>
        static string Q(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
        /// <summary>
        /// Body for /login and /register, for example {"name":"bob","password":"x"}.
        /// </summary>
        static string Cred(string n, string p) { return "{\"name\":" + Q(n) + ",\"password\":" + Q(p) + "}"; }

        public static async Task<AccountResult> Login(AppSettings s, string name, string pw, bool register)
        {
            // register only selects the endpoint; both endpoints return the same reply shape with
            // a token.
            var r = await Post(register ? "/register" : "/login", Cred(name, pw)).ConfigureAwait(false);
            // The token is set before Remember calls Save, so it is stored together with the
            // flags; the server's spelling of the name wins over the typed one.
            s.AccountToken = r.Token; s.AccountName = r.User?.Name ?? name;
            Remember(s, r);
            return new AccountResult { Active = r.Active, User = r.User };
        }

        /// <summary>Heartbeat. Offline: gecachten Stand im Grace-Fenster glauben.</summary>
        public static async Task<AccountResult> Check(AppSettings s)
        {
            // Without a stored token there is nothing to check, and null is returned just as after
            // a forced logout.
            if (string.IsNullOrEmpty(s.AccountToken)) return null;
            try
            {
                var r = await Post("/me", "{}", s.AccountToken).ConfigureAwait(false);
                Remember(s, r);
                return new AccountResult { Active = r.Active, User = r.User };
            }
            catch (AccountException ae) when (ae.NeedsLogin)
            {
                // A 401 means the token is no longer accepted: session and license file are
                // cleared, and null tells the caller that a login is needed.
                Logout(s); return null;
            }
            catch (AccountException) { throw; }
            catch (Exception)
            {
                // Only failures that are not AccountException, such as network errors, reach this
                // point. The cached active flag counts if the last successful check is younger
                // than OfflineGrace: checked 2 days ago gives true, 4 days ago gives false. A tick
                // value of 0 lies far outside the window.
                bool within = s.AccountActive && (DateTime.UtcNow - new DateTime(s.AccountCheckedUtcTicks, DateTimeKind.Utc)) < OfflineGrace;
                return new AccountResult { Active = within, User = new AccountUser { Name = s.AccountName, Status = within ? "active" : "pending", Admin = s.AccountAdmin } };
            }
        }

        static void Remember(AppSettings s, AccountReply r)
        {
            // Admin becomes false when the reply has no user.
            s.AccountActive = r.Active; s.AccountAdmin = r.User != null && r.User.Admin;
            // This timestamp starts the offline grace window that Check measures against.
            s.AccountCheckedUtcTicks = DateTime.UtcNow.Ticks; s.Save();
            // A license is written only for an active reply that carries a user name; otherwise
            // WriteLicense gets null and deletes the file.
            WriteLicense(r.Active ? r.User?.Name : null);
        }

        // ---- Lizenzdatei, je eine Zeile: PHANTOM1 / <Name> / <Ablauf-Unix> / <FNV-1a-Hash(phantom|Name|Ablauf)> ----
        public static string LicensePath { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ModMenuManager", "lizenz.txt"); } }

        /// <summary>FNV-1a 32-Bit.</summary>
        public static string Fnv(string s)
        {
            // 2166136261 and 16777619 are the FNV-1a 32-bit offset basis and prime. Each UTF-8
            // byte is XORed in before the multiply, and uint arithmetic wraps modulo 2^32.
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(s)) { h ^= b; h *= 16777619; }
            // Formats the hash as eight lowercase hex digits, zero-padded.
            return h.ToString("x8");
        }
        public static void WriteLicense(string name)
        {
            try
            {
                // A null or empty name deletes the file, which is how Logout and inactive replies
                // revoke it.
                if (string.IsNullOrEmpty(name))
                {
                    if (System.IO.File.Exists(LicensePath)) System.IO.File.Delete(LicensePath);
                    return;
                }
                // The expiry is now plus OfflineGrace in Unix seconds, renewed on every Remember,
                // so the file runs out three days after the last successful contact.
                string exp = DateTimeOffset.UtcNow.Add(OfflineGrace).ToUnixTimeSeconds().ToString();
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LicensePath));
                // The hash covers the name and the exact expiry string, so changing either line
                // changes the fourth line.
                System.IO.File.WriteAllLines(LicensePath, new[] { "PHANTOM1", name, exp, Fnv("phantom|" + name + "|" + exp) });
            }
            catch { /* Lizenzdatei ist Komfort — Scheitern ist nicht fatal */ }
        }
        public static void Logout(AppSettings s)
        {
            // AccountName and the check time are kept; only the token and flags are reset.
            s.AccountToken = null; s.AccountActive = false; s.AccountAdmin = false; s.Save();
            WriteLicense(null);
        }

        public static async Task<System.Collections.Generic.List<AccountUser>> List(AppSettings s)
        {
            // A reply without a users array yields an empty list rather than null.
            var r = await Post("/admin/list", "{}", s.AccountToken).ConfigureAwait(false);
            return r.Users ?? new System.Collections.Generic.List<AccountUser>();
        }
        public static Task Set(AppSettings s, string name, string status, int days = 0)
        {
            // days is written as a bare number, and the default 0 is still sent.
            return Post("/admin/set", "{\"name\":" + Q(name) + ",\"status\":" + Q(status) + ",\"days\":" + days + "}", s.AccountToken);
        }
        public static async Task<AccountResult> Redeem(AppSettings s, string code)
        {
            // The redeem reply is discarded; the following Check reloads the account state and
            // runs Remember, so the license file follows the new status.
            await Post("/redeem", "{\"code\":" + Q(code) + "}", s.AccountToken).ConfigureAwait(false);
            return await Check(s).ConfigureAwait(false);
        }
        /// <summary>Checkout-URL vom Server.</summary>
        public static async Task<string> CheckoutUrl(AppSettings s)
        {
            var r = await Post("/checkout", "{}", s.AccountToken).ConfigureAwait(false);
            // Returns null when the reply has no url.
            return r.Url;
        }
        /// <summary>Kundenportal-URL vom Server.</summary>
        public static async Task<string> PortalUrl(AppSettings s)
        {
            var r = await Post("/portal", "{}", s.AccountToken).ConfigureAwait(false);
            return r.Url;
        }
        public static Task SetSubAllowed(AppSettings s, string name, bool allowed)
        {
            // Uses the same /admin/set endpoint as Set, but sends only name and subAllowed.
            return Post("/admin/set", "{\"name\":" + Q(name) + ",\"subAllowed\":" + (allowed ? "true" : "false") + "}", s.AccountToken);
        }
        public static Task Delete(AppSettings s, string name)
        {
            return Post("/admin/delete", "{\"name\":" + Q(name) + "}", s.AccountToken);
        }
        public static Task ChangePassword(AppSettings s, string pw)
        {
            return Post("/password", "{\"password\":" + Q(pw) + "}", s.AccountToken);
        }
    }
    public sealed class AccountException : Exception
    {
        /// <summary>
        /// True only when the server answered 401.
        /// </summary>
        public bool NeedsLogin { get; }
        public AccountException(string m, bool needsLogin = false) : base(m) { NeedsLogin = needsLogin; }
    }
}
