namespace Taldenix.Agent.Sdk;

/// <summary>Content-free PNG screenshot and geometry for one observed desktop window.</summary>
/// <param name="WindowId">Synthetic/agent-local window identifier, not a title.</param>
/// <param name="Title">Caller-provided synthetic title for immediate live tools.</param>
/// <param name="Frame">Window geometry used for screen coordinate conversion.</param>
/// <param name="Png">Encoded PNG bytes only; this DTO never exposes raw pixels.</param>
public sealed record DesktopWindow(string WindowId, string Title, DesktopFrame Frame, byte[] Png)
{
    /// <summary>
    /// Each property is initialized from its positional parameter, so construction and
    /// with-expressions behave as with generated record properties.
    /// </summary>
    public string WindowId { get; init; } = WindowId;

    /// <summary>
    /// Record equality compares this array by reference, so two windows holding identical PNG bytes
    /// are unequal unless they share the same array instance.
    /// </summary>
    public byte[] Png { get; init; } = Png;

    public string Title { get; init; } = Title;

    public DesktopFrame Frame { get; init; } = Frame;
}
