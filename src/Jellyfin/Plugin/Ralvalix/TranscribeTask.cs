/*
 * Runs as a scheduled task that finds local movies and episodes missing subtitles in the
 * configured languages and hands them to RalvalixService for transcription. For each language it
 * queries the library, skips videos that already have a sidecar, are missing on disk or sit
 * outside the chosen libraries, and merges the rest into one candidate per path. Those candidates
 * are filtered through an on-disk ledger and capped. The byPath dictionary built during the scan
 * is used again in the completion callback to map each finished candidate back to its Video. Each
 * finished file reports progress and triggers a metadata refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data.Enums;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging;
using Ralvalix.Plugins.Core;

namespace Jellyfin.Plugin.Ralvalix;

/// <summary>
/// Ralvalix Transcribe as a plugin task: walk the selected libraries, find
/// videos without a subtitle in the configured languages, let Ralvalix write the
/// subtitle, then ask Jellyfin to pick the new sidecar up.
/// </summary>
public class TranscribeTask : IScheduledTask
{
    private readonly ILibraryManager _library;
    private readonly IMediaSourceManager _mediaSources;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<TranscribeTask> _logger;
    private readonly RalvalixService _service;

    public TranscribeTask(
        ILibraryManager library,
        IMediaSourceManager mediaSources,
        IMediaEncoder mediaEncoder,
        IFileSystem fileSystem,
        ILogger<TranscribeTask> logger)
    {
        _library = library;
        _mediaSources = mediaSources;
        _fileSystem = fileSystem;
        _logger = logger;
        // The encoder is only passed to the shared service factory and is not kept.
        _service = RalvalixSubtitleProvider.CreateService(mediaEncoder);
    }

    public string Name => "Ralvalix: generate missing subtitles with AI";

    public string Key => "RalvalixTranscribe";

    public string Description =>
        "Ralvalix Transcribe (Pro key) writes name.lang.ralvalix-ai.srt next to videos that have no "
        + "subtitle in the languages set in the Ralvalix Subs settings. 1,100 requests per started "
        + "minute of audio. Does nothing until switched on there.";

    public string Category => "Ralvalix Subs";

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() =>
    [
        new TaskTriggerInfo { Type = TaskTriggerInfoType.IntervalTrigger, IntervalTicks = TimeSpan.FromHours(24).Ticks },
    ];

    /// <summary>
    /// Settings are read at the start of every run.
    /// </summary>
    public async Task ExecuteAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        var config = Plugin.Instance?.Configuration;
        if (config is null || !config.TranscribeEnabled)
        {
            _logger.LogInformation("Ralvalix: generating subtitles is off in the plugin settings");
            return;
        }

        // Split trims, lowercases and splits on comma, semicolon or space, and anything not two
        // letters is dropped. For example, "EN, fra;de" gives en and de.
        var languages = Split(config.TranscribeLanguages).Where(l => l.Length == 2).ToList();
        // Names match case-insensitively. An empty set means no library filter at all.
        var libraries = new HashSet<string>(
            (config.TranscribeLibraries ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        // Keeps the cap between 1 and 500. For example, 0 becomes 1 and 1000 becomes 500.
        var max = Math.Clamp(config.TranscribeMaxItems, 1, 500);
        // One candidate per video collects every missing language.
        var byPath = new Dictionary<string, (Video Video, RalvalixTranscribeCandidate Candidate)>(StringComparer.Ordinal);
        foreach (var lang in languages)
        {
            foreach (var video in _library.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = [BaseItemKind.Movie, BaseItemKind.Episode],
                IsVirtualItem = false,
                Recursive = true,
                HasNoSubtitleTrackWithLanguage = lang.ToThree(),
            }).OfType<Video>())
            {
                // A sidecar already on disk counts as done, even if Jellyfin has not yet indexed
                // it as a track.
                if (string.IsNullOrEmpty(video.Path)
                    || File.Exists(RalvalixService.SidecarPath(video.Path, lang)))
                {
                    continue;
                }

                // The file-existence and library checks run only the first time a path is seen.
                // Later languages for the same video only add to its language list.
                if (!byPath.TryGetValue(video.Path, out var entry))
                {
                    if (!File.Exists(video.Path))
                    {
                        continue;
                    }

                    if (libraries.Count > 0)
                    {
                        if (!_library.GetCollectionFolders(video).Any(f => libraries.Contains(f.Name)))
                        {
                            continue;
                        }
                    }

                    entry = (video, new RalvalixTranscribeCandidate { Path = video.Path, Name = video.Name });
                    byPath[video.Path] = entry;
                }

                entry.Candidate.Languages.Add(lang);
            }
        }

        // The null-forgiving operator holds because config was read from Instance above.
        var ledger = new RalvalixTranscribeLedger(Path.Combine(Plugin.Instance!.DataFolderPath, "transcribe-ledger.txt"));
        var work = byPath.Values
            .Where(e =>
            {
                var state = ledger.Get(e.Candidate.Path);
                // Keeps only paths the ledger has never recorded or has marked "pending:". Any
                // other recorded state skips the video. The cap is applied after this filter.
                return state is null || state.StartsWith("pending:", StringComparison.Ordinal);
            })
            .Take(max)
            .ToList();
        foreach (var (video, candidate) in work)
        {
            // Takes the language of the video's first audio stream, passed through ToApi.
            candidate.AudioLanguage = ((string?)null).ToApi(
                _mediaSources.GetMediaStreams(video.Id).FirstOrDefault(s => s.Type == MediaStreamType.Audio)?.Language);
        }

        var done = 0;
        await _service.RunTranscribeAsync(
            work.Select(e => e.Candidate),
            max,
            ledger,
            async (candidate, file, ct) =>
            {
                // Counts finished files. For example, 3 of 4 reports 75. Math.Max prevents
                // division by zero when the work list is empty.
                progress.Report(100d * ++done / Math.Max(1, work.Count));
                // Refreshes with a new DirectoryService so Jellyfin rescans the folder and picks
                // up the new sidecar.
                await byPath[candidate.Path].Video.RefreshMetadata(
                    new MetadataRefreshOptions(new DirectoryService(_fileSystem)), ct).ConfigureAwait(false);
            },
            message => _logger.LogInformation("{Message}", message),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null list is treated as empty.
    /// </summary>
    private static IEnumerable<string> Split(string list) =>
        (list ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim().ToLowerInvariant());
}
