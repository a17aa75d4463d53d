/*
 * Runs the subtitle provider, the transcription task and helper types end to end against the Stub
 * API host, which starts once per run. Each test gets a fresh temp folder holding a copy of
 * library.json and a new host from Host.Start. Tests get the provider through dependency injection
 * and switch features by setting the shared Plugin.Instance configuration before calling the
 * Search, Text and Transcribe helpers. The Stub address travels through the process-wide
 * RALVALIX_API_URL variable, so the assembly attribute turns off parallel tests.
 */
using System.Diagnostics;
using System.Net;
using JellyfinHost;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Providers;
using Microsoft.Extensions.DependencyInjection;
using NSubstitute;
using Ralvalix.Plugins.Core;
using RalvalixServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jellyfin.Plugin.Ralvalix.Tests;

public sealed class PluginTests
{
    /// <summary>
    /// Movie is the library title searched for; Night is used as the file name for generated media.
    /// </summary>
    private const string Movie = "Night Train", Night = "Night.Train.1999.1080p.BluRay";
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own directory for the
    /// library copy and for generated media.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly ServiceProvider _services;

    /// <summary>
    /// Runs once, before the first test instance is built, so the API address is set before any
    /// host or provider reads it.
    /// </summary>
    static PluginTests()
    {
        // Port 0 lets the OS choose a free port, and api.Urls.First() reads back the address that
        // was actually bound.
        var api = Stub.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        api.StartAsync().Wait();
        Environment.SetEnvironmentVariable("RALVALIX_API_URL", api.Urls.First());
    }

    public PluginTests()
    {
        // The host is rooted in the per-test folder, so every test starts from the same library
        // file.
        File.Copy("library.json", _dir + "/library.json");
        _services = Host.Start(_dir + "/library.json");
    }

    /// <summary>
    /// Tests change provider features by setting properties here before a search or download.
    /// </summary>
    private static PluginConfiguration Config => Plugin.Instance!.Configuration;

    private ISubtitleProvider Provider => _services.GetRequiredService<ISubtitleProvider>();

    /// <summary>
    /// Each access opens the ledger file in the plugin data folder; entries read as "status:…", and
    /// tests split on ':' to get the status.
    /// </summary>
    private RalvalixTranscribeLedger Ledger => new(Plugin.Instance!.DataFolderPath + "/transcribe-ledger.txt");

    [Fact]
    public async Task MovieSearchFindsTheRowByIdWithItsHashMatch()
    {
        // Exactly one English row comes back, and it is a hash match.
        var row = Assert.Single(await Search(Movie));
        Assert.Equal(("eng", "Ralvalix (community)", true), (row.ThreeLetterISOLanguageName, row.Author, row.IsHashMatch));
        // With file hints off, a request that demands a perfect match returns nothing, which ties
        // the earlier hash match to the hints.
        Config.SendFileHints = false;
        Assert.Empty(await Search(Movie, "eng", r => r.IsPerfectMatch = true));
    }

    /// <summary>
    /// Each episode name resolves through its series ids to one row whose Name is the expected
    /// release.
    /// </summary>
    [Theory]
    [InlineData("Harbor Lights S01E02", "Harbor.Lights.S01E02.720p")]
    [InlineData("Moon Blade 01", "Moon.Blade.01")]
    public async Task EpisodeSearchUsesTheSeriesIds(string name, string release) => Assert.Equal(release, Assert.Single(await Search(name)).Name);

    [Fact]
    public async Task NoIdOrAFailingSearchGivesNoResults()
    {
        // Clearing ProviderIds leaves the request with no id, which gives no rows.
        Assert.Empty(await Search(Movie, "eng", r => r.ProviderIds = []));
        var url = Environment.GetEnvironmentVariable("RALVALIX_API_URL");
        // Port 9 on loopback receives the search; the variable is restored as soon as the provider
        // exists, so other tests still reach the Stub.
        Environment.SetEnvironmentVariable("RALVALIX_API_URL", "http://127.0.0.1:9/");
        var down = ActivatorUtilities.CreateInstance<RalvalixSubtitleProvider>(_services);
        Environment.SetEnvironmentVariable("RALVALIX_API_URL", url);
        // The failed connection surfaces as an empty result, not an exception.
        Assert.Empty(await down.Search(Host.SearchRequest(Host.Find(_services, Movie), "eng"), default));
    }

