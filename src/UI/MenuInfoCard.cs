/*
 * Draws an info card whose height follows its content. The title and status sit beside a top-right
 * button strip, followed by a wrapped description, a one- or two-column feature list, control text
 * and the change log. Render measures and paints in the same pass: with a null Graphics it only
 * advances y and returns the height needed. Relayout places the buttons and applies that height,
 * and OnPaint calls Render again with a real Graphics, so layout and drawing match. Callers set
 * the public fields and call Relayout; a size change triggers it on its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ModMenuManager.UI
{
    /// <summary>Rechte Infospalte: Statuskarte mit Schaltflächen, Programmtext, Funktionen, Steuerung und das
    /// Update-Log der installierten Version. Die Anzeige-Eigenschaften werden vom Aufrufer neu belegt. Die
    /// Schaltflächen bleiben Kindsteuerelemente, der Rest wird direkt auf die Karte gezeichnet.</summary>
    sealed class MenuInfoCard : Panel
    {
        public string Title, Status, Description, ControlsText, Version;
        public Color StatusColor = Theme.Dim, Stripe = Theme.Accent;
        public string[] Features = new string[0], Changes = new string[0];
        readonly FlowLayoutPanel _buttons;
        bool _hover;
        const int Pad = 18;
        /// <summary>
        /// Wrap breaks multi-line text at words, while Line keeps a single line and ends it with an
        /// ellipsis.
        /// </summary>
        const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix;
        const TextFormatFlags Line = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;

        public MenuInfoCard(IEnumerable<Control> buttons)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Back;
            Tag = "card";
            Margin = new Padding(0, 0, 0, 10);
            _buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = Theme.Card,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // Der Zeiger über einer Schaltfläche zählt weiter als Hover der Karte.
            foreach (var b in buttons)
            {
                // Entering a child button raises MouseLeave on the card, so each button sets hover
                // again.
                b.MouseEnter += (s, e) => SetHover(true);
                _buttons.Controls.Add(b);
            }
            Controls.Add(_buttons);
            Height = 120; // Startwert, gemessen wird bei der ersten Größenänderung
        }

        void SetHover(bool on)
        {
            if (_hover == on) return;
            _hover = on;
            // Hintergrund der Schaltflächenleiste folgt der Kartenfarbe
            _buttons.BackColor = on ? Theme.CardHover : Theme.Card;
            Invalidate();
        }
        protected override void OnMouseEnter(EventArgs e) { SetHover(true); base.OnMouseEnter(e); }
        /// <summary>
        /// MouseLeave also fires when the pointer moves onto a child button, so hover is cleared
        /// only once the pointer is outside the card's area.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { if (!ClientRectangle.Contains(PointToClient(Cursor.Position))) SetHover(false); base.OnMouseLeave(e); }

        // Ein Mess- und Zeichendurchlauf gemeinsam, mit g null wird nur gemessen
        int Render(Graphics g, int width)
        {
            // Text starts 24 pixels in, past the 5-pixel stripe, and the width never drops below
            // 200, even on narrow cards.
            int x = 24, w = Math.Max(200, width - x - Pad), y = 14;
            var bp = _buttons.GetPreferredSize(Size.Empty);
            // Example: w 400 and a 150-pixel button strip leave 240 pixels for the title and
            // status.
            int titleWidth = w - bp.Width - 10;  // die Schaltflächen liegen oben rechts, der Titel weicht ihnen also aus
            Draw(Title, Theme.Bold, Theme.Text, x, y, titleWidth, 22, Line);
            y += 24;
            Draw(Status, Theme.Small, StatusColor, x, y, titleWidth, 18, Line);
            // Content continues below whichever ends lower, the two text lines or the button strip
            // plus a margin.
            y = Math.Max(y + 22, 14 + Math.Max(bp.Height, _buttons.Height) + 10);
            if (!string.IsNullOrEmpty(Description))
            {
                // Measuring with a fixed width and height 0 returns the wrapped height, so
                // measuring and drawing use the same box.
                int h = TextRenderer.MeasureText(Description, Theme.Small, new Size(w, 0), Wrap).Height;
                Draw(Description, Theme.Small, Theme.Dim, x, y, w, h, Wrap);
                y += h + 8;
            }
            if (Features.Length > 0)
            {
                y = Header(g, "FUNKTIONEN", x, y);
                // Above 560 pixels there are two columns, each (w - 16) / 2 wide, so w 600 gives
                // 292. Items fill left to right, and a new row starts every cols items, 21 pixels
                // lower.
                int cols = w > 560 ? 2 : 1, cw = (w - (cols - 1) * 16) / cols;
                int rowY = y;
                for (int i = 0; i < Features.Length; i++)
                {
                    int fx = x + (i % cols) * (cw + 16);
                    if (i % cols == 0 && i > 0) rowY += 21;
                    Dot(g, fx, rowY + 6, Theme.Good);
                    Draw(Features[i], Theme.Small, Theme.Text, fx + 13, rowY, cw - 13, 20, Line);
                }
                // rowY is the top of the last row, so 26 adds that row's height plus spacing.
                y = rowY + 26;
            }
            if (!string.IsNullOrEmpty(ControlsText))
            {
                y = Header(g, "STEUERUNG", x, y);
                int h = TextRenderer.MeasureText(ControlsText, Theme.Small, new Size(w, 0), Wrap).Height;
                Draw(ControlsText, Theme.Small, Theme.Text, x, y, w, h, Wrap);
                y += h + 8;
            }
            if (Changes.Length > 0)
            {
                // Without a Version, the header falls back to a generic title.
                y = Header(g, Version != null ? "NEU IN VERSION " + Version : "LETZTES UPDATE", x, y);
                foreach (var c in Changes)
                {
                    // Each entry is measured 13 pixels narrower than w to leave room for the
                    // bullet.
                    int ch = TextRenderer.MeasureText(c, Theme.Small, new Size(w - 13, 0), Wrap).Height;
                    Dot(g, x, y + 6, Theme.Warn);
                    Draw(c, Theme.Small, Theme.Text, x + 13, y, w - 13, ch, Wrap);
                    y += ch + 3;
                }
                y += 4;
            }
            return y + 8;

            void Draw(string t, Font f, Color c, int tx, int ty, int tw, int th, TextFormatFlags fl)
            {
                // Skipping the draw when g is null is the only difference between the measure and
                // paint passes.
                if (g != null) TextRenderer.DrawText(g, t, f, new Rectangle(tx, ty, tw, th), c, fl);
            }
        }

        static int Header(Graphics g, string t, int x, int y)
        {
            if (g != null)
                using (var f = new Font(Theme.Small, FontStyle.Bold))
                    TextRenderer.DrawText(g, t, f, new Point(x, y),
                        Theme.Dim, TextFormatFlags.NoPrefix);
            // Headers advance 20 pixels whether drawn or not, so both passes reach the same
            // height.
            return y + 20;
        }

        static void Dot(Graphics g, int x, int y, Color c)
        {
            if (g == null) return;
            using (var b = new SolidBrush(c)) g.FillEllipse(b, x, y, 6, 6);
        }

        public void Relayout()
        {
            // Before the card has a real width, there is nothing to measure.
            if (Width <= 0) return;
            var bp = _buttons.GetPreferredSize(Size.Empty);
            _buttons.Location = new Point(Width - bp.Width - 12, 14);
            int h = Render(null, Width);
            // Setting Height raises OnSizeChanged and so calls Relayout again, which finds the
            // same height and stops.
            if (Height != h)
                Height = h;
            Invalidate();
        }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Relayout(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            Gfx.Quality(g);
            using (var p = Gfx.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 10))
            {
                using (var b = new SolidBrush(_hover ? Theme.CardHover : Theme.Card))
                    g.FillPath(b, p);
                using (var pen = new Pen(Color.FromArgb(_hover ? 120 : 50, Theme.Border)))
                    g.DrawPath(pen, p);
                // die eingefärbte Kante liegt innen unter der Rundung
                var st = g.Save();
                // The stripe is clipped to the rounded path, so it follows the corners.
                g.SetClip(p);
                using (var b = new SolidBrush(Stripe)) g.FillRectangle(b, 0, 0, 5, Height);
                g.Restore(st);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Render(g, Width);
        }
    }
}
