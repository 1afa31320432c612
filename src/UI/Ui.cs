/*
 * Gives every dialog the same "Phantom Panel" caption. ShowError shows expected errors as plain
 * warning text and everything else as an error with type and stack trace. Open sends its own
 * launch failures to ShowError with no owner window.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    /// <summary>Rückfragen, Fehlermeldungen und Links.</summary>
    internal static class Ui
    {
        public static bool Ask(IWin32Window owner, string text)
        {
            return MessageBox.Show(owner, text, "Phantom Panel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>Meldungen für den Nutzer kommen pur, alles andere mit Art und Ort des Fehlers.</summary>
        public static void ShowError(IWin32Window owner, Exception ex)
        {
            // A single exception wrapped by a task is unwrapped, so a UserMessageException inside
            // it still counts as a user message. With two or more inner exceptions it stays an
            // AggregateException and shows as unexpected.
            if (ex is AggregateException ae && ae.InnerExceptions.Count == 1) ex = ae.InnerException;
            bool user = ex is UserMessageException || ex is ModExistsException || ex is AccountException;
            MessageBox.Show(owner, user ? ex.Message : "Unerwarteter Fehler: " + ex.Message + "\n\n" + ex.GetType().FullName + "\n" + ex.StackTrace,
                "Phantom Panel", MessageBoxButtons.OK, user ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
        }

        public static void Open(string url)
        {
            // Shell execution lets the system open the URL with its associated program instead of
            // treating it as an executable path.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { ShowError(null, ex); }
        }
    }
}
