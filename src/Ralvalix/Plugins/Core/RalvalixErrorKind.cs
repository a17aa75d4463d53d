namespace Ralvalix.Plugins.Core;

/// <summary>What went wrong with a Ralvalix call.</summary>
public enum RalvalixErrorKind
{
    /// <summary>No API key is configured.</summary>
    NoKey,

    /// <summary>The key was refused.</summary>
    InvalidKey,

    /// <summary>The account behind the key is on hold.</summary>
    KeyOnHold,

    /// <summary>The account has run out of credit.</summary>
    OutOfCredit,

    /// <summary>Too many requests in a short time, slow down.</summary>
    RateLimited,

    /// <summary>Ralvalix is down.</summary>
    Unavailable,

    /// <summary>The download link has expired.</summary>
    LinkExpired,

    /// <summary>The download link is not one Ralvalix issued.</summary>
    BadLink,

    /// <summary>Ralvalix Pro only.</summary>
    ProOnly,

    /// <summary>Anything else.</summary>
    Other,
}
