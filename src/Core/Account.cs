using System.Collections.Generic;
using System.Runtime.Serialization;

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
        /// Milliseconds since the Unix epoch. 0 means no end date, shown as unlimited.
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
                // An em dash when subscriptions are not allowed and there is no subscription
                // state.
                if (!SubAllowed && string.IsNullOrEmpty(Sub)) return "—";
                switch (Sub)
                {
                    case "active": return "Abo aktiv";
                    case "canceling": return "gekündigt (läuft aus)";
                    case "canceled": return "Abo beendet";
                    // An unknown state is shown as sent.
                    default: return string.IsNullOrEmpty(Sub) ? "erlaubt, kein Abo" : Sub;
                }
            }
        }

        public static System.DateTime FromMs(long ms)
        {
            // Converts to the machine's local time zone. A value outside the DateTimeOffset range
            // throws.
            return System.DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        }

        public string StatusText
        {
            get
            {
                // Admin takes precedence over any status.
                if (Admin) return "Admin";
                switch (Status)
                {
                    case "active":
                        return Until > 0 ? "Frei bis " + FromMs(Until).ToString("dd.MM.yyyy") : "Frei (unbegrenzt)";
                    case "expired": return "Abgelaufen";
                    case "blocked": return "Gesperrt";
                    // Any other status, including null, counts as awaiting activation.
                    default: return "Wartet auf Freischaltung";
                }
            }
        }
    }

    /// <summary>Antwortobjekt des Server-Anmeldeendpunkts.</summary>
    [DataContract]
    sealed class AccountReply
    {
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "token")] public string Token { get; set; }
        [DataMember(Name = "active")] public bool Active { get; set; }
        [DataMember(Name = "user")] public AccountUser User { get; set; }
        [DataMember(Name = "users")] public List<AccountUser> Users { get; set; }
        [DataMember(Name = "url")] public string Url { get; set; }
    }

    /// <summary>Ergebnis der Anmeldung.</summary>
    public sealed class AccountResult
    {
        public bool Active;
        public AccountUser User;
    }
}
