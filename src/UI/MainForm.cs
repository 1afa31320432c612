using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    /// <summary>Hauptfenster: links Navigation und Bibliothek, rechts Start, Spielseite oder Devin.</summary>
    internal sealed class MainForm : Form
    {
        readonly AppSettings _s;
        /// <summary>
        /// A list index is used directly as an index into _games, so SetItems must follow every
        /// change to _games.
        /// </summary>
        readonly List<GameInfo> _games = new();
        /// <summary>Der gespeicherte Eintrag je Spiel, damit Entfernen ihn wiederfindet.</summary>
        readonly Dictionary<GameInfo, SavedGame> _saved = new();
        readonly GameListView _list;
        readonly Label _note;
        readonly HomeView _home;
        readonly DevinView _devin;
        readonly Panel _page;
        readonly GameBanner _banner;
        readonly FlowLayoutPanel _tools, _body;
        readonly Label _progress;
        GameInfo _current;

        public MainForm(AppSettings settings)
        {
            _s = settings;
            Text = "Phantom Panel";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Theme.Back; ForeColor = Theme.Text; Font = Theme.Normal;
            ClientSize = new Size(1280, 800); MinimumSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;

            // ---- Linke Spalte: Navigation, Bibliothek, Hinzufügen
            var left = new Panel { Dock = DockStyle.Left, Width = 290, BackColor = Theme.Panel, Padding = new Padding(12, 16, 8, 12) };
            var nav = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Panel };
            foreach (var (text, open) in new (string, Action)[] { ("⌂  Start", () => ShowHome(false)), ("★  Favoriten", () => ShowHome(true)), ("✦  Devin", ShowDevin) })
                nav.Controls.Add(Wide(Theme.Button(text, (o, e) => open())));
            var lib = Theme.Label("BIBLIOTHEK", Theme.Small, Theme.Dim);
            lib.Margin = new Padding(2, 14, 0, 6);
            nav.Controls.Add(lib);
            _list = new GameListView { Dock = DockStyle.Fill, Status = Status };
            // -1, as set by ShowHome, is ignored.
            _list.SelectedIndexChanged += (o, e) => { if (_list.SelectedIndex >= 0) OpenGame(_games[_list.SelectedIndex]); };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Panel, Padding = new Padding(0, 8, 0, 0) };
            var add = Wide(Theme.Button("+ Spiel hinzufügen", null, primary: true));
            var addMenu = new ContextMenuStrip();
            addMenu.Items.Add("EXE des Spiels wählen …", null, (o, e) => PickGame(true));
            addMenu.Items.Add("Spielordner wählen …", null, (o, e) => PickGame(false));
            add.Click += (o, e) => addMenu.Show(add, new Point(0, add.Height));
            _note = Theme.Label("", Theme.Small, Theme.Dim);
            _note.MaximumSize = new Size(266, 0);
            bottom.Controls.Add(add);
            bottom.Controls.Add(Wide(Theme.Button("Steam durchsuchen", (o, e) => ScanSteam())));
            bottom.Controls.Add(_note);
            // Docked controls lay out in reverse order of adding. The Fill list goes in first, so
            // the top and bottom panels take their space before it.
            left.Controls.Add(_list); left.Controls.Add(bottom); left.Controls.Add(nav);

            // ---- Rechts: Start, Devin oder die Spielseite
            var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Back };
            _home = new HomeView
            {
                Dock = DockStyle.Fill,
                Games = () => _games,
                LastGame = () => _games.FirstOrDefault(g => Same(g.Folder, _s.LastGame)),
                OpenGame = OpenGame,
                PlayGame = Launch,
                OpenDevin = ShowDevin,
                Status = Status,
                IsFavorite = IsFavorite,
                UserName = _s.AccountName ?? "",
            };
            _devin = new DevinView(_s, _s.Save) { Dock = DockStyle.Fill, Visible = false };
            _page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Back, Padding = new Padding(32, 24, 32, 12), Visible = false };
            _banner = new GameBanner { Dock = DockStyle.Top };
            _tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 12, 0, 8), BackColor = Theme.Back };
            _body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Back };
            _body.Resize += (o, e) => FitBody();
            _progress = Theme.Label("", Theme.Small, Theme.Dim);
            _progress.Margin = new Padding(6, 8, 0, 0);
            // Same order as the left column: the Fill body first, then the toolbar and banner
            // above it.
            _page.Controls.Add(_body); _page.Controls.Add(_tools); _page.Controls.Add(_banner);
            // Mods per Ziehen auf die Spielseite
            foreach (Control zone in new Control[] { _page, _banner, _tools, _body })
            {
                zone.AllowDrop = true;
                // Only file lists are accepted as drops.
                zone.DragEnter += (o, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
                zone.DragDrop += (o, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] files) AddMods(files); };
            }
            content.Controls.Add(_home); content.Controls.Add(_devin); content.Controls.Add(_page);
            Controls.Add(content); Controls.Add(left);

            // A game that fails to load stays in the settings but is not shown.
            foreach (var sg in _s.Games)
                try { Remember(GameInfo.FromPath(sg.Path, sg.Name, sg.SteamAppId), sg); }
                catch { /* Ordner fehlt gerade: bleibt gespeichert, wird nur nicht angezeigt */ }
            _list.SetItems(_games);
            ShowHome(false);
        }

        static Button Wide(Button b)
        {
            b.AutoSize = false; b.Size = new Size(266, 34); b.TextAlign = ContentAlignment.MiddleLeft; b.Margin = new Padding(0, 0, 0, 6);
            return b;
        }

        static bool Same(string a, string b)
        {
            // Trailing slashes and case are ignored. Null never matches, not even another null.
            return a != null && b != null && string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        (string Text, Color Color) Status(GameInfo g)
        {
            return g.LoaderInstalled ? (g.LoaderName + " bereit", Theme.Good) : (g.LoaderName + " fehlt", Theme.Warn);
        }

        bool IsFavorite(GameInfo g) { return _s.Favorites.Any(f => Same(f, g.Folder)); }

        // ---------- Bibliothek

        void Remember(GameInfo g, SavedGame sg)
        {
            _games.Add(g);
            _saved[g] = sg;
        }

        /// <summary>Spiel aus Ordner oder EXE aufnehmen (gespeichert); ein schon bekanntes wird zurückgegeben.</summary>
        internal GameInfo AddGame(string path, string name = null, string steamAppId = null)
        {
            // Saves the path as given, EXE or folder, not g.Folder.
            return Keep(GameInfo.FromPath(path, name, steamAppId), new SavedGame { Path = path, Name = name, SteamAppId = steamAppId });
        }

        GameInfo Keep(GameInfo g, SavedGame sg)
        {
            // A known folder returns the existing game. The new SavedGame is then discarded and
            // never saved.
            var known = _games.FirstOrDefault(x => Same(x.Folder, g.Folder));
            if (known != null) return known;
            Remember(g, sg);
            _s.Games.Add(sg);
            _s.Save();
            _list.SetItems(_games);
            return g;
        }

        void PickGame(bool exe)
        {
            string path = null;
            if (exe)
                using (var d = new OpenFileDialog { Title = "EXE des Spiels wählen", Filter = "Programme (*.exe)|*.exe|Alle Dateien|*.*" })
                    path = d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
            else
                using (var d = new FolderBrowserDialog { Description = "Spielordner wählen (bei Black Ops 2 der Ordner mit t6zm.exe)" })
                    path = d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
            if (path == null) return;
            try { OpenGame(AddGame(path)); }
            catch (Exception ex) { Ui.ShowError(this, ex); }
        }

        /// <summary>Steam-Bibliotheken durchsuchen (Unity- und Unreal-Spiele), dazu Plutoniums t6-Ordner.</summary>
        void ScanSteam()
        {
            // The count before the scan lets the note report only games that were added.
            int before = _games.Count;
            try
            {
                var steam = SteamLocator.FindSteamPath();
                foreach (var g in SteamLocator.FindGames(steam)) Keep(g, new SavedGame { Path = g.Folder, Name = g.Name, SteamAppId = g.SteamAppId });
                // The Plutonium folder also goes through AddGame, so it is not added twice.
                if (Directory.Exists(GameInfo.DefaultPlutoniumT6)) AddGame(GameInfo.DefaultPlutoniumT6);
                int found = _games.Count - before;
                // "Steam not found" appears only when nothing new was found, including the
                // Plutonium folder.
                _note.Text = steam == null && found == 0 ? "Steam wurde nicht gefunden."
                    : found == 0 ? "Keine neuen Spiele gefunden." : found + (found == 1 ? " neues Spiel" : " neue Spiele") + " gefunden.";
            }
            catch (Exception ex) { Ui.ShowError(this, ex); }
            // Runs even after an error, so partial results appear.
            if (_home.Visible) _home.Reload();
        }

        void RemoveGame(GameInfo g)
        {
            if (!Ui.Ask(this, "„" + g.Name + "“ aus der Bibliothek entfernen? Die Spieldateien bleiben, wie sie sind.")) return;
            _games.Remove(g);
            // Uses the exact SavedGame that was stored, since settings entries are matched by
            // reference.
            if (_saved.TryGetValue(g, out var sg)) _s.Games.Remove(sg);
            _s.Favorites.RemoveAll(f => Same(f, g.Folder));
            _s.Save();
            _list.SetItems(_games);
            ShowHome(false);
        }

        void ToggleFavorite(GameInfo g)
        {
            if (IsFavorite(g)) _s.Favorites.RemoveAll(f => Same(f, g.Folder));
            else _s.Favorites.Add(g.Folder);
            _s.Save();
            RefreshPage();
        }

        // ---------- Ansichten

        void Show(Control view)
        {
            foreach (var c in new Control[] { _home, _devin, _page }) c.Visible = c == view;
        }

        void ShowHome(bool favoritesOnly)
        {
            _current = null;
            _list.SelectedIndex = -1;
            _home.FavoritesOnly = favoritesOnly;   // lädt neu
            Show(_home);
        }

        void ShowDevin() { Show(_devin); }

        internal void OpenGame(GameInfo g)
        {
            int i = _games.IndexOf(g);
            // Die Auswahl in der Liste ruft OpenGame erneut auf.
            if (i >= 0 && _list.SelectedIndex != i) { _list.SelectedIndex = i; return; }
            // Progress text is kept when the same page is refreshed, so an install message stays
            // visible.
            if (g != _current) _progress.Text = "";
            _current = g;
            RefreshPage();
            Show(_page);
        }

        // ---------- Spielseite

        void RefreshPage()
        {
            var g = _current;
            if (g == null) return;
            List<ModEntry> mods;
            try { mods = ModStore.List(g); } catch { mods = new List<ModEntry>(); }
            var version = g.LoaderInstalled ? g.LoaderVersion : null;
            _banner.Show(g, g.Name, Status(g).Text + (version != null ? " (" + version + ")" : "")
                + " · " + (mods.Count == 0 ? "keine Mods" : mods.Count + (mods.Count == 1 ? " Mod" : " Mods")) + " · " + g.Folder);

            // _progress is kept across rebuilds. Every other tool button is disposed and
            // recreated.
            foreach (Control c in _tools.Controls.Cast<Control>().Where(c => c != _progress).ToList()) c.Dispose();
            _tools.Controls.Clear();
            _tools.Controls.Add(Theme.Button("▶  Spielen", (o, e) => Launch(), primary: true));
            if (!g.LoaderInstalled && (g.IsUnity || g.IsLua))
                _tools.Controls.Add(Theme.Button(g.LoaderName + " installieren", (o, e) => InstallLoader(g), false, Theme.Accent));
            _tools.Controls.Add(Theme.Button("+ Dateien …", (o, e) => PickMods(false)));
            _tools.Controls.Add(Theme.Button("+ Ordner …", (o, e) => PickMods(true)));
            _tools.Controls.Add(Theme.Button(IsFavorite(g) ? "★ Favorit" : "☆ Favorit", (o, e) => ToggleFavorite(g)));
            _tools.Controls.Add(Theme.Button("Aus Bibliothek entfernen", (o, e) => RemoveGame(g)));
            _tools.Controls.Add(_progress);

            _body.SuspendLayout();
            // Disposing a control also removes it from _body.
            foreach (Control c in _body.Controls.Cast<Control>().ToList()) c.Dispose();
            _body.Controls.Add(Section("INSTALLIERTE MODS  ·  Dateien, Ordner oder .zip auch hierher ziehen"));
            if (mods.Count == 0) _body.Controls.Add(Theme.Label("Noch keine Mods installiert.", Theme.Small, Theme.Dim));
            foreach (var m in mods) _body.Controls.Add(ModRow(g, m));
            var entries = Catalog.For(g);
            if (entries.Count > 0) _body.Controls.Add(Section("AUS DEM KATALOG"));
            foreach (var e in entries) _body.Controls.Add(CatalogCard(g, e));
            _body.Controls.Add(Section("EIGENE MODS"));
            _body.Controls.Add(Theme.Button("+ Neuer eigener Mod", (o, e) => OpenCode(g, new CustomMod { Name = "Mein ModMenu", GameFolder = g.Folder })));
            foreach (var cm in CustomModStore.All().Where(m => Same(m.GameFolder, g.Folder))) _body.Controls.Add(OwnRow(g, cm));
            _body.ResumeLayout();
            FitBody();
            _list.Invalidate();
        }

        void FitBody()
        {
            // Platz für die senkrechte Bildlaufleiste bleibt immer frei, sonst käme eine waagrechte dazu.
            int w = Math.Max(300, _body.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            foreach (Control c in _body.Controls)
                if (c is Panel) c.Width = w;
        }

        static Label Section(string text)
        {
            var l = Theme.Label(text, new Font(Theme.Small, FontStyle.Bold), Theme.Dim);
            l.Margin = new Padding(0, 14, 0, 8);
            return l;
        }

        static Panel Row(string title, string info, params Control[] buttons)
        {
            var row = new Panel { Height = 52, BackColor = Theme.Card, Margin = new Padding(0, 0, 0, 6) };
            var right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Theme.Card, Padding = new Padding(0, 11, 4, 0) };
            right.Controls.AddRange(buttons);
            var text = Theme.Label(info, Theme.Small, Theme.Dim);
            text.Location = new Point(30, 29);
            row.Controls.Add(text);
            if (title != null) { var t = Theme.Label(title, Theme.Bold); t.Location = new Point(12, 7); row.Controls.Add(t); }
            row.Controls.Add(right);
            return row;
        }

        Panel ModRow(GameInfo g, ModEntry m)
        {
            var buttons = new List<Control>();
            if (m.IsCustom)
                buttons.Add(Theme.Button("Im Editor öffnen", (o, e) => OpenCode(g, CustomModStore.Get(m.CustomId) ?? new CustomMod { Id = m.CustomId, Name = m.Name, GameFolder = g.Folder })));
            buttons.Add(Theme.Button("Entfernen", (o, e) => { if (Ui.Ask(this, "„" + m.Name + "“ entfernen?")) Do(() => ModStore.Remove(g, m)); }));
            // Null parts are dropped: "Version 1.0 · an".
            var info = new[] { m.Version != null ? "Version " + m.Version : null, m.Description, m.IsCustom ? "eigener Mod" : null, m.Enabled ? "an" : "aus" };
            var row = Row(null, string.Join(" · ", info.Where(x => x != null)), buttons.ToArray());
            row.Tag = m;
            // With mnemonics off, an & in a mod name is shown as typed.
            var check = new CheckBox { Text = m.Name, Checked = m.Enabled, AutoSize = true, Font = Theme.Bold, ForeColor = Theme.Text, Location = new Point(12, 5), UseMnemonic = false };
            check.CheckedChanged += (o, e) => Do(() => ModStore.SetEnabled(g, m, check.Checked));
            row.Controls.Add(check);
            return row;
        }

        Panel OwnRow(GameInfo g, CustomMod cm)
        {
            return Row(cm.Name, cm.Files.Count + (cm.Files.Count == 1 ? " Datei" : " Dateien")
                    + (cm.LastBuilt.HasValue ? " · zuletzt gebaut " + cm.LastBuilt.Value.ToString("dd.MM.yyyy HH:mm") : " · noch nicht gebaut"),
                Theme.Button("Öffnen", (o, e) => OpenCode(g, cm)),
                Theme.Button("Löschen", (o, e) =>
                {
                    if (Ui.Ask(this, "Eigenen Mod „" + cm.Name + "“ löschen? Der Code geht dabei verloren.")) Do(() => CustomModStore.Delete(cm.Id));
                }));
        }

        MenuInfoCard CatalogCard(GameInfo g, CatalogEntry e)
        {
            string have = null;
            // An error while reading the installed version counts as not installed.
            try { have = Catalog.InstalledVersion(g, e); } catch { }
            var btn = Theme.Button(have == null ? "Installieren" : "Aktualisieren", null, primary: true);
            var card = new MenuInfoCard(new Control[] { btn })
            {
                Title = e.Name, Description = e.Description, ControlsText = e.Controls, Features = e.Features, Changes = e.Changes, Version = e.Version,
                Status = have == null ? "Nicht installiert" : "Installiert: " + have,
                Stripe = e.IsTemplate ? Theme.Violet : Theme.Accent,
            };
            btn.Click += async (o, ev) =>
            {
                btn.Enabled = false;
                _progress.Text = e.Name + " wird installiert …";
                // There is no ConfigureAwait, so the code after the await runs on the UI thread
                // and can set _progress.
                try { await Catalog.Install(g, e); _progress.Text = e.Name + " ist installiert."; }
                catch (Exception ex) { _progress.Text = ""; Ui.ShowError(this, ex); }
                // The rebuild replaces this card, so the disabled button is not reused.
                RefreshPage();
            };
            // This is not awaited. RefreshPage may dispose the card before the server answers,
            // which is why ShowRemote checks IsDisposed.
            ShowRemote(card, btn, e, have);
            return card;
        }

        /// <summary>Stand der Karte: nicht installiert, Update auf X oder aktuell – laut Server.</summary>
        async void ShowRemote(MenuInfoCard card, Button btn, CatalogEntry e, string have)
        {
            try
            {
                var remote = await Catalog.GetRemoteVersion(e);
                // With no server version, the card keeps the local state.
                if (card.IsDisposed || remote?.Version == null) return;
                bool update = have != null && Catalog.IsOutdated(have, remote.Version);
                card.Version = remote.Version;
                card.Status = have == null ? "Nicht installiert – Version " + remote.Version + " verfügbar"
                    : update ? "Update auf " + remote.Version + " (installiert: " + have + ")"
                    : "Installiert und aktuell (" + have + ")";
                card.StatusColor = have == null ? Theme.Dim : update ? Theme.Warn : Theme.Good;
                btn.Text = have == null ? "Installieren" : update ? "Update auf " + remote.Version : "Neu installieren";
                card.Relayout();
            }
            catch
            {
                if (card.IsDisposed) return;
                card.Status += " · Server nicht erreichbar";
                card.Invalidate();
            }
        }

        /// <summary>
        /// Errors are shown, and the page is rebuilt either way.
        /// </summary>
        void Do(Action action)
        {
            try { action(); }
            catch (Exception ex) { Ui.ShowError(this, ex); }
            // Die Zeile, deren Ereignis gerade läuft, wird erst danach neu aufgebaut.
            if (IsHandleCreated) BeginInvoke(new Action(RefreshPage)); else RefreshPage();
        }

        void PickMods(bool folder)
        {
            if (folder)
                using (var d = new FolderBrowserDialog { Description = "Ordner mit dem Modmenü wählen" })
                {
                    if (d.ShowDialog(this) == DialogResult.OK) AddMods(new[] { d.SelectedPath });
                }
            else
                using (var d = new OpenFileDialog { Title = "Modmenüs hinzufügen", Multiselect = true, Filter = "Modmenüs (*.dll;*.zip;*.gsc;*.lua)|*.dll;*.zip;*.gsc;*.lua|Alle Dateien|*.*" })
                {
                    if (d.ShowDialog(this) == DialogResult.OK) AddMods(d.FileNames);
                }
        }

        /// <summary>Dateien, Ordner oder .zip zum gewählten Spiel; ist ein Mod schon da, wird nachgefragt.</summary>
        internal void AddMods(string[] paths)
        {
            var g = _current;
            if (g == null) return;
            try
            {
                // The first try never overwrites. Only after a yes does it replace, and errors
                // from that second try go to the outer catch.
                try { ModStore.Add(g, paths, false); }
                catch (ModExistsException ex)
                {
                    if (Ui.Ask(this, ex.Message + " Ersetzen?")) ModStore.Add(g, paths, true);
                }
            }
            catch (Exception ex) { Ui.ShowError(this, ex); }
            finally { RefreshPage(); }
        }

        async void InstallLoader(GameInfo g)
        {
            try
            {
                // The Progress is created on the UI thread, so its reports update _progress there.
                await LoaderInstaller.Install(g, new Progress<string>(t => _progress.Text = t));
                _progress.Text = g.LoaderName + " ist installiert.";
            }
            catch (Exception ex) { _progress.Text = ""; Ui.ShowError(this, ex); }
            RefreshPage();
        }

        void OpenCode(GameInfo g, CustomMod mod)
        {
            // Modal dialog. The page is rebuilt once the editor closes.
            using (var f = new CodeForm(g, mod, this)) f.ShowDialog(this);
            RefreshPage();
        }

        // ---------- Starten

        /// <summary>Startet das gewählte Spiel.</summary>
        public void Launch() { if (_current != null) Launch(_current); }

        /// <summary>Startet die EXE des Spiels, bei BO2 nach den Numpad-Binds Plutoniums Launcher; merkt sich das Spiel.</summary>
        internal void Launch(GameInfo g)
        {
            try
            {
                // Binds are written before the launcher check.
                if (g.IsScript) Bo2Binds.Ensure(g);
                var exe = g.IsScript ? g.PlutoniumLauncher : g.ExePath;
                if (exe == null || !File.Exists(exe))
                    throw new UserMessageException(g.IsScript ? "Der Plutonium-Launcher wurde nicht gefunden – bitte zuerst Plutonium installieren."
                        : "Für „" + g.Name + "“ wurde keine EXE gefunden.");
                // The working directory is the EXE's folder.
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
                // LastGame is only saved after the process has started.
                _s.LastGame = g.Folder;
                _s.Save();
                if (_home.Visible) _home.Reload();
            }
            catch (Exception ex) { Ui.ShowError(this, ex); }
        }
    }
}
