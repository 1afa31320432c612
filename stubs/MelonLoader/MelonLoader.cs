// Stand-in for the MelonLoader loader's MelonLoader.dll: the assembly attribute, the mod base classes
// and the logger, as CodeBuilder's generated mod and its Analyze look-ups use them.
using System;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfo : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfo(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
    }

    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; } = new MelonLogger.Instance();
        public virtual void OnInitializeMelon() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        /// <summary>Writes to the console; there is no MelonLoader log here.</summary>
        public sealed class Instance
        {
            public void Msg(string txt) { Console.WriteLine(txt); }
            public void Error(string txt) { Console.WriteLine("[Error] " + txt); }
        }
    }
}
