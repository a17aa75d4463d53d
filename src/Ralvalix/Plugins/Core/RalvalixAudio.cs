using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvalix.Plugins.Core;

public static class RalvalixAudio
{
    public static async Task<byte[]> ExtractAsync(string ffmpeg, string media, CancellationToken ct, int? track = null)
    {
        var (code, wav, errors) = await RunAsync(ffmpeg, ct, "-v", "error", "-i", media, "-map", $"0:a:{track ?? 0}", "-ac", "1", "-ar", "16000", "-f", "wav", "-").ConfigureAwait(false);
        return code == 0 ? wav : throw new RalvalixException(RalvalixErrorKind.Other, $"ffmpeg failed on {media}: {errors.Trim()}");
    }

    /// <summary>The language tag of each audio track in order, null where it has none.</summary>
    public static async Task<IReadOnlyList<string?>> ProbeAudioLanguagesAsync(string ffmpeg, string media, CancellationToken ct)
    {
        var (_, _, info) = await RunAsync(ffmpeg, ct, "-hide_banner", "-i", media).ConfigureAwait(false);
        return Regex.Matches(info, @"Stream #0:\d+(?:\[\w+\])?(?:\((\w+)\))?: Audio:")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : null).ToList();
    }

    private static async Task<(int Code, byte[] Output, string Errors)> RunAsync(string file, CancellationToken ct, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        using var output = new MemoryStream();
        var errors = process.StandardError.ReadToEndAsync(ct);
        await process.StandardOutput.BaseStream.CopyToAsync(output, ct).ConfigureAwait(false);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return (process.ExitCode, output.ToArray(), await errors.ConfigureAwait(false));
    }
}
