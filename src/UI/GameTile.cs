/*
 * Draws a game card with a cover thumbnail or initials, the game's name, a subtitle and a round
 * play button on the right. It shows art from GameArt and redraws when the static Loaded event
 * reports art for its own game. The constructor subscribes to that event and Dispose removes the
 * handler. A click on the play circle raises Play, and a click anywhere else raises Open.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    /// <summary>Grosse Spiel-Kachel (Home "Deine zuletzt gespielten").</summary>
    internal sealed class GameTile : HoverControl
    {
        public GameInfo Game;
        public string Sub = "";
        public event Action Open, Play;
        private Rectangle _playBtn;

        public GameTile()
        {
            // Cover kann nachgeladen sein: Karte dann neu zeichnen
            GameArt.Loaded += OnArt;
        }

        private void OnArt(GameInfo g)
        {
            // Loaded fires for every game, so art for other games is ignored. BeginInvoke needs a
            // window handle and queues the repaint on this control's thread.
            if (!ReferenceEquals(g, Game) || !IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(Invalidate));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.Clear(BackColor); Gfx.Quality(g);
            HomeView.Rounded(g, new RectangleF(.5f, .5f, Width - 1, Height - 1), 12, Hover ? Theme.CardHover : Theme.Card,
                Hover ? Color.FromArgb(80, Theme.Lime) : Theme.Border);

            // Cover-Thumbnail statt leerem Quadrat (Hero als Fallback, Icon sonst)
            var ir = new RectangleF(12, 12, 42, 42);
            var art = Game == null ? null : GameArt.Get(Game);
            // The art falls back from thumbnail to hero to icon. If none exists, the game's
            // initials are drawn instead.
            Image img = art?.Thumb ?? art?.Hero ?? art?.Icon;
            using (var p = Gfx.Round(ir, 8))
            {
                // The clip keeps the cover inside the rounded square. Restore removes the clip
                // before the text is drawn.
                var gs = g.Save(); g.SetClip(p);
                using (var b = new SolidBrush(Color.FromArgb(44, 50, 46))) g.FillPath(b, p);
                if (img != null) Gfx.Cover(g, img, ir, 1f, .5f);
                else TextRenderer.DrawText(g, Initials(Game?.Name), Theme.Bold, Rectangle.Round(ir), Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                g.Restore(gs);
            }

            // The text starts after the 12 px margin, the 42 px cover and a 12 px gap. Cutting 52
            // px on the right keeps it clear of the play button: on a 300 px card, tw is 182.
            int tx = 66, tw = Width - tx - 52;
            TextRenderer.DrawText(g, Game?.Name ?? "", Theme.Bold, new Rectangle(tx, 13, tw, 22), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, Sub, Theme.Small, new Rectangle(tx, 36, tw, 18), Theme.Dim, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            // Play
            _playBtn = new Rectangle(Width - 42, Height / 2 - 14, 28, 28);
            bool ph = _playBtn.Contains(Mouse);
            using (var bb = new SolidBrush(ph ? Theme.Lime : Color.FromArgb(40, 42, 48))) g.FillEllipse(bb, _playBtn);
            TextRenderer.DrawText(g, "▶", Theme.Small, _playBtn, ph ? Color.FromArgb(20, 22, 16) : Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// "Grand Theft-Auto: V" splits into four parts, and the first three give "GTA". A null or
        /// empty name gives "?".
        /// </summary>
        private static string Initials(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            return new string(name.Split(new[] { ' ', '-', ':' }, StringSplitOptions.RemoveEmptyEntries)
                .Take(3).Select(p => char.ToUpper(p[0])).ToArray());
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // _playBtn is stored while painting. Before the first paint it is empty, so any click
            // opens.
            if (_playBtn.Contains(e.Location)) { Play?.Invoke(); return; }
            Open?.Invoke();
        }

        protected override void Dispose(bool disposing)
        {
            // The static event keeps a reference to this tile, so the handler must be removed to
            // stop a disposed tile receiving Loaded.
            if (disposing) GameArt.Loaded -= OnArt;
            base.Dispose(disposing);
        }
    }
}
