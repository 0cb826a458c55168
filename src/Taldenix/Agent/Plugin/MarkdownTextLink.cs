/*
 * A link target covering Length characters from Start in some text.
 */
#pragma warning disable EASM000

namespace Taldenix.Agent.Plugin;

public readonly record struct MarkdownTextLink(int Start, int Length, string Target);
