namespace ModMenuManager.Core
{
    /// <summary>Katalog der bekannten Modmenüs.</summary>
    public static class Catalog
    {
        /// <summary>Assembly-Name einer .NET-DLL; null für jede andere Datei.</summary>
        public static string AssemblyName(string file)
        {
            try { return System.Reflection.AssemblyName.GetAssemblyName(file).Name; }
            catch { return null; }
        }
    }
}
