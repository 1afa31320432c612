/*
 * Draws the header banner of the game page. The game's hero or thumbnail art is cropped into a
 * rounded rectangle and darkened by two gradients, so the title and subtitle painted over it stay
 * readable. Show swaps the game and restarts a fade-in. A handler on the static GameArt.Loaded
 * event restarts the same fade when art for the current game arrives later, and Dispose removes
 * that handler along with the timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    /// <summary>Cover/Banner über der Spielseite, Titel und kurze Meldung direkt über das Bild gezeichnet.</summary>
    sealed class GameBanner : Control
    {
        GameInfo _game;
        /// <summary>
        /// Each tick raises _alpha by 0.08, so a fade from 0 takes 13 ticks (about 0.2 s) before
        /// the timer stops itself.
        /// </summary>
        readonly Timer _fade = new Timer { Interval = 15 };
        float _alpha = 1;
        readonly Action<GameInfo> _artLoaded;
        public string Subtitle;

        public GameBanner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Back;
            Height = 170;
            _fade.Tick += delegate { _alpha = Math.Min(1, _alpha + 0.08f); Invalidate(); if (_alpha >= 1) _fade.Stop(); };
            // Kept in a field so Dispose can take it off the static event again.
            GameArt.Loaded += _artLoaded = delegate(GameInfo g)
            {
                // The event fires for any game; only art for the shown game starts a fade, posted
                // to the UI thread through BeginInvoke, which needs a created handle.
                if (ReferenceEquals(g, _game) && IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(delegate { _alpha = 0; _fade.Start(); }));
            };
        }

        public void Show(GameInfo g, string title, string subtitle)
        {
            Text = title;
            Subtitle = subtitle;
            // The fade restarts only for a different GameInfo instance; the same game with new
            // text just repaints.
            if (!ReferenceEquals(g, _game)) { _game = g; _alpha = 0; _fade.Start(); }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            Gfx.Quality(g);
            var rect = new RectangleF(0, 0, Width, Height);
            // The hero image is preferred over the thumbnail; art may be null while it is still
            // loading.
            var art = _game == null ? null : GameArt.Get(_game);
            Image img = art != null ? (art.Hero ?? art.Thumb) : null;
            using (var gp = Gfx.Round(rect, 12))
            {
                var st = g.Save();
                // Clipping keeps art and gradients inside the 12-pixel corners, and the state is
                // restored before the outline so the border is not clipped.
                g.SetClip(gp);
                // Fallback: dunkler Farbverlauf
                using (var b = new LinearGradientBrush(rect, Color.FromArgb(34, 38, 30),
                    Color.FromArgb(18, 19, 23), 0f))
                    g.FillRectangle(b, rect);
                // The current _alpha is passed on, so each repaint during the fade uses the rising
                // value.
                if (img != null) Gfx.Cover(g, img, rect, _alpha, 0.35f);
                // von links nach rechts abdunkeln, Schrift liegt links
                using (var b = new LinearGradientBrush(rect, Color.FromArgb(235, Theme.Back),
                    Color.FromArgb(40, Theme.Back), 0f))
                {
                    // The dark left side holds longer: at 55% of the width the colour has moved
                    // only 75% toward the lighter right end.
                    b.Blend = new Blend
                    {
                        Positions = new[] { 0f, 0.55f, 1f },
                        Factors = new[] { 0f, 0.75f, 1f }
                    };
                    g.FillRectangle(b, rect);
                }
                // nach unten abdunkeln
                using (var b = new LinearGradientBrush(new RectangleF(0, Height * 0.4f, Width, Height * 0.6f + 1),
                    Color.FromArgb(0, Theme.Back), Color.FromArgb(200, Theme.Back), 90))
                    g.FillRectangle(b, 0, Height * 0.4f, Width, Height * 0.6f + 1);
                g.Restore(st);
                using (var p = new Pen(Color.FromArgb(60, Theme.Border)))
                    g.DrawPath(p, gp);
            }
            // The icon appears only when there is no hero or thumbnail image to fill the banner.
            if (art != null && art.Icon != null && img == null)
                g.DrawImage(art.Icon, 22, Height - 108, 40, 40);
            // Title and subtitle are positioned from the bottom edge, so they stay anchored when
            // Height changes.
            using (var f = new Font("Segoe UI Semibold", 22f))
                TextRenderer.DrawText(g, Text ?? "", f, new Rectangle(22, Height - 72, Width - 44, 40),
                    Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (!string.IsNullOrEmpty(Subtitle))
                TextRenderer.DrawText(g, Subtitle, Theme.Normal, new Rectangle(24, Height - 32, Width - 48, 22),
                    Color.FromArgb(200, 214, 232), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _fade.Dispose(); GameArt.Loaded -= _artLoaded; }
            base.Dispose(disposing);
        }
    }
}
