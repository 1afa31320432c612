using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace ModMenuManager.Core
{
    /// <summary>One script file of a custom mod.</summary>
    [DataContract]
    public sealed class SourceFile
    {
        [DataMember] public string Name { get; set; }       // e.g. “Core.cs”
        [DataMember] public string Text { get; set; }       // the C# source text
    }

    /// <summary>One of the player’s own mods, written in C# inside the app.</summary>
    [DataContract]
    public sealed class CustomMod
    {
        /// <summary>
        /// The Id is the first 12 of the 32 hex digits that the "N" format gives, with no dashes.
        /// It is also the file name in CustomModStore, so it must stay valid as a file name.
        /// </summary>
        [DataMember] public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);
        [DataMember] public string Name { get; set; }
        [DataMember] public string GameFolder { get; set; }
        [DataMember] public List<SourceFile> Files { get; set; } = new List<SourceFile>();
        [DataMember] public DateTime Created { get; set; } = DateTime.Now;
        [DataMember] public DateTime? LastBuilt { get; set; }
        /// <summary>Where Detection found it, if anywhere (for display only).</summary>
        [DataMember] public string Detected { get; set; }

        // Deserialization bypasses the initializers, so a file without a list member
        // would leave it null; guard against that.
        [OnDeserialized]
        private void Fix(StreamingContext c)
        {
            if (Files == null) Files = new List<SourceFile>();
        }
    }

    /// <summary>
    /// Stored on disk in the "eigene" subfolder of <see cref="AppSettings.Dir"/>.
    /// </summary>
    public static class CustomModStore
    {
        static string Dir { get { return Path.Combine(AppSettings.Dir, "eigene"); } }

        public static List<CustomMod> All()
        {
            if (!Directory.Exists(Dir)) return new List<CustomMod>();
            // Records with an empty Id are left out. Names are sorted ignoring case, using the
            // current culture.
            return Directory.GetFiles(Dir, "*.json").Select(f => Json.Load<CustomMod>(f))
                            .Where(m => !string.IsNullOrEmpty(m.Id))
                            .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static CustomMod Get(string id)
        {
            // A null or empty id becomes "". File.Exists returns false for "", so the result is
            // null.
            var f = string.IsNullOrEmpty(id) ? "" : Path.Combine(Dir, id + ".json");
            return File.Exists(f) ? Json.Load<CustomMod>(f) : null;
        }

        /// <summary>
        /// This overwrites the file named after Id. If Id is changed, a new file is written and the
        /// old one stays.
        /// </summary>
        public static void Save(CustomMod m) { Json.Save(Path.Combine(Dir, m.Id + ".json"), m); }

        public static void Delete(string id)
        {
            // Deleting an id that has no file does nothing.
            var f = Path.Combine(Dir, id + ".json");
            if (File.Exists(f)) File.Delete(f);
        }
    }
}
