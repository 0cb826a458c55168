using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>The model field of the edit dialogs: the route typed as <c>connection/provider/model</c>, with the
/// Harness's own models to pick from. It is a type-ahead rather than a combo box, because the field has to
/// keep holding what the user typed — the one route this agent does not know, or none at all — and a
/// non-editable combo box would hold only what its list offers.</summary>
internal static class RemoteModelBox
{
    /// <summary>What an unreadable route says.</summary>
    public const string Invalid = "Type a model as connection/provider/model, or choose one from the list.";

    /// <summary>What the field says when that Harness's models cannot be read.</summary>
    public static string Unread(string reason)
        => "That Harness's models could not be read: " + reason.TrimEnd('.') + ". Type one as connection/provider/model.";

    /// <param name="emptyMeaning">What the placeholder says an empty box means — the default for the task, or the
    /// roster's inherit.</param>
    public static AutoCompleteBox Create(IReadOnlyList<RemoteModelOption> models, RemoteModelRoute? current, string emptyMeaning)
        => new()
        {
            ItemsSource = models,
            ItemTemplate = new FuncDataTemplate<RemoteModelOption>((option, _) => option is null
                ? new TextBlock() : Forms.Stack(0, new TextBlock { Text = option.Label }, Forms.Text(RemoteProjectTools.Key(option.Route), "muted")), supportsRecycling: false),
            MinimumPrefixLength = 0,
            FilterMode = AutoCompleteFilterMode.Custom,
            ItemFilter = (typed, item) => item is RemoteModelOption option
                && (string.IsNullOrEmpty(typed) || option.Label.Contains(typed, StringComparison.OrdinalIgnoreCase) || RemoteProjectTools.Key(option.Route).Contains(typed, StringComparison.OrdinalIgnoreCase)),
            ItemSelector = (_, item) => item is RemoteModelOption option ? RemoteProjectTools.Key(option.Route) : string.Empty,
            PlaceholderText = emptyMeaning,
            Text = current is null ? string.Empty : RemoteProjectTools.Key(current)
        };

    /// <summary>The route in the box: empty when it is empty, otherwise as typed — or <c>null</c> when what is
    /// typed is not a route.</summary>
    public static (bool Valid, RemoteModelRoute? Route) Read(AutoCompleteBox box)
        => string.IsNullOrWhiteSpace(box.Text) ? (true, null) : RemoteProjectTools.Route(box.Text.Trim()) is { } route ? (true, route) : (false, null);
}
