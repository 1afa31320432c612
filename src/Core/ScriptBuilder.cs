using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ModMenuManager.Core
{
    /// <summary>
    /// Eigene GSC-Skripte für Black Ops 2 Zombies (Plutonium): prüfen und als eine .gsc in
    /// scripts\zm installieren. Das Gegenstück zu <see cref="LuaBuilder"/>.
    /// </summary>
    public static class ScriptBuilder
    {
        public const string MissingPlutonium = "Bitte zuerst Plutonium installieren – der Plutonium-Launcher wurde nicht gefunden.";

        public static BuildResult Build(GameInfo g, CustomMod mod, bool install, bool overwriteForeign = false)
        {
            // The loader is only required when installing. A check-only build works without
            // Plutonium.
            if (install && !g.LoaderInstalled) throw new UserMessageException(MissingPlutonium);

            // Blank files are ignored. If nothing remains, this throws instead of returning a
            // result.
            var files = mod.Files.Where(f => !string.IsNullOrWhiteSpace(f.Text)).ToList();
            if (files.Count == 0) throw new UserMessageException("Es ist noch kein Code eingefügt.");

            var r = new BuildResult();
            r.Detected.Add("GSC-Skript für " + g.Name);
            for (int i = 0; i < files.Count; i++)
                Check(string.IsNullOrWhiteSpace(files[i].Name) ? "Code" + (i + 1) + ".gsc" : files[i].Name, files[i].Text, r);

            // Plutonium ruft init() beim Laden der Karte auf – ohne läuft das Skript nie an.
            if (!files.Any(f => Regex.IsMatch(f.Text, @"^\s*init\s*\(\s*\)", RegexOptions.Multiline)))
                r.Messages.Add(new BuildMessage
                {
                    Code = "GSC",
                    Message = "Keine Funktion init() gefunden.",
                    Hint = "Plutonium ruft init() beim Laden der Karte auf – ohne sie startet das Skript nicht.",
                });

            // The combined code is produced even when there are errors.
            r.GeneratedCode = Combine(files);
            r.Success = !r.Errors.Any();
            // Installs only when there is no error. A missing init() is only a warning, so it does
            // not block the install.
            if (r.Success && install) Install(g, mod, r, overwriteForeign);
            return r;
        }

        /// <summary>Mehrere Dateien werden ein Skript: alle #include-Zeilen (je einmal) zuerst, dann der Rest.</summary>
        private static string Combine(List<SourceFile> files)
        {
            var includes = new List<string>();
            var rest = new List<string>();
            foreach (var f in files)
                foreach (var line in f.Text.Replace("\r\n", "\n").Split('\n'))
                {
                    // Includes are deduplicated by their trimmed text and keep the order they were
                    // first seen. Two files that both have "#include a;" give one line.
                    if (!Regex.IsMatch(line, @"^\s*#include\b")) rest.Add(line);
                    else if (!includes.Contains(line.Trim())) includes.Add(line.Trim());
                }
            // Output has no leading or trailing blank lines and ends in exactly one "\n". A blank
            // line separates the includes from the code.
            return string.Join("\n", includes) + (includes.Count > 0 ? "\n\n" : "") + string.Join("\n", rest).Trim('\n') + "\n";
        }

        // Prüft Klammern ( ) { } [ ], Texte und Kommentare; Kommentare und Texte werden übersprungen.
        public static void Check(string file, string text, BuildResult r)
        {
            // Checks for C# and Lua return early, so no bracket errors are added for such files.
            if (Regex.IsMatch(text, @"^\s*using\s+[A-Za-z_.]+\s*;", RegexOptions.Multiline)
                || Regex.IsMatch(text, @"\bclass\s+\w+\s*:\s*\w+\s*\{"))
            {
                Err(r, file, 1, 1, "Das ist C#-Code, kein GSC.",
                    "Black Ops 2 (Plutonium) braucht GSC. C#-Code geht nur bei Unity-Spielen.");
                return;
            }
            // GSC has no "local" or "function" keyword, so either one at the start of a line marks
            // Lua.
            if (Regex.IsMatch(text, @"^\s*(local\s+\w+|(local\s+)?function\s+[\w.:]+\s*\()", RegexOptions.Multiline))
            {
                Err(r, file, 1, 1, "Das ist Lua-Code (UE4SS), kein GSC.",
                    "Lua gehört zu Unreal-Spielen mit UE4SS.");
                return;
            }

            var stack = new Stack<(char tok, int ln, int col)>();
            // Columns are 1-based, counted from lineStart.
            int ln = 1, lineStart = 0, i = 0;
            while (i < text.Length)
            {
                char c = text[i], c2 = i + 1 < text.Length ? text[i + 1] : '\0';
                if (c == '\n') { ln++; i++; lineStart = i; continue; }
                // Stops before the "\n" so the newline branch still counts the line.
                if (c == '/' && c2 == '/')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && c2 == '*')
                {
                    int ln0 = ln, col0 = i - lineStart + 1;
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (end < 0)
                    {
                        Err(r, file, ln0, col0, "Kommentar /* wird nie geschlossen.", "Ergänze */ am Ende des Kommentars.");
                        return;
                    }
                    // Zeilen im Kommentar mitzählen.
                    for (; i < end + 2; i++) if (text[i] == '\n') { ln++; lineStart = i + 1; }
                    continue;
                }
                // A backslash skips the next character, so \" does not end the string. A string
                // may not span lines.
                if (c == '"')
                {
                    int col0 = i - lineStart + 1; i++;
                    while (i < text.Length && text[i] != '"' && text[i] != '\n')
                    { if (text[i] == '\\') i++; i++; }
                    // A trailing backslash can push i past the end, which this also catches.
                    if (i >= text.Length || text[i] == '\n')
                    {
                        Err(r, file, ln, col0, "Text in Anführungszeichen wird nicht geschlossen.", "Am Ende des Textes fehlt ein \".");
                        return;
                    }
                    i++;
                    continue;
                }
                if (c == '(' || c == '{' || c == '[') stack.Push((c, ln, i - lineStart + 1));
                else if (c == ')' || c == '}' || c == ']')
                {
                    char want = c == '}' ? '{' : c == ')' ? '(' : '[';
                    // The first bracket error ends the check, so at most one is reported per file.
                    if (stack.Count == 0)
                    {
                        Err(r, file, ln, i - lineStart + 1, "Klammer „" + c + "“ ist zu viel.", "Zu dieser Klammer gibt es keine öffnende.");
                        return;
                    }
                    var top = stack.Pop();
                    if (top.tok != want)
                    {
                        Err(r, file, ln, i - lineStart + 1, "Klammer „" + c + "“ passt nicht zu „" + top.tok + "“ aus Zeile " + top.ln + ".",
                            "Prüfe, ob dazwischen eine Klammer fehlt.");
                        return;
                    }
                }
                i++;
            }
            // Only the innermost unclosed bracket is reported, the one opened last.
            if (stack.Count > 0)
            {
                var t = stack.Pop();
                Err(r, file, t.ln, t.col, "„" + t.tok + "“ wird nie geschlossen.",
                    "Es fehlt ein „" + (t.tok == '(' ? ')' : t.tok == '{' ? '}' : ']') + "“.");
            }
        }

        private static void Err(BuildResult r, string file, int line, int col, string msg, string hint)
        {
            r.Messages.Add(new BuildMessage { File = file, Line = line, Column = col,
                Code = "GSC", IsError = true, Message = msg, Hint = hint });
        }

        // Eine .gsc in scripts\zm. Die eigene Datei (per Marker) wird beim Neubau wiederverwendet.
        private static void Install(GameInfo g, CustomMod mod, BuildResult result, bool overwriteForeign)
        {
            // Only a single file carrying this mod's CustomId is reused. Folder mods are never
            // overwritten here.
            var existing = ModStore.List(g).FirstOrDefault(m => m.CustomId == mod.Id && !m.IsFolder);
            string target = existing != null ? existing.Path
                : ModStore.PrepareFileTarget(g, ModStore.SafeName(mod.Name) + ".gsc", overwriteForeign);
            // UTF-8 without a byte order mark.
            File.WriteAllText(target, result.GeneratedCode, new UTF8Encoding(false));
            // Eine installierte Vorlage behält beim Neubau ihre Version.
            var version = existing != null ? ModStore.ReadMarker(target)?.TemplateVersion : null;
            ModStore.WriteMarker(target, new ModMarker { CustomId = mod.Id, Name = mod.Name, TemplateVersion = version });
            result.OutputPath = target;
        }
    }
}
