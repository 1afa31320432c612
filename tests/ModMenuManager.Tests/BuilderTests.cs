/*
 * Tests that CodeBuilder.Build turns a custom mod's source files into the output each loader
 * expects: a BepInEx plugin folder, a MelonLoader DLL, one merged GSC script for Plutonium and a
 * UE4SS Lua mod. Each test builds a fake game with TestEnv, calls Build and checks the
 * BuildResult's Success, OutputPath, messages, generated code or the emitted assembly, which is
 * loaded by reflection. The rebuild cases require that a mod always finds its own earlier output
 * again, while a different mod with the same name gets ModExistsException instead of overwriting
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ModMenuManager.Core;
using Xunit;

namespace ModMenuManager.Tests
{
    /// <summary>Eigener Code über CodeBuilder.Build – C# für BepInEx und MelonLoader, GSC und Lua.</summary>
    public class BuilderTests
    {
        /// <summary>
        /// A loose method with no class around it and with CRLF line endings; the BepInEx and Melon
        /// tests rely on Build wrapping it into a generated plugin or mod.
        /// </summary>
        const string OnGui = "void OnGUI()\r\n{\r\n    GUI.Label(new Rect(20, 20, 400, 30), \"Hallo aus meinem ModMenu!\");\r\n}\r\n";
        /// <summary>
        /// A minimal script with an init() entry; its #include line has to come out at the very top
        /// of the merged file in Gsc_FilesBecomeOneScriptInScriptsZm.
        /// </summary>
        const string Gsc = "#include maps\\mp\\_utility;\ninit()\n{\n    level thread onplayerconnect();\n}\n";

        public BuilderTests() { TestEnv.Init(); }

        /// <summary>
        /// Puts every message into the assertion text as file:line code message, so a failed build
        /// shows the compiler output instead of only false.
        /// </summary>
        static string Dump(BuildResult r) => string.Join("\n", r.Messages.Select(m => m.File + ":" + m.Line + " " + m.Code + " " + m.Message));

        [Fact]
        public void BepInEx_LooseMethods_BecomeAPluginInItsFolder()
        {
            var g = TestEnv.UnityGame(melon: false);
            // The second file is a Harmony patch class, which is why the generated code must
            // contain a PatchAll call.
            var mod = TestEnv.Mod("Mein Mod", OnGui, "[HarmonyLib.HarmonyPatch(typeof(string), \"Trim\")] class P { static void Prefix() { } }");
            // Tests that check files written into the game pass true as the last argument; those
            // that only look at diagnostics or the assembly pass false.
            var r = CodeBuilder.Build(g, mod, true);
            Assert.True(r.Success, Dump(r));
            // For BepInEx the DLL goes into its own subfolder of PluginsDir named after the mod,
            // with the space kept.
            Assert.Equal(Path.Combine(g.PluginsDir, "Mein Mod", "Mein Mod.dll"), r.OutputPath);
            Assert.Contains("PatchAll", r.GeneratedCode);
            var plugin = Assembly.Load(r.Assembly).GetType("__ModMenuManagerPlugin");
            Assert.NotNull(plugin.GetCustomAttributes(typeof(BepInEx.BepInPlugin), false).SingleOrDefault());
            Assert.Equal(mod.Id, ModStore.List(g).Single().CustomId);

            // Neubau: derselbe Ordner; ein fremder Ordner gleichen Namens wird nicht überschrieben.
            Assert.Equal(r.OutputPath, CodeBuilder.Build(g, mod, true).OutputPath);
            // A new mod with the same name has a different Id, so the existing "Mein Mod" folder
            // is not its own and Build must refuse.
            Assert.Throws<ModExistsException>(() => CodeBuilder.Build(g, TestEnv.Mod("Mein Mod", OnGui), true));

            // Zwei Plugins ohne [BepInPlugin] in zwei Dateien: jedes bekommt eine eigene GUID.
            var two = CodeBuilder.Build(g, TestEnv.Mod("Zwei", "class A : BepInEx.BaseUnityPlugin { }", "class B : BepInEx.BaseUnityPlugin { }"), false);
            Assert.True(two.Success, Dump(two));
            var guids = Assembly.Load(two.Assembly).GetTypes().SelectMany(t => t.GetCustomAttributes(typeof(BepInEx.BepInPlugin), false)).Select(a => ((BepInEx.BepInPlugin)a).GUID);
            Assert.Equal(2, guids.Distinct().Count());
        }

        [Fact]
        public void Melon_GetsGeneratedModAndFileInMods()
        {
            var g = TestEnv.UnityGame(melon: true);
            Assert.True(g.IsMelon);
            var r = CodeBuilder.Build(g, TestEnv.Mod("Melon Menü", OnGui), true);
            Assert.True(r.Success, Dump(r));
            // Unlike BepInEx, MelonLoader gets the DLL directly in PluginsDir, with no subfolder.
            Assert.Equal(Path.Combine(g.PluginsDir, "Melon Menü.dll"), r.OutputPath);
            var asm = Assembly.Load(r.Assembly);
            Assert.Equal("Melon Menü", ((MelonLoader.MelonInfo)asm.GetCustomAttributes(typeof(MelonLoader.MelonInfo), false).Single()).Name);
        }

        [Fact]
        public void CSharp_ErrorsAndMissingEntryPoint_AreReportedWithoutInstall()
        {
            var g = TestEnv.UnityGame(melon: false);
            var r = CodeBuilder.Build(g, TestEnv.Mod("Kaputt", "class A : MonoBehaviour { void Update() { int x = \"a\"; } }"), true);
            Assert.False(r.Success);
            Assert.Contains(r.Errors, m => m.Code == "CS0029" && m.Line == 1 && m.Hint != null);
            // With errors nothing is installed, even though install was requested.
            Assert.Null(r.OutputPath);
            // A plain class that no loader would call is reported as the tool's own MMM001 error
            // rather than a compiler code.
            Assert.Contains(CodeBuilder.Build(g, TestEnv.Mod("Leer", "class A { }"), false).Errors, m => m.Code == "MMM001");
            // Whitespace-only code and a game without a loader are not build errors but throw
            // UserMessageException before anything is compiled.
            Assert.Throws<UserMessageException>(() => CodeBuilder.Build(g, TestEnv.Mod("Nichts", "  "), false));
            Assert.Throws<UserMessageException>(() => CodeBuilder.Build(TestEnv.UnityGame(false, loader: false), TestEnv.Mod("X", OnGui), false));
        }

        [Fact]
        public void Gsc_FilesBecomeOneScriptInScriptsZm()
        {
            var g = TestEnv.Plutonium(launcher: true);
            var mod = TestEnv.Mod("Mein Menü", Gsc, "#include maps\\mp\\_utility;\n#include common_scripts\\utility;\nonplayerconnect()\n{\n}\n");
            var r = CodeBuilder.Build(g, mod, true);
            Assert.True(r.Success, Dump(r));
            Assert.Equal(Path.Combine(g.Folder, "scripts", "zm", "Mein Menü.gsc"), r.OutputPath);
            var text = File.ReadAllText(r.OutputPath);
            // The includes of all files are hoisted to the top once each, in order of first
            // appearance, then a blank line, then the first file's body; the duplicate maps
            // include from file 2 is dropped.
            Assert.StartsWith("#include maps\\mp\\_utility;\n#include common_scripts\\utility;\n\ninit()", text);
            Assert.Contains("onplayerconnect()\n{", text);
            Assert.Equal(mod.Id, ModStore.List(g).Single().CustomId);

            // Neubau nutzt die eigene Datei, auch nach dem Umbenennen; eine fremde gleichen Namens nicht.
            mod.Name = "Neu";
            Assert.Equal(r.OutputPath, CodeBuilder.Build(g, mod, true).OutputPath);
            Assert.Throws<ModExistsException>(() => CodeBuilder.Build(g, TestEnv.Mod("Mein Menü", Gsc), true));
            Assert.Throws<UserMessageException>(() => CodeBuilder.Build(TestEnv.Plutonium(launcher: false), mod, true));
        }

        [Theory]
        [InlineData("init()\n{\n    foo(;\n}\n", 4, "passt nicht")]
        [InlineData("init()\n{\n    x = \"offen;\n}\n", 3, "Anführungszeichen")]
        [InlineData("init()\n{\n}\n/* Rest\n", 4, "Kommentar")]
        [InlineData("init()\n{\n    a[0] = 1;\n", 2, "nie geschlossen")]
        [InlineData("init()\n{\n}\n}\n", 4, "zu viel")]
        [InlineData("using UnityEngine;\ninit() { }\n", 1, "C#")]
        [InlineData("local x = 1\nfunction f()\nend\n", 1, "Lua")]
        public void Gsc_CheckReportsTheFirstError(string text, int line, string part)
        {
            var r = CodeBuilder.Build(TestEnv.Plutonium(true), TestEnv.Mod("Check", text), false);
            var e = Assert.Single(r.Errors);
            Assert.Equal(("GSC", "Code1", line), (e.Code, e.File, e.Line));
            Assert.Contains(part, e.Message);
        }

        [Fact]
        public void Gsc_WithoutInit_IsOnlyAWarning()
        {
            // The "{" inside the comment and the "}" inside the string must be ignored by the
            // bracket check, otherwise this text would fail; what remains is only the missing
            // init() warning.
            var r = CodeBuilder.Build(TestEnv.Plutonium(true), TestEnv.Mod("Ohne", "// {\nfoo()\n{\n    x = \"}\";\n}\n"), false);
            Assert.True(r.Success);
            Assert.False(Assert.Single(r.Messages).IsError);
        }

        [Fact]
        public void Lua_InstallsIntoUe4ssMods()
        {
            var g = TestEnv.UnrealGame(ue4ss: true);
            var r = CodeBuilder.Build(g, TestEnv.Mod("Lua Menü", "RegisterKeyBind(Key.F6, function()\n    print(\"hi\")\nend)\n"), true);
            Assert.True(r.Success, Dump(r));
            // The script becomes main.lua in Mods/<name>/Scripts under the UE4SS folder, and an
            // enabled.txt is written next to it.
            Assert.Equal(Path.Combine(g.Ue4ssDir, "Mods", "Lua Menü", "Scripts", "main.lua"), r.OutputPath);
            Assert.True(File.Exists(Path.Combine(g.Ue4ssDir, "Mods", "Lua Menü", "enabled.txt")));
            // A game without UE4SS has nowhere to install Lua, so Build throws.
            Assert.Throws<UserMessageException>(() => CodeBuilder.Build(TestEnv.UnrealGame(false), TestEnv.Mod("X", "print(1)"), true));
        }
    }
}
