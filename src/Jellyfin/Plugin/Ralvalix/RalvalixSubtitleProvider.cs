using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Providers;
using Microsoft.Extensions.Logging;
using Ralvalix.Plugins.Core;

namespace Jellyfin.Plugin.Ralvalix;

/// <summary>
/// Subtitle provider backed by the Ralvalix API.
/// </summary>
public class RalvalixSubtitleProvider : ISubtitleProvider
{
    // Searches and episode listings use a client with a short timeout; downloads use a
    // second client without one.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// With no timeout, a download ends only on completion, failure or cancellation.
    /// </summary>
    internal static readonly HttpClient LongHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly RalvalixService _service;
    private readonly ISeriesLookup _series;
    private readonly ILogger<RalvalixSubtitleProvider> _logger;
    private readonly Func<bool> _sendHints;

    /// <summary>
    /// Initializes a new instance of the <see cref="RalvalixSubtitleProvider"/> class.
    /// </summary>
    /// <param name="libraryManager">The library manager.</param>
    /// <param name="mediaEncoder">The media encoder.</param>
    /// <param name="logger">The logger.</param>
    public RalvalixSubtitleProvider(ILibraryManager libraryManager, IMediaEncoder mediaEncoder, ILogger<RalvalixSubtitleProvider> logger)
        : this(CreateService(mediaEncoder), new LibrarySeriesLookup(libraryManager), logger, () => Plugin.Instance?.Configuration.SendFileHints ?? true)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RalvalixSubtitleProvider"/> class.
    /// </summary>
    /// <param name="service">The ralvalix service.</param>
    /// <param name="series">The series lookup.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="sendHints">Whether hint information is sent to the server.</param>
    public RalvalixSubtitleProvider(RalvalixService service, ISeriesLookup series, ILogger<RalvalixSubtitleProvider> logger, Func<bool> sendHints)
    {
        _service = service;
        _series = series;
        _logger = logger;
        _sendHints = sendHints;
    }

    /// <summary>
    /// Key and options are read through delegates on every call, so configuration changes apply
    /// without rebuilding; with no plugin instance the options fall back to RalvalixOptions.None.
    /// </summary>
    internal static RalvalixService CreateService(IMediaEncoder mediaEncoder) => new(
        new RalvalixClient(Http, () => Plugin.Instance?.Configuration.ApiKey, Plugin.UserAgent, RalvalixClient.BaseFromEnvironment(), null, LongHttp),
        () => Plugin.Instance?.Configuration.ToOptions() ?? RalvalixOptions.None,
        (path, track, ct) => RalvalixAudio.ExtractAsync(mediaEncoder.EncoderPath, path, ct, track),
        (path, ct) => RalvalixAudio.ProbeAudioLanguagesAsync(mediaEncoder.EncoderPath, path, ct));

    /// <inheritdoc />
    public string Name => "Ralvalix Subs";

    /// <inheritdoc />
    public IEnumerable<VideoContentType> SupportedMediaTypes
    {
        get
        {
            return new[] { VideoContentType.Episode, VideoContentType.Movie };
        }
    }

    /// <inheritdoc />
    public async Task<IEnumerable<RemoteSubtitleInfo>> Search(SubtitleSearchRequest request, CancellationToken cancellationToken)
    {
        var ralvalix = BuildRequest(request);
        if (ralvalix is null)
        {
            return Array.Empty<RemoteSubtitleInfo>();
        }

        try
        {
            var results = await _service.SearchAsync(ralvalix, cancellationToken).ConfigureAwait(false);
            return results.Select(r => new RemoteSubtitleInfo
            {
                Id = r.Id,
                ProviderName = Name,
                Name = r.Name,
                Format = r.Format,
                ThreeLetterISOLanguageName = r.ThreeLetter,
                Author = r.Source.Length > 0 ? "Ralvalix (" + r.Source + ")" : "Ralvalix",
                DownloadCount = r.DownloadCount,
                IsHashMatch = r.HashMatch ? true : null,
                HearingImpaired = r.HearingImpaired,
                CommunityRating = r.Rating is { } rating ? (float)rating : null,
            }).ToList();
        }
        catch (RalvalixException ex)
        {
            // A failed search is logged at warning level and reported as no results rather than as
            // an error.
            _logger.LogWarning("Ralvalix search skipped: {Message}", ex.Message);
            return Array.Empty<RemoteSubtitleInfo>();
        }
    }

    /// <inheritdoc />
    public async Task<SubtitleResponse> GetSubtitles(string id, CancellationToken cancellationToken)
    {
        try
        {
            var download = await _service.DownloadAsync(id, cancellationToken).ConfigureAwait(false);
            if (download.Note is not null)
            {
                _logger.LogWarning("Ralvalix: {Note}", download.Note);
            }

            return new SubtitleResponse
            {
                Language = download.Language ?? "und",
                IsHearingImpaired = download.HearingImpaired,
                Format = download.Format,
                Stream = new MemoryStream(download.Content),
            };
        }
        catch (RalvalixException ex)
        {
            _logger.LogWarning("Ralvalix download failed: {Message}", ex.Message);
            // Search swallows Ralvalix errors, but a failed download is rethrown with the same
            // message and the original as inner exception.
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    private static string? Id(IDictionary<string, string>? ids, string key)
    {
        if (ids is null)
        {
            return null;
        }

        // A missing key yields the default pair, whose Value is null, so the lookup never throws;
        // keys match case-insensitively and blank values count as absent, so " tt123 " becomes
        // "tt123".
        var value = ids.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private RalvalixRequest? BuildRequest(SubtitleSearchRequest request)
    {
        var ralvalix = new RalvalixRequest
        {
            TwoLetter = request.TwoLetterISOLanguageName,
            ThreeLetter = request.Language,
            MediaPath = request.MediaPath,
            SendFileHints = _sendHints(),
            IsAutomated = request.IsAutomated,
            PerfectOnly = request.IsPerfectMatch,
        };

        if (request.ContentType == VideoContentType.Episode)
        {
            // The series holds the provider ids. Without this the provider would look an
            // episode up on the episode id alone, which is not how TMDB or IMDb do it.
            var (imdb, tmdb) = _series.SeriesIds(request.MediaPath);
            ralvalix.IsEpisode = true;
            ralvalix.ImdbId = imdb;
            ralvalix.TmdbId = tmdb;
            // The season number comes from the parent index and the episode number from the item's
            // own index.
            ralvalix.Season = request.ParentIndexNumber;
            ralvalix.Episode = request.IndexNumber;
            // The anime id is looked up only when the series has neither an IMDb nor a TMDB id.
            if (imdb is null && tmdb is null)
            {
                ralvalix.AnimeId = RalvalixRequest.AnimeFrom(_series.SeriesProviderIds(request.MediaPath));
            }
        }
        else
        {
            ralvalix.ImdbId = Id(request.ProviderIds, "Imdb");
            ralvalix.TmdbId = Id(request.ProviderIds, "Tmdb");
            ralvalix.AnimeId = RalvalixRequest.AnimeFrom(request.ProviderIds);
        }

        // With no id at all the service is never called, and Search returns an empty list.
        if (!ralvalix.HasId)
        {
            _logger.LogDebug("Ralvalix: no IMDb, TMDB or anime id for {Name}, nothing to search", request.Name);
            return null;
        }

        return ralvalix;
    }
}
