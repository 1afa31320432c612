/*
 * Manages the mod menus installed for one game, which a GameInfo describes. It lists installed
 * mods from the plugins and disabled directories, installs new ones from DLLs, .gsc scripts, Lua
 * files, folders and zip archives, and moves or deletes them. Installation branches by game kind
 * and layout, and every branch creates its destination through PrepareTarget or PrepareFileTarget.
 * Those two methods look up clashes via List and either throw ModExistsException or delete the old
 * copy first. Whether a mod is enabled depends on which directory it sits in, and a hidden JSON
 * marker can override its display name and carry a custom id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace ModMenuManager.Core
{
    /// <summary>
    /// Holds no state except DeleteHandler; every method reads the file system afresh, so results
    /// reflect the disk at the moment of the call.
    /// </summary>
    public static class ModStore
    {
        /// <summary>
        /// Serves as a file name inside a mod folder and as a suffix on a single-file mod's full
        /// path, so Foo.dll gets the sibling Foo.dll.modmenumanager.json.
        /// </summary>
        public const string MarkerFile = ".modmenumanager.json";

        /// <summary>
        /// These are compared against extensions lowered with ToLowerInvariant in Add, so every
        /// entry here must stay lower case.
        /// </summary>
        private static readonly string[] CompanionExt = { ".pdb", ".mdb", ".xml", ".bin", ".json", ".cfg", ".txt", ".png" };

        // ---------- Liste ----------

        public static List<ModEntry> List(GameInfo g)
        {
            // Enabled mods are scanned before disabled ones, and the scans are independent, so a
            // mod present in both directories appears twice. The final sort ignores case using the
            // current culture.
            var list = new List<ModEntry>();
            Scan(g, g.PluginsDir, true, list);
            Scan(g, g.DisabledDir, false, list);
            return list.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Appends one ModEntry per mod found in dir, tagged with the given enabled flag. Folders
        /// are skipped for script games, then loose files with the game's mod extension follow. A
        /// missing dir adds nothing.
        /// </summary>
        private static void Scan(GameInfo g, string dir, bool enabled, List<ModEntry> list)
        {
            if (!Directory.Exists(dir)) return;

            // Unterordner: jeder Ordner mit Menü-Dateien ist ein Modmenü.
            foreach (var sub in g.IsScript ? new string[0] : Directory.GetDirectories(dir))
            {
                // For Lua games, folders named in Ue4ssBuiltInMods are skipped, ignoring case.
                if (g.IsLua && GameInfo.Ue4ssBuiltInMods.Contains(Path.GetFileName(sub), StringComparer.OrdinalIgnoreCase))
                    continue;
                string[] dlls;
                // The recursive search looks for DLLs, or for .lua files in Lua games. The result
                // becomes the entry's Dlls and feeds both the timestamp and the choice of main
                // DLL.
                try { dlls = Directory.GetFiles(sub, g.IsLua ? "*.lua" : "*.dll", SearchOption.AllDirectories); }
                catch { continue; }   // Ordner gerade weg oder nicht lesbar
                var marker = ReadMarker(sub);
                // A folder is dropped only when it has no matching files, no marker and no entries
                // at all, so any non-empty folder is listed even without DLLs.
                if (dlls.Length == 0 && marker == null && !Directory.EnumerateFileSystemEntries(sub).Any()) continue;

                // A marker's name takes precedence over the folder name for display.
                var entry = new ModEntry
                {
                    Name = marker?.Name ?? Path.GetFileName(sub),
                    Path = sub, IsFolder = true, Enabled = enabled, CustomId = marker?.CustomId,
                    Dlls = dlls.ToList(),
                    Changed = SafeTime(sub, dlls),
                };
                // Lua folders get no version info. For other games, FillInfo reads it from the
                // main DLL, or does nothing when MainDll returns null.
                if (!g.IsLua) FillInfo(entry, MainDll(sub, dlls));
                list.Add(entry);
            }

            // Einzelne Menü-Dateien
            foreach (var file in Directory.GetFiles(dir, "*" + g.ModExt))
            {
                var marker = ReadMarker(file);
                var entry = new ModEntry
                {
                    Name = marker?.Name ?? Path.GetFileNameWithoutExtension(file),
                    CustomId = marker?.CustomId,
                    Path = file, IsFolder = false, Enabled = enabled,
                    Dlls = new List<string> { file },
                    Changed = File.GetLastWriteTime(file),
                };
                // Version info is read only for DLL games, since script and Lua files carry none.
                if (!g.IsScript && !g.IsLua) FillInfo(entry, file);
                list.Add(entry);
            }
        }

        /// <summary>
        /// Returns the latest write time among the found files, or the folder's own time when there
        /// are none. Any I/O failure, such as a file vanishing mid-scan, yields DateTime.MinValue
        /// so the scan can carry on.
        /// </summary>
        private static DateTime SafeTime(string dir, string[] dlls)
        {
            try { return dlls.Length > 0 ? dlls.Max(File.GetLastWriteTime) : Directory.GetLastWriteTime(dir); }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Prefers the DLL whose name equals the folder name, ignoring case, and otherwise picks
        /// the largest file. Example: folder Foo with Foo.dll at 10 KB and Lib.dll at 2 MB gives
        /// Foo.dll; without Foo.dll it gives Lib.dll.
        /// </summary>
        private static string MainDll(string dir, string[] dlls)
        {
            if (dlls.Length == 0) return null;
            string folder = Path.GetFileName(dir);
            return dlls.FirstOrDefault(d => string.Equals(Path.GetFileNameWithoutExtension(d), folder, StringComparison.OrdinalIgnoreCase))
                   ?? dlls.OrderByDescending(d => new FileInfo(d).Length).First();
        }

        private static void FillInfo(ModEntry e, string dll)
        {
            // A null path from MainDll means the folder held no files, so there is nothing to
            // read.
            if (dll == null) return;
            try
            {
                // Any failure to read version resources is swallowed by the catch below, leaving
                // Version and Description untouched.
                var vi = FileVersionInfo.GetVersionInfo(dll);
                // The product version is used first, falling back to the file version.
                string v = !string.IsNullOrWhiteSpace(vi.ProductVersion) ? vi.ProductVersion : vi.FileVersion;
                // Anything after the first '+' is cut off, so 1.2.3+abc becomes 1.2.3.
                if (!string.IsNullOrWhiteSpace(v)) e.Version = v.Split('+')[0];
                // The description is kept only when it differs from the file name without its
                // extension.
                if (!string.IsNullOrWhiteSpace(vi.FileDescription) && vi.FileDescription != Path.GetFileNameWithoutExtension(dll))
                    e.Description = vi.FileDescription;
            }
            catch { }
        }

        // ---------- Marker (versteckte JSON) ----------

        /// <summary>Wohin der Marker kommt: bei Ordnern ins Verzeichnis,
        /// bei einzelnen Dateien als Geschwister daneben.</summary>
        public static string MarkerPath(string modPath)
        {
            // A path counts as a single file when it exists as a file or ends in .dll or .gsc. The
            // extension test lets a file that is not written yet, or was just deleted, still map
            // to its sibling marker. Every other path, including a missing .lua path, is treated
            // as a folder.
            bool isFile = File.Exists(modPath) || modPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || modPath.EndsWith(".gsc", StringComparison.OrdinalIgnoreCase);
            return isFile ? modPath + MarkerFile : Path.Combine(modPath, MarkerFile);
        }

        public static ModMarker ReadMarker(string modPath)
        {
            string mp = MarkerPath(modPath);
            // Returns null when there is no marker. Any exception from Json.Load propagates to the
            // caller, which includes Scan during List.
            return File.Exists(mp) ? Json.Load<ModMarker>(mp) : null;
        }

        public static void WriteMarker(string modPath, ModMarker m)
        {
            // The marker is written to the same location ReadMarker looks, so a folder marker only
            // works if the folder already exists.
            Json.Save(MarkerPath(modPath), m);
        }

        // ---------- Einzeldatei ----------

        /// <summary>Ziel für eine neue Einzeldatei. Wirft ModExistsException wenn schon vorhanden
        /// (egal ob aktiv oder aus). Mit overwrite=true wird die alte stattdessen ersetzt.</summary>
        public static string PrepareFileTarget(GameInfo g, string fileName, bool overwrite)
        {
            // The original extension is replaced by the game's mod extension after sanitising, so
            // "My Mod.dll" becomes "My Mod" followed by ModExt.
            string name = SafeName(Path.GetFileNameWithoutExtension(fileName)) + g.ModExt;
            // Clash detection runs over both directories through List and compares file names
            // ignoring case, so a disabled copy also blocks the install.
            var existing = List(g).FirstOrDefault(m => !m.IsFolder
                && string.Equals(Path.GetFileName(m.Path), name, StringComparison.OrdinalIgnoreCase));
            string dir = g.PluginsDir;
            if (existing != null)
            {
                if (!overwrite) throw new ModExistsException(existing.Name);
                // An overwritten mod keeps its state, because the replacement goes to whichever
                // directory held the old copy.
                dir = existing.Enabled ? g.PluginsDir : g.DisabledDir;
                // The old file and its sibling marker are removed before the path is returned; the
                // caller then writes the new file there.
                DeleteMod(existing.Path);
            }
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        // Modmenü samt Marker löschen (bei Dateien liegt der Marker als Geschwister daneben)
        private static void DeleteMod(string path)
        {
            // The mod itself goes through DeleteHandler, but the sibling marker is deleted
            // directly. For a folder, path plus MarkerFile names a file beside the folder, and the
            // folder's own marker is removed together with the folder.
            DeletePath(path);
            string mp = path + MarkerFile;
            if (File.Exists(mp)) File.Delete(mp);
        }

        public static string SafeName(string name)
        {
            // A null name becomes empty before sanitising.
            name = (name ?? "").Trim();
            // Characters that are invalid on the platform, and the reserved set in the regex,
            // become underscores; afterwards surrounding spaces and dots are trimmed.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = Regex.Replace(name, @"[\\/:*?""<>|]", "_").Trim(' ', '.');
            // An empty result falls back to ModMenu, so both "..." and "  " yield ModMenu.
            return name.Length > 0 ? name : "ModMenu";
        }

        public static ModEntry Find(GameInfo g, string folderName)
        {
            // The name without extension also counts for single files, so "Foo" finds a
            // single-file "Foo.dll", but not a folder named "Foo.Bar".
            return List(g).FirstOrDefault(m =>
                    string.Equals(m.FolderName, folderName, StringComparison.OrdinalIgnoreCase)
                 || (!m.IsFolder && string.Equals(Path.GetFileNameWithoutExtension(m.Path), folderName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Legt den Zielordner an. Wirft ModExistsException wenn schon vorhanden (aktiv oder aus).
        /// Mit overwrite=true wird die alte Version (egal ob aktiv) stattdessen ersetzt.</summary>
        public static string PrepareTarget(GameInfo g, string modName, bool overwrite)
        {
            // The sanitised name serves both as the lookup key for Find and as the new folder's
            // name.
            string folder = SafeName(modName);
            var existing = Find(g, folder);
            string dir = g.PluginsDir;

            if (existing != null)
            {
                if (!overwrite) throw new ModExistsException(existing.Name);
                // This follows the same overwrite rule as PrepareFileTarget. Find may also match a
                // single file by its stem, and that file is then deleted to make way for the
                // folder.
                dir = existing.Enabled ? g.PluginsDir : g.DisabledDir;
                DeleteMod(existing.Path);
            }
            string target = Path.Combine(dir, folder);
            // The folder is created empty and its path is returned for the caller to fill.
            Directory.CreateDirectory(target);
            return target;
        }

        /// <summary>Sinnvoller Modmenü-Name aus einem Dateinamen: ohne Endung und ohne "-version"-Suffix.</summary>
        public static string GuessName(string path)
        {
            string n = Path.GetFileNameWithoutExtension(path);
            // Autor-Name-1.2.3.zip → Name
            var bepin = Regex.Match(n, @"^(?:[^-]+-)?(.+?)-\d+\.\d+(\.\d+)*$");
            // The name is shortened only for .zip paths; the author part before the first hyphen
            // is optional. Example: Author-CoolMenu-1.2.3.zip and CoolMenu-1.2.zip both give
            // CoolMenu, while Foo-1.2.dll stays Foo-1.2.
            if (bepin.Success && Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)) n = bepin.Groups[1].Value;
            return SafeName(n);
        }

        // ---------- Hinzufügen ----------

        /// <summary>Mehrere Pfade auf einmal: .dll-Dateien aus demselben Ordner werden zu einem Modmenü
        /// zusammengefasst (samt Begleitdateien), Ordner und .zip kommen einzeln dazu.</summary>
        public static List<string> Add(GameInfo g, IEnumerable<string> paths, bool overwrite, string nameOverride = null)
        {
            var all = paths.ToList();
            // Script and Lua games are handled entirely by their own methods; everything below
            // serves DLL games.
            if (g.IsScript) return AddScripts(g, all, overwrite, nameOverride);
            if (g.IsLua) return AddLua(g, all, overwrite, nameOverride);

            var added = new List<string>();

            // Einzelne .dll-Dateien
            var dlls = all.Where(p => File.Exists(p) && p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();
            var rest = all.Except(dlls).ToList();
            // For loose-file games, every DLL becomes its own single-file mod, and nameOverride
            // applies only when exactly one DLL was given. Clearing dlls keeps the grouping step
            // below from handling them a second time.
            if (!g.ModsAsFolders)
            {
                // Spiele ohne Mod-Ordner: jede .dll kommt einzeln direkt rein
                foreach (var f in dlls)
                {
                    string target = PrepareFileTarget(g, nameOverride != null && dlls.Count == 1 ? nameOverride : Path.GetFileName(f), overwrite);
                    File.Copy(f, target, true);
                    added.Add(target);
                }
                dlls.Clear();
            }
            // nameOverride only applies when the batch makes one mod: one DLL group, or one folder
            // or archive. Otherwise each mod keeps its own name.
            if (dlls.GroupBy(Path.GetDirectoryName).Count() + rest.Count > 1) nameOverride = null;
            // Example: two DLLs from one folder plus one zip give 1 + 1 = 2 in the check above, so
            // the override has already been dropped here.
            foreach (var grp in dlls.GroupBy(Path.GetDirectoryName))
            {
                // The largest DLL in each source folder names the group. GuessName shortens only
                // .zip names, so here it yields the DLL's sanitised stem.
                string coreDll = grp.OrderByDescending(f => new FileInfo(f).Length).First();
                string name = nameOverride ?? GuessName(coreDll);
                string target = PrepareTarget(g, name, overwrite);
                foreach (var f in grp)
                {
                    File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
                    // Begleitdateien (z.B. <Name>.pdb, <Name>.cfg, <Name>.Core.bin) mitnehmen
                    string stem = Path.GetFileNameWithoutExtension(f);
                    // Siblings share the DLL's stem, so Foo.dll pulls in Foo.pdb and Foo.Core.bin
                    // but not Bar.cfg. Other DLLs are skipped so that only the DLLs the caller
                    // chose get copied, and .update files are excluded.
                    foreach (var sib in Directory.GetFiles(Path.GetDirectoryName(f), stem + ".*"))
                    {
                        string ext = Path.GetExtension(sib).ToLowerInvariant();
                        if (sib == f || ext == ".dll" || ext == ".update") continue;
                        if (CompanionExt.Contains(ext) || sib.EndsWith(".Core.bin", StringComparison.OrdinalIgnoreCase))
                            File.Copy(sib, Path.Combine(target, Path.GetFileName(sib)), true);
                    }
                }
                added.Add(target);
            }

            foreach (var p in rest)
            {
                if (Directory.Exists(p))
                {
                    // A folder with no DLL anywhere below it is rejected with a message, whatever
                    // the layout.
                    if (!Directory.EnumerateFiles(p, "*.dll", SearchOption.AllDirectories).Any())
                        throw new UserMessageException("Im Ordner „" + Path.GetFileName(p) + "“ ist keine .dll – das ist kein Modmenü.");
                    if (!g.ModsAsFolders)
                    {
                        // Loose-Datei-Spiele: alle .dll im Ordner einzeln rein (eigener Zweig, kommt nie mehr hierher)
                        added.AddRange(Add(g, Directory.GetFiles(p, "*.dll", SearchOption.AllDirectories), overwrite));
                        continue;
                    }
                    // The folder is copied whole, named by nameOverride or by its own sanitised
                    // name.
                    string target = PrepareTarget(g, nameOverride ?? SafeName(Path.GetFileName(p)), overwrite);
                    CopyDir(p, target);
                    added.Add(target);
                }
                else if (File.Exists(p) && p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // Folder-layout games get one mod folder from the archive through AddZip,
                    // while loose-file games may get several DLLs through AddZipMelon.
                    if (g.ModsAsFolders) added.Add(AddZip(g, p, overwrite, nameOverride));
                    else added.AddRange(AddZipMelon(g, p, overwrite));
                }
                else if (File.Exists(p))
                {
                    // Any other existing file aborts the whole batch with a message. Mods added
                    // earlier in the loop stay installed.
                    switch (Path.GetExtension(p).ToLowerInvariant())
                    {
                        case ".cs": throw new UserMessageException("Das ist Quellcode (.cs). Nutze dafür „Eigenes Modmenü (Code)“ – dort wird er gebaut.");
                        case ".rar": case ".7z": throw new UserMessageException("„" + Path.GetFileName(p) + "“: .rar/.7z bitte erst entpacken und dann die .dll oder den Ordner hinzufügen.");
                        default: throw new UserMessageException("„" + Path.GetFileName(p) + "“ ist kein Modmenü (erwartet: .dll, .zip oder Ordner).");
                    }
                }
            }
            return added;
        }

        // ---------- Black Ops 2: Einzeldatei-Modmenüs (.gsc) ----------

        private static List<string> AddScripts(GameInfo g, List<string> paths, bool overwrite, string nameOverride)
        {
            // Every .gsc script becomes a single-file mod; paths that exist as neither a file nor
            // a folder are skipped without a message.
            var added = new List<string>();
            foreach (var p in paths)
            {
                if (Directory.Exists(p))
                {
                    var gscs = Directory.GetFiles(p, "*.gsc", SearchOption.AllDirectories);
                    if (gscs.Length == 0) throw new UserMessageException("Im Ordner „" + Path.GetFileName(p) + "“ ist kein .gsc-Skript.");
                    // Folder contents go through this method again without nameOverride, so each
                    // script keeps its own file name.
                    added.AddRange(AddScripts(g, gscs.ToList(), overwrite, null));
                }
                else if (File.Exists(p) && p.EndsWith(".gsc", StringComparison.OrdinalIgnoreCase))
                {
                    // nameOverride applies only when this call received exactly one path, and
                    // PrepareFileTarget swaps in the game's extension.
                    string target = PrepareFileTarget(g, nameOverride != null && paths.Count == 1 ? nameOverride : Path.GetFileName(p), overwrite);
                    File.Copy(p, target, true);
                    added.Add(target);
                }
                else if (File.Exists(p) && p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using (var zip = ZipFile.OpenRead(p))
                    {
                        // Only each entry's file name is used, so folders inside the archive are
                        // flattened. Two scripts with the same name therefore map to one target,
                        // and the second is treated like any existing mod by PrepareFileTarget.
                        var scripts = zip.Entries.Where(e => e.Name.EndsWith(".gsc", StringComparison.OrdinalIgnoreCase)).ToList();
                        if (scripts.Count == 0) throw new UserMessageException("In „" + Path.GetFileName(p) + "“ ist kein .gsc-Skript.");
                        foreach (var en in scripts)
                        {
                            string target = PrepareFileTarget(g, en.Name, overwrite);
                            en.ExtractToFile(target, true);
                            added.Add(target);
                        }
                    }
                }
                else if (File.Exists(p))
                    throw new UserMessageException("„" + Path.GetFileName(p) + "“ ist kein Black-Ops-2-Modmenü (erwartet: .gsc, .zip oder Ordner).");
            }
            return added;
        }

        // ---------- Unreal Engine (UE4SS): Lua-Mods ----------
        // Auswahl: lose .lua (zusammen ein Mod), Ordner mit Scripts\main.lua, Scripts-Ordner,
        // Sammelordner mit mehreren Mods oder .zip mit Scripts\main.lua bzw. main.lua.

        private static List<string> AddLua(GameInfo g, List<string> paths, bool overwrite, string nameOverride)
        {
            var added = new List<string>();

            // 1) lose .lua-Dateien: zusammen ein Mod; die main.lua (sonst die erste) bestimmt den Namen und wird zu Scripts\main.lua
            var luas = paths.Where(p => File.Exists(p) && p.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)).ToList();
            // nameOverride only applies when the batch makes one mod: the loose files, or one folder
            // or archive. Otherwise each mod keeps its own name.
            if ((luas.Count > 0 ? 1 : 0) + paths.Except(luas).Count() > 1) nameOverride = null;
            // Example: three loose .lua files plus one folder give 1 + 1 = 2 in the check above,
            // so no override applies.
            if (luas.Count > 0)
            {
                // The chosen file is stored as Scripts/main.lua, while the rest keep their names.
                // Example: Tool.lua and Helper.lua give a mod named Tool containing
                // Scripts/main.lua and Scripts/Helper.lua.
                string main = luas.FirstOrDefault(f => Path.GetFileName(f).Equals("main.lua", StringComparison.OrdinalIgnoreCase)) ?? luas[0];
                string name = nameOverride ?? LuaModName(main);
                string target = PrepareTarget(g, name, overwrite);
                string scripts = Path.Combine(target, "Scripts"); Directory.CreateDirectory(scripts);
                foreach (var f in luas) File.Copy(f, Path.Combine(scripts, f == main ? "main.lua" : Path.GetFileName(f)), true);
                EnableLua(g, target);
                added.Add(target);
            }

            // 2) Ordner und .zip
            foreach (var p in paths.Except(luas))
            {
                if (Directory.Exists(p))
                {
                    // Four shapes are told apart. A folder holding Scripts/main.lua is copied as
                    // it is. A folder named Scripts with main.lua stands for its parent. Another
                    // folder with main.lua becomes the Scripts folder of a new mod. Anything else
                    // is searched for nested mods.
                    string source;
                    if (File.Exists(Path.Combine(p, "Scripts", "main.lua"))) source = p;            // Mod-Ordner
                    else if (File.Exists(Path.Combine(p, "main.lua")) && Path.GetFileName(p).Equals("Scripts", StringComparison.OrdinalIgnoreCase))
                        source = Path.GetDirectoryName(p);                                            // Scripts-Ordner direkt
                    else if (File.Exists(Path.Combine(p, "main.lua"))) source = null;                 // ein .lua-Mod ohne Unterordner
                    else
                    {
                        // Sammlung: jeder Unterordner mit Scripts\main.lua ist ein Mod
                        var found = Directory.GetFiles(p, "main.lua", SearchOption.AllDirectories)
                            .Where(f => Path.GetFileName(Path.GetDirectoryName(f)).Equals("Scripts", StringComparison.OrdinalIgnoreCase)).ToList();
                        if (found.Count == 0) throw new UserMessageException("Im Ordner „" + Path.GetFileName(p) + "“ ist kein UE4SS-Lua-Mod (Scripts\\main.lua fehlt).");
                        // Each mod root lies two levels above a found main.lua, and Distinct drops
                        // repeats. The recursive call, made without nameOverride, then takes the
                        // mod-folder branch for every root.
                        added.AddRange(AddLua(g, found.Select(f => Path.GetDirectoryName(Path.GetDirectoryName(f))).Distinct().ToList(), overwrite, null));
                        continue;
                    }
                    // When source is the parent of a Scripts folder, the name comes from that
                    // parent; otherwise it comes from p itself.
                    string name = nameOverride ?? SafeName(Path.GetFileName(source ?? p));
                    string target = PrepareTarget(g, name, overwrite);
                    if (source != null) CopyDir(source, target);
                    else CopyDir(p, Path.Combine(target, "Scripts"));
                    // EnableLua runs after copying, so an enabled.txt shipped with the mod is
                    // replaced by an empty one.
                    EnableLua(g, target);
                    added.Add(target);
                }
                else if (File.Exists(p) && p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    added.AddRange(AddLuaZip(g, p, overwrite, nameOverride));
                else if (File.Exists(p))
                    throw new UserMessageException("„" + Path.GetFileName(p) + "“ ist kein UE4SS-Modmenü (erwartet: .lua, .zip oder Ordner).");
            }
            return added;
        }

        private static string LuaModName(string luaFile)
        {
            string dir = Path.GetDirectoryName(luaFile);
            string file = Path.GetFileNameWithoutExtension(luaFile);
            // main.lua im Scripts-Ordner → Name kommt vom Mod-Ordner, sonst vom Dateinamen
            if (!file.Equals("main", StringComparison.OrdinalIgnoreCase)) return SafeName(file);
            if (Path.GetFileName(dir).Equals("Scripts", StringComparison.OrdinalIgnoreCase)) dir = Path.GetDirectoryName(dir);
            return SafeName(Path.GetFileName(dir));
        }

        private static List<string> AddLuaZip(GameInfo g, string zipPath, bool overwrite, string nameOverride)
        {
            var added = new List<string>();
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Entries with an empty Name are directory entries and are ignored throughout.
                var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                // Backslashes become slashes and leading slashes are removed, so entry names from
                // different archivers compare alike.
                static string Norm(ZipArchiveEntry e) => e.FullName.Replace('\\', '/').TrimStart('/');
                // An archive containing the UE4SS runtime itself is rejected before any folder is
                // created.
                if (entries.Any(e => Regex.IsMatch(Norm(e), @"(^|/)(ue4ss/UE4SS\.dll|dwmapi\.dll)$", RegexOptions.IgnoreCase)))
                    throw new UserMessageException("Das ist UE4SS selbst und kein Modmenü. Nutze dafür den Knopf „UE4SS installieren“.");

                // Each distinct folder in front of Scripts/main.lua is one mod root, and an empty
                // root means Scripts sits at the top of the archive. Example:
                // Cool/Scripts/main.lua gives the root Cool.
                var roots = entries
                    .Select(e => Regex.Match(Norm(e), @"^(.*?)(?:^|/)?Scripts/main\.lua$", RegexOptions.IgnoreCase))
                    .Where(m => m.Success).Select(m => m.Groups[1].Value.TrimEnd('/')).Distinct().ToList();
                bool bareRoot = false;
                // Without any Scripts/main.lua, the first main.lua found marks the root, and
                // bareRoot sends that root's contents into the mod's Scripts subfolder. Example:
                // Cool/main.lua gives 13 − 8 − 1 = 4 characters, which is Cool; a top-level
                // main.lua gives an empty root.
                if (roots.Count == 0)
                {
                    var main = entries.FirstOrDefault(e => e.Name.Equals("main.lua", StringComparison.OrdinalIgnoreCase));
                    if (main == null) throw new UserMessageException("In „" + Path.GetFileName(zipPath) + "“ ist kein UE4SS-Lua-Mod (main.lua fehlt).");
                    var m = Norm(main); roots.Add(m.Length > "main.lua".Length ? m.Substring(0, m.Length - "main.lua".Length - 1) : "");
                    bareRoot = true;
                }

                foreach (var root in roots)
                {
                    string prefix = root.Length == 0 ? "" : root + "/";
                    // The override is used only for a single root. Otherwise the root's last
                    // folder names the mod, or the archive name through GuessName when the root is
                    // empty.
                    string name = nameOverride != null && roots.Count == 1 ? nameOverride
                                : (root.Length > 0 ? SafeName(root.Split('/').Last()) : GuessName(zipPath));
                    string target = PrepareTarget(g, name, overwrite);
                    foreach (var entry in entries)
                    {
                        string n = Norm(entry);
                        // Everything under the prefix is extracted, not just Lua files, and an
                        // empty prefix takes in the whole archive.
                        if (!n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                        string rel = n.Substring(prefix.Length);
                        // CombineSafe aborts with a message if an entry's relative path would
                        // leave the mod folder.
                        string dest = CombineSafe(bareRoot ? Path.Combine(target, "Scripts") : target, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        entry.ExtractToFile(dest, true);
                    }
                    EnableLua(g, target);
                    added.Add(target);
                }
            }
            return added;
        }

        /// <summary>enabled.txt aktiviert den Lua-Mod; ein vorhandener Eintrag in mods.txt wird dafür entfernt.</summary>
        public static void EnableLua(GameInfo g, string modDir)
        {
            // Creates or empties enabled.txt in the mod folder. The mods.txt line is then matched
            // by the folder's name and removed.
            File.WriteAllText(Path.Combine(modDir, "enabled.txt"), "");
            SetModsTxt(g, Path.GetFileName(modDir), null);
        }

        /// <summary>Zeile des Mods in mods\mods.txt an- oder ausschalten; null = Zeile entfernen.
        /// Steht der Mod nicht drin, bleibt die Datei beim An-/Ausschalten unverändert.</summary>
        public static void SetModsTxt(GameInfo g, string modName, bool? enabled)
        {
            // mods.txt is looked up directly in PluginsDir, and nothing happens when it is
            // missing.
            string path = Path.Combine(g.PluginsDir, "mods.txt");
            if (!File.Exists(path)) return;
            var lines = File.ReadAllLines(path).ToList();
            bool found = false;
            // The loop runs backwards so that RemoveAt does not shift lines it has yet to visit;
            // every matching line is handled, not only the first.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                // A line matches as a name, a colon and a single 0 or 1, with optional spaces;
                // names cannot contain ':' or ';', so lines starting with ';' never match.
                // Example: "  MyMod :1" yields MyMod and is rewritten as "MyMod : 1".
                var m = Regex.Match(lines[i], @"^\s*([^:;]+?)\s*:\s*[01]\s*$");
                if (!m.Success || !m.Groups[1].Value.Equals(modName, StringComparison.OrdinalIgnoreCase)) continue;
                if (enabled == null) { lines.RemoveAt(i); }
                else { lines[i] = m.Groups[1].Value + " : " + (enabled.Value ? "1" : "0"); found = true; }
            }
            if (enabled != null && !found) return;   // Mod steht nicht drin: nichts eintragen
            // When enabled is null, the file is rewritten even if no line matched.
            File.WriteAllLines(path, lines);
        }

        /// <summary>BepInEx-Zip: mit plugins/-Ordner (plugins, patchers, config) oder flach ab dem gemeinsamen
        /// Wurzelordner. Backslashes und führender Slash in Eintragsnamen werden vereinheitlicht.</summary>
        public static string AddZip(GameInfo g, string zipPath, bool overwrite, string nameOverride = null)
        {
            // The using declaration keeps the archive open until the method returns, after all
            // extraction is done.
            using var zip = ZipFile.OpenRead(zipPath);
            var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
            static string Norm(ZipArchiveEntry e) => e.FullName.Replace('\\', '/').TrimStart('/');
            // Archives containing the BepInEx or MelonLoader runtimes, or no DLL at all, are
            // rejected before any folder is created or deleted.
            if (entries.Any(e => Regex.IsMatch(Norm(e), @"(^|/)BepInEx/core/BepInEx(\.Core)?\.dll$", RegexOptions.IgnoreCase)))
                throw new UserMessageException("Das ist BepInEx selbst und kein Modmenü. Nutze dafür den Knopf „BepInEx installieren“.");
            if (entries.Any(e => Regex.IsMatch(Norm(e), @"(^|/)MelonLoader/(net35/|net6/)?MelonLoader\.dll$", RegexOptions.IgnoreCase)))
                throw new UserMessageException("Das ist MelonLoader selbst und kein Modmenü. Nutze dafür den Knopf „MelonLoader installieren“.");
            if (!entries.Any(e => e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                throw new UserMessageException("In „" + Path.GetFileName(zipPath) + "“ ist keine .dll – das ist kein Modmenü."
                    + (entries.Any(e => e.Name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)) ? " Es enthält Quellcode – nutze „Eigenes Modmenü (Code)“." : ""));

            string name = nameOverride;
            var manifest = entries.FirstOrDefault(e => Norm(e).Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
            // The manifest must sit at the archive's top level. The first "name" string in it is
            // taken by regex, without parsing the JSON.
            if (name == null && manifest != null)
            {
                using (var sr = new StreamReader(manifest.Open()))
                {
                    var m = Regex.Match(sr.ReadToEnd(), @"""name""\s*:\s*""([^""]+)""");
                    if (m.Success) name = m.Groups[1].Value;
                }
            }
            // The name is chosen from nameOverride first, then the manifest, then the archive
            // name, and the result always passes through SafeName.
            name = SafeName(name ?? GuessName(zipPath));

            // (Eintrag, Ziel, nur-wenn-fehlt)
            var plan = new List<(ZipArchiveEntry e, string dest, bool skipIfExists)>();
            // Modmenü mit fertigem plugins/-Ordner: plugins\→Mod-Ordner, patchers\→BepInEx\patchers, config\→config.
            // Vorhandene Config-Dateien bleiben erhalten. Alles andere wird nicht übernommen.
            bool hasPlugins = entries.Any(e => Regex.IsMatch(Norm(e), @"(^|/)plugins/.+", RegexOptions.IgnoreCase));
            string target = null;
            // The mod folder is created lazily on first use, so PrepareTarget's clash check and
            // deletion run exactly once.
            string GetTarget() => target ?? (target = PrepareTarget(g, name, overwrite));
            if (hasPlugins)
            {
                foreach (var e in entries)
                {
                    // The lazy prefix finds the first plugins, patchers or config folder at any
                    // depth. Example: Pack/BepInEx/plugins/Cool/Cool.dll gives kind plugins and
                    // rel Cool/Cool.dll. Entries outside these folders are dropped.
                    var mm = Regex.Match(Norm(e), @"^(?:.*?/)?(plugins|patchers|config)/(.+)$", RegexOptions.IgnoreCase);
                    if (!mm.Success) continue;
                    string kind = mm.Groups[1].Value.ToLowerInvariant();
                    string rel = mm.Groups[2].Value;
                    // Plugin files go into the mod folder, and patchers go under BepInExDir.
                    if (kind == "plugins") plan.Add((e, CombineSafe(GetTarget(), rel), false));
                    else if (kind == "patchers") plan.Add((e, CombineSafe(Path.Combine(g.BepInExDir, "patchers"), rel), false));
                    else plan.Add((e, CombineSafe(g.ConfigDir, rel), true));
                }
            }
            else
            {
                // Sonst alles ab dem gemeinsamen Wurzelordner in den Mod-Ordner
                string prefix = CommonDir(entries.Select(e => Norm(e)).ToList());
                // Example: Cool/Cool.dll and Cool/readme.txt share the prefix Cool/, so both land
                // at the top of the mod folder. A manifest.json or icon.png left at the top after
                // stripping is not copied.
                foreach (var e in entries)
                {
                    string rel = Norm(e).Substring(prefix.Length);
                    if (rel.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)) continue;
                    if (rel.Equals("icon.png", StringComparison.OrdinalIgnoreCase)) continue;
                    plan.Add((e, CombineSafe(GetTarget(), rel), false));
                }
            }

            GetTarget(); // auch ein (nach den Regeln) leeres Archiv bekommt einen Ordner
            foreach (var (e, dest, skipIfExists) in plan)
            {
                // Only config entries can be skipped; every other entry overwrites whatever is
                // there.
                if (skipIfExists && File.Exists(dest)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                e.ExtractToFile(dest, true);
            }
            // This is never null, because GetTarget has run above.
            return target;   // Ordner des Mods
        }

        /// <summary>MelonLoader-Zip: Mods\*.dll kommen einzeln in den Mods-Ordner, UserLibs\ und Plugins\ an ihren Platz,
        /// UserData\ in den Config-Ordner (ohne Vorhandenes zu überschreiben). Ohne Mods\-Ordner ist jede .dll ein Mod.</summary>
        public static List<string> AddZipMelon(GameInfo g, string zipPath, bool overwrite)
        {
            var added = new List<string>();
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                static string Norm(ZipArchiveEntry e) => e.FullName.Replace('\\', '/').TrimStart('/');
                if (entries.Any(e => Regex.IsMatch(Norm(e), @"(^|/)MelonLoader/(net35/|net6/)?MelonLoader\.dll$", RegexOptions.IgnoreCase)))
                    throw new UserMessageException("Das ist MelonLoader selbst und kein Modmenü. Nutze dafür den Knopf „MelonLoader installieren“.");
                if (entries.Any(e => Regex.IsMatch(Norm(e), @"(^|/)BepInEx/core/BepInEx(\.Core)?\.dll$", RegexOptions.IgnoreCase)))
                    throw new UserMessageException("Das ist BepInEx und passt nicht zu diesem Spiel (das Spiel nutzt MelonLoader).");
                if (!entries.Any(e => e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                    throw new UserMessageException("In „" + Path.GetFileName(zipPath) + "“ ist keine .dll – das ist kein Modmenü.");

                // The standard layout needs a DLL directly inside a Mods folder at any depth. Only
                // then are Mods, UserLibs, Plugins and UserData used; otherwise every DLL becomes
                // a mod and all other files are ignored.
                bool standard = entries.Any(e => Regex.IsMatch(Norm(e), @"(^|/)Mods/[^/]+\.dll$", RegexOptions.IgnoreCase));
                var plan = new List<(ZipArchiveEntry e, string dest, bool skipIfExists, bool isMod)>();
                foreach (var e in entries)
                {
                    string n = Norm(e);
                    if (standard)
                    {
                        var mm = Regex.Match(n, @"^(?:.*?/)?(Mods|UserLibs|Plugins|UserData)/(.+)$", RegexOptions.IgnoreCase);
                        if (!mm.Success) continue;
                        // UserLibs and Plugins go under the game folder, and UserData goes to
                        // ConfigDir without overwriting existing files.
                        string kind = mm.Groups[1].Value.ToLowerInvariant();
                        string rel = mm.Groups[2].Value;
                        // A null destination marks a mod whose target is decided later, in the
                        // extraction loop.
                        if (kind == "mods") plan.Add((e, null, false, true));           // .dll werden einzeln einsortiert
                        else if (kind == "userlibs") plan.Add((e, CombineSafe(Path.Combine(g.Folder, "UserLibs"), rel), false, false));
                        else if (kind == "plugins") plan.Add((e, CombineSafe(Path.Combine(g.Folder, "Plugins"), rel), false, false));
                        else plan.Add((e, CombineSafe(g.ConfigDir, rel), true, false));
                    }
                    else if (e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        plan.Add((e, null, false, true));                                 // flaches Archiv: jede .dll ist ein Mod
                }

                foreach (var (e, dest, skipIfExists, isMod) in plan)
                {
                    string final = dest;
                    if (isMod)
                    {
                        // Non-DLL files under Mods are skipped. Each DLL gets its own
                        // PrepareFileTarget call, which flattens subfolders to the bare file name
                        // and deletes or rejects any clashing mod at this point.
                        if (!e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                        final = PrepareFileTarget(g, e.Name, overwrite);
                        added.Add(final);
                    }
                    // Only UserData entries can be skipped because they already exist.
                    if (skipIfExists && File.Exists(final)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(final));
                    e.ExtractToFile(final, true);
                }
            }
            return added;
        }

        /// <summary>Gemeinsames Wurzelverzeichnis aller Archiveinträge (ohne die letzte Ordnerebene).</summary>
        private static string CommonDir(List<string> names)
        {
            // Walks the first name's folder segments, keeping each prefix that every name starts
            // with, ignoring case; the final file segment is never included. Example: a/b/x.dll
            // and a/c/y.dll give "a/", while a lone x.dll gives "".
            if (names.Count == 0) return "";
            var first = names[0].Split('/');
            string dir = "";
            for (int i = 0; i < first.Length - 1; i++)
            {
                string candidate = dir + first[i] + "/";
                if (!names.All(n => n.StartsWith(candidate, StringComparison.OrdinalIgnoreCase))) break;
                dir = candidate;
            }
            return dir;
        }

        /// <summary>Sicherheitsnetz gegen Path-Traversal / Zip-Slip: der Zielpfad muss unter root bleiben.</summary>
        public static string CombineSafe(string root, string rel)
        {
            // Both paths are made absolute, and the root gets exactly one trailing separator, so a
            // sibling such as ModsX is not mistaken for a folder inside Mods. Example: ../evil.dll
            // resolves outside the root and throws, while sub/a.dll passes.
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            string baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new UserMessageException("Ungültiger Pfad im Archiv: " + rel);
            return full;
        }

        public static void CopyDir(string src, string dest)
        {
            // Copies recursively and overwrites existing files; files already in dest that have no
            // counterpart in src are left in place.
            Directory.CreateDirectory(dest);
            foreach (var f in Directory.GetFiles(src))
                File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(src))
                CopyDir(d, Path.Combine(dest, Path.GetFileName(d)));
        }

        // ---------- An/Ausschalten & Entfernen ----------

        public static string SetEnabled(GameInfo g, ModEntry m, bool enabled)
        {
            // When the state already matches, nothing moves and the current path is returned.
            if (m.Enabled == enabled) return m.Path;
            string destDir = enabled ? g.PluginsDir : g.DisabledDir;
            Directory.CreateDirectory(destDir);
            // The mod keeps its name in the other directory. An item already there is replaced: a
            // folder through DeletePath, and so through DeleteHandler, and a file through
            // File.Delete.
            string dest = Path.Combine(destDir, Path.GetFileName(m.Path));
            try
            {
                if (m.IsFolder)
                {
                    if (Directory.Exists(dest)) DeletePath(dest);
                    Directory.Move(m.Path, dest);
                }
                else
                {
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(m.Path, dest);
                    // Single files bring their sibling marker along, while a folder's marker moves
                    // with the folder.
                    string mp = m.Path + MarkerFile;
                    if (File.Exists(mp))
                    {
                        if (File.Exists(dest + MarkerFile)) File.Delete(dest + MarkerFile);
                        File.Move(mp, dest + MarkerFile);
                    }
                }
            }
            catch (IOException) when (g.IsProcessRunning())
            {
                // I/O and access errors become this message only while the game process runs;
                // otherwise the original exception propagates.
                throw new UserMessageException("Das Spiel läuft gerade und hält die Dateien fest. Bitte erst das Spiel schließen.");
            }
            catch (UnauthorizedAccessException) when (g.IsProcessRunning())
            {
                throw new UserMessageException("Das Spiel läuft gerade und hält die Dateien fest. Bitte erst das Spiel schließen.");
            }
            // The entry is updated only after the move has succeeded.
            m.Path = dest;
            m.Enabled = enabled;
            // Enabling a Lua folder rewrites enabled.txt and clears its mods.txt line.
            if (g.IsLua && enabled && m.IsFolder) EnableLua(g, dest);
            return dest;
        }

        /// <summary>Austauschbar (z.B. Papierkorb); standardmäßig wird endgültig gelöscht.</summary>
        public static Action<string> DeleteHandler = DeletePermanently;

        /// <summary>
        /// Mod folders and files are deleted through here, while marker files and files replaced in
        /// SetEnabled are deleted directly.
        /// </summary>
        public static void DeletePath(string path) => DeleteHandler(path);

        public static void DeletePermanently(string path)
        {
            // Folders are deleted recursively, and a path that exists as neither a folder nor a
            // file is ignored.
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }

        public static void Remove(GameInfo g, ModEntry m)
        {
            // The mod and its sibling marker are deleted through DeleteMod. A failure is turned
            // into a message only while the game runs.
            try { DeleteMod(m.Path); }
            catch (IOException) when (g.IsProcessRunning())
            {
                throw new UserMessageException("Das Spiel läuft gerade und hält die Dateien fest. Bitte erst das Spiel schließen.");
            }
        }
    }
}
