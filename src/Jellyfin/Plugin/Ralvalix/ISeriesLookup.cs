using System.Collections.Generic;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;

namespace Jellyfin.Plugin.Ralvalix;

/// <summary>
/// Resolves an episode's video to its series' IMDb / TMDb ids from cached
/// Jellyfin metadata, no remote call.
/// </summary>
public interface ISeriesLookup
{
    (string? Imdb, string? Tmdb) SeriesIds(string? mediaPath);

    /// <summary>Every provider id Jellyfin has cached for the episode's series.
    /// Null when the video is not an episode or the series carries none.</summary>
    IEnumerable<KeyValuePair<string, string>>? SeriesProviderIds(string? mediaPath) => null;
}

internal sealed class LibrarySeriesLookup : ISeriesLookup
{
    private readonly ILibraryManager _library;

    public LibrarySeriesLookup(ILibraryManager library)
    {
        _library = library;
    }

    /// <summary>
    /// An empty path, a non-episode, or an episode without a series all give (null, null).
    /// </summary>
    public (string? Imdb, string? Tmdb) SeriesIds(string? mediaPath)
    {
        if (string.IsNullOrEmpty(mediaPath))
        {
            return (null, null);
        }

        // The lookup reads only cached library metadata, with no remote call.
        var series = (_library.FindByPath(mediaPath, false) as Episode)?.Series;
        return (
            series?.GetProviderId(MetadataProvider.Imdb),
            series?.GetProviderId(MetadataProvider.Tmdb));
    }

    public IEnumerable<KeyValuePair<string, string>>? SeriesProviderIds(string? mediaPath)
    {
        if (string.IsNullOrEmpty(mediaPath))
        {
            return null;
        }

        // Returns the series' cached provider ids as they stand. Null when the item is not an
        // episode or has no series.
        return (_library.FindByPath(mediaPath, false) as Episode)?.Series?.ProviderIds;
    }
}
