namespace Taldenix.Agent.Common.UI.Icons;

/// <summary>
/// A vector mark: the inner SVG markup (no root element) and the view box it is drawn in, the same
/// shape the inference setups carry, so a mark can travel to a phone or a web page unchanged.
/// </summary>
public sealed record IconSource(string Markup, string ViewBox)
{
    /// <summary>A stroked mark in the 24-unit box most of the app's glyphs share.</summary>
    internal static IconSource Line(params string[] paths) => new(
        string.Concat(paths.Select(path => $"<path d=\"{path}\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>")),
        "0 0 24 24");

    /// <summary>A filled mark in the 24-unit box.</summary>
    internal static IconSource Solid(params string[] paths) => new(
        string.Concat(paths.Select(path => $"<path d=\"{path}\" fill=\"currentColor\"/>")), "0 0 24 24");
}
