using Microsoft.Win32;

namespace ModMenuManager.Core
{
    /// <summary>Findet Steam und die darüber installierten Spiele.</summary>
    public static class SteamLocator
    {
        /// <summary>Steam-Ordner laut Registry (HKCU\Software\Valve\Steam, SteamPath); null ohne Steam.</summary>
        public static string FindSteamPath()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    var path = key?.GetValue("SteamPath") as string;
                    return string.IsNullOrWhiteSpace(path) ? null : path;
                }
            }
            catch { return null; }
        }
    }
}
