using MediaBrowser.Model.Plugins;
using Ralvalix.Plugins.Core;

namespace Jellyfin.Plugin.Ralvalix;

/// <summary>
/// Persisted by Jellyfin in the plugin's config folder.
/// </summary>
public class PluginConfiguration : BasePluginConfiguration
{
    public bool Plain { get; set; }

    public int MaxLines { get; set; }

    public double MinDuration { get; set; }

    public bool StripSdh { get; set; }

    /// <summary>Ralvalix API key; empty stays on the no-key sources.</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>Forward the video's own filename so Ralvalix can rank subtitles
    /// against the real file.</summary>
    public bool SendFileHints { get; set; } = true;

    /// <summary>Comma-separated two-letter languages the transcribe task looks
    /// for. Default English only.</summary>
    public string TranscribeLanguages { get; set; } = "en";

    /// <summary>Comma-separated library names; empty = every library.</summary>
    public string TranscribeLibraries { get; set; } = string.Empty;

    /// <summary>Cap on videos per task run.</summary>
    public int TranscribeMaxItems { get; set; } = 5;

    /// <summary>Sent to Ralvalix as the clean option.</summary>
    public bool MaskProfanity { get; set; }

    public bool AiTranslate { get; set; }

    public string DualLanguage { get; set; } = string.Empty;

    public bool OfferSynced { get; set; }

    public bool OfferFix { get; set; }

    /// <summary>Turns on the scheduled transcribe task.</summary>
    public bool TranscribeEnabled { get; set; }

    /// <summary>
    /// Only these settings reach the core options. MaskProfanity travels as Clean, while ApiKey,
    /// SendFileHints and the transcribe settings are not carried here. Numeric settings default to
    /// 0 and strings to empty when never saved.
    /// </summary>
    public RalvalixOptions ToOptions() => new()
    {
        Plain = Plain,
        MaxLines = MaxLines,
        MinDuration = MinDuration,
        StripSdh = StripSdh,
        Clean = MaskProfanity,
        DualLanguage = DualLanguage,
        AiTranslate = AiTranslate,
        OfferSynced = OfferSynced,
        OfferFix = OfferFix,
    };
}
