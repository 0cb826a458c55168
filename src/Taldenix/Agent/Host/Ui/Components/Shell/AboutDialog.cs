/*
 * Shows a modal About dialog with app, build, runtime and OS details and the installed modules
 * grouped by kind. ShowAsync checks its arguments, reads the plugin catalog, builds an AboutReport
 * and opens Dialog on the modal layer. A catalog failure other than cancellation becomes an
 * "unavailable" note instead of aborting the dialog. The returned task completes once the dialog
 * is finished, either through its Close button or through a dismiss request from the layer.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public static class AboutDialog
{
    public static Task ShowAsync(ModalLayer layer, ShellContext shell)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(shell);
        return ShowReportAsync(layer, shell);
    }

    private static async Task ShowReportAsync(ModalLayer layer, ShellContext shell)
    {
        PluginCatalogSnapshot? catalog = null;
        string? unavailable = null;
        // Cancellation propagates to the caller. Any other error is kept as text, so the report
        // still shows without modules.
        try { catalog = await shell.Get<IPluginManager>().ReadCatalogAsync(); }
        catch (Exception issue) when (issue is not OperationCanceledException) { unavailable = issue.Message; }
        var report = AboutReport.From(typeof(AboutDialog).Assembly, typeof(Plugin.AgentPlugin).Assembly,
            RuntimeInformation.FrameworkDescription, shell.Get<IOperatingSystemDescription>().Describe(), catalog, unavailable);
        await Dialog.ShowAsync(layer, shell, report);
    }

    private sealed class Dialog : IModal
    {
        private readonly ModalLayer layer;
        private readonly Border view;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code that awaits ShowAsync from resuming inside
        /// Finish before layer.Close has run.
        /// </summary>
        private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        private Dialog(ModalLayer layer, ShellContext shell, AboutReport report)
        {
            this.layer = layer;
            var content = Forms.Stack(12, new Control[]
            {
                new TextBlock { Text = "About Taldenix", Classes = { "dialog-title" } },
                Forms.Text($"Version {report.AppVersion} (build {report.Build})"),
                Forms.Text("Source commit: " + (report.SourceCommit ?? "unknown"), "dialog-description"),
                Forms.Text("SDK: " + report.SdkVersion, "dialog-description"),
                Forms.Text("Runtime: " + report.Runtime, "dialog-description"),
                Forms.Text("OS: " + report.OperatingSystem, "dialog-description")
            });
            // When the catalog could not be read, one note replaces all module sections. Otherwise
            // sections appear in the fixed order Core, Plugins, Extensions, and a kind with no
            // modules gets no section.
            if (report.ModulesUnavailable is not null) content.Children.Add(Forms.Text("Module list unavailable", "dialog-description"));
            else foreach (var (kind, heading) in new[] { (AboutModuleKind.Core, "Core modules"), (AboutModuleKind.Plugin, "Plugins"), (AboutModuleKind.Extension, "Extensions") })
            {
                var modules = report.Modules.Where(module => module.Kind == kind).ToArray();
                if (modules.Length == 0) continue;
                var section = Forms.Stack(2, Forms.Heading(heading, 3));
                foreach (var module in modules)
                    section.Children.Add(Forms.Text($"{module.Name} ({module.Id}): {module.Version ?? "not running"}", "dialog-description"));
                content.Children.Add(section);
            }
            // The button is declared before it is created so that its own click handler can pass
            // it to CopyFeedback as the feedback target.
            Button copy = null!;
            copy = Forms.Button("Copy", "secondary", () => CopyFeedback.CopyAsync(copy, report.ToText()));
            var close = Forms.Button("Close", "primary", Finish);
            var footer = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Classes = { "dialog-footer" },
                Children = { copy, close }
            };
            // The footer is docked to the bottom and added before the scroll viewer. The scroll
            // viewer then fills the remaining space, so the buttons stay visible while the content
            // scrolls. Disabling horizontal scrolling keeps the text within the dialog's width.
            var dialogContent = new DockPanel();
            DockPanel.SetDock(footer, Dock.Bottom);
            dialogContent.Children.Add(footer);
            dialogContent.Children.Add(new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
            view = new Border { Child = dialogContent, Focusable = true };
            view.Classes.Add("alert-dialog");
            view.Classes.Add(DialogSizes.StyleClass(DialogSize.Large));
        }

        public Control View => view;
        public static Task ShowAsync(ModalLayer layer, ShellContext shell, AboutReport report)
        {
            var dialog = new Dialog(layer, shell, report);
            layer.Show(dialog);
            return dialog.closed.Task;
        }
        /// <summary>
        /// A dismiss request from the layer takes the same path as the Close button.
        /// </summary>
        public void RequestDismiss() => Finish();
        private void Finish()
        {
            // TrySetResult succeeds only once, so a second Close or dismiss returns without
            // closing the layer again.
            if (!closed.TrySetResult()) return;
            layer.Close(this);
        }
    }
}
