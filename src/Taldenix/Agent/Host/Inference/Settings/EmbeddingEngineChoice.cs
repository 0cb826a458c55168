/*
 * Shows a dropdown of the available embedding engines, preselected with the engine stored in
 * settings. When no engine is available, it shows a note naming a connection kind that can embed
 * instead. Each time the control is attached, ShowAsync reads the engines and settings and
 * rebuilds the whole panel. A choice is written back through ChooseAsync, and a failed write
 * redraws the panel with an error line.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Inference.Settings;

/// <summary>Chooses the memory embedding model without exposing inference setup actions.</summary>
public sealed class EmbeddingEngineChoice : UserControl
{
    readonly ICoreInference inference;
    readonly ITensorEngines engines;
    readonly CoreSettings settings;
    /// <summary>
    /// The empty string stands for the "None" option in the dropdown and is written to settings as
    /// null.
    /// </summary>
    const string None = "";

    public EmbeddingEngineChoice(ICoreInference inference, ITensorEngines engines, CoreSettings settings)
    {
        this.inference = inference;
        this.engines = engines;
        this.settings = settings;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _ = ShowAsync();
    }

    async Task ShowAsync(string? error = null)
    {
        var available = (await inference.ListEmbeddingEnginesAsync()).ToArray();
        var stored = await settings.ReadEmbeddingEngineAsync();
        // A stored engine that is no longer listed shows as None, but the stored setting itself is
        // left unchanged.
        var selected = available.Any(engine => engine.ConnectionId == stored) ? stored : None;
        var panel = Forms.Stack(6);
        panel.Classes.Add("embedding-engine-choice");
        if (available.Length == 0)
        {
            // Names the first registered kind whose implementation supports embedding, or falls
            // back to a generic phrase when no such kind exists.
            var kind = engines.Kinds
                .FirstOrDefault(kind => kind.Implementation.Tasks.Contains(InferenceTask.Embedding))?.Implementation.DisplayName ?? "embedding engine";
            panel.Children.Add(Forms.Field(
                "Search by meaning uses",
                Forms.Text($"None. To search code and memory by meaning, add a connection of kind {kind} and choose it here.", "note")));
        }
        else
        {
            panel.Children.Add(Forms.Field(
                "Search by meaning uses",
                Forms.Select(
                    new[] { (None, "None") }
                        .Concat(available.Select(engine =>
                            (engine.ConnectionId, engine.DisplayName)))
                        .ToArray(),
                    selected,
                    value => _ = ChooseAsync(value))));
        }
        if (error is not null)
        {
            panel.Children.Add(Forms.Text(error, "error"));
        }
        // Replaces all previous content, so each redraw shows at most one error.
        Content = panel;
    }

    async Task ChooseAsync(string value)
    {
        // A successful write leaves the current panel as it is. Only a failure re-reads the data
        // and redraws.
        var result = await settings.WriteEmbeddingEngineAsync(value.Length == 0 ? null : value);
        if (result.Status != StructuredChangeStatus.Succeeded)
        {
            await ShowAsync(result.Message ?? "The embedding model could not be saved. Try again.");
        }
    }
}
