using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralvalix.Plugins.Core;

public sealed class RalvalixRequest
{
    public string? TwoLetter { get; set; }

    public string? ThreeLetter { get; set; }

    public string? MediaPath { get; set; }

    public bool SendFileHints { get; set; }

    public bool IsAutomated { get; set; }

    public bool PerfectOnly { get; set; }

    public bool IsEpisode { get; set; }

    public string? ImdbId { get; set; }

    public string? TmdbId { get; set; }

    public string? AnimeId { get; set; }

    public int? Season { get; set; }

    public int? Episode { get; set; }

    public bool HasId => new[] { ImdbId, TmdbId, AnimeId }.Any(id => !string.IsNullOrWhiteSpace(id));

    /// <summary>The first AniDB, AniList or Kitsu id, as "anidb:123".</summary>
    public static string? AnimeFrom(IEnumerable<KeyValuePair<string, string>>? providerIds) =>
        providerIds is null ? null : new[] { "AniDB", "AniList", "Kitsu" }
            .Select(key => (Key: key, Value: providerIds.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value))
            .Where(p => !string.IsNullOrWhiteSpace(p.Value))
            .Select(p => p.Key.ToLowerInvariant() + ":" + p.Value.Trim())
            .FirstOrDefault();
}