    [Fact]
    public async Task DownloadAppliesTheTextSettings()
    {
        (Config.Plain, Config.StripSdh, Config.MaskProfanity, Config.MaxLines, Config.MinDuration) = (true, true, true, 1, 2);
        // The settings above make this download Plain, SDH-stripped, masked, one line per cue,
        // with a minimum cue duration of 2.
        var subtitle = await Provider.GetSubtitles((await Search(Movie))[0].Id, default);
        Assert.Equal(("eng", "srt", false), (subtitle.Language, subtitle.Format, subtitle.IsHearingImpaired));
        // Profanity appears as asterisks, and the stripped subtitle is not flagged as hearing
        // impaired.
        Assert.Equal(
            "1\n00:00:02,000 --> 00:00:04,500\nThe last train leaves at midnight.\n\n2\n00:00:04,000 --> 00:00:06,000\n****, we are late!\n\n3\n00:00:06,000 --> 00:00:09,000\nThen we walk.\n\n",
            new StreamReader(subtitle.Stream).ReadToEnd());
    }

    [Fact]
    public async Task DualSyncedFixAndAiRowsAreOfferedAndDownload()
    {
        Media(Night);
        // The Stub host keeps a number per key; the transcribe test shows it falling from 2000 to
        // 900.
        Stub.ProKeys["pro-offers"] = 0;
        (Config.ApiKey, Config.DualLanguage, Config.OfferSynced, Config.OfferFix, Config.AiTranslate) = ("pro-offers", "fr", true, true, true);
        var rows = await Search(Movie);
        // Rows after the first are the extra variants, checked by index, so the order they are
        // appended in matters.
        Assert.Contains("[TRAIN WHISTLE]\nLe dernier train part à minuit.\n", await Text(rows[1].Id));
        Assert.StartsWith("1\n00:00:01,000 --> 00:00:03,500\n", await Text(rows[2].Id));
        Assert.StartsWith("1\n00:00:02,000 --> 00:00:04,000\n", await Text(rows[3].Id));
        // A German request still yields a downloadable row labelled "ger".
        Assert.Equal("ger", (await Provider.GetSubtitles((await Search(Movie, "ger"))[0].Id, default)).Language);
    }

    [Fact]
    public async Task FailedDownloadThrowsWithTheServersMessage()
    {
        Config.OfferFix = true;
        var fix = (await Search(Movie))[1].Id;
        // Without an API key, the download raises InvalidOperationException carrying the server's
        // message.
        Assert.Equal("This needs a Ralvalix API key", (await Assert.ThrowsAsync<InvalidOperationException>(() => Text(fix))).Message);
    }

    [Fact]
    public async Task TranscribeWritesTheSidecarAndRefreshes()
    {
        var video = Media(Night);
        Stub.ProKeys["pro-transcribe"] = 2000;
        (Config.ApiKey, Config.TranscribeEnabled) = ("pro-transcribe", true);
        var progress = Substitute.For<IProgress<double>>();
        await Transcribe(progress);
        Assert.Contains("minute 1 (en)", File.ReadAllText(RalvalixService.SidecarPath(video, "en")));
        Assert.StartsWith("done:", Ledger.Get(video));
        Assert.Equal(900, Stub.ProKeys["pro-transcribe"]);
        // The task reports 100 when it finishes; BaseItem.ProviderManager has to be an NSubstitute
        // substitute for the refresh check below.
        progress.Received().Report(100);
        await BaseItem.ProviderManager.ReceivedWithAnyArgs().RefreshSingleItem(default!, default!, default);
    }

    [Fact]
    public async Task TranscribeOffDoesNothingAndABrokenVideoFailsAndARefusalStopsTheRunPending()
    {
        var (broken, refused, later) = (Media(Night), Media("Harbor.Lights.S01E02"), Media("Moon.Blade.01"));
        File.WriteAllText(broken, "not a video");
        Config.ApiKey = "no-pro";
        // TranscribeEnabled is still off, so nothing reaches the ledger.
        await Transcribe();
        Assert.Null(Ledger.Get(broken));
        Config.TranscribeEnabled = true;
        await Transcribe();
        // A broken file is marked failed. After the refusal for the unregistered key the run
        // stops, leaving the refused item pending and the later one with no entry.
        Assert.Equal(("failed", "pending", null), (Ledger.Get(broken)?.Split(':')[0], Ledger.Get(refused)?.Split(':')[0], Ledger.Get(later)));
    }

