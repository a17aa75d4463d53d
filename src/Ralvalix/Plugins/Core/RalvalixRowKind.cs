namespace Ralvalix.Plugins.Core;

/// <summary>
/// What a row stands for.
/// </summary>
public enum RalvalixRowKind
{
    /// <summary>A plain subtitle track.</summary>
    Subtitle,

    /// <summary>Two languages in one file.</summary>
    Dual,

    /// <summary>A translation made with AI.</summary>
    Ai,

    /// <summary>A subtitle re-timed to the audio.</summary>
    Synced,

    /// <summary>A subtitle repaired to line up.</summary>
    Fix,
}
