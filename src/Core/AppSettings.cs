using System;
using System.Collections.Generic;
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

        // ---- Bibliothek ----
        [DataMember] public List<SavedGame> Games { get; set; } = new List<SavedGame>();
        /// <summary>Ordner (GameInfo.Folder) des zuletzt gestarteten Spiels.</summary>
        [DataMember] public string LastGame { get; set; }
        /// <summary>Ordner der Favoriten.</summary>
        [DataMember] public List<string> Favorites { get; set; } = new List<string>();

        // Beim Einlesen laufen die Initialisierer nicht: fehlende Listen anlegen.
        [OnDeserialized]
        private void Fix(StreamingContext c)
        {
            if (Games == null) Games = new List<SavedGame>();
            if (Favorites == null) Favorites = new List<string>();
        }

        public static AppSettings Load() { return Json.Load<AppSettings>(FilePath); }

        public void Save() { Json.Save(FilePath, this); }
    }

    /// <summary>Ein Spiel der Bibliothek: der gewählte Pfad (Ordner oder EXE) für GameInfo.FromPath.</summary>
    [DataContract]
    public sealed class SavedGame
    {
        [DataMember] public string Path { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string SteamAppId { get; set; }
    }
}
