using System;

namespace Ralvalix.Plugins.Core;

public sealed class RalvalixException : Exception
{
    public RalvalixException(RalvalixErrorKind kind, string message)
        : base(message)
    {
        Kind = kind;
    }

    public RalvalixErrorKind Kind { get; }
}
