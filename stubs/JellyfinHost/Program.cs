// Stand-in for the Jellyfin server: does Jellyfin's part for the plug-in and no more (settings,
// DI, a library from a JSON file, ffmpeg as the encoder) and runs its jobs from the command line.
using System.Text.Json;
using System.Xml.Serialization;
using Jellyfin.Data.Enums;
using Jellyfin.Plugin.Ralvalix;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NSubstitute;
using Ralvalix.Plugins.Core;

namespace JellyfinHost;

public record LibraryEntry(string Type, string Name, string Path, string? Library, Dictionary<string, string>? ProviderIds, int? Season, int? Episode, LibraryEntry? Series, string? Audio, string[]? Subtitles);

public static class Host
{
    public static async Task Main(string[] args)
    {
        using var services = Start(args[0]);
        var provider = services.GetRequiredService<ISubtitleProvider>();
        if (args[1] == "search")
        {
            foreach (var r in await provider.Search(SearchRequest(Find(services, args[2]), args[3]), default))
            {
                Console.WriteLine($"{r.Id}\t{r.ThreeLetterISOLanguageName}\t{r.Name}\t{r.Author}{(r.IsHashMatch == true ? "\thash match" : "")}");
            }
        }
        else if (args[1] == "download")
        {
            var subtitle = await provider.GetSubtitles(args[2], default);
            Console.WriteLine($"language {subtitle.Language}, format {subtitle.Format}\n{new StreamReader(subtitle.Stream).ReadToEnd()}");
        }
        else
        {
            var progress = Substitute.For<IProgress<double>>();
            progress.WhenForAnyArgs(p => p.Report(0)).Do(c => Console.WriteLine($"progress {c.Arg<double>():0}%"));
            await ActivatorUtilities.CreateInstance<TranscribeTask>(services).ExecuteAsync(progress, default);
        }
    }

    public static Video Find(IServiceProvider services, string name) =>
        services.GetRequiredService<ILibraryManager>().GetItemList(new()).OfType<Video>().First(v => v.Name == name);

    /// <summary>What Jellyfin asks a subtitle provider for an item.</summary>
    public static SubtitleSearchRequest SearchRequest(Video item, string language) => new()
    {
        ContentType = item is Episode ? VideoContentType.Episode : VideoContentType.Movie,
        Language = language,
        TwoLetterISOLanguageName = ((string?)null).ToApi(language),
        MediaPath = item.Path,
        Name = item.Name,
        ParentIndexNumber = item.ParentIndexNumber,
        IndexNumber = item.IndexNumber,
        ProviderIds = item.ProviderIds,
    };

    public static ServiceProvider Start(string libraryFile)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(libraryFile))!;
        var paths = Substitute.For<IApplicationPaths>();
        paths.PluginsPath.Returns(folder + "/jellyfin-data/plugins");
        paths.PluginConfigurationsPath.Returns(folder + "/jellyfin-data/plugins/configurations");
        var xml = Substitute.For<IXmlSerializer>();
        xml.DeserializeFromFile(default!, default!).ReturnsForAnyArgs(c => new XmlSerializer(c.Arg<Type>()).Deserialize(File.OpenRead(c.Arg<string>()))!);
        xml.WhenForAnyArgs(x => x.SerializeToFile(default!, default!)).Do(c =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(c.Arg<string>())!);
            using var file = File.Create(c.Arg<string>());
            new XmlSerializer(c.Arg<object>().GetType()).Serialize(file, c.Arg<object>());
        });
        _ = new Plugin(paths, xml);

        var entries = new Dictionary<BaseItem, LibraryEntry>();
        foreach (var e in JsonSerializer.Deserialize<LibraryEntry[]>(File.ReadAllText(libraryFile), JsonSerializerOptions.Web)!)
        {
            BaseItem item = e.Type == nameof(Episode) && e.Series is { } s
                ? new Episode { SeriesId = Add(new Series { Name = s.Name, ProviderIds = s.ProviderIds ?? [] }, s), SeriesName = s.Name, ParentIndexNumber = e.Season, IndexNumber = e.Episode }
                : new Movie();
            (item.Name, item.Path, item.ProviderIds) = (e.Name, Path.Combine(folder, e.Path), e.ProviderIds ?? []);
            Add(item, e);
        }

        Guid Add(BaseItem item, LibraryEntry entry)
        {
            item.Id = Guid.NewGuid();
            entries[item] = entry;
            return item.Id;
        }

        var library = Substitute.For<ILibraryManager>();
        library.GetItemList(Arg.Any<InternalItemsQuery>()).Returns(c =>
        {
            var q = c.Arg<InternalItemsQuery>();
            return entries.Where(p => p.Key is Video
                && (q.IncludeItemTypes is not { Length: > 0 } types || types.Contains(p.Key.GetBaseItemKind()))
                && !(p.Value.Subtitles ?? []).Contains(q.HasNoSubtitleTrackWithLanguage)).Select(p => p.Key).ToList();
        });
        library.FindByPath(Arg.Any<string>(), Arg.Any<bool?>()).Returns(c => entries.Keys.FirstOrDefault(i => i.Path == c.Arg<string>()));
        library.GetItemById(Arg.Any<Guid>()).Returns(c => entries.Keys.FirstOrDefault(i => i.Id == c.Arg<Guid>()));
        library.GetCollectionFolders(Arg.Any<BaseItem>()).Returns(c => [new Folder { Name = entries[c.Arg<BaseItem>()].Library ?? "" }]);
        var mediaSources = Substitute.For<IMediaSourceManager>();
        mediaSources.GetMediaStreams(Arg.Any<Guid>()).Returns(c => [new MediaStream { Type = MediaStreamType.Audio, Language = entries[library.GetItemById(c.Arg<Guid>())!].Audio }]);
        var encoder = Substitute.For<IMediaEncoder>();
        encoder.EncoderPath.Returns("ffmpeg");
        BaseItem.LibraryManager = library;
        BaseItem.ProviderManager = Substitute.For<IProviderManager>();
        BaseItem.ProviderManager.RefreshSingleItem(Arg.Any<BaseItem>(), Arg.Any<MetadataRefreshOptions>(), Arg.Any<CancellationToken>())
            .Returns(c => Console.Out.WriteLineAsync("refreshed " + c.Arg<BaseItem>().Path).ContinueWith(_ => ItemUpdateType.None));

        var services = new ServiceCollection()
            .AddLogging(b => b.AddSimpleConsole(o => o.SingleLine = true))
            .AddSingleton(library)
            .AddSingleton(mediaSources)
            .AddSingleton(encoder)
            .AddSingleton(Substitute.For<IFileSystem>());
        new PluginServiceRegistrator().RegisterServices(services, Substitute.For<IServerApplicationHost>());
        return services.BuildServiceProvider();
    }
}
