using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Agent.Host.Inference.Settings;

/// <summary>The pieces the connection sheets and the providers page share: a provider's icon, the
/// name and worker-limit fields the host keeps beside a provider's own settings, and the titles of
/// the provider groups.</summary>
public static class ConnectionFields
{
    /// <summary>A provider's icon at the given size; an empty box of that size when it has none.</summary>
    public static Control Icon(SetupIcon? icon, double size) => icon is null
        ? new Border { Width = size, Height = size }
        : new Icon { Source = new IconSource(icon.Markup, icon.ViewBox), Width = size, Height = size };

    /// <summary>The connection's name; a blank name is marked and keeps the sheet from saving.</summary>
    public static Control Name(ConnectionName name, Action changed) => Edit("Name", name.Value,
        text => { name.Value = text; return string.IsNullOrWhiteSpace(text) ? "Enter a name." : null; }, changed);

    /// <summary>How many background workers may use the connection at once.</summary>
    public static Control Workers(ConnectionWorkerLimit limit, Action changed) => Edit("Background workers", limit.Value,
        text => { limit.Value = text; return limit.Limit is null ? "Enter a whole number of workers, 1 or more." : null; }, changed);

    public static string GroupTitle(SetupProviderGroup group) => group switch
    {
        SetupProviderGroup.Subscription => "Subscriptions",
        SetupProviderGroup.ApiKey => "API keys",
        SetupProviderGroup.ThisComputer => "On this computer",
        _ => "More",
    };

    private static Control Edit(string label, string value, Func<string, string?> apply, Action changed)
    {
        var box = new TextBox { Text = value };
        AutomationProperties.SetName(box, label);
        TextBlock error = Forms.Text(string.Empty, "attach-error");
        error.IsVisible = false;
        box.TextChanged += (_, _) =>
        {
            string? problem = apply(box.Text ?? string.Empty);
            error.Text = problem;
            error.IsVisible = problem is not null;
            changed();
        };
        StackPanel field = Forms.Field(label, box);
        field.Children.Add(error);
        return field;
    }
}

/// <summary>What is recorded about a saved connection (its id, provider, endpoint, overrides and the
/// limits learned from use), read when the section is shown.</summary>
public sealed class ConnectionDetailsSection : UserControl
{
    private readonly IConnectionDetailsProvider details;
    private readonly string connectionId;

    public ConnectionDetailsSection(IConnectionDetailsProvider details, string connectionId)
    {
        this.details = details;
        this.connectionId = connectionId;
    }

    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        var rows = Forms.Stack(4, Forms.Heading("Details", 3));
        try
        {
            ConnectionDetailsView? view = await details.ReadAsync(connectionId);
            foreach (ConnectionDetailEntry entry in view?.Entries ?? [])
                rows.Children.Add(Forms.Text(entry.Name + ": " + entry.Value + (entry.IsLearned ? " (learned)" : string.Empty), "muted"));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            rows.Children.Add(Forms.Text("The details could not be read: " + exception.Message, "error"));
        }
        Content = rows;
    }
}

/// <summary>The Hugging Face token the model downloads use: whether one is saved, and a box to save
/// or remove it. The saved value is never shown.</summary>
public sealed class HuggingFaceTokenRow : UserControl
{
    private readonly ITensorEngines engines;
    private readonly TextBlock state = Forms.Text(string.Empty, "muted");
    private readonly TextBox token = new() { PasswordChar = '•', PlaceholderText = "hf_…" };

    public HuggingFaceTokenRow(ITensorEngines engines)
    {
        this.engines = engines;
        AutomationProperties.SetName(token, "Hugging Face token");
        Content = Forms.Field("Hugging Face token", Forms.Stack(6, state, token,
            Forms.Row(Forms.Button("Save token", "secondary", () => SetAsync(token.Text), ButtonSize.Small),
                Forms.Button("Remove token", "ghost", () => SetAsync(null), ButtonSize.Small))));
    }

    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        await ShowStateAsync();
    }

    private async Task SetAsync(string? value)
    {
        await engines.SetHuggingFaceTokenAsync(string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        token.Text = string.Empty;
        await ShowStateAsync();
    }

    private async Task ShowStateAsync() => state.Text = await engines.HasHuggingFaceTokenAsync()
        ? "A token is saved; downloads that need one use it."
        : "No token is saved. Some models download only with one.";
}