    [Fact]
    public void LanguageCodes()
    {
        // Two-letter codes map to three-letter ones, and unknown codes pass through unchanged.
        Assert.Equal(["fre", "eng", "qq"], new[] { "fr", "en", "qq" }.Select(l => l.ToThree()));
        // A two-letter code is lower-cased; otherwise "fre" and "fra" both map to "fr", and an
        // unknown code gives null.
        Assert.Equal(["en", "fr", "fr", null], new[] { ("EN", null), (null, "FRE"), (null, "fra"), ((string?)null, "qqq") }.Select(l => l.Item1.ToApi(l.Item2)));
    }

    [Fact]
    public void AnimeIdIsTheFirstOfAniDbAniListKitsu()
    {
        // Keys match regardless of case and blank values are skipped, so AniDB is passed over and
        // AniList wins over Kitsu.
        Assert.Equal("anilist:7", RalvalixRequest.AnimeFrom(new Dictionary<string, string> { ["kitsu"] = "9", ["AniDB"] = " ", ["ANILIST"] = "7" }));
        Assert.False(new RalvalixRequest { ImdbId = " " }.HasId);
        Assert.True(new RalvalixRequest { AnimeId = "kitsu:9" }.HasId);
    }

    [Theory]
    [InlineData(402, "{\"error\":\"OutOfCredit\"}", RalvalixErrorKind.OutOfCredit)]
    [InlineData(429, "", RalvalixErrorKind.RateLimited)]
    [InlineData(503, "<html>", RalvalixErrorKind.Unavailable)]
    [InlineData(404, "{}", RalvalixErrorKind.Other)]
    public async Task ErrorsMapToTheirKind(int status, string body, RalvalixErrorKind kind)
    {
        var http = new HttpClient(new Reply((HttpStatusCode)status, body));
        // Every request gets the same canned reply, so only the status and body drive the mapped
        // error kind.
        var service = new RalvalixService(new(http, () => null, "test", new("http://ralvalix.test/"), null, http), () => RalvalixOptions.None, null!, null!);
        Assert.Equal(kind, (await Assert.ThrowsAsync<RalvalixException>(() => service.SearchAsync(new() { ImdbId = "tt1" }, default))).Kind);
    }

    [Fact]
    public void ConfigPageIsEmbeddedWithEveryProperty()
    {
        var html = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream(Plugin.Instance!.GetPages().Single().EmbeddedResourcePath)!).ReadToEnd();
        // Every configuration property needs an element with a matching id on the embedded page.
        Assert.All(typeof(PluginConfiguration).GetProperties(), p => Assert.Contains($"id=\"{p.Name}\"", html));
    }

    private async Task<List<RemoteSubtitleInfo>> Search(string name, string language = "eng", Action<SubtitleSearchRequest>? change = null)
    {
        var request = Host.SearchRequest(Host.Find(_services, name), language);
        change?.Invoke(request);
        return (await Provider.Search(request, default)).ToList();
    }

    private async Task<string> Text(string id) => new StreamReader((await Provider.GetSubtitles(id, default)).Stream).ReadToEnd();

    /// <summary>
    /// A new TranscribeTask is built from the container on each call; when no progress is given, a
    /// default Progress is used.
    /// </summary>
    private Task Transcribe(IProgress<double>? progress = null) => ActivatorUtilities.CreateInstance<TranscribeTask>(_services).ExecuteAsync(progress ?? new Progress<double>(), default);

    // One second of silence, then a tone.
    private string Media(string name)
    {
        var path = $"{_dir}/media/{name}.mkv";
        Directory.CreateDirectory(_dir + "/media");
        // Needs ffmpeg on PATH. WaitForExit makes sure the three-second mono PCM file is finished
        // before it is used.
        Process.Start("ffmpeg", $"-v error -f lavfi -i anullsrc=r=16000:cl=mono:d=1 -f lavfi -i sine=d=2 -filter_complex concat=v=0:a=1 -c:a pcm_s16le -metadata:s:a language=eng {path}").WaitForExit();
        return path;
    }

    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Returns the same status and body whatever the request.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
