using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvalix.Plugins.Core;

/// <summary>A search row; its <see cref="Id"/> carries all that a download needs.</summary>
public sealed record RalvalixResult(string Id, string Name, string Format, string ThreeLetter, string Source, int? DownloadCount, bool HashMatch, bool HearingImpaired, double? Rating);

public sealed record RalvalixDownload(byte[] Content, string Format, string? Language, bool HearingImpaired, string? Note);

public sealed class RalvalixService(
    RalvalixClient client,
    Func<RalvalixOptions> options,
    Func<string, int?, CancellationToken, Task<byte[]>> extractAudio,
    Func<string, CancellationToken, Task<IReadOnlyList<string?>>> probeAudioLanguages)
{
    public static string SidecarPath(string video, string lang) =>
        Path.Combine(Path.GetDirectoryName(video) ?? "", Path.GetFileNameWithoutExtension(video) + "." + lang + ".ralvalix-ai.srt");

    public async Task<IReadOnlyList<RalvalixResult>> SearchAsync(RalvalixRequest request, CancellationToken ct)
    {
        var o = request.IsAutomated ? RalvalixOptions.None : options();
        var rows = await client.SendAsync<List<Row>>(
            "search" + Query([
                ("imdb", request.ImdbId), ("tmdb", request.TmdbId), ("anime", request.AnimeId),
                ("season", request.IsEpisode ? request.Season : null), ("episode", request.IsEpisode ? request.Episode : null),
                ("lang", request.TwoLetter.ToApi(request.ThreeLetter)), ("file", request.SendFileHints ? Path.GetFileName(request.MediaPath) : null),
                ("dual", o.DualLanguage), ("ai", o.AiTranslate ? true : null), ("fix", o.OfferFix ? true : null),
                ("synced", o.OfferSynced && !string.IsNullOrEmpty(request.MediaPath) ? true : null)]),
            null,
            ct).ConfigureAwait(false);
        return rows.Where(r => r.HashMatch || !request.PerfectOnly).Select(r =>
        {
            var mode = r.Kind switch { RalvalixRowKind.Synced => RalvalixIdMode.Sync, RalvalixRowKind.Fix => RalvalixIdMode.Fix, _ => RalvalixIdMode.Download };
            var id = Base64Url.EncodeToString(Encoding.UTF8.GetBytes($"{mode}\n{r.Link}\n{r.Lang}\n{request.MediaPath}"));
            return new RalvalixResult(id, r.Name, r.Format, r.Lang.ToThree(), r.Source ?? "", r.Downloads, r.HashMatch, r.HearingImpaired, r.Rating);
        }).ToList();
    }

    public async Task<RalvalixDownload> DownloadAsync(string id, CancellationToken ct)
    {
        var parts = Base64Url.IsValid(id) ? Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id)).Split('\n') : [];
        if (parts.Length != 4 || !Enum.TryParse<RalvalixIdMode>(parts[0], out var mode))
        {
            throw new RalvalixException(RalvalixErrorKind.BadLink, "Not a Ralvalix subtitle id");
        }

        byte[] audio = [];
        if (mode == RalvalixIdMode.Sync)
        {
            var languages = await probeAudioLanguages(parts[3], ct).ConfigureAwait(false);
            var track = languages.Select(l => ((string?)null).ToApi(l)).ToList().IndexOf(parts[2]);
            audio = await extractAudio(parts[3], track >= 0 ? track : null, ct).ConfigureAwait(false);
        }

        var o = options();
        var d = await client.SendAsync<Download>(
            "download" + Query([("mode", mode), ("link", parts[1]), ("plain", o.Plain), ("maxLines", o.MaxLines), ("minDuration", o.MinDuration), ("stripSdh", o.StripSdh), ("clean", o.Clean)]),
            audio,
            ct).ConfigureAwait(false);
        return new RalvalixDownload(Encoding.UTF8.GetBytes(d.Content), d.Format, d.Lang?.ToThree(), d.HearingImpaired, d.Note);
    }

    /// <summary>A failure of the video itself marks it failed and the run goes on; any other error
    /// stops the run with the video left pending, so a later run retries it.</summary>
    public async Task RunTranscribeAsync(
        IEnumerable<RalvalixTranscribeCandidate> candidates,
        int max,
        RalvalixTranscribeLedger ledger,
        Func<RalvalixTranscribeCandidate, string, CancellationToken, Task> onWritten,
        Action<string> log,
        CancellationToken ct)
    {
        foreach (var candidate in candidates.Take(max))
        {
            ledger.Set(candidate.Path, $"pending:{DateTime.UtcNow:O}");
            try
            {
                var audio = await extractAudio(candidate.Path, null, ct).ConfigureAwait(false);
                var files = await client.SendAsync<List<TranscribedFile>>(
                    "transcribe" + Query([("langs", string.Join(',', candidate.Languages)), ("audioLang", candidate.AudioLanguage), ("name", candidate.Name)]),
                    audio,
                    ct).ConfigureAwait(false);
                var written = new List<string>();
                foreach (var file in files)
                {
                    written.Add(SidecarPath(candidate.Path, file.Lang));
                    await File.WriteAllTextAsync(written[^1], file.Content, ct).ConfigureAwait(false);
                }

                ledger.Set(candidate.Path, $"done:{DateTime.UtcNow:O}");
                log($"Ralvalix wrote {string.Join(", ", written)}");
                if (written.Count > 0)
                {
                    await onWritten(candidate, written[0], ct).ConfigureAwait(false);
                }
            }
            catch (RalvalixException ex) when (ex.Kind == RalvalixErrorKind.Other)
            {
                ledger.Set(candidate.Path, "failed:" + ex.Message);
                log($"Ralvalix could not transcribe {candidate.Name}: {ex.Message}");
            }
            catch (RalvalixException ex)
            {
                log($"Ralvalix transcribe stopped ({ex.Kind}): {ex.Message}");
                return;
            }
        }
    }

    private static string Query(IEnumerable<(string Key, object? Value)> query) => "?" + string.Join('&', query
        .Select(p => (p.Key, Value: Convert.ToString(p.Value, CultureInfo.InvariantCulture)))
        .Where(p => !string.IsNullOrEmpty(p.Value))
        .Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value!)));

    private sealed record Row(string Link, RalvalixRowKind Kind, string Name, string Format, string Lang, string? Source, int? Downloads, bool HashMatch, bool HearingImpaired, double? Rating);

    private sealed record Download(string Content, string Format, string? Lang, bool HearingImpaired, string? Note);

    private sealed record TranscribedFile(string Lang, string Content);
}
