/*
 * Owner-drawn list of game cards that paints only visible rows and adds smooth scrolling, per-row
 * hover fades, a draggable scrollbar and arrow-key selection. Scrolling keeps two values: _target
 * is where the wheel, keyboard and EnsureVisible want to be, and _scroll is what is drawn. The 15
 * ms timer runs Step, which eases _scroll toward _target and each hover weight toward 0 or 1, then
 * stops once nothing moves. Rows sit at a fixed pitch of RowH + Gap, which IndexFromPoint,
 * EnsureVisible, BarRect and OnPaint all rely on. The caller's Status delegate supplies each
 * card's status line, and art arriving through GameArt.Loaded triggers a repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    /// <summary>Die Spielekarten links als eigenes, direkt gezeichnetes Control statt eines FlowLayoutPanel
    /// voller Panels. Gezeichnet werden nur die sichtbaren Karten, Scrollen und Hover werden per Timer weich animiert.</summary>
    sealed class GameListView : Control
    {
        public const int RowH = 68;
        const int Gap = 6;
        readonly Timer _anim = new Timer { Interval = 15 };
        /// <summary>
        /// Hover weight from 0 to 1 per row index. Step fades entries out and removes them, and
        /// SetItems clears them because the indices belong to the old list.
        /// </summary>
        readonly Dictionary<int, float> _hoverT = new Dictionary<int, float>();
        List<GameInfo> _items = new List<GameInfo>();
        int _selected = -1, _hover = -1;
        /// <summary>
        /// Pixel offsets; ClampTarget keeps _target between 0 and MaxScroll.
        /// </summary>
        float _scroll, _target;
        bool _dragBar;
        /// <summary>
        /// Distance from the thumb top to the grab point, so dragging does not make the thumb jump.
        /// </summary>
        float _dragOffset;

        /// <summary>Statuszeile und Farbe je Karte, so bleibt die Statusberechnung im Aufrufer,
        /// die Liste braucht nur das Ergebnis zum Zeichnen.</summary>
        public Func<GameInfo, (string Text, Color Color)> Status;

        public event EventHandler SelectedIndexChanged;

        public GameListView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable, true);
            BackColor = Theme.Panel;
            _anim.Tick += (s, e) => Step();
            GameArt.Loaded += OnArtLoaded;
        }

        public void SetItems(List<GameInfo> items)
        {
            // The list is kept by reference, and the scroll jumps straight to the clamped target
            // without animation.
            _items = items;
            _hoverT.Clear();
            ClampTarget();
            _scroll = _target;
            Invalidate();
        }

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                // Values past the end clamp to the last index, so with an empty list any value
                // becomes -1.
                if (value >= _items.Count) value = _items.Count - 1;
                // Setting the current index again only repaints and raises no event.
                if (_selected == value) { Invalidate(); return; }
                _selected = value;
                EnsureVisible(value);
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each row takes RowH + Gap = 74 pixels; for example, 10 games give 740 pixels of content.
        /// </summary>
        float ContentH { get { return _items.Count * (RowH + Gap); } }
        /// <summary>
        /// For example, 740 pixels of content in a 500-pixel control give MaxScroll 240; shorter
        /// content gives 0.
        /// </summary>
        float MaxScroll { get { return Math.Max(0, ContentH - Height); } }

        void ClampTarget()
        {
            _target = Math.Max(0, Math.Min(MaxScroll, _target));
        }

        void EnsureVisible(int i)
        {
            if (i < 0) return;
            float top = i * (RowH + Gap), bottom = top + RowH;
            // Scrolls the least amount needed, either to the row top or until the row bottom meets
            // the view bottom. Example: row 8 in a 500-pixel view has top 592 and bottom 660, so
            // _target becomes 160.
            if (top < _target) _target = top;
            else if (bottom > _target + Height) _target = bottom - Height;
            ClampTarget();
            _anim.Start();
        }

        public int IndexFromPoint(Point p)
        {
            if (p.X > Width - 8) return -1;
            // Dividing by the 74-pixel pitch finds the row, and within is the offset inside it. A
            // point in the 6-pixel gap below a card or in the rightmost 8 scrollbar pixels returns
            // -1.
            int row = (int)((p.Y + _scroll) / (RowH + Gap));
            float within = p.Y + _scroll - row * (RowH + Gap);
            return row >= 0 && row < _items.Count && within <= RowH ? row : -1;
        }

        void Step()
        {
            bool more = false;
            float d = _target - _scroll;
            // Moves 22% of the remaining distance per tick and snaps within half a pixel;
            // scrolling from 0 to 100 gives 22, then 39.16.
            if (Math.Abs(d) > 0.5f) { _scroll += d * 0.22f; more = true; }
            else _scroll = _target;
            // Loops over a copy of the keys, because entries are changed or removed inside the
            // loop.
            foreach (int key in new List<int>(_hoverT.Keys))
            {
                float goal = key == _hover ? 1 : 0, cur = _hoverT[key];
                cur += (goal - cur) * 0.25f;
                // Snapping within 0.02 lets the timer stop, and a row that has faded out
                // completely is dropped.
                if (Math.Abs(goal - cur) < 0.02f) cur = goal; else more = true;
                if (cur == 0 && goal == 0) _hoverT.Remove(key);
                else _hoverT[key] = cur;
            }
            Invalidate();
            if (!more) _anim.Stop();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One wheel notch (Delta 120) moves 1.5 rows, which is 111 pixels.
            _target -= e.Delta / 120f * (RowH + Gap) * 1.5f;
            ClampTarget();
            _anim.Start();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragBar)
            {
                var bar = BarRect();
                float trackH = Height - bar.Height;
                if (trackH > 0)
                {
                    // Maps the pointer to an offset, where a thumb top at trackH means MaxScroll.
                    // Setting both fields makes dragging immediate, with no easing.
                    _target = _scroll = Math.Max(0, Math.Min(MaxScroll,
                        (e.Y - _dragOffset) / trackH * MaxScroll));
                    Invalidate();
                }
                return;
            }
            int i = IndexFromPoint(e.Location);
            if (i != _hover)
            {
                _hover = i;
                // A zero entry lets Step fade the new row in, while the row being left keeps its
                // entry and fades out.
                if (i >= 0 && !_hoverT.ContainsKey(i)) _hoverT[i] = 0;
                Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
                _anim.Start();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1;
            _anim.Start();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            var bar = BarRect();
            // A left click in the right 10 pixels drags when a scrollbar exists. Off the thumb,
            // the thumb is centred on the pointer, and the immediate OnMouseMove jumps there.
            if (e.Button == MouseButtons.Left && bar.Height > 0 && e.X >= Width - 10)
            {
                _dragBar = true;
                _dragOffset = bar.Contains(e.Location) ? e.Y - bar.Y : bar.Height / 2f;
                OnMouseMove(e);
            }
            else
            {
                int i = IndexFromPoint(e.Location);
                if (i >= 0) SelectedIndex = i;
                base.OnMouseDown(e);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _dragBar = false;
            base.OnMouseUp(e);
        }

        protected override bool IsInputKey(Keys k)
        {
            // Without this, the arrow keys would go to focus navigation and never reach OnKeyDown.
            return k == Keys.Up || k == Keys.Down || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Stops at both ends; with no selection, Down goes to row 0 and Up does nothing.
            if (e.KeyCode == Keys.Down && _selected < _items.Count - 1) SelectedIndex = _selected + 1;
            else if (e.KeyCode == Keys.Up && _selected > 0) SelectedIndex = _selected - 1;
            base.OnKeyDown(e);
        }

        protected override void OnResize(EventArgs e)
        {
            ClampTarget();
            // A resize changes MaxScroll, so the offset is clamped again and applied without
            // animation.
            _scroll = _target;
            base.OnResize(e);
        }

        RectangleF BarRect()
        {
            if (ContentH <= Height || Height <= 0) return RectangleF.Empty;
            // The thumb height follows the visible fraction but is at least 30 pixels; for
            // example, 500 * 500 / 740 gives about 338.
            float h = Math.Max(30, Height * Height / ContentH);
            float y = MaxScroll <= 0 ? 0 : _scroll / MaxScroll * (Height - h);
            return new RectangleF(Width - 5, y, 4, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            Gfx.Quality(g);
            // Draws only from the first partly visible row until the first row starting below the
            // bottom edge.
            int first = Math.Max(0, (int)(_scroll / (RowH + Gap)));
            for (int i = first; i < _items.Count; i++)
            {
                float y = i * (RowH + Gap) - _scroll;
                if (y > Height) break;
                DrawRow(g, i, new RectangleF(0, y, Width - 10, RowH));
            }
            var bar = BarRect();
            if (bar.Height > 0)
                using (var b = new SolidBrush(Color.FromArgb(_dragBar || _hover >= 0 ? 110 : 60, Theme.Text)))
                using (var p = Gfx.Round(bar, 2))
                    g.FillPath(b, p);
            if (_items.Count == 0)
                TextRenderer.DrawText(g, "Keine Spiele gefunden", Theme.Small,
                    new Rectangle(0, 10, Width, 20), Theme.Dim, TextFormatFlags.HorizontalCenter);
        }

        void DrawRow(Graphics g, int i, RectangleF r)
        {
            var game = _items[i];
            bool sel = i == _selected;
            float hv;
            _hoverT.TryGetValue(i, out hv);
            // A selected card always uses the hover colour; other cards blend from panel to card
            // colour by their hover weight.
            Color fill = sel ? Theme.CardHover : Gfx.Mix(Theme.Panel, Theme.Card, hv);
            using (var gp = Gfx.Round(r, 8))
            {
                using (var b = new SolidBrush(fill))
                    g.FillPath(b, gp);
                if (sel)
                    using (var p = new Pen(Color.FromArgb(160, Theme.Accent), 1.2f))
                        g.DrawPath(p, gp);
            }
            var thumb = new RectangleF(r.X + 6, r.Y + 6, 104, r.Height - 12);
            var art = GameArt.Get(game);
            using (var cp = Gfx.Round(thumb, 6))
            {
                if (art != null && art.Thumb != null)
                {
                    var st = g.Save();
                    g.SetClip(cp);
                    Gfx.Cover(g, art.Thumb, thumb, sel || hv > 0 ? 1 : 0.85f, 0.5f);
                    g.Restore(st);
                }
                else
                {
                    using (var b = new LinearGradientBrush(thumb, Color.FromArgb(38, 54, 82),
                        Color.FromArgb(22, 30, 46), 45))
                        g.FillPath(b, cp);
                    // Without a thumbnail, the icon is centred at 32x32, or else up to two
                    // initials are drawn.
                    if (art != null && art.Icon != null)
                        g.DrawImage(art.Icon, thumb.X + (thumb.Width - 32) / 2, thumb.Y + (thumb.Height - 32) / 2, 32, 32);
                    else
                        TextRenderer.DrawText(g, Initials(game.Name), Theme.Bold, Rectangle.Round(thumb),
                            Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            int tx = (int)thumb.Right + 10, tw = (int)r.Right - tx - 6;
            TextRenderer.DrawText(g, game.Name, Theme.Bold, new Rectangle(tx, (int)r.Y + 11, tw, 22),
                Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            (string Text, Color Color) status = Status != null ? Status(game) : ("", Theme.Dim);
            // Without a Status delegate, an empty line with a dim dot is drawn.
            using (var b = new SolidBrush(status.Color))
                g.FillEllipse(b, tx + 1, r.Y + 41, 7, 7);
            TextRenderer.DrawText(g, status.Text, Theme.Small, new Rectangle(tx + 12, (int)r.Y + 36, tw - 12, 18),
                Gfx.Mix(status.Color, Theme.Dim, 0.25f), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        static string Initials(string n)
        {
            // Splits on spaces, colons and dashes, and takes the uppercased first character of
            // each part that starts with a letter or digit, up to two. "Half-Life: Alyx" gives
            // "HL", and a null or symbol-only name gives "?".
            var parts = (n ?? "?").Split(new[] { ' ', ':', '-' }, StringSplitOptions.RemoveEmptyEntries);
            string s = "";
            foreach (var part in parts)
            {
                if (char.IsLetterOrDigit(part[0])) s += char.ToUpper(part[0]);
                if (s.Length == 2) break;
            }
            return s.Length == 0 ? "?" : s;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _anim.Dispose(); GameArt.Loaded -= OnArtLoaded; }
            base.Dispose(disposing);
        }

        void OnArtLoaded(GameInfo g)
        {
            // Art may finish loading on another thread, so the repaint is posted to the UI thread;
            // every load repaints, since any visible card may show it.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Invalidate));
        }
    }
}
