using System.Collections.Generic;
using System.Linq;

namespace ModMenuManager.Core
{
    /// <summary>Ergebnis eines Bau- oder Prüflaufs (C#, Lua oder GSC).</summary>
    public sealed class BuildResult
    {
        public bool Success { get; set; }
        public List<BuildMessage> Messages { get; } = new List<BuildMessage>();
        public IEnumerable<BuildMessage> Errors { get { return Messages.Where(m => m.IsError); } }
        /// <summary>Was im Code erkannt wurde (Plugin, MonoBehaviour, Skript …).</summary>
        public List<string> Detected { get; } = new List<string>();
        /// <summary>Was der Manager selbst ergänzt hat.</summary>
        public List<string> Notes { get; } = new List<string>();
        public string GeneratedCode { get; set; }
        /// <summary>Die gebaute DLL (nur C#).</summary>
        public byte[] Assembly { get; set; }
        /// <summary>Wohin installiert wurde.</summary>
        public string OutputPath { get; set; }
    }

    /// <summary>Eine Fehlermeldung oder Warnung, mit Datei und Position (1-basiert, 0 = ohne).</summary>
    public sealed class BuildMessage
    {
        public bool IsError { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string Hint { get; set; }
        public string File { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
    }
}
