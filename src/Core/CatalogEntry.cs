/*
 * Describes downloadable catalog entries, their files, and the files to be cleaned up. Matches
 * decides which detected game an entry applies to. Explicit Steam or exe hints take priority, and
 * the loader type is a fallback.
 */
using System;
using System.Collections.Generic;

namespace ModMenuManager.Core
{
    public sealed class CatalogFile
    {
        public string Url { get; set; }
        public string FileName { get; set; }
        public string ShaKey { get; set; }
    }

    public sealed class CatalogEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }            // Anzeigename („Plutonium")
        public string Description { get; set; }
        public string ExeName { get; set; }          // Match-Hinweis für Erkennung
        public string SteamAppId { get; set; }       // Match-Hinweis
        public string FolderName { get; set; }       // Zielordner im Spielverzeichnis („plutonium")

        /// <summary>Versions-API/Lade-Link für den Download.</summary>
        public string VersionUrl { get; set; }

        public string Template { get; set; }

        /// <summary>
        /// Any non-null Template marks the entry as a template.
        /// </summary>
        public bool IsTemplate { get { return Template != null; } }

        public ModLoader? Loader { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// The collections start empty, so they can be enumerated without null checks.
        /// </summary>
        public List<CatalogFile> Files { get; set; } = new List<CatalogFile>();

        public string[] StaleFiles { get; set; } = new string[0];

        public string[] Features { get; set; } = new string[0];

        public string[] Changes { get; set; } = new string[0];

        /// <summary>Tastatur-Kurzübersicht für die Spiel-Karte (kompakter Multiline-Text, ohne HTML).</summary>
        public string Controls { get; set; }

        // Spiel-Zuordnung: per SteamAppId/ExeName, sonst über den Loader-Typ.
        public bool Matches(GameInfo g)
        {
            // Once either hint is set, the loader type is never consulted, even when no hint
            // matches. An ExeName of "game" matches C:\x\GAME.exe, because the extension is
            // dropped and case is ignored.
            if (SteamAppId != null || ExeName != null)
                return (SteamAppId != null && g.SteamAppId == SteamAppId) ||
                       (ExeName != null && g.ExePath != null &&
                        string.Equals(System.IO.Path.GetFileNameWithoutExtension(g.ExePath), ExeName, StringComparison.OrdinalIgnoreCase));
            // With no hints and no Loader, the entry matches no game.
            return Loader.HasValue && g.Loader == Loader.Value;
        }
    }
}
