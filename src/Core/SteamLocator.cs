using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ModMenuManager.Core
{
    /// <summary>Findet Steam und die darüber installierten Spiele.</summary>
    public static class SteamLocator
    {
        /// <summary>Steam-Ordner laut Registry (HKCU\Software\Valve\Steam, SteamPath); null ohne Steam.</summary>
        public static string FindSteamPath()
        {
            // Any registry failure counts as no Steam.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    var path = key?.GetValue("SteamPath") as string;
                    return string.IsNullOrWhiteSpace(path) ? null : path;
                }
            }
            catch { return null; }
        }

        /// <summary>Die Steam-Bibliotheken: der Steam-Ordner selbst und die aus steamapps\libraryfolders.vdf.</summary>
        public static List<string> Libraries(string steamPath)
        {
            // The Steam folder is always the first library.
            var libs = new List<string> { steamPath };
            var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                // Je Bibliothek eine Zeile "path" "D:\\SteamLibrary".
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                    libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            // Folders that do not exist are dropped, and a path listed twice, ignoring case, is
            // kept once.
            return libs.Where(Directory.Exists).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Die Unity- und Unreal-Spiele aller Bibliotheken, laut ihren appmanifest_*.acf.</summary>
        public static List<GameInfo> FindGames(string steamPath)
        {
            var games = new List<GameInfo>();
            // No Steam path gives an empty list.
            if (string.IsNullOrEmpty(steamPath) || !Directory.Exists(steamPath)) return games;
            foreach (var lib in Libraries(steamPath))
            {
                var apps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(apps)) continue;
                foreach (var acf in Directory.GetFiles(apps, "appmanifest_*.acf"))
                {
                    try
                    {
                        var text = File.ReadAllText(acf);
                        var dir = Path.Combine(apps, "common", Value(text, "installdir") ?? "");
                        if (!Directory.Exists(dir)) continue;
                        var g = GameInfo.FromPath(dir, Value(text, "name"), Value(text, "appid"));
                        // Only Unity and Unreal games are kept.
                        if (g.IsUnity || g.IsUnreal) games.Add(g);
                    }
                    catch { /* unlesbares Manifest oder Ordner: überspringen */ }
                }
            }
            return games;
        }

        static string Value(string acf, string key)
        {
            // The key goes into the pattern unescaped and the first match wins. An empty value
            // gives "", and only a missing key gives null.
            var m = Regex.Match(acf, @"""" + key + @"""\s+""([^""]*)""", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
