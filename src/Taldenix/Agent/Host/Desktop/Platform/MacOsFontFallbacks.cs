/*
 * Supplies a fixed list of three macOS font families for fallback.
 */
using Taldenix.Agent.Host.Core.Theming;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>The macOS fallback font families.</summary>
internal sealed class MacOsFontFallbacks : IFontFallbacks
{
    public IReadOnlyList<string> Families { get; } = ["Helvetica Neue", "Apple Symbols", "Apple Color Emoji"];
}
