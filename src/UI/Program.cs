using System;
using System.Windows.Forms;
using ModMenuManager.Core;

namespace ModMenuManager.UI
{
    internal static class Program
    {
        /// <summary>Einstellungen laden, anmelden – erst mit aktivem Konto öffnet sich das Hauptfenster.</summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var settings = AppSettings.Load();
            if (!LoginForm.EnsureAccess(settings)) return;
            Application.Run(new MainForm(settings));
        }
    }
}
