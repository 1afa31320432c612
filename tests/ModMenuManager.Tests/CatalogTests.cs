using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using ModMenuManager.Core;
using Xunit;

namespace ModMenuManager.Tests
{
    /// <summary>Katalog – Zuordnung, Versionen, Installieren und Aktualisieren.</summary>
    public class CatalogTests
    {
        public CatalogTests() { TestEnv.Server(); }

        /// <summary>
        /// The REPO entry is matched only once REPO.exe lies in the Unity game folder; the same
        /// kind of game without it gets no entry.
        /// </summary>
        static GameInfo Repo()
        {
            var g = TestEnv.UnityGame(melon: false);
            return GameInfo.FromPath(TestEnv.Write(Path.Combine(g.Folder, "REPO.exe")));
        }

        /// <summary>Legt auf dem Stand-in-Server eine Version des Menüs ab (DLL mit Versionsressource).</summary>
        static void Publish(string version, string core)
        {
            var dir = Path.Combine(TestEnv.ServerData, "menus", "phantom-repo", version);
            Directory.CreateDirectory(dir);
            // The DLL carries an AssemblyInformationalVersion, and the Win32 resources emitted
            // below add a version resource built from it, which is where InstalledVersion reads
            // "1.0.0" from.
            var c = CSharpCompilation.Create("PhantomMenu",
                new[] { CSharpSyntaxTree.ParseText("[assembly: System.Reflection.AssemblyInformationalVersion(\"" + version + "\")]") },
                new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) },
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using (var fs = File.Create(Path.Combine(dir, "PhantomMenu.dll")))
                Assert.True(c.Emit(fs, win32Resources: c.CreateDefaultWin32Resources(true, true, null, null)).Success);
            // Each version gets its own core text, so a later check can tell which version's file
            // is on disk.
            File.WriteAllText(Path.Combine(dir, "PhantomMenu.Core.bin"), core);
        }

        [Fact]
        public void Rules_ForCompareAndInstalledVersion()
        {
            var repo = Repo();
            var e = Catalog.For(repo).Single();
            Assert.Equal("phantom-repo", e.Id);
            Assert.Equal("phantom-bo2zm", Catalog.For(TestEnv.Plutonium(true)).Single().Id);
            Assert.Empty(Catalog.For(TestEnv.UnityGame(melon: false)));

            // 1.10 beats 1.9 because parts compare as numbers (10 > 9), not as text; 1.2 equals
            // 1.2.0, so missing parts count as zero; and a leading v does not lift 1.0 above
            // 1.0.1.
            Assert.True(Catalog.CompareVersions("1.10", "1.9") > 0);
            Assert.Equal(0, Catalog.CompareVersions("1.2", "1.2.0"));
            Assert.True(Catalog.CompareVersions("v1.0", "1.0.1") < 0);

            Assert.Null(Catalog.InstalledVersion(repo, e));
            TestEnv.Write(Path.Combine(repo.PluginsDir, "PhantomMenu", "PhantomMenu.dll"));
            // A placeholder DLL without a version resource is reported as "älter" rather than
            // null, which means installed but of unknown version.
            Assert.Equal("älter", Catalog.InstalledVersion(repo, e));
        }

        [Fact]
        public async Task Download_InstallUpdateAndChecksumMismatch()
        {
            Publish("1.0.0", "core-1");
            var g = Repo();
            var e = Catalog.For(g).Single();
            // A stale .pdb in the target folder must be gone after Install.
            TestEnv.Write(Path.Combine(g.PluginsDir, "PhantomMenu", "PhantomMenu.pdb"));
            await Catalog.Install(g, e);
            var dir = Path.Combine(g.PluginsDir, "PhantomMenu");
            Assert.Equal("1.0.0", Catalog.InstalledVersion(g, e));
            Assert.False(File.Exists(Path.Combine(dir, "PhantomMenu.pdb")));
            Assert.Equal(e.Name, ModStore.List(g).Single().Name);

            Publish("1.10.0", "core-2");
            var remote = await Catalog.GetRemoteVersion(e);
            Assert.True(Catalog.CompareVersions(remote.Version, Catalog.InstalledVersion(g, e)) > 0);
            await Catalog.Install(g, e);
            Assert.Equal("1.10.0", Catalog.InstalledVersion(g, e));
            Assert.Equal("core-2", File.ReadAllText(Path.Combine(dir, "PhantomMenu.Core.bin")));

            // Eine Datei, deren Prüfsumme nicht stimmt: nichts wird installiert.
            Publish("1.11.0", "core-3");
            // A separate entry object is used so e stays unchanged; pointing the second file at
            // the first file's URL makes its bytes fail the checksum check, and the asserts after
            // it require that nothing of 1.11.0 was written.
            var bad = Catalog.For(g).Single();
            bad.Files[1].Url = bad.Files[0].Url;
            Assert.Contains("Prüfsumme", (await Assert.ThrowsAsync<UserMessageException>(() => Catalog.Install(g, bad))).Message);
            Assert.Equal("1.10.0", Catalog.InstalledVersion(g, e));
            Assert.Equal("core-2", File.ReadAllText(Path.Combine(dir, "PhantomMenu.Core.bin")));
        }

        [Fact]
        public async Task Template_BecomesAnOwnModInstalledWithItsVersion()
        {
            var g = TestEnv.Plutonium(launcher: true);
            var e = Catalog.For(g).Single();
            Assert.Equal("1.0", (await Catalog.GetRemoteVersion(e)).Version);
            await Catalog.Install(g, e);
            Assert.Equal("1.0", Catalog.InstalledVersion(g, e));
            // Installing the template creates a custom mod that uses the entry's Id and is bound
            // to this game's folder.
            var mod = CustomModStore.Get(e.Id);
            Assert.Equal(g.Folder, mod.GameFolder);
            var installed = ModStore.List(g).Single();
            Assert.True(installed.IsCustom);
            Assert.Contains("changeseatbuttonpressed", File.ReadAllText(installed.Path));

            // Ein Neubau im Editor behält die Version der Vorlage.
            mod.Files[0].Text += "\n// eigene Zeile\n";
            Assert.True(ScriptBuilder.Build(g, mod, true).Success);
            Assert.Contains("eigene Zeile", File.ReadAllText(installed.Path));
            Assert.Equal("1.0", Catalog.InstalledVersion(g, e));
        }
    }
}
