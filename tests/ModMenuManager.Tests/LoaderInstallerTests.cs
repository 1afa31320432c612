/*
 * Tests LoaderInstaller.ExtractInto with zips made by TestEnv.Zip, where an entry "path=text" has
 * that text as its content, and checks the resulting folders, settings files and download URLs for
 * BepInEx, MelonLoader and UE4SS.
 */
using System.IO;
using ModMenuManager.Core;
using Xunit;

namespace ModMenuManager.Tests
{
    /// <summary>Loader aus dem heruntergeladenen Archiv entpacken (der Download selbst geht an GitHub).</summary>
    public class LoaderInstallerTests
    {
        public LoaderInstallerTests() { TestEnv.Init(); }

        [Fact]
        public void BepInEx_IsExtractedAndKeepsExistingConfig()
        {
            var g = TestEnv.UnityGame(melon: false, loader: false);
            TestEnv.Write(Path.Combine(g.ConfigDir, "BepInEx.cfg"), "eigene");
            Assert.False(g.LoaderInstalled);
            LoaderInstaller.ExtractInto(TestEnv.Zip("winhttp.dll", "BepInEx/core/BepInEx.dll", "BepInEx/config/BepInEx.cfg=neu", "BepInEx/config/Other.cfg=neu"), g);
            Assert.True(g.LoaderInstalled);
            Assert.True(Directory.Exists(g.PluginsDir));
            // An existing BepInEx.cfg keeps the user's content, while a config that does not exist
            // yet is taken from the archive.
            Assert.Equal("eigene", File.ReadAllText(Path.Combine(g.ConfigDir, "BepInEx.cfg")));
            Assert.Equal("neu", File.ReadAllText(Path.Combine(g.ConfigDir, "Other.cfg")));
            // An entry that climbs out with "../" is rejected with a UserMessageException.
            Assert.Throws<UserMessageException>(() => LoaderInstaller.ExtractInto(TestEnv.Zip("../boese.dll"), g));
        }

        [Fact]
        public void Ue4ss_GetsHotReloadAndCheatModsOff()
        {
            var g = TestEnv.UnrealGame(ue4ss: false);
            // The archive has hot reload off and two cheat mods on; after extraction hot reload
            // must be 1, those two mods 0, and Keybinds stays as it was.
            LoaderInstaller.ExtractInto(TestEnv.Zip("dwmapi.dll", "ue4ss/UE4SS.dll",
                "ue4ss/UE4SS-settings.ini=[General]\nEnableHotReloadSystem = 0\n",
                "ue4ss/Mods/mods.txt=CheatManagerEnablerMod : 1\nConsoleEnablerMod : 1\nKeybinds : 1\n"), g);
            Assert.True(g.LoaderInstalled);
            Assert.Contains("EnableHotReloadSystem = 1", File.ReadAllText(Path.Combine(g.Ue4ssDir, "UE4SS-settings.ini")));
            // For UE4SS, PluginsDir is the Mods folder holding mods.txt.
            Assert.Equal(new[] { "CheatManagerEnablerMod : 0", "ConsoleEnablerMod : 0", "Keybinds : 1" }, File.ReadAllLines(Path.Combine(g.PluginsDir, "mods.txt")));
            // A zip without the expected loader layout is refused.
            Assert.Throws<UserMessageException>(() => LoaderInstaller.ExtractInto(TestEnv.Zip("Mods/x.lua"), g));
        }

        [Fact]
        public void DownloadUrl_FollowsLoaderRuntimeAndBitness()
        {
            Assert.Equal(LoaderInstaller.Ue4ssUrl, LoaderInstaller.DownloadUrl(TestEnv.UnrealGame(false)));
            Assert.EndsWith("/v5.4.23.5/BepInEx_win_x64_5.4.23.5.zip", LoaderInstaller.DownloadUrl(TestEnv.UnityGame(false, loader: false)));
            Assert.EndsWith("/MelonLoader.x64.zip", LoaderInstaller.DownloadUrl(TestEnv.UnityGame(true, loader: false)));
        }
    }
}
