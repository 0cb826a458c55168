using System;

namespace Taldenix.Agent.Common.UI.Markdown;

/// <summary>Event args for a markdown preview link activation.</summary>
public sealed class MarkdownLinkEventArgs : EventArgs
{
    /// <summary>Creates a link event for the markdown target text.</summary>
    public MarkdownLinkEventArgs(string target)
    {
        Target = target;
    }

    /// <summary>
    /// Target is stored exactly as given, with no parsing or null check.
    /// </summary>
    public string Target { get; }
}
