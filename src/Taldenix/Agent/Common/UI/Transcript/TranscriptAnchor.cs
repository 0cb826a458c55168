namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>
/// The logical row and offset by which a session pane is held as the viewport
/// changes size.
/// </summary>
/// <param name="Row">The logical message row to hold.</param>
/// <param name="Offset">
/// The fraction of the surface above the viewport in place of that row,
/// where 0 is its top edge and 1 its bottom edge.
/// </param>
public sealed record TranscriptAnchor(
    string Row,
    double Offset);
