using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ModMenuManager.Core
{
    /// <summary>Ein von uns verwaltetes Spiel + die standardmäßig eingesetzte Mod-Plattform.</summary>
    public sealed class GameInfo
    {
        /// <summary>Anzeigename (und Suchstichwort) des BO2-Plutonium-Eintrags – für die Erkennung von Hand angelegt.</summary>
        public const string PlutoniumName = "Call of Duty: Black Ops 2 Zombies (Plutonium)";

        /// <summary>
        /// Full path without a trailing separator, so that GetFileName and GetDirectoryName see the
        /// last folder name. Plutonium entries use …\storage\t6, and Unreal entries use the game
        /// root above Engine.
        /// </summary>
        public string Folder { get; private set; }
        public string Name { get; set; }
        public string SteamAppId { get; set; }

        /// <summary>
        /// May stay null when the folder has no usable EXE. Is64Bit, IsSevenDays and
        /// IsProcessRunning all handle that case.
        /// </summary>
        public string ExePath { get; private set; }
        public string DataDir { get; private set; }   // Mono: '<Spiel>_Data' im Spielordner
        public ModLoader Loader { get; set; }
        public bool IsMelon => Loader == ModLoader.MelonLoader;
        public bool IsScript => Loader == ModLoader.Plutonium;   // .gsc-Skriptmods statt .dll/.lua
        public bool IsLua => Loader == ModLoader.UE4SS;          // .lua-Mods, Mods/<Name>/Scripts/main.lua

        /// <summary>Unreal Engine: Pfad der '*-Shipping.exe' (UE4SS liegt im Ordner Win64 daneben); null sonst.</summary>
        public string ShippingExe { get; private set; }
        public string Win64Dir { get; private set; }
        /// <summary>
        /// Null when there is no Win64Dir, which happens for every non-Unreal game.
        /// </summary>
        public string Ue4ssDir => Win64Dir == null ? null : Path.Combine(Win64Dir, "ue4ss");
        public bool IsUnreal => ShippingExe != null;

        /// <summary>Endung der Plugin-Dateien dieser Plattform (.dll, .gsc oder .lua).</summary>
        public string ModExt => IsScript ? ".gsc" : IsLua ? ".lua" : ".dll";

        /// <summary>Plutonium-Wurzel (…\Plutonium – die Ordnerkette scripts\zm\mods steckt im Mod-Ordner).</summary>
        public string PlutoniumRoot => IsScript ? Path.GetDirectoryName(Path.GetDirectoryName(Folder)) : null;
        /// <summary>
        /// Two levels above Folder. For example, …\Plutonium\storage\t6 gives
        /// …\Plutonium\bin\plutonium-launcher-win32.exe.
        /// </summary>
        public string PlutoniumLauncher => IsScript ? Path.Combine(PlutoniumRoot, "bin", "plutonium-launcher-win32.exe") : null;

        /// <summary>Standard-Speicherordner von Plutonium (unter LocalAppData).</summary>
        public static string DefaultPlutoniumT6 => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Plutonium", "storage", "t6");

        /// <summary>Suchtext, mit dem es sich im Dashboard filtern lässt – ein BO-2-Spiel bekommt zusätzlich
        /// die üblichen Kurzformen zugesteckt, unter denen man es sucht.</summary>
        public string SearchText => IsScript ? Name + " cod bo2 bo 2 black ops t6 zombies plutonium" : Name;

        /// <summary>Liegen im Ordner t6zm.exe oder t6mp.exe – also BO2 per Klick?</summary>
        private static bool IsBo2Folder(string folder) =>
            File.Exists(Path.Combine(folder, "t6zm.exe")) || File.Exists(Path.Combine(folder, "t6mp.exe"));

        /// <summary>Ist der Ordner Plutoniums t6-Spielordner (…\Plutonium\storage\t6)?
        /// Worauf es hier ankommt: der Ordner heißt „t6“ und liegt in „storage“.</summary>
        public static bool IsPlutoniumT6Dir(string folder) =>
            string.Equals(Path.GetFileName(folder), "t6", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetFileName(Path.GetDirectoryName(folder) ?? ""), "storage", StringComparison.OrdinalIgnoreCase);

        /// <summary>Erkennt ein 7 Days to Die anhand der EXE (7DaysToDie.exe) – Mods per System.IO + Harmony.</summary>
        public bool IsSevenDays => !IsScript && !IsLua && ExePath != null &&
                                   Path.GetFileNameWithoutExtension(ExePath).StartsWith("7DaysToDie", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The order of checks matters. 7 Days to Die is labelled "7DTD-Mods" whatever
        /// Melon/BepInEx value Loader holds, because IsSevenDays is tested before IsMelon.
        /// </summary>
        public string LoaderName => IsScript ? "Plutonium" : IsLua ? "UE4SS" : IsSevenDays ? "7DTD-Mods" : IsMelon ? "MelonLoader" : "BepInEx";
        public string ManagedDir => DataDir == null ? null : Path.Combine(DataDir, "Managed");
        public string BepInExDir => Path.Combine(Folder, "BepInEx");          // nur BepInEx
        public string MelonDir => Path.Combine(Folder, "MelonLoader");        // nur MelonLoader
        /// <summary>
        /// Uses the same precedence as LoaderName, so a 7 Days to Die game gets Folder\Mods even
        /// with the default BepInEx loader.
        /// </summary>
        public string PluginsDir => IsScript ? Path.Combine(Folder, "scripts", "zm")
                                  : IsLua ? Path.Combine(Ue4ssDir, "Mods")
                                  : IsSevenDays ? Path.Combine(Folder, "Mods")
                                  : IsMelon ? Path.Combine(Folder, "Mods")
                                  : Path.Combine(BepInExDir, "plugins");
        public string DisabledDir => IsScript ? Path.Combine(Folder, "scripts", "zm_deaktiviert")
                                  : IsLua ? Path.Combine(Ue4ssDir, "Mods_deaktiviert")
                                  : IsSevenDays ? Path.Combine(Folder, "Mods_deaktiviert")
                                  : IsMelon ? Path.Combine(Folder, "Mods_deaktiviert")
                                  : Path.Combine(BepInExDir, "plugins_deaktiviert");
        public string CoreDir => Path.Combine(BepInExDir, "core");            // BepInEx-Loader-Assemblys
        public string ConfigDir => IsMelon ? Path.Combine(Folder, "UserData") : Path.Combine(BepInExDir, "config");

        /// <summary>Ordner-Mods: BepInEx landet in 'BepInEx/plugins' und Lua-Mods in 'ue4ss/Mods'.</summary>
        public bool ModsAsFolders => Loader == ModLoader.BepInEx || IsLua;

        /// <summary>Wo Bibliotheken eines Ordner-Mods liegen, die nachgeliefert werden können (BepInEx: core).</summary>
        public string[] LoaderLibDirs => IsMelon
            ? new[] { Path.Combine(MelonDir, "net35"), MelonDir, Path.Combine(Folder, "UserLibs") }
            : new[] { CoreDir };

        /// <summary>Unity-Spiel (_Data-Ordner oder UnityPlayer.dll im Spielordner).</summary>
        public bool IsUnity => DataDir != null || File.Exists(Path.Combine(Folder, "UnityPlayer.dll"));

        /// <summary>Skriptsprache des Spiels, anhand der Spieldaten erkannt (für den Hinweis in der
        /// Fehlermeldung, wenn ein Mod nicht passt):
        ///   GameAssembly.dll neben der EXE → IL2CPP (Unity)
        ///   Managed-Ordner       → Mono/.NET
        ///   sonst                → Unbekannt.</summary>
        public GameRuntime Runtime
        {
            get
            {
                // GameAssembly.dll is checked first, so it decides the result even when a Managed
                // folder also exists.
                if (File.Exists(Path.Combine(Folder, "GameAssembly.dll"))) return GameRuntime.Il2Cpp;
                if (ManagedDir != null && Directory.Exists(ManagedDir)) return GameRuntime.Mono;
                return GameRuntime.Unbekannt;
            }
        }

        /// <summary>
        /// Defaults to 64 bit when there is no EXE or its PE header cannot be read. Only a header
        /// that reads as x86 gives false.
        /// </summary>
        public bool Is64Bit => ExePath == null || PeHelper.Is64Bit(ExePath) != false;

        /// <summary>
        /// Any one of these core assembly names counts as installed.
        /// </summary>
        public bool BepInExInstalled =>
            File.Exists(Path.Combine(CoreDir, "BepInEx.dll")) ||
            File.Exists(Path.Combine(CoreDir, "BepInEx.Core.dll")) ||
            File.Exists(Path.Combine(CoreDir, "BepInEx.Unity.Mono.dll")) ||
            File.Exists(Path.Combine(CoreDir, "BepInEx.Unity.IL2CPP.dll"));

        public bool MelonInstalled =>
            File.Exists(Path.Combine(MelonDir, "net35", "MelonLoader.dll")) ||
            File.Exists(Path.Combine(MelonDir, "net6", "MelonLoader.dll")) ||
            File.Exists(Path.Combine(MelonDir, "MelonLoader.dll"));

        /// <summary>
        /// Both the dwmapi.dll in Win64 and ue4ss\UE4SS.dll must be present. One of them alone does
        /// not count.
        /// </summary>
        public bool Ue4ssInstalled =>
            Win64Dir != null &&
            File.Exists(Path.Combine(Win64Dir, "dwmapi.dll")) &&
            File.Exists(Path.Combine(Ue4ssDir, "UE4SS.dll"));

        /// <summary>
        /// Follows the LoaderName precedence. For 7 Days to Die, an existing Mods folder counts as
        /// installed.
        /// </summary>
        public bool LoaderInstalled => IsScript ? File.Exists(PlutoniumLauncher)
                                    : IsLua ? Ue4ssInstalled
                                    : IsSevenDays ? Directory.Exists(Path.Combine(Folder, "Mods"))
                                    : IsMelon ? MelonInstalled : BepInExInstalled;

        /// <summary>Versionsnummer des installierten Loaders.</summary>
        public string LoaderVersion
        {
            get
            {
                // Plutonium and 7 Days to Die have no version file here, so they report a fixed
                // label.
                if (IsScript) return LoaderInstalled ? "T6" : null;
                if (IsSevenDays) return LoaderInstalled ? "(Harmony)" : null;
                var dll = IsLua ? new[] { Path.Combine(Ue4ssDir, "UE4SS.dll") }.FirstOrDefault(File.Exists)
                     : IsMelon ? new[] { Path.Combine(MelonDir, "net35", "MelonLoader.dll"),
                                         Path.Combine(MelonDir, "net6", "MelonLoader.dll"),
                                         Path.Combine(MelonDir, "MelonLoader.dll") }
                               .FirstOrDefault(File.Exists)
                     : new[] { Path.Combine(CoreDir, "BepInEx.dll"), Path.Combine(CoreDir, "BepInEx.Core.dll") }
                       .FirstOrDefault(File.Exists);
                // Null means no loader DLL was found, which is the same as not installed.
                if (dll == null) return null;
                try
                {
                    // Es gibt zwei Werte: die Dateiversion ODER die "Product Version" aus der
                    // Ressource. Die meinen versch. Dinge – MelonLoader 0.7.3 z.B. hat die
                    // Dateiversion 0.7.0 (gleiche Engine wie 0.7.0), die Produktversion 0.7.3.
                    var vi = FileVersionInfo.GetVersionInfo(dll);
                    // Prefers ProductVersion and falls back to FileVersion when ProductVersion is
                    // blank.
                    var v = !string.IsNullOrWhiteSpace(vi.ProductVersion) ? vi.ProductVersion : vi.FileVersion;
                    // For UE4SS, only a value starting with a digit is accepted. Example:
                    // "0.7.3+abc123" is returned as "0.7.3".
                    if (!string.IsNullOrWhiteSpace(v) && (!IsLua || char.IsDigit(v[0])))
                        return v.Split('+')[0];          // Build-Anhang ("+abc123") weg
                }
                catch { }
                // An installed loader with no usable version string still reports a non-null
                // value.
                return IsLua ? "v4" : "installiert";
            }
        }

        /// <summary>
        /// Instances are only built through FromPath.
        /// </summary>
        private GameInfo() { }

        public static GameInfo FromPath(string path, string name = null, string steamAppId = null)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Kein Pfad angegeben.");
            var folder = path;
            // A file path (usually the EXE) is reduced to its folder. The original path is still
            // used further down to pick the EXE.
            if (File.Exists(path)) folder = Path.GetDirectoryName(path);
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Ordner nicht gefunden: " + folder);
            // Trailing separators are trimmed because otherwise GetFileName returns "" and
            // IsPlutoniumT6Dir could never match.
            folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // BO 2 per Klick: Wird im Dialog der Ordner deiner Black-Ops-2-Installation (mit t6mp.exe/t6zm.exe) gewählt,
            // nehmen wir stattdessen die Ordnerkette von Plutonium – sofern Plutonium sie schon angelegt hat.
            if (!IsPlutoniumT6Dir(folder) && IsBo2Folder(folder) && Directory.Exists(DefaultPlutoniumT6))
                folder = Path.GetFullPath(DefaultPlutoniumT6).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (IsPlutoniumT6Dir(folder))   // …\Plutonium\storage\t6
            {
                // Plutonium entries always get this fixed name, and any name passed in is ignored.
                // ExePath stays null until the launcher exists.
                var g = new GameInfo { Folder = folder, Loader = ModLoader.Plutonium, Name = PlutoniumName };
                if (File.Exists(g.PlutoniumLauncher)) g.ExePath = g.PlutoniumLauncher;
                return g;
            }

            var unrealRoot = UnrealRoot(folder);
            if (unrealRoot != null)
            {
                // UnrealRoot has already confirmed that this lookup finds a Shipping EXE, so
                // shipping is non-null here.
                var shipping = FindShippingExe(unrealRoot);
                var ug = new GameInfo
                {
                    Folder = unrealRoot, SteamAppId = steamAppId,
                    Loader = ModLoader.UE4SS, ShippingExe = shipping, Win64Dir = Path.GetDirectoryName(shipping)
                };
                // In Win64 liegen auch UE-Helfer-Exen (CrashReportClient), die es vertippen können
                ug.ExePath = Directory.GetFiles(unrealRoot, "*.exe").FirstOrDefault() ?? shipping;
                // When no name is given, the name comes from the first EXE in the root, or from
                // the Shipping EXE if the root has none.
                ug.Name = !string.IsNullOrWhiteSpace(name) ? name : Path.GetFileNameWithoutExtension(ug.ExePath);
                return ug;
            }

            var game = new GameInfo { Folder = folder, SteamAppId = steamAppId };
            var dataDirs = Directory.GetDirectories(folder, "*_Data");
            string exe = null;
            // An explicitly chosen EXE takes precedence over the one derived from a _Data folder.
            if (File.Exists(path) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                exe = Path.GetFullPath(path);     // ausdrücklich gewählte EXE (auch in Unterordnern)
            foreach (var d in dataDirs)
            {
                var baseName = Path.GetFileName(d);                 // z.B. "Little Witch Academia_Data"
                // Removes the "_Data" suffix. For example, "Foo_Data" (8 characters) minus 5
                // characters gives "Foo".
                baseName = baseName.Substring(0, baseName.Length - "_Data".Length);
                var candidate = Path.Combine(folder, baseName + ".exe");
                // The candidate is only adopted if no EXE was chosen. The break on the next check
                // then ties DataDir to that EXE.
                if (exe == null && File.Exists(candidate)) exe = candidate;
                // Picks the _Data folder whose base name matches the EXE, so that a folder with
                // several _Data directories resolves to the right one.
                if (exe != null && string.Equals(Path.GetFileNameWithoutExtension(exe), baseName, StringComparison.OrdinalIgnoreCase))
                {
                    game.DataDir = d;
                    break;
                }
            }
            // With no matching name, the first _Data folder is used. DataDir stays null when there
            // are none, and that makes IsUnity depend on UnityPlayer.dll.
            if (game.DataDir == null && dataDirs.Length > 0) game.DataDir = dataDirs[0];

            // Fallback is the first EXE that is not the Unity crash handler. It is null if the
            // folder has none.
            if (exe == null)
                exe = Directory.GetFiles(folder, "*.exe")
                               .Where(f => !Path.GetFileName(f).StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase))
                               .FirstOrDefault();
            game.ExePath = exe;

            // DetectLoader temporarily assigns g.Loader, and this line then sets the returned
            // value.
            game.Loader = DetectLoader(game);
            // Name order: the explicit name, then the EXE name, then the folder name.
            game.Name = !string.IsNullOrWhiteSpace(name) ? name
                     : exe != null ? Path.GetFileNameWithoutExtension(exe)
                     : Path.GetFileName(folder);
            return game;
        }

        /// <summary>Wurzel eines Unreal-Spiels (Engine-Ordner und '*-Shipping.exe'), gesucht ab FOLDER
        /// und bis zu drei Ebenen darüber.</summary>
        public static string UnrealRoot(string folder)
        {
            var cur = folder;
            // Checks FOLDER plus at most three parents (depth 0–3). It stops early at the drive
            // root, where GetDirectoryName returns null.
            for (var depth = 0; depth < 4 && !string.IsNullOrEmpty(cur); depth++, cur = Path.GetDirectoryName(cur))
            {
                // An unreadable level (for example, access denied) is skipped and the climb
                // continues upward.
                try
                {
                    if (Directory.Exists(Path.Combine(cur, "Engine")) && FindShippingExe(cur) != null)
                        return cur;
                }
                catch { }
            }
            return null;
        }

        /// <summary>'*-Shipping.exe' unter den Spiel-Unterordnern von ROOT (Engine gilt nicht als Spielordner).</summary>
        public static string FindShippingExe(string root)
        {
            foreach (var sub in Directory.GetDirectories(root))
            {
                // The engine's own Binaries folder is not the game's, so Engine is skipped.
                if (string.Equals(Path.GetFileName(sub), "Engine", StringComparison.OrdinalIgnoreCase)) continue;
                var shippingDir = Path.Combine(sub, "Binaries", "Win64");
                if (!Directory.Exists(shippingDir)) continue;
                // Returns the first match in enumeration order when several Shipping EXEs exist.
                var shipping = Directory.GetFiles(shippingDir, "*-Shipping.exe").FirstOrDefault();
                if (shipping != null) return shipping;
            }
            return null;
        }

        /// <summary>Plattform anhand der installierten Loader. Sind beide oder keiner installiert,
        /// entscheidet die Liste bekannter Spiele, sonst BepInEx.</summary>
        static ModLoader DetectLoader(GameInfo g)
        {
            // Melon installed alone gives MelonLoader. BepInEx installed alone gives BepInEx.
            g.Loader = ModLoader.MelonLoader; var melon = g.MelonInstalled;
            g.Loader = ModLoader.BepInEx; var bep = g.BepInExInstalled;
            if (melon && !bep) return ModLoader.MelonLoader;
            if (bep && !melon) return ModLoader.BepInEx;
            // The KnownGames lookup uses the EXE name without extension, case-insensitively. For
            // example, "repo.exe" maps to BepInEx.
            if (g.ExePath != null && KnownGames.TryGetValue(Path.GetFileNameWithoutExtension(g.ExePath), out var known))
                return known;
            return ModLoader.BepInEx;
        }

        /// <summary>Läuft dieses Spiel gerade? Es zählt ein Prozess mit gleichem Namen und gleichem EXE-Pfad.</summary>
        public bool IsProcessRunning()
        {
            // Plutonium games are never reported as running.
            if (ExePath == null || IsScript) return false;
            // The process name and path compared here come from the Shipping EXE for UE4SS, and
            // from ExePath otherwise.
            var exe = IsLua ? ShippingExe : ExePath;     // die eigentliche EXE ist die '*-Shipping.exe' im BIN-Ordner
            var target = Path.GetFileNameWithoutExtension(exe);
            Process[] procs = null;
            try
            {
                foreach (var p in procs = Process.GetProcessesByName(target))
                {
                    try
                    {
                        var path = p.MainModule?.FileName;
                        // A process with this name whose path is unknown also counts as running,
                        // so installation is refused rather than risked.
                        if (path == null || string.Equals(Path.GetFullPath(path), exe, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { return true; }   // keine Rechte auf den Pfad → vorsichtshalber "läuft"
                }
            }
            catch { }
            // Every process object is released, also after an early return.
            finally { if (procs != null) foreach (var p in procs) p.Dispose(); }
            return false;
        }

        /// <summary>Mods, die mit UE4SS selbst mitgeliefert werden.</summary>
        public static readonly string[] Ue4ssBuiltInMods =
        {
            "BPML_GenericFunctions", "BPModLoaderMod", "CheatManagerEnablerMod", "ConsoleCommandsMod",
            "ConsoleEnablerMod", "Keybinds", "LineTraceMod", "SplitScreenMod", "shared",
            "ActorDumperMod", "jsbLuaProfilerMod", "TesterDump",
        };

        /// <summary>Spiele mit bekannter Plattform, falls beide oder keiner der Loader installiert sind.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, ModLoader> KnownGames =
            new System.Collections.Generic.Dictionary<string, ModLoader>(StringComparer.OrdinalIgnoreCase)
            {
                ["REPO"] = ModLoader.BepInEx,
                ["MIMESIS"] = ModLoader.MelonLoader,
            };
    }

    /// <summary>EXE-Kopfdaten (Bitness)</summary>
    public static class PeHelper
    {
        /// <summary>true = 64 Bit, false = 32 Bit, null = PE/MZ nicht lesbar</summary>
        public static bool? Is64Bit(string exe)
        {
            try
            {
                using (var fs = File.OpenRead(exe))
                using (var br = new BinaryReader(fs))
                {
                    // Smaller than a DOS header, so there is no e_lfanew to read.
                    if (fs.Length < 64) return null;
                    // The DOS header stores the offset of the PE signature at 0x3C.
                    fs.Position = 0x3C;
                    int e = br.ReadInt32();
                    // The offset must leave room for the 4-byte signature plus the 2-byte Machine
                    // field.
                    if (e <= 0 || e > fs.Length - 6) return null;
                    fs.Position = e;
                    if (br.ReadUInt32() != 0x00004550) return null;   // "PE\0\0"
                    // The Machine field directly follows the PE signature.
                    ushort machine = br.ReadUInt16();
                    if (machine == 0x8664 || machine == 0xAA64) return true;  // x64 / ARM64
                    if (machine == 0x014C) return false;                    // x86
                    return null;
                }
            }
            catch { return null; }
        }

        /// <summary>Managed-Assembly (.NET)? false = Native oder nicht lesbar</summary>
        public static bool IsManagedAssembly(string dll)
        {
            try
            {
                using (var fs = File.OpenRead(dll))
                using (var pe = new System.Reflection.PortableExecutable.PEReader(fs))
                    return pe.HasMetadata;
            }
            catch { return false; }
        }
    }
}
