/*
 * Loads and caches artwork for each game, and draws the home page that shows it. GameArt.Get never
 * blocks: it returns cached images, or null while it starts one background load per key, and it
 * raises the static Loaded event when that load ends. HeroCard listens to that event to fade its
 * artwork in. HomeView gets all its data through delegate fields that its owner sets, and does
 * nothing until the owner calls Reload. Reload rebuilds the tiles, Relayout positions every child
 * by hand, and LoadNews runs an asynchronous update check. HoverControl tracks the mouse position
 * and hover flag that the cards use to highlight buttons under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ModMenuManager.Core;
using SD = System.Drawing;

namespace ModMenuManager.UI
{
    /// <summary>Bilder eines Spiels: Header, Hero-Artwork, Logo und Programm-Icon.</summary>
    internal sealed class GameImages
    {
        /// <summary>
        /// Any of the four can stay null when nothing was found. A load that throws leaves all four
        /// null.
        /// </summary>
        public SD.Image Thumb, Hero, Logo, Icon;
    }

    internal static class GameArt
    {
        /// <summary>
        /// Holds finished results, including empty ones, keyed case-insensitively by Key(g). A game
        /// that already has an entry is answered from here without loading again.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, GameImages> Cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Marks keys whose load has started. The shown code never removes entries, so TryAdd lets
        /// only the first caller for a key start a task.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Loading = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One shared client. The 15 second timeout bounds each blocking download that Download
        /// makes on the background task.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
        private const string Bo2AppId = "202970";
        /// <summary>
        /// The Steam path, resolved once by Find. An empty string records that no path was found,
        /// so the lookup is not repeated.
        /// </summary>
        private static string _steam;

        /// <summary>
        /// Raised on the thread-pool thread that finished the load, not on the UI thread, so
        /// subscribers must marshal before touching controls.
        /// </summary>
        public static event Action<GameInfo> Loaded;

        /// <summary>
        /// Games with the same Folder share one cache entry. When Folder is null, games with the
        /// same Name share one.
        /// </summary>
        private static string Key(GameInfo g) => g.Folder ?? g.Name;
        /// <summary>
        /// Every script game uses the fixed app id, so all of them show the same Steam artwork.
        /// </summary>
        private static string AppId(GameInfo g) => g.IsScript ? Bo2AppId : g.SteamAppId;

        /// <summary>
        /// Returns at once. On the first miss it queues Load on the thread pool. An exception there
        /// becomes an empty GameImages, so the key still lands in Cache and Loaded still fires.
        /// Callers repaint on Loaded and call Get again to pick up the result.
        /// </summary>
        public static GameImages Get(GameInfo g)
        {
            if (Cache.TryGetValue(Key(g), out var cached)) return cached;
            if (Loading.TryAdd(Key(g), true))
                System.Threading.Tasks.Task.Run(() =>
                {
                    GameImages result;
                    try { result = Load(g); } catch { result = new GameImages(); }
                    Cache[Key(g)] = result;
                    Loaded?.Invoke(g);
                });
            return null;
        }

        /// <summary>
        /// Checks the local Steam cache first. Only Thumb and Hero fall back to a download; Logo
        /// never does. The icon comes from the executable's associated icon, and any failure there
        /// leaves Icon null.
        /// </summary>
        private static GameImages Load(GameInfo g)
        {
            var r = new GameImages();
            var app = AppId(g);
            if (!string.IsNullOrEmpty(app))
            {
                // The names are tried in order and the first file found wins, so header.jpg is
                // preferred over the library variants.
                r.Thumb = Find(app, "header.jpg", "library_header.jpg", "library_capsule.jpg");
                r.Hero = Find(app, "library_hero.jpg");
                r.Logo = Find(app, "logo.png");
                if (r.Thumb == null) r.Thumb = Download(app, "header.jpg");
                if (r.Hero == null) r.Hero = Download(app, "library_hero.jpg");
            }
            try
            {
                // For script games the icon comes from the launcher path instead of ExePath.
                var exe = g.IsScript ? g.PlutoniumLauncher : g.ExePath;
                if (exe != null && System.IO.File.Exists(exe))
                    using (var ic = SD.Icon.ExtractAssociatedIcon(exe)) r.Icon = ic.ToBitmap();
            }
            catch { }
            return r;
        }

        /// <summary>
        /// For each name in order, it first checks the flat file named appId_name, then searches
        /// the appId subfolder recursively. If several copies exist, it takes the one written most
        /// recently. Any exception, or a missing Steam path, returns null.
        /// </summary>
        private static SD.Image Find(string appId, params string[] names)
        {
            try
            {
                // ??= runs the locator only while _steam is still null. After that, "" means no
                // Steam install was found.
                _steam ??= SteamLocator.FindSteamPath() ?? "";
                if (_steam.Length == 0) return null;
                var lib = System.IO.Path.Combine(_steam, "appcache", "librarycache");
                var appDir = System.IO.Path.Combine(lib, appId);
                foreach (var n in names)
                {
                    // For app 123 and "header.jpg" it checks librarycache\123_header.jpg.
                    var direct = System.IO.Path.Combine(lib, appId + "_" + n);
                    if (System.IO.File.Exists(direct)) return Read(direct);
                    if (System.IO.Directory.Exists(appDir))
                    {
                        var hit = System.IO.Directory.GetFiles(appDir, n, System.IO.SearchOption.AllDirectories)
                            .OrderByDescending(System.IO.File.GetLastWriteTimeUtc).FirstOrDefault();
                        if (hit != null) return Read(hit);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>Bild direkt von Steam holen, wenn es weder im Cache noch in der App-Sammlung liegt.</summary>
        private static SD.Image Download(string appId, string name)
        {
            var dir = System.IO.Path.Combine(AppSettings.Dir, "bilder");
            var file = System.IO.Path.Combine(dir, appId + "_" + name);
            if (System.IO.File.Exists(file)) return Read(file);
            if (System.IO.File.Exists(file + ".fehlt")
                && System.IO.File.GetLastWriteTimeUtc(file + ".fehlt") > DateTime.UtcNow.AddDays(-3)) return null;
            System.IO.Directory.CreateDirectory(dir);
            foreach (var url in new[]
            {
                "https://shared.cloudflare.steamstatic.com/store_item_assets/steam/apps/" + appId + "/" + name,
                "https://cdn.cloudflare.steamstatic.com/steam/apps/" + appId + "/" + name,
            })
                try
                {
                    // This call blocks. Get only reaches it from its background task, through
                    // Load.
                    var bytes = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                    // A response under 500 bytes is not treated as an image, and the next URL is
                    // tried.
                    if (bytes.Length < 500) continue;
                    System.IO.File.WriteAllBytes(file, bytes);
                    return Read(file);
                }
                catch { }
            // The age check reads this marker's write time, so rewriting it restarts the three-day
            // wait after every failed round.
            try { System.IO.File.WriteAllText(file + ".fehlt", ""); } catch { }
            return null;
        }

        /// <summary>
        /// Reads the whole file into memory and copies the decoded image into a new Bitmap.
        /// Image.FromStream needs its stream for the image's lifetime, so the copy lets both the
        /// stream and the file be released. Files that cannot be read or decoded return null.
        /// </summary>
        private static SD.Image Read(string file)
        {
            try
            {
                using (var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(file)))
                using (var img = SD.Image.FromStream(ms)) return new SD.Bitmap(img);
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Die Startseite: Begrüßung, "Spiel starten" und eine grafische Übersicht
    /// deiner Bibliothek mit Cover, Status und Schnellaktionen.
    /// </summary>
    internal sealed class HomeView : Panel
    {
        /// <summary>
        /// The owner sets these delegates. Any of them may be null: Reload and the click handlers
        /// use ?. and fall back to an empty list or to doing nothing.
        /// </summary>
        public Func<List<GameInfo>> Games;
        public Func<GameInfo> LastGame;
        public Action<GameInfo> OpenGame;
        public Action<GameInfo> PlayGame;
        public Action OpenDevin;
        /// <summary>
        /// Supplies the status text and colour that Describe appends after the mod count. When it
        /// is null, the text is empty.
        /// </summary>
        public Func<GameInfo, (string Text, Color Color)> Status;
        public Func<GameInfo, bool> IsFavorite;
        public string UserName = "";
        /// <summary>
        /// The values match the order of the filter labels built in the constructor, whose index is
        /// what a click stores here.
        /// </summary>
        private int _filter;                     // 0 Alle · 1 Bereit · 2 Mit Mods
        private bool _favoritesOnly;
        private readonly HeroCard _hero = new();
        /// <summary>
        /// Rebuilt on every Reload. The old tiles are removed and disposed first.
        /// </summary>
        private readonly System.Collections.Generic.List<GameTile> _tiles = new();
        private readonly Label _hub, _title, _sub, _ready, _libTitle, _libCount;
        private readonly System.Collections.Generic.List<Label> _filters = new();
        private readonly InfoCard _news = new();
        private readonly InfoCard _tip = new() { Violet = true };

        /// <summary>
        /// Only creates the controls and wires their events. Nothing shows data until the owner
        /// calls Reload, and positions are set by Relayout on Resize.
        /// </summary>
        public HomeView()
        {
            BackColor = Theme.Back;
            AutoScroll = true;
            Padding = new Padding(40, 26, 40, 26);
            DoubleBuffered = true;

            _hub = Theme.Label("DEIN GAMING HUB", new System.Drawing.Font("Segoe UI Semibold", 8.25f), Theme.Lime);
            _title = Theme.Label("", new System.Drawing.Font("Segoe UI Semibold", 20f));
            _sub = Theme.Label("Deine Spiele, deine Modmenüs — alles an einem Ort.", Theme.Normal, Theme.Dim);
            _ready = Theme.Label("●  Alle Systeme bereit", Theme.Small, Theme.Dim);
            _libTitle = Theme.Label("Deine Bibliothek", new System.Drawing.Font("Segoe UI Semibold", 12.5f));
            _libCount = Theme.Label("", Theme.Small, Theme.Dim);
            foreach (Control c in new Control[] { _hub, _title, _sub, _ready, _libTitle, _libCount, _hero, _news, _tip })
                Controls.Add(c);

            string[] names = { "Alle", "Bereit", "Mit Mods" };
            for (int i = 0; i < names.Length; i++)
            {
                // A for loop shares one variable across iterations, so this copy gives each click
                // handler its own index.
                int idx = i;
                var f = new Label { Text = names[i], AutoSize = false, Size = new System.Drawing.Size(72, 26),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = Theme.Small, Cursor = Cursors.Hand };
                f.Click += (s, e) => { _filter = idx; Reload(); };
                _filters.Add(f);
                Controls.Add(f);
            }
            // Both handlers read _hero.Game at click time, so they follow whichever game Reload
            // set last.
            _hero.Play += () => { if (_hero.Game != null) PlayGame?.Invoke(_hero.Game); };
            _hero.Manage += () => { if (_hero.Game != null) OpenGame?.Invoke(_hero.Game); };

            _tip.Clicked += () => OpenDevin?.Invoke();
            _tip.Tag = "Devin";
            _tip.Title = "Ändern lassen, ohne den Manager zu verlassen.";
            _tip.Badge = "DIREKT ZU DEVIN";
            _tip.Rows.Add(new InfoRow { Title = "Schreib Devin, was an einem Menü geändert werden soll – die Antwort erscheint hier im Manager.", Sub = "" });
            _tip.Link = "Devin öffnen ↗";
            _news.Title = "Neu bei deinen Mods";
            _news.Link = "";
            Resize += (s, e) => Relayout();
        }

        /// <summary>Nur Favoriten zeigen.</summary>
        public bool FavoritesOnly
        {
            get => _favoritesOnly;
            // Filters again immediately through Reload, even when the value has not changed.
            set { _favoritesOnly = value; Reload(); }
        }

        /// <summary>Anzahl und aktive Mods eines Spiels – kurze Zeile unter dem Namen.</summary>
        private static (int Total, int Active) ModCount(GameInfo g)
        {
            try
            {
                var all = ModStore.List(g);
                return (all.Count, all.Count(m => m.Enabled));
            }
            catch { return (0, 0); }
        }

        /// <summary>
        /// Rebuilds the whole page in a fixed order: greeting, hero, filtering, filter styling,
        /// tile replacement, layout, then the news check. The hero is chosen from the unfiltered
        /// list, so it can show a game that the filters hide.
        /// </summary>
        public void Reload()
        {
            var games = Games?.Invoke() ?? new System.Collections.Generic.List<GameInfo>();
            _title.Text = "Schön, dass du da bist" + (string.IsNullOrEmpty(UserName) ? "." : ", " + UserName + ".");

            // zuletzt gespielt, sonst das erste Spiel der Bibliothek
            _hero.Game = LastGame?.Invoke() ?? games.FirstOrDefault();
            _hero.Info = _hero.Game == null
                ? "Füge links ein Spiel hinzu oder lass Steam durchsuchen."
                : Describe(_hero.Game, out _);

            // When IsFavorite is null, the favourites switch has no effect. Filter 1 keeps games
            // with the loader installed. Filter 2 keeps games with at least one mod, enabled or
            // not.
            var visible = games.Where(g =>
                (!_favoritesOnly || IsFavorite == null || IsFavorite(g))
                && (_filter == 0 || (_filter == 1 && g.LoaderInstalled) || (_filter == 2 && ModCount(g).Total > 0))).ToList();
            _libTitle.Text = _favoritesOnly ? "Deine Favoriten" : "Deine Bibliothek";
            // "Spiel" is used only for exactly one game; zero and several use "Spiele".
            _libCount.Text = visible.Count + (visible.Count == 1 ? " Spiel" : " Spiele");
            for (int i = 0; i < _filters.Count; i++)
            {
                _filters[i].BackColor = i == _filter ? System.Drawing.Color.FromArgb(40, Theme.Lime) : Theme.Back;
                _filters[i].ForeColor = i == _filter ? Theme.Lime : Theme.Dim;
            }
            // Layout is suspended so removing and adding many tiles does not trigger a layout pass
            // for each change.
            SuspendLayout();
            // Disposing releases each old tile's window handle along with the handlers it holds.
            foreach (var t in _tiles) { Controls.Remove(t); t.Dispose(); }
            _tiles.Clear();
            foreach (var g in visible)
            {
                var tile = new GameTile { Game = g, Sub = Describe(g, out _) };
                var game = g;
                tile.Open += () => OpenGame?.Invoke(game);
                tile.Play += () => PlayGame?.Invoke(game);
                _tiles.Add(tile);
                Controls.Add(tile);
            }
            ResumeLayout();
            Relayout();
            // The update check covers every game, not only the ones the filters leave visible.
            LoadNews(games);
        }

        /// <summary>
        /// Neuigkeiten: installierte Katalog-Mods gegen den neuesten Stand prüfen, angezeigt in der
        /// Karte unten. Die Abfragen laufen parallel; inzwischen steht dort "Suche nach Updates".
        /// </summary>
        private int _newsVersion;
        /// <summary>
        /// Shows a placeholder row, then starts one thread-pool lookup for each catalog entry that
        /// has an installed version. After all lookups finish, it continues on the UI thread's
        /// captured context. Unless a newer run started or the view was disposed, it shows up to
        /// six rows and sets the link text and row click handler.
        /// </summary>
        private async void LoadNews(List<GameInfo> games)
        {
            var ver = ++_newsVersion;
            _news.Rows.Clear();
            _news.Rows.Add(new InfoRow { Icon = "↻", Title = "Suche nach Updates …", Sub = "Menüs werden mit der neuesten Version verglichen" });
            _news.Invalidate();
            var rows = new List<InfoRow>();
            var tasks = new List<System.Threading.Tasks.Task>();
            foreach (var g in games)
                foreach (var e in Catalog.For(g))
                {
                    string have;
                    // An entry whose installed version is null, or whose lookup throws, is skipped
                    // and never queried remotely.
                    try { have = Catalog.InstalledVersion(g, e); } catch { have = null; }
                    if (have == null) continue;
                    var game = g;
                    var entry = e;
                    tasks.Add(System.Threading.Tasks.Task.Run(async () =>
                    {
                        var remote = await Catalog.GetRemoteVersion(entry).ConfigureAwait(false);
                        // An entry with no remote version is left out of the card entirely.
                        if (remote?.Version == null) return;
                        bool update = Catalog.IsOutdated(have, remote.Version);
                        // The tasks add to this shared list at the same time, so every add needs
                        // the lock.
                        lock (rows)
                            rows.Add(update
                                ? new InfoRow { Icon = "↻", Title = entry.Name, Sub = game.Name + " · Version " + remote.Version + " verfügbar", When = "Update", Game = game, Hot = true }
                                : new InfoRow { Icon = "✓", Title = entry.Name, Sub = game.Name + " · Version " + have + " ist aktuell", When = "aktuell", Game = game });
                    }));
                }
            // A faulted lookup is ignored. Rows already added by the other tasks are still shown.
            try { await System.Threading.Tasks.Task.WhenAll(tasks); } catch { }
            if (ver != _newsVersion || IsDisposed) return;
            _news.Rows.Clear();
            // Updates come first, then rows sort by title. Example: eight results with two
            // outdated show those two, then the first four current entries alphabetically.
            _news.Rows.AddRange(rows.OrderByDescending(r => r.Hot).ThenBy(r => r.Title).Take(6));
            if (_news.Rows.Count == 0)
                _news.Rows.Add(new InfoRow { Icon = "✦", Title = "Noch keine Katalog-Menüs installiert", Sub = "Öffne ein Spiel und installiere ein Modmenü" });
            // Counts every result, not just the six rows shown, so the link can report more
            // updates than are visible.
            int updates = rows.Count(r => r.Hot);
            _news.Link = updates > 0 ? updates + (updates == 1 ? " Update" : " Updates") : "alles aktuell";
            _news.RowClicked = r => { if (r.Game != null) OpenGame?.Invoke(r.Game); };
            Relayout();
            _news.Invalidate();
        }

        /// <summary>
        /// Joins the mod count with the status text. Example: three mods with one enabled and
        /// status "Bereit" give "3 Mods · 1 aktiv · Bereit". With no mods the text starts "keine
        /// Mods".
        /// </summary>
        private string Describe(GameInfo g, out Color color)
        {
            (string text, Color col) = Status?.Invoke(g) ?? ("", Theme.Dim);
            color = col;
            var (total, active) = ModCount(g);
            string mods = total == 0 ? "keine Mods" : total + (total == 1 ? " Mod" : " Mods") + " · " + active + " aktiv";
            return mods + " · " + text;
        }

        /// <summary>
        /// Places every child by hand, top to bottom, adding to y as it goes. The scroll offsets
        /// are subtracted because child locations in an AutoScroll panel are relative to the
        /// visible area. The width w never drops below 560.
        /// </summary>
        private void Relayout()
        {
            int x = Padding.Left - HorizontalScroll.Value;
            int y = Padding.Top - VerticalScroll.Value;
            int w = Math.Max(560, ClientSize.Width - Padding.Horizontal);

            _hub.Location = new System.Drawing.Point(x, y);
            _title.Location = new System.Drawing.Point(x - 3, y + 18);
            _sub.Location = new System.Drawing.Point(x, y + 58);
            _ready.Location = new System.Drawing.Point(x + w - _ready.Width, y + 58);
            y += 92;

            _hero.SetBounds(x, y, w, 180);
            y += 210;

            _libTitle.Location = new System.Drawing.Point(x, y);
            _libCount.Location = new System.Drawing.Point(_libTitle.Right + 8, y + 6);
            for (int i = 0; i < _filters.Count; i++)
                _filters[i].Location = new System.Drawing.Point(x + w - (_filters.Count - i) * 76, y);
            y += 38;

            // Example: at w = 900 there are three columns, each (900 - 24) / 3 = 292 pixels wide.
            int cols = w >= 900 ? 3 : 2;
            int gap = 12;
            int tileW = (w - gap * (cols - 1)) / cols;
            for (int i = 0; i < _tiles.Count; i++)
            {
                int c = i % cols, r = i / cols;
                _tiles[i].SetBounds(x + c * (tileW + gap), y + r * (66 + gap), tileW, 66);
            }
            // Ceiling division: seven tiles in three columns need three rows.
            int rows = (_tiles.Count + cols - 1) / cols;
            y += rows * (66 + gap) + 18;

            // The card grows 50 pixels per row, with room for at least one row. Six rows give 70 +
            // 300 = 370.
            int newsH = 70 + Math.Max(1, _news.Rows.Count) * 50;
            int newsW = (int)(w * 0.6);                       // breit, aber nicht über die ganze Fläche
            _news.SetBounds(x, y, newsW, newsH);
            // The tip takes the remaining width after a 14-pixel gap. Its height is newsH clamped
            // to 160–200: newsH 120 gives 160, and 370 gives 200.
            _tip.SetBounds(x + newsW + 14, y, w - newsW - 14, Math.Max(160, Math.Min(newsH, 200)));
            y += newsH + Padding.Bottom;
            // Adding the scroll offset back turns y into the total content height, measured from
            // the unscrolled top.
            AutoScrollMinSize = new System.Drawing.Size(0, y + VerticalScroll.Value);
            Invalidate();
        }

        /// <summary>
        /// Fills and then outlines the same rounded path. The brush and pen are disposed on every
        /// call.
        /// </summary>
        internal static void Rounded(Graphics g, System.Drawing.RectangleF r, float rad, Color fill, Color border)
        {
            using (var path = Gfx.Round(r, rad))
            {
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                using (var p = new Pen(border)) g.DrawPath(p, path);
            }
        }

        internal static void Pill(Graphics g, System.Drawing.Rectangle r, string text, System.Drawing.Font f, Color back, Color fore, Color border)
        {
            // A radius of half the height gives fully round ends.
            Rounded(g, r, r.Height / 2f, back, border);
            TextRenderer.DrawText(g, text, f, r, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>Gemeinsame Maus-Verfolgung für flache Karten.</summary>
    internal abstract class HoverControl : Control
    {
        protected bool Hover;
        /// <summary>
        /// (-1, -1) lies outside every button rectangle, which all start at positive coordinates,
        /// so nothing shows as hot while the pointer is outside.
        /// </summary>
        protected System.Drawing.Point Mouse = new(-1, -1);

        protected HoverControl()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Theme.Back;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Repaints on every move, so OnPaint works out the hot states again from Mouse.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            Mouse = e.Location;
            Hover = true;
            Invalidate();
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            Mouse = new System.Drawing.Point(-1, -1);
            Hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }
    }

    /// <summary>Die große "Zuletzt gespielt"-Einstiegskarte mit grafischem Artwork.</summary>
    internal sealed class HeroCard : HoverControl
    {
        public GameInfo Game;
        public event Action Play, Manage;
        public string Info = "";
        /// <summary>
        /// OnPaint sets these rectangles. Before the first paint they are empty, so a click can
        /// only reach the left-half fallback.
        /// </summary>
        private System.Drawing.Rectangle _play, _manage;
        /// <summary>
        /// Loaded resets this to 0, and each 15 ms tick adds 0.08, so reaching full opacity takes
        /// 13 ticks, about 195 ms.
        /// </summary>
        private float _alpha = 1f;                 // sanftes Einblenden, sobald das Artwork geladen ist
        private readonly Timer _fade = new() { Interval = 15 };
        private readonly Action<GameInfo> _artLoaded;

        public HeroCard()
        {
            _fade.Tick += (s, e) => { _alpha = Math.Min(1f, _alpha + 0.08f); Invalidate(); if (_alpha >= 1f) _fade.Stop(); };
            // Loaded arrives on a worker thread, so BeginInvoke moves the fade onto the UI thread.
            // Only the same GameInfo instance restarts the fade. The handler is kept so Dispose can
            // take it off the static event again.
            GameArt.Loaded += _artLoaded = g => { if (ReferenceEquals(g, Game) && IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { _alpha = 0f; _fade.Start(); })); };
        }

        /// <summary>
        /// Calls GameArt.Get on every paint, which starts the load on the first paint. The art
        /// draws only after it arrives. The art fills the right 58% of the card, clipped to the
        /// rounded outline. Without art, a decorative ellipse is drawn instead.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Gfx.Quality(g);
            var r = new System.Drawing.RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            using (var path = Gfx.Round(r, 16))
            {
                using (var b = new LinearGradientBrush(r, System.Drawing.Color.FromArgb(30, 36, 28), System.Drawing.Color.FromArgb(32, 26, 44), 0f)) g.FillPath(b, path);

                // Artwork: das Hero-Bild, sonst das Header-Bild, sonst Deko
                var art = Game != null ? GameArt.Get(Game) : null;
                System.Drawing.Image img = (art?.Hero) ?? (art?.Thumb);
                // Saving and restoring the state keeps the clip from cutting the border and text
                // drawn afterwards.
                var state = g.Save();
                g.SetClip(path);
                if (img != null)
                {
                    var ar = new System.Drawing.RectangleF(Width * 0.42f, 0, Width * 0.58f, Height);
                    Gfx.Cover(g, img, ar, _alpha * 0.9f, 0.35f);
                    // Over the left 60% of the art area, the background colour fades from opaque
                    // to transparent, so the image blends into the card.
                    using (var b = new LinearGradientBrush(new System.Drawing.RectangleF(ar.X - 1, 0, ar.Width * 0.6f, Height), System.Drawing.Color.FromArgb(255, 30, 34, 30), System.Drawing.Color.FromArgb(0, 30, 34, 30), 0f))
                        g.FillRectangle(b, ar.X - 1, 0, ar.Width * 0.6f, Height);
                }
                else
                    using (var b = new LinearGradientBrush(new System.Drawing.RectangleF(Width - 230, 10, 160, 160), System.Drawing.Color.FromArgb(230, 214, 250, 140), System.Drawing.Color.FromArgb(200, 120, 160, 60), 45f))
                        g.FillEllipse(b, Width - 230, 10, 160, 160);
                g.Restore(state);
                using (var p = new Pen(System.Drawing.Color.FromArgb(60, Theme.Lime))) g.DrawPath(p, path);
            }

            using (var pf = new System.Drawing.Font("Segoe UI Semibold", 7.5f))
                HomeView.Pill(g, new System.Drawing.Rectangle(22, 20, 136, 22), "✦  ZULETZT GESPIELT", pf,
                    System.Drawing.Color.FromArgb(30, Theme.Lime), Theme.Lime, System.Drawing.Color.FromArgb(90, Theme.Lime));

            using (var f = new System.Drawing.Font("Segoe UI Semibold", 19f))
                TextRenderer.DrawText(g, Game?.Name ?? "Noch kein Spiel", f, new System.Drawing.Rectangle(20, 50, (int)(Width * 0.55f), 38),
                    System.Drawing.Color.White, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, Info, Theme.Normal, new System.Drawing.Rectangle(22, 90, (int)(Width * 0.55f), 22),
                System.Drawing.Color.FromArgb(200, 204, 212), TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            _play = new System.Drawing.Rectangle(22, 126, 124, 34);
            _manage = new System.Drawing.Rectangle(156, 126, 132, 34);
            // The buttons are only drawn when there is a game, which matches the early return in
            // OnMouseClick.
            if (Game != null)
            {
                bool pHot = _play.Contains(Mouse), mHot = _manage.Contains(Mouse);
                HomeView.Rounded(g, _play, 8, pHot ? Gfx.Mix(Theme.Lime, System.Drawing.Color.White, 0.2f) : Theme.Lime, Theme.Lime);
                TextRenderer.DrawText(g, "▶  Spiel starten", Theme.Bold, _play, System.Drawing.Color.FromArgb(20, 22, 16), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                HomeView.Rounded(g, _manage, 8, mHot ? Theme.CardHover : System.Drawing.Color.FromArgb(160, 24, 25, 30), Theme.Border);
                TextRenderer.DrawText(g, "Mods verwalten", Theme.Bold, _manage, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (Game == null) return;
            if (_play.Contains(e.Location)) Play?.Invoke();
            else if (_manage.Contains(e.Location) || e.X < Width / 2) Manage?.Invoke();
        }
        protected override void Dispose(bool disposing)
        {
            // Stops the fade timer and unsubscribes from the static event. The static event would
            // otherwise keep calling into this disposed card.
            if (disposing) { _fade.Dispose(); GameArt.Loaded -= _artLoaded; }
            base.Dispose(disposing);
        }
    }
}
