/*
 * Hosts a chat with a Devin session inside the manager, switching between a setup pane for
 * entering an access key and a chat pane. The key is trimmed, encrypted for the current Windows
 * user and stored as Base64 in the shared settings. Whenever that stored value cannot be
 * decrypted, the view falls back to setup mode. Showing the view calls Activate, which starts a
 * 6-second poll timer; each Refresh reads the session status, then fetches messages after the
 * remembered cursor, drops known event IDs and adds only the new bubbles. Attachments from the
 * file dialog, drag-and-drop or the clipboard wait in a pending list until Send uploads them and
 * posts the text together with the returned URLs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    /// <summary>
    /// Direkte Verbindung zu einem eigenen Devin-Assistenten (devin.ai), damit man im
    /// Manager nicht zwischen zwei Fenstern wechseln muss.
    ///
    /// Organisation und Sitzung lassen sich in den Einstellungen überschreiben. So können mehrere
    /// Personen den Manager benutzen – jede verbindet sich mit der eigenen Devin-Sitzung und einem
    /// eigenen Zugangsschlüssel. Der Schlüssel wird verschlüsselt (Windows-Schlüssel des jeweiligen
    /// Benutzerkontos) nur auf diesem PC gespeichert.
    /// </summary>
    internal sealed class DevinView : Panel
    {
        /// <summary>
        /// Field order matches the native structure FlashWindowEx expects, and sequential layout
        /// keeps that order when marshalling. FlashWindow sets cbSize to the marshalled size before
        /// the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO { public uint cbSize; public nint hwnd; public uint dwFlags, uCount, dwTimeout; }
        /// <summary>
        /// Org and Session fall back to these values whenever the matching setting is null, empty
        /// or whitespace.
        /// </summary>
        public const string DefaultOrg = "org-YOUR_ORG_ID";
        public const string DefaultSession = "devin-YOUR_SESSION_ID";

        /// <summary>
        /// DevinToken in these settings holds the encrypted key, and _save is called after every
        /// change to it so the key persists.
        /// </summary>
        readonly AppSettings _settings;
        readonly Action _save;
        readonly Label _state;
        readonly Panel _setup, _chat;
        readonly FlowLayoutPanel _list;
        readonly TextBox _input, _token;
        readonly Button _send;
        readonly FlowLayoutPanel _files;
        readonly Panel _approve;
        /// <summary>
        /// 50 × 1024 × 1024 = 52,428,800 bytes; AddFiles rejects larger files with a message and
        /// still accepts the remaining ones.
        /// </summary>
        const long MaxUpload = 50L * 1024 * 1024;
        /// <summary>
        /// Full paths of files to attach to the next message, in the order they were added. The
        /// list is cleared only after a successful send, so a failed send keeps them.
        /// </summary>
        readonly List<string> _pending = new();

        /// <summary>
        /// Cursor returned by GetMessages and passed back on incremental refreshes; a full refresh
        /// ignores it, and Connect resets it to null.
        /// </summary>
        string? _tail;
        /// <summary>
        /// Count of _messages entries already turned into bubbles; an incremental Render skips that
        /// many.
        /// </summary>
        int _rendered;
        /// <summary>
        /// _loading stops overlapping Refresh calls from the timer, Send and Activate, since
        /// Refresh is async void. _loaded is set after a refresh succeeds, so Activate requests a
        /// full load only until then.
        /// </summary>
        bool _loading, _loaded;
        /// <summary>
        /// Ticks on the UI thread every 6000 ms; Activate starts it and UpdateMode stops it when no
        /// key can be decrypted.
        /// </summary>
        readonly System.Windows.Forms.Timer _poll = new() { Interval = 6000 };
        readonly List<DevinMessage> _messages = new();

        /// <summary>
        /// The controls added last are docked first. That is why each Fill control is added before
        /// the top and bottom bars, so it only takes the space left over.
        /// </summary>
        public DevinView(AppSettings settings, Action save)
        {
            _settings = settings;
            _save = save;
            BackColor = Theme.Back;
            Padding = new Padding(40, 26, 40, 20);

            // ---------- Kopf
            var head = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Theme.Back };
            var logo = Theme.Label("DIREKTE VERBINDUNG", new Font("Segoe UI Semibold", 8.25f), Theme.Lime);
            var title = Theme.Label("Devin", new Font("Segoe UI Semibold", 20f));
            var sub = Theme.Label("Schreib hier, was an einem Menü oder am Manager geändert werden soll.", Theme.Normal, Theme.Dim);
            logo.Location = new Point(0, 0);
            title.Location = new Point(-3, 18);
            sub.Location = new Point(0, 58);
            _state = Theme.Label("", Theme.Small, Theme.Dim);
            _state.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            head.Controls.AddRange(new Control[] { logo, title, sub, _state });
            // _state's width changes with its text, so its position is recomputed on resize and on
            // every text change to keep its right edge flush with the header.
            head.Resize += (_, _) => _state.Location = new Point(head.Width - _state.Width, 62);
            _state.TextChanged += (_, _) => _state.Location = new Point(head.Width - _state.Width, 62);

            // ---------- Einrichten / Anmelden
            _setup = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Back };
            var help = Theme.Label(
                "Einmalig einrichten:\n\n" +
                "1.  Auf app.devin.ai unter  Settings → Devin API → PATs  einen persönlichen Zugangsschlüssel erstellen.\n" +
                "2.  Den Schlüssel hier einfügen und auf „Verbinden“ klicken.\n\n" +
                "Der Schlüssel wird nur verschlüsselt auf diesem PC gespeichert (Windows-Benutzerkonto)\n" +
                "und hat dieselben Rechte wie dein Devin-Konto – gib ihn nicht weiter.", Theme.Normal, Theme.Text);
            help.Location = new Point(0, 10);
            _token = new TextBox { Width = 520, UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Card, ForeColor = Theme.Text, Location = new Point(0, 150) };
            var go = Theme.Button("Verbinden", (_, _) => Connect(), primary: true);
            go.Location = new Point(532, 147);
            var open = Theme.Button("app.devin.ai öffnen ↗", (_, _) => Ui.Open("https://app.devin.ai/"));
            open.Location = new Point(0, 190);
            _setup.Controls.AddRange(new Control[] { help, _token, go, open });

            // ---------- Chat
            _chat = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Back };
            _list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Back,
                Padding = new Padding(0, 6, 0, 6),
            };
            // DoubleBuffered is a protected property, so it is set through reflection to reduce
            // flicker while bubbles are added or scrolled.
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(_list, true, null);
            _list.Resize += (_, _) => FitBubbles();

            var compose = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Theme.Back, Padding = new Padding(0, 10, 0, 0) };
            _input = new TextBox
            {
                Multiline = true,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                Font = Theme.Normal,
                ScrollBars = ScrollBars.Vertical,
            };
            _input.KeyDown += (_, e) =>
            {
                // SuppressKeyPress keeps Enter from inserting a newline; Shift+Enter falls through
                // to the multiline TextBox and starts a new line.
                if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; Send(); }
            };
            var right = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 150, FlowDirection = FlowDirection.TopDown, BackColor = Theme.Back, Padding = new Padding(10, 0, 0, 0) };
            _send = Theme.Button("Senden  ➤", (_, _) => Send(), primary: true);
            _send.MinimumSize = new Size(136, 40);
            var attach = Theme.Button("📎 Bild / PDF", (_, _) => PickFiles());
            attach.MinimumSize = new Size(136, 32);
            right.Controls.Add(attach);
            var logout = new LinkLabel { Text = "Schlüssel entfernen", AutoSize = true, LinkColor = Theme.Dim, ActiveLinkColor = Theme.Lime, Margin = new Padding(2, 10, 0, 0), Font = Theme.Small };
            // The stored key is cleared and saved, and _loaded is reset so the next connection
            // loads the history in full. UpdateMode then shows the setup pane and stops polling.
            logout.Click += (_, _) =>
            {
                if (Ui.Ask(FindForm(), "Zugangsschlüssel von diesem PC entfernen?"))
                {
                    _settings.DevinToken = null;
                    _save();
                    _loaded = false;
                    UpdateMode();
                }
            };
            right.Controls.Add(_send);
            right.Controls.Add(logout);
            // This replaces the height of 96 given above, making room for the attachment strip
            // above the input.
            compose.Height = 128;
            _files = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 28,
                BackColor = Theme.Back,
                WrapContents = false,
                AutoScroll = true,
                Visible = false,
            };
            compose.Controls.Add(_input);
            compose.Controls.Add(_files);
            compose.Controls.Add(right);
            // Strg+V im Textfeld: Datei(en) oder Bild aus der Zwischenablage.
            _input.KeyDown += (_, e) =>
            {
                // The keypress is swallowed only when PasteFromClipboard took files or an image;
                // otherwise the TextBox does its normal text paste.
                if (e.Control && e.KeyCode == Keys.V && PasteFromClipboard())
                    e.SuppressKeyPress = true;
            };
            // Dateien auch per Ziehen aufs Fenster, in die Liste oder ins Eingabefeld ziehbar.
            _chat.AllowDrop = _list.AllowDrop = _input.AllowDrop = true;
            // Each zone gets its own handlers, so a drop on the list or the input works as well as
            // one on the surrounding panel.
            foreach (Control zone in new Control[] { _chat, _list, _input })
            {
                zone.DragEnter += (_, e) =>
                {
                    // The effect is set to Copy only for a file list; for anything else it stays
                    // at none and the drop is refused.
                    if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
                };
                zone.DragDrop += (_, e) =>
                {
                    if (e.Data?.GetData(DataFormats.FileDrop) is string[] files) AddFiles(files);
                };
            }

            var hint = new Label { Dock = DockStyle.Bottom, Height = 22, Font = Theme.Small, ForeColor = Theme.Dim,
                Text = "Enter = senden · Umschalt + Enter = neue Zeile · Bilder/PDFs: 📎, hineinziehen oder Strg + V" };

            // Freigabe-Leiste: Devin wartet, bis man auf devin.ai bestätigt.
            _approve = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(74, 60, 18), Padding = new Padding(14, 0, 10, 0), Visible = false };
            var wait = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Normal, ForeColor = Theme.Text, Text = "Devin wartet auf eine Bestätigung von dir (z. B. PC-Verbindung oder Freigabe). Das geht nur auf devin.ai." };
            var approveButton = Theme.Button("Auf devin.ai bestätigen ↗", (_, _) => Ui.Open(SessionUrl), primary: true);
            approveButton.Dock = DockStyle.Right;
            approveButton.MinimumSize = new Size(220, 36);
            _approve.Controls.Add(wait);
            _approve.Controls.Add(approveButton);

            _chat.Controls.Add(_list);
            _chat.Controls.Add(_approve);
            _chat.Controls.Add(compose);
            _chat.Controls.Add(hint);

            Controls.Add(_chat);
            Controls.Add(_setup);
            Controls.Add(head);

            // Ticks do no network work while the view is hidden or no key can be decrypted.
            _poll.Tick += (_, _) => { if (Visible && Token != null) Refresh(false); };
            VisibleChanged += (_, _) => { if (Visible) Activate(); };
        }

        /// <summary>
        /// A "devin-" prefix is stripped: "devin-abc123" gives ".../sessions/abc123", and an ID
        /// without the prefix is used as it is.
        /// </summary>
        string SessionUrl => "https://app.devin.ai/sessions/" + (Session.StartsWith("devin-") ? Session.Substring(6) : Session);

        /// <summary>Org-ID: aus den Einstellungen oder Standardwert.</summary>
        string Org => string.IsNullOrWhiteSpace(_settings.DevinOrgId) ? DefaultOrg : _settings.DevinOrgId;
        /// <summary>Sitzungs-ID: aus den Einstellungen oder Standardwert.</summary>
        string Session => string.IsNullOrWhiteSpace(_settings.DevinSessionId) ? DefaultSession : _settings.DevinSessionId;

        /// <summary>
        /// Decrypts on every read. Any failure returns null, such as invalid Base64 or data
        /// protected under another Windows account, and callers treat that as not connected.
        /// </summary>
        string? Token
        {
            get
            {
                if (string.IsNullOrEmpty(_settings.DevinToken)) return null;
                try
                {
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(_settings.DevinToken), null, DataProtectionScope.CurrentUser));
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Trims the key before encrypting, and the result is Base64 so it fits into a string
        /// setting.
        /// </summary>
        static string Protect(string token) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token.Trim()), null, DataProtectionScope.CurrentUser));

        /// <summary>
        /// Builds a new client per call. Connect passes the typed key explicitly because it is not
        /// stored until the test call succeeds.
        /// </summary>
        DevinClient Client(string? token = null) => new(token ?? Token, Org, Session);

        /// <summary>
        /// UpdateMode runs first so the correct pane shows even without a key. Focus goes to the
        /// input only in chat mode.
        /// </summary>
        void Activate()
        {
            UpdateMode();
            if (Token == null) return;
            _poll.Start();
            Refresh(!_loaded);
            _input.Focus();
        }

        void UpdateMode()
        {
            var connected = Token != null;
            _setup.Visible = !connected;
            _chat.Visible = connected;
            if (!connected)
            {
                _state.Text = "●  nicht verbunden";
                _state.ForeColor = Theme.Dim;
                _poll.Stop();
            }
        }

        /// <summary>
        /// The key is saved only after GetSession succeeds with it, so a wrong key never replaces a
        /// working one. Fewer than 10 characters is rejected before any request is made.
        /// </summary>
        async void Connect()
        {
            var token = _token.Text.Trim();
            if (token.Length < 10) { Ui.ShowError(FindForm(), new UserMessageException("Bitte zuerst den Zugangsschlüssel einfügen.")); return; }
            UseWaitCursor = true;
            try
            {
                await Client(token).GetSession();
                _settings.DevinToken = Protect(token);
                _save();
                _token.Clear();
                // The message state is reset so Activate performs a full load for the new key.
                _messages.Clear();
                _tail = null;
                _loaded = false;
                Activate();
            }
            catch (Exception ex)
            {
                Ui.ShowError(FindForm(), ex);
            }
            finally { UseWaitCursor = false; }
        }

        /// <summary>
        /// A full refresh replaces _messages and rebuilds every bubble, while an incremental one
        /// appends only unseen messages. On failure the error text is shown in _state and _loaded
        /// stays unchanged, so the next Activate retries a full load.
        /// </summary>
        async void Refresh(bool full)
        {
            if (_loading) return;
            _loading = true;
            try
            {
                var client = Client();
                var info = await client.GetSession();
                _state.Text = "●  Devin " + info.GermanStatus;
                // "working" is shown as Lime; otherwise a "running" session is Good, and any other
                // status is Dim.
                _state.ForeColor = info.StatusDetail == "working" ? Theme.Lime : (info.Status == "running" ? Theme.Good : Theme.Dim);
                var approval = info.Status == "running" && info.StatusDetail == "waiting_for_approval";
                // The window flashes only when the approval bar is about to appear and the form
                // does not have focus, so later ticks while still waiting do not flash again.
                if (approval && !_approve.Visible && FindForm() is { } form && !form.ContainsFocus)
                    FlashWindow(form);
                _approve.Visible = approval;

                var (next, tail) = await client.GetMessages(full ? null : _tail);
                if (full) _messages.Clear();
                else
                {
                    // Backend-Wiederholungen ausblenden (gleiche Mitteilung schon angezeigt).
                    var seen = new HashSet<string>(_messages.Select(m => m.EventId));
                    // Incoming messages whose EventId is already in _messages are dropped before
                    // appending.
                    next = next.Where(m => !seen.Contains(m.EventId)).ToList();
                }
                _tail = tail;
                _messages.AddRange(next);
                // Nothing is redrawn on an incremental tick that brought no new messages.
                if (full || next.Count > 0) Render(full);
                _loaded = true;
            }
            catch (Exception ex)
            {
                // Sichtbare Fehlermeldung – nie still schweigen.
                _state.Text = "●  " + ex.Message;
                _state.ForeColor = Theme.Bad;
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// The "Alle Dateien" filter allows any type; size and existence are checked afterwards by
        /// AddFiles.
        /// </summary>
        void PickFiles()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Bilder oder PDFs an Devin schicken",
                Filter = "Bilder und PDFs|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.pdf|Alle Dateien|*.*",
                Multiselect = true,
            };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            AddFiles(dialog.FileNames);
        }

        /// <summary>Strg + V: erst Datei(en) aus der Zwischenablage (Explorer kopiert echte
        /// Dateien), sonst ein Bild (Snipping Tool / Bildschirmfoto).</summary>
        bool PasteFromClipboard()
        {
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    AddFiles(Clipboard.GetFileDropList().Cast<string>().ToArray());
                    return true;
                }
                if (Clipboard.ContainsImage())
                {
                    using var img = Clipboard.GetImage();
                    if (img == null) return false;
                    var dir = Path.Combine(Path.GetTempPath(), "ModMenuManager-Devin");
                    Directory.CreateDirectory(dir);
                    // The pasted image is written as a PNG into a fixed temp subfolder, with a
                    // name that includes the timestamp to the second, and is then attached like
                    // any other file.
                    var path = Path.Combine(dir, "Bild-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                    img.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    AddFiles(new[] { path });
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Paths that do not exist or are already pending are skipped, using exact string
        /// comparison. Afterwards the strip is rebuilt and focus returns to the input.
        /// </summary>
        void AddFiles(IEnumerable<string> files)
        {
            foreach (var f in files)
            {
                if (!File.Exists(f) || _pending.Contains(f)) continue;
                if (new FileInfo(f).Length > MaxUpload)
                {
                    Ui.ShowError(FindForm(), new UserMessageException(Path.GetFileName(f) + " ist größer als 50 MB."));
                    continue;
                }
                _pending.Add(f);
            }
            RenderFiles();
            _input.Focus();
        }

        void RenderFiles()
        {
            // The old link labels are disposed before rebuilding, because Clear alone only
            // detaches them.
            foreach (Control c in _files.Controls.Cast<Control>().ToList()) c.Dispose();
            _files.Controls.Clear();
            foreach (var f in _pending)
            {
                // A copy of the path is made for each label so that its click handler removes its
                // own file.
                var path = f;
                var l = new LinkLabel { Text = "📎 " + Path.GetFileName(f) + "  ✕", AutoSize = true, LinkColor = Theme.Lime, ActiveLinkColor = Theme.Bad, Font = Theme.Small, Margin = new Padding(0, 4, 14, 0) };
                l.Click += (_, _) => { _pending.Remove(path); RenderFiles(); };
                _files.Controls.Add(l);
            }
            _files.Visible = _pending.Count > 0;
        }

        /// <summary>
        /// Files are uploaded one after another, each shown in _state, and then the text is posted
        /// with all returned URLs. If any step throws, the input and pending files stay, and a
        /// retry uploads every file again.
        /// </summary>
        async void Send()
        {
            var text = _input.Text.Trim();
            // Nothing happens when there is neither text nor a file, when no key can be
            // decrypted, or while a send is still running (its button is disabled; Enter lands here
            // too).
            if ((text.Length == 0 && _pending.Count == 0) || Token == null || !_send.Enabled) return;
            _send.Enabled = false;
            try
            {
                var client = Client();
                var urls = new List<string>();
                foreach (var file in _pending.ToList())
                {
                    _state.Text = "●  lade " + Path.GetFileName(file) + " hoch …";
                    _state.ForeColor = Theme.Dim;
                    urls.Add(await client.Upload(file));
                }
                // An empty text is replaced by a caption, for example "Datei im Anhang" for one
                // file or "3 Dateien im Anhang" for three.
                if (text.Length == 0) text = urls.Count == 1 ? "Datei im Anhang" : urls.Count + " Dateien im Anhang";
                await client.Send(text, urls);
                _pending.Clear();
                RenderFiles();
                _input.Clear();
                _state.Text = "●  gesendet – Devin antwortet gleich";
                _state.ForeColor = Theme.Lime;
                // An incremental refresh picks up the message just sent without rebuilding the
                // list.
                Refresh(full: false);
            }
            catch (Exception ex)
            {
                Ui.ShowError(FindForm(), ex);
            }
            finally
            {
                _send.Enabled = true;
                _input.Focus();
            }
        }

        /// <summary>
        /// A full render shows at most the last 80 messages: with 200 stored, Skip(120) keeps 80
        /// and _rendered becomes 200. A following incremental render with 3 more skips 200 and adds
        /// those 3.
        /// </summary>
        void Render(bool full)
        {
            _list.SuspendLayout();
            if (full)
            {
                foreach (Control c in _list.Controls.Cast<Control>().ToList()) c.Dispose();
                _list.Controls.Clear();
            }
            // _rendered is updated before the bubbles are created, so the next incremental pass
            // starts after these messages.
            var fresh = _messages.Skip(full ? Math.Max(0, _messages.Count - 80) : _rendered).ToList();
            _rendered = _messages.Count;
            foreach (var m in fresh) _list.Controls.Add(Bubble(m));
            _list.ResumeLayout();
            FitBubbles();
            if (_list.Controls.Count > 0) _list.ScrollControlIntoView(_list.Controls[_list.Controls.Count - 1]);
        }

        /// <summary>
        /// Values above 10^12 are treated as milliseconds, so 1_700_000_000_000 becomes
        /// 1_700_000_000 seconds before conversion to local time. Tag holds FromDevin for
        /// FitBubbles, and UseMnemonic is false so "&amp;" in messages shows literally.
        /// </summary>
        Label Bubble(DevinMessage m)
        {
            return new Label
            {
                Text = (m.FromDevin ? "Devin" : "Du") + "  ·  " +
                       DateTimeOffset.FromUnixTimeSeconds(m.CreatedAt > 1_000_000_000_000 ? m.CreatedAt / 1000 : m.CreatedAt).ToLocalTime().ToString("dd.MM. HH:mm") +
                       "\n" + Clean(m.Message),
                Tag = m.FromDevin,
                AutoSize = true,
                UseMnemonic = false,
                Font = Theme.Normal,
                BackColor = m.FromDevin ? Theme.Card : Color.FromArgb(46, 58, 30),
                ForeColor = Theme.Text,
                Padding = new Padding(12, 9, 12, 9),
                Margin = new Padding(0, 0, 0, 10),
            };
        }

        /// <summary>
        /// The usable width is at least 300, and each bubble may take up to 78% of it. With a
        /// client width of 1000, width is 976 and limit is 761. User bubbles get a left margin of
        /// width minus their preferred width, which right-aligns them, while Devin's stay on the
        /// left.
        /// </summary>
        void FitBubbles()
        {
            var width = Math.Max(300, _list.ClientSize.Width - 24);
            var limit = (int)(width * 0.78);
            foreach (var l in _list.Controls.OfType<Label>())
            {
                l.MaximumSize = new Size(limit, 0);
                var fromDevin = l.Tag is bool b && b;
                l.Margin = new Padding(fromDevin ? 0 : Math.Max(0, width - l.PreferredSize.Width), 0, 0, 10);
            }
        }

        /// <summary>Vom Backend mitgesendete Verweise, Anhänge und Kommentare sowie Markdown-Zeichen
        /// für die Anzeige bereinigen.</summary>
        static string Clean(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = System.Text.RegularExpressions.Regex.Replace(s, "<ref_(?:file|snippet)\\s+file=\"([^\"]*)\"[^>]*/>", m => Path.GetFileName(m.Groups[1].Value));
            s = s.Replace("**", "").Replace("`", "");
            s = System.Text.RegularExpressions.Regex.Replace(s, "ATTACHMENT:\"([^\"]*)\"", m => "📎 " + Uri.UnescapeDataString(m.Groups[1].Value.Split('/').Last().Split('?')[0]));
            s = System.Text.RegularExpressions.Regex.Replace(s, "<!--.*?-->", "", System.Text.RegularExpressions.RegexOptions.Singleline);
            return s.Trim();
        }

        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
        /// <summary>
        /// Asks Windows to flash the form five times; any error, for example from creating the
        /// handle, is ignored.
        /// </summary>
        static void FlashWindow(Form f)
        {
            try
            {
                var info = new FLASHWINFO { hwnd = f.Handle, dwFlags = 0xF, uCount = 5 };
                info.cbSize = (uint)Marshal.SizeOf(info);
                FlashWindowEx(ref info);
            }
            catch { }
        }

        /// <summary>
        /// The timer is disposed along with the panel so it no longer fires afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _poll.Dispose();
            base.Dispose(disposing);
        }
    }
}
