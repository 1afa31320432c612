/*
 * Builds disposable fixtures under one temp root per run: unique folders, files, zips and minimal
 * game layouts that GameInfo.FromPath recognises. The static constructor points the XDG config and
 * data variables into that root, so settings never touch the real profile, and Init exists only to
 * trigger it. Server starts one local server on a free loopback port and exports its URL for the
 * account and DevinClient code. Parallel test runs are disabled because all of this is
 * process-wide state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using ModMenuManager.Core;
using Xunit;

// Die Tests teilen sich Umgebungsvariablen und den Einstellungsordner.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModMenuManager.Tests
{
    /// <summary>Temporäre Ordner und Spielordner-Aufbauten für die Tests.</summary>
    internal static class TestEnv
    {
        /// <summary>
        /// An eight-hex-character suffix keeps each test run's files apart.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "mmm-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        /// <summary>
        /// The test output folder supplies the UnityEngine and loader DLLs that get copied into
        /// fake games.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        static TestEnv()
        {
            // Mono liest XDG_CONFIG_HOME/XDG_DATA_HOME bei jedem Aufruf: AppSettings.Dir landet so im Temp-Ordner.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir("config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir("data"));
        }

        public static void Init() { }

        /// <summary>
        /// Stays null until the first Server() call. Tests run one at a time, so the null check is
        /// enough to start it once.
        /// </summary>
        static PhantomServer.Server _server;

        /// <summary>Der Stand-in-Server aus stubs/, einmal je Testlauf; beide Adressen zeigen auf ihn.</summary>
        public static string Server()
        {
            if (_server == null)
            {
                // Port 0 lets the OS choose a free port. The listener is stopped at once so the
                // server can bind that port.
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                l.Start();
                int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                // The server keeps its data inside the run's temp root.
                ServerData = Dir("server");
                _server = new PhantomServer.Server(port, ServerData, "org-test", "devin-test", DevinKey).Start();
                Environment.SetEnvironmentVariable("PHANTOM_ACCOUNT_URL", _server.Url);
                Environment.SetEnvironmentVariable("PHANTOM_DEVIN_URL", _server.Url);
            }
            return _server.Url;
        }

        public static string ServerData;
        public const string DevinKey = "apk_test_0123456789";

        public static string Dir(string name)
        {
            // A six-hex-character suffix lets tests ask for the same name, such as "src", and
            // still get separate folders.
            var d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Write(string path, string text = "x")
        {
            // Parent folders are created first, so nested paths like sub/Lib.dll can be written in
            // one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Unity-Spiel (Mono) mit den Stand-in-Assemblys und BepInEx oder MelonLoader.</summary>
        public static GameInfo UnityGame(bool melon, bool loader = true)
        {
            // The layout is Game.exe plus Game_Data/Managed, holding mscorlib from the running
            // runtime and UnityEngine.dll. Loader files are added only when loader is true.
            var root = Dir("unity");
            Write(Path.Combine(root, "Game.exe"));
            var managed = Path.Combine(root, "Game_Data", "Managed");
            Directory.CreateDirectory(managed);
            File.Copy(typeof(object).Assembly.Location, Path.Combine(managed, "mscorlib.dll"));
            File.Copy(Path.Combine(Bin, "UnityEngine.dll"), Path.Combine(managed, "UnityEngine.dll"));
            if (loader && melon)
            {
                Directory.CreateDirectory(Path.Combine(root, "MelonLoader", "net35"));
                File.Copy(Path.Combine(Bin, "MelonLoader.dll"), Path.Combine(root, "MelonLoader", "net35", "MelonLoader.dll"));
            }
            else if (loader)
            {
                Directory.CreateDirectory(Path.Combine(root, "BepInEx", "core"));
                File.Copy(Path.Combine(Bin, "BepInEx.dll"), Path.Combine(root, "BepInEx", "core", "BepInEx.dll"));
                File.Copy(Path.Combine(Bin, "0Harmony.dll"), Path.Combine(root, "BepInEx", "core", "0Harmony.dll"));
            }
            var g = GameInfo.FromPath(root);
            // Loader is set after detection, even when no loader files were copied.
            if (melon) g.Loader = ModLoader.MelonLoader;
            return g;
        }

        /// <summary>Unreal-Spiel; mit UE4SS, wenn ue4ss gesetzt ist.</summary>
        public static GameInfo UnrealGame(bool ue4ss)
        {
            var root = Dir("unreal");
            // The Engine folder and a Win64 shipping exe form the layout. ue4ss adds dwmapi.dll
            // and ue4ss/UE4SS.dll next to that exe.
            Directory.CreateDirectory(Path.Combine(root, "Engine"));
            var win64 = Path.Combine(root, "Game", "Binaries", "Win64");
            Write(Path.Combine(win64, "Game-Win64-Shipping.exe"));
            if (ue4ss) { Write(Path.Combine(win64, "dwmapi.dll")); Write(Path.Combine(win64, "ue4ss", "UE4SS.dll")); }
            return GameInfo.FromPath(root);
        }

        /// <summary>Plutoniums storage\t6; mit Launcher, wenn launcher gesetzt ist.</summary>
        public static GameInfo Plutonium(bool launcher)
        {
            var root = Path.Combine(Dir("pluto"), "Plutonium");
            Directory.CreateDirectory(Path.Combine(root, "storage", "t6"));
            if (launcher) Write(Path.Combine(root, "bin", "plutonium-launcher-win32.exe"));
            // The game path is storage/t6, and the launcher sits two levels up under bin.
            return GameInfo.FromPath(Path.Combine(root, "storage", "t6"));
        }

        public static string Zip(params string[] entries)
        {
            // Every zip gets a fresh folder, so the fixed name Pack.zip never clashes.
            var path = Path.Combine(Dir("zip"), "Pack.zip");
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var e in entries)
                {
                    // "name=text" oder nur "name" (Inhalt "x").
                    var parts = e.Split(new[] { '=' }, 2);
                    // UTF8Encoding(false) writes no BOM, so reading back gives exactly the text,
                    // e.g. "neu".
                    using (var w = new StreamWriter(z.CreateEntry(parts[0]).Open(), new UTF8Encoding(false)))
                        w.Write(parts.Length > 1 ? parts[1] : "x");
                }
            return path;
        }

        public static CustomMod Mod(string name, params string[] texts)
        {
            var m = new CustomMod { Name = name };
            // The files are named Code1, Code2 and so on, in argument order.
            for (int i = 0; i < texts.Length; i++) m.Files.Add(new SourceFile { Name = "Code" + (i + 1), Text = texts[i] });
            return m;
        }
    }
}
