using System;
using System.Collections.Generic;

namespace Taldenix.Common.Markdown;

/// <summary>Finds application declared inline spans in rendered markdown text.</summary>
public interface IMarkdownLinkSource
{
    /// <summary>Identifies spans in rendered text.</summary>
    IReadOnlyList<MarkdownLinkSpan> Find(string text);

    /// <summary>Determines whether a target belongs to this source.</summary>
    bool Accepts(string target);

    /// <summary>Raised when parsed spans become stale.</summary>
    event EventHandler Changed;
}
