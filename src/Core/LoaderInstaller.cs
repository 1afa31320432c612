using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace ModMenuManager.Core
{
    /// <summary>BepInEx, MelonLoader oder UE4SS mit einem Klick von einem fest eingestellten GitHub-Release installieren.</summary>
    public static class LoaderInstaller
    {
        private const string Base = "https://github.com/BepInEx/BepInEx/releases/download/";

        /// <summary>Fest eingestellte UE4SS-Version.</summary>
        public const string Ue4ssUrl = "https://github.com/UE4SS-RE/RE-UE4SS/releases/download/v4.0.0/UE4SS_v4.0.0.zip";
        private const string MelonBase = "https://github.com/LavaGang/MelonLoader/releases/download/v0.7.3/";

        public static string DownloadUrl(GameInfo g)
        {
            if (g.IsLua) return Ue4ssUrl;
            // Example: a 64-bit game gets …/v0.7.3/MelonLoader.x64.zip.
            if (g.IsMelon) return MelonBase + "MelonLoader." + (g.Is64Bit ? "x64" : "x86") + ".zip";
            // IL2CPP games get the BepInEx 6 pre-release. All other BepInEx games get 5.4.23.5.
            if (g.Runtime == GameRuntime.Il2Cpp)
                return Base + "v6.0.0-pre.2/BepInEx-Unity.IL2CPP-win-" + (g.Is64Bit ? "x64" : "x86") + "-6.0.0-pre.2.zip";
            return Base + "v5.4.23.5/BepInEx_win_" + (g.Is64Bit ? "x64" : "x86") + "_5.4.23.5.zip";
        }

        /// <summary>Loader herunterladen und in den Spielordner entpacken (UE4SS in den Win64-Ordner).</summary>
        public static async Task Install(GameInfo g, IProgress<string> progress = null)
        {
            // UE4SS games bypass the Unity check. All other platforms require a Unity game.
            if (!g.IsUnity && !g.IsLua)
                throw new UserMessageException("„" + g.Name + "“ ist kein Unity-Spiel – " + g.LoaderName + " funktioniert nur mit Unity-Spielen.");
            if (g.IsProcessRunning())
                throw new UserMessageException("Bitte schließe zuerst das Spiel.");
            var url = DownloadUrl(g);
            // The temporary name is the last URL segment, for example "UE4SS_v4.0.0.zip". The same
            // loader version reuses the same path.
            var tmp = Path.Combine(Path.GetTempPath(), "ModMenuManager", Path.GetFileName(url));
            progress?.Report(g.LoaderName + " wird heruntergeladen …");
            await Downloader.DownloadFile(url, tmp).ConfigureAwait(false);
            progress?.Report(g.LoaderName + " wird installiert …");
            // Das Entpacken ist Plattenarbeit – darum im Thread-Pool.
            await Task.Run(() => ExtractInto(tmp, g)).ConfigureAwait(false);
            // A failed cleanup only leaves the download behind in the temp folder.
            try { File.Delete(tmp); } catch { }
        }

        public static void ExtractInto(string zipPath, GameInfo g)
        {
            if (g.IsLua) { ExtractUe4ss(zipPath, g); return; }
            // Nur innerhalb des Spielordners schreiben – ein manipuliertes Archiv mit '..' im Namen soll nicht
            // per Zip-Slip aus dem Spielordner hinaus schreiben.
            using (var archive = ZipFile.OpenRead(zipPath))
                foreach (var entry in archive.Entries)
                {
                    // An empty Name marks a folder entry, which has nothing to extract.
                    if (string.IsNullOrEmpty(entry.Name)) continue;   // Ordnereintrag
                    // Normalized to forward slashes with no leading slash, so the config prefix
                    // checks below match.
                    var rel = entry.FullName.Replace('\\', '/').TrimStart('/');
                    var target = ModStore.CombineSafe(g.Folder, rel);
                    // Vorhandene Einstellungen bei einem Update der Plattform nicht überschreiben
                    if ((rel.StartsWith("BepInEx/config/", StringComparison.OrdinalIgnoreCase) ||
                         rel.StartsWith("UserData/", StringComparison.OrdinalIgnoreCase)) && File.Exists(target))
                        continue;
                    // ExtractToFile does not create parent folders.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // All other files overwrite existing ones, so an update replaces the loader
                    // files.
                    entry.ExtractToFile(target, true);
                }
            // Ensures the plugin folder exists even if the archive does not contain it.
            Directory.CreateDirectory(g.PluginsDir);
        }

        /// <summary>UE4SS in den Win64-Ordner entpacken; vorhandene UE4SS-settings.ini und Mods\\mods.txt bleiben erhalten.</summary>
        static void ExtractUe4ss(string zipPath, GameInfo g)
        {
            // Nur ein Archiv mit ue4ss/UE4SS.dll wird angenommen.
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Any entry path ending in ue4ss/UE4SS.dll is accepted, whatever precedes it.
                var hasLoader = archive.Entries.Any(e => e.FullName.Replace('\\', '/')
                                                          .EndsWith("ue4ss/UE4SS.dll",
                                                                     StringComparison.OrdinalIgnoreCase));
                if (!hasLoader) throw new UserMessageException("Das Archiv enthält kein UE4SS.");
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) continue;   // Ordnereintrag
                    var rel = entry.FullName.Replace('\\', '/').TrimStart('/');
                    // Entries land relative to Win64Dir, so ue4ss/ ends up next to the Shipping
                    // EXE.
                    var target = ModStore.CombineSafe(g.Win64Dir, rel);
                    // Vorhandene Einstellungen und mods.txt bei einem Update der Plattform nicht überschreiben
                    if ((rel.Equals("ue4ss/UE4SS-settings.ini", StringComparison.OrdinalIgnoreCase) ||
                         rel.Equals("ue4ss/Mods/mods.txt",      StringComparison.OrdinalIgnoreCase)) && File.Exists(target))
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
            Directory.CreateDirectory(g.PluginsDir);
            // Die mitgelieferten Cheat-Mods (CheatManagerEnablerMod, ConsoleCommandsMod, ConsoleEnablerMod)
            // in mods.txt abschalten.
            foreach (var n in Ue4ssCheatMods) ModStore.SetModsTxt(g, n, false);
            // Runs after extraction so that a freshly unpacked settings.ini exists to patch.
            EnableUe4ssHotReload(g);
        }

        /// <summary>Schaltet in UE4SS-settings.ini das Hot-Reload ein (EnableHotReloadSystem = 1).</summary>
        public static void EnableUe4ssHotReload(GameInfo g)
        {
            var ini = Path.Combine(g.Ue4ssDir, "UE4SS-settings.ini");
            // Without the settings file there is nothing to change.
            if (!File.Exists(ini)) return;    // noch nicht installiert
            var txt = File.ReadAllText(ini);
            var patched = System.Text.RegularExpressions.Regex.Replace(
                txt, @"(?m)^(\s*EnableHotReloadSystem\s*=\s*)0", "${1}1");
            // The file is only written back when the text actually changed.
            if (patched != txt) File.WriteAllText(ini, patched);
        }

        static readonly string[] Ue4ssCheatMods = { "CheatManagerEnablerMod", "ConsoleCommandsMod", "ConsoleEnablerMod" };
    }
}
