/*
 * Holds the shared dark palette and fonts, and builds labels and flat buttons preset with them.
 * The colors and fonts are static readonly, so they are created once and every control that
 * receives them shares the same instance. Button picks its background, text, border and hover
 * colors from the primary flag and an optional custom color, so each button style is set in one
 * place.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ModMenuManager.UI
{
    /// <summary>Die dunkle Farbpalette, die Schriften und die Grundbausteine Label und Button.</summary>
    internal static class Theme
    {
        public static readonly Color Back = Color.FromArgb(15, 16, 20);
        public static readonly Color Panel = Color.FromArgb(20, 21, 26);
        public static readonly Color Card = Color.FromArgb(27, 29, 35);
        public static readonly Color CardHover = Color.FromArgb(36, 39, 47);
        public static readonly Color Border = Color.FromArgb(50, 53, 63);
        public static readonly Color Text = Color.FromArgb(232, 234, 240);
        public static readonly Color Dim = Color.FromArgb(139, 145, 160);
        public static readonly Color Accent = Color.FromArgb(92, 140, 255);
        public static readonly Color Lime = Color.FromArgb(190, 242, 100);
        public static readonly Color Violet = Color.FromArgb(167, 139, 250);
        public static readonly Color Good = Color.FromArgb(74, 222, 128);
        public static readonly Color Bad = Color.FromArgb(248, 113, 113);
        public static readonly Color Warn = Color.FromArgb(251, 191, 36);

        /// <summary>
        /// These Font objects are shared by every control that uses them, so no single form or
        /// control owns them.
        /// </summary>
        public static readonly Font Normal = new Font("Segoe UI", 9.75f);
        public static readonly Font Bold = new Font("Segoe UI Semibold", 9.75f);
        public static readonly Font Small = new Font("Segoe UI", 8.25f);
        public static readonly Font Mono = new Font("Consolas", 10f);

        public static Label Label(string text, Font font = null, Color? color = null)
        {
            // A null font or color falls back to Normal and Text. The transparent background lets
            // the label show whatever panel or card it sits on.
            return new Label { Text = text, AutoSize = true, Font = font ?? Normal, ForeColor = color ?? Text, BackColor = Color.Transparent };
        }

        /// <summary>Flacher Knopf; primary = Lime (oder die angegebene Farbe) mit dunkler Schrift.</summary>
        public static Button Button(string text, EventHandler click, bool primary = false, Color? color = null)
        {
            // An explicit color wins over primary. For example, Button("Löschen", h, primary:
            // true, color: Bad) gets a Bad background but still the dark text of a primary button.
            var back = color ?? (primary ? Lime : Card);
            // The text is near-black on primary buttons, white on custom-colored ones, and Text on
            // plain Card buttons.
            var b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = Bold, Cursor = Cursors.Hand,
                BackColor = back, ForeColor = primary ? Color.FromArgb(20, 22, 16) : color != null ? Color.White : Text,
                Padding = new Padding(8, 3, 8, 3), Margin = new Padding(0, 0, 8, 0), UseVisualStyleBackColor = false,
            };
            // On colored buttons the border matches the background, so no outline shows. Plain
            // Card buttons get the visible Border line.
            b.FlatAppearance.BorderColor = primary || color != null ? back : Border;
            // The hover shade comes from the button's own background through Gfx.Mix with White at
            // 0.12, so each background gets a matching hover color.
            b.FlatAppearance.MouseOverBackColor = Gfx.Mix(back, Color.White, .12f);
            // With a null handler the button is still returned, and the caller can attach Click
            // later.
            if (click != null) b.Click += click;
            return b;
        }
    }
}
