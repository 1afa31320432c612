using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ModMenuManager.Core
{
    /// <summary>Schlanke JSON-Hilfsfunktionen (System.Runtime.Serialization, kein Zusatzpaket nötig).</summary>
    public static class Json
    {
        /// <summary>Datei einlesen. Fehlt sie oder ist sie defekt, kommt eine frische Instanz zurück.</summary>
        public static T Load<T>(string path) where T : class, new()
        {
            try
            {
                if (!File.Exists(path)) return new T();
                // A leading U+FEFF is removed so the JSON parser does not see it as content.
                var json = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');
                // A null result (for example, a literal "null") also yields a fresh instance.
                return Parse<T>(json) ?? new T();
            }
            catch { return new T(); }
        }

        public static T Parse<T>(string json) where T : class
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                // Null if the deserialized object is not a T.
                return ser.ReadObject(ms) as T;
            }
        }

        /// <summary>Atomar schreiben (erst .tmp, dann rename) – bricht die Stromversorgung beim Schreiben,
        /// bleibt die alte Datei unangetastet.</summary>
        public static void Save<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file lives in the same folder, so the Move below is a rename on the
            // same volume.
            var tmp = path + ".tmp";
            using (var fs = File.Create(tmp))
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(fs, Encoding.UTF8, false, true, "  "))
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                ser.WriteObject(writer, value);
            }
            // File.Move on .NET Framework does not overwrite, so an existing file is swapped in one
            // step with File.Replace and is never missing in between.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
