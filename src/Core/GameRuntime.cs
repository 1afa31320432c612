namespace ModMenuManager.Core;

/// <summary>
/// Erkanntes Runtime des Spiels (Mono vs. IL2CPP).
/// </summary>
public enum GameRuntime
{
    /// <summary>
    /// Mono is 0, so an unset GameRuntime reads as Mono, not Unbekannt.
    /// </summary>
    Mono,
    Il2Cpp,
    Unbekannt
}
