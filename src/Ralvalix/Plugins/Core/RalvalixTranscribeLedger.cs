using System.IO;
using System.Linq;

namespace Ralvalix.Plugins.Core;

/// <summary>
/// Transcribe state per video path, one "state&lt;TAB&gt;path" line appended per change; the last
/// line for a path wins.
/// </summary>
public sealed class RalvalixTranscribeLedger(string file)
{
    public string? Get(string path) => File.Exists(file)
        ? File.ReadLines(file).Select(l => l.Split('\t', 2)).LastOrDefault(p => p.Length == 2 && p[1] == path)?[0]
        : null;

    public void Set(string path, string state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.AppendAllText(file, state.ReplaceLineEndings(" ") + "\t" + path + "\n");
    }
}
