// Stand-in for the Ralvalix API server: its protocol over the small catalog beside it. AI
// translation, syncing (to the first loud sample) and transcription are plain stand-ins.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ralvalix.Plugins.Core;
using static Ralvalix.Plugins.Core.RalvalixErrorKind;
using static Ralvalix.Plugins.Core.RalvalixRowKind;

namespace RalvalixServer;

public record Entry(string File, string? Imdb, string? Tmdb, string? Anime, int? Season, int? Episode, string Lang, string Release, string? Source, bool HearingImpaired, int Downloads, double? Rating, int Tier);

public class Cue
{
    public TimeSpan Start, End;
    public List<string> Lines = [];
}

public static class Stub
{
    /// <summary>Pro keys with their credit: none at start, only a test's own call adds one.</summary>
    public static readonly ConcurrentDictionary<string, int> ProKeys = new();

    private static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);
    private static readonly string Dir = Path.Combine(AppContext.BaseDirectory, "catalog");
    private static readonly Entry[] Catalog = JsonSerializer.Deserialize<Entry[]>(File.ReadAllText(Path.Combine(Dir, "index.json")), JsonSerializerOptions.Web)!;

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.Create(args);
        app.MapGet("/search", Search);
        app.MapPost("/download", Download);
        app.MapPost("/transcribe", Transcribe);
        return app;
    }

    private static IResult Search(HttpRequest r)
    {
        string? Q(string key) => r.Query[key].ToString() is { Length: > 0 } v ? v : null;
        var tier = Tier(r);
        var title = Catalog.Select((e, i) => (e, i)).Where(x => x.e.Tier <= tier
            && (Q("imdb") == x.e.Imdb && x.e.Imdb != null || Q("tmdb") == x.e.Tmdb && x.e.Tmdb != null || Q("anime") == x.e.Anime && x.e.Anime != null)
            && (Q("season") ?? $"{x.e.Season}") == $"{x.e.Season}" && (Q("episode") ?? $"{x.e.Episode}") == $"{x.e.Episode}").ToList();
        var (lang, dual) = (Q("lang"), Q("dual"));
        var matches = title.Where(x => (lang ?? x.e.Lang) == x.e.Lang).ToList();
        var rows = new List<object>();
        void Add((Entry E, int I) x, RalvalixRowKind kind, string linkLang) => rows.Add(new
        {
            link = Sign($"{x.I}.{kind}.{linkLang}.{DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeSeconds()}"), kind = $"{kind}", format = "srt",
            name = kind == Subtitle ? x.E.Release : $"{x.E.Release} ({kind} {linkLang})",
            lang = kind == Ai ? linkLang : x.E.Lang, x.E.Source, x.E.Downloads, x.E.HearingImpaired, x.E.Rating,
            hashMatch = string.Equals(Path.GetFileNameWithoutExtension(Q("file")), x.E.Release, StringComparison.OrdinalIgnoreCase),
        });
        foreach (var x in matches)
        {
            Add(x, Subtitle, x.e.Lang);
            if (dual != null && dual != x.e.Lang && title.Any(t => t.e.Lang == dual)) Add(x, Dual, dual);
            if (Q("synced") != null) Add(x, Synced, x.e.Lang);
            if (Q("fix") != null) Add(x, Fix, x.e.Lang);
        }

        if (Q("ai") != null && lang != null && matches.Count == 0) title.ForEach(x => Add(x, Ai, lang));
        return Results.Json(rows);
    }

    private static async Task<IResult> Download(HttpRequest r)
    {
        var link = r.Query["link"].ToString().Split('.');
        if (link.Length != 5 || Sign(string.Join('.', link[..4])) != r.Query["link"]) return Fail(400, BadLink, "This link was not issued by Ralvalix");
        if (long.Parse(link[3]) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return Fail(410, LinkExpired, "This link has expired: search again");
        var (e, kind, lang) = (Catalog[int.Parse(link[0])], Enum.Parse<RalvalixRowKind>(link[1]), link[2]);
        if (Refuse(r, kind is Ai or Synced or Fix ? 2 : e.Tier) is { } refused) return refused;
        var cues = Read(e.File);
        if (kind == Dual)
        {
            var other = Read(Catalog.First(t => (t.Imdb, t.Tmdb, t.Anime, t.Season, t.Episode, t.Lang) == (e.Imdb, e.Tmdb, e.Anime, e.Season, e.Episode, lang)).File);
            foreach (var (c, o) in cues.Zip(other)) c.Lines.AddRange(o.Lines);
        }

        if (kind == Fix)
        {
            cues = cues.OrderBy(c => c.Start).ToList();
            foreach (var (c, next) in cues.Zip(cues.Skip(1))) if (c.End > next.Start) c.End = next.Start;
        }

        if (kind == Synced)
        {
            var wav = await Body(r);
            var data = SamplesStart(wav);
            var sample = Enumerable.Range(0, (wav.Length - data) / 2).FirstOrDefault(i => Math.Abs((int)BitConverter.ToInt16(wav, data + (2 * i))) > 3276, -1);
            if (data < 44 || sample < 0) return Fail(400, Other, "No sound to sync to");
            var shift = TimeSpan.FromSeconds((double)sample / BitConverter.ToInt32(wav, 24)) - cues[0].Start;
            cues.ForEach(c => (c.Start, c.End) = (c.Start + shift, c.End + shift));
        }

        bool On(string key) => bool.TryParse(r.Query[key], out var b) && b;
        var minDuration = TimeSpan.FromSeconds(double.TryParse(r.Query["minDuration"], CultureInfo.InvariantCulture, out var d) ? d : 0);
        var maxLines = int.TryParse(r.Query["maxLines"], out var n) && n > 0 ? n : int.MaxValue;
        foreach (var c in cues)
        {
            c.Lines = c.Lines.Select(l => On("plain") ? Regex.Replace(l, @"<[^>]*>|\{[^}]*\}", "") : l)
                .Select(l => On("stripSdh") ? Regex.Replace(l, @"\[[^\]]*\]|\([^)]*\)", "").Trim() : l)
                .Select(l => On("clean") ? Regex.Replace(l, @"\b(damn|hell|shit|crap)\b", m => new string('*', m.Length), RegexOptions.IgnoreCase) : l)
                .Where(l => l.Length > 0).Take(maxLines).ToList();
            if (c.End - c.Start < minDuration) c.End = c.Start + minDuration;
        }

        cues.RemoveAll(c => c.Lines.Count == 0);
        var note = kind == Ai ? "AI is a stand-in here: not translated" : null;
        return Results.Json(new { content = Write(cues), format = "srt", lang = kind == Ai ? lang : e.Lang, hearingImpaired = e.HearingImpaired && !On("stripSdh"), note });
    }

    private static async Task<IResult> Transcribe(HttpRequest r)
    {
        if (Refuse(r, 2) is { } refused) return refused;
        var wav = await Body(r);
        var minutes = Math.Max(1, (int)Math.Ceiling((wav.Length - SamplesStart(wav)) / 32000.0 / 60));
        var (key, cost) = (r.Headers["X-Api-Key"].ToString(), 1100 * minutes);
        var left = ProKeys[key];
        if (left < cost || !ProKeys.TryUpdate(key, left - cost, left)) return Fail(402, OutOfCredit, $"{left} credit left, {cost} needed");
        return Results.Json(r.Query["langs"].ToString().Split(',').Select(lang => new
        {
            lang,
            content = Write(Enumerable.Range(0, minutes).Select(m => new Cue
            {
                Start = TimeSpan.FromMinutes(m), End = TimeSpan.FromMinutes(m + 0.1), Lines = [$"{r.Query["name"]}, minute {m + 1} ({lang}): stand-in transcript"],
            }).ToList()),
        }));
    }

    private static int Tier(HttpRequest r) => r.Headers["X-Api-Key"].ToString() is { Length: > 0 } key ? ProKeys.ContainsKey(key) ? 2 : 1 : 0;

    private static IResult? Refuse(HttpRequest r, int needed)
    {
        var tier = Tier(r);
        return tier >= needed ? null : tier == 0 ? Fail(401, NoKey, "This needs a Ralvalix API key") : Fail(403, ProOnly, "This needs a Ralvalix Pro key");
    }

    private static IResult Fail(int status, RalvalixErrorKind kind, string message) => Results.Json(new { error = $"{kind}", message }, statusCode: status);

    private static int SamplesStart(byte[] wav) => wav.AsSpan().IndexOf("data"u8) + 8;

    private static string Sign(string payload) => payload + "." + Base64Url.EncodeToString(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(payload)));

    private static async Task<byte[]> Body(HttpRequest r)
    {
        using var body = new MemoryStream();
        await r.Body.CopyToAsync(body);
        return body.ToArray();
    }

    private static List<Cue> Read(string file) => Regex.Split(File.ReadAllText(Path.Combine(Dir, file)).Trim(), @"\n\n+").Select(block =>
    {
        var lines = block.Split('\n');
        var times = lines[1].Split(" --> ").Select(t => TimeSpan.ParseExact(t, @"hh\:mm\:ss\,fff", null)).ToArray();
        return new Cue { Start = times[0], End = times[1], Lines = lines[2..].ToList() };
    }).ToList();

    private static string Write(List<Cue> cues) => string.Concat(cues.Select((c, i) => $"{i + 1}\n{c.Start:hh\\:mm\\:ss\\,fff} --> {c.End:hh\\:mm\\:ss\\,fff}\n{string.Join('\n', c.Lines)}\n\n"));
}
