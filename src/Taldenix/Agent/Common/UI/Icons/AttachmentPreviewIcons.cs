namespace Taldenix.Agent.Common.UI.Icons;

/// <summary>The marks an attachment shows when its content is not drawn as an image.</summary>
public static class AttachmentPreviewIcons
{
    private const string Sheet = "M6 3h8l4 4v14H6z";

    public static IconSource Image { get; } = IconSource.Line("M3 5h18v14H3z", "M3 16l5-5 4 4 3-3 6 6", "M15 8.5v.5");
    public static IconSource Pdf { get; } = IconSource.Line(Sheet, "M9 13h6M9 17h4");
    public static IconSource Office { get; } = IconSource.Line(Sheet, "M9 11h6v6H9zM9 14h6M12 11v6");
    public static IconSource Text { get; } = IconSource.Line(Sheet, "M9 11h6M9 14h6M9 17h3");
    public static IconSource Other { get; } = IconSource.Line(Sheet, "M14 3v4h4");
    public static IconSource UnavailableImage { get; } = IconSource.Line("M3 5h18v14H3z", "M4 4l16 16");
}
