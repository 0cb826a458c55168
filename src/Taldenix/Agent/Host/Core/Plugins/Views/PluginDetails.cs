/*
 * Builds the details panel for one plugin row. It shows the plugin id, then a "Folders" field with
 * one block per version giving its version and origin, source location and last attempt.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

public static class PluginDetails
{
    public static StackPanel Build(PluginRowModel row)
    {
        var panel = Forms.Stack(12,
            Forms.Field("ID", Forms.Text(row.PluginId, "plugin-source")));
        var folders = Forms.Stack(8);
        foreach (var version in row.Versions)
        {
            var details = Forms.Stack(2,
                Forms.Text(version.Candidate.Version + " · " +
                    PluginVersionGrid.OriginText(version.Origin)),
                Forms.Text(version.Candidate.SourceLocation, "plugin-source"));
            // A null LastAttempt shows as "none in this run".
            details.Children.Add(Forms.Text(
                "Last attempt: " + (version.LastAttempt ?? "none in this run"), "muted"));
            folders.Children.Add(details);
        }
        panel.Children.Add(Forms.Field("Folders", folders));
        // Gives assistive tools a name such as the row name followed by " details".
        AutomationProperties.SetName(panel, row.Name + " details");
        return panel;
    }
}
