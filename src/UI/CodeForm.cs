/*
 * Provides a Windows Forms editor in which the user writes or loads the source files of a custom
 * mod for one game, then saves, checks, builds, installs and optionally launches it. The
 * CustomMod's file list is the shared state: the list box mirrors it, and the editor shows the
 * entry at _current, whose text is written back by Commit or SelectFile before any step that
 * rebuilds the list, saves or builds. Build saves first, may install the loader, runs CodeBuilder
 * off the UI thread and hands the BuildResult to ShowResult. Double-clicking a result row in
 * JumpToMessage then selects the matching file and moves the caret to the reported line and
 * column.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    /// <summary>Built-in code editor for your own ModMenu.</summary>
    internal sealed class CodeForm : Form
    {
        /// <summary>
        /// Starter text for C# games, seeded into an empty mod and compared in LoadFiles to spot an
        /// untouched starter file; it uses CRLF endings so it matches Norm's output.
        /// </summary>
        private const string Example = "// Füge hier deinen C#-Code ein. Der Manager erkennt selbst, was es ist:\r\n" +
            "//  • fertiges BepInEx-Plugin / MelonLoader-Mod\r\n" +
            "//  • eine MonoBehaviour-Klasse (OnGUI, Update …)\r\n" +
            "//  • Harmony-Patches\r\n" +
            "//  • oder nur einzelne Methoden wie hier:\r\n\r\n" +
            "void OnGUI()\r\n{\r\n    GUI.Label(new Rect(20, 20, 400, 30), \"Hallo aus meinem ModMenu!\");\r\n}\r\n";

        /// <summary>
        /// The game, the mod being edited and the main window are held for the form's lifetime; mod
        /// edits go straight into _mod's objects.
        /// </summary>
        private readonly GameInfo _game;
        private readonly CustomMod _mod;
        private readonly MainForm _main;

        private readonly TextBox _name;
        private readonly TextBox _code;
        private readonly ListBox _files;
        private readonly Label _detected;
        private readonly Label _pos;
        private readonly ListView _messages;
        private readonly FlowLayoutPanel _buttons;

        /// <summary>
        /// _dirty drives the save prompt on close, _busy blocks a second build while one runs, and
        /// _current is the index in _mod.Files shown in the editor, or -1 when none is loaded.
        /// </summary>
        private bool _dirty;
        private bool _busy;
        private int _current = -1;

        public CodeForm(GameInfo game, CustomMod mod, MainForm main)
        {
            _game = game;
            _mod = mod;
            _main = main;
            // A mod with no files gets one starter file whose name and text depend on the game
            // type: GSC script, Lua, or C# otherwise.
            if (_mod.Files.Count == 0)
                _mod.Files.Add(new SourceFile
                {
                    Name = game.IsScript ? "Menu.gsc" : game.IsLua ? "main.lua" : "Code.cs",
                    Text = game.IsScript ? ExampleGsc : game.IsLua ? ExampleLua : Example
                });

            Text = "Eigenes ModMenu – " + game.Name;
            Icon = main.Icon; BackColor = Theme.Back; ForeColor = Theme.Text; Font = Theme.Normal;
            ClientSize = new Size(1100, 760); MinimumSize = new Size(820, 520);
            StartPosition = FormStartPosition.CenterParent; KeyPreview = true;

            // ---- Top: name + game ----
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(14, 12, 14, 6), WrapContents = false };
            var namel = Theme.Label("Name:"); namel.Margin = new Padding(0, 6, 6, 0);
            _name = new TextBox { Text = mod.Name, Width = 280, BackColor = Theme.Card, ForeColor = Theme.Text }; _name.BorderStyle = BorderStyle.FixedSingle; _name.Font = Theme.Bold;
            // The handler is attached after Text is set in the initializer, so loading the mod's
            // name does not mark the form dirty.
            _name.TextChanged += delegate { _dirty = true; };
            var forl = Theme.Label("für " + game.Name + " · " + game.LoaderName + (game.LoaderInstalled ? "" : " (noch nicht installiert)"), Theme.Small, Theme.Dim);
            forl.Margin = new Padding(14, 8, 0, 0);
            top.Controls.Add(namel); top.Controls.Add(_name); top.Controls.Add(forl);

            // ---- Left: file list ----
            var left = new Panel { Dock = DockStyle.Left, Width = 200, Padding = new Padding(14, 6, 8, 8) };
            // Owner-drawn so the selected row uses the accent colour; the item strings are the
            // file names added by RefreshFiles.
            _files = new ListBox { Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, IntegralHeight = false, ItemHeight = 22, DrawMode = DrawMode.OwnerDrawFixed };
            _files.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                // DrawItem can be raised with index -1, for example when the list is empty, and
                // there is no item to draw then.
                if (e.Index < 0) return;
                using (var b = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Accent : Theme.Panel)) e.Graphics.FillRectangle(b, e.Bounds);
                TextRenderer.DrawText(e.Graphics, _files.Items[e.Index].ToString(), Theme.Normal, new Rectangle(e.Bounds.X + 6, e.Bounds.Y + 2, e.Bounds.Width - 8, e.Bounds.Height), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            };
            // Selecting a row is the only path that loads a file into the editor, so RefreshFiles
            // and JumpToMessage change files by setting SelectedIndex.
            _files.SelectedIndexChanged += delegate { SelectFile(_files.SelectedIndex); };
            var fbtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            foreach (Button x in new[]
            {
                Theme.Button("+ Neue Datei", delegate { NewFile(); }),
                Theme.Button(game.IsScript ? ".gsc-Dateien laden …" : game.IsLua ? ".lua-Dateien laden …" : ".cs-Dateien laden …", delegate { LoadFiles(); }),
                Theme.Button("Datei entfernen", delegate { RemoveFile(); })
            }) { x.Margin = new Padding(0, 0, 0, 5); x.MinimumSize = new Size(178, 28); fbtns.Controls.Add(x); }
            left.Controls.Add(_files); left.Controls.Add(fbtns);

            // ---- Editor ----
            _code = new TextBox { Multiline = true, AcceptsTab = true, AcceptsReturn = true, WordWrap = false, ScrollBars = ScrollBars.Both, MaxLength = 0, Dock = DockStyle.Fill, BackColor = Color.FromArgb(14, 20, 30), ForeColor = Color.FromArgb(214, 226, 240), BorderStyle = BorderStyle.FixedSingle, Font = Theme.Mono, HideSelection = false };
            // Any edit, including text set by code, marks the form dirty; SelectFile restores the
            // flag after swapping files.
            _code.TextChanged += delegate { _dirty = true; };
            _code.KeyDown += CodeKeyDown;
            _code.KeyUp += delegate { UpdatePos(); };
            _code.MouseUp += delegate { UpdatePos(); };
            var codePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 14, 0) };
            codePanel.Controls.Add(_code);

            // ---- Bottom: messages + buttons ----
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 250, Padding = new Padding(14, 6, 14, 10) };
            _pos = Theme.Label("Zeile 1, Spalte 1", Theme.Small, Theme.Dim);
            _pos.Dock = DockStyle.Top;
            _detected = new Label { Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Good, Font = Theme.Small, Text = "Füge Code ein und klick auf „Bauen & installieren“ (F5).", UseMnemonic = false };
            _messages = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Font = Theme.Small };
            // The five columns match the array order built in ShowResult: marker, file, line,
            // message, hint.
            _messages.Columns.Add("", 26); _messages.Columns.Add("Datei", 120); _messages.Columns.Add("Zeile", 50); _messages.Columns.Add("Meldung", 470); _messages.Columns.Add("Tipp", 380);
            _messages.DoubleClick += delegate { JumpToMessage(); };

            _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
            _buttons.Controls.Add(Theme.Button("Bauen && installieren  (F5)", delegate { Build(true, false); }, true));
            _buttons.Controls.Add(Theme.Button("Bauen, installieren && Spiel starten", delegate { Build(true, true); }, false, Color.FromArgb(28, 140, 90)));
            _buttons.Controls.Add(Theme.Button("Nur prüfen", delegate { Build(false, false); }));
            // This button sits in _buttons, which Build disables, so saving cannot run in the
            // middle of a build.
            _buttons.Controls.Add(Theme.Button("Speichern  (Strg+S)", delegate { SaveMod(); _detected.Text = "Gespeichert."; }));
            _buttons.Controls.Add(Theme.Button("Schließen", delegate { Close(); }));
            bottom.Controls.Add(_messages); bottom.Controls.Add(_detected); bottom.Controls.Add(_pos); bottom.Controls.Add(_buttons);

            // WinForms docks the most recently added control first, so top, bottom and left claim
            // their edges before codePanel, added first, fills what is left.
            Controls.Add(codePanel); Controls.Add(left); Controls.Add(bottom); Controls.Add(top);
            // Loads the first file into the editor through SelectedIndexChanged; _dirty is then
            // cleared so setting up the form counts as no change.
            RefreshFiles(0);
            _dirty = false;
            FormClosing += OnClosingAsk;
        }

        // ------------------------------------------------------------------
        private static string Norm(string s) { return (s ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n"); }

        /// <summary>
        /// Writes the editor text into the current file and the trimmed name into the mod; a blank
        /// or whitespace name becomes "Mein ModMenu". Every path that saves, rebuilds the list or
        /// adds files calls this first, since RefreshFiles drops _current without writing the text
        /// back.
        /// </summary>
        private void Commit()
        {
            if (_current >= 0 && _current < _mod.Files.Count) _mod.Files[_current].Text = _code.Text;
            _mod.Name = string.IsNullOrWhiteSpace(_name.Text) ? "Mein ModMenu" : _name.Text.Trim();
        }

        /// <summary>
        /// Rebuilds the list from _mod.Files and clamps the wanted index into range, e.g. select 5
        /// with three files picks index 2. _current is reset to -1 so the following SelectFile
        /// loads the file instead of writing the editor text into it.
        /// </summary>
        private void RefreshFiles(int select)
        {
            _files.Items.Clear();
            foreach (var f in _mod.Files) _files.Items.Add(f.Name);
            _current = -1;
            if (_mod.Files.Count > 0) _files.SelectedIndex = Math.Max(0, Math.Min(select, _mod.Files.Count - 1));
        }

        private void SelectFile(int i)
        {
            // Reselecting the shown file or a cleared selection (-1) changes nothing.
            if (i == _current || i < 0) return;
            // Setting _code.Text below fires TextChanged and would set _dirty, so the previous
            // value is kept and restored; merely switching files is not an edit.
            var wasDirty = _dirty;
            if (_current >= 0 && _current < _mod.Files.Count) _mod.Files[_current].Text = _code.Text;
            _current = i;
            // Norm turns every line ending into CRLF, e.g. "a\nb\rc" becomes "a\r\nb\r\nc",
            // because a multiline TextBox breaks lines only at CRLF.
            _code.Text = Norm(_mod.Files[i].Text);
            _code.SelectionStart = 0;
            _dirty = wasDirty;
        }

        private void NewFile()
        {
            Commit();
            // Numbering starts at 2 and skips taken names (compared case-sensitively): with
            // Code2.cs and Code3.cs present the new file is Code4.cs.
            int n = 2;
            var ext = _game.IsScript ? ".gsc" : _game.IsLua ? ".lua" : ".cs";
            while (_mod.Files.Any(delegate(SourceFile f) { return f.Name == "Code" + n + ext; })) n++;
            _mod.Files.Add(new SourceFile { Name = "Code" + n + ext, Text = "" });
            RefreshFiles(_mod.Files.Count - 1);
            _dirty = true;
        }

        private void LoadFiles()
        {
            using (var dlg = new OpenFileDialog
            {
                Title = _game.IsScript ? "GSC-Skripte laden" : _game.IsLua ? "Lua-Skripte laden" : "C#-Dateien laden",
                Filter = _game.IsScript ? "GSC-Skripte (*.gsc)|*.gsc|Textdateien (*.txt)|*.txt|Alle Dateien|*.*"
                       : _game.IsLua ? "Lua-Skripte (*.lua)|*.lua|Textdateien (*.txt)|*.txt|Alle Dateien|*.*"
                       : "C#-Code (*.cs)|*.cs|Textdateien (*.txt)|*.txt|Alle Dateien|*.*",
                Multiselect = true
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Commit();
                // If the mod holds only an unchanged starter file, it is dropped so the loaded
                // files replace it; the text is normalized first because the stored copy may have
                // other line endings.
                if (_mod.Files.Count == 1 && (Norm(_mod.Files[0].Text) == Example || Norm(_mod.Files[0].Text) == ExampleGsc || Norm(_mod.Files[0].Text) == ExampleLua)) _mod.Files.Clear();
                foreach (var p in dlg.FileNames)
                {
                    var name = Path.GetFileName(p);
                    // A loaded file whose name matches an existing one, ignoring case, replaces
                    // that file's text instead of adding a duplicate entry.
                    var ex = _mod.Files.FirstOrDefault(delegate(SourceFile f) { return string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase); });
                    if (ex != null) ex.Text = File.ReadAllText(p);
                    else _mod.Files.Add(new SourceFile { Name = name, Text = File.ReadAllText(p) });
                }
                // Commit ran before this, so the editor text is already stored; the last file in
                // the list is selected and shown.
                RefreshFiles(_mod.Files.Count - 1);
                _dirty = true;
            }
        }

        private void RemoveFile()
        {
            // At least one file must remain, which keeps the editor and _current pointing at
            // something.
            if (_current < 0 || _mod.Files.Count <= 1) { MessageBox.Show(this, "Mindestens eine Datei muss bleiben.", Text); return; }
            if (!Ui.Ask(this, "„" + _mod.Files[_current].Name + "“ entfernen?")) return;
            // _current is cleared so the editor text is not written into the file that moved into
            // the removed slot; RefreshFiles(i) shows that file, or the new last one when the last
            // was removed.
            int i = _current; _mod.Files.RemoveAt(i); _current = -1; RefreshFiles(i); _dirty = true;
        }

        private void CodeKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V and Shift+Insert are intercepted so pasted text gets CRLF endings through
            // Norm; the default paste is suppressed in both cases, even when the clipboard holds
            // no text.
            if ((e.Control && e.KeyCode == Keys.V) || (e.Shift && e.KeyCode == Keys.Insert))
            {
                if (Clipboard.ContainsText()) { _code.SelectedText = Norm(Clipboard.GetText()); _dirty = true; }
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.A) { _code.SelectAll(); e.SuppressKeyPress = true; }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F5 works even during a build because Build returns at once while _busy is set.
            if (keyData == Keys.F5) { Build(true, false); return true; }
            // Like the save button, Ctrl+S waits while a build reads the files.
            if (keyData == (Keys.Control | Keys.S)) { if (!_busy) { SaveMod(); _detected.Text = "Gespeichert."; } return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void UpdatePos()
        {
            int i = _code.SelectionStart;
            int line = _code.GetLineFromCharIndex(i);
            int col = i - _code.GetFirstCharIndexFromLine(line);
            _pos.Text = "Zeile " + (line + 1) + ", Spalte " + (col + 1);
        }

        /// <summary>
        /// Commits the editor first so the stored mod holds the visible text, and records the game
        /// folder with it before saving.
        /// </summary>
        private void SaveMod()
        {
            Commit();
            _mod.GameFolder = _game.Folder;
            CustomModStore.Save(_mod);
            _dirty = false;
        }

        // ------------------------------------------------------------------
        private async void Build(bool install, bool launch)
        {
            // async void, so re-entry is blocked by _busy alone; it is set before the first await
            // and cleared in the finally block.
            if (_busy) return;
            _busy = true;
            // The file list and its buttons (their panel is _files.Parent) are locked too, so no
            // file changes while the build reads them.
            _buttons.Enabled = _files.Parent.Enabled = false; UseWaitCursor = true;
            _messages.Items.Clear();
            _detected.ForeColor = Theme.Dim; _detected.Text = install ? "Wird gebaut und installiert …" : "Wird geprüft …";
            try
            {
                // Saving first puts the current text into _mod before CodeBuilder reads it, and
                // clears the dirty flag.
                SaveMod();

                // Declining the loader install or the running-game prompt ends the build quietly;
                // the finally block still unlocks the form.
                if (install && !_game.LoaderInstalled)
                {
                    if (!Ui.Ask(this, _game.Name + " braucht " + _game.LoaderName + ". Jetzt automatisch installieren?")) { _detected.Text = ""; return; }
                    _detected.Text = _game.LoaderName + " wird installiert …";
                    await LoaderInstaller.Install(_game, null);
                }
                if (install && _game.IsProcessRunning())
                    if (!Ui.Ask(this, _game.Name + " läuft gerade – das neue Modmenü wirkt erst nach einem Neustart des Spiels, und die alte Datei ist evtl. gesperrt.\n\nTrotzdem versuchen?")) { _detected.Text = ""; return; }

                BuildResult r;
                try
                {
                    // The build runs on a worker thread so the window keeps painting; its result
                    // comes back on the UI thread for ShowResult.
                    r = await Task.Run(delegate { return CodeBuilder.Build(_game, _mod, install, false); });
                }
                catch (ModExistsException ex)
                {
                    // When the target already holds a mod the builder refuses to replace, the user
                    // is asked and the build is repeated with the last argument set to true.
                    if (!Ui.Ask(this, ex.Message + " (nicht von diesem Code). Ersetzen?")) { _detected.Text = ""; return; }
                    r = await Task.Run(delegate { return CodeBuilder.Build(_game, _mod, install, true); });
                }
                ShowResult(r, install);
                if (r.Success)
                {
                    if (install)
                    {
                        // Only a successful install records the build time and the detected kinds,
                        // joined with "; ", then saves the mod again.
                        _mod.LastBuilt = DateTime.Now;
                        _mod.Detected = string.Join("; ", r.Detected);
                        SaveMod();
                    }
                    if (launch) _main.Launch();
                }
            }
            catch (Exception ex) { _detected.Text = ""; Ui.ShowError(this, ex); }
            finally { _busy = false; _buttons.Enabled = _files.Parent.Enabled = true; UseWaitCursor = false; }
        }

        private void ShowResult(BuildResult r, bool install)
        {
            // Builds the info line from the detected kinds, each prefixed with "Erkannt: ",
            // followed by the notes, all separated by " · ", e.g. "Erkannt: A · Note".
            string info = string.Join("  ·  ", r.Detected.Select(delegate(string d) { return "Erkannt: " + d; }).Concat(r.Notes).ToArray());
            if (r.Success)
            {
                _detected.ForeColor = Theme.Good;
                _detected.Text = "✓ " + (install ? "Gebaut und installiert" + (r.OutputPath != null ? " → " + r.OutputPath : "") : "Code ist in Ordnung") + "\n" + info;
            }
            else
            {
                _detected.ForeColor = Theme.Bad;
                _detected.Text = "✗ " + r.Errors.Count() + " Fehler – Doppelklick auf eine Zeile springt hin.\n" + info;
            }
            // Sorting on IsError in descending order lists errors (true) before warnings (false).
            foreach (var m in r.Messages.OrderByDescending(delegate(BuildMessage x) { return x.IsError; }))
            {
                // A line of 0 or less is shown as a blank cell; the message gets its code as a
                // prefix when one is present.
                var it = new ListViewItem(new[] { m.IsError ? "✗" : "!", m.File ?? "", m.Line > 0 ? m.Line.ToString() : "", (m.Code != null ? m.Code + ": " : "") + m.Message, m.Hint ?? "" });
                // The BuildMessage is kept in Tag so JumpToMessage can read its file, line and
                // column back.
                it.ForeColor = m.IsError ? Theme.Bad : Theme.Warn; it.Tag = m; it.ToolTipText = m.Hint;
                _messages.Items.Add(it);
            }
        }

        private void JumpToMessage()
        {
            if (_messages.SelectedItems.Count == 0) return;
            var m = _messages.SelectedItems[0].Tag as BuildMessage;
            // Messages without a line number have nowhere to jump to.
            if (m == null || m.Line <= 0) return;
            // File names are matched exactly here, unlike LoadFiles, which ignores case.
            int file = _mod.Files.FindIndex(delegate(SourceFile f) { return f.Name == m.File; });
            if (file < 0) return;
            // Setting the index loads that file into the editor through SelectFile before the line
            // position below is looked up.
            _files.SelectedIndex = file;
            // Lines in messages are 1-based and the TextBox is 0-based; a line past the end yields
            // -1, and nothing moves.
            int pos = _code.GetFirstCharIndexFromLine(m.Line - 1);
            if (pos < 0) return;
            _code.Focus();
            _code.SelectionStart = pos + Math.Max(0, m.Column - 1);
            _code.SelectionLength = 0;
            _code.ScrollToCaret();
            UpdatePos();
        }

        private void OnClosingAsk(object sender, FormClosingEventArgs e)
        {
            // A clean form closes without asking; Cancel keeps it open, Yes saves first, and No
            // closes without saving.
            if (!_dirty) return;
            var r = MessageBox.Show(this, "Änderungen speichern?", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) e.Cancel = true;
            else if (r == DialogResult.Yes) SaveMod();
        }

        /// <summary>
        /// Starter text for GSC games, seeded as Menu.gsc and recognized as untouched in LoadFiles.
        /// </summary>
        private static readonly string ExampleGsc = "// Fuege hier dein GSC-Skript fuer Black Ops 2 Zombies (Plutonium) ein.\r\n" +
            "// Plutonium ruft init() beim Laden der Karte auf.\r\n" +
            "#include maps\\mp\\_utility;\r\n" +
            "#include common_scripts\\utility;\r\n" +
            "#include maps\\mp\\zombies\\_zm_utility;\r\n\r\n" +
            "init()\r\n{\r\n    level thread onplayerconnect();\r\n}\r\n\r\n" +
            "onplayerconnect()\r\n{\r\n    for ( ;; )\r\n    {\r\n        level waittill( \"connected\", player );\r\n        player thread onplayerspawned();\r\n    }\r\n}\r\n\r\n" +
            "onplayerspawned()\r\n{\r\n    self endon( \"disconnect\" );\r\n    self waittill( \"spawned_player\" );\r\n    self iprintln( \"^5Mein ModMenu ist geladen\" );\r\n}\r\n";

        /// <summary>
        /// Starter text for Lua games, seeded as main.lua and recognized as untouched in LoadFiles.
        /// </summary>
        private static readonly string ExampleLua = "-- Fuege hier dein UE4SS-Lua-Skript ein (wird als Scripts\\main.lua installiert).\r\n" +
            "-- UE4SS fuehrt es beim Spielstart aus.\r\n" +
            "local UEHelpers = require(\"UEHelpers\")\r\n\r\n" +
            "RegisterKeyBind(Key.F6, function()\r\n" +
            "    local pc = UEHelpers.GetPlayerController()\r\n" +
            "    if pc and pc:IsValid() then\r\n" +
            "        print(\"[MeinMenu] Spieler: \" .. pc:GetFullName() .. \"\\n\")\r\n" +
            "    end\r\n" +
            "end)\r\n";
    }
}
