/*
 * Rewrites a game's zombies bindings file so it carries a fixed set of numpad binds. The file path
 * comes from the game folder. Any earlier bind or bind2 lines for those keys are removed, and
 * fresh lines go before the first unbindallaxis line, or at the end. Running it again therefore
 * gives the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ModMenuManager.Core
{
    /// <summary>
    /// BO2-Ingame-Binds direkt in <game>/players/bindings_zm.bdg.
    /// </summary>
    public static class Bo2Binds
    {
        /// <summary>
        /// Each pair becomes a line such as bind KP_5 "+frag".
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Numpad = new[]
        {
            new KeyValuePair<string, string>("KP_INS",        "+switchseat"),
            new KeyValuePair<string, string>("KP_UPARROW",    "+actionslot 1"),
            new KeyValuePair<string, string>("KP_DOWNARROW",  "+actionslot 2"),
            new KeyValuePair<string, string>("KP_LEFTARROW",  "+actionslot 3"),
            new KeyValuePair<string, string>("KP_RIGHTARROW", "+actionslot 4"),
            new KeyValuePair<string, string>("KP_5",          "+frag"),
        };

        public static string BindingsFile(GameInfo g) { return Path.Combine(g.Folder, "players", "bindings_zm.bdg"); }
        public static bool Ensure(GameInfo g) { return Ensure(BindingsFile(g)); }

        /// <summary>Fügt die Numpad-Binds in die .bdg ein (vor „unbindallaxis"). Gibt true wenn Datei da.</summary>
        public static bool Ensure(string file)
        {
            // A missing file is not created.
            if (!File.Exists(file)) return false;
            var keys = new HashSet<string>(Numpad.Select(k => k.Key), StringComparer.OrdinalIgnoreCase);
            // Eigene alte Einträge raus (idempotent), dann vor „unbindallaxis" einsetzen.
            var kept = File.ReadAllLines(file).Where(l => !IsOurKey(l, keys)).ToList();
            // The first unbindallaxis line is found regardless of case and surrounding whitespace.
            int ins = kept.FindIndex(l => l.Trim().Equals("unbindallaxis", StringComparison.OrdinalIgnoreCase));
            if (ins < 0) ins = kept.Count;
            kept.InsertRange(ins, Numpad.Select(k => "bind " + k.Key + " \"" + k.Value + "\""));
            File.WriteAllLines(file, kept);
            return true;
        }

        // Eigene Zeile = bind <TASTE> "..." (oder bind2).
        static bool IsOurKey(string line, HashSet<string> keys)
        {
            // At most three tokens keep the quoted command whole as the last one. Blank lines give
            // no tokens and fail the length check.
            var t = line.Trim().Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
            // The command word must be lowercase bind or bind2, but the key name compares without
            // regard to case.
            return t.Length >= 2 && (t[0] == "bind" || t[0] == "bind2") && keys.Contains(t[1]);
        }
    }
}
