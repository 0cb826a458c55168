namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// One <see cref="PanelTabs{TKey}"/> entry: its identity, its caption, the pressed
/// state, and whether it can be pressed.
/// </summary>
/// <param name="Key">Names the tab: what its press reports, and the tab's identity.</param>
/// <param name="Title">The tab's visible label, and its automation name.</param>
/// <param name="Checked">Pressed; show at most one as checked.</param>
public sealed record PanelTab<TKey>(TKey Key, string Title, bool Checked)
{
    /// <summary>Whether the tab can be pressed; a disabled tab is shown but does nothing.</summary>
    public bool Enabled { get; init; } = true;
}
