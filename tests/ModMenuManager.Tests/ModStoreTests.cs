/*
 * Drives ModStore end to end against throwaway game folders built by TestEnv. Each test feeds
 * sources such as loose files, folders and zips into ModStore.Add, then checks where they landed
 * on disk and what List reports. It then flips mods with SetEnabled, Remove or SetModsTxt and
 * checks the result again. Every test builds its own game folder under TestEnv.Root, so no test
 * depends on another or on their order.
 */
using System.IO;
using System.Linq;
using ModMenuManager.Core;
using Xunit;

namespace ModMenuManager.Tests
{
    /// <summary>Mods hinzufügen, auflisten, an- und ausschalten, entfernen.</summary>
    public class ModStoreTests
    {
        /// <summary>
        /// Init has an empty body. Calling it forces TestEnv's static constructor to run, so the
        /// XDG variables point into the temp root before ModStore touches any settings.
        /// </summary>
        public ModStoreTests() { TestEnv.Init(); }

        [Fact]
        public void BepInEx_AddDllFolderAndZip_ToggleAndRemove()
        {
            var g = TestEnv.UnityGame(melon: false);
            var src = TestEnv.Dir("src");
            var dll = TestEnv.Write(Path.Combine(src, "CoolMenu.dll"));
            TestEnv.Write(Path.Combine(src, "CoolMenu.pdb"));
            TestEnv.Write(Path.Combine(src, "CoolMenu.update"));
            var folder = TestEnv.Dir("Ordner");
            TestEnv.Write(Path.Combine(folder, "sub", "Lib.dll"));
            // The zip wraps its tree in a Pack/ prefix. Its plugin and config entries are picked
            // out, and readme.txt at the top is dropped.
            var zip = TestEnv.Zip("Pack/BepInEx/plugins/ZipMenu/ZipMenu.dll", "Pack/BepInEx/config/zip.cfg=neu", "Pack/readme.txt");
            TestEnv.Write(Path.Combine(g.ConfigDir, "zip.cfg"), "alt");

            // There is one result path per source, in the order given, so added[2] belongs to the
            // zip.
            var added = ModStore.Add(g, new[] { dll, folder, zip }, false);
            Assert.Equal(3, added.Count);
            Assert.Equal(new[] { "CoolMenu.dll", "CoolMenu.pdb" }, Directory.GetFiles(Path.Combine(g.PluginsDir, "CoolMenu")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.True(File.Exists(Path.Combine(added[2], "ZipMenu", "ZipMenu.dll")));
            Assert.False(File.Exists(Path.Combine(added[2], "readme.txt")));
            Assert.Equal("alt", File.ReadAllText(Path.Combine(g.ConfigDir, "zip.cfg")));

            var mods = ModStore.List(g);
            Assert.Equal(3, mods.Count);
            // All three sources, including the single DLL, end up as enabled folder mods.
            Assert.All(mods, m => Assert.True(m.Enabled && m.IsFolder));
            // A second Add of the same DLL without replace throws instead of overwriting.
            Assert.Throws<ModExistsException>(() => ModStore.Add(g, new[] { dll }, false));

            var cool = mods.Single(m => m.Name == "CoolMenu");
            ModStore.SetEnabled(g, cool, false);
            // Disabling moves the mod's folder into DisabledDir.
            Assert.True(Directory.Exists(Path.Combine(g.DisabledDir, "CoolMenu")));
            Assert.False(ModStore.List(g).Single(m => m.Name == "CoolMenu").Enabled);
            // Ersetzen behält den Zustand: der Mod bleibt aus.
            ModStore.Add(g, new[] { dll }, true);
            Assert.False(ModStore.List(g).Single(m => m.Name == "CoolMenu").Enabled);
            // The record read before disabling still works for re-enabling and removing. After
            // Remove, List no longer shows the mod.
            ModStore.SetEnabled(g, cool, true);
            ModStore.Remove(g, cool);
            Assert.DoesNotContain(ModStore.List(g), m => m.Name == "CoolMenu");

            // „Foo“ ist ein anderer Mod als der Ordner „Foo.Bar“.
            ModStore.Add(g, new[] { Path.GetDirectoryName(TestEnv.Write(Path.Combine(TestEnv.Dir("a"), "Foo.Bar", "Foo.Bar.dll"))) }, false);
            // "Foo" is added after the folder "Foo.Bar" and must not clash with it; both names
            // appear in the listing.
            ModStore.Add(g, new[] { Path.GetDirectoryName(TestEnv.Write(Path.Combine(TestEnv.Dir("b"), "Foo", "Foo.dll"))) }, false);
            Assert.Equal(new[] { "Foo", "Foo.Bar" }, ModStore.List(g).Select(m => m.Name).Where(n => n.StartsWith("Foo")).OrderBy(n => n));
        }

        [Fact]
        public void Melon_ZipSortsModsLibsAndUserData()
        {
            // melon: true also sets Loader to ModLoader.MelonLoader explicitly.
            var g = TestEnv.UnityGame(melon: true);
            // Only the DLLs under Mods/ count as added mods. UserLibs/ goes into the game's
            // UserLibs folder and UserData/ goes into ConfigDir.
            var added = ModStore.Add(g, new[] { TestEnv.Zip("Mods/Fly.dll", "Mods/Speed.dll", "UserLibs/Helper.dll", "UserData/fly.cfg") }, false);
            Assert.Equal(new[] { "Fly.dll", "Speed.dll" }, added.Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(g.Folder, "UserLibs", "Helper.dll")));
            Assert.True(File.Exists(Path.Combine(g.ConfigDir, "fly.cfg")));
            var fly = ModStore.List(g).First(m => m.Name == "Fly");
            // Under this loader a mod is a single DLL, not a folder.
            Assert.False(fly.IsFolder);
            // The marker sets a CustomId and a display name. After disabling, List still finds the
            // mod by CustomId and shows the marker's name, so the marker follows the file when it
            // moves.
            ModStore.WriteMarker(fly.Path, new ModMarker { CustomId = "abc", Name = "Fliegen" });
            ModStore.SetEnabled(g, fly, false);
            var off = ModStore.List(g).Single(m => m.CustomId == "abc");
            Assert.Equal(("Fliegen", false), (off.Name, off.Enabled));
        }

        [Fact]
        public void Lua_LooseFilesAndZip_WithModsTxt()
        {
            var g = TestEnv.UnrealGame(ue4ss: true);
            TestEnv.Write(Path.Combine(g.PluginsDir, "mods.txt"), "Flug : 0\nKeybinds : 1\n");
            var src = TestEnv.Dir("lua");
            var added = ModStore.Add(g, new[] { TestEnv.Write(Path.Combine(src, "flug.lua")), TestEnv.Write(Path.Combine(src, "util.lua")) }, false, "Flug");
            Assert.True(File.Exists(Path.Combine(added[0], "Scripts", "main.lua")));
            Assert.True(File.Exists(Path.Combine(added[0], "Scripts", "util.lua")));
            Assert.True(File.Exists(Path.Combine(added[0], "enabled.txt")));
            Assert.Equal(new[] { "Keybinds : 1" }, File.ReadAllLines(Path.Combine(g.PluginsDir, "mods.txt")));

            // The Pack/ prefix is dropped, so the mod lands directly as PluginsDir/Speed.
            var zipped = ModStore.Add(g, new[] { TestEnv.Zip("Pack/Speed/Scripts/main.lua") }, false);
            Assert.Equal(Path.Combine(g.PluginsDir, "Speed"), zipped.Single());
            // SetModsTxt rewrites only that mod's flag, here from 1 to 0.
            ModStore.SetModsTxt(g, "Keybinds", false);
            Assert.Equal(new[] { "Keybinds : 0" }, File.ReadAllLines(Path.Combine(g.PluginsDir, "mods.txt")));

            // A bare Keybinds folder now exists, yet List still reports two entries.
            Directory.CreateDirectory(Path.Combine(g.PluginsDir, "Keybinds"));
            var speed = ModStore.List(g).Single(m => m.Name == "Speed");
            Assert.Equal(2, ModStore.List(g).Count);
            ModStore.SetEnabled(g, speed, false);
            // Switching off and on again must leave enabled.txt in place.
            ModStore.SetEnabled(g, speed, true);
            Assert.True(File.Exists(Path.Combine(g.PluginsDir, "Speed", "enabled.txt")));
        }

        [Fact]
        public void Gsc_ScriptsAreSingleFiles()
        {
            var g = TestEnv.Plutonium(launcher: true);
            // A script mod is one file in PluginsDir. The folder around it and the readme are not
            // copied.
            var added = ModStore.Add(g, new[] { TestEnv.Zip("menu/Menu.gsc", "menu/readme.txt") }, false);
            Assert.Equal(Path.Combine(g.PluginsDir, "Menu.gsc"), added.Single());
            // DLLs don't fit this game type and are refused with a user-facing message.
            Assert.Throws<UserMessageException>(() => ModStore.Add(g, new[] { TestEnv.Write(Path.Combine(TestEnv.Dir("x"), "menu.dll")) }, false));
        }

        [Fact]
        public void Zips_ThatAreLoadersOrUnsafe_AreRefused()
        {
            var bep = TestEnv.UnityGame(melon: false);
            // A zip that contains the loader's own core DLL is refused, with a message that says
            // so.
            Assert.Contains("BepInEx selbst", Assert.Throws<UserMessageException>(() => ModStore.Add(bep, new[] { TestEnv.Zip("BepInEx/core/BepInEx.dll") }, false)).Message);
            // Source code alone is refused.
            Assert.Throws<UserMessageException>(() => ModStore.Add(bep, new[] { TestEnv.Zip("src/Menu.cs") }, false));
            // The whole zip is refused because one entry climbs out of the target with ../, even
            // though a/x.dll is harmless.
            Assert.Throws<UserMessageException>(() => ModStore.Add(bep, new[] { TestEnv.Zip("a/x.dll", "b/../../../boese.dll") }, false));
            Assert.Throws<UserMessageException>(() => ModStore.Add(TestEnv.UnityGame(melon: true), new[] { TestEnv.Zip("MelonLoader/net35/MelonLoader.dll") }, false));
            Assert.Throws<UserMessageException>(() => ModStore.Add(TestEnv.UnrealGame(true), new[] { TestEnv.Zip("ue4ss/UE4SS.dll") }, false));
            // A loose .cs file is refused just like a zipped one.
            Assert.Throws<UserMessageException>(() => ModStore.Add(bep, new[] { TestEnv.Write(Path.Combine(TestEnv.Dir("c"), "Menu.cs")) }, false));
        }

        [Fact]
        public void Names_AreMadeSafe()
        {
            // For zips the author prefix and version are cut away, "Autor-Name-1.2.3.zip" becomes
            // "Name". For DLLs only the extension goes.
            Assert.Equal("Name", ModStore.GuessName("Autor-Name-1.2.3.zip"));
            Assert.Equal("Autor-Name-1.2.3", ModStore.GuessName("Autor-Name-1.2.3.dll"));
            // A name left empty after trimming dots and spaces falls back to "ModMenu".
            Assert.Equal("ModMenu", ModStore.SafeName(" ... "));
            // Characters that are invalid in file names, such as ':', become '_'.
            Assert.Equal("a_b", ModStore.SafeName("a:b"));
        }
    }
}
