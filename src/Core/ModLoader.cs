namespace ModMenuManager.Core;

/// <summary>
/// Installierter Mod-Loader (BepInEx, MelonLoader, Plutonium, UE4SS).
/// </summary>
public enum ModLoader
{
    /// <summary>
    /// Values are implicit from 0; default(ModLoader) is BepInEx, and reordering renumbers them.
    /// </summary>
    BepInEx,
    MelonLoader,
    Plutonium,
    /// <summary>
    /// RE-UE4SS (Unreal Engine 4/5 Scripting System).
    /// </summary>
    UE4SS
}
