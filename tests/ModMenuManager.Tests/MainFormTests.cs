using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using ModMenuManager.Core;
using ModMenuManager.UI;
using Xunit;

namespace ModMenuManager.Tests
{
    /// <summary>Anmeldung, Steam-Suche, das Hauptfenster (unter Xvfb) und das Starten eines Spiels.</summary>
    public class MainFormTests
    {
        public MainFormTests() { TestEnv.Server(); }

        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        static void Manifest(string lib, string id, string name, string dir)
        {
            // A minimal Steam appmanifest with only appid, name and installdir, which is all the
            // scan is given.
            TestEnv.Write(Path.Combine(lib, "steamapps", "appmanifest_" + id + ".acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"" + id + "\"\n\t\"name\"\t\t\"" + name + "\"\n\t\"installdir\"\t\t\"" + dir + "\"\n}\n");
        }

        [Fact]
        public async System.Threading.Tasks.Task SignIn_PendingAccountGetsTheLoginWindowAndNoAccess()
        {
            var s = new AppSettings();
            await Account.Login(s, "wartend" + Guid.NewGuid().ToString("N").Substring(0, 6), "pw1234", true);
            string shown = null;
            // EnsureAccess shows the login window and blocks until it closes, so a UI timer polls
            // every 300 ms, records the title and visible buttons, and closes the window to let
            // EnsureAccess return false.
            var t = new System.Windows.Forms.Timer { Interval = 300 };
            t.Tick += (o, e) =>
            {
                var f = Application.OpenForms.OfType<LoginForm>().FirstOrDefault();
                if (f == null) return;
                t.Stop();
                shown = f.Text + " | " + string.Join(" | ", All(f).OfType<Button>().Where(b => b.Visible).Select(b => b.Text));
                f.Close();
            };
            t.Start();
            Assert.False(LoginForm.EnsureAccess(s));
            Assert.Equal("Phantom Panel – Anmelden | Erneut prüfen | Anderes Konto", shown);
        }

        [Fact]
        public void SteamScan_FindsUnityAndUnrealGamesInAllLibraries()
        {
            var steam = TestEnv.Dir("steam");
            var lib2 = TestEnv.Dir("SteamLibrary");
            // libraryfolders.vdf lists a second library, so games there are found too.
            TestEnv.Write(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"1\"\t\t\"123\"\n\t\t}\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib2 + "\"\n\t}\n}\n");
            Manifest(steam, "1", "Unity Spiel", "UnitySpiel");
            TestEnv.Write(Path.Combine(steam, "steamapps", "common", "UnitySpiel", "UnitySpiel_Data", "Managed", "x.dll"));
            Manifest(lib2, "2", "Unreal Spiel", "UnrealSpiel");
            Directory.CreateDirectory(Path.Combine(lib2, "steamapps", "common", "UnrealSpiel", "Engine"));
            TestEnv.Write(Path.Combine(lib2, "steamapps", "common", "UnrealSpiel", "Spiel", "Binaries", "Win64", "Spiel-Win64-Shipping.exe"));
            // App 3 has only a plain exe and app 4 has a manifest but no folder; neither may
            // appear, so only the Unity game (Managed folder) and the Unreal game (Engine folder
            // and Win64 shipping exe, which marks it as Lua) remain.
            Manifest(lib2, "3", "Anderes Spiel", "Anderes");
            TestEnv.Write(Path.Combine(lib2, "steamapps", "common", "Anderes", "Anderes.exe"));
            Manifest(lib2, "4", "Gelöscht", "Fehlt");

            var games = SteamLocator.FindGames(steam);
            Assert.Equal(new[] { ("Unity Spiel", "1", false), ("Unreal Spiel", "2", true) },
                games.Select(g => (g.Name, g.SteamAppId, g.IsLua)).OrderBy(x => x.Item2));
            // A Steam folder that does not exist gives an empty list, not an exception.
            Assert.Empty(SteamLocator.FindGames(Path.Combine(steam, "fehlt")));
        }

        [Fact]
        public void GamePage_ListsModsAndCatalogEntries()
        {
            var repo = GameInfo.FromPath(TestEnv.Write(Path.Combine(TestEnv.UnityGame(melon: false).Folder, "REPO.exe")));
            TestEnv.Write(Path.Combine(repo.PluginsDir, "FlyMod", "FlyMod.dll"));
            var s = new AppSettings { AccountName = "anna" };
            s.Games.Add(new SavedGame { Path = repo.ExePath });
            using (var f = new MainForm(s))
            {
                f.OpenGame(f.AddGame(repo.ExePath));
                var page = All(f).ToList();
                // A mod folder in PluginsDir shows up as a ticked checkbox with the folder name.
                Assert.Contains(page.OfType<CheckBox>(), c => c.Text == "FlyMod" && c.Checked);
                Assert.Contains(page.OfType<MenuInfoCard>(), c => c.Title == "Phantom Menu (R.E.P.O.)");
                Assert.Contains(page.OfType<GameBanner>(), b => b.Text == "REPO");
            }
        }

        [Fact]
        public void Launch_StartsTheExeAndRemembersTheGame()
        {
            var g = TestEnv.UnityGame(melon: false);
            var c = CSharpCompilation.Create("Game",
                new[] { CSharpSyntaxTree.ParseText("class P { static void Main() { System.IO.File.WriteAllText(\"gestartet.txt\", \"ja\"); } }") },
                new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) },
                new CSharpCompilationOptions(OutputKind.ConsoleApplication));
            File.Delete(g.ExePath);
            Assert.True(c.Emit(g.ExePath).Success);
            var s = new AppSettings();
            s.Games.Add(new SavedGame { Path = g.Folder });
            using (var f = new MainForm(s))
            {
                var game = f.AddGame(g.Folder);
                f.Launch(game);
                var marker = Path.Combine(g.Folder, "gestartet.txt");
                // Waits up to 100 × 100 ms = 10 seconds for the started process to write its
                // marker.
                for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
                Assert.True(File.Exists(marker));
                // Launch must also store the game as LastGame in the settings on disk.
                Assert.Equal(game.Folder, AppSettings.Load().LastGame);
            }
        }
    }
}
