// Stand-in for Harmony's 0Harmony.dll: the patch attribute and Harmony.PatchAll, as CodeBuilder's
// generated plugin uses them. There is no game runtime here, so PatchAll patches nothing.
using System;
using System.Reflection;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class HarmonyPatch : Attribute
    {
        public HarmonyPatch() { }
        public HarmonyPatch(Type declaringType, string methodName) { }
    }

    public class Harmony
    {
        public string Id { get; }
        public Harmony(string id) { Id = id; }
        public void PatchAll(Assembly assembly) { }
    }
}
