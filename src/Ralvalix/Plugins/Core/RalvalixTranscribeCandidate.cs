using System.Collections.Generic;

namespace Ralvalix.Plugins.Core;

/// <summary>A video that lacks subtitles in <see cref="Languages"/> (two-letter codes).</summary>
public sealed class RalvalixTranscribeCandidate
{
    public string Path { get; set; } = "";

    public string Name { get; set; } = "";

    public List<string> Languages { get; } = new();

    public string? AudioLanguage { get; set; }
}
