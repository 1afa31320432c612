/*
 * Draws a home-screen card with a title, an optional link and a list of rows. The card has two
 * layouts, chosen by whether Badge is set. Without a badge, each row shows an icon, a title, a
 * subtitle and a time, and the link sits at the top right. With a badge, a pill is drawn above the
 * title, each row is wrapped plain text, and the link appears at the bottom. A click goes to
 * Clicked if anything subscribed; otherwise the row under the pointer is found and passed to
 * RowClicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    /// <summary>
    /// Only the list layout uses Icon, Sub, When and Hot. Game controls whether a row gets the
    /// hover highlight.
    /// </summary>
    internal sealed class InfoRow { public GameInfo Game; public string Icon = "✦", Title = "", Sub = "", When = ""; public bool Hot; }

    /// <summary>Generische Info-Karte (Empfohlen fuer dich / Aktuelle News) im Home.</summary>
    internal sealed class InfoCard : HoverControl
    {
        public readonly List<InfoRow> Rows = new List<InfoRow>();
        public string Title = "";
        public string Link = "";
        /// <summary>
        /// A non-null Badge switches to the news layout. It moves the title down by 34 px and moves
        /// the link to the bottom.
        /// </summary>
        public string Badge;          // News: Violett-Karte mit CTA
        public bool Violet;
        public event Action Clicked;
        /// <summary>
        /// This is a plain delegate field, so assigning it replaces any earlier handler. It is only
        /// reached when Clicked has no subscribers.
        /// </summary>
        public Action<InfoRow> RowClicked;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.Clear(BackColor); Gfx.Quality(g);
            var rc = new RectangleF(.5f, .5f, Width - 1, Height - 1);
            Color bg = Violet ? Color.FromArgb(28, 26, 38) : Theme.Card;
            // Violet replaces the flat fill with a 30° gradient. On hover, its border alpha rises
            // from 70 to 140.
            if (Violet)
            {
                using (var p = Gfx.Round(rc, 14))
                using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(rc, Color.FromArgb(28, 26, 38), Color.FromArgb(44, 34, 70), 30))
                {
                    g.FillPath(b, p);
                    using (var pen = new Pen(Color.FromArgb(Hover ? 140 : 70, Theme.Violet))) g.DrawPath(pen, p);
                }
            }
            else HomeView.Rounded(g, rc, 14, bg, Theme.Border);

            Color acc = Violet ? Theme.Violet : Theme.Lime;
            int y = 18;
            if (Badge != null)
            {
                using (var bf = new Font("Segoe UI Semibold", 7.5F))
                    HomeView.Pill(g, new Rectangle(18, y, 128, 22), Badge, bf,
                        Color.FromArgb(40, acc), Gfx.Mix(acc, Color.White, .3f), Color.FromArgb(110, acc));
                y += 34;
            }
            // Without a badge, 120 px is kept free on the right for the link drawn on the same
            // line.
            using (var tf = new Font("Segoe UI Semibold", 11.5F))
                TextRenderer.DrawText(g, Title, tf, new Rectangle(18, y, Width - 36 - (Badge == null ? 120 : 0), 24), Theme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (Badge == null && !string.IsNullOrEmpty(Link))
                TextRenderer.DrawText(g, Link, Theme.Small, new Rectangle(Width - 140, y + 3, 122, 20), acc, TextFormatFlags.Right | TextFormatFlags.NoPrefix);
            // Rows start 36 px below the title line, which is y 54 without a badge.
            y += 36;

            foreach (var r in Rows)
            {
                if (Badge != null)
                {
                    // News-Ticker
                    TextRenderer.DrawText(g, r.Title, Theme.Small, new Rectangle(18, y, Width - 36, 44), Color.FromArgb(200, 204, 214),
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                    // News rows use a 50 px step like list rows, but wrap inside a 44 px box
                    // rather than ending with an ellipsis.
                    y += 50;
                    continue;
                }
                var row = new Rectangle(10, y - 4, Width - 20, 46);
                // Rows without a Game get no hover highlight, which marks them as not clickable.
                if (row.Contains(Mouse) && r.Game != null) HomeView.Rounded(g, row, 8, Theme.CardHover, Theme.CardHover);
                var ic = new Rectangle(18, y + 2, 32, 32);
                HomeView.Rounded(g, ic, 8, Color.FromArgb(36, 38, 44), Theme.Border);
                TextRenderer.DrawText(g, r.Icon, Theme.Normal, ic, r.Hot ? Theme.Lime : Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, r.Title, Theme.Bold, new Rectangle(62, y, Width - 160, 20), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, r.Sub, Theme.Small, new Rectangle(62, y + 20, Width - 160, 18), Theme.Dim, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, r.When, Theme.Small, new Rectangle(Width - 110, y + 8, 92, 18), r.Hot ? Theme.Lime : Theme.Dim, TextFormatFlags.Right | TextFormatFlags.NoPrefix);
                y += 50;
            }

            // News-CTA unten
            if (Badge != null && !string.IsNullOrEmpty(Link))
                TextRenderer.DrawText(g, Link, Theme.Bold, new Rectangle(18, Height - 34, Width - 36, 22), Theme.Violet, TextFormatFlags.NoPrefix);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Any subscriber to Clicked turns the whole card into one button, and row hits are
            // skipped.
            if (Clicked != null) { Clicked(); return; }
            // The offsets follow the badge-free layout, where the first row's box starts at y 50.
            // A click at Y 120 gives dy 70 and index 1, the second row. Clicks above y 50 give -1
            // and do nothing.
            int dy = e.Y - 18 - 36 + 4;
            int i = dy < 0 ? -1 : dy / 50;
            if (i >= 0 && i < Rows.Count) RowClicked?.Invoke(Rows[i]);
        }
    }
}
