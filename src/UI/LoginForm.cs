/*
 * Shows a modal sign-in dialog and gates entry on whether the account is active. EnsureAccess
 * first checks a saved session and only opens the dialog if that check fails or returns an
 * inactive account. The form switches between an input mode and a waiting mode by swapping button
 * pairs drawn at the same spot. Every server action locks the buttons through Busy, reports errors
 * in the shared message label, and closes the dialog with OK as soon as the server reports an
 * active account. Show decides from the user's status whether the code and purchase controls
 * appear and which text explains the next step.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    /// <summary>Anmeldung. Erstellen mit Nutzername + Passwort, danach muss das
    ///  Konto freigeschaltet werden. Sobald das Konto aktiv ist,
    ///  geht es rein, ein Klick auf „Erneut prüfen“ reicht.</summary>
    internal sealed class LoginForm : Form
    {
        /// <summary>
        /// The fields are declared at the end of the class and are all assigned here. Mode must run
        /// after every button and _code exist, because it touches them all.
        /// </summary>
        private LoginForm(AppSettings s)
        {
            _s = s;
            Text = "Phantom Panel – Anmelden";
            // If reading the executable's icon fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Theme.Back; ForeColor = Theme.Text; Font = Theme.Normal;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(420, 500);

            // Logo
            var head = new Panel { Location = new Point(30, 24), Size = new Size(360, 70) };
            head.Paint += (o, e) =>
            {
                var g = e.Graphics; Gfx.Quality(g);
                using (var p = Gfx.Round(new RectangleF(0, 8, 40, 40), 10)) using (var b = new SolidBrush(Theme.Violet)) g.FillPath(b, p);
                using (var pf = new Font("Segoe UI Semibold", 15))
                    TextRenderer.DrawText(g, "P", pf, new Rectangle(0, 8, 40, 40),
                        Color.FromArgb(20, 18, 30), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (var f = new Font("Segoe UI Semibold", 18)) TextRenderer.DrawText(g, "phantom panel", f, new Point(52, 6), Theme.Text);
                TextRenderer.DrawText(g, "Mit deinem Konto anmelden", Theme.Small, new Point(55, 38), Theme.Dim);
            };
            Controls.Add(head);

            Controls.Add(new Label { Text = "Benutzername", ForeColor = Theme.Dim, Font = Theme.Small, Location = new Point(30, 110), AutoSize = true });
            _name = Box(130);
            _name.Text = s.AccountName ?? "";
            Controls.Add(new Label { Text = "Passwort", ForeColor = Theme.Dim, Font = Theme.Small, Location = new Point(30, 170), AutoSize = true });
            _pw = Box(190);
            _pw.UseSystemPasswordChar = true;
            // SuppressKeyPress keeps Enter from reaching the single-line box, which would
            // otherwise beep.
            // While a request runs Busy has disabled the button, and Enter waits too.
            _pw.KeyDown += (o, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (_login.Enabled) Go(false); } };

            _login = Btn("Anmelden", 30, 245, 170, true, (o, e) => Go(false));
            _register = Btn("Konto erstellen", 220, 245, 170, false, (o, e) => Go(true));
            // Retry and "Anderes Konto" share the positions of the sign-in and register buttons.
            // Mode makes only one of the two pairs visible.
            _retry = Btn("Erneut prüfen", 30, 245, 170, true, (o, e) => Retry());
            // Logging out returns to input mode, so another name can be entered.
            _logout = Btn("Anderes Konto", 220, 245, 170, false, (o, e) => { Account.Logout(_s); Mode(false); });

            // Code einloesen + Abo kaufen (erst sichtbar, wenn das Abo erlaubt ist)
            _code = Box(396); _code.Width = 210; _code.CharacterCasing = CharacterCasing.Upper;
            _code.KeyDown += (o, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (_redeem.Enabled) Redeem(); } };
            _redeem = Btn("Code einlösen", 250, 392, 140, false, (o, e) => Redeem());
            _buy = Btn("Abo kaufen (" + Account.Price + ")", 30, 444, 360, true, (o, e) => Buy());

            _msg = new Label { Location = new Point(30, 292), Size = new Size(360, 95), ForeColor = Theme.Dim, Font = Theme.Normal };
            Controls.Add(_msg);

            // Wo man steht: am liebsten direkt eingelogged
            Mode(!string.IsNullOrEmpty(s.AccountToken));
            // A saved token means a session exists whose account was not active when EnsureAccess
            // checked it, so the form opens in waiting mode with an explanation.
            if (!string.IsNullOrEmpty(s.AccountToken))
                _msg.Text = "Dein Konto „" + s.AccountName + "“ ist noch nicht freigeschaltet.\nTelrolia muss es erst freischalten.";

            // If the name is prefilled, focus goes straight to the password box.
            Shown += (o, e) => (_name.Text.Length > 0 ? (Control)_pw : _name).Focus();
        }

        /// <summary>Liefert true sobald ein aktives Konto eingeloggt ist. Falls man
        ///  noch nicht angemeldet ist, wird das Anmeldefenster gezeigt.</summary>
        public static bool EnsureAccess(AppSettings s)
        {
            try
            {
                // Task.Run moves the check off the UI thread's synchronization context, so
                // blocking on GetResult cannot deadlock on its own continuation.
                var res = System.Threading.Tasks.Task.Run(() => Account.Check(s)).GetAwaiter().GetResult();
                // Any exception, a null result or an inactive account falls through to the dialog.
                if (res != null && res.Active) return true;
            }
            catch { }
            // The result is true only when an action closed the form with OK. Closing the window
            // any other way returns false.
            using (var f = new LoginForm(s)) return f.ShowDialog() == DialogResult.OK;
        }

        private TextBox Box(int y)
        {
            var b = new TextBox { Location = new Point(30, y), Width = 360, BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            b.Font = new Font("Segoe UI", 11); Controls.Add(b); return b;
        }

        private Button Btn(string text, int x, int y, int w, bool primary, EventHandler click)
        {
            var b = Theme.Button(text, click, primary, primary ? Theme.Violet : null);
            b.AutoSize = false; b.Location = new Point(x, y); b.Size = new Size(w, 36); Controls.Add(b);
            return b;
        }

        /// <summary>Login-Schritt: Eingabe-Modus oder Warte-Modus.</summary>
        private void Mode(bool waiting)
        {
            // Mode always hides the code, redeem and purchase controls. Only Show brings them
            // back.
            _name.Enabled = _pw.Enabled = !waiting;
            _login.Visible = _register.Visible = !waiting;
            _retry.Visible = _logout.Visible = waiting;
            _code.Visible = _redeem.Visible = _buy.Visible = false;
            _msg.ForeColor = Theme.Dim;
            // In waiting mode the text is cleared here, and the caller then fills it through Show
            // or its own message.
            _msg.Text = waiting ? ""
                : "Neu hier? Konto erstellen. Danach schaltet Telrolia es frei.";
        }

        private void Busy(bool on)
        {
            // All buttons are locked during a request, so a second click, or Enter in the password
            // or code box, cannot start a parallel one.
            foreach (var b in new[] { _login, _register, _retry, _logout, _buy, _redeem }) b.Enabled = !on;
            // The list includes hidden buttons, so Enter handlers that check Enabled are also
            // blocked.
            UseWaitCursor = on;
        }

        private async void Go(bool register)
        {
            Busy(true);
            try
            {
                var res = await Account.Login(_s, _name.Text.Trim(), _pw.Text, register);
                // The password is cleared only after the server answers. After an exception it
                // stays, so the user can retry.
                _pw.Text = "";
                if (res.Active) { DialogResult = DialogResult.OK; Close(); return; }
                // The register flag tells Show to begin its message by confirming the new account.
                Mode(true); Show(res.User, register);
            }
            catch (Exception ex) { _msg.ForeColor = Theme.Bad; _msg.Text = ErrText(ex); }
            finally { Busy(false); }
        }

        private async void Retry()
        {
            Busy(true);
            try
            {
                var res = await Account.Check(_s);
                // A null result means there is no usable session, so the form goes back to input
                // mode and the user must sign in again.
                if (res == null) { Mode(false); _msg.Text = "Bitte neu anmelden."; }
                else if (res.Active) { DialogResult = DialogResult.OK; Close(); }
                else Show(res.User, false);
            }
            catch (Exception ex) { _msg.ForeColor = Theme.Bad; _msg.Text = ErrText(ex); }
            finally { Busy(false); }
        }

        /// <summary>Stellt klar was man noch braucht.</summary>
        private void Show(AccountUser u, bool fresh)
        {
            // Blocked and expired statuses show in the error colour, and every other status in the
            // warning colour.
            _msg.ForeColor = u?.Status == "blocked" || u?.Status == "expired" ? Theme.Bad : Theme.Warn;
            string st = u?.Status;
            // A null user or a missing SubAllowed hides the purchase path, and a blocked account
            // never gets it.
            bool canBuy = st != "blocked" && u != null && u.SubAllowed;
            _code.Visible = _redeem.Visible = _buy.Visible = canBuy;
            // Blocked gets its own message. Without purchase rights, the text is expired or
            // waiting for approval. With purchase rights, it is an expired subscription or an
            // invitation to buy.
            _msg.Text = st == "blocked" ? "Dein Konto ist gesperrt."
                : !canBuy ? st == "expired"
                    ? "Deine Freischaltung ist abgelaufen. Melde dich bei Telrolia."
                    : (fresh ? "Konto „" + u?.Name + "“ erstellt.\n" : "")
                      + "Wartet auf Freischaltung durch Telrolia.\nSobald er dich freischaltet: „Erneut prüfen“."
                : st == "expired"
                    ? "Dein Abo ist abgelaufen.\nAbo kaufen oder einen neuen Code einlösen."
                    : (fresh ? "Konto „" + u?.Name + "“ erstellt.\n" : "")
                      + "Telrolia hat dich für das Abo freigegeben.\nAbo kaufen – danach bist du automatisch freigeschaltet.";
        }

        /// <summary>Oeffnet die Bezahlseite im Browser.</summary>
        private async void Buy()
        {
            Busy(true);
            try
            {
                string url = await Account.CheckoutUrl(_s);
                // UseShellExecute lets the shell open the URL in the default browser rather than
                // trying to run it as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                _msg.ForeColor = Theme.Warn;
                _msg.Text = "Die Bezahlseite ist im Browser offen.\nNach der Zahlung wird dein Konto automatisch freigeschaltet:\nhier auf „Erneut prüfen“ klicken.";
            }
            catch (Exception ex) { _msg.ForeColor = Theme.Bad; _msg.Text = ErrText(ex); }
            finally { Busy(false); }
        }

        /// <summary>Code aus der E-Mail einloesen.</summary>
        private async void Redeem()
        {
            // An empty code is rejected before Busy, so no request is sent.
            if (_code.Text.Trim().Length == 0)
            { _msg.ForeColor = Theme.Warn; _msg.Text = "Bitte den Code aus der E-Mail eintragen (PP-XXXX-XXXX-XXXX)."; return; }
            Busy(true);
            try
            {
                var res = await Account.Redeem(_s, _code.Text);
                if (res != null && res.Active) { DialogResult = DialogResult.OK; Close(); return; }
                // A null result leaves the form as it is; only the buttons are unlocked again.
                if (res != null) Show(res.User, false);
            }
            catch (Exception ex) { _msg.ForeColor = Theme.Bad; _msg.Text = ErrText(ex); }
            finally { Busy(false); }
        }

        private static string ErrText(Exception ex)
        {
            // AccountException messages are shown as they are. Any other exception is reported as
            // a connection problem, with its message added.
            return ex is AccountException ae ? ae.Message
                : "Keine Verbindung zum Server – bist du online?\n" + ex.Message;
        }

        private readonly AppSettings _s;
        private readonly TextBox _name, _pw;
        private readonly Label _msg;
        private readonly Button _login, _register, _retry, _logout, _buy, _redeem;
        /// <summary>
        /// Unlike the other controls, _code is not readonly, though only the constructor assigns
        /// it.
        /// </summary>
        private TextBox _code;
    }
}
