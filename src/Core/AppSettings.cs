using System;
using System.IO;
using System.Runtime.Serialization;

namespace ModMenuManager.Core
{
    /// <summary>Einstellungen des Managers, als JSON im Anwendungsdaten-Ordner gespeichert.</summary>
    [DataContract]
    public sealed class AppSettings
    {
        /// <summary>Ordner für Einstellungen, eigene Mods und Lizenzdatei.</summary>
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ModMenuManager"); } }

        static string FilePath { get { return Path.Combine(Dir, "einstellungen.json"); } }

        // ---- Konto ----
        [DataMember] public string AccountToken { get; set; }
        [DataMember] public string AccountName { get; set; }
        [DataMember] public bool AccountActive { get; set; }
        [DataMember] public bool AccountAdmin { get; set; }
        [DataMember] public long AccountCheckedUtcTicks { get; set; }

        // ---- Devin (Schlüssel verschlüsselt, Base64) ----
        [DataMember] public string DevinToken { get; set; }
        [DataMember] public string DevinOrgId { get; set; }
        [DataMember] public string DevinSessionId { get; set; }

        public static AppSettings Load() { return Json.Load<AppSettings>(FilePath); }

        public void Save() { Json.Save(FilePath, this); }
    }
}
