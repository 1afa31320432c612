// Stand-in for the BepInEx loader's BepInEx.dll: the plugin attribute, the plugin base class and its
// logger, as CodeBuilder's generated plugin and its Analyze look-ups use them.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; } = new Logging.ManualLogSource();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to the console; there is no BepInEx log here.</summary>
    public sealed class ManualLogSource
    {
        public void LogInfo(object data) { Console.WriteLine("[Info] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error] " + data); }
    }
}
