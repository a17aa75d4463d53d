namespace Ralvalix.Plugins.Core;

/// <summary>Text settings sent with every download, and the extra rows a search offers.</summary>
public sealed record RalvalixOptions
{
    public static RalvalixOptions None { get; } = new();

    public bool Plain { get; init; }

    public int MaxLines { get; init; }

    public double MinDuration { get; init; }

    public bool StripSdh { get; init; }

    public bool Clean { get; init; }

    public string DualLanguage { get; init; } = "";

    public bool AiTranslate { get; init; }

    public bool OfferSynced { get; init; }

    public bool OfferFix { get; init; }
}
