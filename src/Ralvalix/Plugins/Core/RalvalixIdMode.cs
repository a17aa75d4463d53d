namespace Ralvalix.Plugins.Core;

/// <summary>
/// Which kind of id a download uses.
/// </summary>
public enum RalvalixIdMode
{
    /// <summary>A plain download id.</summary>
    Download,

    /// <summary>A sync id.</summary>
    Sync,

    /// <summary>A fix id.</summary>
    Fix,
}
