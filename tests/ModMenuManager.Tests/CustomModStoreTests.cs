/*
 * Tests CustomModStore's save, list, load and delete cycle and Json.Load's fallback to a fresh
 * object when a file is broken, holds null or lacks fields.
 */
using System.IO;
using System.Linq;
using ModMenuManager.Core;
using Xunit;

namespace ModMenuManager.Tests
{
    /// <summary>Eigene Mods speichern und laden, JSON-Dateien.</summary>
    public class CustomModStoreTests
    {
        public CustomModStoreTests() { TestEnv.Init(); }

        [Fact]
        public void SaveAllGetDelete()
        {
            // Other tests save mods into the same settings folder, so the store is cleared first
            // to make the name list exact.
            foreach (var m in CustomModStore.All()) CustomModStore.Delete(m.Id);
            var b = TestEnv.Mod("beta", "void OnGUI() { }");
            var a = TestEnv.Mod("Alpha", "x");
            CustomModStore.Save(b); CustomModStore.Save(a);
            Assert.StartsWith(Path.GetTempPath(), AppSettings.Dir);
            // All returns the mods in name order, not in the order they were saved.
            Assert.Equal(new[] { "Alpha", "beta" }, CustomModStore.All().Select(m => m.Name));
            var loaded = CustomModStore.Get(b.Id);
            Assert.Equal("void OnGUI() { }", loaded.Files.Single().Text);
            CustomModStore.Delete(b.Id);
            Assert.Null(CustomModStore.Get(b.Id));
            Assert.Null(CustomModStore.Get(null));
            Assert.Equal(new[] { "Alpha" }, CustomModStore.All().Select(m => m.Name));
        }

        [Fact]
        public void Json_BrokenOrMissingFilesGiveAFreshInstance()
        {
            var dir = TestEnv.Dir("json");
            var s = new AppSettings { AccountName = "Ünal", DevinOrgId = "org-1" };
            Json.Save(Path.Combine(dir, "s.json"), s);
            Assert.Equal("Ünal", Json.Load<AppSettings>(Path.Combine(dir, "s.json")).AccountName);
            Assert.Null(Json.Load<AppSettings>(TestEnv.Write(Path.Combine(dir, "kaputt.json"), "{ nicht json")).AccountName);
            // A file with a byte order mark and a null JSON value also gives a fresh instance
            // instead of null.
            Assert.Null(Json.Load<AppSettings>(TestEnv.Write(Path.Combine(dir, "null.json"), "\uFEFFnull")).AccountName);
            // JSON without Files still gives a non-null list, so callers can use Files without a
            // null check.
            Assert.NotNull(Json.Load<CustomMod>(TestEnv.Write(Path.Combine(dir, "m.json"), "{\"Id\":\"x\"}")).Files);
        }
    }
}
