/*
 * Checks user-written Lua mods for UE4SS and installs them. Build drops empty files and runs Check
 * on each one, under the name FileName gives it. It then warns when no UE4SS call appears
 * anywhere, and hands the files to Install only when install was requested and no error was
 * recorded. Check is a single pass that tracks block keywords and brackets on one shared stack and
 * stops at the first problem it reports. Install writes the files with the same FileName mapping,
 * so the names in messages match the names on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ModMenuManager.Core
{
    public static class LuaBuilder
    {
        public const string MissingUe4ss = "Bitte zuerst UE4SS installieren (Knopf oben).";

        private static readonly HashSet<string> Openers =
            new HashSet<string> { "function", "if", "do", "repeat" };

        public static BuildResult Build(GameInfo g, CustomMod mod,
            bool install, bool overwriteForeign = false, string folderName = null)
        {
            // The loader check comes first, so a build meant for installing fails before any code
            // is examined.
            if (install && !g.LoaderInstalled) throw new UserMessageException(MissingUe4ss);

            // Blank files are dropped here, so every later index, including the number in a
            // "CodeN.lua" name, counts only non-blank files.
            var files = mod.Files.Where(f => !string.IsNullOrWhiteSpace(f.Text)).ToList();
            if (files.Count == 0) throw new UserMessageException("Es ist noch kein Code eingefügt.");

            var r = new BuildResult();
            r.Detected.Add("UE4SS-Lua-Mod für " + g.Name);

            for (int i = 0; i < files.Count; i++)
                Check(FileName(files, i), files[i].Text, r);

            // Enthält der Code überhaupt etwas von UE4SS?
            // Sonst startet er einmal, macht nichts und wird still beendet.
            string all = string.Join("\n", files.Select(f => f.Text));
            // The search runs over all files joined together, so a call in any one file satisfies
            // it; \b keeps longer identifiers that merely contain one of these names from
            // matching.
            bool any = Regex.IsMatch(all, @"\b(RegisterKeyBind|RegisterHook|NotifyOnNewObject|" +
                "LoopAsync|ExecuteWithDelay|RegisterBeginPlayPostHook|FindFirstOf|FindAllOf)\\b");
            // This message does not set IsError, unlike the ones from Err, so it is shown without
            // blocking Success or installation.
            if (!any)
                r.Messages.Add(new BuildMessage
                {
                    Code = "LUA",
                    Message = "Keine UE4SS-Funktion gefunden (z. B. RegisterKeyBind, FindFirstOf).",
                    Hint = "Der Code läuft einmal beim Start – für ein Menü brauchst du Tasten oder Hooks.",
                });

            // This is the first non-blank file, which is not necessarily the one installed as
            // main.lua.
            r.GeneratedCode = files[0].Text;
            r.Success = !r.Errors.Any();

            // The folder name falls back to the mod name and passes through ModStore.SafeName
            // before Install uses it.
            if (r.Success && install)
                Install(g, mod, files, ModStore.SafeName(folderName ?? mod.Name), overwriteForeign, r);
            return r;
        }

        // main.lua bleibt Haupt-Skript; die anderen erhalten ihren Dateinamen
        private static string FileName(List<SourceFile> files, int i, bool unique = true)
        {
            // If no file is called main.lua, the first file takes that role. Example: for "a.lua",
            // "main.lua" and "Main.lua", index 1 becomes main.lua, index 0 stays "a.lua", and
            // index 2 becomes "Code3.lua".
            int first = files.FindIndex(f => string.Equals(f.Name, "main.lua", StringComparison.OrdinalIgnoreCase));
            if (first < 0) first = 0;
            if (i == first) return "main.lua";

            var name = string.IsNullOrWhiteSpace(files[i].Name)
                ? "Code" + (i + 1) + ".lua" : Path.GetFileName(files[i].Name);
            // Any other extension is replaced, so "helper.txt" becomes "helper.lua".
            if (!name.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
                name = Path.GetFileNameWithoutExtension(name) + ".lua";
            // A second main.lua, or a name an earlier file already has, gets the number instead,
            // so no file overwrites another.
            if (unique && (name.Equals("main.lua", StringComparison.OrdinalIgnoreCase)
                    || Enumerable.Range(0, i).Any(j => FileName(files, j, false).Equals(name, StringComparison.OrdinalIgnoreCase))))
                name = "Code" + (i + 1) + ".lua";
            return name;
        }

        // Prüft Blöcke (function/if/do/repeat … end/until) und Klammern ( ) { } [ ].
        // Kommentare, Texte und lange Klammern [[ ]] werden dabei übersprungen.
        public static void Check(string file, string text, BuildResult r)
        {
            // Code that looks like C# or GSC is rejected whole, and no bracket check follows.
            if (Regex.IsMatch(text, @"^\s*using\s+[A-Za-z_.]+\s*;", RegexOptions.Multiline)
                || Regex.IsMatch(text, @"\bclass\s+\w+\s*:\s*\w+\s*\{"))
            {
                Err(r, file, 1, 1, "Das ist C#-Code, kein Lua.",
                    "Unreal-Spiele mit UE4SS brauchen Lua. C#-Code geht nur bei Unity-Spielen.");
                return;
            }
            if (Regex.IsMatch(text, @"^\s*#include\s+maps\\", RegexOptions.Multiline))
            {
                Err(r, file, 1, 1, "Das ist ein GSC-Skript (Call of Duty), kein Lua.",
                    "GSC gehört zu Black Ops 2 (Plutonium).");
                return;
            }

            // Keywords and brackets share one stack, so "if ( end" is caught as a mismatch and not
            // just as a wrong count.
            var stack = new Stack<(string tok, int ln, int col)>();
            int ln = 1, lineStart = 0, i = 0;

            // Col is a closure over i and lineStart, so it always reports the 1-based column of
            // the current position.
            int Col() { return i - lineStart + 1; }

            while (i < text.Length)
            {
                char c = text[i], c2 = i + 1 < text.Length ? text[i + 1] : '\0';

                // After a newline lineStart moves to the next character, which restarts column
                // counting at 1.
                if (c == '\n') { ln++; i++; lineStart = i; continue; }

                if (c == '-' && c2 == '-')
                {
                    i += 2;
                    // The index already points past "--", so "--[==[" opens a level-2 long
                    // comment, and anything else is a comment that runs to the end of the line.
                    int lvl = LongBracket(text, i);
                    if (lvl >= 0)
                    {
                        // The position is taken before skipping, so an unclosed comment is
                        // reported where it opened.
                        int ln0 = ln, col0 = Col();
                        if (SkipLong(text, ref i, lvl, ref ln, ref lineStart)) continue;
                        Err(r, file, ln0, col0, "Kommentar --[[ wird nie geschlossen.",
                            "Ergänze ]] am Ende des Kommentars.");
                        return;
                    }
                    while (i < text.Length && text[i] != '\n') i++;
                    // The newline itself is left for the next pass, so the line counter still sees
                    // it.
                    continue;
                }

                if (c == '[')
                {
                    // A "[" that does not start a long bracket falls through and is pushed below
                    // as an ordinary bracket.
                    int lvl = LongBracket(text, i);
                    if (lvl >= 0)
                    {
                        int ln0 = ln, col0 = Col();
                        if (SkipLong(text, ref i, lvl, ref ln, ref lineStart)) continue;
                        Err(r, file, ln0, col0, "Langer Text [[ wird nie geschlossen.",
                            "Ergänze ]] am Ende des Textes.");
                        return;
                    }
                }

                if (c == '"' || c == '\'')
                {
                    int ln0 = ln, col0 = Col(); i++;
                    // A backslash skips the following character, so an escaped quote does not end
                    // the string. A raw newline ends the scan and counts as an unclosed string.
                    while (i < text.Length && text[i] != c && text[i] != '\n')
                    { if (text[i] == '\\') i++; i++; }
                    if (i >= text.Length || text[i] == '\n')
                    {
                        Err(r, file, ln0, col0, "Text in Anführungszeichen wird nicht geschlossen.",
                            "Am Ende des Textes fehlt ein " + c + ".");
                        return;
                    }
                    i++;
                    continue;
                }

                if (char.IsLetter(c) || c == '_')
                {
                    int startCol = Col(); int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    string word = text.Substring(start, i - start);
                    // A word straight after "." or ":" is a field or method name (obj.end is not a
                    // keyword), but after ".." it is an operand of concatenation and still counts.
                    bool member = start > 0 && (text[start - 1] == '.' || text[start - 1] == ':')
                                  && !(start > 1 && text[start - 2] == '.');
                    if (!member)
                    {
                        if (Openers.Contains(word)) stack.Push((word, ln, startCol));
                        else if (word == "end")
                        {
                            // "end" closes only function, if or do; it is an error when the stack
                            // top is repeat or an open bracket.
                            if (stack.Count == 0 || stack.Peek().tok == "repeat"
                                || "({[".Contains(stack.Peek().tok))
                            { Err(r, file, ln, startCol, "„end“ ist zu viel" +
                                (stack.Count > 0 ? " (offen ist noch „" + stack.Peek().tok + "“ aus Zeile " + stack.Peek().ln + ")" : "") + ".",
                                "Zu diesem end gibt es kein function/if/do."); return; }
                            stack.Pop();
                        }
                        else if (word == "until")
                        {
                            if (stack.Count == 0 || stack.Peek().tok != "repeat")
                            { Err(r, file, ln, startCol, "„until“ ohne „repeat“.",
                                "until schließt nur einen repeat-Block."); return; }
                            stack.Pop();
                        }
                    }
                    continue;
                }

                if (c == '(' || c == '{' || c == '[') stack.Push(("" + c, ln, Col()));
                else if (c == ')' || c == '}' || c == ']')
                {
                    string want = c == '}' ? "{" : c == ')' ? "(" : "[";
                    if (stack.Count == 0) { Err(r, file, ln, Col(), "Klammer „" + c + "“ ist zu viel.",
                        "Zu dieser Klammer gibt es keine öffnende."); return; }
                    var top = stack.Pop();
                    // A keyword left on top (its token is longer than one character) means an
                    // "end" is probably missing before this bracket.
                    if (top.tok != want) { Err(r, file, ln, Col(), "Klammer „" + c + "“ passt nicht zu „" +
                        top.tok + "“ aus Zeile " + top.ln + ".",
                        top.tok.Length > 1 ? "Vor dieser Klammer fehlt wohl ein „end“." : "Prüfe, ob dazwischen eine Klammer fehlt."); return; }
                }
                i++;
            }

            // Only the innermost unclosed entry is reported, with its own position and the closer
            // it needs.
            if (stack.Count > 0)
            {
                var t = stack.Pop();
                string close = t.tok == "(" ? ")" : t.tok == "{" ? "}" : t.tok == "[" ? "]" : t.tok == "repeat" ? "until" : "end";
                Err(r, file, t.ln, t.col, "„" + t.tok + "“ wird nie geschlossen.",
                    "Es fehlt ein „" + close + "“.");
            }
        }

        /// <summary>
        /// The return value is the long-bracket level, or -1 if there is none. Example: "[[" gives
        /// 0, "[==[" gives 2, and "[=x" gives -1.
        /// </summary>
        private static int LongBracket(string t, int i)
        {
            if (i >= t.Length || t[i] != '[') return -1;
            int j = i + 1, lvl = 0;
            while (j < t.Length && t[j] == '=') { lvl++; j++; }
            return j < t.Length && t[j] == '[' ? lvl : -1;
        }

        // springt hinter das ]]/]=] – Zeilennummern unterwegs mitzählen
        private static bool SkipLong(string t, ref int i, int lvl, ref int ln, ref int lineStart)
        {
            string close = "]" + new string('=', lvl) + "]";
            // i points at the opening "[", so lvl + 2 characters step over the whole opener before
            // the search for the closer begins.
            i += lvl + 2;
            while (i < t.Length)
            {
                // Newlines are counted while skipping, so line numbers after a multi-line comment
                // or string stay correct.
                if (t[i] == '\n') { ln++; lineStart = i + 1; }
                if (string.CompareOrdinal(t, i, close, 0, close.Length) == 0)
                { i += close.Length; return true; }
                i++;
            }
            return false;
        }

        private static void Err(BuildResult r, string file, int line, int col,
            string msg, string hint)
        {
            r.Messages.Add(new BuildMessage { File = file, Line = line, Column = col,
                Code = "LUA", IsError = true, Message = msg, Hint = hint });
        }

        private static void Install(GameInfo g, CustomMod mod, List<SourceFile> files,
            string safeName, bool overwriteForeign, BuildResult result)
        {
            // A mod created earlier from this CustomMod is matched by its id first; only if there
            // is none is a folder with the target name used.
            var existing = ModStore.List(g).FirstOrDefault(m => m.CustomId == mod.Id)
                        ?? ModStore.Find(g, safeName);
            string dir;
            if (existing != null)
            {
                // A folder with that name that belongs to another mod is left alone unless the
                // caller allows overwriting it.
                if (existing.CustomId != mod.Id && !overwriteForeign) throw new ModExistsException(existing.Name);
                dir = existing.Path;
                var oldScripts = Path.Combine(dir, "Scripts");
                // The old Scripts folder is removed so that files deleted or renamed in the editor
                // do not remain on disk.
                if (Directory.Exists(oldScripts)) Directory.Delete(oldScripts, true);
            }
            else dir = Path.Combine(g.PluginsDir, safeName);

            var scripts = Path.Combine(dir, "Scripts");
            Directory.CreateDirectory(scripts);
            // UTF-8 is written without a byte order mark, and line endings are converted to "\n".
            UTF8Encoding utf8 = new UTF8Encoding(false);
            for (int f = 0; f < files.Count; f++)
            {
                string text = files[f].Text.Replace("\r\n", "\n");
                File.WriteAllText(Path.Combine(scripts, FileName(files, f)), text, utf8);
            }

            ModStore.WriteMarker(dir, new ModMarker { CustomId = mod.Id, Name = mod.Name });
            // Lua is switched on only for a new mod or one that was already enabled, so a mod the
            // user disabled stays disabled after an update.
            if (existing == null || existing.Enabled) ModStore.EnableLua(g, dir);
            // FileName always maps one file to main.lua, so this path points to a file that was
            // just written.
            result.OutputPath = Path.Combine(scripts, "main.lua");
        }
    }
}
