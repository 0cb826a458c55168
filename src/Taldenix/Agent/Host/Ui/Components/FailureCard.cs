/*
 * Builds the card shown in place of a plugin panel that failed. It combines the failure details, a
 * copyable report and recovery actions. Surface looks up a display name in the current publication
 * and works out which core roles the plugin serves. It then offers Disable plugin when the plugin
 * serves no role, or Switch provider when it does, plus an optional Reload. Reload and Disable
 * share a busy list, so while either one runs, both are disabled. Their failures appear in one
 * hidden error line, which each new attempt clears first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components;

public static class FailureCard
{
    public const string StoppedWorking = "This panel stopped working.";
    public const string DidNotFinishLoading = "This panel did not finish loading.";

    /// <summary>
    /// The sentence parameter is the card's headline and also the fallback Message when the failure
    /// carries none. The kind parameter is passed through unchanged to FailureView.
    /// </summary>
    public static Control Surface(
        PluginSurfaceFailure failure,
        PluginPublicationState publication,
        IPluginManager manager,
        OverlayState overlays,
        Func<Task> reload,
        string sentence = StoppedWorking,
        string kind = "surface-failure-card")
    {
        ArgumentNullException.ThrowIfNull(failure);
        // The display name is used only when the plugin's generation is in the current publication
        // and its name is non-empty. Otherwise the raw plugin id is shown.
        var pluginName = publication.Current.Generations.TryGetValue(failure.PluginId, out var generation)
            && !string.IsNullOrEmpty(generation.Settings.Definition.PluginDisplayName)
            ? generation.Settings.Definition.PluginDisplayName
            : failure.PluginId;
        var error = Forms.Text(string.Empty, "surface-failure-error");
        error.IsVisible = false;
        // This is the union of the roles the failure lists and the core service roles whose
        // current candidate belongs to this plugin. It is deduplicated and sorted ordinally, so
        // the first role is stable. For example, listed roles {"b","a"} plus provider role "a"
        // give ["a","b"].
        var roles = ImmutableArray.CreateRange(failure.CoreRoleIds
            .Concat(publication.Current.CoreServiceProviders
                .Where(pair => pair.Value.Candidate.PluginId == failure.PluginId)
                .Select(pair => pair.Key))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal));
        var busyButtons = new List<Button>();
        var actions = new List<Control>();
        // A null reload callback means no Reload button is offered.
        if (reload is not null)
        {
            var reloadButton = Forms.Button("Reload panel", "secondary", async () =>
            {
                await RunBusy(async () =>
                {
                    try { await reload(); }
                    catch (Exception issue) { Show("The panel could not be reloaded. " + issue.Message); }
                });
            });
            busyButtons.Add(reloadButton);
            actions.Add(reloadButton);
        }
        // A plugin that currently backs a core role is not offered Disable. The user is sent to
        // choose another provider instead.
        if (roles.IsEmpty)
        {
            var disable = Forms.Button("Disable plugin", "destructive", async () =>
            {
                await RunBusy(async () =>
                {
                    try
                    {
                        // Only the first Failed or Rejected result is reported, using its
                        // diagnostic or else the outcome name. Other outcomes leave the error line
                        // hidden.
                        var result = (await manager.DisableAsync(failure.PluginId)).FirstOrDefault(result =>
                            result.Outcome is PluginActivationOutcome.Failed or PluginActivationOutcome.Rejected);
                        if (result is not null) Show("The plugin could not be disabled. " + (result.Diagnostic ?? result.Outcome.ToString()));
                    }
                    catch (Exception issue) { Show("The plugin could not be disabled. " + issue.Message); }
                });
            });
            busyButtons.Add(disable);
            actions.Add(disable);
        }
        else
        {
            // Opens the plugins overlay for the first role in ordinal order. This button is not in
            // busyButtons, so it stays enabled during Reload or Disable.
            actions.Add(Forms.Button("Switch provider", "secondary", () => overlays.ShowPlugins(roles.FirstOrDefault())));
        }
        var copy = new Button { Content = "Copy" };
        copy.Classes.Add("ghost");
        // The stack trace is the last line of the copied text. It becomes an empty line when there
        // is none.
        copy.Click += (_, _) => CopyFeedback.CopyAsync(copy, string.Join(Environment.NewLine,
            "Plugin: " + failure.PluginId + " " + failure.Version,
            $"Generation: {failure.GenerationId:N}",
            "Surface: " + failure.SurfaceId,
            "Exception: " + (failure.ExceptionType ?? "None"),
            "Message: " + (failure.Message ?? sentence),
            failure.StackTrace ?? string.Empty));
        return new FailureView(
            pluginName,
            sentence,
            [
                ("Exception", failure.ExceptionType ?? "None"),
                ("Message", failure.Message ?? sentence),
                ("Plugin", failure.PluginId),
                ("Version", failure.Version),
                ("Generation", failure.GenerationId.ToString("N"))
            ],
            failure.StackTrace,
            actions,
            copy,
            failure.Version,
            error,
            kind);

        // Passing null hides the error line and clears its text.
        void Show(string? message)
        {
            error.Text = message ?? string.Empty;
            error.IsVisible = message is not null;
        }

        // Clears any earlier error and disables the busy buttons for the duration of the action.
        // The finally block re-enables them even if the action throws.
        async Task RunBusy(Func<Task> action)
        {
            Show(null);
            foreach (var button in busyButtons)
                button.IsEnabled = false;
            try { await action(); }
            finally
            {
                foreach (var button in busyButtons)
                    button.IsEnabled = true;
            }
        }
    }
}
