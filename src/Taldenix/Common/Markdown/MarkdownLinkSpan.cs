namespace Taldenix.Common.Markdown;

/// <summary>An application link found in rendered markdown text: where it is and what it points at.</summary>
public sealed record MarkdownLinkSpan(int Start, int Length, string Target);
