/*
 * Reads inference usage once on load and lists one row per feature, connection and model, with
 * call and token counts; an empty result shows a status line instead.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using System.Globalization;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteUsageView : RemoteOwnerView
{
    public RemoteUsageView(RemoteServices services, IPluginUi ui) : base(services, ui)
    {
    }
    protected override async Task LoadAsync()
    {
        var usage = await RequestAsync<RemoteUsage>("usage.read", RemoteEmpty.Value, "usage").ConfigureAwait(true);
        // A null reply returns before the clear, keeping what was shown.
        if (usage == null) return;
        Body.Children.Clear();

        foreach (var row in usage.Rows)
        {
            var title = $"{row.Feature} · {row.Connection} · {row.Model}";
            // N0 uses the current culture's group separators and no decimals, so 12345 calls reads
            // "12,345 calls" under an English culture.
            var detail = string.Create(CultureInfo.CurrentCulture,
                $"{row.Calls:N0} calls ({row.UnknownCalls:N0} unknown) · {row.Input:N0} in · {row.Output:N0} out · {row.Total:N0} tokens");
            var lines = RemoteLayout.Lines(title, detail);
            Body.Children.Add(RemoteLayout.ListItem(PanelParts.FlatRow(lines), lines));
        }

        if (usage.Rows.Count == 0) Body.Children.Add(PanelParts.Status("No inference has been used."));
    }
}
